/*
 * Holds one page's object number, dictionaries, boxes and rotation, and derives the visible
 * rectangle by clipping CropBox to MediaBox.
 */
using System;

namespace Zahvat.Pdf;

internal sealed class PdfPage
{
    public int Num, Gen;
    public PdfDict Dict;
    public PdfDict Resources;
    /// <summary>
    /// Defaults to 612 by 792 when no MediaBox value is assigned.
    /// </summary>
    public double[] MediaBox = { 0, 0, 612, 792 };
    public double[] CropBox;            // null = нет /CropBox
    public int Rotate;

    /// <summary>Видимая область страницы — пересечение <c>CropBox</c> с <c>MediaBox</c>
    /// в нормализованном виде. Без CropBox — нормализованный MediaBox; если пересечение
    /// пустое — MediaBox как есть.</summary>
    public double[] Box
    {
        get
        {
            var p = MediaBox;
            if (CropBox == null)
                return new[] { Math.Min(p[0], p[2]), Math.Min(p[1], p[3]), Math.Max(p[0], p[2]), Math.Max(p[1], p[3]) };
            var a = p; var b = CropBox;
            // Each box's corners are put in order with min and max first, so a reversed box such
            // as [612 792 0 0] still intersects correctly.
            double x0 = Math.Max(Math.Min(a[0], a[2]), Math.Min(b[0], b[2]));
            double y0 = Math.Max(Math.Min(a[1], a[3]), Math.Min(b[1], b[3]));
            double x1 = Math.Min(Math.Max(a[0], a[2]), Math.Max(b[0], b[2]));
            double y1 = Math.Min(Math.Max(a[1], a[3]), Math.Max(b[1], b[3]));
            // Example: MediaBox [0 0 612 792] and CropBox [10 10 700 500] give [10 10 612 500].
            if (x1 > x0 && y1 > y0) return new[] { x0, y0, x1, y1 };
            return new[] { a[0], a[1], a[2], a[3] };
        }
    }
}
