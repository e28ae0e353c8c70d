using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Zahvat.Viewer;

/// <summary>«Захват» в списке «Открыть с помощью» и в «Приложениях по умолчанию».</summary>
/// <remarks>
///   Вся регистрация лежит под HKCU. Что записывается:
///   <list type="bullet">
///     <item>общий ProgId и отдельный ProgId на каждое расширение;</item>
///     <item>записи в «Открыть с помощью» у каждого расширения;</item>
///     <item>Capabilities и RegisteredApplications — для «Приложений по умолчанию»;</item>
///     <item>ключ Applications\Zahvat.exe.</item>
///   </list>
///   Команда запуска берётся из пути запущенного процесса. Если задан ZAHVAT_ASSOC_CHECK_ROOT,
///   всё пишется под этим разделом HKCU, и Проводник об изменениях не оповещается.
/// </remarks>
internal static class FileAssoc
{
    /// <summary>
    /// Command() reads the same key by the literal "Zahvat.Image", so renaming this constant means
    /// changing that literal as well.
    /// </summary>
    private const string ProgId = "Zahvat.Image";
    private const string AppName = "Захват";
    private const string ExeName = "Zahvat.exe";

    /// <summary>SHCNE_ASSOCCHANGED — сигнал Проводнику, что привязки в реестре изменились.</summary>
    private const int AssocChanged = 0x08000000;

    /// <summary>
    /// SHChangeNotify is called with SHCNE_ASSOCCHANGED and no items, so Explorer re-reads
    /// associations instead of showing the old icons and handlers.
    /// </summary>
    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, int flags, nint item1, nint item2);

    /// <summary>ProgId под картинку расширения: Zahvat.jpg, Zahvat.png и так далее.</summary>
    private static string ProgIdOf(string ext) => "Zahvat" + ext.ToLowerInvariant();

    /// <summary>Под каким сегментом живёт регистрация: пусто — настоящая привязка в HKCU, иначе испытательный корень.</summary>
    private static string Root => (Environment.GetEnvironmentVariable("ZAHVAT_ASSOC_CHECK_ROOT") ?? "")
        is { Length: > 0 } r ? r.TrimEnd('\\') + @"\" : "";

    /// <summary>Проверка подменяет корень разделом HKCU — тогда Проводник не оповещают.</summary>
    private static bool Sandbox => Root.Length > 0;

    private static string Classes => Root + @"Software\Classes\";
    private static string CapKey => Root + @"Software\Zahvat\Capabilities";
    private static string RegApps => Root + @"Software\RegisteredApplications";

    /// <summary>Полный путь запущенного лаунчера.</summary>
    private static string Exe => Environment.ProcessPath!;

    /// <summary>Прописан ли «Захват»: есть ключ с командой запуска.</summary>
    public static bool IsRegistered => Command() is not null;

    /// <summary>Файла лаунчера из записанной команды больше нет.</summary>
    public static bool TargetMissing
    {
        // This is false when nothing is registered or when the command doesn't start with a quote,
        // because then no path can be read from it.
        get { string? exe = RegisteredExe(); return exe is not null && !File.Exists(exe); }
    }

    /// <summary>
    ///   Устарела ли регистрация: другая версия значков, нет файла значка, или у какого-то расширения не тот
    ///   значок, не та команда, нет записи в «Открыть с помощью», в Capabilities или в списке поддерживаемых типов.
    /// </summary>
    public static bool Outdated
    {
        get
        {
            // A missing registration never counts as outdated. Only an existing one is checked
            // against the current state.
            if (!IsRegistered)
                return false;
            try
            {
                RegistryKey hkcu = Registry.CurrentUser;
                using (RegistryKey? prog = hkcu.OpenSubKey(Classes + ProgId))
                {
                    object? rev = prog?.GetValue("IconsRev");
                    // A missing or non-DWORD value counts as outdated. Register writes 0 when icon
                    // files failed, and Rev is 2, so a failed icon write is always reported as
                    // outdated on the next check.
                    if (rev is not int v || v != FileIcons.Rev)
                        return true;
                }
                // Icon files deleted from disk also make the registration outdated, even if the
                // registry is intact.
                if (FileIcons.Families.Any(f => !File.Exists(FileIcons.IconPath(f))))
                    return true;
                using RegistryKey? caps = hkcu.OpenSubKey(CapKey + @"\FileAssociations");
                using RegistryKey? apps = hkcu.OpenSubKey(Classes + @"Applications\Zahvat.exe\SupportedTypes");
                foreach (string ext in ViewRules.Extensions)
                {
                    string prog = ProgIdOf(ext);
                    using (RegistryKey? p = hkcu.OpenSubKey(Classes + prog + @"\DefaultIcon"))
                        if (!string.Equals(p?.GetValue("") as string, "\"" + FileIcons.IconPath(FileIcons.Map[ext].Family) + "\",0",
                                  StringComparison.OrdinalIgnoreCase))
                            return true;
                    using (RegistryKey? cmd = hkcu.OpenSubKey(Classes + prog + @"\shell\open\command"))
                        if (cmd?.GetValue("") as string != Command())
                            return true;
                    using (RegistryKey? w = hkcu.OpenSubKey(Classes + ext + @"\OpenWithProgids"))
                        if (w is null || !w.GetValueNames().Contains(prog))
                            return true;
                    // A missing Capabilities key makes GetValue return null, which differs from
                    // prog and so counts as outdated.
                    if (caps?.GetValue(ext) as string != prog
                        || apps is null || !apps.GetValueNames().Contains(ext))
                        return true;
                }
                return false;
            }
            catch
            {
                // Any registry error is treated as outdated rather than current.
                return true;
            }
        }
    }

    /// <summary>Сколько расширений держит старый выбор «по умолчанию» (общий ProgId или Applications\Zahvat.exe).</summary>
    public static int OldDefaults => ViewRules.Extensions.Count(ext =>
    {
        string? progId = UserChoice(ext);
        // These are the shared ProgId and the Applications key, not the per-extension ProgIds that
        // Register writes now. The ProgId check is case-sensitive; the Applications check is not.
        return progId is not null && (progId == ProgId
                                      || progId.Equals(@"Applications\Zahvat.exe", StringComparison.OrdinalIgnoreCase));
    });

    /// <summary>ProgId выбора по умолчанию для расширения на текущий момент — null, если выбора нет.</summary>
    private static string? UserChoice(string ext)
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(
                Root + @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\" + ext + @"\UserChoice");
            return key?.GetValue("ProgId") as string;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Записанная в реестре команда запуска общего ProgId — null, если её нет.</summary>
    private static string? Command()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(Classes + @"Zahvat.Image\shell\open\command");
            return key?.GetValue("") as string;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Путь к лаунчеру из записанной команды: `"C:\...\Zahvat.exe" "%1"`.</summary>
    private static string? RegisteredExe()
    {
        string? cmd = Command();
        // Example: "\"C:\A\Zahvat.exe\" \"%1\"" gives C:\A\Zahvat.exe. An unquoted command, or ""
        // with an empty path (end == 1), gives null.
        if (cmd is null || !cmd.StartsWith('"'))
            return null;
        int end = cmd.IndexOf('"', 1);
        return end > 1 ? cmd[1..end] : null;
    }

    /// <summary>
    ///   Регистрация: ProgId, пользовательская привязка, членство в «Открыть с помощью» и объявление
    ///   для «Приложений по умолчанию».
    /// </summary>
    /// <remarks>
    ///   keepTarget: оставить путь из прежней записи, если файл по нему есть.
    /// </remarks>
    public static bool Register(bool keepTarget = false)
    {
        try
        {
            // With keepTarget, the old path is kept only while its file exists. Otherwise the
            // running process path is used.
            string exe = keepTarget ? RegisteredExe() is { } old && File.Exists(old) ? old : Exe : Exe;
            string cmd = "\"" + exe + "\" \"%1\"";
            // ",0" selects the first icon resource in the exe. It is used for the app icon and as
            // the fallback file icon.
            string iconExe = "\"" + exe + "\",0";
            // Icons are written before any registry key, so the DefaultIcon paths written below
            // point at files that already exist. If writing fails, the exe icon is used instead.
            bool icons = FileIcons.WriteAll();

            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Classes + ProgId)!)
            {
                key.SetValue("", "Картинка");
                key.SetValue("FriendlyTypeName", "Картинка");
                // Версия значков — по ней «Outdated» видит смену набора.
                key.SetValue("IconsRev", icons ? FileIcons.Rev : 0, RegistryValueKind.DWord);
            }
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Classes + ProgId + @"\DefaultIcon")!)
            {
                key.SetValue("", iconExe);
            }
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Classes + ProgId + @"\shell\open")!)
            {
                key.SetValue("FriendlyAppName", AppName);
            }
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Classes + ProgId + @"\shell\open\command")!)
            {
                key.SetValue("", cmd);
            }

            // Своя запись для каждого расширения: своё название типа и свой значок.
            foreach (string ext in ViewRules.Extensions)
            {
                string prog = ProgIdOf(ext);
                // Every extension in ViewRules.Extensions must be in map.json. A missing one
                // throws here after the shared ProgId is already written, and Register returns
                // false.
                FileIcons.Ext type = FileIcons.Map[ext];
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Classes + prog)!)
                {
                    key.SetValue("", type.Type);
                    key.SetValue("FriendlyTypeName", type.Type);
                }
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Classes + prog + @"\DefaultIcon")!)
                {
                    // The fallback keeps every extension on the exe icon when the ico files
                    // couldn't be written.
                    key.SetValue("", icons ? "\"" + FileIcons.IconPath(type.Family) + "\",0" : iconExe);
                }
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Classes + prog + @"\shell\open")!)
                {
                    key.SetValue("FriendlyAppName", AppName);
                }
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Classes + prog + @"\shell\open\command")!)
                {
                    key.SetValue("", cmd);
                }
            }

            // Объявление для Параметров.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(CapKey)!)
            {
                key.SetValue("ApplicationName", AppName);
                key.SetValue("ApplicationDescription", "Просмотр картинок и снимки экрана без засветки · by brivelor");
                key.SetValue("ApplicationIcon", iconExe);
            }
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(CapKey + @"\FileAssociations")!)
            {
                foreach (string ext in ViewRules.Extensions)
                    key.SetValue(ext, ProgIdOf(ext));
            }
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegApps)!)
            {
                // The value is stored relative to HKCU without the test segment:
                // Software\Zahvat\Capabilities in both modes.
                key.SetValue(AppName, CapKey[Root.Length..]);
            }

            foreach (string ext in ViewRules.Extensions)
            {
                using RegistryKey key = Registry.CurrentUser.CreateSubKey(Classes + ext + @"\OpenWithProgids")!;
                // Only the value name matters in OpenWithProgids, so an empty None value is
                // enough.
                key.SetValue(ProgIdOf(ext), Array.Empty<byte>(), RegistryValueKind.None);
                // В списке остаётся только ProgId расширения, общий убирается.
                key.DeleteValue(ProgId, throwOnMissingValue: false);
            }
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Classes + @"Applications\Zahvat.exe")!)
            {
                key.SetValue("FriendlyAppName", AppName);
            }
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Classes + @"Applications\Zahvat.exe\shell\open\command")!)
            {
                key.SetValue("", cmd);
            }
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Classes + @"Applications\Zahvat.exe\SupportedTypes")!)
            {
                foreach (string ext in ViewRules.Extensions)
                    key.SetValue(ext, "");
            }

            // Explorer is notified only for real locations, so a test run leaves it alone.
            if (!Sandbox)
                SHChangeNotify(AssocChanged, 0, 0, 0);
            App.Log("Картинки: «Захват» записан в «Открыть с помощью» и «Приложения по умолчанию»"
                    + (icons ? ", значки форматов — " + FileIcons.Dir : ", значки форматов не записались"));
            return true;
        }
        catch (Exception ex)
        {
            App.Log("Картинки: регистрация не записалась — " + ex);
            return false;
        }
    }

    /// <summary>Снять регистрацию: выбор возвращается Windows по умолчанию.</summary>
    public static bool Unregister()
    {
        try
        {
            // Only this program's keys and values are removed. The extension keys and their
            // OpenWithProgids keys stay for other entries.
            Registry.CurrentUser.DeleteSubKeyTree(Classes + ProgId, throwOnMissingSubKey: false);
            foreach (string ext in ViewRules.Extensions)
                Registry.CurrentUser.DeleteSubKeyTree(Classes + ProgIdOf(ext), throwOnMissingSubKey: false);
            Registry.CurrentUser.DeleteSubKeyTree(CapKey, throwOnMissingSubKey: false);
            using (RegistryKey? apps = Registry.CurrentUser.OpenSubKey(RegApps, writable: true))
                apps?.DeleteValue(AppName, throwOnMissingValue: false);
            foreach (string ext in ViewRules.Extensions)
            {
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(
                    Classes + ext + @"\OpenWithProgids", writable: true);
                // The shared ProgId is removed too, in case it is still listed from an earlier
                // registration.
                key?.DeleteValue(ProgId, throwOnMissingValue: false);
                key?.DeleteValue(ProgIdOf(ext), throwOnMissingValue: false);
            }
            Registry.CurrentUser.DeleteSubKeyTree(Classes + @"Applications\Zahvat.exe", throwOnMissingSubKey: false);
            // Icons are removed after the registry keys that point at them. If a registry step
            // throws, the icons stay and false is returned.
            FileIcons.DeleteAll();

            if (!Sandbox)
                SHChangeNotify(AssocChanged, 0, 0, 0);
            App.Log("Картинки: регистрация «Захвата» убрана");
            return true;
        }
        catch (Exception ex)
        {
            App.Log("Картинки: регистрация не убралась — " + ex);
            return false;
        }
    }

    /// <summary>Открыть страницу «Приложения по умолчанию» с «Захватом», если система понимает его имя.</summary>
    public static void OpenDefaultsPage()
    {
        // The filtered page comes first, then the general one. A start failure moves on to the
        // next page; if both fail, nothing opens and nothing is thrown.
        string[] pages =
        [
            "ms-settings:defaultapps?registeredAppUser=" + Uri.EscapeDataString(AppName),
            "ms-settings:defaultapps",
        ];
        foreach (string page in pages)
        {
            try
            {
                Process.Start(new ProcessStartInfo(page) { UseShellExecute = true });
                return;
            }
            catch (Exception ex)
            {
                App.Log("Картинки: страница приложений по умолчанию не открылась — " + ex.GetType().Name);
            }
        }
    }
}
