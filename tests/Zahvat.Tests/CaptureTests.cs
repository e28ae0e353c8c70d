using BitMiracle.LibJpeg.Classic;
using Zahvat.Capture;

namespace Zahvat.Tests;

public class CaptureTests
{
    [Fact]
    public void Jpeg444KeepsFullChromaAndColours()
    {
        // 8-px bands of alternating red and blue: 4:2:0 would blend them, 4:4:4 keeps them.
        const int w = 40, h = 20;
        var img = new Image32 { Width = w, Height = h, Bgra = new byte[w * h * 4] };
        for (int i = 0; i < w * h; i++)
        {
            var red = i % w / 8 % 2 == 0;
            img.Bgra[i * 4] = (byte)(red ? 40 : 220);
            img.Bgra[i * 4 + 1] = 50;
            img.Bgra[i * 4 + 2] = (byte)(red ? 200 : 30);
            img.Bgra[i * 4 + 3] = 255;
        }
        var ms = new MemoryStream();
        Jpeg444.Write(img, 90, ms);
        var jpg = ms.ToArray();

        int sof = 2;
        while (!(jpg[sof] == 0xFF && jpg[sof + 1] == 0xC0)) sof += 2 + (jpg[sof + 2] << 8 | jpg[sof + 3]);
        Assert.Equal(h, jpg[sof + 5] << 8 | jpg[sof + 6]);
        Assert.Equal(w, jpg[sof + 7] << 8 | jpg[sof + 8]);
        Assert.Equal(3, jpg[sof + 9]);
        for (int c = 0; c < 3; c++) Assert.Equal(0x11, jpg[sof + 11 + c * 3]);

        var d = new jpeg_decompress_struct(new jpeg_error_mgr());
        d.jpeg_stdio_src(new MemoryStream(jpg));
        d.jpeg_read_header(true);
        d.jpeg_start_decompress();
        var row = new[] { new byte[w * 3] };
        for (int y = 0; y < h; y++)
        {
            d.jpeg_read_scanlines(row, 1);
            for (int x = 0; x < w; x++)
                for (int c = 0; c < 3; c++)
                    Assert.InRange(row[0][x * 3 + c] - img.Bgra[(y * w + x) * 4 + 2 - c], -6, 6);
        }
    }

    [Fact]
    public void NextPathSkipsTakenNames()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            string name, got;
            do
            {
                name = Output.FileName("png", " x");
                File.WriteAllText(Path.Combine(dir, name), "");
                File.WriteAllText(Path.Combine(dir, Path.GetFileNameWithoutExtension(name) + " (2).png"), "");
                got = Output.NextPath(dir, "png", " x");
            } while (Output.FileName("png", " x") != name);   // the clock turned a second mid-way
            Assert.Equal(Path.Combine(dir, Path.GetFileNameWithoutExtension(name) + " (3).png"), got);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Theory]
    [InlineData(100, 50, true)]
    [InlineData(299, 249, true)]
    [InlineData(300, 100, false)]
    [InlineData(150, 250, false)]
    public void MonitorContainsIsHalfOpen(int x, int y, bool inside)
        => Assert.Equal(inside, new MonitorShot { X = 100, Y = 50, Width = 200, Height = 200 }.Contains(x, y));
}
