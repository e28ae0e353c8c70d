using System.Globalization;
using System.IO;

namespace Zahvat.Viewer;

/// <summary>
/// Чистая логика просмотра: масштаб до окна, шаг масштабирования, край смещения и читаемый текст ошибки.
/// Всё — функции без состояния и без Direct2D.
/// </summary>
public static class ViewRules
{
    public const double MinZoom = 0.02;
    public const double MaxZoom = 32.0;

    /// <summary>
    /// These codes are compared with Exception.HResult in OpenError, at every level of the
    /// InnerException chain.
    /// </summary>
    private const int ComponentNotFound = unchecked((int)0x88982F50);   // WINCODEC_ERR_COMPONENTNOTFOUND
    private const int UnknownImageFormat = unchecked((int)0x88982F07);  // WINCODEC_ERR_UNKNOWNIMAGEFORMAT
    private const int BadHeader = unchecked((int)0x88982F61);           // WINCODEC_ERR_BADHEADER
    private const int BadImage = unchecked((int)0x88982F60);            // WINCODEC_ERR_BADIMAGE

    public static readonly string[] Extensions =
    {
        ".png", ".jpg", ".jpeg", ".jpe", ".jfif",
        ".bmp", ".dib",
        ".gif", ".tif", ".tiff",
        ".ico",
        ".webp",
        ".heic", ".heif", ".avif", ".jxl",
        ".jxr", ".wdp", ".dds", ".dng",
        // RAW с фотоаппаратов
        ".cr2", ".cr3", ".nef", ".nrw", ".arw", ".srf", ".sr2", ".orf", ".rw2", ".raf", ".pef", ".srw", ".x3f",
        ".pdf",
    };

    /// <summary>
    /// The set is case-insensitive, so ".JPG" and ".Jpg" are accepted like ".jpg".
    /// </summary>
    private static readonly HashSet<string> ExtSet = new(Extensions, StringComparer.OrdinalIgnoreCase);

    /// <summary>Файл с расширением .pdf.</summary>
    public static bool IsPdf(string? path) => string.Equals(Path.GetExtension(path ?? ""), ".pdf", StringComparison.OrdinalIgnoreCase);

    // Поддерживаемый файл определяется по расширению, без учёта регистра.
    public static bool IsImage(string? path)
    {
        var ext = Path.GetExtension(path ?? "");
        // A null path or a path with no extension gives an empty string, which is rejected before
        // the lookup.
        return ext.Length > 0 && ExtSet.Contains(ext);
    }

    /// <summary>Подсказка, какое расширение из Microsoft Store нужно для формата; null, если подсказки нет.</summary>
    public static string? CodecHint(string? path) =>
        Path.GetExtension(path ?? "").ToLowerInvariant() switch
        {
            ".heic" or ".heif" or ".avif" => "Для HEIC и AVIF нужно «Расширения для изображений HEIF» из Microsoft Store.",
            ".webp" => "Для WebP нужно «Расширения для изображений WebP» из Microsoft Store.",
            ".jxl" => "Для JPEG XL нужно «Расширение JPEG XL» из Microsoft Store.",
            ".dng" or ".cr2" or ".cr3" or ".nef" or ".nrw" or ".arw" or ".srf" or ".sr2" or ".srw" or ".orf"
                or ".rw2" or ".raf" or ".pef" or ".x3f" => "Для RAW-снимков нужно «Расширение для необработанных изображений» из Microsoft Store.",
            _ => null,
        };

    /// <summary>Ориентация по EXIF: угол поворота в градусах и признак зеркала.</summary>
    public static (int quarterTurns, bool mirror) FromExif(int orientation) => orientation switch
    {
        2 => (0, true),
        3 => (180, false),
        4 => (180, true),
        5 => (270, true),
        6 => (90, false),
        7 => (90, true),
        8 => (270, false),
        _ => (0, false),
    };

    /// <summary>Приводит угол к диапазону 0..359.</summary>
    public static int NormalizeRotation(int deg) => ((deg % 360) + 360) % 360;

    /// <summary>
    /// Масштаб, при котором картинка целиком помещается в окно, но не крупнее 1:1.
    /// При повороте на 90 или 270 ширина и высота меняются местами.
    /// </summary>
    public static double FitZoom(int w, int h, int rotation, double viewW, double viewH)
    {
        // Empty sizes give 1:1 instead of dividing by zero.
        if (w <= 0 || h <= 0 || viewW <= 0 || viewH <= 0) return 1.0;
        // Normalizing first makes -90 and 450 count as quarter turns. An angle that is not a
        // multiple of 90, such as 45, never swaps.
        bool swap = NormalizeRotation(rotation) % 180 == 90;
        double cw = swap ? h : w, ch = swap ? w : h;
        // For example, 4000x3000 in a 1000x800 view gives min(0.25, 0.267) = 0.25, and 200x100 is
        // capped at 1.0.
        return Math.Min(1.0, Math.Min(viewW / cw, viewH / ch));
    }

    /// <summary>
    /// Ascending order is required by ZoomStep. The ends equal MinZoom and MaxZoom.
    /// </summary>
    private static readonly double[] Steps =
        { 0.02, 0.05, 0.10, 0.125, 0.25, 0.333, 0.50, 0.667, 0.75, 1.0, 1.5, 2, 3, 4, 6, 8, 12, 16, 24, 32 };

    /// <summary>Следующий шаг масштаба из таблицы: вверх при dir &gt; 0, иначе вниз.</summary>
    public static double ZoomStep(double zoom, int dir)
    {
        if (dir > 0)
        {
            foreach (var s in Steps)
                if (s > zoom * 1.001) return s;
            // Above the last step the result is MaxZoom, so both directions stay within
            // MinZoom..MaxZoom.
            return MaxZoom;
        }
        for (int i = Steps.Length - 1; i >= 0; i--)
            if (Steps[i] < zoom / 1.001) return Steps[i];
        return MinZoom;
    }

    public static double ClampZoom(double z) => Math.Clamp(z, MinZoom, MaxZoom);

    /// <summary>Ограничивает смещение так, чтобы край картинки не уходил внутрь окна.</summary>
    public static double ClampOffset(double offset, double content, double view)
    {
        if (content <= view) return 0;               // помещается — по центру
        // The offset is measured from the centre, so half the overflow is allowed each way:
        // content 1200 in a view of 800 gives ±200.
        double max = (content - view) / 2;
        return Math.Clamp(offset, -max, max);
    }

    /// <summary>
    /// AVIF с блоком colr/nclx, у которого matrix_coefficients = 0.
    /// </summary>
    public static bool IsGbrAvif(byte[]? data)
    {
        if (data == null || data.Length < 32) return false;
        // Only the first 64 KiB are scanned. The Length - 14 limit keeps p + 13 inside the array.
        for (int i = Math.Min(data.Length - 14, 65536), p = 0; p < i; p++)
            if (data[p] == (byte)'c' && data[p + 1] == (byte)'o' && data[p + 2] == (byte)'l' && data[p + 3] == (byte)'r'
                && data[p + 4] == (byte)'n' && data[p + 5] == (byte)'c' && data[p + 6] == (byte)'l' && data[p + 7] == (byte)'x')
                return ((data[p + 12] << 8) | data[p + 13]) == 0;
        return false;
    }

    /// <summary>PQ electrical (0..1) → linear light (0..1, где 1 = 10000 нит).</summary>
    public static double PqToLinear(double e)
    {
        // The negated comparison also maps NaN to 0.
        if (!(e > 0)) return 0;
        if (e > 1) e = 1;
        const double m1 = 2610.0 / 16384, m2 = 2523.0 / 4096 * 128;
        const double c1 = 3424.0 / 4096, c2 = 2413.0 / 4096 * 32, c3 = 2392.0 / 4096 * 32;
        double ep = Math.Pow(e, 1 / m2);
        // The Max keeps inputs below c1 at 0. An input of 1 gives exactly 1.
        return Math.Pow(Math.Max(ep - c1, 0) / (c2 - c3 * ep), 1 / m1);
    }

    /// <summary>HLG electrical → scene light, нормированный 0..1.</summary>
    public static double HlgToScene(double e)
    {
        if (!(e > 0)) return 0;
        // Both branches give 1/12 at 0.5, and 1 gives 1.0. Input above 1 is not clamped.
        return e <= 0.5 ? e * e / 3.0 : (Math.Exp((e - 0.55991073) / 0.17883277) + 0.28466892) / 12.0;
    }

    /// <summary>
    /// Заголовок и пояснение для ошибки открытия файла; просматривает всю цепочку InnerException.
    /// </summary>
    public static (string Title, string Detail) OpenError(Exception ex, string path)
    {
        // The outermost recognised exception wins. Within one level the order matters:
        // GbrAvifException is a NotSupportedException, so it must be checked before the codec
        // branch.
        for (var e = ex; e != null; e = e.InnerException)
        {
            var code = e.HResult;
            if (e is PdfPasswordException) return ("PDF защищён паролем — откройте его в браузере.", "");
            if (e is PdfBrokenException) return ("Файл повреждён или это не PDF.", "");
            if (e is GbrAvifException) return ("Не получилось раскрыть этот AVIF", "Так Steam сохраняет HDR-снимки. Захват раскрывает их через «AV1 Video Extension» из Microsoft Store — проверьте, что оно установлено.");
            if (e is FileNotFoundException or DirectoryNotFoundException) return ("Файла больше нет", "Его переместили, переименовали или удалили.");
            if (e is UnauthorizedAccessException) return ("Нет доступа к файлу", "Windows не даёт его прочитать — проверьте права на папку.");
            if (e is OutOfMemoryException) return ("Картинка слишком большая", "Не хватило памяти, чтобы её открыть.");

            if (code == ComponentNotFound || e is NotSupportedException
                || code == UnknownImageFormat)
                return ("Windows не умеет открывать такой файл", CodecHint(path) ?? "Это не картинка или формат, которого Windows не знает.");
            if (code == BadHeader || code == BadImage
                || e.GetType().Name == "FileFormatException" || e is EndOfStreamException)
                return ("Файл повреждён", "Картинка недописана или испорчена — другие программы её, скорее всего, тоже не откроют.");
            // The low 16 bits of the HResult carry the Win32 error. File-not-found types are
            // IOExceptions too, and they are handled above.
            if (e is IOException && (code & 0xFFFF) == 32)   // ERROR_SHARING_VIOLATION
                return ("Файл занят другой программой", "Попробуйте ещё раз чуть позже.");
        }
        // This is reached only when no level of the chain matched.
        return ("Не получилось открыть картинку", CodecHint(path) ?? "Файл повреждён или в необычном формате.");
    }

    /// <summary>Размер файла для строки состояния: байты → целые КБ → МБ (с одним знаком до 10 МБ) → ГБ с двумя знаками.</summary>
    public static string SizeText(long bytes)
    {
        // ru-RU uses a decimal comma, so 1.5 MiB prints as "1,5 МБ".
        var ru = CultureInfo.GetCultureInfo("ru-RU");
        if (bytes < 1024) return bytes + " Б";
        if (bytes < 1024L * 1024)
        {
            // Math.Round rounds halves to even: 2560 bytes gives "2 КБ", and 1048575 bytes gives
            // "1024 КБ".
            double kb = Math.Round(bytes / 1024.0);
            return kb.ToString("0", ru) + " КБ";
        }
        if (bytes < 1024L * 1024 * 1024)
        {
            double mb = bytes / 1048576.0;
            // Below 10 MiB one decimal is kept; from 10 MiB whole numbers are shown.
            return mb.ToString(bytes < 10L * 1048576 ? "0.0" : "0", ru) + " МБ";
        }
        return (bytes / 1073741824.0).ToString("0.00", ru) + " ГБ";
    }

    /// <summary>Мегапиксели с одним знаком после запятой; меньше 1 Мп — пустая строка.</summary>
    public static string Megapixels(int w, int h)
    {
        // Multiplying as double avoids int overflow. For example, 4000x3000 gives "12,0 Мп" and
        // 1000x999 gives "".
        double mp = (double)w * h / 1e6;
        return mp < 1 ? "" : mp.ToString("0.0", CultureInfo.GetCultureInfo("ru-RU")) + " Мп";
    }

    /// <summary>Просматриваемые файлы папки в порядке Проводника: числа в именах сравниваются как числа.</summary>
    public static List<string> FolderOrder(IEnumerable<string> files) =>
        files.Where(IsImage).Order(Comparer<string>.Create((a, b) => NaturalCompare(Path.GetFileName(a), Path.GetFileName(b)))).ToList();

    private static int NaturalCompare(string a, string b)
    {
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            int c;
            if (char.IsAsciiDigit(a[i]) && char.IsAsciiDigit(b[j]))
            {
                int si = i, sj = j;
                while (i < a.Length && char.IsAsciiDigit(a[i])) i++;
                while (j < b.Length && char.IsAsciiDigit(b[j])) j++;
                // Leading zeros are dropped, so a longer run of digits is the larger number.
                string x = a[si..i].TrimStart('0'), y = b[sj..j].TrimStart('0');
                c = x.Length != y.Length ? x.Length.CompareTo(y.Length) : string.CompareOrdinal(x, y);
            }
            else c = string.Compare(a, i++, b, j++, 1, StringComparison.CurrentCultureIgnoreCase);
            if (c != 0) return c;
        }
        return (a.Length - i).CompareTo(b.Length - j);
    }
}
