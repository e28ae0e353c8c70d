/*
 * Checks for a newer release: FetchAsync sends one GET through a lazily created shared HttpClient,
 * discards failures and oversized bodies, and hands the text to Parse, which returns UpdateInfo
 * only when version and url pass strict checks. Network errors, timeouts and cancellation become
 * null, like "no update". The caller then compares versions with IsNewer; nothing is downloaded
 * here.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Zahvat;

/// <summary>
/// Ответ <see cref="UpdateCheck.LatestUrl"/>: последняя версия, ссылка на страницу скачивания, дата и заметки.
/// </summary>
internal sealed class UpdateInfo
{
    /// <summary>
    /// Always three dot-separated numbers of one to four digits, as enforced by VersionRx.
    /// </summary>
    public string Version { get; init; }
    /// <summary>
    /// Always begins with Site, at most 300 characters, with no whitespace or double quote.
    /// </summary>
    public string Url { get; init; }
    /// <summary>
    /// Null when absent or not in the yyyy-MM-dd shape; a bad date does not reject the response.
    /// </summary>
    public string Date { get; init; }                 // yyyy-MM-dd; необязательно
    /// <summary>
    /// Parse always replaces the default with its own list of at most eight trimmed, non-empty
    /// notes.
    /// </summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();   // заметки последнего релиза
}

/// <summary>
/// Проверка обновлений. Скачивание — только с сайта; программа лишь сообщает о новой версии и даёт ссылку.
/// </summary>
internal static class UpdateCheck
{
    public const string LatestUrl = "https://valvavex.ru/api/zahvat/latest";

    /// <summary>Интервал между проверками.</summary>
    public static readonly TimeSpan Every = TimeSpan.FromHours(12);

    /// <summary>После запуска — дать приложению открыться, не с первой секунды.</summary>
    public static readonly TimeSpan FirstDelay = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Created by the first FetchAsync and reused afterwards, so its User-Agent keeps the
    /// appVersion passed on that first call.
    /// </summary>
    private static HttpClient _http;

    /// <summary>
    /// "1.0.10" matches; "1.0", "v1.0.9" or a four-part version does not, and Parse then rejects
    /// the whole response.
    /// </summary>
    private static readonly Regex VersionRx = new(@"^\d{1,4}\.\d{1,4}\.\d{1,4}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Checks the shape only, not whether the day exists in the calendar.
    /// </summary>
    private static readonly Regex DateRx = new(@"^\d{4}-\d{2}-\d{2}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// The trailing slash means a host that merely starts with the same name but continues with
    /// other characters fails the prefix check.
    /// </summary>
    private const string Site = "https://valvavex.ru/";
    private const int MaxNotes = 8, MaxNote = 200;

    /// <param name="appVersion">Текущая версия — для User-Agent.</param>
    /// <param name="ct">Отмена запроса.</param>
    public static async Task<UpdateInfo> FetchAsync(string appVersion, CancellationToken ct = default)
    {
        try
        {
            _http ??= CreateHttp(appVersion);
            using HttpResponseMessage res = await _http.GetAsync(LatestUrl, ct).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode) return null;
            string json = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // Bodies over 16 * 1024 = 16384 characters are treated as no update without being
            // parsed.
            return json.Length > 16 * 1024 ? null : Parse(json);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException)
        {
            // TaskCanceledException also covers the 15-second timeout set in CreateHttp. Any other
            // exception type reaches the caller.
            return null;
        }
    }

    private static HttpClient CreateHttp(string appVersion)
    {
        HttpClient http = new() { Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"Zahvat/{appVersion}");
        return http;
    }

    /// <summary>Разбор ответа — URL проверяется на принадлежность сайту (<see cref="Site"/>), он открывается в браузере.</summary>
    public static UpdateInfo Parse(string json)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;
            // Requires a top-level object whose "latest" property is itself an object; anything
            // else means no update.
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("latest", out JsonElement l) ||
                l.ValueKind != JsonValueKind.Object) return null;
            // Returns null for a missing or non-string property, so a numeric "version": 1 is
            // rejected rather than converted.
            static string Str(JsonElement o, string name) =>
                o.TryGetProperty(name, out JsonElement p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;
            string ver = Str(l, "version");
            string url = Str(l, "url");
            string date = Str(l, "date");
            if (ver is null || !VersionRx.IsMatch(ver)) return null;
            if (url is null || !url.StartsWith(Site, StringComparison.Ordinal) || url.Length > 300 ||
                url.IndexOfAny(new[] { ' ', '\t', '\r', '\n', '"' }) >= 0) return null;
            var notes = new List<string>();
            if (l.TryGetProperty("notes", out JsonElement ns) && ns.ValueKind == JsonValueKind.Array)
                foreach (JsonElement n in ns.EnumerateArray())
                {
                    // Counts only kept notes, so skipped non-string or blank entries do not use up
                    // the eight slots.
                    if (notes.Count >= MaxNotes) break;
                    if (n.ValueKind != JsonValueKind.String) continue;
                    string s = n.GetString().Trim();
                    // Overlong notes keep 199 characters plus an ellipsis, exactly MaxNote: a
                    // 250-character note becomes 200.
                    if (s.Length > 0) notes.Add(s.Length <= MaxNote ? s : s[..(MaxNote - 1)] + "…");
                }
            return new UpdateInfo { Version = ver, Url = url, Date = date is not null && DateRx.IsMatch(date) ? date : null, Notes = notes };
        }
        catch (JsonException) { return null; }   // не JSON — считаем, что обновления нет
    }

    /// <summary>
    /// System.Version compares numerically per component, so "1.0.10" is newer than "1.0.9"; if
    /// either string fails to parse the result is false.
    /// </summary>
    public static bool IsNewer(string latest, string current) =>
        Version.TryParse(latest, out Version l) && Version.TryParse(current, out Version c) && l > c;
}
