using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using HamlogEx.App.ViewModels;

namespace HamlogEx.App.Views;

public partial class JarlElogWindow : Window
{
    private readonly JarlElogViewModel _vm;

    public JarlElogWindow(JarlElogViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        // The focused text box may not have pushed its text into the
        // binding source yet; do so before validating.
        if (Keyboard.FocusedElement is TextBox focused)
        {
            focused.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }

        // Validate returns null when the input is acceptable. Otherwise its message is shown, and
        // the dialog stays open with DialogResult unset for correction.
        string? error = _vm.Validate();
        if (error is not null)
        {
            MessageBox.Show(this, error, Title,
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        DialogResult = true;
    }
}
