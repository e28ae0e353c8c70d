/*
 * Reads image files through hand-declared WIC COM interfaces. PixelFormat reports the pixel format
 * of the first frame, and ReadHalf decodes that frame into a 64bppRGBAHalf byte array. Both
 * methods create their own imaging factory, open a decoder on the path and take frame 0. They
 * release the COM objects they obtained in finally blocks, so calls share no state. IsFloat checks
 * a format GUID against a fixed table. COM failures surface as exceptions that carry the HRESULT.
 */
using System.Runtime.InteropServices;

namespace Zahvat.Viewer;

/// <summary>
/// Прямой доступ к WIC: формат пикселей кадра и чтение кадра в 64bppRGBAHalf, с которым WPF не работает.
/// </summary>
internal static class Wic
{
    public static readonly Guid Rgba64Half = new("6fddc324-4e03-4bfe-b185-3d77768dc93a");   // GUID_WICPixelFormat64bppRGBAHalf
    /// <summary>
    /// Format GUIDs that IsFloat treats as floating point; the first entry is the same GUID as
    /// Rgba64Half.
    /// </summary>
    private static readonly Guid[] FloatFormats =
    {
        new("6fddc324-4e03-4bfe-b185-3d77768dc93a"),
        new("6fddc324-4e03-4bfe-b185-3d77768dc942"),
        new("6fddc324-4e03-4bfe-b185-3d77768dc93b"),
        new("6fddc324-4e03-4bfe-b185-3d77768dc919"),
        new("6fddc324-4e03-4bfe-b185-3d77768dc91a"),
        new("6fddc324-4e03-4bfe-b185-3d77768dc91b"),
        new("e3fed78f-e8db-4acf-84c1-e97f6136b327"),
        new("6fddc324-4e03-4bfe-b185-3d77768dc93d"),
        new("9c215c5d-1acc-4f0e-a4bc-70fb3ae8fd28"),
    };

    public static bool IsFloat(Guid g) => Array.IndexOf(FloatFormats, g) >= 0;

    private static readonly Guid FactoryClsid = new("cacaf262-9370-4615-a13b-9f5539da4c0a"); // CLSID_WICImagingFactory
    private const uint GenericRead = 0x80000000;
    private const int CacheOnDemand = 0;

    public static Guid PixelFormat(string path)
    {
        var f = Factory();
        var dec = f.CreateDecoderFromFilename(path, nint.Zero, GenericRead, CacheOnDemand);
        try
        {
            var frame = dec.GetFrame(0);
            // Only frame 0 is inspected, so a multi-frame file reports the format of its first
            // frame.
            try { return frame.GetPixelFormat(); }
            finally { Marshal.ReleaseComObject(frame); }
        }
        finally
        {
            Marshal.ReleaseComObject(dec);
            Marshal.ReleaseComObject(f);
        }
    }

    /// <summary>Читает кадр в RGBA64Half: 8 байт на пиксель, строки без отступов.</summary>
    public static byte[] ReadHalf(string path, out int width, out int height)
    {
        var f = Factory();
        var dec = f.CreateDecoderFromFilename(path, nint.Zero, GenericRead, CacheOnDemand);
        IWICBitmapSource? src = null;
        IWICFormatConverter? conv = null;
        try
        {
            var frame = dec.GetFrame(0);
            // Stored before GetSize so that the finally block releases the frame even if a later
            // step throws.
            src = frame;
            frame.GetSize(out uint w, out uint h);
            // checked turns a dimension above int.MaxValue into an OverflowException instead of a
            // negative size.
            width = checked((int)w); height = checked((int)h);

            var c = f.CreateFormatConverter();
            conv = c;
            var target = Rgba64Half;
            c.Initialize(frame, ref target, 0 /*None*/, nint.Zero, 0, 0 /*Custom*/);

            // Eight bytes per pixel with tightly packed rows: for 1920×1080 the buffer is
            // 16,588,800 bytes and the stride passed below is 15,360.
            var buf = new byte[checked((long)width * height * 8)];
            // Pinned because CopyPixels writes through a raw address, so the GC must not move the
            // array before Free.
            var handle = GCHandle.Alloc(buf, GCHandleType.Pinned);
            // A zero rect pointer asks for the whole frame.
            try { c.CopyPixels(nint.Zero, (uint)(width * 8), (uint)buf.Length, handle.AddrOfPinnedObject()); }
            finally { handle.Free(); }
            return buf;
        }
        finally
        {
            // Released in reverse order of creation; the null checks cover a failure before the
            // frame or converter existed.
            if (conv != null) Marshal.ReleaseComObject(conv);
            if (src != null) Marshal.ReleaseComObject(src);
            Marshal.ReleaseComObject(dec);
            Marshal.ReleaseComObject(f);
        }
    }

    private static IWICImagingFactory Factory() =>
        (IWICImagingFactory)Activator.CreateInstance(Type.GetTypeFromCLSID(FactoryClsid, true)!)!;

    [ComImport, Guid("ec5ec8a9-c395-4314-9c77-54d7a935ff70")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IWICImagingFactory
    {
        /// <summary>
        /// COM methods bind to vtable slots by declaration order. The parameterless entries keep
        /// CreateFormatConverter at its slot, so removing or reordering any of them would call a
        /// different method.
        /// </summary>
        IWICBitmapDecoder CreateDecoderFromFilename([MarshalAs(UnmanagedType.LPWStr)] string name, nint vendor, uint access, int options);
        void CreateDecoderFromStream();
        void CreateDecoderFromFileHandle();
        void CreateComponentInfo();
        void CreateDecoder();
        void CreateEncoder();
        void CreatePalette();
        IWICFormatConverter CreateFormatConverter();
    }

    [ComImport, Guid("9edde9e7-8dee-47ea-99df-e6faf2ed44bf")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IWICBitmapDecoder
    {
        /// <summary>
        /// The same rule applies here: each entry holds a slot so that GetFrame lands at its
        /// position.
        /// </summary>
        void QueryCapability();
        void Initialize();
        void GetContainerFormat();
        void GetDecoderInfo();
        void CopyPalette();
        void GetMetadataQueryReader();
        void GetPreview();
        void GetColorContexts();
        void GetThumbnail();
        uint GetFrameCount();
        IWICBitmapSource GetFrame(uint index);
    }

    [ComImport, Guid("00000120-a8f2-4877-ba0a-fd2b6645fb94")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IWICBitmapSource
    {
        void GetSize(out uint w, out uint h);
        Guid GetPixelFormat();
        void GetResolution(out double x, out double y);
        void CopyPalette(nint palette);
        void CopyPixels(nint rect, uint stride, uint size, nint buffer);
    }

    [ComImport, Guid("00000301-a8f2-4877-ba0a-fd2b6645fb94")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IWICFormatConverter
    {
        /// <summary>
        /// ComImport interfaces do not inherit slots, so the converter redeclares the bitmap source
        /// methods first, in the same order, before Initialize.
        /// </summary>
        void GetSize(out uint w, out uint h);
        Guid GetPixelFormat();
        void GetResolution(out double x, out double y);
        void CopyPalette(nint palette);
        void CopyPixels(nint rect, uint stride, uint size, nint buffer);
        void Initialize(IWICBitmapSource source, ref Guid dst, int dither, nint palette, double alphaThreshold, int paletteType);
    }
}
