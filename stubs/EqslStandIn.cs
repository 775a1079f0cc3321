// eQSL.cc（https://www.eQSL.cc/qslcard/ の ImportADIF.cfm・DownloadInBox.cfm と作成された .adi ファイル）の代役。
using System.Globalization;
using System.Net;
using System.Text;
using System.Web;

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
            return Html(Import(await ReadFilePartAsync(request.Content!, ct)));
        if (request.Method == HttpMethod.Get && path.EndsWith("/DownloadInBox.cfm", StringComparison.OrdinalIgnoreCase))
            return Html(BuildInbox(HttpUtility.ParseQueryString(request.RequestUri.Query)));
        lock (_gate)
        {
            if (request.Method == HttpMethod.Get && _files.TryGetValue(path, out var bytes))
                return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) };
        }
        return new HttpResponseMessage(HttpStatusCode.NotFound);
    }

    private static HttpResponseMessage Html(string body) =>
        new(HttpStatusCode.OK) { Content = new StringContent($"<HTML><BODY>\r\n{body}</BODY></HTML>", Encoding.UTF8, "text/html") };

    // ADIF は空の値を書かないので、無いフィールドは空のパスワードと同じ。
    private bool Authorised(string? user, string? password) =>
        user is not null && _accounts.TryGetValue(user, out var p) && p == (password ?? string.Empty);

    private string Import(byte[] adif)
    {
        var (header, records) = ParseAdif(adif);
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

    private string BuildInbox(System.Collections.Specialized.NameValueCollection query)
    {
        var user = query["UserName"];
        var since = DateTime.TryParseExact(query["RcvdSince"], "yyyyMMddHHmm", CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var s) ? s : DateTime.MinValue;
        lock (_gate)
        {
            if (!Authorised(user, query["Password"]))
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

    /// <summary>multipart/form-data から "Filename" 部の中身を取り出す。</summary>
    private static async Task<byte[]> ReadFilePartAsync(HttpContent content, CancellationToken ct)
    {
        var boundary = content.Headers.ContentType?.Parameters
            .FirstOrDefault(p => p.Name.Equals("boundary", StringComparison.OrdinalIgnoreCase))?.Value?.Trim('"') ?? "";
        // Latin-1 は 1 バイト 1 文字なので、位置を保ったままバイトへ戻せる。
        var body = Encoding.Latin1.GetString(await content.ReadAsByteArrayAsync(ct));
        foreach (var part in body.Split("--" + boundary))
        {
            int end = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (end < 0) continue;
            var headers = part[..end];
            if (!headers.Contains("name=Filename", StringComparison.OrdinalIgnoreCase)
                && !headers.Contains("name=\"Filename\"", StringComparison.OrdinalIgnoreCase)) continue;
            var data = part[(end + 4)..];
            return Encoding.Latin1.GetBytes(data.EndsWith("\r\n", StringComparison.Ordinal) ? data[..^2] : data);
        }
        return [];
    }

    /// <summary>ADIF（長さはバイト数）をヘッダーとレコードに分ける。フィールド名は大文字。</summary>
    private static (Dictionary<string, string> Header, List<Dictionary<string, string>> Records) ParseAdif(byte[] data)
    {
        var header = new Dictionary<string, string>();
        var records = new List<Dictionary<string, string>>();
        var current = new Dictionary<string, string>();
        bool inHeader = Array.IndexOf(data, (byte)'<') != 0;
        for (int i = Array.IndexOf(data, (byte)'<'); i >= 0 && i < data.Length; i = Array.IndexOf(data, (byte)'<', i))
        {
            int close = Array.IndexOf(data, (byte)'>', i);
            if (close < 0) break;
            var tag = Encoding.ASCII.GetString(data, i + 1, close - i - 1).Split(':');
            var name = tag[0].Trim().ToUpperInvariant();
            i = close + 1;
            if (name == "EOH") { header = current; current = []; inHeader = false; continue; }
            if (name == "EOR") { if (!inHeader) records.Add(current); current = []; continue; }
            int len = tag.Length > 1 && int.TryParse(tag[1], out var n) ? Math.Min(n, data.Length - i) : 0;
            current[name] = Encoding.UTF8.GetString(data, i, len);
            i += len;
        }
        return (header, records);
    }
}
