using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Aldalix.Tests
{
    // Inbound receipts: opened, continued, finished, and carried by the rows they book.
    public class InboundTests : IDisposable
    {
        readonly Ledger ledger = new Ledger();
        Api api;
        string customer;

        public void Dispose() { api?.Dispose(); ledger.Dispose(); }

        /// <summary>
        /// Each test calls this first, and the customer id it stores is what every receipt here is
        /// opened for.
        /// </summary>
        async Task Start()
        {
            api = await ledger.SignIn();
            customer = J.Text(await api.Call("customers", new { name = "李四" }), "id");
        }

        [Fact]
        public async Task AReceiptOpensContinuesAndFinishes()
        {
            await Start();
            var id = InboundOrder.NewId();
            var opened = await InboundOrder.Open(api, customer, id);
            Assert.Equal("李四", opened.CustomerName);
            Assert.Equal(0, opened.InitialQuantity);
            // Passing the receipt time back resumes the same receipt rather than opening a new
            // one.
            var resumed = await InboundOrder.Open(api, customer, id, opened.ReceiptTime);
            Assert.Equal(opened.ReceiptTime, resumed.ReceiptTime);
            await resumed.Finish(api);
            // A finished receipt cannot be resumed.
            var closed = await Assert.ThrowsAsync<Failure>(() => InboundOrder.Open(api, customer, id, opened.ReceiptTime));
            Assert.Equal("本单已结束，请新建入库单。", closed.Message);
        }

        [Fact]
        public async Task AnotherTimeOrCustomerOrNoReceiptIsRefused()
        {
            await Start();
            var id = InboundOrder.NewId();
            await InboundOrder.Open(api, customer, id);
            // The same id with a different time is a conflict with status 409.
            var moved = await Assert.ThrowsAsync<Failure>(() => InboundOrder.Open(api, customer, id, "2020-01-01T00:00:00Z"));
            Assert.Equal(409, moved.Status);
            Assert.Equal("入库单信息不一致，请在入库档案核对。", moved.Message);
            // A time given for an id that was never opened is refused as well.
            await Assert.ThrowsAsync<Failure>(() => InboundOrder.Open(api, customer, InboundOrder.NewId(), "2020-01-01T00:00:00Z"));
            await Assert.ThrowsAsync<ArgumentException>(() => InboundOrder.Open(api, "", id));
            // An inbound ticket needs its receipt, and a raw value with a line break is refused.
            Assert.Throws<ArgumentException>(() => new Ticket("CODE-1", "in", "", false, null));
            Assert.Throws<ArgumentException>(() => new Ticket("CODE-1\nCODE-2", "out", "", false));
        }

        [Fact]
        public async Task ABookedInboundRowCarriesItsReceipt()
        {
            await Start();
            var order = await InboundOrder.Open(api, customer, InboundOrder.NewId());
            var scan = new Scan(api) { Choose = (t, d, c, dup) => Task.FromResult(new Choice { Name = "红茶 · 整条", Quantity = 3 }), Retry = (m, u) => false };
            // The ticket's order text is not kept on an inbound row, as the empty Order below
            // shows.
            Assert.True((await scan.Execute(new Ticket("CODE-IN-1", "in", "ignored", false, order))).Clear);
            var row = J.Rows(await api.Call("history")).Single(r => J.Text(r, "raw") == "CODE-IN-1");
            var entry = new Desk.Entry(row);
            Assert.Equal(order.ReceiptId, entry.ReceiptId);
            Assert.Equal("李四", entry.CustomerName);
            Assert.Equal("", entry.Order);
            var again = await InboundOrder.Open(api, customer, order.ReceiptId, order.ReceiptTime);
            // Reopening counts the three pieces booked on the receipt.
            Assert.Equal(3, again.InitialQuantity);
        }
    }
}
