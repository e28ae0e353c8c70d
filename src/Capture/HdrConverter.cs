using System.Runtime.InteropServices;

namespace Zahvat.Capture;

/// <summary>
/// Конвертация HDR-кадра (R16G16B16A16_FLOAT, scRGB из Graphics-Capture)
/// в SDR-пиксели под RenderTargetBitmap.
///
/// 80 нит — SDR-консенсус (как SDR-контент получает 80 в HDR-рабочем столе).
/// </summary>
public static class HdrConverter {
    public readonly struct Frame {
        public readonly nint Data;
        public readonly int RowPitch, Width, Height;
        public Frame(nint data, int pitch, int w, int h)
            => (Data, RowPitch, Width, Height) = (data, pitch, w, h);
    }

    /// <summary>Half-float → float, таблица 65536: убирает побитовый парсинг fp16 на горячем пути.</summary>
    private static readonly float[] HalfToFloat = BuildHalfTable();

    private static float[] BuildHalfTable() {
        var t = new float[65536];
        // NaN half values map to 0 so the lookup never feeds NaN into the max or the encoder.
        for (int i = 0; i < 65536; i++) { var h = (float)BitConverter.UInt16BitsToHalf((ushort)i); t[i] = float.IsNaN(h) ? 0f : h; }
        return t;
    }

    /// <summary>Поворот DXGI «без поворота» (1=0°).</summary>
    public const int Passthrough = 1;

    /// <summary>Scalar → гамма-кодированный байт.</summary>
    public static byte Encode(double linear) {
        // The negated comparison also sends NaN to 0.
        if (!(linear > 0)) return 0;
        if (linear >= 1) return 255;
        var enc = linear <= 0.0031308 ? linear*12.92 : 1.055*Math.Pow(linear, 1/2.4) - 0.055;
        return (byte)Math.Round(enc*255, MidpointRounding.AwayFromZero);
    }

    private static byte[] BuildLut(double whiteScale) {
        var lut = new byte[65536];
        for (int i = 0; i < 65536; i++) lut[i] = Encode(HalfToFloat[i]/whiteScale);
        return lut;
    }

    /// <summary>
    /// Конвертация с поворотом (DXGI: 1=0°, 2=90°CW, 3=180°, 4=270°; прочее — без поворота) в dst (BGRA),
    /// параллелизм по строкам. В compress пиксели с max ≤ 0.8·white не затрагиваются:
    /// белая заливка и текст остаются чистыми. displayPeakNits — реален ли HDR-рендер окон.
    /// Возвращает пик кадра, нормированный на white, для HDR-статуса.
    /// </summary>
    public static unsafe float Convert(Frame f, int rotation, double sdrWhiteNits, HdrMode mode,
        byte[] dst, int dstW, int dstH, double displayPeakNits = 0) {
        // 80 nits is scale 1, so a reference white of 240 nits gives s=3 and source value 3.0
        // encodes as 255. A zero or negative white falls back to 1.
        var s = sdrWhiteNits/80.0; if (s <= 0) s = 1;
        var inv = (float)(1.0/s);
        var lut = BuildLut(s);
        var h2f = HalfToFloat;

        float peak = 0;
        var gate = new object();
        var src = (byte*)f.Data; int fw = f.Width, fh = f.Height, pitch = f.RowPitch;

        // Each worker keeps its own maximum, and only the merge step takes the lock.
        System.Threading.Tasks.Parallel.For(0, fh, () => 0f, (y, _, local) => {
            var row = (ushort*)(src + (long)y*pitch);
            for (int x = 0; x < fw; x++) {
                var m = Math.Max(h2f[row[0]], Math.Max(h2f[row[1]], h2f[row[2]]));
                if (m > local) local = m;
                row += 4;
            }
            return local;
        }, local => { lock (gate) { if (local > peak) peak = local; } });

        peak *= inv; var P = (double)peak;    // пик кадра, нормированный на white

        // HDR-рендер окна реально произошёл, только если дисплей обещал HDR:
        // иначе кламп шёл бы по числу sRGB>255 даже на окне только с SDR-белым — фальшивый HDR.
        if (displayPeakNits > sdrWhiteNits) P = Math.Min(P, displayPeakNits/sdrWhiteNits);

        // Compression runs only when the normalized peak exceeds 1.0005, so tiny rounding
        // overshoot above reference white does not trigger the curve.
        bool compress = mode == HdrMode.Compress && P > 1.0005;
        // reinhard-соло: t2 = ((P-0.8)/(1-0.8))²
        var t = (P-0.8)/(1-0.8); var T2 = t*t;           // compress

        fixed (byte* dp = dst) {
            var d0 = dp;
            System.Threading.Tasks.Parallel.For(0, fh, y => {
                var row = (ushort*)(src + (long)y*pitch);
                for (int x = 0; x < fw; x++, row += 4) {
                    int dx, dy;
                    switch (rotation) {
                        case 2:  dx = dstW-1-y; dy = x;        break;
                        case 3:  dx = dstW-1-x; dy = dstH-1-y; break;
                        case 4:  dx = y;        dy = dstH-1-x; break;
                        default: dx = x;        dy = y;        break;
                    }
                    // The unsigned cast also rejects negative indices, so a destination smaller
                    // than the rotated source drops pixels instead of writing out of bounds.
                    if ((uint)dx >= (uint)dstW || (uint)dy >= (uint)dstH) continue;
                    var o = d0 + ((long)dy*dstW + dx)*4;
                    if (!compress) {
                        var r = h2f[row[0]]; var g = h2f[row[1]]; var b = h2f[row[2]];
                        var m = Math.Max(r, Math.Max(g, b))*inv;
                        // The LUT already contains the 1/s scale, so it is indexed with the raw
                        // half bits. Source channel order is R,G,B, written out as B,G,R.
                        if (m <= 1) { o[0]=lut[row[2]]; o[1]=lut[row[1]]; o[2]=lut[row[0]]; o[3]=255; }
                        else { double k = inv/m; o[0]=Encode(b*k); o[1]=Encode(g*k); o[2]=Encode(r*k); o[3]=255; }
                    } else {
                        var rn = h2f[row[0]]*inv; if (rn<0) rn=0;
                        var gn = h2f[row[1]]*inv; if (gn<0) gn=0;
                        var bn = h2f[row[2]]*inv; if (bn<0) bn=0;
                        var m = Math.Max(rn, Math.Max(gn, bn));
                        if (m <= 0.8) { o[0]=lut[row[2]]; o[1]=lut[row[1]]; o[2]=lut[row[0]]; o[3]=255; }
                        else {
                            // Extended Reinhard on the excess above 0.8: m=0.8 maps to 0.8, m=P
                            // maps to 1.0, and anything at or above P is pinned to 1. Example: P=2
                            // gives t=6, T2=36, and m=1 gives u=1, so 0.8+0.2·(1·(1+1/36)/2) ≈
                            // 0.903.
                            var map = m >= P ? 1.0 : 0.8 + (1-0.8)*(((m-0.8)/(1-0.8))*(1 + ((m-0.8)/(1-0.8))/T2)/(1 + ((m-0.8)/(1-0.8))));
                            var k = map/m;
                            o[0]=Encode(bn*k); o[1]=Encode(gn*k); o[2]=Encode(rn*k); o[3]=255;
                        }
                    }
                }
            });
        }
        // This returns the unclamped peak, not P.
        return peak;
    }
}
