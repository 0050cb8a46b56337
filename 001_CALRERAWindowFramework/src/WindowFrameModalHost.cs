/*
 * Routes modal WindowFrames on one controller's root element. Show either presents a window at
 * once, pushing it with a new backdrop onto a stack, or queues it behind the active modal.
 * Trickle-down callbacks on the root filter pointer, key, navigation and focus events through
 * Allows, so input reaches only the top window, its registered overlays, and the pointer-down on
 * its backdrop that can dismiss it. A window is made visible and focused only after TryLaunch sees
 * its opening geometry applied. Remove unwinds an entry and every entry above it, may keep its
 * backdrop as a transition backdrop, and schedules a step that either shows the next queued modal
 * or restores the focus saved when the run began.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CALRERA.WindowFramework.Telemetry;
using UnityEngine;
using UnityEngine.UIElements;
namespace CALRERA.WindowFramework
{
    // Owner-local modal router. One instance lives on each controller document.
    internal sealed class WindowFrameModalHost : IDisposable
    {
        /// <summary>
        /// Per-modal record. Queued entries carry only Window, InitialFocus and BackdropDismiss;
        /// Show fills in the rest when it presents the entry.
        /// </summary>
        private sealed class Entry
        {
            internal WindowFrame Window;
            internal VisualElement Backdrop;
            /// <summary>
            /// Element that Focus tries first. Show checks that it is the window itself or lies
            /// inside it.
            /// </summary>
            internal VisualElement InitialFocus;
            /// <summary>
            /// Element that was focused when this modal was shown. It is restored on removal only
            /// if this entry was top and the element can still take focus and passes Allows.
            /// </summary>
            internal VisualElement ReturnFocus;
            internal bool BackdropDismiss;
            /// <summary>
            /// Set once by TryLaunch after the opening geometry succeeds. Until then the window
            /// stays hidden and Allows refuses input to it.
            /// </summary>
            internal bool Ready;
            /// <summary>
            /// Both delegates are stored so that Remove can unregister exactly the instances Show
            /// registered.
            /// </summary>
            internal EventCallback<GeometryChangedEvent> Geometry;
            internal EventCallback<DetachFromPanelEvent> Detach;
            /// <summary>
            /// Set only when Show added the modal sheet to a WindowModal itself, so Remove takes
            /// off only a sheet this host added.
            /// </summary>
            internal StyleSheet OwnedModalSheet;
            /// <summary>
            /// Elements attached through RegisterOverlay that share this entry's input permission.
            /// Each one drops itself from the list when it detaches.
            /// </summary>
            internal readonly List<VisualElement> Overlays = new List<VisualElement>();
        }
        private readonly WindowFrameController _controller;
        private readonly VisualElement _root;
        /// <summary>
        /// Presented modals, with the last element as top. Every entry here has a backdrop in the
        /// root.
        /// </summary>
        private readonly List<Entry> _stack = new List<Entry>();
        /// <summary>
        /// Modals requested while the stack was non-empty. Remove's scheduled step presents them
        /// one at a time in FIFO order.
        /// </summary>
        private readonly Queue<Entry> _pending = new Queue<Entry>();
        /// <summary>
        /// Focus captured by the first Show of a run, then restored once the run ends with both the
        /// stack and the queue empty.
        /// </summary>
        private VisualElement _sequenceReturnFocus;
        /// <summary>
        /// Backdrop of a removed modal, kept on screen while the next queued modal is shown. While
        /// it is set and the stack is empty, Allows returns false and Guard blocks all input.
        /// </summary>
        private VisualElement _transitionBackdrop;
        private bool _disposed;
        /// <summary>
        /// Reentrancy flag. Calling Focus() raises FocusInEvent, whose handler can call Focus
        /// again.
        /// </summary>
        private bool _redirectingFocus;
        internal WindowFrame Top { get { return _stack.Count > 0 ? _stack[_stack.Count - 1].Window : null; } }
        internal bool IsDisposed { get { return _disposed; } }

        /// <summary>
        /// Rebuilds the theme sheets on each stacked backdrop. Index 0 holds the modal sheet Show
        /// added first, so everything from index 1 onward is dropped and replaced with the
        /// controller's current sheets, skipping nulls. Queued entries have no backdrop yet and
        /// pick up the theme when they are shown.
        /// </summary>
        private void OnThemeChanged(List<StyleSheet> next, List<StyleSheet> previous)
        {
            if (_disposed)
            {
                return;
            }
            var currentThemeSheets = _controller.CurrentThemeStylesheets;
            foreach (var entry in _stack)
            {
                while (entry.Backdrop.styleSheets.count > 1)
                {
                    entry.Backdrop.styleSheets.Remove(entry.Backdrop.styleSheets[1]);
                }
                foreach (var tokenSheet in currentThemeSheets)
                {
                    if (tokenSheet != null)
                    {
                        entry.Backdrop.styleSheets.Add(tokenSheet);
                    }
                }
            }
        }

        /// <summary>
        /// Subscribes to a static event, so the static event holds this host until Dispose
        /// unsubscribes it. Input handlers use TrickleDown so the root sees each event before its
        /// descendant target does.
        /// </summary>
        internal WindowFrameModalHost(WindowFrameController controller, VisualElement root)
        {
            _controller = controller;
            _root = root;
            WindowFrameController.OnThemeChanged += OnThemeChanged;
            // Pointer, mouse, click, wheel, key-up and submit events go straight to Guard.
            // Key-down, navigation move, cancel and focus-in use dedicated handlers that add Tab
            // cycling or focus redirection on top of the guard.
            _root.RegisterCallback<PointerDownEvent>(Guard<PointerDownEvent>, TrickleDown.TrickleDown);
            _root.RegisterCallback<PointerUpEvent>(Guard<PointerUpEvent>, TrickleDown.TrickleDown);
            _root.RegisterCallback<PointerMoveEvent>(Guard<PointerMoveEvent>, TrickleDown.TrickleDown);
            _root.RegisterCallback<MouseDownEvent>(Guard<MouseDownEvent>, TrickleDown.TrickleDown);
            _root.RegisterCallback<MouseUpEvent>(Guard<MouseUpEvent>, TrickleDown.TrickleDown);
            _root.RegisterCallback<ClickEvent>(Guard<ClickEvent>, TrickleDown.TrickleDown);
            _root.RegisterCallback<WheelEvent>(Guard<WheelEvent>, TrickleDown.TrickleDown);
            _root.RegisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
            _root.RegisterCallback<KeyUpEvent>(Guard<KeyUpEvent>, TrickleDown.TrickleDown);
            _root.RegisterCallback<NavigationMoveEvent>(GuardNavigation, TrickleDown.TrickleDown);
            _root.RegisterCallback<NavigationSubmitEvent>(Guard<NavigationSubmitEvent>, TrickleDown.TrickleDown);
            _root.RegisterCallback<NavigationCancelEvent>(OnCancel, TrickleDown.TrickleDown);
            _root.RegisterCallback<FocusInEvent>(OnFocusIn, TrickleDown.TrickleDown);
            _root.RegisterCallback<GeometryChangedEvent>(OnRootGeometry);
            _root.RegisterCallback<DetachFromPanelEvent>(OnRootDetach);
        }

        internal void Show(WindowFrame window, VisualElement initialFocus, bool dismissOnBackdrop)
        {
            using (WindowFrameTelemetry.Measure("MODAL_PRESENT", TelemetryChannel.WindowGeometry, nameof(WindowFrameModalHost)))
            {
                // Presentation needs an attached panel, because the focus controller is read from
                // it below.
                if (_disposed || _root.panel == null)
                {
                    throw new InvalidOperationException("Modal presentation requires an attached controller windowing document.");
                }
                if (window == null) throw new ArgumentNullException("window");
                if (window.parent != null) throw new InvalidOperationException("Present a detached WindowFrame; do not move an existing managed window into modal ownership.");
                // Passing the window itself as initial focus is accepted.
                if (initialFocus != null && initialFocus != window && !window.Contains(initialFocus))
                {
                    throw new ArgumentException("Initial focus must belong to the modal window.", "initialFocus");
                }
                foreach (var queued in _pending)
                {
                    if (queued.Window == window) throw new InvalidOperationException("This modal is already queued.");
                }
                foreach (var active in _stack)
                {
                    if (active.Window == window) throw new InvalidOperationException("This modal is already active.");
                }
                // While a modal is up, the request is only queued, with no backdrop or callbacks.
                // Remove's scheduled step dequeues it and calls Show again with an empty stack, so
                // the checks above run a second time.
                if (_stack.Count > 0)
                {
                    _pending.Enqueue(new Entry { Window = window, InitialFocus = initialFocus, BackdropDismiss = dismissOnBackdrop });
                    return;
                }
                // Only the first modal of a run captures the sequence focus. Later modals shown
                // from the queue keep it, because Remove clears it only when the run ends.
                if (_sequenceReturnFocus == null) _sequenceReturnFocus = _root.panel.focusController.focusedElement as VisualElement;
                var entry = new Entry
                {
                    Window = window,
                    InitialFocus = initialFocus,
                    ReturnFocus = _root.panel.focusController.focusedElement as VisualElement,
                    BackdropDismiss = dismissOnBackdrop,
                    Backdrop = new VisualElement { name = "WindowFrameModalBackdrop", pickingMode = PickingMode.Position }
                };
                entry.Backdrop.AddToClassList("windowFrame-modal-backdrop");
                // Resources.Load returns null when the asset is not found. The sheet is added
                // first so that OnThemeChanged's index-0 rule preserves it.
                var modalSheet = Resources.Load<StyleSheet>("WindowFramework/Themes/Runtime/WFW.Modal");
                if (modalSheet == null) throw new InvalidOperationException("The packaged modal stylesheet is missing.");
                entry.Backdrop.styleSheets.Add(modalSheet);
                var system = window as WindowModal;
                if (system != null)
                {
                    // WindowModal cards carry their own explicit dismissal controls,
                    // including close events configured from inspector ModalOptions.
                    entry.BackdropDismiss = false;
                    // WindowModal hosts the managed cards as a full-surface layer and
                    // provides its own dimming. Keep the ordinary modal backdrop out of
                    // this route so its opaque baseline cannot blank reintroduced cards.
                    entry.Backdrop.style.display = DisplayStyle.None;
                    // The sheet is added and recorded only when the window lacks it, so a sheet
                    // the window already carried survives Remove.
                    if (!window.styleSheets.Contains(modalSheet))
                    {
                        window.styleSheets.Add(modalSheet);
                        entry.OwnedModalSheet = modalSheet;
                    }
                }
                foreach (var tokenSheet in _controller.CurrentThemeStylesheets)
                {
                    if (tokenSheet != null) entry.Backdrop.styleSheets.Add(tokenSheet);
                }
                // Pointer-down on the backdrop is consumed here. It closes the window only while
                // this window is still top and backdrop dismissal is allowed, which Guard makes
                // possible by letting this one event through.
                entry.Backdrop.RegisterCallback<PointerDownEvent>(delegate (PointerDownEvent evt)
                {
                    evt.StopImmediatePropagation();
                    evt.PreventDefault();
                    if (Top == window && entry.BackdropDismiss) window.CloseWindow(false);
                }, TrickleDown.NoTrickleDown);
                // Each layout change of the window retries the launch, because the first TryLaunch
                // can run before the window has a layout. Ready turns later calls into no-ops.
                entry.Geometry = delegate { TryLaunch(entry); };
                // Acts only when the window itself is the detach target.
                entry.Detach = delegate (DetachFromPanelEvent evt)
                {
                    if (evt.target == window) Remove(entry);
                };
                window.RegisterCallback(entry.Geometry, TrickleDown.NoTrickleDown);
                window.RegisterCallback(entry.Detach, TrickleDown.NoTrickleDown);
                window.ModalPresentationOwned = true;
                // Keep the managed card itself inactive until the backdrop
                // has become interactive. Otherwise Backdrop Click dismisses
                // a card that the pointer-down/up pair is still creating.
                window.visible = false;
                // The entry is pushed before the elements are added, so Guard and Allows already
                // treat it as top while the add and TryLaunch run.
                _stack.Add(entry);
                try
                {
                    // A modal session owns attention. Close the shared tooltip
                    // before the backdrop takes the click or wheel, so load,
                    // TryLaunch and cleanup cannot host it on this document.
                    WindowFrameController.WindowFrameTooltip?.CloseNow();
                    // A menu belongs to the previously active window/panel. Focus can
                    // move above a backdrop, where pointer Allows() intentionally
                    // accepts the topmost ester window. The root-level context menu
                    // handlers would then retain a scroll/free-move guard that no
                    // longer reaches this document and can freeze later wheel/drag
                    // input. A modal transition closes every opened context menu.
                    foreach (var menu in _root.Query<WindowFrameContextMenu>().ToList()) menu.RemoveNow();
                    // The backdrop is added before the window, so the window sits above it in
                    // child order.
                    _root.Add(entry.Backdrop);
                    _root.Add(window);
                    WindowFrameController.ApplyTooltips(window);
                    TryLaunch(entry);
                }
                catch
                {
                    // Any failure unwinds the entry and detaches the window before the exception
                    // is rethrown, so no backdrop is left blocking the root.
                    Remove(entry);
                    window.RemoveFromHierarchy();
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns without effect until the window is attached, its opening geometry is
        /// initialized, and TryApplyOpeningGeometry succeeds. Called from Show, from the window's
        /// geometry callback and from OnRootGeometry.
        /// </summary>
        private void TryLaunch(Entry entry)
        {
            if (_disposed || entry.Ready || entry.Window.panel == null || !entry.Window.OpeningGeometryInitialized)
            {
                return;
            }
            if (!entry.Window.TryApplyOpeningGeometry(_root))
            {
                return;
            }
            entry.Ready = true;
            // The window becomes visible only now, and a transition backdrop from the previous
            // modal is dropped because this entry's own backdrop covers the root.
            entry.Window.visible = true;
            if (_transitionBackdrop != null)
            {
                _transitionBackdrop.RemoveFromHierarchy();
                _transitionBackdrop = null;
            }
            WindowFrameTelemetry.LogGeometry("MODAL_LAUNCH", entry.Window, "Modal", Vector2.zero, Vector2.zero, entry.Window.layout.size, Vector2.zero, new Vector2(entry.Window.style.left.value.value, entry.Window.style.top.value.value));
            // Only the top entry is raised and activated. Focus waits one scheduler tick and
            // rechecks that the entry is still top and attached.
            if (Top == entry.Window)
            {
                KeepTopInFront();
                _controller.SetActiveWindow(entry.Window);
                _root.schedule.Execute(delegate
                {
                    if (!_disposed && Top == entry.Window && entry.Window.panel != null) Focus(entry);
                });
            }
        }

        /// <summary>
        /// On root resize, retries launches that have not succeeded yet and reapplies opening
        /// geometry to ready windows locked to their start position, then restores stacking order.
        /// Iterates over a snapshot of the stack.
        /// </summary>
        private void OnRootGeometry(GeometryChangedEvent evt)
        {
            foreach (var entry in _stack.ToArray())
            {
                TryLaunch(entry);
                if (entry.Ready && entry.Window.LockedToStartPosition)
                {
                    entry.Window.TryApplyOpeningGeometry(_root);
                }
            }
            KeepTopInFront();
        }

        /// <summary>
        /// Example with A under B on the stack: a target inside B passes once B is ready (a
        /// WindowModal further filters its cards), a target in B's overlays passes when B is ready,
        /// and targets in A, in either backdrop, or null all fail.
        /// </summary>
        internal bool Allows(VisualElement target)
        {
            // The backdrop retained across a sequence transition belongs to
            // the current queue, although _stack has momentarily emptied.
            if (_stack.Count == 0) return _transitionBackdrop == null;
            if (target == null) return false;
            var top = _stack[_stack.Count - 1];
            if (target == top.Window || top.Window.Contains(target))
            {
                if (!top.Ready) return false;
                var system = top.Window as WindowModal;
                return system == null || system.AllowsCardInteraction(target);
            }
            foreach (var overlay in top.Overlays)
            {
                if (target == overlay || overlay.Contains(target)) return top.Ready;
            }
            return false;
        }

        /// <summary>
        /// With an empty stack nothing is registered, and the result only reports whether input is
        /// open. Otherwise the overlay joins the top entry when its target passes Allows.
        /// </summary>
        internal bool RegisterOverlay(VisualElement overlay, VisualElement target)
        {
            if (_stack.Count == 0) return _transitionBackdrop == null;
            if (!Allows(target)) return false;
            var entry = _stack[_stack.Count - 1];
            entry.Overlays.Add(overlay);
            overlay.RegisterCallbackOnce<DetachFromPanelEvent>(delegate { entry.Overlays.Remove(overlay); });
            return true;
        }

        /// <summary>
        /// Walks from bottom to top, so later entries end above earlier ones. The resulting order
        /// is backdrop1, window1, overlays1, backdrop2, window2, overlays2. Overlays without a
        /// parent are skipped.
        /// </summary>
        internal void KeepTopInFront()
        {
            foreach (var entry in _stack)
            {
                entry.Backdrop.BringToFront();
                entry.Window.BringToFront();
                foreach (var overlay in entry.Overlays)
                {
                    if (overlay.parent != null) overlay.BringToFront();
                }
            }
        }

        /// <summary>
        /// Lets the event through when no session is active (empty stack and no transition
        /// backdrop) or the target passes Allows. Note that the transition state alone makes Allows
        /// false.
        /// </summary>
        private void Guard<T>(T evt) where T : EventBase<T>, new()
        {
            if ((_stack.Count == 0 && _transitionBackdrop == null) || Allows(evt.target as VisualElement))
            {
                return;
            }
            // The backdrop is deliberately inert. Swallowing pointer-down would
            // prevent dismissal, while letting movement or context menus reach
            // non-owning windows. Pointer-up/click remain blocked, preserving a
            // one-gesture outside close.
            if (_stack.Count > 0 && evt is PointerDownEvent && evt.target == _stack[_stack.Count - 1].Backdrop)
            {
                return;
            }
            // Stops the event both for later handlers and for its default action.
            evt.StopImmediatePropagation();
            evt.PreventDefault();
        }

        /// <summary>
        /// A disallowed target is blocked and focus is pulled back to the top modal. For an allowed
        /// target, Next and Previous are replaced by MoveFocus cycling inside the top window, while
        /// other directions continue normally.
        /// </summary>
        private void GuardNavigation(NavigationMoveEvent evt)
        {
            // Between queued modals only the guard applies: nothing passes while a backdrop waits.
            if (_stack.Count == 0) { Guard(evt); return; }
            if (!Allows(evt.target as VisualElement))
            {
                Guard(evt);
                Focus(_stack[_stack.Count - 1]);
                return;
            }
            if (evt.direction == NavigationMoveEvent.Direction.Next || evt.direction == NavigationMoveEvent.Direction.Previous)
            {
                MoveFocus(evt.direction == NavigationMoveEvent.Direction.Previous);
                evt.StopImmediatePropagation();
                evt.PreventDefault();
            }
        }

        /// <summary>
        /// Tab cycles focus within the top window whatever the target, and Shift reverses the
        /// direction. Other keys go through Guard. With an empty stack Tab is only guarded, so
        /// during a transition it is blocked.
        /// </summary>
        private void OnKeyDown(KeyDownEvent evt)
        {
            if (_stack.Count == 0) { Guard(evt); return; }
            if (evt.keyCode == KeyCode.Tab)
            {
                MoveFocus(evt.shiftKey);
                evt.StopImmediatePropagation();
                evt.PreventDefault();
                return;
            }
            Guard(evt);
        }

        /// <summary>
        /// Cancel navigation is filtered like other input, and this handler does not close any
        /// modal.
        /// </summary>
        private void OnCancel(NavigationCancelEvent evt)
        {
            Guard(evt);
        }

        /// <summary>
        /// A WindowModal closes its active card; any other top window gets CloseWindow(true). With
        /// an empty stack nothing happens.
        /// </summary>
        internal void CloseActive()
        {
            var system = Top as WindowModal;
            if (system != null) system.CloseActiveCard(); else if (Top != null) Top.CloseWindow(true);
        }

        /// <summary>
        /// The queue is cleared first, so the removal that follows sees it empty, removes the
        /// backdrop, and presents nothing further.
        /// </summary>
        internal void CloseAll()
        {
            _pending.Clear();
            if (_transitionBackdrop != null)
            {
                _transitionBackdrop.RemoveFromHierarchy();
                _transitionBackdrop = null;
            }
            var system = Top as WindowModal;
            // System boundaries also close promptly. The sequence replacement
            // is consumed while each card completes its short close transition.
            if (system != null) system.ClearCards(); else if (Top != null) Top.CloseWindow(true);
        }

        /// <summary>
        /// Requires an attached, focusable, enabled element with tabIndex of zero or more, and
        /// every ancestor must be visible and not display None. Null returns false.
        /// </summary>
        private static bool CanFocus(VisualElement element)
        {
            if (element == null || element.panel == null || !element.focusable || !element.enabledInHierarchy || element.tabIndex < 0) return false;
            for (var current = element; current != null; current = current.parent)
            {
                if (!current.visible || current.resolvedStyle.display == DisplayStyle.None) return false;
            }
            return true;
        }

        /// <summary>
        /// Tries, in order: the WindowModal's active card, InitialFocus, the first focusable
        /// element in query order, and finally the window itself, which is made focusable for that
        /// purpose.
        /// </summary>
        private void Focus(Entry entry)
        {
            if (!entry.Ready || _redirectingFocus) return;
            _redirectingFocus = true;
            try
            {
                var system = entry.Window as WindowModal;
                if (system != null)
                {
                    system.FocusActiveCard();
                    return;
                }
                if (CanFocus(entry.InitialFocus))
                {
                    entry.InitialFocus.Focus();
                    return;
                }
                var first = entry.Window.Query<VisualElement>().ToList().Find(CanFocus);
                if (first != null) first.Focus();
                else
                {
                    entry.Window.focusable = true;
                    entry.Window.Focus();
                }
            }
            finally
            {
                _redirectingFocus = false;
            }
        }

        /// <summary>
        /// Cycles through elements that are both focusable and allowed. With three elements, index
        /// 2 forward gives (2+1)%3 = 0 and index 0 backward gives 2. When focus is not in the list
        /// (-1), forward gives 0 and backward gives the last element.
        /// </summary>
        private void MoveFocus(bool backwards)
        {
            var entry = _stack[_stack.Count - 1];
            var elements = entry.Window.Query<VisualElement>().ToList();
            elements.RemoveAll(delegate (VisualElement element) { return !CanFocus(element) || !Allows(element); });
            if (elements.Count == 0)
            {
                Focus(entry);
                return;
            }
            var index = elements.IndexOf(_root.panel.focusController.focusedElement as VisualElement);
            index = backwards ? (index <= 0 ? elements.Count - 1 : index - 1) : ((index + 1) % elements.Count);
            elements[index].Focus();
        }

        /// <summary>
        /// Focus landing outside the allowed set is sent back to the top modal, and
        /// _redirectingFocus prevents this from recursing.
        /// </summary>
        private void OnFocusIn(FocusInEvent evt)
        {
            if (_stack.Count > 0 && !Allows(evt.target as VisualElement)) Focus(_stack[_stack.Count - 1]);
        }

        /// <summary>
        /// Example: for stack [A,B,C], Remove(B) pops C and then B. It detaches C's window here but
        /// leaves B's to the caller, and since wasTop is false, focus later goes to A's preferred
        /// element rather than to B's ReturnFocus.
        /// </summary>
        private void Remove(Entry entry)
        {
            using (WindowFrameTelemetry.Measure("MODAL_REMOVE", TelemetryChannel.WindowGeometry, nameof(WindowFrameModalHost)))
            {
                var index = _stack.IndexOf(entry);
                if (index < 0) return;
                var wasTop = index == _stack.Count - 1;
                // Remove every modal layered above this entry as well. This keeps
                // stale backdrops from blocking the surviving document after a
                // non-topmost completion or dispose.
                for (var i = _stack.Count - 1; i >= index; i--)
                {
                    var removed = _stack[i];
                    _stack.RemoveAt(i);
                    removed.Window.UnregisterCallback(removed.Geometry);
                    removed.Window.UnregisterCallback(removed.Detach);
                    removed.Window.ModalPresentationOwned = false;
                    if (removed.OwnedModalSheet != null)
                    {
                        removed.Window.styleSheets.Remove(removed.OwnedModalSheet);
                        removed.OwnedModalSheet = null;
                    }
                    foreach (var overlay in removed.Overlays.ToArray())
                    {
                        var menu = overlay as WindowFrameContextMenu;
                        if (menu != null) menu.RemoveNow(); else overlay.RemoveFromHierarchy();
                    }
                    // While modals are queued, each removed backdrop replaces the previous
                    // transition backdrop, so the last one processed (the entry itself) stays. Its
                    // display is forced to Flex because WindowModal backdrops were hidden.
                    if (!_disposed && _pending.Count > 0)
                    {
                        // Keep the dimmed backdrop while the next card has its
                        // own lifecycle scheduled. BeginManagedRemoval schedules
                        // the replacement even for an inactive exiting card.
                        if (_transitionBackdrop != null) _transitionBackdrop.RemoveFromHierarchy();
                        _transitionBackdrop = removed.Backdrop;
                        _transitionBackdrop.style.display = DisplayStyle.Flex;
                        _transitionBackdrop.BringToFront();
                    }
                    else removed.Backdrop.RemoveFromHierarchy();
                    if (removed != entry) removed.Window.RemoveFromHierarchy();
                }
                // A modal full-window system unregisters its shared tooltip on
                // detach, but that callback is queued. Request the shared host
                // directly before tooltip restoration runs synchronously.
                WindowFrameController.WindowFrameTooltip?.CloseNow();
                // After dispose, no reordering, activation or scheduling happens.
                if (_disposed) return;
                KeepTopInFront();
                var expectedTop = Top;
                if (expectedTop != null) _controller.SetActiveWindow(expectedTop);
                // The deferred step exits if the top changed in the meantime. Otherwise it
                // presents the next queued modal, restores focus to the surviving top, or ends the
                // run.
                _root.schedule.Execute(delegate
                {
                    // Pending modals own their PointerDown/Up dance. Completing an
                    // outer frame during launch must not let focus fall through to a
                    // ResizeRegion or desktop icon below the modal layer.
                    if (_disposed || _root.panel == null || Top != expectedTop) return;
                    if (expectedTop == null && _pending.Count > 0)
                    {
                        var next = _pending.Dequeue();
                        // The stack is empty here, so Show presents the modal directly, and its
                        // TryLaunch drops the transition backdrop once it is ready.
                        Show(next.Window, next.InitialFocus, next.BackdropDismiss);
                    }
                    else if (expectedTop != null)
                    {
                        if (wasTop && CanFocus(entry.ReturnFocus) && Allows(entry.ReturnFocus)) entry.ReturnFocus.Focus();
                        else Focus(_stack[_stack.Count - 1]);
                    }
                    else
                    {
                        // The run is over (its queue may have been cancelled meanwhile), so a
                        // backdrop kept for the next modal goes. The saved focus is cleared either
                        // way, so the next run captures fresh focus.
                        _transitionBackdrop?.RemoveFromHierarchy();
                        _transitionBackdrop = null;
                        if (CanFocus(_sequenceReturnFocus) && _root.Contains(_sequenceReturnFocus)) _sequenceReturnFocus.Focus();
                        _sequenceReturnFocus = null;
                    }
                });
            }
        }

        /// <summary>
        /// Ignores detach events whose target is not the root itself.
        /// </summary>
        private void OnRootDetach(DetachFromPanelEvent evt)
        {
            if (evt.target == _root) Dispose();
        }

        /// <summary>
        /// Remove leaves the entry's own window attached, so this method detaches it. A window that
        /// is not on the stack is ignored.
        /// </summary>
        internal void OnWindowHidden(WindowFrame window)
        {
            var entry = _stack.Find(delegate (Entry item) { return item.Window == window; });
            if (entry != null)
            {
                Remove(entry);
                window.RemoveFromHierarchy();
            }
        }

        /// <summary>
        /// Rotates the queue once through, dropping every matching entry and keeping the rest in
        /// order. Example: cancelling B in [A,B,C] leaves [A,C] and returns true.
        /// </summary>
        internal bool CancelPending(WindowFrame window)
        {
            using (WindowFrameTelemetry.Measure("MODAL_CANCEL_PENDING", TelemetryChannel.WindowGeometry, nameof(WindowFrameModalHost)))
            {
                var removed = false;
                var count = _pending.Count;
                for (var i = 0; i < count; i++)
                {
                    var item = _pending.Dequeue();
                    if (item.Window == window) removed = true; else _pending.Enqueue(item);
                }
                return removed;
            }
        }

        /// <summary>
        /// The flag is set first, so Remove neither keeps transition backdrops nor schedules
        /// follow-up steps.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _pending.Clear();
            _sequenceReturnFocus = null;
            if (_transitionBackdrop != null)
            {
                _transitionBackdrop.RemoveFromHierarchy();
                _transitionBackdrop = null;
            }
            WindowFrameController.OnThemeChanged -= OnThemeChanged;
            // Remove on index 0 unwinds the whole stack in a single call, so this loop runs once
            // per non-empty stack. The bottom window is then detached here.
            while (_stack.Count > 0)
            {
                var entry = _stack[0];
                Remove(entry);
                entry.Window.RemoveFromHierarchy();
            }
            // Method-group conversions create equal delegates, so these unregister the same
            // handlers the constructor added.
            _root.UnregisterCallback<PointerDownEvent>(Guard<PointerDownEvent>, TrickleDown.TrickleDown);
            _root.UnregisterCallback<PointerUpEvent>(Guard<PointerUpEvent>, TrickleDown.TrickleDown);
            _root.UnregisterCallback<PointerMoveEvent>(Guard<PointerMoveEvent>, TrickleDown.TrickleDown);
            _root.UnregisterCallback<MouseDownEvent>(Guard<MouseDownEvent>, TrickleDown.TrickleDown);
            _root.UnregisterCallback<MouseUpEvent>(Guard<MouseUpEvent>, TrickleDown.TrickleDown);
            _root.UnregisterCallback<ClickEvent>(Guard<ClickEvent>, TrickleDown.TrickleDown);
            _root.UnregisterCallback<WheelEvent>(Guard<WheelEvent>, TrickleDown.TrickleDown);
            _root.UnregisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
            _root.UnregisterCallback<KeyUpEvent>(Guard<KeyUpEvent>, TrickleDown.TrickleDown);
            _root.UnregisterCallback<NavigationMoveEvent>(GuardNavigation, TrickleDown.TrickleDown);
            _root.UnregisterCallback<NavigationSubmitEvent>(Guard<NavigationSubmitEvent>, TrickleDown.TrickleDown);
            _root.UnregisterCallback<NavigationCancelEvent>(OnCancel, TrickleDown.TrickleDown);
            _root.UnregisterCallback<FocusInEvent>(OnFocusIn, TrickleDown.TrickleDown);
            _root.UnregisterCallback<GeometryChangedEvent>(OnRootGeometry);
            _root.UnregisterCallback<DetachFromPanelEvent>(OnRootDetach);
        }
    }
}
