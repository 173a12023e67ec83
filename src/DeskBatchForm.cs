/*
 * Builds the batch summary dialog for a set of scanned codes and shows it modally, returning
 * whether it closed with a true dialog result. BatchSummary derives the counts (actionable,
 * duplicate, ready, varieties), builds a header, a bottom button bar and a body grid, and stores
 * the controls that other handlers use in shared fields such as window, menu, accept, amount,
 * difference, lookup, detailRows, scroll and focus. When photo positions exist, Diagram draws one
 * clickable marker per position over the preview image and passes clicks back through the select
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Aldalix
{
    sealed partial class Desk : View
    {
        /// <summary>
        /// The open batch summary and the controls its handlers read; BatchSummary sets them anew
        /// for each dialog.
        /// </summary>
        Window window;
        DockPanel root;
        ContextMenu menu;
        Button accept;
        TextBox amount;
        TextBlock difference, focus;
        Dictionary<int, Expander> lookup;
        Dictionary<int, TextBlock> detailRows;
        ScrollViewer scroll;

        /// <summary>
        /// Bookable, booked or matching the order; every other status needs a check.
        /// </summary>
        static bool Good(string status) => status == "ready" || status == "recorded" || status == "matched";

        string GroupStatus(string status)
        {
            switch (status)
            {
                case "ready": return "可" + J.Dir(mode);
                case "recorded": return "已" + J.Dir(mode);
                case "matched": return "原单一致";
                case "duplicate": return "重复扫码";
                case "nostock": return "无库存，未出库";
                case "unassigned": return "空白标签待选品";
                case "invalidlabel": return "标签无效或不属于本账号";
                case "mismatch": return "原订单与码不匹配";
                case "notfound": return "未查到该码出库";
                default: return Scan.Alert(status);
            }
        }

        /// <summary>
        /// The AI review payload of one batch: kinds and counts only, with the list numbers of the
        /// codes of each kind, never a code or a name. Null when every code passed and no photo
        /// position repeats a code.
        /// </summary>
        Func<object> BatchRequest(string mode, string[] codes, string[] statuses, BatchPhoto.Anchor[] positions)
        {
            var issues = Enumerable.Range(0, codes.Length).Where(i => !Good(statuses[i])).GroupBy(i => statuses[i])
                .Select(g => new { kind = g.Key, count = g.Count(), numbers = g.Select(i => i + 1).ToArray() }).ToArray();
            int repeated = positions == null ? 0 : positions.Length - positions.Select(point => point.Text).Distinct(StringComparer.Ordinal).Count();
            if (issues.Length == 0 && repeated == 0) return null;
            return () => new { kind = "batch", mode, codes = codes.Length, issues, repeated, consent = true };
        }

        /// <summary>
        /// The summary's review button opens the assistant over the summary with the batch payload.
        /// </summary>
        sealed class ReviewButton
        {
            readonly Desk desk;
            internal Func<object> request;
            internal ReviewButton(Desk owner) { desk = owner; }
            internal void Click(object sender, RoutedEventArgs args)
            {
                new AiDialog(desk.window, desk.api.Call, "batch", request).W.ShowDialog();
            }
        }

        /// <summary>
        /// Draws at most 760 wide, keeping the preview's aspect ratio and falling back to 1.5
        /// without an image; for a 1600×1200 preview the width is min(760, 826.7) = 760 and the
        /// height is 570. Only the first position holding a given code counts, and later ones with
        /// the same text are drawn as duplicates.
        /// </summary>
        FrameworkElement Diagram(string[] codes, object[] rows, string[] statuses, Action<int, bool> select)
        {
            var preview = positions[0].Preview;
            double aspect = preview == null ? 1.5 : (double)preview.PixelWidth / preview.PixelHeight;
            double width = Math.Min(760, 620 * aspect);
            double height = width / aspect;
            var canvas = new Canvas { Width = width, Height = height, Background = Tone("Rail") };
            if (preview != null)
                canvas.Children.Add(new Image { Source = preview, Width = width, Height = height, Stretch = Stretch.Fill, Opacity = 0.82 });
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var point in positions)
            {
                // Positions whose text is not among the listed codes get no marker. Markers share
                // the first matching row index, so duplicates show the same number.
                int index = Array.IndexOf(codes, point.Text);
                if (index < 0) continue;
                // HashSet.Add returns false for text already seen, so the second and later
                // positions with the same code become duplicates and are never treated as good.
                bool duplicate = !seen.Add(point.Text);
                bool good = !duplicate && Good(statuses[index]);
                var color = Color(good ? "#73F1D2" : "#FF8585");
                string code = J.Or(J.Text(rows[index], "name"), "品种待确认");
                string groupStatus = duplicate ? "同码位置，未计入" : GroupStatus(statuses[index]);
                // Span values are scaled by the canvas size just like X and Y, with a 19-pixel
                // floor.
                double size = Math.Max(19, Math.Max(point.SpanX * width, point.SpanY * height));
                // Badges shrink as the photo gets crowded: 36 for up to 18 positions, 27 up to 45,
                // and 20 beyond that.
                double badge = positions.Length > 45 ? 20 : positions.Length > 18 ? 27 : 36;
                // A zero SpanX means no span is known, so the box is sized from the badge instead;
                // with 30 positions that gives 27 + 20 = 47.
                if (point.SpanX == 0) size = badge + 20;
                // The box is capped at the shorter canvas side, never below 18. The badge is then
                // kept no larger than the box.
                size = Math.Min(size, Math.Max(18, Math.Min(width, height)));
                badge = Math.Min(badge, size);
                // The suffix is the canvas child count at this moment, which includes the
                // background image when one exists, so names stay unique but do not equal the code
                // index.
                var marker = new Grid { Name = "Mark" + canvas.Children.Count, Width = size, Height = size, Background = Brushes.Transparent, Cursor = Cursors.Hand, ToolTip = "第 " + (index + 1) + " 码   " + code + "   " + groupStatus };
                for (int corner = 0; corner < 4; corner++)
                {
                    // The two low bits pick the corner: 0 top-left, 1 top-right, 2 bottom-left, 3
                    // bottom-right. The border thickness then draws only the two outer edges,
                    // forming an L-shaped bracket.
                    bool right = (corner & 1) == 1, bottom = (corner & 2) == 2;
                    double cornerSize = size * 0.235;
                    var mark = new Border
                    {
                        Width = cornerSize,
                        Height = cornerSize,
                        BorderBrush = color,
                        HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                        VerticalAlignment = bottom ? VerticalAlignment.Bottom : VerticalAlignment.Top,
                        BorderThickness = new Thickness(right ? 0 : 3, bottom ? 0 : 3, right ? 3 : 0, bottom ? 3 : 0)
                    };
                    // Shadows are only added for 32 or fewer positions, which limits how many
                    // effects get rendered.
                    if (positions.Length <= 32)
                        mark.Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 4, ShadowDepth = 0 };
                    marker.Children.Add(mark);
                }
                // Three-digit numbers (index above 98, so label 100 and up) get a smaller font
                // ratio so they fit. A 36-pixel badge gives size 19 for short labels and 16 for
                // long ones.
                var labelNote = Note((index + 1).ToString(), "#081D21", (int)(badge * (index > 98 ? 0.46 : 0.55)), true);
                labelNote.VerticalAlignment = VerticalAlignment.Center;
                labelNote.HorizontalAlignment = HorizontalAlignment.Center;
                var number = new Border
                {
                    Background = color,
                    Width = badge,
                    Height = badge,
                    CornerRadius = new CornerRadius(badge / 2),
                    BorderThickness = new Thickness(1.5),
                    BorderBrush = Color("#0C1619"),
                    Child = labelNote
                };
                marker.Children.Add(number);
                // The closure captures this position's row index and its duplicate flag, so
                // clicking a duplicate marker reports it as a duplicate.
                marker.MouseLeftButtonDown += (_, __) => select(index, duplicate);
                // X and Y are fractions of the image, so the marker is centred on the code by
                // subtracting half its size.
                Canvas.SetLeft(marker, point.X * width - size / 2);
                Canvas.SetTop(marker, point.Y * height - size / 2);
                canvas.Children.Add(marker);
            }
            // The Viewbox scales the fixed-size canvas uniformly to the available space, so marker
            // positions stay aligned with the image.
            return new Viewbox { Stretch = Stretch.Uniform, Child = canvas, Margin = new Thickness(12), ClipToBounds = true };
        }

        bool BatchSummary(object[] rows, string[] codes, string[] statuses, string order,
            bool confirmed, int labelCount, Func<Window, System.Threading.Tasks.Task<bool>> selectLabels)
        {
            bool check = mode == "check";
            bool photo = positions != null && positions.Length > 0;
            // Statuses judged Good are the ones counted as bookable, or as matching in check mode.
            int actionable = statuses.Count(Good);
            // With a photo, every detected position counts as a physical code, so repeated scans
            // of one code raise this above codes.Length. For example, 12 positions and 10 codes
            // give 2 duplicates.
            int physical = photo ? positions.Length : codes.Length;
            int duplicateCount = Math.Max(0, physical - codes.Length);
            int ready = rows.Count(row => J.Text(row, "status") == "ready");
            // Recording is offered only before confirmation, outside check mode, and when at least
            // one row has status "ready".
            bool canRecord = !confirmed && !check && ready > 0;
            string title = check ? "批量核验" : confirmed ? "批量" + J.Dir(mode) + "结果" : "批量" + J.Dir(mode) + "预览";
            // Rows are grouped by status and name. Good groups come first, and since LINQ ordering
            // is stable, groups keep their first-appearance order within each half.
            var groups = rows.Select((row, index) => new { Row = row, Index = index, Status = statuses[index], Name = J.Text(row, "name") })
                .GroupBy(x => new { x.Status, x.Name })
                .OrderByDescending(x => Good(x.Key.Status)).ToList();
            // A variety is the part of the name before the first " · ", so "A · 10" and "A · 20"
            // count as one, and empty names are not counted.
            int varieties = rows.Select(row => J.Text(row, "name").Split(new[] { " · " }, StringSplitOptions.None)[0])
                .Where(name => name.Length != 0).Distinct().Count();

            // Each size is clamped to the work area, so the window never opens larger than the
            // screen. The photo layout asks for more width.
            window = new Window
            {
                Title = title, Owner = W, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                FontFamily = W.FontFamily, FontSize = 14, Background = Tone("Night"), Foreground = Color("#10263B"), UseLayoutRounding = true,
                Width = Math.Min(photo ? 1200 : 820, SystemParameters.WorkArea.Width),
                Height = Math.Min(765, SystemParameters.WorkArea.Height),
                MinWidth = Math.Min(photo ? 840 : 730, SystemParameters.WorkArea.Width),
                MinHeight = Math.Min(490, SystemParameters.WorkArea.Height)
            };
            // The order of adding children matters: header docked top, buttons docked bottom, then
            // the body last so it fills the remaining space.
            root = new DockPanel();
            window.Content = new Border { Padding = new Thickness(22, 17, 22, 18), Child = root };
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 15) };
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);
            // Right-docked header items are added right to left, so the review button sits at the
            // far right and the export button next to it.
            if (canManage)
            {
                var review = new ReviewButton(this) { request = BatchRequest(mode, codes, statuses, positions) };
                var button = ButtonOf("复核本批", false);
                button.Name = "BatchReview";
                // BatchRequest yields null when there is nothing to review. ShowOnDisabled keeps
                // the tooltip that explains why visible on the disabled button.
                button.IsEnabled = review.request != null;
                button.Foreground = Tone("Mint");
                button.VerticalAlignment = VerticalAlignment.Center;
                button.Margin = new Thickness(14, 0, 0, 0);
                button.ToolTip = review.request == null ? "本批没有异常或额外同码位置，无需调用 AI。" : "查看本批异常的发送范围和费用提示，确认后才请求 DeepSeek。";
                ToolTipService.SetShowOnDisabled(button, true);
                button.Click += review.Click;
                DockPanel.SetDock(button, Dock.Right);
                header.Children.Add(button);
            }
            var export = ButtonOf("导出 ▾", false);
            export.Name = "BatchExport";
            export.VerticalAlignment = VerticalAlignment.Center;
            export.Margin = new Thickness(10, 0, 0, 0);
            // The context menu is opened by the button click rather than a right-click, and it is
            // placed under the export button.
            menu = new ContextMenu { PlacementTarget = export, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            foreach (bool onlyIssues in new[] { false, true })
            {
                var item = new MenuItem { Header = onlyIssues ? "仅导出异常和重码" : "导出全部清单", ToolTip = "默认 Excel，可在保存类型中切换为 CSV" };
                // Each iteration gets its own onlyIssues variable, so the two items export the
                // full list and only issues respectively.
                item.Click += (_, __) => Export(onlyIssues);
                menu.Items.Add(item);
            }
            export.Click += (_, __) => menu.IsOpen = true;
            DockPanel.SetDock(export, Dock.Right);
            header.Children.Add(export);
            // Incoming batches always show the customer. Other modes show the order only when one
            // is given.
            if (order.Length > 0 || mode == "in")
            {
                var orderText = Note(mode == "in" ? "客户 " + Receipt.CustomerName : "订单 " + order, "#566D82", 13);
                orderText.VerticalAlignment = VerticalAlignment.Center;
                orderText.MaxWidth = 210;
                orderText.TextWrapping = TextWrapping.NoWrap;
                orderText.TextTrimming = TextTrimming.CharacterEllipsis;
                // The long text is trimmed with an ellipsis at 210 pixels, so the full value is
                // kept in the tooltip.
                orderText.ToolTip = orderText.Text;
                DockPanel.SetDock(orderText, Dock.Right);
                header.Children.Add(orderText);
            }

            var titles = new StackPanel();
            titles.Children.Add(Note(title, "#10263B", 23, true));
            var count = Note((photo ? physical + " 个码位   ·   " : "") + rows.Length + " 个不同原码   ·   " + varieties + " 个已识别品种", "#566D82", 14);
            count.Name = "BatchCount";
            count.Margin = new Thickness(0, 5, 0, 0);
            titles.Children.Add(count);
            header.Children.Add(titles);

            var buttons = new DockPanel { Margin = new Thickness(0, 16, 0, 0) };
            DockPanel.SetDock(buttons, Dock.Bottom);
            root.Children.Add(buttons);
            var buttonSide = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(buttonSide, Dock.Right);
            buttons.Children.Add(buttonSide);
            // The close button takes the primary style only when there is no record action.
            // IsCancel lets Escape close the dialog.
            var cancel = ButtonOf(confirmed || check ? "完成" : "取消并重扫", !canRecord);
            cancel.IsCancel = true;
            cancel.Name = "BatchClose";
            cancel.Height = 43;
            cancel.MinWidth = 110;
            cancel.Margin = new Thickness(0);
            buttonSide.Children.Add(cancel);
            if (canRecord)
            {
                accept = ButtonOf("确认" + J.Dir(mode) + " " + ready + " 件", true);
                accept.Name = "BatchAccept";
                accept.Margin = new Thickness(10, 0, 0, 0);
                accept.Height = 43;
                accept.MinWidth = 144;
                buttonSide.Children.Add(accept);
                var quantityLabel = Note("实物件数（可不填）", "#10263B", 14);
                quantityLabel.VerticalAlignment = VerticalAlignment.Center;
                DockPanel.SetDock(quantityLabel, Dock.Left);
                buttons.Children.Add(quantityLabel);
                // The optional physical count is limited to four characters. SetDifference reacts
                // to every edit, and RecordReady handles the confirm click.
                amount = new TextBox { Name = "BatchAmount", Width = 78, MaxLength = 4, Margin = new Thickness(6, 0, 12, 0) };
                DockPanel.SetDock(amount, Dock.Left);
                buttons.Children.Add(amount);
                difference = Note("", "#566D82", 14, true);
                difference.VerticalAlignment = VerticalAlignment.Center;
                buttons.Children.Add(difference);
                amount.TextChanged += SetDifference;
                accept.Click += RecordReady;
            }
            else
            {
                // Hints are checked in order: check mode first, then confirmed results, then
                // unassigned blank labels, and otherwise a general "nothing to record".
                string hint = check ? "只核对原单记录，库存不变。请另查实物与封签。"
                    : confirmed ? "已按服务器回执统计，红色项目未登记。"
                    : statuses.Contains("unassigned") ? "请先为空白标签选择品规，不同品规请分组扫码。"
                    : "没有可登记的商品，请逐件复核。";
                var hintNote = Note(hint, "#566D82", 14);
                hintNote.VerticalAlignment = VerticalAlignment.Center;
                buttons.Children.Add(hintNote);
            }

            var body = new Grid();
            // Without a photo the first column has zero star width and collapses, leaving the list
            // column the full width.
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(photo ? 1 : 0, GridUnitType.Star) });
            body.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(photo ? 0.66 : 1, GridUnitType.Star),
                MinWidth = Math.Min(342, window.Width * 0.48)
            });
            root.Children.Add(body);
            var side = new DockPanel();
            var panel = new Border
            {
                Background = Tone("Surface"), BorderBrush = Tone("Line"), BorderThickness = new Thickness(1),
                Padding = new Thickness(17, 15, 15, 13), CornerRadius = new CornerRadius(8),
                Child = side
            };
            Grid.SetColumn(panel, 1);
            body.Children.Add(panel);
            var summary = new StackPanel();
            DockPanel.SetDock(summary, Dock.Top);
            side.Children.Add(summary);
            var stats = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Margin = new Thickness(0, 0, 0, 12) };
            summary.Children.Add(stats);
            stats.Children.Add(Note((check ? "原单一致" : confirmed ? "已" + J.Dir(mode) : "可" + J.Dir(mode)) + " " + actionable + (check ? " 码" : " 件"), "#087455", 18, true));
            // Anything not actionable plus the extra duplicate positions counts as needing a
            // check. For example, 10 rows, 7 good and 2 duplicates give 5.
            int pendingCount = rows.Length - actionable + duplicateCount;
            stats.Children.Add(Note((confirmed ? "未登记" : "需核对") + " " + pendingCount + " 件",
                pendingCount == 0 ? "#566D82" : "#BE313B", 19, true));
            if (duplicateCount != 0)
            {
                var duplicateHint = Note("另有 " + duplicateCount + " 个同码位置，已标红，不重复登记。", "#BE313B", 13);
                duplicateHint.Margin = new Thickness(0, 0, 0, 10);
                summary.Children.Add(duplicateHint);
            }
            // Label choice is only offered for unconfirmed incoming batches that contain labels.
            // The button is emphasised while some statuses are still "unassigned".
            if (!confirmed && mode == "in" && labelCount > 0)
            {
                bool assigned = !statuses.Contains("unassigned");
                var choose = ButtonOf(assigned ? "重选 " + labelCount + " 张标签的品规" : "为 " + labelCount + " 张空白标签选品", !assigned);
                choose.Name = "ChooseLabels";
                choose.Margin = new Thickness(0, 0, 0, 10);
                summary.Children.Add(choose);
                choose.Click += async (_, __) =>
                {
                    // The maximized state is read before the selection window opens and restored
                    // only when selectLabels reports true.
                    bool wasMaximized = window.WindowState == WindowState.Maximized;
                    if (await selectLabels(window) && wasMaximized) window.WindowState = WindowState.Maximized;
                };
            }
            summary.Children.Add(Note("品种与包装", "#566D82", 13));
            var list = new StackPanel();
            scroll = new ScrollViewer { Name = "BatchList", VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = list, Margin = new Thickness(0, 6, 0, 0) };
            side.Children.Add(scroll);
            // Both maps are rebuilt on each call and keyed by row index. Each row belongs to
            // exactly one group, so Add never meets a repeated key here.
            lookup = new Dictionary<int, Expander>();
            detailRows = new Dictionary<int, TextBlock>();
            foreach (var group in groups)
            {
                bool good = Good(group.Key.Status);
                var top = new DockPanel { Margin = new Thickness(0, 0, 0, 5) };
                var right = Note(GroupStatus(group.Key.Status) + "  × " + group.Count(), good ? "#087455" : "#BE313B", 14, true);
                // Invalid-label groups get a wider status column when there is no photo to share
                // the width. Check mode uses a slightly wider column than the default.
                right.MaxWidth = group.Key.Status == "invalidlabel" && !photo ? 230 : check ? 154 : 144;
                right.Margin = new Thickness(8, 1, 0, 0);
                DockPanel.SetDock(right, Dock.Right);
                top.Children.Add(right);
                top.Children.Add(Note(group.Key.Name, "#10263B", 15, true));
                var details = new StackPanel();
                details.Children.Add(top);
                if (photo)
                {
                    // For each row in the group, every position beyond the first that shares its
                    // code counts once. A code seen at 3 positions adds 2.
                    int duplicate = group.Sum(x => Math.Max(0, positions.Count(point => point.Text == codes[x.Index]) - 1));
                    if (duplicate > 0) details.Children.Add(Note("另有 " + duplicate + " 个同码位置未计入", "#BE313B", 13));
                }
                var codesPanel = new StackPanel();
                foreach (var item in group)
                {
                    var previous = J.Get(item.Row, "previousScan");
                    string at = J.Text(item.Row, "time");
                    // Each line shows the code number, the previous scan's time and place if there
                    // is one, and, when the row has a time, a second line labelled as the outbound
                    // time in check mode or the booking time otherwise.
                    var line = Note("第 " + (item.Index + 1) + " 码    " + (previous == null ? "尚无上次扫码" : "上次 " + J.Time(J.Text(previous, "time")) + "   " + J.Place(previous)) + (at.Length == 0 ? "" : "\n" + (check ? "出库时间   " : "登记时间   ") + J.Time(at)), "#566D82", 13);
                    line.Margin = new Thickness(0, 7, 0, 3);
                    codesPanel.Children.Add(line);
                    detailRows.Add(item.Index, line);
                }
                var expander = new Expander
                {
                    Header = "编号、扫码时间与地点", Content = codesPanel, Foreground = Color("#566D82"),
                    FontSize = 13, Margin = new Thickness(0, 4, 0, 0)
                };
                details.Children.Add(expander);
                // Every row in the group maps to the same expander, so a handler can open the
                // right group from a marker's row index.
                foreach (var item in group) lookup.Add(item.Index, expander);
                list.Children.Add(new Border
                {
                    BorderBrush = Color("#DFE7EF"), BorderThickness = new Thickness(0, 1, 0, 0),
                    Padding = new Thickness(0, 11, 7, 11), Child = details
                });
            }
            if (photo)
            {
                var photoPanel = new DockPanel();
                var stage = new Border
                {
                    Background = Tone("Rail"), CornerRadius = new CornerRadius(8), Child = photoPanel,
                    Margin = new Thickness(0, 0, 15, 0)
                };
                // No column is set, so the stage falls into column 0, the star column sized for
                // the photo.
                body.Children.Add(stage);
                // focus is a shared field, so the Preview callback passed to Diagram can update
                // this text after a marker is clicked.
                focus = Note("点选编号查看品规。未读到的码不在清单内。", "#E0EDFC", 14);
                focus.Name = "MarkerInfo";
                focus.Margin = new Thickness(14, 7, 14, 13);
                focus.MaxHeight = 44;
                focus.TextTrimming = TextTrimming.CharacterEllipsis;
                DockPanel.SetDock(focus, Dock.Bottom);
                photoPanel.Children.Add(focus);
                var photoLegend = new DockPanel { Margin = new Thickness(13, 12, 13, 0) };
                DockPanel.SetDock(photoLegend, Dock.Top);
                photoPanel.Children.Add(photoLegend);
                var readCount = new Border
                {
                    Background = Color("#1D405F"), CornerRadius = new CornerRadius(16), Padding = new Thickness(12, 5, 12, 5),
                    Child = Note("已读 " + physical + " 个码位", "#B7DEFF", 14, true)
                };
                DockPanel.SetDock(readCount, Dock.Left);
                photoLegend.Children.Add(readCount);
                var hint = Note("请对照实物数量", "#C2D3E3", 13);
                hint.VerticalAlignment = VerticalAlignment.Center;
                hint.HorizontalAlignment = HorizontalAlignment.Right;
                photoLegend.Children.Add(hint);
                // Added last, the diagram fills the space left between the legend at the top and
                // the info text at the bottom.
                photoPanel.Children.Add(Diagram(codes, rows, statuses, Preview));
            }
            // ShowDialog returns a nullable bool, so a false or null result both give false.
            return window.ShowDialog() == true;

            // Compares the typed physical count with the codes ready to record.
            void SetDifference(object sender, TextChangedEventArgs args)
            {
                string text = amount.Text.Trim();
                bool valid = int.TryParse(text, out int counted) && counted >= 0;
                int gap = counted - ready;
                difference.Text = text.Length == 0 ? "" : !valid ? "请输入件数" : gap == 0 ? "与可" + J.Dir(mode) + "件数一致" : "实物" + (gap > 0 ? "多 " + gap : "少 " + -gap) + " 件，请核对";
                difference.Foreground = Tone(valid && gap == 0 ? "Good" : "Bad");
            }

            void RecordReady(object sender, RoutedEventArgs args)
            {
                window.DialogResult = true;
            }

            // A marker click shows that code in the info line, opens its group and brings its
            // line into view once the group has been laid out.
            void Preview(int index, bool duplicate)
            {
                focus.Text = "第 " + (index + 1) + " 码   " + J.Or(J.Text(rows[index], "name"), "品种待确认") + "   " + (duplicate ? "同码位置，未计入" : GroupStatus(statuses[index]));
                lookup[index].IsExpanded = true;
                window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, (Action)(() => detailRows[index].BringIntoView()));
            }

            // Writes the batch list, or only its issues and repeated codes, through Csv.
            void Export(bool onlyIssues)
            {
                var table = new Csv(title.Replace("预览", "").Replace("结果", "") + "清单", "清单编号", "分类", "商品规格", "码位类型", "涉及件数", "本次记账件数");
                table.Protect(codes);
                for (int i = 0; i < codes.Length; i++)
                {
                    int seen = photo ? positions.Count(point => point.Text == codes[i]) : 1;
                    bool good = Good(statuses[i]);
                    if (onlyIssues && good && seen <= 1) continue;
                    table.Add((i + 1).ToString(), (good ? "绿色 · " : "红色 · ") + GroupStatus(statuses[i]), table.PublicText(J.Text(rows[i], "name")),
                        !photo ? "扫码枪" : seen > 1 ? "同码 " + seen + " 个位置" : "单一码位", Math.Max(1, seen).ToString(), (statuses[i] == "recorded" ? 1 : 0).ToString());
                }
                Program.Inform(window, table.Save(window));
            }
        }

        /// <summary>
        /// Opening a batch is allowed only while Busy() returns false.
        /// </summary>
        bool CanOpenBatch() => !Busy();
    }
}
