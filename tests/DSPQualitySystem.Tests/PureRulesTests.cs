/*
 * Checks the pure rules directly, with no host involved: the pool-taking arithmetic in
 * QualityMath, the framing of the quality blob that a save appends, and the small JSON reader and
 * string writer. Each test calls a static method with hand-built input and compares the exact
 * results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DSPQualitySystem.Save;
using Xunit;

namespace DSPQualitySystem.Tests
{
    public class PureRulesTests
    {
        /// <summary>
        /// The level is poolInc / poolCount, capped at the max of 10 passed in. Row one: 50/10 = 5,
        /// so 4 items take 20, leaving 30 points on 6 items. Row three: 200/10 = 20, capped to 10,
        /// so 3 items take 30, leaving 170 points on 7 items.
        /// </summary>
        [Theory]
        [InlineData(50, 10, 4, 0, 20, 30, 6)]   // level 5, 4 items taken
        [InlineData(50, 10, 25, 0, 50, 0, 0)]   // count clamped to the pool's 10 items
        [InlineData(200, 10, 3, 0, 30, 170, 7)] // level 20 capped at maxLevel 10
        public void TakeStackAboveTakesAtThePoolLevel(int poolInc, int poolCount, int count, int min,
            int taken, int restPoints, int restCount)
        {
            int rp, rc;
            Assert.Equal(taken, QualityMath.TakeStackAbove(poolInc, poolCount, count, min, 10, out rp, out rc));
            Assert.Equal(restPoints, rp);
            Assert.Equal(restCount, rc);
        }

        /// <summary>
        /// The pool level 30/10 = 3 is under the minimum of 4. The call returns 0, yet 5 items
        /// still leave with their 3-point share, which leaves 15 points on 5 items.
        /// </summary>
        [Fact]
        public void TakeStackAboveBelowMinimumBringsNoPointsButTheItemsLeaveThePool()
        {
            int rp, rc;
            Assert.Equal(0, QualityMath.TakeStackAbove(30, 10, 5, 4, 10, out rp, out rc));
            Assert.Equal(15, rp);
            Assert.Equal(5, rc);
        }

        [Fact]
        public void BlobCodecRoundTripsAfterLeadingBytes()
        {
            byte[] payload = Encoding.UTF8.GetBytes("{\"version\":1}");
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(new byte[] { 1, 2, 3, 4, 5 });
            QualityBlobCodec.Append(w, payload);
            // Reading starts after the five leading bytes, where Append began, so the codec must
            // work when the trailer is not at offset 0.
            ms.Position = 5;
            byte[] read;
            string fail;
            Assert.True(QualityBlobCodec.TryRead(new BinaryReader(ms), out read, out fail), fail);
            Assert.Equal(payload, read);
        }

        [Theory]
        [InlineData("eos")]
        [InlineData("magic")]
        [InlineData("length")]
        [InlineData("checksum")]
        public void BlobCodecRefusesBadTrailers(string damage)
        {
            var ms = new MemoryStream();
            QualityBlobCodec.Append(new BinaryWriter(ms), new byte[] { 10, 20, 30 });
            byte[] bytes = ms.ToArray();
            if (damage == "eos") bytes = new byte[0];
            if (damage == "magic") bytes[0] ^= 0xFF;
            // Setting the low byte of the little-endian length field makes the declared length 127
            // for a 3-byte payload.
            if (damage == "length") bytes[8] = 0x7F;
            // Byte 12 comes after the three four-byte header fields, so flipping it changes the
            // stored data and the checksum no longer matches.
            if (damage == "checksum") bytes[12] ^= 0xFF;
            byte[] read;
            string fail;
            Assert.False(QualityBlobCodec.TryRead(new BinaryReader(new MemoryStream(bytes)), out read, out fail));
            Assert.False(string.IsNullOrEmpty(fail));
            Assert.Null(read);
        }

        [Fact]
        public void JsonLiteParsesNestedObject()
        {
            var root = (Dictionary<string, object>)JsonLite.Parse(
                "{\"n\": 12, \"d\": -1.5, \"s\": \"a\\\"b\\u0041\\n\", \"t\": true, \"z\": null, \"a\": [1, {\"k\": false}]}");
            Assert.Equal(12L, root["n"]);
            Assert.Equal(-1.5, root["d"]);
            Assert.Equal("a\"bA\n", root["s"]);
            Assert.Equal(true, root["t"]);
            Assert.Null(root["z"]);
            var a = (List<object>)root["a"];
            Assert.Equal(1L, a[0]);
            Assert.Equal(false, ((Dictionary<string, object>)a[1])["k"]);
        }

        [Fact]
        public void JsonLiteWriteStringRoundTripsThroughParse()
        {
            string text = "q\"b\\s/\r\n\t\u0001end";
            var sb = new StringBuilder();
            JsonLite.WriteString(sb, text);
            Assert.Equal("\"q\\\"b\\\\s/\\r\\n\\t\\u0001end\"", sb.ToString());
            Assert.Equal(text, JsonLite.Parse(sb.ToString()));
        }
    }
}
