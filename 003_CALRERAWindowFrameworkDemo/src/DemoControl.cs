using UnityEngine;

namespace CALRERA.WindowFramework.Demo
{
    /// <summary>
    /// Drives the demo: adds the hotbar at start and opens the windows its slots ask for.
    /// </summary>
    public class DemoControl : MonoBehaviour
    {
        public static DemoControl Instance { get; private set; }

        [SerializeField, Tooltip("Pages shown by the UXML based help window")]
        public DemoPageData demoPageData;

        void Awake()
        {
            // Singleton check; if another instance exists, destroy this one
            if (Instance)
            {
                Destroy(this);
                return;
            }
            Instance = this;
        }

        void Start()
        {
            WindowFrameController.AddElement(new ToolbarWindowExample());
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public void OnDemoClicked()
        {
            WindowFrameController.AddElement(new InventoryWindowExample());
        }

        public void OnSettingsClicked()
        {
            WindowFrameController.Instance.OpenSettingsWindow();
        }

        public void OnHelpClicked()
        {
            WindowFrameController.AddElement(new UXMLBasedDemoWindow { DemoPageData = demoPageData });
        }
    }
}
