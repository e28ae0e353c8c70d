/*
 * Ties the app together: it loads the license, registers hotkeys, builds the tray menu, opens the
 * settings, activation, viewer and editor windows, and runs screen captures through to a file, the
 * clipboard and a toast. A hotkey or tray item calls StartCapture or StartScrollCapture. Monitors
 * are grabbed on a background task, and a CaptureSession overlay picks a region. Deliver then
 * composes the image and SaveOrCopy writes or copies it. The shared fields _busy, _busyTicket,
 * _session, _scroll and _dialogOwner keep captures from overlapping, and a watchdog timer clears a
 * busy flag that nothing holds any more. Start must run before hotkeys or the tray exist, while
 * StartViewerOnly only loads the license.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;
using Zahvat.Capture;
using Zahvat.Editor;
using Zahvat.Licensing;
using Zahvat.Scroll;
using Zahvat.Viewer;

namespace Zahvat;

/// <summary>
/// Связывает настройки, горячие клавиши, значок в трее, окна и съёмку.
/// </summary>
sealed class Controller
{
    readonly System.Windows.Application _app;
    /// <summary>
    /// Created only in Start. RegisterKeys clears it and rebuilds the whole set of bindings each
    /// time.
    /// </summary>
    Hotkeys _keys;
    WinForms.NotifyIcon _tray;
    MainWindow _settingsWindow;
    /// <summary>
    /// Single viewer reused between calls. Its Closed handler nulls it, so the next OpenViewer
    /// builds a fresh one.
    /// </summary>
    ViewerWindow _viewer;
    /// <summary>
    /// True while a capture is running. Hold sets it, and Release clears it only for the matching
    /// ticket.
    /// </summary>
    bool _busy;
    /// <summary>
    /// Incremented by Hold and by WatchBusy, so a Release carrying an older number leaves the flag
    /// alone.
    /// </summary>
    int _busyTicket;
    /// <summary>
    /// Overlay of the capture in progress. Completed and Cancelled clear it only while it still
    /// refers to the same session.
    /// </summary>
    CaptureSession _session;
    /// <summary>
    /// Non-null only while a save dialog opened with ShowOnTop(capture: true) is showing. A
    /// repeated hotkey then brings that dialog forward instead of starting a new capture.
    /// </summary>
    Window _dialogOwner;
    public LicenseManager License { get; }
    /// <summary>
    /// Set by StartViewerOnly. With it, OpenViewer shows the viewer in this process even when
    /// elevated, instead of launching another copy.
    /// </summary>
    bool _viewerOnly;

    // Лицензия
    ActivationWindow _activation;
    /// <summary>
    /// Tracks how long the busy flag has been held. Hold, session completion and the end of a
    /// capture dialog restart it so that waiting is not judged as a hang.
    /// </summary>
    readonly BusyWatch _busyWatch = new();
    const string TrayText = "Захват · by brivelor";
    /// <summary>
    /// Guards the async license requests in CheckLicense, since the hourly timer can tick again
    /// while an earlier await is still pending.
    /// </summary>
    bool _checking;
    /// <summary>
    /// One date serves both the trial warning and the offline warning, so at most one of them is
    /// shown per day.
    /// </summary>
    DateTime _warnedOn;          // напомнили сегодня — второй раз не навязываемся

    // Обновления
    UpdateInfo _update;
    /// <summary>
    /// Per-user Run key where autostart is stored under the value name Zahvat.
    /// </summary>
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Property initializers run before the constructor body, so Settings.Dir is ready when the
    /// LicenseManager is built below.
    /// </summary>
    public Settings Settings { get; } = Settings.Load();
    /// <summary>
    /// Names of hotkeys that could not be registered, refilled on every RegisterKeys call.
    /// </summary>
    public List<string> FailedKeys { get; } = [];

    public Controller(System.Windows.Application app)
    {
        _app = app;
        // A non-empty ZAHVAT_LICENSE_URL environment variable replaces the built-in activation
        // address. An empty or missing one keeps LicenseCore.ActivateUrl.
        License = new LicenseManager(
            Settings.Dir, Fingerprint.Compute(),
            new LicenseClient(Environment.GetEnvironmentVariable("ZAHVAT_LICENSE_URL") is { Length: > 0 } u ? u : LicenseCore.ActivateUrl, "1.0.1"),
            log: App.Log, trialMark: new RegistryTrialMark());
    }

    public bool LicenseActive => License.IsActive;

    /// <summary>Только просмотр: ни снимков, ни горячих клавиш.</summary>
    public void StartViewerOnly()
    {
        // Unlike Start, this skips the trial start, hotkeys, tray icon and timers; only the
        // license is loaded.
        _viewerOnly = true;
        LoadLicense();
    }

    /// <summary>Изменить права: включение и выключение идут через новый запуск,
    /// этот процесс завершается.</summary>
    public bool SetRunAsAdmin(bool on)
    {
        // The old value is kept so it can be restored if the switch cannot be carried out.
        var was = Settings.RunAsAdmin;
        Settings.RunAsAdmin = on;
        if (on && !Elevation.IsElevated)
            // Возврат — ТЕКУЩИЙ файл: при выключении он ещё там.
            Settings.HomeExe = Environment.ProcessPath;
        // Saved before any other process is launched. On failure the old value is restored and
        // saved again below.
        Settings.Save();

        bool ok;
        // Turning on while already elevated runs the setup here, and success means a return code
        // of 0. Otherwise an elevated copy is started with --admin-setup, and success means that
        // launch started.
        if (on)
            ok = Elevation.IsElevated ? AdminSetup.Setup() == 0
                                      : Elevation.StartElevated("--admin-setup --show");
        else if (Elevation.IsElevated)
        {
            // Remove returns the home executable or null; null falls back to the current file. The
            // non-elevated copy is started with --after --show.
            var home = AdminSetup.Remove(true);
            try
            {
                Elevation.ShellOpen(home ?? Environment.ProcessPath, "--after --show");
                ok = true;
            }
            catch (Exception ex)
            {
                App.Log("Права администратора: обычный «Захват» не запустился — " + ex.GetType().Name);
                ok = false;
            }
        }
        else
            ok = Elevation.StartElevated("--admin-remove");

        // Any failed path rolls the setting back and explains why, and this process keeps running.
        if (!ok)
        {
            Settings.RunAsAdmin = was;
            Settings.Save();
            Toast.Show(on ? "Права не выданы" : "Права не сняты",
                on ? "Без разрешения Windows «Захват» работает как раньше: окна администратора не снимает."
                   : "Без разрешения Windows задача запуска с правами остаётся. Попробуйте ещё раз.");
            return false;
        }

        App.Log(on ? "Права администратора: включаю" : "Права администратора: выключаю");
        // Shutdown is queued on the dispatcher, so this method still returns true to its caller
        // before the app exits.
        _app.Dispatcher.BeginInvoke(new Action(() => _app.Shutdown()));
        return true;
    }

    public void Start()
    {
        // Order matters: the license is loaded and the trial started before hotkeys, and
        // RegisterKeys runs before BuildTray. Its UpdateTrayMenu call therefore returns early, and
        // BuildTray fills the menu itself.
        LoadLicense();
        License.BeginTrial();
        _keys = new Hotkeys(keyboardFallback: true);
        RegisterKeys();
        BuildTray();

        // An autostart entry that points at a file that no longer exists is rewritten to this
        // executable, but not when running with administrator rights enabled.
        if (AutostartTarget() is { } target && !System.IO.File.Exists(target)
            && !Settings.RunAsAdmin)
            SetAutostart(true);                // переписываем на текущий файл

        Install.EnsureRegistered();

        // File associations are registered again only when their target is missing.
        if (FileAssoc.TargetMissing)
            FileAssoc.Register();

        if (Settings.WasReset)
        {
            App.Log("Настройки: файл не читается, взяты по умолчанию — "
                + (Settings.ResetError?.ToString() ?? "в файле нет настроек"));
            // The toast is deferred to ApplicationIdle, so it appears after startup work on the
            // dispatcher is done.
            _app.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () =>
                Toast.Show("Настройки повреждены и сброшены",
                    Settings.BadSaved
                        ? $"Старый файл сохранён как {Settings.BadFile}."
                        : "Выберите нужное заново в настройках."));
            // The bad file is kept aside: write the defaults so the next start is not reset again.
            if (Settings.BadSaved)
                try { Settings.Save(); }
                catch (Exception ex) { App.Log("Настройки: умолчания не записаны — " + ex.GetType().Name); }
        }

        // WatchLicense also runs one check immediately, not only after the first hour.
        WatchLicense();
        StartUpdateChecks();

        // Зависший снимок не должен запирать программу навсегда: «снимаю» без
        // оверлея — забытый флаг, его гасим сами.
        var watchdog = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        // Ticks every 10 seconds on the UI thread; WatchBusy decides whether the flag is stale.
        watchdog.Tick += (_, _) => WatchBusy();
        watchdog.Start();
    }

    void LoadLicense()
    {
        License.Load();
        // Logs the state plus a shortened key, or the state alone when there is no current
        // license.
        App.Log("Лицензия: " + License.State + (License.Current != null
            ? " " + LicenseCore.ShortKey(License.Current.Key) : ""));
    }

    void WatchLicense()
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
        timer.Tick += (_, _) => CheckLicense();
        timer.Start();
        // First check right away, then hourly through the timer above.
        CheckLicense();
    }

    async void CheckLicense()
    {
        // Evaluate and Touch run on every call, even when a network request is already in flight.
        License.Evaluate();
        License.Touch();
        // Trial sync is skipped while another request is pending; _checking is cleared in finally,
        // even on failure.
        if (!_checking && License.TrialSyncDue)
        {
            _checking = true;
            try { await License.SyncTrialAsync(); }
            catch (Exception ex) { App.Log("Пробный период: сбой запроса — " + ex); }
            finally { _checking = false; }
        }
        // Warns once per day when the trial has 2 days or fewer left. For example d = 2 shows the
        // two-days toast, and d = 1 or less shows the last-day toast; both offer buying or
        // entering a key.
        if (License.State == LicenseState.Trial && _warnedOn != DateTime.Today
            && TrialText.Days(License.TrialLeft) is var d and <= 2)
        {
            _warnedOn = DateTime.Today;
            if (d == 2) Toast.ShowTrial(TrialText.ToastTwoTitle, TrialText.ToastTwoText, OpenShop, ShowActivation);
            else Toast.ShowTrial(TrialText.ToastLastTitle, TrialText.ToastLastText, OpenShop, ShowActivation);
        }
        // A refresh runs only when one is due and no request is pending, and the flag stays set
        // across the await.
        if (_checking || !License.RefreshDue) return;
        _checking = true;
        try
        {
            var r = await License.RefreshAsync();
            // A successful refresh while the activation window is open closes it and shows
            // settings. The return skips the checks below, but finally still clears _checking.
            if (License.IsActive && _activation != null)
            {
                _activation.CloseQuietly();
                ShowSettings();                   // продлили — пусть сразу видно, что всё в порядке
                return;
            }

            // A revoked key hides settings and brings up activation. Closing that window while the
            // license cannot work shuts the app down.
            if (License.State == LicenseState.Revoked)
            {
                _settingsWindow?.Hide();
                ShowActivation();
            }
            else if (r is { Ok: false } && License.IsActive && License.DaysLeft <= 7
                     && _warnedOn != DateTime.Today)
            {
                _warnedOn = DateTime.Today;
                Toast.Show("Захвату нужен интернет",
                    $"Ключ давно не проверялся. Без проверки программа проработает ещё {Days(License.DaysLeft)}.");
            }
        }
        catch (Exception ex) { App.Log("Лицензия: сбой перепроверки — " + ex); }
        finally { _checking = false; }
    }

    /// <summary>
    /// Russian plural for a day count. For example 0 gives «меньше суток», 1 and 21 give «день», 3
    /// gives «дня», and 11, 13 and 25 give «дней», because the teens use the many-days form.
    /// </summary>
    static string Days(int n)
    {
        if (n == 0) return "меньше суток";
        var tail = n % 10 == 1 && n % 100 != 11 ? "день"
                 : n % 10 >= 2 && n % 10 <= 4 && (n % 100 < 10 || n % 100 >= 20) ? "дня" : "дней";
        return $"{n} {tail}";
    }

    /// <summary>Говорит, активна ли лицензия. Не активна — окно ввода ключа и ни одного снимка.</summary>
    bool Licensed()
    {
        // Re-evaluated on every gated action, so an expiry is caught at the next click or hotkey
        // rather than only at the hourly check.
        License.Evaluate();
        if (License.CanWork) return true;
        _settingsWindow?.Hide();
        ShowActivation();
        return false;
    }

    public void ShowActivation()
    {
        // Only one activation window exists at a time; later calls refresh and raise the same one.
        if (_activation == null)
        {
            _activation = new ActivationWindow(License);
            _activation.KeyAccepted += OnActivated;
            _activation.Closed += (_, _) =>
            {
                _activation = null;
                // Closing activation without a working license ends the app, because nothing may
                // run unlicensed.
                if (!License.CanWork) _app.Shutdown();
            };
        }
        _activation.Refresh();
        _activation.Show();
        // Restored from minimized before Activate, otherwise activation would leave it invisible.
        if (_activation.WindowState == WindowState.Minimized)
            _activation.WindowState = WindowState.Normal;
        _activation.Activate();
    }

    /// <summary>
    /// Handler for KeyAccepted: logs the short key, closes activation without triggering its close
    /// logic, and opens settings.
    /// </summary>
    void OnActivated()
    {
        App.Log("Лицензия активна: " + LicenseCore.ShortKey(License.Current?.Key));
        _activation?.CloseQuietly();
        ShowSettings();
        Toast.Show("Захват активирован", "Спасибо за покупку! " +
            $"Снимок — клавиша {Settings.RegionKey}.", null, null, false, false, false);
    }

    // ――― Обновления ―――

    public UpdateInfo Update => _update;

    void StartUpdateChecks()
    {
        // The first tick comes after FirstDelay, and each tick then resets the interval to Every
        // for later checks.
        var timer = new DispatcherTimer { Interval = UpdateCheck.FirstDelay };
        timer.Tick += async (_, _) =>
        {
            timer.Interval = UpdateCheck.Every;
            var info = await UpdateCheck.FetchAsync(App.Version);
            // A failed fetch (null) or a version that is not newer changes nothing.
            if (info == null || !UpdateCheck.IsNewer(info.Version, App.Version)) return;
            if (_update?.Version == info.Version) return;    // сайт ответил то же самое

            // Each newly found version updates the tray menu and settings window, even if its
            // toast was shown on an earlier run.
            _update = info;
            App.Log("Обновление: на сайте версия " + info.Version);
            UpdateTrayMenu();
            _settingsWindow?.Refresh();

            // UpdateSeen is saved in settings, so the toast about a given version appears once
            // across restarts.
            if (Settings.UpdateSeen == info.Version) return;  // об этой версии уже говорили
            Settings.UpdateSeen = info.Version;
            Settings.Save();
            Toast.Show(
                "Вышла новая версия Захвата — " + info.Version,
                info.Notes.Count > 0 ? info.Notes[0] : "Что нового — на странице программы.",
                null, null, false, true, false, "Скачать", OpenUpdate);
        };
        timer.Start();
    }

    public void OpenUpdate()
    {
        // Does nothing until an update has been found.
        if (_update == null) return;
        try { Elevation.ShellOpen(_update.Url); }
        catch (Exception ex) { App.Log("Обновление: страница не открылась — " + ex.GetType().Name); }
    }

    public void OpenShop()
    {
        try { Elevation.ShellOpen(LicenseCore.ShopUrl); }
        catch (Exception ex) { App.Log("Магазин: страница не открылась — " + ex.GetType().Name); }
    }

    void RegisterKeys()
    {
        // All bindings are dropped first, so changed keys from settings take effect without
        // duplicates.
        _keys.Clear();
        FailedKeys.Clear();

        // Hotkey triggers pass fromWindow false; the tray items below pass true so the settings
        // window is hidden before grabbing.
        if (!_keys.Add(Settings.RegionKey, () => StartCapture(fullScreen: false)))
            FailedKeys.Add(Settings.RegionKey.ToString());
        if (!_keys.Add(Settings.ScreenKey, () => StartCapture(fullScreen: true)))
            FailedKeys.Add(Settings.ScreenKey.ToString());
        if (!_keys.Add(Settings.ScrollKey, () => StartScrollCapture(false)))
            FailedKeys.Add(Settings.ScrollKey.ToString());

        // The tray menu shows the current key names next to its items.
        UpdateTrayMenu();
    }

    /// <summary>Сочетания снимают, пока идёт съёмка или ввод ключа: рамка — та же клавиша,
    /// «Печать экрана» успела бы перехватить Windows.</summary>
    public void PauseHotkeys() => _keys.Clear();
    /// <summary>
    /// Refreshing settings after re-registering lets the window show the new FailedKeys list.
    /// </summary>
    public void ResumeHotkeys() { RegisterKeys(); _settingsWindow?.Refresh(); }

    void BuildTray()
    {
        System.Drawing.Icon icon;
        // Uses the executable's own icon, falling back to the generic application icon if
        // extraction throws.
        try { icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!); }
        catch { icon = System.Drawing.SystemIcons.Application; }

        _tray = new WinForms.NotifyIcon
        {
            Icon = icon,
            Text = TrayText,
            Visible = true,
            ContextMenuStrip = new WinForms.ContextMenuStrip { Renderer = new TrayRenderer(), ShowImageMargin = false }
        };
        // Left click opens settings, which still goes through the license gate.
        _tray.MouseClick += (_, e) => { if (e.Button == WinForms.MouseButtons.Left) ShowSettings(); };
        UpdateTrayMenu();

        // The icon is hidden and disposed on exit so it does not linger in the notification area.
        _app.Exit += (_, _) => { _tray.Visible = false; _tray.Dispose(); };
    }

    void UpdateTrayMenu()
    {
        // Null until BuildTray has run, for example during the first RegisterKeys in Start.
        if (_tray == null) return;
        var m = _tray.ContextMenuStrip!;
        // The menu is rebuilt from scratch on every call rather than patched.
        m.Items.Clear();
        m.Font = new System.Drawing.Font("Segoe UI", 9.5f);

        if (_update != null)
        {
            // The download item goes first, above a separator, only while an update is known.
            Item(m, "Скачать новую версию " + _update.Version, null, OpenUpdate);
            m.Items.Add(new WinForms.ToolStripSeparator());
        }
        // Tray captures pass fromWindow: true, so the settings window is hidden and a 250 ms wait
        // follows before grabbing.
        Item(m, "Снять область или окно", Settings.RegionKey, () => StartCapture(false, true));
        Item(m, "Снять весь экран", Settings.ScreenKey, () => StartCapture(true, true));
        Item(m, "Снять с прокруткой", Settings.ScrollKey, () => StartScrollCapture(true));
        m.Items.Add(new WinForms.ToolStripSeparator());
        Item(m, "Открыть картинку…", null, () => OpenViewer(null, ask: true));
        Item(m, "Открыть папку снимков", null, OpenFolder);
        Item(m, "Настройки", null, () => ShowSettings());
        m.Items.Add(new WinForms.ToolStripSeparator());
        Item(m, "Выход", null, () => _app.Shutdown());
    }

    /// <summary>
    /// Adds one menu item. The shortcut text is only a label: it is shown when the hotkey is
    /// non-null with a nonzero key, and nothing is registered here.
    /// </summary>
    static void Item(WinForms.ContextMenuStrip m, string text, Hotkey key, Action a)
    {
        var it = new WinForms.ToolStripMenuItem(text)
        {
            ShortcutKeyDisplayString = key is { Key: not 0 } ? key.ToString() : null
        };
        it.Click += (_, _) => a();
        m.Items.Add(it);
    }

    public void ShowSettings()
    {
        // Gated like every capture: without a working license this shows activation instead.
        if (!Licensed()) return;
        if (_settingsWindow == null)
        {
            _settingsWindow = new MainWindow(this);
            // The single settings window is forgotten on close and rebuilt on the next call.
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
        }
        _settingsWindow.Refresh();
        _settingsWindow.Show();
        if (_settingsWindow.WindowState == WindowState.Minimized)
            _settingsWindow.WindowState = WindowState.Normal;
        _settingsWindow.Activate();
    }

    public void OpenViewer(string path, bool ask = false)
    {
        if (!Licensed()) return;
        // An elevated process that is not viewer-only starts another copy with --viewer, adding
        // --ask and the quoted path when given, and shows nothing itself.
        if (Elevation.IsElevated && !_viewerOnly)
        {
            try { Elevation.ShellOpen(Environment.ProcessPath!, "--viewer" + (ask ? " --ask" : "") + (path != null ? " \"" + path + "\"" : "")); }
            catch (Exception ex)
            {
                App.Log("Просмотр без прав администратора не открылся: " + ex);
                var (title, detail) = ErrorText.Join("Просмотр не открылся", ex);
                Toast.Show(title, detail);
            }
            return;
        }
        try
        {
            if (_viewer == null)
            {
                // The viewer's edit request opens the editor with the file path as base, so the
                // edit is saved next to that file.
                _viewer = new ViewerWindow(li => OpenEditor(li.ToImage32(), li.Path));
                _viewer.Closed += (_, _) => _viewer = null;
            }
            if (path != null) _viewer.Open(path);
            _viewer.Show();
            if (_viewer.WindowState == WindowState.Minimized)
                _viewer.WindowState = WindowState.Normal;
            _viewer.Activate();
            // Only the extension is logged, not the path.
            App.Log("Просмотр" + (path != null ? ": открыт файл " + Path.GetExtension(path) : ": окно"));
            // The open-file prompt is shown after the window is up and active.
            if (ask) _viewer.AskOpen();
        }
        catch (Exception ex)
        {
            App.Log("Просмотр не открылся: " + ex);
            var (title, detail) = ErrorText.Join("Просмотр не открылся", ex);
            Toast.Show(title, detail);
        }
    }

    public void OpenFolder()
    {
        try
        {
            // The folder is created first, so a fresh or removed snapshot folder still opens.
            Directory.CreateDirectory(Settings.Folder);
            Elevation.ShellOpen(Settings.Folder);
        }
        catch (Exception ex)
        {
            App.Log("Папка снимков не открылась: " + ex);
            var (title, detail) = ErrorText.Join("Папка не открылась", ex);
            // Errors classified as folder problems get a toast button for choosing another folder.
            ShowFolderError(title, detail, null, folder: ErrorText.IsFolder(ex));
        }
    }

    /// <summary>Выбор папки снимков: папка проверяется на запись, прежде чем её запомнить.</summary>
    public bool PickFolder(Window owner)
    {
        string folder = null;
        // Local helper shows the dialog and captures FolderName in folder. With no owner it goes
        // through ShowOnTop without capture, so hotkeys do not treat it as a save dialog.
        bool? Ask(string start)
        {
            var dlg = new OpenFolderDialog { Title = "Папка для снимков", InitialDirectory = start };
            var ok = owner != null ? dlg.ShowDialog(owner) : ShowOnTop(dlg);
            folder = dlg.FolderName;
            return ok;
        }

        // Папка снимков могла уйти. Окно при этом «Захвата» всё равно должно открыться —
        // поэтому начинаем с неё, а если не вышло, открываем без неё.
        var start = Directory.Exists(Settings.Folder) ? Settings.Folder : null;
        bool? ok;
        try
        {
            // The exception filter retries without a start folder only when one was given;
            // otherwise the error falls through to the outer catch and a toast.
            try { ok = Ask(start); }
            catch (Exception ex) when (start != null)
            {
                App.Log("Выбор папки не открылся с папкой снимков, открываем без неё: " + ex);
                ok = Ask(null);
            }
        }
        catch (Exception ex)
        {
            App.Log("Выбор папки не открылся: " + ex);
            var (title, detail) = ErrorText.Join("Выбор папки не открылся", ex);
            Toast.Show(title, detail);
            return false;
        }
        // A cancel or a null result leaves the current folder unchanged.
        if (ok != true) return false;

        // Диалог не смотрит, можно ли туда писать.
        try { TryWrite(folder); }
        catch (Exception ex)
        {
            App.Log("Папка снимков не подходит: " + ex);
            var (title, detail) = ErrorText.Join("Папка не подходит", ex);
            Toast.Show(title, detail);
            return false;
        }

        // The folder is stored and saved only after the probe succeeded.
        Settings.Folder = folder;
        Settings.Save();
        _settingsWindow?.Refresh();
        return true;
    }

    static void TryWrite(string folder)
    {
        // The GUID name avoids collisions, and CreateNew fails rather than overwriting.
        // DeleteOnClose removes the probe when the stream is disposed.
        var probe = Path.Combine(folder, ".zahvat-" + Guid.NewGuid().ToString("N") + ".tmp");
        using var fs = new FileStream(probe, FileMode.CreateNew, FileAccess.Write,
            FileShare.None, 1, FileOptions.DeleteOnClose);
        fs.WriteByte(0);
        // The byte is flushed to disk so that write errors surface here, as exceptions to
        // PickFolder, rather than later.
        fs.Flush(flushToDisk: true);
    }

    /// <summary>Ошибка папки снимков: с кнопкой выбора другой папки.</summary>
    void ShowFolderError(string title, string detail, System.Windows.Media.Imaging.BitmapSource thumb, bool folder)
    {
        // For folder errors the toast's action reopens PickFolder, owned by the settings window
        // when it is visible.
        if (folder)
        {
            Toast.Show(title, detail, thumb, action: "Выбрать папку",
                onAction: () => PickFolder(_settingsWindow?.IsVisible == true ? _settingsWindow : null));
            return;
        }
        Toast.Show(title, detail, thumb);
    }

    public static bool IsAutostart() => AutostartTarget() != null;

    /// <summary>
    /// Returns the executable path from the Run value, or null when there is none or the registry
    /// read throws.
    /// </summary>
    static string AutostartTarget()
    {
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey);
            if (run?.GetValue("Zahvat") is not string value) return null;
            // Путь — в кавычках или до первого ключа « --».
            if (value.Length == 0) return null;
            // Quoted form: "\"D:\\Tools\\z.exe\" --tray" gives D:\Tools\z.exe. When the closing
            // quote is missing, IndexOf returns -1 and the quotes are just trimmed.
            if (value[0] == '"')
            {
                var end = value.IndexOf('"', 1);
                return end > 1 ? value[1..end] : value.Trim('"');
            }
            // Unquoted form: the path ends before the first " --", so "D:\\z.exe --tray" gives
            // D:\z.exe, and a value without flags is returned whole.
            var flag = value.IndexOf(" --", StringComparison.Ordinal);
            return flag > 0 ? value[..flag] : value;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Автозапуск через раздел Run текущего пользователя.</summary>
    public static bool SetAutostart(bool on, string exe = null)
    {
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            // A missing Run key counts as success for turning off and as failure for turning on.
            if (run == null) { App.Log("Автозапуск: раздела Run нет"); return !on; }
            // Written quoted with --tray, which is the form AutostartTarget's quoted branch parses
            // back.
            if (on) run.SetValue("Zahvat", "\"" + (exe ?? Environment.ProcessPath) + "\" --tray");
            else run.DeleteValue("Zahvat", throwOnMissingValue: false);
            return true;
        }
        catch (Exception ex)
        {
            App.Log("Автозапуск: не удалось " + (on ? "включить" : "выключить") + " — " + ex);
            return false;
        }
    }

    // ――― Снимок ―――

    /// <summary>Вывести вперёд открытый диалог сохранения.</summary>
    void BringDialogForward()
    {
        // Handle of the hidden owner window from ShowOnTop; zero means that window has no handle
        // yet.
        var owner = new System.Windows.Interop.WindowInteropHelper(_dialogOwner).Handle;
        if (owner == 0) return;
        // The owner's last active popup is the open dialog when there is one; otherwise the owner
        // itself is brought forward.
        var popup = GetLastActivePopup(owner);
        Native.ForceForeground(popup != 0 ? popup : owner);
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern nint GetLastActivePopup(nint h);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool SetWindowPos(nint h, nint after, int x, int y, int cx, int cy, uint flags);

    /// <summary>Диалог Windows поверх всех окон, на экране под курсором.</summary>
    bool? ShowOnTop(CommonDialog dlg, bool capture = false)
    {
        // Invisible 1×1 topmost window placed off-screen, which serves only as the dialog's owner
        // so the dialog opens above other windows.
        var owner = new Window
        {
            Title = "Захват", WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
            AllowsTransparency = true, Background = System.Windows.Media.Brushes.Transparent,
            ShowInTaskbar = false, ShowActivated = false, Topmost = true, Width = 1, Height = 1,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -32000, Top = -32000,
        };
        // Пока диалог открыт, его хозяин — владелец для горячих клавиш:
        // повторное нажатие выводит диалог вперёд.
        var keep = _dialogOwner;
        try
        {
            owner.Show();
            // Хозяина кладём на экран под курсором — диалог откроется там же.
            var h = new System.Windows.Interop.WindowInteropHelper(owner).Handle;
            Native.GetCursorPos(out var cur);
            if (Native.MonitorAt(cur.X, cur.Y) is { } m)
                SetWindowPos(h, -1, m.X + m.Width / 2, m.Y + m.Height / 3, 1, 1, 0x0010);
            // While a capture dialog is open, hotkeys see _dialogOwner and bring the dialog
            // forward instead of starting over.
            if (capture) _dialogOwner = owner;
            return dlg.ShowDialog(owner);
        }
        finally
        {
            if (capture)
            {
                _dialogOwner = keep;
                // The previous owner is restored and the busy timer restarted, so a long wait in
                // the dialog is not treated as a hang.
                _busyWatch.Restart(Environment.TickCount64);  // минуту выбирали — не зависание
            }
            owner.Close();
        }
    }

    /// <summary>Снимок области, окна или всего экрана. Нажатие во время съёмки выводит
    /// вперёд открытый диалог или переснимает экран.</summary>
    public async void StartCapture(bool fullScreen, bool fromWindow = false)
    {
        // A press during a capture never starts a second one: it raises the open dialog, or asks
        // the overlay to grab the screen again.
        if (_busy)
        {
            if (_dialogOwner != null) BringDialogForward();
            else _session?.Regrab();
            return;
        }
        if (!Licensed()) return;
        // The ticket is released on every exit path: early return, cancel, completion or
        // exception.
        var ticket = Hold();
        CaptureSession session = null;
        try
        {
            Toast.HideNow();

            if (fromWindow)
            {
                _settingsWindow?.Hide();
                // Lets the hidden settings window disappear before the screen is grabbed.
                await Task.Delay(250);
            }

            // The cursor image, window list and cursor position are read before the grab, so they
            // match the moment of the press.
            var cursor = Settings.IncludeCursor ? Native.Cursor() : null;
            var windows = Native.Windows();
            var log = new List<string>();
            var mode = Settings.Hdr;
            Native.GetCursorPos(out var pt);
            // Monitors are grabbed on the thread pool. Log lines are collected into a list and
            // written afterwards on the UI thread.
            var shots = await Task.Run(() => ScreenCapture.CaptureAll(mode, log));
            foreach (var line in log) App.Log(line);

            // Весь экран — без слоя выбора: под курсором и сразу.
            if (fullScreen)
            {
                // Full screen uses the monitor containing the cursor at the time of the press.
                var shot = shots.FirstOrDefault(s => s.Contains(pt.X, pt.Y));
                if (shot == null)
                {
                    // Экрана под курсором нет в списке — снимаем его отдельно.
                    log.Clear();
                    shot = await Task.Run(() => ScreenCapture.CaptureAt(pt.X, pt.Y, log));
                    foreach (var line in log) App.Log(line);
                    if (shot == null)
                    {
                        Toast.Show("Экран под курсором не удалось снять", "Попробуйте ещё раз.");
                        Release(ticket);
                        return;
                    }
                    // The separately grabbed monitor is added to the list so Output.Compose can
                    // find its pixels.
                    shots.Add(shot);
                }
                // The selection is exactly that monitor's bounds, delivered with the default
                // action.
                await Deliver(shots, new Int32Rect(shot.X, shot.Y, shot.Width, shot.Height),
                    OutputAction.Default, cursor);
                Release(ticket);
                return;
            }

            if (shots.Count == 0) throw new InvalidOperationException("Не найден ни один экран.");

            session = new CaptureSession(shots, windows, Settings.Refine);
            // Delivery is queued on the dispatcher at Background priority instead of running
            // inside the event handler, and the ticket is released whatever happens.
            session.Completed += (r, action) =>
            {
                // Cleared only if no newer session has replaced this one.
                if (_session == session) _session = null;
                // Restarted so the time spent saving is not counted toward a stuck flag.
                _busyWatch.Restart(Environment.TickCount64);
                _app.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(async () =>
                {
                    try { await Deliver(shots, r, action, cursor); }
                    catch (Exception ex) { Fail(ex); }
                    finally { Release(ticket); }
                }));
            };
            session.Cancelled += () =>
            {
                if (_session == session) _session = null;
                Release(ticket);
            };
            _session = session;
            session.Show();
        }
        catch (Exception ex)
        {
            // Failure before or during Show: drop the session if it is still current, report, and
            // free the ticket.
            if (session != null && _session == session) _session = null;
            Fail(ex);
            Release(ticket);
        }
    }

    /// <summary>Снимок с прокруткой.</summary>
    public async void StartScrollCapture(bool fromWindow = false)
    {
        if (_busy)
        {
            // Повторное нажатие останавливает прокрутку.
            if (_scroll != null) { _scroll.Stop(); return; }
            if (_dialogOwner != null) BringDialogForward();
            else _session?.Regrab();
            return;
        }
        if (!Licensed()) return;
        var ticket = Hold();
        CaptureSession session = null;
        try
        {
            Toast.HideNow();
            if (fromWindow) { _settingsWindow?.Hide(); await Task.Delay(250); }

            var windows = Native.Windows();
            var log = new List<string>();
            var mode = Settings.Hdr;
            var shots = await Task.Run(() => ScreenCapture.CaptureAll(mode, log));
            foreach (var line in log) App.Log(line);
            if (shots.Count == 0) throw new InvalidOperationException("Не найден ни один экран.");

            // The refine option used by plain captures is passed as false here; the hint explains
            // dragging, clicking a window and Esc.
            session = new CaptureSession(shots, windows, false)
            {
                Hint = "С прокруткой: тяните — что прокручивать   ·   щелчок — окно   ·   Esc — отмена"
            };
            session.Completed += (r, a) =>
            {
                if (_session == session) _session = null;
                _busyWatch.Restart(Environment.TickCount64);
                _app.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(async () =>
                {
                    try { await RunScroll(r); }
                    catch (Exception ex) { Fail(ex); }
                    finally { Release(ticket); }
                }));
            };
            session.Cancelled += () => { if (_session == session) _session = null; Release(ticket); };
            _session = session;
            session.Show();
        }
        catch (Exception ex)
        {
            if (session != null && _session == session) _session = null;
            Fail(ex);
            Release(ticket);
        }
    }

    /// <summary>
    /// Non-null only while RunScroll is running, so a second press can stop it and WatchBusy treats
    /// the capture as alive.
    /// </summary>
    ScrollCapture _scroll;

    async Task RunScroll(Int32Rect r)
    {
        var scroll = new ScrollCapture(r);
        // Cleared in finally, so a failing Run does not leave a stale reference for the next
        // press.
        _scroll = scroll;
        var sw = Stopwatch.StartNew();
        Image32 result;
        try { result = await scroll.Run(); }
        finally { _scroll = null; }

        // A null result is a cancel: nothing is saved or copied.
        if (result == null) { App.Log("С прокруткой: отменено"); return; }
        App.Log($"С прокруткой: {result.Width}×{result.Height}, шагов {scroll.Steps}, {sw.ElapsedMilliseconds / 1000.0:0.0} с"
            + (scroll.Note != null ? " · " + scroll.Note : ""));
        await SaveOrCopy(result, "", OutputAction.Default,
            t => "С прокруткой: " + char.ToLowerInvariant(t[0]) + t[1..], scroll.Note);
    }

    /// <summary>Флаг съёмки с номером: поздний ответ старой съёмки не снимает флаг новой.</summary>
    int Hold() { _busy = true; _busyWatch.Restart(Environment.TickCount64); return ++_busyTicket; }
    /// <summary>
    /// A release only takes effect for the latest ticket.
    /// </summary>
    void Release(int ticket) { if (ticket == _busyTicket) _busy = false; }

    void WatchBusy()
    {
        var now = Environment.TickCount64;
        // BusyWatch decides from elapsed time, the busy flag, whether an overlay or scroll is
        // alive and whether a dialog is open; only a stuck flag with none of these is reset.
        if (!_busyWatch.Stuck(now, _busy,
                alive: _session?.Alive == true || _scroll != null,
                dialog: _dialogOwner != null))
            return;
        App.Log($"Снимок: флаг «идёт» залип на {_busyWatch.Elapsed(now) / 1000} с "
              + $"без оверлея и диалога — сброшен{(_session != null ? " (сессия без окон)" : "")}");
        _session = null;
        _busy = false;
        // Bumping the counter invalidates whatever ticket the stuck task holds.
        _busyTicket++;   // поздний ответ старой задачи не снимет флаг нового снимка
    }

    void Fail(Exception ex)
    {
        App.Log("Снимок не удался: " + ex);
        // Logs the full exception, then shows a title and detail built from it in a toast.
        var (title, detail) = ErrorText.Join("Снимок не удался", ex);
        Toast.Show(title, detail);
    }

    const string HdrLostNote = "Этот экран снят запасным способом — HDR не учтён, цвета могут быть бледнее.";

    Task Deliver(List<MonitorShot> shots, Int32Rect r, OutputAction action, CursorShot? cursor)
    {
        // Cuts the selected rectangle out of the monitor grabs and joins them into one image.
        var img = Output.Compose(shots, r);
        var notes = new List<string>();

        // Выделение задевает экран, снятый запасным способом, — предупреждаем.
        var lost = shots.Where(s => s.HdrLost && s.X < r.X + r.Width && r.X < s.X + s.Width
                                 && s.Y < r.Y + r.Height && r.Y < s.Y + s.Height);
        if (lost.Any()) notes.Add(HdrLostNote);

        // The cursor is treated as a 64-pixel square and drawn when any part of it overlaps the
        // selection. Its position is shifted into the selection's coordinates.
        if (cursor is { } c && c.X < r.X + r.Width && c.Y < r.Y + r.Height
            && c.X + 64 > r.X && c.Y + 64 > r.Y)
        {
            try { Native.DrawCursor(img.Bgra, img.Width, img.Height, c.Handle, c.X - r.X, c.Y - r.Y); }
            // Снимок «без курсора», когда курсор включён, — молчаливо неправильный снимок.
            // Сбой пишем И говорим.
            catch (Exception ex)
            {
                App.Log("Курсор не нарисован: " + ex);
                notes.Add("Курсор на снимок не попал.");
            }
        }

        var note = notes.Count > 0 ? string.Join(" ", notes) : null;

        if (action == OutputAction.Edit)
        {
            // For the editor the note is shown in a separate toast, since no save toast follows.
            if (note != null) Toast.Show("Снимок открыт в редакторе", note, null, null, true, false, false);
            OpenEditor(img, null);
            return Task.CompletedTask;
        }

        // Marks the shot as HDR when any HDR monitor overlaps the selection, using the same
        // overlap test as above.
        var hdr = shots.Any(s => s.Hdr && s.X < r.X + r.Width && r.X < s.X + s.Width && s.Y < r.Y + r.Height && r.Y < s.Y + s.Height);
        return SaveOrCopy(img, "", action, null, note, hdr: hdr);
    }

    /// <summary>Редактор открывается из обоих мест: из захвата и из просмотра.</summary>
    public void OpenEditor(Image32 img, string basePath)
    {
        try
        {
            // Цвет, быстрые цвета и толщина — с прошлого раза; изменения сохраняются в настройках.
            var paint = EditorPrefs.From(Settings.EditorColor, Settings.EditorColors, Settings.EditorThickness);
            // Changes made in the editor are written straight back to settings and saved, so the
            // next editor starts with them.
            paint.Save = p =>
            {
                Settings.EditorColor = EditRules.Hex(p.Color);
                Settings.EditorColors = p.Quick.Select(EditRules.Hex).ToList();
                Settings.EditorThickness = p.Thickness;
                Settings.Save();
            };

            // The editor's save goes through SaveOrCopy with basePath as editOf. Viewer edits land
            // next to the source, while capture edits, with a null base, follow normal naming.
            var win = new EditorWindow(img, (res, action) =>
                SaveOrCopy(res, "", action,
                    t => "Правка: " + char.ToLowerInvariant(t[0]) + t[1..], null, basePath), paint);
            win.Show();
            win.Activate();
            App.Log($"Редактор открыт: {img.Width}×{img.Height}"
                  + (basePath != null ? ", правка рядом с файлом" : ""));
        }
        catch (Exception ex)
        {
            App.Log("Редактор не открылся: " + ex);
            var (title, detail) = ErrorText.Join("Редактор не открылся", ex);
            Toast.Show(title, detail);
        }
    }

    /// <summary>
    /// Снимок — в файл и/или в буфер обмена, по действию и настройкам.
    /// editOf — исправленный файл: правка пишется рядом с ним.
    /// </summary>
    async Task<bool> SaveOrCopy(Image32 img, string suffix, OutputAction action,
                             Func<string, string> retitle, string note, string editOf = null, bool hdr = false)
    {
        var format = Settings.Format;
        var ext = Settings.Extension;
        // When editing a file, EditRules picks the format and extension from that file and the
        // settings.
        if (editOf != null) (format, ext) = EditRules.EditFormat(editOf, Settings.Format, Settings.Extension);

        bool save = action == OutputAction.Save
                    || (action == OutputAction.Default && Settings.SaveToFile);
        bool copy = action == OutputAction.Copy
                    || (action == OutputAction.Default && Settings.CopyToClipboard);
        // The default action with both outputs off still copies. For example SaveToFile = false
        // and CopyToClipboard = false gives copy = true, so a shot is never silently lost.
        if (action == OutputAction.Default && !save && !copy) copy = true;

        string path = null;
        bool chosen = action == OutputAction.SaveAs;

        Exception failed = null;
        if (chosen)
        {
            string name;
            // A suggested name comes from the next free path. If the folder cannot be read, a
            // plain generated file name is used without a folder.
            try { name = Path.GetFileName(editOf != null ? EditRules.NextEditPath(editOf, ext, File.Exists)
                                                         : Output.NextPath(Settings.Folder, Settings.Extension, suffix)); }
            catch (Exception ex) { App.Log("Папка снимков недоступна: " + ex.Message); name = Output.FileName(Settings.Extension, suffix); }

            SaveFileDialog dlg = null;
            bool? Ask(string start)
            {
                dlg = new SaveFileDialog
                {
                    Title = "Сохранить снимок",
                    InitialDirectory = start,
                    FileName = name,
                    Filter = "PNG — без потерь|*.png|JPEG — полный цвет 4:4:4|*.jpg;*.jpeg|BMP|*.bmp|TIFF|*.tif;*.tiff",
                    FilterIndex = format switch { "jpg" => 2, "bmp" => 3, "tiff" => 4, _ => 1 }
                };
                return ShowOnTop(dlg, capture: true);
            }

            // The start folder is the edited file's folder if it exists, then the snapshot folder,
            // else none.
            var start = editOf is { } o && Directory.Exists(Path.GetDirectoryName(o)) ? Path.GetDirectoryName(o) : null;
            // Ушедшая папка снимков — диалог открывается без начальной папки.
            start ??= Directory.Exists(Settings.Folder) ? Settings.Folder : null;
            bool? ok = null;
            try
            {
                try { ok = Ask(start); }
                catch (Exception ex) when (start != null)
                {
                    App.Log("«Сохранить как…» не открылся с папкой снимков, открываем без неё: " + ex);
                    ok = Ask(null);
                }
            }
            catch (Exception ex)
            {
                // Диалог не открылся — снимок хотя бы в буфер обмена.
                App.Log("«Сохранить как…» не открылся: " + ex);
                // Dialog failure is recorded, and the shot still goes to the clipboard below.
                failed = ex;
            }
            if (failed == null)
            {
                // Отмена — снимок никуда не идёт.
                if (ok != true) return false;
                path = dlg.FileName;
                var x = Path.GetExtension(path).ToLowerInvariant();
                // The chosen extension sets the format: «shot.JPEG» gives jpg, and an unknown one
                // such as .gif gives png while the file name keeps its extension.
                format = x switch { ".jpg" or ".jpeg" => "jpg", ".bmp" => "bmp", ".tif" or ".tiff" => "tiff", _ => "png" };
                save = true;
            }
        }

        // Copies when asked to, and also when the dialog failed and copying was not requested.
        bool copied = copy && Copy(img);
        if (failed != null && !copy) copied = Copy(img);   // тот же снимок — и в буфер

        if (save)
        {
            try
            {
                // Automatic path only when the user did not choose one: next to the edited file,
                // or the next free name in the snapshot folder.
                path ??= editOf != null ? EditRules.NextEditPath(editOf, ext, File.Exists)
                                        : Output.NextPath(Settings.Folder, Settings.Extension, suffix);
                // Values are copied to locals so the background save reads none of the fields or
                // settings.
                var final = img;
                var to = path;
                var fmt = format;
                var quality = Settings.JpegQuality;
                await Task.Run(() => Output.SaveFile(final, to, fmt, quality));
            }
            catch (Exception ex)
            {
                failed = ex;
                // The file path is replaced with a placeholder in the logged exception.
                App.Log("Файл снимка не записан: " + (path != null ? ex.ToString().Replace(path, "<файл снимка>") : ex.ToString()));
                if (path != null)
                    try { File.Delete(path + ".part"); } catch { }

                // Файл не записан — снимок хотя бы в буфер обмена.
                if (!copy) copied = Copy(img);
            }
        }

        // Short log description: the file name appears only for automatic saves.
        var kind = failed != null ? "файл не записан"
                 : !save ? "без файла"
                 : chosen ? "файл выбран вручную (" + Path.GetExtension(path) + ")"
                 : editOf != null ? "правка рядом с исходником (" + Path.GetExtension(path) + ")"
                 : Path.GetFileName(path);
        App.Log($"Снимок {img.Width}×{img.Height}: {kind}" + (copied ? ", в буфере" : "")
              + (note != null ? " · " + note : ""));

        // Окно просмотра показывает сохранённую правку.
        if (failed == null && save && editOf != null)
            _viewer?.FileSaved(path);
        if (failed == null && save)
        {
            // The shot is saved already; a marks file that can't be written only loses its badge.
            if (hdr) try { HdrMarks.Add(path); } catch (Exception ex) { App.Log("Метки HDR: не записаны — " + ex.GetType().Name); }
            // Every successful save refreshes the settings window's recent list.
            _settingsWindow?.RecentChanged();
        }

        // Failure toast: it reports whether the clipboard got the shot and returns that. The
        // folder button is offered only for automatic-save folder errors.
        if (failed != null)
        {
            var (title, reason) = ErrorText.Join("Не сохранилось", failed, chosen);
            var text = (copied ? "Снимок в буфере обмена." : "И в буфер не попал: буфер обмена занят другой программой.")
                     + " " + reason + (note != null ? " " + note : "");
            ShowFolderError(title, text, Output.Thumbnail(img), folder: !chosen && ErrorText.IsFolder(failed));
            return copied;
        }

        // Только буфер, и тот занят — говорим об этом.
        if (copy && !copied && !save)
        {
            Toast.Show("Буфер обмена занят",
                "Снимок не скопирован: буфер держит другая программа. Попробуйте ещё раз."
                + (note != null ? " " + note : ""), Output.Thumbnail(img));
            return false;
        }

        // Уведомление выключено — молчим, только если сказать нечего.
        var show = note != null || (copy && !copied);
        if (!Settings.ShowToast && !show) return true;
        // The header depends on what happened, for example save plus a successful copy gives
        // «Сохранено и скопировано».
        var header = save
            ? (copied ? "Сохранено и скопировано" : copy ? "Сохранено, но не скопировано" : "Сохранено")
            : "Скопировано в буфер";
        if (retitle != null) header = retitle(header);
        var detail = copy && !copied
            ? "Буфер обмена занят другой программой. Снимок — в файле " + Path.GetFileName(path) + "." + (note != null ? " " + note : "")
            : note ?? $"{img.Width} × {img.Height}" + (save ? " · " + Path.GetFileName(path) : "");
        // The toast's edit button reopens the editor on this image, based on the saved file or, if
        // nothing was saved, on the original edited file.
        var edited = save ? path : editOf;
        Toast.Show(header, detail, Output.Thumbnail(img), save ? path : null, show, false, false,
                   "Изменить", () => OpenEditor(img, edited));
        return true;
    }

    static bool Copy(Image32 img)
    {
        // Any clipboard exception is logged and reported as false, so callers only check the
        // result.
        try { return Output.CopyToClipboard(img); }
        catch (Exception ex) { App.Log("Буфер обмена: " + ex); return false; }
    }
}
