using UnityEngine;
using UnityEngine.UIElements;

namespace CALRERA.WindowFramework.Experimental
{
    public class DoubleClickActivator : MouseManipulator
    {
        public DoubleClickActivator()
        {
            // Activates only on a right-button press with a click count of 2.
            activators.Add(new ManipulatorActivationFilter { button = MouseButton.RightMouse, clickCount = 2 });
        }

        protected override void RegisterCallbacksOnTarget()
        {
            target.RegisterCallback<MouseDownEvent>(OnMouseDown);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            target.UnregisterCallback<MouseDownEvent>(OnMouseDown);
        }

        private void OnMouseDown(MouseDownEvent evt)
        {
            if (CanStartManipulation(evt))
            {
                // Any hue at full saturation, with brightness between 0.5 and 1.
                target.style.backgroundColor = UnityEngine.Random.ColorHSV(.0f, 1f, 1f, 1f, .5f, 1f);

                // Only absorb the click event if ours is triggered, this allows the event to continue
                // propagating in case another handler is interested in it.
                evt.StopPropagation();
            }
        }
    }
}
