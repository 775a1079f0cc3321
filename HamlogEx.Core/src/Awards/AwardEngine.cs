using HamlogEx.Core.Models;

namespace HamlogEx.Core.Awards;

/// <summary>Qué QSO de satélite incluir en un recuento de premio.</summary>
public enum AwardSatelliteFilter { Include, Exclude, Only }

/// <summary>
/// Opciones de recuento para el premio: un subconjunto del log (modo, banda, satélite,
/// estación, rango de fechas) y si se excluyen las entidades marcadas a mano como
/// borradas. El filtro por estación compara el indicativo base del campo STATION_CALLSIGN.
/// </summary>
public sealed class AwardOptions
{
    public string ModeCategory { get; set; } = string.Empty; // PHONE/CW/DIGI
    public string Mode { get; set; } = string.Empty;         // SSB|CW|FT8|…
    public string Band { get; set; } = string.Empty;         // 2m|20m|…
    public AwardSatelliteFilter Satellite { get; set; } = AwardSatelliteFilter.Include;
    public string StationCallsign { get; set; } = string.Empty; // indicativo base de la estación actual
    public DateTime? FromUtc { get; set; }
    public DateTime? ToUtc { get; set; }
    public bool ExcludeDeleted { get; set; }
    /// <summary>Cómo desglosar los modos: CATEGORÍA (CW/PHONE/DIGI) o modo tal cual (FT8, FM, CW…).</summary>
    public AwardModeGrouping ModeGrouping { get; set; } = AwardModeGrouping.Category;

    /// <summary>Sin filtros (el caso por defecto: no hace falta acotar nada).</summary>
    public bool IsDefault => ModeCategory.Length == 0 && Mode.Length == 0 && Band.Length == 0
        && FromUtc is null && ToUtc is null && Satellite == AwardSatelliteFilter.Include
        && StationCallsign.Length == 0 && !ExcludeDeleted;

    public static bool IsSatellite(Qso q) => q.Band.Contains('/') || q.Mode.Equals("SAT", StringComparison.OrdinalIgnoreCase);

    private static HashSet<string> Set(string list)
        => list.Split(['|', ',', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>Aplica el filtro a una secuencia (perezoso).</summary>
    public IEnumerable<Qso> Apply(IEnumerable<Qso> qsos)
    {
        var modes = Set(Mode);
        var bands = Set(Band);
        var station = CallsignHelper.GetBaseCallsign(StationCallsign);
        foreach (var q in qsos)
        {
            if (ModeCategory.Length > 0 && !string.Equals(Dx.ModeCategory.Of(q.Mode), ModeCategory, StringComparison.OrdinalIgnoreCase)) continue;
            if (modes.Count > 0 && !modes.Contains(q.Mode)) continue;
            if (bands.Count > 0 && !bands.Contains(q.Band)) continue;
            if (FromUtc is { } from && q.StartUtc < from) continue;
            if (ToUtc is { } to && q.StartUtc >= to) continue;
            var sat = IsSatellite(q);
            if (Satellite == AwardSatelliteFilter.Exclude && sat) continue;
            if (Satellite == AwardSatelliteFilter.Only && !sat) continue;
            if (station.Length > 0 && !string.Equals(CallsignHelper.GetBaseCallsign(q.StationCallsign), station, StringComparison.OrdinalIgnoreCase)) continue;
            yield return q;
        }
    }
}

/// <summary>Resultado de una entidad del premio: estado global y marcas por banda y modo ('W' trabajado, 'C' confirmado).</summary>
public sealed class AwardEntityResult
{
    public required string Key { get; init; }
    /// <summary>Descripción de la entidad (p. ej. el nombre del país en el DXCC).</summary>
    public required string Name { get; init; }
    public int QsoCount { get; set; }
    public bool Worked => QsoCount > 0;
    public bool Confirmed { get; set; }
    public DateTime? FirstWorkedUtc { get; set; }
    public DateTime? FirstConfirmedUtc { get; set; }
    /// <summary>El QSO con el que se confirmó (el más antiguo confirmado).</summary>
    public Qso? ConfirmingQso { get; set; }

    /// <summary>Banda → marca ('W'/'C'); solo de las bandas en que se operó esta entidad.</summary>
    public Dictionary<string, char> Bands { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Modo/categoría → marca ('W'/'C').</summary>
    public Dictionary<string, char> Modes { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Estado global en el premio: 'C' (confirmado) o 'W' (trabajado), o "" si no trabajado.</summary>
    public string StatusText => Confirmed ? "C" : Worked ? "W" : string.Empty;
}

/// <summary>Resultado de un recuento de premio: entidades ordenadas + orden canónico de bandas y modos.</summary>
public sealed class AwardResult
{
    public required IAwardDefinition Award { get; init; }
    public required IReadOnlyList<AwardEntityResult> Entities { get; init; }
    /// <summary>Bandas que aparecen en el log (orden BandPlan).</summary>
    public required IReadOnlyList<string> Bands { get; init; }
    /// <summary>Columnas de modo a mostrar (por defecto CW/PHONE/DIGI).</summary>
    public IReadOnlyList<string> ModeColumns { get; init; } = ["CW", "PHONE", "DIGI"];
    public int QsoCount { get; init; } // QSO dentro del filtro que aportaron alguna entidad del premio
    public int Worked => Entities.Count(e => e.Worked);
    public int Confirmed => Entities.Count(e => e.Confirmed);
    /// <summary>Total del premio si se conocen todas sus entidades; <c>null</c> = sin objetivo.</summary>
    public int? Total => Award.AllKeys?.Count;

    /// <summary>Totales por banda (trabajados, confirmados).</summary>
    public IEnumerable<(string Band, int Worked, int Confirmed)> BandTotals
        => Bands.Select(b => (b,
            Entities.Count(e => e.Bands.TryGetValue(b, out var m) && m != 0),
            Entities.Count(e => e.Bands.TryGetValue(b, out var m) && m == 'C')));
}

/// <summary>
/// Añade a las entidades los QSO que cabrían en ellas y un estado
/// por entidad "trabajado/confirmado" y marca por banda y modo (W/C). La
/// aritmética de confirmación la hace <see cref="Qso.IsConfirmed"/> según la
/// política activa, de modo que WAS/DXCC funcionan igual con QSL, LoTW o eQSL.
/// </summary>
public static class AwardEngine
{
    /// <summary>
    /// Recuenta el premio. <paramref name="options"/> acota a un subconjunto del log
    /// (modo/banda/satélite/estación/fechas) y/o excluye las entidades marcadas como borradas.
    /// <see cref="AwardResult.QsoCount"/> cuenta los QSO del <i>subconjunto</i>, antes de
    /// unir con el catálogo completo del premio.
    /// </summary>
    public static AwardResult Compute(IAwardDefinition award, IEnumerable<Qso> qsos,
        ConfirmationPolicy policy, bool includeUnworked = false, AwardOptions? options = null)
    {
        options ??= new();
        var entities = new Dictionary<string, AwardEntityResult>(StringComparer.OrdinalIgnoreCase);
        var seenBands = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenModes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var counted = 0;

        foreach (var q in options.Apply(qsos))
        {
            bool isCounted = false;
            foreach (var k in award.GetKeys(q))
            {
                if (string.IsNullOrEmpty(k)) continue;
                if (options.ExcludeDeleted && award.IsDeleted(k)) continue; // excluido a mano

                if (!isCounted) { counted++; isCounted = true; }
                if (!entities.TryGetValue(k, out var res))
                {
                    res = new AwardEntityResult { Key = k, Name = award.DescribeKey(k) };
                    entities[k] = res;
                }

                var confirmed = q.IsConfirmed(policy);
                res.QsoCount++;
                if (res.FirstWorkedUtc is null || q.StartUtc < res.FirstWorkedUtc)
                    res.FirstWorkedUtc = q.StartUtc;
                if (confirmed)
                {
                    res.Confirmed = true;
                    if (res.FirstConfirmedUtc is null || q.StartUtc < res.FirstConfirmedUtc)
                    {
                        res.FirstConfirmedUtc = q.StartUtc;
                        res.ConfirmingQso = q;
                    }
                }

                if (!string.IsNullOrEmpty(q.Band))
                {
                    seenBands.Add(q.Band);
                    Upgrade(res.Bands, q.Band, confirmed);
                }
                var m = options.ModeGrouping == AwardModeGrouping.Mode ? q.Mode : Dx.ModeCategory.Of(q.Mode);
                if (m.Length > 0)
                {
                    seenModes.Add(m);
                    Upgrade(res.Modes, m, confirmed);
                }
            }
        }
        if (includeUnworked && award.AllKeys is { } all)
            foreach (var k in all)
                if (!entities.ContainsKey(k))
                    entities[k] = new AwardEntityResult { Key = k, Name = award.DescribeKey(k) };

        var bandOrder = BandPlan.BandNames.ToList();
        string[] categories = ["CW", "PHONE", "DIGI"];
        return new AwardResult
        {
            Award = award,
            Entities = entities.Values
                .OrderBy(e => e.Key, KeyComparer.Instance)
                .ToList(),
            Bands = seenBands
                .OrderBy(b => { var i = bandOrder.IndexOf(b); return i < 0 ? int.MaxValue : i; })
                .ThenBy(b => b, StringComparer.OrdinalIgnoreCase)
                .ToList(),
            // Por categoría (CW/PHONE/DIGI) o por modo individual, ordenado por su categoría y luego por nombre.
            ModeColumns = options.ModeGrouping == AwardModeGrouping.Mode
                ? seenModes.OrderBy(m => Array.IndexOf(categories, Dx.ModeCategory.Of(m))).ThenBy(m => m, StringComparer.OrdinalIgnoreCase).ToList()
                : categories,
            QsoCount = counted,
        };
    }

    private static void Upgrade(Dictionary<string, char> map, string key, bool confirmed)
    {
        if (confirmed) map[key] = 'C';
        else if (!map.ContainsKey(key)) map[key] = 'W';
    }

    private sealed class KeyComparer : IComparer<string>
    {
        public static readonly KeyComparer Instance = new();
        public int Compare(string? x, string? y)
        {
            x ??= string.Empty; y ??= string.Empty;
            // Numéricas por valor; alfanuméricas por texto.
            bool xn = x.Length > 0 && x.All(char.IsAsciiDigit);
            bool yn = y.Length > 0 && y.All(char.IsAsciiDigit);
            if (xn && yn)
            {
                var a = x.TrimStart('0'); var b = y.TrimStart('0');   // ignora ceros a la izquierda
                var c = a.Length.CompareTo(b.Length); if (c == 0) c = string.CompareOrdinal(a, b);
                return c != 0 ? c : x.Length.CompareTo(y.Length);
            }
            if (xn != yn) return xn ? -1 : 1;
            return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
        }
    }
}
