using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Zahvat.Viewer;

/// <summary>
/// Регистрация «Захвата» как просмотрщика изображений — БЕЗ Package:
/// чистый HKCU-реестр (ассоциации ПК-приложений). Сами расширения назначает
/// сам пользователь в Параметры → Приложения по умолчанию — это требует его
/// подтверждения (хэш выбора защищён, программно не выставить). Здесь — всё,
/// что «Захват» может сделать от себя: ProgID, Capabilities, RegisteredApplications,
/// OpenWithProgids и вход в панель «Приложения по умолчанию».
/// </summary>
static class FileAssoc
{
    const string ProgId = "Zahvat.Image";
    const string Classes = @"Software\Classes\";
    const string CapKey = @"Software\Zahvat\Capabilities";
    const string AppName = "Захват";
    const string ExeName = "Zahvat.exe";

    const int AssocChanged = 0x08000000; // SHCNE_ASSOCCHANGED

    [DllImport("shell32.dll")]
    static extern void SHChangeNotify(int eventId, int flags, nint item1, nint item2);

    static string Exe => Environment.ProcessPath!;

    public static bool IsRegistered => Command() != null;

    /// <summary>Запись есть, а файла по пути из неё уже нет.</summary>
    public static bool TargetMissing
    {
        get
        {
            string? c = Command();
            // Only a command that starts with a quoted path is checked; an unquoted or empty
            // command counts as "not missing".
            if (c is null || !c.StartsWith('"')) return false;
            int close = c.IndexOf('"', 1);
            // close > 1 rules out an empty quoted path; for "\"C:\\a\\Zahvat.exe\" \"%1\"" the
            // slice is C:\a\Zahvat.exe.
            return close > 1 && !File.Exists(c[1..close]);
        }
    }

    static string? Command()
    {
        try
        {
            using RegistryKey? k = Registry.CurrentUser.OpenSubKey($@"{Classes}{ProgId}\shell\open\command");
            return k?.GetValue("") as string;
        }
        catch { return null; }
    }

    /// <summary>Записать «Захват» во все реестры открытия — без подтверждения пользователя.
    /// Запись идемпотентна.</summary>
    public static bool Register()
    {
        try
        {
            string exe = Exe;
            // Both paths are quoted so spaces in the install folder or in the opened file survive;
            // %1 is the file the shell passes.
            string cmd = $"\"{exe}\" \"%1\"";
            // ",0" selects the first icon resource inside the exe.
            string icon = $"\"{exe}\",0";

            using (RegistryKey k = Registry.CurrentUser.CreateSubKey($@"{Classes}{ProgId}")!)
            {
                k.SetValue("", "Картинка");
                k.SetValue("FriendlyTypeName", "Картинка");
            }
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey($@"{Classes}{ProgId}\DefaultIcon")!)
                k.SetValue("", icon);
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey($@"{Classes}{ProgId}\shell\open")!)
                k.SetValue("FriendlyAppName", AppName);
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey($@"{Classes}{ProgId}\shell\open\command")!)
                k.SetValue("", cmd);

            // «Приложения по умолчанию» включают приложение, только если оно объявило
            // возможности (ApplicationName + ассоциации): для MSIX это делал манифест.
            using (RegistryKey cap = Registry.CurrentUser.CreateSubKey(CapKey)!)
            {
                cap.SetValue("ApplicationName", AppName);
                cap.SetValue("ApplicationDescription", "Просмотр картинок и снимки экрана без засветки · by exampledev");
                cap.SetValue("ApplicationIcon", icon);
            }
            // Each extension in ViewRules.Extensions maps to the same ProgId, so the Capabilities
            // list and OpenWithProgids stay in step.
            using (RegistryKey ass = Registry.CurrentUser.CreateSubKey($@"{CapKey}\FileAssociations")!)
                foreach (string ext in ViewRules.Extensions)
                    ass.SetValue(ext, ProgId);
            // RegisteredApplications stores the path of the Capabilities key, not the exe, so
            // CapKey must match the key written above.
            using (RegistryKey reg = Registry.CurrentUser.CreateSubKey(@"Software\RegisteredApplications")!)
                reg.SetValue(AppName, CapKey);

            // «Открыть с помощью» для каждого расширения
            foreach (string ext in ViewRules.Extensions)
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey($@"{Classes}{ext}\OpenWithProgids")!)
                    k.SetValue(ProgId, Array.Empty<byte>(), RegistryValueKind.None);

            // вход EXE для «Приложения по умолчанию → Выбрать по типу файла»:
            // «Захват» там есть даже когда не стал дефолтным (как при MSIX — AppUserModelID)
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey($@"{Classes}Applications\{ExeName}")!)
                k.SetValue("FriendlyAppName", AppName);
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey($@"{Classes}Applications\{ExeName}\shell\open\command")!)
                k.SetValue("", cmd);
            // SupportedTypes — список «Выбрать по типу файла» подбирает по нему
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey($@"{Classes}Applications\{ExeName}\SupportedTypes")!)
                foreach (string ext in ViewRules.Extensions)
                    k.SetValue(ext, "");

            // Without this notification Explorer keeps its cached associations until the next
            // sign-in.
            SHChangeNotify(AssocChanged, 0, 0, 0); // без перелогина: значок и «Открыть с помощью»
            App.Log("Картинки: «Захват» записан в «Открыть с помощью» и «Приложения по умолчанию»");
            return true;
        }
        catch (Exception ex) { App.Log($"Картинки: регистрация не записалась — {ex}"); return false; }
    }

    public static bool Unregister()
    {
        try
        {
            // Unregister removes exactly what Register wrote; missing keys and values are skipped,
            // so it can run twice or after a partial Register.
            Registry.CurrentUser.DeleteSubKeyTree($@"{Classes}{ProgId}", throwOnMissingSubKey: false);
            Registry.CurrentUser.DeleteSubKeyTree(CapKey, throwOnMissingSubKey: false);
            using (RegistryKey? reg = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications", true))
                reg?.DeleteValue(AppName, throwOnMissingValue: false);
            // The per-extension keys may be shared with other apps, so only our ProgId value is
            // deleted, never the key itself.
            foreach (string ext in ViewRules.Extensions)
                using (RegistryKey? k = Registry.CurrentUser.OpenSubKey($@"{Classes}{ext}\OpenWithProgids", true))
                    k?.DeleteValue(ProgId, throwOnMissingValue: false);
            Registry.CurrentUser.DeleteSubKeyTree($@"{Classes}Applications\{ExeName}", throwOnMissingSubKey: false);
            SHChangeNotify(AssocChanged, 0, 0, 0);
            App.Log("Картинки: регистрация «Захвата» убрана");
            return true;
        }
        catch (Exception ex) { App.Log($"Картинки: регистрация не убралась — {ex}"); return false; }
    }

    /// <summary>Страница выбора просмотрщиков; общая страница — запасной вариант.</summary>
    public static void OpenDefaultsPage()
    {
        // The first URI opens the page for this app by its registered name; the second is tried
        // only if starting the first throws.
        foreach (var uri in new[]
            {"ms-settings:defaultapps?registeredAppUser=" + Uri.EscapeDataString(AppName), "ms-settings:defaultapps"})
        {
            // UseShellExecute is required for an ms-settings: URI to go to the shell instead of
            // being run as a file.
            try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); return; }
            catch (Exception ex) { App.Log($"Картинки: страница приложений по умолчанию не открылась — {ex.GetType().Name}"); }
        }
    }
}
