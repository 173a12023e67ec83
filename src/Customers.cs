/*
 * Shows delivery customers with their receiving orders and scanned items, built in Load from three
 * API calls made one after another and merged by customer and receipt id. Load fills `all`; Filter
 * narrows it by the query text and picks a selection, which flows on into SelectProfile (order
 * combo) and then SelectOrder (item grid and totals). The busy flag keeps reloads and choosing
 * from overlapping, and closed stops a reload once the window has closed. Choose and Resume return
 * their result through Selected and Continue before they set the dialog result.
 */
namespace Aldalix {
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;

internal sealed class Customers : View {
    internal sealed class Profile {
        internal string Id, Created;
        internal Desk.Entry[] Items;
        internal Delivery[] Orders;
        public string Name { get; internal set; }
        /// <summary>
        /// With no orders this shows fixed text; otherwise it shows the order count and the sum of
        /// Count over every inbound item of the customer.
        /// </summary>
        public string Summary { get { return Orders.Length == 0 ? "本账号未建单" : Orders.Length + " 单    ·    " + Items.Sum(row => row.Count) + " 件"; } }
    }

    internal sealed class Delivery {
        internal string Id, Time;
        internal bool Open;
        internal Desk.Entry[] Rows;
        public string Label { get; internal set; }
        public override string ToString() { return Label; }
    }

    private readonly System.Windows.Controls.ListBox directory;
    private readonly DataGrid rows;
    private readonly ComboBox orders;
    private Profile[] all;
    /// <summary>
    /// Every history row from the last load, in both directions; Report exports all of them,
    /// whatever is on screen.
    /// </summary>
    private Desk.Entry[] movements;
    private bool closed, busy;
    /// <summary>
    /// Selected and Continue are set only by Choose and Resume, just before the dialog closes.
    /// </summary>
    internal Profile Selected;
    internal Delivery Continue;

    internal Customers(Api api, Window owner) : base(api, "Customers") {
        W.Owner = owner;
        directory = V<System.Windows.Controls.ListBox>("Directory");
        rows = V<DataGrid>("Rows");
        orders = V<ComboBox>("Orders");
        all = new Profile[0];
        Desk.Columns(rows, "时间", "Time", "168", "商品规格", "Name", "12", "数量", "Count", "73", "扫码地点", "Place", "7");
        rows.SizeChanged += Layout;
        W.Loaded += Page;
        W.Closed += Close;
        F("Query").TextChanged += Filter;
        directory.SelectionChanged += Select;
        orders.SelectionChanged += SelectReceipt;
        B("Add").Click += Add;
        B("Refresh").Click += Refresh;
        B("Receive").Click += Choose;
        B("Resume").Click += Resume;
        B("Export").Click += Export;
    }

    internal Csv Report() {
        return Csv.Ledger(2, rows.Items.OfType<Desk.Entry>(), movements.Select(x => x.Raw));
    }

    private async Task Load(string preferred) {
        // A request that arrives while a load is running is dropped, not queued, so its preferred
        // id is lost.
        if (busy || closed) return;
        busy = true;
        B("Refresh").IsEnabled = B("Add").IsEnabled = F("Query").IsEnabled = false;
        // Clearing `all` and filtering empties the list and the selection while the data loads.
        all = new Profile[0];
        Filter(null);
        T("Total").Text = "正在同步…";
        T("Message").Text = "正在读取客户档案…";
        try {
            object receipts = await api.Call("receipts");
            // Each await is followed by a closed check, so no further call or UI update is made
            // after the window closes; the finally block still runs.
            if (closed) return;
            object history = await api.Call("history");
            if (closed) return;
            object customers = await api.Call("customers");
            if (closed) return;
            movements = J.Rows(history).Select(x => new Desk.Entry { Row = x }).ToArray();
            // Only rows whose Direction is "入库" count as a customer's items; a lookup yields an
            // empty sequence for a missing key, so customers without rows get empty arrays.
            var inbound = movements.Where(x => x.Direction == "入库").ToLookup(x => x.CustomerId);
            var byCustomer = J.Rows(J.Get(receipts, "receipts")).ToLookup(x => J.Text(x, "customerId"));
            all = J.Rows(J.Get(customers, "customers")).Select(x => {
                string id = J.Text(x, "id");
                Desk.Entry[] items = inbound[id].ToArray();
                var byOrder = items.ToLookup(m => m.ReceiptId);
                // Labels count down from the receipt total in server order, so three receipts are
                // labelled 3, 2, 1.
                int number = byCustomer[id].Count();
                Delivery[] deliveries = byCustomer[id].Select(r => {
                    string receipt = J.Text(r, "receiptId");
                    Desk.Entry[] rows = byOrder[receipt].ToArray();
                    string text = J.Text(r, "receiptTime");
                    // A receipt counts as open exactly when its closedAt text is empty.
                    bool open = J.Text(r, "closedAt").Length == 0;
                    string clock = J.Time(text);
                    // A 19-character time loses its first five characters; a time of any other
                    // length is shown whole.
                    return new Delivery { Id = receipt, Time = text, Open = open, Rows = rows, Label = "第 " + number-- + " 单    " + (open ? "进行中" : "已结束") + "    " + (clock.Length == 19 ? clock.Substring(5) : clock) };
                }).ToArray();
                return new Profile { Id = id, Name = J.Text(x, "name"), Created = J.Time(J.Text(x, "createdAt")), Items = items, Orders = deliveries };
            }).OrderByDescending(x => x.Orders.Length > 0 ? x.Orders[0].Time : "", StringComparer.Ordinal).ToArray();
            Filter(preferred);
            F("Query").Focus();
        } catch (Exception error) {
            // A Failure's own message is shown; any other exception gets generic text.
            T("Message").Text = error is Failure ? error.Message : "无法读取客户档案";
            T("Total").Text = "请刷新重试";
        } finally {
            busy = false;
            B("Refresh").IsEnabled = B("Add").IsEnabled = F("Query").IsEnabled = true;
        }
    }

    private void Filter(string preferred) {
        string q = F("Query").Text.Trim();
        // The match is a case-insensitive substring test, and an empty query matches every name
        // because IndexOf of "" returns 0.
        Profile[] customers = all.Where(c => c.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
        T("Count").Text = "本店客户    " + customers.Length;
        directory.ItemsSource = customers;
        Show("Empty", customers.Length == 0);
        T("Empty").Text = q.Length == 0 ? "暂无客户" : "未找到客户";
        // Reselects the preferred customer if it survived the filter; otherwise the first one, or
        // none.
        directory.SelectedItem = customers.FirstOrDefault(c => c.Id == preferred) ?? customers.FirstOrDefault();
        if (directory.SelectedItem != null) directory.ScrollIntoView(directory.SelectedItem);
        SelectProfile();
    }

    private void SelectProfile() {
        Profile selected = directory.SelectedItem as Profile;
        T("Customer").Text = selected == null ? "送货客户" : selected.Name;
        T("Customer").ToolTip = T("Customer").Text;
        T("Created").Text = selected == null ? "" : "客户建档    " + selected.Created + "    北京时间";
        B("Receive").IsEnabled = selected != null;
        Desk.Entry[] items = selected == null ? new Desk.Entry[0] : selected.Items;
        Delivery[] receipts = selected == null ? new Delivery[0] : selected.Orders;
        // The first entry is a built-in "all receipts" Delivery with a null Id that holds all of
        // the customer's items; the real receipts follow it.
        orders.ItemsSource = new[] { new Delivery { Label = "全部入库单    ·    " + receipts.Length + " 单", Rows = items } }.Concat(receipts).ToArray();
        // The first real receipt is preselected when there is one; with none, the combo stays on
        // the built-in entry and is disabled.
        orders.SelectedIndex = receipts.Length > 0 ? 1 : 0;
        orders.IsEnabled = receipts.Length > 0;
        // Called directly so the grid matches the new combo contents whether or not a selection
        // event fires.
        SelectOrder();
    }

    private void SelectOrder() {
        Delivery current = orders.SelectedItem as Delivery;
        Desk.Entry[] items = current == null ? new Desk.Entry[0] : current.Rows;
        rows.ItemsSource = items;
        B("Export").IsEnabled = items.Length > 0;
        Show("Resume", current != null && current.Open);
        Show("Message", items.Length == 0);
        // Checked in order: an open receipt, a closed real receipt (non-null Id), the built-in
        // entry with a customer selected, no customers at all, and finally no selection. The text
        // is visible only when the grid is empty.
        T("Message").Text = current != null && current.Open ? "这张入库单还没有商品，点击「继续入库」开始扫码。" : current != null && current.Id != null ? "这张入库单已结束，没有登记商品。" : directory.SelectedItem != null ? "本账号还没有这位客户的入库记录" : all.Length == 0 ? "点击右上角「选择或新建客户」建立档案" : "请在左侧选择客户";
        // Distinct item names count as specs, and the summed Count gives the piece total.
        T("Total").Text = (current != null && current.Id != null ? "建单时间    " + J.Time(current.Time) : "全部来货") + "    ·    " + items.Select(x => x.Name).Distinct().Count() + " 种规格    ·    " + items.Sum(x => x.Count) + " 件";
    }

    private void Layout(object sender, SizeChangedEventArgs args) {
        rows.Columns[3].Visibility = rows.ActualWidth < 550 ? Visibility.Collapsed : Visibility.Visible;
        // Below 550 px the width is the grid width minus 261, but at least 154: at 500 px that
        // gives 239; at 400 px it gives 139, raised to 154.
        rows.Columns[1].Width = rows.ActualWidth < 550 ? new DataGridLength(Math.Max(154, rows.ActualWidth - 168 - 73 - 20), DataGridLengthUnitType.Pixel) : new DataGridLength(12, DataGridLengthUnitType.Star);
    }

    private async void Page(object sender, RoutedEventArgs args) {
        await Load(null);
    }

    private void Close(object sender, EventArgs args) {
        closed = true;
    }

    private void Filter(object sender, TextChangedEventArgs args) {
        Show("QueryHint", F("Query").Text.Length == 0);
        Filter(null);
    }

    private void Select(object sender, SelectionChangedEventArgs args) {
        SelectProfile();
    }

    private void SelectReceipt(object sender, SelectionChangedEventArgs args) {
        SelectOrder();
    }

    private async void Add(object sender, RoutedEventArgs args) {
        Inbound.Customer saved = await Inbound.Choose(api, W, false);
        // Null means the chooser was cancelled. The query is cleared so the new customer cannot be
        // filtered out, then the list is reloaded with that customer selected.
        if (saved == null || closed) return;
        F("Query").Clear();
        await Load(saved.Id);
    }

    private async void Refresh(object sender, RoutedEventArgs args) {
        Profile selected = directory.SelectedItem as Profile;
        await Load(selected == null ? null : selected.Id);
    }

    private void Choose(object sender, RoutedEventArgs args) {
        Profile selected = directory.SelectedItem as Profile;
        // Refused while loading and for a customer whose Id is empty.
        if (selected == null || busy || selected.Id.Length == 0) return;
        Selected = selected;
        W.DialogResult = true;
    }

    private void Resume(object sender, RoutedEventArgs args) {
        Profile selected = directory.SelectedItem as Profile;
        Delivery current = orders.SelectedItem as Delivery;
        // Only an open receipt can be resumed; the built-in entry is never open.
        if (selected == null || current == null || !current.Open || busy) return;
        Continue = current;
        Selected = selected;
        W.DialogResult = true;
    }

    private void Export(object sender, RoutedEventArgs args) {
        // Shows the text returned by Save in the total line.
        T("Total").Text = Report().Save(W);
    }
}
}
