/*
 * Shows a PDF as one continuous vertical column of pages and draws everything itself in device
 * pixels inside OnRender. Page sizes at zoom 1 come from ImageLoader.PageSize; Layout stacks them,
 * and PageRect maps them to the viewport through the scroll offsets. Bitmaps are produced one at a
 * time by the injected render delegate, driven by Pump, with pages near the viewport centre first,
 * and a generation counter discards results for a replaced document. Every scroll, zoom or
 * rotation ends in AfterMove, which updates the current page, redraws, pumps rendering and raises
 * Moved. Text-mode overlays and scroll bars are painted over the pages, and mouse input pans,
 * drags the bars or forwards text clicks.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Zahvat.Viewer;

// Прокручиваемый просмотр PDF. Холст — FrameworkElement, рисует сам в OnRender.
// Поверх растра — подсветка текста (клик по тексту) и закрая правки текста.
internal sealed class PdfView : FrameworkElement, IViewSurface
{
    /// <summary>
    /// Distances are in DIPs and are converted to whole device pixels by Px before use.
    /// </summary>
    private const double PadDip = 16;
    private const double GapDip = 12;
    private const double WheelDip = 100;
    private const double LineDip = 60;
    private const double ScreenKeepDip = 40;
    private const double BarDip = 6, BarHoverDip = 9, BarEdgeDip = 4, BarHitDip = 16, BarMinDip = 32;
    /// <summary>
    /// Pages whose bitmap size no longer matches the zoom are re-rendered only once this long has
    /// passed since the last zoom or rotation.
    /// </summary>
    private const double SettleMs = 90;
    /// <summary>
    /// What the left button is dragging; it is also reused to track which bar the pointer hovers
    /// over.
    /// </summary>
    private enum Grab { None, Pan, BarV, BarH }

    private static readonly Brush PageBg = Brushes.White; // страница — «бумага»
    private static readonly Brush PageEdge = Frozen(Color.FromArgb(89, 0, 0, 0));
    private static readonly Brush BarBrush = Frozen(Color.FromArgb(85, 232, 236, 238));
    private static readonly Brush BarHotBrush = Frozen(Color.FromArgb(153, 232, 236, 238));
    private static readonly Brush HiFill = Frozen(Color.FromArgb(20, 0x35, 0xB8, 0xB4));
    private static readonly Pen HiPen = FrozenPen(Color.FromArgb(191, 0x35, 0xB8, 0xB4), 1, null);
    private static readonly Brush NoFill = Frozen(Color.FromArgb(26, 0xD2, 0xB3, 0x83));
    private static readonly Pen NoPen = FrozenPen(Color.FromRgb(0xC2, 0x9A, 0x55), 1, new DashStyle([3, 3], 0));
    private static readonly Brush MarkBrush = Frozen(Color.FromRgb(0x35, 0xB8, 0xB4));
    private static readonly Pen DotPen = FrozenPen(Color.FromRgb(0xC2, 0x9A, 0x55), 1.5, new DashStyle([0.01, 2.2], 0), round: true);

    /// <summary>
    /// Pages whose render threw in the current generation. NextToRender skips them until Show or
    /// ReplaceDocument clears the set.
    /// </summary>
    private readonly HashSet<int> _failed = [];
    /// <summary>
    /// Arguments are document, page index, pixel width and pixel height. The bitmap is always
    /// unrotated, because rotation is applied in OnRender.
    /// </summary>
    private readonly Func<PdfDoc, int, int, int, Task<BitmapSource>> _render;
    private PdfDoc? _doc;
    /// <summary>
    /// Unrotated page size at zoom 1, indexed like _bmp and _stale.
    /// </summary>
    private (int W, int H)[]? _base;
    private BitmapSource?[]? _bmp;
    private bool[]? _stale;
    /// <summary>
    /// Bumped by Show, ReplaceDocument and Clear so that an awaited render can tell its result
    /// belongs to an older document.
    /// </summary>
    private int _gen;
    /// <summary>
    /// True while a render is awaited, which keeps at most one render in flight.
    /// </summary>
    private bool _busy;
    private double _zoom = 1.0;
    /// <summary>
    /// Scroll offsets in device pixels. _y is what is drawn, and _targetY is where the animation in
    /// OnFrame is heading.
    /// </summary>
    private double _x, _y, _targetY;
    /// <summary>
    /// _top holds each page's top edge in content coordinates.
    /// </summary>
    private int _maxW, _contentH;
    private int[] _top = [];
    /// <summary>
    /// Page picked by navigation or rotation. UpdateCurrent reports it as current until the user
    /// scrolls or drags.
    /// </summary>
    private int? _jumped;
    private readonly DispatcherTimer _settle = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// A default value makes the settle check in Pump pass at once.
    /// </summary>
    private DateTime _zoomedAt;
    private bool _animating;
    private TimeSpan _lastFrame;
    private Grab _grab;

    private Point _grabFrom;
    private double _grabX, _grabY;
    private Grab _hover;
    public int Rotation { get; private set; }
    public double Zoom => _zoom;
    /// <summary>
    /// When set, scrolling jumps straight to the target and Pump ignores the settle delay.
    /// </summary>
    internal bool Instant;

    // Вписывать по ширине; при изменении размера окна масштаб пересчитывается заново
    public bool Fit { get; private set; } = true;

    // Сводка разметки текущего прохода.
    public List<Rect> Marks { get; } = [];
    /// <summary>
    /// Each entry is drawn in text mode as a dotted line from P to Top.
    /// </summary>
    public List<(Point P, Point Top)> Dots { get; } = [];
    public bool HighlightEditable = true;

    // Закрая старого текста. Белая по умолчанию.
    public Rect? Cover;
    /// <summary>
    /// Cover is in DIPs and is painted only in text mode, under the highlight.
    /// </summary>
    public Color CoverColor = Colors.White;
    public int PageCount => _doc?.PageCount ?? 0;
    public int CurrentPage { get; private set; }
    public event Action? ViewChanged;
    public event Action? PageChanged;
    public event Action<int>? NavigateRequested;

    public PdfView(Func<PdfDoc, int, int, int, Task<BitmapSource>> render)
    {
        _render = render;
        ClipToBounds = true;
        Focusable = false; // фокус нужен только главному окну — иначе будут чужие клавиши
        Cursor = Cursors.Arrow;
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
        // After a resize in fit mode, zoom is recomputed and anchored at the top centre; otherwise
        // only the scroll is clamped to the new limits.
        SizeChanged += (_, _) =>
        {
            if (_doc == null) return;
            if (Fit) SetZoomCore(FitZoom(), ViewW / 2, 0);
            else { ClampScroll(); AfterMove(); }
        };
        // One-shot timer: it stops itself and retries Pump once the settle window has passed.
        _settle.Tick += (_, _) => { _settle.Stop(); Pump(); };
    }

    /// <summary>
    /// Rounds to whole device pixels so page edges land on pixel boundaries; at DpiScaleX 1.5, 16
    /// DIPs becomes 24 px.
    /// </summary>
    private double Px(double dip) => Math.Round(dip * Dpi);
    private double Dpi => VisualTreeHelper.GetDpi(this).DpiScaleX;
    private double ViewW => ActualWidth * Dpi;
    private double ViewH => ActualHeight * Dpi;

    // Новый документ: сразу показать первую страницу, остальные — по одной с рабочего потока.
    public void Show(PdfDoc doc, BitmapSource? first)
    {
        // Bumping the generation and clearing _busy let a new render start at once, even if one
        // for the previous document is still awaited.
        _gen++;
        _doc = doc;
        _busy = false;
        _failed.Clear();
        var n = doc.PageCount;
        _base = new (int W, int H)[n];
        for (var i = 0; i < n; i++) _base[i] = ImageLoader.PageSize(doc, i);
        _bmp = new BitmapSource[n];
        _stale = new bool[n];
        // ReplaceDocument passes null here, which leaves page 0 empty until Pump renders it.
        if (n > 0) _bmp[0] = first!;
        Rotation = 0;
        _x = _y = _targetY = 0;
        _jumped = null;
        StopAnim();
        Fit = true;
        // Zoom must be set before Layout, which sizes pages from it; FitZoom uses the freshly
        // filled _base and the reset Rotation.
        _zoom = FitZoom();
        _zoomedAt = default;
        Layout();
        CurrentPage = 0;
        AfterMove();
        ViewChanged?.Invoke();
        PageChanged?.Invoke();
    }

    // Тот же документ после правки: геометрия и поворот остаются, готовый растр помечается устаревшим.
    public void ReplaceDocument(PdfDoc doc)
    {
        // A different page count invalidates the layout, so this falls back to a full reset.
        if (_doc == null || doc.PageCount != PageCount) { Show(doc, null); return; }
        _gen++;
        _doc = doc;
        _busy = false;
        _failed.Clear();
        // Only pages that already had a bitmap become stale. The old raster stays on screen until
        // the new one replaces it.
        for (var i = 0; i < _stale!.Length; i++) _stale[i] = _bmp![i] != null;
        AfterMove();
    }

    private bool _textMode;
    public bool TextMode
    {
        get => _textMode;
        set
        {
            _textMode = value;
            Highlight = null;
            Cursor = Cursors.Arrow;
            InvalidateVisual();
        }
    }
    private Rect? _highlight;
    public Rect? Highlight
    {
        get => _highlight;
        set
        {
            _highlight = value;
            InvalidateVisual();
        }
    }
    public event Action<Point>? TextHover;
    public event Action<Point>? TextClick;
    public event Action? Moved;

    /// <summary>
    /// Converts the device-pixel page rectangle to DIPs; returns null before layout or while the
    /// control is unmeasured.
    /// </summary>
    public Rect? PageViewRect(int page)
    {
        if (_doc == null || page < 0 || page >= PageCount || _top.Length != PageCount || ActualWidth <= 0) return null;
        return ToDip(PageRect(page));
    }

    /// <summary>
    /// The point is in DIPs, and only visible pages are tested.
    /// </summary>
    public int PageUnder(Point p)
    {
        if (_doc == null) return -1;
        var (first, last) = Visible;
        for (var i = first; i <= last; i++) if (PageViewRect(i) is { } r && r.Contains(p)) return i;
        return -1;
    }

    public void Clear()
    {
        _gen++;
        _doc = null;
        _base = null;
        _bmp = null;
        _top = [];
        StopAnim();
        _settle.Stop();
        InvalidateVisual();
    }

    /// <summary>
    /// Target raster size, capped at PdfDoc.MaxPixels while keeping aspect. If w*h is four times
    /// the cap, k is 0.5 and each side halves, so the area lands exactly on the cap.
    /// </summary>
    internal (int W, int H) NeedPx(int i)
    {
        var (w, h) = (_base![i].W * _zoom, _base![i].H * _zoom);
        if (w * h > PdfDoc.MaxPixels)
        {
            var k = Math.Sqrt(PdfDoc.MaxPixels / (w * h));
            w *= k;
            h *= k;
        }
        return (Math.Max(1, (int)Math.Round(w)), Math.Max(1, (int)Math.Round(h)));
    }

    /// <summary>
    /// On-screen size without the pixel cap, with width and height swapped at 90 and 270 degrees.
    /// </summary>
    private (int W, int H) Shown(int i)
    {
        var (w, h) = (Math.Max(1, (int)Math.Round(_base![i].W * _zoom)), Math.Max(1, (int)Math.Round(_base![i].H * _zoom)));
        return Rotation % 180 == 90 ? (h, w) : (w, h);
    }

    /// <summary>
    /// Stacks pages with PadDip above and below and GapDip between them. At DPI 1, two 100 px pages
    /// get tops 16 and 128, and _contentH = 240 - 12 + 16 = 244.
    /// </summary>
    private void Layout()
    {
        var n = PageCount;
        if (_top.Length != n) _top = new int[n];
        var pad = (int)Px(PadDip);
        var gap = (int)Px(GapDip);
        var y = pad;
        _maxW = 0;
        for (var i = 0; i < n; i++)
        {
            var (w, h) = Shown(i);
            _top[i] = y;
            y += h + gap;
            _maxW = Math.Max(_maxW, w);
        }
        _contentH = n > 0 ? y - gap + pad : 0;
    }

    private double ContentW => _maxW + 2 * Px(PadDip);
    private double MaxX => Math.Max(0, ContentW - ViewW);
    private double MaxY => Math.Max(0, _contentH - ViewH);
    /// <summary>
    /// Content narrower than the view is centred and ignores _x.
    /// </summary>
    private double OriginX => ContentW <= ViewW ? Math.Round((ViewW - ContentW) / 2) : -Math.Round(_x);

    private Rect PageRect(int i)
    {
        var (w, h) = Shown(i);
        // Each page is centred within the column of the widest page.
        return new Rect(OriginX + Px(PadDip) + Math.Round((_maxW - w) / 2.0), _top[i] - Math.Round(_y), w, h);
    }
    /// <summary>
    /// Binary search for the last page whose top is at or above the given point; a point in a gap
    /// maps to the page above it, and a point in the top padding maps to page 0.
    /// </summary>
    private int PageAt(double yInView)
    {
        var yDoc = yInView + _y;
        int lo = 0, hi = PageCount - 1;
        while (lo < hi)
        {
            var mid = (lo + hi + 1) / 2;
            if (_top[mid] <= yDoc) lo = mid; else hi = mid - 1;
        }
        return Math.Max(0, lo);
    }

    internal (int First, int Last) Visible
    {
        get
        {
            // An empty range (0, -1) makes loops over visible pages do nothing.
            if (PageCount == 0 || ActualHeight <= 0) return (0, -1);
            var first = PageAt(0);
            // PageAt can return a page that ends above the viewport when the top edge sits in a
            // gap, so the next page is taken instead.
            if (_top[first] + Shown(first).H < _y && first + 1 < PageCount) first++;
            var last = PageAt(ViewH);
            return (first, last);
        }
    }

    /// <summary>
    /// Fit never enlarges beyond 100%; WidthZoom fits the widest, possibly rotated, page into the
    /// view width minus padding.
    /// </summary>
    private double FitZoom() => ViewRules.ClampZoom(Math.Min(1.0, WidthZoom()));
    private double WidthZoom()
    {
        if (PageCount == 0 || ActualWidth <= 0) return 1;
        var w = 1.0;
        for (var i = 0; i < PageCount; i++) w = Math.Max(w, Rotation % 180 == 90 ? _base![i].H : _base![i].W);
        return ViewRules.ClampZoom((ViewW - 2 * Px(PadDip)) / w);
    }

    public void SetFit()
    {
        if (_doc == null) return;
        Fit = true;
        SetZoomCore(FitZoom(), ViewW / 2, ViewH / 2);
    }

    public void SetZoom(double zoom, Point? at = null)
    {
        if (_doc == null) return;
        Fit = false;
        SetZoomCore(zoom, at?.X * Dpi ?? ViewW / 2, at?.Y * Dpi ?? ViewH / 2);
    }

    /// <summary>
    /// Leaving fit goes to 100%. If the zoom is already 100%, it goes to the width zoom when that
    /// is noticeably larger, otherwise to 200%.
    /// </summary>
    public void ToggleFit(Point? at = null)
    {
        if (_doc == null) return;
        if (!Fit) { SetFit(); return; }
        var width = WidthZoom();
        SetZoom(Math.Abs(_zoom - 1) > 0.001 ? 1 : width > 1.05 ? width : 2, at);
    }

    /// <summary>
    /// Keeps the document point under (px, py) fixed. It records the fractions within that page,
    /// re-lays out, then solves for the scroll. With fy 0.5, a new page height of 2000, top 5000
    /// and py 400, _y = 5000 + 1000 - 400 = 5600.
    /// </summary>
    private void SetZoomCore(double zoom, double px, double py)
    {
        if (_doc == null) return;
        zoom = ViewRules.ClampZoom(zoom);
        var page = PageAt(py);
        var r = PageRect(page);
        var (fx, fy) = ((px - r.X) / r.Width, (py - r.Y) / r.Height);
        _zoom = zoom;
        Layout();
        var (w, _) = Shown(page);
        _y = _top[page] + fy * Shown(page).H - py;
        _x = Px(PadDip) + Math.Round((_maxW - w) / 2.0) + fx * w - px;
        ClampScroll();
        _targetY = _y;
        StopAnim();
        // Starts the settle window, so mismatched bitmaps are stretched for now and re-rendered
        // after SettleMs.
        _zoomedAt = DateTime.UtcNow;
        AfterMove();
        ViewChanged?.Invoke();
    }

    /// <summary>
    /// Keeps the current page at the top of the view after rotating and resets the horizontal
    /// scroll.
    /// </summary>
    public void Rotate(int deg)
    {
        if (_doc == null) return;
        var anchor = CurrentPage;
        Rotation = ViewRules.NormalizeRotation(Rotation + deg);
        if (Fit) _zoom = FitZoom();
        Layout();
        _x = 0;
        _y = _targetY = Math.Clamp(_top[anchor] - Px(PadDip), 0, MaxY);
        _jumped = anchor;
        StopAnim();
        _zoomedAt = DateTime.UtcNow;
        AfterMove();
        ViewChanged?.Invoke();
    }

    private void ClampScroll()
    {
        _x = Math.Clamp(_x, 0, MaxX);
        _y = Math.Clamp(_y, 0, MaxY);
        _targetY = Math.Clamp(_targetY, 0, MaxY);
    }

    /// <summary>
    /// Only moves the target; the animation follows, and repeated wheel steps accumulate on the
    /// target.
    /// </summary>
    private void ScrollBy(double dy)
    {
        if (_doc == null) return;
        _jumped = null;
        _targetY = Math.Clamp(_targetY + dy, 0, MaxY);
        Go();
    }

    public void ScrollLines(int n) => ScrollBy(n * Px(LineDip));
    /// <summary>
    /// A screen step keeps ScreenKeepDip of overlap and is never shorter than one line.
    /// </summary>
    public void ScrollScreens(int n) => ScrollBy(n * Math.Max(Px(LineDip), ViewH - Px(ScreenKeepDip)));

    public void GoToPage(int i)
    {
        if (_doc == null) return;
        i = Math.Clamp(i, 0, PageCount - 1);
        _targetY = Math.Clamp(_top[i] - Px(PadDip), 0, MaxY);
        _jumped = i;
        UpdateCurrent();
        Go();
    }

    public void GoToEnd() => GoToPage(PageCount - 1);

    /// <summary>
    /// Subscribes to the frame callback only once; later calls just rely on the updated target.
    /// </summary>
    private void Go()
    {
        if (Instant) { _y = _targetY; AfterMove(); return; }
        if (_animating) return;
        _animating = true;
        _lastFrame = default;
        CompositionTarget.Rendering += OnFrame;
    }

    /// <summary>
    /// Exponential ease with a 70 ms time constant. At dt 16 it covers 1 - e^(-16/70), about 20% of
    /// the remaining distance. The first frame assumes 16 ms, gaps are capped at 50 ms, and it
    /// snaps to the target within half a pixel.
    /// </summary>
    private void OnFrame(object? s, EventArgs e)
    {
        var t = ((RenderingEventArgs)e).RenderingTime;
        // The frame event can fire twice with the same rendering time; the repeat is skipped.
        if (t == _lastFrame) return;
        var dt = _lastFrame == default ? 16 : Math.Min(50, (t - _lastFrame).TotalMilliseconds);
        _lastFrame = t;
        var diff = _targetY - _y;
        if (Math.Abs(diff) < 0.5) { _y = _targetY; StopAnim(); }
        else _y += diff * (1 - Math.Exp(-dt / 70));
        AfterMove();
    }

    private void StopAnim()
    {
        if (!_animating) return;
        CompositionTarget.Rendering -= OnFrame;
        _animating = false;
    }

    /// <summary>
    /// Common tail of every position change; it also lets Pump react to newly visible pages.
    /// </summary>
    private void AfterMove()
    {
        UpdateCurrent();
        InvalidateVisual();
        Pump();
        Moved?.Invoke();
    }

    /// <summary>
    /// At the top the current page is the first, at the bottom the last, and otherwise it is the
    /// page under one third of the view height.
    /// </summary>
    private void UpdateCurrent()
    {
        if (_doc == null || PageCount == 0) return;
        int now;
        if (_jumped is { } j) now = j;
        else if (_y <= 0.5) now = 0;
        else if (_y >= MaxY - 0.5) now = PageCount - 1;
        else now = PageAt(ViewH / 3);
        if (now == CurrentPage) return;
        CurrentPage = now;
        PageChanged?.Invoke();
    }

    /// <summary>
    /// Clears the zoom time so mismatched pages re-render without waiting.
    /// </summary>
    internal void RenderNow() { _zoomedAt = default; Pump(); }
    internal double ScrollY => _y;
    internal BitmapSource? BitmapOf(int page) => _bmp is { } l && page >= 0 && page < l.Length ? l[page] : null;

    /// <summary>
    /// Async chain: each finished render calls Pump again until NextToRender finds nothing to do. A
    /// failure is logged at most once per page per generation, and that page is then skipped.
    /// </summary>
    private async void Pump()
    {
        if (_busy || _doc is not { } doc || PageCount == 0 || ActualHeight <= 0) return;
        var settled = Instant || (DateTime.UtcNow - _zoomedAt).TotalMilliseconds >= SettleMs;
        var page = NextToRender(settled, out var waiting);
        if (page < 0)
        {
            if (waiting) { _settle.Stop(); _settle.Start(); }
            return;
        }
        var gen = _gen;
        var (w, h) = NeedPx(page);
        _busy = true;
        BitmapSource? bmp = null;
        try { bmp = await _render(doc, page, w, h); }
        catch (Exception ex) { if (gen == _gen && _failed.Add(page)) App.Log($"Просмотр: страница PDF не нарисовалась — {ex.GetType().Name} 0x{ex.HResult:X8}"); }
        // A render for an older document leaves _busy to the newer one that Show started.
        if (gen == _gen) _busy = false;
        if (gen == _gen && bmp != null && _bmp != null)
        {
            _bmp[page] = bmp;
            _stale![page] = false;
            InvalidateVisual();
        }
        // Runs even after a stale result; if a newer render holds _busy, it returns immediately.
        Pump();
    }

    /// <summary>
    /// Bitmaps more than two pages beyond the one-page margin are dropped. Candidates are visible
    /// pages ordered by distance from the viewport centre, then the next page, then the previous
    /// one. Priority is missing bitmaps, then stale ones, then a width off by 4% or more, such as
    /// 1000 px against 1100 needed (9%).
    /// </summary>
    private int NextToRender(bool settled, out bool waiting)
    {
        waiting = false;
        var (first, last) = Visible;
        if (first > last) return -1;
        var from = Math.Max(0, first - 1);
        var to = Math.Min(PageCount - 1, last + 1);
        for (var i = 0; i < PageCount; i++)
            if (_bmp![i] is { } b && (i < from - 2 || i > to + 2)) { _bmp[i] = null; _stale![i] = false; }
        var mid = _y + ViewH / 2;
        List<int> order = [];
        for (var i = first; i <= last; i++) order.Add(i);
        order.Sort((a, b) => Math.Abs(_top[a] + Shown(a).H / 2.0 - mid).CompareTo(Math.Abs(_top[b] + Shown(b).H / 2.0 - mid)));
        if (to > last) order.Add(to);
        if (from < first) order.Add(from);
        foreach (var i in order) if (_bmp![i] == null && !_failed.Contains(i)) return i;
        foreach (var i in order) if (_stale![i] && !_failed.Contains(i)) return i;
        foreach (var i in order)
            if (_bmp![i] is { } b && !_failed.Contains(i) && Math.Abs(b.PixelWidth - NeedPx(i).W) / (double)NeedPx(i).W >= 0.04)
            {
                if (settled) return i;
                // A mismatch found before the settle window ends sets waiting, so Pump arms the
                // timer to retry.
                waiting = true;
            }
        return -1;
    }

    private static Pen FrozenPen(Color c, double w, DashStyle? dash, bool round = false)
    {
        var p = new Pen(new SolidColorBrush(c), w);
        if (dash != null) p.DashStyle = dash;
        if (round) p.DashCap = p.StartLineCap = p.EndLineCap = PenLineCap.Round;
        p.Freeze();
        return p;
    }

    /// <summary>
    /// Maps a DIP point to a pixel of the page bitmap. Rotated pages return white without reading
    /// pixels; otherwise the image is converted to Bgra32 when needed, and since bytes come in B,
    /// G, R, A order, px[2] is red.
    /// </summary>
    public Color? SampleColor(int page, Point at)
    {
        if (_bmp is not { } l || page < 0 || page >= l.Length || l[page] is not { } b || PageViewRect(page) is not { } pr)
            return null;
        var x = (int)Math.Clamp((at.X - pr.X) / pr.Width * b.PixelWidth, 0, b.PixelWidth - 1);
        var y = (int)Math.Clamp((at.Y - pr.Y) / pr.Height * b.PixelHeight, 0, b.PixelHeight - 1);
        if (Rotation != 0) return Colors.White;
        var px = new byte[4];
        var src = b.Format == PixelFormats.Bgra32 || b.Format == PixelFormats.Pbgra32 ? b : new FormatConvertedBitmap(b, PixelFormats.Bgra32, null, 0);
        src.CopyPixels(new Int32Rect(x, y, 1, 1), px, 4, 0);
        return Color.FromRgb(px[2], px[1], px[0]);
    }

    private static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    /// <summary>
    /// Page rectangles are computed in device pixels and divided by the DPI scale to draw in DIPs.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        // The transparent fill makes the whole control hit-testable, including empty areas.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        if (_doc == null || _bmp == null) return;
        var dpi = Dpi;
        var (first, last) = Visible;
        for (var i = first; i <= last; i++)
        {
            var pr = PageRect(i);
            var rect = new Rect(pr.X / dpi, pr.Y / dpi, pr.Width / dpi, pr.Height / dpi);
            // A dark rectangle one device pixel larger on each side forms the page border behind
            // the white page.
            dc.DrawRectangle(PageEdge, null, new Rect(rect.X - 1 / dpi, rect.Y - 1 / dpi, rect.Width + 2 / dpi, rect.Height + 2 / dpi));
            dc.DrawRectangle(PageBg, null, rect);
            if (_bmp[i] is not { } bmp) continue;
            if (Rotation == 0) { dc.DrawImage(bmp, rect); continue; }
            // Rotated bitmaps are drawn about the page centre with the unrotated width and height.
            dc.PushTransform(new TranslateTransform(rect.X + rect.Width / 2, rect.Y + rect.Height / 2));
            dc.PushTransform(new RotateTransform(Rotation));
            var (bw, bh) = Rotation % 180 == 90 ? (rect.Height, rect.Width) : (rect.Width, rect.Height);
            dc.DrawImage(bmp, new Rect(-bw / 2, -bh / 2, bw, bh));
            dc.Pop();
            dc.Pop();
        }
        if (_textMode)
        {
            // A thin bar is drawn GapDip to the left of each marked rectangle.
            foreach (var r in Marks) dc.DrawRoundedRectangle(MarkBrush, null, new Rect(r.X - GapDip, r.Y + 2, 2, Math.Max(1, r.Height - 4)), 1, 1);
            foreach (var (p, top) in Dots) dc.DrawLine(DotPen, p, top);
            if (Cover is { } cv) dc.DrawRectangle(new SolidColorBrush(CoverColor), null, cv);
            // The highlight is inflated by 2 DIPs; non-editable text gets a dashed outline instead
            // of a solid one.
            if (_highlight is { } hl) dc.DrawRoundedRectangle(HighlightEditable ? HiFill : NoFill, HighlightEditable ? HiPen : NoPen, new Rect(hl.X - 2, hl.Y - 2, hl.Width + 4, hl.Height + 4), 3, 3);
        }
        if (VBar() is { } v) dc.DrawRoundedRectangle(_hover == Grab.BarV || _grab == Grab.BarV ? BarHotBrush : BarBrush, null, ToDip(v), v.Width / dpi / 2, v.Width / dpi / 2);
        if (HBar() is { } h) dc.DrawRoundedRectangle(_hover == Grab.BarH || _grab == Grab.BarH ? BarHotBrush : BarBrush, null, ToDip(h), h.Height / dpi / 2, h.Height / dpi / 2);
    }

    private Rect ToDip(Rect r) { var s = Dpi; return new Rect(r.X / s, r.Y / s, r.Width / s, r.Height / s); }
    private double BarThick(Grab which) => Px(_hover == which || _grab == which ? BarHoverDip : BarDip);

    /// <summary>
    /// Thumb length follows the visible fraction, with BarMinDip as the minimum. At DPI 1, with
    /// ViewH 800 and content 3200, the track is 792 and the thumb 198; at half scroll, y = 4 + 594
    /// * 0.5 = 301.
    /// </summary>
    private Rect? VBar()
    {
        if (MaxY <= 0 || _contentH <= 0) return null;
        const double Edge = BarEdgeDip;
        var track = ViewH - 2 * Px(Edge);
        var len = Math.Max(Px(BarMinDip), track * ViewH / _contentH);
        var w = BarThick(Grab.BarV);
        var y = Px(Edge) + (track - len) * (_y / MaxY);
        return new Rect(ViewW - Px(Edge) - w, y, w, len);
    }

    private Rect? HBar()
    {
        if (MaxX <= 0) return null;
        const double Edge = BarEdgeDip;
        // The horizontal track is shorter by PadDip on top of the edge margins.
        var track = ViewW - 2 * Px(Edge) - Px(PadDip);
        var len = Math.Max(Px(BarMinDip), track * ViewW / ContentW);
        var h = BarThick(Grab.BarH);
        var x = Px(Edge) + (track - len) * (_x / MaxX);
        return new Rect(x, ViewH - Px(Edge) - h, len, h);
    }

    /// <summary>
    /// The hit strip along each edge is wider than the bar. The vertical bar is tested first, so it
    /// wins in the corner.
    /// </summary>
    private Grab BarAt(Point p)
    {
        if (VBar() is { } && p.X >= ViewW - Px(BarHitDip)) return Grab.BarV;
        if (HBar() is { } && p.Y >= ViewH - Px(BarHitDip)) return Grab.BarH;
        return Grab.None;
    }

    /// <summary>
    /// Ctrl zooms by 1.2 per 120-unit notch around the pointer. Shift scrolls sideways at once
    /// without animation. Otherwise the view scrolls vertically with animation, WheelDip per notch.
    /// </summary>
    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        if (_doc == null) return;
        e.Handled = true;
        var mods = Keyboard.Modifiers;
        if (mods.HasFlag(ModifierKeys.Control)) SetZoom(_zoom * Math.Pow(1.2, e.Delta / 120.0), e.GetPosition(this));
        else
        {
            var dy = -e.Delta / 120.0 * Px(WheelDip);
            if (mods.HasFlag(ModifierKeys.Shift)) { _x = Math.Clamp(_x + dy, 0, MaxX); AfterMove(); }
            else ScrollBy(dy);
        }
    }

    /// <summary>
    /// Checks run in order: a text-mode click outside the bars, a double click toggling fit, a
    /// click on a track beside the thumb paging by one screen, and finally the start of a captured
    /// drag.
    /// </summary>
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (_doc == null) return;
        e.Handled = true;
        var raw = e.GetPosition(this);
        var p = new Point(raw.X * Dpi, raw.Y * Dpi);
        var bar = BarAt(p);
        if (TextMode && bar == Grab.None) { TextClick?.Invoke(raw); return; }
        if (bar == Grab.None && e.ClickCount == 2) { ToggleFit(raw); return; }
        if (bar == Grab.BarV && VBar() is { } vb && (p.Y < vb.Top || p.Y > vb.Bottom)) { ScrollScreens(p.Y < vb.Top ? -1 : 1); return; }
        if (bar == Grab.BarH && HBar() is { } hb && (p.X < hb.Left || p.X > hb.Right)) { _x = Math.Clamp(_x + (p.X < hb.Left ? -1 : 1) * (ViewW - Px(ScreenKeepDip)), 0, MaxX); AfterMove(); return; }
        StopAnim();
        // Freezes the animation at its current position so the drag starts from what is on screen.
        _targetY = _y;
        _grab = bar == Grab.None ? Grab.Pan : bar;
        _grabFrom = p;
        _grabX = _x; _grabY = _y;
        CaptureMouse();
        if (_grab == Grab.Pan) Cursor = Cursors.SizeAll;
        InvalidateVisual();
    }

    /// <summary>
    /// Bar drags convert pointer travel into scroll using the ratio of scroll range to free track.
    /// With MaxY 2400 and 600 px of free track, a 10 px drag scrolls 40 px.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        var sp = e.GetPosition(this);
        var p = new Point(sp.X * Dpi, sp.Y * Dpi);
        if (_grab == Grab.None)
        {
            var hover = _doc == null ? Grab.None : BarAt(p);
            if (hover != _hover) { _hover = hover; InvalidateVisual(); }
            if (TextMode && hover == Grab.None) TextHover?.Invoke(sp);
            return;
        }
        _jumped = null;
        if (_grab == Grab.Pan) { _x = _grabX - (p.X - _grabFrom.X); _y = _grabY - (p.Y - _grabFrom.Y); }
        else if (_grab == Grab.BarV && VBar() is { } vb)
        {
            var track = ViewH - 2 * Px(BarEdgeDip) - vb.Height;
            if (track > 0) _y = _grabY + (p.Y - _grabFrom.Y) * MaxY / track;
        }
        else if (_grab == Grab.BarH && HBar() is { } hb)
        {
            var track = ViewW - 2 * Px(BarEdgeDip) - Px(PadDip) - hb.Width;
            if (track > 0) _x = _grabX + (p.X - _grabFrom.X) * MaxX / track;
        }
        ClampScroll();
        _targetY = _y;
        AfterMove();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (_grab == Grab.None) return;
        _grab = Grab.None;
        ReleaseMouseCapture();
        Cursor = Cursors.Arrow;
        InvalidateVisual();
    }

    /// <summary>
    /// Capture can be lost without a button-up, so drag state is reset here as well.
    /// </summary>
    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        if (_grab == Grab.None) return;
        _grab = Grab.None;
        Cursor = Cursors.Arrow;
        InvalidateVisual();
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        if (_hover == Grab.None) return;
        _hover = Grab.None;
        InvalidateVisual();
    }

    /// <summary>
    /// Mouse back and forward buttons raise NavigateRequested with -1 and +1.
    /// </summary>
    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.XButton1) { NavigateRequested?.Invoke(-1); e.Handled = true; }
        else if (e.ChangedButton == MouseButton.XButton2) { NavigateRequested?.Invoke(1); e.Handled = true; }
    }
}
