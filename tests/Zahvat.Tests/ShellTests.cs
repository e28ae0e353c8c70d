/*
 * Round-trips user settings, recovery from a broken settings file, hotkey labels, the
 * single-instance open pipe and the update fetch against a local server. Each settings test calls
 * TempDir first, so that Settings.Load and Save work inside a fresh directory. The environment
 * variables set here are process-wide and stay set after each test.
 */
using System.Net;
using System.Net.Sockets;

namespace Zahvat.Tests;

public class ShellTests
{
    static string TempDir()
    {
        // A new GUID per call keeps runs from seeing files left by earlier tests.
        var dir = Path.Combine(Path.GetTempPath(), "zahvat-shell-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        // Settings is pointed here, so settings.json in this directory is the file that Load reads
        // and Save writes.
        Environment.SetEnvironmentVariable("ZAHVAT_SETTINGS_DIR", dir);
        return dir;
    }

    [Fact]
    public void SettingsSavedAndLoadedBack()
    {
        TempDir();
        var s = Settings.Load();
        s.Format = "tiff";
        s.RegionKey = new Hotkey(0x41, 6);
        s.Folder = "/tmp/снимки";
        s.EditorColors = ["#FF0000", "#00FF00"];
        s.Save();

        var back = Settings.Load();
        Assert.False(back.WasReset);
        // "tiff" is stored as the format, but the file extension it maps to is "tif".
        Assert.Equal("tif", back.Extension);
        Assert.Equal((0x41, 6), (back.RegionKey.Key, back.RegionKey.Mods));
        Assert.Equal("/tmp/снимки", back.Folder);
        Assert.Equal(["#FF0000", "#00FF00"], back.EditorColors);
    }

    /// <summary>
    /// Truncated JSON fails to parse and fills ResetError; "null" parses without error but still
    /// yields no settings. Both cases fall back to defaults.
    /// </summary>
    [Theory]
    [InlineData("{ \"Format\": ", true)]
    [InlineData("null", false)]
    public void BrokenFileIsResetAndKept(string text, bool hasError)
    {
        var dir = TempDir();
        File.WriteAllText(Path.Combine(dir, "settings.json"), text);

        var s = Settings.Load();
        Assert.True(s.WasReset);
        Assert.Equal(hasError, s.ResetError != null);
        Assert.Equal("png", s.Format);
        Assert.True(s.BadSaved);
        // The bad text is kept byte for byte in a side file named by BadFile, inside the same
        // directory.
        Assert.Equal(text, File.ReadAllText(Path.Combine(dir, s.BadFile)));
    }

    /// <summary>
    /// Modifier bits as used here: 1 Alt, 2 Ctrl, 4 Shift, and 15 adds Win. Key 0 reads as unset,
    /// and a key without a name falls back to hex.
    /// </summary>
    [Theory]
    [InlineData(0x2C, 0, "PrtSc")]
    [InlineData(0x2C, 4, "Shift+PrtSc")]
    [InlineData(0x53, 15, "Win+Ctrl+Alt+Shift+S")]
    [InlineData(0x74, 2, "Ctrl+F5")]
    [InlineData(0x63, 1, "Alt+Num 3")]
    [InlineData(0x20, 0, "Пробел")]
    [InlineData(0xBA, 0, "0xBA")]
    [InlineData(0, 0, "не задано")]
    public void HotkeyText(int vk, int mods, string text)
        => Assert.Equal(text, new Hotkey(vk, mods).ToString());

    [Fact]
    public async Task OpenPipeSendReachesListener()
    {
        var got = new TaskCompletionSource<string>();
        // TrySetResult, not SetResult, so a second message can't throw inside the listener
        // callback.
        OpenPipe.Listen(p => got.TrySetResult(p));
        Assert.True(OpenPipe.Send("/tmp/снимок 1.png"));
        // The five-second limit makes a lost message fail the test instead of hanging it.
        Assert.Equal("/tmp/снимок 1.png", await got.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Theory]
    [InlineData("/api/zahvat/latest", "9.0.0")]
    [InlineData("/api/zahvat/other", null)]
    public async Task FetchFromUpdateServer(string path, string? version)
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, """{"latest":{"version":"9.0.0","url":"https://valvavex.ru/zahvat/9.0.0","date":"2026-12-01","notes":["x"]}}""");
        // Binding port 0 lets the OS choose a free port, which is read back and released for the
        // update server.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using var server = UpdateServer.Server.Start(file, port);
        // Only the exact latest path returns the release; any other path must make FetchAsync
        // return null.
        Environment.SetEnvironmentVariable("ZAHVAT_UPDATE_URL", $"http://localhost:{port}{path}");

        var info = await UpdateCheck.FetchAsync("1.0.1");
        Assert.Equal(version, info?.Version);
        if (info != null) Assert.True(UpdateCheck.IsNewer(info.Version, "1.0.1"));
    }
}
