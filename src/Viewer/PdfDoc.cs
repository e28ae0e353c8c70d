/*
 * Opens PDF files or byte arrays and renders pages to BitmapSource through Windows.Data.Pdf,
 * calling COM interfaces through raw vtable slots. Every COM call runs on the single MTA thread
 * inside Worker. OpenAsync, OpenBytesAsync and RenderAsync queue work and return tasks, Dispose
 * posts the release, and Shutdown queues a last job that frees every document left in Live and the
 * shared Direct3D device before the queue closes. After Shutdown, new Run calls fail with
 * ObjectDisposedException and posted work is dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Zahvat.Viewer;

// Отрисовка PDF системным Windows.Data.Pdf. Все COM-объекты живут на одном рабочем MTA-потоке.
public sealed partial class PdfDoc : IDisposable
{
    public const double MaxPixels = 16_000_000;

    /// <summary>
    /// COM pointers owned by this document, released by ReleaseNow.
    /// </summary>
    private IntPtr _doc;
    private IntPtr _stream;
    private bool _disposed;
    private const int WrongPassword = unchecked((int)0x8007052B);   // HRESULT_FROM_WIN32(ERROR_WRONG_PASSWORD)

    // Общее для всех документов устройство рендера.
    private static ID3D11Device _d3d; private static IDXGIDevice _dxgi;
    /// <summary>
    /// _native, _dxgi and _d3d together form the device all documents share. GpuRelease frees all
    /// three and resets them, and it runs in Stop's final job.
    /// </summary>
    private static IntPtr _native;

    [DllImport("combase.dll")] private static extern int RoInitialize(int type);
    [DllImport("combase.dll", CharSet = CharSet.Unicode)] private static extern int WindowsCreateString(string s, int len, out IntPtr hs);
    [DllImport("combase.dll")] private static extern int WindowsDeleteString(IntPtr hs);
    [DllImport("combase.dll")] private static extern int RoGetActivationFactory(IntPtr classId, ref Guid iid, out IntPtr factory);
    [DllImport("shcore.dll")] private static extern int CreateRandomAccessStreamOverStream(IntPtr stream, int options, ref Guid riid, out IntPtr ppv);
    [DllImport("shlwapi.dll")] private static extern IntPtr SHCreateMemStream(byte[] init, uint size);
    [DllImport("Windows.Data.Pdf.dll")] private static extern int PdfCreateRenderer(IntPtr dxgiDevice, out IntPtr renderer);

    private static Guid IID_IPdfDocumentStatics = new Guid("433a0b5f-c007-4788-90f2-08143d922599");
    private static Guid IID_IRandomAccessStream = new Guid("905a0fe1-bc53-11df-8c49-001e4fc686da");
    private static Guid IID_IAsyncInfo = new Guid("00000036-0000-0000-C000-000000000046");

    /// <summary>
    /// Documents not yet released; Stop's final job releases whatever is still listed.
    /// </summary>
    private static readonly HashSet<PdfDoc> Live = new HashSet<PdfDoc>();

    public string Path { get; private set; }
    public int PageCount { get; private set; }
    public (double W, double H)[] Sizes { get; private set; }   // страницы в точках; 1 т = 1/96 дюйма

    // ------------------------------------------------------------------ вход

    public static Task<PdfDoc> OpenAsync(string path) => Worker.Run(() => OpenNow(path, null));
    public static Task<PdfDoc> OpenBytesAsync(byte[] data, string path) => Worker.Run(() => OpenNow(path, data));

    public Task<BitmapSource> RenderAsync(int page, int width, int height) => Worker.Run(() => RenderNow(page, width, height));

    /// <summary>
    /// Idempotent, so a second call returns at once. The actual release runs later on the worker.
    /// After Shutdown, Post drops it, but Stop's final job has already released every listed
    /// document.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Worker.Post(ReleaseNow);
    }

    public static void Shutdown() => Worker.Stop();

    // ------------------------------------------------------------------ COM

    // Метод номер i из таблицы виртуальных функций COM-объекта.
    private static unsafe void* Slot(IntPtr p, int i) => (*(void***)p)[i];

    private static void Ok(int hr, string what)
    {
        // Negative HRESULTs mean failure, and the code is kept as the exception's HResult.
        if (hr < 0) throw new COMException(what, hr);
    }

    private static void GpuRelease()
    {
        if (_native != IntPtr.Zero) { Marshal.Release(_native); _native = IntPtr.Zero; }
        _dxgi?.Dispose(); _dxgi = null;
        _d3d?.Dispose(); _d3d = null;
    }

    /// <summary>
    /// Pointers are zeroed after release, so a repeated call releases nothing twice.
    /// </summary>
    private void ReleaseNow()
    {
        Live.Remove(this);
        if (_doc != IntPtr.Zero) { Marshal.Release(_doc); _doc = IntPtr.Zero; }
        if (_stream != IntPtr.Zero) { Marshal.Release(_stream); _stream = IntPtr.Zero; }
    }

    // ------------------------------------------------------------------ выполнение

    // Рабочий поток, которому принадлежат все COM-объекты открытых PDF.
    private static class Worker
    {
        private static readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();
        private static readonly object Gate = new object();
        private static Thread _thread;

        [DllImport("combase.dll")] private static extern void RoUninitialize();

        /// <summary>
        /// Starts the thread at most once. Callers already hold Gate, and the lock is re-entrant.
        /// </summary>
        private static void Start()
        {
            lock (Gate)
            {
                if (_thread != null) return;
                _thread = new Thread(() =>
                {
                    // Runs jobs in order until the queue is completed and drained, then clears
                    // Live and uninitializes the runtime.
                    RoInitialize(1);   // RO_INIT_MULTITHREADED
                    foreach (var job in Queue.GetConsumingEnumerable()) job();
                    Live.Clear();
                    RoUninitialize();
                }) { IsBackground = true, Name = "Захват · PDF" };
                _thread.SetApartmentState(ApartmentState.MTA);
                _thread.Start();
                // Hooked to process exit so the final release runs even without an explicit
                // Shutdown.
                AppDomain.CurrentDomain.ProcessExit += (s, e) => Stop();
            }
        }

        public static Task<T> Run<T>(Func<T> f)
        {
            // Continuations run asynchronously so awaiting code does not execute on the worker
            // thread and hold up the queue.
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The check and the add hold Gate, as Stop does, so Stop cannot complete the queue
            // between them.
            lock (Gate)
            {
                if (Queue.IsAddingCompleted)
                {
                    tcs.SetException(new ObjectDisposedException("PDF уже закрыт: программа выходит"));
                    return tcs.Task;
                }
                Start();
                Queue.Add(() =>
                {
                    // The task carries f's result or exception, so the worker loop never sees a
                    // throw.
                    try { tcs.SetResult(f()); }
                    catch (Exception ex) { tcs.SetException(ex); }
                });
            }
            return tcs.Task;
        }

        public static void Post(Action a)
        {
            lock (Gate)
            {
                // Once Stop has run, posted work is dropped silently. Exceptions thrown by posted
                // work are swallowed.
                if (Queue.IsAddingCompleted) return;
                Start();
                Queue.Add(() =>
                {
                    try { a(); }
                    catch { }
                });
            }
        }

        public static void Stop()
        {
            lock (Gate)
            {
                // Does nothing if the worker never started or Stop already ran.
                if (_thread == null || Queue.IsAddingCompleted) return;
                Queue.Add(() =>
                {
                    foreach (var doc in Live.ToArray()) doc.ReleaseNow();
                    GpuRelease();
                });
                Queue.CompleteAdding();
            }
            // Waits at most 3 seconds for the final job. The thread is a background thread, so it
            // cannot keep the process alive.
            _thread.Join(3000);
        }
    }

    /// <summary>
    /// Sequential layout in declaration order: four float edges, two uint sizes, four float colour
    /// channels and one byte flag.
    /// </summary>
    private struct RenderParams
    {
        public float Left, Top, Right, Bottom;
        public uint Width, Height;
        public float R, G, B, A;
        public byte IgnoreHighContrast;
    }
}
