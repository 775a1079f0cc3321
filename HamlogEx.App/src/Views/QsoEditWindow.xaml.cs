/*
 * Modal edit window that closes with a true dialog result when the view model raises Saved.
 */
using System.Windows;
using HamlogEx.App.Mvvm;
using HamlogEx.App.ViewModels;
using HamlogEx.Core.Models;

namespace HamlogEx.App.Views;

/// <summary>交信編集モーダル。Saved イベントで DialogResult=true を設定して閉じる。</summary>
public partial class QsoEditWindow : Window
{
    public QsoEditWindow(QsoEntryViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.Saved += OnSaved;
        // Unsubscribing on Closed stops the view model from keeping a reference to this window.
        Closed += (_, _) => vm.Saved -= OnSaved;
    }

    private void OnSaved(object? sender, Qso e)
    {
        DialogResult = true;
    }
}
