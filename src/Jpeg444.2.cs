/*
 * Encodes a 32-bit BGRA image as JPEG with full-resolution chroma through WIC. Pixels are repacked
 * to 24-bit BGR, written into a frame of an in-memory JPEG encoder, and the finished bytes are
 * copied to the caller's stream.
 */
using System.IO;
using Vortice.WIC;

namespace Zahvat;

internal static class Jpeg444
{
    /// <summary>BGRA → BGR → WIC-кодек с subsampling-параметром 3 (4:4:4).</summary>
    public static unsafe void Write(Image32 img, int quality, Stream to)
    {
        // Rows are packed with no padding, so width 100 gives a 300-byte stride.
        var stride = img.Width * 3;
        var bgr = new byte[stride * img.Height];
        // Drops every fourth byte, the alpha channel.
        for (int s = 0, d = 0; s < img.Bgra.Length; s += 4, d += 3) { bgr[d] = img.Bgra[s]; bgr[d + 1] = img.Bgra[s + 1]; bgr[d + 2] = img.Bgra[s + 2]; }
        var factory = new IWICImagingFactory();
        try
        {
        using var ms = new MemoryStream();
        using (var fs = factory.CreateStream(ms))
        using (var enc = factory.CreateEncoder(ContainerFormat.Jpeg, fs, BitmapEncoderCacheOption.NoCache))
        {
            using var frame = enc.CreateNewFrame(out var bag);
            using (bag)
            {
                // Clamps quality to 10..100 and scales it to 0.1..1.0, so 85 becomes 0.85.
                bag.Set("ImageQuality", Math.Clamp(quality, 10, 100) / 100f);
                bag.Set("JpegYCrCbSubsampling", (byte)3);   // 0 420 · 1 422 · 2 411 · 3 444
                frame.Initialize(bag);
            }
            frame.SetSize((uint)img.Width, (uint)img.Height);
            var fmt = PixelFormat.Format24bppBGR; frame.SetPixelFormat(ref fmt);
            frame.SetResolution(96, 96);
            fixed (byte* p = bgr) frame.WritePixels((uint)img.Height, (uint)stride, (uint)bgr.Length, p);
            frame.Commit(); enc.Commit();
        }
        // The memory stream is rewound before copying; the target stream is left positioned after
        // the written data.
        ms.Position = 0; ms.CopyTo(to);
        }
        finally { factory.Dispose(); }
    }
}
