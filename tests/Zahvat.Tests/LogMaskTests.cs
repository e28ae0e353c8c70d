namespace Zahvat.Tests;

public class LogMaskTests
{
    [Fact]
    public void ProfileIsMaskedButLongerNameStays()
    {
        var line = @"C:\Users\ivan\Pictures и C:\Users\ivan.old\x";
        Assert.Equal(@"~\Pictures и C:\Users\ivan.old\x", LogMask.Apply(line, @"C:\Users\ivan\"));
    }
}
