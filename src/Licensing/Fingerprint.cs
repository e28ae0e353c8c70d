using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Zahvat.Licensing;

/// <summary>
/// Device identifier for device-bound licence keys: a SHA-256 over the SMBIOS System UUID
/// (read from the raw SMBIOS table), or Cryptography\MachineGuid when no usable UUID exists,
/// together with the BaseBoard manufacturer+product and the CPU name.
/// </summary>
internal static class Fingerprint
{
    private static string _cached;

    public static string Compute()
    {
        if (_cached != null) return _cached;
        // A running app must not change device identity halfway through a session.
        var parts = new List<string> { "zahvat-fp-v1" };
        var uuid = SmbiosUuid();
        // The "uuid:" and "mg:" labels keep the two identity sources from producing the same
        // input.
        parts.Add(uuid != null ? "uuid:" + uuid : "mg:" + Reg64(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid"));
        parts.Add("board:" + Reg64(@"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardManufacturer") + "|" + Reg64(@"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardProduct"));
        parts.Add("cpu:" + Reg64(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString"));
        return _cached = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", parts)))).ToLowerInvariant();
    }

    /// <summary>
    /// Reads the 64-bit view so that a 32-bit process sees the same keys. Errors, missing keys and
    /// non-string values give "".
    /// </summary>
    private static string Reg64(string path, string name)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(path);
            return (key?.GetValue(name) as string)?.Trim() ?? "";
        }
        catch { return ""; }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint firmwareTableProviderSignature, uint firmwareTableId, byte[] pFirmwareTableBuffer, uint bufferSize);

    private const uint RSMB = 0x52534D42;

    /// <summary>
    /// SMBIOS <c>System Information</c> UUID (Type 1, offset 8, 16 raw bytes), read through
    /// kernel32 GetSystemFirmwareTable('RSMB') and taken from the Type-1 structure directly — no WMI/WBEM.
    /// Returns the 16 bytes as a hex string when plausible, else null (the caller then falls back).
    /// A zero/0xFF or known placeholder UUID and any read/parse error → null.
    /// </summary>
    private static string SmbiosUuid()
    {
        try
        {
            uint needed = GetSystemFirmwareTable(RSMB, 0, null, 0);
            // Zero means the call failed. Sizes above 1 MiB are refused.
            if (needed == 0 || needed > 1 << 20) return null;
            var blob = new byte[needed];
            if (GetSystemFirmwareTable(RSMB, 0, blob, needed) != needed) return null;
            // RawSMBIOSData: 8-byte header { Used20CallingMethod, MajorVersion, MinorVersion, DmiRevision, Length(u32 LE) }
            // followed by the raw structure table.
            int total = 8 + (int)Math.Min(BitConverter.ToUInt32(blob, 4), needed - 8);
            int p = 8;
            while (p + 4 <= total)
            {
                byte type = blob[p], len = blob[p + 1];
                if (len < 4 || p + len > total) return null;
                // A length of at least 0x19 keeps bytes 8 to 23 inside the formatted area.
                if (type == 1 && len >= 0x19)
                {
                    var u = new byte[16];
                    Array.Copy(blob, p + 8, u, 0, 16);
                    // The raw byte order is hashed rather than the mixed-endian GUID text form.
                    return Plausible(u) ? Convert.ToHexString(u) : null;
                }
                if (type == 127) break; // End-of-Table
                int q = p + len;
                while (q + 1 < total && !(blob[q] == 0 && blob[q + 1] == 0)) q++;
                p = q + 2;
            }
        }
        catch { }
        return null;
    }

    private static bool Plausible(byte[] u)
    {
        bool zero = true, ones = true;
        foreach (var b in u) { zero &= b == 0x00; ones &= b == 0xFF; }
        if (zero || ones) return false;
        var h = Convert.ToHexString(u);
        return h != "00020003000400050006000700080009" && h != "03000200040005000006000700080009";
    }
}
