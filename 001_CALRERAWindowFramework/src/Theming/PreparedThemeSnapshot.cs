using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace CALRERA.WindowFramework.Theming
{
    /// <summary>
    /// Every catalog token of one built-in theme, read once from a scope that carries the theme,
    /// with the theme's shipped font and its developer definitions. Player themes and editable
    /// copies start from these values.
    /// </summary>
    [Serializable]
    public sealed class PreparedThemeSnapshot
    {
        [SerializeField] private ThemeStyleSheet _source;
        [SerializeField] private string _fontId;
        [SerializeField] private Font _font;
        [SerializeField] private string _copyLimitations;
        [SerializeField] private List<DeveloperThemeDefinition> _developerDefinitions = new List<DeveloperThemeDefinition>();
        private readonly PlayerThemeValues _values;

        public string FontId => _fontId;
        public Font Font => _font;
        public string CopyLimitations => _copyLimitations;
        public IReadOnlyList<DeveloperThemeDefinition> DeveloperDefinitions => _developerDefinitions.AsReadOnly();

        /// <summary>
        /// Reads the tokens with PlayerThemeTokenCatalog.TrySnapshot from an attached scope that
        /// carries the theme's sheet. Every token must resolve and every definition must validate.
        /// </summary>
        public PreparedThemeSnapshot(ThemeStyleSheet source, VisualElement scope, string fontId = null, Font font = null,
            IEnumerable<DeveloperThemeDefinition> developerDefinitions = null, string copyLimitations = null)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (!PlayerThemeTokenCatalog.TrySnapshot(scope, out _values, out var unavailable))
                throw new ArgumentException("Theme tokens unavailable: " + string.Join(", ", unavailable));
            if (fontId != null) _values.SetFont(fontId, font);
            if (developerDefinitions != null)
                foreach (var definition in developerDefinitions) { definition.Validate(); _developerDefinitions.Add(definition); }
            _source = source;
            _fontId = fontId;
            _font = font;
            _copyLimitations = copyLimitations;
        }

        /// <summary>
        /// Gives a fresh value set, so callers may overlay it without changing the snapshot. Only
        /// the sheet the snapshot was prepared from is accepted.
        /// </summary>
        public bool TryGetValues(ThemeStyleSheet sheet, out PlayerThemeValues values, out string error)
        {
            values = null;
            if (sheet == null || sheet != _source || _values == null)
            {
                error = "Prepared snapshot does not match the theme style sheet.";
                return false;
            }
            values = new PlayerThemeValues();
            foreach (var entry in PlayerThemeTokenCatalog.Entries)
            {
                if (_values.TryGetColor(entry.Token, out var color)) values.SetColor(entry.Token, color);
                if (_values.TryGetNumber(entry.Token, out var number)) values.SetNumber(entry.Token, number);
                if (_values.TryGetTexture(entry.Token, out var texture)) values.SetTexture(entry.Token, texture);
                if (_values.TryGetVector(entry.Token, out var vector)) values.SetVector(entry.Token, vector);
            }
            if (_fontId != null) values.SetFont(_fontId, _font);
            error = null;
            return true;
        }
    }
}
