using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Zahvat.Editor;

/// <summary>Документ редактора: снимок, пометки поверх него, обрезка и история отмены.</summary>
internal sealed class EditorDoc
{
    // One history step: an added mark, or a crop together with the crop it replaced.
    sealed record Step(Mark? Mark, Int32Rect? Crop, Int32Rect? Before);

    readonly BitmapSource _base;
    readonly List<Mark> _marks = new();
    readonly Stack<Step> _undo = new(), _redo = new();

    /// <summary>Документ изменился: пометка, обрезка, отмена или повтор.</summary>
    public event Action? Changed;

    /// <summary>Размер снимка без обрезки.</summary>
    public int Width { get; }
    public int Height { get; }
    /// <summary>Масштаб толщины: 1 у обычного снимка, меньше у маленькой картинки.</summary>
    public double Unit { get; }
    public bool HasAlpha { get; }
    /// <summary>Есть правки, ещё не выданные.</summary>
    public bool Dirty { get; set; }
    /// <summary>Обрезка в пикселях снимка; null — без обрезки.</summary>
    public Int32Rect? Crop { get; private set; }
    /// <summary>Номер следующего шага.</summary>
    public int NextStep => 1 + _marks.Count(m => m is StepMark);
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    public EditorDoc(Image32 img)
    {
        Width = img.Width;
        Height = img.Height;
        _base = BitmapSource.Create(Width, Height, 96, 96, PixelFormats.Bgra32, null, img.Bgra, Width * 4);
        _base.Freeze();
        for (int i = 3; i < img.Bgra.Length && !HasAlpha; i += 4) HasAlpha = img.Bgra[i] < 255;
        // For example, a 400-pixel icon gets 0.5, so a thickness of 4 draws 2 pixels wide.
        Unit = Math.Max(0.125, Math.Min(1, Math.Max(Width, Height) / 800.0));
    }

    public void Add(Mark m) => Do(new Step(m, null, null));

    public void SetCrop(Int32Rect r) => Do(new Step(null, r, Crop));

    void Do(Step s)
    {
        _redo.Clear();
        Apply(s);
        _undo.Push(s);
        Raise();
    }

    void Apply(Step s)
    {
        if (s.Mark != null) _marks.Add(s.Mark);
        else Crop = s.Crop;
    }

    public void Undo()
    {
        if (_undo.Count == 0) return;
        var s = _undo.Pop();
        if (s.Mark != null) _marks.RemoveAt(_marks.Count - 1);
        else Crop = s.Before;
        _redo.Push(s);
        Raise();
    }

    public void Redo()
    {
        if (_redo.Count == 0) return;
        var s = _redo.Pop();
        Apply(s);
        _undo.Push(s);
        Raise();
    }

    void Raise()
    {
        Dirty = true;
        Changed?.Invoke();
    }

    /// <summary>Часть прямоугольника, лежащая на снимке.</summary>
    public Int32Rect Clip(Int32Rect r)
    {
        int x0 = Math.Max(0, r.X), y0 = Math.Max(0, r.Y);
        int x1 = Math.Min(Width, r.X + r.Width), y1 = Math.Min(Height, r.Y + r.Height);
        return x1 > x0 && y1 > y0 ? new Int32Rect(x0, y0, x1 - x0, y1 - y0) : Int32Rect.Empty;
    }

    /// <summary>Размытие области крупными блоками; null для пустой области.</summary>
    public BlurMark? MakeBlur(Int32Rect r)
    {
        r = Clip(r);
        if (r.Width <= 0 || r.Height <= 0) return null;
        var src = Compose();
        // Blocks of 14 image pixels on an ordinary shot, fewer on a small image, never under 4.
        int block = Math.Max(4, (int)Math.Round(14 * Unit));
        var buf = new byte[r.Width * r.Height * 4];
        for (int by = 0; by < r.Height; by += block)
            for (int bx = 0; bx < r.Width; bx += block)
            {
                int bw = Math.Min(block, r.Width - bx), bh = Math.Min(block, r.Height - by);
                long b = 0, g = 0, rr = 0, a = 0;
                for (int y = 0; y < bh; y++)
                    for (int x = 0; x < bw; x++)
                    {
                        int o = ((r.Y + by + y) * Width + r.X + bx + x) * 4;
                        b += src[o]; g += src[o + 1]; rr += src[o + 2]; a += src[o + 3];
                    }
                int n = bw * bh;
                for (int y = 0; y < bh; y++)
                    for (int x = 0; x < bw; x++)
                    {
                        int o = ((by + y) * r.Width + bx + x) * 4;
                        buf[o] = (byte)(b / n); buf[o + 1] = (byte)(g / n); buf[o + 2] = (byte)(rr / n); buf[o + 3] = (byte)(a / n);
                    }
            }
        var blocks = BitmapSource.Create(r.Width, r.Height, 96, 96, PixelFormats.Bgra32, null, buf, r.Width * 4);
        blocks.Freeze();
        return new BlurMark { R = r, Blocks = blocks };
    }

    /// <summary>Снимок и пометки по порядку, без обрезки, в пикселях снимка.</summary>
    public void Render(DrawingContext dc)
    {
        dc.DrawImage(_base, new Rect(0, 0, Width, Height));
        foreach (var m in _marks) m.Draw(dc);
    }

    /// <summary>Снимок с пометками: BGRA, Width·Height·4 байт, строка Width·4.</summary>
    public byte[] Compose()
    {
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen()) Render(dc);
        var rtb = new RenderTargetBitmap(Width, Height, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv);
        var buf = new byte[Width * Height * 4];
        new FormatConvertedBitmap(rtb, PixelFormats.Bgra32, null, 0).CopyPixels(buf, Width * 4, 0);
        return buf;
    }

    /// <summary>Итог правки: снимок с пометками, обрезанный по Crop.</summary>
    public Image32 Export()
    {
        var all = Compose();
        if (Crop is not { IsEmpty: false } c) return new Image32 { Width = Width, Height = Height, Bgra = all };
        var buf = new byte[c.Width * c.Height * 4];
        for (int y = 0; y < c.Height; y++)
            Buffer.BlockCopy(all, ((c.Y + y) * Width + c.X) * 4, buf, y * c.Width * 4, c.Width * 4);
        return new Image32 { Width = c.Width, Height = c.Height, Bgra = buf };
    }
}
