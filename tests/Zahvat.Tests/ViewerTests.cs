/*
 * Checks that every viewable extension has an icon and that folder listing filters and sorts
 * naturally. It also parses a minimal AVIF file built here box by box and checks the primary
 * item's bytes, size and colour properties.
 */
using System.Text;
using Zahvat.Viewer;

namespace Zahvat.Tests;

public class ViewerTests
{
    [Fact]
    public void EveryViewedExtensionHasAFileIcon()
    {
        Assert.All(ViewRules.Extensions, ext => Assert.True(FileIcons.Map.ContainsKey(ext), ext));
    }

    [Fact]
    public void FolderOrderKeepsViewableFilesInNaturalOrder()
    {
        // notes.txt is not viewable and is dropped. The rest sort without regard to case, with
        // numbers compared by value, so img2 comes before img10.
        var files = new[] { "/f/img10.png", "/f/notes.txt", "/f/img2.PNG", "/f/IMG1.jpg", "/f/doc.pdf" };
        Assert.Equal(new[] { "/f/doc.pdf", "/f/IMG1.jpg", "/f/img2.PNG", "/f/img10.png" },
                     ViewRules.FolderOrder(files));
    }

    [Fact]
    public void AvifParseFindsPrimaryFrameAndProperties()
    {
        // Big-endian in n bytes, e.g. Be(640, 4) gives 00 00 02 80.
        static byte[] Be(uint v, int n) => Enumerable.Range(0, n).Select(i => (byte)(v >> (8 * (n - 1 - i)))).ToArray();
        // Each box starts with a 4-byte size that counts its own 8-byte header, followed by the
        // 4-character type.
        static byte[] Box(string type, params byte[][] parts)
        {
            var body = parts.SelectMany(p => p).ToArray();
            return [.. Be((uint)body.Length + 8, 4), .. Encoding.ASCII.GetBytes(type), .. body];
        }
        byte[] full = [0, 0, 0, 0];
        byte[] av1 = [0x12, 0x34, 0x56];
        // The iloc entry gives the frame's absolute file offset and length, and ipma links item 1
        // to the ispe and colr properties.
        byte[] Meta(uint offset) => Box("meta", full,
            Box("pitm", full, Be(1, 2)),
            Box("iinf", full, Be(1, 2), Box("infe", [2, 0, 0, 0], Be(1, 2), Be(0, 2), Encoding.ASCII.GetBytes("av01"))),
            Box("iloc", full, [0x44, 0x00], Be(1, 2), Be(1, 2), Be(0, 2), Be(1, 2), Be(offset, 4), Be((uint)av1.Length, 4)),
            Box("iprp",
                Box("ipco", Box("ispe", full, Be(640, 4), Be(480, 4)),
                            Box("colr", Encoding.ASCII.GetBytes("nclx"), Be(9, 2), Be(16, 2), Be(0, 2), [0x80])),
                Box("ipma", full, Be(1, 4), Be(1, 2), [2, 1, 2])));
        var ftyp = Box("ftyp", Encoding.ASCII.GetBytes("avifavif"));
        // The offset is written in a fixed 4 bytes, so Meta(0) is exactly as long as Meta(at).
        // Adding the 8-byte mdat header lands on the first AV1 byte.
        uint at = (uint)(ftyp.Length + Meta(0).Length + 8);
        byte[] file = [.. ftyp, .. Meta(at), .. Box("mdat", av1)];

        var item = AvifMf.Parse(file);

        Assert.Equal(av1, item.Av1);
        // The 0x80 byte after the nclx values sets the full-range flag.
        Assert.Equal((640, 480, 9, 16, 0, true), (item.Width, item.Height, item.Primaries, item.Transfer, item.Matrix, item.FullRange));
    }
}
