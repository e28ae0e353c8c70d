namespace Zahvat.Capture;

/// <summary>Кадр одного монитора в физических пикселях виртуального экрана.</summary>
internal sealed class MonitorShot
{
    public string DeviceName = "";     // \\.\DISPLAYn, как Native.Monitor.Name
    public int X, Y, Width, Height;
    public byte[] Bgra = Array.Empty<byte>();   // W·H·4, альфа 255
    public bool HdrLost;               // HDR-экран снят запасным путём
    public bool Hdr;                   // кадр прошёл через HdrConverter
    public HdrMode Mode;

    public bool Contains(int x, int y) => x >= X && x < X + Width && y >= Y && y < Y + Height;
}
