/*
 * Writes player theme folders under the test's data path and checks how the theme runtime lists,
 * applies, rejects, copies and restores them. Other tests check how an example extension's
 * settings and a host extension registry take effect, and the rules for manifests and copy names.
 * Folder gives each theme an 8x8 PNG icon and a 16x16 JPEG preview, so those sizes identify the
 * loaded images in assertions. Some tests write folders before Start so that the first catalog
 * load already includes them.
 */
using System;
using System.IO;
using System.Linq;
using CALRERA.WindowFramework;
using CALRERA.WindowFramework.Demo;
using CALRERA.WindowFramework.Example;
using CALRERA.WindowFramework.Theming;
using CALRERA.WindowFramework.Theming.Json;
using StbImageWriteSharp;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace WindowFramework.Tests
{
    public class PlayerThemeTests : SceneTest
    {
        /// <summary>
        /// Red gives each group a colour that can be told apart when read back: red window, green
        /// tooltip, blue context menu. It also sets a 40 header minimum height and a 64 hotbar
        /// slot.
        /// </summary>
        const string Red = """
            {"formatVersion":1,"id":"player-red","name":"Red","preview":"preview.jpg",
             "window":{"backgroundColor":"#FF0000FF","headerMinimumHeight":40},"tooltip":{"backgroundColor":"#00FF00FF"},
             "contextMenu":{"backgroundColor":"#0000FFFF"},"icons":{"options":"options.png"},
             "extensions":{"example.hotbar":{"slotSize":64,"slotColor":"#FF0000FF"}}}
            """;

        /// <summary>
        /// The themes folder sits inside the per-test data path, so each test sees only its own
        /// folders.
        /// </summary>
        string Root => Path.Combine(DataPath, "WindowFrameworkThemes");

        void Folder(string name, string json)
        {
            var dir = Directory.CreateDirectory(Path.Combine(Root, name)).FullName;
            File.WriteAllText(Path.Combine(dir, "theme.json"), json);
            File.WriteAllBytes(Path.Combine(dir, "options.png"), new Texture2D(8, 8, TextureFormat.RGBA32, false).EncodeToPNG());
            using var jpeg = File.Create(Path.Combine(dir, "preview.jpg"));
            // Writes an all-zero 16x16 RGB JPEG at quality 90; tests check only its width.
            new ImageWriter().WriteJpg(new byte[16 * 16 * 3], 16, 16, ColorComponents.RedGreenBlue, jpeg, 90);
        }

        PlayerThemeRuntime Runtime => Scene.ThemeData.PlayerThemes;

        /// <summary>
        /// Inline background colour as RRGGBBAA hex without '#', which matches the manifest colours
        /// minus their '#'.
        /// </summary>
        static string Hex(VisualElement e) => ColorUtility.ToHtmlStringRGBA(e.style.backgroundColor.value);

        [Fact]
        public void FoldersAreListedAppliedRejectedWithIssuesAndRestored()
        {
            Start();
            Folder("Red", Red);
            // Broken is not valid JSON. Bad parses but names an unknown field in the window group.
            Folder("Broken", "{ \"formatVersion\": 1, \"id\": ");
            Folder("Bad", """{"formatVersion":1,"id":"player-bad","name":"Bad","window":{"nope":1}}""");
            Run("click HotbarSettings", "wait 0.2", "click RefreshPlayerThemes", "wait 0.1");
            // The first three rows come before the folder themes, which is why @4 below selects
            // Red. The expected order is Red, Bad, Broken.
            var rows = Scene.Root.Query<Label>("ThemeSettingsFormLineItemNameLabel").ToList().Select(l => l.text).Skip(3);
            Assert.Equal(new[] { "Red", "Bad", "Broken" }, rows);
            Assert.Equal(16, Runtime.Catalog.Themes[0].Preview.width);

            // Right-clicking the options menu opens the context menu, so its background colour can
            // be read.
            Run("click ThemeSettingsFormLineItemSetActiveButton@4", "click windowFrameOptionsMenu right", "wait 0.1");
            var settings = Window<WindowFrameSettingsView>();
            Assert.Equal("FF0000FF", Hex(settings.Q("windowFrameContent")));
            Assert.Equal(40f, settings.Q("windowFrameHeader").style.minHeight.value.value);
            // Width 8 shows the options icon was loaded from the theme's PNG.
            Assert.Equal(8, settings.Q("windowFrameOptionsMenu").style.backgroundImage.value.texture.width);
            Assert.Equal("00FF00FF", Hex(WindowFrameController.WindowFrameTooltip));
            Assert.Equal("0000FFFF", Hex(Scene.Root.Q(className: "context-menu")));

            // Escape closes the menu, and the first issues button opens the report for Bad.
            Run("key Escape", "click ViewPlayerThemeIssues@1", "wait 0.2");
            Assert.Contains("Unknown field \"nope\" in group \"window\"", Find("PlayerThemeIssuesReport").Q<Label>().text);

            // After restart the saved id is restored. With Red's folder deleted, reloading falls
            // back to builtin-default with a status message and clears the inline colour to the
            // Null keyword.
            Restart();
            Assert.Equal("player-red", Runtime.ActiveId);
            Directory.Delete(Path.Combine(Root, "Red"), true);
            Scene.ThemeData.LoadPlayerThemes();
            Assert.Equal(("builtin-default", "Saved theme unavailable; configured default selected."), (Runtime.ActiveId, Runtime.Status));
            Assert.Equal(StyleKeyword.Null, Window<ToolbarWindowExample>().Q("windowFrameContent").style.backgroundColor.keyword);
        }

        [Fact]
        public void EditableCopyValidatesItsNameAndWritesALoadableFolder()
        {
            Folder("Red", Red);
            Start();
            Run("click HotbarSettings", "wait 0.2", "click ThemeSettingsFormLineItemSetActiveButton@4", "click CreateEditablePlayerThemeCopy", "wait 0.1");
            Assert.Equal("Red (copy)", ((TextField)Find("PlayerThemeCopyName")).value);
            // Each invalid name must show its message and disable Confirm. "red" collides with the
            // Red folder regardless of case.
            foreach (var (name, message) in new[] { ("", "1–80"), ("COM1", "reserved"), ("red", "already exists") })
            {
                Run("type PlayerThemeCopyName " + name);
                Assert.Contains(message, ((Label)Find("PlayerThemeCopyStatus")).text);
                Assert.False(Find("ConfirmPlayerThemeCopy").enabledSelf);
            }
            Run("type PlayerThemeCopyName Mine", "click ConfirmPlayerThemeCopy", "wait 0.3");

            var dir = Path.Combine(Root, "Mine");
            // The copy's image files are written as image-1.png and preview.png next to
            // theme.json.
            Assert.Equal(new[] { "image-1.png", "preview.png", "theme.json" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f));
            Assert.True(Runtime.Catalog.TryGet(Runtime.ActiveId, out var copy));
            Assert.Equal((dir, 0), (copy.DirectoryPath, copy.Manifest.Issues.Count));
            Assert.Equal(16, copy.Preview.width);
            // Every catalog token resolves to a colour, number or texture in the copy, so the copy
            // writes a complete set of values.
            foreach (var entry in PlayerThemeTokenCatalog.Entries)
                Assert.True(copy.Manifest.Values.TryGetColor(entry.Token, out _) || copy.Manifest.Values.TryGetNumber(entry.Token, out _) || copy.Manifest.Values.TryGetTexture(entry.Token, out _), entry.Key);
            // The copy's hotbar extension gains slotBorderColor, which Red does not set.
            Assert.Equal("{\"slotSize\":64,\"slotColor\":\"#FF0000FF\",\"slotBorderColor\":\"#555555FF\"}", copy.Manifest.GetExtensionData()["example.hotbar"].ToString(JsonFormatting.None));
        }

        [Fact]
        public void HotbarDefinitionAppliesItsSettingsAndAThemesExtensionsOverrideThem()
        {
            Folder("Plain", """{"formatVersion":1,"id":"player-plain","name":"Plain"}""");
            Folder("Red", Red);
            Start();
            var slot = Find("HotbarDemo");
            // Until a player theme is selected, the slot has no inline width. Plain applies the
            // definition's 48 and 3A3A40FF, and Red's extension overrides them with 64 and red,
            // which layout reaches after a frame.
            Assert.Equal(StyleKeyword.Null, slot.style.width.keyword);
            Assert.True(Runtime.Select("player-plain", out _));
            Assert.Equal((48f, "3A3A40FF"), (slot.style.width.value.value, Hex(slot)));
            Assert.True(Runtime.Select("player-red", out _));
            Input.Wait(0.1f);
            Assert.Equal((64f, "FF0000FF", 64f), (slot.style.width.value.value, Hex(slot), slot.worldBound.width));
        }

        [Fact]
        public void AnActiveRuleOnAnAncestorHoldsWhileAChildIsPressed()
        {
            Folder("Plain", """{"formatVersion":1,"id":"player-plain","name":"Plain"}""");
            const string pressed = "#windowFrameContent:active";
            var hotbar = DemoDefinitions.All().Single();
            var rules = hotbar.Rules.Append(new DeveloperThemeDefinition.Rule(pressed, "background-color", "slotBorderColor", "color", "#555555FF", 0f, null, "DemoHotbar.uss", DeveloperThemeSelector.Specificity(pressed), hotbar.Rules.Count)).ToList();
            var definition = new DeveloperThemeDefinition("example.hotbar", hotbar.Settings.ToList(), rules);
            // The scene is rebuilt so that each theme's prepared snapshot includes the added
            // :active rule. Input is then rebuilt for the new scene.
            Scene = DemoScene.Build(beforeStart: s =>
            {
                foreach (var theme in s.ThemeData.Themes)
                    theme.SetPreparedSnapshot(DemoScene.Prepare(theme.themeStyleSheet, s.ThemeData.ApplicationStyleSheets[0], new[] { definition }));
            });
            Input = new CommandRunner(Scene, Log);
            Assert.True(Runtime.Select("player-plain", out _));
            Input.Wait(0.2f);
            var content = Window<ToolbarWindowExample>().Q("windowFrameContent");
            var before = Hex(content);
            // Holding a press on the hotbar slot, a descendant of the window content, keeps the
            // content's :active colour until release.
            Run("press HotbarDemo");
            Assert.Equal("555555FF", Hex(content));
            Run("release");
            Assert.Equal(before, Hex(content));
        }

        [Fact]
        public void AnImagePastTheDecodeBudgetIsAnIssueAndTheThemeStillLoads()
        {
            Folder("Big", """{"formatVersion":1,"id":"player-big","name":"Big","icons":{"options":"options.png"}}""");
            // A 4100x4100 RGBA image is 67,240,000 raw bytes. The theme still loads, with one
            // decode-budget issue and no bytes decoded.
            File.WriteAllBytes(Path.Combine(Root, "Big", "options.png"), new Texture2D(4100, 4100, TextureFormat.RGBA32, false).EncodeToPNG());
            Assert.True(PlayerThemeFolder.TryLoad(Root, "Big", out var theme, out _));
            Assert.Contains("decode budget", Assert.Single(theme.Manifest.Issues));
            Assert.Equal(0, theme.DecodedBytes);
        }

        /// <summary>
        /// Test extension that accepts only JSON containing "on":true. Apply adds the badge class,
        /// and disposing its handle removes the class.
        /// </summary>
        sealed class Badge : IPlayerThemeExtension
        {
            public string Namespace => "host.badge";
            public bool Validate(string json, out string error) { error = json.Contains("\"on\":true") ? null : "Badge needs on:true."; return error == null; }
            public string Snapshot(VisualElement scope) => "{\"on\":true}";
            public IDisposable Apply(VisualElement scope, string json) { scope.AddToClassList("badge"); return new Off(scope); }
            sealed class Off : IDisposable { readonly VisualElement _e; public Off(VisualElement e) => _e = e; public void Dispose() => _e.RemoveFromClassList("badge"); }
        }

        [Fact]
        public void HostExtensionsConfiguredBeforeStartAreValidatedAndAppliedAndRefusedAfter()
        {
            Folder("On", """{"formatVersion":1,"id":"player-on","name":"On","extensions":{"host.badge":{"on":true}}}""");
            Folder("Off", """{"formatVersion":1,"id":"player-off","name":"Off","extensions":{"host.badge":{"on":false}}}""");
            var registry = new PlayerThemeExtensionRegistry();
            registry.Register(new Badge());
            // The registry is configured before Start, so the first folder load validates
            // extensions: On is accepted and Off is rejected with the extension's error.
            // Configuring again after start throws.
            Scene = DemoScene.Build(beforeStart: s => s.Controller.ConfigurePlayerThemeExtensions(registry));
            Input = new CommandRunner(Scene, Log);
            Assert.Contains("Badge needs on:true.", Assert.Single(Runtime.Catalog.Rejected).Report);
            var hotbar = Window<ToolbarWindowExample>();
            Assert.True(Runtime.Select("player-on", out _));
            Assert.True(hotbar.ClassListContains("badge"));
            Scene.ThemeData.SetToDefaultTheme();
            Assert.False(hotbar.ClassListContains("badge"));
            Assert.Throws<InvalidOperationException>(() => Scene.Controller.ConfigurePlayerThemeExtensions(new PlayerThemeExtensionRegistry()));
        }

        /// <summary>
        /// Rejects an empty name, a trailing dot, a pipe, a reserved device name with an extension,
        /// and a name taken in any letter case; "Mine (2)" passes. An 81-character name fails even
        /// with a null taken set.
        /// </summary>
        [Theory]
        [InlineData("", false)]
        [InlineData("Mine.", false)]
        [InlineData("a|b", false)]
        [InlineData("nul.txt", false)]
        [InlineData("Taken", false)]
        [InlineData("Mine (2)", true)]
        public void CopyNamesMustBePortableAndFree(string name, bool available)
        {
            var taken = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase) { "taken" };
            Assert.Equal(available, PlayerThemeNaming.IsAvailable(name, taken, out _));
            Assert.False(PlayerThemeNaming.IsAvailable(new string('a', 81), null, out _));
        }

        /// <summary>
        /// A Float version, an uppercase id, an unknown top-level group and a path with .. fail the
        /// parse outright. Bad values inside a known group still parse and are recorded as issues.
        /// </summary>
        [Theory]
        [InlineData("""{"formatVersion":1.0,"id":"player-a","name":"A"}""", false, 0)]
        [InlineData("""{"formatVersion":1,"id":"Player-A","name":"A"}""", false, 0)]
        [InlineData("""{"formatVersion":1,"id":"player-a","name":"A","hud":{}}""", false, 0)]
        [InlineData("""{"formatVersion":1,"id":"player-a","name":"A","icons":{"check":"../x.png"}}""", false, 0)]
        [InlineData("""{"formatVersion":1,"id":"player-a","name":"A","window":{"backgroundColor":"red","borderWidth":99}}""", true, 2)]
        public void ManifestRejectsStructureAndRecordsBadValues(string json, bool parsed, int issues)
        {
            Assert.Equal(parsed, PlayerThemeManifest.TryParse(json, out var manifest, out _));
            Assert.Equal(issues, manifest?.Issues.Count ?? 0);
        }
    }
}
