/*
 * Lets an icon be dragged with the mouse and dropped onto any WindowFrame under the root. On
 * press, the icon is moved into a shared drag-area element, which is shown, and is placed at its
 * former world position. Moves shift the icon by the mouse delta while it holds capture. Release
 * puts it into an overlapping frame, or back into its original container, and hides the drag area.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.UIElements.Experimental;

namespace CALRERA.WindowFramework.Experimental
{
    public class IconDragger : MouseManipulator
    {
        private readonly VisualElement dragArea;
        private readonly List<VisualElement> dropAreas;
        private bool isMoving;
        private VisualElement originalContainer;
        private Vector2 startPosition;
        private Vector2 startPositionGlobal;
        private Vector2 startPositionLocal;

        public IconDragger(VisualElement root)
        {
            UQueryBuilder<WindowFrame> windows = new UQueryBuilder<WindowFrame>(root);
            // The frame list is taken once here, so frames added to root later are not drop
            // targets.
            dropAreas = new List<VisualElement>(windows.OfType<WindowFrame>().ToList());
            // Must exist under root with the name dragArea, because press and release both use it
            // directly.
            dragArea = root.Q<VisualElement>("dragArea");
            isMoving = false;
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

        private void OnMouseUp(MouseUpEvent evt)
        {
            // A release with no drag of this icon under way (pressed elsewhere) is not a drop.
            if (!isMoving) return;
            var result = false;
            Vector2 newPos;
            newPos = new Vector2();
            // Each overlapping frame in turn receives the icon. When several overlap, the last one
            // in list order ends up as the parent and supplies the offset.
            foreach (var area in dropAreas)
                // Check if the dragged icon is over the drop target
                if (target.worldBound.Overlaps(area.worldBound))
                {
                    area.Add(target);
                    result = true;
                    // The icon's pre-drag layout position minus the new parent's content offset.
                    // For example, start (40, 30) with content at (0, 20) gives left 40 and top
                    // 10.
                    newPos.y = startPositionLocal.y - area.contentRect.position.y;
                    newPos.x = startPositionLocal.x - area.contentRect.position.x;
                }

            if (!result)
            {
                originalContainer.Add(target);
                newPos.y = startPositionLocal.y - originalContainer.contentRect.position.y;
                newPos.x = startPositionLocal.x - originalContainer.contentRect.position.x;
            }

            target.style.top = newPos.y;
            target.style.left = newPos.x;
            dragArea.style.display = DisplayStyle.None;
            isMoving = false;
            MouseCaptureController.ReleaseMouse(target);
            evt.StopPropagation();
        }

        private void OnMouseMove(MouseMoveEvent evt)
        {
            if (!isMoving || !MouseCaptureController.HasMouseCapture(target)) return;
            // startPosition is the grab point in the icon's local space, so this delta is how far
            // the cursor has slid from it. Adding the delta to layout puts the grab point back
            // under the cursor.
            var moveDelta = evt.localMousePosition - startPosition;
            target.style.top = target.layout.y + moveDelta.y;
            target.style.left = target.layout.x + moveDelta.x;
        }

        private void OnMouseDown(MouseDownEvent evt)
        {
            originalContainer = target.parent;
            startPosition = evt.localMousePosition;
            startPositionGlobal = target.worldBound.position;
            startPositionLocal = target.layout.position;
            dragArea.style.display = DisplayStyle.Flex;
            dragArea.Add(target);
            // World coordinates are used as the position inside the drag area, so the icon keeps
            // its on-screen place when the drag area starts at the panel origin.
            target.style.top = startPositionGlobal.y;
            target.style.left = startPositionGlobal.x;
            isMoving = true;
            MouseCaptureController.CaptureMouse(target);
            evt.StopPropagation();
        }
    }
}
