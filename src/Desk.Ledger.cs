/*
 * Loads the current tab's ledger from the server into the grid, then opens single records either
 * from the grid selection or from a scan outcome. Each load receives an id, and a response is
 * applied only while that id still equals revision, so a slower earlier request never overwrites a
 * newer one. OutcomeWindow holds the state of one opened record window: CSV export, photo loading,
 * photo upload after the user confirms the product, and the assistant dialog. Its upload can also
 * update the desk's own photo when that outcome is still displayed.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace Aldalix
{
    internal sealed partial class Desk : View
    {
        /// <summary>
        /// Clears the previous rows and disables export before awaiting, so nothing stale can be
        /// viewed or exported while the request runs.
        /// </summary>
        internal async Task Load(int id)
        {
            entries = null;
            grid.ItemsSource = null;
            grid.FontSize = 13;
            B("Export").IsEnabled = false;
            grid.MinRowHeight = 38;
            // Tab 3 gets 46-pixel rows and no user sorting or column reordering. Tabs 1 and 2 use
            // 38-pixel rows.
            grid.RowHeight = tab == 3 ? 46 : 38;
            grid.CanUserSortColumns = tab != 3;
            grid.CanUserReorderColumns = tab != 3;
            grid.ClearValue(DataGrid.RowStyleProperty);
            B("Details").IsEnabled = false; Show("Details", tab != 3);
            Show("LedgerStats", tab != 3);
            B("Export").ToolTip = tab == 3 ? "导出筛选后的逐件明细，包含已收起的记录" : "按当前筛选导出 Excel 或 CSV";
            Show("EmptyLedger", true);
            T("EmptyLedger").Text = T("ServerState").Text = "正在同步…";
            // Each tab has its own three stat labels, and every value is reset to a dash.
            string[] cards = tab == 1 ? new[] { "在库品规", "不同二维码数", "库存件数" }
                : tab == 2 ? new[] { "流水笔数", "入库件数", "出库件数" }
                : new[] { "扫码次数", "不同二维码数", "退货核验次数" };
            for (var i = 0; i < 3; i++) { T("StatLabel" + i).Text = cards[i]; T("Stat" + i).Text = "—"; }
            T("FilterHint").Text = tab == 3 ? "搜索客户、商品、订单或地点" : tab == 1 ? "搜索品名或包装" : "搜索客户、品名、日期或订单号";
            T("Summary").Text = "正在同步…";
            // Column arguments come in triples of header, bound property and width.
            if (tab == 1) Columns(grid, "商品规格", "Name", "10", "在库件数", "Stock", "130");
            else if (tab == 2) Columns(grid, "时间", "Time", "166", "操作", "Direction", "62", "送货客户", "CustomerName", "7", "商品规格", "Name", "12", "数量", "Count", "52", "结存", "Left", "52", "订单号", "Order", "7");
            else TraceColumns();
            try
            {
                // Tab 3 sends the account to "overview" and reads only its "scans" member. The
                // other tabs use the whole response from "inventory" or "history".
                var response = tab == 3 ? await api.Call("overview", new { account }) : await api.Call(tab == 1 ? "inventory" : "history");
                // Drops the response if the view is not ready or a newer Load has started since
                // this one.
                if (!ready || id != revision) return;
                entries = J.Rows(tab == 3 ? J.Get(response, "scans") : response).Select(row => new Entry(row)).Where(Listed).ToArray();
                if (tab == 3) BuildTraceGroups();
                B("Export").IsEnabled = true;
                T("ServerState").Text = "已同步";
                Filter();
                F("Filter").Focus();
            }
            catch (Exception e) { if (id == revision) { T("Summary").Text = e.Message; T("ServerState").Text = "未能同步"; T("EmptyLedger").Text = "请刷新重试"; } }
        }
        /// <summary>
        /// The inventory tab lists only codes still in stock; the other tabs list every row.
        /// </summary>
        bool Listed(Entry entry)
        {
            return tab != 1 || entry.Stock > 0;
        }
        /// <summary>
        /// Row buttons of the trace grid. Their DataContext is the row's Entry: TraceExpand shows
        /// on batches, TraceDetails on single rows and TraceEdit where the row may be edited.
        /// </summary>
        const string TraceButtons = "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>" +
            "<StackPanel Orientation='Horizontal'><StackPanel.Resources><BooleanToVisibilityConverter x:Key='Shown'/></StackPanel.Resources>" +
            "<Button Name='TraceExpand' Content='{Binding ActionText}' ToolTip='{Binding BatchTip}' Visibility='{Binding IsBatch, Converter={StaticResource Shown}}' Margin='0,0,6,0'/>" +
            "<Button Name='TraceDetails' Content='详情' Margin='0,0,6,0'><Button.Style><Style TargetType='Button'><Style.Triggers>" +
            "<DataTrigger Binding='{Binding IsBatch}' Value='True'><Setter Property='Visibility' Value='Collapsed'/></DataTrigger></Style.Triggers></Style></Button.Style></Button>" +
            "<Button Name='TraceEdit' Content='更正' Visibility='{Binding CanEdit, Converter={StaticResource Shown}}'/></StackPanel></DataTemplate>";
        void TraceColumns()
        {
            Columns(grid, "时间", "ShortTime", "150", "操作", "Direction", "86", "商品规格", "TraceProduct", "10", "数量", "TraceCount", "72", "登记", "Status", "110", "订单号", "Order", "5", "扫码地点", "Place", "6");
            grid.Columns.Add(new DataGridTemplateColumn { Header = "", Width = new DataGridLength(176), CellTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse(TraceButtons) });
        }
        /// <summary>
        /// Scans that share a non-empty batch number become one batch Entry, whose Parts keep the
        /// server's order and are numbered from 1; a batch opens when expanded holds its key. Only
        /// managers may edit, and only single rows.
        /// </summary>
        void BuildTraceGroups()
        {
            var batches = entries.Where(e => e.Batch.Length > 0).ToLookup(e => e.Batch);
            var rows = new System.Collections.Generic.List<Entry>();
            var seen = new System.Collections.Generic.HashSet<string>();
            foreach (var entry in entries)
            {
                entry.CanEdit = canManage;
                var parts = batches[entry.Batch].ToArray();
                if (parts.Length < 2) { rows.Add(entry); continue; }
                if (!seen.Add(entry.Batch)) continue;
                for (var i = 0; i < parts.Length; i++) { parts[i].IsPart = true; parts[i].Position = i + 1; }
                rows.Add(new Entry(entry.Row) { Parts = parts, GroupKey = entry.Batch, Open = expanded.Contains(entry.Batch) });
            }
            entries = rows.ToArray();
        }
        void ToggleTrace(Entry entry)
        {
            if (!expanded.Remove(entry.GroupKey)) expanded.Add(entry.GroupKey);
            entry.Open = expanded.Contains(entry.GroupKey);
            Filter();
        }
        /// <summary>
        /// Lists the loaded rows that hold the filter text in any shown column: a batch stays when
        /// one of its parts matches, and an open batch is followed by its matching parts. The stats
        /// count every matching scan, and so does traceMatches, which the trace tab exports. After
        /// an edit, the edited scan is selected again.
        /// </summary>
        void Filter()
        {
            if (entries == null) return;
            var query = F("Filter").Text.Trim();
            Func<Entry, bool> match = e => query.Length == 0 || new[] { e.Name, e.Time, e.Order, e.CustomerName, e.Place }
                .Any(text => text.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
            var rows = new System.Collections.Generic.List<Entry>();
            var scans = new System.Collections.Generic.List<Entry>();
            foreach (var entry in entries)
            {
                var hits = (entry.IsBatch ? entry.Parts : new[] { entry }).Where(match).ToArray();
                if (hits.Length == 0) continue;
                rows.Add(entry);
                scans.AddRange(hits);
                if (entry.IsBatch && entry.Open) rows.AddRange(hits);
            }
            grid.ItemsSource = rows;
            long[] stats = tab == 1 ? new long[] { scans.Select(e => e.Name).Distinct().Count(), scans.Select(e => e.Raw).Distinct().Count(), scans.Sum(e => e.Stock) }
                : tab == 2 ? new long[] { scans.Count, scans.Where(e => e.Direction == "入库").Sum(e => e.Count), scans.Where(e => e.Direction == "出库").Sum(e => e.Count) }
                : new long[] { scans.Count, scans.Select(e => e.Raw).Distinct().Count(), scans.Count(e => e.Direction == "退货核验") };
            for (var i = 0; i < 3; i++) T("Stat" + i).Text = stats[i].ToString();
            T("Summary").Text = (query.Length == 0 ? "共 " : "筛选出 ") + scans.Count + " 条";
            T("EmptyLedger").Text = query.Length == 0 ? "暂无记录" : "没有符合筛选的记录";
            Show("EmptyLedger", rows.Count == 0);
            traceMatches = tab == 3 ? scans.ToArray() : new Entry[0];
            var edited = rows.FirstOrDefault(e => editedScan.Length > 0 && !e.IsBatch && e.ScanId == editedScan);
            if (edited != null) { grid.SelectedItem = edited; grid.ScrollIntoView(edited); }
            editedScan = "";
        }
        internal async Task Details()
        {
            var entry = grid.SelectedItem as Entry;
            // Batch rows are refused just like an empty selection.
            if (entry == null || entry.IsBatch) { Notice("请先选中一条记录。"); return; }
            await SingleRecord(entry.Raw, entry);
        }
        /// <summary>
        /// No grid entry is passed. Arm runs in finally, so it is called even when SingleRecord
        /// throws.
        /// </summary>
        internal async Task Evidence(Outcome outcome)
        {
            try
            {
                await SingleRecord(outcome.Raw, null, outcome);
            }
            finally { Arm(); }
        }
        sealed class OutcomeWindow
        {
            internal Desk desk;
            internal bool scanResult;
            internal Outcome outcome;
            internal Window window;
            internal Image photo;
            internal string name;
            internal object[] rows;
            internal Button upload;
            internal bool changed;
            internal Func<object> request;

            internal void Export(object sender, RoutedEventArgs args)
            {
                Program.Inform(window, Csv.Return(outcome, rows).Save(window));
            }
            internal void Close(object sender, RoutedEventArgs args)
            {
                window.Close();
            }
            /// <summary>
            /// The downloaded image is applied only if no upload has replaced the photo meanwhile
            /// and the window is still open.
            /// </summary>
            internal async void LoadPhoto(object sender, RoutedEventArgs args)
            {
                var image = await desk.Picture(name);
                if (!changed && window.IsVisible) photo.Source = image;
            }
            internal async void Upload(object sender, RoutedEventArgs args)
            {
                var file = new OpenFileDialog { Filter = "商品图片|*.jpg;*.jpeg;*.png", Multiselect = false };
                // Cancelling the file dialog returns before the upload button is disabled. Later
                // returns inside try still re-enable it through finally.
                if (file.ShowDialog(window) != true) return;
                upload.IsEnabled = false;
                try
                {
                    // The 15 MB limit applies to the original file, before any decoding.
                    if (new FileInfo(file.FileName).Length > 15 * 1024 * 1024) throw new Failure("请选择 15 MB 以内的商品照片。");
                    var preview = new BitmapImage();
                    using (var source = File.OpenRead(file.FileName))
                    {
                        // OnLoad decodes fully before the stream is disposed. The image is scaled
                        // to a width of 720, so a 3000×4000 photo becomes 720×960.
                        preview.BeginInit(); preview.CacheOption = BitmapCacheOption.OnLoad; preview.StreamSource = source; preview.DecodePixelWidth = 720; preview.EndInit();
                    }
                    // The check uses the scaled height, which rejects images more than about 3.05
                    // times as tall as they are wide.
                    if (preview.PixelHeight > 2200) throw new Failure("图片过长，请先裁剪。");
                    var body = new StackPanel();
                    // The trailing "· 小包/整条/整件" suffix is removed only from the question text. The
                    // upload still uses the full name.
                    body.Children.Add(Label($"照片对应 {Regex.Replace(name, @"\s*·\s*(小包|整条|整件)$", "")} 吗？", 17, true));
                    body.Children.Add(new Image { Source = preview, Height = 250, Stretch = Stretch.Uniform });
                    body.Children.Add(Label("仅更新本账号此品名下的各包装图片。", 14, false));
                    var confirm = desk.Dialog("确认品规后上传", body, 456); confirm.Owner = window;
                    var ok = ButtonOf("确认品规并上传", true); var cancel = ButtonOf("取消", false);
                    // OK closes the dialog with true. The cancel button closes it with false,
                    // including on Esc.
                    ok.Click += (_, __) => confirm.DialogResult = true; cancel.IsCancel = true;
                    body.Children.Add(ok); body.Children.Add(cancel);
                    if (confirm.ShowDialog() != true) return;
                    // The scaled preview is re-encoded as JPEG at quality 85, and the encoded
                    // bytes must not exceed 1 MB.
                    var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
                    encoder.Frames.Add(BitmapFrame.Create(preview));
                    using (var output = new MemoryStream())
                    {
                        encoder.Save(output);
                        if (output.Length > 1024 * 1024) throw new Failure("图片过大，请换一张较小的照片。");
                        await desk.api.Upload(name, output.ToArray());
                    }
                    // Setting changed stops a LoadPhoto that is still pending from replacing the
                    // new preview.
                    changed = true;
                    photo.Source = preview;
                    // The desk's photo is updated only when this window came from a scan and the
                    // desk still shows the same outcome.
                    if (scanResult && desk.displayed == outcome) { desk.paint++; desk.V<Image>("Photo").Source = preview; desk.Show("PhotoHint", false); }
                    if (window.IsVisible) Program.Inform(window, "本账号的商品图片已更新。");
                }
                catch (Exception e) { if (window.IsVisible) Program.Inform(window, e is Failure ? e.Message : "未能载入图片，请换一张再试。"); }
                finally { upload.IsEnabled = true; }
            }
            internal void Assist(object sender, RoutedEventArgs args)
            {
                new AiDialog(window, desk.api.Call, "return", request).W.ShowDialog();
            }
        }
    }
}
