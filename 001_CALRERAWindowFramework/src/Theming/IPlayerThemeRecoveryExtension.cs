using System.Collections.Generic;

namespace CALRERA.WindowFramework.Theming
{
    /// <summary>
    /// Optional recovery surface for player-theme extensions: a way to salvage a section whose
    /// JSON is malformed.
    /// </summary>
    public interface IPlayerThemeRecoveryExtension : IPlayerThemeExtension
    {
        /// <summary>
        /// Attempts to salvage <paramref name="sectionJson"/>. On success fills
        /// <paramref name="recoveredJson"/> with valid JSON. <paramref name="issues"/> lists
        /// human-readable items found, <paramref name="error"/> explains failures.
        /// </summary>
        bool TryRecover(string sectionJson, out string recoveredJson,
            out IReadOnlyList<string> issues, out string error);
    }
}
