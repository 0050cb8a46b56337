/*
 * Checks the telemetry log lines, the Addressables data helper, and three manipulators on plain
 * elements. Telemetry lines are read back from the captured Log from a character offset, so each
 * block sees only lines written after its mark. The data helper tests load by label from the
 * registered catalog, check that results stay cached until the handle is released, and that an
 * unknown label or a failed load gives an empty list and a logged message. The last tests drive
 * IconDragger, DoubleClickActivator and ClickDetector with pointer input.
 */
using System;
using System.Linq;
using CALRERA.WindowFramework;
using CALRERA.WindowFramework.Demo;
using CALRERA.WindowFramework.Experimental;
using CALRERA.WindowFramework.Telemetry;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UIElements;
using Xunit;

namespace WindowFramework.Tests
{
    public class TelemetryAndExtrasTests : SceneTest
    {
        /// <summary>
        /// Returns the event names of telemetry lines after the offset: for "[WFW-TELEM:UI_CLICK]
        /// ..." the name runs from index 11, just past the 11-character prefix, to the first ']',
        /// giving "UI_CLICK".
        /// </summary>
        private string[] TelemetrySince(int mark) => Log.ToString().Substring(mark).Split('\n')
            .Where(l => l.StartsWith("[WFW-TELEM:")).Select(l => l.Substring(11, l.IndexOf(']') - 11)).ToArray();

        [Fact]
        public void TelemetryLogsStartupAndTheUsersActionsFilteredByChannelAndNoneWhenOff()
        {
            Start(telemetry: true);
            // Each step triggers an event checked below: resizing, dragging the header far enough
            // left to snap, hovering long enough for a tooltip, a context menu, a modal and a
            // theme button.
            Run("click HotbarHelp", "wait 0.3", "drag windowFrameResize_BottomRight -50 -50", "drag windowFrameHeader -505 0",
                "hover LaunchThemeStudioButton", "wait 2.5", "click .help-menu-item@2", "wait 0.1", "click RightClickIcon right", "wait 0.2",
                "click .help-menu-item@3", "wait 0.1", "click ShowLargeModalExample", "wait 0.5");
            Scene.Controller.CloseAllModals();
            Run("wait 0.5", "click .help-menu-item@4", "wait 0.1", "click VsThemeDarkBtn", "wait 0.2");
            var lines = TelemetrySince(0);
            foreach (var name in new[] { "STARTUP_CONTROLLER_START", "UI_CLICK", "RESIZE_START", "RESIZE_DRAG", "SNAP_MAGNETIC",
                "TOOLTIP_SHOW_BEGIN", "CONTEXT_SHOW", "MODAL_PRESENT_BEGIN", "MODAL_CARDS_CLEAR" })
                Assert.True(lines.Contains(name), name);
            // The sheet event is checked on the full line, since its payload names the applied
            // sheet.
            Assert.Contains(Log.ToString().Split('\n'), l => l.StartsWith("[WFW-TELEM:WINDOW_SHEET_ADDED]") && l.Contains("\"sheet\":\"WFW-DarkTheme\""));

            // With only the ContextMenu channel on, the resize drag logs nothing and every name
            // left starts with CONTEXT.
            WindowFrameTelemetry.ActiveChannels = TelemetryChannel.ContextMenu;
            int mark = Log.ToString().Length;
            Run("click .help-menu-item@2", "wait 0.1", "click RightClickIcon right", "wait 0.2", "drag windowFrameResize_BottomRight -20 -20");
            Assert.Contains("CONTEXT_SHOW", TelemetrySince(mark));
            Assert.All(TelemetrySince(mark), n => Assert.StartsWith("CONTEXT", n));

            // Turning the controller's debug flag off silences telemetry even with all channels
            // active.
            Scene.Controller.DebugTelemetryEnabled = false;
            WindowFrameTelemetry.ActiveChannels = TelemetryChannel.All;
            mark = Log.ToString().Length;
            Run("key Escape", "click HotbarDemo", "wait 0.3", "drag windowFrameHeader 50 50", "wait 0.2");
            Assert.Empty(TelemetrySince(mark));
        }

        [Fact]
        public void DataHelperLoadsByLabelFromTheHostsCatalogAndCachesUntilReleased()
        {
            Start();
            // Loading the theme data through Addressables returns the scene's own asset; release
            // keys take the form "load_" + label + "_" + type name.
            Assert.Same(Scene.ThemeData, WindowFrameworkDataHelper.LoadAddressablesThemeDataAsync().GetAwaiter().GetResult());
            WindowFrameworkDataHelper.ReleaseHandle("load_ACTIVE_THEME_DATA_WindowFrameThemeData");

            // A fresh label per run keeps earlier loads from sharing a cache entry.
            string label = "icons-" + Guid.NewGuid().ToString("N");
            var first = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            Addressables.StandInCatalog.Register(label, first);
            Assert.Equal(new[] { first }, WindowFrameworkDataHelper.LoadAssetsByLabelAsync<Texture2D>(label).GetAwaiter().GetResult());
            Addressables.StandInCatalog.Register(label, new Texture2D(2, 2, TextureFormat.RGBA32, false));
            // A second asset is registered, but the cached result still holds one, while the
            // synchronous count reads the catalog and sees 2.
            Assert.Single(WindowFrameworkDataHelper.LoadAssetsByLabelAsync<Texture2D>(label).GetAwaiter().GetResult());
            Assert.Equal(2, WindowFrameworkDataHelper.GetAssetCountByLabelSync(label));
            WindowFrameworkDataHelper.ReleaseHandle("load_" + label + "_Texture2D");
            // After release, the next load reads the catalog again and finds both.
            Assert.Equal(2, WindowFrameworkDataHelper.LoadAssetsByLabelAsync<Texture2D>(label).GetAwaiter().GetResult().Count);
            WindowFrameworkDataHelper.ReleaseHandle("load_" + label + "_Texture2D");
        }

        [Fact]
        public void DataHelperGivesAnEmptyListForAnUnknownLabelOrAFailedLoad()
        {
            Start();
            string label = "gone-" + Guid.NewGuid().ToString("N");
            Assert.Empty(WindowFrameworkDataHelper.LoadAssetsByLabelAsync<Texture2D>(label).GetAwaiter().GetResult());
            Assert.Equal(0, WindowFrameworkDataHelper.GetAssetCountByLabelSync(label));
            // An unknown label returns an empty list and a count of 0, and logs a message naming
            // the label.
            Assert.Contains("No Addressables locations found for configured label '" + label + "'", Log.ToString());

            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            Addressables.StandInCatalog.Register(label, texture);
            // The registered texture is destroyed before loading, so the load fails and again
            // yields an empty list.
            UnityEngine.Object.DestroyImmediate(texture);
            Assert.Empty(WindowFrameworkDataHelper.LoadAssetsByLabelAsync<Texture2D>(label).GetAwaiter().GetResult());
            Assert.Contains("Failed to load assets with label '" + label + "'", Log.ToString());
        }

        private VisualElement Box(VisualElement parent, float left, float top, float size)
        {
            // Absolute position places the square at left and top inside its parent.
            var box = new VisualElement { style = { position = Position.Absolute, left = left, top = top, width = size, height = size } };
            parent.Add(box);
            return box;
        }

        [Fact]
        public void IconDraggerDropsTheIconIntoTheWindowItIsReleasedOverOrBack()
        {
            Start();
            Run("click HotbarDemo", "wait 0.3");
            var dragArea = Box(Scene.Root, 0, 0, 0);
            dragArea.name = "dragArea";
            // A zero-size, hidden element named dragArea; the test checks it is hidden again after
            // a drag.
            dragArea.style.display = DisplayStyle.None;
            var shelf = Box(Scene.Root, 800, 500, 100);
            var icon = Box(shelf, 10, 10, 32);
            icon.AddManipulator(new IconDragger(Scene.Root));
            Run("wait 0.1");

            // Pressed elsewhere and released over the icon: no drop.
            Input.Press(new Vector2(1800, 200), 0);
            Input.Move(icon.worldBound.center);
            Input.Release(0);
            // The shelf at (800, 500) plus the icon's (10, 10) offset gives the 810, 510 rect; a
            // press that starts off the icon does not move it.
            Assert.Equal(new Rect(810, 510, 32, 32), icon.worldBound);

            // Dropped 300 px up, over no window, the icon goes back to the shelf at its old rect.
            Input.Drag(icon, 0, -300);
            Run("wait 0.1");
            Assert.Same(shelf, icon.parent);
            Assert.Equal(new Rect(810, 510, 32, 32), icon.worldBound);
            Assert.Equal(DisplayStyle.None, dragArea.resolvedStyle.display);

            // Moving the centre (826, 526) by (-650, -400) to (176, 126) releases it over the
            // inventory window, which becomes its ancestor.
            Input.Drag(icon, -650, -400);
            Assert.Same(Window<InventoryWindowExample>(), icon.GetFirstAncestorOfType<WindowFrame>());
        }

        [Fact]
        public void DoubleClickActivatorActsOnADoubleRightClickOnly()
        {
            Start();
            var box = Box(Scene.Root, 900, 400, 50);
            box.AddManipulator(new DoubleClickActivator());
            Run("wait 0.1");
            Input.Click(box, 1);
            Input.Click(box, 0);
            Input.Click(box, 0);
            // Left clicks and a single right click leave the inline background unset.
            Assert.Equal(StyleKeyword.Null, box.style.backgroundColor.keyword);
            Input.Click(box, 1);
            Input.Click(box, 1);
            // Two right clicks set an opaque inline background.
            Assert.Equal(1f, box.resolvedStyle.backgroundColor.a);
            Assert.NotEqual(StyleKeyword.Null, box.style.backgroundColor.keyword);
        }

        [Fact]
        public void ClickDetectorLogsThePrimaryClicksOfItsDescendants()
        {
            Start();
            var detector = new ClickDetector { style = { position = Position.Absolute, left = 900, top = 400, width = 100, height = 100 } };
            Scene.Root.Add(detector);
            var child = Box(detector, 10, 10, 40);
            Run("wait 0.1");
            Input.Click(child, 1);
            // A secondary click on a child logs nothing; a primary click is logged from start to
            // completion.
            Assert.DoesNotContain("click sequence", Log.ToString());
            Input.Click(child, 0);
            Assert.Contains("Starting click sequence", Log.ToString());
            Assert.Contains("Completed click", Log.ToString());
        }
    }
}
