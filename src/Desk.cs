/*
 * Runs the scanning workflow. Text read from the scan box is wrapped into a Ticket and queued,
 * with at most 100 waiting. A single pump loop then sends tickets to the server one at a time,
 * offers a retry when a call fails, and opens a product picker when the result is ambiguous. Each
 * outcome is shown as a product card with a picture, and it updates the counters and the
 * recent-scan list. In inbound mode no scan is accepted until a receipt exists; receipt changes go
 * through ChangeReceipt, which holds SelectingCustomer for its duration. Busy() checks the shared
 * flags so that mode, tab and receipt switches wait until the queue is drained.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;

namespace Aldalix {
    sealed partial class Desk : View {
        internal bool Again;
        internal readonly Tray TrayControl;
        readonly string account;
        readonly bool canManage;
        /// <summary>
        /// Tickets wait here until Drain takes them. ReadGun refuses new scans once it holds 100.
        /// </summary>
        readonly Queue<Ticket> queue = new Queue<Ticket>();
        /// <summary>
        /// Inbound rows belong to the current receipt and are cleared when the receipt id changes.
        /// Outbound and check modes share otherRows.
        /// </summary>
        readonly ObservableCollection<RecentItem> inboundRows = new ObservableCollection<RecentItem>();
        readonly ObservableCollection<RecentItem> otherRows = new ObservableCollection<RecentItem>();
        ObservableCollection<RecentItem> recent { get { return mode == "in" ? inboundRows : otherRows; } }
        /// <summary>
        /// Starts at the receipt's InitialQuantity and grows by the Quantity of each clear inbound
        /// outcome, so the inbound success counter shows the receipt's total rather than a count of
        /// scans.
        /// </summary>
        decimal received;
        int receiptSkipped;
        internal InboundOrder Receipt { get; private set; }
        /// <summary>
        /// True while a receipt is being chosen or changed. While it is set, reading, focusing and
        /// mode or tab switches are all refused.
        /// </summary>
        bool SelectingCustomer;
        internal bool ChangingReceipt { get { return SelectingCustomer; } }
        bool NeedsCustomer { get { return mode == "in" && Receipt == null; } }
        bool processingBatch;
        internal int Waiting { get { return queue.Count; } }
        readonly Scan scan;
        readonly string[] pages = { "ScanTab", "InventoryTab", "HistoryTab", "TraceTab" };
        readonly string[] modes = { "in", "out", "check" };
        readonly TextBox gun;
        readonly DataGrid log;
        readonly DataGrid grid;
        Outcome displayed;
        /// <summary>
        /// paint is a generation number for image loads. Each reset or new presentation bumps it,
        /// so a picture that arrives late for an older scan is dropped.
        /// </summary>
        int done, skipped, tab, revision, paint;
        string mode = "in";
        /// <summary>
        /// Default state of the Auto checkbox for each mode index. Mode always unchecks it for
        /// index 2 (check).
        /// </summary>
        readonly bool[] quick = { false, true, false };
        /// <summary>
        /// running is true while the Drain loop or a batch is active. leaving is set once the window
        /// is about to close.
        /// </summary>
        bool running, leaving, ready;
        object[] catalog;
        Entry[] entries = new Entry[0];
        internal Entry[] traceMatches = new Entry[0];
        /// <summary>
        /// Batch keys of the trace tab whose parts are shown. Without an entry here, a batch shows
        /// as one row.
        /// </summary>
        readonly HashSet<string> expanded = new HashSet<string>();
        string editedScan = "";
        string chosenSource = "";
        BatchPhoto.Anchor[] positions = new BatchPhoto.Anchor[0];

        /// <summary>
        /// Joins the desk to its view: the login reply gives the account and its rights, the scan
        /// box is masked, and every handler of the partials goes on the control it serves. The
        /// desk starts ready on the scan tab in inbound mode.
        /// </summary>
        internal Desk(Api api, object user) : base(api, "Desk") {
            account = J.Text(user, "account");
            canManage = J.Flag(user, "admin") || J.Flag(user, "manager");
            gun = F("Gun"); log = V<DataGrid>("Recent"); grid = V<DataGrid>("Ledger");
            MaskInput(gun);
            Columns(log, "时间", "When", "166", "商品规格", "Name", "3", "操作", "Mode", "86", "结果", "Result", "2", "库存", "Stock", "90");
            scan = new Scan(api) { Choose = Choose, Retry = Retry };
            TrayControl = new Tray(W, B("ToTray"), delegate { return !Busy(); });
            var actions = new Actions { desk = this, api = api };
            for (int i = 0; i < pages.Length; i++) B(pages[i]).Click += new TabAction { owner = actions, n = i }.Open;
            B("CustomersTab").Click += CustomersClick; B("LabelsTab").Click += actions.OpenLabels; B("TeamTab").Click += actions.OpenTeam;
            B("Integration").Click += actions.OpenErpGuide; B("AiTab").Click += actions.OpenAi;
            B("LogOut").Click += actions.LogOut; B("SelectCustomer").Click += actions.ChooseCustomer;
            B("Update").Click += UpdateClick; B("LedgerUpdate").Click += LedgerUpdateClick;
            B("in").Click += InClick; B("out").Click += OutClick; B("check").Click += CheckClick; V<CheckBox>("Auto").Click += AutoClick;
            B("Submit").Click += SubmitClick; B("Batch").Click += delegate { OpenGun(); };
            B("Evidence").Click += delegate { ShowEvidence(); }; B("FinishReceipt").Click += delegate { FinishReceipt(); };
            log.MouseDoubleClick += RecentDoubleClick; B("RecentEvidence").Click += RecentEvidenceClick;
            gun.PreviewKeyDown += GunKeyDown; gun.TextChanged += GunTextChanged; gun.GotKeyboardFocus += GunFocused; gun.LostKeyboardFocus += GunUnfocused;
            DataObject.AddPastingHandler(gun, Pasting);
            F("Order").TextChanged += OrderTextChanged; F("Order").KeyDown += OrderKeyDown; F("Filter").TextChanged += FilterTextChanged;
            B("Refresh").Click += RefreshClick; B("Retry").Click += RetryClick; B("Export").Click += ExportClick; B("Details").Click += delegate { OpenDetails(); };
            grid.SelectionChanged += LedgerSelectionChanged; grid.MouseDoubleClick += PageClick; grid.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(TraceClick));
            W.SizeChanged += Resize; W.Closing += WindowClosing; W.Closed += WindowClosed; W.Activated += WindowActivated; W.StateChanged += WindowStateChanged; W.Loaded += WindowLoaded; W.PreviewKeyDown += WindowKeyDown;
            ready = true;
            Mode("in");
        }
        /// <summary>
        /// parts comes in triples of header, binding path and width. A width from 1 to 19, or any
        /// negative width, becomes a star width. For example, ("名称","Name","3") gives a 3* column
        /// with MinWidth 154, and ("时间","Time","140") gives a fixed 140 column with MinWidth 140.
        /// </summary>
        internal static void Columns(DataGrid grid, params string[] parts) {
            grid.Columns.Clear();
            for (int i = 0; i < parts.Length; i += 3) {
                int width = int.Parse(parts[i + 2]);
                if (width > 0 && width < 20) width = -width;
                var column = new DataGridTextColumn {
                    Header = parts[i], Binding = new Binding(parts[i + 1]),
                    Width = width < 0 ? new DataGridLength(-width, DataGridLengthUnitType.Star) : new DataGridLength(width),
                    MinWidth = width < 0 ? (parts[i + 1] == "Place" ? 152 : parts[i + 1] == "Name" ? 154 : 120) : width
                };
                var text = new Style(typeof(TextBlock));
                // Place text wraps, while every other column trims with an ellipsis; the tooltip
                // binding still shows the full value.
                if (parts[i + 1] == "Place") text.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
                else text.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
                text.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, new Binding(parts[i + 1])));
                // Direction and Mode cells are coloured by their label: inbound uses Good,
                // outbound uses Mint and return check uses Ink. Any other value keeps the default
                // colour.
                if (parts[i + 1] == "Direction" || parts[i + 1] == "Mode") {
                    text.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeights.DemiBold));
                    string[] values = { "入库", "出库", "退货核验" };
                    for (int n = 0; n < values.Length; n++) {
                        string value = values[n];
                        var trigger = new DataTrigger { Binding = new Binding(parts[i + 1]), Value = value };
                        trigger.Setters.Add(new Setter(TextBlock.ForegroundProperty, Tone(value == "入库" ? "Good" : value == "出库" ? "Mint" : "Ink")));
                        text.Triggers.Add(trigger);
                    }
                }
                // Result text is Bad by default and switches to Good only when the row's Success
                // property is true.
                if (parts[i + 1] == "Result") {
                    text.Setters.Add(new Setter(TextBlock.ForegroundProperty, Tone("Bad")));
                    var trigger = new DataTrigger { Binding = new Binding("Success"), Value = true };
                    trigger.Setters.Add(new Setter(TextBlock.ForegroundProperty, Tone("Good")));
                    text.Triggers.Add(trigger);
                }
                column.ElementStyle = text;
                grid.Columns.Add(column);
            }
        }
        /// <summary>
        /// Looks the brush up in application resources. FindResource throws if the key is missing.
        /// </summary>
        internal static Brush Tone(string key) { return (Brush)Application.Current.FindResource(key); }
        /// <summary>
        /// A modal dialog owned by the desk window, sized to its content and scrolling when the
        /// content is taller than the work area. Callers may set another owner.
        /// </summary>
        internal Window Dialog(string title, UIElement content, int width) {
            return new Window {
                Title = title, Owner = W, Width = Math.Min(width, SystemParameters.WorkArea.Width), SizeToContent = SizeToContent.Height,
                MaxHeight = SystemParameters.WorkArea.Height, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner, FontFamily = W.FontFamily, FontSize = 14,
                Background = Tone("Surface"), Foreground = Tone("Ink"), UseLayoutRounding = true,
                Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = new Border { Padding = new Thickness(24, 20, 24, 20), Child = content } }
            };
        }
        internal static TextBlock Label(string text, int size, bool bold) {
            return new TextBlock { Text = text, FontSize = size, FontWeight = bold ? FontWeights.DemiBold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
        }
        internal static TextBlock Note(string text, string colour, int size, bool bold = false) {
            var note = Label(text, size, bold); note.Foreground = Color(colour); note.Margin = new Thickness(0); return note;
        }
        internal static Button ButtonOf(string text, bool primary) {
            var button = new Button { Content = text, MinHeight = 36, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(8, 0, 0, 0) };
            if (primary) button.Style = (Style)Application.Current.FindResource("Primary");
            return button;
        }
        /// <summary>
        /// One code a line: each line is trimmed, blank lines are dropped and repeats are kept, so
        /// callers can count them.
        /// </summary>
        internal static string[] Split(string text) {
            return (text ?? "").Split(new[] { '\r', '\n' }).Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
        }
        /// <summary>
        /// Walks up from node, through the visual tree and through the logical tree for content
        /// elements such as a Run, and returns the first T or null.
        /// </summary>
        internal static T TraceParent<T>(DependencyObject node) where T : DependencyObject {
            while (node != null && !(node is T)) node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
            return node as T;
        }
        /// <summary>
        /// Hides the typed text, selection and caret, and blocks copy, cut and drag-drop through
        /// the handlers, the command previews and the menu. The replacement context menu offers
        /// only paste and clear.
        /// </summary>
        static void MaskInput(TextBox input) {
            input.Foreground = Brushes.Transparent;
            input.SelectionBrush = Brushes.Transparent;
            input.SelectionOpacity = 0;
            input.CaretBrush = Brushes.Transparent;
            input.IsUndoEnabled = false;
            input.AllowDrop = false;
            DataObject.AddCopyingHandler(input, delegate(object s, DataObjectCopyingEventArgs e) { e.CancelCommand(); });
            CommandManager.AddPreviewCanExecuteHandler(input, delegate(object s, CanExecuteRoutedEventArgs e) {
                if (e.Command == ApplicationCommands.Copy || e.Command == ApplicationCommands.Cut) { e.CanExecute = false; e.Handled = true; }
            });
            CommandManager.AddPreviewExecutedHandler(input, delegate(object s, ExecutedRoutedEventArgs e) {
                if (e.Command == ApplicationCommands.Copy || e.Command == ApplicationCommands.Cut) e.Handled = true;
            });
            var menu = new ContextMenu();
            menu.Items.Add(new MenuItem { Header = "粘贴", Command = ApplicationCommands.Paste, CommandTarget = input });
            var clear = new MenuItem { Header = "清空输入" };
            clear.Click += delegate { input.Clear(); input.Focus(); };
            menu.Items.Add(clear);
            input.ContextMenu = menu;
        }
        void GunHint() {
            bool empty = gun.Text.Length == 0;
            // Checked in this order: a missing receipt first, then an empty box with a
            // mode-specific prompt, and otherwise a note that one item is waiting for Enter.
            T("Hint").Text = NeedsCustomer ? "新建入库单后开始扫码" : empty ? mode == "check" ? "扫描退回商品的二维码" : "扫码枪读取或粘贴二维码内容" : "已接收 1 条，按回车提交";
            T("Hint").Foreground = Tone(empty ? "Muted" : "Mint");
        }
        void Arm() {
            // Takes focus only on the scan tab, after setup, and when no leave, receipt change or
            // batch is in progress.
            if(tab == 0 && ready && !leaving && !SelectingCustomer && !processingBatch) gun.Focus();
        }
        /// <summary>
        /// Returns false and discards the box contents when inbound mode has no receipt yet, so
        /// nothing is queued without a receipt.
        /// </summary>
        bool RequireCustomer() {
            if(!NeedsCustomer) return true;
            gun.Clear(); GunHint(); T("ServerState").Text = "请先新建入库单"; Guidance(); Arm(); return false;
        }
        /// <summary>
        /// Refuses while the box still holds text, because that text would otherwise be submitted
        /// against whichever receipt is current when Enter is pressed.
        /// </summary>
        bool CanChangeCustomer() {
            if(!ready || mode != "in" || tab != 0 || Busy()) return false;
            if(gun.Text.Length == 0) return true;
            T("ServerState").Text = "请先提交或清空扫码框"; Arm(); return false;
        }
        internal async void ResumeIntake(string id, string name, string receiptId, string receiptTime) {
            if(!CanChangeCustomer()) return;
            // Set here as well so that the time spent in ChooseReceipt already counts as busy.
            SelectingCustomer = true;
            try { await FromArchive(id, name, receiptId, receiptTime); }
            catch(Exception ex) { T("ServerState").Text = ex.Message; GunHint(); Arm(); }
            finally { SelectingCustomer = false; }
        }
        void SetReceipt(InboundOrder next) {
            // Rows and the skip count reset only when the receipt id changes or either side is
            // null, so a reload of the same receipt keeps its recent scans.
            if(Receipt == null || next == null || Receipt.ReceiptId != next.ReceiptId) { receiptSkipped = 0; inboundRows.Clear(); }
            Receipt = next; received = next == null ? 0 : next.InitialQuantity;
            Show("Empty", inboundRows.Count == 0); ResetProduct(); RefreshCustomer(); GunHint(); Guidance(); Count(); Arm();
        }
        void RefreshCustomer() {
            // The scan box is read-only, and Batch and Submit are disabled, until a receipt
            // exists. Outside inbound mode the method stops after hiding the inbound panel.
            Show("InboundPanel", mode == "in"); gun.IsReadOnly = NeedsCustomer;
            B("Batch").IsEnabled = B("Submit").IsEnabled = !NeedsCustomer;
            if(mode != "in") return;
            T("ClientName").Text = NeedsCustomer ? "尚未建单" : Receipt.CustomerName; T("ClientName").ToolTip = T("ClientName").Text;
            T("ReceiptTime").Text = NeedsCustomer ? "" : J.Time(Receipt.ReceiptTime);
            B("SelectCustomer").ToolTip = NeedsCustomer ? "选择或新建客户，保存本次到货的入库单" : "为下一批到货建单，当前单据可从入库档案继续。";
            Show("FinishReceipt", !NeedsCustomer);
            T("HeroTitle").Text = NeedsCustomer ? "每批到货，先建入库单" : "扫描商品的唯一二维码";
            T("HeroHint").Text = NeedsCustomer ? "选择送货人或供货商，自动记录建单时间。" : "连续扫码记在同一单，收齐后点「结束本单」。";
            T("ServerState").Text = NeedsCustomer ? "等待建单" : "等待扫码";
        }
        bool Busy() {
            // When busy, it also writes the wait notice and re-arms focus, so callers only need to
            // return.
            if(!running && queue.Count == 0 && !leaving && !SelectingCustomer) return false;
            T("ServerState").Text = "请先处理完当前队列"; Arm(); return true;
        }
        void Mode(string value) {
            if(Busy()) return;
            // Counters, the order box and the scan box are cleared only on a real mode change. The
            // current receipt is kept.
            if(value != mode) { done = skipped = 0; F("Order").Clear(); gun.Clear(); ResetProduct(false); }
            mode = value; log.ItemsSource = recent; Show("Empty", recent.Count == 0);
            T("ServerState").Text = mode == "check" ? "等待核验" : "等待扫码";
            int index = mode == "in" ? 0 : mode == "out" ? 1 : 2;
            for(int i=0;i<modes.Length;i++){ B(modes[i]).Background = Tone(i == index ? "Mint" : "Surface"); B(modes[i]).BorderBrush = Tone(i == index ? "Mint" : "Line"); B(modes[i]).Foreground = Tone(i == index ? "Surface" : "Ink"); }
            Show("OrderGroup", index > 0); Show("Auto", index != 2); Show("ReadOnly", index == 2);
            T("HeroMode").Text = index == 2 ? "退货核验" : "扫码" + J.Dir(mode);
            T("HeroTitle").Text = index == 2 ? "核对原码与出库订单" : "为每件商品关联订单";
            T("HeroHint").Text = index == 2 ? "输入原单号，再扫描退回商品的二维码。" : "先填销售单号，再逐件扫原码，方便退货核对。";
            B("Submit").Content = index == 2 ? "核验" : "读取";
            RefreshCustomer(); GunHint();
            V<CheckBox>("Auto").IsChecked = index != 2 && quick[index];
            T("OrderHint").Text = index == 2 ? "原订单号（可选）" : "销售订单号（可选）";
            V<CheckBox>("Auto").Content = "自动" + J.Dir(mode); T("RecentHint").Text = (index == 0 ? "本单" : "") + "最近 100 条  ·  双击查看流水";
            Guidance(); Count(); Arm();
        }
        void Count() {
            T("SuccessTitle").Text = mode == "check" ? "原单一致" : "已" + J.Dir(mode);
            T("SkipTitle").Text = mode == "check" ? "需复核" : "跳过";
            // Inbound shows the receipt's running quantity and skip count. The other modes show
            // the per-session done and skipped counts.
            T("SuccessCount").Text = mode == "in" ? received.ToString() : done.ToString();
            T("SkipCount").Text = (mode == "in" ? receiptSkipped : skipped).ToString();
            T("ReceiptTotal").Text = Receipt == null ? "" : "本单 " + received + " 件";
            T("QueueCount").Text = queue.Count.ToString();
        }
        bool Retry(string reason, bool uncertain) {
            // Returns true only for Yes. In the uncertain case the prompt says that a retry checks
            // the same record rather than booking it twice.
            return MessageBox.Show(W, reason + "\n是否重试本笔？\n" + (uncertain ? "重试将核对同一笔，不重复扣加。选“否”后请先查流水。" : "选“否”将跳过这一件。"), uncertain ? "登记结果待核对" : "暂时无法查询", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes;
        }
        internal void ReadGun() {
            // Trailing CR/LF from the scanner is stripped.
            if(tab != 0 || leaving || !ready || SelectingCustomer || processingBatch || !RequireCustomer()) return; string raw = gun.Text.TrimEnd('\r','\n');
            if(raw.Length == 0) { Arm(); return; }
            if(queue.Count >= 100) { T("ServerState").Text = "队列已满，本件未接收，请稍后重扫"; gun.Clear(); System.Media.SystemSounds.Exclamation.Play(); return; }
            // The ticket captures the mode, order text, Auto flag and Receipt at read time, so
            // later changes do not affect items already queued. An ArgumentException from Ticket
            // is shown as a notice and the scan is dropped.
            try { queue.Enqueue(new Ticket(raw, mode, F("Order").Text, V<CheckBox>("Auto").IsChecked==true, Receipt)); }
            catch(ArgumentException ex) { gun.Clear(); Notice(ex.Message); Arm(); return; }
            gun.Clear(); Arm(); Count(); Drain();
        }
        void CountOutcome(Outcome result) {
            // For example, an inbound clear outcome with Quantity 12 adds 12 to received, while a
            // non-clear one adds 1 to receiptSkipped.
            if(mode == "in") { if(result.Clear) received += result.Quantity; else receiptSkipped++; }
            else { if(result.Clear) done++; else skipped++; }
        }
        void Guidance() {
            T("FocusTip").Text = NeedsCustomer ? "未结束的单据可从入库档案继续。" : mode == "check" ? "原码可被复制，请同时核对实物、包装和封签。" : gun.IsKeyboardFocused ? "扫码枪已就绪  ·  键盘输出，回车提交" : "按 F2 聚焦扫码框，或点选输入";
        }
        void ResetProduct(bool receipt = false) {
            // Incrementing paint invalidates any image load still in flight. The receipt argument
            // selects the result panel over the hero panel.
            displayed = null; Show("Hero", !receipt); Show("Receipt", receipt); Show("Evidence", false); T("Meta").Text = ""; paint++; T("PreviousLabel").Text = "上次扫码"; T("PlaceLabel").Text = "上次地点"; T("Place").Foreground = Tone("Ink");
            V<Image>("Photo").Source = null; Show("PhotoHint", true); T("PhotoHint").Text = "商品图片"; T("Product").Text = "等待扫码"; T("Spec").Text = "读取后显示商品和包装规格"; T("Result").Text = ""; T("Previous").Text = T("Place").Text = "—";
        }
        internal void Present(Outcome r) {
            ResetProduct(true); displayed = r; Show("Evidence", r.Raw.Length > 0);
            // Newest rows go first. RemoveAt(100) trims the 101st row, keeping 100.
            recent.Insert(0, new RecentItem { outcome = r }); if(recent.Count > 100) recent.RemoveAt(100); log.ScrollIntoView(recent[0]); Show("Empty", false);
            // Outside inbound mode, a result whose order no longer matches the order box is still
            // logged, but the card is cleared so it is not shown against the new order.
            if(mode != "in" && r.Order != F("Order").Text.Trim()) { ResetProduct(false); T("ServerState").Text = "上笔结果见扫码记录"; return; }
            // A result text longer than 14 characters is replaced by a generic notice in the
            // status line.
            T("ServerState").Text = mode == "check" ? r.Clear ? "原单记录一致" : "请人工复核" : r.OK ? "已登记" : r.Result.Length > 14 ? "请查看本次结果" : r.Result;
            // The name is split at its last " · ". For example, "Tea · 500ml" gives "Tea" as the
            // product and "500ml" as the spec.
            string productText = J.Or(r.Name, "品种待核对"); int split = productText.LastIndexOf(" · ", StringComparison.Ordinal);
            string spec = split < 0 ? "" : productText.Substring(split + 3); productText = split < 0 ? productText : productText.Substring(0, split);
            T("Product").Text = productText + (spec.Length == 0 ? "" : " · " + spec);
            // A negative Stock means the stock is unknown, so it is hidden in check mode and shown
            // as awaiting verification elsewhere.
            T("Meta").Text = mode == "check" ? r.Stock < 0 ? "" : "库存 " + r.Stock + " 件" : r.Time == "—" ? "" : "登记时间  " + r.Time;
            T("Result").Text = r.Result; T("Result").Foreground = Tone(r.Clear ? "Good" : "Bad");
            string stock = r.Stock < 0 ? "库存待核对" : "库存 " + r.Stock + " 件";
            if(mode == "check") {
                // A passing check shows the outbound order and time. A failing check shows the
                // order that was entered and the previous scan time.
                T("Spec").Text = (r.OK ? "出库" : "核对") + "单号  " + J.Or(r.OK ? r.SaleOrder : r.Order, "未填写");
                T("PreviousLabel").Text = r.OK ? "对应出库时间" : "上次扫码"; T("Previous").Text = r.OK ? r.Time : J.Or(r.Previous, "—");
                T("PlaceLabel").Text = r.OK ? "上次扫码地点" : "上次地点"; T("Place").Text = J.Or(r.Place, "—");
            } else { T("Spec").Text = stock + (mode == "in" ? "" : "    订单  " + J.Or(r.Order, "未填写")); T("Previous").Text = J.Or(r.Previous, "—"); T("Place").Text = J.Or(r.Place, "—"); }
            LoadImage(J.Or(r.Name, ""), ++paint);
        }
        async void LoadImage(string name, int request) {
            // request is the paint value at the time of the call. If another reset or presentation
            // has bumped paint since then, the picture is discarded.
            try { var image = await Picture(name); if(request != paint) return; V<Image>("Photo").Source = image; Show("PhotoHint", image == null); T("PhotoHint").Text = image == null ? "暂未关联图片" : "商品图片"; }
            catch { if(request == paint) { T("PhotoHint").Text = "图片读取失败"; Show("PhotoHint", true); } }
        }
        Task<Choice> Choose(Ticket ticket, object data, string current, bool duplicate) { return Ask(ticket, data, current, duplicate, 0, W); }
    }
}
