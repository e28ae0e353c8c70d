/*
 * Installs the running executable into a per-user programs folder, creates a Start menu shortcut
 * and an optional desktop shortcut, and writes a per-user uninstall entry in the registry.
 * Uninstalling is split into steps: DoUninstall asks a running copy to quit and removes shortcuts,
 * the registry entry and settings. StartCleanup, run from the installed copy, starts a temporary
 * copy of itself that calls Cleanup with the parent process id and deletes the install folder.
 * When ZAHVAT_SETUP_CHECK_ROOT is set, the install folder, shortcuts and uninstall key are moved
 * under that root, and the steps that touch the real program, settings and autostart are skipped.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows;
using Microsoft.Win32;

namespace Zahvat;

/// <summary>Установка в папку пользователя: копия программы, ярлыки и запись в «Приложения и возможности».</summary>
internal static partial class Install
{
    // Проверка установщика переносит папку, ярлыки и запись удаления во временный корень, чтобы не трогать машину.
    private static string? CheckRoot => Environment.GetEnvironmentVariable("ZAHVAT_SETUP_CHECK_ROOT");
    /// <summary>
    /// Resolves to LocalApplicationData\Programs\Zahvat normally, or to CheckRoot\Programs\Zahvat
    /// during a check run. The variable is read again on every access, so every path derived from
    /// it follows the current environment.
    /// </summary>
    public static string InstallDir => CheckRoot is null
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Zahvat")
        : Path.Combine(CheckRoot, "Programs", "Zahvat");
    public static string InstallExe => Path.Combine(InstallDir, "Zahvat.exe");
    /// <summary>
    /// Shortcut paths follow the same switch; during a check run they land in the StartMenu and
    /// Desktop subfolders of the check root.
    /// </summary>
    private static string StartMenuLink => CheckRoot is null
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Захват.lnk")
        : Path.Combine(CheckRoot, "StartMenu", "Захват.lnk");
    private static string DesktopLink => CheckRoot is null
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Захват.lnk")
        : Path.Combine(CheckRoot, "Desktop", "Захват.lnk");
    /// <summary>Текстовые файлы рядом с программой: копируются в папку установки, если они есть.</summary>
    private static readonly string[] Extras = { "README.txt", "THIRD-PARTY-NOTICES.txt", "OFL-Manrope.txt", "OFL-IBM-Plex-Mono.txt" };
    /// <summary>
    /// A check run uses a separate key with a -check suffix, so it never overwrites or deletes the
    /// real entry under HKCU.
    /// </summary>
    private static string UninstallKey => @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Zahvat-brivelor" + (CheckRoot is null ? "" : "-check");

    /// <summary>
    /// Normalises both paths to full paths, drops trailing backslashes and compares them ignoring
    /// case, so C:\X\ and c:\x match; any exception from GetFullPath yields false instead of
    /// propagating.
    /// </summary>
    private static bool SamePath(string a, string b)
    {
        try { return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    /// <summary>Предлагать установку только из папки загрузки, не из установленной копии.</summary>
    public static bool ShouldOffer() => !SamePath(Path.GetDirectoryName(Environment.ProcessPath)!, InstallDir) && !AdminSetup.RunningFromProtected;

    /// <summary>
    /// Formats the installed exe's file version as major.minor.build; a missing build (-1 in
    /// Version) becomes 0, so 1.0 gives 1.0.0. Returns null when the exe is absent, the version
    /// cannot be parsed or reading fails.
    /// </summary>
    public static string? InstalledVersion()
    {
        try
        {
            if (!File.Exists(InstallExe)) return null;
            return Version.TryParse(FileVersionInfo.GetVersionInfo(InstallExe).FileVersion, out var v) ? $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}" : null;
        }
        catch { return null; }
    }

    // ---------- работа программы ----------

    /// <summary>Запущена ли программа: проверяется по её именованному мьютексу.
    /// Нет прав открыть мьютекс — значит, программа всё же работает.</summary>
    public static bool Running()
    {
        if (CheckRoot is not null) return false;                                     // проверка установщика: настоящую программу не трогать
        try
        {
            // A false result means no process holds the named mutex; the handle is only used to
            // test that it exists, so it is released at once.
            if (!Mutex.TryOpenExisting("Zahvat-by-brivelor", out var m)) return false;
            m.Dispose();
            return true;
        }
        catch (UnauthorizedAccessException) { return true; }
        catch { return false; }
    }

    /// <summary>Подать работающей программе сигнал «закрыться» и подождать, пока она выйдет.</summary>
    public static bool QuitRunning(int ms)
    {
        // Having nothing to stop counts as success.
        if (!Running()) return true;
        try
        {
            // The quit event is optional: if it is missing or fails to open, the loop below still
            // waits and ends early only if the program exits on its own.
            if (EventWaitHandle.TryOpenExisting("Zahvat-by-brivelor-quit", out var ev)) { using (ev) ev.Set(); }
        }
        catch (Exception e) { App.Log("Установка: сигнал «закрыться» не подан — " + e.GetType().Name); }
        // Polls every 200 ms until the mutex disappears or ms elapses, then sleeps a further 300
        // ms after the exit is seen; with ms = 10000 that is about 50 checks.
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms)
        {
            if (!Running()) { Thread.Sleep(300); return true; }
            Thread.Sleep(200);
        }
        return false;
    }

    // ---------- установка / копия ----------

    public static void DoInstall(bool desktop, bool autostart)
    {
        Directory.CreateDirectory(InstallDir);
        var src = Environment.ProcessPath!;
        // старый файл сначала переименовать, а не стереть: так его место освобождается для новой копии
        if (File.Exists(InstallExe))
        {
            var old = InstallExe + ".old";
            // A leftover .old file is removed first because File.Move fails when its target
            // exists; both steps swallow errors.
            try { if (File.Exists(old)) File.Delete(old); } catch { }
            try { File.Move(InstallExe, old); } catch { }
        }
        // Overwrite is allowed because the rename may have failed; an exception here leaves
        // DoInstall before any shortcut or registry entry is written.
        File.Copy(src, InstallExe, true);
        var srcDir = Path.GetDirectoryName(src)!;
        // Extras that are missing next to the source exe are skipped silently, and a failed copy
        // of one does not stop the rest.
        foreach (var name in Extras)
        {
            var s = Path.Combine(srcDir, name);
            if (File.Exists(s)) try { File.Copy(s, Path.Combine(InstallDir, name), true); } catch { }
        }
        // If the old exe is still locked, the .old file stays in place until the next install
        // removes it.
        try { File.Delete(InstallExe + ".old"); } catch { }
        Shortcut.Create(StartMenuLink, InstallExe);
        if (desktop) Shortcut.Create(DesktopLink, InstallExe);
        Register();
        if (CheckRoot is not null) return;                                        // проверка установщика: не трогать машину
        // With run-as-admin enabled, only the home exe path in settings is updated and autostart
        // is not applied here; otherwise autostart points at the installed copy when it is
        // requested.
        var settings = Settings.Load();
        if (settings.RunAsAdmin) { settings.HomeExe = InstallExe; settings.Save(); }
        else if (autostart) Controller.SetAutostart(true, InstallExe);
        App.Log("Установка: 1.0.1 в " + InstallDir + (desktop ? ", ярлык на рабочем столе" : "") + (autostart ? ", автозапуск" : ""));
    }

    /// <summary>Запись в «Приложения и возможности».</summary>
    public static void Register()
    {
        // Stored under HKCU so no elevation is needed; CreateSubKey also opens an existing key, so
        // registering again overwrites the values in place.
        using var k = Registry.CurrentUser.CreateSubKey(UninstallKey)!;
        k.SetValue("DisplayName", "Захват");
        k.SetValue("DisplayVersion", "1.0.1");
        k.SetValue("Publisher", "brivelor");
        k.SetValue("DisplayIcon", "\"" + InstallExe + "\",0");
        k.SetValue("InstallLocation", InstallDir);
        k.SetValue("UninstallString", "\"" + InstallExe + "\" --uninstall");
        k.SetValue("URLInfoAbout", "https://zahvat-site.example/zahvat");
        k.SetValue("HelpLink", "https://zahvat-site.example/support");
        // InstallDate is rewritten on every call, including calls from EnsureRegistered.
        k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
        // NoModify and NoRepair leave only the Uninstall action in the Windows apps list.
        k.SetValue("NoModify", 1, RegistryValueKind.DWord);
        k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // EstimatedSize is in kilobytes, covers only the exe and has a floor of 1; a
        // 2,500,000-byte file gives 2441. If the size cannot be read, the value is not written.
        try { k.SetValue("EstimatedSize", (int)Math.Max(1L, new FileInfo(InstallExe).Length / 1024), RegistryValueKind.DWord); } catch { }
    }

    /// <summary>При запуске из папки установки: если записи в «Приложения и возможности» нет
    /// или она от другой версии — записать заново.</summary>
    public static void EnsureRegistered()
    {
        try
        {
            if (!SamePath(Path.GetDirectoryName(Environment.ProcessPath)!, InstallDir)) return; // только для установленной копии
            using (var k = Registry.CurrentUser.OpenSubKey(UninstallKey))
            {
                // A missing key gives null, which also leads to registering again.
                if (k?.GetValue("DisplayVersion") as string == "1.0.1") return;
            }
            Register();
        }
        catch (Exception e) { App.Log("Установка: строка удаления не записалась — " + e.GetType().Name); }
    }

    // ---------- окна установки и удаления ----------

    public static void RunInstaller()
    {
        // Run blocks until the setup window, the only window opened here, is closed.
        var app = new Application { ShutdownMode = ShutdownMode.OnLastWindowClose };
        app.Startup += (_, _) => new SetupWindow(SetupWindow.Mode.Install).Show();
        app.Run();
    }

    public static void RunUninstall()
    {
        var app = new Application { ShutdownMode = ShutdownMode.OnLastWindowClose };
        app.Startup += (_, _) => new SetupWindow(SetupWindow.Mode.Uninstall).Show();
        app.Run();
    }

    /// <summary>Закрыть программу, снять запуск с правами администратора, автозапуск, ассоциации, ярлыки
    /// и запись удаления, затем убрать или сбросить настройки. Возвращает текст ошибки или null.</summary>
    public static string? DoUninstall(bool removeSettings)
    {
        // Waits up to 10 s for a running copy to exit; if it stays open, nothing is removed and
        // the message is returned for display.
        if (!QuitRunning(10000)) return "«Захват» не закрылся сам. Закройте его (значок в трее → «Выход») и нажмите «Удалить» ещё раз.";
        if (CheckRoot is not null)
        {
            foreach (var lnk in new[] { StartMenuLink, DesktopLink })
                if (Shortcut.PointsTo(lnk, "Zahvat.exe")) File.Delete(lnk);          // только свои ярлыки — чужой не трогать
            // Passing false makes this a no-op when the key is already gone.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            return null;
        }
        // Removing the admin task or the protected copy needs elevation, so an elevated instance
        // is started with --admin-uninstall and given up to 60 s; a false result returns before
        // any per-user state is changed.
        if (AdminSetup.TaskExists() || File.Exists(AdminSetup.ProtectedExe))
        {
            if (!Elevation.StartElevatedWait("--admin-uninstall", 60000))
                return "Без разрешения Windows не убрать запуск с правами администратора и копию в Program Files. Нажмите «Удалить» ещё раз и разрешите.";
        }
        Controller.SetAutostart(false, null);
        // These steps swallow their own errors so that one failure does not block the removals
        // after it.
        try { Zahvat.Viewer.FileAssoc.Unregister(); } catch { }
        foreach (var lnk in new[] { StartMenuLink, DesktopLink })
            if (Shortcut.PointsTo(lnk, "Zahvat.exe"))
                try { File.Delete(lnk); } catch { }                                  // только свои ярлыки — чужой не трогать
        try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch { }
        try
        {
            if (removeSettings)
            {
                if (Directory.Exists(Settings.Dir)) Directory.Delete(Settings.Dir, true);
            }
            else
            {
                // When settings are kept, the admin flag and home exe are still cleared because
                // both refer to the install being removed.
                var s = Settings.Load();
                s.RunAsAdmin = false;
                s.HomeExe = "";
                s.Save();
            }
        }
        catch (Exception e) { App.Log("Удаление: настройки — " + e.GetType().Name); }
        // Null means success; the install folder itself is deleted later by StartCleanup and
        // Cleanup.
        return null;
    }

    /// <summary>Запустить копию программы из temp, которая дождётся выхода этого процесса и сотрёт папку установки.</summary>
    public static void StartCleanup()
    {
        try
        {
            // Only the installed copy starts cleanup, because an exe cannot delete the folder it
            // is running from while a copy in temp can.
            if (!SamePath(Path.GetDirectoryName(Environment.ProcessPath)!, InstallDir)) return;
            // An eight-hex-character random suffix keeps separate uninstall copies from colliding.
            var tmp = Path.Combine(Path.GetTempPath(), "Zahvat-uninstall-" + Guid.NewGuid().ToString("N")[..8] + ".exe");
            File.Copy(Environment.ProcessPath!, tmp, true);
            // This process id is passed so the temp copy can wait for this process to exit before
            // deleting.
            Process.Start(new ProcessStartInfo(tmp, $"--uninstall-cleanup {Environment.ProcessId}") { UseShellExecute = false, CreateNoWindow = true });
        }
        catch (Exception e) { App.Log("Удаление: папку программ не стереть — " + e.GetType().Name); }
    }

    public static void Cleanup(string[] args)
    {
        // Reads the pid after --uninstall-cleanup, so --uninstall-cleanup 4321 gives 4321; a
        // missing or non-numeric pid skips the wait.
        var i = Array.FindIndex(args, a => a.Equals("--uninstall-cleanup", StringComparison.OrdinalIgnoreCase));
        if (i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out var pid))
            try { using var p = Process.GetProcessById(pid); p.WaitForExit(15000); } catch { }
        // Tries up to 10 times with a 500 ms pause after each failure, giving files time to be
        // released after the parent exits; stops as soon as the folder is gone.
        for (var tries = 0; tries < 10 && Directory.Exists(InstallDir); tries++)
            try { Directory.Delete(InstallDir, true); } catch { Thread.Sleep(500); }
    }

    /// <summary>Ярлык .lnk через ShellLink.</summary>
    private static partial class Shortcut
    {
        /// <summary>
        /// Sets the target, its folder as the working directory, a fixed description and the
        /// target's first icon, then saves the link through IPersistFile. The destination folder is
        /// created first so that saving into a new check-root folder works.
        /// </summary>
        public static void Create(string lnk, string target)
        {
            var link = (IShellLinkW)new ShellLink();
            link.SetPath(target);
            link.SetWorkingDirectory(Path.GetDirectoryName(target)!);
            link.SetDescription("Захват — снимки экрана без засветки. by brivelor");
            link.SetIconLocation(target, 0);
            Directory.CreateDirectory(Path.GetDirectoryName(lnk)!);
            ((IPersistFile)link).Save(lnk, true);
            // Releases the COM object now instead of waiting for finalization.
            Marshal.FinalReleaseComObject(link);
        }

        /// <summary>Ведёт ли ярлык на файл с этим именем: чужие ярлыки не трогать.</summary>
        public static bool PointsTo(string lnk, string fileName)
        {
            if (!File.Exists(lnk)) return false;
            try
            {
                // Compares only the target's file name, ignoring case, so any link to a file with
                // that name matches whatever its folder; load errors give false.
                var link = (IShellLinkW)new ShellLink();
                ((IPersistFile)link).Load(lnk, 0);
                var buf = new System.Text.StringBuilder(1024);
                link.GetPath(buf, buf.Capacity, nint.Zero, 0);
                Marshal.FinalReleaseComObject(link);
                return string.Equals(Path.GetFileName(buf.ToString()), fileName, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Method order must follow the interface's vtable layout, so methods that are never called
        /// are still declared to keep each slot in place.
        /// </summary>
        [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellLinkW
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder file, int cch, nint findData, int flags);
            void GetIDList(out nint pidl); void SetIDList(nint pidl);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder name, int cch);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder dir, int cch);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder args, int cch);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
            void GetHotkey(out short key); void SetHotkey(short key);
            void GetShowCmd(out int cmd); void SetShowCmd(int cmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder path, int cch, out int index);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, int reserved);
            void Resolve(nint hwnd, int flags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
        }
    }
}
