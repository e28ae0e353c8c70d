/*
 * After a capture this shows a borderless, click-through, topmost overlay across the monitor under
 * the selection's centre. It flashes white over the selection and, when the toast offers a
 * thumbnail on the primary monitor, flies a scaled copy of the image into that thumbnail. Play is
 * the entry point and falls back to revealing the toast at once when the effect can't run. Start
 * builds the scene once the window has loaded, and Finish closes the window when the storyboard
 * completes or a 1.5 s guard fires. The static _current holds the live effect so a new capture can
 * cancel it.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Monitor = Zahvat.Capture.Native.Monitor;

namespace Zahvat;

/// <summary>
/// Вспышка и полёт снимка после завершения выделения.
/// Короткая вспышка подтверждает завершение, затем снимок улетает в миниатюру тоста.
/// </summary>
internal sealed class ShotFx : Window
{
    /// <summary>
    /// Timings in milliseconds, all measured from storyboard start.
    /// </summary>
    public const int FlashUpMs = 30;
    public const int FlashMs = 120;
    /// <summary>
    /// The flight starts 13 ms after the flash has faded, at 133 ms.
    /// </summary>
    public const int FlyAtMs = FlashMs + 13;
    public const int FlyMs = 350;
    public const int OutMs = 104;
    /// <summary>
    /// The toast is revealed this long before the flight lands: 483 − 26 = 457 ms.
    /// </summary>
    public const int ToastLeadMs = 26;

    /// <summary>
    /// Win32 extended-style and SetWindowPos values used when the native window is created.
    /// </summary>
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x20;
    private const int WS_EX_TOOLWINDOW = 0x80;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private const int HWND_TOPMOST = -1;
    private const uint SWP_NOACTIVATE = 0x10;
    private const uint SWP_SHOWWINDOW = 0x40;

    [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
    private static extern int GetWindowLong(IntPtr hWnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
    private static extern int SetWindowLong(IntPtr hWnd, int index, int value);

    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);

    /// <summary>
    /// The effect on screen, if any. Finish and Closed clear it only while it still points to their
    /// own window.
    /// </summary>
    private static ShotFx? _current;
    /// <summary>По системным настройкам «Анимации окон».</summary>
    public static bool Enabled => SystemParameters.ClientAreaAnimation;

    public static void Play(Int32Rect r, Image32 img, Toast? toast)
    {
        // Ending the previous effect first also reveals that effect's toast through Finish.
        CancelNow();
        // The selection's centre picks the monitor. For example, rect (100,100,200,50) gives the
        // point (200,125).
        var m = Capture.Native.MonitorAt(r.X + r.Width / 2, r.Y + r.Height / 2);
        // When animations are off, no monitor is found, or either side is under 8 px, the toast is
        // shown with no effect.
        if (!Enabled || m == null || r.Width < 8 || r.Height < 8)
        {
            toast?.Reveal();
            return;
        }
        // If building or showing the window throws, the toast is still revealed so it is not left
        // hidden.
        try { _current = new ShotFx(r, m.Value, img, toast); _current.Show(); }
        catch (Exception ex)
        {
            App.Log("Вспышка снимка не показана: " + ex.Message);
            toast?.Reveal();
        }
    }

    /// <summary>Убрать вспышку, если она ещё висит. Вернёт false — анимации не было.</summary>
    public static bool CancelNow()
    {
        var c = _current;
        if (c == null) return false;
        c.Finish();
        return true;
    }

    private readonly Int32Rect _r;
    private readonly Monitor _m;
    private readonly Image32 _img;
    private readonly Canvas _canvas = new();
    private readonly DispatcherTimer _guard = new() { Interval = TimeSpan.FromMilliseconds(1500) };
    private Toast? _toast;
    private bool _done;

    private ShotFx(Int32Rect r, Monitor m, Image32 img, Toast? toast)
    {
        _r = r; _m = m; _img = img; _toast = toast;
        WindowStyle = WindowStyle.None; AllowsTransparency = true;
        Background = Brushes.Transparent; ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false; ShowActivated = false; Focusable = false;
        IsHitTestVisible = false; Topmost = true;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // The 100×100 size is only temporary. SetWindowPos in SourceInitialized stretches the
        // window over the whole monitor.
        Left = m.X; Top = m.Y; Width = 100; Height = 100;
        Content = _canvas;
        SourceInitialized += (_, _) =>
        {
            var h = new WindowInteropHelper(this).Handle;
            // These styles let mouse input pass through, keep focus where it was, and keep the
            // window out of Alt+Tab.
            SetWindowLong(h, GWL_EXSTYLE, GetWindowLong(h, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
            SetWindowPos(h, new IntPtr(HWND_TOPMOST), m.X, m.Y, m.Width, m.Height, SWP_NOACTIVATE | SWP_SHOWWINDOW);
        };
        // Start is queued at Loaded priority rather than called inside the Loaded handler.
        Loaded += (_, _) => Dispatcher.BeginInvoke(new Action(Start), DispatcherPriority.Loaded);
        _guard.Tick += (_, _) => Finish();
        // The identity check stops an old window that closes late from clearing a newer effect.
        Closed += (_, _) => { _guard.Stop(); if (_current == this) _current = null; };
    }

    private void Start()
    {
        // CancelNow may have finished this window before the queued Start runs.
        if (_done) return;
        _guard.Start();
        // Divides device pixels into WPF units. At 150% scaling, 300 px becomes 200.
        double dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        // Выделение, обрезанное по границам монитора
        int x0 = Math.Max(_r.X, _m.X), y0 = Math.Max(_r.Y, _m.Y);
        int x1 = Math.Min(_r.X + _r.Width, _m.X + _m.Width), y1 = Math.Min(_r.Y + _r.Height, _m.Y + _m.Height);
        // Sizes are at least 1 so the rectangle stays valid even if clipping leaves no overlap.
        var sel = new Rect((x0 - _m.X) / dpi, (y0 - _m.Y) / dpi,
            Math.Max(1d, (x1 - x0) / dpi), Math.Max(1d, (y1 - y0) / dpi));
        // Fraction of the monitor the clipped selection covers. Above 0.6 the flash peaks at 0.4
        // opacity instead of 0.85.
        double cover = (double)(x1 - x0) * (y1 - y0) / ((double)_m.Width * _m.Height);
        Rect? fly = null;
        // A flight target is only used on the primary monitor and when the thumbnail has positive
        // width. It is converted to coordinates relative to the monitor.
        if (_toast != null && _m.Primary)
        {
            var place = _toast.ThumbOnScreen();
            if (place != null && place.Value.Width > 0)
                fly = new Rect((place.Value.X - _m.X) / dpi, (place.Value.Y - _m.Y) / dpi,
                    place.Value.Width / dpi, place.Value.Height / dpi);
        }
        // With no flight the toast appears right away and is cleared so Finish won't reveal it
        // again.
        if (fly == null) { _toast?.Reveal(); _toast = null; }
        var (sb, revealMs) = Scene(_canvas, sel, cover, fly, fly != null ? Preview(_img) : null);
        if (revealMs >= 0)
        {
            var rt = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(revealMs) };
            // The timer stops itself on its first tick, so the toast is revealed once, about 457
            // ms in.
            rt.Tick += (_, _) => { rt.Stop(); _toast?.Reveal(); _toast = null; };
            rt.Start();
        }
        sb.Completed += (_, _) => Finish();
        sb.Begin(_canvas);
    }

    /// <summary>Вспышка и полёт снимка. revealMs = -1 — полёта нет.</summary>
    internal static (Storyboard sb, int revealMs) Scene(Canvas canvas, Rect sel, double cover, Rect? target, BitmapSource? src)
    {
        var sb = new Storyboard(); var ease = new KeySpline(0.25, 0.1, 0.25, 1);
        // Discrete key frames jump to and hold a value. Spline key frames ease toward it along the
        // shared curve.
        static void Animate(DependencyObject o, string path, (int at, double v, bool discrete)[] keys, ref Storyboard storage, KeySpline ease)
        {
            var da = new DoubleAnimationUsingKeyFrames();
            foreach (var (at, v, discrete) in keys)
            {
                var t = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(at));
                da.KeyFrames.Add(discrete
                    ? new DiscreteDoubleKeyFrame(v, t)
                    : new SplineDoubleKeyFrame(v, t, ease));
            }
            Storyboard.SetTarget(da, o);
            Storyboard.SetTargetProperty(da, new PropertyPath(path));
            storage.Children.Add(da);
        }

        // Вспышка. Кадр снимка — ровно поверх себя: копия моргает «белый → исчезновение».
        var flash = new Rectangle { Width = sel.Width, Height = sel.Height, Fill = Brushes.White, Opacity = 0 };
        Canvas.SetLeft(flash, sel.X); Canvas.SetTop(flash, sel.Y);
        canvas.Children.Add(flash);
        double peak = cover > 0.6 ? 0.4 : 0.85;
        Animate(flash, nameof(Opacity), new[] { (0, 0d, true), (FlashUpMs, peak, false),
            (FlashMs, 0d, false) }, ref sb, ease);
        // Returns -1 so Start sets no reveal timer.
        if (target == null || src == null) return (sb, -1);

        var shot = new Border { Width = sel.Width, Height = sel.Height, Opacity = 0,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
            Background = new ImageBrush(src) { Stretch = Stretch.Fill },
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x99, 0xff, 0xff, 0xff)) };
        RenderOptions.SetBitmapScalingMode(shot, BitmapScalingMode.HighQuality);
        var tr = new TransformGroup();
        // The property paths below address index 0 as the scale and index 1 as the translation, so
        // this order must stay.
        tr.Children.Add(new ScaleTransform(1, 1)); tr.Children.Add(new TranslateTransform(0, 0));
        shot.RenderTransform = tr;
        Canvas.SetLeft(shot, sel.X); Canvas.SetTop(shot, sel.Y);
        canvas.Children.Add(shot);

        var b = target.Value;
        // Fits the shot inside the target and centres it. Scaling about the top-left corner and
        // then translating by dx, dy lands it there. For a 400×200 selection and a 100×100 target,
        // s = 0.25, the shot becomes 100×50, and dy adds 25 to centre it vertically.
        double s = Math.Min(b.Width / sel.Width, b.Height / sel.Height);
        double dx = b.X + (b.Width - sel.Width * s) / 2 - sel.X;
        double dy = b.Y + (b.Height - sel.Height * s) / 2 - sel.Y;
        int tg = FlyAtMs + FlyMs; // 483
        // The copy stays hidden during the flash and appears fully opaque at 133 ms. It holds
        // while flying and fades out over 104 ms after landing at 483 ms.
        Animate(shot, nameof(Opacity), new[] { (0, 0d, true), (FlyAtMs, 1d, true),
            (tg, 1d, true), (tg + OutMs, 0d, false) }, ref sb, ease);
        string p = "(UIElement.RenderTransform).(TransformGroup.Children)[0].";
        Animate(shot, p + "(ScaleTransform.ScaleX)", new[] { (0, 1d, true), (FlyAtMs, 1d, true),
            (tg, s, false) }, ref sb, ease);
        Animate(shot, p + "(ScaleTransform.ScaleY)", new[] { (0, 1d, true), (FlyAtMs, 1d, true),
            (tg, s, false) }, ref sb, ease);
        p = "(UIElement.RenderTransform).(TransformGroup.Children)[1].";
        Animate(shot, p + "(TranslateTransform.X)", new[] { (0, 0d, true), (FlyAtMs, 0d, true),
            (tg, dx, false) }, ref sb, ease);
        Animate(shot, p + "(TranslateTransform.Y)", new[] { (0, 0d, true), (FlyAtMs, 0d, true),
            (tg, dy, false) }, ref sb, ease);
        return (sb, tg - ToastLeadMs);
    }

    private void Finish()
    {
        // Guards against running twice when the storyboard, the guard timer and CancelNow all call
        // Finish.
        if (_done) return;
        _done = true;
        _toast?.Reveal(); _toast = null;
        if (_current == this) _current = null;
        // Errors from Close are ignored so the cleanup above always counts as done.
        try { Close(); } catch { }
    }

    private static BitmapSource Preview(Image32 img)
    {
        // Picks a step so the longest side is at most 1920. A 3840-wide image gets step 2, and a
        // 4000-wide image gets step 3.
        int step = Math.Max(1, (int)Math.Ceiling(Math.Max(img.Width, img.Height) / 1920.0));
        if (step == 1) return Output.ToBitmap(img);
        int pw = Math.Max(1, img.Width / step), ph = Math.Max(1, img.Height / step);
        var small = new Image32 { Width = pw, Height = ph, Bgra = new byte[pw * ph * 4] };
        for (int y = 0; y < ph; y++)
            for (int x = 0; x < pw; x++)
                Buffer.BlockCopy(img.Bgra, (y * step * img.Width + x * step) * 4, small.Bgra, (y * pw + x) * 4, 4);
        return Output.ToBitmap(small);
    }
}
