namespace CALRERA.WindowFramework
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// Persistent serializable data for a WindowFrame window instance.
    /// Stores window position, size, state, and docking information for save/load.
    /// </summary>
    [Serializable]
    public class WindowFrameData
    {
        /// <summary>Unique identifier for this window instance.</summary>
        public string windowId;

        /// <summary>Parent object ID for GameObject-based instance tracking.</summary>
        public string parentObjectId;

        /// <summary>UI element name within the window.</summary>
        public string name;

        /// <summary>Window title text.</summary>
        public string title;

        /// <summary>Type identifier for the window (typically the C# class name).</summary>
        public string windowType;

        /// <summary>Current window position on screen.</summary>
        public Vector2 location;

        /// <summary>Whether the window is locked from moving/resizing.</summary>
        public bool locked;

        /// <summary>Window opacity/transparency (0-1).</summary>
        public float opacity;

        /// <summary>Current window size dimensions.</summary>
        public Vector2 size;

        /// <summary>Whether the window is currently visible.</summary>
        public bool visible;

        /// <summary>Whether the window was open when last saved.</summary>
        public bool wasOpen;

        /// <summary>When true, window reopens at its defined position instead of last saved location.</summary>
        public bool lockedToStartPosition;

        /// <summary>Named start position or Custom when using custom location coordinates.</summary>
        public WindowFramePosition windowFrameStartPosition;

        /// <summary>Stable StartupUI hosting-window key for this child, or None.</summary>
        public string parentHostWindowKey;

        /// <summary>Active tab index for hosted tab panels within this window.</summary>
        public int activeTabIndex;

        /// <summary>Ordered stable keys of tabs in a hosted tab panel.</summary>
        public List<string> dockedTabKeys = new();
    }
}
