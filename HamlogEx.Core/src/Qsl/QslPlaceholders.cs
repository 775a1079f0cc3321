/*
 * Expands HAMLOG-style {Name} or {Name:fmt} tokens in a template into values taken from a QSO and
 * a render context. Resolve runs the regex replacement and asks ValueOf for each token. A null
 * answer or a FormatException leaves the token text unchanged, so unknown names survive. ValueOf
 * first answers own-station names and the count, then rejects names not in Names, returns empty
 * text when there is no QSO, binds rig and antenna names through RigAntTable, and otherwise
 * formats QSO fields with the invariant culture.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using HamlogEx.Core.Lists;
using HamlogEx.Core.Models;

namespace HamlogEx.Core.Qsl;

/// <summary>HAMLOG 式プレースホルダの解決。未知名はそのまま残し、数式評価はしない。</summary>
public static partial class QslPlaceholders
{
    /// <summary>
    /// A token is a name of ASCII letters and digits in braces, optionally followed by a colon and
    /// a format that runs to the next closing brace; for example {Date:yyyyMMdd} gives name Date
    /// and fmt yyyyMMdd.
    /// </summary>
    [GeneratedRegex(@"\{(?<name>[A-Za-z0-9]+)(:(?<fmt>[^}]*))?\}")]
    private static partial Regex Token();

    /// <summary>名前一覧 (大文字小文字を区別しない)。</summary>
    public static readonly IReadOnlyList<string> Names = new[]
    {
        "Call","Date","Time","Zone","UtcDate","UtcTime","Band","Freq","Mode","His","My",
        "Name","Qth","Code","Grid","Rmks1","Rmks2","Via","QslMsg","QslShort","Country",
        "MyCall","MyQth","MyName","MyGrid","Count","Power","Station",
        "Rig","Pwr","Ant","AntH","RigRmks","RigLoc","RigEtc","UserList","UserInfo","QslQr",
        "Pota","Sota","Wwff","Iota","MyPota","MySota","MyWwff",
        "Contest","Stx","Srx","StxStr","SrxStr",
    };

    /// <summary>テンプレート中のプレースホルダ名を宣言順で洗い出す (設定画面の一覧表示用)。
    /// 解決できないものも返す。重複はそのまま列挙する。</summary>
    public static IEnumerable<string> FindNames(string template)
    {
        if (string.IsNullOrEmpty(template))
            yield break;
        foreach (Match m in Token().Matches(template))
            yield return m.Groups["name"].Value;
    }

    /// <summary>テンプレートを解決する。未知・解決不能は原文のまま。 ctx.ShowPlaceholders
    /// が true なら原文をそのまま返す。</summary>
    public static string Resolve(string template, Qso qso, QslRenderContext ctx, int count = 1)
    {
        if (string.IsNullOrEmpty(template)) return string.Empty;
        if (ctx.ShowPlaceholders) return template;
        return Token().Replace(template, m =>
        {
            var name = m.Groups["name"].Value;
            // Without a colon the format is null, so ValueOf uses its defaults; with a colon but
            // no text it stays an empty string.
            var fmt = m.Groups["fmt"].Success ? m.Groups["fmt"].Value : null;
            try
            {
                // A null result marks the name as unknown, so the original token text is kept.
                return ValueOf(name, fmt, qso, ctx, count) ?? m.Value;
            }
            catch (FormatException)
            {
                // 壊れた書式指定では出力を壊さず原文のまま残す。
                return m.Value;
            }
        });
    }

    public static string? ValueOf(string name, string? fmt, Qso? q, QslRenderContext ctx, int count = 1)
    {
        var inv = CultureInfo.InvariantCulture;
        // These names are checked before the Names list and the null-QSO test, so they resolve
        // even when q is null.
        switch (name.ToUpperInvariant())
        {
            // ---- 自局 ----
            case "MYCALL": return ctx.MyCallsign;
            case "MYQTH": return ctx.MyQth;
            case "MYNAME": return ctx.MyName;
            case "MYGRID": return ctx.MyGrid;
            case "ZONE": return ctx.ZoneName;
            case "COUNT": return count.ToString(inv);
        }

        // A name that is not in the list gives null, so Resolve leaves the token as written.
        if (!Names.Contains(name, StringComparer.OrdinalIgnoreCase))
            return null;
        // A known name that depends on the QSO becomes empty text when there is no QSO.
        if (q == null)
            return string.Empty;

        // rig プレースホルダは登録済み Rig/Ant とのバインド。
        switch (name.ToUpperInvariant())
        {
            case "RIG":
            case "PWR":
            case "ANT":
            case "ANTH":
            case "RIGRMKS":
            case "RIGLOC":
            case "RIGETC":
                // The bound entry may be null, and every field then falls back to empty text. PWR
                // is the exception: it uses the QSO's TxPower when the bound power is missing or
                // blank.
                var bound = RigAntTable.Resolve(ctx.RigAnt, q);
                return name.ToUpperInvariant() switch
                {
                    "RIG" => bound?.Rig ?? string.Empty,
                    "PWR" => string.IsNullOrWhiteSpace(bound?.Power) ? q.TxPower : bound!.Power,
                    "ANT" => bound?.Antenna ?? string.Empty,
                    "ANTH" => bound?.Height ?? string.Empty,
                    "RIGRMKS" => bound?.Remarks ?? string.Empty,
                    "RIGLOC" => bound?.Location ?? string.Empty,
                    _ => bound?.Etc ?? string.Empty,
                };
        }

        // Date and Time use the context's display time, while UtcDate and UtcTime format StartUtc
        // directly.
        var lt = ctx.ToDisplayTime(q.StartUtc);
        // UserList joins the distinct list names with commas. UserInfo joins the non-empty info
        // values with slashes, limited to one list when a format names it.
        return name.ToUpperInvariant() switch
        {
            // ---- 1 局 ----
            "CALL" => q.Callsign,
            "DATE" => lt.ToString(fmt ?? "yyyy/MM/dd", inv),
            "TIME" => lt.ToString(fmt ?? "HH:mm", inv),
            "UTCDATE" => q.StartUtc.ToString(fmt ?? "yyyy/MM/dd", inv),
            "UTCTIME" => q.StartUtc.ToString(fmt ?? "HH:mm", inv),
            "BAND" => q.Band,
            "FREQ" => BandPlan.ToHamlogFrequency(q.FrequencyMHz, q.Band),
            "MODE" => q.Mode,
            "HIS" => RstPart(q.RstSent, fmt),
            "MY" => RstPart(q.RstReceived, fmt),
            "NAME" => q.Name,
            "QTH" => q.Qth,
            "CODE" => q.Code,
            "GRID" => q.GridLocator,
            "RMKS1" => q.Remarks1,
            "RMKS2" => q.Remarks2,
            "VIA" => q.Qsl.Via.ToString().Trim(),
            "QSLMSG" => q.Qsl.Received || q.HqslReceived ? "TNX QSL" : "PSE QSL TNX",
            "QSLSHORT" => q.Qsl.Received || q.HqslReceived ? "TNX" : "PSE",
            "COUNTRY" => q.Country,
            "POTA" => q.PotaRef,
            "SOTA" => q.SotaRef,
            "WWFF" => q.WwffRef,
            "IOTA" => q.Iota,
            "MYPOTA" => q.MyPotaRef,
            "MYSOTA" => q.MySotaRef,
            "MYWWFF" => q.MyWwffRef,
            "CONTEST" => q.ContestId,
            "STX" => q.SerialSent,
            "SRX" => q.SerialReceived,
            "STXSTR" => q.ExchangeSent,
            "SRXSTR" => q.ExchangeReceived,
            "POWER" => q.TxPower,
            "STATION" => q.StationCallsign,
            "QSLQR" => QslQrData.FromQso(q, ctx.MyCallsign,
                string.IsNullOrWhiteSpace(fmt) ? null : fmt.Trim()).ToString(),
            // 相手局コールのリスト照合。
            "USERLIST" => string.Join(", ", ctx.UserLists.Find(q.Callsign)
                .Select(m => m.ListName).Distinct(StringComparer.OrdinalIgnoreCase)),
            "USERINFO" => string.Join(" / ", ctx.UserLists.Find(q.Callsign)
                .Where(m => string.IsNullOrEmpty(fmt) || m.ListName.Equals(fmt.Trim(),
                    StringComparison.OrdinalIgnoreCase))
                .Select(m => m.Info).Where(i => i.Length > 0)),
            _ => null,
        };
    }

    /// <summary>HIS/MY の書式指定: R=先頭・S=2 桁目・T=3 桁目 (無指定は全体)。</summary>
    private static string RstPart(string rst, string? fmt)
    {
        // Format letters are case-insensitive, and any other format or none returns the whole
        // report; for example "599" with fmt "s" gives index 1, which is "9".
        var idx = fmt?.ToUpperInvariant() switch { "R" => 0, "S" => 1, "T" => 2, _ => -1 };
        if (idx < 0) return rst;
        // A report too short for the requested digit gives empty text, e.g. "59" with T.
        return idx < rst.Length ? rst[idx].ToString() : string.Empty;
    }
}
