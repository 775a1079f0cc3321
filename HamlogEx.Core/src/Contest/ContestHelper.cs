/*
 * Builds the exchange a contest QSO sends, reads the serial out of a received one, checks whether
 * a time falls inside the contest period, and writes the contest log as Cabrillo 3.0 text.
 * WriteCabrillo writes the header tags, then one QSO line per contact in start-time order. Each
 * line's columns come from CabrilloFrequency, CabrilloMode and Field. Every member is static and
 * keeps no state, so the helpers can be called in any order.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using HamlogEx.Core.Models;

namespace HamlogEx.Core.Contest;

/// <summary>
/// コンテスト: 送るシリアルとナンバー、コンテスト期間、Cabrillo 3.0 の出力。
/// </summary>
public static partial class ContestHelper
{
    /// <summary>
    /// Each match is one run of decimal digits, so "599 012" yields "599" and "012".
    /// </summary>
    [GeneratedRegex(@"\d+")]
    private static partial Regex Digits();

    /// <summary>シリアル 1..999 → "001".."999"（999 を超えるとそのままの整数）。</summary>
    public static string FormatSerial(int serial) => Math.Max(0, serial).ToString("000", CultureInfo.InvariantCulture);

    /// <summary>
    /// 送るナンバー。"{Serial}" は整形したシリアルに置き換える。ナンバーの指定が無ければ
    /// "{Serial}" を使う（シリアルを使うときだけ）。
    /// 大文字にそろえる。
    /// </summary>
    public static string SentExchange(ContestSettings s, int serial)
    {
        // A blank exchange falls back to the "{Serial}" placeholder only when the contest uses
        // serials; otherwise the result is an empty string.
        var ex = string.IsNullOrWhiteSpace(s.SentExchange) ? (s.UseSerial ? "{Serial}" : string.Empty) : s.SentExchange;
        // The placeholder is replaced case-insensitively: "599 {serial}" with serial 7 becomes
        // "599 007". A negative serial formats as "000".
        return ex.Replace("{Serial}", FormatSerial(serial), StringComparison.OrdinalIgnoreCase).Trim().ToUpperInvariant();
    }

    /// <summary>
    /// 受けたナンバーのシリアル/番号（最初の数字。最初が正しい RST なら 2 番目）。
    /// 数字を含まなければ ""（例: IOTA、"Leon"）。
    /// </summary>
    public static string SerialOf(string? exchange)
    {
        // A null exchange is treated as empty, which returns "" on the next line.
        var nums = Digits().Matches(exchange ?? string.Empty).Select(m => m.Value).ToList();
        if (nums.Count == 0) return string.Empty;
        // The first number counts as an RST only when another number follows it. "599 015" picks
        // "015", while a lone "59" stays the serial.
        var pick = (nums.Count > 1 && Rst().IsMatch(nums[0])) ? nums[1] : nums[0];
        // Leading zeros are dropped, so "015" becomes "15". PadLeft keeps an all-zero "000" as "0"
        // rather than "".
        return pick.TrimStart('0').PadLeft(1, '0');
    }

    /// <summary>
    /// Two or three digits: the first is 1–5 and the others are 1–9, so "599" and "57" match but
    /// "509" does not.
    /// </summary>
    [GeneratedRegex(@"^[1-5][1-9][1-9]?$")]
    private static partial Regex Rst();

    /// <summary>
    /// <paramref name="utc"/> がコンテスト期間内か。開始・終了の無い範囲も許す（無い側は制限なし）。
    /// 終了は選んだ時刻の分の終わりまで（選ぶ時刻は :00 で終わり、その分を含む。
    /// インポートした終了のように秒が付いていれば、その時刻ちょうどまで）。
    /// </summary>
    public static bool InPeriod(ContestSettings s, DateTime utc)
        => (s.StartUtc is null || utc >= s.StartUtc) && (s.EndUtc is null || utc < EndExclusive(s.EndUtc.Value));

    /// <summary>期間の終わり（この時刻は含まない）: :00 の時刻なら選んだ分を足す。そうでなければその瞬間まで。</summary>
    public static DateTime EndExclusive(DateTime endUtc)
        => endUtc.Second == 0 && endUtc.Millisecond == 0 ? endUtc.AddMinutes(1) : endUtc.AddTicks(1);

    /// <summary>当方のモードから Cabrillo の MODE へ（SSB/USB→PH、CW→CW、FM→FM、RTTY→RY、デジタル→DG）。</summary>
    public static string CabrilloMode(string? mode)
        => (mode ?? string.Empty).ToUpperInvariant() switch
        {
            "CW" => "CW",
            "FM" => "FM",
            "RTTY" => "RY",
            var m when Dx.ModeCategory.Of(m) == Dx.ModeCategory.Phone => "PH",
            _ => "DG",
        };

    /// <summary>VHF 以上の各バンドの Cabrillo 標準値（VHF 以上ではこの値だけが通る）。</summary>
    private static readonly Dictionary<string, string> CabrilloVhfBands = new(StringComparer.OrdinalIgnoreCase)
    {
        ["6m"] = "50", ["4m"] = "70", ["2m"] = "144", ["1.25m"] = "222", ["70cm"] = "432",
        ["33cm"] = "902", ["23cm"] = "1.2G", ["13cm"] = "2.3G", ["9cm"] = "3.4G", ["6cm"] = "5.7G",
        ["3cm"] = "10G", ["1.25cm"] = "24G", ["6mm"] = "47G", ["4mm"] = "75G",
    };

    /// <summary>
    /// Cabrillo の周波数 (kHz)。VHF/UHF/SHF では各バンドの標準値（50、144、432…）、
    /// HF では実際の周波数を kHz に丸めた値（バンドの下端ではない）。
    /// </summary>
    public static string CabrilloFrequency(Qso q)
    {
        // The logged band name wins. Failing that, a positive frequency is mapped to the band
        // containing it, or to the band whose nominal MHz equals it.
        var band = BandPlan.FindByName(q.Band) ?? (q.FrequencyMHz is decimal m and > 0
            ? BandPlan.GetBand(m) ?? BandPlan.Bands.FirstOrDefault(b => b.NominalMHz == m) : null);
        // VHF and higher bands always print their fixed value, for example 2m gives "144",
        // whatever the actual frequency.
        if (band is not null && CabrilloVhfBands.TryGetValue(band.Name, out var v))
            return v; // VHF 以上 → 標準値
        // On HF, a frequency inside a known band is rounded to kHz, e.g. 14.0253 MHz gives
        // "14025". Otherwise the band's lower edge in kHz is used, and "0" if no band is found.
        return q.FrequencyMHz is decimal mhz and > 0 && BandPlan.GetBand(mhz) is not null
            ? Math.Round(mhz * 1000m).ToString(CultureInfo.InvariantCulture)
            : (BandPlan.FindByName(q.Band) ?? (q.FrequencyMHz is decimal f ? BandPlan.Bands.FirstOrDefault(b => b.NominalMHz == f) : null))?
                .LowerMHz is decimal lo ? Math.Round(lo * 1000m).ToString(CultureInfo.InvariantCulture) : "0";
    }

    /// <summary>Cabrillo の欄: 大文字で空白なし（空欄 → "-"）。</summary>
    private static string Field(string? s)
    {
        // Splitting on null separators splits on any whitespace, so all spaces are removed: "Tokyo
        // 13" becomes "TOKYO13".
        var core = string.Join("", (s ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
        return core.Length == 0 ? "-" : core;
    }

    /// <summary>コンテストログを Cabrillo 3.0 形式で書く。</summary>
    public static void WriteCabrillo(TextWriter w, ContestSettings s, string myCallsign, string myName,
        IEnumerable<Qso> qsos, string createdBy)
    {
        // The normalized own call fills the CALLSIGN tag and is the fallback operator call on QSO
        // lines.
        var mine = myCallsign.Trim().ToUpperInvariant();
        // CRLF: Cabrillo の規格は行末に CR LF を求める。
        void writeTag(string tag, string? value)
        {
            // Blank values write no tag at all rather than an empty one.
            if (!string.IsNullOrWhiteSpace(value)) w.Write($"{tag}: {value.Trim()}\r\n");
        }
        w.Write("START-OF-LOG: 3.0\r\n");
        writeTag("CONTEST", s.ContestId);
        writeTag("CALLSIGN", mine);
        writeTag("CATEGORY-OPERATOR", s.CategoryOperator);
        writeTag("CATEGORY-BAND", s.CategoryBand);
        writeTag("CATEGORY-MODE", s.CategoryMode);
        writeTag("CATEGORY-POWER", s.CategoryPower);
        writeTag("CATEGORY-STATION", s.CategoryStation);
        writeTag("CATEGORY-TRANSMITTER", s.CategoryTransmitter);
        writeTag("CLUB", s.Club);
        writeTag("CREATED-BY", createdBy);
        writeTag("NAME", myName);
        // The trim also strips the '\r' of CRLF input. Blank lines are skipped, and at most six
        // ADDRESS tags are written.
        foreach (var line in (s.Address ?? string.Empty).Split('\n').Select(l => l.Trim())
            .Where(l => l.Length > 0).Take(6))
            writeTag("ADDRESS", line);
        writeTag("EMAIL", s.Email);
        writeTag("OPERATORS", s.Operators);
        // Unlike the address, soapbox lines have no limit; each one becomes its own SOAPBOX tag.
        foreach (var ln in (s.Soapbox ?? string.Empty).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0))
            writeTag("SOAPBOX", ln);

        // 列がそろうよう、Cabrillo の各欄を固定幅で埋める
        // （周波数 5、コールサイン 13、ナンバー 3 + 6）。
        foreach (var q in qsos.OrderBy(q => q.StartUtc))
        {
            // A QSO without its own station call is logged under the operator's call.
            var op = string.IsNullOrWhiteSpace(q.StationCallsign) ? mine : q.StationCallsign;
            var (sentRst, sentEx) = JarlElog.SplitExchange(q.ExchangeSent, q.RstSent, q.SerialSent, q.Mode);
            var (rcvRst, rcvEx) = JarlElog.SplitExchange(q.ExchangeReceived, q.RstReceived, q.SerialReceived, q.Mode);

            var line = new System.Text.StringBuilder("QSO: ");
            line.Append(CabrilloFrequency(q).PadLeft(5)).Append(' ');         // 周波数 kHz（VHF ではバンドの値）
            line.Append(CabrilloMode(q.Mode)).Append(' ');                    // モード (2)
            line.Append(q.StartUtc.ToString("yyyy-MM-dd HHmm", CultureInfo.InvariantCulture)).Append(' '); // 日付 + 時刻
            line.Append(op.PadRight(13)).Append(' ');                         // 送信局のコールサイン (13)
            // The RST is padded to 3 columns and the exchange to 6 after Field, so an empty
            // exchange prints as "-".
            line.Append(sentRst.PadRight(3)).Append(' ').Append(Field(sentEx).PadRight(6)).Append(' ');   // 送ったナンバー (3+6)
            line.Append(q.Callsign.PadRight(13)).Append(' ');                 // 受信局のコールサイン (13)
            line.Append(rcvRst.PadRight(3)).Append(' ').Append(Field(rcvEx)); // 受けたナンバー
            // TrimEnd removes the padding after the last field before the CRLF.
            w.Write(line.ToString().TrimEnd() + "\r\n");
        }
        // END-OF-LOG closes the file after every QSO line.
        w.Write("END-OF-LOG:\r\n");
    }
}
