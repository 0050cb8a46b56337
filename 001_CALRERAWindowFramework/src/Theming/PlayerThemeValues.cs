/*
 * Holds one resolved player theme as four token-keyed stores for colours, numbers, textures and
 * vectors, plus an optional font. Setters check values before storing: tokens must be non-empty
 * and colours and numbers finite. Negative numbers are accepted only for catalog tokens whose
 * range is signed. A token holds either a texture or a vector, never both, because each of those
 * setters removes the other store's entry first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace CALRERA.WindowFramework.Theming
{
    /// <summary>
    /// Exact player colours resolved from real styled elements. Missing tokens
    /// are rejected rather than inventing a second palette.
    /// </summary>
    public sealed class PlayerThemeValues
    {
        /// <summary>
        /// Keys are custom style property tokens, the Token of a catalog row, compared ordinally
        /// and case-sensitively.
        /// </summary>
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>(StringComparer.Ordinal);
        private readonly Dictionary<string, float> _numbers = new Dictionary<string, float>(StringComparer.Ordinal);
        private readonly Dictionary<string, Texture2D> _textures = new Dictionary<string, Texture2D>(StringComparer.Ordinal);
        private readonly Dictionary<string, VectorImage> _vectors = new Dictionary<string, VectorImage>(StringComparer.Ordinal);

        /// <summary>Font identifier supplied by a package, or null for host default.</summary>
        public string FontId { get; private set; }
        internal Font Font { get; private set; }

        /// <summary>
        /// Only the identifier is checked and must be non-empty; the font reference is stored
        /// alongside it as given.
        /// </summary>
        internal void SetFont(string id, Font font)
        {
            if (string.IsNullOrEmpty(id)) throw new ArgumentException("A shipped font identifier is required.");
            FontId = id;
            Font = font;
        }

        internal void SetVector(string token, VectorImage vector)
        {
            if (string.IsNullOrEmpty(token) || vector == null) throw new ArgumentException("A token and trusted vector reference are required.");
            // Preview and exports are alternate representations of one trusted
            // vector, never two independently validated sources for a token.
            _textures.Remove(token);
            _vectors[token] = vector;
        }

        internal bool TryGetVector(string token, out VectorImage vector) { return _vectors.TryGetValue(token, out vector); }

        /// <summary>Stores a finite dimension under a numeric token; negative values must fit a catalogued signed range.</summary>
        public void SetNumber(string token, float value)
        {
            // NaN and infinity are rejected for every token. Non-negative values are stored
            // without consulting the catalog, so their range is left to callers such as
            // TrySnapshot.
            if (string.IsNullOrEmpty(token) || float.IsNaN(value) || float.IsInfinity(value))
                throw new ArgumentException("A token and finite numeric value are required.");
            // Negative values need a Number row with this token, a negative minimum and the value
            // inside its range. Example: -4 for --wfw-slide-toggle-knob-top passes, since that
            // range is -128 to 128. -300 for the same token throws, as does -1 for
            // --wfw-modal-radius, whose minimum is 0.
            if (value < 0f)
            {
                bool signedOffset = false;
                foreach (PlayerThemeTokenCatalog.Entry candidate in PlayerThemeTokenCatalog.Entries)
                {
                    if (candidate.Token != token || candidate.Kind != PlayerThemeTokenCatalog.ValueKind.Number) continue;
                    if (candidate.Minimum >= 0f || value < candidate.Minimum || value > candidate.Maximum) continue;
                    signedOffset = true;
                    break;
                }
                if (!signedOffset) throw new ArgumentException("Negative values require a catalog-declared signed offset within its limits.");
            }
            _numbers[token] = value;
        }

        public bool TryGetNumber(string token, out float value) { return _numbers.TryGetValue(token, out value); }

        /// <summary>Preview bitmaps keyed by theme tokens.</summary>
        public void SetTexture(string token, Texture2D texture)
        {
            // A null texture is allowed and is how a token declared as none is recorded;
            // TryGetTexture then returns true with null.
            if (string.IsNullOrEmpty(token)) throw new ArgumentException("A texture token is required.");
            _vectors.Remove(token);
            _textures[token] = texture;
        }

        public bool TryGetTexture(string token, out Texture2D texture) { return _textures.TryGetValue(token, out texture); }

        public void SetColor(string token, Color color)
        {
            if (string.IsNullOrEmpty(token) || float.IsNaN(color.r) || float.IsNaN(color.g)
                || float.IsNaN(color.b) || float.IsNaN(color.a) || float.IsInfinity(color.r)
                || float.IsInfinity(color.g) || float.IsInfinity(color.b) || float.IsInfinity(color.a))
                throw new ArgumentException("A token name and finite colour are required.");
            _colors[token] = color;
        }

        public bool TryGetColor(string token, out Color color) { return _colors.TryGetValue(token, out color); }
    }
}
