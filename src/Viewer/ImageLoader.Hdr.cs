/*
 * Reads an HDR image as scRGB half-float RGBA, tone-maps it into an 8-bit BGRA buffer for the
 * monitor's white level, and records the HDR flag and measured peak on the LoadedImage.
 */
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Zahvat.Capture;

namespace Zahvat.Viewer;

public static partial class ImageLoader
{
    /// <summary>HDR-кадр с плавающей точкой (JXR, EXR и т.п.), растонированный в SDR под белый монитора.</summary>
    private static BitmapSource FromHdr(string path, LoadedImage li)
    {
        var half = Wic.ReadHalf(path, out int w, out int h);   // RGBA half, scRGB: 1.0 = 80 nits
        var bgra = new byte[w * h * 4];
        // The half-float array is pinned so the converter gets a stable address. The stride w * 8
        // is four 2-byte channels per pixel.
        var hg = GCHandle.Alloc(half, GCHandleType.Pinned);
        float peak;
        try
        {
            peak = HdrConverter.Convert(new HdrConverter.Frame(hg.AddrOfPinnedObject(), w * 8, w, h),
                                        HdrConverter.Passthrough, HdrWhiteNits(), HdrMode.Compress, bgra, w, h);
        }
        finally { hg.Free(); }
        li.Hdr = true;
        li.HdrPeak = peak;
        var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, bgra, w * 4);
        // The bitmap is frozen so it can be handed to the UI from the loading thread.
        bmp.Freeze();
        return bmp;
    }
}
