/*
 * Builds and reads the text carried in a QSL QR code: the "!!" prefix, then the sender, JST date,
 * JST time, HAMLOG-style frequency, mode and recipient, joined by underscores. FromQso converts a
 * logged UTC QSO into this form, and ToString writes it out. TryParse reverses it after folding
 * full-width characters. Match then finds the logged QSOs that a scanned card refers to, by
 * callsign, band and time.
 */
using System.Globalization;
using HamlogEx.Core.Models;

namespace HamlogEx.Core.Qsl;

/// <summary>
/// QSL 用 QR コードに載せる交信データ。
/// 書式: !!From_yyMMdd_HHmm_周波数_モード_To(日時は日本時間)。
/// </summary>
public sealed record QslQrData(string From, DateTime Jst, string Frequency, string Mode, string To)
{
    /// <summary>QRコードの接頭辞。</summary>
    public const string Prefix = "!!";

    /// <summary>
    /// A fixed +9 hours with no daylight-saving rule, so FromQso and Utc convert by plain addition
    /// and subtraction.
    /// </summary>
    private static readonly TimeSpan JstOffset = TimeSpan.FromHours(9);

    /// <summary>Jst を UTC に直した日時。</summary>
    public DateTime Utc => DateTime.SpecifyKind(Jst - JstOffset, DateTimeKind.Utc);

    /// <summary>
    /// 周波数表記から求めたバンド名(解釈できなければ空)。
    /// HAMLOG の周波数表記は単位と桁がまちまちなので、周波数として解釈してから求める。
    /// </summary>
    public string Band
    {
        get
        {
            // Band is empty when the frequency text cannot be read, and Match then skips the band
            // check.
            return BandPlan.TryParseHamlogFrequency(Frequency, out decimal mhz, out Band? band) && band is not null
                ? band.Name
                : string.Empty;
        }
    }

    /// <summary>QRコードに埋め込む文字列。</summary>
    public override string ToString()
    {
        // Clean turns an underscore or space inside a value into '-', so a value can never add an
        // extra field.
        return string.Join('_',
            Prefix + Clean(From),
            Jst.ToString("yyMMdd", CultureInfo.InvariantCulture),
            Jst.ToString("HHmm", CultureInfo.InvariantCulture),
            Clean(Frequency),
            Clean(Mode),
            Clean(To));
    }

    /// <summary>照合の既定許容差。</summary>
    public static readonly TimeSpan DefaultTolerance = TimeSpan.FromMinutes(15);

    /// <summary>交信記録から作る(日時は日本時間に換算する)。</summary>
    public static QslQrData FromQso(Qso q, string myCallsign, string? overrideCallsign = null)
    {
        // The sender call is chosen in this order: the explicit override, then the QSO's station
        // callsign, then myCallsign.
        string from = string.IsNullOrWhiteSpace(overrideCallsign)
            ? (string.IsNullOrWhiteSpace(q.StationCallsign) ? myCallsign ?? string.Empty : q.StationCallsign)
            : overrideCallsign;

        return new QslQrData(
            from.Trim().ToUpperInvariant(),
            DateTime.SpecifyKind(q.StartUtc + JstOffset, DateTimeKind.Unspecified),
            BandPlan.ToHamlogFrequency(q.FrequencyMHz, q.Band),
            q.Mode,
            q.Callsign.Trim().ToUpperInvariant());
    }

    /// <summary>QRコードが読み取った文字列を解釈する。</summary>
    public static bool TryParse(string? text, out QslQrData? data)
    {
        data = null;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        string s = Normalize(text);
        if (!s.StartsWith(Prefix, StringComparison.Ordinal))
            return false;

        string[] f = s[Prefix.Length..].Split('_');
        // Any fields after the sixth are ignored. Because Clean removes inner underscores, a code
        // written by ToString has exactly six fields.
        if (f.Length < 6)
            return false;

        if (!DateTime.TryParseExact(f[1] + f[2], "yyMMddHHmm",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime jst))
            return false;

        string from = f[0].Trim().ToUpperInvariant();
        string to = f[5].Trim().ToUpperInvariant();
        if (from.Length == 0)
            return false;

        data = new QslQrData(from, jst, f[3].Trim(), f[4].Trim().ToUpperInvariant(), to);
        return true;
    }

    /// <summary>
    /// 候補 QSO と照合する:
    /// 相手 From = その QSO の呼出 / 相手 Band = その QSO のバンド(片方が不明なら検査しない) /
    /// 相手 Utc との差がしきい値以内。時刻差の小さい順に返す。
    /// </summary>
    public List<QslQrMatch> Match(IEnumerable<Qso> candidates, TimeSpan? tolerance = null)
    {
        TimeSpan tol = tolerance ?? DefaultTolerance;
        string fromBase = CallsignHelper.GetBaseCallsign(From);
        string band = Band;

        // From is the card sender, so it is compared with the QSO's Callsign. The difference is in
        // absolute minutes, so QSOs 10 minutes early or 10 minutes late both pass the default
        // 15-minute tolerance, and the nearest comes first.
        return candidates
            .Where(q => CallsignHelper.GetBaseCallsign(q.Callsign).Equals(fromBase, StringComparison.OrdinalIgnoreCase))
            .Where(q => band.Length == 0 || q.Band.Length == 0 || q.Band.Equals(band, StringComparison.OrdinalIgnoreCase))
            .Select(q => new QslQrMatch(q, Math.Abs((q.StartUtc - Utc).TotalMinutes)))
            .Where(m => m.MinutesApart <= tol.TotalMinutes)
            .OrderBy(m => m.MinutesApart)
            .ToList();
    }

    /// <summary>
    /// 全角英数記号を半角に、全角空白を半角空白にする。
    /// '=' は QRコードの区切り文字 '_' に変換する。
    /// </summary>
    private static string Normalize(string text)
    {
        var sb = new System.Text.StringBuilder(text.Length);
        foreach (char ch0 in text.Trim())
        {
            char ch = ch0 switch
            {
                >= '\uFF01' and <= '\uFF5E' => (char)(ch0 - 0xFEE0),
                '\u3000' => ' ',
                _ => ch0,
            };
            // A code read with '=' between its fields still splits into the same fields.
            sb.Append(ch == '=' ? '_' : ch);
        }
        return sb.ToString();
    }

    // 区切り文字と衝突しないよう '_' と ' ' を '-' に置き換える。
    private static string Clean(string? s) => (s ?? string.Empty).Trim().Replace('_', '-').Replace(' ', '-');
}
