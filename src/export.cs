/*
 * Builds an export table of scan, stock, ledger or return-check rows, masks cells that carry item
 * codes, links, key-shaped tokens or coordinates, and writes the table as a quoted CSV or a
 * single-sheet styled workbook. Ledger or Return first fills a Csv: Protect registers the codes,
 * and then every free-text cell passes through PublicText before Add stores it. Save shows the
 * picker and calls Write. Write streams the rows into a temporary file in the target folder and
 * then moves or swaps that file into place. For .xlsx output, Write hands the rows to Xlsx, which
 * builds the package parts one entry at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Xml;
using Microsoft.Win32;

namespace Aldalix {
/// <summary>
/// Holds one table: a title, fixed column headers, rows whose width must match the headers, and the
/// set of code fragments that mark a cell for masking.
/// </summary>
sealed class Csv {
  internal int Count { get { return rows.Count; } }
  readonly string title;
  readonly string[] headers;
  readonly List<string[]> rows = new List<string[]>();
  /// <summary>
  /// Matches http or https links, that fixed host, sk- tokens of 16 or more characters, and decimal
  /// number pairs split by an ASCII or full-width comma, such as a latitude and longitude.
  /// </summary>
  static readonly Regex Secret = new Regex(
    "https?://|y2wm\\.cn/|sk-[a-z0-9_-]{16,}|" +
    "[+-]?\\d{1,3}\\.\\d+\\s*[,，]\\s*[+-]?\\d{1,3}\\.\\d+",
    RegexOptions.IgnoreCase);
  static readonly Regex Spacing = new Regex("[\\s\\p{Cf}\\p{Cc}]+");
  /// <summary>
  /// Tokens and lengths are filled by Protect and read by PublicText; lengths only holds lengths of
  /// 4 or more, so shorter tokens are matched only when the whole cell equals them.
  /// </summary>
  readonly HashSet<string> tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  readonly HashSet<int> lengths = new HashSet<int>();
  internal Csv(string name, params string[] columns) { title = name; headers = columns; }
  internal void Add(params string[] cells) {
    if (cells.Length != headers.Length) throw new InvalidOperationException();
    rows.Add(cells);
  }
  /// <summary>
  /// FormKC folds full-width digits and letters to ASCII, and all whitespace, format and control
  /// characters are removed, so a spaced or full-width copy of a code still compares equal. Input
  /// that cannot be normalized, such as a lone surrogate, gives an empty string.
  /// </summary>
  static string Compact(string value) {
    try { return Spacing.Replace(value.Normalize(NormalizationForm.FormKC), ""); }
    catch (ArgumentException) { return ""; }
  }
  internal void Protect(IEnumerable<string> codes) {
    foreach (string raw in codes) {
      if (string.IsNullOrEmpty(raw)) continue;
      string token = Compact(raw);
      // Only the last 10 characters are kept: a raw "AB 123456789012" compacts to 14 characters
      // and is stored as "3456789012", with length 10 recorded.
      if (token.Length > 10) token = token.Substring(token.Length - 10);
      if (token.Length == 0 || !tokens.Add(token) || token.Length < 4) continue;
      lengths.Add(token.Length);
    }
  }
  /// <summary>
  /// Hides a cell when its compacted form is empty, matches the pattern, equals a token, or
  /// contains any token at any recorded length. With the example token, "Order 3456789012x" is
  /// hidden. Otherwise the original, uncompacted value is returned.
  /// </summary>
  internal string PublicText(string value) {
    if (string.IsNullOrEmpty(value)) return "";
    string text = Compact(value);
    if (text.Length == 0 || Secret.IsMatch(text) || tokens.Contains(text)) return "已隐藏";
    foreach (int length in lengths)
      for (int index = 0; index <= text.Length - length; index++)
        if (tokens.Contains(text.Substring(index, length))) return "已隐藏";
    return value;
  }
  /// <summary>
  /// Every field is wrapped in double quotes with inner quotes doubled and NUL characters dropped.
  /// An apostrophe is put in front of text that starts with a tab or line break, text that reaches
  /// =, +, @, - or their full-width forms after any blank or control characters, a number with a
  /// leading zero, or a run of 15 or more digits, so a spreadsheet keeps these as text.
  /// </summary>
  static string Quote(string value) {
    string text = (value ?? "").Replace("\0", "");
    if (Regex.IsMatch(text, "\\A(?:[\\t\\r\\n]|[\\s\\p{Cf}\\p{Cc}]*[=+@＝＋＠－\\-]|0\\d+|\\d{15,})"))
      text = "'" + text;
    return "\"" + text.Replace("\"", "\"\"") + "\"";
  }
  /// <summary>
  /// Only local .csv or .xlsx targets are accepted. UNC paths and network drives raise IOException,
  /// which Save turns into its failure message.
  /// </summary>
  internal void Write(string path) {
    path = Path.GetFullPath(path);
    string extension = Path.GetExtension(path).ToLowerInvariant();
    if ((extension != ".csv" && extension != ".xlsx") ||
        path.StartsWith("\\\\", StringComparison.Ordinal) ||
        new DriveInfo(Path.GetPathRoot(path)).DriveType == DriveType.Network) throw new IOException();
    // The temporary file sits in the target folder so that File.Replace or File.Move can swap it
    // in on the same volume. CreateNew fails rather than reuse an existing file.
    string temp = Path.Combine(Path.GetDirectoryName(path), ".ymkc-" + Guid.NewGuid().ToString("N") + ".tmp");
    FileStream created = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None);
    try {
      using (FileStream stream = created) {
        if (extension == ".xlsx") Xlsx.Write(stream, title, headers, rows);
        else using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(true), 4096, true)) {
          writer.NewLine = "\r\n";
          writer.WriteLine(string.Join(",", headers.Select(Quote)));
          foreach (string[] cells in rows) writer.WriteLine(string.Join(",", cells.Select(Quote)));
        }
        stream.Flush(true);
      }
      // The target is written only after the whole table is on disk. If anything throws first, the
      // finally block removes the temporary file and leaves any earlier file unchanged.
      if (File.Exists(path)) File.Replace(temp, path, null);
      else File.Move(temp, path);
    } finally { if (File.Exists(temp)) File.Delete(temp); }
  }
  internal SaveFileDialog Picker() {
    // The timestamp uses a fixed UTC+8 offset, matching the Beijing-time columns, and goes into
    // the default file name after the title.
    string stamp = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(8)).ToString("yyyyMMdd-HHmmss");
    return new SaveFileDialog {
      Title = "导出" + title + "  ·  " + Count + " 条", FileName = "ICHNAIA-" + title + "-" + stamp,
      Filter = "Excel 工作簿 (*.xlsx)|*.xlsx|CSV 文件 (*.csv)|*.csv", FilterIndex = 1,
      AddExtension = true, OverwritePrompt = true, RestoreDirectory = true, CheckPathExists = true
    };
  }
  /// <summary>
  /// Returns a status message instead of throwing. An empty table returns before any dialog
  /// appears, and every failure in Write is caught and reported as one generic message.
  /// </summary>
  internal string Save(Window owner) {
    if (Count == 0) return "当前没有可导出的记录。";
    SaveFileDialog picker = Picker();
    try {
      if (picker.ShowDialog(owner) != true) return "已取消导出。";
      Write(picker.FileName);
      string format = string.Equals(Path.GetExtension(picker.FileName), ".xlsx", StringComparison.OrdinalIgnoreCase) ? "Excel" : "CSV";
      return "已导出 " + Count + " 条记录到 " + format + " 表格。";
    } catch (Exception) { return "导出失败，请关闭同名文件，并在本机保存为 .xlsx 或 .csv。"; }
  }
  /// <summary>
  /// Tab 2 selects the movement ledger, tab 1 the stock list, and any other value the scan log.
  /// With no scope given, each entry's Raw code is protected, and the entries are copied to an
  /// array first so they are read only once.
  /// </summary>
  internal static Csv Ledger(int tab, IEnumerable<Desk.Entry> entries, IEnumerable<string> scope = null) {
    Csv table = tab == 2 ? new Csv("出入库流水", "时间（北京）", "操作", "商品规格", "数量", "结存", "订单号", "送货客户", "开单时间（北京）") :
      tab == 1 ? new Csv("当前库存", "商品规格", "库存件数") :
      new Csv("扫码记录", "时间（北京）", "操作", "商品规格", "数量", "状态", "订单号", "扫码地点", "送货客户", "开单时间（北京）");
    Desk.Entry[] source = entries.ToArray();
    table.Protect(scope ?? source.Select(x => x.Raw));
    foreach (Desk.Entry item in source) {
      string name = table.PublicText(item.Name);
      if (tab == 1) table.Add(name, item.Stock.ToString());
      else if (tab == 2) table.Add(item.Time, item.Direction, name, item.Count.ToString(), item.Left.ToString(), table.PublicText(item.Order), table.PublicText(item.CustomerName), item.ReceiptTime);
      else table.Add(item.Time, item.Direction, name, item.Count.ToString(), item.Status, table.PublicText(item.Order), table.PublicText(item.Place), table.PublicText(item.CustomerName), item.ReceiptTime);
    }
    return table;
  }
  /// <summary>
  /// DefaultIfEmpty gives one null row when the history is empty, so the check result is still
  /// exported, with blank history columns.
  /// </summary>
  internal static Csv Return(Outcome item, object[] history) {
    Csv table = new Csv("退货核验", "品规", "核验单号", "核验结果", "对应出库时间（北京）", "上次扫码（北京）", "上次地点", "流水时间（北京）", "操作", "数量", "结存", "流水单号");
    table.Protect(new[] { item.Raw });
    foreach (object row in history.DefaultIfEmpty())
      table.Add(table.PublicText(item.Name), table.PublicText(item.Order), table.PublicText(item.Result), item.OK ? item.Time : "", item.Previous, table.PublicText(item.Place), row == null ? "" : J.Time(J.Text(row, "time")), row == null ? "" : J.Dir(J.Text(row, "direction")), row == null ? "" : J.Num(row, "quantity").ToString(), row == null ? "" : J.Num(row, "stockAfter").ToString(), table.PublicText(J.Text(row, "order")));
    return table;
  }
}
/// <summary>
/// Writes a minimal OOXML package: content types, relationships, one stylesheet, one workbook and
/// one worksheet, with every cell stored as an inline string or a plain number.
/// </summary>
static class Xlsx {
  const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
  const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
  const string PackageRel = "http://schemas.openxmlformats.org/package/2006/relationships";
  static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
  static readonly Encoding Utf8 = new UTF8Encoding(false);
  /// <summary>
  /// An underscore followed by xHHHH_ is read as an escape in OOXML strings, so that underscore is
  /// written as _x005F_ to keep the text literal.
  /// </summary>
  static readonly Regex Escaped = new Regex("_(?=[xX][a-fA-F0-9]{4}_)");
  /// <summary>
  /// Removes characters that XML 1.0 cannot hold, including unpaired surrogate halves.
  /// </summary>
  static readonly Regex Illegal = new Regex("[\\x00-\\x08\\x0B\\x0C\\x0E-\\x1F\\uFFFE\\uFFFF]|[\\uD800-\\uDBFF](?![\\uDC00-\\uDFFF])|(?<![\\uD800-\\uDBFF])[\\uDC00-\\uDFFF]");
  static readonly HashSet<string> Numbers = new HashSet<string>(new[] { "库存件数", "数量", "结存", "涉及件数", "本次记账件数", "清单编号" });
  const string Types = "<Types xmlns='http://schemas.openxmlformats.org/package/2006/content-types'>\n" +
    "<Default Extension='rels' ContentType='application/vnd.openxmlformats-package.relationships+xml'/>\n" +
    "<Default Extension='xml' ContentType='application/xml'/>\n" +
    "<Override PartName='/xl/workbook.xml' ContentType='application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml'/>\n" +
    "<Override PartName='/xl/worksheets/sheet1.xml' ContentType='application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml'/>\n" +
    "<Override PartName='/xl/styles.xml' ContentType='application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml'/>\n</Types>";
  /// <summary>
  /// The cellXfs order sets the style numbers that Cell uses: 1 title, 2 header, 3 wrapped text, 4
  /// integer, 5 date and time (format 164), 6 green and 7 red highlight.
  /// </summary>
  const string Styles = "<styleSheet xmlns='http://schemas.openxmlformats.org/spreadsheetml/2006/main'>\n" +
    "<numFmts count='1'><numFmt numFmtId='164' formatCode='yyyy-mm-dd hh:mm:ss'/></numFmts>\n" +
    "<fonts count='5'>\n" +
    "<font><sz val='10'/><color rgb='FF183036'/><name val='Microsoft YaHei'/></font>\n" +
    "<font><b/><sz val='14'/><color rgb='FFFFFFFF'/><name val='Microsoft YaHei'/></font>\n" +
    "<font><b/><sz val='10'/><color rgb='FFFFFFFF'/><name val='Microsoft YaHei'/></font>\n" +
    "<font><b/><sz val='10'/><color rgb='FF076351'/><name val='Microsoft YaHei'/></font>\n" +
    "<font><b/><sz val='10'/><color rgb='FFAB2639'/><name val='Microsoft YaHei'/></font>\n</fonts>\n" +
    "<fills count='6'>\n" +
    "<fill><patternFill patternType='none'/></fill>\n" +
    "<fill><patternFill patternType='gray125'/></fill>\n" +
    "<fill><patternFill patternType='solid'><fgColor rgb='FF103D3B'/><bgColor indexed='64'/></patternFill></fill>\n" +
    "<fill><patternFill patternType='solid'><fgColor rgb='FF0A766C'/><bgColor indexed='64'/></patternFill></fill>\n" +
    "<fill><patternFill patternType='solid'><fgColor rgb='FFE4F6EF'/><bgColor indexed='64'/></patternFill></fill>\n" +
    "<fill><patternFill patternType='solid'><fgColor rgb='FFFFEBEF'/><bgColor indexed='64'/></patternFill></fill>\n</fills>\n" +
    "<borders count='2'>\n<border><left/><right/><top/><bottom/><diagonal/></border>\n" +
    "<border><left/><right/><top/><bottom style='thin'><color rgb='FFE0EAEC'/></bottom><diagonal/></border>\n</borders>\n" +
    "<cellStyleXfs count='1'><xf numFmtId='0' fontId='0' fillId='0' borderId='0'/></cellStyleXfs>\n" +
    "<cellXfs count='8'>\n" +
    "<xf xfId='0' numFmtId='0' fontId='0' fillId='0' borderId='0'/>\n" +
    "<xf xfId='0' numFmtId='0' fontId='1' fillId='2' borderId='0' applyFont='1' applyFill='1' applyAlignment='1'><alignment horizontal='left' vertical='center' indent='1'/></xf>\n" +
    "<xf xfId='0' numFmtId='0' fontId='2' fillId='3' borderId='0' applyFont='1' applyFill='1' applyAlignment='1'><alignment horizontal='left' vertical='center' indent='1'/></xf>\n" +
    "<xf xfId='0' numFmtId='49' fontId='0' fillId='0' borderId='1' applyBorder='1' applyNumberFormat='1' applyAlignment='1'><alignment vertical='center' horizontal='left' wrapText='1' indent='1'/></xf>\n" +
    "<xf xfId='0' numFmtId='1' fontId='0' fillId='0' borderId='1' applyBorder='1' applyNumberFormat='1' applyAlignment='1'><alignment horizontal='center' vertical='center'/></xf>\n" +
    "<xf xfId='0' numFmtId='164' fontId='0' fillId='0' borderId='1' applyBorder='1' applyNumberFormat='1' applyAlignment='1'><alignment horizontal='center' vertical='center'/></xf>\n" +
    "<xf xfId='0' numFmtId='49' fontId='3' fillId='4' borderId='1' applyBorder='1' applyFont='1' applyFill='1' applyAlignment='1'><alignment vertical='center' horizontal='center' wrapText='1'/></xf>\n" +
    "<xf xfId='0' numFmtId='49' fontId='4' fillId='5' borderId='1' applyBorder='1' applyFont='1' applyFill='1' applyAlignment='1'><alignment vertical='center' horizontal='center' wrapText='1'/></xf>\n</cellXfs>\n" +
    "<cellStyles count='1'><cellStyle name='Normal' xfId='0' builtinId='0'/></cellStyles>\n</styleSheet>";
  /// <summary>
  /// Each entry is disposed before the next is created, because a ZipArchive in Create mode allows
  /// only one open entry at a time.
  /// </summary>
  static void Put(ZipArchive zip, string path, string xml) {
    using (StreamWriter writer = new StreamWriter(zip.CreateEntry(path).Open(), Utf8)) writer.Write(xml);
  }
  /// <summary>
  /// Attributes come as name and value pairs, so an odd count would index past the end.
  /// </summary>
  static void Start(XmlWriter w, string tag, params string[] attrs) {
    w.WriteStartElement(tag, Main);
    for (int i = 0; i < attrs.Length; i += 2) w.WriteAttributeString(attrs[i], attrs[i + 1]);
  }
  static void Element(XmlWriter w, string tag, params string[] attrs) { Start(w, tag, attrs); w.WriteEndElement(); }
  static int Width(string name) {
    if (name.EndsWith("（北京）")) return 31;
    // Numeric columns widen with their header length: "数量" gives max(14, 2·2+9) = 14, and a
    // six-character header gives 21.
    if (Numbers.Contains(name)) return Math.Max(14, 2 * name.Length + 9);
    if (name.Contains("单号") || name.Contains("地点") || name.Contains("客户")) return 34;
    if (name.Contains("品规") || name.Contains("商品") || name.Contains("结果")) return 38;
    return name == "分类" || name == "码位类型" ? 22 : 18;
  }
  static string Index(int n) { return n.ToString(Invariant); }
  /// <summary>
  /// Row 1 uses style 1 and row 2 style 2. Data rows default to style 3, become style 4 for integer
  /// text of up to 15 characters in a numeric column, and become style 5 for an exact date-time in
  /// a Beijing-time column. Earlier dates, other formats and empty values stay text.
  /// </summary>
  static void Cell(XmlWriter w, string address, string column, string value, int row) {
    value = value ?? "";
    int style = row <= 2 ? row : 3;
    if (row > 2) {
      DateTime when;
      long number;
      if (Numbers.Contains(column) && value.Length <= 15 &&
          long.TryParse(value, NumberStyles.Integer, Invariant, out number)) {
        style = 4; value = number.ToString(Invariant);
      } else if (column.EndsWith("（北京）") &&
          DateTime.TryParseExact(value, "yyyy-MM-dd HH:mm:ss", Invariant, DateTimeStyles.None, out when) &&
          when.Year >= 1901) { style = 5; value = when.ToOADate().ToString("R", Invariant); }
      else if (column == "分类") { if (value.StartsWith("绿色")) style = 6; if (value.StartsWith("红色")) style = 7; }
    }
    Start(w, "c", "r", address, "s", Index(style));
    // Number and date cells get a bare value with no type, so they are read as numbers. An empty
    // text cell is written with only its style.
    if (style == 4 || style == 5) w.WriteElementString("v", Main, value);
    else if (value.Length > 0) {
      // Excel caps a cell at 32767 characters, so a longer value aborts the whole export rather
      // than being cut.
      if (value.Length > 32767) throw new InvalidDataException("单元格内容过长。");
      w.WriteAttributeString("t", "inlineStr"); Start(w, "is"); Start(w, "t");
      w.WriteAttributeString("xml", "space", "http://www.w3.org/XML/1998/namespace", "preserve");
      w.WriteString(Escaped.Replace(Illegal.Replace(value, ""), "_x005F_"));
      w.WriteEndElement(); w.WriteEndElement();
    }
    w.WriteEndElement();
  }
  static void Sheet(XmlWriter w, string title, string[] headers, IList<string[]> rows) {
    // Column letters are a single character from 'A', which is why Write allows at most 26
    // headers.
    char last = (char)('A' + headers.Length - 1);
    string column = last.ToString(), lastCell = column + Index(rows.Count + 2);
    Start(w, "worksheet");
    Element(w, "dimension", "ref", "A1:" + lastCell);
    Start(w, "sheetViews"); Start(w, "sheetView", "workbookViewId", "0", "showGridLines", "0");
    // Freezes the title and header rows so that data scrolls beneath them.
    Element(w, "pane", "ySplit", "2", "topLeftCell", "A3", "activePane", "bottomLeft", "state", "frozen");
    Element(w, "selection", "pane", "bottomLeft", "activeCell", "A3", "sqref", "A3");
    w.WriteEndElement(); w.WriteEndElement(); Element(w, "sheetFormatPr", "defaultRowHeight", "24");
    Start(w, "cols");
    for (int i = 0; i < headers.Length; i++) Element(w, "col", "min", Index(i + 1), "max", Index(i + 1), "width", Index(Width(headers[i])), "customWidth", "1");
    w.WriteEndElement();
    Start(w, "sheetData");
    Start(w, "row", "r", "1", "ht", "33", "customHeight", "1"); Cell(w, "A1", "", "ICHNAIA · " + title, 1); w.WriteEndElement();
    for (int rowIndex = 2; rowIndex <= rows.Count + 2; rowIndex++) {
      string[] cells = rowIndex == 2 ? headers : rows[rowIndex - 3];
      Start(w, "row", "r", Index(rowIndex));
      if (rowIndex == 2) { w.WriteAttributeString("ht", "27"); w.WriteAttributeString("customHeight", "1"); }
      // Each cell is styled by its own column header and row number.
      for (int cellIndex = 0; cellIndex < cells.Length; cellIndex++) Cell(w, (char)('A' + cellIndex) + Index(rowIndex), headers[cellIndex], cells[cellIndex], rowIndex);
      w.WriteEndElement();
    }
    w.WriteEndElement();
    Element(w, "autoFilter", "ref", "A2:" + lastCell);
    // The title in A1 is merged across all columns only when there is more than one.
    if (headers.Length > 1) { Start(w, "mergeCells", "count", "1"); Element(w, "mergeCell", "ref", "A1:" + column + "1"); w.WriteEndElement(); }
    Element(w, "pageMargins", "left", "0.35", "right", "0.35", "top", "0.5", "bottom", "0.5", "header", "0.2", "footer", "0.2");
    Element(w, "pageSetup", "paperSize", "9", "orientation", "landscape"); w.WriteEndElement();
  }
  internal static void Write(Stream output, string title, string[] headers, IList<string[]> rows) {
    // The row limit is the sheet's 1048576 rows minus the title and header rows. Sheet names are
    // limited to 31 characters.
    if (headers.Length < 1 || headers.Length > 26 || rows.Count > 1048574 || title.Length > 31) throw new InvalidDataException();
    // CloseOutput closes each entry stream along with its writer, and Entitize writes line breaks
    // in cell text as character references so they survive as written.
    XmlWriterSettings settings = new XmlWriterSettings { Encoding = Utf8, CloseOutput = true, NewLineHandling = NewLineHandling.Entitize };
    // The archive leaves the caller's stream open, so Csv.Write can still flush it to disk.
    using (ZipArchive zip = new ZipArchive(output, ZipArchiveMode.Create, true)) {
      Put(zip, "[Content_Types].xml", Types);
      Put(zip, "_rels/.rels", "<Relationships xmlns='" + PackageRel + "'><Relationship Id='rId1' Type='" + Rel + "/officeDocument' Target='xl/workbook.xml'/></Relationships>");
      Put(zip, "xl/_rels/workbook.xml.rels", "<Relationships xmlns='" + PackageRel + "'><Relationship Id='rId1' Type='" + Rel + "/worksheet' Target='worksheets/sheet1.xml'/><Relationship Id='rId2' Type='" + Rel + "/styles' Target='styles.xml'/></Relationships>");
      Put(zip, "xl/styles.xml", Styles);
      using (XmlWriter writer = XmlWriter.Create(zip.CreateEntry("xl/workbook.xml").Open(), settings)) {
        Start(writer, "workbook"); Start(writer, "sheets");
        Start(writer, "sheet", "name", title, "sheetId", "1"); writer.WriteAttributeString("r", "id", Rel, "rId1"); writer.WriteEndElement();
        writer.WriteEndElement(); writer.WriteEndElement();
      }
      using (XmlWriter writer = XmlWriter.Create(zip.CreateEntry("xl/worksheets/sheet1.xml").Open(), settings))
        Sheet(writer, title, headers, rows);
    }
  }
}
}
