/*
 * Loads a product photo for the desk and runs the dialog in which a scanned code is checked
 * against, or assigned to, a product name and pack size with a quantity. ShowPicture asks Picture
 * for a decoded, frozen bitmap and drops it if the page stopped being ready or a newer request
 * replaced it while it loaded. Ask works out from the scan data and the ticket mode whether the
 * user must pick a product. It fetches the shared catalog once if needed, builds the dialog, and
 * returns a Choice only when Confirm passes its checks. Skipping or closing the dialog returns
 * null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using WF = System.Windows.Forms;
using ZXing;

namespace Aldalix {
    sealed partial class Desk : View {
        private async void ShowPicture(string name, int request) {
            System.Windows.Controls.Image pic = V<System.Windows.Controls.Image>("Photo");
            pic.Source = null;
            Show("PhotoHint", true);
            // An empty name shows the no-picture hint at once, without any server call.
            if (name.Length == 0) { T("PhotoHint").Text = "暂无图片"; return; }
            T("PhotoHint").Text = "正在载图";
            BitmapImage image = await Picture(name);
            // Only the call whose request number still equals paint after the await may set the
            // image, so an older slow load cannot overwrite a newer one.
            if (!ready || request != paint) return;
            pic.Source = image;
            // The hint stays visible only when loading produced no image, and the no-picture text
            // set here is what it then shows.
            Show("PhotoHint", image == null);
            T("PhotoHint").Text = "暂无图片";
        }
        /// <summary>
        /// Returns null both when the server gives no data and when the call or the decoding
        /// throws, so callers treat every failure as a missing picture.
        /// </summary>
        private async Task<BitmapImage> Picture(string name) {
            try {
                byte[] data = await api.Photo(name);
                if (data == null) return null;
                using (MemoryStream stream = new MemoryStream(data)) {
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad makes the bitmap read all its bytes during EndInit, which is why the
                    // stream can be disposed when the using block ends; Freeze lets the image be
                    // used from other threads.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    // Only the width is set, so the decoder scales the height to keep the aspect
                    // ratio.
                    image.DecodePixelWidth = 340;
                    image.EndInit(); image.Freeze();
                    return image;
                }
            } catch (Exception) { return null; }
        }

        private async Task<Choice> Ask(Ticket ticket, object data, string current,
            bool duplicate, int batchCount, Window owner) {
            // A positive batchCount means the dialog assigns one product to a group of blank
            // labels rather than checking a single scan.
            bool labelBatch = batchCount > 0;
            string match = J.Text(J.Get(data, "match"), "level");
            bool label = labelBatch || match == "label" || match == "unassigned";
            bool inbound = ticket.Mode == "in";
            long stock = J.Num(data, "stock");
            // The picker appears only for inbound tickets. In label cases it appears whenever
            // match is not exactly "label"; otherwise it appears when nothing is assigned yet or
            // stock is zero. Example: inbound with match "unassigned" gives true; inbound with
            // current set and stock 5 gives false.
            bool choose = inbound && (label ? match != "label"
                : current.Length == 0 || stock == 0);
            string[] zoneNames = J.Rows(J.Get(J.Get(data, "match"), "names"))
                .OfType<string>().ToArray();
            // catalog is a field kept across calls, so it is fetched at most once. Each Failure
            // goes to Retry, and a refusal cancels the dialog with null.
            if (choose && catalog == null) {
                for (; ; ) {
                    try { catalog = J.Rows(J.Get(await api.Call("catalog", null), "items")); break; } catch (Failure e) {
                        if (!Retry(e.Message, false)) return null;
                    }
                }
            }
            // If the owner window is no longer visible, no dialog opens and null is returned.
            StackPanel body = new StackPanel(); if (!owner.IsVisible) return null;
            Window win = Dialog(labelBatch ? "空白标签选品" : "核对" + J.Dir(ticket.Mode),
                body, 575);
            win.Owner = owner;
            // Precedence is batch, then duplicate, then an empty current value, then the plain
            // check wording.
            string prompt = labelBatch ? "为 " + batchCount + " 张空白标签选品"
                : duplicate ? "重复扫码，请先核对"
                    : current == "" ? "选择实物的品种和包装" : "核对" + J.Dir(ticket.Mode);
            TextBlock title = Label(prompt, 20, true);
            title.Margin = new Thickness(0, 0, 0, 10);
            if (duplicate) title.Foreground = Tone("Bad");
            body.Children.Add(title);
            string summary = labelBatch ? "仅对本组空白标签应用同一品规。混有不同品规时，请分组扫码。"
                : match == "unassigned" ? "空白标签 · 确认入库后绑定品规，每码 1 件。"
                    : "库存  " + stock + " 件" +
                    (ticket.Order == "" ? "" : "      订单  " + ticket.Order);
            TextBlock info = Label(summary, 13, true);
            info.Margin = new Thickness(0);
            body.Children.Add(new Border {
                Background = duplicate ? Color("#FFF0F1") : Tone("FieldBg"), CornerRadius = new CornerRadius(7),
                Padding = new Thickness(12, 10, 12, 10), Child = info, Margin = new Thickness(0, 0, 0, 8)
            });
            if (duplicate) { object previous = J.Get(data, "previousScan");
                body.Children.Add(Label("上次扫码   " + J.Time(J.Text(previous, "time")) + "    " + J.Place(previous), 14, false)); }
            TextBlock chosen = Label(J.Or(current, ""), 16, true);
            chosen.Foreground = Tone("Mint"); chosen.Margin = new Thickness(0, 9, 0, 10);
            // name holds the selection that Confirm returns, usually as "product · pack". It
            // starts as the existing assignment and the handlers below overwrite it.
            string name = current;
            CheckBox remember = new CheckBox {
                Content = "本账号记住这项品规对应关系", Margin = new Thickness(0, 8, 0, 6)
            };
            CheckBox repeated = new CheckBox {
                Content = "已核实实物和数量，仍要登记本次" + J.Dir(ticket.Mode),
                Margin = new Thickness(0, 8, 0, 6)
            };
            if (choose) {
                Func<object, bool> exactCase = x => J.Text(x, "caseBarcode") == ticket.Raw;
                Func<object, bool> exactCarton = x => J.Text(x, "cartonBarcode") == ticket.Raw;
                Action filter = null;
                // The zone list is shown only when match names holds more than one entry. Picking
                // one takes the name as it is, without a pack suffix.
                if (zoneNames.Length > 1) {
                    body.Children.Add(Label("同一码段有多个品种，选中相符的规格或搜索品种库。", 14, false));
                    ComboBox zone = new ComboBox {
                        ItemsSource = zoneNames, Margin = new Thickness(0, 0, 0, 8)
                    };
                    body.Children.Add(zone);
                    zone.SelectionChanged += delegate {
                        if (zone.SelectedItem != null) chosen.Text = name = (string)zone.SelectedItem;
                    };
                }
                TextBox search = new TextBox {
                    Name = "ProductSearch", ToolTip = "搜索商品名称、品牌或条码"
                };
                win.ContentRendered += delegate { search.Focus(); };
                ComboBox pack = new ComboBox {
                    Name = "PackChoice", Width = 95,
                    ItemsSource = new[] { "小包", "整条", "整件" }, Margin = new Thickness(8, 0, 0, 0)
                };
                // Pack index 0, 1 and 2 refer to the three ItemsSource entries. A raw code
                // containing /AC3 preselects 2 and /AC2 preselects 1. An exact catalog
                // case-barcode match then forces 2, or a carton-barcode match forces 1.
                int preferred = ticket.Raw.IndexOf("/AC3", StringComparison.OrdinalIgnoreCase) >= 0 ? 2
                    : ticket.Raw.IndexOf("/AC2", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0;
                if (catalog.Any(exactCase)) preferred = 2;
                else if (catalog.Any(exactCarton)) preferred = 1;
                pack.SelectedIndex = preferred;
                body.Children.Add(Label("搜索品种、品牌或条码", 14, false));
                DockPanel searchLine = new DockPanel();
                DockPanel.SetDock(pack, Dock.Right);
                searchLine.Children.Add(pack);
                searchLine.Children.Add(search);
                body.Children.Add(searchLine);
                ListBox items = new ListBox {
                    Name = "ProductList", Height = 148, Margin = new Thickness(0, 8, 0, 6)
                };
                body.Children.Add(items);
                Button custom = ButtonOf("使用搜索框中的库外品名", false);
                body.Children.Add(custom);
                // Matches the trimmed query case-insensitively against the joined name, brand and
                // barcode fields and lists each product name once. An empty query matches every
                // item, since IndexOf of an empty string returns 0.
                filter = delegate {
                    string q = search.Text.Trim();
                    string[] found = catalog.Where(x => (J.Text(x, "name") + " " + J.Text(x, "brand") + " " +
                        J.Text(x, "caseBarcode") + " " + J.Text(x, "packBarcode") + " " +
                        J.Text(x, "cartonBarcode")).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                        .Select(x => J.Text(x, "name")).Distinct().ToArray();
                    items.ItemsSource = found;
                    custom.Visibility = found.Length == 0 && q.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                    // Any typed query, or any label case even with an empty query, clears the
                    // selection so a product must be picked from the list.
                    if (q.Length > 0 || label) { name = ""; chosen.Text = "请从搜索结果选择实物品种"; }
                    // A 13-character query equal to a catalog case barcode switches the pack to
                    // the third option.
                    if (q.Length == 13 && catalog.Any(x => J.Text(x, "caseBarcode") == q)) pack.SelectedIndex = 2;
                };
                search.TextChanged += delegate { filter(); };
                items.SelectionChanged += delegate {
                    if (items.SelectedItem != null)
                        chosen.Text = name = items.SelectedItem + " · " + pack.SelectedItem;
                };
                // Only a trailing pack suffix is replaced, so changing the pack relabels the
                // chosen name. A zone name without a suffix simply gets one appended.
                pack.SelectionChanged += delegate {
                    if (name.Length > 0)
                        chosen.Text = name = Regex.Replace(name, @"\s*·\s*(小包|整条|整件)$", "") + " · " + pack.SelectedItem;
                };
                custom.Click += delegate {
                    if (search.Text.Trim().Length > 80) {
                        Program.Inform(win, "库外品名应在 80 字以内。");
                        return;
                    }
                    chosen.Text = name = search.Text.Trim() + " · " + pack.SelectedItem;
                };
                // Runs once so the list is filled before typing starts; in label cases this also
                // clears the initial name.
                filter();
            }
            body.Children.Add(chosen);
            TextBox amount = new TextBox {
                Text = "1", MaxLength = 9, VerticalContentAlignment = VerticalAlignment.Center
            };
            DockPanel amountLine = new DockPanel {
                Margin = new Thickness(0, 0, 0, 4)
            };
            TextBlock amountLabel = Label("本次件数", 14, true);
            amountLabel.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(amountLabel, Dock.Left);
            amountLine.Children.Add(amountLabel);
            amount.Width = 92; amount.Margin = new Thickness(13, 0, 12, 0);
            DockPanel.SetDock(amount, Dock.Left);
            amountLine.Children.Add(amount);
            TextBlock advice = Label("单件追溯请使用唯一码，每码登记 1 件。", 13, false);
            advice.VerticalAlignment = VerticalAlignment.Center;
            advice.Foreground = Tone("Muted");
            amountLine.Children.Add(advice);
            // More than one item per code only turns the hint red as a warning; the value is
            // validated in Confirm.
            amount.TextChanged += delegate {
                int value; bool heavy = int.TryParse(amount.Text, out value) && value > 1;
                advice.Foreground = Tone(heavy ? "Bad" : "Muted");
                advice.Text = heavy ? "同码多件，退货时无法区分每件实物。" : "单件追溯请使用唯一码，每码登记 1 件。";
            };
            if (!labelBatch) body.Children.Add(amountLine);
            // Label cases keep the amount at 1, which Confirm also requires.
            if (label) amount.IsEnabled = false;
            // The remember option is offered only when the picker is shown and the raw code
            // matches this exact pattern.
            if (choose && Regex.IsMatch(ticket.Raw, @"^(?i:https://y2wm\.cn)/99\.1000\.1/AC[123][0-4][0-9]{5}[0-9a-zA-Z]{24,70}$"))
                body.Children.Add(remember);
            if (duplicate) body.Children.Add(repeated);
            StackPanel actions = new StackPanel {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right
            };
            Button confirm = ButtonOf(labelBatch ? "应用并重新核对" : "确认" + J.Dir(ticket.Mode), true);
            confirm.Name = "ConfirmProduct";
            // IsCancel lets Escape close the dialog, leaving result null.
            Button skip = ButtonOf(labelBatch ? "取消" : "跳过本件", false); skip.IsCancel = true;
            actions.Children.Add(confirm); actions.Children.Add(skip); body.Children.Add(actions);
            Choice result = null;
            confirm.Click += delegate {
                if (string.IsNullOrWhiteSpace(name)) {
                    Program.Inform(win, "请先选定商品品规。");
                    return;
                }
                int value;
                // Rejects non-numbers and non-positive values, outbound amounts above stock, and
                // any amount other than 1 in label cases. Example: outbound with stock 3 and
                // amount 4 is refused.
                if (!int.TryParse(amount.Text, out value) || value <= 0 ||
                    (!inbound && value > stock) || (label && value != 1)) {
                    Program.Inform(win, "请输入有效的正整数，出库不能超过库存。");
                    return;
                }
                if (duplicate) {
                    if (repeated.IsChecked != true) {
                        Program.Inform(win, "核对实物后再勾选重复登记。");
                        return;
                    }
                }
                // Setting DialogResult to true closes the window, so ShowDialog returns and this
                // result is handed back.
                result = new Choice { Name = name, Quantity = value,
                    Remember = remember.IsChecked == true };
                win.DialogResult = true;
            };
            win.ShowDialog(); return result;
        }
    }
}
