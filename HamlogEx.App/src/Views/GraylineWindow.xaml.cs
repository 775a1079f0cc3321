/*
 * Keeps the grayline map and its info line current with the clock, the station position and the
 * QSO entry's target. Update runs on load, on each one-minute timer tick, and whenever the entry's
 * Vector or Callsign changes. Closing stops the timer and unsubscribes from the entry.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using HamlogEx.App.Localization;
using HamlogEx.App.Services;
using HamlogEx.App.ViewModels;
using HamlogEx.Core.Station;

namespace HamlogEx.App.Views;

public partial class GraylineWindow : Window
{
    private readonly AppServices _services;
    private readonly QsoEntryViewModel _entry;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMinutes(1) };

    public GraylineWindow(AppServices services, QsoEntryViewModel entry)
    {
        InitializeComponent();
        _services = services;
        _entry = entry;

        _timer.Tick += (_, _) => Update();
        _entry.PropertyChanged += OnEntryChanged;
        Loaded += (_, _) => { Update(); _timer.Start(); };
        Closed += (_, _) => { _timer.Stop(); _entry.PropertyChanged -= OnEntryChanged; };
    }

    private void OnEntryChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(QsoEntryViewModel.Vector)
            or nameof(QsoEntryViewModel.Callsign))
        {
            Update();
        }
    }

    private void Update()
    {
        var utc = DateTime.UtcNow;
        Map.Utc = utc;
        var my = _services.MyPosition;
        // Map points are built as (longitude, latitude), so X runs east-west and Y north-south.
        // The same order is used for the DX point below.
        Map.MyPosition = my is null ? null
            : new Point(my.Value.Lon, my.Value.Lat);
        var vector = _entry.Vector;
        Map.DxPosition = vector is null ? null
            : new Point(vector.Value.Target.Longitude, vector.Value.Target.Latitude);

        var loc = LocalizationManager.Instance;
        // The subsolar point is computed once per update and reused for both sun-elevation
        // figures, so all numbers refer to the same instant.
        var sun = Grayline.SubsolarPoint(utc);
        // Invariant culture keeps the timestamp and the one-decimal coordinates independent of the
        // user's regional settings.
        string info = loc.Format("Grayline_Info",
            utc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
            sun.Lat.ToString("0.0", CultureInfo.InvariantCulture),
            sun.Lon.ToString("0.0", CultureInfo.InvariantCulture));
        if (my is not null)
        {
            info += "   " + loc.Format("Grayline_MySun",
                Grayline.SunElevation(my.Value.Lat, my.Value.Lon, sun)
                    .ToString("0", CultureInfo.InvariantCulture));
        }
        if (vector is not null)
        {
            info += "   " + loc.Format("Grayline_DxSun", _entry.Callsign,
                Grayline.SunElevation(vector.Value.Target.Latitude, vector.Value.Target.Longitude, sun)
                    .ToString("0", CultureInfo.InvariantCulture),
                vector.Value.BearingDeg.ToString("0", CultureInfo.InvariantCulture));
        }
        // With no station position, the info line ends with a notice in place of the own-sun
        // elevation.
        if (my is null)
        {
            info += "   " + loc["Grayline_NoMyPosition"];
        }
        InfoText.Text = info;
    }
}
