using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Zahvat.Licensing;

// „Отпечаток ПК" для привязки ключа. Состав:
//   • UUID из SMBIOS (GetSystemFirmwareTable), а если его нет или он заглушка —
//     MachineGuid из реестра;
//   • производитель и модель материнской платы, название процессора;
//   • реестр читается в 64-битном представлении, чтобы 32- и 64-битный процесс
//     давали один результат.
// Наружу уходит только SHA-256 от этих строк.
internal static class Fingerprint
{
	/// <summary>
	/// SetLastError lets a failed call report its Win32 error code; the code here only checks the
	/// returned size.
	/// </summary>
	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern uint GetSystemFirmwareTable(uint provider, uint id, byte[] buffer, uint size);

	private const uint RSMB = 0x52534D42; // 'RSMB'

	/// <summary>
	/// Compute memoises its first result, so hardware read after that point never changes the
	/// fingerprint for this process.
	/// </summary>
	private static string? _cached;

	public static string Compute()
	{
		if (_cached != null) return _cached;
		// The version tag is hashed in too. Changing it or the join order gives every machine a
		// new fingerprint, and then cached licences show as issued for another PC.
		var parts = new List<string> { "zahvat-fp-v1" };
		var uuid = SmbiosUuid();
		// The "uuid:" and "mg:" prefixes keep a firmware UUID and a registry GUID with equal text
		// from producing the same hash.
		parts.Add(uuid != null ? "uuid:" + uuid : "mg:" + Reg(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid"));
		parts.Add("board:" + Reg(@"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardManufacturer") + "|"
		          + Reg(@"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardProduct"));
		parts.Add("cpu:" + Reg(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString"));
		// Parts are joined with "\n". Missing registry values become "", so the hash still comes
		// out, just from fewer real inputs.
		var hash = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", parts)));
		return _cached = Convert.ToHexString(hash).ToLowerInvariant();
	}

	/// <summary>
	/// Every failure returns "" rather than throwing, so a locked or absent key never stops
	/// Compute.
	/// </summary>
	private static string Reg(string path, string name)
	{
		try
		{
			using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
			using var key = root.OpenSubKey(path);
			return key?.GetValue(name) is string s ? s.Trim() : "";
		}
		catch { return ""; }
	}

	// Type 1, поле System UUID — 16 байт с смещения 8 в структуре.
	// Нулевой, заполненный 0xFF и известные заглушки прошивок не принимаются.
	private static string? SmbiosUuid()
	{
		try
		{
			// The first call, with a null buffer and size 0, only asks for the required size.
			// Anything over 1 MiB is treated as garbage.
			uint size = GetSystemFirmwareTable(RSMB, 0, null!, 0);
			if (size == 0 || size > 1 << 20) return null;
			var buf = new byte[size];
			if (GetSystemFirmwareTable(RSMB, 0, buf, size) != size) return null;
			// The raw SMBIOS header is 8 bytes, with the table length at offset 4. The length is
			// clamped to the bytes actually returned, so a lying header cannot push reads past the
			// buffer.
			int tableLen = 8 + (int)Math.Min(BitConverter.ToUInt32(buf, 4), size - 8), p = 8;
			while (p + 4 <= tableLen)
			{
				byte type = buf[p], len = buf[p + 1];
				// A structure shorter than its own 4-byte header, or running past the table, means
				// the table is corrupt. The scan stops instead of guessing.
				if (len < 4 || p + len > tableLen) return null;
				// Type 1 needs at least 25 bytes, because the UUID occupies offsets 8–23.
				if (type == 1 && len >= 25)
				{
					var uuid = new byte[16];
					Array.Copy(buf, p + 8, uuid, 0, 16);
					return Plausible(uuid) ? Convert.ToHexString(uuid) : null;
				}
				// Type 127 is the end-of-table marker.
				if (type == 127) break;
				// Строковый набор завершается парой нулевых байтов.
				int s = p + len;
				while (s + 1 < tableLen && (buf[s] != 0 || buf[s + 1] != 0)) s++;
				// Skipping the double NUL puts p at the start of the next structure.
				p = s + 2;
			}
		}
		catch { }
		return null;
	}

	/// <summary>
	/// This rejects UUIDs that are the same on many boards. The fallback to MachineGuid then keeps
	/// such machines distinguishable.
	/// </summary>
	private static bool Plausible(byte[] u)
	{
		bool zero = true, ones = true;
		foreach (byte b in u) { zero &= b == 0; ones &= b == 0xFF; }
		if (zero || ones) return false;
		string h = Convert.ToHexString(u);
		return h != "00020003000400050006000700080009" && h != "03000200040005000006000700080009";
	}

}
