/*
 * Turns a file path into a LoadedImage whose Bitmap is a frozen bitmap with orientation already
 * applied. PDFs go to PdfDoc, which renders only the first page at a capped size. AVIF files that
 * ViewRules flags go to a separate decoder. Everything else goes through a WIC BitmapDecoder, and
 * float pixel formats are handed to FromHdr. EXIF orientation, capture date and camera are read
 * from the chosen frame's metadata before the pixels are copied out, and the public ScreenScale
 * field decides the pixel size of PDF pages.
 */
using System;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Zahvat.Viewer;

public static partial class ImageLoader
{
    /// <summary>
    /// PageSize multiplies point sizes by this value, so at 1.5 a 600-point side becomes 900
    /// pixels.
    /// </summary>
    public static double ScreenScale = 1; // пикселей экрана на точку документа

    // Первый показ PDF: длинная сторона страницы не больше стольких пикселей.
    private const int FirstRenderSide = 1600;

    /// <summary>
    /// Throws on an unreadable file, a decoder error or a file with no frames. The returned bitmap
    /// is frozen, so any thread can read it.
    /// </summary>
    public static LoadedImage Load(string path)
    {
        var fi = new FileInfo(path);
        // PDF is picked by extension alone, before any bytes are read.
        if (fi.Extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase)) return LoadPdf(path, fi);

        // Такие AVIF понимает только своё декодирование: WIC грузит их молча неверно.
        var raw = File.ReadAllBytes(path);
        if (fi.Extension.Equals(".avif", StringComparison.OrdinalIgnoreCase) && ViewRules.IsGbrAvif(raw)) return LoadGbrAvif(path, fi, raw);
        // The whole file is read into memory once, so the AVIF check and the WIC decode share one
        // buffer. The using declaration keeps the stream open until the method returns, after
        // CopyPixels has pulled the pixels.
        using var ms = new MemoryStream(raw, writable: false);

        var dec = BitmapDecoder.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.Default);
        if (dec.Frames.Count == 0) throw new InvalidDataException("В файле нет ни одного кадра");
        var frame = dec.Frames[0];
        // The product is computed in long so large frames cannot overflow it. On a tie the earlier
        // frame is kept.
        if (dec is IconBitmapDecoder)                               // в .ico берём самый крупный вложенный кадр
            foreach (var f in dec.Frames)
                if ((long)f.PixelWidth * f.PixelHeight > (long)frame.PixelWidth * frame.PixelHeight) frame = f;

        var li = new LoadedImage { Path = path, FileSize = fi.Length, Modified = fi.LastWriteTime,
                                   Frames = dec.Frames.Count, Format = FormatName(fi.Extension) };
        // EXIF value 1 means no turn and no mirror. It stays 1 when metadata is missing or no
        // orientation path can be read.
        int orientation = 1;
        if (frame.Metadata is BitmapMetadata md) ReadMeta(md, li, ref orientation);

        BitmapSource src = frame;
        Guid fmt = Guid.Empty;
        // A failed pixel-format probe is ignored and leaves fmt as Guid.Empty for IsFloat to
        // judge.
        try { fmt = Wic.PixelFormat(path); } catch { }
        // Float frames take their pixels from FromHdr instead of the decoded frame. Other formats
        // are converted to Bgra32 so the copy below can count 4 bytes per pixel.
        if (Wic.IsFloat(fmt)) src = FromHdr(path, li);
        else if (src.Format != PixelFormats.Bgra32) src = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);

        var (quarter, mirror) = ViewRules.FromExif(orientation);
        if (quarter != 0 || mirror)
        {
            // The mirror goes into the group before the rotation, so the flip is applied first and
            // the turn second.
            var tf = new TransformGroup();
            if (mirror) tf.Children.Add(new ScaleTransform(-1, 1));
            if (quarter != 0) tf.Children.Add(new RotateTransform(quarter));
            src = new TransformedBitmap(src, tf);
        }

        // Size is read after the transform, so a quarter turn of a 4000×3000 photo yields
        // 3000×4000.
        int w = src.PixelWidth, h = src.PixelHeight;
        var px = new byte[w * h * 4];
        src.CopyPixels(px, w * 4, 0);
        // Starts at index 3, the alpha byte of the first BGRA pixel, and steps one pixel at a
        // time. The first alpha byte below 255 sets HasAlpha and stops the scan.
        for (int i = 3; i < px.Length; i += 4)
            if (px[i] != 255) { li.HasAlpha = true; break; }

        // The flat buffer becomes a fresh 96 DPI bitmap, whatever DPI the file declared.
        var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, px, w * 4);
        bmp.Freeze();
        li.Bitmap = bmp;
        li.Width = w;
        li.Height = h;
        return li;
    }

    // AVIF, который WIC читает неверно, декодируем сами; HDR-кадр приходит уже растонированным.
    private static LoadedImage LoadGbrAvif(string path, FileInfo fi, byte[] data)
    {
        BitmapSource bmp;
        float peak;
        bool pq;
        // Any decoder failure is rethrown as GbrAvifException, keeping the message and the
        // original as the inner exception.
        try { bmp = AvifMf.Load(data, out peak, out pq); }
        catch (Exception ex) { throw new GbrAvifException(ex.Message, ex); }
        var li = new LoadedImage { Path = path, FileSize = fi.Length, Modified = fi.LastWriteTime,
                                   Format = "AVIF", Hdr = pq, HdrPeak = peak,
                                   Width = bmp.PixelWidth, Height = bmp.PixelHeight };
        // Only a TransformedBitmap is flattened; any other result is frozen as it came.
        if (bmp is TransformedBitmap)
        {
            // Повёрнутый кадр сводим в плоский буфер.
            var px = new byte[li.Width * li.Height * 4];
            bmp.CopyPixels(px, li.Width * 4, 0);
            bmp = BitmapSource.Create(li.Width, li.Height, 96, 96, PixelFormats.Bgra32, null, px, li.Width * 4);
        }
        bmp.Freeze();
        li.Bitmap = bmp;
        return li;
    }

    // Яркость SDR-белого: наибольшая по мониторам, иначе 203 нит.
    internal static double HdrWhiteNits()
    {
        try
        {
            // Takes the largest reported SDR white level. Levels at or below 80.5, an empty list
            // and any exception all fall back to 203: monitors at 80 and 240 give 240, no monitors
            // give 203.
            double v = 0;
            foreach (var x in Capture.DisplayInfo.SdrWhiteNits().Values) v = Math.Max(v, x);
            if (v > 80.5) return v;
        }
        catch { }
        return 203;
    }

    // Ориентация и дата из метаданных: разные декодеры прячут их по-разному.
    private static readonly string[] OrientationPaths = { "System.Photo.Orientation", "/app1/ifd/{ushort=274}", "/ifd/{ushort=274}" };

    /// <summary>
    /// Orientation paths are tried in order, and the first one that yields a convertible value
    /// wins. A failed query or conversion is swallowed and the next path is tried. Date and camera
    /// sit in their own try blocks, so one bad field does not lose the others.
    /// </summary>
    private static void ReadMeta(BitmapMetadata md, LoadedImage li, ref int orientation)
    {
        foreach (var p in OrientationPaths)
            try { if (md.GetQuery(p) is { } o) { orientation = Convert.ToInt32(o, System.Globalization.CultureInfo.InvariantCulture); break; } }
            catch { }
        try
        {
            string s = md.DateTaken;
            // Parses with the user's culture first, then the invariant culture. If both fail,
            // Taken stays unset.
            if (DateTime.TryParse(s, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out var t) ||
                DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out t))
                li.Taken = t;
        }
        catch { }
        try
        {
            var maker = md.CameraManufacturer?.Trim(); var model = md.CameraModel?.Trim();
            // The maker is dropped when the model already begins with it: Canon with Canon EOS R5
            // gives Canon EOS R5, while NIKON with Z 6 gives NIKON Z 6. An empty model yields the
            // maker as is, even null.
            li.Camera = string.IsNullOrEmpty(model) ? maker
                      : string.IsNullOrEmpty(maker) || model.StartsWith(maker, StringComparison.OrdinalIgnoreCase) ? model : maker + " " + model;
        }
        catch { }
    }

    // ----- PDF: движок в PdfDoc; здесь открываем и рисуем первую страницу -----

    private static LoadedImage LoadPdf(string path, FileInfo fi)
    {
        // Opening and rendering run on PdfDoc's worker thread, and this method blocks until each
        // finishes.
        var doc = PdfDoc.OpenAsync(path).GetAwaiter().GetResult();
        // If sizing or rendering throws, the document is disposed before the exception propagates.
        // On success the LoadedImage owns it through Pdf.
        try
        {
            var (w, h) = PageSize(doc, 0);
            // k only ever shrinks. A 2480×3508 page gives k ≈ 0.456 and a 1131×1600 render, while
            // Width and Height keep 2480×3508, so the view lays the smaller bitmap out at full
            // page size.
            double k = Math.Min(1.0, FirstRenderSide / (double)Math.Max(w, h));
            var src = doc.RenderAsync(0, (int)Math.Round(w * k), (int)Math.Round(h * k)).GetAwaiter().GetResult();
            return new LoadedImage
            {
                Path = path, FileSize = fi.Length, Modified = fi.LastWriteTime,
                Format = "PDF", Pdf = doc, Page = 0,
                Bitmap = src, Width = w, Height = h,
            };
        }
        catch { doc.Dispose(); throw; }
    }

    // Размер страницы в пикселях при текущем масштабе экрана.
    public static (int w, int h) PageSize(PdfDoc doc, int page)
    {
        // A page index outside Sizes throws. A 595.5×842 point page at ScreenScale 1.5 gives
        // 893×1263, and neither side ever drops below 1.
        var (pw, ph) = doc.Sizes[page];
        return (Math.Max(1, (int)Math.Round(pw * ScreenScale)),
                Math.Max(1, (int)Math.Round(ph * ScreenScale)));
    }

    /// <summary>
    /// Matching is case-insensitive through lowercasing, and an empty extension gives an empty
    /// name. Unlisted extensions become their upper-case form, with a RAW prefix when the codec
    /// hint for the x-prefixed extension mentions RAW. So .cr2 can become RAW CR2, and .png becomes
    /// PNG when its hint has no RAW.
    /// </summary>
    public static string FormatName(string ext) => ext.ToLowerInvariant() switch
    {
        ".pdf" => "PDF",
        ".jpg" or ".jpe" or ".jpeg" or ".jfif" => "JPEG",
        ".tif" or ".tiff" => "TIFF",
        ".heic" or ".heif" => "HEIC",
        ".jxr" or ".wdp" => "JPEG XR",
        ".jxl" => "JPEG XL",
        ".dib" => "BMP",
        ".ico" => "Значок ICO",
        "" => "",
        _ => ViewRules.CodecHint("x" + ext)?.Contains("RAW") == true ? "RAW " + ext.TrimStart('.').ToUpperInvariant()
                                                                     : ext.TrimStart('.').ToUpperInvariant(),
    };
}
