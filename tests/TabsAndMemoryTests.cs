/*
 * Covers tab docking and window memory. Dropping a window's title on another window's header makes
 * it a tab: the dropped window leaves the panel and its content moves into the host. Tabs can be
 * switched, torn off by dragging, or popped out with their close button. Moved or resized windows
 * are recorded by the controller after they rest, keyed by type, parent object id and window id,
 * written to the save file and reopened with their docked tabs after a restart; with memory off on
 * the window or the controller nothing is recorded.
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
    public class TabsAndMemoryTests : SceneTest
    {
        UXMLBasedDemoWindow Help => Window<UXMLBasedDemoWindow>();
        /// <summary>
        /// Counts elements named "Slot"; one inventory holds 30, so the count shows whose content a
        /// window is showing.
        /// </summary>
        static int Slots(VisualElement e) => e.Query("Slot").ToList().Count;
        /// <summary>
        /// Joins type, parent object id and window id with "|", the key form GetWindowData is
        /// looked up by.
        /// </summary>
        static string Key(WindowFrame w) => w.GetType() + "|" + w.ParentObjectId + "|" + w.WindowId;

        // The record saved once the window has rested a second (polled, as the save runs on a timer).
        WindowFrameData Saved(WindowFrame w)
        {
            WindowFrameData data = null;
            // Polls up to 30 times at 0.1 seconds, about 3 seconds, and returns null if no record
            // appears.
            for (int i = 0; i < 30 && (data = Scene.Controller.GetWindowData(Key(w))) == null; i++) Input.Wait(0.1f);
            return data;
        }

        // Help window at the centre, then an inventory (top left) whose title is dropped on the help header.
        InventoryWindowExample DockInventoryIntoHelp()
        {
            // Help is opened only once, so a second call docks another inventory into the same
            // window.
            if (Help == null) Run("click HotbarHelp", "wait 0.2");
            Run("click HotbarDemo", "wait 0.3");
            // Last picks the newest inventory, the one just opened.
            var inventory = Scene.Root.Query<InventoryWindowExample>().Last();
            // Moves the title so it lands 100 px right of and 10 px below the help window's
            // top-left corner, on its header.
            Input.Drag(inventory.Q("windowFrameTitle"), Help.worldBound.x + 100 - inventory.worldBound.x, Help.worldBound.y + 10 - inventory.worldBound.y);
            Input.Wait(0.1f);
            return inventory;
        }

        [Fact]
        public void DroppingOnAHeaderDocksAsTabThatSwitchesTearsOffAndCollapses()
        {
            Start();
            var inventory = DockInventoryIntoHelp();
            // Once docked, the inventory is off any panel; its 30 slots now show inside help,
            // whose title is the inventory's because the new tab is active.
            Assert.Null(inventory.panel);
            var tabs = Help.Query("windowTabItem").ToList();
            Assert.Equal(2, tabs.Count);
            // Tabs stand in a row, each close button beside its label.
            Assert.Equal((tabs[0].worldBound.y, tabs[0].worldBound.xMax), (tabs[1].worldBound.y, tabs[1].worldBound.x));
            Assert.Equal(tabs[0].Q<Label>().worldBound.xMax, tabs[0].Q<Button>().worldBound.x);
            Assert.Equal("Window Title", Help.Q<Label>("windowFrameTitle").text);
            Assert.Equal(30, Slots(Help));

            // Tab labels count from 1, so @1 is the help window's own tab at ActiveTabIndex 0, and
            // the inventory tab's content is hidden.
            Run("click windowTabTitleLabel@1", "wait 0.1");
            Assert.Equal(0, Help.ActiveTabIndex);
            Assert.Equal("Example UXML Based Help", Help.Q<Label>("windowFrameTitle").text);
            Assert.Equal(DisplayStyle.None, Help.NestedTabs[1].Content.resolvedStyle.display);

            // Torn off by the move past the threshold, the window comes out centred under the pointer.
            var tab = Find("windowTabTitleLabel@2").worldBound.center;
            var dropped = tab + new Vector2(0, 300);
            Input.Press(tab, 0);
            // The move alone, before release, already takes the window out and places it: with the
            // pointer at dropped, left = dropped.x - 200 and top = dropped.y - 15.
            StandInInput.PointerMove(Scene.Panel, dropped);
            Assert.Equal((dropped.x - 200, dropped.y - 15), (inventory.style.left.value.value, inventory.style.top.value.value));
            Input.Move(dropped);
            Input.Release(0);
            Input.Wait(0.1f);
            Assert.Same(Scene.Root, inventory.parent);
            Assert.Equal(30, Slots(inventory));
            // With the only other tab gone, help has no tabs, its tab bar is hidden and no slots
            // remain in it.
            Assert.Empty(Help.NestedTabs);
            Assert.Equal(DisplayStyle.None, Help.Q("windowFrameTabBar").resolvedStyle.display);
            Assert.Equal(0, Slots(Help));
        }

        [Fact]
        public void TearingTheHostTabOffThreeTakesTheOthersContentAlongAndCloseButtonPopsOut()
        {
            Start();
            var first = DockInventoryIntoHelp();
            var second = DockInventoryIntoHelp();
            Assert.Equal(3, Help.NestedTabs.Count);

            // Dragging the host's own tab 300 px down tears help off; the first inventory becomes
            // host of the remaining two tabs and shows both inventories' content, 30 slots each.
            Run("drag windowTabTitleLabel@1 0 300", "wait 0.1");
            Assert.Empty(Help.NestedTabs);
            Assert.Equal(0, Slots(Help));
            Assert.Same(Scene.Root, first.parent);
            Assert.Equal(2, first.NestedTabs.Count);
            Assert.Equal(30, Slots(first.NestedTabs[1].Content));
            Assert.Equal(30, Slots(first.NestedTabs[0].Content));

            // The second close button belongs to the second inventory's tab; clicking it pops that
            // window back onto the root with its content.
            Input.Click(first.Query("windowTabCloseButton").AtIndex(1), 0);
            Input.Wait(0.1f);
            Assert.Same(Scene.Root, second.parent);
            Assert.Equal(30, Slots(second));
            Assert.Empty(first.NestedTabs);
            Assert.Equal(30, Slots(first));
        }

        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void TabDockingOffOrNotAllowedLeavesTheWindowFloating(bool preference, bool allowed)
        {
            Start();
            // The preference is set after Start, and the drop must still follow it.
            PlayerPrefs.SetInt("WFW_WINDOW_TAB_DOCKING_ENABLED", preference ? 1 : 0);
            Run("click HotbarHelp", "wait 0.2");
            Help.AllowTabDocking = allowed;
            var inventory = DockInventoryIntoHelp();
            Assert.Same(Scene.Root, inventory.parent);
            Assert.Empty(Help.NestedTabs);
        }

        [Fact]
        public void AMovedAndResizedWindowIsSavedAfterRestAndRestoredOnReopenAndRestart()
        {
            Start();
            // Move, then resize; the 1 second wait is the rest after which the record is saved.
            Run("click HotbarDemo", "wait 0.3", "drag windowFrameTitle 200 150", "drag windowFrameResizeArea 100 50", "wait 1");
            var inventory = Window<InventoryWindowExample>();
            var rect = inventory.worldBound;
            var data = Saved(inventory);
            // The record holds the on-screen position and size, and full opacity.
            Assert.Equal(rect.position, data.location);
            Assert.Equal(rect.size, data.size);
            Assert.Equal(1f, data.opacity);

            Restart();
            Assert.Contains(inventory.WindowId, File.ReadAllText(Path.Combine(DataPath, "WindowFrameData.json")));
            // ReopenWindows rebuilds the recorded window with the same id, rect, visibility and
            // opacity.
            Scene.Controller.ReopenWindows(0);
            Input.Wait(0.2f);
            var restored = Window<InventoryWindowExample>();
            Assert.Equal(inventory.WindowId, restored.WindowId);
            Assert.Equal(rect, restored.worldBound);
            Assert.True(restored.visible);
            Assert.Equal(1f, restored.resolvedStyle.opacity);

            // Closing it and opening one with the same id puts it back too.
            restored.CloseWindow();
            Input.Wait(0.1f);
            // Closing keeps the record but marks it not open; a new window given the same id then
            // takes the recorded rect.
            Assert.False(Scene.Controller.GetWindowData(Key(restored)).wasOpen);
            WindowFrameController.AddElement(new InventoryWindowExample { WindowId = inventory.WindowId });
            Input.Wait(0.2f);
            Assert.Equal(rect, Window<InventoryWindowExample>().worldBound);
        }

        [Fact]
        public void ReopenWindowsRedocksRecordedTabs()
        {
            Start();
            // Two inventories; the second title (@2) dragged by (300, 10) lands on the first one's
            // header and docks.
            Run("click HotbarDemo", "wait 0.3", "click HotbarDemo", "wait 0.3", "drag windowFrameTitle@2 300 10", "wait 1");
            var host = Window<InventoryWindowExample>();
            var friend = (InventoryWindowExample)host.NestedTabs[1].SourceWindow;
            Assert.True(Saved(friend).wasOpen);
            // The host's record lists the docked tab by its key, and the tab's own record is
            // marked open.
            Assert.Equal(new[] { Key(friend) }, Scene.Controller.GetWindowData(Key(host)).dockedTabKeys);

            Restart();
            Scene.Controller.ReopenWindows(0);
            Input.Wait(0.2f);
            var windows = Scene.Root.Query<InventoryWindowExample>().ToList();
            Assert.Equal(host.WindowId, Assert.Single(windows).WindowId);
            Assert.Equal(friend.WindowId, windows[0].NestedTabs[1].SourceWindow.WindowId);
            // After reopening, only the host is a window and the friend is back as its second tab,
            // giving 60 slots, 30 from each.
            Assert.Equal(60, Slots(windows[0]));
        }

        [Fact]
        public void NothingIsRecordedWhenWindowOrControllerMemoryIsOff()
        {
            Start();
            Run("click HotbarHelp", "wait 0.2", "drag windowFrameTitle 50 50", "wait 1.3");
            // The help window gets no record even after resting 1.3 seconds.
            Assert.Null(Scene.Controller.GetWindowData(Key(Help)));

            Scene.Controller.MemoryEnabled = false;
            Run("click HotbarDemo", "wait 0.3", "drag windowFrameTitle@2 50 50", "wait 1.3");
            // With controller memory off, the inventory is not recorded either.
            Assert.False(Scene.Controller.WindowFrameSettingsData.ContainsKey(Key(Window<InventoryWindowExample>())));
        }
    }
}
