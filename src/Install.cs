/*
 * Installs the running executable as a per-user program and removes it again. DoInstall copies the
 * executable and any optional text files into the install folder, creates shortcuts through the
 * shell link COM object, and calls Register to write the uninstall registry entry.
 * EnsureRegistered rewrites that entry when the installed copy starts and finds another version.
 * Removal runs DoUninstall, which asks a running copy to quit and then undoes the elevated setup,
 * shortcuts, registry entry and settings, and then StartCleanup, which deletes the folder directly
 * or through a temp copy that runs Cleanup. When ZAHVAT_SETUP_CHECK_ROOT is set, the install
 * folder, shortcuts and registry key move under a test root, and real settings, autostart and the
 * mutex are left alone.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using Microsoft.Win32;

namespace Zahvat;

/// Установка «Захват» как обычной программы: %LocalAppData%\Programs\Zahvat\Zahvat.exe + ярлык в
/// «Пуск» (+ опционально на рабочем столе) + запись в «Приложения и возможности». Без MSI/WiX/подписи.
internal static class Install
{
    /// <summary>
    /// This value goes into the uninstall key name, the mutex and quit-event names and the shortcut
    /// description, so changing it stops detection of copies that run or are registered under the
    /// old value.
    /// </summary>
    const string Signet = "brivelor";
    /// Источник копирования при проверке установки на стенде.
    internal static string? SourceForCheck;
    /// <summary>
    /// Read on every access, not cached; a non-null value redirects the path properties below to
    /// the test root.
    /// </summary>
    static string? CheckRoot => Environment.GetEnvironmentVariable("ZAHVAT_SETUP_CHECK_ROOT");

    /// <summary>
    /// Optional files copied from beside the source; any that are missing are skipped without
    /// error.
    /// </summary>
    static readonly string[] Extras = ["README.txt", "THIRD-PARTY-NOTICES.txt", "OFL-Manrope.txt", "OFL-IBM-Plex-Mono.txt"];

    /// <summary>
    /// Without a test root this is the per-user LocalAppData\Programs\Zahvat folder, so installing
    /// needs no elevation.
    /// </summary>
    public static string InstallDir => CheckRoot is null
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Zahvat")
        : Path.Combine(CheckRoot, "Programs", "Zahvat");
    public static string InstallExe => Path.Combine(InstallDir, "Zahvat.exe");
    static string StartMenuLink => CheckRoot is null
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Захват.lnk")
        : Path.Combine(CheckRoot, "StartMenu", "Захват.lnk");
    static string DesktopLink => CheckRoot is null
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Захват.lnk")
        : Path.Combine(CheckRoot, "Desktop", "Захват.lnk");
    /// <summary>
    /// Test runs use a separate key with a "-check" suffix, so they never overwrite the real
    /// registration.
    /// </summary>
    static string UninstallKey => @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Zahvat-" + Signet + (CheckRoot is not null ? "-check" : "");

    static bool SamePath(string a, string b)
    {
        // Both paths are normalised and trailing backslashes are trimmed, then compared
        // case-insensitively, so "C:\A\Zahvat\" equals "c:\a\zahvat"; an invalid path throws and
        // yields false.
        try { return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    // ---------- состояние ----------

    /// Запускать ли установщик при обычном старте: да, если программу запустили не из папки установки
    /// и не из защищённой копии.
    public static bool ShouldOffer() => !SamePath(Path.GetDirectoryName(Environment.ProcessPath)!, InstallDir)
        && !AdminSetup.RunningFromProtected;

    /// <summary>
    /// Returns the installed file version as major.minor.build, or null if the exe is missing,
    /// unreadable or has no parsable version.
    /// </summary>
    public static string? InstalledVersion()
    {
        try
        {
            if (!File.Exists(InstallExe)) return null;
            string fv = FileVersionInfo.GetVersionInfo(InstallExe).FileVersion ?? "";
            // Version reports Build as -1 when only two parts exist, so "2.1" becomes "2.1.0"
            // through the Max clamp.
            return Version.TryParse(fv, out var v) ? $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}" : null;
        }
        catch { return null; }
    }

    /// Мьютекс запущенной копии; «отказано в доступе» — тоже значит, что она запущена.
    public static bool Running()
    {
        if (CheckRoot is not null) return false; // проверка работает рядом с запущенным «Захватом» — мьютекс не трогаем
        // The mutex is opened only to test whether it exists, and the handle is released at once.
        try { if (!Mutex.TryOpenExisting("Zahvat-by-" + Signet, out var m)) return false; m.Dispose(); return true; }
        catch (UnauthorizedAccessException) { return true; }
        catch { return false; }
    }

    /// Тихо убедиться, что «Захват» не работает: сигнал «закройся» (событие живого процесса),
    /// ждём ms. false — процесс не закрылся.
    public static bool QuitRunning(int ms)
    {
        // Returns immediately when nothing is running, so uninstalling never waits needlessly.
        if (!Running()) return true;
        // If the quit event cannot be opened, no signal is sent, but polling still runs until the
        // timeout.
        try { if (EventWaitHandle.TryOpenExisting("Zahvat-by-" + Signet + "-quit", out var e)) using (e) e.Set(); }
        catch (Exception ex) { App.Log("Установка: сигнал «закрыться» не подан — " + ex.GetType().Name); }
        var sw = Stopwatch.StartNew();
        // Polls every 200 ms, so ms = 10000 gives about 50 checks; after the mutex disappears it
        // sleeps another 300 ms before reporting success.
        while (sw.ElapsedMilliseconds < ms)
        {
            if (!Running()) { Thread.Sleep(300); return true; }
            Thread.Sleep(200);
        }
        return false;
    }

    // ---------- копирование ----------

    internal static void CopyPlain(string from, string to)
    {
        // Deletes and recreates the target instead of overwriting it, and copies only the main
        // data stream through file streams, so no other streams of the source come along.
        if (File.Exists(to)) File.Delete(to);
        using var src = File.OpenRead(from);
        using var dst = new FileStream(to, FileMode.CreateNew, FileAccess.Write);
        src.CopyTo(dst);
    }

    // ---------- ярлыки ----------

    static class Shortcut
    {
        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        private class ShellLink { }

        /// <summary>
        /// COM calls go by vtable slot, so these methods must keep exactly this order; removing or
        /// reordering one breaks every call after it.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
        private interface IShellLinkW
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int cch, IntPtr findData, int flags);
            void GetIDList(out IntPtr pidl);
            void SetIDList(IntPtr pidl);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int cch);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int cch);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int cch);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
            void GetHotkey(out short key);
            void SetHotkey(short key);
            void GetShowCmd(out int cmd);
            void SetShowCmd(int cmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int cch, out int index);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, int reserved);
            void Resolve(IntPtr hwnd, int flags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
        }

        /// <summary>
        /// Sets the target, a working folder equal to the target's folder, a description and icon
        /// index 0, creates the shortcut's folder if needed, saves through IPersistFile and then
        /// releases the COM object.
        /// </summary>
        public static void Create(string lnk, string target)
        {
            var link = (IShellLinkW)new ShellLink();
            link.SetPath(target);
            link.SetWorkingDirectory(Path.GetDirectoryName(target)!);
            link.SetDescription("Захват — снимки экрана без засветки. by " + Signet);
            link.SetIconLocation(target, 0);
            Directory.CreateDirectory(Path.GetDirectoryName(lnk)!);
            ((IPersistFile)link).Save(lnk, true);
            Marshal.FinalReleaseComObject(link);
        }

        /// <summary>
        /// Compares only the file name of the target, so a shortcut to a Zahvat.exe in any folder
        /// matches; a missing file or any load failure gives false.
        /// </summary>
        public static bool PointsTo(string lnk, string fileName)
        {
            if (!File.Exists(lnk)) return false;
            try
            {
                var link = (IShellLinkW)new ShellLink();
                ((IPersistFile)link).Load(lnk, 0);
                // The target path is read into a buffer of 1024 characters.
                var sb = new StringBuilder(1024);
                link.GetPath(sb, sb.Capacity, IntPtr.Zero, 0);
                Marshal.FinalReleaseComObject(link);
                return string.Equals(Path.GetFileName(sb.ToString()), fileName, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
    }

    public static bool HasDesktopLink() => Shortcut.PointsTo(DesktopLink, "Zahvat.exe");

    // ---------- установка и удаление ----------

    public static void DoInstall(bool desktop, bool autostart)
    {
        // An existing exe is first renamed to .old, so the new copy gets a free name; failures at
        // this step are ignored, and CopyPlain then fails if the old file is still in place.
        Directory.CreateDirectory(InstallDir);
        var src = SourceForCheck ?? Environment.ProcessPath!;
        if (File.Exists(InstallExe))
        {
            string old = InstallExe + ".old";
            try { if (File.Exists(old)) File.Delete(old); } catch { }
            try { File.Move(InstallExe, old); } catch { }
        }
        CopyPlain(src, InstallExe); // копия без метки «скачано»
        string srcDir = Path.GetDirectoryName(src)!;
        foreach (var extra in Extras)
        {
            var path = Path.Combine(srcDir, extra);
            if (File.Exists(path)) { try { CopyPlain(path, Path.Combine(InstallDir, extra)); } catch { } }
        }
        // Best effort: a .old file that is still locked stays until the next install.
        try { File.Delete(InstallExe + ".old"); } catch { }

        Shortcut.Create(StartMenuLink, InstallExe);
        if (desktop) Shortcut.Create(DesktopLink, InstallExe);
        else if (HasDesktopLink()) { try { File.Delete(DesktopLink); } catch { } }
        Register();
        if (CheckRoot is not null) return; // проверки не трогают настоящие настройки: ни запуск с правами администратора, ни автозапуск

        // With RunAsAdmin only HomeExe is repointed and autostart is not touched; otherwise
        // autostart follows the flag and targets the installed exe.
        var s = Settings.Load();
        if (s.RunAsAdmin)
        {
            s.HomeExe = InstallExe;
            s.Save();
        }
        else
            Controller.SetAutostart(autostart, InstallExe);
        App.Log($"Установка: 1.0.9 в {InstallDir}" + (desktop ? ", ярлык на рабочем столе" : "") + (autostart ? ", автозапуск" : ""));
    }

    /// Запись в «Приложения и возможности».
    public static void Register()
    {
        // Written under HKCU, so no elevation is needed; CreateSubKey opens the key when it
        // already exists, and the values are overwritten.
        using var key = Registry.CurrentUser.CreateSubKey(UninstallKey)!;
        key.SetValue("DisplayName", "Захват");
        key.SetValue("DisplayVersion", "1.0.9");
        key.SetValue("Publisher", "brivelor");
        key.SetValue("DisplayIcon", "\"" + InstallExe + "\",0");
        key.SetValue("InstallLocation", InstallDir);
        key.SetValue("UninstallString", "\"" + InstallExe + "\" --uninstall");
        key.SetValue("URLInfoAbout", "https://capture-maker.example/zahvat");
        key.SetValue("HelpLink", "https://capture-maker.example/support");
        key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // Size in KB of the exe alone, at least 1, so a 500-byte file gives 0 and is raised to 1;
        // a read failure just leaves the value out.
        try { key.SetValue("EstimatedSize", (int)Math.Max(1L, new FileInfo(InstallExe).Length / 1024), RegistryValueKind.DWord); } catch { }
    }

    /// Запись удаления восстанавливается при каждом запуске установленной копии.
    public static void EnsureRegistered()
    {
        try
        {
            // Only the copy running from the install folder repairs the entry.
            if (!SamePath(Path.GetDirectoryName(Environment.ProcessPath)!, InstallDir)) return;
            using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey))
                if ((key?.GetValue("DisplayVersion") as string) == "1.0.9") return;
            Register();
        }
        catch (Exception ex) { App.Log("Установка: строка удаления не записалась — " + ex.GetType().Name); }
    }

    // ---------- окна мастера ----------

    public static void RunInstaller()
    {
        // Each wizard gets its own WPF Application that shuts down when its last window closes;
        // Run blocks until then.
        var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnLastWindowClose };
        app.Startup += (_, _) => new SetupWindow(SetupWindow.Mode.Install).Show();
        app.Run();
    }

    public static void RunUninstall()
    {
        var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnLastWindowClose };
        app.Startup += (_, _) => new SetupWindow(SetupWindow.Mode.Uninstall).Show();
        app.Run();
    }

    /// Удаление. null — готово, иначе текст ошибки для окна.
    public static string? DoUninstall(bool removeSettings)
    {
        // Waits up to 10 s for a running copy to exit and returns an error text when it does not.
        if (!QuitRunning(10000))
            return "«Захват» не закрылся сам. Закройте его (значок в трее → «Выход») и нажмите «Удалить» ещё раз.";
        if (CheckRoot is not null) // изолированная проверка: чистит только свой стенд
        {
            foreach (var lnk in new[] { StartMenuLink, DesktopLink })
                if (Shortcut.PointsTo(lnk, "Zahvat.exe")) File.Delete(lnk);
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            return null;
        }

        // The elevated helper runs with "--admin-uninstall" and is given up to 60 s; false, which
        // includes a declined prompt, returns an error before anything else is removed.
        if (AdminSetup.TaskExists() || File.Exists(AdminSetup.ProtectedExe))
        {
            if (!Elevation.StartElevatedWait("--admin-uninstall", 60000))
                return "Без разрешения Windows не убрать запуск с правами администратора и копию в Program Files. Нажмите «Удалить» ещё раз и разрешите.";
        }

        // The steps from here on are mostly best effort, so one failure does not stop the others.
        Controller.SetAutostart(false, null);
        try { Viewer.FileAssoc.Unregister(); } catch { }
        foreach (var lnk in new[] { StartMenuLink, DesktopLink })
            if (Shortcut.PointsTo(lnk, "Zahvat.exe")) try { File.Delete(lnk); } catch { }
        try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch { }
        try
        {
            // Either deletes the whole settings folder, or keeps the settings and clears only the
            // admin flag and HomeExe, which point into the removed install.
            if (removeSettings)
            {
                if (Directory.Exists(Settings.Dir)) Directory.Delete(Settings.Dir, true);
            }
            else
            {
                var s = Settings.Load();
                s.RunAsAdmin = false;
                s.HomeExe = "";
                s.Save();
            }
        }
        catch (Exception ex) { App.Log("Удаление: настройки — " + ex.GetType().Name); }
        return null;
    }

    /// Не из папки установки — папка стирается сразу; из неё — копия во Temp ждёт выхода
    /// этого процесса и стирает папку.
    public static void StartCleanup()
    {
        try
        {
            var dir = Path.GetDirectoryName(Environment.ProcessPath)!;
            if (!SamePath(dir, InstallDir)) { DeleteInstallDir(); return; }
            // The temp name uses the first 8 hex characters of a new Guid, so repeated uninstalls
            // do not collide.
            var temp = Path.Combine(Path.GetTempPath(), "Zahvat-uninstall-" + Guid.NewGuid().ToString("N")[..8] + ".exe");
            CopyPlain(Environment.ProcessPath!, temp);
            // Passes this process's id, so the temp copy waits for it to exit before deleting the
            // folder it runs from.
            Process.Start(new ProcessStartInfo(temp, $"--uninstall-cleanup {Environment.ProcessId}") { UseShellExecute = false, CreateNoWindow = true });
        }
        catch (Exception ex) { App.Log("Удаление: папку программ не стереть — " + ex.GetType().Name); }
    }

    /// Процесс-двойник из Temp.
    public static void Cleanup(string[] args)
    {
        // The process id must follow the flag; a missing or non-numeric id skips the wait, and a
        // process that has already exited throws, which is ignored.
        int i = Array.FindIndex(args, a => a.Equals("--uninstall-cleanup", StringComparison.OrdinalIgnoreCase));
        if (i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out var pid))
        {
            // Waits at most 15 s, then tries to delete anyway.
            try { using var p = Process.GetProcessById(pid); p.WaitForExit(15000); }
            catch { }
        }
        DeleteInstallDir();
    }

    private static void DeleteInstallDir()
    {
        // Up to 10 attempts with 500 ms pauses after failures, about 5 s in all; it stops once the
        // folder is gone, and a final failure goes unreported.
        for (int i = 0; i < 10 && Directory.Exists(InstallDir); i++)
        {
            try { Directory.Delete(InstallDir, true); }
            catch { Thread.Sleep(500); } // исполняемый файл бывает занят ещё мгновение — подождём
        }
    }
}
