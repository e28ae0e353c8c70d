using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Zahvat.Capture;

namespace Zahvat;

/// <summary>Covers one monitor with its frozen shot, shown 1:1 in device pixels. The window is placed
/// over the exact monitor bounds once its HWND exists, and again whenever the DPI changes.</summary>
internal sealed class OverlayWindow : Window
{
    public readonly MonitorShot Shot;
    private readonly CaptureSession _session;
    private readonly OverlaySurface _surface;
    private readonly Canvas _layer = new();
    private FrameworkElement? _toolbar;

    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool SetWindowPos(nint h, nint after, int x, int y, int cx, int cy, uint flags);
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint h);

    public bool IsClosing { get; private set; }

    public OverlayWindow(CaptureSession session, MonitorShot shot)
    {
        _session = session;
        Shot = shot;
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false;
        Topmost = true; Background = System.Windows.Media.Brushes.Black;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = shot.X; Top = shot.Y; Width = 100; Height = 100; // real size after we know our HWND
        UseLayoutRounding = true; SnapsToDevicePixels = true;
        FontFamily = FontStore.Manrope;

        var image = BitmapSource.Create(shot.Width, shot.Height, 96, 96,
            System.Windows.Media.PixelFormats.Bgra32, null, shot.Bgra, shot.Width * 4);
        image.Freeze();
        _surface = new OverlaySurface(session, shot, image);
        var grid = new Grid();
        grid.Children.Add(_surface);
        grid.Children.Add(_layer);
        Content = grid;

        SourceInitialized += (_, _) => PlaceExactly();
        // Deferred so placement runs after WPF has handled the DPI change, and our exact bounds
        // are applied last.
        DpiChanged += (_, _) => Dispatcher.BeginInvoke(PlaceExactly); // live plug/unplug

        MouseMove += (_, _) => { _session.OnMove(); Cursor = _session.CursorFor(); };
        MouseLeftButtonDown += (_, e) =>
        {
            // clicks on the floating toolbar belong to its buttons, not to the selection
            if (IsOnToolbar(e)) { return; }
            // Capture keeps moves and the button-up arriving while the drag leaves the window.
            CaptureMouse(); _session.OnDown(e.ClickCount); e.Handled = true;
        };
        MouseLeftButtonUp += (_, e) =>
        {
            // Capture is released before the toolbar check, so it is never left held when the
            // button is released over the toolbar.
            if (IsMouseCaptured) { ReleaseMouseCapture(); }
            if (IsOnToolbar(e)) { return; }
            _session.OnUp(); Cursor = _session.CursorFor();
        };
        MouseRightButtonUp += (_, _) => _session.OnRightClick();
        PreviewKeyDown += (_, e) => _session.OnKey(e);
        Deactivated += (_, _) => _session.OnDeactivated(this); // foreign window stole focus
        Closed += (_, _) => { IsClosing = true; _session.OnWindowClosed(); };
    }

    /// <summary>Marks the window as closing unless the close was cancelled.</summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        base.OnClosing(e);
        // Runs after base handlers, so a close they cancel is never marked.
        if (!e.Cancel) { IsClosing = true; }
    }

    private bool IsOnToolbar(MouseEventArgs e) => _toolbar is { IsVisible: true } && _toolbar.IsMouseOver;

    private void PlaceExactly()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        // HWND_TOPMOST with SWP_SHOWWINDOW, sized in device pixels so WPF's DIP scaling cannot
        // round the bounds off the monitor.
        SetWindowPos(hwnd, (nint)(-1), Shot.X, Shot.Y, Shot.Width, Shot.Height, 0x40);
    }

    /// <summary>Forces this window to the foreground, then activates and focuses it so keyboard
    /// input works immediately.</summary>
    public void Grab()
    {
        Native.ForceForeground(new WindowInteropHelper(this).Handle);
        Activate(); Focus();
        System.Windows.Input.Keyboard.Focus(this);
    }

    /// <summary>Repaint the background, then overlay the toolbar (if the selection ends on this monitor).</summary>
    public void Redraw()
    {
        _surface.InvalidateVisual();
        UpdateToolbar();
    }

    private void UpdateToolbar()
    {
        // The toolbar floats outside the selection: 8px below its bottom edge, right-aligned to its
        // right edge, flipped above when it won't fit below; finally clamped inside the monitor.
        var h = _session.Highlight;
        bool show = _session is { InRefine: true } && !h.IsEmpty;
        // The last row inside the selection: Y=100 with Height=50 gives by=149.
        int cx = h.X + h.Width / 2, by = h.Y + h.Height - 1;   // bottom centre pixel of selection
        if (show && !Shot.Contains(Math.Clamp(cx, Shot.X, Shot.X + Shot.Width - 1), by)) { show = false; }
        // Only the overlay whose monitor holds the bottom-centre pixel shows the toolbar, so a
        // selection spanning monitors gets one toolbar.
        if (show && !Shot.Contains(cx, by)) { show = false; }  // not on this monitor -> another overlay gets it
        if (!show)
        {
            if (_toolbar is not null) { _toolbar.Visibility = Visibility.Collapsed; }
            return;
        }
        if (_toolbar is null)
        {
            _toolbar = Toolbar.Build(a => _session.Act(a));
            _layer.Children.Add(_toolbar);
        }
        _toolbar.Visibility = Visibility.Visible;
        // Infinite space gives the toolbar's natural size for DesiredSize.
        _toolbar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double scale = System.Windows.Media.VisualTreeHelper.GetDpi(this).DpiScaleX;
        var sz = _toolbar.DesiredSize;
        // Monitor size in DIPs. At scale 1.5 a 3840-pixel-wide monitor gives W=2560.
        double W = Shot.Width / scale, H = Shot.Height / scale;
        // Order: right edge first, THEN flip (final clamp is the absolute safety net).
        double l = (h.X + h.Width - Shot.X) / scale - sz.Width;
        double t = (h.Y + h.Height - Shot.Y) / scale + 8;
        // Flip above when the toolbar would come within 4 DIPs of the bottom edge.
        if (t + sz.Height > H - 4) { t = (h.Y - Shot.Y) / scale - sz.Height - 8; }
        // Math.Max keeps the upper bound at least 4, so Math.Clamp never gets min > max and throw
        // when the toolbar is wider than the monitor. The toolbar then pins to the left margin.
        l = Math.Clamp(l, 4, Math.Max(4, W - sz.Width - 4));
        t = Math.Clamp(t, 4, Math.Max(4, H - sz.Height - 4));
        Canvas.SetLeft(_toolbar, l); Canvas.SetTop(_toolbar, t);
    }
}
