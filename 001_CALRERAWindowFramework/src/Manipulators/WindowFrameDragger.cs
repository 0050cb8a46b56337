/*
 * Turns left-button mouse drags on a window frame into moves. While dragging, the frame snaps
 * magnetically to parent and window edges, docks to half the screen when the cursor nears the left
 * or right edge, and docks as a tab when the cursor hovers another window's top strip. A drag
 * begins in OnMouseDown or StartDirectDrag, which record the cursor-to-corner offset and capture
 * the mouse. Each OnMouseMove then places the frame through GetClampedWindowLocation and refreshes
 * either the tab-drop ghost or the dock preview, recording the outcome in _pendingTabTargetWindow
 * or _pendingDockState. OnMouseUp applies that pending outcome, tab target first, then hides both
 * ghosts and resets the state. Switches are read from PlayerPrefs on each event, with defaults
 * from the controller's theme data or built-in values when no theme is loaded.
 */
using UnityEngine;
using UnityEngine.UIElements;
using CALRERA.WindowFramework.Telemetry;

namespace CALRERA.WindowFramework.Manipulators
{
    /// <summary>
    /// Mouse manipulator that drags a window frame with edge snapping, half-screen docking and tab docking.
    /// </summary>
    public class WindowFrameDragger : MouseManipulator
    {
        /// <summary>
        /// Cursor position minus the frame's top-left at drag start, so the frame keeps the same
        /// grab point under the cursor; e.g. a click at (300,120) on a frame at (250,100) stores
        /// (50,20).
        /// </summary>
        private float _clickXOffset;
        private float _clickYOffset;
        /// <summary>
        /// True from a successful mouse-down or StartDirectDrag until mouse-up; the move and up
        /// handlers ignore events while it is false.
        /// </summary>
        private bool _isActive;

        /// <summary>
        /// Half-screen dock chosen by the latest move; Floating means no dock is applied on
        /// release.
        /// </summary>
        private WindowDockState _pendingDockState;
        /// <summary>
        /// Window whose top strip is under the cursor; when set, release docks the dragged window
        /// into it as a tab and the pending half-screen state is ignored.
        /// </summary>
        private WindowFrame _pendingTabTargetWindow;
        /// <summary>
        /// Both ghost elements are created lazily, reused across drags, and detached from the tree
        /// whenever they are hidden.
        /// </summary>
        private VisualElement _dockPreviewGhost;
        private VisualElement _tabDropGhost;

        /// <summary>
        /// Number of move events still to pass without snapping; each move consumes one.
        /// </summary>
        private int _suppressSnapFrames;
        /// <summary>
        /// Cursor position where a fullscreen or docked window was pulled free; while the cursor
        /// stays within 25 px of it, snapping and all previews are off, and once the cursor leaves,
        /// the point is dropped for the rest of the drag.
        /// </summary>
        private Vector2? _tearOffOrigin;

        public WindowFrameDragger()
        {
            // Only the left button starts or ends a drag, through CanStartManipulation.
            activators.Add(new ManipulatorActivationFilter { button = MouseButton.LeftMouse });
            _isActive = false;
        }

        protected override void RegisterCallbacksOnTarget()
        {
            target.RegisterCallback<MouseDownEvent>(OnMouseDown);
            target.RegisterCallback<MouseMoveEvent>(OnMouseMove);
            target.RegisterCallback<MouseUpEvent>(OnMouseUp);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            // Unregistering mirrors registration, so a removed manipulator stops moving the frame.
            target.UnregisterCallback<MouseDownEvent>(OnMouseDown);
            target.UnregisterCallback<MouseMoveEvent>(OnMouseMove);
            target.UnregisterCallback<MouseUpEvent>(OnMouseUp);
        }

        /// <summary>
        /// Starts a drag directly from the given mouse position, suppressing snapping for a number of frames.
        /// </summary>
        public void StartDirectDrag(Vector2 mousePos, int suppressSnappingFrames = 10)
        {
            // Moves the WindowFrame returned by GetFirstOfType on the target, or the target itself
            // when there is none, so a handle inside a frame drags the whole frame.
            VisualElement frame = target.GetFirstOfType<WindowFrame>() ?? target;
            if (frame == null)
            {
                return;
            }

            if (frame is WindowFrame wfLock)
            {
                // Locked or move-disabled windows ignore the request and the dragger stays
                // inactive.
                if (wfLock.Locked || !wfLock.AllowMove)
                {
                    return;
                }
            }

            frame.BringToFront();
            _isActive = true;
            // No tear-off origin is set here, so only the move counter delays snapping; with the
            // default of 10, the first ten moves place the window freely.
            _suppressSnapFrames = suppressSnappingFrames;
            _pendingDockState = WindowDockState.Floating;
            _pendingTabTargetWindow = null;

            float curLeft = frame.style.left.value.value;
            float curTop = frame.style.top.value.value;
            // An unset inline left or top reads as 0, so the laid-out position is used instead
            // when it is positive; a frame really at 0 keeps 0 either way.
            if (curLeft <= 0 && frame.resolvedStyle.left > 0) curLeft = frame.resolvedStyle.left;
            if (curTop <= 0 && frame.resolvedStyle.top > 0) curTop = frame.resolvedStyle.top;

            _clickXOffset = mousePos.x - curLeft;
            _clickYOffset = mousePos.y - curTop;

            // Capture routes later move and up events to the target even when the cursor leaves
            // it, and both handlers require this capture.
            MouseCaptureController.CaptureMouse(target);
        }

        private void OnMouseDown(MouseDownEvent e)
        {
            // CanStartManipulation checks the pressed button against the left-button activator.
            if (!CanStartManipulation(e)) return;

            VisualElement frame = target.GetFirstOfType<WindowFrame>() ?? target;
            if (frame == null) return;

            bool performedUnsnap = false;
            if (frame is WindowFrame wf)
            {
                if (wf.Locked || !wf.AllowMove) return;

                // A fullscreen or docked window first becomes floating under the cursor. Snapping
                // is then held off for 30 moves and inside the 25 px tear-off zone, so the window
                // is not re-snapped or re-docked the moment it comes loose.
                if (wf.Fullscreen)
                {
                    wf.ExitFullscreenToCursor(e.mousePosition);
                    _suppressSnapFrames = 30;
                    _tearOffOrigin = e.mousePosition;
                    performedUnsnap = true;
                }
                else if (wf.DockState != WindowDockState.Floating)
                {
                    wf.Undock(e.mousePosition);
                    _suppressSnapFrames = 30;
                    _tearOffOrigin = e.mousePosition;
                    performedUnsnap = true;
                }
                else
                {
                    // A floating window gets no tear-off zone; clearing here drops any origin left
                    // over from an earlier drag.
                    _tearOffOrigin = null;
                }
            }

            frame.BringToFront();
            _isActive = true;
            // Each drag starts with no dock pending; the tab target was already cleared at the end
            // of the previous release.
            _pendingDockState = WindowDockState.Floating;

            if (performedUnsnap)
            {
                // After unsnapping, the offset is taken from the inline style position rather than
                // resolvedStyle, which only changes after a layout pass and may still hold the
                // docked or fullscreen geometry.
                float curLeft = frame.style.left.value.value;
                float curTop = frame.style.top.value.value;
                _clickXOffset = e.mousePosition.x - curLeft;
                _clickYOffset = e.mousePosition.y - curTop;
            }
            else
            {
                // A floating window's resolved position is its current on-screen corner.
                _clickXOffset = e.mousePosition.x - frame.resolvedStyle.left;
                _clickYOffset = e.mousePosition.y - frame.resolvedStyle.top;
            }

            MouseCaptureController.CaptureMouse(target);
        }

        private void OnMouseMove(MouseMoveEvent e)
        {
            // Moves with no active drag, or after capture has passed to another element, are
            // ignored.
            if (!_isActive || !MouseCaptureController.HasMouseCapture(target))
                return;

            // Get the window frame or fallback to target
            VisualElement frame = target.GetFirstOfType<WindowFrame>() ?? target;
            WindowFrame wf = frame as WindowFrame;

            bool inTearOffThreshold = false;
            if (_tearOffOrigin.HasValue)
            {
                // Within 25 px of the tear-off point, the window follows the cursor with no
                // snapping, tab or dock previews; e.g. origin (100,10) and cursor (115,30) are
                // exactly 25 px apart, still inside.
                if (Vector2.Distance(e.mousePosition, _tearOffOrigin.Value) <= 25f)
                {
                    inTearOffThreshold = true;
                }
                else
                {
                    // Leaving the radius ends the tear-off zone for good; moving back into it does
                    // not switch it on again.
                    _tearOffOrigin = null;
                }
            }

            // The check happens before the decrement, so a count of 30 bypasses exactly 30 moves.
            bool bypassSnapping = _suppressSnapFrames > 0 || inTearOffThreshold;
            if (_suppressSnapFrames > 0) _suppressSnapFrames--;

            Vector2 clampedCoordinates = GetClampedWindowLocation(e.mousePosition.x, e.mousePosition.y, frame, bypassSnapping);
            // Inline top and left are written on every move, so the frame follows the cursor
            // directly.
            frame.style.top = clampedCoordinates.y;
            frame.style.left = clampedCoordinates.x;

            WindowFrameThemeData theme = WindowFrameController.Instance?.themeData;
            bool defaultTabDockingEnabled = theme != null ? theme.defaultTabDockingEnabled : true;
            bool defaultDockingEnabled = theme != null ? theme.defaultDockingEnabled : true;
            // PlayerPrefs holds 1 or 0 for each switch; a missing key takes the theme default, or
            // on when no theme is loaded.
            bool isTabDockingEnabled = PlayerPrefs.GetInt("WFW_WINDOW_TAB_DOCKING_ENABLED", defaultTabDockingEnabled ? 1 : 0) == 1;
            
            bool showingTabGhost = false;
            // The tab-drop check runs first and, when it hits, takes precedence over the
            // half-screen preview.
            if (isTabDockingEnabled && wf != null && wf.AllowTabDocking && !inTearOffThreshold)
            {
                showingTabGhost = UpdateTabDropTarget(e.mousePosition, wf);
            }

            if (!showingTabGhost)
            {
                HideTabDropGhost();
                if (PlayerPrefs.GetInt("WFW_WINDOW_DOCKING_ENABLED", defaultDockingEnabled ? 1 : 0) == 1 && wf != null && !inTearOffThreshold)
                {
                    // UpdateDockZonePreview sets _pendingDockState as well as showing or hiding
                    // the ghost.
                    UpdateDockZonePreview(e.mousePosition, wf);
                }
                else
                {
                    HideDockPreview();
                }
            }
            else
            {
                // While a tab drop is shown, no half-screen dock is pending, so release can only
                // tab-dock.
                HideDockPreview();
                _pendingDockState = WindowDockState.Floating;
            }

            // Stopping propagation keeps ancestors from also handling the drag moves.
            e.StopPropagation();
        }

        private void OnMouseUp(MouseUpEvent e)
        {
            // The release must come from the left button during an active, captured drag; releases
            // of other buttons leave the drag running.
            if (!_isActive || !MouseCaptureController.HasMouseCapture(target) || !CanStartManipulation(e))
                return;

            _isActive = false;
            MouseCaptureController.ReleaseMouse(target);

            // Tear-off and suppression state is cleared so the next drag starts fresh.
            _tearOffOrigin = null;
            _suppressSnapFrames = 0;

            VisualElement frame = target.GetFirstOfType<WindowFrame>() ?? target;
            if (frame is WindowFrame wf)
            {
                // A pending tab target wins over a pending half-screen dock.
                if (_pendingTabTargetWindow != null)
                {
                    _pendingTabTargetWindow.DockTab(wf);
                    _pendingTabTargetWindow = null;
                }
                else if (_pendingDockState != WindowDockState.Floating)
                {
                    WindowFrameThemeData theme = WindowFrameController.Instance?.themeData;
                    bool defaultTabDockingEnabled = theme != null ? theme.defaultTabDockingEnabled : true;
                    bool isTabDockingEnabled = PlayerPrefs.GetInt("WFW_WINDOW_TAB_DOCKING_ENABLED", defaultTabDockingEnabled ? 1 : 0) == 1;
                    
                    // Dropping on a half that another visible window already holds merges the
                    // dragged window into it as a tab, but only when tab docking is on and both
                    // windows allow it; otherwise the window docks to that half directly.
                    WindowFrame existingDocked = isTabDockingEnabled ? FindWindowDockedAt(_pendingDockState, wf) : null;

                    if (existingDocked != null && existingDocked.AllowTabDocking && wf.AllowTabDocking)
                    {
                        WindowFrameTelemetry.LogDocking("DOCK_AUTO_TAB", wf, _pendingDockState.ToString(), new Vector2(wf.resolvedStyle.left, wf.resolvedStyle.top), $"dockedInto={existingDocked.Title}");
                        existingDocked.DockTab(wf);
                    }
                    else
                    {
                        wf.DockTo(_pendingDockState);
                    }
                }
            }

            // Ghosts and pending state are reset on every accepted release, including when the
            // frame is not a WindowFrame.
            HideDockPreview();
            HideTabDropGhost();
            _pendingDockState = WindowDockState.Floating;
            _pendingTabTargetWindow = null;

            e.StopPropagation();
        }

        /// <summary>
        /// Computes the new window position from the mouse, applying screen and window edge snapping and clamping to the parent bounds.
        /// </summary>
        private Vector2 GetClampedWindowLocation(float rootX, float rootY, VisualElement _targetWindow, bool bypassSnapping = false)
        {
            // Subtracts the grab offset to get the frame's candidate top-left; e.g. offset (50,20)
            // and cursor (400,200) give (350,180).
            float rawLeft = rootX - _clickXOffset;
            float rawTop = rootY - _clickYOffset;

            // Before the first layout the size is zero, so the inline width or height is used, and
            // failing that 400 by 300.
            float frameWidth = _targetWindow.layout.size.x > 0 ? _targetWindow.layout.size.x : (_targetWindow.style.width.value.value > 0 ? _targetWindow.style.width.value.value : 400f);
            float frameHeight = _targetWindow.layout.size.y > 0 ? _targetWindow.layout.size.y : (_targetWindow.style.height.value.value > 0 ? _targetWindow.style.height.value.value : 300f);

            // Bounds come from the parent's resolved size, or the screen size while the parent has
            // no size yet.
            float parentWidth = (_targetWindow.parent != null && _targetWindow.parent.resolvedStyle.width > 0) ? _targetWindow.parent.resolvedStyle.width : Screen.width;
            float parentHeight = (_targetWindow.parent != null && _targetWindow.parent.resolvedStyle.height > 0) ? _targetWindow.parent.resolvedStyle.height : Screen.height;

            WindowFrameThemeData theme = WindowFrameController.Instance?.themeData;
            bool defaultSnappingEnabled = theme != null ? theme.defaultSnappingEnabled : true;
            float defaultSnapDistance = theme != null ? theme.defaultSnapDistance : 5f;
            bool defaultSnapToScreen = theme != null ? theme.defaultSnapToScreen : true;
            bool defaultSnapToWindows = theme != null ? theme.defaultSnapToWindows : true;

            // bypassSnapping turns off all snapping for this move, but the final clamp still
            // applies.
            bool isSnappingEnabled = !bypassSnapping && PlayerPrefs.GetInt("WFW_WINDOW_SNAPPING_ENABLED", defaultSnappingEnabled ? 1 : 0) == 1;
            // snapDistance uses the same units as the positions and defaults to 5.
            float snapDistance = PlayerPrefs.GetFloat("WFW_WINDOW_SNAP_DISTANCE", defaultSnapDistance);
            bool snapToScreen = PlayerPrefs.GetInt("WFW_WINDOW_SNAP_TO_SCREEN", defaultSnapToScreen ? 1 : 0) == 1;
            bool snapToWindows = PlayerPrefs.GetInt("WFW_WINDOW_SNAP_TO_WINDOWS", defaultSnapToWindows ? 1 : 0) == 1;

            // The unsnapped values are kept so the code can tell, and log, whether snapping moved
            // the window.
            float inputRawLeft = rawLeft;
            float inputRawTop = rawTop;

            if (isSnappingEnabled)
            {
                // --- 1. Screen Edge Snapping ---
                if (snapToScreen)
                {
                    // Left Edge
                    if (Mathf.Abs(rawLeft) <= snapDistance)
                    {
                        // Edges within snapDistance of the parent edge are pulled flush; left is
                        // tested before right and top before bottom, so at most one snap applies
                        // per axis.
                        rawLeft = 0f;
                    }
                    // Right Edge
                    else if (Mathf.Abs((rawLeft + frameWidth) - parentWidth) <= snapDistance)
                    {
                        // e.g. width 400, parent 1920 and distance 5: rawLeft 1518 leaves a 2 px
                        // gap on the right, so it becomes 1520.
                        rawLeft = parentWidth - frameWidth;
                    }

                    // Top Edge
                    if (Mathf.Abs(rawTop) <= snapDistance)
                    {
                        rawTop = 0f;
                    }
                    // Bottom Edge
                    else if (Mathf.Abs((rawTop + frameHeight) - parentHeight) <= snapDistance)
                    {
                        rawTop = parentHeight - frameHeight;
                    }
                }

                // --- 2. Other Window Edge Snapping ---
                if (snapToWindows && WindowFrameController.Instance != null && WindowFrameController.Instance.ActiveWindowFrames != null)
                {
                    // Each other window is tested in list order against the already snapped
                    // position, so a later window can override an earlier window's snap.
                    foreach (WindowFrame other in WindowFrameController.Instance.ActiveWindowFrames)
                    {
                        // Null entries, the dragged window itself, and invisible or undisplayed
                        // windows are skipped.
                        if (other == null || other == _targetWindow || !other.visible || other.style.display == DisplayStyle.None)
                            continue;

                        float oLeft = other.resolvedStyle.left;
                        float oTop = other.resolvedStyle.top;
                        float oWidth = other.resolvedStyle.width;
                        float oHeight = other.resolvedStyle.height;

                        // Right side of dragging window snaps to Left side of other window
                        if (Mathf.Abs((rawLeft + frameWidth) - oLeft) <= snapDistance && !((rawTop + frameHeight < oTop) || (rawTop > oTop + oHeight)))
                        {
                            // Butting edges only snap when the two windows overlap vertically
                            // (touching counts), so windows far apart in the same column do not
                            // attract each other.
                            rawLeft = oLeft - frameWidth;
                        }
                        // Left side of dragging window snaps to Right side of other window
                        else if (Mathf.Abs(rawLeft - (oLeft + oWidth)) <= snapDistance && !((rawTop + frameHeight < oTop) || (rawTop > oTop + oHeight)))
                        {
                            rawLeft = oLeft + oWidth;
                        }

                        // Bottom side of dragging window snaps to Top side of other window
                        if (Mathf.Abs((rawTop + frameHeight) - oTop) <= snapDistance && !((rawLeft + frameWidth < oLeft) || (rawLeft > oLeft + oWidth)))
                        {
                            // The same rule applies on the vertical axis and requires horizontal
                            // overlap.
                            rawTop = oTop - frameHeight;
                        }
                        // Top side of dragging window snaps to Bottom side of other window
                        else if (Mathf.Abs(rawTop - (oTop + oHeight)) <= snapDistance && !((rawLeft + frameWidth < oLeft) || (rawLeft > oLeft + oWidth)))
                        {
                            rawTop = oTop + oHeight;
                        }

                        // Align edge coordinates (top-to-top, left-to-left)
                        if (Mathf.Abs(rawLeft - oLeft) <= snapDistance)
                        {
                            // After butting, left and top edges within snapDistance are also
                            // aligned, with no overlap test, so windows anywhere on screen can
                            // line up.
                            rawLeft = oLeft;
                        }
                        if (Mathf.Abs(rawTop - oTop) <= snapDistance)
                        {
                            rawTop = oTop;
                        }
                    }
                }

                // Logged only when a snap actually changed the position.
                if ((inputRawLeft != rawLeft || inputRawTop != rawTop))
                {
                    WindowFrameTelemetry.LogSnapping(
                        "SNAP_MAGNETIC",
                        _targetWindow,
                        new Vector2(inputRawLeft, inputRawTop),
                        new Vector2(rawLeft, rawTop),
                        $"snapDist={snapDistance}"
                    );
                }
            }
            else
            {
                // If snapping is bypassed (tear-off suppression) just allow position
                if (bypassSnapping)
                {
                    // Suppressed moves are logged every time the bypass is active; snapping that
                    // is switched off in settings logs nothing.
                    WindowFrameTelemetry.LogSnapping(
                        "SNAP_SUPPRESSED",
                        _targetWindow,
                        new Vector2(inputRawLeft, inputRawTop),
                        new Vector2(rawLeft, rawTop),
                        "suppressFramesActive"
                    );
                }
            }

            // Clamp: never allow negative coordinates or exceeding parent dimensions
            if (rawLeft <= 0f) rawLeft = 0f;
            // Clamping runs after snapping and overrides it, keeping the frame inside the parent.
            if (rawTop <= 0f) rawTop = 0f;
            // For a frame wider than the parent, Max(0, ...) pins it to the left edge; e.g. width
            // 2000 in a 1920 parent gives 0.
            if (rawLeft + frameWidth >= parentWidth) rawLeft = Mathf.Max(0f, parentWidth - frameWidth);
            if (rawTop + frameHeight >= parentHeight) rawTop = Mathf.Max(0f, parentHeight - frameHeight);

            return new Vector2(rawLeft, rawTop);
        }

        /// <summary>
        /// Displays a semi-transparent blue preview highlight rectangle to show docking zone outcome.
        /// </summary>
        private void UpdateDockZonePreview(Vector2 mousePos, WindowFrame wf)
        {
            // The preview goes into the controller's root element, falling back to the window's
            // parent.
            VisualElement root = WindowFrameController.Instance?.RootElement ?? (VisualElement)wf.parent;
            if (root == null) return;

            float parentWidth = root.resolvedStyle.width > 0 ? root.resolvedStyle.width : Screen.width;
            float parentHeight = root.resolvedStyle.height > 0 ? root.resolvedStyle.height : Screen.height;

            // Reset on every move, so leaving the edge zone cancels a pending dock.
            _pendingDockState = WindowDockState.Floating;
            Rect previewRect = Rect.zero;

            // Left / right edge detection
            if (mousePos.x <= 20f)
            {
                // A cursor within 20 px of the left edge selects the left half, previewed at (0,0)
                // at half width and full height.
                _pendingDockState = WindowDockState.LeftHalf;
                previewRect = new Rect(0f, 0f, parentWidth / 2f, parentHeight);
            }
            else if (mousePos.x >= parentWidth - 20f)
            {
                // e.g. with a parent 1920 wide, x at or above 1900 selects RightHalf and the
                // preview is placed at (960,0), sized 960 by the full height.
                _pendingDockState = WindowDockState.RightHalf;
                previewRect = new Rect(parentWidth / 2f, 0f, parentWidth / 2f, parentHeight);
            }

            if (_pendingDockState != WindowDockState.Floating)
            {
                WindowFrameThemeData theme = WindowFrameController.Instance?.themeData;
                bool defaultTabDockingEnabled = theme != null ? theme.defaultTabDockingEnabled : true;
                bool isTabDockingEnabled = PlayerPrefs.GetInt("WFW_WINDOW_TAB_DOCKING_ENABLED", defaultTabDockingEnabled ? 1 : 0) == 1;
                
                // When another window already holds that half and tab docking applies, the preview
                // is labelled as a tab dock, matching what release would do.
                WindowFrame existingTarget = isTabDockingEnabled && wf.AllowTabDocking ? FindWindowDockedAt(_pendingDockState, wf) : null;
                ShowDockPreview(root, previewRect, existingTarget);
            }
            else
            {
                HideDockPreview();
            }
        }

        /// <summary>
        /// Returns the first visible window other than exclude whose DockState equals state, in
        /// ActiveWindowFrames order; Floating never matches.
        /// </summary>
        private WindowFrame FindWindowDockedAt(WindowDockState state, WindowFrame exclude)
        {
            if (state == WindowDockState.Floating) return null;
            if (WindowFrameController.Instance?.ActiveWindowFrames == null) return null;

            foreach (WindowFrame other in WindowFrameController.Instance.ActiveWindowFrames)
            {
                if (other == null || other == exclude || !other.visible || other.style.display == DisplayStyle.None) continue;
                
                if (other.DockState == state)
                {
                    return other;
                }
            }
            return null;
        }

        private void ShowDockPreview(VisualElement root, Rect rect, WindowFrame existingTarget = null)
        {
            // Built once on first use; PickingMode.Ignore keeps the ghost from taking pointer
            // events from the elements under it.
            if (_dockPreviewGhost == null)
            {
                _dockPreviewGhost = new VisualElement
                {
                    name = "WindowDockPreviewGhost",
                    pickingMode = PickingMode.Ignore
                };

                _dockPreviewGhost.style.position = Position.Absolute;
                _dockPreviewGhost.style.backgroundColor = new StyleColor(new Color(0.2f, 0.5f, 0.9f, 0.25f));
                _dockPreviewGhost.style.borderLeftColor = new StyleColor(new Color(0.3f, 0.65f, 1.0f, 0.8f));
                _dockPreviewGhost.style.borderRightColor = new StyleColor(new Color(0.3f, 0.65f, 1.0f, 0.8f));
                _dockPreviewGhost.style.borderTopColor = new StyleColor(new Color(0.3f, 0.65f, 1.0f, 0.8f));
                _dockPreviewGhost.style.borderBottomColor = new StyleColor(new Color(0.3f, 0.65f, 1.0f, 0.8f));
                _dockPreviewGhost.style.borderLeftWidth = 2.0f;
                _dockPreviewGhost.style.borderRightWidth = 2.0f;
                _dockPreviewGhost.style.borderTopWidth = 2.0f;
                _dockPreviewGhost.style.borderBottomWidth = 2.0f;
                _dockPreviewGhost.style.borderTopLeftRadius = 6.0f;
                _dockPreviewGhost.style.borderTopRightRadius = 6.0f;
                _dockPreviewGhost.style.borderBottomLeftRadius = 6.0f;
                _dockPreviewGhost.style.borderBottomRightRadius = 6.0f;
                _dockPreviewGhost.style.alignItems = Align.Center;
                _dockPreviewGhost.style.justifyContent = Justify.Center;

                Label previewLabel = new Label
                {
                    name = "DockPreviewLabel",
                    pickingMode = PickingMode.Ignore
                };
                previewLabel.style.fontSize = 12;
                previewLabel.style.unityFontStyleAndWeight = FontStyle.Bold;
                previewLabel.style.color = Color.white;
                _dockPreviewGhost.Add(previewLabel);
            }

            // Position and size are refreshed on every call.
            _dockPreviewGhost.style.left = rect.x;
            _dockPreviewGhost.style.top = rect.y;
            _dockPreviewGhost.style.width = rect.width;
            _dockPreviewGhost.style.height = rect.height;

            // The label is looked up by name and rebuilt if absent, so its text can always be set.
            Label label = _dockPreviewGhost.Q<Label>("DockPreviewLabel");
            if (label == null)
            {
                label = new Label
                {
                    name = "DockPreviewLabel",
                    pickingMode = PickingMode.Ignore
                };
                label.style.fontSize = 12;
                label.style.unityFontStyleAndWeight = FontStyle.Bold;
                label.style.color = Color.white;
                _dockPreviewGhost.Add(label);
            }

            // An empty label means a plain half-screen dock.
            if (existingTarget != null && existingTarget.AllowTabDocking)
            {
                label.text = "+ Dock as Tab (" + existingTarget.Title + ")";
            }
            else
            {
                label.text = "";
            }

            // Hiding detaches the ghost, so it is re-attached to root when it is needed again.
            if (_dockPreviewGhost.parent == null)
            {
                root.Add(_dockPreviewGhost);
            }

            // Brought to front each time so it draws above windows that were raised after it was
            // added.
            _dockPreviewGhost.BringToFront();
            _dockPreviewGhost.style.display = DisplayStyle.Flex;
        }

        /// <summary>
        /// Hides and detaches the ghost; ShowDockPreview re-attaches it on the next preview.
        /// </summary>
        private void HideDockPreview()
        {
            if (_dockPreviewGhost != null)
            {
                _dockPreviewGhost.style.display = DisplayStyle.None;
                if (_dockPreviewGhost.parent != null)
                {
                    _dockPreviewGhost.RemoveFromHierarchy();
                }
            }
        }

        /// <summary>
        /// Returns true and records the target when the cursor lies in the top 45 px of a visible
        /// other window that allows tab docking; the first such window in list order wins.
        /// </summary>
        private bool UpdateTabDropTarget(Vector2 mousePos, WindowFrame draggedWindow)
        {
            // Cleared first so a target from an earlier move does not survive once the cursor
            // leaves the strip.
            _pendingTabTargetWindow = null;
            if (WindowFrameController.Instance?.ActiveWindowFrames == null) return false;

            foreach (WindowFrame other in WindowFrameController.Instance.ActiveWindowFrames)
            {
                if (other == null || other == draggedWindow || !other.visible || other.style.display == DisplayStyle.None) continue;
                if (!other.AllowTabDocking) continue;

                float oLeft = other.resolvedStyle.left;
                float oTop = other.resolvedStyle.top;
                float oWidth = other.resolvedStyle.width;
                float tabBarHeight = 45f;

                // e.g. a window at (200,100) with width 400 is hit by cursors with x from 200 to
                // 600 and y from 100 to 145.
                if (mousePos.x >= oLeft && mousePos.x <= oLeft + oWidth && mousePos.y >= oTop && mousePos.y <= oTop + tabBarHeight)
                {
                    _pendingTabTargetWindow = other;
                    ShowTabDropGhost(other);
                    return true;
                }
            }
            return false;
        }

        private void ShowTabDropGhost(WindowFrame targetWindow)
        {
            // Uses the same root fallback as the dock preview.
            VisualElement root = WindowFrameController.Instance?.RootElement ?? (VisualElement)targetWindow.parent;
            if (root == null) return;

            if (_tabDropGhost == null)
            {
                _tabDropGhost = new VisualElement
                {
                    name = "WindowTabDropGhost",
                    pickingMode = PickingMode.Ignore
                };

                _tabDropGhost.style.position = Position.Absolute;
                _tabDropGhost.style.backgroundColor = new StyleColor(new Color(0.15f, 0.45f, 0.9f, 0.40f));
                _tabDropGhost.style.borderLeftColor = new StyleColor(new Color(0.4f, 0.7f, 1.0f, 0.9f));
                _tabDropGhost.style.borderRightColor = new StyleColor(new Color(0.4f, 0.7f, 1.0f, 0.9f));
                _tabDropGhost.style.borderTopColor = new StyleColor(new Color(0.4f, 0.7f, 1.0f, 0.9f));
                _tabDropGhost.style.borderBottomColor = new StyleColor(new Color(0.4f, 0.7f, 1.0f, 0.9f));
                _tabDropGhost.style.borderLeftWidth = 2.0f;
                _tabDropGhost.style.borderRightWidth = 2.0f;
                _tabDropGhost.style.borderTopWidth = 2.0f;
                _tabDropGhost.style.borderBottomWidth = 2.0f;
                _tabDropGhost.style.borderTopLeftRadius = 4.0f;
                _tabDropGhost.style.borderTopRightRadius = 4.0f;
                _tabDropGhost.style.borderBottomLeftRadius = 4.0f;
                _tabDropGhost.style.borderBottomRightRadius = 4.0f;
                _tabDropGhost.style.alignItems = Align.Center;
                _tabDropGhost.style.justifyContent = Justify.Center;

                Label label = new Label("+ Dock as Tab") { pickingMode = PickingMode.Ignore };
                label.style.fontSize = 11;
                label.style.unityFontStyleAndWeight = FontStyle.Bold;
                label.style.color = new StyleColor(Color.white);
                _tabDropGhost.Add(label);
            }

            // Placed 8 px in and 30 px down from the target's corner; the width is 140 px, or 16
            // px less than the target's width when that is smaller.
            _tabDropGhost.style.left = targetWindow.resolvedStyle.left + 8f;
            _tabDropGhost.style.top = targetWindow.resolvedStyle.top + 30f;
            _tabDropGhost.style.width = Mathf.Min(140f, targetWindow.resolvedStyle.width - 16f);
            _tabDropGhost.style.height = 24f;

            if (_tabDropGhost.parent == null)
            {
                root.Add(_tabDropGhost);
            }

            _tabDropGhost.BringToFront();
            _tabDropGhost.style.display = DisplayStyle.Flex;
        }

        /// <summary>
        /// Hides and detaches the ghost; ShowTabDropGhost adds it back when a tab target is found
        /// again.
        /// </summary>
        private void HideTabDropGhost()
        {
            if (_tabDropGhost != null)
            {
                _tabDropGhost.style.display = DisplayStyle.None;
                if (_tabDropGhost.parent != null)
                {
                    _tabDropGhost.RemoveFromHierarchy();
                }
            }
        }
    }
}
