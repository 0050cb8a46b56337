using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace CALRERA.WindowFramework.Theming
{
    /// <summary>
    /// Optional surface for player-theme extensions carrying image asset references
    /// that must round-trip through save and load.
    /// </summary>
    public interface IPlayerThemeAssetExtension : IPlayerThemeExtension
    {
        /// <summary>
        /// Declares the images referenced by <paramref name="sectionJson"/> so they can be
        /// loaded before the extension applies.
        /// </summary>
        /// <param name="sectionJson">Persisted extension JSON.</param>
        /// <returns>
        /// Asset-field name → image path declared in JSON. Empty when no assets are declared.
        /// </returns>
        IReadOnlyDictionary<string, string> DeclareImages(string sectionJson);

        /// <summary>
        /// Like <see cref="IPlayerThemeExtension.Apply"/>, but with the decoded textures
        /// supplied through <paramref name="images"/>, keyed by asset-field name.
        /// </summary>
        IDisposable ApplyWithAssets(VisualElement scope, string sectionJson,
            IReadOnlyDictionary<string, Texture2D> images);

        /// <summary>
        /// Like <see cref="IPlayerThemeExtension.Snapshot"/>, but delegates image writing to
        /// the caller via <paramref name="writeImage"/>, which returns the path to record in
        /// the snapshot.
        /// </summary>
        string SnapshotWithAssets(VisualElement scope,
            Func<string, Texture2D, string> writeImage);
    }
}
