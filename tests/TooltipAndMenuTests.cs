/*
 * Drives the tooltip and context menu of the window framework through a test scene, using scripted
 * pointer and key commands with timed waits, and asserts on placement, fading, dismissal and item
 * state. Each test calls StartFast first. It starts the scene and then shortens the tooltip and
 * menu timings kept in PlayerPrefs, so each test's waits line up with those delays. Tip reads the
 * controller's one shared tooltip. Menu looks up whatever context menu sits under the scene root
 * at that moment, so a null Menu means no menu is open. Items and ClickItem read and operate the
 * open menu through its labels.
 */
using System.Linq;
using CALRERA.WindowFramework;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace WindowFramework.Tests
{
    public class TooltipAndMenuTests : SceneTest
    {
        const string Studio = "LaunchThemeStudioButton";
        /// <summary>
        /// Static, because the tooltip is reached through the controller rather than through this
        /// test instance.
        /// </summary>
        static WindowFrameTooltip Tip => WindowFrameController.WindowFrameTooltip;
        /// <summary>
        /// Re-queried on each access; Q returns null once the menu has left the tree, which is how
        /// the tests assert a dismissal.
        /// </summary>
        WindowFrameContextMenu Menu => Scene.Root.Q<WindowFrameContextMenu>();

        /// <summary>
        /// Tests that pass no argument use fade type 2; the fade test passes a TooltipFadeType cast
        /// to int instead.
        /// </summary>
        void StartFast(int fadeType = 2)
        {
            Start();
            // These values are written after Start, and the waits below are sized to them: a 0.1
            // show delay, a 0.1 fade delay plus a 0.5 fade, and a 0.2 menu delay plus a 0.2 menu
            // fade.
            PlayerPrefs.SetFloat("WFW_TOOLTIP_SHOWDELAY", 0.1f);
            PlayerPrefs.SetFloat("WFW_TOOLTIP_FADEDELAY", 0.1f);
            PlayerPrefs.SetFloat("WFW_TOOLTIP_FADETIME", 0.5f);
            PlayerPrefs.SetInt("WFW_TOOLTIP_FADETYPE", fadeType);
            PlayerPrefs.SetFloat("WFW_CONTEXTMENU_FADEDELAY", 0.2f);
            PlayerPrefs.SetFloat("WFW_CONTEXTMENU_FADETIME", 0.2f);
        }

        void OpenHelpPage(int index)
        {
            // Waits 0.2 so the help window is in place before one of its page buttons is clicked.
            Run("click HotbarHelp", "wait 0.2");
            // Picks a help page by its position among the help-menu-item elements, clicked with
            // button 0: page 0 holds the Studio button, 1 the click icons, and 3 the visual
            // scripting buttons.
            Input.Click(Scene.Root.Query(className: "help-menu-item").AtIndex(index), 0);
            Input.Wait(0.1f);
        }

        // Items as "label[x]" when checked, "[-]" when disabled, "--" for a separator.
        string Items() => string.Join(", ", Menu.Q("ContextMenu").Children().Skip(1).Select(e => e.name == "ContextMenuSeparator" ? "--"
            : e.Q<Label>().text + (e.Q("ContextMenuItemCheckedBox").visible ? "[x]" : "") + (e.ClassListContains("context-menu__item-disabled") ? "[-]" : "")));

        /// <summary>
        /// First throws when no label has that exact text, so a missing item fails the test at this
        /// point.
        /// </summary>
        void ClickItem(string label) => Input.Click(Menu.Query<Label>().Where(l => l.text == label).First(), 0);

        [Fact]
        public void HoveringAHotbarSlotShowsItsTooltipAboveAfterTheDelayAndLeavingFadesIt()
        {
            StartFast();
            var slot = Find("HotbarHelp");
            // At 0.05 s the 0.1 show delay has not yet passed, so the tooltip is still closed.
            Run("hover HotbarHelp", "wait 0.05");
            Assert.False(Tip.IsOpen);
            Run("wait 0.15");
            Assert.True(Tip.IsOpen);
            Assert.Equal("Open the Help Window", Tip.Q<Label>().text);
            // The tooltip's bottom edge sits 6 units above the slot's top, and its centre sits 1
            // unit right of the slot's centre.
            Assert.Equal(slot.worldBound.yMin - 6, Tip.worldBound.yMax, 1);
            Assert.Equal(slot.worldBound.center.x + 1, Tip.worldBound.center.x, 1);
            // Shown again for its target while closing, it stays.
            Tip.Close();
            Tip.Show(slot);
            // 0.9 s is longer than the 0.1 fade delay plus the 0.5 fade, so the tooltip would have
            // finished closing had the second Show not kept it.
            Run("wait 0.9");
            Assert.True(Tip.IsOpen);

            Run("move 900 300", "wait 0.05");
            // Only 0.05 s after leaving, which is inside the fade delay, so the tooltip is still
            // open.
            Assert.True(Tip.IsOpen);
            Run("wait 0.9");
            Assert.False(Tip.IsOpen);
            // Once the fade ends, both the open flag and the target are cleared.
            Assert.Null(Tip.CurrentTarget);
        }

        [Theory]
        [InlineData(Studio, "Q:Top", 0, 'T')]
        [InlineData(Studio, "B:Below", 0, 'B')]
        [InlineData(Studio, "L:Left", 0, 'L')]
        [InlineData(Studio, "R:Right", 0, 'R')]
        [InlineData("HotbarDemo", "B:No room below", 0, 'T')]
        [InlineData("HotbarDemo", "L:No room left", 90, 'R')]
        [InlineData("HotbarDemo", "T:Wider than the screen", 300, '0')]
        public void ThePrefixPicksTheSideAndTheTooltipStaysOnScreen(string target, string tooltip, int pad, char side)
        {
            StartFast();
            OpenHelpPage(0);
            var element = Find(target);
            // The padding of x characters widens the text: 90 extra characters leave no room on
            // the left, and 300 make it wider than the screen.
            element.tooltip = tooltip + new string('x', pad);
            Run("hover " + target, "wait 0.3");
            Assert.Equal(element.tooltip.Substring(2), Tip.Q<Label>().text);
            Rect t = Tip.worldBound, b = element.worldBound;
            if (side == 'T') Assert.Equal(b.yMin - 6, t.yMax, 1);
            if (side == 'B') Assert.Equal(b.yMax + 6, t.yMin, 1);
            if (side == 'L') Assert.Equal(b.xMin - 6, t.xMax, 1);
            if (side == 'R') Assert.Equal(b.xMax + 6, t.xMin, 1);
            if (side == 'L' || side == 'R') Assert.Equal(b.center.y, t.center.y, 1);
            if (side == '0') Assert.Equal(0, t.xMin, 1);
            // Every case has to stay inside a 1080-high screen, whichever side was chosen.
            Assert.True(t.xMin >= 0 && t.yMin >= 0 && t.yMax <= 1080, t.ToString());
        }

        [Theory]
        [InlineData(TooltipFadeType.FadeInAndOut, true, true)]
        [InlineData(TooltipFadeType.FadeIn, true, false)]
        [InlineData(TooltipFadeType.FadeOut, false, true)]
        [InlineData(TooltipFadeType.None, false, false)]
        public void TheFadeTypeChoosesFadingInAndOut(TooltipFadeType type, bool fadesIn, bool fadesOut)
        {
            StartFast((int)type);
            Run("hover HotbarHelp", "wait 0.2");
            // At 0.2 s the 0.5 fade-in is still running, so opacity below 1 shows that the type
            // fades in.
            Assert.Equal(fadesIn, Tip.resolvedStyle.opacity < 1f);
            // Leaving after the tooltip is fully shown and waiting 0.25 s passes the 0.1 fade
            // delay but stays inside the 0.5 fade. A type that fades out is therefore still open
            // and partly transparent, and one that does not has already closed.
            Run("wait 0.6", "move 900 300", "wait 0.25");
            Assert.Equal(fadesOut, Tip.IsOpen);
            if (fadesOut) Assert.InRange(Tip.resolvedStyle.opacity, 0.01f, 0.99f);
        }

        [Fact]
        public void APressClosesTheTooltipAtOnceAndTurnedOffTooltipsNeverShow()
        {
            StartFast();
            var slot = Find("HotbarDemo");
            Run("hover HotbarDemo", "wait 0.3");
            Assert.True(Tip.IsOpen);
            Input.Press(slot.worldBound.center, 0);
            // Checked before the release: the press alone closes the tooltip.
            Assert.False(Tip.IsOpen);
            Input.Release(0);

            // The setting is stored as the string "False", and it takes effect without restarting
            // the scene.
            PlayerPrefs.SetString("WFW_TOOLTIPS_ENABLED", "False");
            Run("hover HotbarHelp", "wait 0.3");
            Assert.False(Tip.IsOpen);
            Assert.Null(Tip.CurrentTarget);
        }

        [Fact]
        public void ThePickaxeMenuOpensAtItsIconAndItsItemsFollowEquip()
        {
            StartFast();
            OpenHelpPage(1);
            var icon = Find("RightClickIcon");
            Run("click RightClickIcon right", "wait 0.2");
            Assert.Equal("Trusty Pickaxe", Menu.Q<Label>("ContextMenuTitleLabel").text);
            Assert.Equal("Equip Pickaxe, Unequip Pickaxe[x][-], Dig a hole[-]", Items());
            // The menu's top-left corner is placed 2 units right of and 2 units below the icon's
            // centre.
            Assert.Equal(icon.worldBound.center + new Vector2(2, 2), Menu.Q("ContextMenu").worldBound.position);

            // Clicking a disabled item closes the menu without running its action, so nothing is
            // logged.
            ClickItem("Dig a hole");
            Assert.Null(Menu);
            Assert.DoesNotContain("Dig a hole clicked", Log.ToString());
            Run("click RightClickIcon right", "wait 0.2");
            ClickItem("Equip Pickaxe");
            Assert.Contains("Equip Pickaxe Clicked", Log.ToString());
            Run("click RightClickIcon right", "wait 0.2");
            // After equipping, the checked and disabled marks move from Unequip to Equip, and Dig
            // a hole becomes enabled.
            Assert.Equal("Equip Pickaxe[x][-], Unequip Pickaxe, Dig a hole", Items());
        }

        [Theory]
        [InlineData("press")]
        [InlineData("escape")]
        [InlineData("leave")]
        public void AnOutsidePressCancelOrLeavingDismissesTheMenu(string how)
        {
            StartFast();
            OpenHelpPage(1);
            Run("click LeftClickIcon", "wait 0.2");
            Assert.Equal("Drink Beer, Crush can on forehead", Items());
            if (how == "press") { Input.Press(new Vector2(100, 100), 0); Input.Release(0); }
            if (how == "escape") Run("key Escape");
            if (how == "leave")
            {
                // After leaving, the menu survives the 0.15 s wait because its 0.2 fade delay has
                // not passed. The further 0.4 s covers the delay plus the 0.2 fade.
                Run("hover ContextMenuTitleLabel", "move 100 100", "wait 0.15");
                Assert.NotNull(Menu);
                Run("wait 0.4");
            }
            Assert.Null(Menu);
            // None of the three ways of dismissing the menu runs an item.
            Assert.DoesNotContain("Drink Beer Clicked", Log.ToString());
        }

        [Fact]
        public void TheWindowOptionsMenuListsItsItemsAndRunsThem()
        {
            StartFast();
            Run("click HotbarSettings", "wait 0.2", "click windowFrameOptionsMenu right", "wait 0.2");
            Assert.Equal("Fullscreen, Lock, --, Close", Items());
            ClickItem("Lock");
            // Lock is run on the settings window that owns the options menu.
            Assert.True(Window<WindowFrameSettingsView>().Locked);
            Run("click windowFrameOptionsMenu right", "wait 0.2");
            // Once the window is locked, Fullscreen is disabled and Lock is relabelled Unlock.
            Assert.Equal("Fullscreen[-], Unlock, --, Close", Items());
        }

        [Fact]
        public void ShowCalledDirectlyOpensInFrontAndAnEmptyMenuSaysSo()
        {
            StartFast();
            OpenHelpPage(3);
            Run("click VsTriggerContextBtn", "wait 0.2");
            Assert.Equal("Action 1: Log Success, Action 2: Ping Active, --, Dismiss", Items());
            ClickItem("Action 1: Log Success");
            // The item's action writes into the label on the page; choosing an item also closes
            // the menu.
            Assert.Equal("[ShowContextMenuUnit] Action 1 selected!", ((Label)Find("VsLogOutputLabel")).text);
            Assert.Null(Menu);

            // The only item is given a delegate that returns false, and the menu then shows its
            // no-options label instead of that item.
            var config = new ContextMenuConfig { Items = { new ContextMenuItem("Hidden", null, () => false) } };
            // Show is called on a fresh menu, not by an input, with position zero and HotbarDemo
            // as the element.
            new WindowFrameContextMenu().Show(Vector2.zero, config, Find("HotbarDemo"), null);
            Input.Wait(0.1f);
            Assert.Equal("No options available", Menu.Q<Label>("ContextMenuNoOptionsLabel").text);

            // A second Show, by another menu or the same one, replaces it; once closed the root picks as before.
            var menu = new WindowFrameContextMenu();
            config = new ContextMenuConfig { Title = "Two", Items = { new ContextMenuItem("One", () => { }) } };
            menu.Show(Vector2.zero, config, Find("HotbarDemo"), null);
            menu.Show(Vector2.zero, config, Find("HotbarDemo"), null);
            Input.Wait(0.1f);
            Assert.Equal("One", Items());
            // Two Show calls on the same menu still leave one ContextMenu element inside it.
            Assert.Single(menu.Query("ContextMenu").ToList());
            Run("key Escape");
            Assert.Null(Menu);
            // After the menu closes, the scene root is back to ignoring picks.
            Assert.Equal(PickingMode.Ignore, Scene.Root.pickingMode);
        }
    }
}
