// eQSL.cc（https://www.eQSL.cc/qslcard/ の ImportADIF.cfm・DownloadInBox.cfm と作成された .adi ファイル）の代役。
using System.Globalization;
using System.Net;
using System.Text;

namespace HamlogEx.Stubs;

/// <summary>
/// eQSL.cc を HttpMessageHandler として演じる。マルチパートで届いた ADIF をヘッダーの
/// EQSL_USER/EQSL_PSWD で認証して受け付け、受け付けた QSO は交信相手（CALL）の受信箱に入る。
/// 受信箱のダウンロードは ADIF ファイルを作り、そのリンクを HTML で返す。
/// </summary>
public sealed class EqslStandIn : HttpMessageHandler
{
    private static readonly string[] Required = ["CALL", "QSO_DATE", "TIME_ON", "BAND", "MODE"];

    private sealed record Card(string From, Dictionary<string, string> Fields, DateTime ReceivedUtc);

    private readonly Dictionary<string, string> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Card> _cards = [];
    private readonly Dictionary<string, byte[]> _files = new(StringComparer.OrdinalIgnoreCase);
    private readonly Lock _gate = new();

    /// <summary>アカウントを登録する。</summary>
    public void AddAccount(string user, string password)
    {
        lock (_gate) _accounts[user] = password;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var path = request.RequestUri!.AbsolutePath;
        if (request.Method == HttpMethod.Post && path.EndsWith("/ImportADIF.cfm", StringComparison.OrdinalIgnoreCase))
            return Html(Import((await StubHttp.FormAsync(request)).GetValueOrDefault("FILENAME", string.Empty)));
        if (request.Method == HttpMethod.Get && path.EndsWith("/DownloadInBox.cfm", StringComparison.OrdinalIgnoreCase))
            return Html(BuildInbox(StubHttp.Query(request.RequestUri)));
        lock (_gate)
        {
            if (request.Method == HttpMethod.Get && _files.TryGetValue(path, out var bytes))
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) };
        }
        return new HttpResponseMessage(HttpStatusCode.NotFound);
    }

    private static HttpResponseMessage Html(string body) =>
        StubHttp.Text(HttpStatusCode.OK, $"<HTML><BODY>\r\n{body}</BODY></HTML>", "text/html");

    // ADIF は空の値を書かないので、無いフィールドは空のパスワードと同じ。
    private bool Authorised(string? user, string? password) =>
        user is not null && _accounts.TryGetValue(user, out var p) && p == (password ?? string.Empty);

    private string Import(string adif)
    {
        var (header, records) = StubHttp.ParseAdif(adif);
        var user = header.GetValueOrDefault("EQSL_USER");
        var sb = new StringBuilder();
        lock (_gate)
        {
            if (!Authorised(user, header.GetValueOrDefault("EQSL_PSWD")))
                return $"Error: No match on eQSL_User/eQSL_Pswd for {WebUtility.HtmlEncode(user)}<BR>\r\n";
            int added = 0;
            foreach (var r in records)
            {
                var missing = Required.FirstOrDefault(f => r.GetValueOrDefault(f, "").Length == 0);
                var call = r.GetValueOrDefault("CALL", "?");
                if (missing is not null)
                    sb.Append($"Error: {call} Bad record: {missing} missing<BR>\r\n");
                else if (_cards.Any(c => c.From.Equals(user, StringComparison.OrdinalIgnoreCase) && SameQso(c.Fields, r)))
                    sb.Append($"Warning: {r["QSO_DATE"]} {call} {r["BAND"]} {r["MODE"]} Bad record: Duplicate<BR>\r\n");
                else
                {
                    _cards.Add(new Card(user!.ToUpperInvariant(), r, DateTime.UtcNow));
                    added++;
                }
            }
            sb.Append($"Result: {added} out of {records.Count} records added<BR>\r\n");
        }
        return sb.ToString();
    }

    private static bool SameQso(Dictionary<string, string> a, Dictionary<string, string> b) =>
        Required.All(f => f == "TIME_ON"
            ? a[f].PadRight(4)[..4] == b[f].PadRight(4)[..4]
            : a[f].Equals(b[f], StringComparison.OrdinalIgnoreCase));

    private string BuildInbox(Dictionary<string, string> query)
    {
        var user = query.GetValueOrDefault("USERNAME");
        var since = DateTime.TryParseExact(query.GetValueOrDefault("RCVDSINCE"), "yyyyMMddHHmm", CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var s) ? s : DateTime.MinValue;
        lock (_gate)
        {
            if (!Authorised(user, query.GetValueOrDefault("PASSWORD")))
                return "Error: No such Username/Password found<BR>\r\n";
            var sb = new StringBuilder("eQSL inbox\r\n<EOH>\r\n");
            var inbox = _cards.Where(c => c.Fields["CALL"].Equals(user, StringComparison.OrdinalIgnoreCase)
                                          && c.ReceivedUtc >= since).ToList();
            foreach (var c in inbox)
            {
                Field(sb, "CALL", c.From);
                foreach (var f in Required.Skip(1)) Field(sb, f, c.Fields[f]);
                Field(sb, "QSL_SENT", "Y");
                Field(sb, "QSL_SENT_VIA", "E");
                Field(sb, "EQSL_QSLRDATE", c.ReceivedUtc.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
                sb.Append("<EOR>\r\n");
            }
            var name = $"{user!.ToUpperInvariant()}{_files.Count + 1}.adi";
            _files[$"/qslcard/downloadedfiles/{name}"] = Encoding.UTF8.GetBytes(sb.ToString());
            return $"Your ADIF log file has been built with {inbox.Count} entries.<BR>\r\n"
                   + $"<A HREF=\"downloadedfiles/{name}\">.ADI file</A>\r\n";
        }
    }

    private static void Field(StringBuilder sb, string name, string value) =>
        sb.Append($"<{name}:{Encoding.UTF8.GetByteCount(value)}>{value}");
}
