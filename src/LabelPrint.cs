/*
 * Checks a batch record and turns it into a list of distinct codes. It then renders each code as a
 * label bitmap at 16 dots per millimetre, and that one rendering path feeds four outputs: a frozen
 * WPF preview of the first label, a folder of numbered PNG files, a hand-built PDF with one page
 * per label, and a Windows print job. LabelBatch rejects bad input in its constructor, so
 * LabelSheet can rely on having 1 to 100 unique, well-formed codes. A sheet covers either the
 * whole batch or one chosen label, and every output walks pages 0 to Count − 1 through Render,
 * which maps each page back to its index in the batch.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Windows.Media.Imaging;

namespace Aldalix {

/// <summary>
/// The fields are set and checked only in the constructor, so every instance holds 1 to 100
/// distinct codes, each "YMC1" followed by 24 uppercase hex digits.
/// </summary>
internal sealed class LabelBatch {
    internal readonly string Id;
    internal readonly string Time;
    internal readonly string[] Codes;

    internal LabelBatch(object row) {
        Id = J.Text(row, "id");
        Time = J.Time(J.Text(row, "createdAt"));
        Codes = J.Rows(J.Get(row, "codes")).Select(x => x as string).ToArray();
        // Any failed check throws, so a partly read record never produces an object. Entries that
        // are not strings become null and are rejected before the regex runs, and an Id, Time or
        // code list that fails any test is treated the same way.
        if (Id.Length == 0 || Time == "—" || Codes.Length < 1 || Codes.Length > 100 ||
            Codes.Any(s => s == null || !Regex.IsMatch(s, @"\AYMC1[0-9A-F]{24}\z")) ||
            Codes.Distinct(StringComparer.Ordinal).Count() != Codes.Length)
            throw new InvalidDataException("标签数据不完整，请重新读取。");
    }
    public override string ToString() { return Time + "   ·   " + Codes.Length + " 张"; }
}

internal sealed class LabelSheet {
    internal sealed class SizeMm {
        internal readonly int Width, Height;
        internal SizeMm(int width, int height) { Width = width; Height = height; }
        public override string ToString() { return Width + " × " + Height + " mm"; }
    }
    /// <summary>
    /// Sizes are width × height in millimetres. The square 20 × 20 size draws only the code, while
    /// the wider sizes also put text to its right.
    /// </summary>
    internal static readonly SizeMm[] Sizes = {
        new SizeMm(30, 20), new SizeMm(40, 30), new SizeMm(20, 20),
    };
    /// <summary>
    /// Pixels per millimetre, so a 30 mm wide label is rendered 480 pixels wide.
    /// </summary>
    private const int Dots = 16;
    private readonly LabelBatch batch;
    private readonly SizeMm size;
    private readonly int start;
    internal readonly int Count;

    /// <summary>
    /// With only = -1 the sheet covers the whole batch. Otherwise only is the 0-based index of a
    /// single label: for example, only = 4 gives start 4 and Count 1, and page 0 renders the fifth
    /// code.
    /// </summary>
    internal LabelSheet(LabelBatch source, SizeMm paper, int only = -1) {
        if (only < -1 || only >= source.Codes.Length) throw new ArgumentOutOfRangeException("only");
        batch = source;
        size = paper;
        start = Math.Max(only, 0);
        Count = only < 0 ? source.Codes.Length : 1;
    }

    /// <summary>
    /// Returns a new bitmap that the caller must dispose. If drawing fails, the bitmap is disposed
    /// before the exception is rethrown.
    /// </summary>
    internal Bitmap Render(int page) {
        if (page < 0 || page >= Count) throw new ArgumentOutOfRangeException("page");
        int index = start + page;
        var cells = BatchPhoto.LabelMatrix(batch.Codes[index]);
        int width = Dots * size.Width, height = Dots * size.Height;
        Bitmap image = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        try {
            // 16 × 25.4 = 406.4 dpi, so the image's physical size equals the label size in
            // millimetres.
            image.SetResolution((float)(Dots * 25.4), (float)(Dots * 25.4));
            using (Graphics g = Graphics.FromImage(image)) {
                g.Clear(Color.White);
                // Square labels use the full height for the code. A 30 mm label reserves 12 mm for
                // text (480 − 192 = 288 px), and a 40 mm label reserves 15 mm (640 − 240 = 400
                // px).
                int qr = width == height ? height : width - Dots * (size.Width == 30 ? 12 : 15);
                int modules = cells.GetLength(0);
                // The cell size is a whole number of pixels, and the leftover is split evenly on
                // both sides. For example, 288 px and 25 modules give cells of 11 px covering 275
                // px, left 6 and, on a 320 px height, top 22.
                int cell = qr / modules;
                int left = (qr - cell * modules) / 2;
                int top = (height - cell * modules) / 2;
                // The matrix is read as cells[x, y], and its first dimension is used for both
                // axes, so it is treated as square.
                for (int y = 0; y < modules; y++)
                    for (int x = 0; x < modules; x++)
                        if (cells[x, y])
                            g.FillRectangle(Brushes.Black, left + x * cell, top + y * cell, cell, cell);
                if (width > height) {
                    // Text sizes scale with the text column less a 1 mm right margin. On a 30 mm
                    // label, (480 − 288 − 16) / 4.5 ≈ 39.1 px, which gives fonts of about 34.8 and
                    // 37.2 px.
                    float unit = (width - qr - Dots) / 4.5f;
                    using (Font hero = new Font("Arial", unit * 0.89f, FontStyle.Bold, GraphicsUnit.Pixel))
                    using (Font meta = new Font("Arial", unit * 0.95f, FontStyle.Regular, GraphicsUnit.Pixel))
                    using (StringFormat center = new StringFormat()) {
                        center.Alignment = StringAlignment.Center;
                        center.LineAlignment = StringAlignment.Center;
                        center.FormatFlags = StringFormatFlags.NoWrap;
                        // Glyphs stay pure black or white, with no grey edges, which matches the
                        // 128 threshold in Monochrome.
                        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
                        float x = qr + (width - qr - Dots) * 0.5f;
                        g.DrawString("GARMEVEX", hero, Brushes.Black, x, height * 0.5f - unit * 0.72f, center);
                        // Shows the 1-based position within the full batch, even when the sheet
                        // holds only one label.
                        g.DrawString((index + 1) + " / " + batch.Codes.Length, meta, Brushes.Black, x, height * 0.5f + unit * 0.8f, center);
                    }
                }
            }
            return image;
        } catch { image.Dispose(); throw; }
    }

    /// <summary>
    /// Only page 0 is previewed. OnLoad reads the whole stream during EndInit, so the stream can be
    /// disposed on return, and Freeze lets the image be used from other threads.
    /// </summary>
    internal System.Windows.Media.Imaging.BitmapSource Preview() {
        using (Bitmap image = Render(0))
        using (MemoryStream stream = new MemoryStream()) {
            image.Save(stream, ImageFormat.Png);
            stream.Position = 0;
            BitmapImage result = new BitmapImage();
            result.BeginInit();
            result.CacheOption = BitmapCacheOption.OnLoad;
            result.StreamSource = stream;
            result.EndInit();
            result.Freeze();
            return result;
        }
    }

    internal string SavePng(string directory) {
        // A timestamp plus six hex digits of a new GUID keeps two saves within the same second
        // apart. Files are opened with CreateNew, so an existing file throws instead of being
        // overwritten.
        string folder = Path.Combine(directory, "GARMEVEX标签-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
        Directory.CreateDirectory(folder);
        for (int page = 0; page < Count; page++) {
            // Files are named by batch position in three digits, so a sheet for index 4 writes
            // "005".
            string path = Path.Combine(folder, "标签-" + (start + page + 1).ToString("D3") + ".png");
            using (Bitmap image = Render(page))
            using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
                image.Save(stream, ImageFormat.Png);
        }
        return folder;
    }

    /// <summary>
    /// Packs one bit per pixel, most significant bit first, with each row padded to whole bytes
    /// (480 px → 60 bytes). A set bit means white, as DeviceGray expects. Only the first byte of
    /// each 24-bit pixel is tested, which is enough because Render draws only black and white.
    /// </summary>
    private static byte[] Monochrome(Bitmap image) {
        int rowBytes = (image.Width + 7) / 8;
        byte[] data = new byte[rowBytes * image.Height];
        byte[] row = new byte[image.Width * 3];
        BitmapData bits = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try {
            for (int y = 0; y < image.Height; y++) {
                // Each row starts at Scan0 + Stride × y, because rows in bitmap memory may carry
                // padding beyond Width × 3 bytes.
                System.Runtime.InteropServices.Marshal.Copy(IntPtr.Add(bits.Scan0, bits.Stride * y), row, 0, row.Length);
                for (int x = 0; x < image.Width; x++)
                    if (row[3 * x] >= 128) data[y * rowBytes + x / 8] |= (byte)(0x80 >> (x % 8));
            }
        } finally { image.UnlockBits(bits); }
        return data;
    }

    /// <summary>
    /// Converts millimetres to PDF points; for example, 30 mm becomes 85.0394.
    /// </summary>
    private static string Points(int mm) { return (mm * 72 / 25.4).ToString("0.####", CultureInfo.InvariantCulture); }

    /// <summary>
    /// Object numbers follow the order of obj calls: 1 catalog, 2 page tree, then for each page p
    /// the page 3 + 3p, its content + 1 and its image + 2. Offsets come from stream.Position, so
    /// the stream must report a position and the PDF must begin at 0.
    /// </summary>
    internal void SavePdf(Stream stream) {
        List<long> offsets = new List<long>();
        Action<string> write = text => { byte[] b = Encoding.ASCII.GetBytes(text); stream.Write(b, 0, b.Length); };
        Action<string> obj = text => { offsets.Add(stream.Position); write(offsets.Count + " 0 obj\n" + text); };
        string w = Points(size.Width), h = Points(size.Height);
        // Scales the image's unit square to the full page.
        string content = "q\n" + w + " 0 0 " + h + " 0 0 cm\n/Label Do\nQ\n";
        write("%PDF-1.4\n");
        obj("<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
        obj("<< /Type /Pages /Count " + Count + " /Kids [" + string.Join(" ", Enumerable.Range(0, Count).Select(i => (3 + i * 3) + " 0 R")) + "] >>\nendobj\n");
        for (int page = 0; page < Count; page++) {
            int id = 3 + page * 3;
            obj("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + w + " " + h + "] /Resources << /XObject << /Label " + (id + 2) + " 0 R >> >> /Contents " + (id + 1) + " 0 R >>\nendobj\n");
            // content is ASCII, so its character count equals its byte count.
            obj("<< /Length " + content.Length + " >>\nstream\n" + content + "endstream\nendobj\n");
            using (Bitmap image = Render(page)) {
                byte[] data = Monochrome(image);
                obj("<< /Type /XObject /Subtype /Image /Width " + image.Width + " /Height " + image.Height + " /ColorSpace /DeviceGray /BitsPerComponent 1 /Interpolate false /Length " + data.Length + " >>\nstream\n");
                stream.Write(data, 0, data.Length);
                write("\nendstream\nendobj\n");
            }
        }
        long xref = stream.Position;
        // Entry 0 is the free-list head, and every entry line is exactly 20 bytes, as the xref
        // format requires.
        write("xref\n0 " + (offsets.Count + 1) + "\n0000000000 65535 f \n");
        foreach (long offset in offsets) write(offset.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
        write("trailer\n<< /Size " + (offsets.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
    }

    /// <summary>
    /// Hundredths of an inch, as PrintDocument uses; 30 mm rounds to 118.
    /// </summary>
    private static int PrinterUnits(int mm) { return (int)Math.Round(mm * 100.0 / 25.4); }

    internal bool Print(IWin32Window owner) {
        using (PrintDocument document = new PrintDocument()) {
            document.DocumentName = "GARMEVEX · 电子标签";
            document.OriginAtMargins = false;
            using (PrintDialog dialog = new PrintDialog()) {
                dialog.Document = document;
                dialog.UseEXDialog = true;
                dialog.AllowSomePages = false;
                if (dialog.ShowDialog(owner) != DialogResult.OK) return false;
                document.PrinterSettings.Copies = 1;
                System.Drawing.Printing.PageSettings settings = document.DefaultPageSettings;
                settings.Landscape = false;
                settings.Margins = new System.Drawing.Printing.Margins(0, 0, 0, 0);
                int width = PrinterUnits(size.Width), height = PrinterUnits(size.Height);
                // Reuses a paper size the printer already lists if it is within one unit each way;
                // otherwise a custom size is created.
                settings.PaperSize = document.PrinterSettings.PaperSizes.Cast<PaperSize>()
                    .FirstOrDefault(s => Math.Abs(s.Width - width) <= 1 && Math.Abs(s.Height - height) <= 1)
                    ?? new PaperSize(size.ToString(), width, height);
                // The handler captures this counter and prints one label per call, ending the job
                // after page Count − 1.
                int page = 0;
                document.PrintPage += (sender, e) => {
                    using (Bitmap image = Render(page)) {
                        Graphics g = e.Graphics;
                        g.PageUnit = GraphicsUnit.Millimeter;
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                        // Hard margins come in hundredths of an inch (× 0.254 gives millimetres).
                        // The drawing is shifted back by that amount so the label lines up with
                        // the physical paper edge rather than the printable area.
                        float left = -e.PageSettings.HardMarginX * 0.254f;
                        float top = -e.PageSettings.HardMarginY * 0.254f;
                        g.DrawImage(image, new RectangleF(left, top, size.Width, size.Height));
                    }
                    e.HasMorePages = ++page < Count;
                };
                // StandardPrintController prints without the progress dialog. Print returns true
                // once the job is sent and false when the dialog is cancelled.
                document.PrintController = new StandardPrintController();
                document.Print();
                return true;
            }
        }
    }
}
} // namespace Aldalix
