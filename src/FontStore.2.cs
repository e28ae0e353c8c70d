using System;
using System.IO;
using System.Reflection;
using System.Windows.Media;

namespace Zahvat;

/// <summary>
/// Шрифты на экранах: Manrope для интерфейса и моноширинный для подписей.
/// Файлы лежат во встроенных ресурсах «font.*»; при первом обращении они распаковываются
/// во временную папку и загружаются оттуда по URI. При сбое — системный запасной шрифт.
/// </summary>
static class FontStore
{
    const string FallbackUi   = "Segoe UI";
    const string FallbackMono = "Consolas";

    static FontFamily? _manrope, _plex;
    static string? _dir;            // папка с распакованными шрифтами

    /// <summary>
    /// Each family is loaded once and cached. The family string lists a system font after the
    /// embedded one, for when the embedded font can't be used.
    /// </summary>
    public static FontFamily Manrope  => _manrope ??= Load("./#Manrope, Segoe UI", FallbackUi);
    public static FontFamily PlexMono => _plex ??= Load("./#brivelor Sign, Consolas", FallbackMono);

    // Распаковка встроенных шрифтов (уже лежащие файлы того же размера не переписываем).
    static FontFamily Load(string family, string fallback)
    {
        try
        {
            // _dir is set only after every font file is written. If any write fails, the fallback
            // is returned and extraction is tried again on the next call.
            if (_dir == null)
            {
                var dir = Path.Combine(Path.GetTempPath(), "Zahvat-1.0.1-fonts");
                Directory.CreateDirectory(dir);
                var asm = Assembly.GetExecutingAssembly();
                foreach (var n in asm.GetManifestResourceNames())
                {
                    if (!n.StartsWith("font.", StringComparison.Ordinal)) continue;
                    // n[5..] drops the "font." prefix, so "font.X.ttf" is written as "X.ttf".
                    var p = Path.Combine(dir, n[5..]);
                    using var s = asm.GetManifestResourceStream(n)!;
                    // Equal length counts as the same file, which lets several running copies
                    // share the folder without rewriting it.
                    if (File.Exists(p) && new FileInfo(p).Length == s.Length) continue;
                    using var f = File.Create(p);
                    s.CopyTo(f);
                }
                _dir = dir;
            }
            // The trailing separator makes the URI name a folder, so "./#Name" resolves against
            // the files inside it.
            return new FontFamily(new Uri(_dir + Path.DirectorySeparatorChar), family);
        }
        catch { return new FontFamily(fallback); }
    }
}
