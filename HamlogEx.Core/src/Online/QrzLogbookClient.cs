using System.Globalization;
using System.Net;
using HamlogEx.Core.IO;
using HamlogEx.Core.Models;

namespace HamlogEx.Core.Online;

/// <summary>
/// QRZ.com Logbook API: form POST of <c>KEY</c>, <c>ACTION</c> and <c>ADIF</c>;
/// the reply is URL-encoded name=value pairs (<c>RESULT=OK|FAIL|AUTH</c>, <c>REASON</c>, <c>LOGID</c>, <c>COUNT</c>).
/// </summary>
public sealed class QrzLogbookClient
{
    /// <summary>API endpoint.</summary>
    public const string ApiUrl = "https://logbook.qrz.com/api";

    private readonly HttpClient _http;

    /// <param name="http">For tests; by default a shared one with 60 s timeout.</param>
    public QrzLogbookClient(HttpClient? http = null)
        => _http = http ?? OnlineQsl.CreateHttp();

    /// <summary>Inserts one QSO into the logbook the API key belongs to.</summary>
    public async Task<OnlineResult> InsertAsync(string apiKey, Qso qso, CancellationToken ct = default)
    {
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["KEY"] = apiKey,
            ["ACTION"] = "INSERT",
            ["ADIF"] = AdifExporter.ToRecord(qso)
        });
        using var res = await _http.PostAsync(ApiUrl, content, ct).ConfigureAwait(false);
        var body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode) return OnlineResult.Fail($"HTTP {(int)res.StatusCode}");
        var reply = body.Trim().Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2))
            .GroupBy(p => p[0].Trim().ToUpperInvariant())
            .ToDictionary(g => g.Key, g => WebUtility.UrlDecode(g.First().ElementAtOrDefault(1) ?? string.Empty));
        var reason = reply.GetValueOrDefault("REASON", string.Empty);
        return reply.GetValueOrDefault("RESULT") switch
        {
            "OK" or "REPLACE" => new OnlineResult
            {
                Success = true,
                Total = 1,
                Count = int.TryParse(reply.GetValueOrDefault("COUNT"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 1
            },
            "AUTH" => OnlineResult.Fail(("AUTH " + reason).TrimEnd()),
            _ => OnlineResult.Fail(reason.Length > 0 ? reason : body.Trim())
        };
    }
}
