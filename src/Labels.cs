/*
 * Previews, prints and exports QR-code label batches fetched from a server, and issues new batches
 * so that they can be recovered if an answer is lost. Generate and Refresh both go through Load,
 * which fills the history list; choosing a batch resets the page and redraws the preview, and the
 * output buttons hand a LabelSheet to Output. A pending request id survives failed or uncertain
 * issues until the server confirms it, either directly or in a later refresh. The busy flag blocks
 * a second load, any output and closing the window while an awaited call runs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace Aldalix
{
    /// <summary>
    /// Implements the WinForms owner interface so the folder dialog and sheet printing can be
    /// parented to this WPF window.
    /// </summary>
    internal sealed class Labels : View, System.Windows.Forms.IWin32Window
    {
        private readonly ComboBox history, stock;
        private readonly CheckBox only;
        /// <summary>
        /// printed is true for any batch that has been output or was only picked from history;
        /// while it is true, Output asks for confirmation before reusing codes.
        /// </summary>
        private bool busy, printed;
        /// <summary>
        /// Zero-based index into the selected batch's codes; each code is one preview page.
        /// </summary>
        private int page;
        /// <summary>
        /// Request id of an issue whose outcome is not yet confirmed; null when nothing is
        /// outstanding.
        /// </summary>
        private string pending;

        nint System.Windows.Forms.IWin32Window.Handle { get { return new WindowInteropHelper(W).Handle; } }

        internal Labels(Api api, Window owner) : base(api, "Labels")
        {
            W.Owner = owner;
            W.Width = Math.Min(W.Width, SystemParameters.WorkArea.Width);
            W.Height = Math.Min(W.Height, SystemParameters.WorkArea.Height);
            history = V<ComboBox>("History"); stock = V<ComboBox>("Stock"); only = V<CheckBox>("Only");
            stock.ItemsSource = LabelSheet.Sizes; stock.SelectedIndex = 0;
            B("Generate").Click += async delegate { await Load(true); };
            B("Refresh").Click += async delegate { await Load(false); };
            history.SelectionChanged += delegate
            {
                // Setting ItemsSource or SelectedIndex inside Load also fires this handler, which
                // is why Load clears printed only after selecting the new batch.
                page = 0; printed = true; only.IsChecked = false; UpdatePreview();
                // The reprint warning appears only for a user's own choice, because Load holds
                // busy while it changes the selection.
                if (!busy && Current != null) Message("已载入历史标签。补打前请核实原标签未使用。", "Bad");
            };
            B("Previous").Click += delegate { if (page > 0) { page--; UpdatePreview(); } };
            B("Next").Click += delegate { if (Current != null && page + 1 < Current.Codes.Length) { page++; UpdatePreview(); } };
            stock.SelectionChanged += delegate { UpdatePreview(); };
            only.Click += delegate { UpdatePreview(); };
            B("Print").Click += async delegate { await Output("print"); };
            B("Pdf").Click += async delegate { await Output("pdf"); };
            B("Png").Click += async delegate { await Output("png"); };
            W.Loaded += async delegate { UpdatePreview(); await Load(false); };
            W.Closing += delegate(object sender, System.ComponentModel.CancelEventArgs e) { if (busy) e.Cancel = true; };
        }

        private LabelBatch Current { get { return history.SelectedItem as LabelBatch; } }
        private LabelSheet.SizeMm Paper { get { return (LabelSheet.SizeMm)stock.SelectedItem; } }

        private void Message(string text, string color = "Muted")
        {
            T("Status").Text = text; T("Status").ToolTip = text; T("Status").Foreground = (System.Windows.Media.Brush)W.FindResource(color);
        }

        private void Lock(bool value)
        {
            busy = value;
            V<Grid>("Options").IsEnabled = !busy;
            // Output stays disabled unless a batch is selected and its preview rendered.
            V<StackPanel>("Output").IsEnabled = !busy && Current != null && V<Image>("Sheet").Source != null;
            // While an issue is pending the amount can't be edited, so a retry sends the same
            // count under the same request id.
            F("Amount").IsEnabled = pending == null;
            B("Generate").Content = pending == null ? "生成新标签" : "重试上一次生成";
        }

        private void UpdatePreview()
        {
            var b = Current;
            var total = b == null ? 0 : b.Codes.Length;
            var image = V<Image>("Sheet");
            image.Source = null;
            T("Dimensions").Text = Paper.ToString();
            if (b != null)
            {
                try { image.Source = new LabelSheet(b, Paper, page).Preview(); }
                catch (Exception) { Message("标签预览失败，请刷新后重试。", "Bad"); }
            }
            Show("Placeholder", image.Source == null);
            V<DockPanel>("Pager").IsEnabled = total > 1;
            // With 5 codes on page 4, Next is disabled because 4 + 1 < 5 is false.
            B("Previous").IsEnabled = page > 0; B("Next").IsEnabled = page + 1 < total;
            T("Position").Text = b == null ? "—" : page + 1 + " / " + total;
            // The print label counts one sheet when Only is ticked, otherwise every code.
            B("Print").Content = b != null ? "打印 " + (only.IsChecked == true ? 1 : total) + " 张" : "打印";
            V<StackPanel>("Output").IsEnabled = !busy && image.Source != null;
        }

        private async Task Load(bool issue)
        {
            if (busy) return;
            int amount = 0;
            if (issue)
            {
                // Accepts 1 to 100 only; "0", "101" and non-numbers stop before any request is
                // made.
                if (!int.TryParse(F("Amount").Text.Trim(), out amount) || amount < 1 || amount > 100)
                {
                    Message("请输入 1 至 100 的整数。", "Bad"); F("Amount").Focus(); F("Amount").SelectAll(); return;
                }
            }
            // A retry keeps the existing id rather than minting a new one.
            if (issue && pending == null) pending = Guid.NewGuid().ToString("D");
            Lock(true);
            Message(issue ? "正在生成空白标签…" : "正在读取最近记录…", "Muted");
            try
            {
                if (issue)
                {
                    object generated = await api.Call("labels", new { requestId = pending, name = "", count = amount });
                    var batch = new LabelBatch(generated);
                    // A reply with the wrong code count or another request id goes to the general
                    // catch, leaving pending set so a retry or refresh can still match it.
                    if (batch.Codes.Length != amount || J.Text(generated, "requestId") != pending)
                        throw new System.IO.InvalidDataException();
                    pending = null;
                    // Puts the new batch first and keeps up to nine others, dropping any with the
                    // same Id, so the list holds at most ten.
                    var recent = history.Items.Cast<LabelBatch>().Where(delegate(LabelBatch b) { return b.Id != batch.Id; }).Take(9);
                    history.ItemsSource = new LabelBatch[] { batch }.Concat(recent).ToArray(); history.SelectedIndex = 0;
                    printed = false;
                    T("Recovery").Text = "补打沿用原码，请勿重复贴在不同商品上。";
                    if (V<Image>("Sheet").Source != null) Message("已生成 " + amount + " 张。建议先试打一张，按实际尺寸打印。", "Good");
                }
                else
                {
                    object data = await api.Call("labels", null);
                    var rows = J.Rows(J.Get(data, "batches"));
                    var selected = Current;
                    var batches = rows.Select(ToBatch).ToArray();
                    // Looks for a server row carrying the pending request id; finding one means
                    // the earlier issue succeeded.
                    int generated = pending == null ? -1 : Array.FindIndex(rows, IsPending);
                    history.ItemsSource = batches;
                    if (generated >= 0)
                    {
                        pending = null; history.SelectedIndex = generated;
                        Message("找回上次生成的标签。请核对后再打印。", "Good");
                    }
                    else if (pending != null)
                    {
                        Message("生成结果尚未确认，请重试上一次生成。", "Bad");
                    }
                    else
                    {
                        // Reselects the previous batch by Id; if it is gone, FindIndex yields -1
                        // and nothing is selected.
                        history.SelectedIndex = selected != null ? Array.FindIndex(batches, delegate(LabelBatch b) { return b.Id == selected.Id; }) : -1;
                        Message("打印前请选择与纸卷一致的尺寸。", "Muted");
                    }
                    T("Recovery").Text = batches.Length == 0 ? "暂无记录。补打时请勿重复贴码。" : "补打沿用原码，请勿重复贴在不同商品上。";
                }
            }
            catch (Failure e)
            {
                // Only a failure not marked Uncertain proves nothing was issued, so only then is
                // the pending id dropped.
                if (issue && !e.Uncertain) pending = null;
                Message(pending != null ? "生成结果待核实，请刷新记录或重试上一次生成。" : e.Status == 404 ? "请先更新服务器，再使用电子标签。" : issue ? "未能生成标签，请稍后重试。" : "读取最近记录失败，请刷新。", "Bad");
            }
            catch (Exception) { Message("标签数据不完整，请刷新后核对。", "Bad"); }
            finally { Lock(false); }
        }

        private static LabelBatch ToBatch(object row) { return new LabelBatch(row); }
        private bool IsPending(object row) { return J.Text(row, "requestId") == pending; }

        private async Task Output(string kind)
        {
            if (busy || Current == null) return;
            // A page index prints just that code; -1 requests the whole batch.
            var sheet = new LabelSheet(Current, Paper, only.IsChecked == true ? page : -1);
            Lock(true);
            try
            {
                // Declining the confirmation returns before printed is set, and finally still
                // unlocks.
                if (printed && MessageBox.Show(W, "将沿用原来的 " + sheet.Count + " 个二维码。请确认原标签未使用或已销毁，同一码不能贴在不同商品上。", "确认补打", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK) return;
                if (kind == "print")
                {
                    // When Print returns false, printed stays unchanged.
                    if (sheet.Print(this)) Message("已提交 " + sheet.Count + " 张到打印队列，请核对出纸。", "Good");
                    else return;
                }
                else if (kind == "pdf")
                {
                    var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "PDF 文档|*.pdf", FileName = "电子标签-" + sheet.Count + "张-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".pdf" };
                    if (dialog.ShowDialog(W) != true) return;
                    string path = dialog.FileName; Message("正在生成 PDF…", "Muted");
                    await Task.Run(delegate
                    {
                        // The PDF is built in memory first, so an exception from SavePdf leaves no
                        // file at the chosen path.
                        using (var stream = new System.IO.MemoryStream())
                        {
                            sheet.SavePdf(stream);
                            System.IO.File.WriteAllBytes(path, stream.ToArray());
                        }
                    });
                    Message("已保存 " + sheet.Count + " 页 PDF，打印时请选择实际尺寸。", "Good");
                }
                else
                {
                    using (var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "选择文件夹，将另建一个子文件夹保存每张标签图片。" })
                    {
                        if (dialog.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;
                        string path = dialog.SelectedPath; Message("正在导出标签图片…", "Muted");
                        // The export runs off the UI thread; only the final folder name is shown.
                        string folder = await Task.Run(delegate { return sheet.SavePng(path); });
                        Message("已导出 " + sheet.Count + " 张图片至 " + System.IO.Path.GetFileName(folder), "Good");
                    }
                }
                // Reached only after a completed output, so any later output of this batch asks
                // for confirmation.
                printed = true;
            }
            catch (Exception) { printed = true; Message(kind == "print" ? "请核对出纸及打印机设置，也可导出图片后用标签机软件打印。" : "请核对已导出的文件及保存位置，再尝试补打。", "Bad"); }
            finally { Lock(false); }
        }
    }
}
