/*
 * Checks how WindowFrameThemeData themes reach the UI: the theme list in the settings form, the
 * active sheet on windows, tooltip and context menu, colours resolved from each theme's tokens,
 * player theme copies, panel-level application, and public calls to switch themes and set
 * defaults. Sheets are compared by reference in each element's own styleSheets list, so a sheet
 * inherited from an ancestor does not count. The last two tests build WindowFrameThemeData
 * directly, without a scene, to check sheet composition, default theme rules and the player themes
 * folder name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CALRERA.WindowFramework;
using CALRERA.WindowFramework.Demo;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace WindowFramework.Tests
{
    public class ThemeTests : SceneTest
    {
        /// <summary>
        /// Themes are indexed from 0 in the order Default, Dark, Light, as the form rows show.
        /// </summary>
        StyleSheet Sheet(int index) => Scene.ThemeData.Themes[index].themeStyleSheet;

        /// <summary>
        /// Only sheets attached to the element itself are checked, not those on its ancestors or
        /// the panel.
        /// </summary>
        static bool Carries(VisualElement element, StyleSheet sheet)
            => Enumerable.Range(0, element.styleSheets.count).Any(i => element.styleSheets[i] == sheet);

        /// <summary>
        /// Text of each theme row in form order; the default theme carries " (Default)".
        /// </summary>
        string[] Rows() => Scene.Root.Query<Label>("ThemeSettingsFormLineItemNameLabel").ToList().Select(l => l.text).ToArray();

        [Fact]
        public void SelectorSetsTheActiveThemeOnFramesTooltipAndMenusAndTheChoiceIsRestored()
        {
            Start();
            Run("click HotbarSettings", "wait 0.2");
            Assert.Equal(new[] { "Default (Default)", "Dark", "Light" }, Rows());
            // Row buttons count from 1, so @2 activates Dark, Sheet(1); the right-click opens a
            // context menu so that it can be checked too.
            Run("click ThemeSettingsFormLineItemSetActiveButton@2", "wait 0.1", "click windowFrameOptionsMenu right", "wait 0.1");
            var active = Scene.Root.Query(className: "theme-settings-form__line-item--active").ToList();
            Assert.Equal("Dark", Assert.Single(active).Q<Label>("ThemeSettingsFormLineItemNameLabel").text);
            var menu = Scene.Root.Q<WindowFrameContextMenu>();
            foreach (var scope in new VisualElement[] { Window<ToolbarWindowExample>(), Window<WindowFrameSettingsView>(), WindowFrameController.WindowFrameTooltip, menu })
            {
                Assert.True(Carries(scope, Sheet(1)));
                Assert.False(Carries(scope, Sheet(0)));
            }
            // The choice is saved by id in the data file and is active again after Restart.
            Assert.Contains("\"ActiveThemeId\": \"builtin-dark\"", File.ReadAllText(Path.Combine(DataPath, "WindowFrameData.json")));

            Restart();
            Assert.Equal("builtin-dark", Scene.ThemeData.PlayerThemes.ActiveId);
            Assert.True(Carries(Window<ToolbarWindowExample>(), Sheet(1)));
        }

        static Color Token(VisualElement scope, string token)
        {
            // Fails with the token name when the scope has no resolved value for it.
            Assert.True(scope.customStyle.TryGetValue(new CustomStyleProperty<Color>(token), out var color), token);
            return color;
        }

        // Background, text, border and icon tint of each element: what the user sees of a theme.
        static string[] Look(IEnumerable<VisualElement> elements) => elements.Select(e => string.Join(" ", e.name,
            e.resolvedStyle.backgroundColor, e.resolvedStyle.color, e.resolvedStyle.borderLeftColor, e.resolvedStyle.borderLeftWidth,
            e.resolvedStyle.unityBackgroundImageTintColor, e.resolvedStyle.minHeight.value)).ToArray();

        [Fact]
        public void BuiltInThemesStyleTheWindowsFromTheirTokens()
        {
            Start();
            Run("click HotbarSettings", "wait 0.2");
            var settings = Window<WindowFrameSettingsView>();
            var header = settings.Q("windowFrameHeader");
            var seen = new HashSet<Color>();
            // Dark, Light, then Default; ending on Default leaves the scene as it started.
            foreach (var button in new[] { "@2", "@3", "@1" })
            {
                Run("click ThemeSettingsFormLineItemSetActiveButton" + button, "wait 0.1");
                Assert.Equal(Token(settings, "--wfw-surface-background"), settings.resolvedStyle.backgroundColor);
                Assert.Equal(Token(settings, "--wfw-surface-header"), header.resolvedStyle.backgroundColor);
                Assert.Equal(Token(settings, "--wfw-text-primary"), settings.Q<Label>("windowFrameTitle").resolvedStyle.color);
                // Each theme keeps the header height at 28.
                Assert.Equal(28, header.layout.height);
                seen.Add(settings.resolvedStyle.backgroundColor);
            }
            // Three distinct backgrounds show that each theme has its own surface colour.
            Assert.Equal(3, seen.Count);
        }

        [Fact]
        public void AnEditableCopyLooksLikeTheThemeItCopies()
        {
            Start();
            Run("click HotbarSettings", "wait 0.2");
            var settings = Window<WindowFrameSettingsView>();
            var list = settings.Q("ThemesList");
            // The themes list is left out because the copy adds a row to it; every other element
            // is compared.
            var elements = settings.Query<VisualElement>().Where(e => e != list && !list.Contains(e)).ToList();
            var builtIn = Look(elements);
            Run("click CreateEditablePlayerThemeCopy", "wait 0.1", "click ConfirmPlayerThemeCopy", "wait 0.3");
            Assert.StartsWith("player-", Scene.ThemeData.PlayerThemes.ActiveId);
            // No inline background is set, so the copy's look comes from its sheet, not from
            // values written onto the elements.
            Assert.Equal(StyleKeyword.Undefined, settings.style.backgroundColor.keyword);
            Assert.Equal(builtIn, Look(elements));
        }

        [Fact]
        public void PlayerThemeActionsAreHiddenWhenPlayerThemesAreOff()
        {
            Start(playerThemes: false);
            Run("click HotbarSettings", "wait 0.2");
            Assert.Equal(DisplayStyle.None, Scene.Root.Q("PlayerThemeActions").resolvedStyle.display);
        }

        [Theory]
        [InlineData(ThemeApplyMethods.ParentPanel)]
        [InlineData(ThemeApplyMethods.AllPanels)]
        public void PanelMethodsPutTheSheetsOnThePanelTree(ThemeApplyMethods method)
        {
            Start();
            var other = new GameObject("Other").AddComponent<UIDocument>();
            Scene.ThemeData.ThemeApplyMethod = method;
            Scene.ThemeData.SetTheme(2);
            // A panel method puts the first application sheet and the theme sheet, in that order,
            // on the panel's root instead of on the windows.
            var expected = new List<StyleSheet> { Scene.ThemeData.ApplicationStyleSheets[0], Sheet(2) };
            var tree = Scene.Panel.visualTree;
            Assert.Equal(expected, Enumerable.Range(0, tree.styleSheets.count).Select(i => tree.styleSheets[i]));
            Assert.False(Carries(Window<ToolbarWindowExample>(), Sheet(0)) || Carries(Window<ToolbarWindowExample>(), Sheet(2)));
            // The hotbar still gets its colours through the tree's tokens.
            Assert.Equal(Token(tree, "--wfw-surface-background"), Window<ToolbarWindowExample>().resolvedStyle.backgroundColor);
            // Only AllPanels reaches the other UIDocument's panel.
            Assert.Equal(method == ThemeApplyMethods.AllPanels, Carries(other.rootVisualElement.panel.visualTree, Sheet(2)));
            UnityEngine.Object.DestroyImmediate(other.gameObject);
        }

        [Fact]
        public void PublicCallsAndHelpButtonsSwitchThemes()
        {
            Start();
            var data = Scene.ThemeData;
            Run("click HotbarHelp", "wait 0.2", "click .help-menu-item@4", "wait 0.1", "click VsThemeLightBtn");
            Assert.Equal("builtin-light", data.PlayerThemes.ActiveId);
            Run("click VsThemeResetBtn");
            // The help menu's reset button returns to theme 0.
            Assert.Equal(0, data.ActiveThemeIndex);
            Run("click VsThemeDarkBtn");
            Assert.True(Carries(Window<UXMLBasedDemoWindow>(), Sheet(1)));

            data.ActiveThemeIndex = 2;
            // Setting the index directly also updates the player theme id.
            Assert.Equal("builtin-light", data.PlayerThemes.ActiveId);
            // Index 7 is out of range and leaves index 0 active.
            data.SetTheme(7);
            Assert.Equal(0, data.ActiveThemeIndex);
            int changed = -1;
            data.OnDefaultThemeChanged += i => changed = i;
            data.SetAsDefaultTheme(2);
            data.SetToDefaultTheme();
            // Making 2 the default fires the event with 2, and SetToDefaultTheme then activates 2;
            // the form marks Light as the default.
            Assert.Equal((2, 2), (changed, data.ActiveThemeIndex));
            Run("click HotbarSettings", "wait 0.2");
            Assert.Equal(new[] { "Default", "Dark", "Light (Default)" }, Rows());
        }

        [Theory]
        [InlineData(GlobalsLoadOrder.Last)]
        [InlineData(GlobalsLoadOrder.First)]
        public void GlobalSheetOrderDecidesWhetherItsCursorsOrTheThemesWin(GlobalsLoadOrder order)
        {
            Start();
            Run("click HotbarHelp", "wait 0.2");
            // With no global sheet, the dragline has no cursor.
            Assert.Equal(StyleKeyword.None, Find("unity-dragline").style.cursor.keyword);
            File.WriteAllBytes(Path.Combine(DataPath, "cursor.png"), new Texture2D(4, 4, TextureFormat.RGBA32, false).EncodeToPNG());
            // The global sheet points two cursor variables at a 4 by 4 PNG written beside it.
            File.WriteAllText(Path.Combine(DataPath, "global.uss"), ":root { --wfw-cursor-dragline: url(\"cursor.png\"); --wfw-cursor-resize-ew: url(\"cursor.png\"); }");
            var global = StyleSheet.FromFile(Path.Combine(DataPath, "global.uss"));
            Scene.Controller.GlobalStylesheet = global;
            Scene.Controller.GlobalsLoadOrder = order;
            Scene.ThemeData.SetTheme(1);
            Input.Wait(0.1f);
            var sheets = Scene.Controller.BuildSheetList();
            // First gives [global, application sheet, theme sheet] and Last gives [application
            // sheet, theme sheet, global], so the global sits at 0 or 2 and index 1 holds the
            // application sheet or the theme.
            Assert.Equal(order == GlobalsLoadOrder.First ? 0 : 2, sheets.IndexOf(global));
            Assert.Equal(1, sheets.IndexOf(order == GlobalsLoadOrder.First ? Scene.ThemeData.ApplicationStyleSheets[0] : Sheet(1)));
            foreach (var name in new[] { "unity-dragline", "windowFrameResize_Left" })
            {
                var cursor = Find(name).style.cursor;
                // Later sheets win: with the global last, its 4-pixel cursor shows; with it first,
                // the theme's None cursor overrides it.
                if (order == GlobalsLoadOrder.Last) Assert.Equal(4, cursor.value.texture.width);
                else Assert.Equal(StyleKeyword.None, cursor.keyword);
            }
        }

        [Fact]
        public void ThemeDataRules()
        {
            var data = ScriptableObject.CreateInstance<WindowFrameThemeData>();
            var a = ScriptableObject.CreateInstance<StyleSheet>();
            var b = ScriptableObject.CreateInstance<StyleSheet>();
            var t = ScriptableObject.CreateInstance<ThemeStyleSheet>();
            var u = ScriptableObject.CreateInstance<ThemeStyleSheet>();
            var own = new WindowFrameTheme { name = "T", themeStyleSheet = t };
            // Only this theme takes the collection's application sheets.
            own.SetCollectionApplicationSheets(true);
            var alone = new WindowFrameTheme { name = "U", themeStyleSheet = u, isDefault = true };
            data.Themes = new List<WindowFrameTheme> { own, alone };
            // The list holds a duplicate, a null and the theme's own sheet, to test how they are
            // merged.
            data.ApplicationStyleSheets = new List<StyleSheet> { a, b, a, null, t };
            // Composing for t keeps the order, drops the second a and the null, and does not
            // repeat t, giving [a, b, t]; a theme without collection sheets gets only its own
            // sheet.
            Assert.Equal(new StyleSheet[] { a, b, t }, data.ComposeStyleSheets(t));
            Assert.Equal(new StyleSheet[] { u }, data.ComposeStyleSheets(u));
            // A null sheet also composes to [a, b, t].
            Assert.Equal(new StyleSheet[] { a, b, t }, data.ComposeStyleSheets(null));

            Assert.True(data.TryGetDefaultThemeIndex(out int index, out _));
            // Only alone is marked default, at index 1.
            Assert.Equal(1, index);
            StyleSheet applied = null;
            data.OnThemeChanged += (_, sheet) => applied = sheet;
            var changed = new List<string>();
            data.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
            // Index 5 is out of range, so the default theme's sheet u is applied and a single
            // ActiveThemeIndex change is raised.
            data.SetTheme(5);
            Assert.Same(u, applied);
            Assert.Equal(new[] { nameof(data.ActiveThemeIndex) }, changed);
            own.isDefault = true;
            Assert.False(data.TryGetDefaultThemeIndex(out index, out var error));
            // Two themes marked default is an error with index -1.
            Assert.Equal((-1, "Multiple configured default themes."), (index, error));
            // An out-of-range index leaves no theme marked default, as the next assert shows.
            data.SetAsDefaultTheme(9);
            Assert.False(data.TryGetDefaultThemeIndex(out _, out error));
            Assert.Equal("No configured default theme.", error);
            alone.isDefault = true;
            alone.themeStyleSheet = null;
            // A default with no sheet does not count, so the lookup fails with -1.
            Assert.False(data.TryGetDefaultThemeIndex(out index, out _));
            Assert.Equal(-1, index);

            // An unassigned slot in the list is passed over.
            data.Themes.Add(null);
            // Index 0 marks own and clears alone, and the null slot is passed over.
            data.SetAsDefaultTheme(0);
            Assert.Equal((true, false), (own.isDefault, alone.isDefault));
            data.CleanPlayerThemes();
            // Cleaning player themes keeps both built themes and the null slot.
            Assert.Equal(3, data.Themes.Count);
        }

        [Theory]
        [InlineData("", false)]
        [InlineData("..", false)]
        [InlineData("a/b", false)]
        [InlineData("c:d", false)]
        [InlineData("My Themes", true)]
        public void PlayerThemesFolderNameMustBeOneSafeSegment(string name, bool accepted)
        {
            var data = ScriptableObject.CreateInstance<WindowFrameThemeData>();
            // Only a single path segment is accepted: empty, "..", a slash or a colon throw
            // ArgumentException.
            if (accepted) { data.PlayerThemesFolderName = name; Assert.Equal(name, data.PlayerThemesFolderName); }
            else Assert.Throws<ArgumentException>(() => data.PlayerThemesFolderName = name);
            // 101 characters is rejected whatever the characters are.
            Assert.Throws<ArgumentException>(() => data.PlayerThemesFolderName = new string('x', 101));
        }
    }
}
