/*
 * Checks the theming JSON reader and writer without a scene. The tests cover value kinds and
 * strict casts, compact and indented output, reparsing, deep cloning, one-based error positions
 * and the nesting limit. The last test checks how the player theme manifest reports malformed JSON
 * and a non-integer format version.
 */
using System;
using CALRERA.WindowFramework.Theming;
using CALRERA.WindowFramework.Theming.Json;
using Xunit;

namespace WindowFramework.Tests
{
    public class JsonTests
    {
        [Fact]
        public void ParseReadsKindsAndValues()
        {
            var o = JsonObject.Parse("{\"i\":-12,\"f\":1.5e2,\"s\":\"a\\\"b\\u0041\\n\",\"b\":true,\"n\":null,\"a\":[1,{\"x\":[]}],\"o\":{}}");
            Assert.Equal(JsonKind.Integer, o["i"].Type);
            Assert.Equal(-12, (int)o["i"]);
            Assert.Equal(JsonKind.Float, o["f"].Type);
            // 1.5e2 is read as Float even though its value, 150, is a whole number.
            Assert.Equal(150.0, (double)o["f"]);
            Assert.Equal("a\"bA\n", (string)o["s"]);
            Assert.True((bool)o["b"]);
            Assert.Equal(JsonKind.Null, o["n"].Type);
            Assert.Equal(JsonKind.Array, o["a"].Type);
            Assert.Equal(JsonKind.Object, o["o"].Type);
            // A missing key gives null instead of throwing.
            Assert.Null(o["missing"]);
            Assert.Equal(7, o.Count);
            // Casts do not convert between kinds: casting a String or a Float value to int throws
            // InvalidCastException.
            Assert.Throws<InvalidCastException>(() => (int)o["s"]);
            Assert.Throws<InvalidCastException>(() => (int)o["f"]);
        }

        [Fact]
        public void WriteRoundTripsCompactAndIndented()
        {
            // Keys are written in insertion order. 12.5f is written as 12.5 and the tab is escaped
            // as \t, as the compact string below shows.
            var o = new JsonObject { ["formatVersion"] = 1, ["name"] = "Tab\there", ["size"] = 12.5f, ["none"] = JsonValue.CreateNull() };
            var nested = new JsonObject { ["x"] = true };
            o["nested"] = nested;
            string compact = o.ToString(JsonFormatting.None);
            Assert.Equal("{\"formatVersion\":1,\"name\":\"Tab\\there\",\"size\":12.5,\"none\":null,\"nested\":{\"x\":true}}", compact);
            string indented = o.ToString(JsonFormatting.Indented);
            // Indented output uses two spaces per level and \n line breaks.
            Assert.Contains("\n  \"nested\": {\n    \"x\": true\n  }\n}", indented);
            Assert.Equal(compact, JsonObject.Parse(indented).ToString(JsonFormatting.None));
            // Setting nested["x"] to false after cloning leaves the clone's value true, so
            // DeepClone copies nested objects too.
            var clone = (JsonObject)o.DeepClone();
            nested["x"] = false;
            Assert.True((bool)((JsonObject)clone["nested"])["x"]);
        }

        /// <summary>
        /// Line and position are one-based and point at the offending token. In "{\"a\":\"open",
        /// characters 1 to 10 are consumed and input ends at 11. In the duplicate-key case, 8 is
        /// the second key's opening quote. "[1]" fails at 1 because the root is not an object.
        /// </summary>
        [Theory]
        [InlineData("{\"a\":1,\n  \"b\": tru}", 2, 8)]
        [InlineData("{\"a\":1,\"a\":2}", 1, 8)]
        [InlineData("{\"a\":1} x", 1, 9)]
        [InlineData("[1]", 1, 1)]
        [InlineData("{\"a\":\"open", 1, 11)]
        public void ParseErrorsCarryLineAndPosition(string json, int line, int position)
        {
            var e = Assert.Throws<JsonParseException>(() => JsonObject.Parse(json));
            Assert.IsAssignableFrom<FormatException>(e);
            Assert.Equal(line, e.LineNumber);
            Assert.Equal(position, e.LinePosition);
        }

        [Fact]
        public void NestingDeeperThanTheLimitIsRejected()
        {
            // Nest(d) writes d-1 bracket pairs, so with the root object the depth is d: 32 levels
            // parse and 33 throw.
            string Nest(int depth) => new string('[', depth - 1) + new string(']', depth - 1);
            JsonObject.Parse("{\"a\":" + Nest(32) + "}");
            Assert.Throws<JsonParseException>(() => JsonObject.Parse("{\"a\":" + Nest(33) + "}"));
        }

        [Fact]
        public void ManifestReportsMalformedJsonWithItsPosition()
        {
            Assert.False(PlayerThemeManifest.TryParse("{\"formatVersion\":1,\n\"id\":\"player-a\",\"id\":\"player-b\"}", out var manifest, out var error));
            Assert.Null(manifest);
            Assert.Contains("line 2, position 17", error);
            Assert.True(PlayerThemeManifest.TryParse("{\"formatVersion\":1,\"id\":\"player-ok\",\"name\":\"Ok\"}", out manifest, out error), error);
            Assert.Equal("player-ok", manifest.Id);
            // ToJson matches a reparse written indented, so the manifest writes indented JSON.
            Assert.Equal(manifest.ToJson(), JsonObject.Parse(manifest.ToJson()).ToString(JsonFormatting.Indented));
            // 1.0 parses as a Float, so it fails the check that formatVersion is the integer 1.
            Assert.False(PlayerThemeManifest.TryParse("{\"formatVersion\":1.0,\"id\":\"player-ok\",\"name\":\"Ok\"}", out _, out error));
            Assert.Equal("formatVersion must be 1.", error);
        }
    }
}
