/*
 * Opens PDFs through the WinRT PdfDocument class by calling COM vtable slots directly. The bytes
 * are wrapped in a memory stream and then a random-access stream, loaded with an asynchronous call
 * that is polled until done, and then measured page by page. Rendering lazily builds one shared
 * D3D11 device and PDF renderer, draws a page into a GPU texture, copies it to a CPU-readable
 * staging texture and reads the rows into a BGRA bitmap. Every COM pointer taken is released in a
 * finally, and an open that fails partway passes the half-built document to ReleaseNow.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Zahvat.Viewer;

// Открытие и отрисовка страниц: Windows.Data.Pdf через IPdfRendererNative в текстуру D3D11.
public sealed partial class PdfDoc
{
    /// <summary>Открыть документ из файла или байтов; выполняется на рабочем потоке.</summary>
    private static unsafe PdfDoc OpenNow(string path, byte[]? data)
    {
        // Supplied bytes take precedence over the file, but path is still stored on the document
        // at the end in either case.
        var bytes = data ?? File.ReadAllBytes(path);
        var doc = new PdfDoc();
        IntPtr mem = SHCreateMemStream(bytes, (uint)bytes.Length);
        if (mem == IntPtr.Zero) throw new OutOfMemoryException("PDF не поместился в память");
        IntPtr factory = IntPtr.Zero, op = IntPtr.Zero, info = IntPtr.Zero;
        try
        {
            // The stream is stored on the document itself, so if a later step throws, the catch
            // below releases it through ReleaseNow.
            Ok(CreateRandomAccessStreamOverStream(mem, 0, ref IID_IRandomAccessStream, out doc._stream), "поток");

            const string name = "Windows.Data.Pdf.PdfDocument";
            Ok(WindowsCreateString(name, name.Length, out var cls), "имя класса");
            // The class-name string is only needed to look up the factory and is deleted
            // immediately, whether or not the lookup succeeds.
            try { Ok(RoGetActivationFactory(cls, ref IID_IPdfDocumentStatics, out factory), "фабрика PdfDocument"); }
            finally { WindowsDeleteString(cls); }

            // IPdfDocumentStatics::LoadFromStreamAsync
            Ok(((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, IntPtr*, int>)Slot(factory, 8))(factory, doc._stream, &op), "загрузка");
            Ok(Marshal.QueryInterface(op, ref IID_IAsyncInfo, out info), "IAsyncInfo");
            var getStatus = (delegate* unmanaged[Stdcall]<IntPtr, int*, int>)Slot(info, 7);
            int status;
            // This busy-waits with 2 ms sleeps until the operation leaves the Started state. That
            // is acceptable only because the method runs on a worker thread.
            while (true)
            {
                Ok(getStatus(info, &status), "состояние загрузки");
                if (status != 0) break;   // 0 = Started
                Thread.Sleep(2);
            }
            // Per the status comments, 1 is the only success value, so Canceled and Error both
            // take this branch.
            if (status != 1)              // 2 = Canceled, 3 = Error
            {
                int err = 0;
                ((delegate* unmanaged[Stdcall]<IntPtr, int*, int>)Slot(info, 8))(info, &err);
                if (err == WrongPassword) throw new PdfPasswordException(err);
                throw new PdfBrokenException(err, "загрузка");
            }
            IntPtr d;
            // IAsyncOperation<PdfDocument>::GetResults
            Ok(((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int>)Slot(op, 8))(op, &d), "результат загрузки");
            // _doc is set before the page loop because Page reads it, and because ReleaseNow must
            // be able to release it if measuring a page throws.
            doc._doc = d;

            uint count;
            Ok(((delegate* unmanaged[Stdcall]<IntPtr, uint*, int>)Slot(d, 7))(d, &count), "число страниц");
            doc.PageCount = (int)count;
            doc.Sizes = new (double W, double H)[count];
            // A single two-float buffer is allocated once and reused for every page, so the stack
            // does not grow with the page count.
            float* size = stackalloc float[2];   // Windows.Foundation.Size in DIPs
            for (uint i = 0; i < count; i++)
            {
                IntPtr page = doc.Page((int)i);
                try
                {
                    Ok(((delegate* unmanaged[Stdcall]<IntPtr, float*, int>)Slot(page, 10))(page, size), "размер страницы");
                    doc.Sizes[i] = (size[0], size[1]);
                }
                finally { Marshal.Release(page); }
            }
            doc.Path = path;
            // The document is registered in Live only after every step has succeeded, so a failed
            // open never appears there.
            Live.Add(doc);
            return doc;
        }
        catch
        {
            doc.ReleaseNow();
            throw;
        }
        finally
        {
            if (info != IntPtr.Zero) Marshal.Release(info);
            if (op != IntPtr.Zero) Marshal.Release(op);
            if (factory != IntPtr.Zero) Marshal.Release(factory);
            // mem is released on success and failure alike.
            Marshal.Release(mem);
        }
    }

    // IPdfDocument::GetPage
    private unsafe IntPtr Page(int index)
    {
        IntPtr page;
        // The error text numbers pages from 1 while index is 0-based.
        Ok(((delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr*, int>)Slot(_doc, 6))(_doc, (uint)index, &page), "страница " + (index + 1));
        return page;
    }

    /// <summary>Общее устройство: D3D11 с поддержкой BGRA (аппаратное, иначе WARP) и рендерер PDF на нём.</summary>
    private static void GpuCreate()
    {
        // Once the renderer exists this returns at once. Otherwise GpuRelease first clears
        // anything left from an earlier partial setup.
        if (_native != IntPtr.Zero) return;
        GpuRelease();
        FeatureLevel[] levels = [FeatureLevel.Level_11_0, FeatureLevel.Level_10_1, FeatureLevel.Level_10_0, FeatureLevel.Level_9_3, FeatureLevel.Level_9_1];
        // Hardware is tried first. If it fails, WARP is tried, and a WARP failure throws through
        // CheckError.
        if (D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport, levels, out var dev).Failure)
            D3D11.D3D11CreateDevice(null, DriverType.Warp, DeviceCreationFlags.BgraSupport, levels, out dev).CheckError();
        _d3d = dev!;
        _dxgi = _d3d.QueryInterface<IDXGIDevice>();
        Ok(PdfCreateRenderer(_dxgi.NativePointer, out _native), "рендерер PDF");
    }

    /// <summary>Нарисовать страницу в width×height пикселей; выполняется на рабочем потоке.</summary>
    private unsafe BitmapSource RenderNow(int page, int width, int height)
    {
        if (_doc == IntPtr.Zero) throw new ObjectDisposedException("PDF уже закрыт");
        // k shrinks both sides by the same factor so that w * h stays within MaxPixels and neither
        // side exceeds 16384. For example, 32768 × 1000 with the pixel cap not binding gives k =
        // 0.5, which yields 16384 × 500.
        double k = Math.Min(1, Math.Sqrt(MaxPixels / ((double)width * height)));
        k = Math.Min(k, Math.Min(16384.0 / width, 16384.0 / height));
        // The cast truncates, and Max keeps each side at least 1 pixel so textures are never
        // zero-sized.
        int w = Math.Max(1, (int)(width * k)), h = Math.Max(1, (int)(height * k));

        GpuCreate();
        IntPtr p = Page(page);
        try
        {
            // The render target lives only on the GPU. The staging texture created below is what
            // the CPU can map.
            using var target = _d3d.CreateTexture2D(new Texture2DDescription(Format.B8G8R8A8_UNorm, (uint)w, (uint)h, 1, 1,
                                                                              BindFlags.RenderTarget, ResourceUsage.Default, CpuAccessFlags.None));
            using var surface = target.QueryInterface<IDXGISurface>();
            // R, G, B and A set to 1 paint the page on an opaque white background.
            var prm = new RenderParams { Width = (uint)w, Height = (uint)h, R = 1, G = 1, B = 1, A = 1, IgnoreHighContrast = 1 };
            // IPdfRendererNative::RenderPageToSurface
            Ok(((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, IntPtr, long, RenderParams*, int>)Slot(_native, 3))(
                   _native, p, surface.NativePointer, 0L /* POINT {0,0} by value */, &prm), "отрисовка страницы " + (page + 1));

            using var staging = _d3d.CreateTexture2D(new Texture2DDescription(Format.B8G8R8A8_UNorm, (uint)w, (uint)h, 1, 1,
                                                                               BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read));
            var ctx = _d3d.ImmediateContext;   // cached by the device wrapper: not disposed here
            ctx.CopyResource(staging, target);
            var map = ctx.Map(staging, 0, MapMode.Read);
            var px = new byte[w * h * 4];
            try
            {
                fixed (byte* dst = px)
                    for (int y = 0; y < h; y++)
                        Buffer.MemoryCopy((byte*)map.DataPointer + (long)y * map.RowPitch, dst + (long)y * w * 4, w * 4, w * 4);
            }
            finally { ctx.Unmap(staging, 0); }
            var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, px, w * 4);
            bmp.Freeze();
            return bmp;
        }
        finally { Marshal.Release(p); }
    }
}
