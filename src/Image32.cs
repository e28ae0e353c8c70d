namespace Zahvat;

/// <summary>Снимок в памяти: BGRA, строка — Width·4 байт.</summary>
public sealed class Image32
{
    public int Width { get; set; }
    public int Height { get; set; }
    public byte[] Bgra { get; set; } = Array.Empty<byte>();
}
