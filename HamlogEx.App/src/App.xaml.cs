using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using HamlogEx.App.Localization;
using HamlogEx.App.Services;
using HamlogEx.App.ViewModels;
using HamlogEx.Core.Settings;

namespace HamlogEx.App;

/// <summary>
/// 起動と終了。設定を読み、言語・テーマ・時刻表示を当ててから AppServices と MainViewModel を作り、
/// メインウィンドウを出して起動引数のファイル (無ければ最後のログ) を開く。
/// 終了はメインウィンドウを閉じるときに一度だけ、MainViewModel の後始末 → 設定の保存の順で行う。
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += (_, args) =>
        {
            args.Handled = true;
            DialogService.ShowException(args.Exception);
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            args.SetObserved();
            Dispatcher.BeginInvoke(() => DialogService.ShowException(args.Exception.InnerException ?? args.Exception));
        };

        var settings = SettingsStore.Load();
        LocalizationManager.Instance.Apply(settings.Language);
        ThemeManager.Apply(settings.Theme);
        TimeDisplay.Mode = settings.TimeDisplay;
        PendingEdits.Hook = CommitFocusedEdit;

        var services = new AppServices(settings, new DialogService(), new PrintService());
        services.AppearanceChanged += (_, _) => ThemeManager.Apply(services.Settings.Theme);

        // ディスパッチャーが動いてから作る (時計と絞り込みの遅延実行が UI スレッドへ戻れるように)。
        var vm = new MainViewModel(services);
        var window = new MainWindow(vm, services.Settings);
        MainWindow = window;
        var restart = false;
        var exiting = false;
        var exited = false;
        window.Closing += async (_, args) =>
        {
            if (exited)
            {
                return;
            }
            args.Cancel = true;
            if (exiting)
            {
                return;
            }
            exiting = true;
            try
            {
                await vm.DisposeAsync();
            }
            finally
            {
                try
                {
                    services.SaveSettings(); // 復元後の再起動待ちでは何もしない
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    services.Dialogs.ShowError(ex.Message);
                }
                services.Dispose();
                exited = true;
                window.Close();
                if (restart && Environment.ProcessPath is { } exe)
                {
                    Process.Start(exe);
                }
            }
        };
        // 設定を復元したら、閉じ終えてから同じプログラムを起動し直す。
        vm.RestartRequested += (_, _) =>
        {
            restart = true;
            window.Dispatcher.BeginInvoke(window.Close);
        };
        window.Show();
        vm.Initialize(e.Args.FirstOrDefault());
    }

    /// <summary>フォーカス中の入力欄の値をバインド先へ送り、それを含む表の編集中の行を確定する。</summary>
    private static void CommitFocusedEdit()
    {
        if (Keyboard.FocusedElement is TextBox box)
        {
            box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }
        for (var element = Keyboard.FocusedElement as DependencyObject; element is Visual; element = VisualTreeHelper.GetParent(element))
        {
            if (element is ComboBox combo)
            {
                combo.GetBindingExpression(ComboBox.TextProperty)?.UpdateSource();
            }
            else if (element is DataGrid grid)
            {
                grid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
                return;
            }
        }
    }
}
