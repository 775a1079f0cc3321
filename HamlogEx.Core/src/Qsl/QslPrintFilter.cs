/*
 * Decides which QSOs get a printed QSL card by comparing base callsigns. Stations that
 * CallsignHelper.IsJapanese rejects always print. Other stations are dropped if they are on the
 * exclude list, or if a non-empty transfer list exists and they are not on it. The constructor
 * normalizes both lists once into case-insensitive sets, and Apply runs Check on each QSO to split
 * them into printed and skipped items with a reason. LoadList produces base callsigns ready to
 * pass back to the constructor.
 */
using System.Text;
using HamlogEx.Core.IO;
using HamlogEx.Core.Models;

namespace HamlogEx.Core.Qsl;

/// <summary>
/// 転送リスト方式: 「印刷するのは、ここにあるヤツだけだ」。
/// 判定は必ず原呼出基底で行う。
/// </summary>
public sealed class QslPrintFilter
{
    private readonly HashSet<string> _transfer;
    private readonly HashSet<string> _exclude;

    /// <param name="transferList">転送リスト(既に読み込んだ呼出のコレクション)。null は「リストなし=除外規則だけ」</param>
    /// <param name="excludeList">除外リスト</param>
    public QslPrintFilter(IEnumerable<string>? transferList, IEnumerable<string>? excludeList)
    {
        _transfer = ToSet(transferList);
        _exclude = ToSet(excludeList);
        // An empty but non-null list also counts as no transfer list, so an empty file turns the
        // transfer rule off instead of skipping every Japanese station.
        HasTransferList = transferList is not null && _transfer.Count > 0;
    }

    /// <summary>転送リストが有効か。false なら除外リストだけで判定する。</summary>
    public bool HasTransferList { get; }

    public int TransferCount => _transfer.Count;
    public int ExcludeCount => _exclude.Count;

    public (List<Qso> Print, List<QslSkipped> Skipped) Apply(IEnumerable<Qso> qsos)
    {
        var print = new List<Qso>();
        var skipped = new List<QslSkipped>();
        foreach (var q in qsos)
        {
            var reason = Check(q.Callsign);
            if (reason is null)
                print.Add(q);
            else
                skipped.Add(new QslSkipped(q, reason.Value));
        }

        return (print, skipped);
    }

    /// <summary>判定。印刷する場合は null。</summary>
    public QslSkipReason? Check(string? callsign)
    {
        string baseCallsign = CallsignHelper.GetBaseCallsign(callsign);
        // A callsign whose base form is empty is printed, not skipped.
        if (baseCallsign.Length == 0)
            return null;

        // 日本以外の局はリストの対象外(常に印刷)
        if (!CallsignHelper.IsJapanese(baseCallsign))
            return null;

        // Exclusion is checked first, so a callsign on both lists is reported as InExcludeList.
        if (_exclude.Contains(baseCallsign))
            return QslSkipReason.InExcludeList;

        if (HasTransferList && !_transfer.Contains(baseCallsign))
            return QslSkipReason.NotInTransferList;

        return null;
    }

    /// <summary>1 カラムに呼出を書いた単純なテキスト(.txt / .csv 先頭列)を読む。</summary>
    public static List<string> LoadList(string path)
    {
        Encoding enc = TextEncodingDetector.Detect(path, false);
        var list = new List<string>();
        foreach (string raw in File.ReadLines(path, enc))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
                continue;
            // Only the first field of each line is used, split on comma, tab, space or semicolon,
            // so extra CSV columns are ignored.
            string? first = line.Split(new[] { ',', '\t', ' ', ';' },
                StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (first is null)
                continue;
            // Quote, ◎ and * marks around the call are stripped before validation, and lines that
            // fail IsValid are dropped without notice.
            first = first.Trim('"', '◎', '*');
            if (CallsignHelper.IsValid(first))
                list.Add(CallsignHelper.GetBaseCallsign(first));
        }
        return list;
    }

    /// <summary>
    /// Uses the same base-callsign reduction as Check, so lookups ignore case, empty results are
    /// dropped and duplicates collapse.
    /// </summary>
    private static HashSet<string> ToSet(IEnumerable<string>? calls)
        => calls is null
            ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(
                calls.Select(CallsignHelper.GetBaseCallsign).Where(c => c.Length > 0),
                StringComparer.OrdinalIgnoreCase);
}
