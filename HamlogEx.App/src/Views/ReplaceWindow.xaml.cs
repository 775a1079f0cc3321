/*
 * Window for ReplaceViewModel. Each preview row added to Rows gets a handler that re-evaluates
 * command availability whenever that row changes. Picking a condition field inserts it and then
 * clears the picker.
 */
using System.Windows;
using System.Windows.Controls;
using HamlogEx.App.Mvvm;
using HamlogEx.App.ViewModels;
using HamlogEx.Core.Models;

namespace HamlogEx.App.Views;

/// <summary>置換ウィンドウ。プレビュー行が変わるたびにコマンドの実行可否を再評価する。</summary>
public partial class ReplaceWindow : Window
{
    private readonly ReplaceViewModel _vm;

    public ReplaceWindow(ReplaceViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        vm.Rows.CollectionChanged += (_, e) =>
        {
            // Removals and resets carry no NewItems, so only added rows get handlers.
            if (e.NewItems == null) return;
            foreach (ReplacePreviewRow row in e.NewItems)
            {
                row.PropertyChanged += (_, _) => CommandManagerHub.Invalidate();
            }
        };
    }

    private void OnConditionFieldSelected(object sender, SelectionChangedEventArgs e)
    {
        if (ConditionFieldBox.SelectedItem is not string item) return;
        _vm.InsertFieldCommand.Execute(item);
        // Clearing the selection lets the same field be picked again. The selection event this
        // raises has a null item and returns at the type check above.
        ConditionFieldBox.SelectedItem = null;
    }
}
