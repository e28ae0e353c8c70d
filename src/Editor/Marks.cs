using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Zahvat.Editor;

// Marks: vector shapes, coordinates in image pixels (floating point — no rounding drift while dragging).
// Text is vector too: glyph Geometry scales without blur.

public abstract class Mark
{
    public Color Color;
    /// <summary>
    /// Width is in image pixels, so strokes scale with zoom like the picture itself.
    /// </summary>
    public double Width; // stroke in image pixels (screen 4 at 100% = Strength 4)

    public abstract void Draw(DrawingContext dc);

    protected static Pen PenOf(Color c, double w)
    {
        Pen p = new(new SolidColorBrush(c), w)
        {
            StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round,
        };
        p.Freeze();
        return p;
    }

    protected static Brush BrushOf(Color c, byte alpha = 255)
    {
        SolidColorBrush b = new(Color.FromArgb(alpha, c.R, c.G, c.B));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Rec. 709 luma weights on raw 0–255 channels; above 150 counts as light, so dark contours go
    /// under light colors.
    /// </summary>
    protected static bool IsLight(Color c) => 0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B > 150;
}

/// <summary>Straight segment.</summary>
public sealed class LineMark : Mark
{
    public Point A, B;
    public override void Draw(DrawingContext dc) => dc.DrawLine(PenOf(Color, Width), A, B);
}

/// <summary>Freehand curve; smoothed on screen via quadratic segments midpoint to midpoint, the
/// last segment reaching the final point. One point = round dot.</summary>
public sealed class PencilMark : Mark
{
    public List<Point> Points = new();

    public override void Draw(DrawingContext dc)
    {
        var pts = Points;
        if (pts.Count == 0) return;
        // A single point has no segment to stroke; a disc of the stroke width stands in for it.
        if (pts.Count == 1) { dc.DrawEllipse(BrushOf(Color), null, pts[0], Width / 2, Width / 2); return; }

        StreamGeometry geo = new();
        using (StreamGeometryContext c = geo.Open())
        {
            c.BeginFigure(pts[0], false, false);
            // Each original point is a control point, and curves end at the midpoint to the next
            // point, so the joins stay smooth.
            for (int i = 1; i < pts.Count - 1; i++)
                c.QuadraticBezierTo(pts[i], new Point((pts[i].X + pts[i + 1].X) / 2, (pts[i].Y + pts[i + 1].Y) / 2), isStroked: true, isSmoothJoin: true);
            c.LineTo(pts[^1], isStroked: true, isSmoothJoin: true);
        }
        geo.Freeze();
        dc.DrawGeometry(null, PenOf(Color, Width), geo);
    }
}

/// <summary>Arrow: stroked shaft + a triangular head filled at the endpoint. The shaft ends a
/// little inside the head.</summary>
public sealed class ArrowMark : Mark
{
    public Point A, B;

    public override void Draw(DrawingContext dc)
    {
        Vector v = B - A;
        double len = v.Length;
        // Under half a pixel there is no direction to normalize, so nothing is drawn.
        if (len < 0.5) return;
        Vector u = v / len;
        // Head length is at least 10 pixels, about 3.4× the width, but never longer than the
        // arrow. With Width 4 it is 13.6.
        double head = Math.Min(Math.Max(10, Width * 3.4), len);
        double half = head * 0.5 + Width * 0.25;
        Point baseC = B - u * head;
        Vector n = new(-u.Y, u.X);

        // The shaft stops a bit inside the head, so the round cap does not poke out past the base
        // of the triangle.
        if (len > head) // short arrow is all head
            dc.DrawLine(PenOf(Color, Width), A, baseC + u * Math.Min(head * 0.3, Width));

        StreamGeometry geo = new();
        using (StreamGeometryContext c = geo.Open())
        {
            c.BeginFigure(B, isFilled: true, isClosed: true);
            c.LineTo(baseC + n * half, true, true);
            c.LineTo(baseC - n * half, true, true);
        }
        geo.Freeze();
        // A thin contour of the same color rounds the head's corners.
        Pen p = new(new SolidColorBrush(Color), Math.Max(1, Width * 0.35)) { LineJoin = PenLineJoin.Round };
        p.Freeze();
        dc.DrawGeometry(BrushOf(Color), p, geo);
    }
}

/// <summary>Rectangle outline, corners rounded by the stroke width.</summary>
public sealed class RectMark : Mark
{
    public Rect R;
    public override void Draw(DrawingContext dc) =>
        dc.DrawRoundedRectangle(null, PenOf(Color, Width), R, Width, Width);
}

/// <summary>Ellipse outline.</summary>
public sealed class EllipseMark : Mark
{
    public Rect R;
    public override void Draw(DrawingContext dc)
    {
        var c = new Point(R.X + R.Width / 2, R.Y + R.Height / 2);
        dc.DrawEllipse(null, PenOf(Color, Width), c, R.Width / 2, R.Height / 2);
    }
}

/// <summary>Highlighter: semi-transparent fill, no outline — type shows through.</summary>
public sealed class MarkerMark : Mark
{
    public Rect R;
    /// <summary>
    /// Alpha 95 of 255 is about 37% coverage, so the underlying text still shows through.
    /// </summary>
    public override void Draw(DrawingContext dc) => dc.DrawRectangle(BrushOf(Color, 95), null, R);
}

/// <summary>Solid block: hides what is underneath.</summary>
public sealed class FillMark : Mark
{
    public Rect R;
    public override void Draw(DrawingContext dc) => dc.DrawRectangle(BrushOf(Color), null, R);
}

/// <summary>Blur: prepared blocks of a source region, drawn stretched over that region.</summary>
public sealed class BlurMark : Mark
{
    public Int32Rect R;                 // source pixels

    /// <summary>Blurred image of the region.</summary>
    public BitmapSource? Blocks;

    /// <summary>
    /// Blocks is drawn stretched over the region in image pixels, however many pixels the bitmap
    /// itself holds.
    /// </summary>
    public override void Draw(DrawingContext dc) => dc.DrawImage(Blocks, new Rect(R.X, R.Y, R.Width, R.Height));
}

/// <summary>Text: glyph outline with a contour of the opposite lightness.</summary>
public sealed class TextMark : Mark
{
    public Point At;
    public string Text = "";
    public double Size;
    private Geometry? _geo;

    /// <summary>Text outline, built once and cached.</summary>
    public Geometry Geometry(FontFamily font)
    {
        // The cache ignores later changes to Text, Size, At or the font passed in; a changed mark
        // needs a new instance.
        if (_geo is not null) return _geo;
        FormattedText ft = new(Text ?? "", System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(font, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), Size, Brushes.Black, 1);
        // BuildGeometry places the glyph outline at At in image pixels, so the text scales with
        // the other marks.
        _geo = ft.BuildGeometry(At);
        _geo.Freeze();
        return _geo;
    }

    public override void Draw(DrawingContext dc)
    {
        Geometry geo = Geometry(FontStore.Manrope);
        // Knockout: a contour of the opposite lightness under the glyphs keeps the text readable on any background.
        Pen stroke = new(BrushOf(IsLight(Color) ? Color.FromRgb(0x0A, 0x0C, 0x0E) : Colors.White, 200), Math.Max(2, Size * 0.14)) { LineJoin = PenLineJoin.Round };
        stroke.Freeze();
        // The contour is drawn first and the fill over it, so only the outer half of the stroke
        // shows around the glyphs.
        dc.DrawGeometry(null, stroke, geo);
        dc.DrawGeometry(BrushOf(Color), null, geo);
    }
}

/// <summary>Step marker: a number in a filled disc with a white or black contour, chosen by the color's lightness.</summary>
public sealed class StepMark : Mark
{
    public Point C;
    public int Number;
    public double Radius;

    public override void Draw(DrawingContext dc)
    {
        // Contour keeps the marker readable on any background; white or black, per lightness.
        Pen ring = new(BrushOf(IsLight(Color) ? Color.FromRgb(0x0A, 0x0C, 0x0E) : Colors.White, 220), Math.Max(1.5, Radius * 0.12));
        ring.Freeze();
        dc.DrawEllipse(BrushOf(Color), ring, C, Radius, Radius);
        FormattedText ft = new(Number.ToString(System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, new Typeface(FontStore.Manrope, FontStyles.Normal, FontWeights.ExtraBold, FontStretches.Normal),
            Radius * (Number < 10 ? 1.15 : 0.95), BrushOf(IsLight(Color) ? Color.FromRgb(0x0A, 0x0C, 0x0E) : Colors.White), 1);
        // The text is centered on C by its measured box.
        dc.DrawText(ft, new Point(C.X - ft.Width / 2, C.Y - ft.Height / 2));
    }
}
