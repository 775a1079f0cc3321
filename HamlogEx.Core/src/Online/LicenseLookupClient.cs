/*
 * Looks up Japanese station license data for a callsign from a JSON web service, spacing requests
 * apart and caching results in memory. LookupAsync reduces the callsign to its base form, skips
 * non-targets and checks the cache. It then takes a one-slot semaphore, checks the cache again,
 * waits out MinInterval since the last request, fetches and passes the body to Parse. Parse picks
 * the first station entry whose identification signals contain the callsign and reads each field
 * with Find. Find searches named sections before the whole entry.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text.Json;
using HamlogEx.Core.Models;

namespace HamlogEx.Core.Online;

/// <summary>
/// 表示セッションの間だけ保持する、局の免許情報
/// </summary>
public sealed record LicenseInfo(
    string Callsign,
    string Location,
    string LicenseDate,
    string ValidTerms,
    string Purpose,
    string Category);

/// <summary>
/// 総務省 電波利用ポータル（musen.soumu.go.jp）公開サービスの
/// 無線局等情報検索（WEB-API）クライアント。
/// 1秒間隔で取得し、取得した情報は永続化しないセッション限りの利用とする。
/// </summary>
public sealed class LicenseLookupClient : IDisposable
{
    public const string Credit =
        "このサービスは、総務省 電波利用ポータルのWeb-API 機能を利用して取得した情報をもとに"
        + "作成しているが、サービスの内容は総務省によって保証されたものではない";

    public const string Endpoint = "https://www.tele.soumu.go.jp/musen/list";

    private readonly HttpClient _http;
    private readonly bool _ownsClient;
    /// <summary>
    /// Keys are base callsigns compared without regard to case. A null value means the call was
    /// looked up and nothing matched, so it is not requested again.
    /// </summary>
    private readonly ConcurrentDictionary<string, LicenseInfo?> _cache =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One slot means network requests run one at a time, so the spacing and the second cache check
    /// hold across concurrent callers.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// MinValue means the first request never waits.
    /// </summary>
    private DateTime _lastRequestUtc = DateTime.MinValue;

    /// <summary>リクエスト間隔</summary>
    public TimeSpan MinInterval { get; set; } = TimeSpan.FromSeconds(1);

    public LicenseLookupClient(HttpClient? http = null, string? userAgent = null)
    {
        // Only a client created here is disposed in Dispose.
        _ownsClient = http is null;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        if (_http.DefaultRequestHeaders.UserAgent.Count == 0)
            _http.DefaultRequestHeaders.UserAgent.ParseAdd(
                userAgent ?? "HamlogEx/1.0 (amateur radio logging software)");
        _http.DefaultRequestHeaders.Accept.Add(
            new MediaTypeWithQualityHeaderValue("application/json"));
    }

    /// <summary>取得対象URL</summary>
    public static string BuildUrl(string callsign) =>
        Endpoint + "?ST=1&DA=1&OW=AT&OF=2&DC=1&SC=1&MA=" + Uri.EscapeDataString(callsign);

    /// <summary>海外局は照会しない</summary>
    public static bool IsLookupTarget(string callsign)
    {
        // Non-targets make LookupAsync return null without sending a request.
        var baseCall = CallsignHelper.GetBaseCallsign(callsign);
        return baseCall.Length >= 4 && CallsignHelper.IsJapanese(baseCall)
                                    && CallsignHelper.IsValid(baseCall);
    }

    /// <summary>
    /// Returns true with a null result for a call already found to have no match.
    /// </summary>
    public bool TryGetCached(string callsign, out LicenseInfo? info)
        => _cache.TryGetValue(CallsignHelper.GetBaseCallsign(callsign), out info);

    /// <summary>免許情報を取得する（同一セッションではキャッシュを返す）</summary>
    public async Task<LicenseInfo?> LookupAsync(string callsign,
        CancellationToken ct = default)
    {
        // Calls that reduce to the same base callsign share one cache entry and one request.
        var baseCall = CallsignHelper.GetBaseCallsign(callsign);
        if (!IsLookupTarget(baseCall))
            return null;
        if (_cache.TryGetValue(baseCall, out var cached))
            return cached;

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Another caller may have filled the entry while this one waited for the semaphore.
            if (_cache.TryGetValue(baseCall, out cached))
                return cached;

            // Example: last request at 0.3 s, MinInterval 1 s, now 0.8 s, so the wait is 0.5 s. A
            // zero or negative wait skips the delay.
            var wait = _lastRequestUtc + MinInterval - DateTime.UtcNow;
            if (wait > TimeSpan.Zero)
                await Task.Delay(wait, ct).ConfigureAwait(false);
            // The time is recorded before the request, so the spacing is measured between request
            // starts.
            _lastRequestUtc = DateTime.UtcNow;

            using var response = await _http.GetAsync(BuildUrl(baseCall), ct)
                .ConfigureAwait(false);
            // A failed status throws out of LookupAsync with nothing cached. The finally block
            // still releases the semaphore, so a later call can retry.
            response.EnsureSuccessStatusCode();
            var json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            try
            {
                // This parse only tests that the body is JSON. A non-JSON body returns null
                // without caching, so the call is requested again next time.
                using var _ = JsonDocument.Parse(json);
            }
            catch (JsonException)
            {
                return null; // JSON以外の応答は処理しない
            }

            var info = Parse(json, baseCall);
            _cache[baseCall] = info;
            return info;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// レスポンス解析。照会した呼出符号（識別信号）と一致した局を採用する。
    /// 氏名・商号は利用しない。
    /// </summary>
    public static LicenseInfo? Parse(string json, string callsign)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            return null;
        }

        using (doc)
        {
            // The query is reduced to its base callsign here too, so direct callers of Parse match
            // the same way LookupAsync does.
            var target = CallsignHelper.GetBaseCallsign(callsign);

            foreach (var station in EnumerateStations(doc.RootElement))
            {
                var ids = Find(station, "identificationSignals");
                // A value like "A,B（C）" splits into A, B and C. Each part is compared to the
                // target without regard to case.
                var idList = ids.Split(new[] { ',', '、', ' ', '\u3000', '(', ')', '（', '）' },
                    StringSplitOptions.RemoveEmptyEntries);
                if (!idList.Any(c => c.Equals(target, StringComparison.OrdinalIgnoreCase)))
                    continue;

                // The location comes from the first of three keys that gives non-empty text.
                var location = Find(station, "radioEuipmentLocation");
                if (location.Length == 0)
                    location = Find(station, "radioEquipmentLocation");
                if (location.Length == 0)
                    location = Find(station, "address");

                // The first matching station wins. Callsign holds the query, not the text from the
                // response.
                return new LicenseInfo(
                    Callsign: target,
                    Location: Normalize(location),
                    LicenseDate: Find(station, "licenseDate"),
                    ValidTerms: Find(station, "validTerms"),
                    Purpose: Find(station, "radioStationPurpose"),
                    Category: Find(station, "radioStationCategory"));
            }
            return null;
        }
    }

    /// <summary>
    /// Accepts an object with a "musen" array, a bare array, or a single object taken as one
    /// station. Any other root yields nothing.
    /// </summary>
    private static IEnumerable<JsonElement> EnumerateStations(JsonElement root)
    {
        if (root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("musen", out var musen)
            && musen.ValueKind == JsonValueKind.Array)
        {
            foreach (var m in musen.EnumerateArray())
                yield return m;
        }
        else if (root.ValueKind == JsonValueKind.Array)
        {
            foreach (var m in root.EnumerateArray())
                yield return m;
        }
        else if (root.ValueKind == JsonValueKind.Object)
        {
            yield return root;
        }
    }

    /// <summary>
    /// Searches detailInfo, then listInfo, then the whole station, and a hit in an earlier place
    /// wins. An empty value falls through to the next place, and a miss everywhere gives an empty
    /// string.
    /// </summary>
    private static string Find(JsonElement station, string key)
    {
        foreach (var section in new[] { "detailInfo", "listInfo" })
        {
            if (station.ValueKind == JsonValueKind.Object
                && station.TryGetProperty(section, out var sec))
            {
                var hit = FindDeep(sec, key, 0);
                if (hit.Length > 0)
                    return hit;
            }
        }
        return FindDeep(station, key, 0);
    }

    private static string FindDeep(JsonElement e, string key, int depth)
    {
        // This bounds the recursion, so keys nested more than six levels deep are never found.
        if (depth > 6)
            return string.Empty;
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                // Direct properties are checked before any child is searched, so a shallow match
                // beats a deeper one.
                foreach (var p in e.EnumerateObject())
                {
                    if (p.NameEquals(key))
                        return ValueText(p.Value);
                }
                // A key whose value is empty here does not stop the search; it goes on into the
                // children in property order.
                foreach (var p in e.EnumerateObject())
                {
                    var hit = FindDeep(p.Value, key, depth + 1);
                    if (hit.Length > 0)
                        return hit;
                }
                break;
            case JsonValueKind.Array:
                foreach (var item in e.EnumerateArray())
                {
                    var hit = FindDeep(item, key, depth + 1);
                    if (hit.Length > 0)
                        return hit;
                }
                break;
        }
        return string.Empty;
    }

    /// <summary>
    /// Strings are trimmed, numbers keep their raw text, and arrays are joined with spaces,
    /// skipping empty parts, so ["a", 1, null] gives "a 1". Any other kind gives an empty string.
    /// </summary>
    private static string ValueText(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.String => v.GetString()?.Trim() ?? string.Empty,
        JsonValueKind.Number => v.GetRawText(),
        JsonValueKind.Array => string.Join(" ",
            v.EnumerateArray().Select(ValueText).Where(s => s.Length > 0)),
        _ => string.Empty,
    };

    /// <summary>
    /// Runs of ASCII or full-width spaces, tabs and newlines become one space, and the ends are
    /// trimmed.
    /// </summary>
    private static string Normalize(string s) =>
        string.Join(" ", s.Split(new[] { ' ', '\u3000', '\t', '\r', '\n' },
            StringSplitOptions.RemoveEmptyEntries));

    public void Dispose()
    {
        if (_ownsClient)
            _http.Dispose();
        // The semaphore is always disposed, so LookupAsync cannot be used after Dispose.
        _gate.Dispose();
    }
}
