/*
 * Resizes a window frame when the mouse drags a handle element, moving the edges chosen by a
 * ResizeDirection flag set. A left press picks the element to resize and refuses frames that
 * disallow resizing or are fullscreen or locked. It then records that element's starting box and
 * captures the mouse. Each move recomputes size and position from the total mouse delta since the
 * press, clamped to min and max styles and to the panel bounds. Release ends the capture, and
 * telemetry records the start, each drag step and the end.
 */
using CALRERA.WindowFramework.Telemetry;
using UnityEngine;
using UnityEngine.UIElements;

namespace CALRERA.WindowFramework.Manipulators
{
    /// <summary>
    /// Edge/corner resize handle for WindowFrame using MouseManipulator.
    /// </summary>
    public class WindowFrameResizer : MouseManipulator
    {
        /// <summary>
        /// True between an accepted press and its release; moves and releases are ignored at other
        /// times.
        /// </summary>
        private bool _active;
        // The element measured and checked on press, which the moves resize.
        private VisualElement _resizeTarget;
        /// <summary>
        /// Press-time mouse position and box. Each move measures from these rather than from the
        /// previous move, so the size depends only on where the mouse is now.
        /// </summary>
        private Vector2 _initialMousePos;
        private float _initialWindowLeft;
        private float _initialWindowTop;
        private float _initialWindowWidth;
        private float _initialWindowHeight;
        /// <summary>
        /// How far the press point lies past the bottom-right corner; only GetClampedWindowSize
        /// reads these.
        /// </summary>
        private float _clickXOffset;
        private float _clickYOffset;

        /// <summary>
        /// Floor for width and height, whatever the element's own min styles say.
        /// </summary>
        private const float MinHeight = 15f;
        private const float MinWidth = 15f;

        /// <summary>
        /// Treated as flags. ApplyResize tests Right before Left and Bottom before Top, so a value
        /// holding both of a pair acts as Right or Bottom.
        /// </summary>
        public ResizeDirection Direction { get; set; } = ResizeDirection.BottomRight;

        public WindowFrameResizer() : this(ResizeDirection.BottomRight)
        {
        }

        public WindowFrameResizer(ResizeDirection direction)
        {
            Direction = direction;
            activators.Add(new ManipulatorActivationFilter { button = MouseButton.LeftMouse });
        }

        protected override void RegisterCallbacksOnTarget()
        {
            target.RegisterCallback<MouseDownEvent>(OnMouseDown);
            target.RegisterCallback<MouseMoveEvent>(OnMouseMove);
            target.RegisterCallback<MouseUpEvent>(OnMouseUp);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            target.UnregisterCallback<MouseDownEvent>(OnMouseDown);
            target.UnregisterCallback<MouseMoveEvent>(OnMouseMove);
            target.UnregisterCallback<MouseUpEvent>(OnMouseUp);
        }

        private void OnMouseDown(MouseDownEvent e)
        {
            if (CanStartManipulation(e))
            {
                if (WindowFrameController.Instance && WindowFrameController.WindowFrameTooltip != null)
                {
                    WindowFrameController.WindowFrameTooltip.CloseNow();
                }

                VisualElement sourceElement = e.target as VisualElement;
                // Fallback chain: a WindowFrame at or above the handle, else one at or above the
                // clicked element, else the clicked element's parent.
                VisualElement resizeTarget = target.GetFirstOfType<WindowFrame>() ?? sourceElement.GetFirstOfType<WindowFrame>() ?? sourceElement.parent;
                if (resizeTarget == null)
                {
                    return;
                }

                if (resizeTarget is WindowFrame wf)
                {
                    // Only a WindowFrame is checked here; the plain-parent fallback has no such
                    // checks.
                    if (!wf.AllowResize || wf.Fullscreen || wf.Locked)
                    {
                        return;
                    }
                }

                // Moves the element to the end of its parent's children so it draws above its
                // siblings during the resize.
                resizeTarget.BringToFront();

                _initialMousePos = e.mousePosition;
                _initialWindowLeft = resizeTarget.resolvedStyle.left;
                // resolvedStyle values can be NaN before layout resolves them, and then the layout
                // rectangle is used instead. Width and height also fall back to it when they are
                // zero or negative.
                if (float.IsNaN(_initialWindowLeft)) _initialWindowLeft = resizeTarget.layout.xMin;
                
                _initialWindowTop = resizeTarget.resolvedStyle.top;
                if (float.IsNaN(_initialWindowTop)) _initialWindowTop = resizeTarget.layout.yMin;

                _initialWindowWidth = resizeTarget.resolvedStyle.width;
                if (float.IsNaN(_initialWindowWidth) || _initialWindowWidth <= 0) _initialWindowWidth = resizeTarget.layout.width;

                _initialWindowHeight = resizeTarget.resolvedStyle.height;
                if (float.IsNaN(_initialWindowHeight) || _initialWindowHeight <= 0) _initialWindowHeight = resizeTarget.layout.height;

                // How far past the right and bottom edges the press landed. For example, left 100,
                // width 200 and a press at x 295 give -5.
                _clickXOffset = e.mousePosition.x - _initialWindowLeft - _initialWindowWidth;
                _clickYOffset = e.mousePosition.y - _initialWindowTop - _initialWindowHeight;

                _resizeTarget = resizeTarget;
                _active = true;
                // Capture on the handle keeps move and up events coming to it after the cursor
                // leaves the handle.
                MouseCaptureController.CaptureMouse(target);

                WindowFrameTelemetry.LogPointer("RESIZE_START", target, e.mousePosition,
                    $"dir={Direction},initSize=({_initialWindowWidth:F1},{_initialWindowHeight:F1}),initPos=({_initialWindowLeft:F1},{_initialWindowTop:F1})");
                e.StopPropagation();
            }
        }

        protected void OnMouseMove(MouseMoveEvent e)
        {
            if (!_active || !MouseCaptureController.HasMouseCapture(target))
            {
                return;
            }

            VisualElement resizeTarget = _resizeTarget;
            if (resizeTarget == null) return;

            Vector2 preSize = new Vector2(resizeTarget.resolvedStyle.width, resizeTarget.resolvedStyle.height);
            Vector2 preXYPosition = new Vector2(resizeTarget.resolvedStyle.left, resizeTarget.resolvedStyle.top);

            ApplyResize(e.mousePosition, resizeTarget);

            Vector2 postSize = new Vector2(resizeTarget.resolvedStyle.width, resizeTarget.resolvedStyle.height);
            Vector2 postXYPosition = new Vector2(resizeTarget.resolvedStyle.left, resizeTarget.resolvedStyle.top);
            WindowFrameTelemetry.LogGeometry("RESIZE_DRAG", resizeTarget, Direction.ToString(), e.mousePosition, preSize, postSize, preXYPosition, postXYPosition);
            e.StopPropagation();
        }

        protected void OnMouseUp(MouseUpEvent e)
        {
            // A release with another button, or without this handle's capture, leaves the resize
            // running.
            if (!_active || !MouseCaptureController.HasMouseCapture(target) || !CanStopManipulation(e))
            {
                return;
            }

            _active = false;
            MouseCaptureController.ReleaseMouse(target);
            WindowFrameTelemetry.LogPointer("RESIZE_END", target, e.mousePosition, $"dir={Direction}");
            e.StopPropagation();
        }

        private void ApplyResize(Vector2 currentMousePos, VisualElement trueTarget)
        {
            float deltaX = currentMousePos.x - _initialMousePos.x;
            float deltaY = currentMousePos.y - _initialMousePos.y;

            // The panel root's size is preferred, and Screen dimensions are used when there is no
            // panel or its root has no size yet.
            float screenWidth = (trueTarget.panel != null && trueTarget.panel.visualTree.layout.width > 0) ? trueTarget.panel.visualTree.layout.width : Screen.width;
            float screenHeight = (trueTarget.panel != null && trueTarget.panel.visualTree.layout.height > 0) ? trueTarget.panel.visualTree.layout.height : Screen.height;
            
            // A min style above 15 raises the floor, and a max style of zero or less falls back to
            // the panel size.
            float minWidth = Mathf.Max(MinWidth, trueTarget.resolvedStyle.minWidth.value > 0 ? trueTarget.resolvedStyle.minWidth.value : MinWidth);
            float maxWidth = trueTarget.resolvedStyle.maxWidth.value > 0 ? trueTarget.resolvedStyle.maxWidth.value : screenWidth;
            float minHeight = Mathf.Max(MinHeight, trueTarget.resolvedStyle.minHeight.value > 0 ? trueTarget.resolvedStyle.minHeight.value : MinHeight);
            float maxHeight = trueTarget.resolvedStyle.maxHeight.value > 0 ? trueTarget.resolvedStyle.maxHeight.value : screenHeight;

            if ((Direction & ResizeDirection.Right) != 0)
            {
                float desiredWidth = _initialWindowWidth + deltaX;
                // The left edge stays fixed and the right edge may not pass the panel's right
                // side. For example, left 100, width 200 and delta 50 on an 800-wide panel with no
                // max style give desired 250 within bound 700, so the width is 250.
                float boundMax = Mathf.Min(maxWidth, screenWidth - _initialWindowLeft);
                // Max(minWidth, boundMax) keeps the upper limit from dropping below the lower one
                // when the window already sits near the panel edge, which Clamp needs.
                float newWidth = Mathf.Clamp(desiredWidth, minWidth, Mathf.Max(minWidth, boundMax));
                trueTarget.style.width = newWidth;
            }
            else if ((Direction & ResizeDirection.Left) != 0)
            {
                // The right edge stays fixed: width comes first and left is then set to meet it.
                // For example, left 100, width 200 and delta -40 give width 240 and left 60. The
                // bound of rightEdge keeps left from going below zero.
                float rightEdge = _initialWindowLeft + _initialWindowWidth;
                float desiredWidth = _initialWindowWidth - deltaX;
                float boundMax = Mathf.Min(maxWidth, rightEdge);
                float newWidth = Mathf.Clamp(desiredWidth, minWidth, Mathf.Max(minWidth, boundMax));
                float newLeft = rightEdge - newWidth;
                trueTarget.style.width = newWidth;
                trueTarget.style.left = newLeft;
            }

            if ((Direction & ResizeDirection.Bottom) != 0)
            {
                float desiredHeight = _initialWindowHeight + deltaY;
                float boundMax = Mathf.Min(maxHeight, screenHeight - _initialWindowTop);
                float newHeight = Mathf.Clamp(desiredHeight, minHeight, Mathf.Max(minHeight, boundMax));
                trueTarget.style.height = newHeight;
            }
            else if ((Direction & ResizeDirection.Top) != 0)
            {
                // Same as the left edge, vertically: the bottom stays put and top moves by
                // whatever height change survives clamping.
                float bottomEdge = _initialWindowTop + _initialWindowHeight;
                float desiredHeight = _initialWindowHeight - deltaY;
                float boundMax = Mathf.Min(maxHeight, bottomEdge);
                float newHeight = Mathf.Clamp(desiredHeight, minHeight, Mathf.Max(minHeight, boundMax));
                float newTop = bottomEdge - newHeight;
                trueTarget.style.height = newHeight;
                trueTarget.style.top = newTop;
            }
        }

        /// <summary>
        /// Computes a clamped bottom-right size for root coordinates from the current layout,
        /// keeping the press offset and leaving the element unchanged. For example, xMin 100,
        /// offset -5 and rootX 350 give 255.
        /// </summary>
        public Vector2 GetClampedWindowSize(float rootX, float rootY, VisualElement targetWindow)
        {
            float desiredX = rootX - targetWindow.layout.xMin + (-_clickXOffset);
            float desiredY = rootY - targetWindow.layout.yMin + (-_clickYOffset);

            float screenX = Screen.width - targetWindow.layout.xMin;
            float screenY = Screen.height - targetWindow.layout.yMin;

            float minWidth = targetWindow.resolvedStyle.minWidth.value;
            float maxWidth = targetWindow.resolvedStyle.maxWidth.value;
            float minHeight = targetWindow.resolvedStyle.minHeight.value;
            float maxHeight = targetWindow.resolvedStyle.maxHeight.value;
            
            if (maxWidth == 0f) maxWidth = Screen.width;
            if (maxHeight == 0f) maxHeight = Screen.height;

            // The limits apply in order: the 15 floor, the min style, the max style (zero meaning
            // screen size), then the screen edge. When two conflict the later one wins, so the
            // screen edge beats a min width.
            if (desiredX <= 15f) desiredX = 15f;
            if (desiredY <= 15f) desiredY = 15f;

            if (desiredX <= minWidth) desiredX = minWidth;
            if (desiredY <= minHeight) desiredY = minHeight;
            if (desiredX >= maxWidth) desiredX = maxWidth;
            if (desiredY >= maxHeight) desiredY = maxHeight;

            if (desiredX >= screenX) desiredX = screenX;
            if (desiredY >= screenY) desiredY = screenY;

            return new Vector2(desiredX, desiredY);
        }
    }
}
