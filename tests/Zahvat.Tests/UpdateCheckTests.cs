/*
 * Checks parsing of the update feed and version comparison.
 */
namespace Zahvat.Tests;

public class UpdateCheckTests
{
    [Fact]
    public void ParseTakesOwnSiteAndCleansNotes()
    {
        // Notes are trimmed, and empty strings and non-string entries such as 5 are dropped.
        var info = UpdateCheck.Parse("""
            {"latest":{"version":"1.2.3","url":"https://valvavex.ru/d/z.exe","date":"2026-12-01",
             "notes":["  новое  ", "", 5, "ещё"]}}
            """);
        Assert.NotNull(info);
        Assert.Equal("1.2.3", info!.Version);
        Assert.Equal(new[] { "новое", "ещё" }, info.Notes);
    }

    /// <summary>
    /// Each case is rejected: a link to another host, a two-part version, a missing url, a
    /// non-object root and invalid JSON.
    /// </summary>
    [Theory]
    [InlineData("""{"latest":{"version":"1.2.3","url":"https://evil.example/z.exe"}}""")]
    [InlineData("""{"latest":{"version":"1.2","url":"https://valvavex.ru/z.exe"}}""")]
    [InlineData("""{"latest":{"version":"1.2.3"}}""")]
    [InlineData("""[1]""")]
    [InlineData("""{broken""")]
    public void ParseRejectsWhatIsNotAnUpdate(string json) => Assert.Null(UpdateCheck.Parse(json));

    /// <summary>
    /// Parts compare as numbers, so 0.10.0 beats 0.9.0. An equal version is not newer, and an
    /// unparseable one is never newer.
    /// </summary>
    [Theory]
    [InlineData("0.10.0", "0.9.0", true)]
    [InlineData("1.0.1", "1.0.1", false)]
    [InlineData("1.0.0", "1.0.1", false)]
    [InlineData("x", "1.0.0", false)]
    public void IsNewerComparesAsVersions(string latest, string current, bool newer) =>
        Assert.Equal(newer, UpdateCheck.IsNewer(latest, current));
}
