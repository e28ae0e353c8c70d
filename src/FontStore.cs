using System.IO;
using System.Reflection;
using System.Windows.Media;

namespace Zahvat;

/// <summary>
/// Шрифты интерфейса. Они лежат во встроенных ресурсах (font.*) и при первом обращении раскладываются
/// во временную папку Zahvat-1.0.9-fonts. При любом сбое используется системный шрифт.
/// </summary>
internal static class FontStore
{
    private static FontFamily _manrope, _plex;
    private static string _dir;   // папка со шрифтами; null = ещё не раскладывали

    /// <summary>Основная гарнитура интерфейса — Manrope.</summary>
    public static FontFamily Manrope => _manrope ??= Load("./#Manrope, Segoe UI", "Segoe UI");

    /// <summary>Моно для цифр, размеров и сочетаний клавиш — Sample Mono.</summary>
    public static FontFamily PlexMono => _plex ??= Load("./#Sample Mono, Consolas", "Consolas");

    /// <param name="family">имя семейства относительно папки шрифтов</param>
    /// <param name="fallback">системный шрифт на случай сбоя</param>
    private static FontFamily Load(string family, string fallback)
    {
        // Any failure falls back to the system font. The ??= in the properties then caches that
        // fallback, so a family that failed once is not loaded again.
        try
        {
            if (_dir == null)
            {
                string dir = Path.Combine(Path.GetTempPath(), "Zahvat-1.0.9-fonts");
                Directory.CreateDirectory(dir);
                Assembly asm = Assembly.GetExecutingAssembly();
                foreach (string res in asm.GetManifestResourceNames())
                    if (res.StartsWith("font.", StringComparison.Ordinal))
                    {
                        string dst = Path.Combine(dir, res["font.".Length..]);
                        // есть с нужным размером → уже записан
                        using Stream src = asm.GetManifestResourceStream(res)!;
                        if (File.Exists(dst) && new FileInfo(dst).Length == src.Length) continue;
                        using FileStream f = File.Create(dst);
                        src.CopyTo(f);
                    }
                // This is set only after every resource has been written. If an exception occurs
                // midway, _dir stays null and the next Load repeats the extraction.
                _dir = dir;
            }
            // The trailing separator makes the folder itself the base URI; without it "./#Manrope"
            // would resolve against the parent folder.
            return new FontFamily(new Uri(_dir + Path.DirectorySeparatorChar), family);
        }
        catch
        {
            return new FontFamily(fallback);
        }
    }
}
