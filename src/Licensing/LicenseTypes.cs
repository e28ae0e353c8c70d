/*
 * Holds the signed envelope as it moves between server JSON and signature checking, plus the two
 * payload shapes it can carry. LicenseEnvelope reads its three string fields leniently from a
 * JsonElement and writes them back in the same shape. LicenseData.Parse and TrialData.Parse take
 * the raw payload bytes and return null on a protocol version, product, type or date-order
 * mismatch. Missing or mistyped fields throw, and LicenseCore.Signed turns those exceptions into
 * null. The "type" and "key" properties keep a trial payload from parsing as a license and a
 * license from parsing as a trial. Both types share one strict UTC date format,
 * "yyyy-MM-ddTHH:mm:ssZ".
 */
using System;
using System.Globalization;
using System.Text.Json;

namespace Zahvat.Licensing
{
    // Подписанный конверт: {"kid","payload","sig"}; payload и sig — base64url. Подпись проверяется
    // по байтам payload как есть.
    internal sealed class LicenseEnvelope
    {
        /// <summary>
        /// Selects the public key from LicenseCore.PublicKeys. An unknown kid fails verification.
        /// </summary>
        public string Kid { get; set; }
        public string Payload { get; set; }
        public string Sig { get; set; }

        // Устойчиво: не объект — null; отсутствующие или нестроковые поля — null, без исключений.
        public static LicenseEnvelope FromJson(JsonElement e)
        {
            // Non-string values, including JSON null and numbers, become null here instead of
            // throwing.
            string Get(string name) =>
                e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            if (e.ValueKind != JsonValueKind.Object) return null;
            return new LicenseEnvelope { Kid = Get("kid"), Payload = Get("payload"), Sig = Get("sig") };
        }

        /// <summary>
        /// Emits the same three properties that FromJson reads, so a written envelope can be read
        /// back unchanged.
        /// </summary>
        public void Write(Utf8JsonWriter w)
        {
            w.WriteStartObject();
            w.WriteString("kid", Kid);
            w.WriteString("payload", Payload);
            w.WriteString("sig", Sig);
            w.WriteEndObject();
        }
    }

    // Payload лицензии — {"v","product","key","fp","issuedAt","refreshAfter","expiresAt"}; поля type нет.
    internal sealed class LicenseData
    {
        public string Key { get; private set; }
        public string Fingerprint { get; private set; }
        public DateTime IssuedAt { get; private set; }
        public DateTime RefreshAfter { get; private set; }
        public DateTime ExpiresAt { get; private set; }

        /// <summary>
        /// GetProperty throws on a missing field, and GetInt32 or GetString throw on the wrong JSON
        /// type. Only value mismatches return null.
        /// </summary>
        public static LicenseData Parse(byte[] json)
        {
            using var doc = JsonDocument.Parse(json);
            var e = doc.RootElement;
            if (e.GetProperty("v").GetInt32() != LicenseCore.ProtocolVersion) return null;
            if (e.GetProperty("product").GetString() != LicenseCore.Product) return null;
            // Payload с полем type — пробный период, а не лицензия.
            if (e.TryGetProperty("type", out _)) return null;
            // The key goes through NormalizeKey, so a key with a bad check character becomes null
            // and rejects the whole payload. Equal dates are allowed by the order check.
            var d = new LicenseData
            {
                Key = LicenseCore.NormalizeKey(e.GetProperty("key").GetString()),
                Fingerprint = e.GetProperty("fp").GetString(),
                IssuedAt = Date(e.GetProperty("issuedAt").GetString()),
                RefreshAfter = Date(e.GetProperty("refreshAfter").GetString()),
                ExpiresAt = Date(e.GetProperty("expiresAt").GetString()),
            };
            // Даты должны идти по порядку: issuedAt <= refreshAfter <= expiresAt.
            if (d.Key == null || d.Fingerprint == null || !(d.IssuedAt <= d.RefreshAfter) || !(d.RefreshAfter <= d.ExpiresAt)) return null;
            return d;
        }

        // Метод разбора Даты общий c TrialData
        internal static DateTime Date(string s) => DateTime.ParseExact(s, "yyyy-MM-dd'T'HH:mm:ss'Z'",
            CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
    }

    // Payload пробного периода — {"v","product","type":"trial","fp","startedAt","issuedAt","expiresAt"}; поля key нет.
    internal sealed class TrialData
    {
        /// <summary>
        /// Compared by callers with the local fingerprint. Nothing in this type checks it beyond
        /// being present.
        /// </summary>
        public string Fingerprint { get; private set; }
        public DateTime StartedAt { get; private set; }
        public DateTime IssuedAt { get; private set; }
        public DateTime ExpiresAt { get; private set; }

        /// <summary>
        /// Mirrors LicenseData.Parse, with the opposite rule on "type" and "key".
        /// </summary>
        public static TrialData Parse(byte[] json)
        {
            using var doc = JsonDocument.Parse(json);
            var e = doc.RootElement;
            if (e.GetProperty("v").GetInt32() != LicenseCore.ProtocolVersion) return null;
            if (e.GetProperty("product").GetString() != LicenseCore.Product) return null;
            // Здесь type == "trial" обязателен, а key запрещён.
            if (!e.TryGetProperty("type", out var type) || type.GetString() != "trial" || e.TryGetProperty("key", out _)) return null;
            var d = new TrialData
            {
                Fingerprint = e.GetProperty("fp").GetString(),
                StartedAt = LicenseData.Date(e.GetProperty("startedAt").GetString()),
                IssuedAt = LicenseData.Date(e.GetProperty("issuedAt").GetString()),
                ExpiresAt = LicenseData.Date(e.GetProperty("expiresAt").GetString()),
            };
            // startedAt must be no later than both issuedAt and expiresAt. issuedAt is not
            // compared with expiresAt, so a payload issued after its expiry still parses.
            if (d.Fingerprint == null || !(d.StartedAt <= d.ExpiresAt) || !(d.StartedAt <= d.IssuedAt)) return null;
            return d;
        }
    }
}
