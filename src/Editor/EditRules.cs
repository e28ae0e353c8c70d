using System.Globalization;
using System.Text.RegularExpressions;

namespace Zahvat.Editor;

/// <summary>Правила редактора без WPF: цвета, толщина, формат и имя файла правки.</summary>
internal static class EditRules
{
    /// <summary>Готовые толщины на панели, по 7 в ряд.</summary>
    public static IReadOnlyList<int> ThicknessPresets { get; } = new[] { 1, 2, 3, 4, 6, 8, 12, 16, 20, 24, 32, 40, 48, 60 };

    const int MinThickness = 1, MaxThickness = 60;

    /// <summary>Цвет одним числом 0xRRGGBB.</summary>
    public static int Rgb(int r, int g, int b) => (r << 16) | (g << 8) | b;

    public static (byte R, byte G, byte B) Split(int rgb) => ((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    /// <summary>Код цвета вида #RRGGBB.</summary>
    public static string Hex(int rgb) => "#" + (rgb & 0xFFFFFF).ToString("X6", CultureInfo.InvariantCulture);

    /// <summary>Разбирает #RRGGBB или RRGGBB в любом регистре, с пробелами по краям.</summary>
    public static bool TryParseHex(string? s, out int rgb)
    {
        rgb = 0;
        var t = s?.Trim() ?? "";
        if (t.StartsWith('#')) t = t[1..];
        if (t.Length != 6 || !t.All(Uri.IsHexDigit)) return false;
        rgb = int.Parse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>Недавние цвета: новый первым, без повторов, не больше max.</summary>
    public static List<int> Remember(IReadOnlyList<int> quick, int rgb, int max) =>
        quick.Where(c => c != rgb).Prepend(rgb).Take(max).ToList();

    /// <summary>Решётка палитры, 60 клеток по 12 в ряд: серые, затем 12 тонов в четырёх оттенках.</summary>
    public static IEnumerable<int> Palette()
    {
        for (int i = 0; i < 12; i++)
        {
            int g = (int)Math.Round(255 * (11 - i) / 11.0);
            yield return Rgb(g, g, g);
        }
        foreach (var (s, v) in new[] { (0.25, 1.0), (0.55, 1.0), (0.85, 0.9), (0.85, 0.55) })
            for (int i = 0; i < 12; i++)
                yield return FromHsv(i * 30, s, v);
    }

    /// <summary>Цвет из тона (градусы 0–360), насыщенности и яркости (0–1).</summary>
    public static int FromHsv(double h, double s, double v)
    {
        h = ((h % 360) + 360) % 360 / 60;
        double c = v * s, x = c * (1 - Math.Abs(h % 2 - 1)), m = v - c;
        var (r, g, b) = (int)h switch
        {
            0 => (c, x, 0.0),
            1 => (x, c, 0.0),
            2 => (0.0, c, x),
            3 => (0.0, x, c),
            4 => (x, 0.0, c),
            _ => (c, 0.0, x),
        };
        int To255(double d) => (int)Math.Round((d + m) * 255);
        return Rgb(To255(r), To255(g), To255(b));
    }

    /// <summary>Тон (0–360), насыщенность и яркость (0–1) цвета; у серого тон 0.</summary>
    public static (double H, double S, double V) ToHsv(int rgb)
    {
        var (rb, gb, bb) = Split(rgb);
        double r = rb / 255.0, g = gb / 255.0, b = bb / 255.0;
        double max = Math.Max(r, Math.Max(g, b)), d = max - Math.Min(r, Math.Min(g, b));
        double h = d == 0 ? 0
                 : max == r ? 60 * ((g - b) / d)
                 : max == g ? 60 * ((b - r) / d + 2)
                 : 60 * ((r - g) / d + 4);
        if (h < 0) h += 360;
        return (h, max == 0 ? 0 : d / max, max);
    }

    /// <summary>Размер текста в пикселях снимка для толщины t.</summary>
    public static double TextSizeFor(int t) => 10 + 3 * t;

    /// <summary>Радиус номера шага в пикселях снимка для толщины t.</summary>
    public static double StepRadiusFor(int t) => 8 + 1.5 * t;

    public static int ClampThickness(int t) => Math.Clamp(t, MinThickness, MaxThickness);

    /// <summary>Соседняя готовая толщина выше (dir &gt; 0) или ниже; за краем — край.</summary>
    public static int StepThickness(int value, int dir)
    {
        int next = dir > 0
            ? ThicknessPresets.FirstOrDefault(p => p > value, MaxThickness)
            : ThicknessPresets.LastOrDefault(p => p < value, MinThickness);
        return ClampThickness(next);
    }

    /// <summary>Толщина, набранная числом: целое от 1 до 60.</summary>
    public static bool TryParseThickness(string? s, out int t) =>
        int.TryParse(s?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out t) && t is >= MinThickness and <= MaxThickness;

    /// <summary>
    /// Формат правки файла: свой формат файла, если его можно записать, иначе заданный в настройках.
    /// </summary>
    public static (string Format, string Ext) EditFormat(string editOf, string format, string ext)
    {
        var own = Path.GetExtension(editOf).ToLowerInvariant();
        string? f = own switch
        {
            ".png" => "png",
            ".jpg" or ".jpeg" => "jpg",
            ".bmp" => "bmp",
            ".tif" or ".tiff" => "tiff",
            _ => null,
        };
        return f != null ? (f, own[1..]) : (format, ext);
    }

    static readonly Regex EditSuffix = new(@" \(правка( \d+)?\)$");

    /// <summary>
    /// Путь правки рядом с файлом: «имя (правка).ext», затем «(правка 2)»… — первый свободный.
    /// </summary>
    public static string NextEditPath(string editOf, string ext, Func<string, bool> exists)
    {
        var dir = Path.GetDirectoryName(editOf) ?? "";
        var name = EditSuffix.Replace(Path.GetFileNameWithoutExtension(editOf), "");
        for (int n = 1; ; n++)
        {
            var path = Path.Combine(dir, $"{name} (правка{(n > 1 ? " " + n : "")}).{ext}");
            if (!exists(path)) return path;
        }
    }
}
