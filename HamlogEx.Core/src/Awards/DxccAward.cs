using HamlogEx.Core.Dx;
using HamlogEx.Core.Models;

namespace HamlogEx.Core.Awards;

/// <summary>DXCC: entidades del CTY.DAT, QSO agrupados por ENTITY PREFIX.</summary>
public sealed class DxccAward : IAwardDefinition
{
    private readonly CtyDatabase? _cty;

    public DxccAward(CtyDatabase? cty) => _cty = cty;

    public string Id => "dxcc";

    public string NameKey => "Award_Dxcc";

    public string? GetKey(Qso q)
    {
        // Prioridad: el prefijo DXCC grabado en el QSO en el momento del registro
        // (ADIF DXCC_PREFIX).
        if (!string.IsNullOrEmpty(q.DxccPrefix)) return q.DxccPrefix;
        // Sin prefijo grabado (QSO externo): resolver por indicativo con el cty.dat.
        var res = _cty?.Lookup(q.Callsign, false);
        if (res is not null) return res.Entity.PrimaryPrefix;
        // Último recurso: el campo DXCC del QSO como clave sintética.
        return q.Dxcc > 0 ? "#" + q.Dxcc : null;
    }

    public string DescribeKey(string key) => _cty?.FindEntity(key)?.Name ?? key;

    public IReadOnlyList<string>? AllKeys =>
        _cty?.DxccEntities.Select(e => e.PrimaryPrefix).ToList();
}
