using Unity.VisualScripting;

namespace CALRERA.WindowFramework.VisualScripting
{
    /// <summary>
    /// A Visual Scripting unit that outputs the currently active (focused) WindowFrame.
    /// Useful for applying operations like minimize, maximize, or close to the focused window.
    /// </summary>
    [UnitTitle("Get Active Window")]
    [UnitCategory("Window Framework/Windows")]
    [UnitSurtitle("Window Framework")]
    [TypeIcon(typeof(WindowFrame))]
    public class GetActiveWindowUnit : Unit
    {
        [DoNotSerialize]
        public ValueOutput activeWindow { get; private set; }

        [DoNotSerialize]
        public ValueOutput hasActiveWindow { get; private set; }

        protected override void Definition()
        {
            activeWindow = ValueOutput<WindowFrame>("Active Window", ResolveActiveWindow);

            hasActiveWindow = ValueOutput<bool>("Has Active Window", flow =>
            {
                return ResolveActiveWindow(flow) != null;
            });
        }

        private WindowFrame ResolveActiveWindow(Flow flow)
        {
            // With no controller or frame list, the output is null rather than an exception.
            if (WindowFrameController.Instance != null && WindowFrameController.Instance.ActiveWindowFrames != null)
            {
                // Returns the first frame whose Active flag is set, or null when none is. If
                // several are active, only the earliest in the list is reported.
                return WindowFrameController.Instance.ActiveWindowFrames.Find(w => w.Active);
            }
            return null;
        }
    }
}
