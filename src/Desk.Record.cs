/*
 * Shows one scanned code's product, stock, scan history and check result in a modal dialog, and
 * routes the trace-row buttons in the trace tab. SingleRecord serves two callers: a fresh
 * scan, which passes an Outcome, and a selected grid row, which passes null. It looks the code up
 * through the API before building the dialog. If the view's revision or selection changed while it
 * waited, it drops the result. The dialog offers check export, AI review and a picture change,
 * depending on mode and rights.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Web.Script.Serialization;

namespace Aldalix
{
    sealed partial class Desk : View
    {
        async Task SingleRecord(string raw, Entry entry, Outcome outcome = null)
        {
            // A non-null outcome means the call comes from a scan. A null outcome means it comes
            // from a grid row, and the later checks and labels branch on this.
            var scanResult = outcome != null;
            // Copies the revision before awaiting, so a lookup that finishes after the view moved
            // on can be detected and dropped.
            var revision = this.revision;
            try
            {
                object item = null;
                try { item = await api.Call("lookup", new { raw }); }
                catch (Failure) when (scanResult) { }
                // Skips the dialog if the view changed during the lookup. Row views also stop if
                // another row is now selected. Scan views stop while a run is active or another
                // owned window is already open.
                if (!ready || revision != this.revision || (!scanResult ? entry != grid.SelectedItem : running || W.OwnedWindows.Count > 0)) return;
                var content = new StackPanel();
                var window = Dialog("商品与流水", content, 692);
                var photo = new Image { Height = 90, Width = 101, Stretch = System.Windows.Media.Stretch.Uniform };
                // The name comes from the lookup result, then from the scan outcome or the row
                // data, and ends as an empty string. The upload button and the picture loading
                // later depend on this name being non-empty.
                var name = J.Or(J.Text(item, "name"), scanResult ? outcome.Name : J.Text(entry.Row, "name")) ?? "";
                var summary = new DockPanel();
                var imageFrame = new Border { Background = Tone("FieldBg"), CornerRadius = new CornerRadius(8), Padding = new Thickness(5), Child = photo, Margin = new Thickness(0, 0, 16, 0) };
                DockPanel.SetDock(imageFrame, Dock.Left);
                summary.Children.Add(imageFrame);
                var copy = new StackPanel { VerticalAlignment = VerticalAlignment.Center }; copy.Children.Add(Label(J.Or(name, "未登记品种"), 20, true));
                var previous = J.Get(item, "previousScan"); var rows = J.Rows(J.Get(item, "history"));
                // Takes the last row in history order whose direction is "in" and shows its time
                // as the first inbound time.
                var firstEntry = rows.LastOrDefault(x => J.Text(x, "direction") == "in");
                if (item != null) copy.Children.Add(Label("当前库存  " + J.Num(item, "stock") + " 件" + (firstEntry == null ? "" : "       首次入库  " + J.Time(J.Text(firstEntry, "time"))), 14, true));
                // Picks one of three lines. Scans show the outcome's previous time and place, and
                // the trace tab (tab 3) shows the selected entry's own scan. Other tabs show the
                // lookup's latest scan, or a no-record line when there is none.
                var scanText = scanResult ? "上次扫码  " + J.Or(outcome.Previous, "—") + "    " + J.Or(outcome.Place, "—") : tab == 3 ? "所选扫码  " + entry.Time + "    " + entry.Place : previous == null ? "尚无扫码记录" : "最近扫码  " + J.Time(J.Text(previous, "time")) + "    " + J.Place(previous);
                copy.Children.Add(Note(scanText, "#566D82", 13, false));
                summary.Children.Add(copy); content.Children.Add(summary);
                // Customer details appear only for row views on tabs above 1 whose entry carries a
                // customer name.
                if (!scanResult && tab > 1 && entry.CustomerName.Length > 0) content.Children.Add(Label("送货客户    " + entry.CustomerName + (entry.ReceiptTime.Length == 0 ? "" : "      建单时间    " + entry.ReceiptTime), 13, true));
                if (!scanResult && tab == 3)
                {
                    var context = entry.Direction + "  " + entry.Count + " 件    " + entry.TraceState + (entry.IsPart ? "    " + entry.ShortTime : "") +
                        (entry.Order.Length == 0 ? "" : "    订单  " + entry.Order);
                    content.Children.Add(Label(context, 13, true));
                }
                if (scanResult)
                {
                    // Check mode is recognised by comparing Mode with the display label that J.Dir
                    // gives for "check". The same comparison gates the row highlighting and the
                    // buttons below.
                    var detail = new StackPanel(); var review = outcome.Mode == J.Dir("check");
                    detail.Children.Add(Note(outcome.Mode + "    " + outcome.Result, outcome.Clear ? "#087455" : "#BE313B", 16, true));
                    if (review || outcome.Order.Length != 0)
                    {
                        var order = Label((review ? "核验单号  " : "销售单号  ") + J.Or(outcome.Order, "未填写") + (review && outcome.OK ? "     对应出库  " + outcome.Time : ""), 13, false);
                        order.Margin = new Thickness(0, 6, 0, 0);
                        detail.Children.Add(order);
                    }
                    if (review) detail.Children.Add(Label("核验仅比对账本记录。请对照实物、包装和封签，防止复制码或调换标签。", 13, false));
                    // The result box is green when outcome.Clear is true and red otherwise,
                    // matching the text colour above.
                    content.Children.Add(new Border { Background = Color(outcome.Clear ? "#E9F8F2" : "#FFF2F2"), Margin = new Thickness(0, 14, 0, 8), CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 10, 14, 9), Child = detail });
                }
                // A null item here means the lookup failed during a scan, so the count line is
                // replaced by a retry message and rows is treated as empty.
                var history = Label(item == null ? "未能刷新流水，请稍后重试" : "单码流水   " + rows.Length + " 笔", 14, true); history.Margin = new Thickness(0, 15, 0, 7);
                content.Children.Add(history);
                if (rows.Length > 0)
                {
                    var list = new ListBox { MaxHeight = 182, BorderThickness = new Thickness(1), FontSize = 13, Background = Tone("Surface") };
                    ScrollViewer.SetHorizontalScrollBarVisibility(list, System.Windows.Controls.ScrollBarVisibility.Disabled);
                    foreach (var r in rows)
                    {
                        // In check mode, an outbound row whose order equals the checked order is
                        // shown bold and blue. An empty outcome order never matches.
                        var matched = scanResult && outcome.Mode == J.Dir("check") && J.Text(r, "direction") == "out" && outcome.Order.Length > 0 && J.Text(r, "order") == outcome.Order;
                        var text = J.Time(J.Text(r, "time")) + "    " + J.Dir(J.Text(r, "direction")) + " " + J.Num(r, "quantity") + " 件    结存 " + J.Num(r, "stockAfter") +
                            "    订单 " + J.Or(J.Text(r, "order"), "—") + (J.Text(r, "customerName").Length > 0 ? "    送货客户 " + J.Text(r, "customerName") : "");
                        var line = Note(text, matched ? "#1265E5" : "#10263B", 13, matched); line.Margin = new Thickness(0, 4, 0, 4);
                        line.ToolTip = J.Text(r, "name"); list.Items.Add(line);
                    }
                    content.Children.Add(list);
                }
                else if (scanResult && !string.IsNullOrEmpty(outcome.Details)) content.Children.Add(Label(outcome.Details, 13, false));
                var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
                var upload = ButtonOf("更换本账号商品图片", false);
                var close = ButtonOf("关闭", true);
                var state = new OutcomeWindow { desk = this, scanResult = scanResult, outcome = outcome, window = window, photo = photo, name = name, rows = rows, upload = upload };
                // Export appears only for check results with a non-negative Stock.
                if (scanResult && outcome.Mode == J.Dir("check") && outcome.Stock >= 0)
                {
                    var export = ButtonOf("导出核验", false); export.Name = "ExportReturn";
                    export.ToolTip = "保存核验结果与对应流水，支持 Excel 和 CSV";
                    export.Click += state.Export;
                    actions.Children.Add(export);
                }
                // AI review is offered only to accounts with canManage, under the same check-mode
                // and stock conditions as export.
                if (canManage && scanResult && outcome.Mode == J.Dir("check") && outcome.Stock >= 0)
                {
                    var review = ButtonOf("AI 复核", false); review.Name = "ReturnReview";
                    state.request = AiDialog.ReturnRequest(outcome.Raw, outcome.Order);
                    review.Click += state.Assist;
                    actions.Children.Add(review);
                }
                // The upload button is shown only when a name exists and the lookup succeeded. Its
                // click handler is still attached below either way.
                if (name.Length != 0 && item != null) actions.Children.Add(upload);
                actions.Children.Add(close);
                content.Children.Add(actions);
                close.Click += state.Close; close.IsCancel = true;
                window.Loaded += state.LoadPhoto;
                upload.Click += state.Upload;
                // Blocks until the dialog closes. Failures anywhere above are reported only if the
                // view is still on the same revision.
                window.ShowDialog();
            }
            catch (Exception failure) { if (ready && revision == this.revision) Notice(failure.Message); }
        }

        /// <summary>
        /// Handles clicks bubbling from buttons inside trace rows. The row's Entry is read from the
        /// button's DataContext, and button.Name decides the action.
        /// </summary>
        async void TraceClick(object sender, RoutedEventArgs e)
        {
            var button = e.OriginalSource as Button;
            var entry = button == null ? null : button.DataContext as Entry;
            // Ignores the click outside the trace tab (tab 3), for rows no longer in the grid, or
            // while busy.
            if (!ready || tab != 3 || entry == null || !grid.Items.Contains(entry) || Busy()) return;
            if (button.Name == "TraceExpand") { ToggleTrace(entry); return; }
            // Batch rows only support expanding; their detail and edit buttons do nothing.
            if (entry.IsBatch) return;
            // Selects the clicked row before acting on it, so the details view sees this row as
            // the current selection.
            grid.SelectedItem = entry;
            if (button.Name == "TraceDetails") await Details();
            // Editing needs manage rights, an editable entry and a saved correction from
            // Corrections.Edit. After a save, the product is reset, the edited scan id is kept,
            // and the trace tab is reloaded if it is still showing.
            if (button.Name == "TraceEdit" && canManage && entry.CanEdit && await Corrections.Edit(api, W, account, entry.ScanId))
            {
                ResetProduct(false);
                editedScan = entry.ScanId;
                if (ready && tab == 3) Navigate(3);
            }
        }
    }
}
