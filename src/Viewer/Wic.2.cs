/*
 * Reads image pixels straight through the Windows Imaging Component COM API. Each public call
 * creates its own imaging factory and opens a decoder on the file. It works only on frame 0,
 * either to report that frame's pixel format or to convert it to RGBA half-float and copy the
 * pixels into a managed array. Every COM object a call obtains is released in a finally block
 * before the call returns, so nothing stays alive between calls. The private interfaces are laid
 * out by hand so that each called method lands on the right native slot.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Zahvat.Viewer
{
    /// <summary>Прямое чтение картинки WIC — в обход BitmapDecoder.
    /// Direct image reading via WIC — bypassing BitmapDecoder.</summary>
    internal static class Wic
    {
        private const uint GenericRead = 0x80000000;
        /// <summary>
        /// Zero selects on-demand metadata caching, so the decoder does not read all metadata up
        /// front.
        /// </summary>
        private const int CacheOnDemand = 0;
        /// <summary>Формат пикселей RGBA, по половинке (16-битному float) на канал.
        /// RGBA pixel format, one half (16-bit float) per channel.</summary>
        public static readonly Guid Rgba64Half = new Guid("6fddc324-4e03-4bfe-b185-3d77768dc93a");
        /// <summary>Формат пикселей с плавающей точкой?
        /// Is this a floating-point pixel format?</summary>
        public static bool IsFloat(Guid g) => Array.IndexOf(FloatFormats, g) >= 0;

        /// <summary>Формат пикселей первого кадра.
        /// Pixel format of the first frame.</summary>
        public static Guid PixelFormat(string path)
        {
            var factory = Factory();
            // Only frame 0 is asked for, so a multi-frame file reports its first frame's format.
            var dec = factory.CreateDecoderFromFilename(path, IntPtr.Zero, GenericRead, CacheOnDemand);
            // The inner finally releases the frame and the outer one releases the decoder and
            // factory, so all three are freed even when GetFrame or GetPixelFormat throws.
            try { var f = dec.GetFrame(0); try { return f.GetPixelFormat(); } finally { Marshal.ReleaseComObject(f); } }
            finally { Marshal.ReleaseComObject(dec); Marshal.ReleaseComObject(factory); }
        }

        /// <summary>Половинки каналов, построчно, относительно верхнего левого угла.
        /// Half-channels, row by row, relative to the top-left corner.</summary>
        public static byte[] ReadHalf(string path, out int width, out int height)
        {
            var factory = Factory();
            var dec = factory.CreateDecoderFromFilename(path, IntPtr.Zero, GenericRead, CacheOnDemand);
            // These start as null outside the try so the finally releases only the objects that
            // were actually created.
            IWICBitmapSource? frame = null;
            IWICFormatConverter? conv = null;
            try
            {
                frame = dec.GetFrame(0);
                frame.GetSize(out uint w, out uint h);
                // The checked cast throws OverflowException on a size above int.MaxValue instead
                // of wrapping to a negative value.
                width = checked((int)w); height = checked((int)h);
                conv = factory.CreateFormatConverter();
                var half = Rgba64Half;
                conv.Initialize(frame, ref half, 0, IntPtr.Zero, 0, 0);
                // Each pixel takes 8 bytes: four channels of 2 bytes each. For example, 4000×3000
                // gives 96,000,000 bytes. The product is computed in long so it does not wrap in
                // int.
                var buf = new byte[checked((long)width * height * 8)];
                // The array is pinned so the garbage collector cannot move it while native
                // CopyPixels writes into it. The handle is freed right after the copy.
                var pin = GCHandle.Alloc(buf, GCHandleType.Pinned);
                // A null rectangle copies the whole frame, and a stride of width*8 packs the rows
                // with no padding, which matches the buffer size.
                try { conv.CopyPixels(IntPtr.Zero, (uint)(width * 8), (uint)buf.Length, pin.AddrOfPinnedObject()); }
                finally { pin.Free(); }
                return buf;
            }
            finally
            {
                if (conv != null) Marshal.ReleaseComObject(conv);
                if (frame != null) Marshal.ReleaseComObject(frame);
                Marshal.ReleaseComObject(dec);
                Marshal.ReleaseComObject(factory);
            }
        }

        /// <summary>
        /// Every call activates a fresh factory, and its caller releases that factory.
        /// </summary>
        private static IWICImagingFactory Factory() =>
            (IWICImagingFactory)Activator.CreateInstance(Type.GetTypeFromCLSID(FactoryClsid, true))!;

        /// <summary>Форматы пикселей с плавающей точкой.
        /// Floating-point pixel formats.</summary>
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

        private static readonly Guid FactoryClsid = new("cacaf262-9370-4615-a13b-9f5539da4c0a");

        [ComImport, Guid("ec5ec8a9-c395-4314-9c77-54d7a935ff70"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IWICImagingFactory
        {
            /// <summary>
            /// Methods are declared in native vtable order. The parameterless void members only
            /// occupy the slots before CreateFormatConverter and are never called.
            /// </summary>
            IWICBitmapDecoder CreateDecoderFromFilename([MarshalAs(UnmanagedType.LPWStr)] string name, IntPtr vendor, uint access, int options);
            void CreateDecoderFromStream();
            void CreateDecoderFromFileHandle();
            void CreateComponentInfo();
            void CreateDecoder();
            void CreateEncoder();
            void CreatePalette();
            IWICFormatConverter CreateFormatConverter();
        }
        [ComImport, Guid("9edde9e7-8dee-47ea-99df-e6faf2ed44bf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IWICBitmapDecoder
        {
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
            /// <summary>
            /// GetFrame must stay in the eleventh slot, so the nine placeholders plus GetFrameCount
            /// come first.
            /// </summary>
            IWICBitmapSource GetFrame(uint index);
        }
        [ComImport, Guid("00000120-a8f2-4877-ba0a-fd2b6645fb94"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IWICBitmapSource
        {
            void GetSize(out uint w, out uint h);
            Guid GetPixelFormat();
            void GetResolution(out double x, out double y);
            void CopyPalette(IntPtr palette);
            void CopyPixels(IntPtr rect, uint stride, uint size, IntPtr buffer);
        }
        [ComImport, Guid("00000301-a8f2-4877-ba0a-fd2b6645fb94"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IWICFormatConverter
        {
            void GetSize(out uint w, out uint h);
            Guid GetPixelFormat();
            void GetResolution(out double x, out double y);
            void CopyPalette(IntPtr palette);
            void CopyPixels(IntPtr rect, uint stride, uint size, IntPtr buffer);
            /// <summary>
            /// COM interop does not inherit interface slots, so the five IWICBitmapSource methods
            /// are repeated above this one to keep Initialize at its position.
            /// </summary>
            void Initialize(IWICBitmapSource source, ref Guid dst, int dither, IntPtr palette, double alphaThreshold, int paletteType);
        }
    }
}
