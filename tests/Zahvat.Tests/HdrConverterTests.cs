using System.Runtime.InteropServices;
using Zahvat.Capture;

namespace Zahvat.Tests;

public class HdrConverterTests
{
    /// Two grey pixels in scRGB halves (1.0 = 80 nits): a highlight at 1.5 and the frame's peak at 2.0.
    static byte[] Convert(HdrMode mode)
    {
        var src = new ushort[8];
        for (int c = 0; c < 3; c++) { src[c] = BitConverter.HalfToUInt16Bits((Half)1.5f); src[4 + c] = BitConverter.HalfToUInt16Bits((Half)2f); }
        var dst = new byte[8];
        var h = GCHandle.Alloc(src, GCHandleType.Pinned);
        try { HdrConverter.Convert(new HdrConverter.Frame(h.AddrOfPinnedObject(), 16, 2, 1), HdrConverter.Passthrough, 80, mode, dst, 2, 1); }
        finally { h.Free(); }
        return dst;
    }

    [Fact]
    public void ExactClipsAtWhite() => Assert.Equal(new byte[] { 255, 255, 255, 255, 255, 255, 255, 255 }, Convert(HdrMode.Exact));

    [Fact]
    public void CompressKeepsHighlightUnderPeak()
    {
        var d = Convert(HdrMode.Compress);
        Assert.InRange(d[0], 200, 254);
        Assert.Equal(255, d[4]);
    }
}
