/*
 * Builds LabelBatch values from dictionaries shaped like a server reply and renders them with
 * LabelSheet. Each PNG is read back through a ZXing QR decoder, and the PDF is checked through its
 * cross-reference table. The batch constructor rejects bad codes before any rendering. The sheet
 * takes a size from LabelSheet.Sizes and an optional index that renders one label while keeping
 * its batch number.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Aldalix.Tests
{
    // Label batches and the PDF and PNG outputs that one rendering path feeds.
    public class LabelsTests
    {
        static LabelBatch Batch(params string[] codes)
        {
            return new LabelBatch(new System.Collections.Generic.Dictionary<string, object> { { "id", "b1" }, { "createdAt", "2026-12-01T02:00:00Z" }, { "codes", codes } });
        }

        /// <summary>
        /// Three valid codes, each a fixed prefix followed by 24 uppercase letters or digits.
        /// </summary>
        static readonly string[] Codes = { "YMC1" + new string('A', 24), "YMC1" + new string('0', 23) + "F", "YMC10123456789ABCDEF01234567" };

        static string Read(string file)
        {
            using (var image = new Bitmap(file))
            {
                // The red channel stands in for luminance, one byte per pixel, row by row.
                var gray = new byte[image.Width * image.Height];
                for (var y = 0; y < image.Height; y++)
                    for (var x = 0; x < image.Width; x++) gray[y * image.Width + x] = image.GetPixel(x, y).R;
                var source = new ZXing.PlanarYUVLuminanceSource(gray, image.Width, image.Height, 0, 0, image.Width, image.Height, false);
                return new ZXing.QrCode.QRCodeReader().decode(new ZXing.BinaryBitmap(new ZXing.Common.HybridBinarizer(source))).Text;
            }
        }

        [Fact]
        public void BatchRefusesMalformedMissingOrRepeatedCodes()
        {
            // Lowercase letters make a code malformed.
            Assert.Throws<InvalidDataException>(() => Batch("YMC1" + new string('a', 24)));
            Assert.Throws<InvalidDataException>(() => Batch(Codes[0], Codes[1], Codes[0]));
            Assert.Throws<InvalidDataException>(() => Batch());
            // The 101 codes are all unique: X24 pads the index to 24 hex digits, so 10 becomes
            // twenty-three zeros then A.
            Assert.Throws<InvalidDataException>(() => Batch(Enumerable.Range(0, 101).Select(i => "YMC1" + i.ToString("X24")).ToArray()));
            // An empty createdAt is refused.
            Assert.Throws<InvalidDataException>(() => new LabelBatch(J.Codec().DeserializeObject("{\"id\":\"b\",\"createdAt\":\"\",\"codes\":[\"" + Codes[0] + "\"]}")));
            Assert.Equal(Codes, Batch(Codes).Codes);
        }

        [Fact]
        public void PngLabelsAreNumberedByBatchPositionAndTheirCodesReadBack()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var saved = new LabelSheet(Batch(Codes), LabelSheet.Sizes[0]).SavePng(folder);
                var files = Directory.GetFiles(saved).Select(Path.GetFileName).OrderBy(x => x).ToArray();
                // Files are numbered from 001 by their position in the batch.
                Assert.Equal(new[] { "标签-001.png", "标签-002.png", "标签-003.png" }, files);
                for (var i = 0; i < files.Length; i++) Assert.Equal(Codes[i], Read(Path.Combine(saved, files[i])));
                // Index 1 renders only the second label, which is still named 002.
                var single = new LabelSheet(Batch(Codes), LabelSheet.Sizes[2], 1).SavePng(folder);
                Assert.Equal(Codes[1], Read(Directory.GetFiles(single).Single(f => f.EndsWith("标签-002.png"))));
                // Index 3 is past the end of a three-code batch.
                Assert.Throws<ArgumentOutOfRangeException>(() => new LabelSheet(Batch(Codes), LabelSheet.Sizes[0], 3));
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void PdfHasOnePageALabelAndAnXrefPointingAtEachObject()
        {
            using (var stream = new MemoryStream())
            {
                new LabelSheet(Batch(Codes), LabelSheet.Sizes[1]).SavePdf(stream);
                // ISO-8859-1 maps each byte to one character, so string positions equal byte
                // offsets.
                var text = Encoding.GetEncoding("ISO-8859-1").GetString(stream.ToArray());
                Assert.StartsWith("%PDF-1.4\n", text);
                // Page objects sit three numbers apart, so each label adds three objects.
                Assert.Contains("/Type /Pages /Count 3 /Kids [3 0 R 6 0 R 9 0 R]", text);
                Assert.Equal(3, Regex.Matches(text, "/Type /Page /Parent 2 0 R /MediaBox \\[0 0 113.3858 85.0394\\]").Count);
                var xref = int.Parse(Regex.Match(text, "startxref\n(\\d+)\n%%EOF\n$").Groups[1].Value);
                // The table holds twelve entries, the free entry 0 plus objects 1 to 11, which is
                // 2 + 3 × 3.
                Assert.StartsWith("xref\n0 12\n0000000000 65535 f \n", text.Substring(xref));
                var offsets = Regex.Matches(text.Substring(xref), "(\\d{10}) 00000 n \n").Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).ToArray();
                Assert.Equal(11, offsets.Length);
                // Each in-use offset must land exactly on the start of its object.
                for (var i = 0; i < offsets.Length; i++) Assert.StartsWith((i + 1) + " 0 obj\n", text.Substring(offsets[i]));
                // 640 × 480 one-bit pixels packed eight to a byte give 38400 bytes.
                Assert.Contains("/Width 640 /Height 480 /ColorSpace /DeviceGray /BitsPerComponent 1 /Interpolate false /Length 38400 >>", text);
            }
        }
    }
}
