/*
 * Partial Desk view holding the row wrappers that the scan desk binds to, and the event handlers
 * behind its controls. RecentItem projects a scan Outcome for the recent list, and Entry turns one
 * stored row, or a group of rows in Parts, into display text and posting state. Most handlers
 * return early while Busy() is true and finish by calling Arm(). Closing is blocked while a
 * customer pick, a running scan or queued scans are pending. Actions carries the desk and api into
 * the dialog handlers, and TabAction binds a fixed tab index to Navigate.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Diagnostics;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using System.ComponentModel;
using System.Collections;

namespace Aldalix {
sealed partial class Desk : View {
 /// <summary>
 /// Read-only projection of an Outcome for binding. A negative stock shows a dash, and otherwise
 /// the count with a unit suffix, so 5 becomes "5 件".
 /// </summary>
 internal sealed class RecentItem {
  internal Outcome outcome;
  public string When { get { return outcome.Time; } }
  public string Name { get { return J.Or(outcome.Name, "品种待核对"); } }
  public string Mode { get { return outcome.Mode; } }
  public string Result { get { return outcome.Result; } }
  public bool Success { get { return outcome.Clear; } }
  public string Stock { get { return outcome.Stock < 0 ? "—" : outcome.Stock + " 件"; } }
 }
 /// <summary>
 /// Either a single row or a batch: a non-null Parts makes it a batch, and IsPart marks a child row
 /// that is labelled by Position. CanEdit, IsPart and Open are set by whoever builds the list.
 /// </summary>
 internal sealed class Entry {
  internal object Row;
  internal Entry() { }
  internal Entry(object row) { Row = row; }
  internal Entry[] Parts;
  internal string GroupKey;
  internal int Position;
  internal string Raw { get { return J.Text(Row, "raw"); } }
  internal string ScanId { get { return J.Text(Row, "scanId"); } }
  public string Name { get { return J.Or(J.Text(Row, "name"), "未登记品种"); } }
  public string Time { get { return J.Time(J.Text(Row, "time")); } }
  public long Stock { get { return J.Num(Row, "stock"); } }
  public long Left { get { return J.Num(Row, "stockAfter"); } }
  public long Count { get { return J.Num(Row, "quantity"); } }
  public string Order { get { return J.Text(Row, "order"); } }
  internal string CustomerId { get { return J.Text(Row, "customerId"); } }
  internal string ReceiptId { get { return J.Text(Row, "receiptId"); } }
  public string CustomerName { get {
    // Blank for every direction except the inbound label, so only inbound rows show a customer.
    return Direction != "入库" ? "" : J.Or(J.Text(Row, "customerName"), "未关联客户");
  } }
  /// <summary>
  /// Blank when the row carries no receipt id, whatever receiptTime holds.
  /// </summary>
  public string ReceiptTime { get { return ReceiptId.Length == 0 ? "" : J.Time(J.Text(Row, "receiptTime")); } }
  public string Direction { get { return J.Dir(J.Or(J.Text(Row, "direction"), J.Text(Row, "mode"))); } }
  public string Place { get { return J.Place(Row); } }
  internal string Batch { get { return J.Text(Row, "batchNo"); } }
  public string Status { get { return TraceState; } }
  public bool CanEdit { get; internal set; }
  public bool IsBatch { get { return Parts != null; } }
  public bool IsPart { get; internal set; }
  public bool Open { get; internal set; }
  public string ActionText { get {
    // Only batches get a toggle label. A closed batch of 3 parts reads "展开 3 条", and an open one
    // shows the collapse text.
    return IsBatch ? (Open ? "收起" : "展开 " + Parts.Length + " 条") : "";
  } }
  public string BatchTip { get { return Open ? "收起本次扫码明细" : "逐件查看本次扫码明细"; } }
  /// <summary>
  /// Child rows show their position. A 19-character time is shortened against today's date on a
  /// fixed UTC+8 clock, not the machine's time zone: today keeps only the part from index 11, the
  /// same year drops the first 5 characters, and an earlier year drops the first 2. Other lengths
  /// are returned unchanged.
  /// </summary>
  public string ShortTime { get {
    if (IsPart) return "第 " + Position + " 条";
    var value = Time;
    if (value.Length != 19) return value;
    var now = DateTime.UtcNow.AddHours(8);
    var today = now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    return value.StartsWith(today) ? "今天 " + value.Substring(11) : value.Substring(value.Substring(0, 4) == today.Substring(0, 4) ? 5 : 2);
  } }
  /// <summary>
  /// For a batch, distinct names are taken from parts whose name text is non-empty. Parts named A,
  /// A and B plus one unnamed part give "A 等 2 种，1 条待识别". With no named parts, the placeholder is
  /// shown instead.
  /// </summary>
  public string TraceProduct { get {
    if (!IsBatch) return Name;
    var names = Parts.Where(x => J.Text(x.Row, "name").Length > 0).Select(x => x.Name).Distinct().ToArray();
    if (names.Length == 0) return "未登记品种";
    var unknown = Parts.Count(x => J.Text(x.Row, "name").Length == 0);
    return (names.Length == 1 ? names[0] : names[0] + " 等 " + names.Length + " 种") + (unknown == 0 ? "" : "，" + unknown + " 条待识别");
  } }
  /// <summary>
  /// A batch sums the quantities of its parts.
  /// </summary>
  public string TraceCount { get { return (IsBatch ? Parts.Sum(x => x.Count) : Count) + " 件"; } }
  bool Posted { get { return J.Get(Row, "moveId") != null; } }
  bool Checked { get { return J.Text(Row, "mode") == "check"; } }
  /// <summary>
  /// A row counts as posted when it has a moveId. A batch counts its unposted parts, and a single
  /// row counts 0 or 1.
  /// </summary>
  int Pending { get { return IsBatch ? Parts.Count(x => !x.Posted) : (Posted ? 0 : 1); } }
  /// <summary>
  /// Check-mode rows are classed as check before posting state is looked at.
  /// </summary>
  public string StateKind { get { return Checked ? "check" : (Pending == 0 ? "done" : "pending"); } }
  public string TraceState { get {
    if (Checked) return "已核验";
    var missing = Pending;
    // Fully posted batches always read as registered. A single row reads as corrected when its
    // edited flag is set.
    if (missing == 0) return IsBatch || !J.Flag(Row, "edited") ? "已登记" : "已更正";
    // A partly posted batch shows how many parts remain, so 2 of 5 unposted gives "2 条未记账". A
    // batch with nothing posted, or a single row, shows the plain unposted text.
    return IsBatch && missing != Parts.Length ? missing + " 条未记账" : "未记账";
  } }
  public string StateTip { get {
    if (Checked) return "仅核验记录，未变更库存";
    // Posted parts are derived as Parts.Length minus Pending.
    return IsBatch ? "已登记 " + (Parts.Length - Pending) + " 条，未记账 " + Pending + " 条" :
      TraceState + (J.Flag(Row, "edited") ? "，已保留修改历史" : "");
  } }
 }

 /// <summary>
 /// Height below 690 means phone and below 590 means tiny, so tiny always implies phone. Width
 /// below 1040 means compact. A 1000×600 window is phone and compact but not tiny, which gives tab
 /// height 32, hero height 120 and a 92×94 photo area.
 /// </summary>
 void Resize(object sender, SizeChangedEventArgs args) {
  var phone = W.ActualHeight < 690;
  var tiny = W.ActualHeight < 590;
  var compact = W.ActualWidth < 1040;
  // All nine tab buttons get identical sizing.
  foreach (var name in new[] { "ScanTab", "InventoryTab", "HistoryTab", "TraceTab", "CustomersTab", "LabelsTab", "TeamTab", "Integration", "AiTab" }) {
   var tab = B(name);
   tab.Margin = new Thickness(0, phone ? 1 : 2, 0, phone ? 1 : 2);
   tab.MinHeight = tiny ? 26 : phone ? 32 : 36;
   tab.Height = tiny ? 26 : phone ? 32 : 43;
   tab.Padding = new Thickness(13, tiny ? 4 : phone ? 6 : 8, 13, tiny ? 4 : phone ? 6 : 8);
  }
  var photo = V<Border>("PhotoArea");
  photo.Height = phone ? 94 : 124;
  photo.Width = compact ? 92 : 128;
  V<DockPanel>("Work").Margin = phone ? new Thickness(16, 10, 16, 12) : new Thickness(24, 18, 24, 20);
  V<Grid>("Hero").Height = tiny ? 99 : phone ? 120 : 162;
  V<StackPanel>("Intro").Margin = new Thickness(compact ? 20 : 30, 0, 0, 0);
  T("HeroTitle").FontSize = phone || compact ? 21 : 26;
  T("HeroHint").FontSize = compact ? 13 : 14;
  T("Result").FontSize = compact ? 16 : 19;
  T("Product").FontSize = compact ? 15 : 17;
  V<DockPanel>("InputPanel").Margin = phone ? new Thickness(12, 9, 12, 9) : new Thickness(18, 14, 18, 13);
  V<Border>("Receipt").Padding = phone ? new Thickness(12, 9, 12, 9) : new Thickness(18, 15, 18, 15);
  V<DockPanel>("RecentHead").Margin = phone ? new Thickness(14, 5, 14, 5) : new Thickness(17, 10, 17, 10);
  // The empty-list icon is hidden on phone heights to save space.
  Show("EmptyIcon", !phone);
 }

 /// <summary>
 /// Opens evidence for the selected recent scan. It does nothing when no RecentItem is selected or
 /// the desk is busy.
 /// </summary>
 async void RecentDoubleClick(object sender, MouseButtonEventArgs args) {
  var item = log.SelectedItem as RecentItem;
  if (item != null && !Busy()) await Evidence(item.outcome);
 }
 async void RecentEvidenceClick(object sender, RoutedEventArgs args) {
  var item = log.SelectedItem as RecentItem;
  if (item != null && !Busy()) await Evidence(item.outcome);
 }
 /// <summary>
 /// A pending customer pick cancels closing silently. Running or queued scans cancel it with a
 /// notice.
 /// </summary>
 void WindowClosing(object s, System.ComponentModel.CancelEventArgs e) {
  if (SelectingCustomer) { e.Cancel = true; return; }
  if (running || queue.Count > 0) { e.Cancel = true; Notice("请先处理完待确认的扫码，再退出。"); }
 }
 /// <summary>
 /// ChooseCustomer checks ready after its await, so once this runs, a customer picked in the
 /// meantime is not applied.
 /// </summary>
 void WindowClosed(object sender, EventArgs args) { ready = false; revision++; paint++; }
 void WindowActivated(object sender, EventArgs args) { Arm(); }
 /// <summary>
 /// Re-arms only on the scan tab, and never while the order box has keyboard focus.
 /// </summary>
 void WindowStateChanged(object sender, EventArgs args) { if (tab == 0 && !F("Order").IsKeyboardFocused) Arm(); }
 void CustomersClick(object sender, RoutedEventArgs args) { if (!Busy()) ShowCustomers(); }
 /// <summary>
 /// Refuses to update while the scanner box still holds text. Off the scan tab it shows a notice
 /// instead of re-arming. leaving is set before the window is closed.
 /// </summary>
 async void UpdateClick(object sender, RoutedEventArgs args) {
  if (Busy()) return;
  if (gun.Text.Length > 0) {
   T("ServerState").Text = "请先提交或清空扫码框再更新";
   if (tab == 0) Arm(); else Notice("扫码框中还有未提交的内容，请先返回扫码工作台处理。");
   return;
  }
  if (UpdateWindow.Run(W)) { leaving = true; W.Close(); } else Arm();
 }
 void LedgerUpdateClick(object sender, RoutedEventArgs args) {
  if (Busy()) return;
  if (gun.Text.Length > 0) {
   T("ServerState").Text = "请先提交或清空扫码框再更新";
   if (tab == 0) Arm(); else Notice("扫码框中还有未提交的内容，请先返回扫码工作台处理。");
   return;
  }
  if (UpdateWindow.Run(W)) { leaving = true; W.Close(); } else Arm();
 }
 void InClick(object sender, RoutedEventArgs args) { Mode("in"); }
 void OutClick(object sender, RoutedEventArgs args) { Mode("out"); }
 void CheckClick(object sender, RoutedEventArgs args) { Mode("check"); }
 /// <summary>
 /// Stores the Auto checkbox per mode, with slot 0 for in and slot 1 for out. Check mode is never
 /// stored.
 /// </summary>
 void AutoClick(object sender, RoutedEventArgs args) { if (mode != "check") quick[mode == "in" ? 0 : 1] = V<CheckBox>("Auto").IsChecked == true; }
 void WindowLoaded(object sender, RoutedEventArgs args) { Arm(); }
 void SubmitClick(object sender, RoutedEventArgs args) { ReadGun(); }
 /// <summary>
 /// Enter submits the scanner box and is marked handled so it goes no further.
 /// </summary>
 void GunKeyDown(object s, KeyEventArgs e) { if (e.Key == Key.Return) { e.Handled = true; ReadGun(); } }
 void GunTextChanged(object sender, TextChangedEventArgs args) { GunHint(); }
 void GunFocused(object sender, KeyboardFocusChangedEventArgs args) { Guidance(); }
 void GunUnfocused(object sender, KeyboardFocusChangedEventArgs args) { Guidance(); }
 void WindowKeyDown(object s, KeyEventArgs e) { if (tab == 0 && e.Key == Key.F2) { e.Handled = true; Arm(); } }
 /// <summary>
 /// Editing the order outside inbound mode resets a visible receipt product. In check mode the
 /// server state returns to the waiting text.
 /// </summary>
 void OrderTextChanged(object sender, TextChangedEventArgs args) {
  Show("OrderHint", F("Order").Text.Length == 0);
  if (mode != "in" && V<Border>("Receipt").IsVisible) ResetProduct(false);
  if (mode == "check") T("ServerState").Text = "等待核验";
 }
 void OrderKeyDown(object s, KeyEventArgs e) { if (e.Key == Key.Return) { e.Handled = true; Arm(); } }
 void FilterTextChanged(object sender, TextChangedEventArgs args) { Show("FilterHint", F("Filter").Text.Length == 0); Filter(); }
 void RefreshClick(object sender, RoutedEventArgs args) { Navigate(tab); }
 /// <summary>
 /// Exports only on tabs above 0 once entries are loaded. The trace tab exports traceMatches, other
 /// tabs the grid's Entry items, and every entry's Raw is passed as well.
 /// </summary>
 void ExportClick(object sender, RoutedEventArgs args) {
  if (tab <= 0 || entries == null) return;
  var csv = Csv.Ledger(tab, tab == 3 ? traceMatches.AsEnumerable() : grid.Items.OfType<Entry>(), entries.Select(x => x.Raw));
  T("Summary").Text = csv.Save(W);
 }
 void LedgerSelectionChanged(object sender, SelectionChangedEventArgs args) {
  // Details is enabled only for a single, non-batch row.
  var row = grid.SelectedItem as Entry; B("Details").IsEnabled = row != null && !row.IsBatch;
 }
 async void RetryClick(object sender, RoutedEventArgs args) { await Navigate(tab); }
 /// <summary>
 /// Bundles desk and api so these handlers can reach the desk's fields and start dialogs.
 /// </summary>
 sealed class Actions {
  public Desk desk;
  public Api api;
  public async void LogOut(object sender, RoutedEventArgs args) {
   if (desk.Busy()) return;
   // The window is disabled during the logout call. A failed call is ignored, and Again is set and
   // the window closed either way.
   desk.leaving = true; desk.W.IsEnabled = false;
   try { await api.Call("logout", new System.Collections.Hashtable()); } catch { }
   desk.Again = true; desk.W.Close();
  }
  public void OpenLabels(object sender, RoutedEventArgs args) {
   if (!desk.Busy()) { new Labels(api, desk.W).W.ShowDialog(); desk.Arm(); }
  }
  public async void ChooseCustomer(object sender, RoutedEventArgs args) {
   // SelectingCustomer blocks window closing during the pick. A null pick, or a desk that is no
   // longer ready, changes nothing, and the finally block always clears the flag and re-arms.
   if (!desk.CanChangeCustomer()) return;
   desk.SelectingCustomer = true;
   try {
    var picked = await Inbound.Choose(api, desk.W, true);
    if (picked == null || !desk.ready) return;
    await desk.ChangeReceipt(picked.Id, InboundOrder.NewId(), "", false);
   } finally { desk.SelectingCustomer = false; desk.Arm(); }
  }
  public void OpenErpGuide(object sender, RoutedEventArgs args) {
   // The ERP guide and the assistant need canManage. The guide gets a callback that opens the
   // assistant in "erp" mode with its review.
   if (!desk.canManage || desk.Busy()) return;
   new ErpGuide(desk.W, (parent, review) => new AiDialog(parent, api.Call, "erp", review).W.ShowDialog()).W.ShowDialog();
   desk.Arm();
  }
  public void OpenAi(object sender, RoutedEventArgs args) {
   if (!desk.canManage || desk.Busy()) return;
   new AiDialog(desk.W, api.Call, "", null).W.ShowDialog();
   desk.Arm();
  }
  public void OpenTeam(object sender, RoutedEventArgs args) {
   if (desk.Busy()) return;
   var dialog = new Team(api, desk.W, desk.account); dialog.ShowDialog();
   // After team edits, the product is reset, and the current tab is reloaded unless it is the scan
   // tab.
   if (dialog.Edited) { desk.ResetProduct(false); if (desk.tab > 0) desk.Navigate(desk.tab); }
   desk.Arm();
  }
 }
 /// <summary>
 /// Binds the fixed tab index n to Navigate for one tab button.
 /// </summary>
 sealed class TabAction {
  public Actions owner;
  public int n;
  public void Open(object sender, RoutedEventArgs args) { owner.desk.Navigate(n); }
 }
}
}
