using Zahvat.Editor;

namespace Zahvat.Tests;

public class EditorTests
{
    [Theory]
    [InlineData(0xE5484D, "#E5484D")]
    [InlineData(0x00000A, "#00000A")]
    public void HexRoundTrips(int rgb, string hex)
    {
        Assert.Equal(hex, EditRules.Hex(rgb));
        Assert.True(EditRules.TryParseHex(hex, out var back));
        Assert.Equal(rgb, back);
    }

    [Theory]
    [InlineData(" e5484d ", 0xE5484D)]
    [InlineData("#E5484D", 0xE5484D)]
    [InlineData("#E5484", -1)]
    [InlineData("#E5484G", -1)]
    [InlineData("##E5484D", -1)]
    [InlineData(null, -1)]
    public void HexParses(string? s, int want)
    {
        bool ok = EditRules.TryParseHex(s, out var rgb);
        Assert.Equal(want >= 0, ok);
        if (ok) Assert.Equal(want, rgb);
    }

    [Theory]
    [InlineData(new[] { 1, 2, 3 }, 2, 3, new[] { 2, 1, 3 })]
    [InlineData(new[] { 1, 2, 3 }, 9, 3, new[] { 9, 1, 2 })]
    public void RememberPutsColourFirstOnceWithinMax(int[] quick, int rgb, int max, int[] want) =>
        Assert.Equal(want, EditRules.Remember(quick, rgb, max));

    [Theory]
    [InlineData(0xE5484D)]
    [InlineData(0x30A46C)]
    [InlineData(0x8B7CF6)]
    [InlineData(0x808080)]
    public void HsvRoundTrips(int rgb)
    {
        var (h, s, v) = EditRules.ToHsv(rgb);
        Assert.Equal(rgb, EditRules.FromHsv(h, s, v));
    }

    [Theory]
    [InlineData(0, 1)]
    [InlineData(30, 30)]
    [InlineData(99, 60)]
    public void ThicknessClamps(int t, int want) => Assert.Equal(want, EditRules.ClampThickness(t));

    [Theory]
    [InlineData(4, 1, 6)]
    [InlineData(5, 1, 6)]
    [InlineData(5, -1, 4)]
    [InlineData(60, 1, 60)]
    [InlineData(1, -1, 1)]
    public void ThicknessStepsToNextPreset(int value, int dir, int want) =>
        Assert.Equal(want, EditRules.StepThickness(value, dir));

    [Theory]
    [InlineData(" 12 ", 12)]
    [InlineData("60", 60)]
    [InlineData("0", -1)]
    [InlineData("61", -1)]
    [InlineData("-3", -1)]
    [InlineData("4x", -1)]
    public void ThicknessParses(string s, int want)
    {
        bool ok = EditRules.TryParseThickness(s, out var t);
        Assert.Equal(want > 0, ok);
        if (ok) Assert.Equal(want, t);
    }

    [Theory]
    [InlineData("shot.JPEG", "jpg", "jpeg")]
    [InlineData("shot.tif", "tiff", "tif")]
    [InlineData("shot.webp", "png", "png")]
    public void EditKeepsWritableOwnFormat(string file, string format, string ext) =>
        Assert.Equal((format, ext), EditRules.EditFormat(Path.Combine("d", file), "png", "png"));

    [Theory]
    [InlineData("shot.png", "shot (правка 3).png")]
    [InlineData("shot (правка 2).png", "shot (правка 3).png")]
    public void EditPathTakesFirstFreeNameBesideFile(string file, string want)
    {
        var dir = Path.Combine("d", "pics");
        var taken = new[] { "shot (правка).png", "shot (правка 2).png" }.Select(n => Path.Combine(dir, n)).ToHashSet();
        Assert.Equal(Path.Combine(dir, want), EditRules.NextEditPath(Path.Combine(dir, file), "png", taken.Contains));
    }
}
