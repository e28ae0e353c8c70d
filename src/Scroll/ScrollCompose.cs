namespace Zahvat.Scroll;

/// <summary>Собирает основную склейку с частями, что прокручивались отдельно, каждую на своём месте.</summary>
internal static class ScrollCompose
{
    /// <summary>Склеенная часть: её строка From встаёт на строку At основы, столбец 0 — на X0.</summary>
    public sealed class Part
    {
        public byte[] Bgra = null!;
        public int Width, Height, X0, From, At;
    }

    /// <summary>
    /// Кладёт части поверх основы; холст растёт вниз (новые строки повторяют нижнюю строку
    /// основы), но не выше maxHeight.
    /// </summary>
    public static byte[] Compose(byte[] bg, int width, int height, List<Part> parts, int maxHeight, out int outHeight)
    {
        outHeight = Math.Min(maxHeight, parts.Aggregate(height, (h, p) => Math.Max(h, p.At - p.From + p.Height)));
        var stride = width * 4;
        var dst = new byte[stride * outHeight];
        Buffer.BlockCopy(bg, 0, dst, 0, stride * Math.Min(height, outHeight));
        for (var y = height; y < outHeight; y++)
            Buffer.BlockCopy(bg, (height - 1) * stride, dst, y * stride, stride);
        foreach (var p in parts)
        {
            var x0 = Math.Max(0, p.X0);
            var x1 = Math.Min(width, p.X0 + p.Width);
            if (x1 <= x0) continue;
            for (var y = 0; y < p.Height; y++)
            {
                var to = p.At - p.From + y;
                if (to < 0 || to >= outHeight) continue;
                Buffer.BlockCopy(p.Bgra, (y * p.Width + x0 - p.X0) * 4, dst, to * stride + x0 * 4, (x1 - x0) * 4);
            }
        }
        return dst;
    }
}
