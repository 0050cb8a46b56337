/*
 * Builds one developer theme definition for the demo hotbar, with three settings tied to custom
 * properties and seven rules that map them onto a slot's width, height, background and four border
 * colours. Every rule shares the selector's specificity and takes its list position as its last
 * argument. Because the method is an iterator, each enumeration builds new objects.
 */
using System.Collections.Generic;
using CALRERA.WindowFramework.Theming;

namespace CALRERA.WindowFramework.Example
{
    /// <summary>
    /// The demo's developer theme definitions, as the editor tool records them in each built-in
    /// theme's prepared snapshot: example.hotbar styles the hotbar slots from its settings.
    /// </summary>
    public static class DemoDefinitions
    {
        public static IEnumerable<DeveloperThemeDefinition> All()
        {
            const string slot = ".demo-hotbar-slot";
            // Computed once, so every rule for the slot selector carries the same specificity.
            int specificity = DeveloperThemeSelector.Specificity(slot);
            var settings = new List<DeveloperThemeDefinition.Setting>
            {
                new DeveloperThemeDefinition.Setting("slotSize", "Slot size", "Width and height of a hotbar slot.", "number", null, 48f, 16f, 128f, null, "DemoHotbar.uss", "px", false, "--example-hotbar-slot-size"),
                new DeveloperThemeDefinition.Setting("slotColor", "Slot colour", "Background of a hotbar slot.", "color", "#3A3A40FF", 0f, 0f, 0f, null, "DemoHotbar.uss", "", false, "--example-hotbar-slot-color"),
                new DeveloperThemeDefinition.Setting("slotBorderColor", "Slot border", "Border colour of a hotbar slot.", "color", "#555555FF", 0f, 0f, 0f, null, "DemoHotbar.uss", "", false, "--example-hotbar-slot-border"),
            };
            var rules = new List<DeveloperThemeDefinition.Rule>
            {
                new DeveloperThemeDefinition.Rule(slot, "width", "slotSize", "number", null, 48f, null, "DemoHotbar.uss", specificity, 0),
                new DeveloperThemeDefinition.Rule(slot, "height", "slotSize", "number", null, 48f, null, "DemoHotbar.uss", specificity, 1),
                new DeveloperThemeDefinition.Rule(slot, "background-color", "slotColor", "color", "#3A3A40FF", 0f, null, "DemoHotbar.uss", specificity, 2),
            };
            // rules.Count is read before each Add, so the four border rules get indices 3, 4, 5
            // and 6, following the three rules above.
            foreach (var side in new[] { "left", "right", "top", "bottom" })
                rules.Add(new DeveloperThemeDefinition.Rule(slot, "border-" + side + "-color", "slotBorderColor", "color", "#555555FF", 0f, null, "DemoHotbar.uss", specificity, rules.Count));
            // The definition is yielded only after all seven rules are in place.
            yield return new DeveloperThemeDefinition("example.hotbar", settings, rules);
        }
    }
}
