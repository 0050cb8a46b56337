/*
 * Shows the framework's shared tooltip for the target once the pointer has rested on it for a
 * delay. It hides the tooltip or hands it over on presses, drags, moves and leaves. Pointer
 * callbacks keep flags for hover, drag and a pending show, and MouseMove makes the main decision.
 * It either keeps a tooltip this target already owns, takes the tooltip over from another element
 * at once, cancels a pending show after real movement, or schedules a delayed show. The scheduled
 * task rechecks hover and capture before it shows anything. The tooltip and the delay come from
 * WindowFrameController when an instance exists.
 */
using UnityEngine;
using UnityEngine.UIElements;
using CALRERA.WindowFramework.Telemetry;

namespace CALRERA.WindowFramework.Manipulators
{
    public class TooltipManipulator : PointerManipulator
    {
        /// <summary>
        /// The controller holds the delay in milliseconds; dividing gives seconds, so 500 becomes
        /// 0.5. Without a controller the delay falls back to 0.5 s.
        /// </summary>
        private float TooltipShowDelay
        {
            get
            {
                if (!WindowFrameController.Instance) return 0.5f;
                return WindowFrameController.Instance.TooltipShowDelay / 1000f;
            }
        }
        private bool _mouseIsOverTarget;
        private Vector2 _lastMousePosition;
        /// <summary>
        /// This is read once at construction. If no controller exists then, it stays null, and
        /// every tooltip call below is skipped by the null checks.
        /// </summary>
        private readonly WindowFrameTooltip _windowFrameTooltip;
        /// <summary>
        /// Stays true from scheduling until the task runs or is paused, which stops MouseMove from
        /// scheduling a second show on top of the first.
        /// </summary>
        private bool _tooltipScheduled = false;
        private bool _isDragging = false;
        private const float MOUSE_MOVEMENT_THRESHOLD = 2f; // Pixels of movement that cancel a pending show
        /// <summary>
        /// Kept so that a pending show can be paused when the pointer moves, leaves, presses or
        /// drags.
        /// </summary>
        private IVisualElementScheduledItem _tooltipTask;

        public TooltipManipulator()
        {
            if (WindowFrameController.Instance)
            {
                _windowFrameTooltip = WindowFrameController.WindowFrameTooltip;
            }
        }

        protected override void RegisterCallbacksOnTarget()
        {
            target.RegisterCallback<PointerDownEvent>(PointerDown);
            target.RegisterCallback<PointerUpEvent>(PointerUp);
            target.RegisterCallback<PointerEnterEvent>(PointerEnter);
            target.RegisterCallback<PointerLeaveEvent>(PointerLeave);
            target.RegisterCallback<MouseMoveEvent>(MouseMove);
            target.RegisterCallback<PointerCaptureEvent>(OnPointerCaptured);
            target.RegisterCallback<PointerCaptureOutEvent>(OnPointerCaptureOut);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            target.UnregisterCallback<PointerDownEvent>(PointerDown);
            target.UnregisterCallback<PointerUpEvent>(PointerUp);
            target.UnregisterCallback<PointerEnterEvent>(PointerEnter);
            target.UnregisterCallback<PointerLeaveEvent>(PointerLeave);
            target.UnregisterCallback<MouseMoveEvent>(MouseMove);
            target.UnregisterCallback<PointerCaptureEvent>(OnPointerCaptured);
            target.UnregisterCallback<PointerCaptureOutEvent>(OnPointerCaptureOut);
        }
        
        private void OnPointerCaptured(PointerCaptureEvent evt)
        {
            // Capture by the target counts as the start of a drag, and any tooltip is closed.
            _isDragging = true;
            HideTooltipImmediately();
        }

        private void OnPointerCaptureOut(PointerCaptureOutEvent evt)
        {
            _isDragging = false;
        }

        private void MouseMove(MouseMoveEvent evt)
        {
            // Capture by any element in the panel also counts, which covers drags that started
            // elsewhere.
            if (_isDragging
                || target.panel?.GetCapturingElement(PointerId.mousePointerId) != null)
            {
                HideTooltipImmediately();
                return;
            }

            // Measured from the last move or enter position. Example: moving from (10,10) to
            // (11,12) gives about 2.24, which exceeds the threshold and cancels a pending show.
            float mouseMovement = Vector2.Distance(_lastMousePosition, evt.mousePosition);
            _lastMousePosition = evt.mousePosition;

            // If this element already owns the open tooltip, keep it in place and restore it.
            if (_windowFrameTooltip != null
                && _windowFrameTooltip.CurrentTarget == target
                && _windowFrameTooltip.IsOpen)
            {
                // The position is read before and after the restore only so the telemetry can
                // report whether the restore moved the tooltip.
                var before = new Vector2(_windowFrameTooltip.style.left.value.value,
                    _windowFrameTooltip.style.top.value.value);

                _windowFrameTooltip.CancelFadeAndRestore();

                if (mouseMovement > 0f && WindowFrameTelemetry.Enabled)
                {
                    var after = new Vector2(_windowFrameTooltip.style.left.value.value,
                        _windowFrameTooltip.style.top.value.value);
                    WindowFrameTelemetry.LogTooltip(
                        "TOOLTIP_STATIONARY_PRESERVED",
                        target.tooltip,
                        _lastMousePosition,
                        after,
                        $"target={target.name},movement={mouseMovement:F2},beforeX={before.x:F1},beforeY={before.y:F1},unchanged={before == after},isOpen={_windowFrameTooltip.IsOpen},opacity={_windowFrameTooltip.style.opacity.value}");
                }
                // Returning here means a tooltip this target already owns is never scheduled
                // again.
                return;
            }

            // If another element's tooltip is open or pending, switch to this target immediately.
            if (_windowFrameTooltip != null &&
                (_windowFrameTooltip.IsOpen || _windowFrameTooltip.CurrentTarget != null) && 
                _windowFrameTooltip.CurrentTarget != target)
            {
                // This manipulator's own pending show is paused so it cannot fire after the
                // tooltip has moved over.
                _tooltipScheduled = false;
                _tooltipTask?.Pause();
                _windowFrameTooltip.Show(target, _lastMousePosition);
                return;
            }

            // Any significant movement cancels a pending show
            if (mouseMovement > MOUSE_MOVEMENT_THRESHOLD)
            {
                // The pending show is cancelled without scheduling a new one; a later move within
                // the threshold schedules it again.
                _tooltipScheduled = false;
                _tooltipTask?.Pause();
                return;
            }

            // If mouse is stationary and over our target, ensure tooltip is scheduled
            if (_mouseIsOverTarget && !_tooltipScheduled)
            {
                _tooltipScheduled = true;
                // The callback clears the flag whether or not it showed the tooltip, so a later
                // still move can schedule again. The delay goes back to milliseconds, so 0.5
                // becomes 500.
                _tooltipTask = target.schedule.Execute(() =>
                {
                    // Hover and capture can change during the delay, so they are checked again at
                    // fire time.
                    if (_mouseIsOverTarget && !_isDragging && target.panel?.GetCapturingElement(PointerId.mousePointerId) == null)
                    {
                        _windowFrameTooltip?.Show(target, _lastMousePosition);
                    }
                    _tooltipScheduled = false;
                }).StartingIn((long)(TooltipShowDelay * 1000));
            }
        }

        private void PointerDown(PointerDownEvent evt)
        {
            // Hide tooltip immediately on any pointer down (including right-click)
            HideTooltipImmediately();
        }

        private void PointerUp(PointerUpEvent evt)
        {
            // Releasing also clears the drag flag, in addition to capture-out.
            _isDragging = false;
        }

        private void PointerEnter(PointerEnterEvent evt)
        {
            _mouseIsOverTarget = true;
            // Seeding the position means the first move measures from the entry point and not from
            // a stale position.
            _lastMousePosition = evt.position;

            // Re-entering the tooltip's own target restores a fading tooltip.
            if (_windowFrameTooltip != null && _windowFrameTooltip.CurrentTarget == target)
            {
                if (WindowFrameTelemetry.Enabled)
                {
                    WindowFrameTelemetry.LogTooltip(
                        "TOOLTIP_REENTER",
                        target.tooltip,
                        _lastMousePosition,
                        new Vector2(_windowFrameTooltip.style.left.value.value, _windowFrameTooltip.style.top.value.value),
                        $"target={target.name},isOpen={_windowFrameTooltip.IsOpen},opacity={_windowFrameTooltip.style.opacity.value}");
                }

                // The target still owns the tooltip, so it is restored without calling Show again.
                _windowFrameTooltip.CancelFadeAndRestore();

                if (WindowFrameTelemetry.Enabled)
                {
                    WindowFrameTelemetry.LogTooltip(
                        "TOOLTIP_REENTER_RESTORE_APPLIED",
                        target.tooltip,
                        _lastMousePosition,
                        new Vector2(_windowFrameTooltip.style.left.value.value, _windowFrameTooltip.style.top.value.value),
                        $"target={target.name},isOpen={_windowFrameTooltip.IsOpen},opacity={_windowFrameTooltip.style.opacity.value},ownerRetained={_windowFrameTooltip.CurrentTarget == target}");
                }
            }
            // If entering a new target while the tooltip is visible OR Showing (delay state), switch individually.
            else if (_windowFrameTooltip != null && (_windowFrameTooltip.IsOpen || _windowFrameTooltip.CurrentTarget != null))
            {
                // Entering a new target takes over a tooltip that is visible or still pending,
                // with no new delay.
                _tooltipScheduled = false;
                _tooltipTask?.Pause();
                _windowFrameTooltip.Show(target, _lastMousePosition);
            }
        }

        private void PointerLeave(PointerLeaveEvent evt)
        {
            if (_tooltipScheduled && WindowFrameTelemetry.Enabled)
            {
                WindowFrameTelemetry.LogTooltip(
                    "TOOLTIP_PENDING_SHOW_CANCELLED",
                    target.tooltip,
                    evt.position,
                    Vector2.zero,
                    $"target={target.name},stage=manipulator-delay,reason=pointer-leave");
            }
            // Clearing hover here also makes a show that is already queued skip its Show call.
            _mouseIsOverTarget = false;
            _tooltipScheduled = false;
            _tooltipTask?.Pause();

            // The tooltip closes only when this target owns it, so leaving does not close another
            // element's tooltip.
            if (_windowFrameTooltip != null && _windowFrameTooltip.CurrentTarget == target)
            {
                _windowFrameTooltip.Close();
            }
        }

        /// <summary>
        /// Used for presses and drags; it closes the shared tooltip whichever element owns it.
        /// </summary>
        private void HideTooltipImmediately()
        {
            _tooltipScheduled = false;
            _tooltipTask?.Pause();
            _windowFrameTooltip?.CloseNow();
        }
    }
}
