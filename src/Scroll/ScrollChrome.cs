/*
 * Shows the on-screen hint for a long capture: four click-through strip windows that frame the
 * region from outside, plus a small panel with Done and Cancel buttons and a status line. The
 * constructor builds every window off-screen, and Show must run before the other members, because
 * only then are the panel's real size and position known. SetHeight and SetPaused switch the
 * status text between progress and pause. Contains and Overlaps let the caller keep the panel out
 * of the way, Hide fades it out, and Close closes all five windows.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Zahvat.Capture;

namespace Zahvat.Scroll;

/// <summary>
/// Подсказка при снятии длинного снимка: тонкая обводка вокруг области и
/// маленькая панель рядом с кнопками «Готово» и «Отмена». Окна не забирают
/// фокус, а обводка пропускает мышь насквозь.
/// </summary>
internal sealed class ScrollChrome
{
    private readonly Int32Rect _r;
    private readonly Native.Monitor _m;
    private readonly Window _panel;
    private readonly TextBlock _count;
    private const int Edge = 3;
    /// <summary>
    /// Win32 extended-style values: -20 is the GWL_EXSTYLE index. The flags stop activation, keep
    /// the window off the task switcher, make it layered and, for the edges only, let mouse input
    /// pass through.
    /// </summary>
    private const int ExStyle = -20, NoActivate = 0x08000000, ToolWindow = 0x80, Transparent = 0x20, Layered = 0x80000;
    /// <summary>
    /// HWND_TOPMOST, so SetWindowPos keeps these windows above normal windows.
    /// </summary>
    private static readonly nint Topmost = new(-1);
    [DllImport("user32.dll")] private static extern int GetWindowLong(nint h, int i);
    [DllImport("user32.dll")] private static extern int SetWindowLong(nint h, int i, int v);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint h, nint after, int x, int y, int w, int hh, uint flags);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint h, out Native.RECT r);
    /// <summary>
    /// SWP_NOACTIVATE, SWP_NOSIZE and SWP_SHOWWINDOW.
    /// </summary>
    private const uint NoActivateSwp = 0x0010, NoSize = 0x0001, ShowWindow = 0x0040;

    public event Action? Done;
    public event Action? Cancel;
    public bool Overlaps { get; private set; }          // панель легла на рамку — на время снимка её прячем

    private readonly List<Window> _edges = new();

    /// <summary>
    /// Holds the last progress text so that SetPaused(false) can put it back after the pause label.
    /// </summary>
    private string _countText = "начинаю…";

    public ScrollChrome(Int32Rect r, Native.Monitor m)
    {
        _r = r; _m = m;
        _count = new TextBlock
        {
            Text = "начинаю…",
            FontSize = 12.5,
            Foreground = Palette.Brush(Palette.Muted),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 16, 0),
            MinWidth = 150,
        };
        // «Готово» — остановить и сохранить снятое, «Отмена» — остановить без сохранения.
        var done = new Button { Content = "Готово", ToolTip = "Остановить и сохранить снятое (Esc)" };
        var cancel = new Button { Content = "Отмена", ToolTip = "Остановить и ничего не сохранять", Margin = new Thickness(6, 0, 0, 0) };
        foreach (var b in new[] { done, cancel })
        {
            // Clicking a non-focusable button does not pull keyboard focus into the panel.
            b.Focusable = false;
            b.Cursor = Cursors.Hand;
            b.Padding = new Thickness(14, 5, 14, 6);
            b.FontSize = 12.5;
            b.FontWeight = FontWeights.SemiBold;
            // Only the Done button gets the filled primary look; Cancel gets a transparent fill
            // with an outline.
            b.Template = ButtonTemplate(b == done);
            b.Foreground = b == done ? Brushes.White : Palette.Brush(Color.FromRgb(0xC7, 0xCF, 0xD3));
        }
        done.Click += (_, _) => Done?.Invoke();
        cancel.Click += (_, _) => Cancel?.Invoke();
        var title = new TextBlock
        {
            Text = "С прокруткой",
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            Foreground = Palette.Brush(Palette.Text),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var card = new Border
        {
            Background = Palette.Brush(Palette.Card),
            BorderBrush = Palette.Brush(Palette.TealLight),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 8, 8, 8),
        };
        card.Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { title, _count, done, cancel } };
        _panel = Frameless(card);
        _panel.SizeToContent = SizeToContent.WidthAndHeight;
        _panel.FontFamily = FontStore.Manrope;

        // Обводка: по окну на каждый край.
        for (var i = 0; i < 4; i++)
            _edges.Add(Frameless(new Border { Background = Palette.Brush(Palette.TealLight) }, clickThrough: true));
    }

    /// <summary>Кнопка во вкусе окна: своим углом и заливкой — без привычного системе.</summary>
    private static ControlTemplate ButtonTemplate(bool primary)
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        border.SetValue(Border.BackgroundProperty, primary ? Palette.Brush(Palette.Teal) : Brushes.Transparent);
        border.SetValue(Border.BorderBrushProperty, primary ? Palette.Brush(Palette.Teal) : Palette.Brush(Palette.Line));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        // Binds the border's padding to the button's own Padding, so the Padding set in the
        // constructor spaces the content.
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        border.AppendChild(presenter);
        return new ControlTemplate(typeof(Button)) { VisualTree = border };
    }

    private static Window Frameless(UIElement content, bool clickThrough = false)
    {
        var w = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            Topmost = true,
            ShowInTaskbar = false,
            // Без активации: окно не забирает фокус.
            ShowActivated = false,
            ResizeMode = ResizeMode.NoResize,
            Content = content,
            Width = 10, Height = 10,
            Left = -32000, Top = -32000,
        };
        // The window handle exists only from SourceInitialized on. The extra styles are ORed onto
        // the current ones, not written over them.
        w.SourceInitialized += (_, _) =>
        {
            var h = new System.Windows.Interop.WindowInteropHelper(w).Handle;
            SetWindowLong(h, ExStyle, GetWindowLong(h, ExStyle) | NoActivate | ToolWindow | Layered
                | (clickThrough ? Transparent : 0));
        };
        return w;
    }

    public void Show()
    {
        _panel.Show();
        // The panel sizes to its content, so its real pixel size is read back from the system
        // after it is shown.
        var hwnd = new System.Windows.Interop.WindowInteropHelper(_panel).Handle;
        GetWindowRect(hwnd, out var pr);
        var pw = pr.Right - pr.Left;
        var ph = pr.Bottom - pr.Top;
        // Под нижним краем; не влезает — над верхним; вовсе ни туда — внутри рамки у нижнего края.
        var x = Math.Clamp(_r.X + (_r.Width - pw) / 2, _m.X + 8, Math.Max(_m.X + 8, _m.X + _m.Width - pw - 8));
        int y;
        // Below the region with a 10 px gap past the edge strip. If that would leave the monitor,
        // the panel goes above; failing that, it goes inside the region, 24 px above its bottom,
        // and Overlaps is set.
        if (_r.Y + _r.Height + Edge + 10 + ph <= _m.Y + _m.Height) y = _r.Y + _r.Height + Edge + 10;
        else if (_r.Y - Edge - 10 - ph >= _m.Y) y = _r.Y - Edge - 10 - ph;
        else { y = _r.Y + _r.Height - ph - 24; Overlaps = true; }
        // With NoSize, the zero width and height are ignored and only the position changes.
        SetWindowPos(hwnd, Topmost, x, y, 0, 0, NoActivateSwp | NoSize | ShowWindow);

        // Обводка — полосками снаружи рамки, чтобы не попасть в снимок.
        var s = Edge;       // верхняя и нижняя полоски заходят на углы
        // The top and bottom strips are widened by Edge on each side to fill the corners, while
        // the side strips span only the region's height. All four lie just outside the region.
        var segs = new[]
        {
            (_r.X - s, _r.Y - s, _r.Width + 2 * s, Edge),              // сверху
            (_r.X - s, _r.Y + _r.Height, _r.Width + 2 * s, Edge),      // снизу
            (_r.X - s, _r.Y, Edge, _r.Height),                         // слева
            (_r.X + _r.Width, _r.Y, Edge, _r.Height),                  // справа
        };
        for (var i = 0; i < 4; i++)
        {
            _edges[i].Show();
            var (x0, y0, w0, h0) = segs[i];
            SetWindowPos(new System.Windows.Interop.WindowInteropHelper(_edges[i]).Handle, Topmost,
                x0, y0, w0, h0, NoActivateSwp | ShowWindow);
        }
    }

    public void SetHeight(int px)
    {
        // With N0, a culture that groups with commas gives "12,345". The commas become spaces, for
        // example "снято 12 345 пикселей".
        _countText = $"снято {px:N0} пикселей в высоту".Replace(',', ' ');
        _count.Text = _countText;
    }

    public void SetPaused(bool paused)
    {
        // Leaving the pause restores the saved progress text and the muted colour.
        _count.Text = paused ? PausedText : _countText;
        _count.Foreground = Palette.Brush(paused ? Palette.TealLight : Palette.Muted);
    }

    /// <summary>Точка над панелью (с запасом в 12 пикселей).</summary>
    public bool Contains(int x, int y)
    {
        // If the panel's rectangle can't be read, the point counts as outside.
        if (!GetWindowRect(new System.Windows.Interop.WindowInteropHelper(_panel).Handle, out var pr))
            return false;
        // Half-open bounds, widened by 12 px on each side.
        return x >= pr.Left - 12 && x < pr.Right + 12 && y >= pr.Top - 12 && y < pr.Bottom + 12;
    }

    /// <summary>Прячем панель прозрачностью, окно при этом остаётся показанным.</summary>
    public void Hide(bool hidden) => _panel.Opacity = hidden ? 0 : 1;

    /// <summary>
    /// Closes the panel and all four edge windows, so nothing stays on screen.
    /// </summary>
    public void Close()
    {
        _panel.Close();
        foreach (var w in _edges) w.Close();
    }

    // Метка паузы.
    internal const string PausedText = "пауза: «Готово» — сохранить, курсор в рамку — дальше";
}
