/*
 * Builds the settings window from an embedded XAML resource and keeps its controls in step with
 * _app.Settings, the license state, monitor HDR status and the capture folder. The constructor
 * loads the visual tree, hooks window-level handlers and calls Bind. For each settings control,
 * Bind sets the stored value first and then attaches the handler that writes changes back and
 * calls Changed. Refresh, which is also public, recomputes the derived texts. Looping effects
 * (logo halo, HDR dot blink, button shine) run only while the window is visible, and StartLoops
 * and StopLoops switch their timers together. The recent-captures strip is filled by a thread-pool
 * folder scan, and a ticket counter lets only the newest scan reach the UI.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfFlowDocument = System.Windows.Documents.FlowDocument;
using WpfMessageBox = System.Windows.MessageBox;
using WpfPanel = System.Windows.Controls.Panel;
using WpfRadioButton = System.Windows.Controls.RadioButton;
using WpfShapes = System.Windows.Shapes;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfToolTip = System.Windows.Controls.ToolTip;
using Zahvat.Capture;
using Zahvat.Viewer;

namespace Zahvat;

/// Окно настроек: Mica, скруглённые углы. Закрывается, но остаётся жить в трее.
internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Source of Settings, License, Update and FailedKeys, and the target of every user action in
    /// this window.
    /// </summary>
    private readonly Controller _app;
    private readonly FrameworkElement _root;
    /// <summary>
    /// Non-null while a hotkey button waits for a new combination; Refresh then leaves the key
    /// labels alone, and Ctrl+O is ignored.
    /// </summary>
    private WpfButton? _recording;           // сейчас ловит клавишу
    private bool _more;                      // «Все настройки» развёрнуты?
    /// <summary>
    /// Guard that makes StartLoops and StopLoops idempotent; Drag reads it to know whether to
    /// restart the loops afterwards.
    /// </summary>
    private bool _loops;                     // идут ли длящиеся анимации
    /// <summary>
    /// Set by UpdatePill; SlowTick animates the HDR dot only while this is true.
    /// </summary>
    private bool _pillLit;                   // HDR-пилюля загорается
    /// <summary>
    /// Created lazily in StartLoops from the template part named "Shine"; if the template has no
    /// such rectangle it stays null and Sweep does nothing.
    /// </summary>
    private LinearGradientBrush? _shine;     // блик по кнопке «Захват»
    private DropShadowEffect? _halo;         // дышащий ореол логотипа
    /// <summary>
    /// Used as a double, so the timer interval is 1000 / 24 ≈ 41.67 ms.
    /// </summary>
    private const double SlowFps = 24;
    /// <summary>
    /// Incremented on every RecentFill; a background scan's result is shown only if no newer
    /// request has bumped it since.
    /// </summary>
    private int _recentTicket;               // номер последнего запроса недавних снимков


    /// <summary>
    /// Debounce for window moves: each LocationChanged restarts it, so the pill is re-evaluated
    /// once, 400 ms after the last move.
    /// </summary>
    private readonly DispatcherTimer _pillTimer = new() { Interval = TimeSpan.FromMilliseconds(400) };
    /// <summary>
    /// Drives SlowTick at Render priority so the halo and dot updates fall in with rendering.
    /// </summary>
    private readonly DispatcherTimer _slow = new(DispatcherPriority.Render)
        { Interval = TimeSpan.FromMilliseconds(1000 / SlowFps) };
    /// <summary>
    /// Interval is set to 3 s by StartLoops and to 5 s by the first Sweep, giving the first sweep
    /// after 3 s and the rest every 5 s.
    /// </summary>
    private readonly DispatcherTimer _shineTimer = new();
    /// <summary>
    /// Paused by StopLoops and resumed by StartLoops, so the breathing and blinking continue from
    /// their previous phase rather than restarting at zero.
    /// </summary>
    private readonly Stopwatch _loopClock = new();
    /// <summary>
    /// No system chrome and a transparent background, so the XAML root draws the whole visible
    /// shape; SizeToContent lets the window grow when "All settings" expands.
    /// </summary>
    public MainWindow(Controller app)
    {
        _app = app;
        Title = "Захват";
        WindowStyle = WindowStyle.None;
        // WPF accepts AllowsTransparency only with WindowStyle.None, which is why the style is set
        // on the line above first.
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = FontStore.Manrope;
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Ideal);

        // The stream is only needed while XamlReader.Load parses it; if the resource is missing
        // the null stream makes the constructor throw.
        using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("ui.xaml")!)
            _root = (FrameworkElement)XamlReader.Load(s);
        Content = _root;

        // Подсказкам — тот же шрифт, что и окну.
        if (_root.TryFindResource(typeof(WpfToolTip)) is Style tipStyle)
        {
            // Based on the existing implicit tooltip style so its other setters are kept; storing
            // it under the same type key in the root's resources overrides the implicit style for
            // tooltips in this window only.
            var style = new Style(typeof(WpfToolTip), tipStyle);
            style.Setters.Add(new Setter(System.Windows.Controls.Control.FontFamilyProperty, FontStore.Manrope));
            _root.Resources[typeof(WpfToolTip)] = style;
        }

        F<WpfTextBlock>("HeadSign").FontFamily = FontStore.PlexMono;
        F<WpfTextBlock>("FootSign").FontFamily = FontStore.PlexMono;
        F<WpfTextBlock>("VersionText").FontFamily = FontStore.PlexMono;

        // Тянуть окно — за отведённые под это области.
        void Drag(object s, MouseButtonEventArgs e)
        {
            // Only a press starts a drag; marking it handled keeps the click from reaching
            // controls under the drag area.
            if (e.ButtonState != MouseButtonState.Pressed) return;
            e.Handled = true;
            // Перетаскивание держит цикл сообщений в модальном ожидании, и анимации
            // замирают. Гасим на время и возвращаем.
            var was = _loops;
            // _loops is read into `was` before StopLoops clears it; the loops restart only if they
            // were running and the window is still visible when DragMove returns.
            StopLoops();
            try { DragMove(); }
            finally { if (was && IsVisible) StartLoops(); }
        }
        F<FrameworkElement>("DragArea").MouseLeftButtonDown += Drag;
        F<FrameworkElement>("DragTop").MouseLeftButtonDown += Drag;
        // Closing only hides the window, so this instance and its state are reused the next time
        // it is shown.
        F<WpfButton>("CloseBtn").Click += (_, _) => Hide();
        F<WpfButton>("CaptureBtn").Click += (_, _) => _app.StartCapture(false, true);
        F<TextBlock>("UpdateLink").MouseLeftButtonUp += (_, e) => { e.Handled = true; _app.OpenUpdate(); };
        F<FrameworkElement>("MoreRow").MouseLeftButtonUp += (_, e) => { e.Handled = true; ToggleMore(true); };
        F<TextBlock>("RecentInfo").MouseLeftButtonUp += (_, e) => { e.Handled = true; _app.OpenFolder(); };
        // Restores the expanded state from settings with save false, so loading does not write the
        // settings file back.
        if (_app.Settings.MoreOpen) ToggleMore(save: false, animate: false);
        Palette.Mica(F<FrameworkElement>("Root"));

        // Loops run only while the window is shown. Each time it becomes visible, the recent list
        // is also rescanned in the background.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) { StartLoops(); RecentFill(false); }
            else StopLoops();
        };
        _slow.Tick += (_, _) => SlowTick();
        // Блик: первый через 3 секунды, дальше раз в 5.
        _shineTimer.Tick += (_, _) => Sweep();
        // Restarting a running DispatcherTimer resets its countdown, so a continuous drag keeps
        // postponing the pill update.
        LocationChanged += (_, _) => { _pillTimer.Stop(); _pillTimer.Start(); };
        // Nulls make UpdatePill query the HDR outputs and white levels itself.
        _pillTimer.Tick += (_, _) => { _pillTimer.Stop(); UpdatePill(null, null); };

        // Bind runs after the XAML is loaded and the window handlers are attached; it needs the
        // named elements to exist.
        Bind();

        // Запись сочетания забирает и нажатие, и отпускание.
        PreviewKeyDown += OnRecordKey;
        // Ctrl+O — открыть просмотрщик.
        PreviewKeyDown += (_, e) =>
        {
            // Requires exactly Control as the modifier, so Ctrl+Shift+O does not open the viewer;
            // nothing happens while a key is being recorded.
            if (_recording != null || e.Key != Key.O || Keyboard.Modifiers != ModifierKeys.Control) return;
            e.Handled = true;
            _app.OpenViewer(null, true);
        };
        // The same handler receives key-up as well as key-down, so both halves of a combination go
        // to recording.
        PreviewKeyUp += OnRecordKey;
        // Switching to another window cancels any recording in progress by calling StopRecording
        // with null.
        Deactivated += (_, _) => StopRecording(null);

        // Окно рождается прозрачным, чуть снизу — и всплывает (0,25 с).
        Opacity = 0;
        // The scale is applied before the translation inside the group; both start at identity and
        // only the Loaded animations move them.
        var rise = new TranslateTransform();
        var grow = new ScaleTransform(1, 1);
        var tr = new TransformGroup();
        tr.Children.Add(grow);
        tr.Children.Add(rise);
        // The centre origin makes the 0.985 to 1 scale grow from the middle instead of the
        // top-left corner.
        _root.RenderTransformOrigin = new System.Windows.Point(.5, .5);
        _root.RenderTransform = tr;
        Loaded += (_, _) =>
        {
            // The fade to full opacity always runs, even when system animations are off; otherwise
            // the window would stay invisible after Opacity = 0.
            BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(250)));
            // Animate mirrors the Windows client-area animation setting; when it is off, the rise
            // and scale are skipped.
            if (!Animate) return;
            var t = TimeSpan.FromMilliseconds(250);
            var e = new CubicEase { EasingMode = EasingMode.EaseOut };
            // Moves the content from 8 px below its place to 0 over the same 250 ms with an
            // ease-out curve.
            rise.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(8, 0, t) { EasingFunction = e });
            grow.BeginAnimation(ScaleTransform.ScaleXProperty,
                new DoubleAnimation(.985, 1, t) { EasingFunction = e });
            grow.BeginAnimation(ScaleTransform.ScaleYProperty,
                new DoubleAnimation(.985, 1, t) { EasingFunction = e });
        };
    }

    /// <summary>
    /// In every setting binding the control gets its current value before the change handler is
    /// attached, so filling the form triggers no Changed call.
    /// </summary>
    private void Bind()
    {
        var s = _app.Settings;

        // Формат — выбор одним кликом.
        foreach (var (key, name) in new[] { ("png", "FmtPng"), ("jpg", "FmtJpg"),
            ("bmp", "FmtBmp"), ("tiff", "FmtTiff") })
        {
            // Each iteration captures its own key and name, so each radio button writes its own
            // format string.
            var rb = F<WpfRadioButton>(name);
            rb.IsChecked = s.Format == key;
            // Only Checked is handled; in a radio group the button that becomes unchecked raises
            // no write.
            rb.Checked += (_, _) => { s.Format = key; Changed(); };
        }

        // The label is filled from the stored setting, and the slider value is cast with (int),
        // which truncates, e.g. 87.6 becomes 87.
        var q = F<Slider>("Quality");
        q.Value = s.JpegQuality;
        F<TextBlock>("QualityText").Text = s.JpegQuality.ToString();
        q.ValueChanged += (_, _) =>
        {
            s.JpegQuality = (int)q.Value;
            F<TextBlock>("QualityText").Text = s.JpegQuality.ToString();
            Changed();
        };

        F<WpfButton>("FolderOpen").Click += (_, _) => _app.OpenFolder();
        F<WpfButton>("TrialKey").Click += (_, _) => _app.ShowActivation();
        F<WpfButton>("TrialBuy").Click += (_, _) => _app.OpenShop();
        F<WpfButton>("FolderPick").Click += (_, _) => _app.PickFolder(this);

        // These five switches always succeed: the setter only assigns the setting, and Changed
        // follows.
        Switch("SaveFile", () => s.SaveToFile, v => s.SaveToFile = v);
        Switch("CopyClip", () => s.CopyToClipboard, v => s.CopyToClipboard = v);
        Switch("Refine", () => s.Refine, v => s.Refine = v);
        Switch("ShowCursor", () => s.IncludeCursor, v => s.IncludeCursor = v);
        Switch("ShowToast", () => s.ShowToast, v => s.ShowToast = v);
        // С правами администратора автозапуск держит сам этот режим: галка показана
        // включённой, и снять её не дают, пока режим действует.
        SwitchOrRevert("Autostart",
            () => Controller.IsAutostart() || s.RunAsAdmin,
            on =>
            {
                // Returning false makes SwitchOrRevert put the check back, so the box stays on
                // while RunAsAdmin is set; the getter above also shows it checked in that case.
                if (!on && s.RunAsAdmin)
                {
                    Toast.Show("Автозапуск держат права администратора",
                        "Пока включён «Запуск с правами администратора», «Захват» всегда стартует вместе с Windows. Выключите его в «Все настройки» — тогда можно будет снять и автозапуск.");
                    return false;
                }
                // Success is reported only when Controller.SetAutostart returns true; otherwise a
                // toast explains and the box is reverted.
                if (Controller.SetAutostart(on)) return true;
                Toast.Show(on ? "Автозапуск не включился" : "Автозапуск не выключился",
                    "Windows не дала изменить список автозагрузки. Попробуйте ещё раз"
                    + (on ? "." : " или выключите «Захват» в диспетчере задач на вкладке «Автозагрузка»."),
                    null, null, false, false, true);
                // Reached when Windows refused the change; false reverts the checkbox to its
                // previous state.
                return false;
            });
        // Права администратора: отказ возвращает галку назад.
        SwitchOrRevert("RunAsAdmin", () => s.RunAsAdmin,
            on => _app.SetRunAsAdmin(on));
        F<WpfButton>("ViewerOpen").Click += (_, _) => _app.OpenViewer(null, true);
        // The checkbox reflects FileAssoc.IsRegistered rather than a stored setting, so it always
        // shows what is actually registered.
        SwitchOrRevert("ImageAssoc", () => FileAssoc.IsRegistered, on =>
        {
            if (on ? FileAssoc.Register(false) : FileAssoc.Unregister())
            {
                // After a successful registration the Windows default-apps page is opened as well;
                // unregistering opens nothing.
                if (on) FileAssoc.OpenDefaultsPage();
                return true;
            }
            Toast.Show(on ? "Не записалось" : "Не убралось",
                "Windows не дала изменить список программ для картинок. Попробуйте ещё раз.",
                null, null, false, false, true);
            return false;
        });
        F<WpfButton>("AssocDefault").Click += (_, _) => FileAssoc.OpenDefaultsPage();

        // HDR: точно или со сжатием ярких мест.
        F<WpfRadioButton>("HdrExact").IsChecked = s.Hdr == HdrMode.Exact;
        // As with the format radios, IsChecked is assigned here, before the Checked handlers below
        // exist.
        F<WpfRadioButton>("HdrCompress").IsChecked = s.Hdr == HdrMode.Compress;
        F<WpfRadioButton>("HdrExact").Checked += (_, _) => { s.Hdr = HdrMode.Exact; Changed(); };
        F<WpfRadioButton>("HdrCompress").Checked += (_, _) => { s.Hdr = HdrMode.Compress; Changed(); };

        // Назначение клавиши: кнопка показывает сочетание, клик ждёт новое.
        foreach (var name in new[] { "KeyRegion", "KeyScreen", "KeyScroll" })
        {
            // The button itself is captured, so StartRecording knows which of the three hotkeys is
            // being reassigned.
            var b = F<WpfButton>(name);
            b.Click += (_, _) => StartRecording(b);
        }
        // Параметры клавиатуры Windows — там PrtSc отдаётся «Ножницам».
        F<WpfButton>("KeyWarnFix").Click += (_, _) =>
        {
            // Opens the Windows keyboard settings through the shell; any failure to start it is
            // swallowed and nothing is shown.
            try { Process.Start(new ProcessStartInfo("ms-settings:easeofaccess-keyboard")
                { UseShellExecute = true }); } catch { }
        };

        // Fills everything that is derived rather than directly bound: key labels, warnings,
        // monitors, the HDR note and the trial strip.
        Refresh();
    }

    /// Переключатель, действие которого всегда удаётся.
    private void Switch(string name, Func<bool> get, Action<bool> set)
        => SwitchOrRevert(name, get, v => { set(v); return true; });

    /// Переключатель, который может передумать. Если действие не удалось (UAC отказал),
    /// галку возвращаем назад.
    private void SwitchOrRevert(string name, Func<bool> get, Func<bool, bool> set)
    {
        // The returned bool of set decides whether the new state stays; false puts the box back.
        var cb = F<WpfCheckBox>(name);
        // Set before the handlers below are attached, so the initial value does not call set.
        cb.IsChecked = get();
        // Флаг — чтобы программный откат снова не вызывал set.
        var back = false;
        void Apply(bool v)
        {
            // Setting IsChecked below raises Checked or Unchecked synchronously; this flag makes
            // that nested Apply return at once.
            if (back) return;
            // Changed is called only after a successful set; a refused change leaves the settings
            // untouched.
            if (set(v)) { Changed(); return; }
            back = true;
            // E.g. the user checks the box and set(true) returns false: back becomes true,
            // IsChecked becomes false, Unchecked calls Apply(false), which returns immediately,
            // and back is cleared.
            cb.IsChecked = !v;
            back = false;
        }
        cb.Checked += (_, _) => Apply(true);
        cb.Unchecked += (_, _) => Apply(false);
    }


    /// Полоса пробного периода: видна только в пробном режиме.
    public void TrialRefresh()
    {
        var strip = F<Border>("TrialStrip");
        // The license is re-evaluated on every call, so the strip reflects the remaining time at
        // that moment.
        _app.License.Evaluate();
        var shown = _app.License.State == Licensing.LicenseState.Trial;
        // Any state other than Trial collapses the strip and leaves its texts as they were.
        if (!shown)
        {
            strip.Visibility = System.Windows.Visibility.Collapsed;
            return;
        }
        // last covers any value of 1 or below, including 0; warn is decided separately by
        // TrialText.Warn, which selects the alternate colours below.
        var days = TrialText.Days(_app.License.TrialLeft);
        var last = days <= 1;
        var warn = TrialText.Warn(days);
        var glass = Color.FromRgb(210, 179, 131);
        strip.Background = new SolidColorBrush(warn
            ? Color.FromRgb(30, 25, 17)
            : Color.FromRgb(20, 26, 29));
        strip.BorderBrush = new SolidColorBrush(warn
            ? Color.FromRgb(138, 106, 58)
            : Color.FromRgb(29, 37, 41));
        F<WpfShapes.Path>("TrialGlass").Stroke = new SolidColorBrush(warn
            ? glass
            : Color.FromRgb(53, 184, 180));
        // Inlines are cleared first because the text is built from two runs, the second one bold,
        // and would otherwise accumulate on each refresh.
        var txt = F<TextBlock>("TrialText");
        txt.Inlines.Clear();
        txt.Inlines.Add(new System.Windows.Documents.Run(last
            ? "Пробный период: "
            : "Пробный период: осталось "));
        // On the last day the count is replaced by a phrase; otherwise the number is paired with
        // the word TrialText.Word gives for it.
        txt.Inlines.Add(new System.Windows.Documents.Run(last
            ? "последний день"
            : days + " " + TrialText.Word(days))
            { FontWeight = FontWeights.Bold,
              Foreground = new SolidColorBrush(warn ? glass : Color.FromRgb(232, 236, 238)) });
        // The note also changes wording on the last day, matching the condition used for the strip
        // text.
        F<TextBlock>("TrialNote").Text = last
            ? "меньше суток · потом — по ключу" : "потом — по ключу";
        strip.Visibility = System.Windows.Visibility.Visible;
    }

    public void Refresh()
    {
        var s = _app.Settings;
        // Current may be null, giving no tail at all.
        var key = _app.License.Current?.Key;
        // Only keys longer than five characters produce a tail, e.g. "ABCDEFGH" gives "DEFGH"; a
        // shorter key hides KeyTail and the version tooltip.
        var tail = key != null && key.Length > 5 ? key[^5..] : null;
        F<TextBlock>("VersionText").Text = "1.0.9";
        F<TextBlock>("VersionText").ToolTip = tail != null ? "ключ ···" + tail : null;
        F<TextBlock>("KeyTail").Text = tail != null ? "Ключ · ···" + tail : "";
        F<TextBlock>("KeyTail").ToolTip = tail != null ? "Хвост ключа — его спросит поддержка" : null;
        F<TextBlock>("KeyTail").Visibility = tail != null
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        // The trial strip is refreshed together with the rest of the derived state.
        TrialRefresh();

        // The update link is shown only while the controller reports an available update, and its
        // text names that version.
        var upd = _app.Update;
        var updLink = F<TextBlock>("UpdateLink");
        updLink.Visibility = upd != null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        updLink.Text = upd != null ? "Вышла " + upd.Version + " — обновить" : "";
        F<WpfCheckBox>("Autostart").ToolTip = s.RunAsAdmin
            ? "С правами администратора «Захват» всегда запускается вместе с Windows." : null;
        // The quality row matters only for JPEG, so it is collapsed for every other format.
        F<FrameworkElement>("QualityRow").Visibility = s.Format == "jpg"
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        F<FrameworkElement>("AssocDefaultRow").Visibility = FileAssoc.IsRegistered
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        F<TextBlock>("AssocNote").Text =
            FileAssoc.IsRegistered && FileAssoc.OldDefaults > 0
                ? "Чтобы появились значки форматов, выберите «Захват» в Windows ещё раз."
                : "Двойным щелчком — выберите «Захват» в Windows.";
        F<TextBlock>("FolderText").Text = Friendly(s.Folder);
        F<TextBlock>("FolderText").ToolTip = s.Folder;

        // While recording, the button shows its prompt and must not be overwritten by the stored
        // combination.
        if (_recording == null)
        {
            F<WpfButton>("KeyRegion").Content = s.RegionKey.ToString();
            F<WpfButton>("KeyScreen").Content = s.ScreenKey.ToString();
            F<WpfButton>("KeyScroll").Content = s.ScrollKey.ToString();
        }

        // Клавиша может быть занята другой программой, а PrtSc — «Ножницами».
        string? warn = null;
        bool fixable = false;
        // A failed registration takes precedence; the Print Screen check runs only when every
        // hotkey was registered, and at most one warning is shown.
        if (_app.FailedKeys.Count > 0)
            warn = "Не удалось занять: " + string.Join(", ", _app.FailedKeys)
                + ". Его держит другая программа — выберите другое сочетание.";
        else if ((s.RegionKey.Key == 44 || s.ScreenKey.Key == 44 || s.ScrollKey.Key == 44)
            && Hotkeys.WindowsOwnsPrintScreen())
        {
            // Only this case shows the button that opens the Windows keyboard settings page.
            warn = "Windows отдаёт PrtSc «Ножницам». Выключите в параметрах «Использовать клавишу Print Screen для запуска функции создания фрагментов экрана».";
            fixable = true;
        }
        // With no warning the whole block is collapsed and its text is emptied.
        F<System.Windows.Controls.Border>("KeyWarn").Visibility = warn != null
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        F<TextBlock>("KeyWarnText").Text = warn ?? "";
        F<WpfButton>("KeyWarnFix").Visibility = fixable
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        // The monitor list is rebuilt from scratch on each refresh: one two-line row per monitor.
        var screens = F<WpfStackPanel>("Screens");
        screens.Children.Clear();
        // Queried once and passed on to UpdatePill, so the list and the pill use the same data.
        var whites = DisplayInfo.SdrWhiteNits();
        var hdrs = ScreenCapture.HdrOutputs();
        foreach (var m in Native.Monitors())
        {
            // Источник HDR — тот же, что у пилюли, так что экран и значок не расходятся.
            var hdr = hdrs.Contains(m.Name);
            // The first line strips the display-name prefix and adds resolution and the primary
            // marker.
            var row = new WpfStackPanel { Margin = new Thickness(0, 0, 0, 6) };
            row.Children.Add(new TextBlock
            {
                Text = m.Name.Replace(@"\\.\", "") + $" · {m.Width} × {m.Height}"
                    + (m.Primary ? " · основной" : ""),
                FontSize = 12.5, Foreground = Palette.Brush(Palette.Text),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            // The white level is printed without decimals, e.g. 203.4 becomes "203 нит"; a monitor
            // missing from the dictionary gets a "not determined" text.
            var line = hdr
                ? "HDR · белый " + (whites.TryGetValue(m.Name, out var n)
                       ? $"{n:0} нит" : "не определён")
                : "SDR";
            row.Children.Add(new TextBlock
            {
                Text = line, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 1, 0, 0),
                Foreground = Palette.Brush(hdr ? Palette.TealLight : Palette.Muted),
            });
            screens.Children.Add(row);
        }
        // Reuses the HDR and white-level data already read for the list.
        UpdatePill(hdrs, whites);

        // The note text follows the current HDR mode; it changes only on the next Refresh.
        F<TextBlock>("HdrNote").Text = s.Hdr == HdrMode.Exact
            ? "Окна, браузер и документы — точно как на экране, без засветки. Всё, что ярче белого (блики, небо, огонь в HDR-играх), становится белым."
            : "Окна, браузер и документы — точно как на экране, бит в бит. В HDR-играх и видео самые яркие места плавно поджимаются под ваш монитор — облака, огонь и блики сохраняют рисунок, а не сливаются в белое пятно.";
    }

    /// <summary>
    /// Read on each use, so a change in the Windows setting affects the next animation without
    /// restarting.
    /// </summary>
    private static bool Animate => SystemParameters.ClientAreaAnimation;

    /// Пилюля: HDR на мониторе окна — бирюзовая, выключен — серая.
    /// Обновляется и после перемещения окна.
    private void UpdatePill(ICollection<string>? hdrs,
        IDictionary<string, double>? whites)
    {
        // Either argument may be null, and then it is queried here, as the debounced move handler
        // does.
        hdrs ??= ScreenCapture.HdrOutputs();
        whites ??= DisplayInfo.SdrWhiteNits();
        // The handle is zero before the window has an HWND; the primary monitor is used then.
        var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        var all = Native.Monitors();
        // With no monitors at all the pill keeps whatever it showed before.
        if (all.Count == 0) return;
        var mon = handle != nint.Zero ? Native.MonitorOf(handle)
            : all.FirstOrDefault(x => x.Primary);
        // A result without a Name, for example when no monitor is marked primary, falls back to
        // the first monitor in the list.
        if (mon.Name == null) mon = all[0];
        // HDR is decided by the same HdrOutputs set as in the monitor list, matched by device
        // name.
        var hdr = hdrs.Contains(mon.Name);
        var shown = mon.Name.Replace(@"\\.\", "");
        var pill = F<System.Windows.Controls.Border>("HdrPill");
        var dot = F<WpfShapes.Ellipse>("HdrDot");
        var txt = F<TextBlock>("HdrPillText");
        txt.Text = hdr
            ? "HDR · " + shown + " · " + (whites.TryGetValue(mon.Name, out var n)
                ? $"{n:0} нит" : "белый не определён")
            : "SDR · " + shown;
        pill.ToolTip = hdr
            ? "На этом экране включён HDR — «Захват» снимает его без засветки: окна как на экране, яркое в играх сохраняет рисунок."
            : "На этом экране HDR выключен — снимки как обычно.";
        var glow = F<FrameworkElement>("HdrPillGlow");
        if (hdr)
        {
            pill.Background = new LinearGradientBrush(
                Color.FromRgb(15, 61, 61), Color.FromRgb(20, 58, 58), 0);
            pill.BorderBrush = new SolidColorBrush(Color.FromArgb(128, 53, 184, 180));
            glow.Visibility = System.Windows.Visibility.Visible;
            txt.Foreground = new SolidColorBrush(Color.FromRgb(223, 247, 246));
            dot.Fill = Palette.Brush(Palette.TealLight);
            dot.Effect = new DropShadowEffect
            {
                Color = Palette.TealLight, BlurRadius = 8, ShadowDepth = 0, Opacity = 1,
            };
        }
        else
        {
            pill.Background = Palette.Brush(Palette.Bg);
            pill.BorderBrush = Palette.Brush(Palette.Line);
            glow.Visibility = System.Windows.Visibility.Collapsed;
            txt.Foreground = Palette.Brush(Palette.Muted);
            dot.Fill = Palette.Brush(Palette.Faint);
            dot.Effect = null;
        }
        // Recorded before Blink so it knows whether the dot should be left to SlowTick or held at
        // full opacity.
        _pillLit = hdr;
        Blink();
    }

    /// Кубическая кривая Безье: y по x, параметр ищется делением пополам.
    private static double Bezier(double x1, double y1, double x2, double y2, double x)
    {
        // Finds the curve parameter t whose x equals the input, then returns y at that t. The end
        // points are fixed at (0,0) and (1,1), and x must be in [0,1].
        double t0 = 0, t1 = 1, t = x;
        // 24 halvings narrow t to about 6e-8, far below what a pixel or an opacity step can show.
        for (var i = 0; i < 24; i++)
        {
            t = (t0 + t1) / 2;
            // x(t) of the cubic with control x values x1 and x2; it rises with t when both are in
            // [0,1], which bisection relies on.
            var xs = 3*(1-t)*(1-t)*t*x1 + 3*(1-t)*t*t*x2 + t*t*t;
            if (xs < x) t0 = t; else t1 = t;
        }
        // E.g. EaseInOut(0.5): x(0.5) = 0.1575 + 0.2175 + 0.125 = 0.5, so t ends ≈ 0.5 and y ≈
        // 0.375 + 0.125 = 0.5.
        return 3*(1-t)*(1-t)*t*y1 + 3*(1-t)*t*t*y2 + t*t*t;
    }
    /// <summary>
    /// Same control points as CSS ease-in-out; used for the logo breathing.
    /// </summary>
    private static double EaseInOut(double x) => Bezier(.42, 0, .58, 1, x);
    // cubic-bezier(.25,.1,.25,1): мигание точки пилюли.
    private static double Ease(double x) => Bezier(.25, .1, .25, 1, x);

    /// <summary>
    /// Called every 1/24 s while the loops run; all phases come from the shared stopwatch, so a
    /// late tick doesn't shift the rhythm.
    /// </summary>
    private void SlowTick()
    {
        var t = _loopClock.Elapsed.TotalSeconds;
        // Логотип дышит.
        var p = t % 3.2 / 3.2;
        // A 3.2 s triangle wave: p rises from 0 to 1, and k goes up over the first half and back
        // down over the second. E.g. at 0.8 s, p = 0.25, the wave is 0.5 and k = 0.5, giving blur
        // 24 and opacity 0.625.
        var k = EaseInOut(p < .5 ? p * 2 : 2 - p * 2);
        // Blur swings between 18 and 30 and opacity between 0.45 and 0.8; nothing happens until
        // StartLoops has created the halo.
        if (_halo is { } halo) { halo.BlurRadius = 18 + 12 * k; halo.Opacity = .45 + .35 * k; }
        // Пилюля: точка мигает чаще.
        if (_pillLit)
        {
            // A 2 s cycle: the dot fades from 1 to 0.35 in the first second and back in the
            // second; both branches give 0.35 at q = 0.5, so there is no jump.
            var q = t % 2.0 / 2.0;
            F<WpfShapes.Ellipse>("HdrDot").Opacity = q < .5
                ? 1 - .65 * Ease(q * 2)
                : .35 + .65 * Ease(q * 2 - 1);
        }
    }

    /// Блик за секунду проходит по кнопке «Захват».
    private void Sweep()
    {
        // Set before the null check, so even without a shine brush the ticks after the first come
        // every 5 s.
        _shineTimer.Interval = TimeSpan.FromSeconds(5);
        if (_shine == null) return;
        // Stops start at -0.6, -0.4 and -0.2 and end at 1.3, 1.5 and 1.7, keeping the 0.2 spacing,
        // so the visible middle stop travels as a narrow band from left of the button to past its
        // right edge.
        for (var i = 0; i < 3; i++)
        {
            var from = -.6 + .2 * i;
            var to = 1.3 + .2 * i;
            // FillBehavior.Stop drops the offsets back to their base values, off to the left,
            // after the 1 s sweep, so the band is not left on the button between sweeps.
            var anim = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop };
            anim.KeyFrames.Add(new DiscreteDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            anim.KeyFrames.Add(new SplineDoubleKeyFrame(to, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1)),
                new KeySpline(.42, 0, .58, 1)));
            // Each stop runs its own animation, so stop i moves along the path set by i in the
            // lines above.
            _shine.GradientStops[i].BeginAnimation(GradientStop.OffsetProperty, anim);
        }
    }

    private void Blink()
    {
        var dot = F<WpfShapes.Ellipse>("HdrDot");
        // Removes any animation on the dot's opacity so the assignment below takes effect.
        dot.BeginAnimation(UIElement.OpacityProperty, null);
        // The dot is held at full opacity unless it is lit and the loops are running, when
        // SlowTick drives it.
        if (!_pillLit || !_loops) dot.Opacity = 1;
    }

    private void StartLoops()
    {
        // Nothing starts when system animations are off, so _loops stays false and the timers stay
        // stopped.
        if (_loops || !Animate) return;
        _loops = true;
        // Built only once; later calls reuse the brush already assigned to the template rectangle.
        if (_shine == null)
        {
            var btn = F<WpfButton>("CaptureBtn");
            // The template parts do not exist until the template is applied, and FindName would
            // return null.
            btn.ApplyTemplate();
            if (btn.Template.FindName("Shine", btn) is WpfShapes.Rectangle sh)
            {
                _shine = new LinearGradientBrush
                {
                    StartPoint = new System.Windows.Point(0, 0),
                    EndPoint = new System.Windows.Point(1, .4)
                };
                // Only the middle stop has alpha 71; the outer two are fully transparent, which
                // gives the band soft edges.
                for (var i = 0; i < 3; i++)
                    _shine.GradientStops.Add(new GradientStop(
                        Color.FromArgb((byte)(i == 1 ? 71 : 0), 255, 255, 255), -.6 + .2 * i));
                sh.Fill = _shine;
            }
        }
        // The halo is created once and attached to the logo element; SlowTick sets its values on
        // every tick.
        if (_halo == null)
        {
            _halo = new DropShadowEffect
            {
                Color = Palette.Util, ShadowDepth = 0, BlurRadius = 22, Opacity = .55,
            };
            F<FrameworkElement>("HeadHalo").Effect = _halo;
        }
        // Resumes the stopwatch rather than resetting it, so the phases continue.
        _loopClock.Start();
        // Ticked once immediately so the halo and dot have correct values before the first timer
        // interval passes.
        SlowTick();
        _slow.Start();
        // The first sweep follows 3 s after the window is shown; Sweep then changes the interval
        // to 5 s.
        _shineTimer.Interval = TimeSpan.FromSeconds(3);
        _shineTimer.Start();
        Blink();
    }

    private void StopLoops()
    {
        // _loops is cleared before Blink so Blink resets the dot to full opacity.
        if (!_loops) return;
        _loops = false;
        _slow.Stop();
        _shineTimer.Stop();
        _loopClock.Stop();
        // Removing the offset animations returns the stops to their off-button base offsets, so a
        // sweep cut short doesn't freeze on the button.
        if (_shine != null)
            foreach (var st in _shine.GradientStops)
                st.BeginAnimation(GradientStop.OffsetProperty, null);
        Blink();
    }

    /// <summary>
    /// Flips the state unconditionally; callers that must not collapse the panel check _more first,
    /// as ShowMore does.
    /// </summary>
    private void ToggleMore(bool save, bool animate = true)
    {
        _more = !_more;
        var panel = F<FrameworkElement>("MorePanel");
        panel.Visibility = _more ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
        // Assumes the XAML gives the chevron a RotateTransform; the cast fails otherwise.
        var ch = (RotateTransform)F<TextBlock>("MoreChevron").RenderTransform;
        var on = animate && Animate;
        // Passing null clears a running rotation, so the base angle set below shows at once when
        // animation is off.
        ch.BeginAnimation(RotateTransform.AngleProperty,
            on ? new DoubleAnimation(_more ? 180 : 0, TimeSpan.FromMilliseconds(200)) : null);
        // Sets the base value; with an animation attached the animated value is shown and then
        // held at the same final angle.
        ch.Angle = _more ? 180 : 0;
        // Only opening fades the panel in; closing collapses it at once.
        if (_more && on)
            panel.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
        // Opening from settings at startup and ShowMore pass false, so only a click writes the
        // state to disk.
        if (save)
        {
            _app.Settings.MoreOpen = _more;
            _app.Settings.Save();
        }
        // Если низ окна ушёл за рабочую область — поднять окно.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            // Runs at Loaded priority, after layout, so ActualHeight already includes the change.
            // E.g. work area bottom 1040, Top 600, height 500 gives Top = 540; the window is never
            // moved above the work area's top.
            var wa = SystemParameters.WorkArea;
            if (Top + ActualHeight > wa.Bottom)
                Top = Math.Max(wa.Top, wa.Bottom - ActualHeight);
        });
    }

    /// Раскрыть «Все настройки» без анимации и без сохранения.
    internal void ShowMore() { if (!_more) ToggleMore(false, false); }

    /// Список недавних подгрузится, пока окно открыто; при закрытом нет нужды читать с диска.
    public void RecentChanged() { if (IsVisible) RecentFill(false); }

    /// Чтение папки — на пуле; устаревший ответ отбрасывается по номеру запроса.
    public void RecentFill(bool wait)
    {
        // The folder is read once here and passed on, so the info text names the folder that was
        // actually scanned.
        var folder = _app.Settings.Folder;
        // Taken for both paths; a synchronous fill also invalidates any background scan still
        // running.
        var ticket = ++_recentTicket;
        if (wait)
        {
            // With wait true the scan, including thumbnail decoding, runs on the calling thread
            // and the list is shown before returning.
            var (top, all) = Scan(folder);
            ShowRecent(top, all, folder);
            return;
        }
        // The continuation runs on the thread pool, and only the UI update is sent to the
        // dispatcher.
        Task.Run(() => Scan(folder)).ContinueWith(t =>
        {
            // A faulted or cancelled scan is dropped silently and the previous list stays.
            if (t.Status != TaskStatus.RanToCompletion) return;
            Dispatcher.BeginInvoke(() =>
            {
                // The ticket is compared on the UI thread, where _recentTicket is changed, so a
                // newer request always wins over an older scan.
                if (ticket == _recentTicket) ShowRecent(t.Result.Top, t.Result.All, folder);
            });
        });
    }

    /// Пять свежих снимков папки с миниатюрами и общее число картинок в ней.
    private static (List<Recent> Top, int All) Scan(string folder)
    {
        var files = new List<FileInfo>();
        // A missing or unreadable folder is swallowed: the list ends up empty or with whatever was
        // enumerated before the error.
        try
        {
            // Extensions are lower-cased before the lookup, so ".PNG" matches too.
            foreach (var f in new DirectoryInfo(folder).EnumerateFiles())
                if (ImageExt.Contains(f.Extension.ToLowerInvariant())) files.Add(f);
        }
        catch { }
        var top = new List<Recent>();
        // Read once per scan and checked by full path for each tile.
        var marks = HdrMarks.All();
        // Newest first by last write time; taking up to five in that order gives the five most
        // recent.
        foreach (var f in files.OrderByDescending(x => x.LastWriteTimeUtc))
        {
            if (top.Count == 5) break;
            // A file whose thumbnail fails is skipped and the loop moves to the next one, so more
            // than five files may be opened.
            var bmp = Thumb(f.FullName);
            if (bmp != null) top.Add(new Recent(f.FullName, f.LastWriteTime, bmp, marks.Contains(f.FullName)));
        }
        // The count covers every matching file, including ones that failed to decode.
        return (top, files.Count);
    }

    /// <summary>
    /// One recent capture: path, local write time, frozen thumbnail, and whether HDR marks list it.
    /// </summary>
    private sealed record Recent(string Path, DateTime At, System.Windows.Media.Imaging.BitmapSource Bmp, bool Hdr);
    /// <summary>
    /// Compared against lower-cased extensions, so every entry must be lower case.
    /// </summary>
    private static readonly string[] ImageExt = { ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff" };

    /// Уменьшенный снимок с диска; файл при этом не запираем от записи и удаления.
    private static System.Windows.Media.Imaging.BitmapSource? Thumb(string path)
    {
        try
        {
            // The share flags let the capture code or the user write to, rename or delete the file
            // while it is being read.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            bmp.BeginInit();
            // OnLoad decodes the whole image during EndInit, so the stream can be disposed when
            // the using block ends.
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            // Only the width is given, so the decoder keeps the aspect ratio and the height
            // follows.
            bmp.DecodePixelWidth = 360;
            bmp.StreamSource = fs;
            bmp.EndInit();
            // Freezing lets a bitmap made on a pool thread be used by the UI thread.
            bmp.Freeze();
            return bmp;
        }
        catch { return null; }
    }

    private void ShowRecent(List<Recent> list, int count, string folder)
    {
        // The grid is rebuilt on every call; old tiles and their handlers go away with Clear.
        var grid = F<System.Windows.Controls.Primitives.UniformGrid>("Recent");
        grid.Children.Clear();
        // The empty-state hint shows only when no thumbnail could be made, even if image files
        // exist.
        F<FrameworkElement>("RecentEmpty").Visibility = list.Count == 0
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // Five cells are always added; empty Borders fill the rest so the tiles keep the same
        // width with fewer captures.
        for (var i = 0; i < 5; i++)
            grid.Children.Add(i < list.Count ? Tile(list[i]) : new Border());
        var info = F<TextBlock>("RecentInfo");
        // The count and its word appear only for a non-empty folder, e.g. 21 gives "21 файл" and
        // 24 gives "24 файла".
        info.Text = "папка " + Friendly(folder)
            + (count > 0 ? $" · {count} {Plural(count, "файл", "файла", "файлов")}" : "");
        info.ToolTip = "Открыть папку снимков: " + folder;
    }

    /// Системная папка словом, а не обрезком пути: на русской Windows «Изображения»
    /// и «Рабочий стол» на деле «Pictures» и «Desktop». Хвост показывает полный
    /// относительный путь, включая подпапки.
    internal static string Friendly(string folder)
    {
        // Trailing backslashes are trimmed first so "…\Pictures\" matches the same entry as
        // "…\Pictures".
        var trimmed = folder.TrimEnd('\\');
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        foreach (var (actual, shown) in new[] {
            (Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Изображения"),
            (Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Рабочий стол"),
            (Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Документы"),
            (Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Видео"),
            (Path.Combine(profile, "Downloads"), "Загрузки") })
        {
            // A special folder that resolves to an empty path is skipped, so it can't match every
            // folder.
            if (string.IsNullOrEmpty(actual)) continue;
            if (trimmed.Equals(actual, StringComparison.OrdinalIgnoreCase)) return shown;
            // The added backslash stops "Pictures2" from matching "Pictures"; e.g.
            // "…\Pictures\Shots" becomes "Изображения\Shots".
            if (trimmed.StartsWith(actual + "\\", StringComparison.OrdinalIgnoreCase))
                return shown + trimmed[actual.Length..];
        }
        // Для прочих — родитель\папка: «Captures\Скриншоты», не только листок.
        var parent = Path.GetFileName(Path.GetDirectoryName(trimmed) ?? "");
        // E.g. "D:\Captures\Shots" gives "Captures\Shots"; "D:\Shots" has no named parent and is
        // returned whole.
        return parent.Length > 0 ? parent + "\\" + Path.GetFileName(trimmed) : trimmed;
    }

    /// Русское множественное число: 1 файл, 2 файла, 5 файлов.
    private static string Plural(int n, string one, string few, string many)
    {
        // Decided by the last digit and the last two digits: 1 and 21 give one, 11 and 13 give
        // many, 3 and 22 give few, 0 and 112 give many.
        var d = n % 10;
        var dd = n % 100;
        // 11 is excluded here and falls to the next check, where its last digit 1 is below 2.
        if (d == 1 && dd != 11) return one;
        // 12–14 are caught by the last-two-digits range even though their last digit is 2–4.
        if (d < 2 || d > 4 || dd >= 12 && dd <= 14) return many;
        return few;
    }

    /// Плитка недавнего снимка: время или дата, метка HDR, подъём при наведении.
    private FrameworkElement Tile(Recent r)
    {
        // The label compares local dates, matching the local write time stored in Recent.
        var now = DateTime.Now;
        var ext = Path.GetExtension(r.Path).TrimStart('.').ToUpperInvariant();
        // Short extensions are shown as full format names, so "photo.jpg" is labelled JPEG.
        var fmt = ext switch { "JPG" => "JPEG", "TIF" => "TIFF", _ => ext };
        // Today gives the time and format, yesterday gives a word, and older files give day and
        // month only.
        var label = r.At.Date == now.Date ? r.At.ToString("HH:mm") + " · " + fmt
            : r.At.Date == now.Date.AddDays(-1) ? "вчера" : r.At.ToString("dd.MM");
        var inner = new Grid();
        // Label strip along the bottom with a gradient that darkens downwards, so white text stays
        // readable on light images.
        inner.Children.Add(new Border
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Padding = new Thickness(7, 14, 7, 5),
            CornerRadius = new CornerRadius(0, 0, 7, 7),
            Background = new LinearGradientBrush(
                Color.FromArgb(0, 0, 0, 0), Color.FromArgb(191, 0, 0, 0), 90),
            Child = new TextBlock
            {
                Text = label, FontSize = 10, FontWeight = FontWeights.Medium,
                Foreground = System.Windows.Media.Brushes.White,
            },
        });
        // The HDR badge is added only for files that HDR marks list.
        if (r.Hdr)
            inner.Children.Add(new Border
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 5, 5, 0),
                Padding = new Thickness(6, 2, 6, 2),
                CornerRadius = new CornerRadius(8.5),
                BorderThickness = new Thickness(1),
                Background = new SolidColorBrush(Color.FromArgb(191, 14, 102, 100)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(128, 53, 184, 180)),
                Child = new TextBlock
                {
                    Text = "HDR", FontSize = 9, FontWeight = FontWeights.ExtraBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(223, 247, 246)),
                },
                ToolTip = "Снято с HDR-экрана",
            });
        // Same scale-then-translate order as the window; the centre origin makes the hover lift
        // grow from the middle.
        var move = new TranslateTransform();
        var grow = new ScaleTransform(1, 1);
        var tr = new TransformGroup();
        tr.Children.Add(grow);
        tr.Children.Add(move);
        // The shadow is there from the start at opacity 0, so hover only animates its opacity.
        var shade = new DropShadowEffect { BlurRadius = 20, ShadowDepth = 8, Direction = 270, Opacity = 0 };
        var tile = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = Palette.Brush(Palette.Line),
            Background = new ImageBrush(r.Bmp) { Stretch = Stretch.UniformToFill },
            Child = inner,
            Cursor = System.Windows.Input.Cursors.Hand,
            Margin = new Thickness(4, 0, 4, 0),
            RenderTransformOrigin = new System.Windows.Point(.5, .5),
            RenderTransform = tr,
            Effect = shade,
            ToolTip = Path.GetFileName(r.Path),
        };
        // High-quality scaling, since the 360 px thumbnail is scaled to fill the tile.
        RenderOptions.SetBitmapScalingMode(tile, BitmapScalingMode.HighQuality);

        void Hover(bool on)
        {
            var t = TimeSpan.FromMilliseconds(200);
            // The border colour changes even when animations are off; only the motion below
            // depends on Animate.
            tile.BorderBrush = on ? new SolidColorBrush(Color.FromRgb(58, 69, 75)) : Palette.Brush(Palette.Line);
            // Each animation starts from the current value, so leaving in mid-lift reverses
            // smoothly.
            if (!Animate) return;
            move.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(on ? -2 : 0, t));
            grow.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(on ? 1.03 : 1, t));
            grow.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(on ? 1.03 : 1, t));
            shade.BeginAnimation(DropShadowEffect.OpacityProperty, new DoubleAnimation(on ? .45 : 0, t));
        }
        tile.MouseEnter += (_, _) => Hover(true);
        tile.MouseLeave += (_, _) => Hover(false);
        // Clicking a tile opens the viewer on that file with false as the second argument, unlike
        // the Ctrl+O and button calls.
        tile.MouseLeftButtonUp += (_, _) => _app.OpenViewer(r.Path, false);
        return tile;
    }

    private void StartRecording(WpfButton b)
    {
        // Ends a recording on another button first, so at most one button is ever in recording
        // state.
        StopRecording(null);                            // На всякий — вторая не стартует.
        _recording = b;
        // The Tag marks the button as recording, and its content is replaced by the prompt until
        // StopRecording ends the recording.
        b.Tag = "rec";
        b.Content = "Нажмите сочетание…";
        // The controller's hotkeys are paused for the duration of the recording.
        _app.PauseHotkeys();
    }
}
