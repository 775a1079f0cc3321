/*
 * Performs bulk find-and-replace on one text field of QSO records in stages. Validate checks the
 * options. Preview computes the new value for each QSO that passes the optional condition and
 * returns only the QSOs whose value actually changes. Apply writes the recorded After values back.
 * QsoFieldAccess pairs each QsoTextField with a getter and a setter, and Normalize pushes a value
 * through Set and Get on a fresh Qso, so a preview shows what storage would keep. Apply must
 * receive the field used for the preview, because a ReplaceChange does not record it.
 */
using System.Text.RegularExpressions;
using HamlogEx.Core.Models;
using HamlogEx.Core.Qsl;

namespace HamlogEx.Core.Maintenance;

/// <summary>置換で 1 件の QSO に起きる変更。</summary>
public sealed record ReplaceChange(Qso Qso, string Before, string After);

/// <summary>QSO のフィールド値を一括置換する。</summary>
public static class QsoReplacer
{
    /// <summary>
    /// Returns null when the options are usable. Otherwise it returns the key "EmptyFind" when a
    /// searching mode has no Find text, the regex parser's message, or the condition parser's
    /// message. Empty, SetAll, Append and Prepend accept an empty Find.
    /// </summary>
    public static string? Validate(ReplaceOptions o)
    {
        if (o.Match is ReplaceMatchMode.Contains or ReplaceMatchMode.Whole or ReplaceMatchMode.StartsWith
                or ReplaceMatchMode.EndsWith or ReplaceMatchMode.Regex
            && string.IsNullOrEmpty(o.Find))
            return "EmptyFind";

        // This regex is built only to catch syntax errors; Preview builds its own with the case
        // and culture options.
        if (o.Match == ReplaceMatchMode.Regex)
            try { _ = new Regex(o.Find, RegexOptions.None, TimeSpan.FromSeconds(1)); }
            catch (ArgumentException ex) { return ex.Message; }

        return QslCondition.TryParse(o.Condition, out _, out var conditionError)
            ? null
            : conditionError;
    }

    /// <summary>Apply せずに変更を見る(プレビュー用)。</summary>
    public static List<ReplaceChange> Preview(
        IEnumerable<Qso> qsos, ReplaceOptions o, QslRenderContext? context = null)
    {
        // Invalid options surface as an ArgumentException that carries the Validate message.
        if (Validate(o) is { } error)
            throw new ArgumentException(error);

        // When Parse returns null, every QSO is considered.
        var condition = QslCondition.Parse(o.Condition);
        var ctx = context ?? new QslRenderContext();
        var comparison = o.CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        // The one-second timeout applies to each Replace call, and RegexReplace turns an overrun
        // into an ArgumentException.
        var regex = o.Match == ReplaceMatchMode.Regex
            ? new Regex(o.Find, (o.CaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase) | RegexOptions.CultureInvariant,
                TimeSpan.FromSeconds(1))
            : null;

        var changes = new List<ReplaceChange>();
        foreach (var q in qsos)
        {
            if (condition is not null && !condition.Evaluate(q, ctx))
                continue;

            // Whole compares trimmed values but replaces the entire field, so " abc " with Find
            // "abc" becomes the Replacement. StartsWith and EndsWith swap only the matched prefix
            // or suffix: "abcde" with Find "ab" and Replacement "X" gives "Xcde". Empty also fires
            // on whitespace-only values.
            var before = QsoFieldAccess.Get(q, o.Field);
            var replaced = o.Match switch
            {
                ReplaceMatchMode.Contains => before.Replace(o.Find, o.Replacement, comparison),
                ReplaceMatchMode.Whole => string.Equals(before.Trim(), o.Find.Trim(), comparison)
                    ? o.Replacement : before,
                ReplaceMatchMode.StartsWith => before.StartsWith(o.Find, comparison)
                    ? o.Replacement + before[o.Find.Length..] : before,
                ReplaceMatchMode.EndsWith => before.EndsWith(o.Find, comparison)
                    ? before[..^o.Find.Length] + o.Replacement : before,
                ReplaceMatchMode.Regex => RegexReplace(regex!, before, o.Replacement),
                ReplaceMatchMode.Empty => before.Trim().Length == 0 ? o.Replacement : before,
                ReplaceMatchMode.SetAll => o.Replacement,
                ReplaceMatchMode.Append => before + o.Replacement,
                ReplaceMatchMode.Prepend => o.Replacement + before,
                _ => before,
            };

            // The replaced text passes through the field's setter rules before the comparison, so
            // a change the field would discard is not listed. Set trims Band, so appending a space
            // to Band "14" normalizes back to "14" and yields no change.
            var after = QsoFieldAccess.Normalize(o.Field, replaced);
            if (after != before)
                changes.Add(new ReplaceChange(q, before, after));
        }
        return changes;
    }

    /// <summary>正規表現のタイムアウトを ArgumentException に変える。</summary>
    private static string RegexReplace(Regex regex, string input, string replacement)
    {
        // A timeout fails the whole Preview call rather than skipping one record.
        try { return regex.Replace(input, replacement); }
        catch (RegexMatchTimeoutException ex) { throw new ArgumentException(ex.Message, ex); }
    }

    /// <summary>
    /// Changes are written in sequence order; if the same QSO appears twice, the later change wins.
    /// </summary>
    public static void Apply(IEnumerable<ReplaceChange> changes, QsoTextField field)
    {
        foreach (var change in changes)
            QsoFieldAccess.Set(change.Qso, field, change.After);
    }
}

/// <summary>置換で読み書きする表示フィールド。読みと書きが必ず対になる。</summary>
public static class QsoFieldAccess
{
    public static IReadOnlyList<QsoTextField> All { get; } = Enum.GetValues<QsoTextField>();

    /// <summary>
    /// Unmapped fields read as empty. QslVia reads as empty when the stored character is NUL or a
    /// space, and QslText drops trailing spaces from the Hamlog string.
    /// </summary>
    public static string Get(Qso q, QsoTextField field) => field switch
    {
        QsoTextField.Callsign => q.Callsign,
        QsoTextField.Name => q.Name,
        QsoTextField.Qth => q.Qth,
        QsoTextField.Code => q.Code,
        QsoTextField.GridLocator => q.GridLocator,
        QsoTextField.Remarks1 => q.Remarks1,
        QsoTextField.Remarks2 => q.Remarks2,
        QsoTextField.Mode => q.Mode,
        QsoTextField.Band => q.Band,
        QsoTextField.RstSent => q.RstSent,
        QsoTextField.RstReceived => q.RstReceived,
        QsoTextField.StationCallsign => q.StationCallsign,
        QsoTextField.TxPower => q.TxPower,
        QsoTextField.Country => q.Country,
        QsoTextField.State => q.State,
        QsoTextField.QslVia => q.Qsl.Via is '\0' or ' ' ? string.Empty : q.Qsl.Via.ToString(),
        QsoTextField.QslText => q.Qsl.ToHamlogString().TrimEnd(),
        QsoTextField.PotaRef => q.PotaRef,
        QsoTextField.SotaRef => q.SotaRef,
        QsoTextField.WwffRef => q.WwffRef,
        QsoTextField.Iota => q.Iota,
        QsoTextField.MyPotaRef => q.MyPotaRef,
        QsoTextField.MySotaRef => q.MySotaRef,
        QsoTextField.MyWwffRef => q.MyWwffRef,
        QsoTextField.ContestId => q.ContestId,
        _ => string.Empty,
    };

    /// <summary>値を設定する。null は空文字として扱う。</summary>
    public static void Set(Qso q, QsoTextField field, string value)
    {
        value ??= string.Empty;
        switch (field)
        {
            case QsoTextField.Callsign: q.Callsign = value; break;
            case QsoTextField.Name: q.Name = value; break;
            case QsoTextField.Qth: q.Qth = value; break;
            case QsoTextField.Code: q.Code = value; break;
            case QsoTextField.GridLocator: q.GridLocator = value; break;
            case QsoTextField.Remarks1: q.Remarks1 = value; break;
            case QsoTextField.Remarks2: q.Remarks2 = value; break;
            case QsoTextField.Mode: q.Mode = value; break;
            // Band, both RST fields and TxPower are trimmed on write; the other text fields are
            // stored exactly as given.
            case QsoTextField.Band: q.Band = value.Trim(); break;
            case QsoTextField.RstSent: q.RstSent = value.Trim(); break;
            case QsoTextField.RstReceived: q.RstReceived = value.Trim(); break;
            case QsoTextField.StationCallsign: q.StationCallsign = value; break;
            case QsoTextField.TxPower: q.TxPower = value.Trim(); break;
            case QsoTextField.Country: q.Country = value; break;
            case QsoTextField.State: q.State = value; break;
            case QsoTextField.QslVia:
                // Only the first non-blank character is kept, uppercased, so " jx" stores 'J'. An
                // empty value stores a space, which Get reads back as empty.
                var via = value.Trim();
                q.Qsl = q.Qsl with { Via = via.Length == 0 ? ' ' : char.ToUpperInvariant(via[0]) };
                break;
            case QsoTextField.PotaRef: q.PotaRef = value; break;
            case QsoTextField.SotaRef: q.SotaRef = value; break;
            case QsoTextField.WwffRef: q.WwffRef = value; break;
            case QsoTextField.Iota: q.Iota = value; break;
            case QsoTextField.MyPotaRef: q.MyPotaRef = value; break;
            case QsoTextField.MySotaRef: q.MySotaRef = value; break;
            case QsoTextField.MyWwffRef: q.MyWwffRef = value; break;
            case QsoTextField.ContestId: q.ContestId = value; break;
            case QsoTextField.QslText:
                // At most the first three characters reach WithHamlogString, so "ABCDE" passes
                // "ABC".
                q.Qsl = q.Qsl.WithHamlogString(value.Length > 3 ? value[..3] : value);
                break;
        }
    }

    /// <summary>Set と Get を往復させて正規化した値を返す。</summary>
    public static string Normalize(QsoTextField field, string value)
    {
        // A throwaway Qso keeps the probe away from real records; the value returned is how the
        // field reads after Set.
        var probe = new Qso();
        Set(probe, field, value);
        return Get(probe, field);
    }
}
