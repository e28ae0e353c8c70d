/*
 * Draws one LoadedImage centred in the element with zoom, pan and quarter-turn rotation, and turns
 * wheel, drag, double-click and side-button input into those changes. Zoom is stored in physical
 * pixels per image pixel and divided by the DPI scale to get layout units. The pan offset is in
 * layout units, measured from the element's centre. Fit mode re-fits on every resize and fitted
 * rotation; otherwise only the offset is clamped through ViewRules. Every method that changes the
 * view does nothing until Show has supplied an image.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Zahvat.Viewer;

internal sealed class ImageView : FrameworkElement, IViewSurface
{
    /// <summary>
    /// One frozen brush shared by all views, drawn under images that have transparency.
    /// </summary>
    internal static readonly Brush Checker = MakeChecker();

    private LoadedImage _img;
    private double _zoom = 1;
    /// <summary>
    /// Offset of the image centre from the element centre, in layout units.
    /// </summary>
    private Vector _offset;
    /// <summary>
    /// _dragFrom is non-null only during a left-button drag, and _dragOffset holds the offset at
    /// the moment the drag started.
    /// </summary>
    private Point? _dragFrom;
    private Vector _dragOffset;

    /// <summary>
    /// The 16×16 tile has two lighter 8×8 squares on its diagonal. Absolute viewport units keep
    /// each square 8 layout units wide, whatever size the image rectangle is.
    /// </summary>
    private static Brush MakeChecker()
    {
        // Шахматка прозрачности в тёмных нейтральных тонах.
        var g = new DrawingGroup();
        using (var dc = g.Open())
        {
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(0x2A, 0x30, 0x34)), null, new Rect(0, 0, 16, 16));
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(0x3A, 0x41, 0x46)), null, new Rect(0, 0, 8, 8));
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(0x3A, 0x41, 0x46)), null, new Rect(8, 8, 8, 8));
        }
        var b = new DrawingBrush(g) { TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 16, 16), ViewportUnits = BrushMappingMode.Absolute };
        b.Freeze();
        return b;
    }

    public int Rotation { get; private set; }
    public bool Fit { get; private set; } = true;
    public double Zoom => _zoom;
    public LoadedImage Image => _img;

    public event Action ViewChanged;
    public event Action<int> NavigateRequested;   // боковые кнопки мыши «назад/вперёд»

    public ImageView()
    {
        ClipToBounds = true;
        Focusable = false;
        Cursor = Cursors.Arrow;
        // On resize a fitted image is re-fitted, while a zoomed one keeps its zoom and only has
        // its offset clamped to the new size.
        SizeChanged += (s, e) => { if (Fit) SetFit(); else Clamp(); InvalidateVisual(); };
    }

    // Масштаб экрана: зум считается в физических пикселях.
    private double Dpi => VisualTreeHelper.GetDpi(this).DpiScaleX;

    // ------------------------------------------------------------------ состояние

    public void Show(LoadedImage img)
    {
        // Each new image starts unrotated, centred and fitted, and SetFit raises ViewChanged.
        _img = img;
        Rotation = 0;
        _offset = default;
        SetFit();
        InvalidateVisual();
    }

    public void Clear()
    {
        _img = null;
        InvalidateVisual();
        ViewChanged?.Invoke();
    }

    /// <summary>
    /// Rotation % 180 == 90 catches both 90 and 270, which swap the sides: 4000×3000 becomes
    /// 3000×4000.
    /// </summary>
    private (double, double) Rotated() => _img == null ? (0, 0)
        : Rotation % 180 == 90 ? ((double)_img.Height, (double)_img.Width) : ((double)_img.Width, (double)_img.Height);

    public void SetFit()
    {
        Fit = true; _offset = default;
        // Zoom is left unchanged until the element has been laid out. FitZoom receives the element
        // size in physical pixels.
        if (_img != null && ActualWidth > 0)
            _zoom = ViewRules.FitZoom(_img.Width, _img.Height, Rotation, ActualWidth * Dpi, ActualHeight * Dpi);
        Scaling();
        InvalidateVisual();
        ViewChanged?.Invoke();
    }

    /// <summary>
    /// Keeps the image point under at, or under the centre, fixed on screen. Going from zoom 1 to 2
    /// with the cursor 100 units right of centre and offset 0 gives img = 100 and a new offset of
    /// 100 − 200 = −100.
    /// </summary>
    public void SetZoom(double zoom, Point? at = null)
    {
        if (_img == null) return;
        zoom = ViewRules.ClampZoom(zoom);
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        var p = at ?? center;
        var img = (p - (center + _offset)) * (1 / _zoom);
        _offset = p - center - img * zoom;
        _zoom = zoom;
        Fit = false;
        Clamp();
        Scaling();
        InvalidateVisual();
        ViewChanged?.Invoke();
    }

    public void ToggleFit(Point? at = null)
    {
        if (_img == null) return;
        // When fitted at a zoom other than 1, it switches to 100% at the clicked point. Otherwise
        // it fits, including when the fit already equals 100%.
        if (Fit && Math.Abs(_zoom - 1) > 0.001) SetZoom(1, at); else SetFit();
    }

    public void Rotate(int deg)
    {
        if (_img == null) return;
        Rotation = ViewRules.NormalizeRotation(Rotation + deg);
        // A fitted image is re-fitted because the turned size fits differently. Otherwise the zoom
        // stays and only the offset is clamped.
        if (Fit) { SetFit(); return; }
        Clamp();
        InvalidateVisual();
        ViewChanged?.Invoke();
    }

    /// <summary>
    /// Nearest-neighbour scaling at 100% and above keeps enlarged pixels sharp, and Fant smooths
    /// downscaling.
    /// </summary>
    private void Scaling() => RenderOptions.SetBitmapScalingMode(this, _zoom >= 1 ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.Fant);

    private void Clamp()
    {
        var (rw, rh) = Rotated();
        // Converts the zoom to layout units so the rotated image size can be compared with
        // ActualWidth and ActualHeight.
        double z = _zoom / Dpi;
        _offset = new Vector(ViewRules.ClampOffset(_offset.X, rw * z, ActualWidth), ViewRules.ClampOffset(_offset.Y, rh * z, ActualHeight));
    }

    // ------------------------------------------------------------------ рисование

    protected override void OnRender(DrawingContext dc)
    {
        // A transparent fill over the whole area makes the empty background hit-testable, so mouse
        // events arrive outside the image too.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        if (_img == null) return;
        double z = _zoom / Dpi;
        // The centre and the corner are rounded to whole physical pixels, so at 100% each image
        // pixel lands on exactly one screen pixel.
        double cx = Math.Round((ActualWidth / 2 + _offset.X) * Dpi) / Dpi;
        double cy = Math.Round((ActualHeight / 2 + _offset.Y) * Dpi) / Dpi;
        // Translating before rotating makes the turn happen about the view centre, since the image
        // rectangle is centred on the origin.
        dc.PushTransform(new TranslateTransform(cx, cy));
        dc.PushTransform(new RotateTransform(Rotation));
        double w = _img.Width * z, h = _img.Height * z;
        double ox = Math.Round(-w / 2 * Dpi) / Dpi, oy = Math.Round(-h / 2 * Dpi) / Dpi;
        var rect = new Rect(ox, oy, w, h);
        if (_img.HasAlpha) dc.DrawRectangle(Checker, null, rect);
        dc.DrawImage(_img.Bitmap, rect);
        dc.Pop(); dc.Pop();
    }

    // ------------------------------------------------------------------ ввод

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        if (_img == null) return;
        e.Handled = true;
        // One notch (delta 120) multiplies the zoom by 1.2 and delta −240 divides it by 1.44,
        // always anchored at the cursor.
        SetZoom(_zoom * Math.Pow(1.2, e.Delta / 120.0), e.GetPosition(this));
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (_img == null) return;
        // A double-click toggles fit. A single press starts a drag and captures the mouse, so
        // moves and the release still arrive outside the element.
        if (e.ClickCount == 2) { ToggleFit(e.GetPosition(this)); e.Handled = true; return; }
        _dragFrom = e.GetPosition(this); _dragOffset = _offset;
        CaptureMouse(); Cursor = Cursors.SizeAll;
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_dragFrom is not { } start) return;
        // The offset is rebuilt from the start offset plus the total movement, not added up per
        // event, and is then clamped.
        _offset = _dragOffset + (e.GetPosition(this) - start);
        Clamp();
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (_dragFrom == null) return;
        _dragFrom = null; ReleaseMouseCapture(); Cursor = Cursors.Arrow;
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        // Clears the drag when capture is taken away without a button release. Capture is already
        // gone, so it is not released here.
        if (_dragFrom == null) return;
        _dragFrom = null; Cursor = Cursors.Arrow;
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        // XButton1 requests −1 and XButton2 requests +1.
        if (e.ChangedButton == MouseButton.XButton1) { NavigateRequested?.Invoke(-1); e.Handled = true; }
        else if (e.ChangedButton == MouseButton.XButton2) { NavigateRequested?.Invoke(+1); e.Handled = true; }
    }
}
