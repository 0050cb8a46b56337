/*
 * Checks what Start leaves in the scene: the controller singleton, default prefs, the tooltip, the
 * save file, and a hotbar styled with the default theme at the bottom centre of a 1920 by 1080
 * screen. Further tests cover opening windows from the hotbar, bringing them to the front, Hide,
 * Show and CloseWindow with Locked and forceAll, and how windows are placed again when
 * Screen.width changes. A second controller added to a running scene must be destroyed without
 * writing the save file.
 */
using System.IO;
using System.Linq;
using CALRERA.WindowFramework;
using CALRERA.WindowFramework.Demo;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace WindowFramework.Tests
{
    public class StartTests : SceneTest
    {
        [Fact]
        public void StartShowsTheHotbarAtTheBottomCentreWithTheDefaultTheme()
        {
            Start();
            var controller = WindowFrameController.Instance;
            Assert.Same(Scene.Controller, controller);
            // The float is compared as a string, so the default show delay of 2 must print as "2";
            // the -1 fallbacks fail both checks if Start wrote nothing.
            Assert.Equal("2", PlayerPrefs.GetFloat("WFW_TOOLTIP_SHOWDELAY", -1).ToString());
            Assert.Equal(1, PlayerPrefs.GetInt("WFW_WINDOW_SNAPPING_ENABLED", -1));
            Assert.NotNull(Scene.Root.Q<WindowFrameTooltip>());
            Assert.True(File.Exists(Path.Combine(DataPath, "WindowFrameData.json")));
            Assert.DoesNotContain("Error:", Log.ToString());

            var hotbar = Window<ToolbarWindowExample>();
            var theme = Scene.ThemeData.Themes.Single(t => t.isDefault).themeStyleSheet;
            Assert.Contains(theme, Enumerable.Range(0, hotbar.styleSheets.count).Select(i => hotbar.styleSheets[i]));
            var bounds = hotbar.worldBound;
            // Centre x 960 is half the 1920 width and yMax 1080 is the bottom edge, each with a
            // tolerance of 1.
            Assert.Equal(960f, bounds.center.x, 1);
            Assert.Equal(1080f, bounds.yMax, 1);
            var slots = hotbar.Query(className: "demo-hotbar-slot").ToList();
            Assert.Equal(12, slots.Count);
            // Each slot must be the topmost element picked at its own centre, so nothing covers
            // it.
            foreach (var slot in slots) Assert.Same(slot, StandInInput.Pick(Scene.Panel, slot.worldBound.center));

            // A second controller (a scene loaded again) is destroyed and leaves the save file alone.
            var file = Path.Combine(DataPath, "WindowFrameData.json");
            var saved = File.ReadAllText(file);
            var second = new GameObject("WindowFramework");
            // The object is made inactive first so themeData is set before the component enables;
            // Unity runs neither Awake nor OnEnable on an inactive object.
            second.SetActive(false);
            second.AddComponent<UIDocument>();
            second.AddComponent<WindowFrameController>().themeData = Scene.ThemeData;
            second.SetActive(true);
            Input.Wait(0.1f);
            Assert.Same(controller, WindowFrameController.Instance);
            // The first controller stays the instance and the file text is unchanged.
            Assert.Equal(saved, File.ReadAllText(file));
        }

        [Fact]
        public void HotbarOpensEachWindowOnceAndActivatesIt()
        {
            Start();
            Run("click HotbarDemo", "wait 0.2");
            Assert.True(Window<InventoryWindowExample>().Active);
            Run("click HotbarHelp", "wait 0.2");
            Assert.True(Window<UXMLBasedDemoWindow>().Active);
            Run("click HotbarSettings", "wait 0.2");
            var settings = Window<WindowFrameSettingsView>();
            Assert.Equal("Window Framework Settings", settings.Title);
            // 610 = (1920 - 700) / 2 and 145 = (1080 - 790) / 2, so the window opens centred.
            Assert.Equal(new Rect(610, 145, 700, 790), settings.worldBound);
            Assert.True(settings.Active);

            // The first windowFrameTitle in the tree is the inventory's, so this click activates
            // the inventory.
            Run("click windowFrameTitle", "wait 0.2");
            Assert.True(Window<InventoryWindowExample>().Active);
            // Clicking the hotbar button again reactivates the open settings window instead of
            // opening a second one.
            Run("click HotbarSettings", "wait 0.2");
            Assert.Single(Scene.Root.Query<WindowFrameSettingsView>().ToList());
            Assert.True(settings.Active);
            Assert.False(Window<InventoryWindowExample>().Active);
        }

        [Fact]
        public void ClickingAWindowBehindAnotherBringsItToTheFront()
        {
            Start();
            Run("click HotbarHelp", "wait 0.2", "click HotbarSettings", "wait 0.2");
            var help = Window<UXMLBasedDemoWindow>();
            var settings = Window<WindowFrameSettingsView>();
            Assert.True(settings.Active);
            // Opened later, settings sits after help among the root's children and so draws above
            // it.
            Assert.True(Scene.Root.IndexOf(settings) > Scene.Root.IndexOf(help));

            // The help window shows past the settings window's left edge, below its menu.
            Input.Press(new Vector2(help.worldBound.x + 20, help.worldBound.yMax - 50), 0);
            Input.Release(0);
            Input.Wait(0.2f);
            Assert.True(help.Active);
            Assert.False(settings.Active);
            Assert.True(Scene.Root.IndexOf(help) > Scene.Root.IndexOf(settings));
            // Bringing help forward moves it past settings while the hotbar stays below both.
            Assert.True(Scene.Root.IndexOf(Window<ToolbarWindowExample>()) < Scene.Root.IndexOf(settings));
        }

        [Fact]
        public void CloseRespectsAllowCloseAndLockUnlessForced()
        {
            Start();
            Run("click HotbarSettings", "wait 0.2");
            var settings = Window<WindowFrameSettingsView>();
            settings.Hide();
            Input.Wait(0.1f);
            // Hide and Show switch display between None and Flex; the waits let the resolved style
            // update.
            Assert.Equal(DisplayStyle.None, settings.resolvedStyle.display);
            settings.Show();
            Input.Wait(0.1f);
            Assert.Equal(DisplayStyle.Flex, settings.resolvedStyle.display);

            var hotbar = Window<ToolbarWindowExample>();
            // The hotbar stays on its panel after a plain CloseWindow.
            hotbar.CloseWindow();
            Assert.NotNull(hotbar.panel);
            settings.Locked = true;
            // A locked window ignores CloseWindow until forceAll is passed.
            settings.CloseWindow();
            Assert.NotNull(settings.panel);
            settings.CloseWindow(forceAll: true);
            Assert.Null(settings.panel);
        }

        [Fact]
        public void LockedHotbarReturnsToItsStartPositionAndWindowsStayOnScreen()
        {
            Start();
            var hotbar = Window<ToolbarWindowExample>();
            hotbar.style.left = 10;
            hotbar.style.top = 10;
            Input.Wait(0.2f);
            // The hotbar was moved to (10, 10); after the width changes to 1600 it is back at the
            // bottom centre, x = 800.
            Screen.width = 1600;
            Input.Wait(0.2f);
            Assert.Equal(800f, hotbar.worldBound.center.x, 1);
            Assert.Equal(1080f, hotbar.worldBound.yMax, 1);

            Run("click HotbarSettings", "wait 0.2");
            var settings = Window<WindowFrameSettingsView>();
            settings.style.left = 1500;
            Input.Wait(0.2f);
            // Settings at left 1500 and 700 wide ends at 2200; on a 1700 wide screen it is moved
            // so its right edge is at 1700.
            Screen.width = 1700;
            Input.Wait(0.2f);
            Assert.Equal(1700f, settings.worldBound.xMax, 1);
            // Puts the width back to 1920, the size the other position asserts are written for.
            Screen.width = 1920;
        }
    }
}
