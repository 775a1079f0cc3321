/*
 * Code-behind for the area code editor. It passes the grid's selected rows to the view model and
 * starts editing the first cell of a newly added row. On closing, it commits any in-progress row
 * edit before asking the view model whether unsaved changes may be discarded, and cancels the
 * close if not.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using HamlogEx.App.ViewModels;

namespace HamlogEx.App.Views;

/// <summary>
/// エリアコードの編集画面。追加した行へ移って編集を始め、閉じる前に編集中の行を確定して
/// 未保存の変更を確かめる。
/// </summary>
public partial class AreaCodeEditorWindow : Window
{
    private readonly AreaCodeEditorViewModel _vm;

    public AreaCodeEditorWindow(AreaCodeEditorViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        vm.RowAdded += OnRowAdded;
        Closing += OnClosing;
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _vm.SetSelectedRows(CodeGrid.SelectedItems.OfType<AreaCodeRow>());
    }

    private void OnRowAdded(object? sender, AreaCodeRow row)
    {
        CodeGrid.SelectedItem = row;
        CodeGrid.ScrollIntoView(row);
        CodeGrid.CurrentCell = new DataGridCellInfo(row, CodeGrid.Columns[0]);
        CodeGrid.BeginEdit();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // The pending cell edit is committed first, so it counts in the unsaved-changes check.
        CodeGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
        if (!_vm.ConfirmDiscard())
        {
            e.Cancel = true;
        }
    }
}
