using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Zahvat.Editor;

/// <summary>Editor viewport: the document plus shape previews; converts mouse into image coordinates.
/// MeasureOverride reports the zoomed size.</summary>
internal sealed class EditorCanvas : FrameworkElement
{
    /// <summary>
    /// The canvas subscribes to Doc.Changed, so the document outlives no canvas state: every change
    /// drops the cached pixel buffer.
    /// </summary>
    public readonly EditorDoc Doc;

    private Tool _tool;
    public Tool Tool
    {
        get => _tool;
        set
        {
            _tool = value;
            // The loupe belongs to the picker; drop its position on a tool switch.
            _hover = null;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// The canvas never reads this; it only holds the draw tool for whoever switches back from the
    /// picker.
    /// </summary>
    public Tool DrawTool; // remembered draw tool; picker and its Esc return to it
    public Color Color = Color.FromRgb(229, 72, 77);
    public int Thickness = 4;

    private Point? _start;
    private Point _now;
    private Mark? _preview;
    private PencilMark? _pencil;
    private Int32Rect? _cropPreview;
    /// <summary>
    /// Composed Bgra32 copy of the document for the eyedropper and loupe; built lazily and
    /// discarded on every Doc.Changed, so sampling after an edit recomposes once.
    /// </summary>
    private byte[]? _pixels;

    private const int LoupeCells = 11;
    private const int LoupeCell = 8;

    /// <summary>Loupe position under the pointer, in image pixels (cleared on tool switch and when the pointer leaves the canvas).</summary>
    private Point? _hover;
    public Point? Hover { get => _hover; set { _hover = value; InvalidateVisual(); } }

    public double Zoom { get; private set; } = 1;
    public event Action<Point, double>? TextRequested; // canvas position in image pixels, text size
    public event Action<Color, bool>? ColorPicked;     // sampled color; true = pick mode (switch to draw)

    public EditorCanvas(EditorDoc doc)
    {
        Doc = doc;
        Doc.Changed += () =>
        {
            _pixels = null;
            InvalidateVisual();
        };
        Cursor = Cursors.Cross;
        Focusable = false;
        ClipToBounds = true; // a crop marquee must not overflow the editor
    }

    private static Pen MakeDash()
    {
        Pen p = new(new SolidColorBrush(Palette.TealLight), 1.5)
        {
            DashStyle = new DashStyle(new double[] { 4, 3 }, 0),
        };
        p.Freeze();
        return p;
    }

    private double Dpi => VisualTreeHelper.GetDpi(this).DpiScaleX;
    /// <summary>
    /// Screen pixels per image pixel. Dividing by the DPI scale makes Zoom=1 show one image pixel
    /// per physical pixel; at 150% scaling and Zoom 1, K is about 0.667 device-independent units.
    /// </summary>
    private double K => Zoom / Dpi; // px per image pixel (Zoom=1 = 100%)

    public void SetZoom(double zoom)
    {
        // Clamped to 5%..800%; every later K, hit test and loupe placement assumes this range.
        Zoom = Math.Clamp(zoom, 0.05, 8);
        // Pixel art (app icons) scales crisply; nearest-neighbor pixels when zoomed in.
        RenderOptions.SetBitmapScalingMode(this, Zoom >= 1 ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.Fant);
        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>Mark size in image pixels — the toolbar Strength in document units (×Doc.Unit).</summary>
    public double LineWidth => Thickness * Doc.Unit;

    // Document units: the same Strength gives the same visual weight on an icon as on a screenshot.
    public double TextSize => EditRules.TextSizeFor(Thickness) * Doc.Unit;
    public double StepRadius => EditRules.StepRadiusFor(Thickness) * Doc.Unit;

    /// <summary>
    /// Layout size in device-independent units, so a scroll viewer around the canvas scrolls over
    /// the zoomed image.
    /// </summary>
    protected override Size MeasureOverride(Size available) => new(Doc.Width * K, Doc.Height * K);

    protected override void OnRender(DrawingContext dc)
    {
        double k = K;
        // Checkerboard behind documents with transparency.
        if (Doc.HasAlpha)
            dc.DrawRectangle(Viewer.ImageView.Checker, null, new Rect(0, 0, Doc.Width * k, Doc.Height * k));

        // Marks and previews are in image pixels; one scale transform maps them all, so only the
        // crop dim and the loupe below work in screen units.
        dc.PushTransform(new ScaleTransform(k, k));
        Doc.Render(dc);
        _preview?.Draw(dc);
        dc.Pop();

        // Crop: everything outside the crop is dimmed (preview, or confirmed crop in progress).
        Int32Rect? box = _cropPreview ?? Doc.Crop;
        // The live crop drag wins over a confirmed crop, so the dim follows the marquee while
        // dragging.
        if (box is { IsEmpty: false } existing)
        {
            RectangleGeometry full = new(new Rect(0, 0, Doc.Width * k, Doc.Height * k));
            Rect crop = new(existing.X * k, existing.Y * k, existing.Width * k, existing.Height * k);
            CombinedGeometry dim = new(GeometryCombineMode.Exclude, full, new RectangleGeometry(crop));
            dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(160, 11, 14, 16)), null, dim);
            dc.DrawRectangle(null, CropEdge, crop);
        }

        // Color picker: loupe + HEX chip next to the cursor, drawn last so it stays on top.
        if (Tool == Tool.Pick && _hover is { } h) DrawLoupe(dc, h, k);
    }

    /// <summary>Color of one image pixel, edge-clamped (for the eyedropper).</summary>
    public Color SampleAt(Point p)
    {
        if (_pixels is null) _pixels = Doc.Compose();
        // Floor before clamp: ToImage allows p.X == Doc.Width on the right edge, which would index
        // one past the row; the clamp pulls it back to the last pixel.
        int x = Math.Clamp((int)Math.Floor(p.X), 0, Doc.Width - 1);
        int y = Math.Clamp((int)Math.Floor(p.Y), 0, Doc.Height - 1);
        // Four bytes per pixel, rows packed without padding; a row stride other than Width*4 would
        // shift every sample.
        int o = (y * Doc.Width + x) * 4; // Bgra32
        return Color.FromRgb(_pixels[o + 2], _pixels[o + 1], _pixels[o]);
    }

    private void DrawLoupe(DrawingContext dc, Point h, double k)
    {
        if (_pixels is null) _pixels = Doc.Compose();

        int px = Math.Clamp((int)Math.Floor(h.X), 0, Doc.Width - 1);
        int py = Math.Clamp((int)Math.Floor(h.Y), 0, Doc.Height - 1);
        // Half the grid (5 for 11 cells), so the pointer's pixel sits in the center cell.
        int c = LoupeCells / 2;

        // Pixel-art magnifier; off-image cells get a dark fill, never sampled outside the buffer.
        byte[] art = new byte[LoupeCells * LoupeCells * 4];
        for (int j = 0; j < LoupeCells; j++)
            for (int i = 0; i < LoupeCells; i++)
            {
                // Buffer index o addresses the 11×11 loupe grid, not the document.
                int x = px - c + i, y = py - c + j, o = (j * LoupeCells + i) * 4;
                if (x < 0 || y < 0 || x >= Doc.Width || y >= Doc.Height)
                {
                    art[o] = 0x10; art[o + 1] = 0x0E; art[o + 2] = 0x0B; art[o + 3] = 255;
                }
                else
                    Buffer.BlockCopy(_pixels!, (y * Doc.Width + x) * 4, art, o, 4);
            }

        // 11 cells × 8 units = 88, matching the Loupe size below, so each source pixel shows as
        // one 8-unit cell and the center rectangle lines up.
        BitmapSource src = BitmapSource.Create(LoupeCells, LoupeCells, 96, 96, PixelFormats.Bgra32, null, art, LoupeCells * 4);

        // Position: next to cursor, flipped when it does not fit inside the canvas.
        const double Loupe = 88, Chip = 24;
        double px0 = h.X * k, py0 = h.Y * k;
        // Flip to the left of the pointer when 20 + 88 would run past the canvas edge; the Max
        // below keeps the flipped box from going negative near the top-left corner.
        double lx = px0 + 20 + Loupe > ActualWidth ? px0 - 20 - Loupe : px0 + 20;
        double ly = py0 + 20 + Loupe + Chip > ActualHeight ? py0 - 20 - Loupe - Chip : py0 + 20;
        lx = Math.Max(0, lx); ly = Math.Max(0, ly);

        Rect box = new(lx, ly, Loupe, Loupe);
        DrawingGroup magnified = new();
        // Scaling is set on the drawing group, not the canvas, so the magnified pixels stay blocky
        // even when the canvas uses Fant below 100% zoom.
        RenderOptions.SetBitmapScalingMode(magnified, BitmapScalingMode.NearestNeighbor);
        using (DrawingContext g = magnified.Open()) g.DrawImage(src, box);

        dc.PushClip(new RectangleGeometry(box, 6, 6));
        dc.DrawDrawing(magnified);
        // Center cell marks the pointer; black first, white over it (never rely on one alone).
        Rect center = new(lx + c * LoupeCell, ly + c * LoupeCell, LoupeCell, LoupeCell);
        dc.DrawRectangle(null, new Pen(Brushes.Black, 3), center);
        dc.DrawRectangle(null, new Pen(Brushes.White, 1.5), center);
        dc.Pop();
        dc.DrawRoundedRectangle(null, new Pen(new SolidColorBrush(Color.FromRgb(0x3A, 0x45, 0x4B)), 1.5), box, 6, 6);

        // HEX chip: picked color swatch + hex.
        Color col = SampleAt(h);
        Rect chip = new(lx, ly + Loupe + 4, Loupe, Chip - 4);
        dc.DrawRoundedRectangle(new SolidColorBrush(Palette.Bg), new Pen(new SolidColorBrush(Palette.Line), 1), chip, 5, 5);
        dc.DrawRoundedRectangle(new SolidColorBrush(col), new Pen(new SolidColorBrush(Color.FromRgb(0x3A, 0x45, 0x4B)), 1),
            new Rect(chip.X + 5, chip.Y + 4, 12, 12), 3, 3);
        FormattedText ft = new(EditRules.Hex(EditRules.Rgb(col.R, col.G, col.B)), System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, new Typeface(FontStore.PlexMono, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
            11, new SolidColorBrush(Palette.Text), VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(ft, new Point(chip.X + 22, chip.Y + (chip.Height - ft.Height) / 2));
    }

    /// <summary>Mouse position in image pixels, clamped to the image.</summary>
    private Point ToImage(MouseEventArgs e)
    {
        Point p = e.GetPosition(this);
        double k = K;
        // Clamp is to Width/Height inclusive, not Width-1: drags can reach the far image edge, and
        // sampling code floors and clamps again.
        return new Point(Math.Clamp(p.X / k, 0, Doc.Width), Math.Clamp(p.Y / k, 0, Doc.Height));
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Point p = ToImage(e);
        // Handled for every branch, so a click on the canvas never also reaches parent handlers.
        e.Handled = true;
        // Click or Alt+click = pick this spot's color with any drawing tool; picker mode switches back afterwards.
        if (Tool == Tool.Pick || Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
        {
            ColorPicked?.Invoke(SampleAt(p), Tool == Tool.Pick);
            return;
        }
        if (Tool == Tool.Text)
        {
            TextRequested?.Invoke(p, TextSize);
            return;
        }
        if (Tool == Tool.Step)
        {
            // A step is a single click: no drag, capture or preview, and its number comes from the
            // document at click time.
            Doc.Add(new StepMark { Color = Color, C = p, Number = Doc.NextStep, Radius = StepRadius });
            return;
        }
        _start = p;
        _now = _start.Value;
        // Capture keeps move and up events coming when the drag leaves the canvas; without it a
        // release outside would leave _start set.
        CaptureMouse();
        if (Tool == Tool.Pencil)
        {
            _pencil = new PencilMark { Color = Color, Width = LineWidth };
            _pencil.Points.Add(p);
            _preview = _pencil;
            InvalidateVisual();
            return;
        }
        UpdatePreview((Keyboard.Modifiers & ModifierKeys.Shift) != 0);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_start is null)
        {
            // Hover only updates outside a drag; the loupe follows the pointer only in picker
            // mode.
            if (Tool == Tool.Pick) Hover = ToImage(e);
            return;
        }
        _now = ToImage(e);
        if (Tool == Tool.Pencil)
        {
            AddPencilPoint(_now);
            return;
        }
        UpdatePreview((Keyboard.Modifiers & ModifierKeys.Shift) != 0);
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        if (_hover is null) return;
        _hover = null; // the picker loupe belongs to the cursor; hide it once the pointer leaves
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        // Up without a matching down on this canvas (pick, text, step, or a cancelled drag) does
        // nothing.
        if (_start is null) return;
        _now = ToImage(e);
        if (Tool == Tool.Pencil)
            AddPencilPoint(_now);
        else
            UpdatePreview((Keyboard.Modifiers & ModifierKeys.Shift) != 0);
        ReleaseMouseCapture();
        // Release capture before Commit, which clears _start; the release must not run after the
        // state is reset.
        Commit();
        e.Handled = true;
    }

    private void AddPencilPoint(Point p)
    {
        var pts = _pencil!.Points;
        // Points closer than 0.75 image pixels are dropped, so a still pointer does not pile up
        // duplicate points that the smoothing would chain.
        if ((p - pts[^1]).Length < 0.75) return; // skip sub-pixel noise near the last point
        pts.Add(p);
        InvalidateVisual();
    }

    /// <summary>Esc while dragging: cancel drag instead of closing; false = nothing in progress (default close).</summary>
    public bool CancelDrag()
    {
        // false tells the caller no drag was running, so Esc can fall through to its default
        // close.
        if (_start is null) return false;
        _start = null;
        _preview = null;
        _pencil = null;
        _cropPreview = null;
        if (IsMouseCaptured) ReleaseMouseCapture();
        InvalidateVisual();
        return true;
    }

    /// <summary>Shift constrains (45°/square), like Adobe. Drag always starts from the grab point;
    /// endpoints are clamped via ToImage, so constraining afterwards is safe.</summary>
    private void UpdatePreview(bool shift)
    {
        Point a = _start!.Value, b = _now;
        if (shift)
        {
            if (Tool is Tool.Line or Tool.Arrow) // angle = nearest 45°, length kept
            {
                Vector d = b - a;
                // Angle snapped to a multiple of π/4: a drag at 30° becomes 45°, with the original
                // drag length kept.
                double ang = Math.Round(Math.Atan2(d.Y, d.X) / (Math.PI / 4)) * (Math.PI / 4);
                b = a + new Vector(Math.Cos(ang), Math.Sin(ang)) * d.Length;
            }
            else // square/circle/mark/fill/blur/crop: side = the larger drag span
            {
                double s = Math.Max(Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y));
                // Sign keeps the drag direction, so a square drawn up-left grows up-left. A zero
                // span on one axis gives Sign 0 and a flat shape.
                b = new Point(a.X + Math.Sign(b.X - a.X) * s, a.Y + Math.Sign(b.Y - a.Y) * s);
            }
        }
        Rect r = new Rect(a, b);
        _cropPreview = null;
        _preview = Tool switch
        {
            Tool.Arrow => new ArrowMark { Color = Color, Width = LineWidth, A = a, B = b },
            Tool.Line => new LineMark { Color = Color, Width = LineWidth, A = a, B = b },
            Tool.Rect => new RectMark { Color = Color, Width = LineWidth, R = r },
            Tool.Ellipse => new EllipseMark { Color = Color, Width = LineWidth, R = r },
            Tool.Marker => new MarkerMark { Color = Color, R = r },
            Tool.Fill => new FillMark { Color = Color, R = r },
            // Blur: the preview is only the region outline; the blur mark is made on commit.
            Tool.Blur => new RectMark { Color = Palette.TealLight, Width = Math.Max(1, 1.5 / K), R = r },
            _ => null,
        };
        // Crop keeps no mark preview; only the pixel box is shown and dimmed.
        if (Tool == Tool.Crop) _cropPreview = ToPixels(r);
        InvalidateVisual();
    }

    private void Commit()
    {
        Point start = _start!.Value;
        Mark? preview = _preview;
        Int32Rect? cropBox = _cropPreview;
        // All drag state is cleared before any Doc.Add, because Doc.Changed repaints and must not
        // draw a stale preview.
        _start = null;
        _preview = null;
        _pencil = null;
        _cropPreview = null;

        // Pencil carries several points, so it cannot use the rectangle drag gate: one commit = one stroke.
        if (Tool == Tool.Pencil)
        {
            if (preview is not null) Doc.Add(preview);
            return;
        }

        // Under 3 image pixels between press and release counts as a click; no mark is added.
        bool tiny = (_now - start).Length < 3; // a click is not a mark
        if (Tool == Tool.Crop && cropBox is { } cb)
        {
            // A crop smaller than 4×4 pixels is ignored, and a previous crop stays as it was.
            if (!tiny && cb.Width >= 4 && cb.Height >= 4) Doc.SetCrop(cb);
            InvalidateVisual();
            return;
        }
        if (tiny || preview is null) { InvalidateVisual(); return; }

        if (Tool == Tool.Blur)
        {
            RectMark region = (RectMark)preview;
            BlurMark? bm = Doc.MakeBlur(ToPixels(region.R));
            if (bm is not null) Doc.Add(bm);
            else InvalidateVisual(); // no mark: erase the preview anyway
            return;
        }

        Doc.Add(preview);
    }


    /// <summary>A dragged region → source pixels of the document, clamped to its bounds.</summary>
    private Int32Rect ToPixels(Rect r)
    {
        // Floor the start and ceil the end, so a partly covered pixel is included: 2.3..5.1
        // becomes x 2, width 4.
        int x0 = (int)Math.Floor(r.Left), y0 = (int)Math.Floor(r.Top);
        int x1 = (int)Math.Ceiling(r.Right), y1 = (int)Math.Ceiling(r.Bottom);
        return Doc.Clip(new Int32Rect(x0, y0, Math.Max(0, x1 - x0), Math.Max(0, y1 - y0)));
    }

    /// <summary>
    /// Frozen once and shared by all canvases; a frozen pen cannot be changed from any of them.
    /// </summary>
    private static readonly Pen CropEdge = MakeDash();
}
