/*
 * Checks dragging, snapping, locking, resizing, docking, fullscreen and closing of window frames
 * on a 1920 by 1080 screen, driving each through scripted pointer commands and asserting exact
 * world rectangles. Most tests use OpenSettings, which starts the scene and opens the settings
 * window at 610,145, sized 700 by 790. Menu opens the window's options menu with a right click and
 * clicks an item by its label text. The expected rectangles are derived from that start and from
 * the clamps the tests reveal.
 */
using System.Linq;
using CALRERA.WindowFramework;
using CALRERA.WindowFramework.Demo;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace WindowFramework.Tests
{
    public class WindowHandlingTests : SceneTest
    {
        private WindowFrameSettingsView OpenSettings()
        {
            Start();
            // The 0.3 wait lets the settings window settle at its starting rectangle before it is
            // returned.
            Run("click HotbarSettings", "wait 0.3");
            return Window<WindowFrameSettingsView>();
        }

        private void Menu(string item)
        {
            Run("click windowFrameOptionsMenu right", "wait 0.1");
            // Takes the last label with the given text among all context menu labels in the panel.
            var label = Scene.Panel.visualTree.Query<Label>("ContextMenuItemLabel").Where(l => l.text == item).Last();
            Input.Click(label, 0);
            Input.Wait(0.1f);
        }

        [Fact]
        public void DraggingTheHeaderMovesTheWindowWithinTheScreen()
        {
            var settings = OpenSettings();
            Run("drag windowFrameHeader 200 50", "wait 0.1");
            // 610 + 200 = 810 and 145 + 50 = 195; the size is unchanged.
            Assert.Equal(new Rect(810, 195, 700, 790), settings.worldBound);
            Run("drag windowFrameHeader 0 2000", "wait 0.1");
            // Dragging 2000 down is clamped so the bottom edge meets the screen: 1080 - 790 = 290.
            Assert.Equal(new Rect(810, 290, 700, 790), settings.worldBound);
        }

        // The other window is the help window at left 510; the screen edge is 0.
        [Theory]
        [InlineData(null, -607, 0)]
        [InlineData("SnapScreenToggle", -607, 3)]
        [InlineData(null, -97, 510)]
        [InlineData("SnapWindowsToggle", -97, 513)]
        [InlineData("SnappingEnabledToggle", -97, 513)]
        public void SnappingFollowsTheSettingsWindowsToggles(string toggle, float dx, float left)
        {
            Start();
            Run("click HotbarHelp", "wait 0.2", "click HotbarSettings", "wait 0.3");
            if (toggle != null) Run("click " + toggle, "wait 0.1");
            Run($"drag windowFrameHeader@2 {dx} 0", "wait 0.2");
            Assert.Equal(left, Window<WindowFrameSettingsView>().worldBound.x);
        }

        [Fact]
        public void LockedOrImmovableWindowsStayPut()
        {
            var settings = OpenSettings();
            var start = settings.worldBound;
            Menu("Lock");
            Assert.True(settings.Locked);
            // While locked, the header drag, the title double-click and the corner drag below all
            // leave the window unchanged.
            Run("drag windowFrameHeader 200 50", "wait 0.1", "dblclick windowFrameTitle", "wait 0.2");
            // The press lands 3 units inside the bottom-right corner, and the pointer is then
            // dragged outward.
            Input.Press(new Vector2(start.xMax - 3, start.yMax - 3), 0);
            Input.Move(new Vector2(start.xMax + 60, start.yMax - 60));
            Input.Release(0);
            Input.Wait(0.1f);
            Assert.Equal(start, settings.worldBound);
            Assert.False(settings.Fullscreen);

            Menu("Unlock");
            Assert.False(settings.Locked);
            // Even when unlocked, AllowMove false makes a header drag do nothing.
            settings.AllowMove = false;
            Run("drag windowFrameHeader 200 50", "wait 0.2");
            Assert.Equal(start, settings.worldBound);
        }

        [Fact]
        public void EachHandleAndTheFooterGripResizeWithinMinAndScreen()
        {
            var settings = OpenSettings();
            (string handle, float dx, float dy, Rect after)[] steps =
            {
                ("windowFrameResize_Top", 30, 40, new Rect(610, 185, 700, 750)),
                ("windowFrameResize_Bottom", 30, 40, new Rect(610, 185, 700, 790)),
                ("windowFrameResize_Left", 30, 40, new Rect(640, 185, 670, 790)),
                ("windowFrameResize_Right", 30, 40, new Rect(640, 185, 700, 790)),
                ("windowFrameResize_TopLeft", 30, 40, new Rect(670, 225, 670, 750)),
                ("windowFrameResize_TopRight", 30, 40, new Rect(670, 265, 700, 710)),
                ("windowFrameResize_BottomLeft", 30, 40, new Rect(700, 265, 670, 750)),
                ("windowFrameResize_BottomRight", 30, 40, new Rect(700, 265, 700, 790)),
                ("windowFrameResizeArea", -30, -40, new Rect(700, 265, 670, 750)),
                ("windowFrameResizeArea", -3000, -3000, new Rect(700, 265, 400, 400)),
                ("windowFrameResizeArea", 3000, 3000, new Rect(700, 265, 1220, 815)),
                ("windowFrameResize_Left", 3000, 0, new Rect(1520, 265, 400, 815)),
            };
            foreach (var (handle, dx, dy, after) in steps)
            {
                Run($"drag {handle} {dx} {dy}", "wait 0.1");
                Assert.Equal(after, settings.worldBound);
            }
        }

        [Fact]
        public void DraggingToAScreenEdgeDocksToThatHalfAndDraggingAwayUndocks()
        {
            var settings = OpenSettings();
            Run("press windowFrameHeader", "move 5 500");
            // Moving the pointer to x 5 shows a ghost covering the left half, 960 by 1080, before
            // release.
            Assert.Equal(new Rect(0, 0, 960, 1080), Find("WindowDockPreviewGhost").worldBound);
            Run("release", "wait 0.1");
            Assert.Equal(WindowDockState.LeftHalf, settings.DockState);
            Assert.Equal(new Rect(0, 0, 960, 1080), settings.worldBound);
            // On release the window takes the half's rectangle and the ghost is removed.
            Assert.Null(Scene.Root.Q("WindowDockPreviewGhost"));

            Run("drag windowFrameHeader 400 100", "wait 0.2");
            Assert.Equal(WindowDockState.Floating, settings.DockState);
            // Dragging away undocks the window and brings back its 700 by 790 size.
            Assert.Equal(new Vector2(700, 790), settings.worldBound.size);

            // The click turns docking off, so the same move shows no ghost and the window stays
            // floating at its own size.
            Run("click DockingEnabledToggle", "wait 0.1", "press windowFrameHeader", "move 5 500");
            Assert.Null(Scene.Root.Q("WindowDockPreviewGhost"));
            Run("release", "wait 0.1");
            Assert.Equal(WindowDockState.Floating, settings.DockState);
            Assert.Equal(new Vector2(700, 790), settings.worldBound.size);
        }

        [Fact]
        public void OptionsMenuAndHeaderDoubleClickToggleFullscreenAndClose()
        {
            var settings = OpenSettings();
            var start = settings.worldBound;
            Menu("Fullscreen");
            Assert.Equal(new Rect(0, 0, 1920, 1080), settings.worldBound);
            // In fullscreen the resize handles are hidden.
            Assert.Equal(DisplayStyle.None, settings.Q("windowFrameResize_Right").resolvedStyle.display);
            Menu("Restore");
            Assert.False(settings.Fullscreen);
            Assert.Equal(start, settings.worldBound);

            Run("dblclick windowFrameTitle", "wait 0.2");
            Assert.True(settings.Fullscreen);
            Assert.Equal(new Rect(0, 0, 1920, 1080), settings.worldBound);
            // Dragging the header tears it out at its former size, centred under the pointer.
            Run("drag windowFrameHeader 0 200", "wait 0.1");
            Assert.False(settings.Fullscreen);
            Assert.Equal(new Rect(610, 200, 700, 790), settings.worldBound);

            Menu("Close");
            // Closing detaches the window from its panel. Setting LockedFullscreen afterward still
            // makes Fullscreen report true.
            Assert.Null(settings.panel);
            settings.LockedFullscreen = true;
            Assert.True(settings.Fullscreen);
        }

        [Fact]
        public void RestoreGivesBackTheSizeFromTheStylesheet()
        {
            Start();
            Run("click HotbarDemo", "wait 0.3");
            var inventory = Window<InventoryWindowExample>();
            Menu("Fullscreen");
            Menu("Restore");
            // The inventory window returns to 400 by 320 after fullscreen and restore.
            Assert.Equal(new Vector2(400, 320), inventory.worldBound.size);
        }
    }
}
