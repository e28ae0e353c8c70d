namespace Zahvat.Tests;

public class OverlayTests
{
    [Fact]
    public void BusyWatchStuckAfterLimitUntilRestart()
    {
        var w = new BusyWatch();
        w.Restart(0);
        Assert.False(w.Stuck(20_000, busy: true, alive: false, dialog: false));
        Assert.True(w.Stuck(30_000, busy: true, alive: false, dialog: false));
        Assert.Equal(30_000, w.Elapsed(30_000));
        w.Restart(30_000);
        Assert.False(w.Stuck(50_000, busy: true, alive: false, dialog: false));
    }

    [Theory]
    [InlineData(false, false, false)]
    [InlineData(true, true, false)]
    [InlineData(true, false, true)]
    public void BusyWatchOtherTickRestartsClock(bool busy, bool alive, bool dialog)
    {
        var w = new BusyWatch();
        w.Restart(0);
        Assert.False(w.Stuck(40_000, busy, alive, dialog));
        Assert.False(w.Stuck(60_000, busy: true, alive: false, dialog: false));
        Assert.True(w.Stuck(70_000, busy: true, alive: false, dialog: false));
    }
}
