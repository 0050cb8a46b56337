/*
 * Draws a single floating tooltip label inside a UI Toolkit panel. The label is placed beside a
 * hovered element and can fade in and out. Show reads the enable and fade preferences, parses an
 * optional side prefix from the target's tooltip text and positions the label. It then either
 * shows at once, when switching from another visible tooltip, or schedules a delayed reveal. Close
 * and CloseNow undo this through scheduled fade steps or immediately. All of these paths share the
 * scheduled items, the tracked opacity and the current target, and they pause the scheduled items
 * before replacing them. Theme stylesheets come from the window frame controller and are swapped
 * when its theme-change event fires.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using CALRERA.WindowFramework.Telemetry;

namespace CALRERA.WindowFramework
{
    /// <summary>
    /// The tooltip is one absolutely positioned element. Its left and top are computed in the
    /// coordinate space of its parent, so it only positions itself while it has a parent.
    /// </summary>
    public class WindowFrameTooltip : VisualElement
    {
        /// <summary>
        /// Pending work from Show: either the delayed reveal or, when switching targets, a one-off
        /// reposition. It is paused and nulled whenever a new show, a close or a detach supersedes
        /// it.
        /// </summary>
        IVisualElementScheduledItem _showTask;
        /// <summary>
        /// The repeating fade-in or fade-out step, or the delayed start of a fade-out. Only one
        /// runs at a time, because every path that creates one pauses the previous one first.
        /// </summary>
        IVisualElementScheduledItem _fadeTask;
        Label _label;
        /// <summary>
        /// Read from PlayerPrefs on first layout and again on every Show. It decides whether the
        /// reveal (FadeIn or FadeInAndOut) and the close (FadeOut or FadeInAndOut) are animated.
        /// </summary>
        TooltipFadeType _tooltipFadeType;
        /// <summary>
        /// Tracked opacity, kept apart from style.opacity. Fade steps add to or subtract from this
        /// value, and IsOpen and Close decide what to do based on it. During a show delay
        /// style.opacity is 0 while this field may still hold an older value.
        /// </summary>
        private float _currentOpacity;
        VisualElement _currentTarget;
        /// <summary>
        /// A cached delegate, so the instance unregistered from a target is the same one that was
        /// registered on it.
        /// </summary>
        private EventCallback<DetachFromPanelEvent> _targetDetachCallback;

        public VisualElement CurrentTarget => _currentTarget;

        /// <summary>
        /// This is false during the show delay: visibility is already Visible then, but the tracked
        /// opacity is still 0.
        /// </summary>
        public bool IsOpen => _currentTarget != null && style.visibility == Visibility.Visible && _currentOpacity > 0f;

        public WindowFrameTooltip()
        {
            name = "Tooltip";
            // The tooltip is excluded from picking, so it does not take pointer events away from
            // the elements underneath it.
            pickingMode = PickingMode.Ignore;

            AddToClassList("tooltip");

            _label = new Label();
            _label.name = "TooltipLabel";
            _label.pickingMode = PickingMode.Ignore;
            _label.AddToClassList("tooltip__label");
            Add(_label);

            style.position = Position.Absolute;
            style.visibility = Visibility.Hidden;

            _currentOpacity = 0f;
            style.opacity = 0f;

            // Runs once, on the first geometry change. It adds the controller's current theme
            // sheets and loads the fade preference (default 2). If this throws, for instance when
            // no controller instance exists, hard-coded inline styling is applied instead so the
            // tooltip stays readable.
            RegisterCallbackOnce<GeometryChangedEvent>(_ =>
            {
                try
                {
                    foreach (StyleSheet ss in WindowFrameController.Instance.CurrentThemeStylesheets)
                    {
                        styleSheets.Add(ss);
                    }


                    _tooltipFadeType = (TooltipFadeType)PlayerPrefs.GetInt("WFW_TOOLTIP_FADETYPE", 2);

                }
                catch (Exception)
                {
                    // Fallback look used only when theme loading failed: a dark translucent box
                    // with white text, a 1px gray border and horizontal padding.
                    style.backgroundColor = new StyleColor(new Color(0f, 0f, 0f, 0.85f));
                    style.paddingTop = 2f;
                    style.paddingBottom = 2f;
                    style.color = new StyleColor(Color.white);
                    style.borderBottomColor = Color.gray;
                    style.borderBottomWidth = 1f;
                    style.paddingLeft = 10f;
                    style.paddingRight = 10f;
                    style.borderTopColor = Color.gray;
                    style.borderTopWidth = 1f;
                    style.borderLeftColor = Color.gray;
                    style.borderLeftWidth = 1f;
                    style.borderRightColor = Color.gray;
                    style.borderRightWidth = 1f;
                }

            });


            // Attach and detach pair the subscription to the controller's static theme event with
            // the panel lifetime. Without the detach, the static event would keep calling this
            // element after it leaves the panel.
            RegisterCallback<AttachToPanelEvent>(OnAttachToPanel);
            RegisterCallback<DetachFromPanelEvent>(OnDetachFromPanel);
            // A mouse-enter on the tooltip itself cancels a pending or running fade-out and brings
            // the tooltip back to full opacity.
            RegisterCallback<MouseEnterEvent>(_ =>
            {
                CancelFadeAndRestore();
            });
        }


        void OnAttachToPanel(AttachToPanelEvent evt)
        {
            WindowFrameController.OnThemeChanged += UpdateTheme;
        }

        void OnDetachFromPanel(DetachFromPanelEvent evt)
        {
            // Besides unsubscribing, detach pauses both scheduled items, so that no reveal or fade
            // step runs on an element that is no longer in a panel.
            WindowFrameController.OnThemeChanged -= UpdateTheme;

            _showTask?.Pause();
            _showTask = null;
            _fadeTask?.Pause();
            _fadeTask = null;
        }

        /// <summary>
        /// Swaps theme sheets. It removes each non-null old sheet that is present, then adds every
        /// new sheet. A null or empty new list leaves the tooltip with only the removals applied.
        /// </summary>
        private void UpdateTheme(List<StyleSheet> sheets, List<StyleSheet> oldTheme)
        {
            // A null old list removes nothing. An empty, non-null old list clears every sheet,
            // including those added on first layout.
            if (oldTheme != null)
            {
                if(oldTheme.Count > 0)
                {
                    foreach (StyleSheet ss in oldTheme)
                    {
                        if (ss)
                        {
                            if (styleSheets.Contains(ss))
                            {
                                styleSheets.Remove(ss);
                            }
                        }
                    }
                }
                else
                {
                    styleSheets.Clear();
                }

            }

            if (sheets == null) { return; }

            if (sheets.Count <= 0) { return; }

            foreach (StyleSheet ss in sheets)
            {
                styleSheets.Add(ss);
            }

        }

        public void Show(VisualElement target)
        {
            Show(target, null);
        }

        /// <summary>
        /// The pointer position is optional. When it is given, it replaces the target's horizontal
        /// center for top and bottom placement and is used in telemetry. The telemetry scope is
        /// disposed when the method returns, on every path.
        /// </summary>
        public void Show(VisualElement target, Vector2? pointerPosition)
        {
            using WindowFrameTelemetry.OperationScope telemetryScope = WindowFrameTelemetry.Measure(
                "TOOLTIP_SHOW",
                TelemetryChannel.Tooltips,
                nameof(WindowFrameTooltip));

            // Targets blocked by the controller's modal policy get no tooltip. When there is no
            // controller, this check is skipped.
            if (WindowFrameController.Instance != null && !WindowFrameController.Instance.AllowsModalInteraction(target))
            {
                WindowFrameTelemetry.LogOperation("TOOLTIP_SHOW_REJECTED", TelemetryChannel.Tooltips, nameof(WindowFrameTooltip), "ModalPolicy");
                return;
            }

            WindowFrameThemeData themeDefaults = WindowFrameController.Instance?.themeData;

            bool defaultTooltipsEnabled =
                themeDefaults != null ? themeDefaults.defaultTooltipsEnabled : true;

            // The preference is stored as a string and parsed with Boolean.Parse. Its default is
            // the theme's setting, or true when there is no theme data.
            if (!Boolean.Parse(PlayerPrefs.GetString("WFW_TOOLTIPS_ENABLED", defaultTooltipsEnabled.ToString())))
            {
                return;
            }

            // Keep current tooltip visible until cursor has actually reached the new target. A
            // close or fade-out already under way for this target is cancelled.
            if (_currentTarget == target && IsOpen)
            {
                CancelFadeAndRestore();
                return;
            }

            // Switching means a different element is taking over while the old tooltip still shows
            // at least partly, whether by IsOpen, the tracked opacity or the style opacity. In
            // that case the new tooltip skips the show delay.
            bool switchingTooltip = _currentTarget != null && _currentTarget != target &&
                (IsOpen || _currentOpacity > 0f || style.opacity.value > 0f);

            // Both tasks are cancelled before the target changes, so a stale reveal or fade cannot
            // act on the new target.
            _showTask?.Pause();
            _showTask = null;
            _fadeTask?.Pause();
            _fadeTask = null;

            // Listeners must be detached while _currentTarget still refers to the old element,
            // because DetachTargetListeners unregisters from _currentTarget.
            DetachTargetListeners();

            _currentTarget = target;
            AttachTargetListeners(target);


            // Re-read on every show, so a changed preference takes effect on the next hover.
            _tooltipFadeType = (TooltipFadeType)PlayerPrefs.GetInt("WFW_TOOLTIP_FADETYPE", 2);

            // An optional two-character prefix selects the side. For example, "b:Save" gives hint
            // 'B' and text "Save". "X:Save" keeps the default 'T' but still strips "X:". Text must
            // be longer than two characters, so "B:" alone is shown as is.
            char hint = 'T';
            string text = target.tooltip;
            if (text.Length > 2 && text[1] == ':')
            {
                hint = char.ToUpperInvariant(target.tooltip[0]);
                if (hint != 'B' && hint != 'L' && hint != 'R')
                {
                    hint = 'T';
                }
                text = text.Substring(2);
            }

            _label.text = text;
            MarkDirtyRepaint();
            // Immediately calculate the position.
            UpdatePosition(target, hint, pointerPosition);

            // Set visibility but keep invisible until delay completes (if any).
            style.visibility = Visibility.Visible;

            // Delay first show so users can move cursor to another element without triggering.

            string targetIdent = GetElementIdentifier(target);
            // This point is used only for telemetry: the pointer position if one was given,
            // otherwise the target's world center converted into the parent's space.
            Vector2 targetCenter = pointerPosition ?? (parent != null ? parent.WorldToLocal(target.worldBound.center) : Vector2.zero);
            WindowFrameTelemetry.LogTooltip(
                "TOOLTIP_REQUEST",
                _label.text,
                targetCenter,
                new Vector2(style.left.value.value, style.top.value.value),
                $"target={targetIdent},switching={switchingTooltip},hint={hint}");

            // When switching, the tooltip becomes fully opaque at once with no fade. A zero-delay
            // task repositions it on a later scheduler pass, when its measured size can reflect
            // the new text. The task does nothing if the target changed or has left its panel.
            if (switchingTooltip)
            {
                UpdatePosition(target, hint, pointerPosition);
                _currentOpacity = 1f;
                style.opacity = 1f;
                WindowFrameTelemetry.LogTooltip(
                    "TOOLTIP_SHOW_IMMEDIATE",
                    _label.text,
                    targetCenter,
                    new Vector2(style.left.value.value, style.top.value.value),
                    $"target={targetIdent}");

                _showTask = schedule.Execute(() =>
                {
                    if (_currentTarget != target || target == null || target.panel == null)
                    {
                        return;
                    }

                    UpdatePosition(target, hint, pointerPosition);
                }).StartingIn(0);

                return;
            }

            // Keep invisible during delay
            style.opacity = 0f;

            // The delay is in seconds, from the theme or 2 by default. A PlayerPrefs value
            // overrides it.
            var delay = themeDefaults != null ? themeDefaults.defaultTooltipShowDelay : 2f;
            // The delay is converted to milliseconds plus 2. For example, a 2 s delay gives 2002
            // ms and a 0 s delay gives 2 ms.
            var waitTime = PlayerPrefs.GetFloat("WFW_TOOLTIP_SHOWDELAY", delay) * 1000f + 2f;
            // The delayed reveal closes everything if the target has been removed or detached
            // meanwhile. Otherwise it repositions the tooltip, since the layout may have changed
            // during the wait, and then fades in or shows at full opacity.
            _showTask = schedule.Execute(() =>
            {
                // if target removed or detached, close/cancel
                if (target == null || target.panel == null)
                {
                    // Cancel when target no longer exists
                    CloseNow();
                    return;
                }

                UpdatePosition(target, hint, pointerPosition);
                WindowFrameTelemetry.LogTooltip(
                    "TOOLTIP_SHOW_DELAYED",
                    _label.text,
                    targetCenter,
                    new Vector2(style.left.value.value, style.top.value.value),
                    $"target={targetIdent},waitTime={waitTime:F0}ms");

                // Start fade-in or show immediately
                bool shouldFadeIn = _tooltipFadeType == TooltipFadeType.FadeIn || _tooltipFadeType == TooltipFadeType.FadeInAndOut;
                var fadeTime = themeDefaults != null ? themeDefaults.defaultTooltipFadeTime : 0.5f;

                float tooltipFadeTime = WindowFrameController.Instance != null ?
                    WindowFrameController.Instance.TooltipFadeTime : fadeTime;

                // Fade times of 0.01 s or less count as no fade, so the tooltip jumps straight to
                // full opacity.
                if (shouldFadeIn && tooltipFadeTime > 0.01f)
                {
                    FadeInTooltip();
                }
                else
                {
                    _currentOpacity = 1f;
                    style.visibility = Visibility.Visible;
                    style.opacity = 1f;
                }

            }).StartingIn((long)Mathf.RoundToInt(waitTime));
        }

        /// <summary>
        /// Computes left and top in the parent's local space. It places the tooltip 6px from the
        /// target on the hinted side and flips to the opposite side when the hinted side overflows
        /// and the other side fits. It then clamps the result inside the parent.
        /// </summary>
        private void UpdatePosition(VisualElement target, char hint, Vector2? pointerPosition)
        {
            if (parent == null) return;

            // Prefer the resolved/layout size if available (resolved may include paddings, borders)
            float tooltipWidth = resolvedStyle.width > 0 ? resolvedStyle.width : (layout.width > 0 ? layout.width : 160f);
            float tooltipHeight = resolvedStyle.height > 0 ? resolvedStyle.height : (layout.height > 0 ? layout.height : 26f);

            float parentMinX = parent.worldBound.xMin;
            float parentMaxX = parent.worldBound.xMax;
            float parentMinY = parent.worldBound.yMin;
            float parentMaxY = parent.worldBound.yMax;

            Rect tWorld = target.worldBound;
            Rect tLocal = parent.WorldToLocal(tWorld);
            float targetCenterX = tLocal.center.x;

            // For top and bottom placement, a pointer position centers the tooltip on the cursor
            // instead of on the target. Left and right placement always use the target's vertical
            // center.
            if (pointerPosition.HasValue)
            {
                targetCenterX = parent.WorldToLocal(pointerPosition.Value).x;
            }

            float px, py;
            switch (hint)
            {
                case 'L':
                    px = tLocal.xMin - tooltipWidth - 6f;
                    py = tLocal.center.y - (tooltipHeight * 0.5f);
                    break;
                case 'R':
                    px = tLocal.xMax + 6f;
                    py = tLocal.center.y - (tooltipHeight * 0.5f);
                    break;
                case 'B':
                    px = targetCenterX - (tooltipWidth * 0.5f);
                    py = tLocal.yMax + 6f;
                    break;
                default: // 'T' or fallback
                    px = targetCenterX - (tooltipWidth * 0.5f);
                    py = tLocal.yMin - tooltipHeight - 6f;
                    break;
            }

            // The flip rules differ by side. 'T' flips below only when its position went negative
            // and the bottom fits. 'B' flips above only when it overflows the parent's height and
            // the top position is non-negative. For example, a target with yMin 10 and height 26
            // gives py = 10 - 26 - 6 = -22, so the tooltip moves to yMax + 6 if that fits.
            if (hint == 'T' && py < 0f)
            {
                bool bottomFit = tLocal.yMax + tooltipHeight + 6f <= parent.layout.height;
                if (bottomFit)
                {
                    py = tLocal.yMax + 6f;
                }
            }
            else if (hint == 'B')
            {
                bool bottomFit = (py + tooltipHeight) <= parent.layout.height;
                if (!bottomFit)
                {
                    float topPy = tLocal.yMin - tooltipHeight - 6f;
                    if (topPy >= 0f)
                    {
                        py = topPy;
                    }
                }
            }

            // Horizontal flips mirror the vertical ones: 'L' flips right when its position is
            // negative, and 'R' flips left when it overflows the parent's width.
            if (hint == 'L' && px < 0f)
            {
                bool rightFit = tLocal.xMax + tooltipWidth + 6f <= parent.layout.width;
                if (rightFit)
                {
                    px = tLocal.xMax + 6f;
                }
            }
            else if (hint == 'R')
            {
                bool rightFit = (px + tooltipWidth) <= parent.layout.width;
                if (!rightFit)
                {
                    float leftPx = tLocal.xMin - tooltipWidth - 6f;
                    if (leftPx >= 0f)
                    {
                        px = leftPx;
                    }
                }
            }

            // A final clamp keeps the tooltip inside the parent even when neither side fits. For
            // example, in a parent 800 wide, a tooltip 160 wide can sit at any px from 0 to 640.
            // If the tooltip is larger than the parent, the range collapses to 0.
            float effectiveWidth = Mathf.Max(0f, parent.layout.width - tooltipWidth);
            float effectiveHeight = Mathf.Max(0f, parent.layout.height - tooltipHeight);

            px = Mathf.Clamp(px, 0f, effectiveWidth);
            py = Mathf.Clamp(py, 0f, effectiveHeight);

            style.left = px;
            style.top = py;
        }




        /// <summary>
        /// Brings the current tooltip back to full visibility and cancels any pending show or fade.
        /// If fade-in is enabled and the tooltip is below full opacity, it fades up from the
        /// current value. Otherwise it snaps to opacity 1.
        /// </summary>
        public void CancelFadeAndRestore()
        {
            // A restore is logged only when there is something to restore, meaning the tooltip is
            // below full opacity.
            if (_currentOpacity < 1f && WindowFrameTelemetry.Enabled)
            {
                WindowFrameTelemetry.LogTooltip(
                    "TOOLTIP_RESTORE_REQUEST",
                    _label.text,
                    Vector2.zero,
                    new Vector2(style.left.value.value, style.top.value.value),
                    $"target={GetElementIdentifier(_currentTarget)},opacity={_currentOpacity:F2},showTask={(_showTask != null)},fadeTask={(_fadeTask != null)}");
            }

            _showTask?.Pause();
            _showTask = null;
            _fadeTask?.Pause();
            _fadeTask = null;

            style.visibility = Visibility.Visible;

            bool shouldFadeIn = _tooltipFadeType == TooltipFadeType.FadeIn || _tooltipFadeType == TooltipFadeType.FadeInAndOut;

            WindowFrameThemeData themeDefaults = WindowFrameController.Instance?.themeData;
            var fadeTime = themeDefaults != null ? themeDefaults.defaultTooltipFadeTime : 0.5f;
            // Get fade time from controller
            float tooltipFadeTime = WindowFrameController.Instance != null ?
                WindowFrameController.Instance.TooltipFadeTime : fadeTime;

            // The fade-in resumes from the tracked opacity rather than from 0, so a partly faded
            // tooltip climbs back smoothly.
            if (shouldFadeIn && tooltipFadeTime > 0.01f && _currentOpacity < 1f)
            {
                FadeInTooltip();
            }
            else
            {
                _currentOpacity = 1f;
                style.opacity = 1f;
            }
        }

        /// <summary>
        /// Starts a step that runs every scheduler tick and raises the tracked opacity until it
        /// reaches 1. The fade time is re-read from the controller on each tick, so a changed
        /// setting affects a fade already in progress.
        /// </summary>
        void FadeInTooltip()
        {
            _fadeTask?.Pause();
            style.visibility = Visibility.Visible;

            _fadeTask = schedule.Execute(() =>
            {
                WindowFrameThemeData themeDefaults = WindowFrameController.Instance?.themeData;
                var fadeTime = themeDefaults != null ? themeDefaults.defaultTooltipFadeTime : 0.5f;
                // Get fade time from controller
                float tooltipFadeTime = WindowFrameController.Instance != null ?
                    WindowFrameController.Instance.TooltipFadeTime : fadeTime;

                // Each step adds frame time divided by fade time. With a 0.5 s fade and 0.016 s
                // frames, that is 0.032 per tick, reaching 1 after about 32 ticks. Unscaled time
                // keeps the fade running when the game's time scale is 0.
                float fadeIncrement = Time.unscaledDeltaTime / Mathf.Max(tooltipFadeTime, 0.01f);
                float previousOpacity = _currentOpacity;
                _currentOpacity = Mathf.Clamp01(_currentOpacity + fadeIncrement);

                style.opacity = _currentOpacity;

                if (previousOpacity < 1f && _currentOpacity >= 1f && WindowFrameTelemetry.Enabled)
                {
                    WindowFrameTelemetry.LogTooltip(
                        "TOOLTIP_FADE_IN_COMPLETE",
                        _label.text,
                        Vector2.zero,
                        new Vector2(style.left.value.value, style.top.value.value),
                        $"target={GetElementIdentifier(_currentTarget)},opacity={_currentOpacity:F2},isOpen={IsOpen}");
                }

                // Keep element visible once opacity passes the threshold
                if (_currentOpacity >= .01f)
                {
                    style.visibility = Visibility.Visible;
                }

            }).Every(0).Until(() => _currentOpacity >= 1f);
        }



        /// <summary>
        /// Closing has three cases. A tooltip that never became visible closes at once. A partly
        /// visible tooltip fades out right away. A fully visible tooltip waits for the fade delay
        /// and then fades out or closes, and a later Show or CancelFadeAndRestore can cancel that
        /// wait.
        /// </summary>
        public void Close()
        {
            if (_showTask != null && _currentOpacity <= 0f && WindowFrameTelemetry.Enabled)
            {
                WindowFrameTelemetry.LogTooltip(
                    "TOOLTIP_PENDING_SHOW_CANCELLED",
                    _label.text,
                    Vector2.zero,
                    new Vector2(style.left.value.value, style.top.value.value),
                    $"target={GetElementIdentifier(_currentTarget)},stage=tooltip-delay,reason=close,opacity={_currentOpacity:F2}");
            }

            // Cancel pending show task (tooltip may not be visible yet)
            _showTask?.Pause();
            _showTask = null;

            // During the show delay the tracked opacity is 0, so closing just drops the pending
            // reveal and the target.
            if (_currentOpacity <= 0f || style.visibility == Visibility.Hidden)
            {
                // Tooltip was never visible, close immediately
                CloseNow();
                return;
            }

            string targetIdent = GetElementIdentifier(_currentTarget);
            WindowFrameTelemetry.LogTooltip(
                "TOOLTIP_CLOSE_START",
                _label?.text ?? string.Empty,
                Vector2.zero,
                new Vector2(style.left.value.value, style.top.value.value),
                $"target={targetIdent},opacity={_currentOpacity:F2}");

            // If tooltip is partially visible (fading in), fade out immediately
            if (_currentOpacity < 1f && _currentOpacity > 0f)
            {
                FadeOutTooltip();
                return;
            }

            WindowFrameThemeData themeDefaults = WindowFrameController.Instance?.themeData;
            // Tooltip is fully visible, use delay then fade out or close
            var delayTime = themeDefaults != null ? themeDefaults.defaultTooltipFadeDelay : 0.75f;
            var fadeTime = themeDefaults != null ? themeDefaults.defaultTooltipFadeTime : 0.5f;
            // Get fade delay from controller
            float tooltipFadeDelay = WindowFrameController.Instance != null ?
                WindowFrameController.Instance.TooltipFadeDelay : delayTime;

            // The fade delay is in seconds, converted to milliseconds. For example, the 0.75 s
            // default gives 750 ms. After the delay, the fade-out runs only if the fade type
            // includes it, the fade time is above 0.01 s and the tooltip is not hidden.
            bool shouldFadeOut = _tooltipFadeType == TooltipFadeType.FadeOut || _tooltipFadeType == TooltipFadeType.FadeInAndOut;
            float tooltipFadeTime = WindowFrameController.Instance != null ?
                WindowFrameController.Instance.TooltipFadeTime : fadeTime;

            _fadeTask?.Pause();
            _fadeTask = schedule.Execute(() =>
            {
                if (shouldFadeOut && tooltipFadeTime > 0.01f && style.visibility != Visibility.Hidden)
                {
                    FadeOutTooltip();
                }
                else
                {
                    CloseNow();
                }
            }).StartingIn((long)Mathf.RoundToInt(tooltipFadeDelay * 1000));


        }

        /// <summary>
        /// Lowers the tracked opacity every tick until it reaches 0, then hides the tooltip and
        /// releases the target. The step in each tick mirrors the fade-in step.
        /// </summary>
        void FadeOutTooltip()
        {
            _fadeTask?.Pause();

            _fadeTask = schedule.Execute(() =>
            {
                WindowFrameThemeData themeDefaults = WindowFrameController.Instance?.themeData;
                var fadeTime = themeDefaults != null ? themeDefaults.defaultTooltipFadeTime : 0.5f;
                // Get fade time from controller
                float tooltipFadeTime = WindowFrameController.Instance != null ?
                    WindowFrameController.Instance.TooltipFadeTime : fadeTime;

                float fadeDecrement = Time.unscaledDeltaTime / Mathf.Max(tooltipFadeTime, 0.01f);
                _currentOpacity = Mathf.Clamp01(_currentOpacity - fadeDecrement);

                style.opacity = _currentOpacity;


                // Reaching 0 completes the close: the tooltip is hidden and detached from its
                // target, just as CloseNow would do, but without resetting the scheduled items.
                if (_currentOpacity <= 0f)
                {
                    style.visibility = Visibility.Hidden;
                    DetachTargetListeners();
                    _currentTarget = null;
                }

            }).Every(0).Until(() => _currentOpacity <= 0f);
        }

        /// <summary>
        /// An immediate, unanimated close that resets every piece of shared state. It is used by
        /// Close, by the delayed reveal when the target has vanished, and when the target leaves
        /// its panel.
        /// </summary>
        public void CloseNow()
        {
            // Only logged when there was something to close, so repeated calls do not add
            // telemetry noise.
            if (_currentTarget != null || IsOpen)
            {
                WindowFrameTelemetry.LogTooltip(
                    "TOOLTIP_CLOSE_NOW",
                    _label?.text ?? string.Empty,
                    Vector2.zero,
                    new Vector2(style.left.value.value, style.top.value.value),
                    $"target={GetElementIdentifier(_currentTarget)}");
            }

            _showTask?.Pause();
            _showTask = null;
            _fadeTask?.Pause();
            _fadeTask = null;

            _currentOpacity = 0f;
            style.opacity = 0f;
            style.visibility = Visibility.Hidden;
            // Listeners are detached before the target is cleared, because detaching reads
            // _currentTarget.
            DetachTargetListeners();
            _currentTarget = null;
        }

        /// <summary>
        /// Registers the shared detach callback on the target, so the tooltip closes when its
        /// target leaves the panel instead of floating over nothing.
        /// </summary>
        private void AttachTargetListeners(VisualElement target)
        {
            if (target == null)
            {
                return;
            }

            _targetDetachCallback ??= OnTargetDetached;
            target.RegisterCallback(_targetDetachCallback);
        }

        /// <summary>
        /// Unregisters from whatever _currentTarget is at the time of the call, so callers must
        /// call this before changing or clearing that field.
        /// </summary>
        private void DetachTargetListeners()
        {
            if (_currentTarget != null && _targetDetachCallback != null)
            {
                _currentTarget.UnregisterCallback(_targetDetachCallback);
            }
        }

        private void OnTargetDetached(DetachFromPanelEvent evt)
        {
            WindowFrameTelemetry.LogTooltip(
                "TOOLTIP_TARGET_DETACHED",
                _label?.text ?? string.Empty,
                Vector2.zero,
                new Vector2(style.left.value.value, style.top.value.value),
                $"target={GetElementIdentifier(_currentTarget)}");

            CloseNow();
        }

        /// <summary>
        /// Builds a readable label for telemetry: "null" for no element, its name if it has one,
        /// otherwise its type name followed by its classes joined with dots. For example, an
        /// unnamed Button with classes a and b gives "Button.a.b".
        /// </summary>
        private static string GetElementIdentifier(VisualElement element)
        {
            if (element == null)
            {
                return "null";
            }

            if (!string.IsNullOrEmpty(element.name))
            {
                return element.name;
            }

            string selector = element.GetType().Name;
            IEnumerable<string> classNames = element.GetClasses();
            string classSuffix = string.Join(".", classNames);
            if (string.IsNullOrEmpty(classSuffix))
            {
                return selector;
            }

            return selector + "." + classSuffix;
        }


    }
}
