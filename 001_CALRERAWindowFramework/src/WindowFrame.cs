using UnityEngine;
using UnityEngine.UIElements;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CALRERA.WindowFramework.Manipulators;
using Color = UnityEngine.Color;
using CALRERA.WindowFramework.Theming;
using CALRERA.WindowFramework.Telemetry;
using Object = UnityEngine.Object;
using Rect = UnityEngine.Rect;

namespace CALRERA.WindowFramework
{
    [UxmlElement]
    public partial class WindowFrame : VisualElement
    {
        #region Uxml Attributes

        /// <summary>
        /// Backing value for Title. WindowFrameHeader copies it into the title label when the
        /// constructor builds the layout, so the label shows this default until Title is assigned.
        /// </summary>
        private string _title = "Window Title";

        /// <summary>
        /// Third segment of the memory key "type|ParentObjectId|WindowId". While it is null or
        /// empty, SaveWindowData stores nothing, and the tab-docking code skips its memory-record
        /// updates.
        /// </summary>
        [UxmlAttribute] public string WindowId { get; set; }

        private string _parentObjectId;

        /// <summary>
        /// Second segment of the memory key. For example, runtime type My.Bag, parent "inv" and id
        /// "main" give the key "My.Bag|inv|main", and a different parent id keeps two instances of
        /// one window type apart.
        /// </summary>
        [UxmlAttribute]
        public string ParentObjectId
        {
            get => _parentObjectId;
            set => _parentObjectId = value;
        }

        /// <summary>
        /// Read by ApplyOpeningPosition, which switches on the named positions, and by
        /// TryApplyOpeningGeometry, which treats the enum's integer value as a cell of a 3×3 grid
        /// (value % 3 is the column, value / 3 the row).
        /// </summary>
        private WindowFramePosition _selectedPosition;

        [UxmlAttribute]
        public WindowFramePosition StartPosition
        {
            get => _selectedPosition;
            set => _selectedPosition = value;
        }

        private bool _lockedToStartPosition;

        /// <summary>
        /// When true, memory loading is skipped, and both GeometryChangeCallback and the
        /// screen-size callback push the frame back to its start position after any move.
        /// </summary>
        [UxmlAttribute]
        public bool LockedToStartPosition
        {
            get => _lockedToStartPosition;
            set
            {
                _lockedToStartPosition = value;
                // Setting true schedules a move to the start position; setting false leaves the
                // frame where it is.
                if (value) SetOpeningPosition();
            }
        }

        /// <summary>
        /// Gates OnWindowMove, SaveWindowData and LoadWindowData; with it off, nothing is saved or
        /// restored for this frame.
        /// </summary>
        [UxmlAttribute]
        public bool WindowMemoryEnabled { get; set; }

        /// <summary>
        /// Read by HandleMultipleInstanceCheck. Property setters can only run after the constructor
        /// returns, so the check made inside the constructor always sees this initial true; the
        /// check in InitializeWindowGeometry is the one that can act on a false value.
        /// </summary>
        [UxmlAttribute] public bool AllowMultipleInstances { get; set; } = true;

        private bool _fullScreen;

        /// <summary>
        /// The getter reports _fullScreen, but the setter goes through SetFullScreenMode. That call
        /// ignores the request while AllowFullscreen is false or Locked or LockedFullscreen is
        /// true, so reading back right after an assignment can return the old value.
        /// </summary>
        [UxmlAttribute]
        public bool Fullscreen
        {
            get => _fullScreen;
            set => SetFullScreenMode(value);
        }

        private bool _lockedFullScreen;

        [UxmlAttribute]
        public bool LockedFullscreen
        {
            get => _lockedFullScreen;
            set
            {
                // Fullscreen is set before the lock, which SetFullScreenMode refuses to change.
                if (value) Fullscreen = true;
                // Clearing the lock does not leave fullscreen; it only lets
                // SetFullScreenMode(false) and the Restore menu entry act again.
                _lockedFullScreen = value;
            }
        }

        /// <summary>
        /// Also disables the Fullscreen and Restore context-menu entries when false.
        /// </summary>
        [UxmlAttribute] public bool AllowFullscreen { get; set; } = true;

        /// <summary>
        /// While tabs are nested, SwitchToTab overwrites the label with the active tab's title, so
        /// the label can differ from this value. DockTab uses this value as the host tab's title,
        /// or "Main" when it is empty.
        /// </summary>
        [UxmlAttribute]
        public string Title
        {
            get => _title;
            set
            {
                _title = value;
                // _titleLabel is already assigned by the field initializer and then replaced in
                // CreateLayout, so the label exists whenever this setter runs.
                _titleLabel.text = _title;
            }
        }

        private float _minWidth = 50f;

        /// <summary>
        /// Writes the inline min-width style. The constructor sets a floor of 20, and the 50 held
        /// in the field reaches the style only once this setter is called.
        /// </summary>
        [UxmlAttribute]
        public float MinWidth
        {
            get => _minWidth;
            set
            {
                _minWidth = value;
                style.minWidth = new(_minWidth);
            }
        }

        private float _minHeight = 50f;

        [UxmlAttribute]
        public float MinHeight
        {
            get => _minHeight;
            set
            {
                _minHeight = value;
                style.minHeight = new(_minHeight);
            }
        }

        /// <summary>
        /// Fallback size used when no inline or resolved width is known: in
        /// InitializeWindowGeometry, Undock, the pre-dock rectangle capture and the tab tear-off
        /// paths.
        /// </summary>
        private float _defaultWidth = 300f;

        [UxmlAttribute]
        public float DefaultWidth
        {
            get => _defaultWidth;
            set
            {
                _defaultWidth = value;
                // The inline width is written only while the frame is not attached to a panel.
                // After attaching, a new value affects only later fallbacks, never the current
                // size.
                if (panel == null) style.width = value;
            }
        }

        private float _defaultHeight = 300f;

        [UxmlAttribute]
        public float DefaultHeight
        {
            get => _defaultHeight;
            set
            {
                _defaultHeight = value;
                if (panel == null) style.height = value;
            }
        }

        /// <summary>
        /// The frame's own sheets, tracked apart from _controllerThemeSheets so that replacing one
        /// list never removes the other's sheets.
        /// </summary>
        private List<StyleSheet> _styleSheet;

        /// <summary>
        /// The setter always works on a copy of the assigned list; null becomes an empty list, so
        /// later changes to the caller's list have no effect here.
        /// </summary>
        [UxmlAttribute]
        public List<StyleSheet> StyleSheet
        {
            get => _styleSheet;
            set
            {
                var nextTheme = value == null ? new List<StyleSheet>() : new List<StyleSheet>(value);
                // In play mode, before the first attach, the list is only stored, unless the frame
                // is modal-owned. OnAttachToPanel adds it later.
                if (Application.isPlaying && !_openingStylesApplied && !ModalPresentationOwned)
                {
                    _styleSheet = nextTheme;
                    return;
                }

                // Normal path: the previous own sheets are removed and the new ones added, and the
                // field is updated only after UpdateTheme returns.
                try
                {
                    UpdateTheme(nextTheme, _styleSheet);
                    _styleSheet = nextTheme;
                }
                catch (Exception ex)
                {
                    // On failure, any sheets from the new list that were already added are removed
                    // again. If a controller exists, the frame's own list is then replaced with
                    // the controller's current theme sheets.
                    UpdateTheme(null, nextTheme);
                    if (WindowFrameController.Instance)
                    {
                        var currentTheme = WindowFrameController.Instance.CurrentThemeStylesheets;
                        UpdateTheme(currentTheme, _styleSheet);
                        _styleSheet = currentTheme == null ? null : new List<StyleSheet>(currentTheme);
                    }

                    // The failure is written with Console.WriteLine, not Unity's Debug log.
                    Console.WriteLine("Error loading style sheet: " + ex);
                }
            }
        }

        /// <summary>
        /// Only affects rendering: SetHeaderFade dims the header and title while the frame is
        /// inactive.
        /// </summary>
        private bool _active = true;

        [UxmlAttribute]
        public bool Active
        {
            get => _active;
            set
            {
                _active = value;
                SetHeaderFade();
                MarkDirtyRepaint();
            }
        }

        /// <summary>
        /// Both disables and hides the header. Since the header carries the dragger and the
        /// double-click fullscreen manipulator, a hidden header also removes those gestures.
        /// </summary>
        [UxmlAttribute]
        public bool ShowHeader
        {
            get => _showHeader;
            set
            {
                _showHeader = value;
                _header.SetEnabled(value);
                _header.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        private bool _showHeader = true;

        private bool _showFooter = true;

        /// <summary>
        /// While tabs are nested, the value is also stored on the active tab entry, so SwitchToTab
        /// can restore it per tab.
        /// </summary>
        [UxmlAttribute]
        public bool ShowFooter
        {
            get => _showFooter;
            set
            {
                _showFooter = value;
                // The range check covers _activeTabIndex staying at an old value after the tab
                // list has been emptied.
                if (_nestedTabs.Count > 0 && _activeTabIndex >= 0 && _activeTabIndex < _nestedTabs.Count)
                {
                    _nestedTabs[_activeTabIndex].ShowFooter = value;
                }

                if (_footer != null)
                {
                    _footer.SetEnabled(value);
                    _footer.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
                }
            }
        }

        /// <summary>
        /// One switch for both the footer grip and all perimeter handles. Locked hides them again
        /// only while this is true.
        /// </summary>
        private bool _allowResize = true;

        [UxmlAttribute]
        public bool AllowResize
        {
            get => _allowResize;
            set
            {
                _allowResize = value;
                _resizeArea.SetEnabled(value);
                _resizeArea.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
                // Perimeter handles follow the same flag as the footer grip.
                UpdatePerimeterResizeHandles(value);
            }
        }

        // ── Window Docking State ────────────────
        private WindowDockState _dockState = WindowDockState.Floating;
        /// <summary>
        /// The setter records the state without moving or resizing the frame. UndockTab uses it to
        /// carry a docked label over to a new host, while DockTo and Undock change the geometry as
        /// well.
        /// </summary>
        public WindowDockState DockState
        {
            get => _dockState;
            set => _dockState = value;
        }

        /// <summary>
        /// Floating geometry remembered by DockTo, and by DockTab for an incoming frame. It is only
        /// captured when leaving Floating, so docking left and then right keeps the original
        /// floating rectangle for Undock.
        /// </summary>
        private Rect _preDockRect;
        public Rect PreDockRect
        {
            get => _preDockRect;
            set => _preDockRect = value;
        }


        // ── Tab Docking State ────────
        private readonly List<WindowTabEntry> _nestedTabs = new List<WindowTabEntry>();
        /// <summary>
        /// Once DockTab starts nesting, entry 0 holds the host's own former content. Each entry
        /// keeps its content wrapper, tab button, footer toolbar, footer visibility and the window
        /// it came from.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<WindowTabEntry> NestedTabs => _nestedTabs;

        /// <summary>
        /// The tab bar stays hidden until the first DockTab. _tabContainer holds the tab buttons in
        /// list order.
        /// </summary>
        private VisualElement _tabBar;
        private VisualElement _tabContainer;
        /// <summary>
        /// Index into _nestedTabs. It is not reset when the list empties, so readers check its
        /// range first.
        /// </summary>
        private int _activeTabIndex = 0;

        public int ActiveTabIndex => _activeTabIndex;

        // ── Docking Core APIs ──────────────────────

        public void DockTo(WindowDockState targetState)
        {
            // The operation is timed by WindowFrameTelemetry until the method returns.
            using var operation = WindowFrameTelemetry.Measure("WINDOW_DOCK", TelemetryChannel.WindowDocking, GetType().Name);
            // Floating is handled by Undock, which restores the remembered rectangle.
            if (targetState == WindowDockState.Floating)
            {
                Undock();
                return;
            }

            // Uses resolved values when they are positive, otherwise the inline style, and for
            // size finally DefaultWidth or DefaultHeight. Before any layout, with no inline size,
            // the rectangle becomes (0, 0, 300, 300) with the default sizes.
            if (_dockState == WindowDockState.Floating)
            {
                _preDockRect = new Rect(
                    resolvedStyle.left > 0 ? resolvedStyle.left : style.left.value.value,
                    resolvedStyle.top > 0 ? resolvedStyle.top : style.top.value.value,
                    resolvedStyle.width > 0 ? resolvedStyle.width : (style.width.value.value > 0 ? style.width.value.value : DefaultWidth),
                    resolvedStyle.height > 0 ? resolvedStyle.height : (style.height.value.value > 0 ? style.height.value.value : DefaultHeight)
                );
            }

            _dockState = targetState;
            // The parent's laid-out size, or the screen when there is no parent or it has no size
            // yet. For example, a 1920×1080 parent gives RightHalf left 960, width 960 and height
            // 1080.
            float parentW = parent != null ? parent.resolvedStyle.width : Screen.width;
            float parentH = parent != null ? parent.resolvedStyle.height : Screen.height;
            if (parentW <= 0) parentW = Screen.width;
            if (parentH <= 0) parentH = Screen.height;

            // Each state sets all four of left, top, width and height. A value that is not listed
            // changes _dockState but leaves the geometry as it was.
            switch (targetState)
            {
                case WindowDockState.LeftHalf:
                    style.left = 0;
                    style.top = 0;
                    style.width = parentW / 2;
                    style.height = parentH;
                    break;
                case WindowDockState.RightHalf:
                    style.left = parentW / 2;
                    style.top = 0;
                    style.width = parentW / 2;
                    style.height = parentH;
                    break;
                case WindowDockState.TopHalf:
                    style.left = 0;
                    style.top = 0;
                    style.width = parentW;
                    style.height = parentH / 2;
                    break;
                case WindowDockState.BottomHalf:
                    style.left = 0;
                    style.top = parentH / 2;
                    style.width = parentW;
                    style.height = parentH / 2;
                    break;
                case WindowDockState.Maximized:
                    style.left = 0;
                    style.top = 0;
                    style.width = parentW;
                    style.height = parentH;
                    break;
            }

            // Logs the inline values just written, not the laid-out result.
            WindowFrameTelemetry.LogDocking("DOCK_SPLIT", this, targetState.ToString(), new Vector2(style.left.value.value, style.top.value.value), $"w={style.width.value.value},h={style.height.value.value}");
        }

        /// <summary>
        /// The header's drag manipulator. A tab torn off its host uses it to carry the ongoing
        /// mouse drag over to the restored frame.
        /// </summary>
        public WindowFrameDragger Dragger => _dragger;

        public void DockTab(WindowFrame incoming)
        {
            using var operation = WindowFrameTelemetry.Measure("WINDOW_TAB_DOCK", TelemetryChannel.WindowDocking, GetType().Name);
            // Both frames must allow tab docking, and a frame cannot dock into itself. A rejection
            // is only logged.
            if (incoming == null || incoming == this || !AllowTabDocking || !incoming.AllowTabDocking)
            {
                WindowFrameTelemetry.LogOperation("WINDOW_TAB_DOCK_REJECTED", TelemetryChannel.WindowDocking, GetType().Name, "InvalidTargetOrPermission");
                return;
            }

            // Migrate host's own existing direct content container to Tab 0 layer
            if (_nestedTabs.Count == 0)
            {
                // The wrapper fills the content area. Children are moved one at a time from index
                // 0, because Add reparents each child and removes it from _content, so the loop
                // ends once _content is empty.
                var selfContent = new VisualElement { name = "tabContent_self" };
                selfContent.style.flexGrow = 1;
                selfContent.style.flexShrink = 0;
                selfContent.style.width = Length.Percent(100);
                selfContent.style.height = Length.Percent(100);

                while (_content.childCount > 0)
                {
                    selfContent.Add(_content[0]);
                }
                _content.Add(selfContent);

                // The host tab keeps the current footer toolbar and footer visibility, so
                // switching back to it restores them.
                var selfTab = new WindowTabEntry
                {
                    Title = string.IsNullOrEmpty(Title) ? "Main" : Title,
                    Content = selfContent,
                    Footer = FooterToolbar,
                    ShowFooter = ShowFooter,
                    SourceWindow = this
                };
                // Tab buttons look up their entry with IndexOf when an event happens, so removing
                // other tabs never leaves a stale index in a button.
                selfTab.TabElement = CreateTabButton(selfTab, 0);
                _nestedTabs.Add(selfTab);
                _tabContainer.Add(selfTab.TabElement);
            }

            // Create isolated tab content container for incoming window
            var incomingContent = new VisualElement { name = "tabContent_" + incoming.Title };
            incomingContent.style.flexGrow = 1;
            incomingContent.style.flexShrink = 0;
            incomingContent.style.width = Length.Percent(100);
            incomingContent.style.height = Length.Percent(100);

            // Only the incoming frame's content children move. That frame keeps its header and
            // footer but is left with an empty content area until it is undocked.
            while (incoming.Content.childCount > 0)
            {
                incomingContent.Add(incoming.Content[0]);
            }
            _content.Add(incomingContent);

            var incomingTab = new WindowTabEntry
            {
                Title = string.IsNullOrEmpty(incoming.Title) ? incoming.name : incoming.Title,
                Content = incomingContent,
                Footer = incoming.FooterToolbar,
                ShowFooter = incoming.ShowFooter,
                SourceWindow = incoming
            };

            // The count before the Add, so it is the new tab's index: the first DockTab gives the
            // host tab 0 and the incoming tab 1.
            int tabIndex = _nestedTabs.Count;
            incomingTab.TabElement = CreateTabButton(incomingTab, tabIndex);
            _nestedTabs.Add(incomingTab);
            _tabContainer.Add(incomingTab.TabElement);

            // Capture bounds before hierarchy removal
            if (incoming._preDockRect.width <= 0)
            {
                // Only when the incoming frame has no remembered rectangle yet, so a frame that
                // was docked to a half keeps its earlier floating geometry.
                incoming._preDockRect = new Rect(
                    incoming.resolvedStyle.left > 0 ? incoming.resolvedStyle.left : incoming.style.left.value.value,
                    incoming.resolvedStyle.top > 0 ? incoming.resolvedStyle.top : incoming.style.top.value.value,
                    incoming.resolvedStyle.width > 0 ? incoming.resolvedStyle.width : (incoming.style.width.value.value > 0 ? incoming.style.width.value.value : incoming.DefaultWidth),
                    incoming.resolvedStyle.height > 0 ? incoming.resolvedStyle.height : (incoming.style.height.value.value > 0 ? incoming.style.height.value.value : incoming.DefaultHeight)
                );
            }

            // The incoming frame leaves its parent but stays referenced as the tab's SourceWindow.
            // Its detach handler raises OnWindowFrameRemoved.
            incoming.RemoveFromHierarchy();

            // Record the host window in the docked window's memory record
            if (!string.IsNullOrEmpty(incoming.WindowId) && WindowFrameController.Instance != null)
            {
                // Same key format as SaveWindowData. An existing record of the docked frame is
                // pointed at this host's key; no new record is created.
                string incomingKey = incoming.GetType() + "|" + incoming.ParentObjectId + "|" + incoming.WindowId;
                var data = WindowFrameController.Instance.GetWindowData(incomingKey);
                if (data != null)
                {
                    data.parentHostWindowKey = GetType() + "|" + _parentObjectId + "|" + WindowId;
                    WindowFrameController.Instance.AddOrUpdateWindowData(incomingKey, data);
                }
            }

            // SwitchToTab makes the new tab active, hides the other wrappers and swaps in its
            // footer.
            _tabBar.style.display = DisplayStyle.Flex;
            SwitchToTab(tabIndex);

            // The save runs at least 2 ms later on the element's scheduler, so the host record
            // lists the docked tabs' keys.
            schedule.Execute(SaveWindowData).ExecuteLater(2);

            WindowFrameTelemetry.LogDocking("TAB_NEST", this, "Nested", new Vector2(style.left.value.value, style.top.value.value), $"dockedTab={incomingTab.Title},totalTabs={_nestedTabs.Count}");
        }

        public WindowFrame UndockTab(int index, Vector2? mousePos = null)
        {
            using var operation = WindowFrameTelemetry.Measure("WINDOW_TAB_UNDOCK", TelemetryChannel.WindowDocking, GetType().Name);
            // An out-of-range index is logged and returns null; callers check the result before
            // using it.
            if (index < 0 || index >= _nestedTabs.Count)
            {
                WindowFrameTelemetry.LogOperation("WINDOW_TAB_UNDOCK_REJECTED", TelemetryChannel.WindowDocking, GetType().Name, "InvalidIndex");
                return null;
            }

            // The entry and its button are removed before either branch, so the count checks below
            // already see the shorter list.
            var tab = _nestedTabs[index];
            _nestedTabs.RemoveAt(index);
            tab.TabElement.RemoveFromHierarchy();

            WindowFrame restoredWindow;

            // Two cases: the host's own tab is being pulled out, or a tab that came from another
            // frame.
            if (tab.SourceWindow == this)
            {
                // Dragging the primary host tab
                var originalDockState = _dockState;
                // Captured because the code below resets _dockState and keeps using the docked
                // state and rectangle.
                var originalRect = _preDockRect;

                // Detach content
                if (tab.Content != null)
                {
                    // The host wrapper leaves _content and its children go back into _content
                    // directly. Wrappers of other tabs stay in _content until they are handed on
                    // below.
                    tab.Content.RemoveFromHierarchy();
                    while (tab.Content.childCount > 0)
                    {
                        _content.Add(tab.Content[0]);
                    }
                }

                // The title label shows the host tab's title again; Title itself was never changed
                // by nesting.
                _titleLabel.text = tab.Title;

                // If tabs remain, the first of them becomes the host for the rest, so they stay
                // grouped in another frame.
                if (_nestedTabs.Count > 0)
                {
                    var followTab = _nestedTabs[0];
                    _nestedTabs.RemoveAt(0);
                    followTab.TabElement.RemoveFromHierarchy();

                    // A follow tab without a source window gets a new base WindowFrame titled
                    // after the tab.
                    var nextHost = followTab.SourceWindow ?? new WindowFrame { Title = followTab.Title };
                    if (followTab.Content != null)
                    {
                        followTab.Content.RemoveFromHierarchy();
                        // The follower's content area is emptied before the tab's children are
                        // moved in.
                        nextHost.Content.Clear();
                        while (followTab.Content.childCount > 0)
                        {
                            nextHost.Content.Add(followTab.Content[0]);
                        }
                    }

                    // Bring existing geometry
                    var root = WindowFrameController.Instance?.RootElement ?? parent;
                    // Without a root, the follower is never placed, and the remaining entries are
                    // dropped from the list by the Clear that follows.
                    if (root != null && nextHost != this)
                    {
                        // The follower takes this frame's current geometry, so it appears where
                        // the group stood. For example, a host at (100, 50) sized 400×300 gives
                        // the follower the same values.
                        float left = resolvedStyle.left > 0 ? resolvedStyle.left : style.left.value.value;
                        float top = resolvedStyle.top > 0 ? resolvedStyle.top : style.top.value.value;
                        float width = resolvedStyle.width > 0 ? resolvedStyle.width : (style.width.value.value > 0 ? style.width.value.value : DefaultWidth);
                        float height = resolvedStyle.height > 0 ? resolvedStyle.height : (style.height.value.value > 0 ? style.height.value.value : DefaultHeight);

                        nextHost.style.left = left;
                        nextHost.style.top = top;
                        nextHost.style.width = width;
                        nextHost.style.height = height;

                        // The follower inherits the dock state label but DockTo is not called; its
                        // geometry is the copied rectangle.
                        if (originalDockState != WindowDockState.Floating)
                        {
                            nextHost.DockState = originalDockState;
                        }

                        // The follower is added under the root and raised above its siblings.
                        root.Add(nextHost);
                        nextHost.BringToFront();

                        // Distribute remaining tabs sequentially to next host
                        while (_nestedTabs.Count > 0)
                        {
                            // Each entry is removed from this frame before DockTab runs, so
                            // DockTab never sees it in two hosts. Entries without a source window
                            // are dropped.
                            var nextInner = _nestedTabs[0];
                            _nestedTabs.RemoveAt(0);
                            nextInner.TabElement.RemoveFromHierarchy();
                            if (nextInner.SourceWindow != null)
                            {
                                // The tab's content lives in this frame's wrapper; it goes back to its window before re-docking.
                                nextInner.Content?.RemoveFromHierarchy();
                                while (nextInner.Content != null && nextInner.Content.childCount > 0) nextInner.SourceWindow.Content.Add(nextInner.Content[0]);
                                // The first DockTab call on the follower also wraps its own
                                // content as its tab 0, so the follower's list ends with its own
                                // tab followed by the re-docked ones.
                                nextHost.DockTab(nextInner.SourceWindow);
                            }
                        }
                    }
                }

                // This frame is a plain window again: no tabs, hidden tab bar.
                _nestedTabs.Clear();
                _tabBar.style.display = DisplayStyle.None;

                // A docked host returns to its remembered floating size, or the defaults. Its
                // position is left as it is unless a cursor position is given below.
                if (originalDockState != WindowDockState.Floating)
                {
                    _dockState = WindowDockState.Floating;
                    float w = originalRect.width > 0 ? originalRect.width : DefaultWidth;
                    float h = originalRect.height > 0 ? originalRect.height : DefaultHeight;
                    style.width = w;
                    style.height = h;
                }

                // The tab list is already empty here, so these setters change only the frame's own
                // footer, not an entry.
                ShowFooter = tab.ShowFooter;
                FooterToolbar = tab.Footer;
                restoredWindow = this;

                // The frame is centred horizontally on the cursor with its top 15 px above it,
                // clamped at 0. For example, a cursor at (500, 200) with width 300 gives left 350
                // and top 185.
                if (mousePos.HasValue)
                {
                    float w = style.width.value.value > 0 ? style.width.value.value : (resolvedStyle.width > 0 ? resolvedStyle.width : DefaultWidth);
                    style.left = Mathf.Max(0, mousePos.Value.x - w / 2);
                    style.top = Mathf.Max(0, mousePos.Value.y - 15f);
                }

                // The torn-off host is raised and made the active window.
                BringToFront();
                WindowFrameController.Instance?.SetActiveWindow(this);
            }
            else
            {
                // Emancipating an existing child/incoming window into its own independent floating host
                restoredWindow = tab.SourceWindow;

                // Ensure it has a valid host instance
                if (restoredWindow == null)
                {
                    // A fresh base WindowFrame stands in when the entry has no source window.
                    restoredWindow = new WindowFrame { Title = tab.Title };
                }

                // A docked source returns to its remembered floating size and is marked Floating.
                if (restoredWindow.DockState != WindowDockState.Floating)
                {
                    restoredWindow.DockState = WindowDockState.Floating;
                    float w = restoredWindow.PreDockRect.width > 0 ? restoredWindow.PreDockRect.width : restoredWindow.DefaultWidth;
                    float h = restoredWindow.PreDockRect.height > 0 ? restoredWindow.PreDockRect.height : restoredWindow.DefaultHeight;
                    restoredWindow.style.width = w;
                    restoredWindow.style.height = h;
                }
                else
                {
                    // A floating source keeps its inline size, falling back to the remembered
                    // rectangle, then to its defaults.
                    float w = restoredWindow.style.width.value.value > 0 ? restoredWindow.style.width.value.value : (restoredWindow.PreDockRect.width > 0 ? restoredWindow.PreDockRect.width : restoredWindow.DefaultWidth);
                    float h = restoredWindow.style.height.value.value > 0 ? restoredWindow.style.height.value.value : (restoredWindow.PreDockRect.height > 0 ? restoredWindow.PreDockRect.height : restoredWindow.DefaultHeight);
                    restoredWindow.style.width = w;
                    restoredWindow.style.height = h;
                }

                // The tab's children go back into the source frame; anything already in that
                // frame's content area is cleared first.
                if (tab.Content != null)
                {
                    tab.Content.RemoveFromHierarchy();
                    restoredWindow.Content.Clear();
                    while (tab.Content.childCount > 0)
                    {
                        restoredWindow.Content.Add(tab.Content[0]);
                    }
                }

                // The restored frame takes the footer visibility and toolbar that the tab entry
                // held.
                restoredWindow.ShowFooter = tab.ShowFooter;
                restoredWindow.FooterToolbar = tab.Footer;

                // The controller's root element is preferred over this frame's parent as the place
                // for the restored frame.
                var root = WindowFrameController.Instance?.RootElement ?? parent;
                if (root != null && restoredWindow != this)
                {
                    // Set so that memory restore, SetOpeningPosition and TryApplyOpeningGeometry
                    // keep the placement made here rather than moving the frame to a saved
                    // location or its StartPosition, unless LockedToStartPosition is set.
                    restoredWindow._overrideStartPosition = true;

                    // An inline opacity reads 0 when none was set, so 0 is treated as fully
                    // opaque.
                    float targetOpacity = restoredWindow.style.opacity.value;
                    if (targetOpacity <= 0f) targetOpacity = 1f;
                    
                    // Hidden while it is added and positioned; the scheduled call below restores
                    // the opacity at least 5 ms later.
                    restoredWindow.style.opacity = 0f; // Hide tentatively during desktop alignment

                    // Same drop formula as the host branch: centred on the cursor horizontally and
                    // 15 px above it.
                    if (mousePos.HasValue)
                    {
                        float w = restoredWindow.style.width.value.value > 0 ? restoredWindow.style.width.value.value : (restoredWindow.resolvedStyle.width > 0 ? restoredWindow.resolvedStyle.width : DefaultWidth);
                        restoredWindow.style.left = Mathf.Max(0, mousePos.Value.x - w / 2);
                        restoredWindow.style.top = Mathf.Max(0, mousePos.Value.y - 15f);
                    }

                    root.Add(restoredWindow);
                    restoredWindow.BringToFront();
                    WindowFrameController.Instance?.SetActiveWindow(restoredWindow);

                    // The earlier opacity comes back on a later scheduler tick, after the new
                    // position has been laid out.
                    restoredWindow.schedule.Execute(() => 
                    {
                        restoredWindow.style.opacity = targetOpacity;
                    }).ExecuteLater(5);
                }

                // Remove persistent memory of its parentHost mapping
                if (!string.IsNullOrEmpty(restoredWindow.WindowId) && WindowFrameController.Instance != null)
                {
                    // The link to this host is cleared from the restored frame's existing record;
                    // no new record is created.
                    string restoredKey = restoredWindow.GetType() + "|" + restoredWindow.ParentObjectId + "|" + restoredWindow.WindowId;
                    var data = WindowFrameController.Instance.GetWindowData(restoredKey);
                    if (data != null)
                    {
                        data.parentHostWindowKey = null;
                        WindowFrameController.Instance.AddOrUpdateWindowData(restoredKey, data);
                    }
                }

                // Clean up if this was the last tab
                if (_nestedTabs.Count <= 1)
                {
                    // With exactly one tab left, its title, footer and children go straight back
                    // into _content, its wrapper is dropped and the list is emptied, so the frame
                    // no longer looks nested.
                    if (_nestedTabs.Count == 1)
                    {
                        var leftoverTab = _nestedTabs[0];
                        _titleLabel.text = leftoverTab.Title;
                        // Removes the remaining wrapper (and any other children) from _content
                        // before the leftover tab's children are moved in.
                        _content.Clear();
                        if (leftoverTab.Content != null)
                        {
                            leftoverTab.Content.style.display = DisplayStyle.Flex;
                            while (leftoverTab.Content.childCount > 0)
                            {
                                _content.Add(leftoverTab.Content[0]);
                            }
                        }
                        ShowFooter = leftoverTab.ShowFooter;
                        FooterToolbar = leftoverTab.Footer;
                        leftoverTab.TabElement.RemoveFromHierarchy();
                        _nestedTabs.Clear();
                    }
                    // With zero or one tab left, the tab bar is hidden.
                    _tabBar.style.display = DisplayStyle.None;
                }
                else
                {
                    // Keeps the selection near the removed position. For example, removing index 3
                    // of 4 leaves 3 tabs, and the index is clamped to 2.
                    int switchIdx = Mathf.Clamp(index, 0, _nestedTabs.Count - 1);
                    SwitchToTab(switchIdx);
                }
            }

            // Without a cursor, the logged position is (0, 0).
            WindowFrameTelemetry.LogDocking("TAB_UNDOCK", this, "TearOff", mousePos ?? Vector2.zero, $"undockedTitle={tab.Title},remainingTabs={_nestedTabs.Count}");
            return restoredWindow;
        }

        public void SwitchToTab(int index)
        {
            using var operation = WindowFrameTelemetry.Measure("WINDOW_TAB_SELECT", TelemetryChannel.WindowDocking, GetType().Name);
            // An invalid index is logged and the current selection is kept.
            if (index < 0 || index >= _nestedTabs.Count)
            {
                WindowFrameTelemetry.LogOperation("WINDOW_TAB_SELECT_REJECTED", TelemetryChannel.WindowDocking, GetType().Name, "InvalidIndex");
                return;
            }

            _activeTabIndex = index;
            var tab = _nestedTabs[index];

            if (_titleLabel != null)
            {
                _titleLabel.text = tab.Title;
            }

            // Only the chosen wrapper is displayed. Entries with no content are skipped.
            for (int i = 0; i < _nestedTabs.Count; i++)
            {
                var t = _nestedTabs[i];
                if (t.Content != null)
                {
                    t.Content.style.display = i == index ? DisplayStyle.Flex : DisplayStyle.None;
                }
            }

            // The active class on the chosen button lets the style sheets mark the selected tab.
            for (int i = 0; i < _nestedTabs.Count; i++)
            {
                var tabEl = _nestedTabs[i].TabElement;
                if (i == index)
                {
                    tabEl.AddToClassList("windowFrame__tab-item--active");
                }
                else
                {
                    tabEl.RemoveFromClassList("windowFrame__tab-item--active");
                }
            }

            // The field and the footer are set from the entry directly, so the entry's own value
            // is only read here.
            _showFooter = tab.ShowFooter;
            if (_footer != null)
            {
                _footer.style.display = tab.ShowFooter ? DisplayStyle.Flex : DisplayStyle.None;
                _footer.SetEnabled(tab.ShowFooter);
            }

            // Only the toolbar area changes; the _footerToolbar field is not updated, so the
            // FooterToolbar getter keeps returning the value last assigned through its setter.
            if (_footerToolbarArea != null)
            {
                _footerToolbarArea.Clear();
                if (tab.Footer != null)
                {
                    _footerToolbarArea.Add(tab.Footer);
                }
            }
        }

        private VisualElement CreateTabButton(WindowTabEntry entry, int index)
        {
            // Each button's handlers close over the entry itself, not an index, and look up the
            // current position when they fire.
            var tabRoot = new VisualElement
            {
                name = "windowTabItem",
                pickingMode = PickingMode.Position
            };
            tabRoot.AddToClassList("windowFrame__tab-item");

            var label = new Label(entry.Title)
            {
                name = "windowTabTitleLabel",
                pickingMode = PickingMode.Position
            };
            label.AddToClassList("windowFrame__tab-label");
            tabRoot.Add(label);

            // The close button undocks the tab without a cursor position, so the tab becomes a
            // floating frame at its kept geometry.
            var closeBtn = new Button(() =>
            {
                int currentIdx = _nestedTabs.IndexOf(entry);
                if (currentIdx >= 0)
                {
                    UndockTab(currentIdx);
                }
            })
            {
                name = "windowTabCloseButton",
                text = "✕"
            };
            closeBtn.AddToClassList("windowFrame__tab-close-button");
            tabRoot.Add(closeBtn);

            // Per-button press and drag state, shared by the three mouse handlers below.
            Vector2 clickPos = Vector2.zero;
            bool isMouseDown = false;
            bool hasDraggedOff = false;

            // A left press captures the mouse, so move and up events reach this button even after
            // the pointer leaves it.
            tabRoot.RegisterCallback<MouseDownEvent>(evt =>
            {
                if (evt.button == 0)
                {
                    isMouseDown = true;
                    hasDraggedOff = false;
                    clickPos = evt.mousePosition;
                    MouseCaptureController.CaptureMouse(tabRoot);
                    evt.StopPropagation();
                }
            });

            tabRoot.RegisterCallback<MouseMoveEvent>(evt =>
            {
                if (isMouseDown && !hasDraggedOff)
                {
                    // Squared distance, compared against 10 px squared. A move of (6, 8) gives
                    // exactly 100 and does not yet tear off; (6, 9) gives 117 and does.
                    float dist = (evt.mousePosition - clickPos).sqrMagnitude;
                    if (dist > 100f) // Crossed drag threshold (10px)
                    {
                        hasDraggedOff = true;
                        isMouseDown = false;
                        MouseCaptureController.ReleaseMouse(tabRoot);

                        int currentIdx = _nestedTabs.IndexOf(entry);
                        if (currentIdx >= 0)
                        {
                            // Converted to panel coordinates when attached, since the restored
                            // frame is placed under the root element.
                            Vector2 localMousePos = evt.mousePosition;
                            if (panel != null && tabRoot.panel != null)
                            {
                                localMousePos = tabRoot.LocalToWorld(evt.localMousePosition);
                            }

                            // The tab is undocked at the cursor, then the restored frame's dragger
                            // continues the drag, so one gesture both tears off and moves it.
                            var restoredWindow = UndockTab(currentIdx, localMousePos);
                            if (restoredWindow != null && restoredWindow.Dragger != null)
                            {
                                restoredWindow.Dragger.StartDirectDrag(localMousePos, 10);
                            }
                        }
                        evt.StopPropagation();
                    }
                }
            });

            // A release that never crossed the threshold counts as a click and selects the tab.
            tabRoot.RegisterCallback<MouseUpEvent>(evt =>
            {
                if (isMouseDown)
                {
                    isMouseDown = false;
                    MouseCaptureController.ReleaseMouse(tabRoot);
                    if (!hasDraggedOff)
                    {
                        int currentIdx = _nestedTabs.IndexOf(entry);
                        if (currentIdx >= 0)
                        {
                            SwitchToTab(currentIdx);
                        }
                    }
                    evt.StopPropagation();
                }
            });

            return tabRoot;
        }

        public void Undock(Vector2? cursorPos = null)
        {
            using var operation = WindowFrameTelemetry.Measure("WINDOW_UNDOCK", TelemetryChannel.WindowDocking, GetType().Name);
            // Calling it on a floating frame does nothing.
            if (_dockState == WindowDockState.Floating) return;

            var prev = _dockState;
            _dockState = WindowDockState.Floating;

            // Size comes from the remembered rectangle, or from the defaults when none was
            // captured.
            float w = _preDockRect.width > 0 ? _preDockRect.width : DefaultWidth;
            float h = _preDockRect.height > 0 ? _preDockRect.height : DefaultHeight;

            style.width = w;
            style.height = h;

            // With a cursor, the frame is centred on it like a torn-off tab. Without one, it
            // returns to its remembered position, but only if a rectangle was captured.
            // _preDockRect is kept and replaced on the next dock from Floating.
            if (cursorPos.HasValue)
            {
                style.left = Mathf.Max(0, cursorPos.Value.x - w / 2);
                style.top = Mathf.Max(0, cursorPos.Value.y - 15f);
            }
            else if (_preDockRect.width > 0)
            {
                style.left = _preDockRect.x;
                style.top = _preDockRect.y;
            }

            WindowFrameTelemetry.LogDocking("UNDOCK_TEAROFF", this, prev.ToString(), cursorPos ?? new Vector2(style.left.value.value, style.top.value.value), $"restoredW={w},restoredH={h}");
        }

        /// <summary>
        /// Shows or hides the lock indicator and disables both Lock and Unlock in the menu.
        /// LockWindow itself does not check it.
        /// </summary>
        private bool _allowLock = true;

        [UxmlAttribute]
        public bool AllowLock
        {
            get => _allowLock;
            set
            {
                _allowLock = value;
                _lockIndicator.style.display = value ? DisplayStyle.Flex : DisplayStyle.None;
                _lockIndicator.SetEnabled(value);
            }
        }

        /// <summary>
        /// In this class only SetFullScreenMode saves and restores this flag.
        /// </summary>
        [UxmlAttribute]
        public bool AllowMove { get; set; } = true;

        /// <summary>
        /// DockTab requires it on both the host and the incoming frame.
        /// </summary>
        [UxmlAttribute]
        public bool AllowTabDocking { get; set; } = true;

        /// <summary>
        /// CloseWindow refuses to close while this is false, unless forceAll is passed.
        /// </summary>
        [UxmlAttribute]
        public bool AllowClose { get; set; } = true;

        /// <summary>
        /// Also blocks fullscreen changes and closing.
        /// </summary>
        private bool _locked;

        [UxmlAttribute]
        public bool Locked
        {
            get => _locked;
            set
            {
                _locked = value;
                // The grips are only toggled while resizing is allowed, so unlocking never shows
                // grips that AllowResize hid.
                if (AllowResize)
                {
                    _resizeArea.style.display = !value ? DisplayStyle.Flex : DisplayStyle.None;
                    _resizeArea.SetEnabled(!value);
                    UpdatePerimeterResizeHandles(!value);
                }

                // The indicator's look is driven by the style sheets through this class.
                if (value) _lockIndicator.AddToClassList("windowFrameLocked");
                else _lockIndicator.RemoveFromClassList("windowFrameLocked");
            }
        }

        [UxmlAttribute]
        public string OptionsMenuTooltip
        {
            get => _optionsMenu.tooltip;
            set => _optionsMenu.tooltip = value;
        }

        [UxmlAttribute]
        public string ResizeAreaTooltip
        {
            get => _resizeArea.tooltip;
            set => _resizeArea.tooltip = value;
        }

        /// <summary>
        /// Created with the default items on first read. The options-menu activator is built from
        /// whatever value this holds when the delayed registration in RegisterCallbacks runs.
        /// </summary>
        private ContextMenuConfig _contextMenuConfig;

        public ContextMenuConfig ContextMenuConfig
        {
            get
            {
                if (_contextMenuConfig == null) _contextMenuConfig = ContextMenuDefaultConfig();
                return _contextMenuConfig;
            }
            set => _contextMenuConfig = value;
        }

        /// <summary>
        /// These initial elements are replaced in CreateLayout, so the constructor's callbacks see
        /// the real header parts.
        /// </summary>
        private Label _titleLabel = new();
        private VisualElement _optionsMenu = new Button();
        private VisualElement _lockIndicator = new Button();
        private VisualElement _resizeArea = new();
        /// <summary>
        /// Holds the eight edge and corner handles created by CreatePerimeterResizeHandles.
        /// </summary>
        private readonly List<VisualElement> _perimeterResizeHandles = new();

        /// <summary>
        /// The getter returns the content area that the tab docking code moves children in and out
        /// of.
        /// </summary>
        public VisualElement Content
        {
            get => _content;
            set
            {
                // Assigning replaces everything in the content area rather than appending.
                if (_content.childCount > 0)
                    foreach (var child in _content.Children().ToList())
                        _content.Remove(child);
                _content.Add(value);
                if (WindowFrameController.Instance) WindowFrameController.ApplyTooltips(_content);
            }
        }

        /// <summary>
        /// The toolbar shown left of the resize grip.
        /// </summary>
        public VisualElement FooterToolbar
        {
            get => _footerToolbar;
            set
            {
                _footerToolbar = value;
                // While tabs are nested, the value is also stored on the active entry, so
                // SwitchToTab brings it back for that tab.
                if (_nestedTabs.Count > 0 && _activeTabIndex >= 0 && _activeTabIndex < _nestedTabs.Count)
                {
                    _nestedTabs[_activeTabIndex].Footer = value;
                }
                if (_footerToolbarArea != null)
                {
                    if (_footerToolbarArea.childCount > 0)
                        foreach (var child in _footerToolbarArea.Children().ToList())
                            _footerToolbarArea.Remove(child);
                    if (_footerToolbar != null) _footerToolbarArea.Add(value);
                }
            }
        }

        #endregion

        #region Privates and Internals

        /// <summary>
        /// Geometry saved on entering fullscreen and written back on leaving it.
        /// </summary>
        private float _origWidth;
        private float _origHeight;
        private float _origX;
        private float _origY;
        /// <summary>
        /// Debounce state for saving after moves: the time of the last move and whether a
        /// WaitForIdle loop is already running.
        /// </summary>
        private float _lastMoveTime;
        private bool _waitingForIdle;
        /// <summary>
        /// The element that contentContainer returns, so children added to the frame land here.
        /// </summary>
        private VisualElement _content;
        private VisualElement _footer;
        private VisualElement _footerToolbar;
        private VisualElement _footerToolbarArea;
        private readonly static CustomStyleProperty<Color> s_CustomColor = new CustomStyleProperty<Color>("--windowFrame__header-background-color");
        private VisualElement _header;
        private Color _resolvedHeaderBgColor;
        private Color _resolvedHeaderBgColorInactive;
        private float _origBorderTLRadius, _origBorderTRRadius, _origBorderBLRadius, _origBorderBRRadius;
        private bool _origAllowResize;
        private bool _origAllowMove;
        /// <summary>
        /// The panel whose root carries OnOnScreenSizeChanged, kept so the callback can be removed
        /// after the frame leaves that panel.
        /// </summary>
        private IPanel _cachedPanel;
        private WindowFrameDragger _dragger;
        /// <summary>
        /// Controller sheets currently added to this frame, removed again when the controller theme
        /// changes.
        /// </summary>
        private List<StyleSheet> _controllerThemeSheets;
        /// <summary>
        /// A controller theme change that arrives before the first play-mode attach is parked here
        /// and replayed by OnAttachToPanel.
        /// </summary>
        private List<StyleSheet> _pendingControllerTheme;
        private List<StyleSheet> _pendingOldControllerTheme;
        private bool _controllerThemePending;
        /// <summary>
        /// Set on the first attach in play mode. Until then, theme changes are deferred, and saving
        /// and loading of memory are skipped.
        /// </summary>
        private bool _openingStylesApplied;
        /// <summary>
        /// Once true, the opening-position logic leaves left and top alone unless
        /// LockedToStartPosition is set.
        /// </summary>
        private bool _overrideStartPosition;
        /// <summary>
        /// Last seen rectangle, used to ignore geometry events that report no change.
        /// </summary>
        private Vector2 _lastPosition;
        private Vector2 _lastSize;

        public WindowFrame()
        {
            HandleMultipleInstanceCheck();
            // The frame starts hidden. It becomes visible from RevealAfterOpeningLayout,
            // SetOpeningPosition or InitializeWindowGeometry once its opening geometry is set.
            visible = false;
            if (string.IsNullOrEmpty(name)) name = GetType().Name;
            AddToClassList("windowFrame");
            pickingMode = PickingMode.Position;
            style.minWidth = 20f;
            style.minHeight = 20f;
            // Absolute positioning makes left and top offsets within the parent, which all the
            // placement code relies on.
            style.position = new StyleEnum<Position>(Position.Absolute);
            usageHints = UsageHints.DynamicTransform;
            // The layout is built before the callbacks are registered, because those callbacks
            // reference the header, options menu and resize grip.
            CreateLayout();
            RegisterCallbacks();
            // The controller theme is applied now; in play mode ApplyControllerTheme only parks it
            // until the first attach.
            if (WindowFrameController.Instance)
            {
                ApplyControllerTheme(WindowFrameController.Instance.CurrentThemeStylesheets, null);
                bool tooltipsDefault = WindowFrameController.Instance.themeData != null
                    ? WindowFrameController.Instance.themeData.defaultTooltipsEnabled
                    : true;
                // The stored preference is parsed with bool.Parse, so it must read "True" or
                // "False" (in any case). When the key is absent, the theme default is used.
                if (bool.Parse(PlayerPrefs.GetString("WFW_TOOLTIPS_ENABLED", tooltipsDefault.ToString())))
                {
                    WindowFrameController.ApplyTooltips(this);
                }
            }
            MarkDirtyRepaint();
        }

        /// <summary>
        /// The parts go into the hierarchy directly because contentContainer is overridden: a plain
        /// Add would put them inside the content area.
        /// </summary>
        private void CreateLayout()
        {
            _header = WindowFrameHeader();
            _tabBar = WindowFrameTabBar();
            _content = WindowFrameContent();
            _footer = WindowFrameFooter();
            // Order here is the vertical order: header, tab bar, content, footer.
            hierarchy.Add(_header);
            hierarchy.Add(_tabBar);
            hierarchy.Add(_content);
            hierarchy.Add(_footer);
            // The handles are added last, so they are drawn above the other parts of the frame.
            CreatePerimeterResizeHandles();
        }

        private VisualElement WindowFrameHeader()
        {
            // A row that neither grows nor shrinks, so the content area takes the remaining
            // height.
            var header = new VisualElement
            {
                name = "windowFrameHeader",
                pickingMode = PickingMode.Position,
                usageHints = UsageHints.DynamicTransform,
                style =
                {
                    flexGrow = 0f,
                    flexShrink = 0f,
                    flexDirection = new StyleEnum<FlexDirection>(FlexDirection.Row),
                    justifyContent = new StyleEnum<Justify>(Justify.FlexStart)
                }
            };
            header.AddToClassList("windowFrame__header");

            _titleLabel = new Label
            {
                name = "windowFrameTitle",
                text = _title,
                pickingMode = PickingMode.Position,
                usageHints = UsageHints.DynamicTransform
            };
            _titleLabel.AddToClassList("windowFrame__title-label");

            _optionsMenu = new Image
            {
                name = "windowFrameOptionsMenu",
                tooltip = "B:Open Options Menu",
                pickingMode = PickingMode.Position,
                usageHints = UsageHints.DynamicTransform
            };
            _optionsMenu.AddToClassList("windowFrame__options-menu");

            // Ignore picking lets clicks on the lock indicator fall through to the header.
            _lockIndicator = new Image
            {
                name = "windowFrameLockButton",
                pickingMode = PickingMode.Ignore,
                usageHints = UsageHints.DynamicTransform
            };
            _lockIndicator.AddToClassList("windowFrame__lock-indicator");

            header.Add(_titleLabel);
            header.Add(_lockIndicator);
            header.Add(_optionsMenu);

            // The dragger is created here, so the null check in RegisterCallbacks normally finds
            // it already set.
            _dragger = new WindowFrameDragger();
            header.AddManipulator(_dragger);
            return header;
        }

        private VisualElement WindowFrameContent()
        {
            var content = new VisualElement();
            ApplyContentStyles(content);
            return content;
        }

        /// <summary>
        /// The content area grows and shrinks to fill the space between header and footer, and
        /// clips any overflow.
        /// </summary>
        private static void ApplyContentStyles(VisualElement newContentContainer)
        {
            newContentContainer.name = "windowFrameContent";
            newContentContainer.style.flexDirection = FlexDirection.Column;
            newContentContainer.style.justifyContent = Justify.FlexStart;
            newContentContainer.style.flexGrow = 1f;
            newContentContainer.style.flexShrink = 1f;
            newContentContainer.style.width = Length.Percent(100);
            newContentContainer.style.overflow = Overflow.Hidden;
            newContentContainer.style.whiteSpace = WhiteSpace.Normal;
        }

        /// <summary>
        /// The footer is a row: the toolbar area grows to the left, and the grip sits at the right
        /// end.
        /// </summary>
        private VisualElement WindowFrameFooter()
        {
            var footer = new VisualElement { name = "windowFrameFooter" };
            footer.AddToClassList("windowFrame__footer");
            footer.style.overflow = new StyleEnum<Overflow>(Overflow.Hidden);
            footer.style.flexDirection = new StyleEnum<FlexDirection>(FlexDirection.Row);
            footer.style.justifyContent = new StyleEnum<Justify>(Justify.FlexEnd);
            footer.style.flexGrow = 0f;

            // Receives FooterToolbar; text overflow is shown with an ellipsis.
            _footerToolbarArea = new VisualElement();
            _footerToolbarArea.name = "windowFrameFooterToolbar";
            _footerToolbarArea.AddToClassList("windowFrame__footer-toolbar");
            _footerToolbarArea.style.flexGrow = 1f;
            _footerToolbarArea.style.justifyContent = new StyleEnum<Justify>(Justify.FlexStart);
            _footerToolbarArea.style.flexDirection = new StyleEnum<FlexDirection>(FlexDirection.Row);
            _footerToolbarArea.style.overflow = new StyleEnum<Overflow>(Overflow.Hidden);
            _footerToolbarArea.style.textOverflow = new StyleEnum<TextOverflow>(TextOverflow.Ellipsis);
            if (FooterToolbar != null) _footerToolbarArea.Add(FooterToolbar);

            // The footer resize grip. Its manipulator is added later by the delayed registration
            // in RegisterCallbacks.
            _resizeArea = new Image
            {
                tooltip = "B:Click and Drag to resize window",
                name = "windowFrameResizeArea",
                style = { minWidth = 15f }
            };
            _resizeArea.AddToClassList("windowFrame__resize-area");
            _resizeArea.style.display = _allowResize ? DisplayStyle.Flex : DisplayStyle.None;
            _resizeArea.style.alignSelf = new StyleEnum<Align>(Align.FlexEnd);
            BindThemeCursor(_resizeArea, "--wfw-cursor-resize-nwse");

            footer.Add(_footerToolbarArea);
            footer.Add(_resizeArea);
            return footer;
        }

        /// <summary>
        /// Applies a cursor defined by the theme token on the element or its ancestors.
        /// </summary>
        private static void BindThemeCursor(VisualElement element, string token)
        {
            // Elements that currently carry the style listener, so they can be unregistered when
            // the frame moves or detaches.
            var scopes = new List<VisualElement>();
            var textureProperty = new CustomStyleProperty<Texture2D>(token);
            var keywordProperty = new CustomStyleProperty<string>(token);

            // Walks from the element up through its ancestors, and the nearest scope that defines
            // the token wins. A texture makes a cursor whose hotspot is its centre, for example
            // (16, 16) for 32×32. The keyword none hides the cursor. If no scope defines the
            // token, the inline cursor is reset so the style sheets decide.
            void ApplyCursor()
            {
                for (var scope = element; scope != null; scope = scope.parent)
                {
                    if (scope.customStyle.TryGetValue(textureProperty, out Texture2D texture) && texture != null)
                    {
                        element.style.cursor = new StyleCursor(new UnityEngine.UIElements.Cursor
                        {
                            texture = texture,
                            hotspot = new Vector2(texture.width * 0.5f, texture.height * 0.5f)
                        });
                        PlayerThemeScopeBinding.RefreshControl(element);
                        return;
                    }

                    if (scope.customStyle.TryGetValue(keywordProperty, out string keyword) && keyword.Trim() == "none")
                    {
                        element.style.cursor = new StyleCursor(StyleKeyword.None);
                        PlayerThemeScopeBinding.RefreshControl(element);
                        return;
                    }
                }

                element.style.cursor = new StyleCursor(StyleKeyword.Null);
                PlayerThemeScopeBinding.RefreshControl(element);
            }

            void OnCustomStyleResolved(CustomStyleResolvedEvent evt)
            {
                // Only acts when the event is for the scope itself, not for an event passed on
                // from another element.
                if (evt.target == evt.currentTarget) ApplyCursor();
            }

            void ClearScopes()
            {
                foreach (var scope in scopes)
                    scope.UnregisterCallback<CustomStyleResolvedEvent>(OnCustomStyleResolved);
                scopes.Clear();
            }

            // On each attach, listeners are placed on the element and every current ancestor,
            // because a reparented frame (for example after tab docking) has a different chain.
            element.RegisterCallback<AttachToPanelEvent>(evt =>
            {
                ClearScopes();
                for (var scope = element; scope != null; scope = scope.parent)
                {
                    scopes.Add(scope);
                    scope.RegisterCallback<CustomStyleResolvedEvent>(OnCustomStyleResolved);
                }
                ApplyCursor();
            });
            // Detaching removes all listeners, and the next attach rebuilds them.
            element.RegisterCallback<DetachFromPanelEvent>(evt => ClearScopes());
        }

        private VisualElement WindowFrameTabBar()
        {
            // The tab bar is hidden until DockTab first shows it.
            var tabBar = new VisualElement { name = "windowFrameTabBar", pickingMode = PickingMode.Position };
            tabBar.AddToClassList("windowFrame__tab-bar");
            tabBar.style.display = DisplayStyle.None;

            _tabContainer = new VisualElement { name = "windowFrameTabContainer", pickingMode = PickingMode.Position };
            _tabContainer.AddToClassList("windowFrame__tab-container");
            tabBar.Add(_tabContainer);
            return tabBar;
        }

        private void CreatePerimeterResizeHandles()
        {
            // Each handle is absolute inside the frame, carries a resizer for its direction and a
            // theme cursor, and starts hidden when resizing is off.
            void CreateHandle(string className, ResizeDirection direction, Action<IStyle> styleInit)
            {
                var handle = new VisualElement
                {
                    name = $"windowFrameResize_{direction}",
                    pickingMode = PickingMode.Position
                };
                handle.AddToClassList("windowFrame__resize-border");
                handle.AddToClassList(className);
                handle.style.position = Position.Absolute;
                styleInit(handle.style);

                // Left and right use the horizontal cursor, top and bottom the vertical one,
                // top-left and bottom-right one diagonal, and the remaining corners the other.
                string cursorToken = direction == ResizeDirection.Left || direction == ResizeDirection.Right
                    ? "--wfw-cursor-resize-ew"
                    : direction == ResizeDirection.Top || direction == ResizeDirection.Bottom
                        ? "--wfw-cursor-resize-ns"
                        : direction == ResizeDirection.TopLeft || direction == ResizeDirection.BottomRight
                            ? "--wfw-cursor-resize-nwse"
                            : "--wfw-cursor-resize-nesw";
                BindThemeCursor(handle, cursorToken);

                handle.AddManipulator(new WindowFrameResizer(direction));
                handle.style.display = _allowResize ? DisplayStyle.Flex : DisplayStyle.None;

                // These four handlers only log pointer and mouse enter and leave for telemetry.
                handle.RegisterCallback<PointerEnterEvent>(evt =>
                {
                    WindowFrameTelemetry.LogPointer("HANDLE_POINTER_ENTER", handle, evt.position, $"handleDirection={direction}");
                });
                handle.RegisterCallback<PointerLeaveEvent>(evt =>
                {
                    WindowFrameTelemetry.LogPointer("HANDLE_POINTER_LEAVE", handle, evt.position, $"handleDirection={direction}");
                });
                handle.RegisterCallback<MouseEnterEvent>(evt =>
                {
                    WindowFrameTelemetry.LogPointer("HANDLE_MOUSE_ENTER", handle, evt.mousePosition, $"handleDirection={direction}");
                });
                handle.RegisterCallback<MouseLeaveEvent>(evt =>
                {
                    WindowFrameTelemetry.LogPointer("HANDLE_MOUSE_LEAVE", handle, evt.mousePosition, $"handleDirection={direction}");
                });

                _perimeterResizeHandles.Add(handle);
                hierarchy.Add(handle);
            }

            // Existing handles are removed first, so calling this again does not stack duplicates.
            foreach (var existing in _perimeterResizeHandles)
                existing.RemoveFromHierarchy();
            _perimeterResizeHandles.Clear();

            // Edges are 6 px thick and inset 12 px from each end, and corners are 12×12 squares,
            // so edge and corner handles never overlap. On a 400 px wide frame, the top edge runs
            // from x 12 to x 388.
            CreateHandle("windowFrame__resize-border--top", ResizeDirection.Top, s =>
            {
                s.top = 0f;
                s.left = 12f;
                s.right = 12f;
                s.height = 6f;
            });
            CreateHandle("windowFrame__resize-border--bottom", ResizeDirection.Bottom, s =>
            {
                s.bottom = 0f;
                s.left = 12f;
                s.right = 12f;
                s.height = 6f;
            });
            CreateHandle("windowFrame__resize-border--left", ResizeDirection.Left, s =>
            {
                s.left = 0f;
                s.top = 12f;
                s.bottom = 12f;
                s.width = 6f;
            });
            CreateHandle("windowFrame__resize-border--right", ResizeDirection.Right, s =>
            {
                s.right = 0f;
                s.top = 12f;
                s.bottom = 12f;
                s.width = 6f;
            });
            CreateHandle("windowFrame__resize-corner--top-left", ResizeDirection.TopLeft, s =>
            {
                s.top = 0f;
                s.left = 0f;
                s.width = 12f;
                s.height = 12f;
            });
            CreateHandle("windowFrame__resize-corner--top-right", ResizeDirection.TopRight, s =>
            {
                s.top = 0f;
                s.right = 0f;
                s.width = 12f;
                s.height = 12f;
            });
            CreateHandle("windowFrame__resize-corner--bottom-left", ResizeDirection.BottomLeft, s =>
            {
                s.bottom = 0f;
                s.left = 0f;
                s.width = 12f;
                s.height = 12f;
            });
            CreateHandle("windowFrame__resize-corner--bottom-right", ResizeDirection.BottomRight, s =>
            {
                s.bottom = 0f;
                s.right = 0f;
                s.width = 12f;
                s.height = 12f;
            });
        }

        /// <summary>
        /// Shows and enables, or hides and disables, all perimeter handles together.
        /// </summary>
        private void UpdatePerimeterResizeHandles(bool visible)
        {
            foreach (var handle in _perimeterResizeHandles)
            {
                handle.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
                handle.SetEnabled(visible);
            }
        }

        /// <summary>
        /// Redirects Add and UXML children into the content area. One is created here if it is
        /// asked for before CreateLayout has set it.
        /// </summary>
        public override VisualElement contentContainer
        {
            get
            {
                if (_content == null) _content = WindowFrameContent();
                return _content;
            }
        }

        private bool HandleMultipleInstanceCheck()
        {
            // Outside play mode every instance is allowed.
            if (!Application.isPlaying) return true;
            if (!AllowMultipleInstances)
            {
                var thisType = GetType();
                // Matches the exact runtime type among the controller's registered frames. With
                // more than one, the first is activated, this frame removes itself and false tells
                // InitializeWindowGeometry to stop.
                var sameTypeWindows = WindowFrameController.Instance.ActiveWindowFrames.FindAll(w => w.GetType() == thisType);
                if (sameTypeWindows.Count > 1)
                {
                    WindowFrameController.Instance.SetActiveWindow(sameTypeWindows[0]);
                    RemoveFromHierarchy();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// When set, opening geometry is handled elsewhere: styles are not deferred, and
        /// KeepOnScreen and SetOpeningPosition leave the frame alone.
        /// </summary>
        internal bool ModalPresentationOwned { get; set; }
        /// <summary>
        /// True once both the inline width and the inline height are positive.
        /// </summary>
        internal bool OpeningGeometryInitialized
            => style.width.value.value > 0 && style.height.value.value > 0;

        internal bool TryApplyOpeningGeometry(VisualElement container)
        {
            // Returns false until the frame is attached and laid out at its requested pixel size
            // within 0.5 px, and the container has a positive size.
            if (container == null || panel == null) return false;
            float requestedW = layout.width;
            float requestedH = layout.height;
            // A pixel width or height that layout has not reached yet means the size has not
            // settled, so placement waits.
            if (style.width.value.unit == LengthUnit.Pixel
                && Mathf.Abs(requestedW - style.width.value.value) > 0.5f) return false;
            if (style.height.value.unit == LengthUnit.Pixel
                && Mathf.Abs(requestedH - style.height.value.value) > 0.5f) return false;
            var bounds = container.contentRect;
            if (float.IsNaN(requestedW) || float.IsNaN(requestedH)
                || requestedW <= 0 || requestedH <= 0
                || float.IsNaN(bounds.width) || float.IsNaN(bounds.height)
                || bounds.width <= 0 || bounds.height <= 0) return false;
            // A placement set earlier (memory or tear-off) is kept, which still counts as success.
            if (_overrideStartPosition && !LockedToStartPosition) return true;
            var startPos = StartPosition;
            // Grid cell from the enum value. For example, value 5 gives column 2 and row 1; in a
            // 1000×800 container with a 400×300 frame, left becomes 600 and top 250. A frame
            // larger than the container is pinned to the container's origin by the Max.
            int x = (int)startPos % 3;
            int y = (int)startPos / 3;
            style.left = bounds.x + Mathf.Max(0, bounds.width - requestedW) * x / 2f;
            style.top = bounds.y + Mathf.Max(0, bounds.height - requestedH) * y / 2f;
            return true;
        }

        void ApplyControllerTheme(List<StyleSheet> newTheme, List<StyleSheet> oldTheme)
        {
            // Before the first play-mode attach, copies of both lists are parked and replayed
            // later by OnAttachToPanel.
            if (Application.isPlaying && !_openingStylesApplied && !ModalPresentationOwned)
            {
                _pendingControllerTheme = newTheme == null ? null : new(newTheme);
                _pendingOldControllerTheme = oldTheme == null ? null : new(oldTheme);
                _controllerThemePending = true;
                return;
            }
            // First the sheets of the event's old theme are removed, then whatever this frame last
            // added from the controller, and then the new theme is added.
            UpdateTheme(null, oldTheme);
            UpdateTheme(newTheme, _controllerThemeSheets);
            _controllerThemeSheets = newTheme == null ? null : new(newTheme);
        }

        /// <summary>
        /// Static events raised on attach, on detach and from Close, so listeners can track every
        /// frame.
        /// </summary>
        public static event Action<WindowFrame> OnWindowFrameAdded;
        public static event Action<WindowFrame> OnWindowFrameRemoved;

        private void UpdateTheme(List<StyleSheet> newTheme, List<StyleSheet> oldTheme)
        {
            // Logs the sheet count before any change.
            WindowFrameTelemetry.LogStyleSheet("WINDOW_SHEETS_BEGIN", this, null,
                                    "LocalBeforeChanges", styleSheets.count);

            // First remove old sheets
            if (oldTheme is { Count: > 0 })
            {
                // Removal runs before adding, so a sheet present in both lists is taken off and
                // then put back, ending present.
                foreach (var sheet in oldTheme)
                {
                    if (sheet == null) continue;
                    if (styleSheets.Contains(sheet))
                    {
                        styleSheets.Remove(sheet);

                        WindowFrameTelemetry.LogStyleSheet("WINDOW_SHEET_REMOVED", this, sheet,
                                                "Removed", styleSheets.count);
                    }
                }
            }

            // Null entries in either list are skipped.
            if (newTheme is { Count: > 0 })
            {
                foreach (var sheet in newTheme)
                {
                    if (sheet == null) continue;

                    // Checked before Add only so telemetry can tell a new sheet from one already
                    // present.
                    bool alreadyIsThere = styleSheets.Contains(sheet);
                    styleSheets.Add(sheet);

                    WindowFrameTelemetry.LogStyleSheet("WINDOW_SHEET_ADDED", this, sheet,
                                            alreadyIsThere ? "AlreadyPresent" : "Added",
                                            styleSheets.count);
                }
            }

            MarkDirtyRepaint();

            WindowFrameTelemetry.LogStyleSheet("WINDOW_SHEETS_END", this, null,
                                    "LocalChangesSubmittedNotLayout", styleSheets.count);
        }

        private void SetHeaderFade()
        {
            // Inactive frames use 0.7. The label sits inside the header, so its rendered opacity
            // is the product, about 0.49.
            float opacity = 1.0f;
            if (!_active) opacity = 0.7f;
            _header.style.opacity = opacity;
            _titleLabel.style.opacity = opacity;
        }
        private ContextMenuConfig ContextMenuDefaultConfig()
        {
            // Fullscreen and Restore, and Lock and Unlock, form pairs whose first condition is
            // opposite, so only one of each pair applies at a time. Lock and Unlock both call
            // LockWindow, which toggles. Close is blocked outside play mode or when AllowClose is
            // false.
            return new ContextMenuConfig
            {
                Title = "Window Options",
                Items = new List<ContextMenuItem>
                {
                    new("Fullscreen", () =>
                        {
                            SetFullScreenMode(true);
                        },
                        () => !Fullscreen,
                        () => !AllowFullscreen || Locked),
                    new("Restore", () =>
                        {
                            SetFullScreenMode(false);
                        },
                        () => Fullscreen,
                        () => !AllowFullscreen || LockedFullscreen || Locked),
                    new("Lock", () =>
                        {
                            LockWindow();
                        },
                        () => !Locked,
                        () => !AllowLock),
                    new("Unlock", () =>
                        {
                            LockWindow();
                        },
                        () => Locked,
                        () => !AllowLock),
                    new(),
                    new("Close", () =>
                        {
                            CloseWindow();
                        },
                        () => true,
                        () => !AllowClose || !Application.isPlaying),
                }
            };
        }

        /// <summary>
        /// Handles geometry changes for position locking.
        /// </summary>
        /// <param name="evt"></param>
        void GeometryChangeCallback(GeometryChangedEvent evt)
        {
            // Fires for this frame's own layout changes after the delayed registration in
            // RegisterCallbacks.
            var newPos = evt.newRect.position;
            var newSize = evt.newRect.size;

            // Check if geometry actually changed
            if (_lastPosition == newPos && _lastSize == newSize)
            {
                return;
            }

            // The rectangle is stored before acting, so an event caused by moving back to the
            // start position is ignored once nothing changes, and the cycle settles.
            _lastPosition = newPos;
            _lastSize = newSize;

            // A locked frame is pushed back on the next scheduled pass whenever it moves or
            // resizes.
            if (LockedToStartPosition)
            {
                // Force back to start position
                SetOpeningPosition();
            }

            // Trigger the idle detection
            OnWindowMove();
        }

        /// <summary>
        /// Called when the window is moved. Implements delayed save pattern.
        /// </summary>
        void OnWindowMove()
        {
            // Only play mode with memory enabled starts the save timer.
            if (!Application.isPlaying || !WindowMemoryEnabled)
            {
                return;
            }
            // Each move pushes the deadline back; a single waiting loop serves a burst of moves.
            _lastMoveTime = Time.realtimeSinceStartup;

            // If we're not already waiting for idle, start the process
            if (!_waitingForIdle)
            {
                _waitingForIdle = true;
                WaitForIdle();
            }
        }

        /// <summary>
        /// Waits for 1 second of no movement before saving.
        /// </summary>
        async void WaitForIdle()
        {
            try
            {
                // The loop polls every 100 ms until a full second of real time has passed since
                // the last move, so a paused game (time scale 0) still saves. For example, moves
                // at 0.0 s and 0.8 s lead to a save at about 1.8 to 1.9 s.
                while ((Time.realtimeSinceStartup - _lastMoveTime) < 1.0f)
                {
                    // The wait resumes on Unity's main-thread synchronization context, so the save
                    // below runs on the main thread.
                    await System.Threading.Tasks.Task.Delay(100); // Check every 100ms
                }
                // Cleared before saving, so a move during or after the save starts a new wait.
                _waitingForIdle = false;

                // Save the data after 1 second of no movement
                SaveWindowData();
            }
            catch (Exception e)
            {
                Debug.LogError("Error waiting for idle: " + e.Message);
            }
        }

        void SaveWindowData()
        {
            // Uses the current visibility, so wasOpen in the record equals visible.
            SaveWindowData(visible);
        }

        /// <summary>
        /// Saves the window data to the window frame controller.
        /// </summary>
        void SaveWindowData(bool isOpen)
        {
            // Nothing is saved while memory is off, while opening geometry is still being
            // restored, or in play mode before the first attach unless the frame is modal-owned.
            // This keeps half-applied geometry out of the record.
            if (!WindowMemoryEnabled || _openingMemoryGeometry
                || Application.isPlaying && !ModalPresentationOwned && !_openingStylesApplied)
                return;
            using var operation = WindowFrameTelemetry.Measure("WINDOW_MEMORY_SAVE",
                TelemetryChannel.WindowGeometry, GetType().Name);
            // A frame without a WindowId, or a plain base WindowFrame, is never saved; only
            // subclasses with an id persist.
            if (string.IsNullOrEmpty(WindowId) || GetType().ToString() == "CALRERA.WindowFramework.WindowFrame") return;
            // Same key format as LoadWindowData and the tab-docking record updates.
            string windowKey = GetType() + "|" + _parentObjectId + "|" + WindowId;

            // Keys of nested tabs from index 1 on, since entry 0 is this frame's own content.
            // Source windows without an id are left out.
            List<string> dockedTabKeys = new List<string>();
            if (_nestedTabs.Count > 1)
            {
                for (int i = 1; i < _nestedTabs.Count; i++)
                {
                    var childWin = _nestedTabs[i].SourceWindow;
                    if (childWin != null && !string.IsNullOrEmpty(childWin.WindowId))
                    {
                        string childKey = childWin.GetType() + "|" + childWin.ParentObjectId + "|" + childWin.WindowId;
                        dockedTabKeys.Add(childKey);
                    }
                }
            }

            // Geometry and opacity are read from resolved layout values, so the record holds what
            // was shown, not just inline styles.
            var data = new WindowFrameData
            {
                windowId = WindowId,
                parentObjectId = _parentObjectId,
                windowType = GetType().ToString(),
                location = new Vector2(resolvedStyle.left, resolvedStyle.top),
                size = new Vector2(resolvedStyle.width, resolvedStyle.height),
                // The shown opacity; the inline value reads 0 when none was ever set.
                opacity = resolvedStyle.opacity,
                visible = visible,
                locked = Locked,
                wasOpen = isOpen && visible,
                title = _title,
                name = name,
                lockedToStartPosition = LockedToStartPosition,
                windowFrameStartPosition = StartPosition,
                dockedTabKeys = dockedTabKeys,
                activeTabIndex = _activeTabIndex
            };
            // Stored in the controller's records only; nothing here writes to disk.
            if (WindowFrameController.Instance)
            {
                WindowFrameController.Instance.AddOrUpdateWindowData(windowKey, data);
                WindowFrameTelemetry.LogPersistence("WINDOW_MEMORY_RECORD_STORED", windowKey,
                    "StoredInControllerNotDisk", 1, true, this);
            }
        }

        WindowFrameData LoadWindowData()
        {
            // Returns null outside play mode, with memory off, or when locked to the start
            // position.
            if (!Application.isPlaying || !WindowMemoryEnabled
                || LockedToStartPosition)
                return null;
            if (!ModalPresentationOwned && !_openingStylesApplied)
                return null;
            WindowFrameController wfc = WindowFrameController.Instance;
            if (wfc == null) return null;
            using var operation = WindowFrameTelemetry.Measure("WINDOW_MEMORY_LOAD",
                TelemetryChannel.WindowGeometry, GetType().Name);
            // Looks up the record under this frame's type, parent object id and window id.
            string key = GetType() + "|" + _parentObjectId + "|" + WindowId;
            WindowFrameData returnValue = wfc.GetWindowData(key);
            WindowFrameTelemetry.LogPersistence("WINDOW_MEMORY_RECORD_LOOKUP", key,
                returnValue == null ? "Missing" : "Found",
                returnValue == null ? 0 : 1, true, this);
            return returnValue;
        }

        /// <summary>
        /// True from the first play-mode attach until the frame is revealed. Saves, KeepOnScreen
        /// and SetOpeningPosition stay out of the way meanwhile.
        /// </summary>
        bool _openingMemoryGeometry;

        void CompleteOpeningGeometry()
        {
            // Play-mode opening path for frames not owned by a modal.
            double startedAt = Time.realtimeSinceStartupAsDouble;
            var originalRect = layout;
            WindowFrameTelemetry.LogGeometry("WINDOW_LAYOUT_BEFORE_MEMORY", this,
                "ExistingStyledLayout", Vector2.zero, originalRect.size,
                originalRect.size, originalRect.position, originalRect.position);
            // A missing record leaves the frame visible on reveal.
            WindowFrameData data = null;
            if (WindowMemoryEnabled && !LockedToStartPosition)
                data = LoadWindowData();
            bool restoredVisible = data == null || data.visible;
            if (data != null)
            {
                WindowFrameTelemetry.LogGeometry("WINDOW_MEMORY_GEOMETRY_REQUESTED", this,
                    _overrideStartPosition ? "SavedSizeExistingPosition" : "SavedSizeAndPosition",
                    Vector2.zero, originalRect.size, data.size, originalRect.position,
                    _overrideStartPosition ? originalRect.position : data.location);
                // Saved size and opacity are applied. The saved location is used only when no
                // placement was set earlier, and it then counts as set.
                style.width = data.size.x;
                style.height = data.size.y;
                style.opacity = data.opacity;
                if (!_overrideStartPosition)
                {
                    style.left = data.location.x;
                    style.top = data.location.y;
                    _overrideStartPosition = true;
                }
            }
            else if (!_overrideStartPosition || LockedToStartPosition)
            {
                // Without a record, the start position is applied at once rather than scheduled,
                // unless an earlier placement must be kept.
                ApplyOpeningPosition();
            }
            if (data == null)
                WindowFrameTelemetry.LogPersistence("WINDOW_MEMORY_RESTORE_SKIPPED", null,
                    !WindowMemoryEnabled ? "MemoryDisabled"
                    : LockedToStartPosition ? "LockedStartPosition" : "NoEligibleRecord",
                    0, true, this);
            WindowFrameTelemetry.LogStartup(data != null ? "STARTUP_WINDOW_MEMORY_APPLIED"
                    : "STARTUP_WINDOW_MEMORY_SKIPPED", name, startedAt,
                data != null ? "Saved state and placement restored"
                    : "No eligible saved state; supplied placement retained");
            // The reveal runs as a coroutine on the controller; without a controller, the frame
            // stays hidden and opening remains flagged.
            var controller = WindowFrameController.Instance;
            if (controller != null)
                controller.StartCoroutine(RevealAfterOpeningLayout(
                    restoredVisible, startedAt, originalRect));
        }

        System.Collections.IEnumerator RevealAfterOpeningLayout(
            bool restoredVisible, double startedAt, Rect beforeRestoration)
        {
            // UI Toolkit's first measured layout can lag the immediately available
            // saved style values by a frame or two. Reveal only after both passes.
            yield return null; yield return null;
            // Stops if the frame was detached during the wait.
            if (panel == null) yield break;
            WindowFrameTelemetry.LogGeometry("WINDOW_OPENING_GEOMETRY_CALCULATED", this,
                "AfterExistingLayoutContinuation", Vector2.zero,
                beforeRestoration.size, layout.size,
                beforeRestoration.position, layout.position);
            // Shows the frame and lets saves and screen clamping resume.
            visible = restoredVisible;
            _openingMemoryGeometry = false;
            WindowFrameTelemetry.LogStartup("STARTUP_WINDOW_REVEALED", name, startedAt,
                string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "size={0:F1}x{1:F1}; position={2:F1},{3:F1}; visible={4}",
                    layout.width, layout.height, layout.x, layout.y, restoredVisible));
            if (WindowFrameController.Instance != null)
                WindowFrameController.Instance.SetActiveWindow(this);
        }

        /// <summary>
        /// Applies the opening geometry after the first layout pass, from the saved
        /// window memory when available, otherwise from the defaults and start position.
        /// </summary>
        bool InitializeWindowGeometry()
        {
            // In play mode this is where AllowMultipleInstances can reject a frame.
            if (!HandleMultipleInstanceCheck()) return false;
            // Play mode without modal ownership always goes through CompleteOpeningGeometry; the
            // rest runs in the editor or for modal-owned frames.
            if (Application.isPlaying && !ModalPresentationOwned)
            {
                CompleteOpeningGeometry();
                return true;
            }
            // In the editor LoadWindowData returns null, so the default branch below runs there.
            WindowFrameData data = null;
            // Skip memory loading entirely when LockedToStartPosition is true
            if (WindowMemoryEnabled && Application.isPlaying && !LockedToStartPosition)
            {
                data = LoadWindowData();
            }
            // A record restores size, visibility and opacity, and its location when no placement
            // was set earlier.
            if (data != null && WindowMemoryEnabled && !LockedToStartPosition)
            {
                style.width = new(data.size.x);
                style.height = new(data.size.y);
                visible = data.visible;
                style.opacity = data.opacity;
                if (!LockedToStartPosition && !_overrideStartPosition)
                {
                    style.left = data.location.x;
                    style.top = data.location.y;
                    _overrideStartPosition = true;
                }
            }
            else
            {
                // Default branch: fully opaque, then either fullscreen, or default size with the
                // start position.
                style.opacity = 1;
                // Fullscreen fills the parent at 100% and is shown at once.
                if (_fullScreen)
                {
                    style.width = new(Length.Percent(100));
                    style.height = new(Length.Percent(100));
                    visible = true;
                }
                else if (!_overrideStartPosition)
                {
                    WindowFrameTelemetry.LogGeometry("WINDOW_DEFAULT_GEOMETRY_REQUESTED", this,
                        "DefaultFallback", Vector2.zero, new(resolvedStyle.width, resolvedStyle.height),
                        new(DefaultWidth, DefaultHeight), layout.position, layout.position);
                    style.width = DefaultWidth;
                    style.height = DefaultHeight;
                    // The extra layout log is only scheduled when the geometry telemetry channel
                    // is active.
                    if (WindowFrameTelemetry.Enabled && (WindowFrameTelemetry.ActiveChannels & TelemetryChannel.WindowGeometry) != 0)
                        schedule.Execute(() =>
                        {
                            if (panel == null) return;
                            WindowFrameTelemetry.LogGeometry("WINDOW_DEFAULT_GEOMETRY_RESOLVED", this,
                                "LayoutAfterDefault", Vector2.zero, new(DefaultWidth, DefaultHeight),
                                new(resolvedStyle.width, resolvedStyle.height),
                                layout.position, layout.position);
                        });
                    SetOpeningPosition();
                }
            }
            // The frame becomes active at least 10 ms later, after the opening changes are in
            // place.
            schedule.Execute(() =>
            {
                if (WindowFrameController.Instance) WindowFrameController.Instance.SetActiveWindow(this);
            })
            .ExecuteLater(10);

            return true;
        }

        /// <summary>
        /// Keeps window on screen.
        /// </summary>
        void KeepOnScreen()
        {
            // Skipped for modal-owned frames and while opening geometry is being restored.
            if (ModalPresentationOwned || _openingMemoryGeometry) return;
            var locTop = layout.yMin;
            var locLeft = layout.xMin;
            var locRight = layout.xMax;
            var locBottom = layout.yMax;
            // Clamps against the screen size, not the parent's.
            var maxWidth = Screen.width;
            var maxHeight = Screen.height;
            // Top and left are clamped to 0 first, and then any overflow on the right or bottom is
            // shifted back. For example, left 1800 with width 300 on a 1920 wide screen gives left
            // 1620; a frame 2000 wide at left 0 ends at -80.
            if (locTop < 0) locTop = 0;
            if (locLeft < 0) locLeft = 0;
            if (locRight > maxWidth)
            {
                float locWidth = locRight - maxWidth;
                locLeft -= locWidth;
            }
            if (locBottom > maxHeight)
            {
                float locHeight = locBottom - maxHeight;
                locTop -= locHeight;
            }
            style.top = locTop;
            style.left = locLeft;
        }

        public void SetOpeningPosition()
        {
            // Skipped for modal-owned frames and during opening memory restore.
            if (ModalPresentationOwned || _openingMemoryGeometry) return;
            // Runs at least 4 ms later, so the layout size used for centring is known, and checks
            // the conditions again at that time.
            schedule.Execute(() =>
            {
                if (ModalPresentationOwned || _openingMemoryGeometry || panel == null) return;
                // An earlier placement is kept unless the frame is locked to its start position.
                if (!LockedToStartPosition && _overrideStartPosition) return;
                ApplyOpeningPosition();
                visible = true;
            }).ExecuteLater(4);
        }

        private void ApplyOpeningPosition()
        {
            // Placement uses the screen size minus the frame's laid-out size. For example, Center
            // with a 1920×1080 screen and a 400×300 frame gives left 760 and top 390; a frame
            // larger than the screen gets negative offsets.
            float screenW = Screen.width;
            float screenH = Screen.height;
            float windowW = layout.width;
            float windowH = layout.height;

            switch (_selectedPosition)
            {
                case WindowFramePosition.TopLeft:
                    style.left = 0;
                    style.top = 0;
                    break;
                case WindowFramePosition.Top:
                    style.left = (screenW - windowW) / 2;
                    style.top = 0;
                    break;
                case WindowFramePosition.TopRight:
                    style.left = screenW - windowW;
                    style.top = 0;
                    break;
                case WindowFramePosition.Left:
                    style.left = 0;
                    style.top = (screenH - windowH) / 2;
                    break;
                case WindowFramePosition.Center:
                    style.left = (screenW - windowW) / 2;
                    style.top = (screenH - windowH) / 2;
                    break;
                case WindowFramePosition.Right:
                    style.left = screenW - windowW;
                    style.top = (screenH - windowH) / 2;
                    break;
                case WindowFramePosition.BottomLeft:
                    style.left = 0;
                    style.top = screenH - windowH;
                    break;
                case WindowFramePosition.Bottom:
                    style.left = (screenW - windowW) / 2;
                    style.top = screenH - windowH;
                    break;
                case WindowFramePosition.BottomRight:
                    style.left = screenW - windowW;
                    style.top = screenH - windowH;
                    break;
            }

            MarkDirtyRepaint();
        }

        private void SetFullScreenMode(bool value)
        {
            // Each refusal returns silently, leaving _fullScreen unchanged.
            if (!AllowFullscreen) return;
            if (Locked) return;
            if (LockedFullscreen) return;

            // The flag changes only after all three checks pass.
            _fullScreen = value;
            // On entering, the size is saved (inline if set, else resolved), along with the inline
            // position and the resize and move flags, so leaving can restore them.
            if (value)
            {
                // Store original layout
                _origWidth = style.width.value.value > 0 ? style.width.value.value : resolvedStyle.width;
                _origHeight = style.height.value.value > 0 ? style.height.value.value : resolvedStyle.height;
                _origX = style.left.value.value;
                _origY = style.top.value.value;
                _origAllowResize = AllowResize;
                _origAllowMove = AllowMove;
                // Set to full screen
                style.left = 0;
                // The frame fills its parent from the top-left and cannot be resized; moving keeps
                // its saved setting.
                style.top = 0;
                style.width = new(Length.Percent(100));
                style.height = new(Length.Percent(100));
                AllowResize = false;
                AllowMove = _origAllowMove;
                AddToClassList("windowFrame__fullscreen");
            }
            else
            {
                // Leaving restores the flags first and then the saved geometry.
                RemoveFromClassList("windowFrame__fullscreen");
                AllowResize = _origAllowResize;
                AllowMove = _origAllowMove;
                style.left = _origX;
                style.top = _origY;
                style.width = _origWidth;
                style.height = _origHeight;
            }
        }

        public void ExitFullscreenToCursor(Vector2 cursorPos)
        {
            // Only acts from fullscreen when not locked in any way.
            if (!_fullScreen || LockedFullscreen || Locked) return;
            SetFullScreenMode(false);
            // Size restored by SetFullScreenMode, with resolved size and then defaults as
            // fallbacks.
            float restoredW = style.width.value.value > 0 ? style.width.value.value : (resolvedStyle.width > 0 ? resolvedStyle.width : DefaultWidth);
            float restoredH = style.height.value.value > 0 ? style.height.value.value : (resolvedStyle.height > 0 ? resolvedStyle.height : DefaultHeight);
            style.left = Mathf.Max(0, cursorPos.x - restoredW / 2);
            style.top = Mathf.Max(0, cursorPos.y - 15f);
            style.width = restoredW;
            style.height = restoredH;
            WindowFrameTelemetry.LogDocking("UNDOCK_TEAROFF", this, "Fullscreen", cursorPos, $"restoredW={restoredW},restoredH={restoredH}");
        }

        public void CloseWindow(bool forceAll = false)
        {
            // Closing is allowed when AllowClose is true and the frame is not locked; forceAll
            // overrides both.
            bool isClosed = (AllowClose && !Locked) | forceAll;
            WindowFrameTelemetry.LogOperation("WINDOW_CLOSE_REQUEST", TelemetryChannel.WindowGeometry, GetType().Name, isClosed
                ? forceAll ? "Forced" : "Allowed" : Locked ? "RejectedLocked" : "RejectedPermission");
            // A refused request is only logged.
            if (isClosed)
            {
                double startedAt = Time.realtimeSinceStartupAsDouble;
                // The return is logged even if Close throws.
                try { Close(); }
                finally { WindowFrameTelemetry.LogOperation("WINDOW_CLOSE_RETURNED", TelemetryChannel.WindowGeometry, GetType().Name, "Returned", startedAt); }
            }
        }

        /// <summary>
        /// Clean up event handlers to prevent leaks
        /// </summary>
        void UnregisterCallbacks()
        {
            // Remove geometry change callback with correct signature
            UnregisterCallback<GeometryChangedEvent>(GeometryChangeCallback);
            // Removes the handlers that RegisterCallbacks and OnAttachToPanel added, along with
            // the theme subscription.
            UnregisterCallback<ClickEvent>(OnClickEvent);
            UnregisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
            UnregisterCallback<AttachToPanelEvent>(OnAttachToPanel);
            WindowFrameController.OnThemeChanged -= ApplyControllerTheme;

            // Remove parent geometry callback
            if (_cachedPanel != null && _cachedPanel.visualTree != null)
            {
                // The cached panel is preferred, since the frame may already be detached from it.
                _cachedPanel.visualTree.UnregisterCallback<GeometryChangedEvent>(OnOnScreenSizeChanged);
                _cachedPanel = null;
            }
            else if (panel != null && panel.visualTree != null)
            {
                panel.visualTree.UnregisterCallback<GeometryChangedEvent>(OnOnScreenSizeChanged);
            }
        }

        private void RegisterCallbacks()
        {
            // Set initial geometry after first layout
            RegisterCallbackOnce<GeometryChangedEvent>(evt =>
            {
                // One-time handler: the first layout pass triggers the opening geometry.
                double startedAt = Time.realtimeSinceStartupAsDouble;
                WindowFrameTelemetry.LogStartup("STARTUP_WINDOW_FIRST_GEOMETRY", name, -1, GetType().Name);
                WindowFrameTelemetry.LogGeometry("WINDOW_FIRST_LAYOUT_CALCULATED", this,
                    "ExistingFirstGeometryEvent", Vector2.zero, evt.oldRect.size,
                    evt.newRect.size, evt.oldRect.position, evt.newRect.position);
                _lastPosition = evt.newRect.position;
                _lastSize = evt.newRect.size;
                // The last rectangle is seeded first, so GeometryChangeCallback ignores this same
                // rectangle later.
                InitializeWindowGeometry();
                if (!Application.isPlaying || ModalPresentationOwned)
                    WindowFrameTelemetry.LogStartup("STARTUP_WINDOW_IMMEDIATE_GEOMETRY_READY",
                        name, startedAt);
            });
            // Attach and detach handlers keep events, theme and the screen-size callback in step
            // across reparenting.
            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel, TrickleDown.NoTrickleDown);
            RegisterCallback<AttachToPanelEvent>(OnAttachToPanel, TrickleDown.NoTrickleDown);

            // Pointer enter and leave are logged with the window id, or the element name when
            // there is no id.
            RegisterCallback<PointerEnterEvent>((evt) =>
            {
                WindowFrameTelemetry.LogPointer("WINDOW_POINTER_ENTER", this, evt.position, "winId=" + (WindowId ?? name));
            });
            RegisterCallback<PointerLeaveEvent>((evt) =>
            {
                WindowFrameTelemetry.LogPointer("WINDOW_POINTER_LEAVE", this, evt.position, "winId=" + (WindowId ?? name));
            });

            // Position lock callback
            schedule.Execute(() =>
            {
                // The geometry callback, click handler and manipulators are added at least 5 ms
                // after construction, so layout changes before then never reach
                // GeometryChangeCallback.
                RegisterCallback(new EventCallback<GeometryChangedEvent>(GeometryChangeCallback));

                // Cache panel and register resize callback
                if (panel != null && panel.visualTree != null)
                {
                    _cachedPanel = panel;
                    panel.visualTree.RegisterCallback<GeometryChangedEvent>(OnOnScreenSizeChanged);
                }
                // Clicks anywhere on the frame make it the active window.
                RegisterCallback<ClickEvent>(OnClickEvent);

                // Register context menu manipulator with click event handling
                _optionsMenu.AddManipulator(new ContextMenuActivator(ContextMenuConfig));

                // Register header click manipulator for fullscreen toggle
                _header.AddManipulator(new ClickActivatorConfigurable(clickCount: 2, action: () => Fullscreen = !Fullscreen));

                // Register header dragger if none exists yet
                if (_dragger == null)
                {
                    // Only when no dragger exists; WindowFrameHeader normally created it already.
                    _dragger = new WindowFrameDragger();
                    _header.AddManipulator(_dragger);
                }

                // Register resizer manipulator
                _resizeArea.AddManipulator(new WindowFrameResizer());

            }).ExecuteLater(5);
        }

        void OnOnScreenSizeChanged(GeometryChangedEvent evt)
        {
            // Triggered when the panel's root geometry changes, such as a screen resize; locked
            // frames return to their start position.
            if (LockedToStartPosition)
            {
                SetOpeningPosition();
            }

            // Every frame is then clamped back onto the screen.
            KeepOnScreen();
        }

        /// <summary>
        /// [KARMA] Clean up event handlers when detached from panel
        /// </summary>
        void OnDetachFromPanel(DetachFromPanelEvent evt)
        {
            // Ignores detach events whose target is another element.
            if (evt.target != this) return;

            // Unsubscribes from theme changes and announces the removal, so a reattach subscribes
            // cleanly.
            WindowFrameController.OnThemeChanged -= ApplyControllerTheme;
            OnWindowFrameRemoved?.Invoke(this);

            if (_cachedPanel != null && _cachedPanel.visualTree != null)
            {
                _cachedPanel.visualTree.UnregisterCallback<GeometryChangedEvent>(OnOnScreenSizeChanged);
            }
            _cachedPanel = null;
        }

        void OnAttachToPanel(AttachToPanelEvent evt)
        {
            // Ignores attach events whose target is another element.
            if (evt.target != this) return;
            OnWindowFrameAdded?.Invoke(this);
            // Removing before adding keeps exactly one subscription however often the frame is
            // attached.
            WindowFrameController.OnThemeChanged -= ApplyControllerTheme;
            WindowFrameController.OnThemeChanged += ApplyControllerTheme;
            // Detach unregistered the screen-size callback, so a reattached window (tab docking,
            // tear-off) registers it again on the next tick, as on the first attach. A repeated
            // registration is ignored.
            schedule.Execute(() =>
            {
                if (panel?.visualTree == null) return;
                _cachedPanel = panel;
                panel.visualTree.RegisterCallback<GeometryChangedEvent>(OnOnScreenSizeChanged);
            });
            // The local bool named style hides the element's style property inside this block.
            // When it is false, null is passed, so the previously added controller sheets are
            // removed.
            var controller = WindowFrameController.Instance;
            if (controller != null)
            {
                // Controller sheets are used when there is no theme data, or when the theme
                // applies to window frames only.
                var style = controller.themeData == null
                    || controller.themeData.ThemeApplyMethod == ThemeApplyMethods.WindowsFramesOnly;
                ApplyControllerTheme(style ? controller.CurrentThemeStylesheets : null, null);
                controller.ScheduleThemeControlsRefresh();
            }
            // On the first play-mode attach, the call above was still parked. Here the flags are
            // set, and then the parked controller theme and the frame's own sheets are applied.
            if (Application.isPlaying && !ModalPresentationOwned && !_openingStylesApplied)
            {
                // Blocks saves, screen clamping and SetOpeningPosition until
                // RevealAfterOpeningLayout clears it.
                _openingMemoryGeometry = true;
                _openingStylesApplied = true;
                WindowFrameTelemetry.LogStartup("STARTUP_WINDOW_STYLES_APPLY_BEGIN", name, -1);
                // Replays the theme parked by ApplyControllerTheme, now applied directly because
                // _openingStylesApplied is set.
                if (_controllerThemePending)
                {
                    var newTheme = _pendingControllerTheme;
                    var oldTheme = _pendingOldControllerTheme;
                    _controllerThemePending = false;
                    _pendingControllerTheme = null;
                    _pendingOldControllerTheme = null;
                    ApplyControllerTheme(newTheme, oldTheme);
                }
                // The frame's own sheets, held back by the StyleSheet setter, are added now.
                if (_styleSheet != null) UpdateTheme(_styleSheet, null);
                WindowFrameTelemetry.LogStartup("STARTUP_WINDOW_STYLES_APPLY_END", name, -1);
            }

            // Clamping runs at least 3 ms later; it does nothing while opening geometry is being
            // restored.
            schedule.Execute(() =>
                {
                    KeepOnScreen();
                })
                .ExecuteLater(3);
        }

        /// <summary>
        /// [KARMA] Toggles window lock state.
        /// </summary>
        protected internal void LockWindow()
        {
            // Toggles through the Locked setter, so grips and the indicator follow the new state.
            Locked = !Locked;
            WindowFrameTelemetry.LogOperation("WINDOW_LOCK_CHANGED", TelemetryChannel.WindowGeometry, GetType().Name, Locked ? "Locked" : "Unlocked");
            // The save runs at least 2 ms later, so the record includes the new lock state.
            schedule.Execute(SaveWindowData).ExecuteLater(2);
        }

        /// <summary>
        /// [BEGINNER]
        /// [KARMA] Shows the window and persists its visible state.
        /// </summary>
        public void Show()
        {
            // Visibility, display and full opacity are all set, since hiding and opening may have
            // changed any of them.
            using var operation = WindowFrameTelemetry.Measure("WINDOW_SHOW",
                TelemetryChannel.WindowGeometry, GetType().Name);
            // Display Flex undoes Hide's display None.
            style.display = DisplayStyle.Flex;
            visible = true;
            style.opacity = 1;
            schedule.Execute(SaveWindowData).ExecuteLater(2);
        }

        /// <summary>
        /// [BEGINNER]
        /// [KARMA] Hides the window and persists its hidden state.
        /// </summary>
        public void Hide()
        {
            // Timed by telemetry like Show.
            using var operation = WindowFrameTelemetry.Measure("WINDOW_HIDE",
                TelemetryChannel.WindowGeometry, GetType().Name);
            // A modal-owned frame is released from the controller before it is hidden.
            if (ModalPresentationOwned)
                WindowFrameController.Instance?.ReleaseHiddenModal(this);
            // The save runs at least 10 ms later and records the frame as not visible.
            style.display = DisplayStyle.None;
            visible = false;
            schedule.Execute(SaveWindowData).ExecuteLater(10);
        }

        void Close()
        {
            // Callbacks are removed before detaching, so OnDetachFromPanel does not run for this
            // removal.
            UnregisterCallbacks();
            RemoveFromHierarchy();
            // OnDetachFromPanel was unregistered above, so the removal is announced here.
            OnWindowFrameRemoved?.Invoke(this);
            // The record is saved with wasOpen false.
            SaveWindowData(false);
            // No window is active after a close.
            WindowFrameController.Instance.SetActiveWindow(null);
        }
        private void OnClickEvent(ClickEvent evt)
        {
            // Only play mode reacts to clicks.
            if (!Application.isPlaying) return;
            // Clicks on the options menu are left to its menu manipulator and do not change the
            // active window.
            if (evt.target == _optionsMenu) return;
            WindowFrameController.Instance.SetActiveWindow(this);
        }
        #endregion Privates and Internals
    }
}
