using System.Runtime.InteropServices;
using System.Windows;
using Zahvat.Capture;

namespace Zahvat.Scroll;

/// <summary>
/// Длинный снимок: крутим колесом содержимое рамки и склеиваем кадры, пока
/// страница не кончится; части, что крутятся отдельно сбоку, снимаются
/// своим прогоном и собираются с основной в одну картинку.
/// </summary>
internal sealed class ScrollCapture
{
    /// <summary>
    /// Drive stops once the committed height reaches this, and the same cap is passed to every
    /// Result and Compose call.
    /// </summary>
    public const int MaxHeight = 30_000;

    readonly Int32Rect _r;          // рамка, обрезанная по её экрану
    readonly Native.Monitor _mon;
    /// <summary>
    /// _stop is set by Done, Esc and Stop(); _cancel is set only by Cancel, and always together
    /// with _stop.
    /// </summary>
    bool _stop, _cancel;
    ScrollChrome _chrome = null!;
    bool _chained;           // найдена часть, что тянется дальше рамки — слоёв там больше одного

    public string? Note { get; private set; }
    public int Steps { get; private set; }

    public ScrollCapture(Int32Rect region)
    {
        // По центру рамки, не по её левому верхнему углу — он может попасть за
        // левую границу у трёхэкранной раскладки, и мы снимали бы не тот экран.
        var cx = region.X + region.Width / 2;
        var cy = region.Y + region.Height / 2;
        // If the centre lies on no monitor, the first monitor is used.
        _mon = Native.MonitorAt(cx, cy) ?? Native.Monitors()[0];
        var x0 = Math.Max(region.X, _mon.X);
        var y0 = Math.Max(region.Y, _mon.Y);
        var x1 = Math.Min(region.X + region.Width, _mon.X + _mon.Width);
        var y1 = Math.Min(region.Y + region.Height, _mon.Y + _mon.Height);
        // Clip to the monitor, but keep both sides at least 1 so frame buffers are never empty.
        // Example: X = -100, width 300 on a monitor at 0 gives x0 = 0 and width 200.
        _r = new Int32Rect(x0, y0, Math.Max(1, x1 - x0), Math.Max(1, y1 - y0));
    }

    public void Stop() => _stop = true;

    public async Task<Image32?> Run()
    {
        _chrome = new ScrollChrome(_r, _mon);
        _chrome.Done += () => _stop = true;
        _chrome.Cancel += () => { _cancel = true; _stop = true; };
        // Saved before anything moves the cursor, so the finally block can put it back.
        Native.GetCursorPos(out var home);
        using var keys = new Hotkeys(false);
        // Esc stops and keeps what was captured, like Done, not like Cancel.
        keys.Add(new Hotkey(0x1B /* Esc */, 0), () => _stop = true);
        try
        {
            _chrome.Show();
            await Task.Delay(150);
            StartKeeping();
            var first = await Settle();
            Keep(first, "");
            var main = new ScrollStitch(_r.Width, _r.Height, first);
            var ended = await Drive(main, "", findPoint: true);
            Steps = main.Steps;
            var parts = new List<ScrollStitch>();
            // Parts are searched only after the main run reached the end on its own, not after a
            // stop.
            if (ended && !_stop && WorthParts(main))
                await FindParts(main, parts);
            // A cancel during the part search also returns null; the finally block still restores
            // the cursor and closes the outline.
            if (_cancel) return null;

            var seams = main.Seams + parts.Sum(p => p.Seams);
            // A note already set by Drive, such as the height cap or giving up, takes priority
            // over the seam note.
            if (seams > 0 && Note == null)
                Note = (seams == 1 ? "В одном месте" : $"В {seams} местах")
                     + " страница менялась сама, и кадры не совпали — там склеено по шагу колеса, возможен небольшой шов.";
            if (parts.Count == 0)
            {
                var img = main.Result(out var iw, out var ih, MaxHeight, ScrollStitch.Span.Auto);
                return new Image32 { Width = iw, Height = ih, Bgra = img };
            }

            // Каждая часть снята при своём сдвиге страницы, поэтому основа
            // берётся целиком, а части ставятся в неё по своим местам.
            var background = main.Result(out var bw, out var bh, MaxHeight, ScrollStitch.Span.Full);
            // Part X0 values are made relative to this left edge.
            var bgX0 = main.ResultX0;
            var built = new List<ScrollCompose.Part>();
            foreach (var p in parts)
            {
                var frame = p.Result(out var pw, out var ph, MaxHeight, ScrollStitch.Span.Moving);
                built.Add(new ScrollCompose.Part
                {
                    Bgra = frame, Width = pw, Height = ph, X0 = p.ResultX0 - bgX0,
                    From = p.FirstTop, At = main.LastFrameRow(p.FirstTop),
                });
            }
            var composed = ScrollCompose.Compose(background, bw, bh, built, MaxHeight, out var composedHeight);
            App.Log($"С прокруткой: частей, что прокручиваются отдельно, — {parts.Count}");
            return new Image32 { Width = bw, Height = composedHeight, Bgra = composed };
        }
        finally
        {
            // Курсор мы сами поставили в рамку, чтобы прокручивать её содержимое, —
            // и после снятия он там и оставался бы. Если человек взял мышь,
            // трогать её мы не имеем права.
            if (!_tookMouse) SetCursorPos(home.X, home.Y);
            _chrome.Close();
        }
    }

    /// <summary>
    /// Крутит колесом и подклеивает кадры, пока страница не перестанет двигаться.
    /// true — дошли до конца; false — остановлено, отменено или дальше не склеить.
    /// </summary>
    private async Task<bool> Drive(ScrollStitch st, string keep, bool findPoint, bool part = false)
    {
        var notches = 3;
        var noMove = 0;
        var unsure = 0;
        // Only part runs arrive with a step already made: their probe in FindParts was exactly
        // three notches, hence the division by 3.
        var pxPerNotch = st.Steps > 0 ? st.LastShift / 3d : 0d;
        if (st.Steps > 0)
            notches = Math.Clamp((int)(st.LastBand * 0.5 / Math.Max(1d, pxPerNotch)), 1, 30);
        var last = st.LastFrame;
        var pending = 0d;              // ожидаемый сдвиг с последнего совпавшего кадра
        var pendingNotches = 0;
        while (!_stop)
        {
            await Wheel(notches);
            await Task.Delay(140);
            var frame = await Settle();
            // Only a cancel returns at once; a plain stop still adds this last frame.
            if (_stop && _cancel) return false;
            // A part run that changes pixels outside its own strip ends here, and _chained stops
            // any further part search.
            if (part && st.ChangedOutside(last, frame)) { _chained = true; return false; }
            pending += pxPerNotch * notches;
            pendingNotches += notches;
            // Expected shift since the last matched frame. Example: 40 px per notch after unsure
            // rounds of 4 and 2 notches gives 240.
            var guess = pxPerNotch > 0d ? (int)Math.Round(pending) : 0;
            Keep(frame, keep);
            var seamsBefore = st.Seams;
            var step = st.Add(frame, guess);
            if (step == ScrollStitch.Step.Unsure)
                Debug(last, frame);
            else if (step == ScrollStitch.Step.Moved)
            {
                last = frame;
                // A seam step was glued by the guess rather than measured, so it must not feed the
                // rate.
                if (st.Seams == seamsBefore)
                    pxPerNotch = (double)st.LastShift / Math.Max(1, pendingNotches);
                pending = 0d;
                pendingNotches = 0;
            }
            if (st.Seams > seamsBefore)
                App.Log("С прокруткой: кадр не совпал с прошлым — склеено по шагу колеса");

            if (step == ScrollStitch.Step.NoMove)
            {
                // The page did not move, so the notches just sent are taken back out of the
                // expectation.
                pending = Math.Max(0d, pending - pxPerNotch * notches);
                pendingNotches = Math.Max(0, pendingNotches - notches);
                if (++noMove >= 2)
                {
                    // Ни разу не сдвинулось — пробуем следующую точку, иначе это конец страницы.
                    if (findPoint && st.Steps == 0 && _point + 1 < Points.Length) { _point++; noMove = 0; }
                    else return true;
                }
            }
            else
            {
                noMove = 0;
                if (step == ScrollStitch.Step.Unsure)
                {
                    if (++unsure >= 3)
                    {
                        Note = "Дальше склеить не удалось: страница меняется сама — снято, сколько вышло.";
                        return false;
                    }
                    // Each unsure round halves the step, for example 8, 4, 2, never below 1.
                    notches = Math.Max(1, notches / 2);
                }
                else
                {
                    unsure = 0;
                    notches = Math.Clamp((int)(st.LastBand * 0.5 / Math.Max(1d, pxPerNotch)), 1, 30);
                    _chrome.SetHeight(st.CommittedHeight);
                    if (st.CommittedHeight >= MaxHeight)
                    {
                        // N0 groups digits by the current culture; commas become spaces, as in 30
                        // 000.
                        Note = $"Остановлено на {MaxHeight:N0} пикселей в высоту — длиннее снимок был бы слишком тяжёлым.".Replace(',', ' ');
                        return false;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Искать отдельные части есть смысл, только если основная прокрутка сдвинулась
    /// и после большого сдвига заняла не почти всю ширину рамки.
    /// </summary>
    private bool WorthParts(ScrollStitch main)
    {
        if (main.Steps == 0) return false;
        var (lo, hi) = main.ScrolledSpan();
        // After a move of more than half the frame height, the scrolled strip is reliable: a strip
        // of 70% or more of the width leaves no room for parts. Example: width 1000 and strip 750
        // means no search.
        if (main.TotalShift > _r.Height / 2)
            return hi - lo < _r.Width * 0.70;
        return true;
    }

    /// <summary>
    /// Кроме основной прокрутки могут крутиться и отдельные части — панели
    /// сбоку. Ставим курсор по очереди в точки, что ещё не заняты снятыми
    /// частями, пробуем колесо, и если там что-то сдвинулось — снимаем эту
    /// часть своим прогоном, как основную.
    /// </summary>
    private async Task FindParts(ScrollStitch main, List<ScrollStitch> parts)
    {
        var (W, H) = (_r.Width, _r.Height);
        // After Drive, _point is still the point the main run scrolled under.
        var mainPoint = _point;
        var taken = new List<(int A, int B)>();    // полосы по ширине, что уже сняты
        var span = main.ScrolledSpan();
        // The main strip is marked taken only when the main run moved far enough to measure it.
        if (main.TotalShift > H / 2) taken.Add(span);
        for (var p = 0; p < Points.Length && !_stop && !_chained; p++)
        {
            if (p == mainPoint) continue;       // под ней уже крутилась основная
            var px = (int)(W * Points[p].X);
            // Points within 8 px of a taken strip are skipped.
            if (taken.Any(t => px >= t.A - 8 && px < t.B + 8)) continue;
            _point = p;
            // This check comes before Place, because Place resets the spot that user movement is
            // measured against.
            await YieldMouse();
            if (_stop) break;
            Place(_r.X + px, _r.Y + (int)(H * Points[p].Y));
            await Task.Delay(150);
            var before = await Settle();
            await Wheel(3);
            await Task.Delay(140);
            var after = await Settle();
            if (_stop || ScrollStitch.SameFrame(before, after)) continue;
            var st = new ScrollStitch(W, H, before);
            if (st.Add(after, 0) != ScrollStitch.Step.Moved) continue;
            var (x0, x1) = st.ScrolledSpan();
            // Почти во всю ширину или поверх уже снятого — это не отдельная часть.
            var twice = taken.Any(t => Math.Min(x1, t.B) - Math.Max(x0, t.A) > 16);
            // A part that spans the width or overlaps a taken strip by more than 16 px ends the
            // whole search.
            if (x1 - x0 >= W * 0.9 || twice) { _chained = true; break; }
            var tag = $"part{parts.Count + 1}";
            Keep(before, tag); Keep(after, tag);
            // The part is kept even if its run ended early.
            await Drive(st, tag, findPoint: false, part: true);
            parts.Add(st);
            taken.Add(st.ScrolledSpan());
        }
    }

    // Лог отладки у этой версии не ведётся — в вызовах он оставлен пустыми
    // методами, потому что места они отмечают правильные и возвращать будет проще.
    void StartKeeping() { }
    void Keep(byte[] frame, string sub) { }
    void Debug(byte[] prev, byte[] cur) { }

    /// <summary>Кадр после прокрутки: ждём, пока картинка перестанет меняться.</summary>
    private async Task<byte[]> Settle()
    {
        var a = await Grab();
        // Up to ten more grabs, 60 ms apart. A page that never settles yields its last grab.
        for (var i = 0; i < 10 && !_cancel; i++)
        {
            await Task.Delay(60);
            var b = await Grab();
            if (ScrollStitch.SameFrame(a, b)) return b;
            a = b;
        }
        return a;
    }

    private async Task<byte[]> Grab()
    {
        // A panel lying on the frame would appear in the frame, so it is hidden for the grab and
        // shown again in finally.
        if (_chrome.Overlaps) { _chrome.Hide(true); await Task.Delay(40); }
        try
        {
            // Экран может не сняться с первого раза — пробуем дважды.
        var name = _mon.Name;
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var shots = await Task.Run(() => ScreenCapture.CaptureAll(HdrMode.Exact, null, name));
            var shot = shots.FirstOrDefault(x => string.Equals(x.DeviceName, name, StringComparison.OrdinalIgnoreCase))
                       ?? shots.FirstOrDefault(x => x.Contains(_r.X, _r.Y));   // fallback-сопоставление для случая, когда имя устройства не матчится
            if (shot != null) return Crop(shot);
        }
        // This propagates out of Run; its finally block still runs.
        throw new InvalidOperationException("Экран с областью не снялся");
        }
        finally { if (_chrome.Overlaps) _chrome.Hide(false); }
    }

    private byte[] Crop(MonitorShot s)
    {
        var w = _r.Width;
        var h = _r.Height;
        // The constructor clipped the frame to this monitor, so these offsets stay inside the
        // shot.
        var ox = _r.X - s.X;
        var oy = _r.Y - s.Y;
        var dst = new byte[w * h * 4];
        // Построчно: кусок кадра тянется по горизонтали ровными полосками.
        for (var row = 0; row < h; row++)
            Buffer.BlockCopy(s.Bgra, ((oy + row) * s.Width + ox) * 4,
                dst, row * w * 4, w * 4);
        return dst;
    }

    /// <summary>
    /// Точки в долях рамки, куда по очереди ставим курсор для колеса:
    /// сначала центр, затем по бокам, затем выше и ниже.
    /// </summary>
    private static readonly (double X, double Y)[] Points =
    {
        (0.50, 0.50),
        (0.25, 0.50), (0.75, 0.50),
        (0.12, 0.50), (0.88, 0.50),
        (0.50, 0.25), (0.50, 0.75),
    };

    /// <summary>
    /// Index into Points used by Wheel; the main run may advance it, and FindParts sets it per
    /// part.
    /// </summary>
    private int _point;
    internal const int TakeSlack = 24;          // сдвиг курсора больше этого (пиксели) — мышь взял человек
    internal const int ResumeStillMs = 800;     // столько курсор стоит в рамке, чтобы продолжить

    [DllImport("user32.dll")]
    private static extern uint SendInput(uint n, Input[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern bool SetCursorPos(int x, int y);

    /// <summary>
    /// Matches the 64-bit INPUT: type at 0, then MOUSEINPUT from 8, with dwExtraInfo at 32.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    struct Input { [FieldOffset(0)] public int Type; [FieldOffset(8)] public int Dx; [FieldOffset(12)] public int Dy; [FieldOffset(16)] public int MouseData; [FieldOffset(20)] public int Flags; [FieldOffset(24)] public int Time; [FieldOffset(32)] public nint Extra; }
    const int WheelFlag = 0x0800;

    private async Task Wheel(int notches)
    {
        // Type 0 is mouse input; -120 is one notch rotated toward the user, which scrolls down.
        var one = new[] { new Input { Type = 0, MouseData = -120, Flags = WheelFlag } };
        var (fx, fy) = Points[_point];
        for (var i = 0; i < notches && !_stop; i++)
        {
            await YieldMouse();    // мышь взял человек — ждём, пока он вернёт курсор в рамку
            if (_stop) break;
            // Место ставим перед каждым щелчком, чтобы колесо шло в рамку.
            Place(_r.X + (int)(_r.Width * fx), _r.Y + (int)(_r.Height * fy));
            // The size passed must be the marshaled size of Input, 40.
            SendInput(1, one, Marshal.SizeOf<Input>());
            await Task.Delay(15);
        }
    }

    private Native.POINT _placed;
    private bool _placedSet, _tookMouse;

    private void Place(int x, int y)
    {
        SetCursorPos(x, y);
        // The reference spot for YieldMouse: any move past TakeSlack from here counts as the
        // user's.
        _placed = new Native.POINT { X = x, Y = y };
        _placedSet = true;
    }

    /// <summary>Курсор ушёл от поставленного места дальше допуска.</summary>
    internal static bool Taken(Native.POINT placed, Native.POINT now)
        => Math.Abs(now.X - placed.X) > TakeSlack || Math.Abs(now.Y - placed.Y) > TakeSlack;

    /// <summary>
    /// Если курсор сдвинули с того места, куда мы его поставили, — мышь взял
    /// человек: ставим паузу и ждём, пока курсор не простоит в рамке
    /// (не над панелью) положенное время.
    /// </summary>
    private async Task YieldMouse()
    {
        if (!_placedSet) return;             // Курсор мы еще не трогали
        Native.GetCursorPos(out var cur);
        if (!Taken(_placed, cur)) return;    // И на месте
        // From here on, the cursor is not put back at the end.
        _tookMouse = true;
        _chrome.SetPaused(true);
        App.Log("С прокруткой: мышь взял человек — пауза");
        var last = cur;
        var stillMs = 0;
        while (!_stop)
        {
            await Task.Delay(100);
            Native.GetCursorPos(out var now);
            // Only a still cursor inside the frame and away from the panel counts.
            var onFrame = now.X >= _r.X && now.X < _r.X + _r.Width && now.Y >= _r.Y && now.Y < _r.Y + _r.Height
                          && !_chrome.Contains(now.X, now.Y);
            // The counter resets on any movement. Eight still polls of 100 ms reach 800 ms.
            stillMs = onFrame && now.X == last.X && now.Y == last.Y ? stillMs + 100 : 0;
            last = now;
            if (stillMs >= ResumeStillMs) break;
        }
        if (!_stop) App.Log("С прокруткой: курсор в рамке — дальше");
        _chrome.SetPaused(false);
        // Where the user left the cursor is not our spot, so checks wait until the next Place.
        _placedSet = false;
    }
}
