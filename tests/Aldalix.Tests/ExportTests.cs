/*
 * Builds ledger and return-check tables through Csv, writes them to temporary files and reads them
 * back. The file extension passed to Write picks CSV or workbook, and the readers delete their
 * file in a finally block. Names that could run as formulas, codes, links, keys and coordinates
 * are checked as escaped or masked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace Aldalix.Tests
{
    // Ledger and return-check exports, written as CSV and as a one-sheet workbook.
    public class ExportTests
    {
        static object Row(string json) { return J.Codec().DeserializeObject(json); }

        /// <summary>
        /// The first row is inbound and carries a code link, a formula-like name, coordinates
        /// inside the customer name and a receipt. The second row is outbound, and its order holds
        /// a key-like token.
        /// </summary>
        static Desk.Entry[] Entries()
        {
            return new[] {
                new Desk.Entry(Row("{\"raw\":\"https://y2wm.cn/99.1000.1/AC1012345abcdefghijklmnopqrstuvwx\",\"name\":\"=SUM(A1) · 小包\",\"time\":\"2026-05-01T01:00:00Z\",\"direction\":\"in\",\"quantity\":2,\"stockAfter\":2,\"stock\":2,\"order\":\"\",\"customerName\":\"王五 31.2304,121.4737\",\"receiptId\":\"r1\",\"receiptTime\":\"2026-05-01T00:00:00Z\",\"place\":\"31.2304, 121.4737\",\"moveId\":7}")),
                new Desk.Entry(Row("{\"raw\":\"6901234567890\",\"name\":\"茶叶 · 整条\",\"time\":\"2026-05-02T01:00:00Z\",\"direction\":\"out\",\"quantity\":1,\"stockAfter\":0,\"stock\":0,\"order\":\"单 sk-abcdefghijklmnop1234 · 4567890\",\"place\":\"杭州\"}"))
            };
        }

        static string Save(Csv table, string extension)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
            table.Write(path);
            return path;
        }

        static string[] CsvLines(Csv table)
        {
            var path = Save(table, ".csv");
            try { return File.ReadAllLines(path, Encoding.UTF8); } finally { File.Delete(path); }
        }

        static string Sheet(Csv table)
        {
            var path = Save(table, ".xlsx");
            try
            {
                // The workbook is a zip, and only the first sheet is read, after checking that the
                // workbook part exists.
                using (var zip = ZipFile.OpenRead(path))
                using (var reader = new StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml").Open()))
                {
                    Assert.NotNull(zip.GetEntry("xl/workbook.xml"));
                    return reader.ReadToEnd();
                }
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void LedgerTabsExportTheirColumnsWithCodesLinksKeysAndPlacesMasked()
        {
            var stock = CsvLines(Csv.Ledger(1, Entries()));
            // TrimStart drops a leading byte-order mark if one is read back.
            Assert.Equal("\"商品规格\",\"库存件数\"", stock[0].TrimStart('\uFEFF'));
            // A name starting with = gets a leading apostrophe, so a spreadsheet shows it as text.
            Assert.Equal("\"'=SUM(A1) · 小包\",\"2\"", stock[1]);
            var moves = CsvLines(Csv.Ledger(2, Entries()));
            // Holds the header plus one line per entry.
            Assert.Equal(3, moves.Length);
            // Times show eight hours ahead of UTC. The customer name holding coordinates is
            // masked, and the receipt time fills the last column.
            Assert.Equal("\"2026-05-01 09:00:00\",\"入库\",\"'=SUM(A1) · 小包\",\"2\",\"2\",\"\",\"已隐藏\",\"2026-05-01 08:00:00\"", moves[1]);
            // Here the order is masked for its key-like token, and with no customer or receipt
            // those columns stay empty.
            Assert.Equal("\"2026-05-02 09:00:00\",\"出库\",\"茶叶 · 整条\",\"1\",\"0\",\"已隐藏\",\"\",\"\"", moves[2]);
            var scans = CsvLines(Csv.Ledger(3, Entries()));
            // Tab 3 adds a state column, which reads registered because a moveId is present. It
            // shows the bare-coordinates place as located without a name.
            Assert.Equal("\"2026-05-01 09:00:00\",\"入库\",\"'=SUM(A1) · 小包\",\"2\",\"已登记\",\"\",\"已定位（暂无地名）\",\"已隐藏\",\"2026-05-01 08:00:00\"", scans[1]);
            Assert.Contains("\"杭州\"", scans[2]);
        }

        [Fact]
        public void NamesHoldingACodeTailAreHiddenWhateverItsSpacing()
        {
            // The name repeats the raw code's last ten digits in full-width form, split
            // differently from the code.
            var entry = new Desk.Entry(Row("{\"raw\":\"AB 123456789012\",\"name\":\"批次 ３４５６７８９０１２ 号\"}"));
            var table = Csv.Ledger(1, new[] { entry });
            Assert.Equal("已隐藏", table.PublicText(entry.Name));
            Assert.Equal("普通茶叶", table.PublicText("普通茶叶"));
            Assert.Equal("已隐藏", table.PublicText("见 http://example.test/a"));
        }

        [Fact]
        public void ReturnCheckExportsOneRowPerMovementAndOneWhenThereIsNone()
        {
            var outcome = new Outcome { Raw = "6901234567890", Name = "茶叶", Order = "A-1", Result = "匹配原码与订单", OK = true, Time = "2026-05-02 09:00:00", Previous = "2026-05-02 10:00:00", Place = "杭州" };
            var history = J.Rows(Row("[{\"time\":\"2026-05-02T01:00:00Z\",\"direction\":\"out\",\"quantity\":1,\"stockAfter\":0,\"order\":\"A-1\"},{\"time\":\"2026-05-01T01:00:00Z\",\"direction\":\"in\",\"quantity\":1,\"stockAfter\":1,\"order\":\"\"}]"));
            var lines = CsvLines(Csv.Return(outcome, history));
            Assert.Equal(3, lines.Length);
            // Each line repeats the outcome columns, then one movement's time, direction,
            // quantity, stock after and order.
            Assert.Equal("\"茶叶\",\"A-1\",\"匹配原码与订单\",\"2026-05-02 09:00:00\",\"2026-05-02 10:00:00\",\"杭州\",\"2026-05-02 09:00:00\",\"出库\",\"1\",\"0\",\"A-1\"", lines[1]);
            // With no history there is still the header and one outcome line.
            Assert.Equal(2, CsvLines(Csv.Return(outcome, new object[0])).Length);
        }

        [Fact]
        public void WorkbookHoldsTheSameRowsWithNumbersAndTimesTyped()
        {
            var xml = Sheet(Csv.Ledger(2, Entries()));
            // The sheet spans four rows by eight columns: a title row, the header and two entries.
            Assert.Contains("<dimension ref=\"A1:H4\" />", xml);
            Assert.Contains(">ICHNAIA · 出入库流水<", xml);
            // The workbook keeps the name as written, without the CSV apostrophe.
            Assert.Contains(">=SUM(A1) · 小包<", xml);
            // Quantities are numeric cells with their own style, and times in column A are stored
            // as values.
            Assert.Contains("<c r=\"D3\" s=\"4\"><v>2</v></c>", xml);
            Assert.Contains("<c r=\"A3\" s=\"5\"><v>", xml);
            Assert.DoesNotContain("6901234567890", xml);
        }

        [Fact]
        public void WriteRefusesOtherFormatsAndKeepsTheOldFileOnFailure()
        {
            var table = Csv.Ledger(1, Entries());
            Assert.Throws<IOException>(() => table.Write(Path.Combine(Path.GetTempPath(), "x.txt")));
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
            File.WriteAllText(path, "old");
            var wide = new Csv("t", Enumerable.Range(0, 27).Select(i => "c" + i).ToArray());
            try
            {
                // 27 columns are refused, the existing file keeps its content, and no temporary
                // file is left behind.
                Assert.Throws<InvalidDataException>(() => wide.Write(path));
                Assert.Equal("old", File.ReadAllText(path));
                Assert.Empty(Directory.GetFiles(Path.GetTempPath(), ".ymkc-*.tmp"));
            }
            finally { File.Delete(path); }
        }
    }
}
