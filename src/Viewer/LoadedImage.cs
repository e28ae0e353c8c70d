using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Zahvat.Viewer;

public sealed class LoadedImage
{
    public string Path;
    public BitmapSource Bitmap;        // то, что на экране (ориентированное, BGRA)
    public int Width, Height;          // размер кадра после ориентации
    public int Frames = 1;             // страниц/кадров в файле
    public bool HasAlpha;
    public string Format;              // имя формата для шапки
    public long FileSize;
    public DateTime Modified;
    public DateTime? Taken;            // EXIF «снимок сделан»
    public string Camera;
    public bool Hdr;                   // HDR-AVIF; Bitmap - уже растонированный SDR
    public float HdrPeak;              // пик исходной яркости
    public PdfDoc Pdf;                 // null, если это не PDF
    public int Page;
    public bool IsPdf => Pdf != null;

    // Снимок пикселей текущей страницы в системе инструментов.
    public Image32 ToImage32()
    {
        var bmp = Bitmap;
        int w = bmp.PixelWidth, h = bmp.PixelHeight;
        var img = new Image32 { Width = w, Height = h, Bgra = new byte[w * h * 4] };
        // A stride of w * 4 bytes assumes four bytes per pixel, as in Bgra32.
        bmp.CopyPixels(img.Bgra, w * 4, 0);
        return img;
    }

    // Та же страница того же документа, но с другой картинкой.
    public LoadedImage WithBitmap(BitmapSource bmp, int page, int width, int height)
    {
        // MemberwiseClone is shallow, so the copy shares Pdf with the original; disposing that
        // document through one object affects both.
        var copy = (LoadedImage)MemberwiseClone();
        copy.Bitmap = bmp;
        copy.Page = page;
        copy.Width = width;
        copy.Height = height;
        return copy;
    }
}
