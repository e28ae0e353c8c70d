/*
 * Builds the per-family file icons used by the association code. It reads the extension map from
 * the embedded map.json and caches it in _map on first use. For each family it parses its embedded
 * SVG pictures with a small SVG-subset reader into WPF drawings, renders one bitmap per entry in
 * Sizes, PNG-encodes each and packs them into an .ico. Files are named with Rev, so changing Rev
 * produces new file names, and WriteAll deletes the other .ico files. WriteAll and DeleteAll log
 * failures instead of throwing; Register falls back to the exe icon when WriteAll returns false.
 */
using System.IO;

namespace Zahvat.Viewer;

/// <summary>
///   Значки форматов: своя иконка файла для каждого семейства расширений — в «Открыть с помощью»,
///   «Приложениях по умолчанию» и в Проводнике.
/// </summary>
/// <remarks>
///   Рисунки значков — SVG из ресурсов сборки, отдельные для 16, 20 и 24 px и общий для крупных размеров.
/// </remarks>
internal static class FileIcons
{
    /// <summary>Размеры кадров в ico.</summary>
    public static readonly int[] Sizes = [256, 128, 96, 64, 48, 40, 32, 24, 20, 16];

    /// <summary>
    ///   Версия набора значков. Увеличивается, когда набор меняется, чтобы уже записанная регистрация
    ///   считалась устаревшей.
    /// </summary>
    public const int Rev = 2;

    /// <summary>
    /// Stays null until Map is first read; from then on LoadMap is not called again.
    /// </summary>
    private static Dictionary<string, Ext>? _map;

    /// <summary>Расширение → семейство значка и название типа из map.json.</summary>
    public static IReadOnlyDictionary<string, Ext> Map => _map ??= LoadMap();

    private static Dictionary<string, Ext> LoadMap()
    {
        using System.Text.Json.JsonDocument doc = System.Text.Json.JsonDocument.Parse(Resource("map.json"));
        // Keys are case-insensitive, so ".JPG" and ".jpg" find the same entry; a later property
        // differing only in case overwrites the earlier one.
        var result = new Dictionary<string, Ext>(StringComparer.OrdinalIgnoreCase);
        // Expects a root object with an "extensions" object mapping each extension to an object
        // with "family" and "type"; a missing property makes GetProperty throw.
        foreach (System.Text.Json.JsonProperty p in doc.RootElement.GetProperty("extensions").EnumerateObject())
            result[p.Name] = new Ext(p.Value.GetProperty("family").GetString()!,
                                     p.Value.GetProperty("type").GetString()!);
        return result;
    }

    /// <summary>Семейства значков по порядку первого расширения.</summary>
    public static IEnumerable<string> Families => Map.Values.Select(e => e.Family).Distinct();

    /// <summary>
    ///   Папка значков: ZAHVAT_FILEICONS_DIR для проверки, иначе папка программы в LocalApplicationData.
    /// </summary>
    public static string Dir => Environment.GetEnvironmentVariable("ZAHVAT_FILEICONS_DIR") is { Length: > 0 } d
        ? d
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zahvat", "FileIcons");

    /// <summary>Файл иконки семейства — с номером версии, чтобы старый из прошлых сборок не правился.</summary>
    public static string IconPath(string family) => Path.Combine(Dir, $"{family}-{Rev}.ico");

    /// <summary>Записать иконки всех семейств и убрать прочие ico из папки; true — записалось.</summary>
    public static bool WriteAll()
    {
        // Any failure here, whether creating the folder, rendering or writing, ends in the catch
        // and a false result.
        try
        {
            Directory.CreateDirectory(Dir);
            foreach (string family in Families)
            {
                byte[] ico = Ico(family);
                string path = IconPath(family);
                // A file whose bytes already match the freshly built icon is not rewritten.
                if (!File.Exists(path) || !File.ReadAllBytes(path).AsSpan().SequenceEqual(ico))
                    File.WriteAllBytes(path, ico);
            }
            // Остаются только файлы текущей версии.
            foreach (string file in Directory.GetFiles(Dir, "*.ico"))
                if (!Families.Any(fam => string.Equals(Path.GetFileName(file), Path.GetFileName(IconPath(fam)),
                                                       StringComparison.OrdinalIgnoreCase)))
                    try
                    {
                        // A file is deleted only if its name matches no current IconPath, so with
                        // Rev 2 a leftover "x-1.ico" goes. A failed delete is ignored, so one
                        // locked file does not make the whole write report failure.
                        File.Delete(file);
                    }
                    catch
                    {
                    }
            // True even if some stale files could not be removed.
            return true;
        }
        catch (Exception ex)
        {
            // Only the message is logged here; the caller then writes the exe icon into
            // DefaultIcon instead of the family icon.
            App.Log("Значки форматов: не записались — " + ex.Message);
            return false;
        }
    }

    /// <summary>Снять значки: при отмене регистрации папка удаляется целиком.</summary>
    public static void DeleteAll()
    {
        try
        {
            // Removes the whole folder with everything in it, including a folder named by
            // ZAHVAT_FILEICONS_DIR.
            if (Directory.Exists(Dir))
                Directory.Delete(Dir, recursive: true);
        }
        catch (Exception ex)
        {
            // Failure is only logged, so Unregister still goes on and reports success.
            App.Log("Значки форматов: папка не удалилась — " + ex.Message);
        }
    }

    /// <summary>ico-файл: кадры всех размеров из Sizes, PNG внутри.</summary>
    public static byte[] Ico(string family)
    {
        // Frames follow the order of Sizes, largest first. Each is rendered and PNG-encoded
        // separately.
        var frames = Sizes.Select(s => (size: s, png: Png(Render(family, s)))).ToList();
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        // ICO header: reserved word 0, type 1 for icon, then the frame count.
        bw.Write((ushort)0);
        bw.Write((ushort)1);
        bw.Write((ushort)frames.Count);
        // Image data starts after the 6-byte header and one 16-byte entry per frame; with the 10
        // sizes that is 6 + 160 = 166.
        int offset = 6 + 16 * frames.Count;
        foreach ((int size, byte[] png) in frames)
        {
            // The width byte cannot hold 256, so 0 stands for it; the next byte is the height,
            // written the same way.
            bw.Write((byte)(size >= 256 ? 0 : size));   // 0 значит «256 и больше»
            bw.Write((byte)(size >= 256 ? 0 : size));
            bw.Write((byte)0);                          // палитры нет
            bw.Write((byte)0);
            // One colour plane and 32 bits per pixel, matching the Pbgra32 render.
            bw.Write((ushort)1);
            bw.Write((ushort)32);
            // Data length and then offset, each a 4-byte little-endian int from BinaryWriter. The
            // offset then advances by this PNG's length.
            bw.Write(png.Length);
            bw.Write(offset);
            offset += png.Length;
        }
        // Data is written in the same order as the entries, so each stored offset points at its
        // own PNG.
        foreach ((_, byte[] png) in frames)
            bw.Write(png);
        bw.Flush();
        return ms.ToArray();
    }

    /// <summary>
    /// Encodes a single bitmap as a one-frame PNG.
    /// </summary>
    private static byte[] Png(System.Windows.Media.Imaging.BitmapSource bmp)
    {
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    /// <summary>Нарисовать значок семейства size×size из SVG-рисунка.</summary>
    public static System.Windows.Media.Imaging.BitmapSource Render(string family, int size)
    {
        // Для 16, 20 и 24 px — свои рисунки, от 32 px — общий.
        string set = size >= 32 ? "256" : size >= 24 ? "24" : size >= 20 ? "20" : "16";
        (System.Windows.Media.Drawing drawing, System.Windows.Rect view) = Svg(Resource($"{family}-{set}.svg"));
        var visual = new System.Windows.Media.DrawingVisual();
        using (System.Windows.Media.DrawingContext dc = visual.RenderOpen())
        {
            // The scale maps the viewBox onto size pixels; a 24-unit viewBox at size 48 gives a
            // factor of 2. The translate is pushed second, so it applies first, and the viewBox
            // origin lands on pixel 0.
            dc.PushTransform(new System.Windows.Media.ScaleTransform(size / view.Width, size / view.Height));
            dc.PushTransform(new System.Windows.Media.TranslateTransform(-view.X, -view.Y));
            dc.DrawDrawing(drawing);
        }
        // At 96 DPI one WPF unit equals one pixel, so the scale above fills exactly size×size
        // pixels.
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
            size, size, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(visual);
        // Frozen so the bitmap is read-only and can be used from other threads.
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// Resource names carry the "fileicons." prefix. A missing one throws, which WriteAll catches.
    /// </summary>
    private static string Resource(string name)
    {
        using Stream stream = System.Reflection.Assembly.GetExecutingAssembly()
                                  .GetManifestResourceStream("fileicons." + name)
                              ?? throw new FileNotFoundException("Нет рисунка значка: " + name);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>Разбор SVG: rect, circle, path и text; прочие элементы пропускаются.</summary>
    internal static (System.Windows.Media.Drawing drawing, System.Windows.Rect view) Svg(string xml)
    {
        System.Xml.Linq.XElement svg = System.Xml.Linq.XElement.Parse(xml);
        // The viewBox is split on spaces and commas and needs at least four numbers; a missing
        // viewBox attribute throws.
        double[] viewBox = ((string)svg.Attribute("viewBox")!).Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(Num).ToArray();
        var group = new System.Windows.Media.DrawingGroup();
        using (System.Windows.Media.DrawingContext d = group.Open())
        {
            // Only direct children of the root are read, so elements nested inside groups are not
            // drawn.
            foreach (System.Xml.Linq.XElement el in svg.Elements())
            {
                if (el.Name.LocalName == "text")
                {
                    DrawText(d, el);
                    continue;
                }
                // As in SVG, rx and ry default to each other. The "F1" prefix gives path data the
                // nonzero fill rule.
                System.Windows.Media.Geometry? geo = el.Name.LocalName switch
                {
                    "rect" => new System.Windows.Media.RectangleGeometry(
                        new System.Windows.Rect(N(el, "x"), N(el, "y"), N(el, "width"), N(el, "height")),
                        N(el, "rx", N(el, "ry")), N(el, "ry", N(el, "rx"))),
                    "circle" => new System.Windows.Media.EllipseGeometry(
                        new System.Windows.Point(N(el, "cx"), N(el, "cy")), N(el, "r"), N(el, "r")),
                    "path" => System.Windows.Media.Geometry.Parse("F1 " + (string)el.Attribute("d")!),
                    _ => null,
                };
                // Fill or Stroke may be null, so a shape can be fill-only or outline-only.
                if (geo is not null)
                    d.DrawGeometry(Fill(el), Stroke(el), geo);
            }
        }
        group.Freeze();
        return (group, new System.Windows.Rect(viewBox[0], viewBox[1], viewBox[2], viewBox[3]));
    }

    private static void DrawText(System.Windows.Media.DrawingContext dc, System.Xml.Linq.XElement el)
    {
        string text = el.Value;
        if (string.IsNullOrEmpty(text))
            return;
        // Without attributes the text uses size 16, weight 400 and no letter spacing.
        double size = N(el, "font-size", 16);
        double spacing = N(el, "letter-spacing");
        int weight = (int)N(el, "font-weight", 400);
        var typeface = new System.Windows.Media.Typeface(
            FontStore.Manrope,
            System.Windows.FontStyles.Normal, System.Windows.FontWeight.FromOpenTypeWeight(weight),
            System.Windows.FontStretches.Normal);
        // Every piece of text is measured and drawn with the same typeface, size and invariant
        // culture, at one pixel per unit.
        System.Windows.Media.FormattedText Ft(string s) => new(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Windows.FlowDirection.LeftToRight, typeface, size,
            System.Windows.Media.Brushes.Black, null, System.Windows.Media.TextFormattingMode.Ideal, 1);

        // Смещение буквы: ширина надписи до неё включительно минус ширина самой буквы, плюс межбуквенный интервал.
        var advance = new double[text.Length];
        // Trace for "AB" with spacing 1: advance[0] = w(A) − w(A) + 0 = 0; advance[1] = w(AB) −
        // w(B) + 1, which is the width of A including kerning, plus 1.
        for (int i = 0; i < text.Length; i++)
            advance[i] = Ft(text[..(i + 1)]).WidthIncludingTrailingWhitespace
                         - Ft(text[i].ToString()).WidthIncludingTrailingWhitespace + i * spacing;
        // Spacing is counted after every letter, the last one included, so anchoring shifts by
        // that full width.
        double width = Ft(text).WidthIncludingTrailingWhitespace + text.Length * spacing;

        double x = N(el, "x");
        string? anchor = (string?)el.Attribute("text-anchor");
        // "middle" centres the measured width on x and "end" ends it at x; any other value keeps x
        // as the left edge.
        if (anchor == "middle")
            x -= width / 2;
        else if (anchor == "end")
            x -= width;
        double y = N(el, "y");
        // central: надпись сдвигается на половину разницы высоты над и под базовой линией.
        if ((string?)el.Attribute("dominant-baseline") == "central"
            && typeface.TryGetGlyphTypeface(out System.Windows.Media.GlyphTypeface glyph))
        {
            // Glyph metrics are in em units, so they are multiplied by the font size to get units.
            double baseline = glyph.Baseline * size;
            double bodyCenter = (glyph.Height - glyph.Baseline) * size;
            y += (baseline - bodyCenter) / 2;
        }

        // With fill="none" no letters are drawn.
        System.Windows.Media.Brush? brush = Fill(el);
        if (brush is null)
            return;
        for (int i = 0; i < text.Length; i++)
        {
            System.Windows.Media.FormattedText letter = Ft(text[i].ToString());
            letter.SetForegroundBrush(brush);
            // Subtracting the letter's baseline makes y the text baseline, as in SVG.
            dc.DrawText(letter, new System.Windows.Point(x + advance[i], y - letter.Baseline));
        }
    }

    private static System.Windows.Media.Brush? Fill(System.Xml.Linq.XElement el)
    {
        // A missing fill means black, as in SVG.
        string color = (string?)el.Attribute("fill") ?? "#000000";
        // The two opacities multiply: fill-opacity 0.5 with opacity 0.5 gives 0.25.
        return color == "none" ? null : Paint(color, N(el, "fill-opacity", 1) * N(el, "opacity", 1));
    }

    private static System.Windows.Media.Pen? Stroke(System.Xml.Linq.XElement el)
    {
        // Unlike fill, a missing stroke means no outline.
        string? color = (string?)el.Attribute("stroke");
        if (color is null or "none")
            return null;
        System.Windows.Media.PenLineCap cap = (string?)el.Attribute("stroke-linecap") switch
        {
            "round" => System.Windows.Media.PenLineCap.Round,
            "square" => System.Windows.Media.PenLineCap.Square,
            _ => System.Windows.Media.PenLineCap.Flat,
        };
        System.Windows.Media.PenLineJoin join = (string?)el.Attribute("stroke-linejoin") switch
        {
            "round" => System.Windows.Media.PenLineJoin.Round,
            "bevel" => System.Windows.Media.PenLineJoin.Bevel,
            _ => System.Windows.Media.PenLineJoin.Miter,
        };
        // MiterLimit как в SVG (4), а не по умолчанию WPF (10).
        var pen = new System.Windows.Media.Pen(
            Paint(color, N(el, "stroke-opacity", 1) * N(el, "opacity", 1)), N(el, "stroke-width", 1))
        {
            // The same cap is used at both ends of each stroke.
            StartLineCap = cap, EndLineCap = cap, LineJoin = join, MiterLimit = 4,
        };
        pen.Freeze();
        return pen;
    }

    private static System.Windows.Media.Brush Paint(string color, double opacity)
    {
        // ColorConverter accepts forms such as #RRGGBB and named colours; a string it cannot read
        // throws.
        var brush = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
        brush.Opacity = opacity;
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// An absent attribute gives the fallback; a present but non-numeric value such as "12px"
    /// throws.
    /// </summary>
    private static double N(System.Xml.Linq.XElement el, string name, double fallback = 0)
    {
        System.Xml.Linq.XAttribute? a = el.Attribute(name);
        return a is null ? fallback : Num(a.Value);
    }

    /// <summary>
    /// The invariant culture keeps "0.5" readable under any system locale; Float also allows a sign
    /// and an exponent.
    /// </summary>
    private static double Num(string s) => double.Parse(s.Trim(), System.Globalization.NumberStyles.Float,
                                                        System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Расширение: описано в map.json как family + type.</summary>
    public sealed record Ext(string Family, string Type);
}
