/*
 * Fills a QSO's derived fields from its callsign. The WPX prefix is set first, then a DXCC-only
 * lookup in the database supplies the prefix, country, entity number, continent and zones. A field
 * is written only when it is empty or zero, or when overwrite is set, and only a real change in
 * value sets the result to true.
 */
using HamlogEx.Core.Models;

namespace HamlogEx.Core.Dx;

public static class QsoEnricher
{
    /// <summary>
    /// Fills WPX prefix and DXCC/country/continent/zones from cty.dat, only for
    /// fields that are currently empty/zero unless <paramref name="overwrite"/> is set.
    /// Returns true when anything was modified.
    /// </summary>
    public static bool Enrich(Qso q, CtyDatabase? cty, bool overwrite = false)
    {
        bool changed = false;
        if (overwrite || string.IsNullOrEmpty(q.WpxPrefix))
        {
            var wpx = WpxPrefix.Get(q.Callsign);
            if (wpx != q.WpxPrefix) { q.WpxPrefix = wpx; changed = true; }
        }
        // The WPX prefix does not need the database, so it is still applied when none is loaded.
        if (cty is null) return changed;

        var hit = cty.Lookup(q.Callsign);
        if (hit is null) return changed;
        if ((overwrite || string.IsNullOrEmpty(q.DxccPrefix)) && q.DxccPrefix != hit.Entity.PrimaryPrefix) { q.DxccPrefix = hit.Entity.PrimaryPrefix; changed = true; }
        if ((overwrite || string.IsNullOrEmpty(q.Country)) && q.Country != hit.Entity.Name) { q.Country = hit.Entity.Name; changed = true; }
        // The entity number must be positive because entities parsed from the .dat format carry 0;
        // this keeps a known number from being replaced by 0.
        if ((overwrite || q.Dxcc == 0) && hit.Entity.Dxcc > 0 && q.Dxcc != hit.Entity.Dxcc) { q.Dxcc = hit.Entity.Dxcc; changed = true; }
        // Continent and zones come from the lookup result, which prefers per-alias overrides over
        // the entity's defaults.
        if ((overwrite || string.IsNullOrEmpty(q.Continent)) && q.Continent != hit.Continent) { q.Continent = hit.Continent; changed = true; }
        if ((overwrite || q.CqZone == 0) && q.CqZone != hit.CqZone) { q.CqZone = hit.CqZone; changed = true; }
        if ((overwrite || q.ItuZone == 0) && q.ItuZone != hit.ItuZone) { q.ItuZone = hit.ItuZone; changed = true; }
        return changed;
    }
}
