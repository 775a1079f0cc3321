using System.Windows;
using System.Windows.Input;
using HamlogEx.App.ViewModels;

namespace HamlogEx.App.Views;

public partial class KeyerWindow : Window
{
    private readonly KeyerViewModel _vm;

    public KeyerWindow(KeyerViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
        // PreviewKeyDown so panel hotkeys work wherever focus is inside
        // the window (including the free-text box).
        PreviewKeyDown += OnPreviewKeyDown;
    }

    private async void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey. Unwrapping it
        // lets Alt+F-keys be recognised and then left alone below.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.Escape)
        {
            // Handled must be set before the await, because routing continues as soon as this
            // async void handler yields.
            e.Handled = true;
            await _vm.StopAsync();
            return;
        }
        // F1..F8 send the program panel messages: plain keys for all eight,
        // Shift only with F1..F4
        if (key is >= Key.F1 and <= Key.F8)
        {
            // Gives 0..7. For example, F3 yields 2.
            int index = key - Key.F1;
            var mods = Keyboard.Modifiers;
            bool shift = mods == ModifierKeys.Shift;
            // Shift+F5..F8 and any Ctrl or Alt chord are not handled and pass on.
            bool plainTyping = mods == ModifierKeys.None || mods == ModifierKeys.Shift;
            // Alt+F1.. etc. remain the window menu / system commands
            if (plainTyping && !(shift && index >= 4))
            {
                e.Handled = true;
                await _vm.SendByKeyAsync(shift, index);
            }
        }
    }
}
