using System;
using System.Reflection;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Zahvat.Capture;

namespace Zahvat;

/// <summary>Окно во всю палитру: тёмную, как у редакторов.</summary>
sealed class MainWindow : Window
{
  readonly Controller _app;
  private readonly FrameworkElement _root;

  /// <summary>
  /// Names resolve in the XAML namescope of the loaded root, not of the window, so every lookup
  /// goes through _root.
  /// </summary>
  T F<T>(string name) where T : class => (T)(object)_root.FindName(name);

  public MainWindow(Controller app)
  {
    _app = app;
    // Внутрь XAML вложен ToolTip с `FindResource(typeof(ToolTip))` —
    // в своём пространстве ресурсов он его не находит и падает. Поэтому
    // окно разбираем здесь: оно наследует ресурсы приложения, где стиль
    // подсказок уже есть, а шрифт задаём у самого окна — подсказки берут
    // его с хозяина.
    Title = "Захват";
    WindowStyle = WindowStyle.None;
    // A transparent window needs WindowStyle.None; with any other style WPF throws when the window
    // is shown.
    AllowsTransparency = true;
    Background = Brushes.Transparent;
    ResizeMode = ResizeMode.NoResize;
    SizeToContent = SizeToContent.WidthAndHeight;
    WindowStartupLocation = WindowStartupLocation.CenterScreen;
    FontFamily = FontStore.Manrope;
    UseLayoutRounding = true;
    TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

    using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("ui.xaml")!)
      _root = (FrameworkElement)XamlReader.Load(s);
    Content = _root;

    // The ToolTip style is rebuilt on the loaded tree as a copy based on the application style,
    // with the font set in it, so tooltips keep the app look but use Manrope.
    if (_root.TryFindResource(typeof(ToolTip)) is Style tipStyle)
    {
      var mono = new Style(typeof(ToolTip), tipStyle);
      mono.Setters.Add(new Setter(FontFamilyProperty, FontStore.Manrope));
      _root.Resources[typeof(ToolTip)] = mono;
    }
    F<TextBlock>("HeadSign").FontFamily = FontStore.PlexMono;
    F<TextBlock>("FootSign").FontFamily = FontStore.PlexMono;

    F<FrameworkElement>("DragArea").MouseLeftButtonDown += (s, e) =>
    {
      // DragMove throws unless the left button is down at the moment of the call, hence the check.
      if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    };
    F<Button>("CloseBtn").Click += (s, e) => Hide();
    F<Button>("CaptureBtn").Click += (s, e) => _app.StartCapture(allowWindow: false, immediate: true);
    F<TextBlock>("UpdateLink").MouseLeftButtonUp += (s, e) => _app.OpenUpdate();

    Bind();

    PreviewKeyDown += OnRecordKey;
    PreviewKeyUp += OnRecordKey;
    Deactivated += (s, e) => StopRecording(null);

    // без рамки окошко раньше вставало без паузы; появляется плавно
    Opacity = 0;
    Loaded += (s, e) => BeginAnimation(OpacityProperty,
      new DoubleAnimation(1, TimeSpan.FromMilliseconds(180)));
  }

  // ---------- заполнение и связка ----------

  void Bind()
  {
    var st = _app.Settings;

    foreach (var (key, name) in new[] { ("png", "FmtPng"), ("jpg", "FmtJpg"),
                                        ("bmp", "FmtBmp"), ("tiff", "FmtTiff") })
    {
      var rb = F<RadioButton>(name);
      rb.IsChecked = st.Format == key;
      // Only Checked is handled; in a radio group the newly checked button alone writes the
      // format, so one click saves once.
      rb.Checked += (s, e) => { st.Format = key; Changed(); };
    }

    var quality = F<Slider>("Quality");
    quality.Value = st.JpegQuality;
    F<TextBlock>("QualityText").Text = st.JpegQuality.ToString();
    quality.ValueChanged += (s, e) =>
    {
      // The slider gives a double; the cast drops the fraction, for example 87.6 becomes 87.
      st.JpegQuality = (int)quality.Value;
      F<TextBlock>("QualityText").Text = st.JpegQuality.ToString();
      Changed();
    };

    F<Button>("FolderOpen").Click += (s, e) => _app.OpenFolder();
    F<Button>("FolderPick").Click += (s, e) => _app.PickFolder(this);

    Switch("SaveFile", () => st.SaveToFile, v => st.SaveToFile = v);
    Switch("CopyClip", () => st.CopyToClipboard, v => st.CopyToClipboard = v);
    Switch("Refine", () => st.Refine, v => st.Refine = v);
    Switch("ShowCursor", () => st.IncludeCursor, v => st.IncludeCursor = v);
    Switch("ShowToast", () => st.ShowToast, v => st.ShowToast = v);
    SwitchOrRevert("Autostart",
      () => Controller.IsAutostart() || st.RunAsAdmin,
      on =>
      {
        if (Controller.SetAutostart(on)) return true;
        Toast.Show(on ? "Автозапуск не включился" : "Автозапуск не выключился",
          "Windows не дала изменить список автозагрузки. Попробуйте ещё раз" +
          (on ? "." : " или выключите «Захват» в диспетчере задач на вкладке «Автозагрузка»."));
        return false;
      });
    SwitchOrRevert("RunAsAdmin", () => st.RunAsAdmin, on => _app.SetRunAsAdmin(on));

    F<Button>("ViewerOpen").Click += (s, e) => _app.OpenViewer();

    SwitchOrRevert("ImageAssoc", () => Viewer.FileAssoc.IsRegistered, on =>
    {
      if (on ? Viewer.FileAssoc.Register() : Viewer.FileAssoc.Unregister())
      {
        if (on) Viewer.FileAssoc.OpenDefaultsPage();
        return true;
      }
      Toast.Show(on ? "Не записалось" : "Не убралось",
        "Windows не дала изменить список программ для картинок. Попробуйте ещё раз.");
      return false;
    });
    F<Button>("AssocDefault").Click += (s, e) =>
      Viewer.FileAssoc.OpenDefaultsPage();

    F<ToggleButton>("HdrExact").IsChecked = st.Hdr == HdrMode.Exact;
    F<ToggleButton>("HdrCompress").IsChecked = st.Hdr == HdrMode.Compress;
    F<ToggleButton>("HdrExact").Checked += (s, e) => { st.Hdr = HdrMode.Exact; Changed(); };
    F<ToggleButton>("HdrCompress").Checked += (s, e) => { st.Hdr = HdrMode.Compress; Changed(); };

    foreach (var key in new[] { "KeyRegion", "KeyScreen", "KeyScroll" })
    {
      var b = F<Button>(key);
      b.Click += (s, e) => StartRecording(b);
    }

    F<Button>("KeyWarnFix").Click += (s, e) =>
    {
      // Failing to open the Settings page is ignored, so a missing handler cannot bring down the
      // window.
      try { Process.Start(new ProcessStartInfo("ms-settings:easeofaccess-keyboard")
        { UseShellExecute = true }); } catch { }
    };

    Refresh();
  }

  void Switch(string name, Func<bool> get, Action<bool> set) =>
    SwitchOrRevert(name, get, v => { set(v); return true; });

  void SwitchOrRevert(string name, Func<bool> get, Func<bool, bool> set)
  {
    var cb = F<CheckBox>(name);
    cb.IsChecked = get();
    // The guard stops re-entry: setting IsChecked back raises Checked or Unchecked again, and
    // without it a failed set would call set once more with the reverted value.
    bool back = false;
    void on(bool v)
    {
      if (back) return;
      // When set refuses, the box is flipped back so it keeps showing the real state, and nothing
      // is saved.
      if (set(v)) Changed();
      else { back = true; cb.IsChecked = !v; back = false; }
    }
    cb.Checked += (s, e) => on(true);
    cb.Unchecked += (s, e) => on(false);
  }

  void Changed()
  {
    _app.Settings.Save();
    Refresh();
  }

  public void Refresh()
  {
    var st = _app.Settings;

    var key = _app.License.Current?.Key;
    // The key is appended only when a license is present; with no license just the version number
    // is shown.
    F<TextBlock>("VersionText").Text = "1.0.1" +
      (key != null ? " · ключ " + Zahvat.Licensing.LicenseCore.ShortKey(key) : "");
    var up = _app.Update;
    var link = F<TextBlock>("UpdateLink");
    link.Visibility = up != null ? Visibility.Visible : Visibility.Collapsed;
    link.Text = up != null ? "Доступна версия " + up.Version + " — скачать" : "";

    // при запуске от имени администратора автозапуск принудительно включён
    var auto = F<CheckBox>("Autostart");
    auto.IsEnabled = !st.RunAsAdmin;
    auto.ToolTip = st.RunAsAdmin
      ? "С правами администратора «Захват» всегда запускается вместе с Windows." : null;

    F<FrameworkElement>("QualityRow").Visibility =
      st.Format == "jpg" ? Visibility.Visible : Visibility.Collapsed;
    F<FrameworkElement>("AssocDefaultRow").Visibility =
      Zahvat.Viewer.FileAssoc.IsRegistered ? Visibility.Visible : Visibility.Collapsed;

    F<TextBlock>("FolderText").Text = st.Folder;
    F<TextBlock>("FolderText").ToolTip = st.Folder;

    // Запись клавиш между касаниями окна ведёт само окно, а Refresh зовут и
    // фоновые события — его перерисовка затёрла бы надпись записи.
    if (_recording == null)
    {
      F<Button>("KeyRegion").Content = st.RegionKey.ToString();
      F<Button>("KeyScreen").Content = st.ScreenKey.ToString();
      F<Button>("KeyScroll").Content = st.ScrollKey.ToString();
    }

    string warn = null; bool fix = false;
    if (_app.FailedKeys.Count > 0)
      warn = "Не удалось занять: " + string.Join(", ", _app.FailedKeys) +
             ". Его держит другая программа — выберите другое сочетание.";
    else if (st.RegionKey.Key == 0x2C || st.ScreenKey.Key == 0x2C ||
             st.ScrollKey.Key == 0x2C)
      if (Hotkeys.WindowsOwnsPrintScreen())
        { warn = "Windows отдаёт PrtSc «Ножницам». Выключите в параметрах " +
                 "«Использовать клавишу Print Screen для запуска функции " +
                 "создания фрагментов экрана»."; fix = true; }
    F<Border>("KeyWarn").Visibility =
      warn != null ? Visibility.Visible : Visibility.Collapsed;
    F<TextBlock>("KeyWarnText").Text = warn ?? "";
    F<Button>("KeyWarnFix").Visibility =
      fix ? Visibility.Visible : Visibility.Collapsed;

    var list = F<StackPanel>("Screens");
    // The monitor list is built again from scratch on every Refresh, so monitors that were added
    // or removed show up.
    list.Children.Clear();
    var nits = DisplayInfo.SdrWhiteNits();
    var hdrOutputs = Capture.ScreenCapture.HdrOutputs();
    foreach (var m in Native.Monitors())
    {
      bool hdr = hdrOutputs.Contains(m.Name);
      var line = new Grid { Margin = new Thickness(0, 0, 0, 6) };
      line.Children.Add(new TextBlock
      {
        Text = $"{m.Name.Replace(@"\\.\", "")} · {m.Width} × {m.Height}" +
               (m.Primary ? " · основной" : ""),
        FontSize = 12.5, Foreground = Palette.Brush(Palette.Text),
      });
      line.Children.Add(new TextBlock
      {
        Text = hdr
          ? "HDR · белый " + (nits.TryGetValue(m.Name, out var n) ? $"{n:0} нит" : "не определён")
          : "SDR",
        FontSize = 12.5, FontWeight = FontWeights.SemiBold,
        HorizontalAlignment = HorizontalAlignment.Right,
        Foreground = Palette.Brush(hdr ? Palette.UtilLight : Palette.Muted)
      });
      list.Children.Add(line);
    }

    F<TextBlock>("HdrNote").Text = st.Hdr == HdrMode.Exact
      ? "Окна, браузер и документы — точно как на экране, без засветки. " +
        "Всё, что ярче белого (блики, небо, огонь в HDR-играх), становится белым."
      : "Окна, браузер и документы — точно как на экране, бит в бит. " +
        "В HDR-играх и видео самые яркие места плавно поджимаются под ваш монитор — " +
        "облака, огонь и блики сохраняют рисунок, а не сливаются в белое пятно.";
  }

  // ---------- запись клавиатурных сочетаний ----------

  Button _recording;

  void StartRecording(Button b)
  {
    // Closing any earlier recording first resumes hotkeys and restores its caption, so each Pause
    // is matched by exactly one Resume.
    StopRecording(null);     // если что-то уже шло — закрыть его без записи
    _recording = b;
    b.Tag = "rec";
    b.Content = "Нажмите сочетание…";
    // Сочетания гаснут на всё время записи, иначе нажатое тут же стартует
    // а не записывает.
    _app.PauseHotkeys();
  }

  void StopRecording(Hotkey k)
  {
    // Deactivation calls this on every focus loss, so it must do nothing when no recording is
    // under way.
    if (_recording == null) return;
    if (k != null)
    {
      switch (_recording.Name)
      {
        case "KeyRegion": _app.Settings.RegionKey = k; break;
        case "KeyScreen": _app.Settings.ScreenKey = k; break;
        case "KeyScroll": _app.Settings.ScrollKey = k; break;
      }
      // Saved directly instead of through Changed, because the Refresh below already redraws the
      // buttons once _recording is null.
      _app.Settings.Save();
    }
    _recording.Tag = null;
    _recording = null;
    // Hotkeys come back after the new binding is saved, so the resumed set can include the key
    // just recorded.
    _app.ResumeHotkeys();
    Refresh();
  }

  void OnRecordKey(object sender, KeyEventArgs e)
  {
    if (_recording == null) return;
    // With Alt held, WPF reports the key as Key.System and puts the real key in SystemKey, so
    // without this swap Alt+letter would record as System.
    var key = e.Key == Key.System ? e.SystemKey : e.Key;
    // PrtSc ловим на отпускании, остальные клавиши — на нажатии.
    bool up = e.RoutedEvent == Keyboard.PreviewKeyUpEvent;
    // Marked handled before any early return, so no key pressed during recording reaches the
    // window's controls, the Escape and Back keys included.
    e.Handled = true;

    // Print Screen is recorded on key-up and every other key on key-down, so each press is taken
    // exactly once; the opposite edge of the same press is swallowed here. Print Screen is taken
    // on release because its press often never reaches the window.
    if (key == Key.Snapshot ? !up : up) return;
    if (key == Key.Escape) { StopRecording(null); return; }            // отменить
    // Backspace and Delete save an empty Hotkey, which clears the binding instead of cancelling
    // the recording.
    if (key == Key.Back || key == Key.Delete) { StopRecording(new Hotkey()); return; }
    bool deadKey = key == Key.LeftShift || key == Key.RightShift ||
                   key == Key.LeftCtrl || key == Key.RightCtrl ||
                   key == Key.LeftAlt || key == Key.RightAlt ||
                   key == Key.LWin || key == Key.RWin;
    // A lone modifier does not finish recording; the loop waits for a real key and takes the
    // modifiers held with it.
    if (deadKey) return;

    // Modifier bits are Alt = 1, Ctrl = 2, Shift = 4, Win = 8, so Ctrl+Shift+S gives mods 6 with
    // the virtual key of S.
    int mods = 0;
    var held = Keyboard.Modifiers;
    if ((held & ModifierKeys.Alt) != 0) mods |= 1;
    if ((held & ModifierKeys.Control) != 0) mods |= 2;
    if ((held & ModifierKeys.Shift) != 0) mods |= 4;
    if ((held & ModifierKeys.Windows) != 0) mods |= 8;

    StopRecording(new Hotkey(KeyInterop.VirtualKeyFromKey(key), mods));
  }
}
