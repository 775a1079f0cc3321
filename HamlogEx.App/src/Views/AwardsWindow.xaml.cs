/*
 * Adds band and mode columns to the entity grid at run time. The number of columns defined in XAML
 * is recorded at construction. Each rebuild removes every column after them and appends one text
 * column per band, then per mode, bound to the row's Bands or Modes dictionary by key. Rebuilds
 * run at construction and whenever the view model reports that Bands or ModeColumns changed.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using HamlogEx.App.ViewModels;

namespace HamlogEx.App.Views;

/// <summary>
/// アワードの進捗画面。バンドとモードの列はログによって変わるので、
/// 一覧が数え直されるたびにコードで作り直す（エンティティの Bands / Modes の印を表示する）。
/// </summary>
public partial class AwardsWindow : Window
{
    private readonly AwardsViewModel _vm;
    private readonly int _fixedColumns;

    public AwardsWindow(AwardsViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        // Recorded before any generated column exists, so rebuilds always keep the XAML columns.
        _fixedColumns = EntityGrid.Columns.Count;
        vm.PropertyChanged += OnViewModelPropertyChanged;
        BuildColumns();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(AwardsViewModel.Bands) or nameof(AwardsViewModel.ModeColumns))
        {
            BuildColumns();
        }
    }

    private void BuildColumns()
    {
        while (EntityGrid.Columns.Count > _fixedColumns)
        {
            // Removing at the same index repeatedly drops the generated columns one by one until
            // only the fixed ones remain.
            EntityGrid.Columns.RemoveAt(_fixedColumns);
        }
        foreach (string band in _vm.Bands)
        {
            EntityGrid.Columns.Add(MarkColumn(band, "Bands"));
        }
        foreach (string mode in _vm.ModeColumns)
        {
            EntityGrid.Columns.Add(MarkColumn(mode, "Modes"));
        }
    }

    // 印のない欄は辞書に無いので、空欄を既定値にする。
    private static DataGridTextColumn MarkColumn(string key, string dictionary) => new()
    {
        Header = key,
        Binding = new Binding($"{dictionary}[{key}]") { Mode = BindingMode.OneWay, FallbackValue = string.Empty },
    };
}
