/*
 * Turns an image file into a LoadedImage holding a frozen, EXIF-upright bitmap plus file facts and
 * photo metadata. Load reads the whole file into memory. AVIF files that pass ViewRules.IsGbrAvif
 * go to LoadGbrAvif, and everything else is decoded with WIC, taking the first frame or, for ICO,
 * the largest. Before conversion, ReadMeta fills in orientation, date taken and camera. Float
 * pixel formats go through FromHdr, others are converted to BGRA32, and then the orientation is
 * applied and the pixels are copied into a fresh bitmap while scanning for transparency.
 * FormatName builds the label stored in Format, and HdrWhiteNits picks the SDR white level from
 * the monitors.
 */
using System.Globalization;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Zahvat.Viewer;

/// <summary>
/// Both loaders set Width and Height from the final bitmap, after orientation has been applied.
/// </summary>
public sealed class LoadedImage
{
    public string Path = null!;
    public BitmapSource Bitmap = null!;   // уже повёрнута по EXIF, BGRA32
    public int Width, Height;
    public bool HasAlpha;
    public string Format = null!;
    public long FileSize;
    public DateTime Modified;
    public DateTime? Taken;
    public string? Camera;                // производитель и модель камеры
    public bool Hdr;
    public float HdrPeak;

    /// <summary>
    /// Relies on Bitmap having four bytes per pixel and a size of exactly Width by Height; if
    /// either is wrong, CopyPixels throws.
    /// </summary>
    public Image32 ToImage32()            // для копирования картинки в буфер
    {
        var i = new Image32 { Width = Width, Height = Height, Bgra = new byte[Width * Height * 4] };
        Bitmap.CopyPixels(i.Bgra, Width * 4, 0);
        return i;
    }

    /// <summary>
    /// Load sets this to the decoder's frame count; LoadGbrAvif never sets it, so it stays 1 there.
    /// </summary>
    public int Frames = 1;                // сколько кадров в файле

}

public static partial class ImageLoader
{
    public static LoadedImage Load(string path)
    {
        var fi = new FileInfo(path);
        byte[] data = File.ReadAllBytes(path); // читаем целиком — файл не держим открытым

        // The cheap extension test runs first, so the content check on the bytes only runs for
        // .avif files.
        if (fi.Extension.Equals(".avif", StringComparison.OrdinalIgnoreCase)
            && ViewRules.IsGbrAvif(data))
            return LoadGbrAvif(path, fi, data);

        // With BitmapCacheOption.None the decoder reads from this stream on demand, so the stream
        // must stay open until CopyPixels below; the using disposes it only at method exit, after
        // the pixels are in buf.
        using var ms = new MemoryStream(data, writable: false);
        var decoder = BitmapDecoder.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.None);
        if (decoder.Frames.Count == 0) throw new InvalidDataException("В файле нет ни одного кадра");

        var frame = (BitmapFrame)decoder.Frames[0];
        // The comparison is strict, so among frames of equal area the earliest one wins.
        if (decoder is IconBitmapDecoder) // ICO бывает из нескольких размеров — берём самый большой
            foreach (BitmapFrame f in decoder.Frames)
                if (f.PixelWidth * f.PixelHeight > frame.PixelWidth * frame.PixelHeight) frame = f;

        var li = new LoadedImage { Path = path, FileSize = fi.Length, Modified = fi.LastWriteTime,
                                   Frames = decoder.Frames.Count, Format = FormatName(fi.Extension) };
        // Stays 1 when the file has no metadata or none of the orientation queries answers.
        int orientation = 1;
        if (frame.Metadata is BitmapMetadata md) ReadMeta(md, li, ref orientation);

        BitmapSource src = frame;
        Guid px = Guid.Empty;
        // A failed probe is swallowed, px stays Guid.Empty, and Wic.IsFloat then judges it like
        // any other value.
        try { px = Wic.PixelFormat(path); } catch { }
        if (Wic.IsFloat(px))
        {   // float-пиксели — отдельный путь
            // FromHdr decodes from the path again rather than from frame, and it receives li.
            src = FromHdr(path, li);
        }
        else if (src.Format != PixelFormats.Bgra32)
            src = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);

        // The mirror is added before the rotation, and a TransformGroup applies its children in
        // order: for angle 90 with flipH, pixels are mirrored horizontally first and then turned
        // 90°.
        var (angle, flipH) = ViewRules.FromExif(orientation);
        if (angle != 0 || flipH)
        {
            var tg = new TransformGroup();
            if (flipH) tg.Children.Add(new ScaleTransform(-1, 1));
            if (angle != 0) tg.Children.Add(new RotateTransform(angle));
            src = new TransformedBitmap(src, tg);
        }

        // These are read after the transform, so a quarter turn swaps the sides: a 4000×3000 frame
        // with angle 90 gives w = 3000, h = 4000.
        int w = src.PixelWidth, h = src.PixelHeight;
        var buf = new byte[w * h * 4];
        src.CopyPixels(buf, w * 4, 0);
        // Checks every fourth byte from index 3, which is each BGRA pixel's alpha, and stops at
        // the first value below 255; a fully opaque image is scanned to the end.
        for (int i = 3; i < buf.Length; i += 4)
            if (buf[i] != 255) { li.HasAlpha = true; break; }

        // The copy detaches the result from the decoder and the stream. At 96 DPI one pixel is one
        // device-independent unit, and Freeze makes the bitmap immutable and usable from other
        // threads.
        var final = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, buf, w * 4);
        final.Freeze();
        li.Bitmap = final;
        li.Width = w; li.Height = h;
        return li;
    }

    /// <summary>AVIF в GBR: свой декодер, признак HDR и пик — от него.</summary>
    static LoadedImage LoadGbrAvif(string path, FileInfo fi, byte[] data)
    {
        BitmapSource src;
        float peak; bool avifYuv;
        // Any decoder failure is rethrown as GbrAvifException, keeping the message and the
        // original exception as inner.
        try { src = AvifMf.Load(data, out peak, out avifYuv); }
        catch (Exception ex) { throw new GbrAvifException(ex.Message, ex); }

        // Hdr comes from the decoder's avifYuv flag and HdrPeak from its peak.
        var li = new LoadedImage { Path = path, FileSize = fi.Length, Modified = fi.LastWriteTime,
                                   Format = "AVIF", Hdr = avifYuv, HdrPeak = peak,
                                   Width = src.PixelWidth, Height = src.PixelHeight };
        // Only a TransformedBitmap is flattened; the copy assumes four bytes per pixel with stride
        // Width * 4.
        if (src is TransformedBitmap) // преобразованный битмап — собрать в обычный
        {
            var b = new byte[li.Width * li.Height * 4];
            src.CopyPixels(b, li.Width * 4, 0);
            src = BitmapSource.Create(li.Width, li.Height, 96, 96, PixelFormats.Bgra32, null, b, li.Width * 4);
        }
        src.Freeze();
        li.Bitmap = src;
        return li;
    }

    /// <summary>SDR-белый монитора — 203 nit, если узнать не вышло.</summary>
    internal static double HdrWhiteNits()
    {
        try
        {   // max по мониторам; 80 nit и меньше не принимаем
            // Takes the largest value across all monitors and uses it only if it is above 80.5; 80
            // or less, no monitors, or any exception falls back to 203. Example: monitors at 80
            // and 240 give 240, while a single monitor at 80 gives 203.
            double best = 0;
            foreach (double w in Capture.DisplayInfo.SdrWhiteNits().Values) best = Math.Max(best, w);
            if (best > 80.5) return best;
        }
        catch { }
        return 203;
    }

    // --- метаданные ---

    static void ReadMeta(BitmapMetadata md, LoadedImage li, ref int orientation)
    {
        // The queries are tried in order, and the first one that returns a value sets orientation;
        // a query that throws or fails to convert moves on to the next.
        foreach (string q in new[] { "System.Photo.Orientation", "/app1/ifd/{ushort=274}", "/ifd/{ushort=274}" })
        {
            try
            {
                if (md.GetQuery(q) is { } v) { orientation = Convert.ToInt32(v, CultureInfo.InvariantCulture); break; }
            }
            catch { }
        }
        try
        {
            // DateTaken is parsed with the current culture first, then with the invariant culture;
            // if both fail, Taken stays null.
            if (DateTime.TryParse(md.DateTaken, CultureInfo.CurrentCulture, DateTimeStyles.None, out var d) ||
                DateTime.TryParse(md.DateTaken, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                li.Taken = d;
        }
        catch { }
        try
        {
            string? make = md.CameraManufacturer?.Trim(), model = md.CameraModel?.Trim();
            // An empty model gives the make, which may itself be null. An empty make, or a model
            // that already starts with the make, gives the model alone; otherwise both are joined.
            // Example: make ABC with model ABC-1 gives ABC-1, and make ABC with model Q7 gives ABC
            // Q7.
            li.Camera = string.IsNullOrEmpty(model) ? make
                      : string.IsNullOrEmpty(make) || model.StartsWith(make, StringComparison.OrdinalIgnoreCase) ? model
                      : make + " " + model;
        }
        catch { }
    }

    /// <summary>
    /// The switch uses the lowercased extension, but the CodecHint lookup and the fallback label
    /// use ext as passed. An unlisted extension becomes its uppercase text without the dot,
    /// prefixed with RAW when the hint contains RAW; for example, .xyz becomes XYZ or RAW XYZ.
    /// </summary>
    public static string FormatName(string ext) => ext.ToLowerInvariant() switch
    {
        ".jpg" or ".jpe" or ".jpeg" or ".jfif" => "JPEG",
        ".tif" or ".tiff"                      => "TIFF",
        ".heic" or ".heif"                     => "HEIC",
        ".jxr" or ".wdp"                       => "JPEG XR",
        ".jxl"                                 => "JPEG XL",
        ".dib"                                 => "BMP",
        ".ico"                                 => "Значок ICO",
        ""                                     => "", // без расширения — формат не показываем
        _ => ViewRules.CodecHint("x" + ext) is { } hint && hint.Contains("RAW")
             ? "RAW " + ext.TrimStart('.').ToUpperInvariant()
             : ext.TrimStart('.').ToUpperInvariant(),
    };
}
