/*
 * Checks text helpers: masking the user profile in log lines, picking an error message from an
 * exception chain, and Russian wording for remaining trial days.
 */
namespace Zahvat.Tests;

public class TextTests
{
    [Fact]
    public void LogMaskHidesProfileButNotLongerName()
    {
        var line = @"C:\Users\ivan\Pictures и C:\Users\ivan.old\x";
        // The mask includes the trailing backslash, so "ivan.old" is left alone while "ivan\"
        // becomes "~\".
        Assert.Equal(@"~\Pictures и C:\Users\ivan.old\x", LogMask.Apply(line, @"C:\Users\ivan\"));
    }

    [Fact]
    public void ErrorTextFindsKnownCauseInChainAndJoinsPrefix()
    {
        var ex = new InvalidOperationException("x", new UnauthorizedAccessException());
        // The known cause sits in the inner exception, so For has to walk the chain.
        Assert.Equal(("Нет доступа к папке", "Выберите другую папку в настройках."), ErrorText.For(ex));
        // Join puts the prefix first and lowercases the title's first letter after the colon.
        Assert.Equal("Сохранение: нет доступа к папке", ErrorText.Join("Сохранение", ex, dialog: true).Message);
        Assert.True(ErrorText.IsFolder(ex));
        Assert.Equal(ErrorText.General, ErrorText.For(new Exception()).Message);
    }

    /// <summary>
    /// Russian noun agreement: numbers ending in 1 take "день", in 2–4 take "дня", and 11–14 (also
    /// 112) take "дней".
    /// </summary>
    [Theory]
    [InlineData(1, "день")]
    [InlineData(3, "дня")]
    [InlineData(5, "дней")]
    [InlineData(11, "дней")]
    [InlineData(21, "день")]
    [InlineData(22, "дня")]
    [InlineData(112, "дней")]
    public void TrialWordAgreesWithNumber(int n, string word) => Assert.Equal(word, TrialText.Word(n));

    [Fact]
    public void TrialRemainingRoundsUpToDays()
    {
        // Days rounds up: 47.98 hours gives 2 days, 3 hours gives the last day, and negative time
        // gives 0.
        Assert.Equal("осталось 2 дня", TrialText.Remaining(TrialText.Days(TimeSpan.FromHours(47.98))));
        Assert.Equal("последний день", TrialText.Remaining(TrialText.Days(TimeSpan.FromHours(3))));
        Assert.Equal(0, TrialText.Days(TimeSpan.FromHours(-1)));
    }
}
