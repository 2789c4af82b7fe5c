/*
 * Checks JsonSplitter, which cuts a JSON token into pieces around a size threshold. It cuts only
 * between whole values and rebuilds the enclosing property path in each piece, so every piece
 * parses on its own. Joining the pieces' arrays restores the original elements in order, and a
 * null token yields no pieces.
 */
using System.Linq;
using Draberel.Common.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Draberel.Common.Tests
{
    public class JsonSplitterTests
    {
        /// <summary>
        /// The first argument is the size after which a cut is made; pieces are compared in compact
        /// form.
        /// </summary>
        private static string[] Split(int splitAfter, string json) =>
            new JsonSplitter().Split(splitAfter, JToken.Parse(json)).Select(t => t.ToString(Formatting.None)).ToArray();

        [Fact]
        public void ArrayIsCutAfterWholeElementsAndReopenedWithItsPath()
        {
            var json = "{\"items\":[" + string.Join(",", Enumerable.Range(0, 12).Select(i => $"{{\"i\":{i}}}")) + "]}";
            var pieces = Split(60, json);

            Assert.True(pieces.Length > 1);
            Assert.All(pieces, p => Assert.StartsWith("{\"items\":[{\"i\":", p));
            Assert.Equal(Enumerable.Range(0, 12), pieces.SelectMany(p => JObject.Parse(p)["items"]).Select(i => (int)i["i"]));
        }

        [Fact]
        public void RestAfterTheLastCutIsKept()
        {
            var pieces = Split(5, "{\"a\":1,\"b\":[1,2,3],\"c\":\"x\"}");
            // The remainder after the last cut becomes a piece of its own instead of being lost.
            Assert.Equal(new[] { "{\"a\":1,\"b\":[1,2,3]}", "{\"c\":\"x\"}" }, pieces);
        }

        [Fact]
        public void StringsAreNotCutInside()
        {
            // Braces, brackets, commas and escaped quotes inside a string value are not treated as
            // structure.
            var pieces = Split(10, "{\"list\":[{\"t\":\"a, {b} [c] \\\"q\\\"\"},{\"t\":\"d\"}]}");
            Assert.Equal(new[] { "{\"list\":[{\"t\":\"a, {b} [c] \\\"q\\\"\"}]}", "{\"list\":[{\"t\":\"d\"}]}" }, pieces);
            Assert.Equal(new[] { "{\"small\":true}" }, Split(1000, "{\"small\":true}"));
            // Input under the threshold comes back as a single piece, and null yields no pieces.
            Assert.Empty(new JsonSplitter().Split(10, null));
        }
    }
}
