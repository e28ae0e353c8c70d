using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Zahvat.Capture;

/// <summary>Выбор области или окна поверх замороженных снимков: по оверлею на монитор. Ровно один
/// раз срабатывает либо Completed, либо Cancelled. Координаты — физические пиксели виртуального экрана.</summary>
internal sealed class CaptureSession
{
    /// <summary>Сдвиг меньше этого (px) — щелчок, а не протяжка.</summary>
    private const int DragMin = 4;

    private readonly List<MonitorShot> _shots;
    private readonly List<Int32Rect> _windows;
    private readonly bool _refine;
    private readonly List<OverlayWindow> _overlays = new();
    private bool _down, _dragged, _done, _regrabbing;
    private int _x0, _y0;

    /// <summary>Подсказка поверх снимка (съёмка с прокруткой).</summary>
    public string? Hint { get; set; }
    public event Action<Int32Rect, OutputAction>? Completed;
    public event Action? Cancelled;

    /// <summary>Выделение или окно под курсором; IsEmpty — ничего.</summary>
    public Int32Rect Highlight { get; private set; } = Int32Rect.Empty;
    /// <summary>Выделение сделано, показана панель действий.</summary>
    public bool InRefine { get; private set; }
    /// <summary>Открыт оверлей или идёт пересъёмка.</summary>
    public bool Alive => _regrabbing || _overlays.Any(o => !o.IsClosing);

    public CaptureSession(List<MonitorShot> shots, List<Int32Rect> windows, bool refine)
    {
        _shots = shots;
        _windows = windows;
        _refine = refine;
    }

    /// <summary>Открыть оверлеи и забрать фокус.</summary>
    public void Show()
    {
        Open();
        OnMove();
    }

    /// <summary>Переснять экран под оверлеями и открыть их заново.</summary>
    public async void Regrab()
    {
        if (_done || _regrabbing) { return; }
        _regrabbing = true;
        foreach (var o in _overlays) { o.Hide(); }
        try
        {
            await Task.Delay(100); // the hidden overlays leave the screen
            var mode = _shots[0].Mode;
            var fresh = await Task.Run(() => ScreenCapture.CaptureAll(mode, null));
            // The same objects are refilled: the Completed handler composes from its own list.
            foreach (var f in fresh)
            {
                if (_shots.FirstOrDefault(s => s.DeviceName == f.DeviceName) is not { } s) { continue; }
                (s.X, s.Y, s.Width, s.Height, s.Bgra) = (f.X, f.Y, f.Width, f.Height, f.Bgra);
                (s.HdrLost, s.Hdr, s.Mode) = (f.HdrLost, f.Hdr, f.Mode);
            }
        }
        finally
        {
            // An overlay builds its image only in its ctor, so new ones replace the old. On a
            // failed grab they show the old frames and the error goes on to the app's handler.
            CloseAll();
            _regrabbing = false;
            _down = false;
            Open();
            Redraw();
        }
    }

    public void OnMove()
    {
        Native.GetCursorPos(out var p);
        if (_down)
        {
            if (!_dragged && (Math.Abs(p.X - _x0) >= DragMin || Math.Abs(p.Y - _y0) >= DragMin))
            {
                _dragged = true;
                InRefine = false;
            }
            if (_dragged)
            {
                Highlight = Clip(Math.Min(_x0, p.X), Math.Min(_y0, p.Y), Math.Max(_x0, p.X) + 1, Math.Max(_y0, p.Y) + 1);
            }
        }
        else if (!InRefine)
        {
            Highlight = WindowAt(p.X, p.Y);
        }
        Redraw();
    }

    public Cursor CursorFor() => Cursors.Cross;

    public void OnDown(int clickCount)
    {
        if (clickCount == 2 && InRefine && !Highlight.IsEmpty) { Act(OutputAction.Default); return; }
        Native.GetCursorPos(out var p);
        (_x0, _y0) = (p.X, p.Y);
        _down = true;
        _dragged = false;
    }

    public void OnUp()
    {
        if (!_down) { return; }
        _down = false;
        // A click while refining keeps the selection (the first half of a double click).
        if (!_dragged && InRefine) { return; }
        if (!_dragged)
        {
            Native.GetCursorPos(out var p);
            Highlight = WindowAt(p.X, p.Y);
        }
        if (Highlight.IsEmpty) { Redraw(); return; }
        if (!_refine) { Act(OutputAction.Default); return; }
        InRefine = true;
        Redraw();
    }

    public void OnRightClick() => Back();

    public void OnKey(KeyEventArgs e)
    {
        var mods = Keyboard.Modifiers;
        OutputAction? a = (e.Key, mods) switch
        {
            (Key.Enter, ModifierKeys.None) => OutputAction.Default,
            (Key.C, ModifierKeys.Control) => OutputAction.Copy,
            (Key.S, ModifierKeys.Control | ModifierKeys.Shift) => OutputAction.SaveAs,
            (Key.E, ModifierKeys.Control) => OutputAction.Edit,
            _ => null,
        };
        if (e.Key == Key.Escape) { e.Handled = true; Back(); }
        else if (a is { } act && InRefine && !Highlight.IsEmpty) { e.Handled = true; Act(act); }
    }

    /// <summary>Чужое окно забрало фокус: вернуть его оверлею, пока выбор открыт.</summary>
    public void OnDeactivated(OverlayWindow w) =>
        w.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            // Focus moving between our own overlays is not a theft.
            if (_done || _regrabbing || _overlays.Any(o => o.IsActive)) { return; }
            Grab();
        }));

    /// <summary>Оверлей закрыли снаружи (Alt+F4) — отмена.</summary>
    public void OnWindowClosed()
    {
        if (_done || _regrabbing) { return; }
        Cancel();
    }

    /// <summary>Закрыть оверлеи и отдать выделение с действием.</summary>
    public void Act(OutputAction a)
    {
        if (_done) { return; }
        _done = true;
        var r = Highlight;
        CloseAll();
        Completed?.Invoke(r, a);
    }

    private void Cancel()
    {
        if (_done) { return; }
        _done = true;
        CloseAll();
        Cancelled?.Invoke();
    }

    /// <summary>Esc и правый щелчок: из панели действий — назад к выбору, иначе отмена.</summary>
    private void Back()
    {
        if (!InRefine) { Cancel(); return; }
        InRefine = false;
        _down = false;
        OnMove();
    }

    private void Open()
    {
        foreach (var shot in _shots)
        {
            var w = new OverlayWindow(this, shot);
            _overlays.Add(w);
            w.Show();
        }
        Grab();
    }

    private void Grab()
    {
        Native.GetCursorPos(out var p);
        var live = _overlays.Where(o => !o.IsClosing).ToList();
        (live.FirstOrDefault(o => o.Shot.Contains(p.X, p.Y)) ?? live.FirstOrDefault())?.Grab();
    }

    private void Redraw()
    {
        foreach (var o in _overlays) { if (!o.IsClosing) { o.Redraw(); } }
    }

    private void CloseAll()
    {
        var old = _overlays.ToList();
        _overlays.Clear();
        foreach (var o in old) { if (!o.IsClosing) { o.Close(); } }
    }

    /// <summary>Верхнее окно под точкой, обрезанное по снимкам.</summary>
    private Int32Rect WindowAt(int x, int y)
    {
        foreach (var w in _windows)
        {
            if (x >= w.X && x < w.X + w.Width && y >= w.Y && y < w.Y + w.Height)
            {
                return Clip(w.X, w.Y, w.X + w.Width, w.Y + w.Height);
            }
        }
        return Int32Rect.Empty;
    }

    private Int32Rect Clip(int l, int t, int r, int b)
    {
        l = Math.Max(l, _shots.Min(s => s.X));
        t = Math.Max(t, _shots.Min(s => s.Y));
        r = Math.Min(r, _shots.Max(s => s.X + s.Width));
        b = Math.Min(b, _shots.Max(s => s.Y + s.Height));
        return r > l && b > t ? new Int32Rect(l, t, r - l, b - t) : Int32Rect.Empty;
    }
}
