/*
 * Shows the application version from the assembly as three parts, such as 1.2.3, or nothing when
 * the assembly has no version.
 */
using System.Windows;

namespace HamlogEx.App.Views;

/// <summary>バージョンと、使っているデータの出典を示す画面。</summary>
public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        VersionText.Text = "HamlogEx " + (typeof(App).Assembly.GetName().Version?.ToString(3) ?? string.Empty);
    }
}
