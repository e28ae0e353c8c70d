using Zahvat.Scroll;

namespace Zahvat.Tests;

public class ScrollTests
{
    // Frames are 40 px wide: a 10-row header, 80 rows of view, a 10-row footer.
    const int W = 40, H = 100, Top = 10, View = 80;
    static readonly byte[] Fixed = Noise(H, 9);

    static byte[] Noise(int rows, int seed)
    {
        var b = new byte[rows * W * 4];
        new Random(seed).NextBytes(b);
        for (var i = 3; i < b.Length; i += 4) b[i] = 255;
        return b;
    }

    static void CopyRow(byte[] src, int sy, int x0, int x1, byte[] dst, int dy)
        => Buffer.BlockCopy(src, (sy * W + x0) * 4, dst, (dy * W + x0) * 4, (x1 - x0) * 4);

    /// <summary>Columns [0, split) show main at mainAt, the rest show side at sideAt.</summary>
    static byte[] Frame(byte[] main, int mainAt, byte[]? side = null, int sideAt = 0, int split = W)
    {
        var f = (byte[])Fixed.Clone();
        for (var r = 0; r < View; r++)
        {
            CopyRow(main, mainAt + r, 0, split, f, Top + r);
            if (side != null) CopyRow(side, sideAt + r, split, W, f, Top + r);
        }
        return f;
    }

    static byte[] Rows(byte[] img, int width, int y, int n, int x0 = 0, int x1 = -1)
    {
        if (x1 < 0) x1 = width;
        var o = new byte[n * (x1 - x0) * 4];
        for (var i = 0; i < n; i++) Buffer.BlockCopy(img, ((y + i) * width + x0) * 4, o, i * (x1 - x0) * 4, (x1 - x0) * 4);
        return o;
    }

    [Fact]
    public void FramesAtKnownOffsetsStitchBackToThePicture()
    {
        var page = Noise(300, 1);
        var st = new ScrollStitch(W, H, Frame(page, 0));
        foreach (var at in new[] { 30, 65, 120, 180, 220 })
            Assert.Equal(ScrollStitch.Step.Moved, st.Add(Frame(page, at), 0));
        Assert.Equal(ScrollStitch.Step.NoMove, st.Add(Frame(page, 220), 0));

        var img = st.Result(out var w, out var h, 30_000, ScrollStitch.Span.Auto);
        Assert.Equal((W, Top + 300 + H - Top - View), (w, h));
        Assert.Equal(Rows(Fixed, W, 0, Top), Rows(img, W, 0, Top));
        Assert.Equal(page, Rows(img, W, Top, 300));
        Assert.Equal(Rows(Fixed, W, Top + View, H - Top - View), Rows(img, W, Top + 300, H - Top - View));
        Assert.Equal((0, 40), (st.Seams, st.LastShift));

        var capped = st.Result(out _, out h, 150, ScrollStitch.Span.Full);
        Assert.Equal(150, h);
        Assert.Equal(Rows(img, W, 0, 150), capped);
    }

    [Theory]
    [InlineData(0, false, 0, H)]
    [InlineData(25, true, 1, H + 25)]
    public void UnmatchedFrameIsUnsureOrGluedByTheGuess(int expected, bool moved, int seams, int height)
    {
        var st = new ScrollStitch(W, H, Frame(Noise(100, 1), 0));
        Assert.Equal(moved ? ScrollStitch.Step.Moved : ScrollStitch.Step.Unsure, st.Add(Frame(Noise(100, 2), 0), expected));
        Assert.Equal((seams, height), (st.Seams, st.CommittedHeight));
    }

    [Fact]
    public void PartThatScrollsOnItsOwnIsComposedAtItsPlace()
    {
        const int split = 30;
        var (page, side) = (Noise(150, 1), Noise(130, 2));
        var main = new ScrollStitch(W, H, Frame(page, 0, side, 0, split));
        Assert.Equal(ScrollStitch.Step.Moved, main.Add(Frame(page, 40, side, 0, split), 0));
        Assert.Equal(ScrollStitch.Step.Moved, main.Add(Frame(page, 70, side, 0, split), 0));
        Assert.Equal((0, split), main.ScrolledSpan());

        // As ScrollCapture.FindParts and Drive run a part.
        var part = new ScrollStitch(W, H, Frame(page, 70, side, 0, split));
        Assert.Equal(ScrollStitch.Step.Moved, part.Add(Frame(page, 70, side, 30, split), 0));
        Assert.Equal((split, W), part.ScrolledSpan());
        Assert.False(part.ChangedOutside(Frame(page, 70, side, 30, split), Frame(page, 70, side, 50, split)));
        Assert.True(part.ChangedOutside(Frame(page, 70, side, 30, split), Frame(page, 40, side, 30, split)));
        Assert.Equal(ScrollStitch.Step.Moved, part.Add(Frame(page, 70, side, 50, split), 0));

        var bg = main.Result(out var bw, out var bh, 30_000, ScrollStitch.Span.Full);
        var pb = part.Result(out var pw, out var ph, 30_000, ScrollStitch.Span.Moving);
        var parts = new List<ScrollCompose.Part> { new() { Bgra = pb, Width = pw, Height = ph,
            X0 = part.ResultX0 - main.ResultX0, From = part.FirstTop, At = main.LastFrameRow(part.FirstTop) } };
        var img = ScrollCompose.Compose(bg, bw, bh, parts, 30_000, out var ih);

        Assert.Equal(70 + 50 + H, ih);
        Assert.Equal(Rows(page, W, 0, 150, 0, split), Rows(img, W, Top, 150, 0, split));
        Assert.Equal(Rows(side, W, 0, 130, split, W), Rows(img, W, 70 + Top, 130, split, W));
        Assert.Equal(Rows(bg, W, bh - 1, 1, 0, split), Rows(img, W, ih - 1, 1, 0, split));

        ScrollCompose.Compose(bg, bw, bh, parts, 190, out ih);
        Assert.Equal(190, ih);
    }

    [Fact]
    public void ScrollbarThumbMovingAtItsOwnPaceDoesNotBreakTheMatch()
    {
        // A classic scrollbar in columns [36, 40): its 20-row thumb moves 80 rows down over the page.
        var page = Noise(300, 1);
        byte[] WithBar(int at)
        {
            var f = Frame(page, at);
            for (var r = 0; r < View; r++)
                for (var x = 36; x < W; x++)
                    f.AsSpan(((Top + r) * W + x) * 4, 4).Fill(r >= at * 60 / 220 && r < at * 60 / 220 + 20 ? (byte)0x80 : (byte)0xF0);
            return f;
        }
        var st = new ScrollStitch(W, H, WithBar(0));
        foreach (var at in new[] { 30, 65, 120, 180, 220 })
            Assert.Equal(ScrollStitch.Step.Moved, st.Add(WithBar(at), 0));
        var img = st.Result(out _, out var h, 30_000, ScrollStitch.Span.Full);
        Assert.Equal((0, H + 220), (st.Seams, h));
        Assert.Equal(Rows(page, W, 0, 300, 0, 36), Rows(img, W, Top, 300, 0, 36));
    }

    [Fact]
    public void BlankStripAtThePageTopAndABlinkAtItsEndKeepRowsInPlace()
    {
        // The page's first 50 rows are blank, so the first step leaves the rows under the header as they were.
        var page = Noise(300, 1);
        page.AsSpan(0, 50 * W * 4).Fill(0xFF);
        var st = new ScrollStitch(W, H, Frame(page, 0));
        foreach (var at in new[] { 30, 65, 120, 180, 220 })
            Assert.Equal(ScrollStitch.Step.Moved, st.Add(Frame(page, at), 0));
        Assert.Equal(Top + st.TotalShift, st.LastFrameRow(Top));

        // At the page's end a caret blinks in the last screen, with a guess from the wheel.
        var blink = Frame(page, 220);
        for (var r = 60; r < 64; r++) blink.AsSpan(((Top + r) * W + 10) * 4, 2 * 4).Fill(0);
        Assert.Equal(ScrollStitch.Step.NoMove, st.Add(blink, 40));
        var img = st.Result(out _, out var h, 30_000, ScrollStitch.Span.Full);
        Assert.Equal((0, H + 220), (st.Seams, h));
        Assert.Equal(page, Rows(img, W, Top, 300));
    }
}
