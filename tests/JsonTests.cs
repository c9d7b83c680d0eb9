/*
 * Checks JNode.Parse on a document that uses every string escape, nesting, an exponent number and
 * a repeated key, then requires null for ten malformed inputs.
 */
using Xunit;

namespace SydaTia.Tests
{
    public class JsonTests
    {
        [Fact]
        public void ParseFollowsTheJsonRules()
        {
            JNode j = JNode.Parse(" {\"a\":\"q\\\"\\\\\\/\\b\\f\\n\\r\\t\\u4e2d\",\"n\":{\"arr\":[1,-2.5e3,true,null,[]]},\"a\":0} ");
            // The later "a":0 does not replace the first value: the lookup still yields the
            // escaped string.
            Assert.Equal("q\"\\/\b\f\n\r\t中", j["a"].AsStr(null));
            JNode arr = j["n"]["arr"];
            Assert.Equal(JKind.Num, arr.A[1].Kind);
            // A Num node keeps its source text in S, while AsLong converts that text, giving
            // -2500.
            Assert.Equal("-2.5e3", arr.A[1].S);
            Assert.Equal(-2500, arr.A[1].AsLong(0));
            Assert.True(arr.A[2].B);
            Assert.Equal(JKind.Null, arr.A[3].Kind);
            Assert.Empty(arr.A[4].A);
            foreach (string bad in new[] { "", "{", "[1,]", "{\"a\" 1}", "01", "\"\\x\"", "\"a\nb\"", "{} x", "tru", "1." })
                Assert.Null(JNode.Parse(bad));
        }
    }
}
