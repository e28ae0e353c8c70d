/*
 * Checks viewer rules: which exception becomes which open-error title, which paths count as
 * images, and how the fit-to-window zoom is worked out.
 */
using Zahvat.Viewer;

namespace Zahvat.Tests;

public class ViewRulesTests
{
    /// <summary>
    /// The inner FileNotFoundException must still be found through its plain Exception wrapper, and
    /// a bare Exception gets the general title.
    /// </summary>
    public static TheoryData<Exception, string> Errors => new()
    {
        { new PdfPasswordException(1), "PDF защищён паролем — откройте его в браузере." },
        { new Exception("x", new FileNotFoundException()), "Файла больше нет" },
        { new GbrAvifException("x"), "Не получилось раскрыть этот AVIF" },
        { new NotSupportedException(), "Windows не умеет открывать такой файл" },
        { new EndOfStreamException(), "Файл повреждён" },
        { new IOException("busy", unchecked((int)0x80070020)), "Файл занят другой программой" },
        { new Exception(), "Не получилось открыть картинку" },
    };

    [Theory]
    [MemberData(nameof(Errors))]
    public void OpenErrorNamesTheCause(Exception ex, string title) =>
        Assert.Equal(title, ViewRules.OpenError(ex, "a.png").Title);

    /// <summary>
    /// With the same NotSupportedException, the detail text depends on the file extension and names
    /// the missing codec.
    /// </summary>
    [Fact]
    public void OpenErrorHintsCodecForFormat() =>
        Assert.StartsWith("Для WebP", ViewRules.OpenError(new NotSupportedException(), "a.webp").Detail);

    [Theory]
    [InlineData("a.JPG", true)]
    [InlineData("b.pdf", true)]
    [InlineData("c.txt", false)]
    [InlineData("noext", false)]
    [InlineData(null, false)]
    public void IsImageByExtension(string? path, bool yes) => Assert.Equal(yes, ViewRules.IsImage(path));

    /// <summary>
    /// Zoom is the smaller of the two axis ratios, capped at 1: 4000×3000 in 1000×800 gives
    /// min(0.25, 0.267) = 0.25. At −90° the 3000×4000 image acts as 4000×3000, and zero width stays
    /// at 1.
    /// </summary>
    [Theory]
    [InlineData(4000, 3000, 0, 0.25)]
    [InlineData(200, 100, 0, 1.0)]
    [InlineData(3000, 4000, -90, 0.25)]
    [InlineData(0, 100, 0, 1.0)]
    public void FitZoomFitsAndNeverEnlarges(int w, int h, int rot, double zoom) =>
        Assert.Equal(zoom, ViewRules.FitZoom(w, h, rot, 1000, 800), 3);
}
