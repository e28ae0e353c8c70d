/*
 * Captures each desktop monitor into a BGRA MonitorShot. CaptureAll first walks every DXGI output
 * attached to the desktop and takes one desktop-duplication frame per screen. HDR outputs are
 * duplicated as 16-bit float and handed to HdrConverter along with that screen's SDR white level,
 * while SDR frames are rotated and copied here. Any monitor that DXGI did not yield is then
 * captured with GDI BitBlt, and is marked HdrLost when HdrOutputs lists it. DXGI errors are
 * written to the optional log, and the affected screen falls through to GDI.
 */
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace Zahvat.Capture;

/// <summary>Снимок экранов: DXGI-дублирование (HDR — через HdrConverter), запасной путь — GDI BitBlt.</summary>
internal static class ScreenCapture
{
    /// <summary>
    /// These are the Win32 raster-op codes: SRCCOPY copies the source as is, and CAPTUREBLT also
    /// takes layered windows into the copy.
    /// </summary>
    const int SRCCOPY = 0x00CC0020, CAPTUREBLT = 0x40000000;

    [System.Runtime.InteropServices.DllImport("gdi32.dll", SetLastError = true)]
    static extern bool BitBlt(nint dst, int x, int y, int w, int h, nint src, int sx, int sy, int rop);

    /// <summary>По кадру на каждый экран (или только на onlyDevice).</summary>
    public static List<MonitorShot> CaptureAll(HdrMode mode, List<string>? log, string? onlyDevice = null)
    {
        var shots = new List<MonitorShot>();
        try
        {
            // The white levels are read once, shared by all outputs and looked up by device name.
            var whites = DisplayInfo.SdrWhiteNits();
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            foreach (var (adapter, output) in Outputs(factory))
            {
                var d = output.Description;
                if (!d.AttachedToDesktop || (onlyDevice != null && d.DeviceName != onlyDevice)) continue;
                // When one output fails, nothing is added for it, so the GDI loop below picks that
                // screen up by name.
                try { shots.Add(Duplicate(adapter, output, whites, mode, log)); }
                catch (Exception ex) { log?.Add($"{d.DeviceName}: дублирование не удалось — {ex.Message}"); }
            }
        }
        catch (Exception ex) { log?.Add("DXGI недоступен: " + ex.Message); }

        // Screens DXGI did not give go through GDI.
        ICollection<string>? hdrs = null;
        // Monitors are matched to DXGI shots by device name, so a screen that DXGI already
        // captured is not captured again through GDI.
        foreach (var m in Native.Monitors())
            if ((onlyDevice == null || m.Name == onlyDevice) && !shots.Any(s => s.DeviceName == m.Name))
            {
                // HDR state is queried at most once, and only when some screen needs GDI; if the
                // query throws, no screen counts as HDR.
                try { hdrs ??= HdrOutputs(); } catch { hdrs = Array.Empty<string>(); }
                var shot = Gdi(m, hdrs.Contains(m.Name), log);
                shot.Mode = mode;
                shots.Add(shot);
            }
        return shots;
    }

    /// <summary>Только экран под (x, y), через GDI; null, если экрана там нет.</summary>
    public static MonitorShot? CaptureAt(int x, int y, List<string>? log)
        => Native.MonitorAt(x, y) is { } m ? Gdi(m, HdrOutputs().Contains(m.Name), log) : null;

    /// <summary>Имена экранов с включённым HDR (цветовое пространство G2084/P2020).</summary>
    public static ICollection<string> HdrOutputs()
    {
        var set = new HashSet<string>();
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        foreach (var (_, output) in Outputs(factory))
        {
            using var o6 = output.QueryInterfaceOrNull<IDXGIOutput6>();
            // Only full-range G2084/P2020 counts as HDR, and an output without IDXGIOutput6 is
            // treated as SDR.
            if (o6 != null && o6.Description1.ColorSpace == ColorSpaceType.RgbFullG2084NoneP2020)
                set.Add(o6.Description1.DeviceName);
        }
        return set;
    }

    /// <summary>
    /// Each adapter and output is disposed as soon as the caller's loop moves past it, so callers
    /// must not keep them. Enumeration ends at the first index whose Enum call fails.
    /// </summary>
    static IEnumerable<(IDXGIAdapter1 Adapter, IDXGIOutput Output)> Outputs(IDXGIFactory1 factory)
    {
        for (uint a = 0; factory.EnumAdapters1(a, out var adapter).Success; a++)
            using (adapter)
                for (uint o = 0; adapter.EnumOutputs(o, out var output).Success; o++)
                    using (output)
                        yield return (adapter, output);
    }

    /// <summary>Первый кадр дублирования → staging-текстура → BGRA, прямо стоящий.</summary>
    static unsafe MonitorShot Duplicate(IDXGIAdapter1 adapter, IDXGIOutput output,
        IDictionary<string, double> whites, HdrMode mode, List<string>? log)
    {
        // The device is created on the output's own adapter; DriverType.Unknown is the value D3D11
        // requires whenever an explicit adapter is passed.
        D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport,
            new[] { FeatureLevel.Level_11_0, FeatureLevel.Level_10_1, FeatureLevel.Level_10_0 }, out var device).CheckError();
        using (device)
        using (var o6 = output.QueryInterfaceOrNull<IDXGIOutput6>())
        {
            var desc1 = o6?.Description1;
            bool hdr = desc1?.ColorSpace == ColorSpaceType.RgbFullG2084NoneP2020;
            var d = output.Description;
            var r = d.DesktopCoordinates;
            // The shot's size comes from desktop coordinates, which already include rotation; the
            // frame texture's size (fw, fh below) can have the two sides swapped.
            int w = r.Right - r.Left, h = r.Bottom - r.Top;
            var shot = new MonitorShot
            {
                DeviceName = d.DeviceName, X = r.Left, Y = r.Top, Width = w, Height = h,
                Bgra = new byte[w * h * 4], Hdr = hdr, Mode = mode,
            };

            using var o1 = output.QueryInterface<IDXGIOutput1>();
            // HDR duplication requests half floats so that values above SDR white survive into
            // HdrConverter; the SDR path gets 8-bit BGRA.
            using var dup = hdr ? o6!.DuplicateOutput1(device!, new[] { Format.R16G16B16A16_Float }) : o1.DuplicateOutput(device!);
            // A frame with LastPresentTime 0 brings only a pointer update and no desktop image yet
            // (a black surface): release it and take the next; a static desktop times out to GDI.
            IDXGIResource res;
            for (int i = 0; ; i++)
            {
                // Each acquire waits up to 1000 ms, and CheckError throws on timeout. The loop
                // allows four pointer-only frames (i = 0…3) before it gives up.
                dup.AcquireNextFrame(1000, out var info, out res).CheckError();
                if (info.LastPresentTime != 0) break;
                res.Dispose();
                dup.ReleaseFrame();
                if (i == 3) throw new TimeoutException("нет кадра рабочего стола");
            }
            using var ctx = device!.ImmediateContext;
            int rotation = (int)dup.Description.Rotation;
            ID3D11Texture2D staging;
            using (res)
            using (var tex = res.QueryInterface<ID3D11Texture2D>())
            {
                // The copy keeps the frame's size and format but is CPU-readable, with no bindings
                // and a single mip, slice and sample, so CopyResource accepts it and Map can read
                // it.
                var td = tex.Description;
                td.Usage = ResourceUsage.Staging;
                td.BindFlags = BindFlags.None;
                td.CPUAccessFlags = CpuAccessFlags.Read;
                td.MiscFlags = ResourceOptionFlags.None;
                td.MipLevels = td.ArraySize = 1;
                td.SampleDescription = new SampleDescription(1, 0);
                staging = device.CreateTexture2D(td);
                ctx.CopyResource(staging, tex);
            }

            using (staging)
            {
                var td = staging.Description;
                var map = ctx.Map(staging, 0, MapMode.Read);
                try
                {
                    int fw = (int)td.Width, fh = (int)td.Height, pitch = (int)map.RowPitch;
                    if (hdr)
                    {
                        // When no white level is known for the device, 80 nits is used.
                        var white = whites.TryGetValue(d.DeviceName, out var n) ? n : 80;
                        var peak = HdrConverter.Convert(new HdrConverter.Frame(map.DataPointer, pitch, fw, fh), rotation,
                            white, mode, shot.Bgra, w, h, desc1!.Value.MaxLuminance);
                        log?.Add($"{d.DeviceName}: HDR, белый {white:0} нит, пик {peak:0.00}, {mode}, {w}×{h}");
                    }
                    else
                    {
                        var src = (byte*)map.DataPointer;
                        fixed (byte* dp = shot.Bgra)
                        {
                            var dst = (uint*)dp;
                            for (int y = 0; y < fh; y++)
                            {
                                // Rows are addressed through RowPitch, which can exceed fw·4. The
                                // long cast keeps the offset from overflowing.
                                var row = (uint*)(src + (long)y * pitch);
                                for (int x = 0; x < fw; x++)
                                {
                                    // Same turn as HdrConverter: DXGI 2 = 90°, 3 = 180°, 4 = 270°.
                                    var (dx, dy) = rotation switch
                                    {
                                        2 => (w - 1 - y, x), 3 => (w - 1 - x, h - 1 - y), 4 => (y, h - 1 - x), _ => (x, y),
                                    };
                                    // Alpha is forced opaque. For example, a 1920×1080 frame on a
                                    // 90° screen whose desktop is 1080×1920 sends source pixel (x,
                                    // y) to (1079 − y, x). The bounds check drops any pixel that
                                    // falls outside w×h.
                                    if ((uint)dx < (uint)w && (uint)dy < (uint)h) dst[(long)dy * w + dx] = row[x] | 0xFF000000;
                                }
                            }
                        }
                        log?.Add($"{d.DeviceName}: SDR, {w}×{h}");
                    }
                }
                finally { ctx.Unmap(staging, 0); }
            }
            dup.ReleaseFrame();   // after Map: the copy has finished
            return shot;
        }
    }

    /// <summary>Запасной путь: BitBlt экрана; HdrLost, если на нём включён HDR.</summary>
    static MonitorShot Gdi(Native.Monitor m, bool hdrOn, List<string>? log)
    {
        var shot = new MonitorShot
        {
            DeviceName = m.Name, X = m.X, Y = m.Y, Width = m.Width, Height = m.Height,
            Bgra = new byte[m.Width * m.Height * 4], HdrLost = hdrOn,
        };
        // The DIB matches the monitor's size. The source is the DC of the whole virtual screen, so
        // the monitor's origin is used as the source offset.
        var dib = Native.NewDib(m.Width, m.Height, out var bits);
        var screen = Native.GetDC(0);
        try
        {
            if (!BitBlt(dib.Dc, 0, 0, m.Width, m.Height, screen, m.X, m.Y, SRCCOPY | CAPTUREBLT))
                throw new System.ComponentModel.Win32Exception();
            Native.ReadDib(bits, shot.Bgra);
        }
        finally
        {
            // The screen DC and the DIB are released even when BitBlt or ReadDib throws.
            Native.ReleaseDC(0, screen);
            Native.FreeDib(dib);
        }
        log?.Add($"{m.Name}: GDI{(hdrOn ? ", HDR не учтён" : "")}, {m.Width}×{m.Height}");
        return shot;
    }
}
