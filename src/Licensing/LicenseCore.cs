using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Zahvat.Licensing
{
    // Нормализация ключа, подпись, разбор payload. Ничего из этого не знает про WPF и сеть.
    internal static class LicenseCore
    {
        public const int ProtocolVersion = 1;
        public const string Product = "zahvat";

        public const string ActivateUrl = "https://valvavex.ru/api/zahvat/activate";
        public const string TrialUrl = "https://valvavex.ru/api/zahvat/trial";
        public const string ShopUrl = "https://valvavex.ru/zahvat";
        public const string OfertaUrl = "https://valvavex.ru/zahvat/oferta";
        public const string SupportUrl = "https://valvavex.ru/support";

        // Алфавит Crockford base32: ровно 32 символа, без двусмысленных I, L, O, U.
        public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

        // Ключ → канонический вид ZHV-XXXXX-XXXXX-XXXXX-XXXXX или null. Префикс ZHV необязателен;
        // пробелы, дефисы, подчёркивания и тире пропускаются.
        public static string? NormalizeKey(string input)
        {
            // The cap bounds the work on pasted text. A canonical key with dashes is 27
            // characters, well under it.
            if (input == null || input.Length > 64) return null;
            var sb = new StringBuilder(24);
            foreach (var raw in input.ToUpperInvariant())
            {
                if (char.IsWhiteSpace(raw) || raw == '-' || raw == '_') continue;
                // Мессенджеры заменяют дефис тире
                if (raw == '—' || raw == '–') continue;
                sb.Append(raw);
            }
            var s = sb.ToString();
            // The prefix is removed only when exactly 23 characters remain. A 20-character key
            // that happens to start with ZHV is kept whole.
            if (s.Length == 23 && s.StartsWith("ZHV", StringComparison.Ordinal)) s = s.Substring(3);
            if (s.Length != 20) return null;
            // Lookalikes are mapped after the length check. U has no mapping and fails the
            // alphabet test below.
            s = s.Replace('O', '0').Replace('I', '1').Replace('L', '1');
            foreach (var c in s) if (Alphabet.IndexOf(c) < 0) return null;
            // The last character checksums the first 19, so most typos are rejected offline. A
            // random typo passes only when it yields the same check character, about 1 in 32.
            if (CheckChar(s.Substring(0, 19)) != s[19]) return null;
            return "ZHV-" + s.Substring(0, 5) + "-" + s.Substring(5, 5) + "-" + s.Substring(10, 5) + "-" + s.Substring(15, 5);
        }

        // Контрольный символ по первым 19 символам ключа
        private static char CheckChar(string body)
        {
            // "ZHV" is hashed together with the body. The low 5 bits of the first hash byte give
            // an index from 0 to 31 into Alphabet.
            var h = SHA256.HashData(Encoding.ASCII.GetBytes("ZHV" + body));
            return Alphabet[h[0] & 31];
        }

        // Сокращённый ключ для показа: только последние 5 символов
        public static string ShortKey(string? key) => key != null && key.Length > 5 ? "ZHV-…-" + key.Substring(key.Length - 5) : "";

        // Проверяет подпись конверта по списку открытых ключей и разбирает payload.
        // null — не прошло проверку; исключений наружу нет. keys == null — берутся PublicKeys.
        public static LicenseData Verify(LicenseEnvelope env, IReadOnlyDictionary<string, string> keys = null)
            => Signed(env, keys, LicenseData.Parse);

        // То же для пробного периода: тот же конверт и те же ключи, другая схема payload.
        public static TrialData VerifyTrial(LicenseEnvelope env, IReadOnlyDictionary<string, string> keys = null)
            => Signed(env, keys, TrialData.Parse);

        /// <summary>
        /// Parse runs only after the signature checks out, so unsigned bytes are never parsed. The
        /// catch list covers what JsonElement getters and ParseExact throw on missing or wrong-type
        /// fields, so a bad payload gives null.
        /// </summary>
        private static T Signed<T>(LicenseEnvelope env, IReadOnlyDictionary<string, string> keys, Func<byte[], T> parse) where T : class
        {
            try
            {
                if (env?.Kid == null || env.Payload == null || env.Sig == null) return null;
                // An unknown kid rejects the envelope. Each kid maps to one base64
                // SubjectPublicKeyInfo.
                if (!(keys ?? PublicKeys).TryGetValue(env.Kid, out var pem)) return null;
                var payload = FromBase64Url(env.Payload);
                var sig = FromBase64Url(env.Sig);
                // 64 bytes means two 32-byte values. This fits a 256-bit curve only, which the
                // KeySize check below enforces too.
                if (payload == null || sig == null || sig.Length != 64) return null;
                using var pub = ECDsa.Create();
                pub.ImportSubjectPublicKeyInfo(Convert.FromBase64String(pem), out _);
                if (pub.KeySize != 256) return null;
                // Подпись сырая: r||s по 32 байта (IEEE P1363).
                if (!pub.VerifyData(payload, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) return null;
                return parse(payload);
            }
            catch (Exception ex) when (ex is FormatException or CryptographicException or JsonException or ArgumentException or KeyNotFoundException or InvalidOperationException)
            {
                return null;
            }
        }

        public static byte[] FromBase64Url(string s)
        {
            // The cap limits decoding cost. Padding is rebuilt from the length: 2 leftover
            // characters need "==", 3 need "=", and 1 is never valid base64.
            if (s.Length > 8192) return null;
            var t = s.Replace('-', '+').Replace('_', '/');
            switch (t.Length % 4)
            {
                case 2: t += "=="; break;
                case 3: t += "="; break;
                case 1: return null;
            }
            try { return Convert.FromBase64String(t); }
            catch (FormatException) { return null; }
        }

        // Длительность пробного периода.
        public static readonly TimeSpan TrialLength = TimeSpan.FromDays(7);

        /// <summary>
        /// The envelope's kid picks the key, so envelopes signed with any listed key still verify.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> PublicKeys =
            new Dictionary<string, string>
            {
                ["zahvat-2026-1"] = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEwuSNjvBhZxXOrt/8jQdGiN6tZC+sQsbiTpIoBK2RrgV/tqinyHR14DVZULeVLIOhFg8ZLdmz/7lHC12GEj98Sg==",
                ["zahvat-2026-2"] = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEzjBZIfOTD1EuUlJx3QTc3WOf/y5QzWRGR3dONWZ5p5fYENBYPKynw9OKkaA/JRc8WF/W63PTGBh0UQAY7877Sw==",
            };
    }
}
