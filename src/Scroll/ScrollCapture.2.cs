using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using Zahvat.Capture;
using static Zahvat.Capture.Native;

namespace Zahvat.Scroll
{
    /// <summary>Снимает область, пока её листают колесиком, и склеивает в одну высокую картинку.
    /// Takes an area while it is scrolled with the wheel, and stitches it into one tall image.</summary>
    internal sealed class ScrollCapture
    {
        /// <summary>Потолок высоты: длиннее снимок был бы слишком тяжёлым.
        /// Height ceiling: a longer shot would be too heavy.</summary>
        public const int MaxHeight = 30000;

        private readonly Int32Rect _r;
        private readonly Monitor _mon; // монитор, на котором центр области / the monitor holding the region's center
        private bool _stop, _cancel;
        private ScrollChrome _chrome = null!;
        private bool _chained;

        /// <summary>Сколько шагов склеено в основной ленте.
        /// How many steps were stitched into the main feed.</summary>
        public int Steps { get; private set; }

        /// <summary>Замечание для пользователя, если склеить получилось не до конца.
        /// Note for the user if stitching did not fully succeed.</summary>
        public string? Note { get; private set; }

        public ScrollCapture(Int32Rect region)
        {
            // Монитор — тот, где центр области; саму область обрезаем по его краям.
            // The monitor is the one holding the region's center; the region is clipped to its edges.
            int cx = region.X + region.Width / 2, cy = region.Y + region.Height / 2;
            // When no monitor contains the center, the first monitor listed is used.
            _mon = MonitorAt(cx, cy) ?? Monitors()[0];
            int x0 = Math.Max(region.X, _mon.X), y0 = Math.Max(region.Y, _mon.Y);
            int x1 = Math.Min(region.X + region.Width, _mon.X + _mon.Width);
            int y1 = Math.Min(region.Y + region.Height, _mon.Y + _mon.Height);
            // Clipped to the chosen monitor; the width and height are kept at least 1 so that a
            // region fully outside it still yields a valid rectangle.
            _r = new Int32Rect(x0, y0, Math.Max(1, x1 - x0), Math.Max(1, y1 - y0));
        }

        /// <summary>Закончить снимок досрочно.
        /// Finish the shot early.</summary>
        public void Stop() => _stop = true;

        /// <summary>Точки, через которые листается лента: в центре, потом ближе к краям.
        /// Если в одной точке не листается, пробуем следующую.
        /// The points the feed is scrolled through: in the center, then closer to the edges.
        /// If nothing scrolls at one point, the next one is tried.</summary>
        private static readonly (double x, double y)[] Points =
            { (0.5, 0.5), (0.25, 0.5), (0.75, 0.5), (0.12, 0.5), (0.88, 0.5), (0.5, 0.25), (0.5, 0.75) };
        private int _point;

        public async Task<Image32?> Run()
        {
            _chrome = new ScrollChrome(_r, _mon);
            _chrome.Done += () => _stop = true;
            _chrome.Cancel += () => { _cancel = true; _stop = true; };
            GetCursorPos(out var home); // курсор вернётся на место после съёмки / the cursor returns to its place after the shot

            using var keys = new Hotkeys(false);        // ESC останавливает съёмку / ESC stops the shot
            keys.Add(new Hotkey(0x1B, 0), () => _stop = true);

            try
            {
                _chrome.Show(); await Task.Delay(150);
                StartKeeping();

                // The first frame is taken after the screen has stopped changing, so the feed
                // starts from a stable image.
                byte[] first = await Settle();
                Keep(first, "");
                var main = new ScrollStitch(_r.Width, _r.Height, first);
                bool reachedEnd = await Drive(main, sub: "", findPoint: true);
                Steps = main.Steps;

                // Части, что прокручиваются отдельно (колонка внутри страницы), склеиваются своими лентами.
                // Parts that scroll separately (a column inside the page) are stitched into their own feeds.
                var parts = new List<ScrollStitch>();
                // Parts are searched only after the main feed reached its end naturally and was
                // neither stopped nor cancelled.
                if (reachedEnd && !_stop && WorthParts(main)) await FindParts(main, parts);

                // A cancel is checked only after the main feed and part search finish, so the
                // scroll loop completes its current step before returning null.
                if (_cancel) return null;

                int seams = main.Seams + parts.Sum(p => p.Seams);
                if (seams > 0 && Note == null)
                    Note = (seams == 1 ? "В одном месте" : $"В {seams} местах") +
                           " страница менялась сама, и кадры не совпали — там склеено по шагу колеса, возможен небольшой шов.";

                if (parts.Count == 0)
                {
                    var single = main.Result(out int w, out int h, MaxHeight, ScrollStitch.Span.Auto);
                    return new Image32 { Width = w, Height = h, Bgra = single };
                }

                // Основа — вся лента, части кладутся на неё со своим сдвигом по X и строкой, где они начались.
                // The base is the whole feed; parts go onto it with their X offset and the row where they began.
                var full = main.Result(out int rw, out int rh, MaxHeight, ScrollStitch.Span.Full);
                int baseX0 = main.ResultX0;
                var sp = new List<ScrollCompose.Part>();
                foreach (var part in parts)
                {
                    var bgra = part.Result(out int pw, out int ph, MaxHeight, ScrollStitch.Span.Moving);
                    // From is the part's first row; At maps that row onto the main feed, so the
                    // part is drawn where it started.
                    sp.Add(new ScrollCompose.Part { Bgra = bgra, Width = pw, Height = ph, X0 = part.ResultX0 - baseX0,
                        From = part.FirstTop, At = main.LastFrameRow(part.FirstTop) });
                }
                var composed = ScrollCompose.Compose(full, rw, rh, sp, MaxHeight, out int ch);
                App.Log($"С прокруткой: частей, что прокручиваются отдельно, — {parts.Count}");

                return new Image32 { Width = rw, Height = ch, Bgra = composed };
            }
            finally
            {
                // The cursor is restored and the frame closed even on an exception or a cancel.
                SetCursorPos(home.X, home.Y);
                _chrome.Close();
            }
        }

        /// <summary>Листать и склеивать одну ленту.
        /// Scroll and stitch one feed.</summary>
        private async Task<bool> Drive(ScrollStitch st, string sub, bool findPoint, bool part = false)
        {
            int notches = 3;
            int noMove = 0, unsure = 0;
            // The first step uses 3 notches, which is why the last shift is divided by 3 to get
            // pixels per notch.
            double pxPerNotch = st.Steps > 0 ? st.LastShift / 3.0 : 0; // как щелчок перевёл в пиксели / how the click translated to pixels

            // Щелчков за шаг — примерно на половину видимой полосы.
            // Notches per step — about half of the visible band.
            if (st.Steps > 0) notches = Math.Clamp((int)(st.LastBand * 0.5 / Math.Max(1, pxPerNotch)), 1, 30);

            var last = st.LastFrame;
            double pending = 0;      // пиксели, на которые ушло щелчков с прошлого кадра / pixels that the clicks traveled from the last frame
            int pendingNotches = 0;
            while (!_stop)
            {
                await Wheel(notches);
                await Task.Delay(140);
                var frame = await Settle();
                // Cancel returns at once, while a plain stop still lets this frame be stitched.
                if (_stop && _cancel) return false;

                // Для части: изменилось и то, что вне её полосы, — значит, листается вся страница.
                // For a part: what lies outside its band changed too — so the whole page is scrolling.
                if (part && st.ChangedOutside(last, frame)) { _chained = true; return false; }

                // Pixels expected from the notches are summed until a frame actually moves; for
                // example, 3 notches at 40 px give an expect of 120.
                pending += pxPerNotch * notches;
                pendingNotches += notches;
                // Ожидаемый сдвиг по прошлым шагам — подсказка для склейки.
                // Expected shift from the previous steps — a hint for stitching.
                int expect = pxPerNotch > 0 ? (int)Math.Round(pending) : 0;

                Keep(frame, sub);
                int seamsBefore = st.Seams;
                var r = st.Add(frame, expect);
                if (r == ScrollStitch.Step.Unsure)
                {
                    Debug(last, frame);
                }
                else if (r == ScrollStitch.Step.Moved)
                {
                    last = frame;
                    // Шаг колеса пересчитываем только по честно совпавшему кадру.
                    // The wheel step is recalculated only from a truly matched frame.
                    if (st.Seams == seamsBefore) pxPerNotch = (double)st.LastShift / Math.Max(1, pendingNotches);
                    pending = 0; pendingNotches = 0;
                }
                if (st.Seams > seamsBefore) App.Log("С прокруткой: кадр не совпал с прошлым — склеено по шагу колеса");

                if (r == ScrollStitch.Step.NoMove)
                {
                    // A frame that did not move undoes this step's expected pixels, so the hint is
                    // not inflated by scrolls that did nothing.
                    pending = Math.Max(0, pending - pxPerNotch * notches);
                    pendingNotches = Math.Max(0, pendingNotches - notches);
                    if (++noMove >= 2)
                    {
                        // Only while nothing has been stitched yet does a stuck point move to the
                        // next one; after that, two still frames mean the end.
                        if (findPoint && st.Steps == 0 && _point + 1 < Points.Length) { _point++; noMove = 0; } // эта точка не прокручивала / this point did not scroll
                        else return true; // дошли до конца: два одинаковых кадра подряд / reached the end: two unchanged frames in a row
                    }
                    continue;
                }
                noMove = 0;
                if (r == ScrollStitch.Step.Unsure)
                {
                    if (++unsure >= 3)
                    {
                        Note = "Дальше склеить не удалось: страница меняется сама — снято, сколько вышло.";
                        return false;
                    }
                    // Halving the notches shrinks the jump so the next frame still overlaps the
                    // previous one.
                    notches = Math.Max(1, notches / 2); // меньше щелчков, чтобы не перескочить то, что видно сверху
                    continue;
                }
                unsure = 0;
                // Half the visible band: a 600 px band at 40 px per notch gives 7 notches, clamped
                // to 1..30.
                notches = Math.Clamp((int)(st.LastBand * 0.5 / Math.Max(1.0, pxPerNotch)), 1, 30);
                _chrome.SetHeight(st.CommittedHeight);

                // Stops at MaxHeight; the note's number uses spaces as thousands separators.
                if (st.CommittedHeight < MaxHeight) continue;
                Note = $"Остановлено на {MaxHeight:N0} пикселей в высоту — длиннее снимок был бы слишком тяжёлым.".Replace(',', ' ');
                return false;
            }
            return false;
        }

        /// <summary>Стоит ли искать части, что прокручиваются отдельно: основная лента листалась и,
        /// если ушла дальше полкадра, заняла не почти всю ширину.
        /// Whether to look for separately scrolling parts: the main feed scrolled and, if it moved
        /// more than half a frame, did not span nearly the whole width.</summary>
        private bool WorthParts(ScrollStitch main)
        {
            if (main.Steps == 0) return false;
            var (t, b) = main.ScrolledSpan();
            // A feed that moved more than half a frame but spans most of the width is the page
            // itself, and no parts are looked for.
            if (main.TotalShift > _r.Height / 2) return b - t < _r.Width * 0.7;
            return true;
        }

        /// <summary>Ищет части, что прокручиваются отдельно: листает в других точках и склеивает каждую своей лентой.
        /// Looks for separately scrolling parts: scrolls at other points and stitches each into its own feed.</summary>
        private async Task FindParts(ScrollStitch main, List<ScrollStitch> parts)
        {
            int W = _r.Width, H = _r.Height, mainPoint = _point;
            var mainSpan = main.ScrolledSpan();
            var taken = new List<(int x0, int x1)>();
            // A span is reserved only for a main feed that truly scrolled; a short one may be a
            // part.
            if (main.TotalShift > H / 2)
                taken.Add(mainSpan);

            int p = 0;
            while (p < Points.Length && !_stop && !_chained) // _chained: листается вся страница — искать больше нечего / the whole page scrolls — nothing more to look for
            {
                if (p != mainPoint)
                {
                    int px = (int)(W * Points[p].x);
                    int py = (int)(H * Points[p].y);
                    // Точки над уже найденной лентой пропускаем.
                    // Points over an already found feed are skipped.
                    if (taken.All(t => px < t.x0 - 8 || px >= t.x1 + 8))
                    {
                        _point = p;
                        SetCursorPos(_r.X + px, _r.Y + py);
                        await Task.Delay(150);
                        var before = await Settle();

                        await Wheel(3);
                        await Task.Delay(140);
                        var after = await Settle();

                        // A frame that did not change means nothing scrolls under this point.
                        if (!_stop && !ScrollStitch.SameFrame(before, after))
                        {
                            var st = new ScrollStitch(W, H, before);
                            if (st.Add(after, 0) == ScrollStitch.Step.Moved)
                            {
                                var (x0, x1) = st.ScrolledSpan();
                                // An overlap of more than 16 px counts as the same feed.
                                bool overlaps = taken.Any(t => Math.Min(x1, t.x1) - Math.Max(x0, t.x0) > 16);
                                // Почти во всю ширину или поверх найденной — это снова вся страница.
                                // Nearly full width or over an already found one — it is the whole page again.
                                if (x1 - x0 >= W * 0.9 || overlaps)
                                {
                                    _chained = true;
                                    break;
                                }
                                string r = $"part{parts.Count + 1}";
                                Keep(before, r);
                                Keep(after, r);
                                await Drive(st, r, findPoint: false, part: true);
                                parts.Add(st);
                                taken.Add(st.ScrolledSpan());
                            }
                        }
                    }
                }
                p++;
            }
        }

        private void StartKeeping() { }
        private void Keep(byte[] frame, string sub) { }
        private void Debug(byte[] prev, byte[] cur) { }

        /// <summary>Снять область, повторяя, пока кадр не перестанет меняться (не больше 10 раз).
        /// Grab the area, repeating until the frame stops changing (at most 10 times).</summary>
        private async Task<byte[]> Settle()
        {
            byte[] prev = await Grab();
            // At most 11 grabs about 60 ms apart; if the frame never settles, the last one is
            // used.
            for (int i = 0; i < 10 && !_cancel; i++)
            {
                await Task.Delay(60);
                var f = await Grab();
                if (ScrollStitch.SameFrame(prev, f)) return f;
                prev = f;
            }
            return prev;
        }

        /// <summary>Снимок только той области, с того монитора, где она выбрана; две попытки.
        /// A shot of just the area, from the monitor where it was selected; two attempts.</summary>
        private async Task<byte[]> Grab()
        {
            // The frame is hidden only when it overlaps the region and shown again in finally,
            // with 40 ms for the hide to take effect.
            if (_chrome.Overlaps) { _chrome.Hide(true); await Task.Delay(40); } // рамка не должна попасть в кадр / the frame must not get into the shot
            try
            {
                string name = _mon.Name;
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    var all = await Task.Run(() => ScreenCapture.CaptureAll(HdrMode.Exact, null, name));
                    var s = all.FirstOrDefault(x => string.Equals(x.DeviceName, name, StringComparison.OrdinalIgnoreCase))
                         ?? all.FirstOrDefault(x => x.Contains(_r.X, _r.Y));
                    if (s != null) return Crop(s);
                }
                throw new InvalidOperationException("Экран с областью не снялся");
            }
            finally { if (_chrome.Overlaps) _chrome.Hide(false); }
        }

        private byte[] Crop(MonitorShot s)
        {
            int w = _r.Width, h = _r.Height, ox = _r.X - s.X, oy = _r.Y - s.Y;
            var o = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                Buffer.BlockCopy(s.Bgra, ((oy + y) * s.Width + ox) * 4, o, y * w * 4, w * 4);
            return o;
        }

        // ------------------------------------------------------------------
        // Колесико / Wheel
        // ------------------------------------------------------------------

        private const int WheelFlag = 0x0800;

        private async Task Wheel(int notches)
        {
            // -120 is one wheel notch downward; Type 0 is mouse input.
            var wheel = new[] { new Input { Type = 0, MouseData = -120, Flags = WheelFlag } };
            var (fx, fy) = Points[_point];
            for (int i = 0; i < notches && !_stop; i++)
            {
                // The cursor is set again before each notch, so a user moving it during the
                // capture does not send the scroll elsewhere.
                SetCursorPos(_r.X + (int)(_r.Width * fx), _r.Y + (int)(_r.Height * fy));

                SendInput(1, wheel, Marshal.SizeOf<Input>());
                await Task.Delay(15); // не все программы успевают за полную очередь щелчков / not all programs keep up with the full queue of clicks
            }
        }

        // --- ввод / input ---

        [StructLayout(LayoutKind.Explicit, Size = 40)]
        private struct Input
        {
            /// <summary>
            /// The explicit layout matches the 64-bit INPUT: the union starts at offset 8, and the
            /// size of 40 is passed to SendInput.
            /// </summary>
            [FieldOffset(0)] public int Type;
            [FieldOffset(8)] public int Dx;
            [FieldOffset(12)] public int Dy;
            [FieldOffset(16)] public int MouseData;
            [FieldOffset(20)] public int Flags;
            [FieldOffset(24)] public int Time;
            [FieldOffset(32)] public nint Extra;
        }

        [DllImport("user32.dll")] private static extern uint SendInput(uint n, Input[] inputs, int size);
        [DllImport("user32.dll")] private static extern bool SetCursorPos(int x, int y);
    }
}
