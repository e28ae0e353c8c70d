/*
 * Fetches and validates the description of the latest release. FetchAsync sends one GET through a
 * client created once and reused. It returns null for a failed status, for a body longer than
 * 16384 characters, and for the listed transport or cancellation errors, and passes any other body
 * to Parse. Parse accepts only an object with a nested latest object whose fields pass strict
 * checks, and returns null otherwise. IsNewer then compares versions numerically.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Zahvat;

/// <summary>Сведения о последней версии, полученные с эндпоинта обновлений.</summary>
sealed class UpdateInfo
{
    /// <summary>
    /// Whenever Parse builds an instance, Version is non-null and consists of three dot-separated
    /// groups of 1 to 4 digits.
    /// </summary>
    public string  Version { get; init; }
    /// <summary>
    /// Once parsed, Url starts with Site, is at most 300 characters long and has no space, tab,
    /// line break or double quote.
    /// </summary>
    public string? Url     { get; init; }
    /// <summary>
    /// Date is kept only in the YYYY-MM-DD shape; otherwise it is null and does not reject the
    /// whole answer.
    /// </summary>
    public string? Date    { get; init; }
    /// <summary>
    /// Notes holds at most MaxNotes trimmed, non-empty entries, each at most MaxNote characters
    /// long.
    /// </summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Проверка обновлений — один GET на сайт.
/// Не шумит при сбое (офлайн, ошибочный статус, кривой ответ) — молча null; исключения транспорта
/// → null; парс кривого JSON → null.
/// </summary>
static class UpdateCheck
{
    public const string LatestUrl = "https://valvavex.ru/api/zahvat/latest";
    public static readonly TimeSpan Every = TimeSpan.FromHours(12);
    public static readonly TimeSpan FirstDelay = TimeSpan.FromSeconds(30);

    /// Ссылка на скачивание принимается только на свой сайт.
    const string Site = "https://valvavex.ru/";
    /// <summary>
    /// A note longer than MaxNote is cut to 199 characters plus an ellipsis, for example a
    /// 250-character note becomes exactly 200 characters.
    /// </summary>
    const int MaxNotes = 8, MaxNote = 200;

    static readonly Regex VersionRx = new(@"^\d{1,4}\.\d{1,4}\.\d{1,4}$", RegexOptions.CultureInvariant);
    static readonly Regex DateRx    = new(@"^\d{4}-\d{2}-\d{2}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// The first call fixes the User-Agent, so later calls with a different appVersion keep the
    /// first value.
    /// </summary>
    static HttpClient? _http;

    public static async Task<UpdateInfo?> FetchAsync(string appVersion, CancellationToken ct = default)
    {
        try
        {
            _http ??= CreateHttp(appVersion);
            // A non-empty ZAHVAT_UPDATE_URL environment variable replaces the built-in endpoint.
            using var res  = await _http.GetAsync(Environment.GetEnvironmentVariable("ZAHVAT_UPDATE_URL") is { Length: > 0 } u ? u : LatestUrl, ct).ConfigureAwait(false);
            // Ошибочный статус — считаем, что обновлений нет.
            if (!res.IsSuccessStatusCode) return null;
            string json = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // The size limit is checked after the whole body has been read, counting characters,
            // not bytes.
            return json.Length > 16384 ? null : Parse(json);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or OperationCanceledException)
        { return null; }
    }

    static HttpClient CreateHttp(string appVersion)
    {
        // When the 15-second timeout expires, the call throws TaskCanceledException, which
        // FetchAsync catches and turns into null.
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"Zahvat/{appVersion}");
        return http;
    }

    public static UpdateInfo? Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Anything but an object root holding an object-valued latest, for example a top-level
            // array, is rejected.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("latest", out var latest) ||
                latest.ValueKind != JsonValueKind.Object) return null;

            string? version = Str(latest, "version");
            string? url     = Str(latest, "url");
            string? date    = Str(latest, "date");
            if (version is null || !VersionRx.IsMatch(version)) return null;
            if (url is null || !url.StartsWith(Site, StringComparison.Ordinal)
                            || url.Length > 300 || url.IndexOfAny(new[] { ' ', '\t', '\r', '\n', '"' }) >= 0)
                return null;

            var notes = new List<string>();
            if (latest.TryGetProperty("notes", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var e in arr.EnumerateArray())
                {
                    // The loop stops after eight kept notes; skipped non-string or blank entries
                    // do not count toward the limit.
                    if (notes.Count == MaxNotes) break;
                    if (e.ValueKind != JsonValueKind.String) continue;
                    var n = e.GetString()!.Trim();
                    if (n.Length == 0) continue;
                    notes.Add(n.Length > MaxNote ? n[..(MaxNote - 1)] + "…" : n);
                }

            return new UpdateInfo {
                Version = version, Url = url,
                Date = date is not null && DateRx.IsMatch(date) ? date : null,
                Notes = notes
            };
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// A missing field or a non-string value gives null, so a numeric version such as 1 makes Parse
    /// reject the answer.
    /// </summary>
    static string? Str(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// Сравнение через Version — строковое даёт неверный порядок («0.10.0» < «0.9.0»).
    public static bool IsNewer(string latest, string current) =>
        Version.TryParse(latest, out var a) && Version.TryParse(current, out var b) && a > b;
}
