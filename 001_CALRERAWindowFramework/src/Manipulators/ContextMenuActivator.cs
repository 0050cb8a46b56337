/*
 * Opens a context menu from a stored configuration when the configured button and click count
 * match on the target, or when a navigation submit event reaches it. Mouse presses are handled in
 * the trickle-down phase, so the menu opens before child elements see the press, and propagation
 * is stopped there. Both paths end in ShowContextMenu, which builds a new menu and passes the
 * target along.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace CALRERA.WindowFramework.Manipulators
{
    public class ContextMenuActivator : MouseManipulator
    {
        private ContextMenuConfig     contextMenuConfig;
        private EventCallback<NavigationSubmitEvent> _navSubmitCallback;
        
        public ContextMenuActivator(ContextMenuConfig contextMenuConfig, int clickCount = 1,  MouseButton button = MouseButton.RightMouse)
        {
            this.contextMenuConfig = contextMenuConfig;
            activators.Add(new ManipulatorActivationFilter
            {
                button = button,
                clickCount = clickCount,
            });
        }
        protected override void RegisterCallbacksOnTarget()
        {
            target.RegisterCallback<MouseDownEvent>(OnMouseDown, TrickleDown.TrickleDown);
            
            // The lambda is created once and kept, so the same delegate instance can be
            // unregistered later; a fresh lambda would not match the registered one.
            if (_navSubmitCallback == null)
            {
                _navSubmitCallback = (NavigationSubmitEvent evt) =>
                {
                    evt.StopPropagation();
                    // The submit path skips the tooltip close that the mouse path performs.
                    ShowContextMenu(evt.originalMousePosition);
                };
            }
            
            target.RegisterCallback(_navSubmitCallback);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            target.UnregisterCallback<MouseDownEvent>(OnMouseDown, TrickleDown.TrickleDown);
            
            if (_navSubmitCallback != null)
            {
                target.UnregisterCallback(_navSubmitCallback);
            }
        }

        void OnMouseDown(MouseDownEvent evt)
        {
            if (CanStartManipulation(evt))
            {
                // Close any visible tooltip before opening the menu
                if (WindowFrameController.Instance && WindowFrameController.WindowFrameTooltip != null)
                {
                    // The controller instance may be absent, so both it and its tooltip are
                    // checked before the tooltip is closed.
                    WindowFrameController.WindowFrameTooltip.CloseNow();
                }
                
                evt.StopPropagation();
                ShowContextMenu(evt.mousePosition);
            }
        }

        public void ShowContextMenu(Vector2 mousePosition)
        {
            WindowFrameContextMenu contextMenu = new WindowFrameContextMenu();
            // A fresh menu object is built on each call, so nothing carries over between openings.
            contextMenu.Show(mousePosition, contextMenuConfig, target, () => { }, true);
        }
    }
}
