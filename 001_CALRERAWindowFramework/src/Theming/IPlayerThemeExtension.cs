using System;
using UnityEngine.UIElements;

namespace CALRERA.WindowFramework.Theming
{
    /// <summary>
    /// Base interface for a player-theme section extension. One instance claims a
    /// top-level section key (its <see cref="Namespace"/>) inside a player theme.
    ///
    /// See <see cref="IPlayerThemeRecoveryExtension"/> for extensions that can salvage
    /// malformed JSON, and <see cref="IPlayerThemeAssetExtension"/> for the optional asset
    /// contract.
    /// </summary>
    public interface IPlayerThemeExtension
    {
        /// <summary>The section key this extension claims.</summary>
        string Namespace { get; }

        /// <summary>
        /// True if <paramref name="sectionJson"/> is JSON this extension can apply.
        /// On failure sets <paramref name="error"/> to a human-readable reason.
        /// </summary>
        bool Validate(string sectionJson, out string error);

        /// <summary>
        /// Serializes the current live state under <paramref name="scope"/> back into the
        /// extension's JSON sub-schema.
        /// </summary>
        string Snapshot(VisualElement scope);

        /// <summary>
        /// Applies <paramref name="sectionJson"/> to elements under <paramref name="scope"/>.
        /// Returns an <see cref="IDisposable"/> whose disposal reverts the change.
        /// </summary>
        IDisposable Apply(VisualElement scope, string sectionJson);
    }
}
