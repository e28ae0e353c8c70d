namespace Zahvat;

/// <summary>Сторож флага «идёт съёмка»: флаг залип, если стоит без оверлея, прокрутки и диалога дольше предела.</summary>
internal sealed class BusyWatch
{
    /// <summary>Сколько флаг может стоять ни при чём, мс (проверка — раз в 10 с).</summary>
    const long LimitMs = 30_000;
    long _since;

    /// <summary>Начать отсчёт заново.</summary>
    public void Restart(long nowMs) => _since = nowMs;

    /// <summary>Залип ли флаг; всё, что не «занят без окон и диалога», начинает отсчёт заново.</summary>
    public bool Stuck(long nowMs, bool busy, bool alive, bool dialog)
    {
        if (!busy || alive || dialog) { Restart(nowMs); return false; }
        return nowMs - _since >= LimitMs;
    }

    /// <summary>Сколько мс прошло с начала отсчёта.</summary>
    public long Elapsed(long nowMs) => nowMs - _since;
}
