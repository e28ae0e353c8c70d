/*
 * Sends a license key and machine fingerprint to the key server and turns the outcome into an
 * ActivationResult with a message for the user. ActivateAsync writes a small JSON body and posts
 * it through one shared HttpClient. Transport failures map to Network. A 200 reply with ok=true
 * and a license object that yields an envelope is a success. Otherwise the server's error code
 * chooses the message, Retry-After sets the rate-limit wait, and any unrecognised reply falls back
 * on the HTTP status.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Zahvat.Licensing;

/// <summary>Итог запроса к серверу ключей: либо лицензия, либо ошибка с текстом для человека.</summary>
internal sealed class ActivationResult
{
	public LicenseEnvelope? License { get; init; }
	public ActivationError Error { get; init; }
	public string? Code { get; init; }
	public string? Message { get; init; }
	public TimeSpan? RetryAfter { get; init; }
	public bool Ok => Error == ActivationError.None;
}

// HTTP-клиент сервера ключей. Await'ы идут c ConfigureAwait(false).
internal sealed class LicenseClient
{
	/// <summary>
	/// One static client is shared by every instance. Its 20-second timeout surfaces as
	/// TaskCanceledException, which is caught below as a network failure.
	/// </summary>
	private static readonly HttpClient Http = CreateHttp();

	private static HttpClient CreateHttp()
	{
		var h = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
		h.DefaultRequestHeaders.UserAgent.ParseAdd("Zahvat-License/" + LicenseCore.ProtocolVersion.ToString());
		return h;
	}

	private readonly string _url, _appVersion;

	public LicenseClient(string url, string appVersion) { _url = url; _appVersion = appVersion; }

	public async Task<ActivationResult> ActivateAsync(string key, string fingerprint,
		CancellationToken ct = default)
	{
		// Буфер пишем напрямую через Utf8JsonWriter.
		string bodyStr;
		using (var ms = new MemoryStream())
		{
			using (var w = new Utf8JsonWriter(ms))
			{
				w.WriteStartObject();
				w.WriteNumber("v", 1);
				w.WriteString("key", key);
				w.WriteString("fp", fingerprint);
				w.WriteString("app", _appVersion);
				w.WriteEndObject();
			}
			// The body looks like {"v":1,"key":…,"fp":…,"app":…}. The writer is disposed first,
			// which flushes it; otherwise ms.ToArray could miss buffered bytes.
			bodyStr = Encoding.UTF8.GetString(ms.ToArray());
		}

		HttpResponseMessage res;
		string text;
		try
		{
			using var content = new StringContent(bodyStr, Encoding.UTF8, "application/json");
			res = await Http.PostAsync(_url, content, ct).ConfigureAwait(false);
			// The body is read for every status, because error replies also carry JSON with an
			// error code.
			text = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
		{
			return Fail(ActivationError.Network, null,
				"Не удалось связаться с сервером ключей. Проверьте интернет и попробуйте ещё раз.");
		}

		int status = (int)res.StatusCode;
		JsonElement root = default;
		bool parsed = false;
		try
		{
			using var doc = JsonDocument.Parse(text);
			// Clone keeps root usable after doc is disposed at the end of this block. Invalid
			// JSON, or JSON that is not an object, leaves parsed false.
			root = doc.RootElement.Clone();
			parsed = root.ValueKind == JsonValueKind.Object;
		}
		catch (JsonException) { /* не JSON — вероятно, 5xx от прокси/балансировщика */ }

		if (status == 200 && parsed &&
		    root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True &&
		    root.TryGetProperty("license", out var licEl))
		{
			// If the license is not an object, FromJson gives null and control falls through. With
			// no error code, a 200 then ends as Retry, with the message citing code 200.
			var env = LicenseEnvelope.FromJson(licEl);
			if (env != null) return new ActivationResult { License = env };
		}

		string? error = parsed && root.TryGetProperty("error", out var errEl) && errEl.ValueKind == JsonValueKind.String
			? errEl.GetString() : null;
		string? reason = parsed && root.TryGetProperty("reason", out var rEl) && rEl.ValueKind == JsonValueKind.String
			? rEl.GetString() : null;

		// Retry-After may be a delay or an absolute date. A date becomes the span remaining
		// against UTC now, and a zero or past span is dropped, so the message says "несколько
		// минут".
		var retryAfter = res.Headers.RetryAfter?.Delta ??
		                 (res.Headers.RetryAfter?.Date is { } ra ? ra - DateTimeOffset.UtcNow : (TimeSpan?)null);
		if (retryAfter is { TotalSeconds: <= 0 }) retryAfter = null;
		var wait = retryAfter is { } wt ? Minutes(wt) : "несколько минут";

		switch (error)
		{
			case "bad_key_format":
				return Fail(ActivationError.Rejected, error,
					"Ключ набран с ошибкой. Проверьте буквы и цифры — ключ пришёл после покупки.");
			case "key_not_found":
				return Fail(ActivationError.Rejected, error,
					"Такого ключа нет. Проверьте, что он введён полностью и без ошибок.");
			case "key_blocked":
				return Fail(ActivationError.Rejected, error, reason == "manual"
					? "Ключ заблокирован. Если это ошибка — напишите в поддержку на valvavex.ru, приложив ключ."
					: "Ключ заблокирован: его пытались активировать на слишком многих компьютерах."
					  + " Если это ошибка — напишите в поддержку на valvavex.ru, приложив ключ.");
			case "too_many_devices":
				return Fail(ActivationError.Rejected, error,
					"Ключ уже работает на другом компьютере, а один ключ — это один компьютер."
					+ " Чтобы перенести его на этот компьютер, напишите в поддержку на valvavex.ru.");
			// This is the only branch that passes RetryAfter back to the caller.
			case "rate_limited":
				return new ActivationResult
				{
					Error = ActivationError.Retry, Code = error, RetryAfter = retryAfter,
					Message = "Слишком много попыток. Подождите " + wait + " и попробуйте снова."
				};
			case "unsupported_version":
				return Fail(ActivationError.Outdated, error,
					"Эта версия Захвата устарела. Скачайте новую на valvavex.ru — ключ подойдёт тот же.");
			case "bad_request":
				return Fail(ActivationError.Retry, error,
					"Сервер не понял запрос. Обновите программу или напишите в поддержку на valvavex.ru.");
		}
		// Unknown or missing codes fall back on transport health: 5xx, status 0 or an unparseable
		// body count as Network. A 404 with JSON but no known code gives Retry.
		var network = status >= 500 || status == 0 || !parsed;
		var err = network ? ActivationError.Network : ActivationError.Retry;
		var msg = network
			? "Сервер ключей сейчас не отвечает. Попробуйте через несколько минут."
			: "Сервер ответил непонятно (код " + status + "). Попробуйте позже.";
		return Fail(err, error, msg);
	}

	private static string Minutes(TimeSpan d)
	{
		// Rounds up to whole minutes with a minimum of 1, so 90 s gives 2 and 10 s gives 1.
		int m = Math.Max(1, (int)Math.Ceiling(d.TotalMinutes));
		// Picks the Russian plural: 1 and 21 give минуту; 2–4 and 22 give минуты; 5, 11–14 and 25
		// give минут.
		string w = m % 10 == 1 && m % 100 != 11 ? "минуту" : m % 10 >= 2 && m % 10 <= 4 && (m % 100 < 10 || m % 100 >= 20) ? "минуты" : "минут";
		return m + " " + w;
	}

	private static ActivationResult Fail(ActivationError e, string? code, string message)
		=> new() { Error = e, Code = code, Message = message };
}
