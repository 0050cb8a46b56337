/*
 * Drives the settings window through the scene harness and checks what each form writes to
 * PlayerPrefs and the JSON data file under DataPath, then how the running framework reacts. It
 * covers tooltip timing, context-menu lingering, snapping and docking, the slide toggle's keys,
 * keeping values across Restart, Reset Settings and Clear Prefs. Most tests begin with
 * OpenSettings, which calls Start and clicks the hotbar's settings button, so the form is open
 * before any field is looked up. Input is given as Run command strings such as "click", "type",
 * "drag" and "wait", and the waits give timers and layout time to run before the asserts.
 */
using System.Collections.Generic;
using System.IO;
using CALRERA.Extensions;
using CALRERA.WindowFramework;
using CALRERA.WindowFramework.Demo;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace WindowFramework.Tests
{
    public class SettingsTests : SceneTest
    {
        /// <summary>
        /// Every form test needs the settings window open; the 0.2 second wait lets it appear
        /// before its fields are looked up.
        /// </summary>
        private void OpenSettings()
        {
            Start();
            Run("click HotbarSettings", "wait 0.2");
        }

        /// <summary>
        /// Picks the first button in the scene whose text matches exactly and primary-clicks it,
        /// for buttons found by caption rather than by name.
        /// </summary>
        private void Press(string text) => Input.Click(Scene.Root.Query<Button>().Where(b => b.text == text).First(), 0);

        /// <summary>
        /// The cast throws InvalidCastException when the named element is of another type, so a
        /// wrong name and type pairing fails the test at once.
        /// </summary>
        private T Field<T>(string name) where T : VisualElement => (T)Find(name);

        /// <summary>
        /// Reads the whole save file again on each access, so asserts see what is on disk at that
        /// moment.
        /// </summary>
        private string DataFile => File.ReadAllText(Path.Combine(DataPath, "WindowFrameData.json"));

        [Fact]
        public void TooltipFormWritesThePreferencesTheTooltipFollows()
        {
            OpenSettings();
            // Dropdown items are picked by the "@4" index in the class query; the asserts below
            // show that the fourth item is None.
            Run("type TooltipShowDelaySlider 0.1", "type TooltipHideDelaySlider 1.5", "type ToolTipFadeTimeSlider 0",
                "click TooltipFadeType", "click .unity-base-dropdown__item@4");
            Assert.Equal(0.1f, PlayerPrefs.GetFloat("WFW_TOOLTIP_SHOWDELAY"));
            // The hide-delay slider is stored under the FADEDELAY key.
            Assert.Equal(1.5f, PlayerPrefs.GetFloat("WFW_TOOLTIP_FADEDELAY"));
            // The -1 fallback tells a stored zero apart from a missing key, which would also read
            // as 0.
            Assert.Equal(0f, PlayerPrefs.GetFloat("WFW_TOOLTIP_FADETIME", -1));
            Assert.Equal((int)TooltipFadeType.None, PlayerPrefs.GetInt("WFW_TOOLTIP_FADETYPE"));

            var tooltip = Scene.Root.Q<WindowFrameTooltip>();
            // The 0.25 second hover is past the 0.1 second show delay and the fade time is 0, so
            // the tooltip must be fully opaque.
            Run("hover HotbarDemo", "wait 0.25");
            Assert.Equal(1f, tooltip.resolvedStyle.opacity);

            // With tooltips off, hovering another button must neither show the tooltip nor load
            // that button's text into it.
            Run("click TooltipsEnabledToggle", "hover HotbarHelp", "wait 0.25");
            Assert.Equal("False", PlayerPrefs.GetString("WFW_TOOLTIPS_ENABLED"));
            Assert.Equal(0f, tooltip.resolvedStyle.opacity);
            Assert.NotEqual("Open the Help Window", tooltip.Q<Label>().text);

            // Docked as a tab, the form leaves the panel and comes back, and still saves edits.
            Run("click HotbarHelp", "wait 0.2");
            var help = Window<UXMLBasedDemoWindow>();
            var title = Window<WindowFrameSettingsView>().Q("windowFrameTitle");
            // Drops the settings title 100 px right of and 10 px below the help window's top-left
            // corner, onto its header, which docks settings as a second tab.
            Input.Drag(title, help.worldBound.x + 100 - title.worldBound.x, help.worldBound.y + 10 - title.worldBound.y);
            Run("wait 0.1", "type TooltipShowDelaySlider 0.3");
            Assert.Equal(2, help.NestedTabs.Count);
            Assert.Equal(0.3f, PlayerPrefs.GetFloat("WFW_TOOLTIP_SHOWDELAY"));
        }

        [Fact]
        public void ContextMenuFormSetsHowLongALeftMenuLingers()
        {
            OpenSettings();
            // Opens the options menu with a right-click, enters an item, then moves the pointer
            // away; after 0.2 seconds the menu is still there because the stored fade delay has
            // not run out.
            Run("click windowFrameOptionsMenu right", "hover ContextMenuItem", "move 100 100", "wait 0.2");
            Assert.NotNull(Scene.Root.Q("ContextMenu"));

            Run("type ContextMenuFadeDelaySlider 0");
            // Dragging the slider's thumb 200 px left drives the fade time to the slider's lowest
            // value, which the next assert shows is 0.
            Input.Drag(Find("ContextMenuFadeTimeSlider").Q("unity-dragger"), -200, 0);
            Assert.Equal(0f, PlayerPrefs.GetFloat("WFW_CONTEXTMENU_FADEDELAY", -1));
            Assert.Equal(0f, PlayerPrefs.GetFloat("WFW_CONTEXTMENU_FADETIME", -1));
            // With no delay and no fade time, a menu left the same way is gone within 0.1 seconds.
            Run("wait 0.6", "click windowFrameOptionsMenu right", "hover ContextMenuItem", "move 100 100", "wait 0.1");
            Assert.Null(Scene.Root.Q("ContextMenu"));
        }

        [Fact]
        public void BehaviourFormSetsSnappingAndDocking()
        {
            OpenSettings();
            // Each toggle starts on, so one click turns it off; SnapScreenToggle is not clicked
            // and stays 1.
            Run("click SnappingEnabledToggle", "click SnapWindowsToggle", "click DockingEnabledToggle",
                "click TabDockingEnabledToggle", "type SnapDistanceSlider 12");
            Assert.Equal(0, PlayerPrefs.GetInt("WFW_WINDOW_SNAPPING_ENABLED"));
            Assert.Equal(1, PlayerPrefs.GetInt("WFW_WINDOW_SNAP_TO_SCREEN"));
            Assert.Equal(0, PlayerPrefs.GetInt("WFW_WINDOW_SNAP_TO_WINDOWS"));
            Assert.Equal(0, PlayerPrefs.GetInt("WFW_WINDOW_DOCKING_ENABLED"));
            Assert.Equal(0, PlayerPrefs.GetInt("WFW_WINDOW_TAB_DOCKING_ENABLED"));
            // The typed 12 is stored as 10, so the test expects input above the slider's range to
            // be held at 10.
            Assert.Equal(10f, PlayerPrefs.GetFloat("WFW_WINDOW_SNAP_DISTANCE"));

            var settings = Window<WindowFrameSettingsView>();
            // The window opens at x = 610, so dragging 607 left puts it at 3; snapping is off, so
            // it stays there instead of snapping to the edge.
            Run("drag windowFrameTitle -607 0", "wait 0.1");
            Assert.Equal(3f, settings.worldBound.x);
            // With snapping on again, a 5 px drag leaves x at 8, inside the 10 px snap distance,
            // so the window snaps to the screen edge at 0.
            Run("click SnappingEnabledToggle", "wait 0.6", "drag windowFrameTitle 5 0", "wait 0.1");
            Assert.Equal(0f, settings.worldBound.x);
        }

        [Fact]
        public void SlideToggleFlipsOnClickSpaceAndReturn()
        {
            OpenSettings();
            // SnapScreenToggle starts on, as the behaviour test shows.
            var toggle = Field<SlideToggleControl>("SnapScreenToggle");
            var input = toggle.Q(className: "slide-toggle__input");
            var seen = new List<bool>();
            // Records every value change so the whole sequence can be checked, not only the final
            // state.
            toggle.RegisterValueChangedCallback(e => seen.Add(e.newValue));

            Run("click SnapScreenToggle");
            Assert.False(input.ClassListContains("slide-toggle__input--checked"));
            // Click turns it off, Space turns it back on and Return off again, giving the changes
            // false, true, false.
            Run("key Space");
            Assert.True(input.ClassListContains("slide-toggle__input--checked"));
            Run("key Return");
            Assert.Equal(new[] { false, true, false }, seen);
            Assert.False(toggle.value);
            Assert.Equal(0, PlayerPrefs.GetInt("WFW_WINDOW_SNAP_TO_SCREEN"));
        }

        [Fact]
        public void SavedValuesAreShownAndSurviveARestart()
        {
            OpenSettings();
            // Each edit differs from its default, so after Restart the fields can only show these
            // values if they were saved and read back.
            Run("click TooltipsEnabledToggle", "type TooltipShowDelaySlider 1.25", "click TooltipFadeType",
                "click .unity-base-dropdown__item@1", "type ContextMenuFadeTimeSlider 2", "click SnappingEnabledToggle",
                "type SnapDistanceSlider 3");
            Restart();
            Run("click HotbarSettings", "wait 0.2");
            Assert.False(Field<SlideToggleControl>("TooltipsEnabledToggle").value);
            Assert.Equal(1.25f, Field<Slider>("TooltipShowDelaySlider").value);
            // Dropdown item 1 is shown as FadeOut.
            Assert.Equal("FadeOut", Field<DropdownField>("TooltipFadeType").value);
            Assert.Equal(2f, Field<Slider>("ContextMenuFadeTimeSlider").value);
            Assert.False(Field<SlideToggleControl>("SnappingEnabledToggle").value);
            Assert.Equal(3f, Field<Slider>("SnapDistanceSlider").value);
            // Snapping is saved in the JSON data file as well as in PlayerPrefs.
            Assert.Contains("\"WindowSnappingEnabled\": false", DataFile);
        }

        [Fact]
        public void ResetSettingsRestoresTheThemeDataDefaults()
        {
            OpenSettings();
            // Reset reads its defaults from the theme data when it runs, so changing them here
            // shows where the reset values come from: the snap distance returns as 8 and the show
            // delay as 1.
            Scene.ThemeData.defaultSnapDistance = 8f;
            Scene.ThemeData.defaultTooltipShowDelay = 1f;
            Run("click ThemeSettingsFormLineItemSetActiveButton@2", "click SnappingEnabledToggle",
                "click TooltipsEnabledToggle", "type ContextMenuFadeDelaySlider 3", "type SnapDistanceSlider 2");
            // Button @2 selects a theme other than the first, so the reset of ActiveThemeIndex to
            // 0 can be seen.
            Assert.NotEqual(0, Scene.ThemeData.ActiveThemeIndex);

            Press("Reset Settings");
            Assert.Equal(0, Scene.ThemeData.ActiveThemeIndex);
            Assert.Equal(1, PlayerPrefs.GetInt("WFW_WINDOW_SNAPPING_ENABLED"));
            Assert.Equal(8f, PlayerPrefs.GetFloat("WFW_WINDOW_SNAP_DISTANCE"));
            Assert.Equal("True", PlayerPrefs.GetString("WFW_TOOLTIPS_ENABLED"));
            Assert.Equal(1f, PlayerPrefs.GetFloat("WFW_TOOLTIP_SHOWDELAY"));
            // 0.75 is the context-menu fade delay restored from the unchanged theme data.
            Assert.Equal(0.75f, PlayerPrefs.GetFloat("WFW_CONTEXTMENU_FADEDELAY"));
            // Reset leaves the settings window open.
            Assert.NotNull(Window<WindowFrameSettingsView>());
        }

        [Fact]
        public void ResetSettingsShowsTheDefaultsInTheOpenForms()
        {
            OpenSettings();
            // Fields already on screen must update on reset, not only the stored prefs; with the
            // theme data untouched the snap distance default is 5.
            Run("click TooltipsEnabledToggle", "type ContextMenuFadeDelaySlider 3", "type SnapDistanceSlider 10");
            Press("Reset Settings");
            Assert.True(Field<SlideToggleControl>("TooltipsEnabledToggle").value);
            Assert.Equal(0.75f, Field<Slider>("ContextMenuFadeDelaySlider").value);
            Assert.Equal(5f, Field<Slider>("SnapDistanceSlider").value);
        }

        [Fact]
        public void TooltipsTurnedBackOnShowOnElementsOpenedWhileOff()
        {
            Start();
            // Prefs are written after Start and before Restart so the new controller comes up with
            // tooltips already off and a short show delay.
            PlayerPrefs.SetString("WFW_TOOLTIPS_ENABLED", "False");
            PlayerPrefs.SetFloat("WFW_TOOLTIP_SHOWDELAY", 0.1f);
            Restart();
            // The help button exists while tooltips are off, so the tooltip showing its text
            // proves that turning tooltips on again reaches elements created earlier.
            Run("click HotbarSettings", "wait 0.2", "click TooltipsEnabledToggle", "hover HotbarHelp", "wait 0.3");
            Assert.True(WindowFrameController.WindowFrameTooltip.IsOpen);
            Assert.Equal("Open the Help Window", WindowFrameController.WindowFrameTooltip.Q<Label>().text);
        }

        [Fact]
        public void ClearPrefsClosesWindowsAndDropsTheirRecords()
        {
            Start();
            // The inventory is moved and rested 2 seconds so its position is recorded, and
            // snapping is turned off so one pref differs from its default.
            Run("click HotbarDemo", "wait 0.2", "drag windowFrameTitle 100 50", "wait 2", "click HotbarSettings", "wait 0.2",
                "click SnappingEnabledToggle");
            Assert.NotEmpty(Scene.Controller.WindowFrameSettingsData);

            Press("Clear Prefs");
            Run("wait 0.5");
            // Clear Prefs closes the inventory and settings windows but not the hotbar, empties
            // the in-memory records and puts snapping back to 1.
            Assert.Null(Window<InventoryWindowExample>());
            Assert.Null(Window<WindowFrameSettingsView>());
            Assert.NotNull(Window<ToolbarWindowExample>());
            Assert.Empty(Scene.Controller.WindowFrameSettingsData);
            Assert.Equal(1, PlayerPrefs.GetInt("WFW_WINDOW_SNAPPING_ENABLED"));
            Restart();
            // After a restart the save file holds no window records.
            Assert.DoesNotContain("windowType", DataFile);
        }
    }
}
