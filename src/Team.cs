/*
 * Runs the store admin's team window: it lists the store's accounts, shows one account's ledger,
 * and creates sub-accounts and invite codes through Api.Call requests. Reload fetches features,
 * accounts and invite policy. FilterDirectory then picks an account, SelectEntry fetches its
 * overview snapshot, ShowSection turns one snapshot collection into LineItem rows, and
 * FilterRecords narrows those rows by text. A shared ticket counter goes up whenever the ledger
 * view is cleared, an edit starts or the window closes, so late overview replies are dropped. The
 * nested InvitationWindow lists, creates and revokes codes, one request at a time behind its busy
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Aldalix {
  internal sealed class Team : Window {
    /// <summary>
    /// Role label given to admin or manager rows in Reload; FilterDirectory and ShowBook compare
    /// Role against this text, so the label also serves as the role test.
    /// </summary>
    private const string AdminRole = "管理员";
    private static readonly Brush Ink = ColorBrush(0x10263B), Muted = ColorBrush(0x566D82), Blue = ColorBrush(0x1265E5);
    private static readonly Brush Pale = ColorBrush(0xEFF4FA), Red = ColorBrush(0xBE313B), Line = ColorBrush(0xDFE7EF);
    private readonly Api api;
    private readonly string store;
    /// <summary>
    /// Stays collapsed until Reload finds both manage and invite permission; EnableTools sets its
    /// visibility.
    /// </summary>
    private readonly Button invitations = Btn("邀请码");
    private readonly TextBlock allowance = Label("本店账号", 16, Ink, true);
    private readonly Button refresh = Btn("刷新"), create = Btn("创建子账号", true), edit = Btn("编辑扫码记录", true);
    /// <summary>
    /// Set to true only in the edit handler, after Corrections.Edit reports a save; nothing in this
    /// class resets it.
    /// </summary>
    internal bool Edited;
    private readonly TextBox lookup = new TextBox(), query = new TextBox();
    private readonly DataGrid directory = Table(), table = Table();
    private readonly ContentControl detail = new ContentControl { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
    /// <summary>
    /// status is the bottom notice line written by Notice; emptyLedger overlays the ledger grid
    /// when no rows match.
    /// </summary>
    private readonly TextBlock count = Label(""), status = Label(""), summary = Label(""), ledgerTitle = Label("", 17, Ink, true), loginHint = Label(""), emptyLedger = Label("");
    private readonly DockPanel bookView = new DockPanel();
    /// <summary>
    /// Shows the Full text of the selected ledger row, or the summary text when the filter leaves
    /// no rows.
    /// </summary>
    private readonly TextBox original = new TextBox { IsReadOnly = true, IsUndoEnabled = false, TextWrapping = TextWrapping.Wrap,
      VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Height = 82, FontSize = 13, Background = ColorBrush(0xF3F7FB),
      BorderThickness = new Thickness(0), VerticalContentAlignment = VerticalAlignment.Top };
    /// <summary>
    /// sections and keys are parallel: tab n reads snapshot collection keys[n], and that index
    /// becomes the section field.
    /// </summary>
    private readonly Button[] sections = { Btn("库存"), Btn("出入库"), Btn("扫码记录") };
    private readonly string[] keys = { "inventory", "history", "scans" };
    /// <summary>
    /// Full account list from the last Reload; directory only ever shows a filtered copy of it.
    /// </summary>
    private List<Entry> accounts = new List<Entry>();
    /// <summary>
    /// Every row built for the current tab; table shows the subset that FilterRecords keeps.
    /// </summary>
    private List<LineItem> records = new List<LineItem>();
    /// <summary>
    /// Last overview reply for the selected account; null means no ledger is shown, and ShowSection
    /// does nothing then.
    /// </summary>
    private object snapshot;
    /// <summary>
    /// loading blocks re-entry into Reload and gates selection, search and buttons; the three can
    /// flags are reset to false at the start of every Reload.
    /// </summary>
    private bool loading, closed, canManage, canInvite, canCreate;
    /// <summary>
    /// ticket is a generation counter compared after each overview await; section is the index of
    /// the shown tab (0 to 2).
    /// </summary>
    private int ticket, section;

    private sealed class Entry { public string Name { get; set; } public string Role { get; set; } }
    private sealed class LineItem {
      /// <summary>
      /// Row keeps the raw reply row for export; ScanId is empty for rows without a scanId, which
      /// keeps the edit button off; Full is the searchable detail text.
      /// </summary>
      internal object Row; internal string ScanId, Full;
      public string CustomerName { get; set; }
      public string Name { get; set; } public string Time { get; set; } public string Action { get; set; }
      public string Order { get; set; } public string Place { get; set; } public string Source { get; set; } public string State { get; set; }
      public long Quantity { get; set; } public long Stock { get; set; }
    }
    /// <summary>
    /// Builds the layout and wires the events; no data is loaded until the Loaded event starts the
    /// first Reload.
    /// </summary>
    internal Team(Api api, Window owner, string ownerAccount) {
      this.api = api; store = ownerAccount;
      Owner = owner; Title = "本店团队 · ICHNAIA";
      FontFamily = new FontFamily("Microsoft YaHei UI"); FontSize = 14; Foreground = Ink;
      UseLayoutRounding = true; Background = ColorBrush(0xF1F5F7);
      WindowStartupLocation = WindowStartupLocation.CenterOwner;
      // Window size is capped by the work area, and the minimums are capped by that size, so the
      // minimum can never exceed the starting size.
      Width = Math.Min(1110, SystemParameters.WorkArea.Width); Height = Math.Min(740, SystemParameters.WorkArea.Height);
      MinWidth = Math.Min(790, Width); MinHeight = Math.Min(475, Height);
      DockPanel root = new DockPanel();
      Content = new Border { Padding = new Thickness(20, 15, 20, 12), Child = root };
      DockPanel top = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
      // DockPanel lays children out in the order they are added, so the top bar and status line
      // take their edges first. The detail card, added last, fills what is left. Of the
      // right-docked buttons, create is added first and sits rightmost.
      Place(root, top, Dock.Top);
      Place(top, create, Dock.Right);
      invitations.Name = "Invites"; invitations.Visibility = Visibility.Collapsed;
      invitations.Margin = new Thickness(0, 0, 9, 0); Place(top, invitations, Dock.Right);
      refresh.Margin = new Thickness(0, 0, 9, 0); Place(top, refresh, Dock.Right);
      var title = Label("本店团队", 23, Ink, true); title.Margin = new Thickness(0, 0, 15, 0); Place(top, title, Dock.Left);
      var storeName = Label("管理员  " + store, 14, Muted, true); storeName.TextTrimming = TextTrimming.CharacterEllipsis; storeName.ToolTip = storeName.Text;
      top.Children.Add(storeName);
      status.Margin = new Thickness(2, 10, 0, 0); status.TextTrimming = TextTrimming.CharacterEllipsis; Place(root, status, Dock.Bottom);
      DockPanel directoryPanel = new DockPanel();
      Border leftCard = Card(directoryPanel, 13); leftCard.Width = 255; leftCard.Margin = new Thickness(0, 0, 14, 0);
      Place(root, leftCard, Dock.Left);
      root.Children.Add(Card(detail, 17));
      allowance.Name = "Allowance"; allowance.Margin = new Thickness(2, 4, 0, 0); Place(directoryPanel, allowance, Dock.Top);
      Place(directoryPanel, Search(lookup, "搜索本店账号"), Dock.Top);
      var guideText = new StackPanel();
      guideText.Children.Add(Label("子账号登录", 14, Ink, true));
      var login = Label(store + "/子账号", 14, Blue, true); login.Margin = new Thickness(0, 4, 0, 7); login.TextTrimming = TextTrimming.CharacterEllipsis; login.ToolTip = login.Text;
      guideText.Children.Add(login);
      var guideDetail = Label("本店员工使用子账号登录。子账号的库存相互独立。", 13, null);
      guideDetail.TextWrapping = TextWrapping.Wrap;
      guideText.Children.Add(guideDetail);
      Border guide = new Border { Background = Pale, CornerRadius = new CornerRadius(8), Padding = new Thickness(12),
        Child = guideText, Margin = new Thickness(0, 12, 0, 0) };
      Place(directoryPanel, guide, Dock.Bottom);
      // Hides the login guide when the window is shorter than 595 so the account list keeps its
      // room.
      SizeChanged += (s, e) => guide.Visibility = ActualHeight < 595 ? Visibility.Collapsed : Visibility.Visible;
      count.Margin = new Thickness(0, 10, 0, 0); Place(directoryPanel, count, Dock.Bottom);
      directoryPanel.Children.Add(directory); Col(directory, "账号", "Name", 0, 92); Col(directory, "角色", "Role", 79, 48);
      // Fires for selections made in code as well, so FilterDirectory's choice of account also
      // loads that account's ledger.
      directory.SelectionChanged += async (s, e) => await SelectEntry();
      // Rechecks the flags on click, since the button can stay visible while a reload is running.
      invitations.Click += (s, e) => { if (canManage && canInvite && !loading) ShowInvitations(); };
      // Skipped during loading because Reload ends by calling FilterDirectory itself.
      lookup.TextChanged += (s, e) => { if (!loading) FilterDirectory(); };
      query.TextChanged += (s, e) => FilterRecords();
      refresh.Click += async (s, e) => await Reload(SelectedName());
      create.Click += async (s, e) => await CreateAccount();
      // Each handler gets its own copy in index; a lambda capturing n directly would see the
      // shared loop variable, which ends at 3.
      for (int n = 0; n < sections.Length; n++) { int index = n; sections[n].Margin = new Thickness(5, 0, 0, 0); sections[n].Click += (s, e) => ShowSection(index); }
      // Edit is allowed only on the scan tab, for a row that has a scanId, with manage permission;
      // the detail box follows the selected row.
      table.SelectionChanged += (s, e) => { var row = table.SelectedItem as LineItem;
        edit.IsEnabled = canManage && section == 2 && row != null && row.ScanId.Length > 0;
        original.Text = row == null ? "选择记录可查看详情。" : row.Full; original.ScrollToHome(); };
      BuildBook();
      // The first Reload has no preferred account. On close, closed and the ticket bump make
      // pending replies return without touching the UI.
      Loaded += async (s, e) => await Reload("");
      Closed += (s, e) => { closed = true; ticket++; };
    }
    /// <summary>
    /// Splits 0xRRGGBB into channels: 0x123456 gives R 0x12, G 0x34, B 0x56, and each byte cast
    /// keeps only the low 8 bits. The brush is frozen, so the static brushes can be shared across
    /// controls.
    /// </summary>
    private static Brush ColorBrush(int value) { var brush = new SolidColorBrush(Color.FromRgb((byte)(value >> 16), (byte)(value >> 8), (byte)value)); brush.Freeze(); return brush; }
    /// <summary>
    /// A null color falls back to Muted; bold uses DemiBold.
    /// </summary>
    private static TextBlock Label(string text, double size = 13, Brush color = null, bool bold = false) { return new TextBlock { Text = text, FontSize = size, Foreground = color ?? Muted, VerticalAlignment = VerticalAlignment.Center, FontWeight = bold ? FontWeights.DemiBold : FontWeights.Normal }; }
    private static Button Btn(string text, bool primary = false) { var button = new Button { Content = text, Padding = new Thickness(11, 7, 11, 7), MinHeight = 36 }; Accent(button, primary); return button; }
    private static void Accent(Button button, bool on) { button.Background = on ? Blue : Pale; button.Foreground = on ? ColorBrush(0xFFFFFF) : Ink; }
    private static Border Card(UIElement content, double padding) { return new Border { Background = ColorBrush(0xFFFFFF), CornerRadius = new CornerRadius(10), BorderBrush = Line, BorderThickness = new Thickness(1), Padding = new Thickness(padding), Child = content }; }
    private static void Place(DockPanel parent, UIElement child, Dock side) { DockPanel.SetDock(child, side); parent.Children.Add(child); }
    /// <summary>
    /// Builds a hint label laid over the text box. The label ignores hit testing so clicks reach
    /// the box, and it hides as soon as any text is typed.
    /// </summary>
    private static Grid Search(TextBox box, string hint) {
      var grid = new Grid { Margin = new Thickness(0, 12, 0, 12) };
      var prompt = Label(hint); prompt.IsHitTestVisible = false; prompt.TextTrimming = TextTrimming.CharacterEllipsis; prompt.Margin = new Thickness(12, 0, 8, 0);
      box.ToolTip = hint; AutomationProperties.SetName(box, hint);
      box.TextChanged += (s, e) => prompt.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
      grid.Children.Add(box); grid.Children.Add(prompt); return grid;
    }
    /// <summary>
    /// Shared settings for all three grids: read-only, single full-row selection, columns defined
    /// only through Col.
    /// </summary>
    private static DataGrid Table() { return new DataGrid { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false,
      CanUserDeleteRows = false, CanUserReorderColumns = false, SelectionMode = DataGridSelectionMode.Single,
      SelectionUnit = DataGridSelectionUnit.FullRow, EnableRowVirtualization = true, HeadersVisibility = DataGridHeadersVisibility.Column,
      FontSize = 13, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; }
    /// <summary>
    /// A width of 0 means a star column that takes the remaining space, with minimum as its floor.
    /// Any other width is fixed and also becomes the MinWidth, so minimum is ignored.
    /// </summary>
    private static void Col(DataGrid grid, string title, string property, double width, double minimum = 48) {
      Style style = new Style(typeof(TextBlock));
      // The Place column wraps its text and every other column trims with an ellipsis; the tooltip
      // binds to the same property so the full value stays readable.
      if (property == "Place") style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
      else style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
      style.Setters.Add(new Setter(ToolTipProperty, new System.Windows.Data.Binding(property)));
      grid.Columns.Add(new DataGridTextColumn {
        Header = title, Binding = new System.Windows.Data.Binding(property) { Mode = System.Windows.Data.BindingMode.OneWay },
        Width = width == 0 ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(width), MinWidth = width == 0 ? minimum : width,
        ElementStyle = style, IsReadOnly = true });
    }
    private void Notice(string message, bool error = false) { status.Text = message; status.ToolTip = message; status.Foreground = error ? Red : Muted; }
    /// <summary>
    /// Replaces the whole right pane with an icon, heading and subtitle, which also takes bookView
    /// off screen until ShowBook puts it back.
    /// </summary>
    private void Empty(string heading, string subtitle) {
      var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
      var icon = new Path { Data = Geometry.Parse("M7 15V2H27V31H7V24 M12 8H22 M12 13H22 M12 18H22 M1 19H11 M7 15L11 19 7 23"),
        Stroke = Blue, StrokeThickness = 1.8, StrokeLineJoin = PenLineJoin.Round, HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(0, 0, 0, 16) };
      panel.Children.Add(icon);
      var headingText = Label(heading, 18, Ink, true); headingText.TextAlignment = TextAlignment.Center; panel.Children.Add(headingText);
      var detailText = Label(subtitle, 14); detailText.TextAlignment = TextAlignment.Center; detailText.TextWrapping = TextWrapping.Wrap;
      detailText.Margin = new Thickness(12, 9, 12, 0); panel.Children.Add(detailText);
      detail.Content = panel;
    }
    /// <summary>
    /// Derives every toolbar and list state from loading and the permission flags, so call it after
    /// changing any of them.
    /// </summary>
    private void EnableTools() {
      bool on = !loading; refresh.IsEnabled = on; directory.IsEnabled = lookup.IsEnabled = on && canManage;
      create.IsEnabled = on && canManage && canCreate;
      invitations.IsEnabled = on && canManage && canInvite; invitations.Visibility = canManage && canInvite ? Visibility.Visible : Visibility.Collapsed;
    }
    private string SelectedName() { var entry = directory.SelectedItem as Entry; return entry == null ? "" : entry.Name; }
    /// <summary>
    /// Bumps ticket so any overview reply still being awaited is ignored, then drops the snapshot,
    /// rows and right pane.
    /// </summary>
    private void ClearSelection() { ticket++; snapshot = null; records.Clear(); table.ItemsSource = null; original.Clear(); detail.Content = null; }
    private string ChildLogin(string name) { return store + "/" + name; }
    /// <summary>
    /// result, when given, replaces the default notice after a successful reload, for example the
    /// creation message from CreateAccount.
    /// </summary>
    private async Task Reload(string selected, string result = "") {
      if (loading || closed) return;
      // State is wiped before the first await, so a failed reload leaves an empty list and no
      // permissions rather than stale data.
      loading = true; EnableTools(); ClearSelection(); directory.ItemsSource = null; accounts.Clear(); count.Text = ""; canManage = canInvite = canCreate = false; allowance.Text = "本店账号";
      Notice("正在同步本店账号…", false); Empty("正在加载账号", "请稍候");
      try {
        object features = await api.Call("features");
        // Servers that do not report independentStores are refused; the thrown Failure lands in
        // the outer catch as a load error.
        if (!J.Flag(features, "independentStores")) throw new Failure("请先升级服务器，再管理本店团队。");
        object response = await api.Call("accounts");
        if (closed) return;
        // Admin or manager rows are kept only when the name equals store, and that row grants
        // canManage. Example: with rows for store (admin), a1 and another admin x, the directory
        // gets store and a1, and x is dropped.
        foreach (object r in J.Rows(response)) {
          bool admin = J.Flag(r, "admin"), manager = J.Flag(r, "manager"); string name = J.Text(r, "account");
          if (admin || manager) {
            if (!string.Equals(name, store, StringComparison.Ordinal)) continue;
            canManage = true;
          }
          accounts.Add(new Entry { Name = name, Role = admin || manager ? AdminRole : "子账号" });
        }
        // Without the store's own admin row, the catch shows the message and canManage stays
        // false, so the directory stays empty.
        if (!canManage) throw new InvalidOperationException("需要本店管理员权限。");
        // Holds the notice text for invite problems. A Failure from the invites call leaves
        // canCreate false and reports a read error instead of the limit.
        string invitationFailure = "";
        // The invite policy is read only when the server supports inviteRegistration; otherwise
        // sub-account creation is unrestricted.
        if (J.Flag(features, "inviteRegistration")) {
          try {
            object policy = await api.Call("invites");
            if (closed) return;
            // An absent childLimit means uncapped. Example: limit 5 with count 3 sets canCreate
            // true and shows "3 / 5"; with count 5, canCreate is false and the notice reports the
            // limit.
            canInvite = J.Flag(policy, "canInvite"); bool capped = J.Get(policy, "childLimit") != null;
            long limit = J.Num(policy, "childLimit"), used = J.Num(policy, "childCount"); canCreate = !capped || used < limit;
            if (capped) allowance.Text = "子账号   " + used + " / " + limit;
          } catch (Failure) { invitationFailure = "暂时无法读取账号权限，请刷新重试。"; }
        } else canCreate = true;
        if (!canCreate && invitationFailure == "") invitationFailure = "子账号已达上限。";
        // Notice priority: the caller's result, then the invite problem, then the default hint.
        Notice(result.Length > 0 ? result : invitationFailure.Length > 0 ? invitationFailure : "仅显示本店账号。管理员可在「扫码记录」里更正记录，时间均为北京时间。");
      } catch (Exception ex) { canManage = false; Empty("账号加载失败", ex.Message); Notice((result.Length > 0 ? result + "  " : "") + "请刷新重试。", true); }
      finally { loading = false; EnableTools(); }
      // Runs after finally has cleared loading, so the SelectEntry calls that selection triggers
      // are not blocked by the loading guard.
      if (!closed && canManage) FilterDirectory(selected);
    }
    /// <summary>
    /// Clearing the selection first resets the ledger. The match is a case-insensitive substring,
    /// and an empty term matches every account because IndexOf of "" is 0.
    /// </summary>
    private void FilterDirectory(string selected = "") {
      directory.SelectedItem = null; ClearSelection();
      string term = lookup.Text.Trim();
      var filtered = accounts.Where(r => r.Name.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
      directory.ItemsSource = filtered; count.Text = filtered.Count + " 个本店账号";
      if (filtered.Count == 0) { Empty("没有匹配的账号", "请更换搜索关键词。"); return; }
      // Preference: the requested name, then the first admin row, then the first row. Setting
      // SelectedItem triggers SelectEntry to load that ledger.
      var entry = filtered.FirstOrDefault(r => r.Name == selected) ?? filtered.FirstOrDefault(r => r.Role == AdminRole) ?? filtered[0];
      directory.SelectedItem = entry; directory.ScrollIntoView(entry);
    }
    private async Task SelectEntry() {
      var entry = directory.SelectedItem as Entry;
      // While loading, a selection change does nothing; Reload's own FilterDirectory call selects
      // again afterwards.
      if (loading || closed) return;
      ClearSelection();
      if (entry == null) { Empty("选择账号查看账本", "请在左侧选择账号。"); return; }
      // Captured after ClearSelection's increment, so a later clear, selection, edit or close
      // makes this reply stale.
      var selectTicket = ticket;
      Empty("正在读取账本", entry.Name);
      try {
        object response = await api.Call("overview", new { account = entry.Name });
        if (closed || selectTicket != ticket) return;
        // Rejects a reply for a different account than the one requested.
        if (!string.Equals(J.Text(response, "account"), entry.Name, StringComparison.Ordinal))
          throw new InvalidOperationException("返回的账号与所选账号不一致，请刷新后重试。");
        snapshot = response; ShowBook(entry.Name);
      } catch (Exception ex) { if (!closed && selectTicket == ticket) Empty("账本读取失败", ex.Message); }
    }
    /// <summary>
    /// Builds the ledger view once; ShowBook reuses it for every account by placing it in detail.
    /// </summary>
    private void BuildBook() {
      DockPanel heading = new DockPanel(); Place(bookView, heading, Dock.Top);
      edit.Name = "TeamEdit"; edit.Visibility = Visibility.Collapsed; Place(heading, edit, Dock.Right);
      var export = Btn("导出表格"); export.Name = "TeamExport"; export.ToolTip = "仅导出所选账号的筛选结果，支持 Excel 和 CSV";
      export.Margin = new Thickness(8, 0, 8, 0); Place(heading, export, Dock.Right);
      // Export needs a loaded snapshot that belongs to the selected account. It passes the tab
      // number 1 to 3, the rows currently shown, and the raw text of every row in the tab; the
      // string Save returns is shown in the status line.
      export.Click += (s, e) => {
        if (!canManage || loading || closed || snapshot == null || SelectedName().Length == 0
          || !string.Equals(SelectedName(), J.Text(snapshot, "account"), StringComparison.Ordinal)) {
          Notice("请先选择本店账号并等待读取完成。", true); return;
        }
        Notice(Csv.Ledger(section + 1, table.Items.OfType<LineItem>().Select(x => new Desk.Entry { Row = x.Row }),
          records.Select(x => J.Text(x.Row, "raw"))).Save(this));
      };
      // After Corrections.Edit reports a save, the selected account's overview is fetched again
      // and the scan tab is rebuilt.
      edit.Click += async (s, e) => {
        var target = table.SelectedItem as LineItem; string entrant = SelectedName();
        if (!canManage || section != 2 || target == null || target.ScanId.Length == 0 || entrant.Length == 0) return;
        if (!await Corrections.Edit(api, this, entrant, target.ScanId)) return;
        // Edited is set before the refetch because the save already happened; ++ticket also voids
        // any selection read still pending.
        Edited = true; int current = ++ticket;
        // If the refetch fails, the pane says the change was saved but needs a refresh, since only
        // reloading failed.
        try {
          object fresh = await api.Call("overview", new { account = entrant });
          // Also stops if the user picked another account while the refetch ran.
          if (closed || current != ticket || entrant != SelectedName()) return;
          if (J.Text(fresh, "account") != entrant) throw new Failure("未能读取本店账号，请刷新。");
          snapshot = fresh; ReloadCounts(); ShowSection(2);
          // Rows are rebuilt, so the edited record is found again by ScanId and selected only if
          // the current filter still shows it.
          LineItem match = records.FirstOrDefault(x => x.ScanId == target.ScanId);
          if (match != null && table.Items.Contains(match)) { table.SelectedItem = match; table.ScrollIntoView(match); }
          Notice("本店扫码记录已更新。");
        } catch (Exception) { if (!closed && current == ticket) { ClearSelection(); Empty("已保存，请刷新", "未能重新载入账本。"); } }
      };
      ledgerTitle.TextTrimming = TextTrimming.CharacterEllipsis; heading.Children.Add(ledgerTitle);
      loginHint.TextTrimming = TextTrimming.CharacterEllipsis; loginHint.Margin = new Thickness(0, 5, 0, 12); Place(bookView, loginHint, Dock.Top);
      var tabs = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3, Margin = new Thickness(-5, 0, 0, 0) };
      Place(bookView, tabs, Dock.Top);
      foreach (var button in sections) tabs.Children.Add(button);
      DockPanel tools = new DockPanel(); Place(bookView, tools, Dock.Top);
      summary.Margin = new Thickness(12, 0, 0, 0); Place(tools, summary, Dock.Right);
      tools.Children.Add(Search(query, "搜索客户、品规、订单号或地点"));
      // The detail box docks at the bottom before the grid is added last, so the grid fills the
      // remaining space.
      original.Margin = new Thickness(0, 10, 0, 0); Place(bookView, original, Dock.Bottom);
      var grid = new Grid(); grid.Children.Add(table);
      emptyLedger.HorizontalAlignment = HorizontalAlignment.Center; emptyLedger.Margin = new Thickness(0, 32, 0, 0);
      grid.Children.Add(emptyLedger); bookView.Children.Add(grid);
    }
    /// <summary>
    /// The admin row logs in with the bare store name, and every other account logs in as
    /// store/name. The search is cleared and the inventory tab is shown first.
    /// </summary>
    private void ShowBook(string account) {
      ledgerTitle.Text = account; ledgerTitle.ToolTip = account;
      var entry = directory.SelectedItem as Entry;
      loginHint.Text = "登录账号   " + (entry != null && entry.Role == AdminRole ? store : ChildLogin(account)); loginHint.ToolTip = loginHint.Text;
      ReloadCounts(); detail.Content = bookView; query.Clear(); ShowSection(0);
    }
    /// <summary>
    /// The inventory tab sums stock over all rows, zero rows included, which add nothing; the other
    /// two tabs count rows.
    /// </summary>
    private void ReloadCounts() {
      sections[0].Content = "库存  " + J.Rows(J.Get(snapshot, "inventory")).Sum(r => Number(r, "stock")) + " 件";
      sections[1].Content = "出入库  " + J.Rows(J.Get(snapshot, "history")).Length + " 笔"; sections[2].Content = "扫码记录  " + J.Rows(J.Get(snapshot, "scans")).Length + " 条";
    }
    /// <summary>
    /// Empty or non-integer text gives 0: "12" gives 12, "1.5" gives 0.
    /// </summary>
    private static long Number(object row, string key) { long value; return long.TryParse(J.Text(row, key), out value) ? value : 0; }
    /// <summary>
    /// Maps source codes to display names; unknown codes are shown as they are.
    /// </summary>
    private static string Source(string s) { switch (s) { case "gun": return "扫码枪"; case "camera": return "相机"; case "image": return "图片"; case "manual": return "手动输入"; case "migration": return "历史导入"; case "record": return "登记"; default: return s; } }
    /// <summary>
    /// Rebuilds the columns and rows for tab index (0 inventory, 1 history, 2 scans) from the
    /// current snapshot.
    /// </summary>
    private void ShowSection(int index) {
      if (snapshot == null) return; section = index; edit.IsEnabled = false;
      edit.Visibility = index == 2 && canManage ? Visibility.Visible : Visibility.Collapsed;
      for (int i = 0; i < sections.Length; i++) Accent(sections[i], i == index);
      table.ItemsSource = null; table.Columns.Clear(); table.MinRowHeight = 38;
      // Scan rows get automatic height so the wrapping Place column can grow; the other tabs use a
      // fixed 38.
      table.RowHeight = index == 2 ? double.NaN : 38;
      // Columns: inventory has Name and Stock; history has Time, Action, CustomerName, Name,
      // Quantity, Stock and Order; scans have Time, Action, CustomerName, Name, State and Place.
      if (index > 0) Col(table, "时间（北京）", "Time", 162, 48); if (index > 0) Col(table, "操作", "Action", index == 1 ? 64 : 82, 48);
      if (index > 0) Col(table, "送货客户", "CustomerName", 118, 48);
      Col(table, "商品品规", "Name", 0, 134);
      if (index == 0) Col(table, "库存（件）", "Stock", 98, 48);
      else if (index == 1) { Col(table, "数量", "Quantity", 66, 48); Col(table, "结存", "Stock", 66, 48); Col(table, "订单号", "Order", 118, 48); }
      else { Col(table, "登记", "State", 70, 48); Col(table, "扫码地点", "Place", 172, 48); }
      records.Clear();
        foreach (object r in J.Rows(J.Get(snapshot, keys[index]))) {
        string name = J.Text(r, "name"), note = J.Text(r, "note");
        // Stock reads stock on the inventory tab and stockAfter on the others; a missing name gets
        // the unconfirmed label.
        var row = new LineItem { Row = r, Name = name.Length == 0 ? "未确认品规" : name, ScanId = J.Text(r, "scanId"),
          Stock = Number(r, index == 0 ? "stock" : "stockAfter"), Quantity = Number(r, "quantity"), Order = J.Text(r, "order"),
          Place = J.Place(r), Source = Source(J.Text(r, "source")) };
        // Inventory rows with zero stock are not listed.
        if (index == 0 && row.Stock == 0) continue;
        string full = row.Name;
        // Action comes from direction on the history tab and from mode on the scan tab; in, out
        // and check are translated, and any other value is shown raw.
        if (index > 0) { row.Time = J.Time(J.Text(r, "time")); string direction = J.Text(r, index == 1 ? "direction" : "mode"); row.Action = direction == "in" ? "入库" : direction == "out" ? "出库" : direction == "check" ? "退货核验" : direction; full += "   " + row.Action + "   " + row.Time;
          // Only inbound rows get a customer, with a fallback label when customerName is empty.
          if (direction == "in") { row.CustomerName = J.Or(J.Text(r, "customerName"), "未关联客户"); full += "   送货客户 " + row.CustomerName; } }
        // History example: name A, direction out, quantity 3, stockAfter 7, order X1 gives "A   出库
        // time   数量 3 件   结存 7 件   订单 X1". Scan state order: edited, then a non-empty moveId, then
        // check mode, else unregistered.
        if (index == 1) { full += "   数量 " + row.Quantity + " 件   结存 " + row.Stock + " 件"; if (row.Order.Length > 0) full += "   订单 " + row.Order; }
        else if (index == 2) { string move = J.Text(r, "moveId"); row.State = J.Flag(r, "edited") ? "已更正" : (move.Length > 0 ? "已登记"
          : (J.Text(r, "mode") == "check" ? "仅核验" : "未登记")); if (row.Order.Length > 0) full += "   订单 " + row.Order;
            if (row.Quantity > 0) full += "   " + row.Quantity + " 件"; full += "   " + row.Source + "   " + row.State + (move.Length > 0 ? "   流水 " + move : "") + "\n地点  " + row.Place; }
        else full += "   库存 " + row.Stock + " 件";
        // A note, when present, goes on its own line so it appears in search and in the detail
        // box.
        if (note.Length > 0) full += "\n备注  " + note;
        row.Full = full; records.Add(row);
      }
      // The query text stays as it is when switching tabs; only ShowBook clears it.
      FilterRecords();
    }
    private void FilterRecords() {
      string term = query.Text.Trim();
      // Filtering runs over Full, which holds name, action, time, customer, order, place and note,
      // so all of them are searchable.
      var filtered = records.Where(r => r.Full.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
      table.ItemsSource = filtered;
      // The empty text is indexed by section, so it relies on section staying 0 to 2.
      emptyLedger.Text = term.Length > 0 ? "未找到符合条件的记录" : "该账号暂无" + new[] { "库存", "出入库流水", "扫码记录" }[section];
      emptyLedger.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
      // Example on the inventory tab: two rows with stock 4 and 6 give "2 个码 · 10 件"; other tabs
      // show the row count.
      summary.Text = filtered.Count == 0 ? (term.Length > 0 ? "无匹配记录" : "暂无记录") : (section == 0 ? filtered.Count + " 个码 · " + filtered.Sum(r => r.Stock) + " 件" : filtered.Count + " 条");
      // Selecting row 0 fires table.SelectionChanged, which fills the detail box; with no rows the
      // box shows the summary.
      if (filtered.Count > 0) { table.SelectedIndex = 0; table.ScrollIntoView(filtered[0]); } else original.Text = summary.Text;
    }
    /// <summary>
    /// Opens a modal form; on success it reloads the account list with the new account selected.
    /// </summary>
    private async Task CreateAccount() {
      if (loading || !canManage || !canCreate) return;
      Window dialog = new Window { Title = "创建本店子账号", Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false,
        FontFamily = FontFamily, FontSize = 14, Width = Math.Min(495, Width), Height = Math.Min(545, Height),
        Background = ColorBrush(0xFFFFFF), Foreground = Ink };
      StackPanel panel = new StackPanel { Margin = new Thickness(24, 19, 24, 20) }; dialog.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; panel.Children.Add(Label("创建本店子账号", 19, Ink, true));
      // MaxLength caps the name at 40; the 2-character minimum is checked on confirm.
      TextBox name = new TextBox { Name = "ChildName", MaxLength = 40 }; PasswordBox password = new PasswordBox(), repeat = new PasswordBox();
      string[] labels = { "子账号名 · 只填名字，2 至 40 个字符", "密码 · 10 至 128 个字符", "再次输入密码" };
      Control[] fields = { name, password, repeat };
      for (int i = 0; i < fields.Length; i++) { TextBlock text = Label(labels[i], 13); text.Margin = new Thickness(0, 13, 0, 5); panel.Children.Add(text); panel.Children.Add(fields[i]); AutomationProperties.SetName(fields[i], labels[i]); }
      TextBlock actual = Label("登录账号   " + ChildLogin("子账号"), 14, Blue, true); actual.Name = "ChildLogin"; actual.TextWrapping = TextWrapping.Wrap;
      panel.Children.Add(new Border { Child = actual, Background = Pale, Margin = new Thickness(0, 13, 0, 0), Padding = new Thickness(12, 10, 12, 10), CornerRadius = new CornerRadius(8) });
      name.TextChanged += (s, e) => actual.Text = "登录账号   " + ChildLogin(J.Or(name.Text.Trim(), ""));
      TextBlock hint = Label("登录时填写「管理员账号/子账号」。子账号只能查看自己的账本。"); hint.TextWrapping = TextWrapping.Wrap; hint.Margin = new Thickness(0, 14, 0, 16); panel.Children.Add(hint);
      StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
      Button cancel = Btn("取消"), confirm = Btn("确认创建", true); confirm.Margin = new Thickness(9, 0, 0, 0); confirm.IsDefault = true; cancel.IsCancel = true;
      buttons.Children.Add(cancel); buttons.Children.Add(confirm); panel.Children.Add(buttons);
      string created = ""; bool busy = false;
      // Closing, including Esc through the cancel button, is refused while the request runs.
      dialog.Closing += (s, e) => e.Cancel = busy;
      dialog.Loaded += (s, e) => name.Focus();
      confirm.Click += async (s, e) => {
        if (busy) return;
        string child = name.Text.Trim(); hint.Foreground = Red;
        // Slashes are rejected in both ASCII and full-width form because ChildLogin joins store
        // and name with "/".
        if (child.Length < 2 || child.Contains("/") || child.Contains("／")) { hint.Text = "只需填写子账号名，至少 2 个字符。"; name.Focus(); return; }
        if (string.IsNullOrWhiteSpace(password.Password) || password.Password.Length < 10 || password.Password.Length > 128) { hint.Text = "密码长度应为 10 至 128 个字符。"; password.Focus(); return; }
        if (password.Password != repeat.Password) { hint.Text = "两次输入的密码不一致。"; repeat.Focus(); return; }
        busy = true; panel.IsEnabled = false; hint.Foreground = Muted; hint.Text = "正在创建账号…";
        // Both password boxes are cleared after every attempt, success or failure, so a retry
        // needs a fresh entry.
        try {
          object response = await api.Call("accounts", new { account = child, password = password.Password });
          // The name comes from the reply, not the typed text; an empty reply keeps the dialog
          // open.
          created = J.Text(response, "account");
        } catch (Exception ex) { hint.Text = ex.Message; hint.Foreground = Red; }
        finally { busy = false; panel.IsEnabled = true; password.Clear(); repeat.Clear(); }
        if (created.Length > 0) dialog.DialogResult = true;
      };
      // ShowDialog blocks until the dialog closes; the passwords are cleared again in case it was
      // cancelled.
      bool accepted = dialog.ShowDialog() == true; password.Clear(); repeat.Clear();
      if (!accepted || closed) return;
      // Clearing the search makes the new account visible. Loading is false here, so this already
      // refilters the old list before Reload replaces it.
      lookup.Clear();
      await Reload(created, "已创建本店子账号，登录账号为「" + ChildLogin(created) + "」。");
    }
    private void ShowInvitations() {
      // Clipboard.SetText is passed in as the copy action; any exception it throws is caught by
      // the copy button handler.
      new InvitationWindow(this, api, Clipboard.SetText).ShowDialog();
    }
    internal sealed class InvitationWindow : Window {
      private readonly Api api; private readonly Action<string> copyCode;
      private readonly DataGrid list = Table();
      private readonly Button issue = Btn("生成邀请码", true), refresh = Btn("刷新"), copy = Btn("复制邀请码", true), revoke = Btn("撤销");
      private readonly TextBlock notice = Label(""), empty = Label("尚未生成邀请码", 16);
      private readonly List<Invite> entries = new List<Invite>();
      /// <summary>
      /// busy keeps Update to one request at a time; canIssue comes from the server; confirming
      /// arms the second revoke click; pending keeps the requestId of a create whose outcome is
      /// unknown.
      /// </summary>
      private bool busy, canIssue, confirming; private string pending;
      internal InvitationWindow(Window owner, Api client, Action<string> copyText) {
        Owner = owner; api = client; copyCode = copyText; Title = "邀请码 · ICHNAIA";
        Width = Math.Min(790, SystemParameters.WorkArea.Width); Height = Math.Min(516, SystemParameters.WorkArea.Height);
        MinWidth = Math.Min(730, Width); MinHeight = Math.Min(390, Height);
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false; UseLayoutRounding = true;
        FontFamily = owner.FontFamily; FontSize = 14; Foreground = Ink; Background = ColorBrush(0xF1F5F7);
        DockPanel dialog = new DockPanel { Margin = new Thickness(18) }; Content = new Border { Padding = new Thickness(0), Child = dialog };
        DockPanel top = new DockPanel();
        issue.Name = "GenerateInvite"; refresh.Name = "RefreshInvites"; copy.Name = "CopyInvite"; revoke.Name = "RevokeInvite";
        Place(top, issue, Dock.Right); refresh.Margin = new Thickness(0, 0, 9, 0); Place(top, refresh, Dock.Right);
        top.Children.Add(Label("邀请新管理员", 22, Ink, true)); Place(dialog, top, Dock.Top);
        var guide = Label("一码一人，7 天内有效。注册后独立开店，双方看不到对方的账号、库存和流水。", 13, null);
        guide.Margin = new Thickness(0, 8, 0, 14); guide.TextWrapping = TextWrapping.Wrap; Place(dialog, guide, Dock.Top);
        DockPanel footer = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
        Place(footer, copy, Dock.Right); revoke.Foreground = Red; revoke.Background = ColorBrush(0xFFF0F1);
        revoke.Margin = new Thickness(0, 0, 9, 0); Place(footer, revoke, Dock.Right);
        notice.Name = "InviteStatus"; notice.TextWrapping = TextWrapping.Wrap; notice.Margin = new Thickness(0, 0, 12, 0); footer.Children.Add(notice); Place(dialog, footer, Dock.Bottom);
        list.Name = "InviteList"; list.ClipboardCopyMode = DataGridClipboardCopyMode.None;
        Col(list, "邀请码", "Code", 231, 48); Col(list, "状态", "State", 80, 48); Col(list, "生成时间", "Created", 161, 48); Col(list, "到期时间", "Expires", 0, 156);
        var grid = new Grid(); grid.Children.Add(list);
        empty.HorizontalAlignment = HorizontalAlignment.Center; empty.Visibility = Visibility.Collapsed;
        grid.Children.Add(empty); dialog.Children.Add(Card(grid, 10));
        list.SelectionChanged += (s, e) => ResetButtons();
        refresh.Click += async (s, e) => await Update("list");
        issue.Click += async (s, e) => await Update("create");
        // Copy works only on an active selected invite and reports a clipboard failure in the
        // notice.
        copy.Click += (s, e) => { if (!Active()) return; ResetButtons();
          try { copyCode(((Invite)list.SelectedItem).Code); Tell("已复制邀请码。请只发给受邀人。"); }
          catch (Exception) { Tell("暂时无法复制，请稍后重试。", true); } };
        // Revoking takes two clicks: the first arms confirming, and any ResetButtons call, such as
        // on a selection change, disarms it.
        revoke.Click += async (s, e) => { if (!Active()) return; if (!confirming) { confirming = true; revoke.Content = "确认撤销"; Tell("撤销后该码将立即失效。请再次点击确认撤销。", true); return; }
            await Update("revoke"); };
        Closing += (s, e) => { if (busy) e.Cancel = true; };
        Loaded += async (s, e) => await Update("list");
      }
      private void Tell(string text, bool warn = false) { notice.Text = text; notice.Foreground = warn ? Red : Muted; }
      /// <summary>
      /// True only when idle, allowed to issue, and the selected invite is active.
      /// </summary>
      private bool Active() { var item = list.SelectedItem as Invite; return !busy && canIssue && item != null && item.Active; }
      /// <summary>
      /// Recomputes every button from busy, canIssue and the selection. The create button offers a
      /// retry while pending is set, and the default notice is written only when idle.
      /// </summary>
      private void ResetButtons() { confirming = false; revoke.Content = "撤销"; copy.IsEnabled = revoke.IsEnabled = Active(); issue.IsEnabled = canIssue && !busy;
        issue.Content = pending == null ? "生成邀请码" : "重试上次生成";
        refresh.IsEnabled = list.IsEnabled = !busy; empty.Visibility = entries.Count == 0 && !busy && canIssue ? Visibility.Visible : Visibility.Collapsed;
        if (!busy) Tell("时间均为北京时间。店员请用「创建子账号」。"); }
      private async Task Update(string action) {
        // The selection is captured before awaiting; revoke uses its Id, and finally uses it to
        // select the row again.
        if (busy) return; var selected = list.SelectedItem as Invite; if (action == "revoke" && !Active()) return; if (action == "create" && !canIssue) return;
        busy = true; ResetButtons(); Tell("正在同步邀请码…"); string message = ""; bool warn = false;
        // In the catch, a Failure flagged Uncertain keeps pending for create so a retry sends the
        // same requestId. Status 401 or 403, or any failure on list, clears entries and canIssue.
        try {
            // canIssue is false while the list loads. Entries are replaced only when the reply
            // grants canInvite; otherwise the list stays empty.
            if (action == "list") { canIssue = false;
              object response = await api.Call("invites"); object[] rows = J.Rows(J.Get(response, "invites")); Invite[] result = rows.Select(row => new Invite(row)).ToArray(); entries.Clear();
            canIssue = J.Flag(response, "canInvite"); if (canIssue) entries.AddRange(result); else message = "当前账号没有邀请权限。";
          } else {
            object response;
            // The same requestId is reused until a create ends with a definite outcome.
            if (action == "create") { if (pending == null) pending = Guid.NewGuid().ToString("D");
              response = await api.Call("invites", new { action, requestId = pending });
            } else {
              response = await api.Call("invites", new { action, id = selected.Id });
            }
            Invite fresh = new Invite(response);
            if (action == "create") pending = null;
            // Matches by Id: a known invite is replaced in place, and a new one is inserted at the
            // top.
            int index = entries.FindIndex(item => object.Equals(item.Id, fresh.Id)); if (index < 0) entries.Insert(0, fresh); else entries[index] = fresh; selected = fresh;
            message = action == "create" && fresh.Active ? "已生成，可复制后发给受邀人。" : "邀请码" + fresh.State + "。";
          }
        } catch (Failure ex) { if (!ex.Uncertain && action == "create") pending = null; if (ex.Status == 401 || ex.Status == 403 || action == "list") { canIssue = false; entries.Clear(); } warn = true; message = ex.Uncertain && action == "create" ? "生成结果待确认，重试将核对同一次请求。" : ex.Uncertain && action == "revoke" ? "撤销结果待确认，请刷新。" : ex.Message; }
        finally {
          // Binds a fresh array so the grid sees a new source, then selects the previous invite by
          // Id, or else the first one.
          list.ItemsSource = entries.ToArray();
          list.SelectedItem = entries.FirstOrDefault(item => selected != null && object.Equals(item.Id, selected.Id)) ?? entries.FirstOrDefault();
          if (list.SelectedItem != null) list.ScrollIntoView(list.SelectedItem);
          // ResetButtons writes the default notice first, then any message from this request
          // replaces it.
          busy = false; ResetButtons(); if (message.Length > 0) Tell(message, warn);
        }
      }
      /// <summary>
      /// Wraps one reply row. The constructor throws Failure on incomplete data, which Update
      /// catches and shows.
      /// </summary>
      private sealed class Invite {
        internal readonly object Id; internal readonly bool Active;
        public string Code { get; private set; } public string State { get; private set; } public string Created { get; private set; } public string Expires { get; private set; }
        internal Invite(object row) {
          Id = J.Get(row, "id"); Created = J.Time(J.Text(row, "createdAt")); Expires = J.Time(J.Text(row, "expiresAt"));
          string status = J.Text(row, "status"); Active = status == "active"; State = Active ? "可使用" : status == "used" ? "已使用" : status == "revoked" ? "已撤销" : status == "expired" ? "已过期" : "不可用";
          Code = J.Text(row, "code");
          // Rejects a missing Id or a time of "—". Active invites must match five groups of four
          // uppercase letters or digits joined by hyphens, such as ABCD-1234-EFGH-5678-WXYZ.
          if (Id == null || Created == "—" || Expires == "—" || (Active && !System.Text.RegularExpressions.Regex.IsMatch(Code, @"\A[A-Z0-9]{4}(?:-[A-Z0-9]{4}){4}\z"))) throw new Failure("邀请码数据不完整，请刷新。");
        }
      }
    }
  }
}
