/*
 * Encodes an Image32 as JPEG through WIC with chroma subsampling turned off. Pixels are repacked
 * from 4-byte BGRA to 3-byte BGR and encoded into a memory stream, and the result is then copied
 * to the caller's stream.
 */
using System.IO;
using Vortice.WIC;

namespace Zahvat;

/// Снимок «Захвата» в JPEG без цветовой субдискретизации (4:4:4), через WIC.
internal static class Jpeg444
{
    /// <summary>
    /// Value passed as the JpegYCrCbSubsampling option to select 4:4:4.
    /// </summary>
    const byte Subsampling444 = 3;

    public static unsafe void Write(Image32 img, int quality, Stream to)
    {
        // Rows have no padding: width 100 gives stride 300, and the alpha byte is dropped.
        int stride = img.Width * 3;
        var px = new byte[stride * img.Height];
        for (int s = 0, t = 0; s < img.Bgra.Length; s += 4, t += 3)
        {
            px[t]     = img.Bgra[s];     // B
            px[t + 1] = img.Bgra[s + 1]; // G
            px[t + 2] = img.Bgra[s + 2]; // R
        }
        using var factory = new IWICImagingFactory();
        using var memory = new MemoryStream();
        using (var wrapper = factory.CreateStream(memory))
        using (var encoder = factory.CreateEncoder(ContainerFormat.Jpeg, wrapper, BitmapEncoderCacheOption.NoCache))
        {
            using var frame = encoder.CreateNewFrame(out var props);
            using (props)
            {
                // Quality is clamped to 10..100 and scaled to 0..1, so 85 becomes 0.85 and 5
                // becomes 0.1.
                props.Set("ImageQuality", Math.Clamp(quality, 10, 100) / 100f);
                props.Set("JpegYCrCbSubsampling", Subsampling444);
                frame.Initialize(props);
            }
            frame.SetSize((uint)img.Width, (uint)img.Height);
            var fmt = PixelFormat.Format24bppBGR;
            frame.SetPixelFormat(ref fmt);
            frame.SetResolution(96.0, 96.0);
            fixed (byte* p = px)
                frame.WritePixels((uint)img.Height, (uint)stride, (uint)px.Length, p);
            frame.Commit();
            encoder.Commit();
        }
        // Rewound after the WIC stream is disposed, so the copy starts at the first byte.
        memory.Position = 0;
        memory.CopyTo(to); // WIC-поток закрыт — JPEG уже в памяти
    }
}
