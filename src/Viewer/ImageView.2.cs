/*
 * Draws one LoadedImage inside a WPF element and lets the mouse zoom, pan and page through images.
 * Its state is the image, a rotation in degrees, a zoom in image pixels per physical pixel, a Fit
 * flag, and the offset of the image centre from the canvas centre in device-independent units.
 * ViewRules computes the fit zoom, zoom limits, rotation and offset limits. Each public change
 * ends in Clamp or SetFit plus a repaint and raises ViewChanged, while dragging only repaints.
 * OnRender snaps the image rectangle to physical pixels and draws it over the shared checkerboard
 * when the image has alpha.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Zahvat.Viewer;

/// <summary>Холст просмотра: подгонка, приближение, перетаскивание, шашечница прозрачности.</summary>
sealed class ImageView : FrameworkElement
{
    LoadedImage? _img;
    public int Rotation { get; private set; }
    public bool Fit { get; private set; } = true;
    /// <summary>
    /// A value of 1 means one image pixel per physical pixel, because OnRender divides by Dpi; at
    /// 150% scaling, a zoom of 1 draws each pixel 0.667 units wide.
    /// </summary>
    double _zoom = 1;
    public double Zoom => _zoom;
    Vector _offset;              // смещение центра картинки от середины холста, DIU
    /// <summary>
    /// Holds the pointer position where the drag began and is null when no drag is active;
    /// _dragOffset keeps the _offset from that moment.
    /// </summary>
    Point? _dragFrom;
    Vector _dragOffset;
    public LoadedImage? Image => _img;

    public event Action? ViewChanged;
    public event Action<int>? NavigateRequested; // боковые кнопки мыши

    public ImageView()
    {
        ClipToBounds = true;
        Focusable = false;          // клавиши идут окну, не холсту
        Cursor = Cursors.Arrow;     // при перетаскивании — SizeAll
        // On resize, a fitted image is refitted; otherwise the offset is re-clamped to the new
        // size.
        SizeChanged += (_, _) => { if (Fit) SetFit(); else Clamp(); InvalidateVisual(); };
    }

    // шашечница прозрачности — одна на всех
    internal static readonly Brush Checker = MakeChecker();

    /// <summary>
    /// Builds one 16-unit tile of a dark base with lighter 8-unit squares in two opposite corners,
    /// tiled in absolute units and frozen so the single static brush can be shared.
    /// </summary>
    static Brush MakeChecker()
    {
        var g = new DrawingGroup();
        using (var dc = g.Open())
        {
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(0x2A, 0x30, 0x34)), null, new Rect(0, 0, 16, 16));
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(0x3A, 0x41, 0x46)), null, new Rect(0, 0, 8, 8));
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(0x3A, 0x41, 0x46)), null, new Rect(8, 8, 8, 8));
        }
        var db = new DrawingBrush(g) { TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 16, 16), ViewportUnits = BrushMappingMode.Absolute };
        db.Freeze();
        return db;
    }

    /// <summary>
    /// Only the horizontal scale is read, and it is used for both axes.
    /// </summary>
    double Dpi => VisualTreeHelper.GetDpi(this).DpiScaleX;

    /// <summary>
    /// Show resets rotation and offset and always returns to Fit; Clear leaves zoom and Fit as they
    /// were.
    /// </summary>
    public void Show(LoadedImage img) { _img = img; Rotation = 0; _offset = default; SetFit(); InvalidateVisual(); }
    public void Clear() { _img = null; InvalidateVisual(); ViewChanged?.Invoke(); }

    /// <summary>Размер картинки после поворота на 90°/270° — зум считается от него.</summary>
    (double W, double H) Rotated => _img is null ? (0, 0)
        : Rotation % 180 == 90 ? (_img.Height, _img.Width) : (_img.Width, _img.Height);

    // расчёты — в ViewRules; здесь — только вызовы
    public void SetFit()
    {
        // Before layout ActualWidth is 0, so the zoom is left unchanged; Fit stays true, and the
        // SizeChanged handler refits once the size is known. FitZoom is given the canvas in
        // physical pixels to match the unit of _zoom.
        Fit = true; _offset = default;
        if (_img is not null && ActualWidth > 0)
            _zoom = ViewRules.FitZoom(_img.Width, _img.Height, Rotation, ActualWidth * Dpi, ActualHeight * Dpi);
        Scaling(); InvalidateVisual(); ViewChanged?.Invoke();
    }

    /// <summary>at — точка под курсором, её оставляем на месте.</summary>
    public void SetZoom(double zoom, Point? at = null)
    {
        if (_img is null) return;
        // The zoom is clamped first, so the anchor maths below uses the zoom that will actually
        // apply.
        zoom = ViewRules.ClampZoom(zoom);
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        var anchor = at ?? center;
        var px = anchor - (center + _offset);          // экранное положение точки под курсором от центра картинки
        // Scaling the anchor's distance from the image centre by the zoom ratio keeps the same
        // image point under the anchor. Example: with the image centred, the cursor 100 units
        // right and zoom going from 1 to 2, px = (100, 0) and the new offset = 100 − 200 = −100,
        // which puts that image point back under the cursor.
        _offset = anchor - center - px * (zoom / _zoom);
        _zoom = zoom; Fit = false;
        Clamp(); Scaling();
        InvalidateVisual(); ViewChanged?.Invoke();
    }

    public void Rotate(int deg)
    {
        if (_img is null) return;
        // When the image is not fitted, a quarter turn swaps the extents that Clamp checks, so the
        // offset is re-clamped.
        Rotation = ViewRules.NormalizeRotation(Rotation + deg);
        if (Fit) SetFit();
        else { Clamp(); InvalidateVisual(); ViewChanged?.Invoke(); }
    }

    /// <summary>
    /// Set on the element itself, so it governs the DrawImage call in OnRender.
    /// </summary>
    void Scaling()
        => RenderOptions.SetBitmapScalingMode(this, _zoom >= 1
            ? BitmapScalingMode.NearestNeighbor   // приближение — по пикселям без размытия
            : BitmapScalingMode.HighQuality);      // отдаление — фильтр, без лесенок

    void Clamp()
    {
        // Each axis is clamped against the rotated size in device-independent units, since _zoom /
        // Dpi converts image pixels to units.
        var (rw, rh) = Rotated;
        double scale = _zoom / Dpi;
        _offset = new Vector(
            ViewRules.ClampOffset(_offset.X, rw * scale, ActualWidth),
            ViewRules.ClampOffset(_offset.Y, rh * scale, ActualHeight));
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize)); // ловушка мыши на всю площадь
        if (_img is null) return;
        double scale = _zoom / Dpi; // экранных пикселей на пиксель картинки
        // The centre is rounded in physical pixels and converted back; for example, with Dpi 1.5,
        // 100.4 units becomes 150.6, rounds to 151, and gives 100.667.
        double cx = Math.Round((ActualWidth / 2 + _offset.X) * Dpi) / Dpi;
        double cy = Math.Round((ActualHeight / 2 + _offset.Y) * Dpi) / Dpi;

        dc.PushTransform(new TranslateTransform(cx, cy));
        // The translation is pushed before the rotation, so the image turns about its own centre,
        // which is the origin of rect.
        dc.PushTransform(new RotateTransform(Rotation));
        double w = _img.Width * scale, h = _img.Height * scale;
        // до физического пикселя — иначе фильтр и шашечница мажут по краям
        double left = Math.Round(-w / 2 * Dpi) / Dpi, top = Math.Round(-h / 2 * Dpi) / Dpi;
        var rect = new Rect(left, top, w, h);
        // The checkerboard fills the same rect, so it shows only through transparent pixels and
        // rotates with the image.
        if (_img.HasAlpha) dc.DrawRectangle(Checker, null, rect);
        dc.DrawImage(_img.Bitmap, rect);
        // Two pops for the two pushed transforms.
        dc.Pop(); dc.Pop();
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        if (_img is null) return;
        e.Handled = true;
        // Each 120-unit wheel notch multiplies the zoom by 1.2, anchored at the pointer; for
        // example, Delta 240 gives ×1.44 and −120 gives ÷1.2.
        SetZoom(_zoom * Math.Pow(1.2, e.Delta / 120.0), e.GetPosition(this));
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (_img is null) return;
        // The first click of the pair has already started a drag, and its button-up ended it, so
        // this branch only switches the zoom.
        if (e.ClickCount == 2)
        {
            // двойной щелчок: вписанная — в 100% под курсором, иначе обратно к вписыванию
            if (Fit && Math.Abs(_zoom - 1) > 0.001) SetZoom(1, e.GetPosition(this));
            else SetFit();
            e.Handled = true;
            return;
        }
        // Capturing the mouse keeps move and up events arriving while the pointer is outside the
        // element.
        _dragFrom = e.GetPosition(this);
        _dragOffset = _offset;
        CaptureMouse();
        Cursor = Cursors.SizeAll;
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_dragFrom is not { } from) return;
        // The offset is the start offset plus the total pointer travel, not an increment, so
        // clamping at an edge builds up no drift.
        _offset = _dragOffset + (e.GetPosition(this) - from);
        Clamp();
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (_dragFrom is null) return;
        _dragFrom = null;
        // ReleaseMouseCapture raises OnLostMouseCapture, which returns early because _dragFrom is
        // already null.
        ReleaseMouseCapture();
        Cursor = Cursors.Arrow;
    }

    // захват мыши отняли посреди перетаскивания (другое окно): перетаскивание кончается
    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        if (_dragFrom is null) return;
        _dragFrom = null;
        Cursor = Cursors.Arrow;
    }

    // боковые кнопки мыши листают список
    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        // Runs even with no image loaded; XButton1 asks for the previous item (−1) and XButton2
        // for the next (+1).
        if (e.ChangedButton == MouseButton.XButton1) { NavigateRequested?.Invoke(-1); e.Handled = true; }
        else if (e.ChangedButton == MouseButton.XButton2) { NavigateRequested?.Invoke(1); e.Handled = true; }
    }
}
