/*
 * The ledger half of the stand-in (see LedgerServer.cs): scans, movements, batches, receipts,
 * customers, labels and corrections. Stock is never stored: it is the sum of an account's booked
 * inbound minus outbound movements of a code, and each movement keeps the running stock after it.
 * A lookup that carries a scanId records a scan; a record books a movement and marks that scan as
 * posted through its moveId.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Aldalix.Stubs;

public sealed partial class LedgerServer {
    static bool IsLabel(string raw) => Regex.IsMatch(raw, @"\AYMC1[0-9A-F]{24}\z");
    bool Owned(Account me, string raw) => issued.TryGetValue(raw, out var store) && store == me.Store;
    static long Stock(Account me, string raw) => me.Moves.Where(m => m.Raw == raw).Sum(m => m.Direction == "in" ? m.Quantity : -m.Quantity);

    /// <summary>
    /// The code segment of a y2wm code, such as "AC2012345", which the client offers to remember a
    /// product for; null for any other code.
    /// </summary>
    static string Segment(string raw) {
        var match = Regex.Match(raw, @"\A(?i:https://y2wm\.cn)/99\.1000\.1/(AC[123][0-4][0-9]{5})[0-9a-zA-Z]{24,70}\z");
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// The name this account last booked the code under, or "".
    /// </summary>
    static string CodeName(Account me, string raw) => me.Moves.LastOrDefault(m => m.Raw == raw && m.Name.Length > 0)?.Name ?? "";

    /// <summary>
    /// A label takes the name of its latest named movement in any account of the store, or the name
    /// it was issued with; "" means it is still blank.
    /// </summary>
    static string LabelName(Store store, string raw) {
        var named = store.Members.SelectMany(a => a.Moves).Where(m => m.Raw == raw && m.Name.Length > 0).OrderBy(m => m.Id).LastOrDefault();
        return named?.Name ?? store.Labels.FirstOrDefault(b => b.Codes.Contains(raw))?.Name ?? "";
    }

    /// <summary>
    /// level is label, unassigned or invalidlabel for label codes; code when this account booked
    /// the code under a name; segment when names were remembered for its segment (automatic only
    /// when there is exactly one); none otherwise.
    /// </summary>
    Dictionary<string, object> Match(Account me, string raw) {
        string[] none = new string[0];
        if (IsLabel(raw)) {
            if (!Owned(me, raw)) return Row("level", "invalidlabel", "automatic", false, "name", "", "names", none);
            string label = LabelName(me.Store, raw);
            return label.Length == 0 ? Row("level", "unassigned", "automatic", false, "name", "", "names", none)
                : Row("level", "label", "automatic", true, "name", label, "names", new[] { label });
        }
        string own = CodeName(me, raw);
        if (own.Length > 0) return Row("level", "code", "automatic", true, "name", own, "names", new[] { own });
        string segment = Segment(raw);
        if (segment != null && me.Segments.TryGetValue(segment, out var names) && names.Count > 0)
            return Row("level", "segment", "automatic", names.Count == 1, "name", names.Count == 1 ? names[0] : "", "names", names.ToArray());
        return Row("level", "none", "automatic", false, "name", "", "names", none);
    }

    static void CheckRaw(string raw, int limit) {
        if (string.IsNullOrWhiteSpace(raw) || raw.Length > limit || raw.IndexOfAny(new[] { '\r', '\n' }) >= 0)
            throw new Refusal(400, "请每次读取一个完整的码，最长 " + limit + " 个字符。");
    }

    static string Mode(object body, params string[] allowed) {
        string mode = Text(body, "mode");
        if (!allowed.Contains(mode)) throw new Refusal(400, "不支持这种扫码方式。");
        return mode;
    }

    static object Previous(ScanRow scan) => scan == null ? null : Row("time", scan.Time, "place", scan.Place);

    static object MoveRow(Move m) => Row("id", m.Id, "moveId", m.Id, "scanId", m.ScanId, "direction", m.Direction, "raw", m.Raw,
        "order", m.Order, "quantity", m.Quantity, "stockAfter", m.StockAfter, "time", m.Time, "name", m.Name, "note", m.Note,
        "edited", m.Edited, "place", m.Place, "customerId", m.CustomerId, "customerName", m.CustomerName,
        "receiptId", m.ReceiptId, "receiptTime", m.ReceiptTime);

    static object ScanOut(ScanRow s) => Row("scanId", s.ScanId, "raw", s.Raw, "name", s.Name, "time", s.Time, "mode", s.Mode,
        "order", s.Order, "quantity", s.Quantity, "moveId", s.Move?.Id, "stockAfter", s.Move?.StockAfter, "batchNo", s.BatchNo,
        "edited", s.Edited, "source", s.Source, "place", s.Place, "note", s.Note, "customerId", s.CustomerId,
        "customerName", s.CustomerName, "receiptId", s.ReceiptId, "receiptTime", s.ReceiptTime);

    static object ReceiptRow(Account me, Receipt r) => Row("customerId", r.CustomerId, "customerName", r.CustomerName,
        "receiptId", r.ReceiptId, "receiptTime", r.ReceiptTime, "closedAt", r.ClosedAt.Length == 0 ? null : r.ClosedAt,
        "quantity", me.Moves.Where(m => m.Direction == "in" && m.ReceiptId == r.ReceiptId).Sum(m => m.Quantity));

    static object[] InventoryRows(Account me) => me.Moves.GroupBy(m => m.Raw, StringComparer.Ordinal)
        .OrderByDescending(g => g.Max(m => m.Id))
        .Select(g => (object)Row("raw", g.Key, "name", CodeName(me, g.Key), "stock", Stock(me, g.Key), "time", g.Last().Time)).ToArray();

    static object[] HistoryRows(Account me) => me.Moves.AsEnumerable().Reverse().Select(MoveRow).ToArray();

    /// <summary>
    /// The open receipt an inbound scan names; a missing or finished one refuses the request.
    /// </summary>
    static Receipt OpenReceipt(Account me, object body) {
        string customerId = Text(body, "customerId"), receiptId = Text(body, "receiptId");
        var receipt = me.Receipts.FirstOrDefault(r => r.ReceiptId == receiptId && r.CustomerId == customerId);
        if (customerId.Length == 0 || receiptId.Length == 0 || receipt == null) throw new Refusal(409, "本账号没有这张入库单，请先新建入库单。");
        if (receipt.ClosedAt.Length > 0) throw new Refusal(409, "本单已结束，请新建入库单。");
        return receipt;
    }

    static void Attach(ScanRow scan, Receipt receipt) {
        if (receipt == null) return;
        scan.CustomerId = receipt.CustomerId; scan.CustomerName = receipt.CustomerName;
        scan.ReceiptId = receipt.ReceiptId; scan.ReceiptTime = receipt.ReceiptTime;
    }

    /// <summary>
    /// Books one movement at the end of the account's ledger and links it to its scan.
    /// </summary>
    Move Book(Account me, ScanRow scan, string direction, long quantity, string name, string order, Receipt receipt) {
        long stock = Stock(me, scan.Raw);
        var move = new Move {
            Id = ++sequence, Raw = scan.Raw, Direction = direction, Quantity = quantity, Name = name, Order = order, Time = Now(),
            StockAfter = direction == "in" ? stock + quantity : stock - quantity, ScanId = scan.ScanId, Place = scan.Place
        };
        if (direction == "in" && receipt != null) {
            move.CustomerId = receipt.CustomerId; move.CustomerName = receipt.CustomerName;
            move.ReceiptId = receipt.ReceiptId; move.ReceiptTime = receipt.ReceiptTime;
            Attach(scan, receipt);
        }
        me.Moves.Add(move);
        scan.Move = move; scan.Quantity = quantity; scan.Name = name;
        return move;
    }

    // Single scans.

    object Lookup(Exchange x) {
        Need(x, true);
        var me = x.User;
        string raw = Text(x.Body, "raw"), scanId = Text(x.Body, "scanId");
        CheckRaw(raw, 16000);
        var previous = me.Scans.LastOrDefault(s => s.Raw == raw && s.ScanId != scanId);
        var match = Match(me, raw);
        string name = IsLabel(raw) ? (string)match["name"] : CodeName(me, raw);
        // A lookup with a scanId is itself a scan; a retried one is recorded once.
        if (scanId.Length > 0 && !me.Scans.Any(s => s.ScanId == scanId)) {
            string mode = Mode(x.Body, "in", "out", "check");
            var scan = new ScanRow {
                ScanId = scanId, Raw = raw, Mode = mode, Order = mode == "in" ? "" : Text(x.Body, "order").Trim(), Time = Now(),
                Name = Or(name, Flag(match, "automatic") ? (string)match["name"] : ""), Source = Or(Text(x.Body, "source"), "gun"),
                Place = Text(x.Body, "place").Trim()
            };
            if (mode == "in") Attach(scan, me.Receipts.FirstOrDefault(r => r.ReceiptId == Text(x.Body, "receiptId") && r.CustomerId == Text(x.Body, "customerId")));
            me.Scans.Add(scan);
        }
        return Row("name", name, "match", match, "stock", Stock(me, raw), "history", me.Moves.Where(m => m.Raw == raw).Reverse().Select(MoveRow).ToArray(),
            "previousScan", Previous(previous), "risk", "");
    }

    object Record(Exchange x) {
        Need(x, true);
        var me = x.User;
        var body = x.Body;
        string requestId = Text(body, "requestId");
        if (requestId.Length == 0) throw new Refusal(400, "缺少请求编号。");
        if (me.Records.TryGetValue(requestId, out var done)) return done;
        string raw = Text(body, "raw"), direction = Text(body, "direction"), name = Text(body, "name").Trim(), scanId = Text(body, "scanId");
        string order = direction == "in" ? "" : Text(body, "order").Trim();
        long quantity = Num(body, "quantity");
        CheckRaw(raw, 16000);
        if (direction != "in" && direction != "out") throw new Refusal(400, "只能登记入库或出库。");
        if (quantity < 1) throw new Refusal(400, "件数须为正整数。");
        if (name.Length == 0) throw new Refusal(400, "请先选定商品品规。");
        if (IsLabel(raw) && !Owned(me, raw)) throw new Refusal(409, "标签无效或不属于本账号。");
        if (IsLabel(raw) && quantity != 1) throw new Refusal(400, "电子标签每码限 1 件。");
        var receipt = direction == "in" ? OpenReceipt(me, body) : null;
        long stock = Stock(me, raw);
        // A confirmed duplicate names the newest row it saw; anything booked since refuses it.
        if (Get(body, "confirmAfterId") != null) {
            var newest = me.Moves.LastOrDefault(m => m.Raw == raw);
            if (newest == null || Text(body, "confirmAfterId") != newest.Id.ToString(CultureInfo.InvariantCulture))
                throw new Refusal(409, "流水有变化，请重新扫码核对。", Row("code", "duplicate", "stock", stock));
        }
        if (direction == "out" && quantity > stock) throw new Refusal(409, "库存不足，未出库。", Row("stock", stock));
        var scan = scanId.Length == 0 ? null : me.Scans.FirstOrDefault(s => s.ScanId == scanId);
        if (scan != null && scan.Move != null) throw new Refusal(409, "这次扫码已经登记，请重新扫码。");
        if (scan == null) {
            // A record without an earlier lookup still leaves its own scan row.
            scan = new ScanRow { ScanId = Or(scanId, Guid.NewGuid().ToString("N")), Raw = raw, Mode = direction, Time = Now(), Source = "record", Place = "" };
            me.Scans.Add(scan);
        }
        scan.Order = order;
        var move = Book(me, scan, direction, quantity, name, order, receipt);
        string segment = Segment(raw);
        if (Flag(body, "remember") && segment != null) {
            if (!me.Segments.TryGetValue(segment, out var names)) me.Segments[segment] = names = new List<string>();
            if (!names.Contains(name)) names.Add(name);
        }
        var reply = Row("id", move.Id, "moveId", move.Id, "scanId", scan.ScanId, "raw", raw, "direction", direction, "order", order,
            "quantity", quantity, "name", name, "stockAfter", move.StockAfter, "time", move.Time);
        me.Records[requestId] = reply;
        return reply;
    }

    // Batches of up to 100 codes.

    object Batch(Exchange x) {
        Need(x, true);
        var me = x.User;
        var body = x.Body;
        string id = Text(body, "id");
        if (id.Length == 0) throw new Refusal(400, "缺少批次编号。");
        if (me.Batches.TryGetValue(id, out var done)) return done;
        string mode = Mode(body, "in", "out", "check");
        string[] codes = (Get(body, "codes") as object[] ?? new object[0]).Select(c => c as string).ToArray();
        if (codes.Length < 1 || codes.Length > 100 || codes.Any(c => string.IsNullOrWhiteSpace(c) || c.Length > 1024 || c.IndexOfAny(new[] { '\r', '\n' }) >= 0)
            || codes.Distinct(StringComparer.Ordinal).Count() != codes.Length)
            throw new Refusal(400, "请每组读取 1 至 100 个不同的商品码。过长的码请改为单独读取。");
        string order = mode == "in" ? "" : Text(body, "order").Trim(), labelName = Text(body, "labelName").Trim();
        bool confirm = Flag(body, "confirm") && mode != "check";
        var receipt = mode == "in" ? OpenReceipt(me, body) : null;
        var items = new List<Dictionary<string, object>>();
        var names = new List<string>();
        foreach (string code in codes) {
            long stock = Stock(me, code);
            var rows = me.Moves.Where(m => m.Raw == code).ToList();
            var match = Match(me, code);
            string name = Flag(match, "automatic") ? (string)match["name"] : "", status, time = "";
            bool label = IsLabel(code);
            if (label && !Owned(me, code)) status = "invalidlabel";
            else if (mode == "check") {
                var outs = rows.Where(m => m.Direction == "out").Reverse().ToList();
                var included = outs.FirstOrDefault(m => order.Length == 0 || m.Order == order);
                status = included != null ? "matched" : outs.Count > 0 ? "mismatch" : "notfound";
                if (included != null) { time = included.Time; name = Or(included.Name, name); }
            } else {
                // labelName names the blank labels of this batch before anything else is judged.
                if (label && name.Length == 0) name = labelName;
                var newest = rows.LastOrDefault();
                bool duplicate = mode == "in" ? stock > 0
                    : (order.Length > 0 && rows.Any(m => m.Direction == "out" && m.Order == order)) || (newest != null && newest.Direction == "out" && newest.Order == order);
                status = mode == "in" && label && name.Length == 0 ? "unassigned" : duplicate ? "duplicate" : mode == "out" && stock < 1 ? "nostock" : "ready";
            }
            names.Add(name);
            items.Add(Row("raw", code, "name", name, "status", status, "stock", stock, "quantity", 1, "time", time,
                "previousScan", Previous(me.Scans.LastOrDefault(s => s.Raw == code))));
        }
        var reply = Row("id", id, "items", items.ToArray());
        // Previews are answered afresh each time; a confirmed batch or a check is recorded once.
        if (!confirm && mode != "check") return reply;
        for (int i = 0; i < codes.Length; i++) {
            var scan = new ScanRow {
                ScanId = Guid.NewGuid().ToString("N"), Raw = codes[i], Mode = mode, Order = order, Name = names[i], Time = Now(),
                Source = Or(Text(body, "source"), "gun"), Place = Text(body, "place").Trim(), BatchNo = id
            };
            me.Scans.Add(scan);
            if (mode == "in") Attach(scan, receipt);
            if ((string)items[i]["status"] != "ready") continue;
            var move = Book(me, scan, mode, 1, names[i], order, receipt);
            items[i]["status"] = "recorded";
            items[i]["stock"] = move.StockAfter;
            items[i]["time"] = move.Time;
        }
        me.Batches[id] = reply;
        return reply;
    }

    /// <summary>
    /// The products this store has booked, by name without the packaging suffix. A plain barcode
    /// booked as a case, carton or pack fills the matching barcode field.
    /// </summary>
    object Catalog(Exchange x) {
        Need(x, false);
        var moves = x.User.Store.Members.SelectMany(a => a.Moves).Where(m => m.Name.Length > 0).OrderBy(m => m.Id).ToList();
        string Barcode(IEnumerable<Move> group, string pack) => group.LastOrDefault(m => Regex.IsMatch(m.Raw, @"\A(?:[0-9]{8}|[0-9]{12,14})\z") && m.Name.EndsWith("· " + pack, StringComparison.Ordinal))?.Raw ?? "";
        var items = moves.GroupBy(m => Product(m.Name), StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => (object)Row("name", g.Key, "brand", "", "caseBarcode", Barcode(g, "整件"), "packBarcode", Barcode(g, "小包"), "cartonBarcode", Barcode(g, "整条")))
            .ToArray();
        return Row("items", items);
    }

    // Receipts and customers.

    object Receipts(Exchange x) {
        var me = x.User;
        if (!x.Post) return Row("receipts", me.Receipts.AsEnumerable().Reverse().Select(r => ReceiptRow(me, r)).ToArray());
        string customerId = Text(x.Body, "customerId"), receiptId = Text(x.Body, "receiptId");
        if (customerId.Length == 0 || receiptId.Length == 0 || receiptId.Length > 100) throw new Refusal(400, "请先选择送货客户并新建入库单。");
        var known = me.Receipts.FirstOrDefault(r => r.ReceiptId == receiptId);
        if (known != null) {
            if (known.CustomerId != customerId) throw new Refusal(409, "入库单信息不一致，请在入库档案核对。");
            return ReceiptRow(me, known);
        }
        var customer = me.Store.Customers.FirstOrDefault(c => c.Id == customerId) ?? throw new Refusal(404, "没有这位客户，请重新选择。");
        var receipt = new Receipt { CustomerId = customer.Id, CustomerName = customer.Name, ReceiptId = receiptId, ReceiptTime = Now() };
        me.Receipts.Add(receipt);
        return ReceiptRow(me, receipt);
    }

    object FinishReceipt(Exchange x) {
        Need(x, true);
        var me = x.User;
        string customerId = Text(x.Body, "customerId"), receiptId = Text(x.Body, "receiptId");
        var receipt = me.Receipts.FirstOrDefault(r => r.ReceiptId == receiptId) ?? throw new Refusal(404, "本账号没有这张入库单，请刷新入库档案。");
        if (receipt.CustomerId != customerId) throw new Refusal(409, "入库单信息不一致，请在入库档案核对。");
        if (receipt.ClosedAt.Length == 0) receipt.ClosedAt = Now();
        return ReceiptRow(me, receipt);
    }

    static string CustomerKey(string name) => name.Normalize(NormalizationForm.FormKC).ToUpperInvariant();

    object Customers(Exchange x) {
        var store = x.User.Store;
        if (!x.Post) return Row("customers", store.Customers.Select(c => (object)Row("id", c.Id, "name", c.Name, "createdAt", c.CreatedAt)).ToArray());
        string typed = Text(x.Body, "name");
        if (Regex.IsMatch(typed, @"[\p{Cc}\p{Cf}\p{Zl}\p{Zp}\p{Cs}]")) throw new Refusal(400, "名称最多 80 个字符，请去掉特殊控制字符。");
        string name = Regex.Replace(typed.Trim(), @"\s+", " ");
        if (name.Length == 0) throw new Refusal(400, "请填写客户名称。");
        if (Length(name) > 80) throw new Refusal(400, "名称最多 80 个字符，请去掉特殊控制字符。");
        if (store.Customers.Any(c => CustomerKey(c.Name) == CustomerKey(name))) throw new Refusal(409, "已有同名客户，请直接选择。");
        var customer = new Customer { Id = Guid.NewGuid().ToString("N"), Name = name, CreatedAt = Now() };
        store.Customers.Add(customer);
        return Row("id", customer.Id, "name", customer.Name, "createdAt", customer.CreatedAt);
    }

    // Ledgers.

    object Inventory(Exchange x) { Need(x, false); return InventoryRows(x.User); }

    object History(Exchange x) { Need(x, false); return HistoryRows(x.User); }

    object Overview(Exchange x) {
        Need(x, true);
        var target = Target(x);
        return Row("account", Or(Text(x.Body, "account").Trim(), target.Name), "inventory", InventoryRows(target), "history", HistoryRows(target),
            "scans", target.Scans.AsEnumerable().Reverse().Select(ScanOut).ToArray());
    }

    // Labels.

    static object LabelRow(LabelBatch b) => Row("id", b.Id, "createdAt", b.CreatedAt, "requestId", b.RequestId, "name", b.Name, "count", b.Codes.Length, "codes", b.Codes);

    object Labels(Exchange x) {
        var store = x.User.Store;
        if (!x.Post) return Row("batches", store.Labels.AsEnumerable().Reverse().Select(LabelRow).ToArray());
        string requestId = Text(x.Body, "requestId");
        long count = Num(x.Body, "count");
        if (requestId.Length == 0) throw new Refusal(400, "缺少请求编号。");
        var known = store.Labels.FirstOrDefault(b => b.RequestId == requestId);
        if (known != null) return LabelRow(known);
        if (count < 1 || count > 100) throw new Refusal(400, "请输入 1 至 100 的整数。");
        var codes = new List<string>();
        var data = new byte[12];
        using (var random = RandomNumberGenerator.Create()) {
            while (codes.Count < count) {
                random.GetBytes(data);
                string code = "YMC1" + string.Concat(data.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
                if (!issued.ContainsKey(code) && !codes.Contains(code)) codes.Add(code);
            }
        }
        var batch = new LabelBatch { Id = Guid.NewGuid().ToString("N"), CreatedAt = Now(), RequestId = requestId, Name = Text(x.Body, "name").Trim(), Codes = codes.ToArray() };
        store.Labels.Add(batch);
        foreach (string code in codes) issued[code] = store;
        return LabelRow(batch);
    }

    // Corrections of one scan record.

    static object Snapshot(ScanRow s) => Row("posted", s.Move != null, "name", s.Name, "quantity", s.Quantity, "order", s.Order, "note", s.Note,
        "stockAfter", s.Move?.StockAfter);

    object RevisionRow(Account target, ScanRow s) => Row("scanId", s.ScanId, "raw", s.Raw, "version", s.Version.ToString(CultureInfo.InvariantCulture),
        "name", s.Name, "quantity", s.Move == null && s.Quantity < 1 ? 1 : s.Quantity, "order", s.Order, "note", s.Note, "mode", s.Mode,
        "posted", s.Move != null, "assignedLabel", IsLabel(s.Raw) && Owned(target, s.Raw), "time", s.Time, "place", s.Place,
        "customerId", s.CustomerId, "customerName", s.CustomerName, "receiptId", s.ReceiptId, "receiptTime", s.ReceiptTime,
        "stock", Stock(target, s.Raw), "stockAfter", s.Move?.StockAfter, "edited", s.Edited, "edits", s.Edits.ToArray());

    static ScanRow FindScan(Account target, object body) {
        string scanId = Text(body, "scanId");
        return target.Scans.FirstOrDefault(s => s.ScanId == scanId) ?? throw new Refusal(404, "没有找到这条扫码记录，请刷新。");
    }

    object Revision(Exchange x) {
        Need(x, true);
        var target = Target(x);
        return RevisionRow(target, FindScan(target, x.Body));
    }

    /// <summary>
    /// Sets new quantities on some of a code's movements and recomputes every running stock after
    /// them; refuses, changing nothing, when the stock would fall below zero anywhere.
    /// </summary>
    static void Restock(Account target, string raw, Dictionary<Move, long> quantities) {
        long running = 0;
        foreach (var m in target.Moves.Where(m => m.Raw == raw)) {
            long quantity = quantities.TryGetValue(m, out var changed) ? changed : m.Quantity;
            running += m.Direction == "in" ? quantity : -quantity;
            if (running < 0) throw new Refusal(409, "此码库存不足，请核对数量。");
        }
        running = 0;
        foreach (var m in target.Moves.Where(m => m.Raw == raw)) {
            if (quantities.TryGetValue(m, out var changed)) m.Quantity = changed;
            running += m.Direction == "in" ? m.Quantity : -m.Quantity;
            m.StockAfter = running;
        }
    }

    /// <summary>
    /// The movements of the same round as move: a round starts with an inbound movement booked
    /// while the code had no stock.
    /// </summary>
    static List<Move> Round(Account target, Move move) {
        var rounds = new List<List<Move>>();
        long running = 0;
        foreach (var m in target.Moves.Where(m => m.Raw == move.Raw)) {
            if (rounds.Count == 0 || m.Direction == "in" && running == 0) rounds.Add(new List<Move>());
            rounds[rounds.Count - 1].Add(m);
            running = m.StockAfter;
        }
        return rounds.First(r => r.Contains(move));
    }

    object Correct(Exchange x) {
        Need(x, true);
        AdminOnly(x);
        var target = Target(x);
        var scan = FindScan(target, x.Body);
        if (Text(x.Body, "version") != scan.Version.ToString(CultureInfo.InvariantCulture)) throw new Refusal(409, "记录已被修改，请重新读取后再更正。");
        long quantity = Num(x.Body, "quantity");
        string name = Text(x.Body, "name").Trim(), order = Text(x.Body, "order").Trim(), note = Text(x.Body, "note").Trim(), reason = Text(x.Body, "reason").Trim();
        bool post = Flag(x.Body, "post"), label = IsLabel(scan.Raw) && Owned(target, scan.Raw);
        if (quantity < 1) throw new Refusal(400, "数量须为正整数。");
        if (label && quantity != 1) throw new Refusal(400, "电子标签每码限 1 件。");
        if ((post || scan.Move != null) && name.Length == 0) throw new Refusal(400, "请填写品名与包装规格。");
        string time = Now();
        var before = Snapshot(scan);
        if (post) {
            if (scan.Move != null) throw new Refusal(409, "这条记录已记账，请重新读取。");
            if (scan.Mode != "in" && scan.Mode != "out") throw new Refusal(400, "核验记录不能补记出入库。");
            if (IsLabel(scan.Raw) && !label) throw new Refusal(409, "标签无效或不属于本账号。");
            Receipt receipt = null;
            if (scan.Mode == "in") {
                receipt = target.Receipts.FirstOrDefault(r => r.ReceiptId == scan.ReceiptId && scan.ReceiptId.Length > 0);
                if (receipt == null) {
                    // The client picks a customer and a fresh receipt id; that receipt is made for
                    // this one historical record and is finished at once.
                    string customerId = Text(x.Body, "customerId"), receiptId = Text(x.Body, "receiptId");
                    var customer = target.Store.Customers.FirstOrDefault(c => c.Id == customerId) ?? throw new Refusal(400, "补入库前请先选客户，将为这条历史记录单独建单。");
                    if (receiptId.Length == 0) throw new Refusal(400, "补入库前请先选客户，将为这条历史记录单独建单。");
                    receipt = target.Receipts.FirstOrDefault(r => r.ReceiptId == receiptId);
                    if (receipt != null && receipt.CustomerId != customerId) throw new Refusal(409, "入库单信息不一致，请在入库档案核对。");
                    if (receipt == null) target.Receipts.Add(receipt = new Receipt { CustomerId = customer.Id, CustomerName = customer.Name, ReceiptId = receiptId, ReceiptTime = time, ClosedAt = time });
                }
            } else if (quantity > Stock(target, scan.Raw)) throw new Refusal(409, "此码库存不足，请核对数量。");
            var move = Book(target, scan, scan.Mode, quantity, name, order, receipt);
            move.Note = note;
        } else if (scan.Move != null) {
            var move = scan.Move;
            if (quantity != move.Quantity) Restock(target, scan.Raw, new Dictionary<Move, long> { [move] = quantity });
            if (name != move.Name) {
                // A new product name carries over to the other movements of the same round, and
                // their scans keep their own history of the change.
                foreach (var related in Round(target, move).Where(m => m != move && m.Name != name)) {
                    related.Name = name; related.Edited = true;
                    var other = target.Scans.FirstOrDefault(s => s.Move == related);
                    if (other == null) continue;
                    var earlier = Snapshot(other);
                    other.Name = name; other.Edited = true; other.Version++;
                    other.Edits.Add(Row("time", time, "actor", x.User.Login, "related", true, "before", earlier, "after", Snapshot(other), "reason", reason));
                }
            }
            move.Name = name; move.Order = order; move.Note = note; move.Edited = true;
        }
        scan.Name = name; scan.Quantity = quantity; scan.Order = order; scan.Note = note;
        scan.Edited = true; scan.Version++;
        scan.Edits.Add(Row("time", time, "actor", x.User.Login, "related", false, "before", before, "after", Snapshot(scan), "reason", reason));
        return RevisionRow(target, scan);
    }
}
