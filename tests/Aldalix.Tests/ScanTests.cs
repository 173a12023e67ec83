using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Aldalix.Tests
{
    // Scan.Execute on Tickets in the three modes, joined as Desk joins it: Choose answers for the
    // operator and Retry declines.
    public class ScanTests : IDisposable
    {
        readonly Ledger ledger = new Ledger();
        /// <summary>
        /// Holds one entry per Choose call: the raw code, with " duplicate" appended when Choose
        /// was told it is a repeat.
        /// </summary>
        readonly List<string> asked = new List<string>();
        Api api;
        Scan scan;
        InboundOrder receipt;
        /// <summary>
        /// Null makes Choose answer null, which skips the scan.
        /// </summary>
        string pick = "乌龙茶 · 小包";
        int pieces = 1;

        public void Dispose() { api?.Dispose(); ledger.Dispose(); }

        async Task Start()
        {
            api = await ledger.SignIn();
            scan = new Scan(api)
            {
                Choose = (ticket, data, current, duplicate) => { asked.Add(ticket.Raw + (duplicate ? " duplicate" : "")); return Task.FromResult(pick == null ? null : new Choice { Name = pick, Quantity = pieces }); },
                Retry = (reason, uncertain) => false
            };
            var customer = await api.Call("customers", new { name = "王五" });
            receipt = await InboundOrder.Open(api, J.Text(customer, "id"), InboundOrder.NewId());
        }

        /// <summary>
        /// Inbound tickets carry the receipt and an empty order; outbound and check tickets carry
        /// none.
        /// </summary>
        Task<Outcome> In(string raw, bool auto = false) { return scan.Execute(new Ticket(raw, "in", "", auto, receipt)); }
        Task<Outcome> Out(string raw, string order, bool auto = false) { return scan.Execute(new Ticket(raw, "out", order, auto)); }
        Task<Outcome> Check(string raw, string order) { return scan.Execute(new Ticket(raw, "check", order, false)); }

        [Fact]
        public async Task InboundAndOutboundMoveTheStockAsBooked()
        {
            await Start();
            pieces = 2;
            var booked = await In("CODE-0001");
            Assert.True(booked.Clear);
            Assert.Equal("已入库 2 件", booked.Result);
            Assert.Equal(2, booked.Stock);
            Assert.Equal("乌龙茶 · 小包", booked.Name);
            pieces = 1;
            var sold = await Out("CODE-0001", "A-1");
            Assert.Equal("已出库 1 件", sold.Result);
            Assert.Equal(1, sold.Stock);
            // Choose is asked for both manual scans, inbound and outbound.
            Assert.Equal(new[] { "CODE-0001", "CODE-0001" }, asked);
        }

        [Fact]
        public async Task DuplicatesAreSkippedWhenAutomaticAndConfirmedOtherwise()
        {
            await Start();
            await In("CODE-0002");
            // An automatic repeat is skipped without prompting.
            var skipped = await In("CODE-0002", true);
            Assert.Equal("重复扫码，已跳过", skipped.Result);
            Assert.False(skipped.OK);
            Assert.Single(asked);
            // A manual repeat prompts with the duplicate flag and books again, so stock is 1 + 1 =
            // 2.
            var again = await In("CODE-0002");
            Assert.Equal("CODE-0002 duplicate", asked.Last());
            Assert.Equal(2, again.Stock);
            pick = null;
            // A null answer leaves the stock as it was.
            Assert.Equal("已跳过，库存未变", (await Out("CODE-0002", "")).Result);
        }

        [Fact]
        public async Task OutboundWithoutStockIsRefused()
        {
            await Start();
            // Refused before Choose is asked, since nothing is in stock.
            var refused = await Out("CODE-0003", "A-1");
            Assert.Equal("无库存，未出库", refused.Result);
            Assert.Empty(asked);
            await In("CODE-0003");
            pieces = 2;
            // Taking 2 from a stock of 1 fails, and Stock then reads -1.
            var beyond = await Out("CODE-0003", "A-1");
            Assert.False(beyond.OK);
            Assert.Equal(-1, beyond.Stock);
        }

        [Fact]
        public async Task CheckMatchesTheRightOrderAndFlagsBareBarcodesAndMissingOrders()
        {
            await Start();
            // Both a code link and a bare barcode go in and out against order A-1.
            foreach (var raw in new[] { "https://y2wm.cn/99.1000.1/AC10000001abcdefghijklmnopqrstuvwx", "69012345" })
            {
                await In(raw);
                await Out(raw, "A-1");
            }
            var matched = await Check("https://y2wm.cn/99.1000.1/AC10000001abcdefghijklmnopqrstuvwx", "A-1");
            Assert.True(matched.Clear);
            Assert.Equal("匹配原码与订单", matched.Result);
            Assert.Equal("A-1", matched.SaleOrder);
            Assert.Equal("原订单与码不匹配", (await Check("https://y2wm.cn/99.1000.1/AC10000001abcdefghijklmnopqrstuvwx", "B-2")).Result);
            // An empty order still succeeds but only confirms that an outbound row exists.
            var noOrder = await Check("https://y2wm.cn/99.1000.1/AC10000001abcdefghijklmnopqrstuvwx", "");
            Assert.True(noOrder.OK);
            Assert.Equal("未填原单，仅查到出库", noOrder.Result);
            // A bare barcode is found but not Clear, since it cannot tell single items apart.
            var barcode = await Check("69012345", "A-1");
            Assert.False(barcode.Clear);
            Assert.Equal("通用条码，无法区分单件", barcode.Result);
            Assert.Equal("未查到该码出库", (await Check("CODE-NEVER", "A-1")).Result);
        }

        [Fact]
        public async Task AnIssuedBlankLabelAsksForItsProductOnceAndKeepsIt()
        {
            await Start();
            // With an empty name, the issued label has no product yet.
            var batch = new LabelBatch(await api.Call("labels", new { requestId = Guid.NewGuid().ToString("D"), name = "", count = 1 }));
            var label = batch.Codes[0];
            // Even an automatic scan prompts, because the label has no product.
            var first = await In(label, true);
            Assert.Equal(new[] { label }, asked);
            Assert.Equal("乌龙茶 · 小包", first.Name);
            var sold = await Out(label, "A-9", true);
            // The chosen product stays with the label, so the outbound scan does not prompt.
            Assert.Single(asked);
            Assert.Equal("乌龙茶 · 小包", sold.Name);
            Assert.Equal("已出库 1 件", sold.Result);
            // A well-formed code that this account never issued is refused.
            Assert.Equal("标签无效或不属于本账号", (await In("YMC1" + new string('F', 24), true)).Result);
        }

        // The passes of a batch as Desk.OpenBatch sends them: a check, a check again under the product
        // chosen for its blank labels with a new id, then the confirm.
        [Fact]
        public async Task ABatchOfBlankLabelsIsCheckedAgainUnderItsProductAndThenBooked()
        {
            await Start();
            var codes = new LabelBatch(await api.Call("labels", new { requestId = Guid.NewGuid().ToString("D"), name = "", count = 2 })).Codes;
            // These keys form the batch call's body, and confirm false asks for a check only.
            var req = new Dictionary<string, object> { { "id", Guid.NewGuid().ToString("N") }, { "codes", codes }, { "source", "gun" }, { "mode", "in" }, { "order", "" }, { "place", "" }, { "confirm", false } };
            // Attach adds the receipt's fields to the request.
            receipt.Attach(req);
            Func<Task<string[]>> pass = async () => J.Rows(J.Get(await api.Call("batch", req), "items")).Select(row => J.Text(row, "status")).ToArray();
            // Blank labels have no product, so they come back unassigned.
            Assert.Equal(new[] { "unassigned", "unassigned" }, await pass());
            req["id"] = Guid.NewGuid().ToString("N");
            req["labelName"] = "乌龙茶 · 小包";
            Assert.Equal(new[] { "ready", "ready" }, await pass());
            req["confirm"] = true;
            Assert.Equal(new[] { "recorded", "recorded" }, await pass());
        }
    }
}
