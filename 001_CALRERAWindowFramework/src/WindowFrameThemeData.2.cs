/*
 * Plain data holders for persisting framework settings. They cover a list of themes, a record of
 * snapping, docking, tooltip and context menu values, and per-window frame data. The per-window
 * data is kept as a list of key/value entries, and ToDictionary and FromDictionary convert between
 * that list and a dictionary for lookups.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace CALRERA.WindowFramework
{
    [System.Serializable]
    public class WindowFrameThemeList
    {
        public List<WindowFrameTheme> themes = new List<WindowFrameTheme>();
    }

    public class WindowFrameworkData
    {
        public int schemaVersion = 2;
        public string ActiveThemeId;


        public float ContentMenuFadeTime;
        public float ContentMenuDelay;

        public bool WindowSnappingEnabled = true;
        public float WindowSnapDistance = 5f;
        public bool WindowSnapToScreen = true;
        public bool WindowSnapToWindows = true;

        public bool WindowDockingEnabled = true;
        public bool WindowTabDockingEnabled = true;

        public float TooltipFadeTime;
        public float TooltipShowDelay;
        public float TooltipHideDelay;
        public TooltipFadeType TooltipFadeType;
        public bool TooltipActive;

        public int ActiveThemeIndex;

        public List<WindowFrameDataEntry> WindowFrameDataList = new List<WindowFrameDataEntry>();

        /// <summary>
        /// Builds a fresh dictionary on each call. A key that appears twice in the list keeps the
        /// value of its last entry. A null key throws from the dictionary indexer.
        /// </summary>
        public Dictionary<string, WindowFrameData> ToDictionary()
        {
            var dict = new Dictionary<string, WindowFrameData>();
            foreach (var entry in WindowFrameDataList)
            {
                dict[entry.Key] = entry.Value;
            }
            return dict;
        }

        /// <summary>
        /// Replaces rather than merges: the list is cleared first. New entries follow the
        /// dictionary's enumeration order.
        /// </summary>
        public void FromDictionary(Dictionary<string, WindowFrameData> dict)
        {
            WindowFrameDataList.Clear();
            foreach (var kvp in dict)
            {
                WindowFrameDataList.Add(new WindowFrameDataEntry { Key = kvp.Key, Value = kvp.Value });
            }
        }
    }
    [Serializable]
    public class WindowFrameDataEntry
    {
        public string Key;
        public WindowFrameData Value;
    }
}
