/*
 * Stand-in for the maker's ledger server, which cannot be had. It is written from the client's own
 * callers (src/Api.cs and the windows that call it), not from the real server, and keeps every
 * store, account, scan and movement in memory only, so all data is gone when the process ends.
 * Every answer is computed from the requests and that data; nothing is canned.
 *
 * Transport follows Api: GET api/<route> when the client sends no payload, POST with a JSON body
 * otherwise; every reply is application/json except a found picture; an error is a non-2xx status
 * with {"error": "<text shown to the user>"}. Login sets the cookie ledger_session to 64 lowercase
 * hex characters, and every route but features, login and register needs it.
 *
 * A store belongs to one administrator account; sub-accounts sign in as "admin/child". Customers,
 * labels, invites and the AI key belong to the store; scans, movements, receipts and pictures
 * belong to each account. This file holds the transport, the data kept, sign-in, the team and the
 * AI key; LedgerServer.Ledger.cs holds the routes that read and write the ledger, and
 * LedgerServer.Release.cs the release mirror for the client's updater.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace Aldalix.Stubs;

public sealed partial class LedgerServer : IDisposable {
    public const string DefaultPassword = "ledger-admin-1";
    const int ChildLimit = 20;
    /// <summary>
    /// Shown by the client as the model name. The AI service is outside and paid, so this
    /// stand-in never calls it and says so here.
    /// </summary>
    const string Model = "离线替身（未连接 DeepSeek）";

    sealed class Store {
        internal Account Admin;
        internal readonly List<Account> Children = new();
        internal readonly List<Customer> Customers = new();
        internal readonly List<LabelBatch> Labels = new();
        internal readonly List<Invite> Invites = new();
        internal string AiKey = "";
        internal IEnumerable<Account> Members => new[] { Admin }.Concat(Children);
    }

    sealed class Account {
        internal Store Store;
        internal string Name, Password;
        internal bool Admin, MustChange;
        /// <summary>
        /// Movements and scans are kept oldest first; replies list them newest first.
        /// </summary>
        internal readonly List<Move> Moves = new();
        internal readonly List<ScanRow> Scans = new();
        internal readonly List<Receipt> Receipts = new();
        /// <summary>
        /// Replies already given, by record requestId and by batch id, so a repeat books nothing.
        /// </summary>
        internal readonly Dictionary<string, object> Records = new(StringComparer.Ordinal);
        internal readonly Dictionary<string, object> Batches = new(StringComparer.Ordinal);
        /// <summary>
        /// Product names remembered for a code segment (see Segment) when a record asks to.
        /// </summary>
        internal readonly Dictionary<string, List<string>> Segments = new(StringComparer.Ordinal);
        internal readonly Dictionary<string, byte[]> Pictures = new(StringComparer.Ordinal);
        internal string Login => Admin ? Name : Store.Admin.Name + "/" + Name;
    }

    sealed class Move {
        internal long Id, Quantity, StockAfter;
        internal string Raw, Direction, Order, Name, Note = "", Time, ScanId = "", Place = "";
        internal string CustomerId = "", CustomerName = "", ReceiptId = "", ReceiptTime = "";
        internal bool Edited;
    }

    sealed class ScanRow {
        internal string ScanId, Raw, Mode, Order, Name, Time, Source, Place, BatchNo = "", Note = "";
        internal string CustomerId = "", CustomerName = "", ReceiptId = "", ReceiptTime = "";
        internal long Quantity;
        internal Move Move;
        internal bool Edited;
        internal int Version = 1;
        internal readonly List<object> Edits = new();
    }

    sealed class Customer { internal string Id, Name, CreatedAt; }
    sealed class Receipt { internal string CustomerId, CustomerName, ReceiptId, ReceiptTime, ClosedAt = ""; }
    sealed class LabelBatch { internal string Id, CreatedAt, RequestId, Name; internal string[] Codes; }
    sealed class Invite { internal string Id, Code, Status = "active", CreatedAt, ExpiresAt, RequestId; internal DateTime Expires; }

    /// <summary>
    /// One request on its way through Dispatch; handlers set Cookie, or Image and its Type, for the reply.
    /// </summary>
    sealed class Exchange {
        internal string Route, Name = "", Token = "", Cookie, Type = "image/jpeg";
        internal bool Post;
        internal byte[] Data = new byte[0], Image;
        internal object Body;
        internal Account User;
    }

    sealed class Refusal : Exception {
        internal readonly int Status;
        internal readonly Dictionary<string, object> Reply;
        internal Refusal(int status, string message, Dictionary<string, object> extra = null) : base(message) {
            Status = status;
            Reply = extra ?? new Dictionary<string, object>();
            Reply["error"] = message;
        }
    }

    readonly string prefix;
    readonly object gate = new();
    readonly Dictionary<string, Store> stores = new(StringComparer.Ordinal);
    readonly Dictionary<string, Account> sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Every label code issued, with the store that issued it.
    /// </summary>
    readonly Dictionary<string, Store> issued = new(StringComparer.Ordinal);
    readonly Dictionary<string, Func<Exchange, object>> routes;
    long sequence;
    HttpListener listener;
    Thread loop;

    /// <summary>
    /// prefix is an HttpListener prefix such as "http://127.0.0.1:8765/"; account and password
    /// make the starting store's administrator.
    /// </summary>
    public LedgerServer(string prefix, string account, string password) {
        if (prefix == null || !prefix.EndsWith("/", StringComparison.Ordinal)) throw new ArgumentException("The prefix must end with a slash.", nameof(prefix));
        if (account == null || Slash(account) || account.Trim().Length == 0) throw new ArgumentException("The account must be a name without a slash.", nameof(account));
        if (string.IsNullOrEmpty(password)) throw new ArgumentException("The password must not be empty.", nameof(password));
        this.prefix = prefix;
        AddStore(account.Trim(), password);
        routes = new Dictionary<string, Func<Exchange, object>>(StringComparer.Ordinal) {
            ["features"] = Features, ["login"] = Login, ["logout"] = Logout, ["password"] = Password, ["register"] = Register,
            ["lookup"] = Lookup, ["record"] = Record, ["batch"] = Batch, ["catalog"] = Catalog,
            ["receipts"] = Receipts, ["finishreceipt"] = FinishReceipt, ["customers"] = Customers,
            ["inventory"] = Inventory, ["history"] = History, ["overview"] = Overview,
            ["revision"] = Revision, ["correct"] = Correct, ["labels"] = Labels,
            ["accounts"] = Accounts, ["invites"] = Invites,
            ["aistatus"] = AiStatus, ["aikey"] = AiKey, ["aireview"] = AiReview, ["picture"] = Picture
        };
    }

    public string Prefix => prefix;

    public void Start() {
        lock (gate) {
            if (listener != null) return;
            listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            var current = listener;
            loop = new Thread(() => Listen(current)) { IsBackground = true, Name = "LedgerServer" };
            loop.Start();
        }
    }

    public void Stop() {
        HttpListener current;
        lock (gate) { current = listener; listener = null; }
        if (current == null) return;
        try { current.Stop(); current.Close(); } catch (ObjectDisposedException) { }
    }

    public void Dispose() { Stop(); }

    void Listen(HttpListener current) {
        for (;;) {
            HttpListenerContext context;
            // GetContext throws once Stop has closed the listener, which ends the loop.
            try { context = current.GetContext(); } catch (Exception) { return; }
            ThreadPool.QueueUserWorkItem(_ => Serve(context));
        }
    }

    void Serve(HttpListenerContext context) {
        var exchange = new Exchange();
        int status = 200;
        object reply;
        try {
            var request = context.Request;
            // RawUrl is parsed here so the picture name is always decoded as UTF-8.
            string raw = request.RawUrl ?? "";
            int mark = raw.IndexOf('?');
            string path = mark < 0 ? raw : raw.Substring(0, mark);
            if (mark >= 0) exchange.Name = QueryName(raw.Substring(mark + 1));
            if (Release != null && request.HttpMethod == "GET" && path is "/windows.json" or "/Aldalix.exe") reply = Publish(path == "/Aldalix.exe", exchange);
            else {
                if (!path.StartsWith("/api/", StringComparison.Ordinal) || !routes.ContainsKey(path.Substring(5))) throw new Refusal(404, "服务器没有这项功能，请先升级服务器。");
                exchange.Route = path.Substring(5);
                exchange.Post = request.HttpMethod == "POST";
                if (!exchange.Post && request.HttpMethod != "GET") throw new Refusal(405, "不支持这种请求方式。");
                exchange.Token = request.Cookies["ledger_session"]?.Value ?? "";
                using (var memory = new MemoryStream()) { request.InputStream.CopyTo(memory); exchange.Data = memory.ToArray(); }
                if (exchange.Post && exchange.Route != "picture") exchange.Body = Parse(exchange.Data);
                lock (gate) reply = Dispatch(exchange);
            }
        } catch (Refusal refusal) {
            status = refusal.Status; reply = refusal.Reply;
        } catch (Exception e) {
            Console.Error.WriteLine(e);
            status = 500; reply = Row("error", "服务器暂时无法处理这次请求。");
        }
        Write(context.Response, status, reply, exchange);
    }

    static string QueryName(string query) {
        foreach (string pair in query.Split('&')) {
            int equals = pair.IndexOf('=');
            if (equals > 0 && pair.Substring(0, equals) == "name") return Uri.UnescapeDataString(pair.Substring(equals + 1).Replace('+', ' '));
        }
        return "";
    }

    static object Parse(byte[] data) {
        try {
            if (Codec().DeserializeObject(Encoding.UTF8.GetString(data)) is Dictionary<string, object> body) return body;
        } catch (ArgumentException) { } catch (InvalidOperationException) { }
        throw new Refusal(400, "请求格式不正确。");
    }

    static void Write(HttpListenerResponse response, int status, object reply, Exchange exchange) {
        try {
            byte[] data;
            response.StatusCode = status;
            if (status == 200 && exchange.Image != null) {
                response.ContentType = exchange.Type;
                data = exchange.Image;
            } else {
                response.ContentType = "application/json; charset=utf-8";
                data = Encoding.UTF8.GetBytes(Codec().Serialize(reply));
            }
            if (exchange.Cookie != null) response.AppendHeader("Set-Cookie", exchange.Cookie);
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
            response.OutputStream.Close();
        } catch (Exception) {
            // The client has gone; there is no one left to tell.
        } finally {
            try { response.Close(); } catch (Exception) { }
        }
    }

    object Dispatch(Exchange x) {
        if (x.Route != "features" && x.Route != "login" && x.Route != "register") {
            if (!sessions.TryGetValue(x.Token, out x.User)) throw new Refusal(401, "登录已失效，请重新登录。");
            // An account that must change its password can only do that or sign out.
            if (x.User.MustChange && x.Route != "password" && x.Route != "logout") throw new Refusal(403, "请先修改初始密码。");
        }
        return routes[x.Route](x);
    }

    // Helpers for reading request bodies and building replies.

    static JavaScriptSerializer Codec() => new() { MaxJsonLength = 32 * 1024 * 1024, RecursionLimit = 40 };

    static Dictionary<string, object> Row(params object[] pairs) {
        var row = new Dictionary<string, object>(StringComparer.Ordinal);
        for (int i = 0; i < pairs.Length; i += 2) row[(string)pairs[i]] = pairs[i + 1];
        return row;
    }

    static object Get(object o, string key) => o is IDictionary<string, object> source && source.TryGetValue(key, out var value) ? value : null;
    static string Text(object o, string key) => Convert.ToString(Get(o, key), CultureInfo.InvariantCulture) ?? "";
    static bool Flag(object o, string key) => Get(o, key) is bool value && value;
    static long Num(object o, string key) => long.TryParse(Text(o, key), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value) ? value : 0;
    static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
    static string Or(string text, string fallback) => string.IsNullOrWhiteSpace(text) ? fallback : text;
    static bool Slash(string text) => text.IndexOf('/') >= 0 || text.IndexOf('／') >= 0;
    static int Length(string text) => text.Count(c => !char.IsLowSurrogate(c));

    static void Need(Exchange x, bool post) {
        if (x.Post != post) throw new Refusal(405, "不支持这种请求方式。");
    }

    static void AdminOnly(Exchange x) {
        if (!x.User.Admin) throw new Refusal(403, "需要本店管理员权限。");
    }

    static string Hex(int bytes) {
        var data = new byte[bytes];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(data);
        return string.Concat(data.Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
    }

    static void CheckPassword(string password) {
        int length = Length(password);
        if (length < 10 || length > 128 || string.IsNullOrWhiteSpace(password)) throw new Refusal(400, "密码须为 10 至 128 个字符，不能全为空白。");
    }

    Store AddStore(string name, string password) {
        var store = new Store();
        store.Admin = new Account { Store = store, Name = name, Password = password, Admin = true };
        stores[name] = store;
        return store;
    }

    /// <summary>
    /// Finds the account an overview, revision or correction names, within the caller's store: the
    /// administrator by name, a sub-account by its own name or as "admin/child". A sub-account may
    /// only name itself.
    /// </summary>
    static Account Target(Exchange x) {
        string name = Text(x.Body, "account").Trim();
        var me = x.User;
        if (name.Length == 0 || name == me.Name || name == me.Login) return me;
        if (!me.Admin) throw new Refusal(403, "只能查看本账号的账本。");
        return me.Store.Members.FirstOrDefault(a => a.Name == name || a.Login == name) ?? throw new Refusal(404, "本店没有这个账号。");
    }

    // Sign-in, registration and passwords.

    object Features(Exchange x) {
        Need(x, false);
        return Row("independentStores", true, "inviteRegistration", true);
    }

    object Login(Exchange x) {
        Need(x, true);
        string login = Text(x.Body, "account").Trim().Replace('／', '/'), password = Text(x.Body, "password");
        int slash = login.IndexOf('/');
        Account account = null;
        if (stores.TryGetValue(slash < 0 ? login : login.Substring(0, slash), out var store))
            account = slash < 0 ? store.Admin : store.Children.FirstOrDefault(a => a.Name == login.Substring(slash + 1));
        if (account == null || account.Password != password) throw new Refusal(401, "账号或密码错误。");
        string token = Hex(32);
        sessions[token] = account;
        x.Cookie = "ledger_session=" + token + "; Path=/; HttpOnly";
        return Row("authenticated", true, "mustChange", account.MustChange, "account", account.Login, "admin", account.Admin, "manager", false);
    }

    object Logout(Exchange x) {
        Need(x, true);
        sessions.Remove(x.Token);
        x.Cookie = "ledger_session=; Path=/; Expires=Thu, 01 Jan 1970 00:00:00 GMT";
        return Row("ok", true);
    }

    object Password(Exchange x) {
        Need(x, true);
        string current = Text(x.Body, "currentPassword"), next = Text(x.Body, "newPassword");
        if (current != x.User.Password) throw new Refusal(401, "当前密码错误，请重新登录。");
        CheckPassword(next);
        if (next == current) throw new Refusal(400, "新密码不能与当前密码相同。");
        x.User.Password = next;
        x.User.MustChange = false;
        // The client signs in again after a change, so this session ends here.
        sessions.Remove(x.Token);
        x.Cookie = "ledger_session=; Path=/; Expires=Thu, 01 Jan 1970 00:00:00 GMT";
        return Row("ok", true, "account", x.User.Login);
    }

    object Register(Exchange x) {
        Need(x, true);
        string code = Regex.Replace(Text(x.Body, "inviteCode"), @"[\s-]", "").ToUpperInvariant();
        string account = Text(x.Body, "account").Trim(), password = Text(x.Body, "password");
        if (!Regex.IsMatch(code, @"\A[A-Z0-9]{20}\z")) throw new Refusal(400, "请填写完整的 20 位邀请码。");
        var invite = stores.Values.SelectMany(s => s.Invites).FirstOrDefault(i => i.Code == code) ?? throw new Refusal(400, "邀请码无效，请核对后重试。");
        if (State(invite) != "active") throw new Refusal(409, "邀请码已使用、已撤销或已过期。");
        if (Slash(account)) throw new Refusal(400, "请填写新管理员账号，无需添加其他账号前缀。");
        if (Length(account) < 2 || Length(account) > 40) throw new Refusal(400, "账号须为 2 至 40 个字符。");
        if (stores.ContainsKey(account)) throw new Refusal(409, "这个账号已被使用，请换一个。");
        CheckPassword(password);
        AddStore(account, password);
        invite.Status = "used";
        return Row("ok", true, "account", account);
    }

    // The team: sub-accounts and invites.

    object Accounts(Exchange x) {
        AdminOnly(x);
        var store = x.User.Store;
        if (!x.Post) return store.Members.Select(a => Row("account", a.Name, "admin", a.Admin, "manager", false)).ToArray();
        string name = Text(x.Body, "account").Trim(), password = Text(x.Body, "password");
        if (Length(name) < 2 || Length(name) > 40 || Slash(name)) throw new Refusal(400, "只需填写子账号名，2 至 40 个字符。");
        if (name == store.Admin.Name || store.Children.Any(a => a.Name == name)) throw new Refusal(409, "本店已有这个账号。");
        int length = Length(password);
        if (length < 10 || length > 128 || string.IsNullOrWhiteSpace(password)) throw new Refusal(400, "密码长度应为 10 至 128 个字符。");
        if (store.Children.Count >= ChildLimit) throw new Refusal(409, "子账号已达上限。");
        // The administrator chose this password, so the staff member changes it at first login.
        store.Children.Add(new Account { Store = store, Name = name, Password = password, MustChange = true });
        return Row("account", name, "admin", false, "manager", false);
    }

    static string State(Invite invite) => invite.Status == "active" && DateTime.UtcNow >= invite.Expires ? "expired" : invite.Status;

    static object InviteRow(Invite invite) {
        string code = string.Join("-", Enumerable.Range(0, 5).Select(i => invite.Code.Substring(i * 4, 4)));
        return Row("id", invite.Id, "code", code, "status", State(invite), "createdAt", invite.CreatedAt, "expiresAt", invite.ExpiresAt);
    }

    object Invites(Exchange x) {
        AdminOnly(x);
        var store = x.User.Store;
        if (!x.Post) {
            return Row("canInvite", true, "childLimit", ChildLimit, "childCount", store.Children.Count,
                "invites", store.Invites.AsEnumerable().Reverse().Select(InviteRow).ToArray());
        }
        string action = Text(x.Body, "action");
        if (action == "create") {
            string requestId = Text(x.Body, "requestId");
            if (requestId.Length == 0) throw new Refusal(400, "缺少请求编号。");
            var known = store.Invites.FirstOrDefault(i => i.RequestId == requestId);
            if (known != null) return InviteRow(known);
            const string letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            string code;
            var data = new byte[20];
            using (var random = RandomNumberGenerator.Create()) {
                do {
                    random.GetBytes(data);
                    code = new string(data.Select(b => letters[b % letters.Length]).ToArray());
                } while (stores.Values.Any(s => s.Invites.Any(i => i.Code == code)));
            }
            var now = DateTime.UtcNow;
            var invite = new Invite {
                Id = Guid.NewGuid().ToString("N"), Code = code, RequestId = requestId, Expires = now.AddDays(7),
                CreatedAt = now.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                ExpiresAt = now.AddDays(7).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
            };
            store.Invites.Add(invite);
            return InviteRow(invite);
        }
        if (action == "revoke") {
            string id = Text(x.Body, "id");
            var invite = store.Invites.FirstOrDefault(i => i.Id == id) ?? throw new Refusal(404, "没有找到这个邀请码，请刷新。");
            if (State(invite) != "active") throw new Refusal(409, "邀请码已不可用，请刷新。");
            invite.Status = "revoked";
            return InviteRow(invite);
        }
        throw new Refusal(400, "不支持这项操作。");
    }

    // The store's AI key and reviews. The AI service itself is outside and paid, so aireview is a
    // plain stand-in: it never calls out, and its summary only restates the kinds and counts the
    // request and the ledger hold.

    object AiStatus(Exchange x) {
        Need(x, false);
        AdminOnly(x);
        bool configured = x.User.Store.AiKey.Length > 0;
        return Row("configured", configured, "model", configured ? Model : "");
    }

    object AiKey(Exchange x) {
        Need(x, true);
        AdminOnly(x);
        var store = x.User.Store;
        if (Flag(x.Body, "remove")) store.AiKey = "";
        else {
            string key = Text(x.Body, "key").Trim();
            if (!Regex.IsMatch(key, @"\Ask-[a-zA-Z0-9_-]{16,240}\z")) throw new Refusal(400, "密钥格式不正确。");
            store.AiKey = key;
        }
        return AiStatus(new Exchange { User = x.User });
    }

    object AiReview(Exchange x) {
        Need(x, true);
        AdminOnly(x);
        if (x.User.Store.AiKey.Length == 0) throw new Refusal(400, "请先配置本店 AI 密钥。");
        if (!Flag(x.Body, "consent")) throw new Refusal(400, "请先确认发送范围。");
        string kind = Text(x.Body, "kind");
        var checks = new List<string>();
        string summary;
        if (kind == "return") {
            string raw = Text(x.Body, "raw"), order = Text(x.Body, "order").Trim();
            var rows = x.User.Moves.Where(m => m.Raw == raw).ToList();
            var outs = rows.Where(m => m.Direction == "out").ToList();
            int matched = outs.Count(m => order.Length > 0 && m.Order == order), ins = rows.Count(m => m.Direction == "in");
            long stock = Stock(x.User, raw);
            summary = "此码共有 " + rows.Count + " 笔流水：入库 " + ins + " 笔，出库 " + outs.Count + " 笔，当前库存 " + stock + " 件；"
                + (order.Length == 0 ? "未填写原订单号。" : "原订单的出库 " + matched + " 笔。");
            if (outs.Count == 0) checks.Add("本账号未查到这个码的出库，请确认是否本店售出。");
            if (order.Length == 0) checks.Add("请向顾客索取原订单号后再比对。");
            else if (outs.Count > 0 && matched == 0) checks.Add("出库记录属于其他订单，请核对订单号。");
            if (ins > 1) checks.Add("此码入库 " + ins + " 次，可能同码多件或多次流转。");
            if (stock > 0) checks.Add("此码仍有库存 " + stock + " 件，请核对退回的是否为同一件。");
            if (rows.Any(m => m.Edited)) checks.Add("流水曾更正，请查看修改历史。");
        } else if (kind == "erp") {
            var reviewed = (Get(x.Body, "reviewed") as object[] ?? new object[0]).Select(v => v is bool b && b).ToArray();
            int mapped = Get(x.Body, "mapping") switch { IDictionary<string, object> map => map.Count, object[] list => list.Length, _ => 0 };
            int ticked = reviewed.Count(v => v);
            summary = "对接软件 " + Or(Text(x.Body, "software"), "未注明") + " 的" + (Text(x.Body, "direction") == "out" ? "出库" : "入库")
                + "模板：已对应 " + mapped + " 个字段，核对清单勾选 " + ticked + " / " + reviewed.Length + " 项。";
            if (mapped == 0) checks.Add("尚未对应任何字段。");
            if (ticked < reviewed.Length) checks.Add("还有 " + (reviewed.Length - ticked) + " 项核对清单未勾选，请逐项确认。");
            checks.Add("正式导入前请先用少量数据试导，核对件数和单号。");
            return Row("summary", summary, "checks", checks.ToArray(), "model", Model);
        } else {
            // Any other kind (a batch review) is summed up from the counts it carries.
            var parts = new List<string>();
            foreach (var pair in (IDictionary<string, object>)x.Body) {
                if (pair.Key == "kind" || pair.Key == "consent") continue;
                if (pair.Value is object[] list) parts.Add(pair.Key + " " + list.Length + " 项");
                else if (pair.Value is int || pair.Value is long || pair.Value is decimal) parts.Add(pair.Key + " " + Convert.ToString(pair.Value, CultureInfo.InvariantCulture));
                else if (pair.Value is IDictionary<string, object> map) parts.AddRange(map.Where(p => p.Value is int || p.Value is long).Select(p => p.Key + " " + Convert.ToString(p.Value, CultureInfo.InvariantCulture)));
            }
            summary = (kind == "batch" ? "本批" : "本次") + "摘要：" + (parts.Count == 0 ? "没有可复核的数量。" : string.Join("，", parts) + "。");
            checks.Add("逐一核对标红的码和同码位置，确认实物数量。");
        }
        checks.Add("请对照实物、包装和封签，防止复制码或调换标签。");
        return Row("summary", summary, "checks", checks.ToArray(), "model", Model);
    }

    // Pictures: one per product name (without its packaging suffix) for each account.

    static string Product(string name) => Regex.Replace(name.Trim(), @"\s*·\s*(小包|整条|整件)$", "");

    object Picture(Exchange x) {
        string name = Product(x.Name);
        if (name.Length == 0) throw new Refusal(400, "缺少商品名称。");
        if (!x.Post) {
            if (!x.User.Pictures.TryGetValue(name, out x.Image)) throw new Refusal(404, "暂无图片。");
            return null;
        }
        var data = x.Data;
        if (data.Length < 4 || data.Length > 1024 * 1024 || data[0] != 0xFF || data[1] != 0xD8 || data[2] != 0xFF) throw new Refusal(400, "请上传 1 MB 以内的 JPEG 图片。");
        x.User.Pictures[name] = data;
        return Row("ok", true, "name", name);
    }
}
