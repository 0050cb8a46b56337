/*
 * Gives window-framework demos public methods that log each request and pass window toggle, show
 * and hide calls and theme changes to a WindowScriptingBridge on the same GameObject, and raise
 * Visual Scripting custom events on it. The Bridge property finds or adds that component when the
 * cached field is null, and Awake does the same at startup.
 */
using UnityEngine;
using CALRERA.WindowFramework.VisualScripting;
using Unity.VisualScripting;

namespace CALRERA.WindowFramework.Demo.VisualScripting
{
    [AddComponentMenu("Window Framework/Demo/Visual Scripting Demo Runner")]
    public class VisualScriptingDemoRunner : MonoBehaviour
    {
        [Header("Attached Bridge")]
        [SerializeField] private WindowScriptingBridge _bridge;

        public WindowScriptingBridge Bridge
        {
            get
            {
                // Unity's overloaded == treats a destroyed bridge as null too, so it is looked up
                // again or re-added.
                if (_bridge == null)
                {
                    // TryGetComponent, as ?? would keep a missing or destroyed component that
                    // only compares equal to null.
                    if (!TryGetComponent(out _bridge)) _bridge = gameObject.AddComponent<WindowScriptingBridge>();
                }
                return _bridge;
            }
        }

        private void Awake()
        {
            // Resolving here adds any missing bridge at startup rather than on the first demo
            // call.
            if (_bridge == null)
            {
                if (!TryGetComponent(out _bridge)) _bridge = gameObject.AddComponent<WindowScriptingBridge>();
            }
        }

        public void DemoToggleWindow(string windowTitle)
        {
            Debug.Log("[VisualScriptingDemo] Triggering ToggleWindow for: '" + windowTitle + "'");
            // The other demo methods also go through Bridge rather than _bridge, so they still
            // work if the bridge was destroyed.
            Bridge.ToggleWindow(windowTitle);
        }

        public void DemoShowWindow(string windowTitle)
        {
            Debug.Log("[VisualScriptingDemo] Triggering ShowWindow for: '" + windowTitle + "'");
            Bridge.ShowWindow(windowTitle);
        }

        public void DemoHideWindow(string windowTitle)
        {
            Debug.Log("[VisualScriptingDemo] Triggering HideWindow for: '" + windowTitle + "'");
            Bridge.HideWindow(windowTitle);
        }

        public void DemoSetTheme(string themeName)
        {
            Debug.Log("[VisualScriptingDemo] Triggering SetActiveTheme: '" + themeName + "'");
            Bridge.SetActiveTheme(themeName);
        }

        public void DemoResetDefaultTheme()
        {
            Debug.Log("[VisualScriptingDemo] Triggering SetDefaultTheme");
            Bridge.SetDefaultTheme();
        }

        public void DemoTriggerCustomEvent(string eventName, object arg = null)
        {
            Debug.Log($"[VisualScriptingDemo] Triggering CustomEvent: '{eventName}' with arg: '{arg}'");
            // Wrapping arg in an array always passes one argument, even when arg is null.
            CustomEvent.Trigger(gameObject, eventName, new object[] { arg });
        }
    }
}
