using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using HamlogEx.App.ViewModels;

namespace HamlogEx.App.Views;

public partial class LogListEditorWindow : Window
{
    private readonly LogListEditorViewModel _vm;

    public LogListEditorWindow(LogListEditorViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;

        Closing += (_, e) =>
        {
            // Pending edits are committed first, so ConfirmDiscard sees edits still held by the
            // grid or a focused text box. If it returns false, closing is cancelled.
            CommitPendingEdits();
            if (!_vm.ConfirmDiscard())
            {
                e.Cancel = true;
            }
        };
    }

    // Commits pending grid edits before a toolbar button acts on the rows.
    private void OnToolbarMouseDown(object sender, MouseButtonEventArgs e)
    {
        CommitPendingEdits();
    }

    // Commits the grid's pending cell and row edits, then pushes the
    // focused text box's text into its binding source.
    private void CommitPendingEdits()
    {
        ColumnGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
        ColumnGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
        // A text box bound with the default LostFocus trigger still holds typed text that the grid
        // commits do not push.
        if (Keyboard.FocusedElement is TextBox focused)
        {
            focused.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }
    }

    private void OnFieldSelected(object sender, SelectionChangedEventArgs e)
    {
        if (FieldCombo.SelectedItem is not string field)
        {
            return;
        }
        // Commit the current row before inserting the chosen field.
        ColumnGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
        if (_vm.InsertFieldCommand.CanExecute(field))
        {
            _vm.InsertFieldCommand.Execute(field);
        }
        // Clearing the selection lets the same field be chosen again. This re-enters the handler,
        // which returns at the null check.
        FieldCombo.SelectedItem = null;
    }
}
