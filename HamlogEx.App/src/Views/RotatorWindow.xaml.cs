/*
 * Turns a click on the compass control into a bearing in degrees and passes it to
 * RotatorViewModel.TurnAsync.
 */
using System;
using System.Windows;
using System.Windows.Input;
using HamlogEx.App.ViewModels;

namespace HamlogEx.App.Views;

/// <summary>
/// ローテーターウィンドウ。方位盤のクリック位置から方位を求め、ViewModel に回転を指示する。
/// </summary>
public partial class RotatorWindow : Window
{
    private readonly RotatorViewModel _vm;

    public RotatorWindow(RotatorViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
    }

    private async void OnCompassClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement el) return;
        var p = e.GetPosition(el);
        double dx = p.X - el.ActualWidth / 2.0;
        // Y is flipped so that up is positive, which makes zero degrees point to the top.
        double dy = el.ActualHeight / 2.0 - p.Y;
        if (Math.Sqrt(dx * dx + dy * dy) < 10) return;
        // Atan2(dx, dy) measures clockwise from up. A click right of centre gives 90, and a click
        // left of centre gives -90, which becomes 270.
        double ang = Math.Atan2(dx, dy) * 180.0 / Math.PI;
        await _vm.TurnAsync(ang < 0 ? ang + 360 : ang);
    }
}
