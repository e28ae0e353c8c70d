/*
 * Builds the result of a capture and sends it on. Compose cuts the selection out of the
 * per-monitor BGRA frames into one Image32. ToBitmap wraps such an image as a frozen Bgra32
 * bitmap, which the clipboard, thumbnail and non-jpg saving all go through. NextPath picks a free
 * time-stamped name, and SaveFile writes the image under it.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Zahvat.Capture;

namespace Zahvat;

/// <summary>Куда идёт снимок: склейка выделения, файл, буфер обмена, миниатюра.</summary>
internal static class Output
{
    /// <summary>Выделение r (физические пиксели) из кадров экранов; непокрытое — непрозрачный чёрный.</summary>
    public static Image32 Compose(List<MonitorShot> shots, Int32Rect r)
    {
        var dst = new byte[r.Width * r.Height * 4];
        // Every alpha byte starts at 255, so pixels no monitor covers end up opaque black.
        for (int i = 3; i < dst.Length; i += 4) dst[i] = 255;
        foreach (var s in shots)
        {
            // Intersects the selection with this monitor. For a selection at X=100 of width 300
            // and a monitor at X=0 of width 200, this gives x0=100 and x1=200, so 100 pixels per
            // row are copied. An empty vertical overlap simply skips the row loop.
            int x0 = Math.Max(r.X, s.X), x1 = Math.Min(r.X + r.Width, s.X + s.Width);
            int y0 = Math.Max(r.Y, s.Y), y1 = Math.Min(r.Y + r.Height, s.Y + s.Height);
            if (x0 >= x1) continue;
            for (int y = y0; y < y1; y++)
                Buffer.BlockCopy(s.Bgra, ((y - s.Y) * s.Width + x0 - s.X) * 4,
                                 dst, ((y - r.Y) * r.Width + x0 - r.X) * 4, (x1 - x0) * 4);
        }
        return new Image32 { Width = r.Width, Height = r.Height, Bgra = dst };
    }

    /// <summary>В буфер обмена; пока он занят — ещё несколько попыток.</summary>
    public static bool CopyToClipboard(Image32 img)
    {
        var bmp = ToBitmap(img);
        for (int i = 0; i < 5; i++)
        {
            // A COMException here means the clipboard is busy. The code makes five tries, 50 ms
            // apart, before giving up with false.
            try { Clipboard.SetImage(bmp); return true; }
            catch (COMException) { Thread.Sleep(50); }
        }
        return false;
    }

    /// <summary>Имя снимка по текущему времени: «Снимок 2025-01-31 14.05.09» + suffix + "." + ext.</summary>
    public static string FileName(string ext, string suffix)
        => "Снимок " + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss", CultureInfo.InvariantCulture) + suffix + "." + ext;

    /// <summary>Первый свободный путь в папке: имя, затем «… (2)», «… (3)».</summary>
    public static string NextPath(string folder, string ext, string suffix)
    {
        var name = FileName(ext, suffix);
        var stem = Path.GetFileNameWithoutExtension(name);
        var path = Path.Combine(folder, name);
        // The counter goes on the stem, which already holds the suffix: "X.png" is followed by "X
        // (2).png", then "X (3).png".
        for (int n = 2; File.Exists(path); n++) path = Path.Combine(folder, $"{stem} ({n}).{ext}");
        return path;
    }

    /// <summary>Пишет снимок в path + ".part" и переносит на место; png, bmp, tiff или jpg (4:4:4).</summary>
    public static void SaveFile(Image32 img, string path, string format, int quality)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var part = path + ".part";
        using (var fs = new FileStream(part, FileMode.Create, FileAccess.Write))
        {
            if (format == "jpg") Jpeg444.Write(img, quality, fs);
            else
            {
                BitmapEncoder enc = format switch
                {
                    "bmp" => new BmpBitmapEncoder(),
                    "tiff" => new TiffBitmapEncoder(),
                    _ => new PngBitmapEncoder(),
                };
                enc.Frames.Add(BitmapFrame.Create(ToBitmap(img)));
                enc.Save(fs);
            }
        }
        // The target is overwritten only after the whole file has been written to .part.
        File.Move(part, path, true);
    }

    /// <summary>Уменьшенная копия не больше 192×128.</summary>
    public static BitmapSource Thumbnail(Image32 img)
    {
        // k is capped at 1, so small images are never enlarged. For 1920×1080, k is min(0.1,
        // 0.1185) = 0.1, which gives 192×108.
        var k = Math.Min(1.0, Math.Min(192.0 / img.Width, 128.0 / img.Height));
        var t = new TransformedBitmap(ToBitmap(img), new ScaleTransform(k, k));
        t.Freeze();
        return t;
    }

    /// <summary>Замороженный Bgra32, 96 dpi.</summary>
    public static BitmapSource ToBitmap(Image32 img)
    {
        var b = BitmapSource.Create(img.Width, img.Height, 96, 96, PixelFormats.Bgra32, null, img.Bgra, img.Width * 4);
        b.Freeze();
        return b;
    }
}
