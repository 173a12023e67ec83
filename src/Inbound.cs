/*
 * Shows a modal picker for a delivering customer: the customer list is loaded from the server,
 * narrowed as the user types, and returned either as the chosen row or as a new record created
 * from the typed name. Loading, filtering, status text and saving all work through shared fields:
 * the loaded array, the saving and closed flags, and the selection that is returned. The
 * constructor builds the controls and wires the events, and controls stay disabled until the first
 * load succeeds. When opened for a new receiving record, the dialog also shows a clock that ticks
 * every second.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
namespace Aldalix {
  // Lets the user choose an existing delivering customer or create a new one.
  sealed class Inbound : Window {
    internal sealed class Customer { internal readonly string Id, CreatedAt; public string Name { get; private set; }
      /// <summary>
      /// A row that lacks an id or a name throws Failure, so a single bad row fails the whole list
      /// load or the create call.
      /// </summary>
      internal Customer(object row) { Id = J.Text(row, "id"); Name = J.Text(row, "name"); CreatedAt = J.Text(row, "createdAt"); if (string.IsNullOrWhiteSpace(Id) || string.IsNullOrWhiteSpace(Name)) { throw new Failure("客户资料不完整，请重新读取。"); } }
    }
    readonly Api api;
    readonly System.Windows.Controls.TextBox query;
    readonly System.Windows.Controls.ListBox list;
    readonly System.Windows.Controls.TextBlock info;
    readonly System.Windows.Controls.TextBlock empty;
    readonly System.Windows.Controls.Button create;
    readonly System.Windows.Controls.Button use;
    readonly System.Windows.Controls.Button retry;
    /// <summary>
    /// all stays null until a load succeeds, and Filter and Explain do nothing until then; saving
    /// blocks input and closing while a create is in flight; closed stops async continuations from
    /// touching the UI after the window has gone.
    /// </summary>
    Customer[] all; Customer selected; bool saving; bool closed;
    /// <summary>
    /// ShowDialog blocks until the window closes, so the returned task has already completed; it
    /// holds null on cancel.
    /// </summary>
    internal static Task<Customer> Choose(Api api, Window owner, bool opening = false) {
      var dialog = new Inbound(api, owner, opening);
      var confirmed = dialog.ShowDialog() == true;
      return Task.FromResult(confirmed ? dialog.selected : null);
    }
    static System.Windows.Controls.TextBlock Label(string text, int size, string color) {
      return new System.Windows.Controls.TextBlock { Text = text, Foreground = Desk.Tone(color), FontSize = size, TextWrapping = TextWrapping.Wrap };
    }
    Inbound(Api service, Window owner, bool opening) {
      this.query = new System.Windows.Controls.TextBox { Name = "CustomerQuery", MaxLength = 160, Height = 42 };
      this.list = new System.Windows.Controls.ListBox { Name = "CustomerList", DisplayMemberPath = "Name", FontSize = 15 };
      this.info = Label("", 13, "Muted");
      this.empty = Label("", 14, "Muted");
      this.create = new System.Windows.Controls.Button { Name = "CustomerCreate", Content = "新建并选择", Margin = new Thickness(9, 0, 0, 0) };
      this.use = new System.Windows.Controls.Button { Name = "CustomerUse", Content = "选择客户", MinWidth = 104, Style = (Style)Application.Current.FindResource("Primary") };
      this.retry = new System.Windows.Controls.Button { Name = "CustomerRetry", Content = "重新读取", Visibility = Visibility.Collapsed };
      var title = opening ? "新建入库单" : "选择送货客户";
      this.api = service; this.Owner = owner; Title = title + " · GARMEVEX"; this.ShowInTaskbar = false; FontFamily = owner.FontFamily;
      Foreground = Desk.Tone("Ink"); Background = Desk.Tone("Surface"); UseLayoutRounding = true;
      // Each size is capped by the screen work area, and each minimum is capped by that size, so a
      // minimum never exceeds the window.
      this.Width = Math.Min(516, SystemParameters.WorkArea.Width); this.Height = Math.Min(476, SystemParameters.WorkArea.Height); this.MinWidth = Math.Min(398, this.Width); this.MinHeight = Math.Min(390, this.Height); WindowStartupLocation = WindowStartupLocation.CenterOwner;
      var body = new System.Windows.Controls.DockPanel(); Content = new System.Windows.Controls.Border { Padding = new Thickness(22, 18, 22, 18), Child = body };
      var header = new System.Windows.Controls.StackPanel(); System.Windows.Controls.DockPanel.SetDock(header, System.Windows.Controls.Dock.Top); body.Children.Add(header);
      var heading = Label(title, 21, "Ink"); heading.FontWeight = FontWeights.DemiBold; header.Children.Add(heading);
      if (opening) {
        create.Content = "新客户并建单"; use.Content = "选择并建单";
        var clock = Label("", 14, "Ink"); clock.Name = "OpeningTime"; clock.Margin = new Thickness(0, 8, 0, 0);
        header.Children.Add(clock);
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // The tick runs once when the window loads, so the clock is filled before the first
        // interval passes; the timer is stopped on close.
        Action tick = delegate { clock.Text = "当前北京时间   " + J.Time(DateTimeOffset.UtcNow.ToString("o")); };
        timer.Tick += delegate { tick(); };
        Loaded += delegate { tick(); timer.Start(); };
        Closed += delegate { timer.Stop(); };
      }
      var description = Label(opening ? "选择本批送货人或供货商。原单会保留，可从入库档案继续。" : "查找送货人或供货商。首次收货，输入名称即可建档。", 13, "Muted"); description.Margin = new Thickness(0, 6, 0, 14); header.Children.Add(description);
      var customerLine = new System.Windows.Controls.DockPanel(); header.Children.Add(customerLine);
      System.Windows.Controls.DockPanel.SetDock(create, System.Windows.Controls.Dock.Right); customerLine.Children.Add(create);
      var editor = new System.Windows.Controls.Grid(); customerLine.Children.Add(editor);
      System.Windows.Automation.AutomationProperties.SetName(query, "客户名称"); editor.Children.Add(query);
      var placeholder = Label("搜索或输入客户名称", 14, "Muted"); placeholder.IsHitTestVisible = false; placeholder.Margin = new Thickness(11, 0, 0, 0); placeholder.VerticalAlignment = System.Windows.VerticalAlignment.Center; editor.Children.Add(placeholder);
      // Every keystroke refilters the list, which in turn refreshes the button states and the
      // status text through Explain.
      query.TextChanged += delegate { placeholder.Visibility = query.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; Filter(); };
      var footer = new System.Windows.Controls.DockPanel { Margin = new Thickness(0, 14, 0, 0) }; System.Windows.Controls.DockPanel.SetDock(footer, System.Windows.Controls.Dock.Bottom); body.Children.Add(footer);
      var cancel = new System.Windows.Controls.Button { Content = "取消", IsCancel = true, Margin = new Thickness(0, 0, 10, 0) };
      foreach (var button in new[] { use, cancel }) { System.Windows.Controls.DockPanel.SetDock(button, System.Windows.Controls.Dock.Right); footer.Children.Add(button); }
      retry.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; footer.Children.Add(retry);
      info.Margin = new Thickness(0, 9, 0, 0); System.Windows.Controls.DockPanel.SetDock(info, System.Windows.Controls.Dock.Bottom); body.Children.Add(info);
      var listArea = new System.Windows.Controls.Grid { Margin = new Thickness(0, 12, 0, 0) };
      System.Windows.Controls.ScrollViewer.SetHorizontalScrollBarVisibility(list, System.Windows.Controls.ScrollBarVisibility.Disabled);
      listArea.Children.Add(list);
      empty.Margin = new Thickness(14, 0, 14, 0); empty.IsHitTestVisible = false; empty.VerticalAlignment = System.Windows.VerticalAlignment.Center; empty.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
      listArea.Children.Add(empty);
      body.Children.Add(listArea);
      list.SelectionChanged += delegate { Explain(); };
      // The row under the pointer is checked so that a double-click on the scrollbar or on empty
      // space does not accept the current selection.
      list.MouseDoubleClick += delegate { if (list.SelectedItem == null) { return; } var row = list.ItemContainerGenerator.ContainerFromItem(list.SelectedItem) as System.Windows.Controls.ListBoxItem; if (row != null && row.IsMouseOver) { Accept(); } };
      list.PreviewKeyDown += delegate(object s, System.Windows.Input.KeyEventArgs e) { if (e.Key == System.Windows.Input.Key.Return) { e.Handled = true; Accept(); } };
      query.PreviewKeyDown += delegate(object s, System.Windows.Input.KeyEventArgs e) {
        // Down moves focus into the list at its first row, so the keyboard can move from the
        // search box to the results.
        if (e.Key == System.Windows.Input.Key.Down && list.Items.Count > 0) { e.Handled = true; list.SelectedIndex = 0; list.Focus(); }
        if (e.Key == System.Windows.Input.Key.Return) { e.Handled = true; Accept(); }
      };
      use.Click += delegate { Accept(); };
      create.Click += async delegate { await Create(); };
      retry.Click += async delegate { await LoadCustomers(); };
      Loaded += async delegate { await LoadCustomers(); };
      Closing += delegate(object s, System.ComponentModel.CancelEventArgs e) { if (saving) { e.Cancel = true; } };
      Closed += delegate { closed = true; };
      // Query is re-enabled only after a successful load; use and create are then set by Explain.
      query.IsEnabled = create.IsEnabled = use.IsEnabled = false;
    }
    async Task LoadCustomers() {
      retry.Visibility = Visibility.Collapsed; empty.Text = "正在读取客户…"; info.Text = "";
      try {
        // The dialog may have closed while the call was pending, and in that case nothing is
        // updated.
        var read = await api.Call("customers", null); if (closed) { return; }
        var rows = J.Get(read, "customers") as object[] ?? throw new Failure("无法读取客户资料。");
        all = rows.Select(row => new Customer(row)).ToArray(); query.IsEnabled = true; Filter(); query.Focus();
      } catch (Exception ex) {
        if (closed) { return; }
        // A failed load shows the retry button, which runs this method again and hides the button
        // at the start.
        empty.Text = "未能读取客户"; retry.Visibility = Visibility.Visible; Error(ex);
      }
    }
    /// <summary>
    /// Returns the trimmed name with runs of whitespace collapsed to single spaces, for example "
    /// Acme   Ltd " becomes "Acme Ltd", or returns an empty string if the text is unusable.
    /// </summary>
    string NameInput() {
      // Names containing control, format or line/paragraph separator characters are rejected.
      if (System.Text.RegularExpressions.Regex.IsMatch(query.Text, @"[\p{Cc}\p{Cf}\p{Zl}\p{Zp}]")) { return ""; }
      var text = System.Text.RegularExpressions.Regex.Replace(query.Text.Trim(), @"\s+", " ");
      // IsNormalized throws ArgumentException on invalid code points such as a lone surrogate,
      // which turns the name into an empty string.
      try { text.IsNormalized(System.Text.NormalizationForm.FormKC); }
      catch (ArgumentException) { return ""; }
      return text;
    }
    /// <summary>
    /// KC normalization folds compatibility forms such as full-width letters, so "ＡＢＣ" and "ABC"
    /// get the same key.
    /// </summary>
    static string KeyOf(string name) { return name.Normalize(System.Text.NormalizationForm.FormKC); }
    void Filter() {
      if (all == null || saving) { return; }
      // An empty or rejected input gives an empty term, and IndexOf with an empty string returns
      // 0, so every customer is listed.
      var term = KeyOf(NameInput()); var rows = all.Where(x => KeyOf(x.Name).IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
      // A row is preselected only when its key equals the typed key, ignoring case; a partial
      // match leaves nothing selected.
      list.ItemsSource = rows; list.SelectedItem = rows.FirstOrDefault(x => string.Equals(KeyOf(x.Name), term, StringComparison.OrdinalIgnoreCase));
      empty.Visibility = rows.Length == 0 ? Visibility.Visible : Visibility.Collapsed; empty.Text = all.Length == 0 ? "还没有客户，输入名称后点击「" + create.Content + "」。" : "未找到客户，可在上方直接建档。";
      if (list.SelectedItem != null) { list.ScrollIntoView(list.SelectedItem); }
      Explain();
    }
    void Explain() {
      if (all == null || saving) { return; }
      var name = NameInput(); var key = KeyOf(name); var chosen = list.SelectedItem as Customer;
      // The limit of 80 counts code points rather than UTF-16 units: skipping low surrogates means
      // a character outside the BMP counts as one.
      bool valid = name.Length > 0 && name.Count(c => !char.IsLowSurrogate(c)) <= 80;
      // Create is offered only when no existing customer has the same key, ignoring case, so
      // duplicates can be reached only through selection.
      create.IsEnabled = valid && !all.Any(x => string.Equals(KeyOf(x.Name), key, StringComparison.OrdinalIgnoreCase));
      // Status priority: the chosen customer's creation time first, then the length or character
      // hint when there is non-blank text that is invalid, and otherwise the count of listed
      // customers.
      use.IsEnabled = chosen != null; info.Foreground = Desk.Tone("Muted"); info.Text = chosen != null ? "客户建档时间   " + J.Time(chosen.CreatedAt) : !valid && query.Text.Trim().Length > 0 ? "名称最多 80 个字符，请去掉特殊控制字符。" : "共 " + list.Items.Count + " 位客户，双击名称可" + use.Content + "。";
    }
    /// <summary>
    /// Setting DialogResult closes the window, and Choose then returns selected.
    /// </summary>
    void Accept() { if (saving || !use.IsEnabled) { return; } selected = list.SelectedItem as Customer; if (selected != null) { DialogResult = true; } }
    /// <summary>
    /// Only Failure messages are shown to the user as they are; any other exception gets a generic
    /// retry message.
    /// </summary>
    void Error(Exception ex) { info.Foreground = Desk.Tone("Bad"); info.Text = ex is Failure ? ex.Message : "操作未完成，请重试。"; }
    async Task Create() {
      if (saving || !create.IsEnabled) { return; }
      // All inputs are locked during the save, and the Closing handler cancels close attempts
      // while saving is true.
      saving = true; list.IsEnabled = query.IsEnabled = use.IsEnabled = create.IsEnabled = false; info.Text = "正在保存客户…"; info.Foreground = Desk.Tone("Muted");
      try {
        var created = await api.Call("customers", new { name = NameInput() });
        // saving must be cleared before DialogResult is set, because the Closing handler would
        // otherwise cancel the close; a malformed response throws inside the Customer constructor
        // and is handled by the catch below.
        selected = new Customer(created); saving = false; DialogResult = true;
      } catch (Exception ex) { saving = false; list.IsEnabled = query.IsEnabled = true; Explain(); Error(ex); }
    }
  }
}
