/*
 * Shows a context menu over a target element, closes it on any of several inputs, and cleans up
 * after itself. Show registers the menu with the controller as a modal overlay and takes over the
 * root container. It then wires its input handlers, builds the rows, and waits for the first
 * layout pass to place the menu inside its parent and fade it in. Leaving the menu starts a
 * delayed fade-out that re-entering cancels. Item clicks, navigation cancel, presses on the menu
 * and presses elsewhere in the root all end in RemoveNow. RemoveNow undoes what Show set up and
 * detaches the menu. One scheduled item in _task drives whichever fade or delay is running.
 */
using System;
using System.Collections.Generic;
using CALRERA.WindowFramework.Telemetry;
using CALRERA.WindowFramework.Utility;
using UnityEngine;
using UnityEngine.UIElements;
using UQueryExtensions = UnityEngine.UIElements.UQueryExtensions;

namespace CALRERA.WindowFramework
{
    public class WindowFrameContextMenu : VisualElement
    {
        /// <summary>
        /// Seconds for a full fade-out; the fade-in time is derived from it in FadeIn.
        /// </summary>
        float _fadeTime;
        float _delay;
        /// <summary>
        /// The one pending delay or fade; every path that schedules a new one pauses this first.
        /// </summary>
        IVisualElementScheduledItem _task;
        /// <summary>
        /// Mirrors style.opacity so each fade tick can step from the current value, including a
        /// partly faded one.
        /// </summary>
        float _currentOpacity = 1f;
        /// <summary>
        /// The root's picking mode from before Show, put back by RemoveNow.
        /// </summary>
        PickingMode _previousRootPickingMode = PickingMode.Ignore;

        VisualElement _wrapper;
        VisualElement _rootContainer;
        /// <summary>
        /// Makes RemoveNow restore the root's picking mode once per Show, even if it runs again.
        /// </summary>
        bool _restoredRootPickingMode;

        /// <summary>
        /// The handlers are kept in fields so the same delegate instances can be unregistered in
        /// RemoveNow.
        /// </summary>
        EventCallback<MouseEnterEvent> _mouseEnterCallback;
        EventCallback<MouseLeaveEvent> _mouseLeaveCallback;
        EventCallback<MouseLeaveWindowEvent> _mouseLeaveWindowCallback;
        EventCallback<NavigationCancelEvent> _navCancelCallback;
        EventCallback<PointerDownEvent> _pointerDownCallback;
        EventCallback<PointerDownEvent> _globalPointerDownCallback;

        /// <summary>
        /// Only sheets this menu added itself, so clearing never strips a sheet that was already on
        /// the element.
        /// </summary>
        readonly List<StyleSheet> _ownedThemeSheets = new();

        /// <summary>
        /// Removes the sheets added last time, then adds each non-null sheet not already present;
        /// passing null just clears.
        /// </summary>
        void ApplyThemeSheets(List<StyleSheet> sheets)
        {
            foreach (var sheet in _ownedThemeSheets)
            {
                if (styleSheets.Contains(sheet))
                {
                    styleSheets.Remove(sheet);
                }
            }

            _ownedThemeSheets.Clear();

            if (sheets == null)
            {
                return;
            }

            foreach (var sheet in sheets)
            {
                if (sheet == null)
                {
                    continue;
                }

                // A sheet that is already present is not recorded as owned, so it stays after
                // later clears.
                if (!styleSheets.Contains(sheet))
                {
                    styleSheets.Add(sheet);
                    _ownedThemeSheets.Add(sheet);
                }
            }
        }

        void OnControllerThemeChanged(List<StyleSheet> newSheets, List<StyleSheet> oldSheets)
        {
            ApplyThemeSheets(newSheets);
        }

        /// <summary>
        /// Acts only when the menu itself leaves its panel, covering removal that bypasses
        /// RemoveNow.
        /// </summary>
        void OnThemeDetached(DetachFromPanelEvent evt)
        {
            if (evt.target != this)
            {
                return;
            }
            WindowFrameController.OnThemeChanged -= OnControllerThemeChanged;
            ApplyThemeSheets(null);
        }
        /// <summary>
        /// With selfAdd false the caller places the menu; the root still gets the picking change
        /// and the outside-click handler.
        /// </summary>
        public void Show(
            Vector2 mousePosition,
            ContextMenuConfig config,
            VisualElement target,
            Action onClose,
            bool selfAdd = true)
        {
            using var op = WindowFrameTelemetry.Measure(
                "CONTEXT_MENU_SHOW",
                TelemetryChannel.ContextMenu,
                nameof(WindowFrameContextMenu));

            // Root choice falls back from the controller's UI root to the target's panel tree,
            // then to the target itself.
            VisualElement rootContainer = null;
            //hee hopefully we set this within the window system so we don't have to keep looking for the root lol
            if (WindowFrameController.Instance && WindowFrameController.UIRoot != null)
            {
                rootContainer = WindowFrameController.UIRoot;
            }
            else if (target.panel != null && target.panel.visualTree != null)
            {
                rootContainer = target.panel.visualTree;
            }
            else
            {
                rootContainer = target;
            }

            if (WindowFrameController.Instance)
            {
                // If the controller refuses the overlay, Show returns before touching any state
                // and the menu is never added.
                if (!WindowFrameController.Instance.RegisterModalOverlay(this, target))
                {
                    return;
                }
            }

            // Only one menu per root: a menu already shown there is removed first, so its root
            // handler goes and the root's own picking mode is back before it is saved below.
            rootContainer.Q<WindowFrameContextMenu>()?.RemoveNow();
            _rootContainer = rootContainer;
            _previousRootPickingMode = _rootContainer.pickingMode;
            // A pointer-pickable root makes a press on empty root space target the root, so the
            // outside-click handler still sees it.
            _rootContainer.pickingMode = PickingMode.Position;

            // Reset so this Show's RemoveNow restores the saved mode.
            _restoredRootPickingMode = false;
            if (selfAdd)
            {
                rootContainer.Add(this);
            }

            // Removing before adding keeps repeated Show calls from subscribing the handler twice;
            // the detach callback below is treated the same way.
            WindowFrameController.OnThemeChanged -= OnControllerThemeChanged;
            WindowFrameController.OnThemeChanged += OnControllerThemeChanged;
            UnregisterCallback<DetachFromPanelEvent>(OnThemeDetached);
            RegisterCallback<DetachFromPanelEvent>(OnThemeDetached, TrickleDown.NoTrickleDown);

            ApplyThemeSheets(
                WindowFrameController.Instance != null
                    ? WindowFrameController.Instance.CurrentThemeStylesheets
                    : null);

            // Hidden and transparent until layout gives the menu a size; the geometry handler
            // below places it and then fades it in.
            style.position = Position.Absolute;
            style.flexGrow = 0;
            style.visibility = Visibility.Hidden;
            _currentOpacity = 0f;
            style.opacity = 0f;

            _mouseEnterCallback ??= OnMouseEnter;
            _mouseLeaveCallback ??= OnMouseLeave;
            _mouseLeaveWindowCallback ??= OnMouseLeaveWindow;
            _navCancelCallback ??= OnNavCancel;
            _pointerDownCallback ??= OnPointerDown;
            _globalPointerDownCallback ??= OnGlobalPointerDown;
            RegisterCallback(_mouseEnterCallback);
            RegisterCallback(_mouseLeaveCallback);
            RegisterCallback(_mouseLeaveWindowCallback);
            RegisterCallback(_navCancelCallback);
            RegisterCallback(_pointerDownCallback);
            // Registered for the trickle-down phase on the root, so it runs before handlers on the
            // pressed element itself.
            _rootContainer.RegisterCallback(_globalPointerDownCallback, TrickleDown.TrickleDown);

            // A repeated Show replaces the items of the previous one.
            _wrapper?.RemoveFromHierarchy();
            _wrapper = new();
            Add(_wrapper);
            _wrapper.name = "ContextMenu";
            _wrapper.AddToClassList("context-menu");

            if (!string.IsNullOrEmpty(config.Title))
            {
                var titleLabel = new Label(config.Title) { name = "ContextMenuTitleLabel" };
                titleLabel.AddToClassList("context-menu__title-label");
                _wrapper.Add(titleLabel);
            }

            var theme = WindowFrameController.Instance?.themeData;
            // Fallback of 0.75 s delay and 0.5 s fade when there is no theme data; the PlayerPrefs
            // keys below override either value.
            float defaultDelay = theme != null ? theme.defaultContextMenuFadeDelay : 0.75f;
            float defaultFadeTime = theme != null ? theme.defaultContextMenuFadeTime : 0.50f;

            _delay = PlayerPrefs.GetFloat("WFW_CONTEXTMENU_FADEDELAY", defaultDelay);
            _fadeTime = PlayerPrefs.GetFloat("WFW_CONTEXTMENU_FADETIME", defaultFadeTime);

            // Separators count too, so the placeholder appears only when no visible entry at all
            // remains.
            var itemCountDisplayed = 0;
            foreach (var item in config.Items)
            {
                // A null IsVisible means always shown.
                if (item.IsVisible != null && !item.IsVisible())
                {
                    continue;
                }

                itemCountDisplayed++;

                if (item.IsSeparator)
                {
                    var separator = new VisualElement { name = "ContextMenuSeparator" };
                    separator.AddToClassList("context-menu__separator");
                    _wrapper.Add(separator);
                    continue;
                }

                // IsChecked and IsDisabled are read once here, so the row does not follow later
                // changes until the next Show.
                _wrapper.Add(AddMenuItem(
                    item.Label,
                    item.IsChecked(),
                    item.IsDisabled(),
                    () =>
                    {
                        item.Action?.Invoke();
                        RemoveNow();
                        // onClose runs only after an item click, not when the menu is dismissed
                        // some other way.
                        onClose?.Invoke();
                    }));
            }

            if (itemCountDisplayed == 0)
            {
                var noOptionsLabel = new Label("No options available") { name = "ContextMenuNoOptionsLabel" };
                noOptionsLabel.AddToClassList("context-menu__no-option-label");
                _wrapper.Add(noOptionsLabel);
            }

            MarkDirtyRepaint();
            // The first geometry change means layout has resolved, so worldBound sizes are real.
            RegisterCallbackOnce<GeometryChangedEvent>(_ =>
            {
                // Nothing to place if the menu was removed before its first layout.
                if (parent == null)
                {
                    return;
                }

                if (WindowFrameController.Instance)
                {
                    ApplyThemeSheets(WindowFrameController.Instance.CurrentThemeStylesheets);
                }

                var left = target.worldBound.xMin;
                var top = target.worldBound.yMin;

                // Padding is half the target's size plus 2; a 40×20 target gives paddingTop 12 and
                // paddingLeft 22.
                var targetHeight = target.resolvedStyle.height / 2f;
                var targetWidth = target.resolvedStyle.width / 2f;

                style.paddingTop = targetHeight + 2f;
                style.paddingLeft = targetWidth + 2f;

                // Clamps the menu into the parent's bounds. With the parent spanning x 0..800, a
                // 200-wide menu at left 700 moves to 600. The right-edge check runs after the left
                // one, so a menu wider than the parent ends up aligned to the right edge.
                if (left < parent.worldBound.xMin)
                {
                    left = parent.worldBound.xMin;
                }

                if (left + worldBound.width > parent.worldBound.xMax)
                {
                    left = parent.worldBound.xMax - worldBound.width;
                }

                if (top < parent.worldBound.yMin)
                {
                    top = parent.worldBound.yMin;
                }

                if (top + worldBound.height > parent.worldBound.yMax)
                {
                    top = parent.worldBound.yMax - worldBound.height;
                }

                // In play mode the clamped world coordinates go straight into left/top.
                if (Application.isPlaying)
                {
                    style.left = left;
                    style.top = top;
                }
                else
                {
                    // Outside play mode, left is measured from the parent of the WindowFrame found
                    // for the target, or else from the panel root's offset; the clamped values are
                    // not used.
                    var parentFrame = target.GetFirstOfType<WindowFrame>();
                    if (parentFrame is { parent: not null })
                    {
                        style.left = target.worldBound.xMin - parentFrame.parent.worldBound.x;
                        style.top = parentFrame.worldBound.yMin - parentFrame.parent.worldBound.y;
                    }
                    else
                    {
                        var rootVisualTree = target.panel?.visualTree;
                        var rootOffset = rootVisualTree?.parent != null
                            ? rootVisualTree.parent.worldBound.position
                            : Vector2.zero;
                        style.left = target.worldBound.xMin - rootOffset.x;
                        style.top = rootVisualTree != null ? rootVisualTree.worldBound.yMin - rootOffset.y : target.worldBound.yMin - rootOffset.y;
                    }
                }

                FadeIn();
                // Above a window that the opening click brought to front after Show. Navigation
                // events go to the focused element, so the menu takes focus for its cancel handler.
                BringToFront();
                focusable = true;
                Focus();

                WindowFrameTelemetry.LogContextMenu(
                    "CONTEXT_SHOW",
                    config.Title ?? "ContextMenu",
                    target.worldBound.center,
                    itemCountDisplayed,
                    $"target={target.name},pos=({left:F1},{top:F1})");
            }, TrickleDown.TrickleDown);
        }

        /// <summary>
        /// Hovering back in cancels a pending or running fade-out.
        /// </summary>
        private void OnMouseEnter(MouseEnterEvent evt)
        {
            CancelFadeAndRestore();
        }

        /// <summary>
        /// Leaving the menu or the window schedules the delayed fade-out.
        /// </summary>
        private void OnMouseLeave(MouseLeaveEvent evt)
        {
            FadeAndRemove();
        }

        private void OnMouseLeaveWindow(MouseLeaveWindowEvent evt)
        {
            FadeAndRemove();
        }

        /// <summary>
        /// Navigation cancel closes at once; this needs the focus taken after layout.
        /// </summary>
        private void OnNavCancel(NavigationCancelEvent evt)
        {
            WindowFrameTelemetry.LogContextMenu(
                "CONTEXT_DISMISS",
                string.Empty,
                Vector2.zero,
                0,
                "reason=NavCancel");
            RemoveNow();
        }

        /// <summary>
        /// Enabled items stop propagation, so this fires for presses on the title, separators,
        /// padding, disabled rows or the placeholder.
        /// </summary>
        private void OnPointerDown(PointerDownEvent evt)
        {
            WindowFrameTelemetry.LogContextMenu(
                "CONTEXT_DISMISS",
                string.Empty,
                evt.position,
                0,
                "reason=DirectPointerDown");
            RemoveNow();
        }

        /// <summary>
        /// Ignores presses on the menu or any of its descendants; any other press in the root
        /// closes it.
        /// </summary>
        private void OnGlobalPointerDown(PointerDownEvent evt)
        {
            if (_rootContainer == null)
            {
                return;
            }

            if (evt.target is VisualElement target)
            {
                if (target == this || Contains(target))
                {
                    return;
                }
            }

            WindowFrameTelemetry.LogContextMenu(
                "CONTEXT_DISMISS",
                string.Empty,
                evt.position,
                0,
                $"reason=OutsideClick,clickedTarget={((evt.target as VisualElement)?.name ?? "null")}");

            RemoveNow();
        }

        /// <summary>
        /// Builds one row; Show adds it to the wrapper.
        /// </summary>
        private VisualElement AddMenuItem(string text, bool isChecked, bool isDisabled, Action action = null)
        {
            var menuItem = new VisualElement
            {
                name = "ContextMenuItem"
            };

            var menuItemCheckedBox = new VisualElement
            {
                name = "ContextMenuItemCheckedBox"
            };
            menuItemCheckedBox.AddToClassList("context-menu__item-checked-box");
            // The check box is hidden rather than removed, so it keeps its space in every row.
            menuItemCheckedBox.style.visibility = isChecked ? Visibility.Visible : Visibility.Hidden;

            var menuItemLabel = new Label(text)
            {
                name = "ContextMenuItemLabel",
                pickingMode = PickingMode.Position,
            };

            menuItem.AddToClassList("context-menu__item");
            menuItem.AddToClassList(isDisabled ? "context-menu__item-disabled" : "");
            menuItemLabel.AddToClassList("context-menu__item-label");

            // Disabled rows get no handler, so a press on one bubbles to OnPointerDown and closes
            // the menu.
            if (!isDisabled)
            {
                menuItem.RegisterCallback<PointerDownEvent>(evt =>
                {
                    // Stops the press from bubbling to the menu's own OnPointerDown.
                    evt.StopPropagation();
                    action?.Invoke();
                    RemoveNow();
                });
            }

            menuItem.Add(menuItemLabel);
            menuItem.Add(menuItemCheckedBox);

            return menuItem;
        }

        /// <summary>
        /// Makes the menu visible and pickable, then raises opacity from its current value.
        /// </summary>
        void FadeIn()
        {
            _task?.Pause();
            style.visibility = Visibility.Visible;
            pickingMode = PickingMode.Position;
            if (_wrapper != null)
            {
                _wrapper.pickingMode = PickingMode.Position;
            }

            // Fade-in takes 40 % of the fade time, capped at 0.15 s. For 0.5 s that is 0.2, capped
            // to 0.15; for 0.02 s it is 0.008, so the ≤ 0.01 branch shows the menu at full opacity
            // at once.
            var fadeInTime = _fadeTime > 0 ? Mathf.Min(_fadeTime * 0.4f, 0.15f) : 0f;
            if (fadeInTime <= 0.01f)
            {
                _currentOpacity = 1f;
                style.opacity = 1f;
                return;
            }

            // Runs on every scheduler update until opacity reaches 1. Unscaled time keeps the fade
            // going when the time scale is 0.
            _task = schedule.Execute(() =>
            {
                float deltaAlpha = (Time.unscaledDeltaTime / fadeInTime);
                _currentOpacity = Mathf.Clamp01(_currentOpacity + deltaAlpha);
                style.opacity = _currentOpacity;
            })
            .Every(0)
            .Until(() => _currentOpacity >= 1f);
        }

        /// <summary>
        /// Pausing the task cancels a pending delay or running fade-out. Picking is restored
        /// because StartFadeOut switched it off.
        /// </summary>
        void CancelFadeAndRestore()
        {
            _task?.Pause();
            pickingMode = PickingMode.Position;
            if (_wrapper != null)
            {
                _wrapper.pickingMode = PickingMode.Position;
            }

            if (_currentOpacity < 1f)
            {
                FadeIn();
            }
        }

        /// <summary>
        /// The delay is given in milliseconds; 0.75 s becomes 750 ms before StartFadeOut runs.
        /// </summary>
        void FadeAndRemove()
        {
            _task?.Pause();

            if (_delay > 0f)
            {
                _task = schedule.Execute(StartFadeOut)
                    .StartingIn(Mathf.RoundToInt(_delay * 1000f));
                return;
            }

            StartFadeOut();
        }

        void StartFadeOut()
        {
            // A zero fade time, or a menu still hidden before its first layout, is removed at once
            // instead.
            if (_fadeTime > 0f && style.visibility != Visibility.Hidden)
            {
                _task?.Pause();
                // While fading the menu stops taking pointer input.
                pickingMode = PickingMode.Ignore;
                if (_wrapper != null)
                {
                    _wrapper.pickingMode = PickingMode.Ignore;
                }

                _task = schedule.Execute(() =>
                {
                    // Each tick subtracts frame time over the fade time, floored at 0.01 s to
                    // avoid dividing by zero. At 60 fps with 0.5 s this is about 0.033 per tick,
                    // so roughly 30 ticks.
                    float deltaAlpha = (Time.unscaledDeltaTime / Mathf.Max(_fadeTime, 0.01f));
                    _currentOpacity = Mathf.Clamp01(_currentOpacity - deltaAlpha);
                    style.opacity = _currentOpacity;

                    if (_currentOpacity <= 0f)
                    {
                        style.visibility = Visibility.Hidden;
                        RemoveNow();
                    }
                })
                .Every(0)
                .Until(() => _currentOpacity <= 0f);
                return;
            }

            RemoveNow();
        }

        /// <summary>
        /// Undoes Show: stops any fade, drops theme sheets and subscriptions, unregisters every
        /// handler, restores the root and detaches the menu.
        /// </summary>
        public void RemoveNow()
        {
            using var op = WindowFrameTelemetry.Measure(
                "CONTEXT_MENU_REMOVE",
                TelemetryChannel.ContextMenu,
                nameof(WindowFrameContextMenu));

            _task?.Pause();
            _task = null;

            WindowFrameController.OnThemeChanged -= OnControllerThemeChanged;
            // The detach callback is removed before RemoveFromHierarchy, so OnThemeDetached does
            // not run for this removal.
            UnregisterCallback<DetachFromPanelEvent>(OnThemeDetached);
            ApplyThemeSheets(null);

            if (_mouseEnterCallback != null)
            {
                UnregisterCallback(_mouseEnterCallback);
            }
            if (_mouseLeaveCallback != null)
            {
                UnregisterCallback(_mouseLeaveCallback);
            }
            if (_mouseLeaveWindowCallback != null)
            {
                UnregisterCallback(_mouseLeaveWindowCallback);
            }
            if (_navCancelCallback != null)
            {
                UnregisterCallback(_navCancelCallback);
            }
            if (_pointerDownCallback != null)
            {
                UnregisterCallback(_pointerDownCallback);
            }
            if (_rootContainer != null)
            {
                if (_globalPointerDownCallback != null)
                {
                    _rootContainer.UnregisterCallback(_globalPointerDownCallback, TrickleDown.TrickleDown);
                }
                if (!_restoredRootPickingMode)
                {
                    _rootContainer.pickingMode = _previousRootPickingMode;
                    _restoredRootPickingMode = true;
                }
                // Clearing the root makes a second call skip the root work.
                _rootContainer = null;
            }

            RemoveFromHierarchy();

            if (Application.isPlaying)
            {
                // Clears the controller's active window in play mode only.
                WindowFrameController.Instance?.SetActiveWindow(null);
            }
        }
    }
}
