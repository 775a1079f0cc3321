/*
 * Indexes past QSOs as tagged string keys in a worked set and a confirmed set, plus a per-callsign
 * contact count, then uses them to classify a callsign on a band and mode. Add writes four entity
 * keys and three callsign keys for each QSO, and Evaluate probes the same key shapes in priority
 * order. Every read and write of the three collections happens under one lock, so Add and the
 * query methods can run on different threads.
 */
using HamlogEx.Core.Models;

namespace HamlogEx.Core.Dx;

/// <summary>
/// Fast lookup that builds an in-memory index from past QSOs and determines whether the current callsign falls under "new", according to the target's perspective.
/// </summary>
public sealed class WorkedIndex
{
    // Keys are a type tag followed by "|"-joined parts;
    // callsigns are normalized to BaseCallsign.
    // Callsign="C|{cs}" / CallsignBand="CB|{cs}|{band}" / CallsignBandMode="CBM|{cs}|{band}|{MODE}" (the mode is stored per contact).
    // Entity="E|{pref}" / EntityBand="EB|{pref}|{band}" /
    // EntityMode="EM|{pref}|{category}" / EntityBandSlot="EBM|{pref}|{band}|{category}" (category = mode category).
    private readonly HashSet<string> _worked = new(StringComparer.Ordinal);
    /// <summary>
    /// Mark adds each key here only after adding it to _worked, so this set is always a subset of
    /// _worked.
    /// </summary>
    private readonly HashSet<string> _confirmed = new(StringComparer.Ordinal);
    /// <summary>
    /// Incremented once per added QSO with a non-empty base callsign, so adding the same QSO twice
    /// counts it twice.
    /// </summary>
    private readonly Dictionary<string, int> _callCounts = new(StringComparer.Ordinal);
    private readonly object _lock = new();

    public WorkedIndex(CtyDatabase? cty, ConfirmationPolicy policy)
    {
        Cty = cty;
        Policy = policy;
    }

    public CtyDatabase? Cty { get; }
    public ConfirmationPolicy Policy { get; }

    public static WorkedIndex Build(IEnumerable<Qso> qsos, CtyDatabase? cty, ConfirmationPolicy policy)
    {
        var idx = new WorkedIndex(cty, policy);
        foreach (var q in qsos) idx.Add(q);
        return idx;
    }

    public void Add(Qso q)
    {
        // The entity uses DxccPrefix as the source of truth; when it is empty, the cty prefix is used as a fallback.
        var ent = EntityKey(q);
        var cs = q.BaseCallsign;
        var band = q.Band;
        var cat = ModeCategory.Of(q.Mode);
        var mode = q.Mode;
        // Confirmation is judged once, at Add time, against the policy passed to the constructor.
        var confirmed = q.IsConfirmed(Policy);
        lock (_lock)
        {
            // The two groups are independent: a QSO with no resolvable entity still records its
            // callsign keys, and the reverse also holds.
            if (ent.Length > 0)
            {
                Mark("E|" + ent, confirmed);
                Mark("EB|" + ent + "|" + band, confirmed);
                Mark("EM|" + ent + "|" + cat, confirmed);
                Mark($"EBM|{ent}|{band}|{cat}", confirmed);
            }
            if (cs.Length > 0)
            {
                Mark("C|" + cs, confirmed);
                Mark("CB|" + cs + "|" + band, confirmed);
                Mark($"CBM|{cs}|{band}|{mode}", confirmed);
                _callCounts[cs] = _callCounts.GetValueOrDefault(cs) + 1;
            }
        }
    }

    private void Mark(string key, bool confirmed)
    {
        _worked.Add(key);
        if (confirmed) _confirmed.Add(key);
    }

    private string EntityKey(Qso q)
    {
        // An empty result, meaning no prefix, no cty database or no match, makes Add skip all
        // entity keys.
        if (!string.IsNullOrEmpty(q.DxccPrefix)) return q.DxccPrefix!;
        return Cty?.Lookup(q.Callsign, includeWae: false)?.Entity.PrimaryPrefix ?? string.Empty;
    }

    public DxEvaluation Evaluate(string callsign, string band, string mode)
    {
        var info = Cty?.Lookup(callsign, includeWae: false);
        var ent = info?.Entity.PrimaryPrefix ?? string.Empty;
        var cs = CallsignHelper.GetBaseCallsign(callsign);
        var cat = ModeCategory.Of(mode);
        band ??= string.Empty;
        lock (_lock)
        {
            // Checks run from broadest to narrowest, and the first missing key wins. For example,
            // if entity P was worked only on 20m and the query is 40m in the same mode, E|P exists
            // but EB|P|40m does not, so the status is NewBand and the later mode and slot checks
            // never run.
            bool isNew(string k) => !_worked.Contains(k);
            DxStatus status;
            // An exact match of callsign × band × mode = Dupe takes precedence.
            if (cs.Length > 0 && _worked.Contains($"CBM|{cs}|{band}|{mode?.ToUpperInvariant()}")) status = DxStatus.Dupe;
            else if (ent.Length > 0 && isNew("E|" + ent)) status = DxStatus.NewEntity;
            else if (ent.Length > 0 && band.Length > 0 && isNew("EB|" + ent + "|" + band)) status = DxStatus.NewBand;
            else if (ent.Length > 0 && cat.Length > 0 && isNew("EM|" + ent + "|" + cat)) status = DxStatus.NewMode;
            else if (ent.Length > 0 && band.Length > 0 && cat.Length > 0 && isNew($"EBM|{ent}|{band}|{cat}")) status = DxStatus.NewSlot;
            else if (cs.Length > 0 && isNew("C|" + cs)) status = ent.Length > 0 ? DxStatus.NewCallNewEntity : DxStatus.NewCallsign;
            else if (cs.Length > 0) status = DxStatus.WorkedBefore;
            else status = DxStatus.Unknown;
            // The confirmation flags are computed separately from the status. The count is 0 for
            // an empty base callsign, because Add never stores an empty key.
            return new DxEvaluation(
                status,
                info,
                WpxPrefix.Get(callsign),
                ent.Length > 0 && _confirmed.Contains("E|" + ent),
                ent.Length > 0 && _confirmed.Contains("EB|" + ent + "|" + band),
                cs.Length > 0 && _confirmed.Contains("C|" + cs),
                _callCounts.GetValueOrDefault(cs));
        }
    }

    /// <summary>
    /// The prefix is matched ordinally and as given, so it must match the stored DxccPrefix or cty
    /// primary prefix exactly.
    /// </summary>
    public (bool worked, bool confirmed) EntityStatus(string primaryPrefix)
    {
        lock (_lock) return (_worked.Contains("E|" + primaryPrefix), _confirmed.Contains("E|" + primaryPrefix));
    }

    public (bool worked, bool confirmed) EntityBandStatus(string primaryPrefix, string band)
    {
        lock (_lock) return (_worked.Contains("EB|" + primaryPrefix + "|" + band), _confirmed.Contains("EB|" + primaryPrefix + "|" + band));
    }
}
