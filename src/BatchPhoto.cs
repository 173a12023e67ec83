/*
 * Reads QR codes from one local image file and turns a text into a QR module grid. BatchPhoto
 * picks and checks the file, converts its first frame into an 8-bit gray buffer and a small
 * preview, and passes the buffer to PhotoQr.Scan. Scan returns positions as fractions of the
 * stored pixel grid, and BatchPhoto then remaps them to the upright orientation read from the
 * image metadata. The ZXing assembly is loaded from an embedded resource by an AssemblyResolve
 * handler, which BatchPhoto's static constructor installs.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Reflection;
using ZXing;
using ZXing.Common;
using ZXing.QrCode.Internal;
using ZXingQRCodeWriter = ZXing.QrCode.QRCodeWriter;
using ZXing.Multi.QrCode;

namespace Aldalix {
  static class BatchPhoto {
    /// <summary>
    /// The assembly is loaded once, on the first resolve. A missing resource ends the load with an
    /// exception that carries a message for the user.
    /// </summary>
    readonly static Lazy<Assembly> Library = new Lazy<Assembly>(() => {
      using(var resource = typeof(BatchPhoto).Assembly.GetManifestResourceStream("Aldalix.zxing.dll"))
      using(var memory = new MemoryStream()) {
        if(resource == null) throw new InvalidOperationException("缺少二维码识别组件，请重新安装「ICHNAIA」。");
        resource.CopyTo(memory);
        return Assembly.Load(memory.ToArray());
      }
    });

    static BatchPhoto() {
      AppDomain.CurrentDomain.AssemblyResolve += (sender, args) => {
        // The handler answers only for the simple name zxing, and only when the embedded copy's
        // full name matches the request exactly. Every other request gets null.
        if(new AssemblyName(args.Name).Name != "zxing") return null;
        var library = Library.Value;
        return library.FullName == args.Name ? library : null;
      };
    }

    internal static bool[,] LabelMatrix(string code) =>
      PhotoQr.Encode(code);

    internal async static Task<string[]> Read(Window owner) =>
      Unique(await ReadAnchors(owner));

    /// <summary>
    /// The dialog runs on the calling thread and decoding runs on the thread pool. A cancelled
    /// dialog gives an empty array, while decode failures come out of the awaited task as
    /// InvalidOperationException.
    /// </summary>
    internal async static Task<Anchor[]> ReadAnchors(Window owner) {
      var dialog = new OpenFileDialog {
        Title = "选择包含一个或多个二维码的图片",
        Filter = "图片文件|*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff",
        CheckFileExists = true,
        Multiselect = false,
        RestoreDirectory = true
      };
      if(dialog.ShowDialog(owner) != true) return new Anchor[0];
      var file = dialog.FileName;
      return await Task.Run(() => DecodeAnchors(file));
    }

    static string[] Unique(Anchor[] anchors) =>
      anchors.Select(a => a.Text).Distinct(StringComparer.Ordinal).ToArray();

    internal static string[] Decode(string file) =>
      Unique(DecodeAnchors(file));

    internal static Anchor[] DecodeAnchors(string file) {
      byte[] pixels;
      int width, height, orientation = 1;
      BitmapSource preview;
      // Every failure here leaves as InvalidOperationException. PhotoProblem is already one and is
      // rethrown unchanged so that its specific message survives the generic catch.
      try {
        var path = System.IO.Path.GetFullPath(file);
        // UNC paths are refused by their leading backslashes before DriveInfo is built, and mapped
        // drive letters are refused by their drive type.
        if(path.StartsWith(@"\\", StringComparison.Ordinal) || new DriveInfo(System.IO.Path.GetPathRoot(path)).DriveType == DriveType.Network) throw new PhotoProblem("请先把图片保存在本机，再选择本地文件。");
        using(var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
          if(source.Length > 96 * 1024 * 1024) throw new PhotoProblem("图片超过 96 MB，请先裁剪或缩小。");
          // With BitmapCacheOption.None the pixels are read from the open stream, so Grayscale
          // must run inside this using block.
          var decoder = BitmapDecoder.Create(source, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.None);
          var frame = decoder.Frames[0];
          width = frame.PixelWidth;
          height = frame.PixelHeight;
          // The long cast keeps the product from overflowing. For example, 8000x8000 (64,000,000
          // pixels) passes and 8001x8000 fails.
          if(width > 20000 || height > 20000 || (long)width * height > 64000000) throw new PhotoProblem("图片像素过多，请裁剪到二维码所在的区域。");
          try {
            // If the metadata is missing, unreadable or not convertible, orientation stays 1,
            // which means no correction.
            if(frame.Metadata is BitmapMetadata meta)
              orientation = Convert.ToInt32(meta.GetQuery("/app1/ifd/{ushort=274}") ?? meta.GetQuery("/ifd/{ushort=274}") ?? 1);
          }
          catch(Exception) { orientation = 1; }
          pixels = Grayscale(frame, width, height, orientation, out preview);
        }
      }
      catch(PhotoProblem) { throw; }
      catch(UnauthorizedAccessException) { throw new InvalidOperationException("没有读取该图片的权限，请改选可访问的本机图片。"); }
      catch(Exception) { throw new InvalidOperationException("无法读取图片，请检查文件是否完整，或改选清晰的 JPG、PNG 图片。"); }
      Anchor[] anchors;
      try { anchors = PhotoQr.Scan(pixels, width, height); }
      catch(Exception) { throw new InvalidOperationException("二维码识别失败，请裁剪后重试，或重新安装「ICHNAIA」。"); }
      if(anchors.Length == 0) throw new InvalidOperationException("未识别到二维码。请确保码面完整、清晰，四周有留白。");
      foreach(var hit in anchors) {
        hit.Preview = preview;
        var x = hit.X;
        var y = hit.Y;
        // Hits are mapped the same way as the preview is turned. Orientation 6 rotates the preview
        // 90°, so a stored hit at (0.2, 0.3) becomes (0.7, 0.2). Orientations 5 to 8 swap the
        // axes, so the spans swap too.
        if(orientation >= 5 && orientation <= 8) {
          hit.X = orientation == 6 || orientation == 7 ? 1 - y : y;
          hit.Y = orientation == 7 || orientation == 8 ? 1 - x : x;
          var span = hit.SpanX;
          hit.SpanX = hit.SpanY;
          hit.SpanY = span;
        }
        else {
          // Orientation 2 mirrors X, 4 mirrors Y and 3 mirrors both. Any other value leaves the
          // hit unchanged.
          if(orientation == 2 || orientation == 3) hit.X = 1 - x;
          if(orientation == 3 || orientation == 4) hit.Y = 1 - y;
        }
      }
      return anchors;
    }

    /// <summary>
    /// The frame is read in bands of 64 rows, so only one band of premultiplied BGRA is held at a
    /// time. Each band fills the full-size gray buffer and also the preview, which samples every
    /// step-th pixel.
    /// </summary>
    static byte[] Grayscale(BitmapSource frame, int width, int height, int orientation, out BitmapSource preview) {
      var bgra = new FormatConvertedBitmap(frame, PixelFormats.Pbgra32, null, 0);
      var gray = new byte[width * height];
      var stride = width * 4;
      var row = new byte[stride * Math.Min(height, 64)];
      // step keeps the preview's long side at most 1440 pixels. For example, 4000x3000 gives
      // (4000+1439)/1440 = 3 and a 1334x1000 preview.
      var step = (Math.Max(width, height) + 1439) / 1440;
      var previewWidth = (width + step - 1) / step;
      var previewHeight = (height + step - 1) / step;
      var pixels = new byte[previewWidth * previewHeight * 4];
      for(var top = 0; top < height; top += 64) {
        var band = Math.Min(64, height - top);
        bgra.CopyPixels(new System.Windows.Int32Rect(0, top, width, band), row, stride, 0);
        var p = 0;
        var g = top * width;
        while(p < stride * band) {
          // The weights 29/150/77 for blue/green/red add up to 256, so >>8 keeps the result in
          // 0–255. Adding 255 minus alpha composites onto white, so a fully transparent pixel
          // becomes 255.
          gray[g] = (byte)(255 - row[p + 3] + ((29 * row[p] + 150 * row[p + 1] + 77 * row[p + 2]) >> 8));
          p += 4;
          g++;
        }
        // Sampling starts at the first multiple of step at or after the band's top, which keeps
        // the sampled rows evenly spaced across bands. With step 3 and top 64, the first sampled
        // row is 66.
        for(var y = (top + step - 1) / step * step; y < top + band; y += step) {
          var target = y / step * previewWidth * 4;
          var x = 0;
          var src = (y - top) * stride;
          while(x < width) {
            var raise = 255 - row[src + 3];
            pixels[target++] = (byte)(row[src] + raise);
            pixels[target++] = (byte)(row[src + 1] + raise);
            pixels[target++] = (byte)(row[src + 2] + raise);
            pixels[target++] = 255;
            x += step;
            src += step * 4;
          }
        }
      }
      preview = BitmapSource.Create(previewWidth, previewHeight, 96, 96, PixelFormats.Bgra32, null, pixels, previewWidth * 4);
      var transform = new TransformGroup();
      // Orientations 5 and 7 combine a mirror with a 90° turn. Orientation 6 turns 90° and 8 turns
      // 270°.
      if(orientation == 2 || orientation == 7) transform.Children.Add(new ScaleTransform(-1, 1));
      if(orientation == 4 || orientation == 5) transform.Children.Add(new ScaleTransform(1, -1));
      if(orientation == 3) transform.Children.Add(new RotateTransform(180));
      if(orientation >= 5 && orientation <= 8) transform.Children.Add(new RotateTransform(orientation == 8 ? 270 : 90));
      if(transform.Children.Count > 0) preview = new TransformedBitmap(preview, transform);
      // Freezing lets a preview built on a pool thread be used on the UI thread.
      preview.Freeze();
      return gray;
    }

    internal sealed class Anchor {
      internal double X, Y, SpanX, SpanY;
      internal BitmapSource Preview;
      internal string Text;
    }

    sealed class PhotoProblem : InvalidOperationException {
      internal PhotoProblem(string message) : base(message) { }
    }
  }

  static class PhotoQr {
    /// <summary>
    /// NoInlining keeps ZXing types out of the compiled callers in BatchPhoto. When reached through
    /// BatchPhoto, zxing is therefore resolved only after the static constructor has hooked
    /// AssemblyResolve.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static bool[,] Encode(string code) {
      var hints = new Dictionary<EncodeHintType, object> { { EncodeHintType.ERROR_CORRECTION, ErrorCorrectionLevel.M }, { EncodeHintType.MARGIN, 4 } };
      // A requested size of 1x1 makes the writer return its smallest rendering: one cell per
      // module, with the 4-module margin included.
      var encoded = new ZXingQRCodeWriter().encode(code, BarcodeFormat.QR_CODE, 1, 1, hints);
      var modules = new bool[encoded.Width, encoded.Height];
      for(var y = 0; y < encoded.Height; y++)
        for(var x = 0; x < encoded.Width; x++)
          modules[x, y] = encoded[x, y];
      return modules;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static BatchPhoto.Anchor[] Scan(byte[] pixels, int width, int height) {
      var reader = new Reader();
      var longSide = Math.Max(width, height);
      // scale is ceil(longSide/1800). A 4000x3000 image gives 3, so 3x3 blocks are averaged into
      // 1333x1000 and edge pixels past w*scale are dropped.
      var scale = (longSide + 1799) / 1800;
      if(scale > 1) {
        var w = width / scale;
        var h = height / scale;
        var reduced = new byte[w * h];
        for(var y = 0; y < h; y++)
          for(var x = 0; x < w; x++) {
            var source = (y * width + x) * scale;
            var sum = 0;
            for(var dy = 0; dy < scale; dy++)
              for(var dx = 0; dx < scale; dx++)
                sum += pixels[source + dy * width + dx];
            reduced[y * w + x] = (byte)(sum / (scale * scale));
          }
        reader.Region(reduced, w, h, 0, 0, w, h, scale);
      }
      else reader.Region(pixels, width, height, 0, 0, width, height);
      // Overlapping tiles rescan at full resolution, for codes too small to survive the reduction.
      // The tile side is two thirds of the long side, clamped to 360–1180.
      var side = Math.Min(1180, Math.Max(360, longSide * 2 / 3));
      var tileWidth = Math.Min(width, side);
      var tileHeight = Math.Min(height, side);
      if(tileWidth < width || tileHeight < height)
        foreach(var top in Positions(height, tileHeight))
          foreach(var left in Positions(width, tileWidth))
            reader.Region(pixels, width, height, left, top, tileWidth, tileHeight);
      return reader.Anchors(width, height);
    }

    sealed class Reader {
      sealed class Hit { internal double X, Y, Radius; internal int Scale; internal string Text; }

      readonly List<Hit> hits = new List<Hit>();
      readonly QRCodeMultiReader reader = new QRCodeMultiReader();
      readonly Dictionary<DecodeHintType, object> hints = new Dictionary<DecodeHintType, object>{
        {DecodeHintType.TRY_HARDER, true}
      };
      /// <summary>
      /// Counts finder-point callbacks during one Find. The Crowded exception is not a
      /// ReaderException, so Find lets it through to Region.
      /// </summary>
      int centers;

      internal Reader() {
        hints[DecodeHintType.NEED_RESULT_POINT_CALLBACK] = new ResultPointCallback(p => {
          if(++centers > 68) throw new Crowded();
        });
      }

      /// <summary>
      /// Spans are 5.2 radii, about 1.04 times the corner-to-corner distance, and unlike the
      /// centers they are not clamped.
      /// </summary>
      internal BatchPhoto.Anchor[] Anchors(int width, int height) =>
        hits.Select(hit => new BatchPhoto.Anchor {
          X = Math.Max(0, Math.Min(1, hit.X / width)),
          Y = Math.Max(0, Math.Min(1, hit.Y / height)),
          Text = hit.Text,
          SpanX = hit.Radius * 5.2 / width,
          SpanY = hit.Radius * 5.2 / height
        }).ToArray();

      internal void Region(byte[] data, int width, int height, int x, int y, int w, int h, int scale = 1) {
        // Regions under 21 pixels on a side are skipped, which also ends the splitting recursion.
        if(w < 21 || h < 21) return;
        var source = new PlanarYUVLuminanceSource(data, width, height, x, y, w, h, false);
        try {
          // The global-histogram binarizer is tried only when the hybrid one finds nothing. The
          // inverted pass always runs, for light-on-dark codes.
          if(!Find(new HybridBinarizer(source), x, y, scale))
            Find(new GlobalHistogramBinarizer(source), x, y, scale);
          Find(new HybridBinarizer(source.invert()), x, y, scale);
        }
        catch(Crowded) {
          // A crowded region is split along its longer side into two 3/5 stripes that overlap by
          // 1/5. Width 1000 gives 600-wide stripes starting at 0 and 400. Hits added before the
          // throw are kept.
          if(w >= h) {
            var stripe = w * 3 / 5;
            Region(data, width, height, x, y, stripe, h, scale);
            Region(data, width, height, x + w - stripe, y, stripe, h, scale);
          }
          else {
            var stripe = h * 3 / 5;
            Region(data, width, height, x, y, w, stripe, scale);
            Region(data, width, height, x, y + h - stripe, w, stripe, scale);
          }
        }
      }

      bool Find(Binarizer binarizer, int x, int y, int scale) {
        try {
          centers = 0;
          var bitmap = new BinaryBitmap(binarizer);
          var results = reader.decodeMultiple(bitmap, hints);
          if(results != null && results.Length > 0) {
            foreach(var result in results) Add(result, x, y, scale);
            return true;
          }
          var single = reader.decode(bitmap, hints);
          if(single != null) { Add(single, x, y, scale); return true; }
        }
        catch(ReaderException) { }
        return false;
      }

      void Add(Result result, int x, int y, int scale) {
        if(result == null || string.IsNullOrEmpty(result.Text)) return;
        var points = result.ResultPoints;
        if(points == null || points.Length < 3) return;
        // Points 0 and 2 are treated as opposite corners: their midpoint is the center and their
        // distance is the diagonal. The radius is a fifth of the diagonal in full-resolution
        // pixels, so a diagonal of 100 at scale 3 gives 60.
        double w = points[0].X - points[2].X;
        double h = points[0].Y - points[2].Y;
        var hit = new Hit { X = (x + (points[0].X + points[2].X) * .5) * scale, Y = (y + (points[0].Y + points[2].Y) * .5) * scale, Radius = Math.Max(3, .2 * scale * Math.Sqrt(w * w + h * h)), Scale = scale, Text = result.Text };
        // A center that lies within the smaller radius of a known hit counts as the same code,
        // whatever its text. The finer-scale find replaces the known hit, so tile hits win over
        // the reduced pass.
        for(var i = 0; i < hits.Count; i++) {
          var known = hits[i];
          w = known.X - hit.X;
          h = known.Y - hit.Y;
          var near = Math.Min(hit.Radius, known.Radius);
          if(w * w + h * h <= near * near) {
            if(scale < known.Scale) hits[i] = hit;
            return;
          }
        }
        hits.Add(hit);
      }
      sealed class Crowded : Exception { }
    }

    /// <summary>
    /// Offsets run from 0 to slack inclusive and are at most two thirds of a side apart. Length
    /// 4000 with side 1180 gives step 786, count 4, and offsets 0, 705, 1410, 2115 and 2820.
    /// </summary>
    static IEnumerable<int> Positions(int length, int side) {
      var slack = length - side;
      if(slack == 0) { yield return 0; yield break; }
      var step = side * 2 / 3;
      var count = (slack + step - 1) / step;
      for(var i = 0; i <= count; i++) yield return i * slack / count;
    }
  }
}
