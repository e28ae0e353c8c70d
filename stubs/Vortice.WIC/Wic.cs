// Stand-in for Vortice.WIC: only what src/Jpeg444.cs calls. It encodes for real, through
// BitMiracle.LibJpeg.NET, always at 4:4:4 (no chroma subsampling).
using BitMiracle.LibJpeg.Classic;

namespace Vortice.WIC;

/// <summary>Форматы контейнеров (только JPEG).</summary>
public static class ContainerFormat
{
    public static readonly Guid Jpeg = new("19e4a5aa-5662-4fc5-a0c0-1758028e1057");
}

/// <summary>Форматы пикселей (только 24bpp BGR).</summary>
public static class PixelFormat
{
    public static readonly Guid Format24bppBGR = new("6fddc324-4e03-4bfe-b185-3d77768dc90c");
}

public enum BitmapEncoderCacheOption { InMemory = 0, TempFile = 1, NoCache = 2 }

/// <summary>Фабрика: поток и JPEG-кодировщик.</summary>
public class IWICImagingFactory : IDisposable
{
    public IWICStream CreateStream(Stream s) => new(s);

    public IWICBitmapEncoder CreateEncoder(Guid containerFormat, IWICStream stream, BitmapEncoderCacheOption cacheOption)
    {
        if (containerFormat != ContainerFormat.Jpeg) throw new NotSupportedException("Only JPEG is supported: " + containerFormat);
        return new(stream.Stream);
    }

    public void Dispose() { }
}

/// <summary>Обёртка над Stream.</summary>
public class IWICStream : IDisposable
{
    internal readonly Stream Stream;
    public IWICStream(Stream s) => Stream = s;
    public void Dispose() { }
}

/// <summary>Параметры кадра: ImageQuality (0..1) и JpegYCrCbSubsampling (всегда 4:4:4).</summary>
public class PropertyBag : IDisposable
{
    internal float Quality = 0.9f;

    public void Set(string name, float value) { if (name == "ImageQuality") Quality = value; }
    public void Set(string name, byte value) { }
    public void Dispose() { }
}

/// <summary>Кодировщик одного JPEG-кадра.</summary>
public class IWICBitmapEncoder : IDisposable
{
    readonly Stream _to;
    internal IWICBitmapEncoder(Stream to) => _to = to;

    public IWICBitmapFrameEncode CreateNewFrame(out PropertyBag options)
    {
        options = new PropertyBag();
        return new(_to);
    }

    public void Commit() { }
    public void Dispose() { }
}

/// <summary>Кадр: копит строки BGR24 и кодирует их в Commit.</summary>
public class IWICBitmapFrameEncode : IDisposable
{
    readonly Stream _to;
    int _quality = 90, _width, _height, _rows;
    double _dpiX = 96, _dpiY = 96;
    byte[] _px = Array.Empty<byte>();

    internal IWICBitmapFrameEncode(Stream to) => _to = to;

    public void Initialize(PropertyBag options) => _quality = (int)Math.Round(options.Quality * 100);

    public void SetSize(uint width, uint height)
    {
        (_width, _height) = ((int)width, (int)height);
        _px = new byte[_width * 3 * _height];
    }

    public void SetPixelFormat(ref Guid format)
    {
        if (format != PixelFormat.Format24bppBGR) throw new NotSupportedException("Only 24bpp BGR is supported: " + format);
    }

    public void SetResolution(double dpiX, double dpiY) => (_dpiX, _dpiY) = (dpiX, dpiY);

    public unsafe void WritePixels(uint lineCount, uint stride, uint bufferSize, void* pixels)
    {
        int row = _width * 3;
        for (int y = 0; y < lineCount; y++, _rows++)
            new ReadOnlySpan<byte>((byte*)pixels + y * stride, row).CopyTo(_px.AsSpan(_rows * row, row));
    }

    public void Commit()
    {
        var c = new jpeg_compress_struct(new jpeg_error_mgr());
        c.jpeg_stdio_dest(_to);
        c.Image_width = _width;
        c.Image_height = _height;
        c.Input_components = 3;
        c.In_color_space = J_COLOR_SPACE.JCS_RGB;
        c.jpeg_set_defaults();
        c.jpeg_set_quality(_quality, true);
        foreach (var ci in c.Component_info) ci.H_samp_factor = ci.V_samp_factor = 1;
        c.Density_unit = DensityUnit.DotsInch;
        c.X_density = (short)Math.Round(_dpiX);
        c.Y_density = (short)Math.Round(_dpiY);
        c.jpeg_start_compress(true);
        int row = _width * 3;
        var line = new byte[1][] { new byte[row] };
        for (int y = 0; y < _height; y++)
        {
            // BGR → RGB
            for (int x = 0, s = y * row; x < row; x += 3, s += 3)
                (line[0][x], line[0][x + 1], line[0][x + 2]) = (_px[s + 2], _px[s + 1], _px[s]);
            c.jpeg_write_scanlines(line, 1);
        }
        c.jpeg_finish_compress();
    }

    public void Dispose() { }
}
