/*
 * Hosts the DX cluster view model and keeps its band map current. A one-minute timer and the
 * Loaded event ask the view model to refresh, and its BandMapChanged event redraws the band-map
 * control. A double-clicked spot row or a clicked band-map spot is used, and the window can
 * connect on load.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using HamlogEx.App.Controls;
using HamlogEx.App.ViewModels;

namespace HamlogEx.App.Views;

public partial class DxClusterWindow : Window
{
    private readonly DxClusterViewModel _vm;
    private readonly DispatcherTimer _bandMapTimer = new()
    {
        Interval = TimeSpan.FromMinutes(1) // refresh the band map once a minute
    };

    public DxClusterWindow(DxClusterViewModel vm, bool autoConnect)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;

        vm.BandMapChanged += OnBandMapChanged;
        // Detaching from BandMapChanged and stopping the timer on Closed ends further refreshes of
        // the closed window.
        Closed += (_, _) =>
        {
            vm.BandMapChanged -= OnBandMapChanged;
            _bandMapTimer.Stop();
        };
        _bandMapTimer.Tick += (_, _) => vm.RefreshBandMap();
        _bandMapTimer.Start();
        Loaded += (_, _) => vm.RefreshBandMap();

        // The connect handler is added after the refresh handler, so on load the band map refresh
        // runs first. It is added only when not already connected.
        if (autoConnect && !vm.IsConnected)
        {
            Loaded += async (_, _) => await vm.ConnectAsync();
        }
    }

    // Double-clicking a row uses the spot, same as the UseSpot command.
    private void OnDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is DependencyObject d &&
            SpotGrid.ContainerFromElement(d) is DataGridRow &&
            _vm.UseSpotCommand.CanExecute(null))
        {
            _vm.UseSpotCommand.Execute(null);
        }
    }

    private void OnBandMapChanged(object? sender, EventArgs e) => BandMapView.Refresh();

    // A spot clicked in the band map is used the same way.
    private void OnBandMapSpotClicked(object? sender, SpotRow row) => _vm.UseSpot(row);

    private void OnConsoleChanged(object sender, TextChangedEventArgs e)
    {
        ((TextBox)sender).ScrollToEnd();
    }
}
