/*
 * Turns ADIF input into Qso objects for the IQsoImporter interface. Import reads a file or byte
 * array, takes the encoding from the options or detects it, and hands the bytes to Adif.Parse.
 * Each parsed record then goes through ToQso, which returns null with a warning for records it
 * cannot use, and those records are counted as skipped. ParseText runs the same path on an already
 * decoded string re-encoded as UTF-8. ToQso maps standard ADIF fields plus the APP_HAMLOGEX
 * fields, with fallbacks between overlapping ones.
 */
using System.Globalization;
using HamlogEx.Core.Models;

namespace HamlogEx.Core.IO;

/// <summary>
/// Parser::Adif 相当。ADIF (nor_ham.adi / auto_log.adi 両系統) を解析し QSO に変換する。
/// Perl との差: Perl は ADIF を CP932 固定で、UTF-8 の ADIF は文字化けした。
/// 本実装はエンコーディングの指定があればそれに従い、なければ自動判定する。
/// </summary>
public sealed class AdifImporter : IQsoImporter
{
    public string Id => "adif";
    public string DisplayName => "ADIF";
    public IReadOnlyList<string> Extensions { get; } = [".adi", ".adif"];

    public ImportResult Import(string path, ImportOptions options, CancellationToken cancellationToken = default)
    {
        // The whole file is read into memory before parsing.
        byte[] bytes = File.ReadAllBytes(path);
        return Import(bytes, options, cancellationToken);
    }

    public ImportResult Import(byte[] bytes, ImportOptions options, CancellationToken cancellationToken = default)
    {
        // An explicit encoding in the options takes precedence over detection.
        var encoding = options.Encoding ?? TextEncodingDetector.Detect(bytes);
        var result = new ImportResult();
        var records = Adif.Parse(bytes, encoding);
        int recordNo = 0;
        foreach (var r in records)
        {
            // Cancellation is checked only between records; by this point Adif.Parse has already
            // run to completion.
            cancellationToken.ThrowIfCancellationRequested();
            // recordNo is 1-based and counts every parsed record, including skipped ones, so
            // warnings point at the record's position.
            recordNo++;
            var q = ToQso(r, recordNo, result.Warnings);
            if (q is null)
            {
                result.SkippedCount++;
                continue;
            }
            // The options' station callsign fills only records that have neither STATION_CALLSIGN
            // nor OPERATOR.
            if (string.IsNullOrEmpty(q.StationCallsign) && !string.IsNullOrEmpty(options.StationCallsign))
                q.StationCallsign = options.StationCallsign;
            result.Qsos.Add(q);
        }
        return result;
    }

    /// <summary>ADIF テキスト（EOH で始まっても可）から QSO リストを組み立てる。</summary>
    public static List<Qso> ParseText(string adif)
    {
        // 既にデコード済みの文字列を再びバイト化してパースする
        // （ファイルから取り込む場合は Import(byte[]) 経由にしてエンコーディング問題を避けること）
        var bytes = System.Text.Encoding.UTF8.GetBytes(adif.TrimStart());
        // Warnings from ToQso are collected but not returned, so invalid records are silently
        // dropped.
        var warnings = new List<ImportMessage>();
        var qsos = new List<Qso>();
        int n = 0;
        // The same UTF-8 encoding is used to encode and to decode, so the string's characters come
        // back unchanged.
        foreach (var r in Adif.Parse(bytes, System.Text.Encoding.UTF8))
        {
            var q = ToQso(r, ++n, warnings);
            if (q is not null) qsos.Add(q);
        }
        return qsos;
    }

    /// <summary>
    /// ADIF レコード 1 件を QSO に変換する。CALL が無いか QSO_DATE が不正なら null を返す。
    /// </summary>
    internal static Qso? ToQso(
        IReadOnlyDictionary<string, string> r,
        int recordNo,
        List<ImportMessage> warnings)
    {
        // Every lookup trims the value and gives an empty string, never null, for a missing field.
        string Get(string key) => r.TryGetValue(key, out string? v) ? v.Trim() : string.Empty;

        string call = Get("CALL");
        // Records without a non-blank CALL are rejected with a warning.
        if (string.IsNullOrWhiteSpace(call)) { warnings.Add(new ImportMessage(recordNo, "CALL is missing.")); return null; }

        string date = Get("QSO_DATE");
        // QSO_DATE must match yyyyMMdd exactly; anything else rejects the record.
        if (!DateTime.TryParseExact(date, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
        { warnings.Add(new ImportMessage(recordNo, "Invalid QSO_DATE: " + date)); return null; }

        // TIME_ON は HHmm または HHmmss（不正値は 00:00:00 扱い: Perl 互換）
        string time = Get("TIME_ON");
        // A missing TIME_ON means midnight with no warning.
        TimeSpan tod = TimeSpan.Zero;
        if (!string.IsNullOrEmpty(time))
        {
            // For example, "1234" gives 12:34:00 and "123456" gives 12:34:56. "2460" fails the
            // minute check and "12" is too short; both add a warning and stay at 00:00.
            if (time.Length >= 4
                && int.TryParse(time.AsSpan(0, 2), NumberStyles.None, CultureInfo.InvariantCulture, out int hh)
                && int.TryParse(time.AsSpan(2, 2), NumberStyles.None, CultureInfo.InvariantCulture, out int mm)
                && hh < 24 && mm < 60)
            {
                int ss = 0;
                // Bad seconds, as in "123499", fall back to 0 without a warning.
                if (time.Length >= 6 && int.TryParse(time.AsSpan(4, 2), NumberStyles.None, CultureInfo.InvariantCulture, out int sss) && sss < 60) ss = sss;
                tod = new TimeSpan(hh, mm, ss);
            }
            else
            {
                warnings.Add(new ImportMessage(recordNo, $"Invalid TIME_ON: {time} (00:00 is used)"));
            }
        }

        // The date plus time is tagged as UTC. Where two fields overlap, the first non-empty one
        // wins: APP_HAMLOGEX_CODE over APP_HAMLOG_CODE, and STATION_CALLSIGN over OPERATOR. Flags
        // are true only for Y, in any case. Because Get returns an empty string, SUBMODE is used
        // only when MODE names one of the parent modes.
        var q = new Qso
        {
            Callsign = call,
            StartUtc = DateTime.SpecifyKind(day + tod, DateTimeKind.Utc),
            RstSent = Get("RST_SENT"),
            RstReceived = Get("RST_RCVD"),
            Mode = Adif.FromAdifMode(Get("MODE"), Get("SUBMODE")),
            Code = FirstNonEmpty(Get("APP_HAMLOGEX_CODE"), Get("APP_HAMLOG_CODE")),
            GridLocator = Get("GRIDSQUARE"),
            Name = Get("NAME"),
            Qth = Get("QTH"),
            Remarks1 = Get("COMMENT"),
            Remarks2 = Get("NOTES"),
            StationCallsign = FirstNonEmpty(Get("STATION_CALLSIGN"), Get("OPERATOR")),
            TxPower = Get("TX_PWR"),
            Country = Get("COUNTRY"),
            DxccPrefix = Get("APP_HAMLOGEX_DXCC_PFX"),
            Continent = Get("CONT"),
            State = Get("STATE"),
            WpxPrefix = Get("PFX"),
            EqslSent = Get("EQSL_QSL_SENT")?.Equals("Y", StringComparison.OrdinalIgnoreCase) == true,
            EqslReceived = Get("EQSL_QSL_RCVD")?.Equals("Y", StringComparison.OrdinalIgnoreCase) == true,
            LotwSent = Get("LOTW_QSL_SENT")?.Equals("Y", StringComparison.OrdinalIgnoreCase) == true,
            LotwReceived = Get("LOTW_QSL_RCVD")?.Equals("Y", StringComparison.OrdinalIgnoreCase) == true,
            HqslSent = Get("APP_HAMLOGEX_HQSL_SENT")?.Equals("Y", StringComparison.OrdinalIgnoreCase) == true,
            HqslReceived = Get("APP_HAMLOGEX_HQSL_RCVD")?.Equals("Y", StringComparison.OrdinalIgnoreCase) == true,
            HqslSentDate = ParseAdifDate(Get("APP_HAMLOGEX_HQSL_SDATE")),
            HqslReceivedDate = ParseAdifDate(Get("APP_HAMLOGEX_HQSL_RDATE")),
            PotaRef = Get("POTA_REF"),
            SotaRef = Get("SOTA_REF"),
            WwffRef = Get("WWFF_REF"),
            Iota = Get("IOTA"),
            MyPotaRef = Get("MY_POTA_REF"),
            MySotaRef = Get("MY_SOTA_REF"),
            MyWwffRef = Get("MY_WWFF_REF"),
            ContestId = Get("CONTEST_ID"),
            SerialSent = Get("STX"),
            SerialReceived = Get("SRX"),
            ExchangeSent = Get("STX_STRING"),
            ExchangeReceived = Get("SRX_STRING"),
            ClublogSent = Get("CLUBLOG_QSO_UPLOAD_STATUS")?.Equals("Y", StringComparison.OrdinalIgnoreCase) == true,
            QrzSent = Get("QRZCOM_QSO_UPLOAD_STATUS")?.Equals("Y", StringComparison.OrdinalIgnoreCase) == true,
        };

        // SIG/SIG_INFO（ADIF 3.1 系の参照）is mapped to POTA_REF/WWFF_REF when those fields are empty.
        string sig = Get("SIG").ToUpperInvariant();
        string sigInfo = Get("SIG_INFO");
        if (sigInfo.Length > 0)
        {
            // SIG_INFO fills the POTA or WWFF reference only when the dedicated field is empty;
            // other SIG values are ignored.
            if (sig == "POTA" && q.PotaRef.Length == 0) q.PotaRef = sigInfo;
            else if (sig == "WWFF" && q.WwffRef.Length == 0) q.WwffRef = sigInfo;
        }

        // These numeric fields accept digits only; absent or malformed values leave the Qso's
        // defaults.
        if (int.TryParse(Get("DXCC"), NumberStyles.None, CultureInfo.InvariantCulture, out int dxcc)) q.Dxcc = dxcc;
        if (int.TryParse(Get("CQZ"), NumberStyles.None, CultureInfo.InvariantCulture, out int cqz)) q.CqZone = cqz;
        if (int.TryParse(Get("ITUZ"), NumberStyles.None, CultureInfo.InvariantCulture, out int ituz)) q.ItuZone = ituz;

        // band/frequency (FREQ: MHz per ADIF)
        string bandText = Get("BAND");
        // A recognised band takes BandPlan's spelling, and unknown non-empty text is kept
        // lowercased.
        var band = BandPlan.FindByName(bandText);
        if (band is not null) q.Band = band.Name;
        else if (bandText.Trim().Length > 0) q.Band = bandText.Trim().ToLowerInvariant();
        // FREQ is parsed in the invariant culture, as "7.025". Without it, a recognised band
        // supplies its nominal frequency; otherwise the frequency is left unset.
        if (decimal.TryParse(Get("FREQ"), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal freq)) q.FrequencyMHz = freq;
        else if (band is not null) q.FrequencyMHz = band.NominalMHz;

        // QSL settlement state: the APP_HAMLOGEX_QSLVIA field wins,
        // then Perl's "qsl_sent 'I' means NO" / QSL_SENT_VIA J/D/E/M mapping.
        char via = Get("APP_HAMLOGEX_QSLVIA") is { Length: > 0 } viaText ? viaText[0]
                 : Get("QSL_SENT")?.Equals("I", StringComparison.OrdinalIgnoreCase) == true ? 'N'
                 : Get("QSL_SENT_VIA")?.ToUpperInvariant() switch { "D" => 'D', "E" => 'E', "M" => 'M', _ => 'J' };
        q.Qsl = new QslInfo(
            via,
            Get("QSL_SENT")?.Equals("Y", StringComparison.OrdinalIgnoreCase) == true,
            Get("QSL_RCVD")?.Equals("Y", StringComparison.OrdinalIgnoreCase) == true,
            ParseAdifDate(Get("QSLSDATE")),
            ParseAdifDate(Get("QSLRDATE")));
        // Precise marks (APP_HAMLOGEX_QSL) override the approximate strict-field values
        if (r.TryGetValue("APP_HAMLOGEX_QSL", out string? qslStr) && qslStr.Trim().Length > 0)
        {
            // The raw value is padded to at least three characters before FromHamlogString reads
            // it; for example "J" becomes "J  ".
            var precise = QslInfo.FromHamlogString(qslStr.PadRight(3)); // fixed-width ADIF fields may be trimmed
            // The precise marks are taken only when the string agrees with the standard fields on
            // sent and received; otherwise the standard values stand.
            if (precise.Sent == q.Qsl.Sent && precise.Received == q.Qsl.Received)
                q.Qsl = q.Qsl with { SentMark = precise.SentMark, ReceivedMark = precise.ReceivedMark };
        }
        return q;
    }

    /// <summary>
    /// Returns the first argument that is neither null nor empty, or an empty string if none is.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values) => values.FirstOrDefault(v => !string.IsNullOrEmpty(v)) ?? string.Empty;

    /// <summary>
    /// Returns null for empty or malformed input; a parsed date has an unspecified DateTimeKind.
    /// </summary>
    private static DateTime? ParseAdifDate(string? s)
        => DateTime.TryParseExact(s, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
}
