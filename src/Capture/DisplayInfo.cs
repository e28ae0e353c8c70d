using System.Runtime.InteropServices;

namespace Zahvat.Capture;

/// <summary>Белый SDR (нит) каждого активного экрана, по имени \\.\DISPLAYn.</summary>
internal static class DisplayInfo
{
    [StructLayout(LayoutKind.Sequential)]
    struct PathInfo
    {
        public uint SrcAdapterLow; public int SrcAdapterHigh; public uint SrcId, SrcModeIdx, SrcFlags;
        public uint TgtAdapterLow; public int TgtAdapterHigh; public uint TgtId, TgtModeIdx, Tech, Rotation, Scaling,
            RefreshNum, RefreshDen, ScanLine; public int Available; public uint TgtFlags;
        public uint Flags;
    }

    [StructLayout(LayoutKind.Sequential, Size = 64)] struct ModeInfo { public uint InfoType; }

    [StructLayout(LayoutKind.Sequential)]
    struct Header { public int Type, Size; public uint AdapterLow; public int AdapterHigh; public uint Id; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SourceName { public Header H; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Gdi; }

    [StructLayout(LayoutKind.Sequential)]
    struct SdrWhite { public Header H; public uint Level; }

    [DllImport("user32.dll")] static extern int GetDisplayConfigBufferSizes(uint flags, out uint paths, out uint modes);
    [DllImport("user32.dll")] static extern int QueryDisplayConfig(uint flags, ref uint paths, [Out] PathInfo[] pathArray,
        ref uint modes, [Out] ModeInfo[] modeArray, nint topology);
    [DllImport("user32.dll")] static extern int DisplayConfigGetDeviceInfo(ref SourceName info);
    [DllImport("user32.dll")] static extern int DisplayConfigGetDeviceInfo(ref SdrWhite info);

    const uint QDC_ONLY_ACTIVE_PATHS = 2;
    const int GET_SOURCE_NAME = 1, GET_SDR_WHITE_LEVEL = 11;

    /// <summary>SDRWhiteLevel/1000·80 нит по каждому пути QueryDisplayConfig; пусто при сбое.</summary>
    public static IDictionary<string, double> SdrWhiteNits()
    {
        var result = new Dictionary<string, double>();
        if (GetDisplayConfigBufferSizes(QDC_ONLY_ACTIVE_PATHS, out var np, out var nm) != 0) return result;
        var paths = new PathInfo[np];
        var modes = new ModeInfo[nm];
        if (QueryDisplayConfig(QDC_ONLY_ACTIVE_PATHS, ref np, paths, ref nm, modes, 0) != 0) return result;
        foreach (var p in paths.Take((int)np))
        {
            var name = new SourceName { H = new Header { Type = GET_SOURCE_NAME, Size = Marshal.SizeOf<SourceName>(),
                AdapterLow = p.SrcAdapterLow, AdapterHigh = p.SrcAdapterHigh, Id = p.SrcId } };
            var white = new SdrWhite { H = new Header { Type = GET_SDR_WHITE_LEVEL, Size = Marshal.SizeOf<SdrWhite>(),
                AdapterLow = p.TgtAdapterLow, AdapterHigh = p.TgtAdapterHigh, Id = p.TgtId } };
            if (DisplayConfigGetDeviceInfo(ref name) == 0 && DisplayConfigGetDeviceInfo(ref white) == 0)
                result[name.Gdi] = white.Level / 1000.0 * 80;
        }
        return result;
    }
}
