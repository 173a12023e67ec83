/*
 * Feeds decoded JSON and Failure values to the J readers and to Failure.Uncertain. It covers time
 * display, place masking, number and flag parsing, and which failures count as uncertain.
 */
using Xunit;

namespace Aldalix.Tests
{
    // The readers of Models.cs that every reply passes through.
    public class ModelsTests
    {
        static object Reply(string json) { return J.Codec().DeserializeObject(json); }

        [Fact]
        public void TimeShowsUtcAtBeijingOffsetAndDashForNonsense()
        {
            Assert.Equal("2026-03-01 08:30:00", J.Time("2026-03-01T00:30:00Z"));
            // A time without an offset is read as UTC.
            Assert.Equal("2026-03-01 08:30:00", J.Time("2026-03-01T00:30:00"));
            // An explicit +08:00 is shown unchanged.
            Assert.Equal("2026-03-01 00:30:00", J.Time("2026-03-01T00:30:00+08:00"));
            Assert.Equal("—", J.Time("yesterday"));
            Assert.Equal("—", J.Time(""));
        }

        [Fact]
        public void PlaceHidesCoordinatesAndPrefersTheName()
        {
            // A trimmed placeName wins over the coordinates.
            Assert.Equal("上海仓", J.Place(Reply("{\"placeName\":\" 上海仓 \",\"place\":\"31.2, 121.5\"}")));
            // Coordinates are recognised even with a full-width comma and an accuracy suffix, and
            // they are replaced by the located-without-name text.
            Assert.Equal("已定位（暂无地名）", J.Place(Reply("{\"place\":\"31.2304，121.4737 (±20m)\"}")));
            Assert.Equal("未获取", J.Place(Reply("{\"place\":\"  \"}")));
            Assert.Equal("未获取", J.Place(null));
            // A comma-separated text that is not coordinates passes through as written.
            Assert.Equal("A12, 3号库", J.Place(Reply("{\"place\":\"A12, 3号库\"}")));
        }

        [Fact]
        public void NumAndFlagTakeOnlyWholeNumbersAndRealBooleans()
        {
            var row = Reply("{\"a\":42,\"b\":\"42\",\"c\":4.5,\"d\":true,\"e\":\"true\",\"f\":1}");
            Assert.Equal(42, J.Num(row, "a"));
            // A numeric string is parsed, while a fraction, a missing key or a non-object row
            // gives 0.
            Assert.Equal(42, J.Num(row, "b"));
            Assert.Equal(0, J.Num(row, "c"));
            Assert.Equal(0, J.Num(row, "missing"));
            Assert.Equal(0, J.Num(new object[0], "a"));
            Assert.True(J.Flag(row, "d"));
            // Only a JSON true counts, not the string or 1.
            Assert.False(J.Flag(row, "e"));
            Assert.False(J.Flag(row, "f"));
            Assert.False(J.Flag(null, "d"));
        }

        [Fact]
        public void OnlyLostConnectionsTimeoutsAndServerErrorsAreUncertain()
        {
            // No status, as for a lost connection, counts as uncertain, as do 408, 500 and 503;
            // 401, 404 and 409 do not.
            Assert.True(new Failure("x").Uncertain);
            Assert.True(new Failure("x", 408).Uncertain);
            Assert.True(new Failure("x", 500).Uncertain);
            Assert.True(new Failure("x", 503).Uncertain);
            Assert.False(new Failure("x", 401).Uncertain);
            Assert.False(new Failure("x", 404).Uncertain);
            Assert.False(new Failure("x", 409).Uncertain);
        }
    }
}
