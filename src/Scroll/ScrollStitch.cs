using System.Runtime.InteropServices;

namespace Zahvat.Scroll;

/// <summary>
/// Склейка кадров одной прокрутки: находит полосу, что двигается между неподвижными
/// шапкой и подвалом, её сдвиг против прошлого кадра, и подклеивает новые строки снизу.
/// </summary>
internal sealed class ScrollStitch
{
    public enum Step { NoMove, Moved, Unsure }
    public enum Span { Auto, Full, Moving }

    readonly int _w, _h;
    // Rows of the stitched page: row p shows row p - TotalShift of the last frame.
    readonly List<byte[]> _rows = new();
    int _bot;                 // нижняя граница полосы в последнем кадре; ниже — подвал
    int _x0, _x1;             // столбцы, что двигались, по всем шагам

    public int Steps { get; private set; }
    public int Seams { get; private set; }
    public int LastShift { get; private set; }
    public int LastBand { get; private set; }
    public int TotalShift { get; private set; }
    public int ResultX0 { get; private set; }
    public int FirstTop { get; private set; }
    public byte[] LastFrame { get; private set; }

    /// <summary>Высота склейки вместе с шапкой и подвалом.</summary>
    public int CommittedHeight => TotalShift + _h;

    public ScrollStitch(int width, int height, byte[] first)
    {
        (_w, _h) = (width, height);
        LastFrame = first;
        _bot = height;
        for (var y = 0; y < height; y++) _rows.Add(Row(first, y));
    }

    /// <summary>Подклеивает кадр; expectedShift > 0 — ожидаемый сдвиг, по нему клеится несовпавший кадр.</summary>
    public Step Add(byte[] frame, int expectedShift)
    {
        if (!Diff(LastFrame, frame, 0, _w, out var top, out var bot, out var x0, out var x1)) return Step.NoMove;
        var shift = FindShift(LastFrame, frame, top, bot, x0, x1, expectedShift);
        if (shift == 0) return Step.NoMove;
        if (shift < 0)
        {
            // A small block changing in place (a caret, an animation) is not a scroll.
            if (Steps > 0 && bot - top < LastBand / 2) return Step.NoMove;
            if (expectedShift <= 0) return Step.Unsure;
            shift = Math.Min(expectedShift, bot - top);
            Seams++;
        }
        if (Steps == 0 || top < FirstTop) FirstTop = top;
        (_x0, _x1) = Steps == 0 ? (x0, x1) : (Math.Min(_x0, x0), Math.Max(_x1, x1));
        Steps++;
        LastShift = shift;
        LastBand = bot - top;
        // Rows below the band (the first frame's footer) are dropped before the new rows go on.
        if (_rows.Count > TotalShift + bot) _rows.RemoveRange(TotalShift + bot, _rows.Count - TotalShift - bot);
        TotalShift += shift;
        _bot = bot;
        for (var p = Math.Max(_rows.Count, TotalShift); p < TotalShift + bot; p++) _rows.Add(Row(frame, p - TotalShift));
        LastFrame = frame;
        return Step.Moved;
    }

    /// <summary>Столбцы [X0, X1), что двигались.</summary>
    public (int X0, int X1) ScrolledSpan() => (_x0, _x1);

    /// <summary>Изменилось ли что-то вне двигавшихся столбцов.</summary>
    public bool ChangedOutside(byte[] prev, byte[] cur)
        => Diff(prev, cur, 0, _x0, out _, out _, out _, out _) || Diff(prev, cur, _x1, _w, out _, out _, out _, out _);

    public static bool SameFrame(byte[] a, byte[] b) => a.AsSpan().SequenceEqual(b);

    /// <summary>Склеенная картинка: шапка первого кадра, полоса, подвал последнего — не выше maxHeight.</summary>
    public byte[] Result(out int width, out int height, int maxHeight, Span span)
    {
        var (x0, x1) = (0, _w);
        var moving = span == Span.Moving || span == Span.Auto && _x1 - _x0 < _w * 0.70;
        if (moving && _x1 > _x0) (x0, x1) = (_x0, _x1);
        ResultX0 = x0;
        width = x1 - x0;
        height = Math.Min(CommittedHeight, maxHeight);
        var dst = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
        {
            var row = y < TotalShift + _bot ? _rows[y] : Row(LastFrame, y - TotalShift);
            Buffer.BlockCopy(row, x0 * 4, dst, y * width * 4, width * 4);
        }
        return dst;
    }

    /// <summary>Строка результата, что показывает строку frameRow последнего кадра.</summary>
    public int LastFrameRow(int frameRow) => frameRow < FirstTop ? frameRow : frameRow + TotalShift;

    byte[] Row(byte[] f, int y) => f.AsSpan(y * _w * 4, _w * 4).ToArray();

    /// <summary>Строки [top, bot) и столбцы [x0, x1), где кадры различаются, в пределах столбцов [c0, c1).</summary>
    bool Diff(byte[] a, byte[] b, int c0, int c1, out int top, out int bot, out int x0, out int x1)
    {
        (top, bot, x0, x1) = (_h, 0, c1, c0);
        if (c1 <= c0) return false;
        var pa = MemoryMarshal.Cast<byte, uint>(a);
        var pb = MemoryMarshal.Cast<byte, uint>(b);
        for (var y = 0; y < _h; y++)
        {
            var ra = pa.Slice(y * _w + c0, c1 - c0);
            var rb = pb.Slice(y * _w + c0, c1 - c0);
            var first = ra.CommonPrefixLength(rb);
            if (first == ra.Length) continue;
            var last = ra.Length - 1;
            while (ra[last] == rb[last]) last--;
            top = Math.Min(top, y);
            bot = y + 1;
            x0 = Math.Min(x0, c0 + first);
            x1 = Math.Max(x1, c0 + last + 1);
        }
        return bot > 0;
    }

    /// <summary>
    /// Сдвиг полосы: новая строка i совпадает со старой i + shift. Берётся сдвиг с наибольшим
    /// числом совпавших непустых строк при не более 10% несовпавших; -1 — не нашёлся.
    /// </summary>
    int FindShift(byte[] old, byte[] cur, int top, int bot, int x0, int x1, int expected)
    {
        var band = bot - top;
        // Rows are compared without the edge columns: a scrollbar thumb there moves at its own pace.
        var e = Math.Min(64, (x1 - x0) / 4);
        var ho = Hashes(old, top, bot, x0 + e, x1 - e, out var flat);
        var hc = Hashes(cur, top, bot, x0 + e, x1 - e, out _);
        int best = -1, bestGood = 0;
        for (var s = 0; s <= band - Math.Max(4, band / 8); s++)
        {
            int good = 0, bad = 0, n = band - s;
            for (var i = 0; i < n && bad <= n / 10; i++)
                if (hc[i] != ho[i + s]) bad++;
                else if (!flat[i + s]) good++;
            if (bad > n / 10 || good == 0) continue;
            // A tie goes to the shift nearer the expected one, else to the smaller.
            if (good > bestGood || good == bestGood && expected > 0 && Math.Abs(s - expected) < Math.Abs(best - expected))
                (best, bestGood) = (s, good);
        }
        return best;
    }

    int[] Hashes(byte[] f, int top, int bot, int x0, int x1, out bool[] flat)
    {
        var h = new int[bot - top];
        flat = new bool[bot - top];
        for (var y = top; y < bot; y++)
        {
            var row = f.AsSpan((y * _w + x0) * 4, (x1 - x0) * 4);
            var hc = new HashCode();
            hc.AddBytes(row);
            h[y - top] = hc.ToHashCode();
            var px = MemoryMarshal.Cast<byte, uint>(row);
            flat[y - top] = px.IndexOfAnyExcept(px[0]) < 0;
        }
        return h;
    }
}
