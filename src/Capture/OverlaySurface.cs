using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Zahvat.Capture;

/// <summary>Рисует замороженный снимок монитора 1:1, затемнение вне выделения, рамку с размером и подсказку.</summary>
internal sealed class OverlaySurface : FrameworkElement
{
    private static readonly Brush Veil = Palette.Brush(Color.FromArgb(0x8C, 0, 0, 0));
    private static readonly Brush Label = Palette.Brush(Color.FromArgb(0xE6, Palette.Card.R, Palette.Card.G, Palette.Card.B));
    private static readonly Brush Ink = Palette.Brush(Palette.Text);
    private static readonly Pen Frame = MakeFrame();

    private readonly CaptureSession _capture;
    private readonly MonitorShot _shot;
    private readonly BitmapSource _image;

    public OverlaySurface(CaptureSession capture, MonitorShot shot, BitmapSource frozenShot)
    {
        _capture = capture;
        _shot = shot;
        _image = frozenShot;
    }

    private static Pen MakeFrame()
    {
        var pen = new Pen(Palette.Brush(Palette.TealLight), 2);
        pen.Freeze();
        return pen;
    }

    protected override void OnRender(DrawingContext dc)
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        double scale = dpi.DpiScaleX;
        var all = new Rect(0, 0, _shot.Width / scale, _shot.Height / scale);
        dc.DrawImage(_image, all);

        var h = _capture.Highlight;
        if (h.IsEmpty)
        {
            dc.DrawRectangle(Veil, null, all);
        }
        else
        {
            var r = new Rect((h.X - _shot.X) / scale, (h.Y - _shot.Y) / scale, h.Width / scale, h.Height / scale);
            dc.DrawGeometry(Veil, null, new CombinedGeometry(GeometryCombineMode.Exclude,
                new RectangleGeometry(all), new RectangleGeometry(r)));
            dc.DrawRectangle(null, Frame, r);
            // The size sits above the top-left corner, inside when there is no room above.
            var size = Text($"{h.Width} × {h.Height}", 12, dpi.PixelsPerDip);
            double y = r.Top - size.Height - 8;
            Card(dc, size, r.Left + 8, y >= 4 ? y : r.Top + 8);
        }

        if (_capture.Hint is { } hint)
        {
            var text = Text(hint, 14, dpi.PixelsPerDip);
            Card(dc, text, (all.Width - text.Width) / 2, 24);
        }
    }

    private static FormattedText Text(string s, double size, double pixelsPerDip) =>
        new(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(FontStore.Manrope, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal),
            size, Ink, pixelsPerDip);

    /// <summary>Текст на тёмной плашке; (x, y) — левый верхний угол текста.</summary>
    private static void Card(DrawingContext dc, FormattedText t, double x, double y)
    {
        dc.DrawRoundedRectangle(Label, null, new Rect(x - 8, y - 4, t.Width + 16, t.Height + 8), 6, 6);
        dc.DrawText(t, new Point(x, y));
    }
}
