/*
 * Drives the demo's help, toolbar and inventory windows with text commands against a freshly built
 * scene, then checks the elements, log output and stored window records that result. Each test
 * calls the base class Start first and reads state back through Find, Window and the captured Log.
 * Commands run in the order given, so a help page must be opened before its buttons can be found.
 * A wait after a click gives the window or page time to open and lay out before it is queried.
 */
using System.Linq;
using CALRERA.WindowFramework;
using CALRERA.WindowFramework.Demo;
using UnityEngine.UIElements;
using Xunit;

namespace WindowFramework.Tests
{
    public class DemoWindowTests : SceneTest
    {
        /// <summary>
        /// Text of the scripting page's output label; the scripting test compares it right after
        /// each button, expecting only the line that the latest action wrote.
        /// </summary>
        private string LogLine => ((Label)Find("VsLogOutputLabel")).text;

        [Fact]
        public void HelpMenuRowsLoadAFreshPageWithItsBindings()
        {
            Start();
            Run("click HotbarHelp", "wait 0.3");
            var help = Window<UXMLBasedDemoWindow>();
            // Labels are read in visual tree order, so the expected array checks both the row
            // titles and their order.
            var rows = Find("helpMenu").Query<Label>().ToList().Select(l => l.text);
            Assert.Equal(new[] { "Welcome", "Context Menus", "Modals", "Visual Scripting" }, rows);
            // Keeps the first Welcome page instance so the test can later show that going back to
            // Welcome builds a new page.
            var welcome = help.Q<TemplateContainer>();
            Run("click LaunchThemeStudioButton");
            Assert.Contains("Theme Studio 2.0 is an Editor-time", Log.ToString());

            // The @n suffix picks a match by one-based position, while SelectedPage is zero-based:
            // @2 is Context Menus, reported as page 1.
            Run("click .help-menu-item@2", "wait 0.1");
            Assert.Equal(1, help.SelectedPage);
            // The Welcome page's button is no longer in the window, so switching pages removes the
            // old page's content.
            Assert.Null(help.Q("LaunchThemeStudioButton"));
            // The trailing "right" makes the click use the secondary mouse button, which opens the
            // icon's context menu.
            Run("click RightClickIcon right", "wait 0.2", "click ContextMenuItem", "wait 0.2");
            Assert.Contains("Equip Pickaxe Clicked", Log.ToString());

            Run("click .help-menu-item@1", "wait 0.1");
            // Going back to Welcome must give a different TemplateContainer with its button
            // present, and the scroll view must hold one child, so earlier pages do not pile up.
            var again = Find("helpContentScrollView").Q<TemplateContainer>();
            Assert.NotSame(welcome, again);
            Assert.NotNull(again.Q("LaunchThemeStudioButton"));
            Assert.Single(Find("helpContentScrollView").contentContainer.Children());
        }

        [Fact]
        public void ModalPageButtonsShowTheirCards()
        {
            Start();
            // Menu row @3 is the Modals page, and its queue example shows the Welcome card first.
            Run("click HotbarHelp", "wait 0.3", "click .help-menu-item@3", "wait 0.1", "click ShowModalQueueExample", "wait 0.5");
            Assert.Equal("Welcome", Scene.Root.Q<CardElement>().Title);
            // Closing every modal through the controller clears the queued cards, so the next
            // Q<CardElement> finds only the large example's card.
            Scene.Controller.CloseAllModals();
            Run("wait 0.5", "click ShowLargeModalExample", "wait 0.5");
            var card = Scene.Root.Q<CardElement>();
            Assert.Equal("Required scrolling form", card.Title);
            // Only labels whose text starts with the form prefix are counted; the large example
            // must contain exactly 80 of them.
            Assert.Equal(80, card.Body.Query<Label>().ToList().Count(l => l.text.StartsWith("Form content line")));
        }

        [Fact]
        public void ScriptingPageButtonsActAndWriteTheirLine()
        {
            Start();
            Run("click HotbarHelp", "wait 0.3", "click .help-menu-item@4", "wait 0.1");
            Run("click VsOpenSampleGraphButton");
            Assert.StartsWith("[ScriptGraphAsset] Sample graph", LogLine);
            Run("click VsQueryStateBtn");
            // The expected line fixes the help window's title, visibility, position and size, so
            // moving or resizing that window earlier in this test would break the match.
            Assert.StartsWith("[GetWindowStateUnit] Title: 'Example UXML Based Help', Visible: True, Pos: (510, 275), Size: 900x530", LogLine);
            Run("click VsThemeDarkBtn", "wait 0.1");
            // The Dark button selects theme index 1, and Reset returns to index 0. The Light step
            // is checked only through its log line.
            Assert.Equal(1, Scene.ThemeData.ActiveThemeIndex);
            Assert.Equal("[SetThemeByNameUnit] Switched active theme to: 'Dark'", LogLine);
            Run("click VsThemeLightBtn", "wait 0.1");
            Assert.Equal("[SetThemeByNameUnit] Switched active theme to: 'Light'", LogLine);
            Run("click VsThemeResetBtn", "wait 0.1");
            Assert.Equal(0, Scene.ThemeData.ActiveThemeIndex);
            Assert.StartsWith("[SetDefaultThemeUnit]", LogLine);

            var hotbar = Window<ToolbarWindowExample>();
            // A frame that is open and laid out counts as shown, so the first toggle hides it.
            Run("click VsToggleDemoWindowBtn", "wait 0.1");
            Assert.Equal(DisplayStyle.None, hotbar.resolvedStyle.display);
            Assert.EndsWith("'Toolbar Example with locking and positioning' (Now: Hidden)", LogLine);
            Run("click VsToggleDemoWindowBtn", "wait 0.1");
            Assert.EndsWith("(Now: Visible)", LogLine);

            // This button opens a context menu titled by the scripting action, and choosing its
            // item writes the selected-action line.
            Run("click VsTriggerContextBtn", "wait 0.2");
            Assert.Equal("Visual Scripting Menu", ((Label)Find("ContextMenuTitleLabel")).text);
            Run("click ContextMenuItem", "wait 0.2");
            Assert.Equal("[ShowContextMenuUnit] Action 1 selected!", LogLine);

            Run("click VsOpenSettingsBtn", "wait 0.3");
            Assert.NotNull(Window<WindowFrameSettingsView>());
            Assert.Equal("[OpenSettingsWindowUnit] Executed: Settings window opened.", LogLine);
        }

        [Fact]
        public void InventorySlotsWrapAndReflowAndEachWindowKeepsItsOwnRecord()
        {
            Start();
            // Two clicks on the hotbar slot open two separate inventory windows.
            Run("click HotbarDemo", "wait 0.3", "click HotbarDemo", "wait 0.3");
            var windows = Scene.Root.Query<InventoryWindowExample>().ToList();
            Assert.Equal(2, windows.Count);
            Assert.NotEqual(windows[0].WindowId, windows[1].WindowId);
            // Counts rows as the number of distinct slot top edges, so a wider window that fits
            // more slots per row reports fewer rows.
            int Rows(VisualElement w) => w.Query("Slot").ToList().Select(s => s.worldBound.y).Distinct().Count();
            // 30 slots in 5 rows means 6 per row at the default size. After the window is widened
            // by 300, the same 30 slots fit in 3 rows of 10.
            Assert.Equal(30, windows[1].Query("Slot").ToList().Count);
            Assert.Equal(5, Rows(windows[1]));

            Input.Drag(windows[1].Q("windowFrameHeader"), 600, 300);
            // Dragging the bottom-right resize handle by (300, 0) changes only the width.
            Input.Drag(windows[1].Q("windowFrameResize_BottomRight"), 300, 0);
            Input.Drag(windows[0].Q("windowFrameHeader"), 100, 100);
            // The long wait lets the drags settle and the slots reflow before the rows are counted
            // again.
            Run("wait 2");
            Assert.Equal(3, Rows(windows[1]));
            Assert.Equal(5, Rows(windows[0]));
            // Each record key joins the full type name and the window id with "||", so each
            // inventory window keeps its own size and location.
            var records = windows.Select(w => Scene.Controller.GetWindowData(typeof(InventoryWindowExample) + "||" + w.WindowId)).ToList();
            Assert.Equal(new UnityEngine.Vector2(700, 320), records[1].size);
            Assert.Equal(new UnityEngine.Vector2(100, 100), records[0].location);
        }
    }
}
