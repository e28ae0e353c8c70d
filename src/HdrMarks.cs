namespace Zahvat;

/// <summary>Пути сохранённых снимков с HDR-экрана — для значка «HDR» на последних снимках.</summary>
internal static class HdrMarks
{
    const int Keep = 200;
    static string FilePath => Path.Combine(Settings.Dir, "hdr-marks.txt");

    /// <summary>Все отмеченные пути, без учёта регистра.</summary>
    public static HashSet<string> All()
        => new(File.Exists(FilePath) ? File.ReadAllLines(FilePath) : Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);

    /// <summary>Отмечает сохранённый файл; хранятся последние 200.</summary>
    public static void Add(string fullPath)
    {
        var lines = File.Exists(FilePath) ? File.ReadAllLines(FilePath).ToList() : new List<string>();
        lines.Add(fullPath);
        Directory.CreateDirectory(Settings.Dir);
        File.WriteAllLines(FilePath, lines.TakeLast(Keep));
    }
}
