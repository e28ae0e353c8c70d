using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Zahvat.Viewer
{
    /// <summary>Отказ открыть AVIF с matrix_coefficients = 0 (каналы лежат как GBR).
    /// Failure to open an AVIF with matrix_coefficients = 0 (channels stored as GBR).</summary>
    public sealed class GbrAvifException : NotSupportedException
    {
        public GbrAvifException(string why, Exception? inner = null)
            : base("AVIF с matrix_coefficients = 0: " + why, inner) { }
    }

    /// <summary>Правила просмотрщика — отдельная чистая логика, чтобы её можно было проверить в тестах без окна.
    /// Viewer rules — a pure separate logic, so it can be tested without a window.</summary>
    public static class ViewRules
    {
        public const double MinZoom = 0.02, MaxZoom = 32.0;

        /// <summary>Расширения, которые он открывает. Те, что не умеет встроенный WIC декодер (HEIC, AVIF, WebP),
        /// подхватывают пакеты расширений из Microsoft Store.
        /// The extensions it opens. Those the built-in WIC decoder cannot handle (HEIC, AVIF, WebP) use packages from the Microsoft Store.</summary>
        public static readonly string[] Extensions =
        {
            ".png", ".jpg", ".jpeg", ".jpe", ".jfif", ".bmp", ".dib", ".gif", ".tif", ".tiff", ".ico",
            ".webp", ".heic", ".heif", ".avif", ".jxl", ".jxr", ".wdp", ".dds",
            // необработанные
            ".dng", ".cr2", ".cr3", ".nef", ".nrw", ".arw", ".srf", ".sr2", ".orf", ".rw2", ".raf", ".pef", ".srw", ".x3f",
        };

        private static readonly HashSet<string> ExtSet = new(Extensions, StringComparer.OrdinalIgnoreCase);

        public static bool IsImage(string path)
        {
            var e = Path.GetExtension(path ?? "");
            // A path without an extension, or a null path, is never an image.
            return e.Length > 0 && ExtSet.Contains(e);
        }

        /// <summary>На многих компьютерах HEIC не откроется встроенным декодером — тогда нужно расширение.
        /// На других уже стоит — и снимки открываются. На каждом ПК нужное расширение разное: «HEIF» для
        /// HEIC/AVIF, «WebP», «JPEG XL», «RAW». Для обычных форматов подсказка не нужна.
        /// On many machines HEIC will not open with the built-in decoder — then an extension is needed.
        /// On others it is already installed — and the photos open. Each PC needs a different extension:
        /// «HEIF» for HEIC/AVIF, «WebP», «JPEG XL», «RAW». Ordinary formats need no hint.</summary>
        public static string? CodecHint(string path)
        {
            switch (Path.GetExtension(path ?? "").ToLowerInvariant())
            {
                case ".heic": case ".heif": case ".avif":
                    return "Для HEIC и AVIF нужно «Расширения для изображений HEIF» из Microsoft Store.";
                case ".webp":
                    return "Для WebP нужно «Расширения для изображений WebP» из Microsoft Store.";
                case ".jxl":
                    return "Для JPEG XL нужно «Расширение JPEG XL» из Microsoft Store.";
                case ".dng": case ".cr2": case ".cr3": case ".nef": case ".nrw": case ".arw": case ".srf":
                case ".sr2": case ".srw": case ".orf": case ".rw2": case ".raf": case ".pef": case ".x3f":
                    return "Для RAW-снимков нужно «Расширение для необработанных изображений» из Microsoft Store.";
            }
            return null;
        }

        /// <summary>EXIF orientation 1..8 → угол поворота по часовой и отражение по горизонтали.
        /// EXIF orientation 1..8 → clockwise rotation angle and horizontal reflection.</summary>
        public static (int rotate, bool flipH) FromExif(int orientation) => orientation switch
        {
            2 => (0, true), 3 => (180, false), 4 => (180, true),
            5 => (270, true), 6 => (90, false), 7 => (90, true), 8 => (270, false),
            _ => (0, false),
        };

        /// <summary>Нормализованный угол — всегда 0, 90, 180 или 270.
        /// Normalized angle — always 0, 90, 180, or 270.</summary>
        public static int NormalizeRotation(int deg) => ((deg % 360) + 360) % 360;

        /// <summary>Во сколько раз уменьшить картинку, чтобы она целиком влезла в окно просмотра.
        /// 1.0 означает «больше не увеличиваем» — маленькие картинки показываются как есть.
        /// How much to shrink the image so that it fits the viewing window. 1.0 means “do not enlarge further” — small images are shown as-is.</summary>
        public static double FitZoom(int w, int h, int rotation, double viewW, double viewH)
        {
            // Empty or zero sizes give zoom 1 instead of dividing by zero.
            if (w <= 0 || h <= 0 || viewW <= 0 || viewH <= 0) return 1;
            // At 90 or 270 degrees the shown width is the image height. Negative angles are
            // normalized first, so -90 also swaps.
            bool swap = NormalizeRotation(rotation) % 180 == 90;
            double iw = swap ? h : w, ih = swap ? w : h; // показанный размер после поворота / shown size after rotation
            // Capped at 1.0, so an image smaller than the view is never enlarged: 4000x3000 in an
            // 800x600 view gives 0.2, and 400x300 gives 1.
            return Math.Min(1.0, Math.Min(viewW / iw, viewH / ih));
        }

        /// <summary>Ступени масштабирования, которые выбирает колесо мыши — ровные проценты.
        /// Zoom steps that the mouse wheel chooses — round percentages.</summary>
        private static readonly double[] Steps = { 0.02, 0.05, 0.10, 0.125, 0.25, 0.333, 0.50, 0.667,
                                                   0.75, 1, 1.5, 2, 3, 4, 6, 8, 12, 16, 24, 32 };

        /// <param name="dir">+1 — увеличить, -1 — уменьшить. / +1 — increase, -1 — decrease.</param>
        public static double ZoomStep(double zoom, int dir)
        {
            if (dir > 0)
            {
                // The 1.001 factor skips a step equal to the current zoom, so that 0.25 with dir
                // +1 gives 0.333 and not 0.25 again. Past the last step the result is MaxZoom.
                foreach (var s in Steps) if (s > zoom * 1.001) return s;
                return MaxZoom;
            }
            // Walks down from the top to find the largest step below the current zoom; below 0.02
            // the result is MinZoom.
            for (int i = Steps.Length - 1; i >= 0; i--) if (Steps[i] < zoom / 1.001) return Steps[i];
            return MinZoom;
        }

        public static double ClampZoom(double z) => Math.Clamp(z, MinZoom, MaxZoom);

        /// <summary>Не даёт картинке уйти за край: если она меньше окна — центр, если больше — не дальше своего края.
        /// Keeps the image from drifting off the edge: if it is smaller than the window — centered, if larger — no further than its edge.</summary>
        public static double ClampOffset(double offset, double content, double view)
        {
            if (content <= view) return 0;
            // The offset is measured from the center, so each side may move half of the overflow:
            // content 1000 in view 600 allows -200..200.
            double limit = (content - view) / 2;
            return Math.Clamp(offset, -limit, limit);
        }

        /// <summary>Есть ли в AVIF блок colr типа nclx с matrix_coefficients = 0 (каналы хранятся как GBR).
        /// Whether the AVIF has a colr nclx box with matrix_coefficients = 0 (channels stored as GBR).</summary>
        public static bool IsGbrAvif(byte[] data)
        {
            // Null or very short data is never treated as GBR, so the caller falls back to
            // ordinary decoding.
            if (data == null || data.Length < 32) return false;
            // Scans at most the first 64 KB; stopping 14 bytes short of the end keeps the reads at
            // i + 12 and i + 13 inside the array.
            int end = Math.Min(data.Length - 14, 64 * 1024);
            for (int i = 0; i < end; i++)
            {
                if (data[i] != (byte)'c' || data[i + 1] != (byte)'o' || data[i + 2] != (byte)'l'
                    || data[i + 3] != (byte)'r' || data[i + 4] != (byte)'n' || data[i + 5] != (byte)'c'
                    || data[i + 6] != (byte)'l' || data[i + 7] != (byte)'x') continue;
                // matrix_coefficients is big-endian and sits 4 bytes after "nclx", following the
                // two 16-bit primaries and transfer fields; the first nclx box found decides the
                // answer.
                return (data[i + 12] << 8 | data[i + 13]) == 0; // matrix_coefficients: 0 — GBR
            }
            return false;
        }

        /// <summary>Обратная кривая PQ (ST 2084): сигнал 0..1 → линейный свет.
        /// Inverse PQ curve (ST 2084): signal 0..1 → linear light.</summary>
        public static double PqToLinear(double e)
        {
            // The negated test also sends NaN to 0; input above 1 is clamped to 1 before the
            // curve.
            if (!(e > 0)) return 0;
            if (e > 1) e = 1;
            const double m1 = 2610.0 / 16384, m2 = 2523.0 / 32;
            const double c1 = 3424.0 / 4096, c2 = 2413.0 / 128, c3 = 2392.0 / 128;
            double p = Math.Pow(e, 1 / m2);
            // Max with 0 keeps the base non-negative, because Pow of a negative base with a
            // fractional exponent gives NaN.
            return Math.Pow(Math.Max(p - c1, 0) / (c2 - c3 * p), 1 / m1);
        }

        /// <summary>Обратная кривая HLG: сигнал → линейный свет сцены.
        /// Inverse HLG curve: signal → scene-linear light.</summary>
        public static double HlgToScene(double e)
        {
            if (!(e > 0)) return 0;
            const double a = 0.17883277, b = 0.28466892, c = 0.55991073;
            // At or below 0.5 the curve is the square-law branch; above it, the log branch.
            // Negative values and NaN return 0.
            return e <= 0.5 ? e * e / 3.0 : (Math.Exp((e - c) / a) + b) / 12.0;
        }

        // --- разбор отказов / failure analysis ---

        private const int ComponentNotFound = unchecked((int)0x88982F50);
        private const int UnknownImageFormat = unchecked((int)0x88982F07);
        private const int BadHeader = unchecked((int)0x88982F61);
        private const int BadImage = unchecked((int)0x88982F60);

        /// <summary>Причину отказа — и что делать пользователю.
        /// The reason for the failure — and what the user should do.</summary>
        public static (string reason, string hint) OpenError(Exception ex, string path)
        {
            // Walks the InnerException chain so that a wrapped WIC or IO error still finds its
            // specific message; the first match wins.
            for (var e = ex; e != null; e = e.InnerException)
            {
                if (e is GbrAvifException) return ("Не получилось раскрыть этот AVIF",
                    "Так Steam сохраняет HDR-снимки. Захват раскрывает их через «AV1 Video Extension» из Microsoft Store — проверьте, что оно установлено.");
                if (e is FileNotFoundException or DirectoryNotFoundException) return ("Файла больше нет", "Его переместили, переименовали или удалили.");
                if (e is UnauthorizedAccessException) return ("Нет доступа к файлу", "Windows не даёт его прочитать — проверьте права на папку.");
                if (e is OutOfMemoryException) return ("Картинка слишком большая", "Не хватило памяти, чтобы её открыть.");
                int code = e.HResult;
                // Any NotSupportedException lands here, but GbrAvifException, which derives from
                // it, was already matched above.
                if (code == ComponentNotFound || code == UnknownImageFormat || e is NotSupportedException)
                    return ("Windows не умеет открывать такой файл", CodecHint(path) ?? "Это не картинка или формат, которого Windows не знает.");
                // Matched by type name so that no reference to the assembly declaring
                // FileFormatException is needed.
                if (code == BadHeader || code == BadImage || e.GetType().Name == "FileFormatException" || e is EndOfStreamException)
                    return ("Файл повреждён", "Картинка недописана или испорчена — другие программы её, скорее всего, тоже не откроют.");
                // The low 16 bits of the HResult hold the Win32 code; 32 is the sharing violation.
                if (e is IOException && (code & 0xFFFF) == 32) return ("Файл занят другой программой", "Попробуйте ещё раз чуть позже.");
            }
            // Reached only when nothing in the chain was recognized; the codec hint still helps
            // for HEIC, WebP and similar formats.
            return ("Не получилось открыть картинку", CodecHint(path) ?? "Файл повреждён или в необычном формате.");
        }

        public static string SizeText(long bytes)
        {
            var ru = CultureInfo.GetCultureInfo("ru-RU");
            if (bytes < 1024) return bytes + " Б";
            if (bytes < 1024 * 1024) return Math.Round(bytes / 1024.0).ToString("0", ru) + " КБ";
            // Below 10 MB one decimal is shown: 5,242,880 bytes gives "5,0 МБ" in ru-RU, while 20
            // MB gives "20 МБ".
            if (bytes < 1024L * 1024 * 1024) { double mb = bytes / (1024.0 * 1024); return mb.ToString(bytes < 10L * 1024 * 1024 ? "0.0" : "0", ru) + " МБ"; }
            double gb = bytes / (1024.0 * 1024 * 1024);
            return gb.ToString("0.00", ru) + " ГБ";
        }

        public static string Megapixels(int w, int h)
        {
            double mp = w * (double)h / 1e6;
            // Under one megapixel an empty string is returned, so the caller can leave the field
            // blank.
            return mp < 1 ? "" : mp.ToString("0.0", CultureInfo.GetCultureInfo("ru-RU")) + " Мп";
        }
    }
}
