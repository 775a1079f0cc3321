/*
 * Drives a DX lookup view. A query is resolved against the loaded country file to one entity, and
 * the view then fills detail text, worked/confirmed status, per-band rows and matching logged
 * QSOs. Separately, a sorted list of every DXCC entity with its worked/confirmed mark is built
 * once in the constructor. That list is copied into the visible collection whenever the entity
 * search text or the unworked-only flag changes. A lookup runs from the search command, and from
 * the constructor when a non-empty initial query is given.
 */
using System.Collections.ObjectModel;
using HamlogEx.App.Localization;
using HamlogEx.App.Mvvm;
using HamlogEx.App.Services;
using HamlogEx.Core.Data;
using HamlogEx.Core.Dx;
using HamlogEx.Core.Models;

namespace HamlogEx.App.ViewModels;

public sealed class DxInfoViewModel : ObservableObject
{
    private readonly AppServices _services;
    private readonly LogDatabase _db;

    public ObservableCollection<BandStatusRow> BandStatus { get; } = new();
    public ObservableCollection<Qso> Qsos { get; } = new();

    public ObservableCollection<EntityRow> Entities { get; } = new();

    public string EntitySummary { get; private set; } = string.Empty;

    public DxInfoViewModel(AppServices services, LogDatabase db, string initialQuery, QsoEntryViewModel? entry = null)
    {
        _services = services;
        _db = db;
        Entry = entry;
        SearchCommand = new RelayCommand(Search);
        // A null initial query becomes empty. The value is written straight to the field, so it
        // skips the trimming that the Query setter does.
        _query = initialQuery ?? string.Empty;
        if (_query.Length > 0)
        {
            Search();
        }

        // The entity list is built whatever the query is. Without a country file it stays empty.
        RefreshEntities();
    }

    private static LocalizationManager L => LocalizationManager.Instance;

    public RelayCommand SearchCommand { get; }

    private string _query = string.Empty;
    public string Query
    {
        get => _query;
        // Surrounding blanks are removed and null becomes empty, so Search can test the length
        // directly.
        set => SetProperty(ref _query, (value ?? string.Empty).Trim());
    }

    private string _entityText = string.Empty;
    public string EntityText
    {
        get => _entityText;
        private set => SetProperty(ref _entityText, value);
    }

    private string _detailText = string.Empty;
    public string DetailText
    {
        get => _detailText;
        private set => SetProperty(ref _detailText, value);
    }

    private string _statusText = string.Empty;
    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public bool HasCty => _services.Cty is not null;

    public string CtySource
    {
        get
        {
            var path = _services.CtyPath;
            // When no path is known, the not-found message is shown. Otherwise the entity count
            // falls back to 0 if no country file is loaded.
            return path is null
                ? L["Msg_CtyNotFound"]
                : L.Format("Dx_CtySource", path, _services.Cty?.DxccEntities.Count() ?? 0);
        }
    }

    private void Search()
    {
        // Every output is cleared first, so an empty query, a missing country file or a failed
        // match leaves no stale results.
        BandStatus.Clear();
        Qsos.Clear();
        EntityText = DetailText = StatusText = string.Empty;
        var cty = _services.Cty;
        if (Query.Length == 0)
        {
            return;
        }

        if (cty is null)
        {
            StatusText = L["Msg_CtyNotFound"];
            return;
        }

        // The entity is matched in order: an exact entity match, then a callsign/prefix lookup
        // without WAE, then the first entity whose name contains the query.
        var q = Query.ToUpperInvariant();
        var entity = cty.FindEntity(q);
        DxLookupResult? lookup = null;
        var callsignLike = false;
        if (entity is null)
        {
            lookup = cty.Lookup(q, includeWae: false);
            entity = lookup?.Entity;
            // This is true only when the lookup succeeded and the query is a valid callsign. It
            // turns on WPX, the per-call evaluation and the callsign history instead of the entity
            // QSO list.
            callsignLike = lookup is not null && CallsignHelper.IsValid(q);
        }

        entity ??= cty.DxccEntities.FirstOrDefault(e => e.Name.Contains(Query, StringComparison.OrdinalIgnoreCase));
        if (entity is null)
        {
            StatusText = L["Dx_NotFound"];
            return;
        }

        // When a lookup result exists, its zones and coordinates override the entity defaults. On
        // a direct entity match the lookup is null.
        var cqzone = lookup?.CqZone ?? entity.CqZone;
        var ituzone = lookup?.ItuZone ?? entity.ItuZone;
        var lat = lookup?.Latitude ?? entity.Latitude;
        var lon = lookup?.Longitude ?? entity.Longitude;

        EntityText = $"{entity.Name}  ({entity.PrimaryPrefix})";
        // Local time is UTC plus the entity offset in hours. For example, offset 5.5 at 12:00 UTC
        // gives 17:30 shown as "(UTC+5.5)". Negative offsets print their own minus sign.
        var localTime = DateTime.UtcNow.AddHours(entity.UtcOffset);

        DetailText = $"{L["Dx_Continent"]}: {lookup?.Continent ?? entity.Continent}   "
                   + $"CQ: {cqzone}   ITU: {ituzone}   "
                   + $"{L["Dx_LatLon"]}: {lat:0.00}, {lon:0.00}   "
                   + $"{L["Dx_LocalTime"]}: {localTime:HH:mm} (UTC{(entity.UtcOffset >= 0 ? "+" : "")}{entity.UtcOffset.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)})";

        if (entity.Dxcc > 0)
        {
            DetailText += $"   DXCC #{entity.Dxcc}";
        }

        if (callsignLike)
        {
            DetailText += "   WPX: " + WpxPrefix.Get(q);
        }

        // Distance and bearing are added only when the configured own grid parses to a position.
        if (Maidenhead.TryToLatLon(_services.Settings.Dx.MyGrid, out var myLat, out var myLon))
        {
            var km = Maidenhead.DistanceKm(myLat, myLon, lat, lon);
            DetailText += $"   {CtyFiles.FormatDistance(km)}  {Maidenhead.BearingDeg(myLat, myLon, lat, lon):0}°";
        }

        var index = _services.WorkedIndex;
        if (index is not null)
        {
            var (worked, confirmed) = index.EntityStatus(entity.PrimaryPrefix);
            // Confirmed takes precedence over worked. Neither means a new entity.
            StatusText = confirmed ? L["Dx_EntityConfirmed"] : worked ? L["Dx_EntityWorked"] : L["DxStatus_NewEntity"];
            if (callsignLike)
            {
                var eval = index.Evaluate(q, Entry?.BandText, Entry?.Mode);
                // The resource key is built from the evaluation status name.
                StatusText += "  /  " + L["DxStatus_" + eval.Status];
            }

            // Rows follow band plan order, minus the listed bands. Each row is marked C
            // (confirmed), W (worked) or "-".
            foreach (var band in BandPlan.BandNames.Where(b => b is not ("2190m" or "1.25m" or "630m" or "33cm"
                or "8m" or "4m" or "9cm" or "3cm" or "6mm" or "4mm" or "1.25cm")))
            {
                var (bandWorked, bandConfirmed) = index.EntityBandStatus(entity.PrimaryPrefix, band);
                BandStatus.Add(new BandStatusRow(band, bandConfirmed ? "C" : bandWorked ? "W" : "-"));
            }
        }

        // A callsign query takes up to 200 history QSOs for that call. Otherwise up to 500 QSOs
        // are filtered by the entity's primary prefix.
        var qsos = callsignLike
            ? _db.Qsos.FindHistory(q, 200)
            : _db.Qsos.Query(new QsoFilter { DxccPrefix = entity.PrimaryPrefix, Limit = 500 });
        foreach (var qso in qsos)
        {
            Qsos.Add(qso);
        }
    }

    public QsoEntryViewModel? Entry { get; }

    private string _entitySearch = string.Empty;
    public string EntitySearch
    {
        get => _entitySearch;
        set { if (SetProperty(ref _entitySearch, value ?? string.Empty)) FilterEntities(); }
    }

    private bool _unworkedOnly;
    public bool UnworkedOnly
    {
        get => _unworkedOnly;
        set { if (SetProperty(ref _unworkedOnly, value)) FilterEntities(); }
    }

    /// <summary>
    /// This stays null until RefreshEntities runs with a country file. FilterEntities then does
    /// nothing.
    /// </summary>
    private List<EntityRow>? _allEntities;

    private void RefreshEntities()
    {
        var cty = _services.Cty;
        var index = _services.WorkedIndex;
        if (cty is null)
        {
            return;
        }

        // Entities are sorted ordinally by primary prefix, with status "C", "W" or empty. Without
        // a worked index, every status is empty.
        _allEntities = cty.DxccEntities
            .OrderBy(e => e.PrimaryPrefix, StringComparer.Ordinal)
            .Select(e =>
            {
                var (worked, confirmed) = index?.EntityStatus(e.PrimaryPrefix) ?? (false, false);
                return new EntityRow(e.PrimaryPrefix, e.Name, e.Continent, e.CqZone, e.ItuZone,
                    confirmed ? "C" : worked ? "W" : string.Empty, e.Dxcc);
            })
            .ToList();
        // Worked counts any non-empty status, so confirmed entities are included. It is followed
        // by the confirmed count and the total.
        EntitySummary = L.Format("Award_SummaryWithTotal",
            _allEntities.Count(e => e.Status.Length > 0),
            _allEntities.Count(e => e.Status == "C"),
            _allEntities.Count);
        // EntitySummary has a plain setter, so the change is raised here.
        OnPropertyChanged(nameof(EntitySummary));
        FilterEntities();
    }

    private void FilterEntities()
    {
        Entities.Clear();
        if (_allEntities is null)
        {
            return;
        }

        foreach (var entity in _allEntities)
        {
            // Unworked-only hides every row that has any status.
            if (UnworkedOnly && entity.Status.Length > 0)
            {
                continue;
            }

            // A row passes if its prefix starts with the search text or its name contains it,
            // ignoring case. An empty search passes every row.
            if (EntitySearch.Length > 0
                && !entity.Prefix.StartsWith(EntitySearch, StringComparison.OrdinalIgnoreCase)
                && !entity.Name.Contains(EntitySearch, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            Entities.Add(entity);
        }
    }
}
