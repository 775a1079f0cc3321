// 総務省 電波利用ポータルの無線局等情報検索 Web-API（https://www.tele.soumu.go.jp/musen/list）の代役。
using System.Net;
using System.Text.Json;

namespace HamlogEx.Stubs;

/// <summary>
/// 登録された無線局を持ち、MA（識別信号）の部分一致で検索して OF=2 の JSON
/// （musenInformation と musen[].listInfo／DA=1 なら detailInfo）を返す。受けた要求を記録する。
/// </summary>
public sealed class LicenseApiStandIn : HttpMessageHandler
{
    private sealed record Station(string Signals, string Location, string LicenseDate, string ValidTerms,
        string Purpose, string Category);

    private readonly List<Station> _stations = [];
    private readonly List<(string Query, DateTime Utc)> _requests = [];
    private readonly Lock _gate = new();

    /// <summary>受けた検索語（MA）と受けた時刻。</summary>
    public IReadOnlyList<(string Query, DateTime Utc)> Requests
    {
        get { lock (_gate) return [.. _requests]; }
    }

    /// <summary>無線局を登録する（<paramref name="signals"/> は「JA1ABC」や「JA1ABC、JA1ABC/1」）。</summary>
    public void AddStation(string signals, string location, string licenseDate, string validTerms,
        string purpose = "アマチュア業務用", string category = "アマチュア局")
    {
        lock (_gate) _stations.Add(new Station(signals, location, licenseDate, validTerms, purpose, category));
    }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        if (!request.RequestUri!.AbsolutePath.Equals("/musen/list", StringComparison.OrdinalIgnoreCase))
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        var q = StubHttp.Query(request.RequestUri);
        var ma = q.GetValueOrDefault("MA", string.Empty);
        if (q.GetValueOrDefault("OF") != "2")
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.BadRequest));
        List<Station> hits;
        lock (_gate)
        {
            _requests.Add((ma, DateTime.UtcNow));
            hits = _stations.Where(s => ma.Length > 0 && s.Signals.Contains(ma, StringComparison.OrdinalIgnoreCase)).ToList();
        }
        bool detail = q.GetValueOrDefault("DA") == "1";
        var json = JsonSerializer.Serialize(new
        {
            musenInformation = new { totalCount = hits.Count.ToString(), lastUpdateDate = DateTime.UtcNow.ToString("yyyy-MM-dd") },
            musen = hits.Select(s => new Dictionary<string, object>
            {
                ["listInfo"] = new
                {
                    tdfkCd = s.Location.Split(' ')[0],
                    identificationSignals = s.Signals,
                    radioStationPurpose = s.Purpose,
                    licenseDate = s.LicenseDate,
                },
                ["detailInfo"] = detail
                    ? new { identificationSignals = s.Signals, radioEuipmentLocation = s.Location, validTerms = s.ValidTerms,
                            radioStationCategory = s.Category, licenseDate = s.LicenseDate }
                    : new object(),
            }),
        });
        return Task.FromResult(StubHttp.Text(HttpStatusCode.OK, json, "application/json"));
    }
}
