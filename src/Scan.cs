/*
 * Turns one scanned code into a warehouse record. Ticket checks the raw scan and builds the lookup
 * request, attaching customer and receipt ids from an InboundOrder when stock comes in.
 * Scan.Execute sends the lookup, then either reports a check against earlier outbound rows or
 * decides whether the scan is a duplicate, asks the Choose callback for a name and quantity, and
 * posts a record call. An InboundOrder comes only from Open, which checks the server's receipt
 * row, and must exist before inbound tickets are made. Failures flagged uncertain are repeated
 * while Retry returns true.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Threading;
using Drawing = System.Drawing;
using Drawing2D = System.Drawing.Drawing2D;
using Forms = System.Windows.Forms;
using Imaging = System.Drawing.Imaging;

namespace Aldalix {
internal sealed class InboundOrder {
 internal readonly string CustomerId, CustomerName, ReceiptId, ReceiptTime;
 internal readonly long InitialQuantity;
 internal static string NewId() { return System.Guid.NewGuid().ToString("D"); }
 /// <summary>
 /// Throws on any mismatch with the requested customer and receipt, a blank name, a receipt time
 /// that J.Time renders as "—", or a time differing from a non-empty expectedTime; a row with
 /// closedAt set also throws, so only open receipts produce an object.
 /// </summary>
 private InboundOrder(object row, string id, string receiptId, string expectedTime) {
  CustomerId = J.Text(row, "customerId"); CustomerName = J.Text(row, "customerName");
  ReceiptId = J.Text(row, "receiptId"); ReceiptTime = J.Text(row, "receiptTime");
  InitialQuantity = J.Num(row, "quantity");
  if (CustomerId != id || ReceiptId != receiptId || string.IsNullOrWhiteSpace(CustomerName) || J.Time(ReceiptTime) == "—" ||
   (expectedTime.Length > 0 && expectedTime != ReceiptTime)) throw new Failure("入库单信息不一致，请在入库档案核对。",409);
  if (J.Text(row, "closedAt").Length > 0) throw new Failure("本单已结束，请新建入库单。",409);
 }
 internal static async Task<InboundOrder> Open(Api api, string customerId, string receiptId, string expectedTime = "") {
  if (string.IsNullOrWhiteSpace(customerId) || string.IsNullOrWhiteSpace(receiptId))
   throw new ArgumentException("请先选择送货客户并新建入库单。");
  // With an expected time, the receipt list is searched first and the matching row is checked by
  // constructing and discarding an order, so a mismatch throws before the per-receipt call.
  if (expectedTime.Length > 0) {
   object page = await api.Call("receipts");
   object row = J.Rows(J.Get(page,"receipts")).FirstOrDefault(r=>J.Text(r,"receiptId")==receiptId);
   if (row == null) throw new Failure("本账号没有这张入库单，请刷新入库档案。",409);
   new InboundOrder(row, customerId, receiptId, expectedTime);
  }
  object state = await api.Call("receipts", new { customerId, receiptId });
  return new InboundOrder(state, customerId, receiptId, expectedTime);
 }
 internal async Task Finish(Api api) {
  object saved = await api.Call("finishreceipt", new { customerId = CustomerId, receiptId = ReceiptId });
  // Every field of the reply must equal this order's values and closedAt must not render as "—";
  // otherwise it throws rather than assume the receipt closed.
  if (J.Text(saved,"customerId")!=CustomerId || J.Text(saved,"receiptId")!=ReceiptId ||
   J.Text(saved,"receiptTime")!=ReceiptTime || J.Time(J.Text(saved,"closedAt"))=="—")
   throw new Failure("尚未确认入库单已结束，请再次核对。");
 }
 internal void Attach(IDictionary<string,object> payload) {
  // Dictionary.Add throws on an existing key, so attach at most once per payload.
  payload.Add("customerId", CustomerId);
  payload.Add("receiptId", ReceiptId);
 }
}

internal sealed class Ticket {
 internal readonly string Raw, Mode, Order;
 internal readonly bool Auto;
 internal readonly InboundOrder Receipt;
 internal readonly string Id = Guid.NewGuid().ToString("N");
 internal Ticket(string raw, string mode, string order, bool auto, InboundOrder receipt = null) {
  // Rejects blank scans, scans over 16000 characters and any containing CR or LF, so each ticket
  // holds exactly one code.
  if (string.IsNullOrWhiteSpace(raw) || raw.Length > 16000 || raw.IndexOfAny(new[]{'\r','\n'}) >= 0)
   throw new ArgumentException("请每次读取一个完整的码，最长 16000 个字符。");
  if (mode == "in" && receipt == null) throw new ArgumentException("请先新建入库单。");
  // Inbound tickets keep the receipt and an empty order; other modes drop the receipt and trim the
  // order, and check mode always gets Auto false.
  Receipt = mode == "in" ? receipt : null;
  Raw = raw; Mode = mode; Order = mode == "in" ? "" : order.Trim(); Auto = auto && mode != "check";
 }
 internal object Lookup() {
  var body = new Dictionary<string,object>{{"raw",Raw},{"source","gun"},{"mode",Mode},{"order",Order},{"scanId",Id},{"batch",Auto},{"place",""}};
  if (Receipt != null) Receipt.Attach(body);
  return body;
 }
}

internal sealed class Choice { internal string Name; internal bool Remember; internal int Quantity = 1; }
internal sealed class Outcome {
 internal string Name, Result, Time, Previous, Place, Details, Mode;
 internal bool OK;
 internal long Quantity;
 /// <summary>
 /// True only when the outcome succeeded and carries no risk code.
 /// </summary>
 internal bool Clear { get { return OK && Risk.Length == 0; } }
 internal string Raw = "", Order = "", SaleOrder = "", Risk = "";
 /// <summary>
 /// Stays -1 when no stock figure is known, and is reset to -1 when a record call fails.
 /// </summary>
 internal long Stock = -1;
}

internal sealed class Scan {
 private readonly Api api;
 internal Func<Ticket,object,string,bool,Task<Choice>> Choose;
 internal Func<string,bool,bool> Retry;
 internal Scan(Api api) { this.api = api; }
 /// <summary>
 /// The top-level name wins; the match name is used only when the match is flagged automatic.
 /// </summary>
 private static string Name(object data) { var m=J.Get(data,"match"); return J.Or(J.Text(data,"name"), J.Flag(m,"automatic") ? J.Text(m,"name") : ""); }
 /// <summary>
 /// Unknown risk codes fall back to the generic manual-review message.
 /// </summary>
 internal static string Alert(string risk) {
  switch (risk) {
   case "barcode": return "通用条码，无法区分单件";
   case "restocked": return "出库后已再次入库";
   case "shared": return "同码多件或多次流转";
   case "noorder": return "未填原单，仅查到出库";
   case "changed": return "流水有变化，请重扫";
   case "corrected": return "流水曾更正，请人工复核";
   case "repeated": return "照片中多件同码";
   default: return "查到出库，需人工复核";
  }
 }
 /// <summary>
 /// The first hit wins: a server risk, any edited row, a purely numeric code of 8 or 12 to 14
 /// digits (12345678 matches, a 10-digit code does not), an inbound row listed before sale, then
 /// anything other than exactly sale followed by one inbound row, both of quantity 1 and this raw
 /// code, with stock 0.
 /// </summary>
 private static string Risk(Ticket t, object data, object[] history, object sale) {
  string risk = J.Text(data,"risk"); if (risk.Length > 0) return risk;
  if (history.Any(x => J.Flag(x,"edited"))) return "corrected";
  if (Regex.IsMatch(t.Raw.Trim(), @"^(?:[0-9]{8}|[0-9]{12,14})$")) return "barcode";
  if (history.TakeWhile(x => x != sale).Any(x => J.Text(x,"direction") == "in")) return "restocked";
  if (history.Length != 2 || history[0] != sale || J.Text(history[1],"direction") != "in" ||
   history.Any(x => J.Num(x,"quantity") != 1 || J.Text(x,"raw") != t.Raw) || J.Num(data,"stock") != 0) return "shared";
  return t.Order.Length == 0 ? "noorder" : "";
 }
 internal async Task<Outcome> Execute(Ticket t) {
  var result = new Outcome { Mode = J.Dir(t.Mode), Time = "—", Name = "", Result = "未登记", Raw = t.Raw, Order = t.Order };
  object data;
  // Retry gets false here and true in the record loop; when it declines, the failure message
  // becomes the result.
  for (;;) {
   try {
    data = await api.Call("lookup", t.Lookup());
    break;
   } catch (Failure e) {
    if (e.Uncertain && Retry(e.Message, false)) continue;
    result.Result = e.Message; return result;
   }
  }
  result.Previous = J.Get(data,"previousScan") == null ? "尚无上次扫码" : J.Time(J.Text(J.Get(data,"previousScan"), "time"));
  result.Place = J.Get(data,"previousScan") == null ? "—" : J.Place(J.Get(data,"previousScan")); result.Name = Name(data);
  // An invalid label stops here; an unassigned one clears the name, so an automatic scan falls
  // through to Choose.
  string level=J.Text(J.Get(data,"match"),"level"); if(level=="invalidlabel"){result.Result="标签无效或不属于本账号";return result;} if(level=="unassigned")result.Name="";
  result.Stock = J.Num(data,"stock");
  // sale is the first history row, or null when there is none.
  object[] history = J.Rows(J.Get(data,"history")); object sale=history.FirstOrDefault();
  var own = history.Where(x=>J.Text(x,"direction")=="out" && J.Text(x,"raw")==t.Raw).ToList();
  // With order "A1" only outbound rows for A1 stay; an empty order keeps every outbound row for
  // this code.
  var included = own.Where(x=>t.Order.Length==0 || J.Text(x,"order")==t.Order).ToList();
  // Check mode never writes; it reports the first included row and the risk computed for it.
  if (t.Mode == "check") {
   result.OK = included.Count > 0;
   if (result.OK) { result.SaleOrder=J.Text(included[0],"order"); result.Name=J.Or(J.Text(included[0],"name"),result.Name); result.Risk=Risk(t,data,history,included[0]); result.Result=result.Clear ? "匹配原码与订单" : Alert(result.Risk); }
   else result.Result = own.Count > 0 ? (own.All(x=>string.IsNullOrEmpty(J.Text(x,"order"))) ? "出库未留单号，无法比对" : "原订单与码不匹配") : "未查到该码出库";
   result.Time = result.OK ? J.Time(J.Text(included[0], "time")) : "—";
   result.Details = string.Join("\n", included.Select(x => J.Time(J.Text(x, "time")) + "   出库 " + J.Num(x, "quantity") + " 件   订单 " + J.Or(J.Text(x, "order"), "未填写")));
   return result;
  }
  bool inbound = t.Mode == "in";
  // Inbound counts as duplicate when stock is already positive; outbound when the order has a
  // matching outbound row, or the first history row is an outbound with the same order, empty
  // matching empty.
  bool duplicate = inbound ? result.Stock > 0 :
   (t.Order.Length > 0 && included.Count > 0) ||
   (J.Text(sale,"direction") == "out" && J.Text(sale,"order") == t.Order);
  // Automatic scans and label matches skip duplicates silently; other duplicates go to Choose with
  // the flag set.
  if ((t.Auto || level=="label") && duplicate) {
   result.Result = "重复扫码，已跳过";
   return result;
  }
  if (!inbound && result.Stock < 1) { result.Result = "无库存，未出库"; return result; }
  var decision = new Choice { Name = result.Name };
  // An automatic scan with a known name keeps that name, quantity 1 and Remember false; otherwise
  // Choose decides, and null means skip.
  Choice choice = t.Auto && !String.IsNullOrWhiteSpace(decision.Name) ? decision : await Choose(t, data, result.Name, duplicate);
  if (choice == null) { result.Result="已跳过，库存未变"; return result; }
  result.Name = choice.Name;
  // requestId and scanId both take the ticket Id, and each retry resends this same body.
  var body = new Dictionary<string,object>{{"raw",t.Raw},{"direction",t.Mode},{"order",t.Order},{"requestId",t.Id},
   {"scanId",t.Id},{"name",choice.Name},{"quantity",choice.Quantity},{"remember",choice.Remember}};
  if (t.Receipt != null) t.Receipt.Attach(body);
  // A confirmed duplicate passes the first history row's id.
  if (duplicate && sale != null) body["confirmAfterId"] = J.Get(sale,"id");
  for(;;) {
   try {
    object saved = await api.Call("record", body);
    result.OK=true; result.Quantity=J.Num(saved,"quantity"); result.Name=J.Text(saved,"name"); result.Result="已"+result.Mode+" "+J.Num(saved,"quantity")+" 件";
    result.Stock=J.Num(saved, "stockAfter"); result.Time=J.Time(J.Text(saved, "time"));
    return result;
   } catch (Failure e) {
    if (e.Uncertain && Retry(e.Message, true)) continue;
    // After a failure the stock is unknown unless the details carry the duplicate code with a
    // stock figure; an unretried uncertain failure asks the operator to check the ledger instead
    // of showing the message.
    result.Stock=-1;
    if (J.Text(e.Details,"code")=="duplicate") { result.Stock=J.Num(e.Details, "stock"); result.Result = t.Auto ? "重复扫码，已跳过" : "记录已变化，请重新扫码核对"; }
    else result.Result = e.Uncertain ? "结果待核对，请查流水" : e.Message;
    return result;
   }
  }
 }
}
}
