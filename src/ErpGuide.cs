/*
 * Runs a three-page wizard window: a preparation checklist, a table for picking a target name for
 * each local field, and a page that previews and saves a JSON template. The constructor builds the
 * checklist and mapping rows and wires every handler, then selects the first system so the reset
 * handler fills in the initial state. The shared `step` field records the visible page, and `Page`
 * is the only place that changes it. `Problem` is the single validation rule: `Page`, the Review
 * button and `Template` all call it, so an invalid mapping can never be exported or handed to the
 * review callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Aldalix
{
    internal sealed class ErpGuide : View
    {
        /// <summary>
        /// Copied to the clipboard and shown as a tooltip by the HelpLink button; the window never
        /// opens it itself.
        /// </summary>
        private const string Help = "https://helpnew.wsgjp.com/2488/8ef8/03c3b";

        private const string Platform = "https://ngpopen.wsgjp.com/#/";

        /// <summary>
        /// Index 0 is treated as the official system by the selection handler, so its order
        /// matters; `SelectedIndex` is also used to index this array directly.
        /// </summary>
        private static readonly string[] Systems = new[]
        {
            "管家婆云",
            "其他进销存 · 通用 API"
        };

        /// <summary>
        /// Parallel to `Tips`: entry i of each describes checklist item i, and `checks` takes its
        /// length from this array.
        /// </summary>
        private static readonly string[] Tasks = new[]
        {
            "版本与接口权限",
            "账套与同步范围",
            "商品与仓库对应",
            "记账与对账规则"
        };

        private static readonly string[] Tips = new[]
        {
            "向厂商确认版本、接口权限、单据类型与测试环境。",
            "由本店管理员确认目标账套、允许同步的账号和单据。",
            "核对仓库编号、商品编码和单位。条、包、件分开对应。",
            "指定一方负责扣库，约定重试、回执、改单和撤单流程。"
        };

        private readonly ComboBox system;

        private readonly ComboBox direction;

        /// <summary>
        /// The row order must match the value order returned by `Examples`, because examples are
        /// paired with fields by index.
        /// </summary>
        private readonly Field[] fields = new[]
        {
            new Field("业务行号", "externalId", "sourceLineId", "重试沿用同一编号"),
            new Field("仓库编号", "warehouse", "warehouseCode", "绑定目标仓库"),
            new Field("商品编码", "sku", "productCode", "区分品种与规格"),
            new Field("包装单位", "unit", "unitName", "不自动换算"),
            new Field("业务方向", "direction", "movementType", "入库 in，出库 out"),
            new Field("数量", "quantity", "qty", "按包装计正整数")
        };

        private readonly CheckBox[] checks = new CheckBox[Tasks.Length];

        /// <summary>
        /// The visible page, 0 to 2; set only in `Page`, which falls back from 2 to 1 when the
        /// mapping is invalid.
        /// </summary>
        private int step;

        internal ErpGuide(Window owner, Action<Window, Func<object>> review)
            : base(null, "ErpGuide")
        {
            W.Owner = owner;
            system = V<ComboBox>("SystemChoice");
            system.ItemsSource = Systems;
            direction = V<ComboBox>("Direction");
            direction.ItemsSource = new[] { "入库单示例", "出库单示例" };
            for (var i = 0; i < 3; i++)
            {
                // Copies the loop variable so each handler keeps its own page number; a C#
                // for-loop variable captured directly would be shared, and every button would see
                // its final value 3.
                var page = i;
                B("Step" + i).Click += (_, __) => Page(page);
            }

            for (var i = 0; i < checks.Length; i++)
            {
                var check = new CheckBox
                {
                    Name = "Review" + i,
                    Content = Tasks[i],
                    Margin = new Thickness(0, 14, 0, 4),
                    FontWeight = FontWeights.DemiBold
                };
                checks[i] = check;
                check.Checked += (_, __) => Progress();
                check.Unchecked += (_, __) => Progress();
                V<StackPanel>("Checklist").Children.Add(check);
                // Each checkbox is followed by its tip text, so the panel alternates checkbox and
                // tip.
                V<StackPanel>("Checklist").Children.Add(Cell(Tips[i], false));
            }

            B("HelpLink").Click += (_, __) => CopyLink(Help);
            B("PlatformLink").Click += (_, __) => CopyLink(Platform);
            B("HelpLink").ToolTip = Help;
            B("PlatformLink").ToolTip = Platform;
            var grid = V<Grid>("Fields");
            Row(grid, Cell("本地字段", true), Cell("示例目标字段", true), Cell("示例值", true), Cell("核对要点", true));
            foreach (var field in fields)
            {
                Row(grid, Cell(field.Title, true), field.Target, field.Example, Cell(field.Hint, false));
                // Revalidates only while the mapping page is shown, so edits on other pages leave
                // the status line alone.
                field.Target.SelectionChanged += (_, __) => { if (step == 1) ValidateMapping(); };
            }

            // Changing the system starts over: every checklist item is unchecked, every field goes
            // back to its first option, and the direction goes back to inbound.
            system.SelectionChanged += (_, __) =>
            {
                var official = system.SelectedIndex == 0;
                Show("Official", official);
                T("Advice").Text = official
                    ? "请账套管理员先确认所用版本支持 NGP，再按开放平台指引申请应用、办理授权并查看 API 文档。"
                    : "请向厂商索取对应版本的 API 文档、授权方式与测试账套。先确认支持哪些单据，以及如何查询入账结果。";
                T("MappingTitle").Text = Systems[system.SelectedIndex] + "  ·  字段对应";
                foreach (var item in checks)
                {
                    item.IsChecked = false;
                }

                foreach (var field in fields)
                {
                    field.Target.SelectedIndex = 0;
                }

                // If the direction actually changes, its handler runs and refills the example
                // column.
                direction.SelectedIndex = 0;
                Progress();
            };
            // Writes the examples into the table by position, so `Examples` must return exactly
            // one value per entry of `fields`.
            direction.SelectionChanged += (_, __) =>
            {
                var example = Examples();
                for (var i = 0; i < example.Length; i++)
                {
                    fields[i].Example.Text = example[i].ToString();
                }
            };
            // Back is hidden on page 0, so this is not reached with a step of -1.
            B("Back").Click += (_, __) => Page(step - 1);
            B("Next").Click += (_, __) =>
            {
                if (step == 2)
                {
                    Export();
                }
                else
                {
                    Page(step + 1);
                }
            };
            B("Review").Click += (_, __) =>
            {
                // Ignored unless the export page is shown and the mapping is valid; the payload is
                // passed as a factory and built when the callback calls it.
                if (step != 2 || Problem().Length > 0)
                {
                    return;
                }

                var software = system.SelectedIndex == 0 ? "ngp" : "generic";
                var flow = direction.SelectedIndex == 1 ? "out" : "in";
                var mapping = Mapping();
                var reviewed = checks.Select(c => c.IsChecked == true).ToArray();
                review(W, () => new { kind = "erp", software, direction = flow, mapping, reviewed, consent = true });
            };
            // Done last, after all handlers are attached, so the system handler runs once and
            // fills in every dependent control.
            system.SelectedIndex = 0;
            Page(0);
        }

        private static TextBlock Cell(string value, bool bold)
        {
            return new TextBlock
            {
                Text = value,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Desk.Tone(bold ? "Ink" : "Muted"),
                FontWeight = bold ? FontWeights.DemiBold : FontWeights.Normal,
                FontSize = 13,
                Margin = new Thickness(0, 1, 7, 1),
                LineHeight = 19
            };
        }

        /// <summary>
        /// Appends one grid row whose index is the current row count; the header row gets a minimum
        /// height of 32 and later rows 44.
        /// </summary>
        private static void Row(Grid grid, params FrameworkElement[] items)
        {
            var row = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto, MinHeight = row == 0 ? 32 : 44 });
            var down = new Border { BorderThickness = new Thickness(0, 0, 0, 1), BorderBrush = Desk.Tone("Line") };
            Grid.SetRow(down, row);
            Grid.SetColumnSpan(down, items.Length);
            // The bottom-border line is added before the row's cells, so the cells are drawn on
            // top of it.
            grid.Children.Add(down);
            for (var i = 0; i < items.Length; i++)
            {
                Grid.SetColumn(items[i], i);
                Grid.SetRow(items[i], row);
                grid.Children.Add(items[i]);
            }
        }

        private void Status(string message, string tone = "Muted")
        {
            T("Status").Text = message;
            T("Status").Foreground = Desk.Tone(tone);
        }

        private void CopyLink(string url)
        {
            try
            {
                // The clipboard can be held by another process; `SetText` then throws a
                // `COMException`, which is an `ExternalException` and is caught below.
                Clipboard.SetText(url);
                Status("链接已复制，可粘贴到浏览器查看。", "Good");
            }
            catch (ExternalException)
            {
                Status("剪贴板正忙，请重试。", "Bad");
            }
        }

        private int Reviewed
        {
            // `IsChecked` is a nullable bool, so only a definite true is counted.
            get { return checks.Count(x => x.IsChecked == true); }
        }

        private void Progress()
        {
            T("Progress").Text = Reviewed + " / " + checks.Length + " 项已核对";
            Status("可先用示例准备模板。勾选清单不会开通同步。");
        }

        private void Page(int target)
        {
            // Any attempt to reach the export page, from a step button or from Next, lands on the
            // mapping page instead while `Problem` reports an error.
            if (target == 2 && !ValidateMapping())
            {
                target = 1;
            }

            step = target;
            for (var i = 0; i < 3; i++)
            {
                Show("Page" + i, i == target);
                B("Step" + i).Background = Desk.Tone(i == step ? "Surface" : "Night");
                B("Step" + i).Foreground = Desk.Tone(i == step ? "Mint" : "Muted");
                B("Step" + i).BorderBrush = Desk.Tone(i == step ? "Mint" : "Line");
            }

            Show("Back", step > 0);
            B("Next").Content = new[] { "下一步  ·  字段对应", "在本机校验", "导出 JSON 模板" }[step];
            // Re-enabled on every page change; on page 1 the `ValidateMapping` call below may
            // switch it off again.
            B("Next").IsEnabled = true;
            if (step == 0)
            {
                Progress();
            }

            if (step == 1)
            {
                ValidateMapping();
            }

            if (step == 2)
            {
                T("Report").Text = Systems[system.SelectedIndex] + "  ·  " + direction.SelectedItem
                    + "\n已对应 " + fields.Length + " 个字段，管理员清单待核对 " + (checks.Length - Reviewed) + " 项。";
                F("Preview").Text = Template();
                F("Preview").ScrollToHome();
                Status("仅导出当前示例，不包含账号、原码和定位。");
            }

            V<ScrollViewer>("Body").ScrollToHome();
        }

        private object[] Examples()
        {
            // Values follow the order of `fields`: with the outbound direction (index 1) the row
            // ID becomes DEMO-OUT-01 and the direction value becomes "out"; the quantity is always
            // 2.
            var outbound = direction.SelectedIndex == 1;
            return new object[] { outbound ? "DEMO-OUT-01" : "DEMO-IN-01", "DEMO-WH", "DEMO-SKU", "整条", outbound ? "out" : "in", 2 };
        }

        /// <summary>
        /// Returns an empty string when every field has a valid, distinct target, and otherwise the
        /// first error found. Index 2, the trailing placeholder item, is outside `Options` and
        /// counts as not chosen.
        /// </summary>
        private string Problem()
        {
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var field in fields)
            {
                var i = field.Target.SelectedIndex;
                if (i < 0 || i >= field.Options.Length)
                {
                    return "请选择“" + field.Title + "”对应的目标字段。";
                }

                // Names are compared case-insensitively across all fields; with the current table
                // no two candidate names collide, so this only rejects rows that might be added
                // later.
                if (!used.Add(field.Options[i]))
                {
                    return "目标字段重复，请重新选择。";
                }
            }

            return "";
        }

        private bool ValidateMapping()
        {
            var problem = Problem();
            Status(problem.Length > 0 ? problem : "可切换业务和示例字段。校验只在本机进行。", problem.Length > 0 ? "Bad" : "Muted");
            if (step == 1)
            {
                // The Next button is gated only on the mapping page; on other pages this call just
                // updates the status line.
                B("Next").IsEnabled = problem.Length == 0;
            }

            return problem.Length == 0;
        }

        private Dictionary<string, object> Mapping()
        {
            // Keys are the local source names, for example "sku" mapped to "productCode" when the
            // second option is chosen; callers must have passed `Problem` first, or the index can
            // fall outside `Options`.
            return fields.ToDictionary(f => f.Source, f => (object)f.Options[f.Target.SelectedIndex]);
        }

        private string Template()
        {
            // Guard against being called with an invalid mapping, which would make the `Options`
            // lookups below fail.
            if (Problem().Length > 0)
            {
                throw new InvalidOperationException();
            }

            var examples = Examples();
            var template = new Dictionary<string, object>
            {
                { "format", "youmakecha.example.v1" },
                { "software", Systems[system.SelectedIndex] },
                { "enabled", false },
                { "exampleOnly", true },
                { "bookBound", false },
                { "mapping", Mapping() },
                {
                    "sample",
                    fields.Select((f, i) => new { key = f.Options[f.Target.SelectedIndex], value = examples[i] })
                        .ToDictionary(x => x.key, x => x.value)
                },
                {
                    "preparation",
                    Tasks.Select((title, i) => new { title, reviewed = checks[i].IsChecked == true }).ToArray()
                },
                { "nextSteps", "由本店管理员确认账套与同步范围，按厂商接口文档复核示例字段，再使用测试账套联调。" },
                { "rules", "只对接已记账的出入库。按业务行号防止重复记账，核对回执与库存。退货核验不自动生成退货单。" }
            };
            return Format(template, "");
        }

        /// <summary>
        /// Pretty-prints by hand: a dictionary puts each entry on its own line, indented two spaces
        /// deeper than `indent`, and recurses into its values. An array puts each element on its
        /// own line but serializes the element in one piece. For example `{"a": 1}` becomes `{`, `
        /// "a": 1`, `}` joined by CRLF.
        /// </summary>
        private static string Format(object value, string indent)
        {
            var json = J.Codec();
            var obj = value as IDictionary<string, object>;
            var arr = value as object[];
            if (obj == null && arr == null)
            {
                return json.Serialize(value);
            }

            var padding = indent + "  ";
            var parts = obj != null
                ? obj.Select(p => json.Serialize(p.Key) + ": " + Format(p.Value, padding))
                : arr.Select(x => json.Serialize(x));
            return (obj != null ? "{" : "[") + "\r\n" + padding + string.Join(",\r\n" + padding, parts)
                + "\r\n" + indent + (obj != null ? "}" : "]");
        }

        internal void WriteTemplate(string path)
        {
            // Accepts only the export page and a .json extension in any letter case; anything else
            // throws, as does `Template` on an invalid mapping.
            if (step != 2 || !string.Equals(System.IO.Path.GetExtension(path), ".json", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException();
            }

            // Encodes as UTF-8 without a byte-order mark.
            System.IO.File.WriteAllText(path, Template(), new UTF8Encoding(false));
        }

        private void Export()
        {
            var dialog = new SaveFileDialog
            {
                Title = "保存对接示例",
                FileName = "ICHNAIA-对接示例.json",
                Filter = "JSON 模板|*.json",
                DefaultExt = ".json",
                AddExtension = true,
                OverwritePrompt = true
            };
            // A cancelled dialog returns without touching the status line.
            if (dialog.ShowDialog(W) != true)
            {
                return;
            }

            try
            {
                WriteTemplate(dialog.FileName);
                Status("模板已保存。正式同步仍然关闭。", "Good");
            }
            catch (Exception)
            {
                Status("保存失败，请选择可写目录和 .json 文件名。", "Bad");
            }
        }

        private sealed class Field
        {
            internal readonly string Title;

            internal readonly string Source;

            internal readonly string Hint;

            /// <summary>
            /// Holds exactly two candidates: the source name itself and the alternative.
            /// </summary>
            internal readonly string[] Options;

            internal readonly ComboBox Target;

            internal readonly TextBlock Example;

            internal Field(string title, string source, string alternative, string hint)
            {
                Title = title;
                Source = source;
                Hint = hint;
                Options = new[] { source, alternative };
                Target = new ComboBox
                {
                    Name = "Map_" + source,
                    ItemsSource = Options.Concat(new[] { "待确认" }),
                    SelectedIndex = 0,
                    MinHeight = 33,
                    FontSize = 13,
                    Margin = new Thickness(0, 4, 12, 4),
                    VerticalAlignment = VerticalAlignment.Center
                };
                AutomationProperties.SetName(Target, title + "对应的目标字段");
                // Left empty until the direction handler writes the example value.
                Example = Cell("", false);
            }
        }
    }
}
