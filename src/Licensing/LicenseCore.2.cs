using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Zahvat.Licensing;

// Ключ и подписанная лицензия.
//
// Процесс активации и отзыва:
// 1. Человек вводит ключ, пришедший после покупки. Программа приводит
//    его к каноническому виду и отправляет на сервер вместе с отпечатком ПК.
// 2. Сервер возвращает подписанную лицензию, привязанную к отпечатку,
//    или отказ с одной из причин:
//    key_not_found / key_blocked / too_many_devices / bad_key_format / rate_limited.
// 3. Программа хранит подписанный конверт и проверяет подпись встроенным открытым
//    ключом (ECDSA P-256). Без сети работает по кэшу до expiresAt, а после
//    refreshAfter сама перепроверяет ключ на сервере.

/// <summary>Канон и проверка. Всё чистое, без Windows: ключ — один и тот же для человека
/// и сервера, поэтому нормализация обязана дать тот же результат у обоих.</summary>
internal static class LicenseCore
{
	public const int ProtocolVersion = 1;
	public const string Product = "zahvat";
	public const string ActivateUrl = "https://valvavex.ru/api/zahvat/activate";
	public const string ShopUrl = "https://valvavex.ru/zahvat";
	public const string OfertaUrl = "https://valvavex.ru/zahvat/oferta";
	public const string SupportUrl = "https://valvavex.ru/support";

	/// <summary>Crockford base32: ни одна цифра не читается как другая (0, O, 1, I, L).</summary>
	public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

	/// <summary>К каноническому виду: "ZHV-XXXXX-XXXXX-XXXXX-XXXXX", либо null, если ключ не похож на наш.</summary>
	public static string? NormalizeKey(string? input)
	{
		// Input over 64 chars is rejected before any work. This caps the cost of pasted junk.
		if (input == null || input.Length > 64) return null;
		var sb = new StringBuilder(24);
		string up = input.ToUpperInvariant();
		foreach (char ch in up)
		{
			// Hyphens, underscores, en and em dashes, and spaces are all separators. A key pasted
			// from a document or typed with spaces normalises the same way.
			if (char.IsWhiteSpace(ch) || ch == '-' || ch == '_' || ch == '—' || ch == '–') continue;
			sb.Append(ch);
		}
		string s = sb.ToString();
		// The "ZHV" prefix is optional. Only a 23-char string starting with it is stripped, and
		// any 20-char body is accepted as is.
		if (s.Length == 23 && s.StartsWith("ZHV", StringComparison.Ordinal)) s = s[3..];
		if (s.Length != 20) return null;
		// O неотличим от 0, I и L — от 1 на бумаге и при диктовке — читаем однозначно.
		s = s.Replace('O', '0').Replace('I', '1').Replace('L', '1');
		// The replacement step must come first. After it, every char has to be in the Alphabet.
		foreach (char ch in s) if (Alphabet.IndexOf(ch) < 0) return null;
		// The 20th char is a check symbol over the first 19. Changing CheckChar invalidates every
		// key already issued.
		if (CheckChar(s[..19]) != s[19]) return null;
		return "ZHV-" + s[..5] + "-" + s[5..10] + "-" + s[10..15] + "-" + s[15..20];
	}

	private static char CheckChar(string body)
	{
		byte[] h = SHA256.HashData(Encoding.ASCII.GetBytes("ZHV" + body));
		// The low 5 bits of the first hash byte pick one of the 32 Alphabet chars.
		return Alphabet[h[0] & 31];
	}

	/// <summary>Для интерфейса: ключ, сокращённый до последних пяти знаков.</summary>
	public static string ShortKey(string? key)
		=> key == null || key.Length <= 5 ? "" : "ZHV-…-" + key[^5..];

	/// <summary>Проверка подписи конверта и разбор выданной лицензии. null — файл не наш или подпись чужая.</summary>
	public static LicenseData? Verify(LicenseEnvelope env, IReadOnlyDictionary<string, string>? keys = null)
	{
		try
		{
			if (env?.Kid == null || env.Payload == null || env.Sig == null) return null;
			// Only a kid listed in the table is accepted. A licence signed with an unknown kid is
			// rejected, not skipped.
			if (!(keys ?? PublicKeys).TryGetValue(env.Kid, out var spki)) return null;
			byte[]? payload = FromBase64Url(env.Payload);
			byte[]? sig = FromBase64Url(env.Sig);
			// A P-256 signature in IEEE P1363 form is exactly 64 bytes (r and s, 32 each).
			if (payload == null || sig == null || sig.Length != 64) return null;
			using (var ec = ECDsa.Create())
			{
				ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(spki), out _);
				if (ec.KeySize != 256) return null;
				if (!ec.VerifyData(payload, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
					return null;
			}
			// The payload is parsed only after the signature checks out, so unsigned JSON is never
			// read.
			return LicenseData.Parse(payload);
		}
		catch (Exception ex) when (ex is System.FormatException or System.Security.Cryptography.CryptographicException or JsonException or ArgumentException)
		{
			return null;
		}
	}

	/// <summary>Открытые ключи подписи лицензии: kid → SPKI в base64. Закрытый ключ в приложение не входит.</summary>
	public static readonly IReadOnlyDictionary<string, string> PublicKeys = new Dictionary<string, string>
	{
		["zahvat-2026-1"] = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEwuSNjvBhZxXOrt/8jQdGiN6tZC+sQsbiTpIoBK2RrgV/tqinyHR14DVZULeVLIOhFg8ZLdmz/7lHC12GEj98Sg=="
	};

	/// <summary>base64url без заполнителей '='.</summary>
	public static byte[]? FromBase64Url(string s)
	{
		// The 8192-char cap bounds the decode size for both payload and signature.
		if (s.Length > 8192) return null;
		string t = s.Replace('-', '+').Replace('_', '/');
		int rem = t.Length % 4;
		// A remainder of 1 can never be valid base64, so it is refused rather than padded.
		if (rem == 2) t += "=="; else if (rem == 3) t += "="; else if (rem == 1) return null;
		try { return Convert.FromBase64String(t); }
		catch (FormatException) { return null; }
	}
}

/// <summary>Конверт как отдаёт сервер: kid, а также payload и sig в base64url, чтобы проверялись
/// ровно те байты, что подписаны.</summary>
internal sealed class LicenseEnvelope
{
	public string? Kid { get; set; }
	public string? Payload { get; set; }
	public string? Sig { get; set; }

	public static LicenseEnvelope? FromJson(JsonElement e)
	{
		string? Get(string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
		if (e.ValueKind != JsonValueKind.Object) return null;
		return new LicenseEnvelope { Kid = Get("kid"), Payload = Get("payload"), Sig = Get("sig") };
	}

	public void Write(Utf8JsonWriter w)
	{
		w.WriteStartObject();
		w.WriteString("kid", Kid);
		w.WriteString("payload", Payload);
		w.WriteString("sig", Sig);
		w.WriteEndObject();
	}
}

/// <summary>То, что лежит внутри подписанного payload.</summary>
internal sealed class LicenseData
{
	public string? Key { get; private set; }
	public string? Fingerprint { get; private set; }
	public DateTime IssuedAt { get; private set; }
	public DateTime RefreshAfter { get; private set; }
	public DateTime ExpiresAt { get; private set; }

	public static LicenseData? Parse(byte[] json)
	{
		using var doc = JsonDocument.Parse(json);
		var r = doc.RootElement;
		// GetProperty throws KeyNotFoundException when a field is missing. That type is not in the
		// list Verify catches.
		if (r.GetProperty("v").GetInt32() != LicenseCore.ProtocolVersion) return null;
		if (r.GetProperty("product").GetString() != LicenseCore.Product) return null;
		var d = new LicenseData
		{
			Key = LicenseCore.NormalizeKey(r.GetProperty("key").GetString()),
			Fingerprint = r.GetProperty("fp").GetString(),
			IssuedAt = Date(r.GetProperty("issuedAt").GetString()!),
			RefreshAfter = Date(r.GetProperty("refreshAfter").GetString()!),
			ExpiresAt = Date(r.GetProperty("expiresAt").GetString()!)
		};
		if (d.Key == null || d.Fingerprint == null) return null;
		// The required order is issuedAt ≤ refreshAfter ≤ expiresAt. Anything else is refused even
		// if the signature is valid.
		if (!(d.IssuedAt <= d.RefreshAfter && d.RefreshAfter <= d.ExpiresAt)) return null;
		return d;
	}

	/// <summary>
	/// Only exact UTC seconds with a trailing Z parse. Fractions or offsets throw FormatException,
	/// and Verify turns that into null.
	/// </summary>
	private static DateTime Date(string s)
		=> DateTime.ParseExact(s, "yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture,
			System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal);
}

internal enum LicenseState
{
	/// <summary>Файла нет или он не прошёл проверку.</summary>
	None,
	/// <summary>Лицензия действует на этом компьютере.</summary>
	Active,
	/// <summary>Срок выдачи истёк — нужна перепроверка на сервере.</summary>
	Expired,
	/// <summary>Файл выдан на другой компьютер.</summary>
	OtherPc,
	/// <summary>Сервер отказал при перепроверке — лицензия снята с этого компьютера.</summary>
	Revoked
}
