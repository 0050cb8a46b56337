/*
 * Holds one serializable theme entry. Its display fields and style sheet are serialized directly,
 * while its private serialized state (identity, prepared snapshot, shared-sheet flag) changes only
 * through the setter methods. PlayerTheme has no SerializeField and is non-public, so Unity does
 * not save it.
 */
namespace CALRERA.WindowFramework
{
    using System;
    using CALRERA.WindowFramework.Theming;
    using UnityEngine;
    using UnityEngine.UIElements;

    /// <summary>
    /// Serializable theme entry that pairs a ThemeStyleSheet with a name, description,
    /// default designation, and optional iconography.
    /// </summary>
    [Serializable]
    public class WindowFrameTheme
    {
        [SerializeField]
        private string _stableId;

        [SerializeField]
        private PreparedThemeSnapshot _preparedSnapshot;

        [SerializeField]
        private bool _usesCollectionApplicationSheets;

        [SerializeField] public string name;
        [SerializeField] public string description;
        [SerializeField] public bool isDefault;

        [SerializeField] public ThemeStyleSheet themeStyleSheet;

        [SerializeField] public Texture2D icon;
        [SerializeField] public VectorImage vectorIcon;

        protected internal bool PlayerTheme;

        public string StableId => _stableId;
        public bool UsesCollectionApplicationSheets => _usesCollectionApplicationSheets;

        public void SetCollectionApplicationSheets(bool usesSharedSheets)
        {
            _usesCollectionApplicationSheets = usesSharedSheets;
        }
        public PreparedThemeSnapshot PreparedSnapshot => _preparedSnapshot;

        public void SetPreparedSnapshot(PreparedThemeSnapshot snapshot)
        {
            _preparedSnapshot = snapshot;
        }

        /// <summary>
        /// An id must start with builtin- or player- under case-sensitive ordinal comparison, and
        /// it can be set only once. With nothing stored, builtin-dark is accepted and dark throws.
        /// Once player-a is stored, assigning player-a again changes nothing, while player-b
        /// throws.
        /// </summary>
        public void AssignStableId(string id)
        {
            if (string.IsNullOrEmpty(id) ||
                (!id.StartsWith("builtin-", StringComparison.Ordinal) &&
                 !id.StartsWith("player-", StringComparison.Ordinal)))
            {
                throw new ArgumentException("Reserved theme identity prefix required.");
            }

            if (!string.IsNullOrEmpty(_stableId) && _stableId != id)
            {
                throw new ArgumentException("Theme identity cannot be reassigned.");
            }

            _stableId = id;
        }
    }
}
