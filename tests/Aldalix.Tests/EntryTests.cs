/*
 * Builds Desk.Entry values from decoded JSON rows and checks the text each one shows. A batch
 * entry summarises its Parts, and a single row reads its own fields. Setting Open, IsPart or
 * Position changes what the same entry shows.
 */
using System;
using Xunit;

namespace Aldalix.Tests
{
    // How a ledger row, or a batch of rows, reads in the trace grid and the exports.
    public class EntryTests
    {
        /// <summary>
        /// Leaves Parts unset, so the entry reads as a single row.
        /// </summary>
        static Desk.Entry Row(string json) { return new Desk.Entry { Row = J.Codec().DeserializeObject(json) }; }

        [Fact]
        public void ABatchNamesItsProductsAndCountsWhatIsStillUnposted()
        {
            var parts = new[] {
                Row("{\"name\":\"A\",\"quantity\":1,\"mode\":\"in\",\"moveId\":1}"),
                Row("{\"name\":\"A\",\"quantity\":2,\"mode\":\"in\"}"),
                Row("{\"name\":\"B\",\"quantity\":1,\"mode\":\"in\",\"moveId\":3}"),
                Row("{\"name\":\"\",\"quantity\":1,\"mode\":\"in\"}")
            };
            var batch = new Desk.Entry { Row = parts[0].Row, Parts = parts };
            // Shows the first part's name, the 2 distinct named products (A and B), and the one
            // blank-named row counted as awaiting identification.
            Assert.Equal("A 等 2 种，1 条待识别", batch.TraceProduct);
            // Counts 1 + 2 + 1 + 1 pieces across the four parts.
            Assert.Equal("5 件", batch.TraceCount);
            // The two parts without a moveId count as unposted.
            Assert.Equal("2 条未记账", batch.TraceState);
            Assert.Equal("已登记 2 条，未记账 2 条", batch.StateTip);
            Assert.Equal("展开 4 条", batch.ActionText);
            batch.Open = true;
            Assert.Equal("收起", batch.ActionText);
            // A batch whose parts are all unposted reads without a count.
            Assert.Equal("未记账", new Desk.Entry { Row = parts[1].Row, Parts = new[] { parts[1], parts[3] } }.TraceState);
        }

        [Fact]
        public void ASingleRowReadsCheckedCorrectedOrRegistered()
        {
            Assert.Equal("已核验", Row("{\"mode\":\"check\",\"moveId\":1}").TraceState);
            Assert.Equal("已更正", Row("{\"mode\":\"in\",\"moveId\":1,\"edited\":true}").TraceState);
            Assert.Equal("已登记", Row("{\"mode\":\"out\",\"moveId\":1}").TraceState);
            Assert.Equal("", Row("{\"direction\":\"out\",\"customerName\":\"王五\"}").CustomerName);
            Assert.Equal("未关联客户", Row("{\"direction\":\"in\"}").CustomerName);
            Assert.Equal("", Row("{\"receiptTime\":\"2026-01-01T00:00:00Z\"}").ReceiptTime);
            var part = Row("{\"time\":\"2020-01-01T00:00:00Z\"}");
            // Midnight UTC shows eight hours later, with a two-digit year.
            Assert.Equal("20-01-01 08:00:00", part.ShortTime);
            part.IsPart = true; part.Position = 3;
            Assert.Equal("第 3 条", part.ShortTime);
        }
    }
}
