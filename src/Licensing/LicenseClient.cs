/*
 * Sends activation and trial requests to the key server as a small JSON POST, and returns every
 * outcome as an ActivationResult instead of throwing. ActivateAsync and TrialAsync both go through
 * PostAsync. The two calls differ only in the URL, whether a key is sent, and which response
 * property holds the signed envelope. All instances share one static HttpClient with a 20-second
 * timeout. PostAsync only extracts the envelope and does not check its signature. Known server
 * error codes become user messages, and anything else is classed as Network or Retry from the HTTP
 * status.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Zahvat.Licensing
{
    // Разговор с сервером ключей — единственное место, где программа ходит в сеть для лицензирования.
    internal sealed class LicenseClient
    {
        /// <summary>
        /// The activation endpoint. TrialAsync derives the trial endpoint from it when it ends with
        /// "/activate".
        /// </summary>
        private readonly string _url;
        /// <summary>
        /// Sent as the "app" field of every request body.
        /// </summary>
        private readonly string _appVersion;

        public LicenseClient(string url, string appVersion)
        {
            _url = url;
            _appVersion = appVersion;
        }

        // Один HttpClient на всё: на клик «Активировать» нового клиента не делаем — Microsoft прямо советует
        // переиспользовать, потому что новый клиент = новый пул соединений и лишний TLS-handshake на каждом
        // нажатии. Таймаут — 20 с.
        private static readonly HttpClient Http = CreateHttp();

        /// <summary>
        /// Runs once during static initialisation. The user agent ends with the protocol version,
        /// so the server can see it before reading the body.
        /// </summary>
        private static HttpClient CreateHttp()
        {
            var c = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            c.DefaultRequestHeaders.UserAgent.ParseAdd("Zahvat-License/" + LicenseCore.ProtocolVersion);
            return c;
        }

        /// <summary>
        /// The key goes into the body, and on success the envelope is read from the response
        /// property "license".
        /// </summary>
        public Task<ActivationResult> ActivateAsync(string key, string fingerprint, CancellationToken ct = default)
            => PostAsync(_url, key, fingerprint, "license", ct);

        /// <summary>
        /// Only "activate" is cut off, so the slash stays: a URL ending in "/api/x/activate"
        /// becomes "/api/x/trial". A null key leaves "key" out of the body entirely.
        /// </summary>
        public Task<ActivationResult> TrialAsync(string fingerprint, CancellationToken ct = default)
            // URL с хвостом "/activate" — подменяем хвост на "trial"; иначе берём TrialUrl.
            => PostAsync(_url.EndsWith("/activate", StringComparison.Ordinal)
                    ? _url[..^"activate".Length] + "trial"
                    : LicenseCore.TrialUrl,
                key: null, fingerprint, "trial", ct);

        /// <summary>
        /// field names the response property that holds the envelope: "license" or "trial".
        /// </summary>
        private async Task<ActivationResult> PostAsync(string url, string? key, string fingerprint, string field, CancellationToken ct)
        {
            // Поля: v, key (если есть), fp, app.
            string body;
            // The writer must be disposed, which flushes it, before ms.ToArray(). Otherwise the
            // buffered JSON could be missing from the bytes.
            using (var ms = new MemoryStream())
            {
                using (var w = new Utf8JsonWriter(ms))
                {
                    w.WriteStartObject();
                    w.WriteNumber("v", LicenseCore.ProtocolVersion);
                    if (key != null) w.WriteString("key", key);
                    w.WriteString("fp", fingerprint);
                    w.WriteString("app", _appVersion);
                    w.WriteEndObject();
                }
                body = Encoding.UTF8.GetString(ms.ToArray());
            }

            HttpResponseMessage res;
            string text;
            // No status check here, so 4xx and 5xx bodies are still read and classified below.
            // Cancellation through ct is also caught, so it ends as a Network result rather than
            // an exception.
            try
            {
                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                res = await Http.PostAsync(url, content, ct).ConfigureAwait(false);
                text = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
            {
                // Таймаут HttpClient — TaskCanceledException, значит это сеть.
                return Fail(ActivationError.Network, null, "Не удалось связаться с сервером ключей. Проверьте интернет и попробуйте ещё раз.");
            }

            // Успех — только HTTP 200, JSON-объект с ok:true и полем конверта.
            var status = (int)res.StatusCode;
            // Clone lets root outlive doc, which is disposed when the try block ends. An empty or
            // non-JSON body throws JsonException and leaves jsonObject false.
            JsonElement root = default;
            bool jsonObject = false;
            try
            {
                using var doc = JsonDocument.Parse(text);
                root = doc.RootElement.Clone();
                jsonObject = root.ValueKind == JsonValueKind.Object;
            }
            catch (JsonException) { }

            // If "ok" is true but the envelope is not an object, FromJson returns null and the
            // response falls through. With no error code, a 200 then ends at the final Retry
            // message with "200" in it.
            if (status == 200 && jsonObject
                && root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True
                && root.TryGetProperty(field, out var payload))
            {
                var env = LicenseEnvelope.FromJson(payload);
                if (env != null) return new ActivationResult { License = env };
            }

            // code and reason are taken only when they are JSON strings. Any other type counts as
            // absent.
            var code = jsonObject && root.TryGetProperty("error", out var codeEl) && codeEl.ValueKind == JsonValueKind.String
                ? codeEl.GetString() : null;
            var reason = jsonObject && root.TryGetProperty("reason", out var rEl) && rEl.ValueKind == JsonValueKind.String
                ? rEl.GetString() : null;

            // Retry-After бывает секундами (delta-seconds), но HTTP разрешает и дату — берём оба.
            var ra = res.Headers.RetryAfter;
            // Delta seconds take priority. A date form becomes the time left from now in UTC, so a
            // date 90 s ahead gives 1.5 minutes.
            var retryAfter = ra?.Delta
                ?? (ra?.Date is { } retryDate ? retryDate - DateTimeOffset.UtcNow : null);
            // A date already in the past gives a zero or negative span, which is dropped. A null
            // stays null because the comparison with null is false.
            if (retryAfter <= TimeSpan.Zero) retryAfter = null;
            var minutes = retryAfter is { } d ? Minutes(d) : "несколько минут";

            // Известные коды ошибок — в понятный пользователю текст; остальное решает HTTP-код ниже.
            switch (code)
            {
                // Known codes win over the HTTP status: "rate_limited" arriving with a 500 still
                // yields Retry, not Network.
                case "bad_key_format":
                    return Fail(ActivationError.Rejected, code, "Ключ набран с ошибкой. Проверьте буквы и цифры — ключ пришёл после покупки.");
                case "key_not_found":
                    return Fail(ActivationError.Rejected, code, "Такого ключа нет. Проверьте, что он введён полностью и без ошибок.");
                case "key_blocked":
                    // Причина блокировки — в поле reason: "manual" — заблокирован вручную.
                    return Fail(ActivationError.Rejected, code, reason == "manual"
                        ? "Ключ заблокирован. Если это ошибка — напишите в поддержку на valvavex.ru, приложив ключ."
                        : "Ключ заблокирован: его пытались активировать на слишком многих компьютерах. Если это ошибка — напишите в поддержку на valvavex.ru, приложив ключ.");
                case "too_many_devices":
                    return Fail(ActivationError.Rejected, code, "Ключ уже работает на другом компьютере, а один ключ — это один компьютер. Чтобы перенести его на этот компьютер, напишите в поддержку на valvavex.ru.");
                // The only case that passes RetryAfter on to the caller.
                case "rate_limited":
                    return new ActivationResult { Error = ActivationError.Retry, Code = code, RetryAfter = retryAfter,
                        Message = $"Слишком много попыток. Подождите {minutes} и попробуйте снова." };
                case "unsupported_version":
                    return Fail(ActivationError.Outdated, code, "Эта версия Захвата устарела. Скачайте новую на valvavex.ru — ключ подойдёт тот же.");
                case "bad_request":
                    return Fail(ActivationError.Retry, code, "Сервер не понял запрос. Обновите программу или напишите в поддержку на valvavex.ru.");
                case "trial_unavailable":
                    // Classed as Network, not Rejected, so it is treated like a temporary outage
                    // rather than a refusal.
                    return Fail(ActivationError.Network, code, "Сервер сейчас не выдаёт пробный период. Попробуйте позже.");
            }

            // Reached only when no known code matched. Server errors and bodies that are not JSON
            // objects are treated as the server being unavailable.
            if (status >= 500 || status == 0 || !jsonObject)
            {
                return Fail(ActivationError.Network, code, "Сервер ключей сейчас не отвечает. Попробуйте через несколько минут.");
            }

            // What remains: a 2xx without a usable envelope, or a 4xx JSON body with an unknown
            // code or none.
            return Fail(ActivationError.Retry, code, $"Сервер ответил непонятно (код {status}). Попробуйте позже.");
        }

        /// <summary>
        /// Rounds up, with a minimum of one minute. The Russian word then agrees with the number:
        /// 90 s gives 2 and "минуты", 11 gives "минут", 21 gives "минуту".
        /// </summary>
        private static string Minutes(TimeSpan d)
        {
            var m = Math.Max(1, (int)Math.Ceiling(d.TotalMinutes));
            var w = m % 10 == 1 && m % 100 != 11 ? "минуту"
                  : m % 10 >= 2 && m % 10 <= 4 && (m % 100 < 10 || m % 100 >= 20) ? "минуты" : "минут";
            return $"{m} {w}";
        }

        /// <summary>
        /// Error results built here never carry RetryAfter.
        /// </summary>
        private static ActivationResult Fail(ActivationError e, string? code, string message) =>
            new() { Error = e, Code = code, Message = message };
    }
}
