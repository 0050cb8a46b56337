using System.Collections.Generic;
using CALRERA.WindowFramework.Demo;
using CALRERA.WindowFramework.Demo.VisualScripting;
using CALRERA.WindowFramework.Theming;
using CALRERA.WindowFramework.VisualScripting;
using UnityEngine;
using UnityEngine.UIElements;

namespace CALRERA.WindowFramework.Example
{
    /// <summary>
    /// The scene Unity would load for the demo: a 1920x1080 UIDocument with the controller and the
    /// built-in themes, the demo's driver, and the Visual Scripting demo runner with its bridge.
    /// </summary>
    public sealed class DemoScene
    {
        public const string ThemeFolder = "WindowFramework/Themes/v1.0/DefaultTheme-Template/";
        public static readonly string[] BuiltInThemes = { "Default", "Dark", "Light" };

        public GameObject Host { get; private set; }
        public GameObject ScriptingHost { get; private set; }
        public UIDocument Document { get; private set; }
        public WindowFrameController Controller { get; private set; }
        public WindowFrameThemeData ThemeData { get; private set; }
        public DemoControl Demo { get; private set; }
        public VisualScriptingDemoRunner Runner { get; private set; }
        public WindowScriptingBridge Bridge { get; private set; }
        public VisualElement Root => Document.rootVisualElement;
        public IPanel Panel => Document.rootVisualElement.panel;

        /// <summary>Objects by name, for the example's send command.</summary>
        public readonly Dictionary<string, GameObject> Objects = new Dictionary<string, GameObject>();

        /// <summary>
        /// Builds the scene and runs its first frame, so every Start has run when this returns.
        /// A host's set-up that must come before the objects wake (such as theme extensions for
        /// the controller) goes in beforeStart.
        /// </summary>
        public static DemoScene Build(bool telemetry = false, bool playerThemes = true, System.Action<DemoScene> beforeStart = null)
        {
            var scene = new DemoScene();
            scene.ThemeData = CreateThemeData(playerThemes);
            // The built Addressables catalog of this run: the theme data the scene uses, by label.
            UnityEngine.AddressableAssets.Addressables.StandInCatalog.Clear();
            UnityEngine.AddressableAssets.Addressables.StandInCatalog.Register(WindowFrameworkConstants.AddressablesActiveThemeLabel, scene.ThemeData);

            var host = new GameObject("WindowFramework");
            host.SetActive(false);
            scene.Host = host;
            scene.Document = host.AddComponent<UIDocument>();
            scene.Controller = host.AddComponent<WindowFrameController>();
            scene.Controller.themeData = scene.ThemeData;
            scene.Controller.DebugTelemetryEnabled = telemetry;
            scene.Demo = host.AddComponent<DemoControl>();
            scene.Demo.demoPageData = CreatePageData();

            var scripting = new GameObject("VisualScriptingDemo");
            scripting.SetActive(false);
            scene.ScriptingHost = scripting;
            scene.Bridge = scripting.AddComponent<WindowScriptingBridge>();
            scene.Runner = scripting.AddComponent<VisualScriptingDemoRunner>();

            scene.Objects[host.name] = host;
            scene.Objects[scripting.name] = scripting;
            beforeStart?.Invoke(scene);
            host.SetActive(true);
            scripting.SetActive(true);
            StandInPlayerLoop.Frame();
            return scene;
        }

        /// <summary>
        /// The theme data asset of the project: the shipped built-in themes with stable ids and
        /// prepared snapshots, and the demo's shared stylesheet.
        /// </summary>
        public static WindowFrameThemeData CreateThemeData(bool playerThemes)
        {
            var data = ScriptableObject.CreateInstance<WindowFrameThemeData>();
            var demoSheet = Resources.Load<StyleSheet>("WindowFramework/Demo/DemoHotbar");
            data.ApplicationStyleSheets = new List<StyleSheet> { demoSheet };
            var themes = new List<WindowFrameTheme>();
            foreach (var name in BuiltInThemes)
            {
                var theme = new WindowFrameTheme
                {
                    name = name,
                    description = "Built-in " + name + " theme",
                    isDefault = name == "Default",
                    themeStyleSheet = Resources.Load<ThemeStyleSheet>(ThemeFolder + "WFW-" + name + "Theme"),
                };
                theme.AssignStableId("builtin-" + name.ToLowerInvariant());
                theme.SetCollectionApplicationSheets(true);
                theme.SetPreparedSnapshot(Prepare(theme.themeStyleSheet, demoSheet));
                themes.Add(theme);
            }
            data.Themes = themes;
            data.PlayerThemesEnabled = playerThemes;
            return data;
        }

        /// <summary>
        /// What the editor tool does for each built-in theme: reads every catalog token from a scope
        /// that carries the theme, attached to a panel of its own. The shipped themes name no font,
        /// so they record the panel's default font. The definitions are the demo's unless given.
        /// </summary>
        public static PreparedThemeSnapshot Prepare(ThemeStyleSheet sheet, StyleSheet shared, IEnumerable<DeveloperThemeDefinition> definitions = null)
        {
            var document = new GameObject("ThemePreparation").AddComponent<UIDocument>();
            var scope = new VisualElement();
            if (shared != null) scope.styleSheets.Add(shared);
            scope.styleSheets.Add(sheet);
            document.rootVisualElement.Add(scope);
            var snapshot = new PreparedThemeSnapshot(sheet, scope, fontId: "panel-default", developerDefinitions: definitions ?? DemoDefinitions.All());
            Object.DestroyImmediate(document.gameObject);
            return snapshot;
        }

        /// <summary>The help window's pages, in menu order.</summary>
        public static DemoPageData CreatePageData()
        {
            var data = ScriptableObject.CreateInstance<DemoPageData>();
            foreach (var (menuText, file) in new[] { ("Welcome", "Welcome"), ("Context Menus", "ContextMenus"), ("Modals", "Modals"), ("Visual Scripting", "VisualScripting") })
                data.pages.Add(new DemoPageData.DemoPage { menuText = menuText, page = Resources.Load<VisualTreeAsset>("WindowFramework/Demo/Pages/" + file) });
            return data;
        }
    }
}
