/*
 * Exercises the framework's visual scripting units, event units and demo runner by running them
 * through the scene's text commands and reading what they print to the log. Cmd slices the log
 * from its length before the command, so each assertion sees only that command's output.
 * CustomEvents subscribes to custom events on the scripting host and returns a list that fills as
 * events arrive, so it must be called before the actions it is meant to see. OpenWindows starts
 * the scene and opens the inventory and help windows, which the unit tests then look up by name or
 * title.
 */
using System.Collections.Generic;
using CALRERA.WindowFramework;
using CALRERA.WindowFramework.Demo;
using CALRERA.WindowFramework.VisualScripting;
using Unity.VisualScripting;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace WindowFramework.Tests
{
    public class VisualScriptingTests : SceneTest
    {
        /// <summary>
        /// The units print this window as 'Example UXML Based Help', and the all-lowercase form
        /// used later finds nothing.
        /// </summary>
        private const string Help = "Example_UXML_Based_Help";

        // Runs the example's command and returns what it printed.
        private string Cmd(string line)
        {
            // Taking the builder's length before Run marks where the new output begins; a command
            // that prints nothing yields an empty string.
            int start = Log.GetStringBuilder().Length;
            Run(line);
            return Log.ToString().Substring(start);
        }

        private List<string> CustomEvents()
        {
            var seen = new List<string>();
            // Each event is recorded as name(arguments)#count. For example, Ping raised with one
            // empty argument becomes "Ping()#1", because joining a single empty string gives
            // nothing between the brackets.
            EventBus.Register<CustomEventArgs>(new EventHook(EventHooks.Custom, Scene.ScriptingHost),
                e => seen.Add(e.name + "(" + string.Join(",", e.arguments) + ")#" + e.arguments.Length));
            return seen;
        }

        private void OpenWindows()
        {
            Start();
            // HotbarDemo opens the inventory window and HotbarHelp the help window; the 0.2 wait
            // lets both finish opening.
            Run("click HotbarDemo", "click HotbarHelp", "wait 0.2");
        }

        [Fact]
        public void WindowUnitsActOnWindowsByTitleOrName()
        {
            OpenWindows();
            var help = Window<UXMLBasedDemoWindow>();
            var inventory = Window<InventoryWindowExample>();
            // Hide reports the window it acted on, found here by the help constant.
            Assert.Contains("Window = window 'Example UXML Based Help'", Cmd("unit HideWindowUnit Window_Name=" + Help));
            Assert.False(help.visible);
            // The window can be named by its type name, and the port can be Window_Name or
            // Target_Window. Toggling a hidden window shows it.
            Assert.Contains("Is Visible = True", Cmd("unit ToggleWindowUnit Window_Name=UXMLBasedDemoWindow"));
            Assert.True(help.visible);
            Assert.Contains("Is Visible = False", Cmd("unit ToggleWindowUnit Target_Window=" + Help));
            Assert.Contains("Window = window", Cmd("unit ShowWindowUnit Window_Name=" + Help));
            Assert.True(help.visible);
            // Focusing the inventory window makes it active, and GetActiveWindowUnit then reports
            // it under its title 'Window Title'.
            Run("unit FocusWindowUnit Target_Window=InventoryWindowExample");
            Assert.True(inventory.Active);
            Assert.Contains("Active Window = window 'Window Title'", Cmd("unit GetActiveWindowUnit"));
            var state = Cmd("unit GetWindowStateUnit Window_Name=" + Help);
            Assert.Contains("Is Visible = True", state);
            // The state unit reports the help window's size as 900 by 530.
            Assert.Contains("Size = (900.00, 530.00)", state);
            Assert.Contains("Found = True", Cmd("unit FindWindowUnit Window_Name=InventoryWindowExample"));
            Run("unit CloseWindowUnit Window_Name=InventoryWindowExample");
            // Closing removes the window from the tree, so its parent becomes null.
            Assert.Null(inventory.parent);
            Run("unit OpenSettingsWindowUnit", "wait 0.2");
            Assert.True(Window<WindowFrameSettingsView>().Active);
        }

        [Fact]
        public void ToggleHidesAFreshlyOpenedWindow()
        {
            OpenWindows();
            // The demo toggles the inventory window by its title, 'Window Title'. Because the
            // window has just opened and is visible, toggling hides it.
            Run("send VisualScriptingDemo DemoToggleWindow Window Title");
            Assert.False(Window<InventoryWindowExample>().visible);
            Assert.Contains("Is Visible = False", Cmd("unit ToggleWindowUnit Window_Name=" + Help));
            Assert.False(Window<UXMLBasedDemoWindow>().visible);
        }

        [Fact]
        public void WindowUnitsReportNotFoundAndCloseHonoursForceAll()
        {
            OpenWindows();
            // The lowercase name does not match, so Find reports a null window.
            Assert.Contains("Window = null", Cmd("unit FindWindowUnit Window_Name=example_uxml_based_help"));
            // The trailing newline pins Found = False as a complete line of output.
            Assert.Contains("Found = False\n", Cmd("unit GetWindowStateUnit Window_Name=Nope"));
            Assert.Contains("Is Visible = False", Cmd("unit ToggleWindowUnit Window_Name=Nope"));
            // Hide still fires its Exit port when no window is found, and reports the window as
            // null.
            Assert.Contains("fired: Exit\nWindow = null", Cmd("unit HideWindowUnit Window_Name=Nope"));
            Assert.Contains("fired: Exit", Cmd("unit CloseWindowUnit Window_Name=Nope"));
            // The failed lookups above closed nothing; three frames are still active.
            Assert.Equal(3, WindowFrameController.Instance.ActiveWindowFrames.Count);
            Run("unit CloseWindowUnit Window_Name=ToolbarWindowExample");
            // Without Force_All, closing the toolbar window leaves it in place. With Force_All
            // set, the same command removes it.
            Assert.NotNull(Window<ToolbarWindowExample>());
            Run("unit CloseWindowUnit Window_Name=ToolbarWindowExample Force_All=true");
            Assert.Null(Window<ToolbarWindowExample>());
        }

        [Fact]
        public void ThemeUnitsSetAndReportTheActiveTheme()
        {
            Start();
            var controller = WindowFrameController.Instance;
            // Theme names match without regard to case: dark selects index 1, shown elsewhere as
            // Dark.
            Assert.Contains("Success = True", Cmd("unit SetThemeByNameUnit Theme_Name=dark"));
            Assert.Equal(1, controller.ActiveThemeIndex);
            Assert.Contains("Success = False", Cmd("unit SetThemeByNameUnit Theme_Name=Nope"));
            Assert.Contains("Success = True", Cmd("unit SetThemeByIndexUnit Theme_Index=2"));
            // With three themes the valid indices are 0 to 2, so index 3 fails.
            Assert.Contains("Success = False", Cmd("unit SetThemeByIndexUnit Theme_Index=3"));
            Assert.Contains("Theme Name = Light\nTheme Index = 2\nIs Default = False\nTotal Themes = 3", Cmd("unit GetActiveThemeInfoUnit"));
            // The default theme is index 0; the 0.1 wait comes before the check.
            Run("unit SetDefaultThemeUnit", "wait 0.1");
            Assert.Equal(0, controller.ActiveThemeIndex);
            Assert.Contains("Is Default = True", Cmd("unit GetActiveThemeInfoUnit"));
        }

        [Fact]
        public void TooltipAndMenuUnitsReportHideShowAndSelect()
        {
            Start();
            // A 0.05 show delay lets the 0.3 wait fully open the tooltip.
            PlayerPrefs.SetFloat("WFW_TOOLTIP_SHOWDELAY", 0.05f);
            Run("hover HotbarSettings", "wait 0.3");
            Assert.Contains("Is Open = True\nTarget Element = VisualElement #HotbarSettings", Cmd("unit GetTooltipStateUnit"));
            // An immediate hide clears both the open flag and the target at once, with no fade.
            Run("unit HideTooltipUnit Immediate=true");
            Assert.Contains("Is Open = False\nTarget Element = null", Cmd("unit GetTooltipStateUnit"));

            // Before any choice is made the unit reports -1. The underscore in Beta_Gamma comes
            // back as a space in the selected label.
            Assert.Contains("Selected Index = -1", Cmd("unit ShowContextMenuUnit Title=Pick Items=Alpha,Beta_Gamma"));
            Run("wait 0.1");
            // The second item reports index 1, so Selected Index counts from zero, and choosing it
            // closes the menu.
            Assert.Contains("event: ShowContextMenuUnit On Selected, Selected Label = Beta Gamma, Selected Index = 1", Cmd("click ContextMenuItem@2"));
            Assert.Null(Scene.Root.Q<WindowFrameContextMenu>());
            // With no title or items given, the unit still opens a menu, which
            // DismissContextMenuUnit then removes.
            Run("unit ShowContextMenuUnit", "wait 0.1");
            Assert.NotNull(Scene.Root.Q<WindowFrameContextMenu>());
            Run("unit DismissContextMenuUnit");
            Assert.Null(Scene.Root.Q<WindowFrameContextMenu>());
        }

        [Fact]
        public void EventUnitsAndBridgeFireOnOpenCloseAndThemeChange()
        {
            Start();
            var custom = CustomEvents();
            // The three event units are run before any action so that their triggers show up in
            // the later command output.
            Run("unit OnWindowAddedEventUnit", "unit OnWindowRemovedEventUnit", "unit OnThemeChangedEventUnit");
            Assert.Contains("event: OnWindowAddedEventUnit trigger, Window = window 'Example UXML Based Help', Title = Example UXML Based Help", Cmd("click HotbarHelp"));
            Assert.Contains("event: OnWindowRemovedEventUnit trigger, Window = window 'Example UXML Based Help'", Cmd("unit CloseWindowUnit Window_Name=" + Help));
            Assert.Contains("event: OnThemeChangedEventUnit trigger, Theme Index = 1, Theme Name = Dark", Cmd("unit SetThemeByIndexUnit Theme_Index=1"));
            // Alongside the event units, each open, close and theme change also raises one custom
            // event carrying one argument.
            Assert.Equal(new[] { "OnWindowOpened(Example UXML Based Help)#1", "OnWindowClosed(Example UXML Based Help)#1", "OnThemeChanged(Dark)#1" }, custom);

            // With the scripting host inactive, a theme change adds no custom event, so the count
            // stays at 3.
            Scene.ScriptingHost.SetActive(false);
            Run("unit SetThemeByIndexUnit Theme_Index=2");
            Assert.Equal(3, custom.Count);

            // With event nodes in two graphs, one graph stopping leaves the other listening.
            var other = new GameObject("OtherGraph");
            // For each event type, one node listens on OtherGraph, while a second one is started
            // and then stopped on the scripting host.
            foreach (var type in new[] { typeof(OnWindowAddedEventUnit), typeof(OnWindowRemovedEventUnit), typeof(OnThemeChangedEventUnit) })
            {
                StandInGraphRunner.StartListening(StandInGraphRunner.Define(type), other);
                var stopped = StandInGraphRunner.Define(type);
                StandInGraphRunner.StartListening(stopped, Scene.ScriptingHost);
                StandInGraphRunner.StopListening(stopped, Scene.ScriptingHost);
            }
            Assert.Contains("event: OnWindowAddedEventUnit trigger", Cmd("click HotbarHelp"));
            Assert.Contains("event: OnWindowRemovedEventUnit trigger", Cmd("unit CloseWindowUnit Window_Name=" + Help));
            Assert.Contains("event: OnThemeChangedEventUnit trigger, Theme Index = 1", Cmd("unit SetThemeByIndexUnit Theme_Index=1"));
        }

        [Fact]
        public void DemoRunnerActsThroughTheBridgeAndTriggersCustomEvents()
        {
            OpenWindows();
            var help = Window<UXMLBasedDemoWindow>();
            var custom = CustomEvents();
            // The demo logs the title it was given and hides that window.
            Assert.Contains("[VisualScriptingDemo] Triggering HideWindow for: 'Example UXML Based Help'", Cmd("send VisualScriptingDemo DemoHideWindow Example UXML Based Help"));
            Assert.False(help.visible);
            // Toggle also accepts the type name, and shows the window hidden above.
            Run("send VisualScriptingDemo DemoToggleWindow UXMLBasedDemoWindow");
            Assert.True(help.visible);
            // LIGHT in capitals still selects index 2.
            Run("send VisualScriptingDemo DemoSetTheme LIGHT");
            Assert.Equal(2, WindowFrameController.Instance.ActiveThemeIndex);
            // An unknown name changes nothing, and the reset returns to index 0. The list below
            // holds no entry for Nope, nor for the hide or toggle.
            Run("send VisualScriptingDemo DemoSetTheme Nope", "send VisualScriptingDemo DemoResetDefaultTheme");
            Assert.Equal(0, WindowFrameController.Instance.ActiveThemeIndex);
            // With no argument after Ping, the custom event is raised with a single empty
            // argument.
            Assert.Contains("with arg: ''", Cmd("send VisualScriptingDemo DemoTriggerCustomEvent Ping"));
            Assert.Equal(new[] { "OnThemeChanged(Light)#1", "OnThemeChanged(Default)#1", "Ping()#1" }, custom);

            // The bridge closes windows by title and raises OnWindowClosed, which lands last in
            // the list.
            Scene.Bridge.CloseWindow("Example UXML Based Help");
            Assert.Null(help.parent);
            Assert.Equal("OnWindowClosed(Example UXML Based Help)#1", custom[^1]);
        }
    }
}
