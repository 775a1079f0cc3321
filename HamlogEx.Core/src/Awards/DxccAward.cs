using HamlogEx.Core.Dx;
using HamlogEx.Core.Models;

namespace HamlogEx.Core.Awards;

/// <summary>DXCC: the CTY.DAT entities, QSOs grouped by ENTITY PREFIX.</summary>
public sealed class DxccAward : IAwardDefinition
{
    private readonly CtyDatabase? _cty;

    public DxccAward(CtyDatabase? cty) => _cty = cty;

    public string Id => "dxcc";

    public string NameKey => "Award_Dxcc";

    public string? GetKey(Qso q)
    {
        // First: the DXCC prefix stored in the QSO when it was logged
        // (ADIF DXCC_PREFIX).
        if (!string.IsNullOrEmpty(q.DxccPrefix)) return q.DxccPrefix;
        // No stored prefix (outside QSO): resolve the call with cty.dat.
        var res = _cty?.Lookup(q.Callsign, false);
        // The primary prefix matches the keys in AllKeys, so the entity merges with its catalogue
        // entry.
        if (res is not null) return res.Entity.PrimaryPrefix;
        // Last resort: the QSO's DXCC field as a synthetic key.
        return q.Dxcc > 0 ? "#" + q.Dxcc : null;
    }

    /// <summary>
    /// Keys the database does not know, including "#" keys, are shown as they are.
    /// </summary>
    public string DescribeKey(string key) => _cty?.FindEntity(key)?.Name ?? key;

    /// <summary>
    /// Null when there is no database: then there is no total, and includeUnworked adds nothing.
    /// </summary>
    public IReadOnlyList<string>? AllKeys =>
        _cty?.DxccEntities.Select(e => e.PrimaryPrefix).ToList();
}
