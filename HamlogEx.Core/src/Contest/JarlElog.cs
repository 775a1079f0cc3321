/*
 * Writes a JARL electronic log to a caller-supplied TextWriter: first a summary sheet of tagged
 * values from ContestSettings and JarlElogValues, then a log sheet with one line per QSO. Write
 * sorts the QSOs and passes each to LogLine. LogLine shifts the time to JST if asked, then formats
 * band through BandText and mode through ModeText. It splits each exchange into an RST and a
 * number through SplitExchange. Write does not pick the encoding; callers get it from GetEncoding
 * when they open the writer. Every line ends in an explicit CRLF, whatever the writer's NewLine
 * is.
 */
using System.Globalization;
using System.Text;
using HamlogEx.Core.Dx;
using HamlogEx.Core.IO;
using HamlogEx.Core.Models;

namespace HamlogEx.Core.Contest;

/// <summary>電子ログのサマリーシートに書く、提出ごとの値。</summary>
public sealed class JarlElogValues
{
    public string Callsign { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public long TotalScore { get; set; }
    /// <summary>
    /// Local date when the object is created, not UTC; it feeds the DATE tag.
    /// </summary>
    public DateTime SignDate { get; set; } = DateTime.Today;
    public string Signature { get; set; } = string.Empty;
    /// <summary>
    /// Write replaces a blank value with "HamlogEx" and strips double quotes before writing it into
    /// the LOGSHEET TYPE attribute.
    /// </summary>
    public string LogType { get; set; } = "HamlogEx";
}

/// <summary>
/// JARL 電子ログ（サマリーシート＋ログシート）を書き出す。
/// ログシートは「DATE TIME BAND MODE CALLSIGN SENTNo RCVDNo」をスペース区切りで 1 行 1 交信。
/// </summary>
public static class JarlElog
{
    /// <summary>規格上の宣誓文。</summary>
    public const string Oath = "私は、JARL制定のコンテスト規約および電波法令にしたがい運用した結果、ここに提出するサマリーシートおよびログシートなどが事実と相違ないものであることを、私の名誉において誓います。";

    /// <summary>
    /// サマリーシートとログシートを書き出す。
    /// </summary>
    public static void Write(TextWriter w, ContestSettings s, JarlElogValues v, IEnumerable<Qso> qsos)
    {
        // "\r\n" is written by hand rather than through WriteLine, so every line ends in CRLF.
        w.Write("<SUMMARYSHEET VERSION=R2.1>\r\n");
        OutTag(w, "CONTESTNAME", s.JarlContestName, always: true);
        OutTag(w, "CATEGORYCODE", s.JarlCategoryCode, always: true);
        OutTag(w, "CALLSIGN", v.Callsign.Trim().ToUpperInvariant(), always: true);
        OutTag(w, "OPCALLSIGN", s.JarlOpCallsign.ToUpperInvariant(), always: false);
        OutTag(w, "TOTALSCORE", v.TotalScore.ToString(CultureInfo.InvariantCulture), always: true);
        OutTag(w, "ADDRESS", OneLine(s.Address), always: true);
        OutTag(w, "NAME", v.Name, always: true);
        OutTag(w, "TEL", s.JarlTel, always: false);
        OutTag(w, "EMAIL", s.Email, always: false);
        OutTag(w, "LICENSEDATE", s.JarlLicenseDate, always: false);
        OutTag(w, "AGE", s.JarlAge, always: false);
        OutTag(w, "POWER", s.JarlPower, always: true);
        OutTag(w, "FDCOEFF", s.JarlFdCoeff, always: false);
        OutTag(w, "OPPLACE", s.JarlOpPlace, always: false);
        OutTag(w, "POWERSUPPLY", s.JarlPowerSupply, always: false);
        OutTag(w, "COMMENTS", OneLine(s.Soapbox), always: false);
        OutTag(w, "MULTIOPLIST", s.Operators, always: false);
        OutTag(w, "REGCLUBNUMBER", s.JarlRegClubNumber, always: false);
        OutTag(w, "OATH", Oath, always: true);
        // Month and day are not zero-padded; for example, March 5 is written as 3月5日.
        OutTag(w, "DATE", $"{v.SignDate.Year}年{v.SignDate.Month}月{v.SignDate.Day}日", always: true);
        // A blank signature falls back to the NAME value.
        OutTag(w, "SIGNATURE", string.IsNullOrWhiteSpace(v.Signature) ? v.Name : v.Signature, always: true);
        w.Write("</SUMMARYSHEET>\r\n");

        string logType = string.IsNullOrWhiteSpace(v.LogType) ? "HamlogEx" : v.LogType.Replace("\"", string.Empty);
        w.Write("<LOGSHEET TYPE=" + logType + ">\r\n");
        w.Write(s.JarlTimeJst ? "DATE(JST) TIME BAND MODE CALLSIGN SENTNo RCVDNo\r\n"
                              : "DATE(UTC) TIME BAND MODE CALLSIGN SENTNo RCVDNo\r\n");
        // Ordering by Id after StartUtc gives a fixed order to QSOs logged at the same instant.
        foreach (Qso q in qsos.OrderBy(q => q.StartUtc).ThenBy(q => q.Id))
        {
            w.Write(LogLine(q, s.JarlTimeJst) + "\r\n");
        }
        w.Write("</LOGSHEET>\r\n");
    }

    /// <summary>ログシート 1 行。</summary>
    public static string LogLine(Qso q, bool jst)
    {
        // JST is a fixed offset of UTC plus 9 hours; StartUtc is assumed to already be UTC.
        DateTime t = jst ? q.StartUtc + JstOffset : q.StartUtc;
        var sent = SplitExchange(q.ExchangeSent, q.RstSent, q.SerialSent, q.Mode);
        var rcvd = SplitExchange(q.ExchangeReceived, q.RstReceived, q.SerialReceived, q.Mode);

        // Inner spaces are removed so the callsign stays a single column.
        string call = q.Callsign.Trim().ToUpperInvariant().Replace(" ", string.Empty);
        // Fields are padded to fixed widths (band 4, mode 4, call 12, RST 3, sent number 7) and
        // then joined with single spaces. Longer values are not cut and simply push later fields
        // right. TrimEnd drops trailing padding. Example: 7, CW, JA1ABC, 599 12 sent and 599 34
        // received gives "… 7    CW   JA1ABC       599 12      599 34".
        return string.Join(" ", new[]
        {
            t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            t.ToString("HH:mm", CultureInfo.InvariantCulture),
            BandText(q).PadRight(4),
            ModeText(q.Mode).PadRight(4),
            call.PadRight(12),
            sent.rst.PadRight(3),
            sent.number.PadRight(7),
            rcvd.rst.PadRight(3),
            rcvd.number
        }).TrimEnd();
    }

    // 番号が空または RST と同じなら通番を使う。それも空なら "-"。
    private static string NumberOrSerial(string n, string theRst, string serial)
    {
        // Example: n "599", theRst "599", serial "12" gives "12"; if both n and serial are empty,
        // the result is "-".
        if (string.IsNullOrEmpty(n) || n == theRst) n = serial.Trim();
        return n.Length == 0 ? "-" : n;
    }

    /// <summary>
    /// バンド表示名（JARL）。バンド名から、なければ周波数から引き当てる。
    /// 引き当てられなければ "-"。3cm だけ "10.1G"。
    /// </summary>
    public static string BandText(Qso q)
    {
        // Lookup by band name comes first; the frequency is used only when that yields null and
        // FrequencyMHz has a value.
        Band? band = BandPlan.FindByName(q.Band) ?? (q.FrequencyMHz is { } f ? BandPlan.GetBand(f) : null);
        // Known bands are printed with their HamlogFreq text, except 3cm, which gets "10.1G".
        return band is { } ? band.Name == "3cm" ? "10.1G" : band.HamlogFreq : "-";
    }

    /// <summary>モード表示名（JARL）。USB/LSB は SSB、D-STAR は DV にまとめる。</summary>
    public static string ModeText(string mode)
    {
        // A null mode becomes empty and then "-"; unknown modes pass through uppercased, so "ft8"
        // becomes "FT8".
        string m = (mode ?? string.Empty).Trim().ToUpperInvariant();
        return m switch
        {
            "USB" or "LSB" => "SSB",
            "DSTAR" or "D-STAR" or "DV" => "DV",
            "" => "-",
            _ => m
        };
    }

    /// <summary>
    /// 交換を RST と番号に分離する。
    /// 交換に RST が無いときは <paramref name="rst"/> を使い、番号が空なら通番で補う。
    /// </summary>
    public static (string rst, string number) SplitExchange(string? exchange, string? rst, string? serial, string? mode = null)
    {
        string theExchange = (exchange ?? string.Empty).Trim().ToUpperInvariant();
        string theRst = (rst ?? string.Empty).Trim();
        var parts = theExchange.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        // The RST length is 2 for a phone-category mode and 3 for other modes; it is 0 when no
        // mode is given, which disables the length check.
        int rstDigits = string.IsNullOrWhiteSpace(mode) ? 0
            : ModeCategory.Of(mode.Trim().ToUpperInvariant()) == ModeCategory.Phone ? 2 : 3;

        // Case 1: two or more words with an RST-like first word. Example: CW, rst "", exchange
        // "599 12" gives length 3, which matches, so the result is ("599", "12"). "59 12" under CW
        // fails the length check and falls through. "599 A" is rejected unless 599 equals the
        // given rst.
        if (parts.Length >= 2 && IsRst(parts[0]))
        {
            // 先頭語が RST として妥当かをモードの RST 桁数で確かめる（通番を RST と誤判定しないため）
            string number = string.Concat(parts.Skip(1));
            bool theRstConsistent = parts[0] == theRst
                || ((rstDigits == 0 || parts[0].Length == rstDigits)
                    && !(number.Length == 1 && char.IsLetter(number[0])));
            if (theRstConsistent) return (parts[0], NumberOrSerial(number, parts[0], serial ?? string.Empty));
        }

        // The remaining words are joined without spaces, so "59 9 12" becomes "59912".
        string n = string.Concat(parts);
        var serialT = (serial ?? string.Empty).Trim();

        // 交換が通番と一致する数字だけのときは、そのまま番号として扱う
        if (n.Length > 0 && n.Length <= 4 && n.All(char.IsAsciiDigit) && !string.IsNullOrWhiteSpace(serialT))
        {
            if (n.TrimStart('0') == serialT.TrimStart('0')) return (theRst.Length == 0 ? "-" : theRst, NumberOrSerial(n, theRst, serialT));
        }

        // Case 3: strips a known RST prefix. Example: rst "599" with exchange "59912" leaves the
        // number "12".
        if (theRst.Length > 0 && n.Length > theRst.Length && n.StartsWith(theRst, StringComparison.Ordinal))
        {
            n = n.Substring(theRst.Length);
        }
        else if (theRst.Length == 0 && n.Length > 2)
        {
            // With no RST given, the length defaults to 3. Example: phone mode with "5910" gives
            // ("59", "10"). "599A" under CW is not split, because a single trailing letter is kept
            // with the digits.
            int rstLen = rstDigits == 0 ? 3 : rstDigits;
            if (n.Length > rstLen && IsRst(n.Substring(0, rstLen)) && !(n.Length == rstLen + 1 && char.IsLetter(n[rstLen])))
            {
                theRst = n.Substring(0, rstLen);
                n = n.Substring(rstLen);
            }
        }

        // A missing RST is shown as "-"; an empty or RST-equal number is replaced through
        // NumberOrSerial.
        return (theRst.Length == 0 ? "-" : theRst, NumberOrSerial(n, theRst, serialT));
    }

    /// <summary>
    /// Accepts 2 or 3 digits where the first is 1–5 and the second is 1–9; the third digit is only
    /// checked to be a digit.
    /// </summary>
    private static bool IsRst(string s) =>
        (s.Length == 2 || s.Length == 3) && s.All(char.IsDigit) && s[0] >= '1' && s[0] <= '5' && s[1] >= '1' && s[1] <= '9';

    private static readonly TimeSpan JstOffset = TimeSpan.FromHours(9);

    /// <summary>出力用のエンコーディング（設定 JarlEncoding。"utf-8" 以外は Shift_JIS）。</summary>
    public static Encoding GetEncoding(ContestSettings s) =>
        string.Equals(s.JarlEncoding, "utf-8", StringComparison.OrdinalIgnoreCase) ? new UTF8Encoding(false) : TextEncodingDetector.ShiftJis;

    // 識別タグ 1 行。value が空のとき always=false なら要素自体を出力しない。
    private static void OutTag(TextWriter w, string tag, string? value, bool always)
    {
        // Values are trimmed, so a whitespace-only value counts as empty and an optional tag is
        // skipped.
        string v = (value ?? string.Empty).Trim();
        if (v.Length == 0 && !always) return;
        w.Write($"<{tag}>{v}</{tag}>\r\n");
    }

    /// <summary>
    /// Splits on CR and LF, drops empty pieces, trims each piece and joins them with one space:
    /// "Tokyo\r\n  Chiyoda" becomes "Tokyo Chiyoda".
    /// </summary>
    private static string OneLine(string? s) =>
        string.Join(" ", (s ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim()));
}
