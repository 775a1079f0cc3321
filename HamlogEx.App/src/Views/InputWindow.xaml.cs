/*
 * Prompt dialog that shows a title, a prompt and preselected default text. OK sets DialogResult to
 * true, and Value then returns the box's current text.
 */
using System.Windows;

namespace HamlogEx.App.Views;

public partial class InputWindow : Window
{
    public InputWindow(string title, string prompt, string defaultText)
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        ValueBox.Text = defaultText;
        Loaded += (_, _) =>
        {
            ValueBox.Focus();
            ValueBox.SelectAll();
        };
    }

    public string Value => ValueBox.Text;

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
