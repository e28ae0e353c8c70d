/*
 * Hosts a screenshot editor. It loads its layout from an embedded XAML resource and binds it to an
 * EditorDoc through InitView, then wires window buttons, keyboard shortcuts and Ctrl+wheel zoom to
 * the document and its EditorCanvas. Typed text lives in a temporary TextBox over the canvas and
 * becomes a TextMark only when committed. Done, Copy and Save As export the document and pass the
 * image to the caller's OutputFn. A close with unsaved changes is held back by a confirmation
 * panel, and on close the chosen colors and thickness are written back to the prefs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using Zahvat.Capture;
// Окно редактора снимка. Готово выдаёт картинку выбранным действием и закрывает окно.

namespace Zahvat.Editor;

sealed class EditorWindow : Window
{
    // Инструмент и Name его кнопки в разметке.
    static readonly (Tool tool, string button)[] ToolButtons =
    {
        (Tool.Arrow, "ToolArrow"),
        (Tool.Line, "ToolLine"),
        (Tool.Pencil, "ToolPencil"),
        (Tool.Rect, "ToolRect"),
        (Tool.Ellipse, "ToolEllipse"),
        (Tool.Marker, "ToolMarker"),
        (Tool.Text, "ToolText"),
        (Tool.Step, "ToolStep"),
        (Tool.Blur, "ToolBlur"),
        (Tool.Fill, "ToolFill"),
        (Tool.Crop, "ToolCrop"),
        (Tool.Pick, "ToolPick"),
    };

    // Готовый вид, загруженный из editor.xaml.
    public readonly FrameworkElement View;
    readonly EditorDoc _doc;
    readonly EditorCanvas _canvas;
    readonly ColorBar _colors;
    readonly WidthBar _widths;
    readonly EditorPrefs _prefs;
    /// <summary>
    /// Returning false means the output did not happen; Deliver then keeps the window open and the
    /// document dirty.
    /// </summary>
    public delegate Task<bool> OutputFn(Image32 img, OutputAction action);
    readonly OutputFn _output;
    /// <summary>
    /// Holds the live text box above the drawing; positions on it are in WPF units, not image
    /// pixels.
    /// </summary>
    readonly Canvas _textLayer;
    readonly ScrollViewer _scroller;

    TextBox _typing;                             // незавершённый текст; не попадает в документ, пока не нажат Готово, Enter или клик вне поля
    /// <summary>
    /// Click point and text size in image pixels, as given by the canvas; both are copied into the
    /// TextMark on commit.
    /// </summary>
    Point _typingAt;
    double _typingSize;

    /// <summary>
    /// Lets OnClosing pass without the unsaved-changes check; set by Discard and by a successful
    /// delivery other than Copy.
    /// </summary>
    bool _closeConfirmed;
    /// <summary>
    /// Stops a second Deliver from starting while an output call is still awaited, for example a
    /// repeated Ctrl+S.
    /// </summary>
    bool _busy;

    /// <summary>
    /// Returns null for a name that is not in the view.
    /// </summary>
    T F<T>(string name) where T : class => (T)View.FindName(name);

    /// <summary>
    /// Order matters: View must be loaded before InitView and the lookups, and handlers are
    /// attached only after InitView has created the canvas, color bar and width bar.
    /// </summary>
    public EditorWindow(Image32 img, OutputFn output, EditorPrefs prefs = null)
    {
        _output = output;
        _prefs = prefs ?? new EditorPrefs();
        _doc = new EditorDoc(img);

        Title = "Захват — редактор";
        Background = Palette.Brush(Palette.Bg);
        FontFamily = FontStore.Manrope;
        UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

        // Системную полоску заголовка заменяет своя: тащат и двойным нажатием разворачивают её, с символами окна.
        WindowStyle = WindowStyle.SingleBorderWindow;
        // With Aero caption buttons off, MinBtn, MaxBtn and CloseBtn below take over minimizing,
        // maximizing and closing.
        WindowChrome.SetWindowChrome(this, new WindowChrome {
            CaptionHeight = 44, ResizeBorderThickness = new Thickness(6), GlassFrameThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0), UseAeroCaptionButtons = false,
        });
        // Any failure to get an icon is ignored; the window then keeps its default icon.
        // The bitmap is a copy, so the extracted icon is freed at once.
        try { using var ico = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath); Icon = Imaging.CreateBitmapSourceFromHIcon(ico.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()); } catch { }

        // If the resource is absent the stream is null and XamlReader.Load throws, so construction
        // fails.
        using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("editor.xaml"))
            View = (FrameworkElement)XamlReader.Load(s);
        Content = View;
        // The readonly fields are assigned through out parameters, which a constructor is allowed
        // to do.
        InitView(View, _doc, _prefs, out _canvas, out _colors, out _widths);
        _textLayer = F<Canvas>("TextLayer");
        _scroller = F<ScrollViewer>("Scroller");

        F<TextBlock>("VersionText").Text = "1.0.1";

        // Clicks inside the caption height go to the chrome for dragging, so these buttons are
        // made hit-testable to receive their clicks.
        foreach (var n in new[] { "MinBtn", "MaxBtn", "CloseBtn" })
            WindowChrome.SetIsHitTestVisibleInChrome(F<Button>(n), true);
        F<Button>("MinBtn").Click += (s, e) => WindowState = WindowState.Minimized;
        F<Button>("MaxBtn").Click += Maximize;
        F<Button>("CloseBtn").Click += (s, e) => Close();
        // В развёрнутом окне — отступ по краям, в обычном — без него.
        StateChanged += (s, e) => View.Margin = WindowState == WindowState.Maximized ? new Thickness(7) : new Thickness(0);

        // Pending text is committed first, so it is in the document before Undo or Redo changes
        // it.
        F<Button>("UndoBtn").Click += (s, e) => { CommitText(); _doc.Undo(); };
        F<Button>("RedoBtn").Click += (s, e) => { CommitText(); _doc.Redo(); };
        // Done, Copy and Save As differ only in the OutputAction passed to Deliver.
        F<Button>("DoneBtn").Click += async (s, e) => await Deliver(OutputAction.Default);
        F<Button>("CopyBtn").Click += async (s, e) => await Deliver(OutputAction.Copy);
        F<Button>("SaveAsBtn").Click += async (s, e) => await Deliver(OutputAction.SaveAs);
        // Stay only hides the panel; the document and window stay as they are.
        F<Button>("StayBtn").Click += (s, e) => F<Border>("ConfirmPanel").Visibility = Visibility.Collapsed;
        // The flag lets this second Close pass OnClosing without asking again.
        F<Button>("DiscardBtn").Click += (s, e) => { _closeConfirmed = true; Close(); };

        // Поле ввода должно быть того же цвета и размера, что выйдет в файл, поэтому шрифт — в выводимых пикселях.
        _canvas.TextRequested += StartText;
        // Смена цвета сразу красит набираемый текст.
        _colors.Changed += () => { if (_typing != null) _typing.Foreground = new SolidColorBrush(_canvas.Color); };
        // While typing, the open box is resized: font size is text size times zoom over DPI scale,
        // at least 8; e.g. size 30 at zoom 0.5 and scale 1.5 gives 30×0.5/1.5 = 10.
        _widths.Changed += () =>
        {
            if (_typing == null) return;
            _typingSize = _canvas.TextSize; // размер поля ввода и текста, который попадёт в снимок, всегда один
            _typing.FontSize = Math.Max(8, _typingSize * _canvas.Zoom / VisualTreeHelper.GetDpi(this).DpiScaleX);
        };
        // Any document change updates the size, zoom and undo/redo state in the status bar.
        _doc.Changed += Refresh;

        // A preview handler sees keys before focused controls do; OnKey itself steps aside while a
        // TextBox has focus.
        PreviewKeyDown += OnKey;
        // Hooked on the scroller so that Ctrl+wheel can zoom instead of scroll.
        _scroller.PreviewMouseWheel += OnWheel;
        Closing += OnClosing;
        // Что выбрано в цветовом баре — в настройки: следующий редактор стартует с ним.
        Closed += (s, e) =>
        {
            _prefs.Color = _colors.Current;
            _prefs.Quick = new List<int>(_colors.Quick);
            _prefs.Thickness = _widths.Value;
            // A failing Save is only logged, so it never stops the window from closing.
            try { _prefs.Save?.Invoke(_prefs); }
            catch (Exception ex) { App.Log("Редактор: цвета не сохранились — " + ex.Message); }
        };

        // Окно — по месту, где стоял курсор, а не в центр главного монитора.
        PlaceOnScreen(img);
        // Fitting waits for Loaded because the scroller's actual size is zero before layout.
        Loaded += (s, e) => { FitZoom(); Refresh(); Activate(); };
        // Fills the status text before the window is shown; the Loaded handler repeats this with
        // the fitted zoom.
        Refresh();
    }

    // Привязка готовой разметки к документу; окно для этого не нужно.
    public static void InitView(FrameworkElement view, EditorDoc doc, EditorPrefs prefs,
        out EditorCanvas canvas, out ColorBar colors, out WidthBar widths)
    {
        // Each lookup is cast to the expected control type, so an element of another type in the
        // XAML throws here.
        object F(string n) => view.FindName(n);

        if (prefs == null) prefs = new EditorPrefs();
        var c = new EditorCanvas(doc);
        canvas = c;
        ((Border)F("CanvasHost")).Child = c;
        ((TextBlock)F("HeadSign")).FontFamily = FontStore.PlexMono;
        ((TextBlock)F("FootSign")).FontFamily = FontStore.PlexMono;

        // A tool button starts checked only if it matches the canvas's current tool; checking it
        // sets tool, cursor and hint.
        foreach (var (t, n) in ToolButtons)
        {
            var b = (ToggleButton)F(n);
            b.IsChecked = c.Tool == t;
            b.Checked += (s, e) =>
            {
                // The pipette never becomes DrawTool, so leaving it can return to the last drawing
                // tool.
                if (t != Tool.Pick) c.DrawTool = t;
                c.Tool = t;
                c.Cursor = t == Tool.Text ? Cursors.IBeam : Cursors.Cross;
                Hint(view, t);
            };
        }

        var bar = new ColorBar(view, c, prefs);
        colors = bar;
        // Asking for the pipette just checks the Pick button, which runs the Checked handler
        // above.
        bar.PipetteRequested += () => ((ToggleButton)F("ToolPick")).IsChecked = true;
        // A picked color is set and remembered in the bar; a pipette pick also checks the last
        // drawing tool's button, switching away from Pick.
        c.ColorPicked += (col, byPipette) =>
        {
            bar.Set(col, remember: true);
            if (byPipette) ((ToggleButton)F(NameOf(c.DrawTool))).IsChecked = true;
        };

        var wbar = new WidthBar(view, c, prefs.Thickness);
        widths = wbar;
        // Color changes redraw the width bar's sample.
        bar.Changed += wbar.SyncSample;

        ToolbarWrap.Attach((Grid)F("ToolbarGrid"), (WrapPanel)F("ToolsLeft"), (StackPanel)F("ToolsRight"));

        Hint(view, c.Tool);
        UpdateStatus(view, doc, c);
    }

    /// <summary>
    /// SwatchNames labels the color at the same index, so both arrays must keep the same order and
    /// length of seven.
    /// </summary>
    public static readonly Color[] Swatches =
    {
        Color.FromRgb(229, 72, 77),   // красный
        Color.FromRgb(245, 197, 24),  // жёлтый
        Color.FromRgb(48, 164, 108),  // зелёный
        Color.FromRgb(53, 184, 180),  // бирюзовый
        Color.FromRgb(139, 124, 246), // фиолетовый
        Color.FromRgb(255, 255, 255), // белый
        Color.FromRgb(17, 20, 22),    // чёрный
    };
    public static readonly string[] SwatchNames = { "Красный", "Жёлтый", "Зелёный", "Бирюзовый", "Фиолетовый", "Белый", "Чёрный" };

    /// <summary>
    /// A tool missing from ToolButtons falls back to the arrow button.
    /// </summary>
    static string NameOf(Tool t) { foreach (var (tt, n) in ToolButtons) if (tt == t) return n; return "ToolArrow"; }

    /// <summary>
    /// Tools without their own text share the default hint about Shift and Alt.
    /// </summary>
    static void Hint(FrameworkElement view, Tool t)
    {
        ((TextBlock)view.FindName("HintText")).Text = t switch
        {
            Tool.Text => "Щёлкните, где начать текст. Enter — готово, Shift+Enter — новая строка",
            Tool.Step => "Щёлкните — появится следующий номер",
            Tool.Crop => "Выделите, что оставить. Отменить обрезку — Ctrl+Z",
            Tool.Blur => "Выделите, что спрятать: в файле там будут крупные блоки",
            Tool.Pencil => "Рисуйте, зажав кнопку мыши. Alt+щелчок — взять цвет со снимка",
            Tool.Pick => "Щёлкните по снимку — это станет цветом кисти. Esc — назад",
            _ => "Shift — ровно: линия по 45°, квадрат, круг. Alt+щелчок — цвет со снимка",
        };
    }

    /// <summary>
    /// A non-empty crop shows its size with the full size in brackets, otherwise the full size;
    /// zoom is a rounded percent, e.g. 0.667 shows 67 %.
    /// </summary>
    static void UpdateStatus(FrameworkElement view, EditorDoc doc, EditorCanvas c)
    {
        var crop = doc.Crop;
        ((TextBlock)view.FindName("SizeText")).Text = crop is { IsEmpty: false } r
            ? $"{r.Width} × {r.Height} (обрезано из {doc.Width} × {doc.Height})"
            : $"{doc.Width} × {doc.Height}";
        ((TextBlock)view.FindName("ZoomText")).Text = $"{Math.Round(c.Zoom * 100)} %";
        ((Button)view.FindName("UndoBtn")).IsEnabled = doc.CanUndo;
        ((Button)view.FindName("RedoBtn")).IsEnabled = doc.CanRedo;
    }

    void Refresh() => UpdateStatus(View, _doc, _canvas);

    /// <summary>
    /// Sizes the window from the image in WPF units plus 60 and 150, at least 1320×620 and at most
    /// 92 % of the work area, then centers it on the monitor under the cursor. E.g. a 2400×1200
    /// image at scale 1.5 gives 1660×950 before the cap.
    /// </summary>
    void PlaceOnScreen(Image32 img)
    {
        Native.GetCursorPos(out var p);
        // If no monitor is found at the cursor, the first one listed is used.
        var m = Native.MonitorAt(p.X, p.Y) ?? Native.Monitors()[0];
        // DPI comes from the main window, or a bare DrawingVisual when there is none.
        double dpi = VisualTreeHelper.GetDpi(Application.Current?.MainWindow as Visual ?? new DrawingVisual()).DpiScaleX;
        var wa = SystemParameters.WorkArea;
        double w = Math.Min(Math.Max(1320, img.Width / dpi + 60), wa.Width * 0.92);
        double h = Math.Min(Math.Max(620, img.Height / dpi + 150), wa.Height * 0.92);
        Width = w;
        Height = h;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Monitor bounds are in device pixels, so they are divided by the DPI scale before
        // centering.
        Left = m.X / dpi + (m.Width / dpi - w) / 2;
        Top = m.Y / dpi + (m.Height / dpi - h) / 2;
    }

    /// <summary>
    /// Chooses the largest zoom up to 1 that fits the image into the scroller less 30 units each
    /// way, in device pixels; e.g. 3000×1500 in a 1000×600 scroller at scale 1 gives min(970/3000,
    /// 570/1500) = 0.323. The floor of 50 keeps the zoom positive in a tiny scroller.
    /// </summary>
    void FitZoom()
    {
        double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        double vw = Math.Max(50, (_scroller.ActualWidth - 30) * dpi);
        double vh = Math.Max(50, (_scroller.ActualHeight - 30) * dpi);
        _canvas.SetZoom(Math.Min(1, Math.Min(vw / _doc.Width, vh / _doc.Height)));
        Refresh();
    }

    /// <summary>
    /// Only Ctrl+wheel zooms; 1.25 in and 0.8 out multiply to 1, so one step each way returns to
    /// the same zoom. Pending text is committed first because its box is placed for the old zoom.
    /// </summary>
    void OnWheel(object sender, MouseWheelEventArgs e)
    {
        if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
        e.Handled = true;
        CommitText();
        _canvas.SetZoom(_canvas.Zoom * (e.Delta > 0 ? 1.25 : 0.8));
        Refresh();
    }

    /// <summary>
    /// Commits any open text, then places a new box at the click point. pxPerWpf turns image pixels
    /// into WPF units, so the box's font and position match the text on the canvas, shifted 2 units
    /// up and left.
    /// </summary>
    void StartText(Point at, double size)
    {
        CommitText();
        double pxPerWpf = _canvas.Zoom / VisualTreeHelper.GetDpi(this).DpiScaleX;
        _typingAt = at;
        _typingSize = size;
        _typing = new TextBox
        {
            FontFamily = FontStore.Manrope, FontWeight = FontWeights.Bold,
            FontSize = Math.Max(8, size * pxPerWpf), Foreground = new SolidColorBrush(_canvas.Color),
            Background = Brushes.Transparent, CaretBrush = Palette.Brush(Palette.UtilLight),
            BorderBrush = Palette.Brush(Palette.UtilLight), BorderThickness = new Thickness(1),
            Padding = new Thickness(0), AcceptsReturn = true, MinWidth = 40, TextWrapping = TextWrapping.NoWrap,
        };
        Canvas.SetLeft(_typing, at.X * pxPerWpf - 2);
        Canvas.SetTop(_typing, at.Y * pxPerWpf - 2);
        _typing.PreviewKeyDown += (s, e) =>
        {
            if (e.Key == Key.Escape) { CancelText(); e.Handled = true; } // Esc отменяет ввод
            else if (e.Key == Key.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) { CommitText(); e.Handled = true; } // Shift+Enter — новая строка
        };
        // Focus loss commits, so clicking elsewhere keeps the text rather than dropping it.
        _typing.LostKeyboardFocus += (s, e) => CommitText();
        _textLayer.Children.Add(_typing);
        _typing.Focus();
        Keyboard.Focus(_typing);
    }

    void CommitText()
    {
        var t = _typing;
        if (t == null) return;
        // Cleared before removal: removing a focused box can raise LostKeyboardFocus, which
        // re-enters CommitText and then stops at the null check instead of adding a second mark.
        _typing = null;
        _textLayer.Children.Remove(t);
        // Trailing spaces and line breaks are dropped, and blank text adds nothing; the color is
        // read from the box, so a change made while typing is kept.
        string s = t.Text?.TrimEnd();
        if (!string.IsNullOrWhiteSpace(s))
            _doc.Add(new TextMark { Color = ((SolidColorBrush)t.Foreground).Color, At = _typingAt, Text = s, Size = _typingSize });
    }

    /// <summary>
    /// Removes the box without adding a mark; does nothing when no text is open.
    /// </summary>
    void CancelText()
    {
        var t = _typing;
        _typing = null;
        if (t != null) _textLayer.Children.Remove(t);
    }

    void OnKey(object sender, KeyEventArgs e)
    {
        // Keys go to any focused TextBox untouched, including the one being typed into.
        if (Keyboard.FocusedElement is TextBox) return;
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        // With Alt held WPF reports Key.System and puts the real key in SystemKey, so Alt
        // combinations match here too.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        // While the confirmation panel is shown, Enter or Esc only hide it, and other keys are
        // left unhandled.
        if (F<Border>("ConfirmPanel").Visibility == Visibility.Visible)
        {
            if (key == Key.Enter || key == Key.Escape) { F<Border>("ConfirmPanel").Visibility = Visibility.Collapsed; e.Handled = true; }
            return;
        }

        // Esc закрывает то, что открыто над рисованием: меню цвета, окно размера; потом — рисование, и только после этого всё окно.
        if (key == Key.Escape)
        {
            if (_colors.IsOpen) _colors.Close();
            else if (_widths.IsOpen) _widths.Close();
            else if (!_canvas.CancelDrag())
            {
                // Из пипетки — назад к инструменту рисования.
                if (_canvas.Tool == Tool.Pick) Pick(NameOf(_canvas.DrawTool));
                else Close();
            }
            e.Handled = true;
        }
        else if (ctrl)
        {
            // Ctrl+Shift+Z and Ctrl+Y redo, Ctrl+Shift+S saves as, Ctrl+0 fits and Ctrl+1 shows
            // actual pixels; unlisted keys return unhandled.
            switch (key)
            {
                case Key.Z: if (shift) _doc.Redo(); else _doc.Undo(); break;
                case Key.Y: _doc.Redo(); break;
                case Key.C: Deliver(OutputAction.Copy); break;
                case Key.S: if (shift) Deliver(OutputAction.SaveAs); else Deliver(OutputAction.Default); break;
                case Key.D0: case Key.NumPad0: FitZoom(); break;
                case Key.D1: case Key.NumPad1: _canvas.SetZoom(1); Refresh(); break;
                default: return;
            }
            e.Handled = true;
        }
        // Толщина цифрой 1…9.
        else if (key >= Key.D1 && key <= Key.D9) { _widths.Set((int)key - (int)Key.D0, true); e.Handled = true; }
        else if (key >= Key.NumPad1 && key <= Key.NumPad9) { _widths.Set((int)key - (int)Key.NumPad0, true); e.Handled = true; }
        else if (key == Key.OemOpenBrackets) { _widths.Step(-1); e.Handled = true; } // толщина шагом
        else if (key == Key.OemCloseBrackets) { _widths.Step(1); e.Handled = true; }
        else
        {
            // Letters check a tool button, whose Checked handler does the switch; plain C means
            // crop while Ctrl+C copies. Digits above set thickness as key minus zero, e.g. D3
            // gives 3.
            switch (key)
            {
                case Key.Enter: Deliver(OutputAction.Default); break;
                case Key.A: Pick("ToolArrow"); break;
                case Key.L: Pick("ToolLine"); break;
                case Key.P: Pick("ToolPencil"); break;
                case Key.I: Pick("ToolPick"); break;
                case Key.R: Pick("ToolRect"); break;
                case Key.O: Pick("ToolEllipse"); break;
                case Key.M: Pick("ToolMarker"); break;
                case Key.T: Pick("ToolText"); break;
                case Key.N: Pick("ToolStep"); break;
                case Key.B: Pick("ToolBlur"); break;
                case Key.F: Pick("ToolFill"); break;
                case Key.C: Pick("ToolCrop"); break;
                default: return;
            }
            e.Handled = true;
        }
    }

    /// <summary>
    /// Checking the button runs the Checked handler attached in InitView.
    /// </summary>
    void Pick(string name) => F<RadioButton>(name).IsChecked = true;

    /// <summary>
    /// Exports the document with any committed text and hands it to the output. On success the
    /// document is marked clean and, unless the action is Copy, the window closes without the
    /// prompt. An exception is logged and shown as a toast and the window stays open; _busy is
    /// reset in finally, early return included.
    /// </summary>
    async Task Deliver(OutputAction action)
    {
        if (_busy) return;
        CommitText();
        _busy = true;
        try
        {
            var img = _doc.Export();
            if (!await _output(img, action)) return; // выдача не состоялась — окно остаётся
            _doc.Dirty = false;
            if (action != OutputAction.Copy) { _closeConfirmed = true; Close(); }
        }
        catch (Exception ex)
        {
            App.Log("Редактор: не удалось выдать картинку — " + ex);
            var (title, text) = ErrorText.Join("Правка не сохранилась", ex);
            Toast.Show(title, text);
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Pending text is committed before Dirty is checked; a confirmed close or clean document
    /// passes, otherwise the close is cancelled and the panel opens with Stay focused.
    /// </summary>
    void OnClosing(object sender, CancelEventArgs e)
    {
        CommitText();
        if (_closeConfirmed || !_doc.Dirty) return;
        e.Cancel = true;
        F<Border>("ConfirmPanel").Visibility = Visibility.Visible;
        F<Button>("StayBtn").Focus();
    }

    /// <summary>
    /// Toggles between maximized and normal; StateChanged then adjusts the view margin.
    /// </summary>
    void Maximize(object s, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
}
