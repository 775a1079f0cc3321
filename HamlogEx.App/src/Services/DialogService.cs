/*
 * Implements IDialogService with WPF windows and message boxes, so view models can ask for files,
 * folders, confirmations and editor windows without touching views. Modal dialogs are parented to
 * Owner, which is the active window or else the main window. They report either the dialog result
 * or a Changed flag read from the view model after the window closes. Non-modal tool windows
 * follow two schemes. Static single-instance slots (two fields and a keyed dictionary) raise an
 * existing live window instead of opening a second. A per-instance list ties awards and DX info
 * windows to a database so CloseWindowsFor can close them.
 */
using System.IO;
using System.Windows;
using HamlogEx.App.ViewModels;
using HamlogEx.App.Views;
using HamlogEx.Core.Data;
using HamlogEx.Core.Models;
using HamlogEx.Core.Qsl;
using Microsoft.Win32;

namespace HamlogEx.App.Services;

public sealed class DialogService : IDialogService
{
    /// <summary>
    /// Title used on every message box shown from this class, including ShowException.
    /// </summary>
    private const string Caption = "HamlogEx";

    // At most one live instance each of the two non-modal tool windows.
    private static DigitalWindow? _digitalWindow;
    /// <summary>
    /// These fields are static, so the one-window rule holds across every DialogService instance;
    /// each is reset to null by its window's Closed handler.
    /// </summary>
    private static DxClusterWindow? _clusterWindow;

    /// <summary>The window dialogs are owned by: the active one, else the main window.</summary>
    private static Window? Owner =>
        Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
        ?? Application.Current?.MainWindow;

    /// <summary>
    /// Returns the chosen path, or null when the user cancels; with mustExist false the dialog also
    /// accepts a name that does not exist yet.
    /// </summary>
    public string? OpenFile(string title, string filter, bool mustExist = true)
    {
        OpenFileDialog dialog = new()
        {
            Title = title,
            Filter = filter,
            CheckFileExists = mustExist,
        };
        return ShowDialog(dialog) ? dialog.FileName : null;
    }

    /// <summary>
    /// Returns the chosen path or null on cancel; OverwritePrompt makes the dialog ask before an
    /// existing file is replaced.
    /// </summary>
    public string? SaveFile(string title, string filter, string defaultFileName)
    {
        SaveFileDialog dialog = new()
        {
            Title = title,
            Filter = filter,
            FileName = defaultFileName,
            OverwritePrompt = true,
        };

        // A rooted default must reopen in its own folder instead of the Documents default;
        // a bare name keeps it.
        if (Path.IsPathRooted(defaultFileName))
        {
            // If the folder part is empty or no longer exists, the dialog keeps its own start
            // folder, but the file name is still cut down to its last part. For "C:\Logs\log.adi"
            // with C:\Logs present, the dialog opens in C:\Logs showing "log.adi".
            string? directory = Path.GetDirectoryName(defaultFileName);
            if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
            {
                dialog.InitialDirectory = directory;
            }

            dialog.FileName = Path.GetFileName(defaultFileName);
        }

        return ShowDialog(dialog) ? dialog.FileName : null;
    }

    /// <summary>
    /// ShowDialog returns a nullable bool, so comparing with true maps both false and null to
    /// cancel; with no active or main window the dialog is shown without an owner.
    /// </summary>
    private static bool ShowDialog(CommonDialog dialog)
        => (Owner is { } owner ? dialog.ShowDialog(owner) : dialog.ShowDialog()) == true;

    /// <summary>
    /// Returns the selected folder or null on cancel; an initial folder that is blank or does not
    /// exist is ignored, and the dialog uses its default start.
    /// </summary>
    public string? SelectFolder(string title, string? initialFolder)
    {
        OpenFolderDialog dialog = new() { Title = title };
        if (!string.IsNullOrWhiteSpace(initialFolder) && Directory.Exists(initialFolder))
        {
            dialog.InitialDirectory = initialFolder;
        }

        return (Owner is { } owner ? dialog.ShowDialog(owner) : dialog.ShowDialog()) == true
            ? dialog.FolderName
            : null;
    }

    public void ShowReport(string title, string summary, IReadOnlyList<string> lines)
    {
        ReportWindow window = new(title, summary, lines) { Owner = Owner };
        window.ShowDialog();
    }

    public bool ShowRestore(RestoreViewModel viewModel)
    {
        RestoreWindow window = new(viewModel) { Owner = Owner };
        return window.ShowDialog() == true;
    }

    /// <summary>
    /// The window's own result is ignored. The return value is the view model's Changed flag, read
    /// after the modal window has closed. ShowAreaCodeEditor, ShowQrReceive, ShowReplace and
    /// ShowOnlineQsl work the same way.
    /// </summary>
    public bool ShowDataCheck(DataCheckViewModel viewModel)
    {
        new DataCheckWindow(viewModel) { Owner = Owner }.ShowDialog();
        return viewModel.Changed;
    }

    public bool ShowAreaCodeEditor(LogDatabase database)
    {
        // Unlike the other editors, this view model is built here from the shared services and the
        // given database.
        var viewModel = new AreaCodeEditorViewModel(AppServices.Current, database);
        new AreaCodeEditorWindow(viewModel) { Owner = Owner }.ShowDialog();
        return viewModel.Changed;
    }

    public string? AskText(string title, string prompt, string defaultText)
    {
        InputWindow window = new(title, prompt, defaultText) { Owner = Owner };
        // Cancel or closing the window gives null; OK returns the window's Value as it stands.
        return window.ShowDialog() == true ? window.Value : null;
    }

    public void ShowLogListEditor(LogListEditorViewModel viewModel)
    {
        new LogListEditorWindow(viewModel) { Owner = Owner }.ShowDialog();
    }

    public bool ShowQrReceive(QrReceiveViewModel viewModel)
    {
        new QrReceiveWindow(viewModel) { Owner = Owner }.ShowDialog();
        return viewModel.Changed;
    }

    public bool ShowReplace(ReplaceViewModel viewModel)
    {
        new ReplaceWindow(viewModel) { Owner = Owner }.ShowDialog();
        return viewModel.Changed;
    }

    public void ShowInfo(string message) => Show(message, MessageBoxButton.OK, MessageBoxImage.Information);

    public void ShowError(string message) => Show(message, MessageBoxButton.OK, MessageBoxImage.Error);

    public bool Confirm(string message) =>
        Show(message, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    /// <summary>
    /// Yes gives true and No gives false. Cancel, or any other result such as closing the box,
    /// gives null so the caller can abort the whole action.
    /// </summary>
    public bool? AskYesNoCancel(string message) =>
        Show(message, MessageBoxButton.YesNoCancel, MessageBoxImage.Question) switch
        {
            MessageBoxResult.Yes => true,
            MessageBoxResult.No => false,
            _ => null,
        };

    /// <summary>
    /// With no path given, the file configured for this kind is used. A blank or missing path opens
    /// the built-in default for the kind. Returns the window's ResultPath on OK and null otherwise.
    /// </summary>
    public string? EditPrintDefinition(PrintKind kind, string? path = null)
    {
        AppServices services = AppServices.Current;
        path ??= services.GetPrintDefinitionFile(kind);

        PrintDefinition definition;
        // Only I/O, access, JSON and invalid-data errors fall back to defaults; any other
        // exception from loading propagates to the caller.
        try
        {
            definition = !string.IsNullOrWhiteSpace(path) && File.Exists(path)
                ? PrintDefinition.Load(path)
                : PrintDefinition.CreateDefault(kind);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException)
        {
            // A damaged definition file must not block the editor; open defaults instead.
            ShowError(Localization.LocalizationManager.Instance.Format("Pd_OpenFailed", path, ex.Message));
            definition = PrintDefinition.CreateDefault(kind);
        }

        PrintDefinitionEditorWindow window = new(new PrintDefinitionEditorViewModel(services, definition))
        {
            Owner = Owner,
        };
        return window.ShowDialog() == true ? window.ResultPath : null;
    }

    /// <summary>
    /// Every message box goes through here so it gets the shared caption and, when one exists, an
    /// owner window.
    /// </summary>
    private static MessageBoxResult Show(string message, MessageBoxButton buttons, MessageBoxImage image) =>
        Owner is { } owner
            ? MessageBox.Show(owner, message, Caption, buttons, image)
            : MessageBox.Show(message, Caption, buttons, image);

    public bool EditQso(Qso qso, LogDatabase database)
    {
        // The view model gets a factory that returns the given database, and Load fills it from
        // the record before the edit window opens. True means the user confirmed with OK.
        var entry = new QsoEntryViewModel(() => database, AppServices.Current);
        entry.Load(qso);
        return new QsoEditWindow(entry) { Owner = Owner }.ShowDialog() == true;
    }

    public bool ShowSettings()
    {
        SettingsViewModel viewModel = new(AppServices.Current);
        SettingsWindow window = new(viewModel) { Owner = Owner };
        return window.ShowDialog() == true;
    }

    public void ShowStatistics(LogDatabase database)
    {
        StatisticsWindow window = new(new StatisticsViewModel(database, AppServices.Current)) { Owner = Owner };
        window.ShowDialog();
    }

    public void ShowAwards(LogDatabase database)
    {
        AwardsWindow window = new(new AwardsViewModel(AppServices.Current, database)) { Owner = Owner };
        // Shown with Show rather than ShowDialog, so the window is registered against the database
        // before opening so CloseWindowsFor can find it; ShowDxInfo does the same.
        TrackModeless(window, database);
        window.Show();
    }

    public void ShowQslManager(LogDatabase database)
    {
        QslManagerWindow window = new(new QslManagerViewModel(AppServices.Current, database)) { Owner = Owner };
        window.ShowDialog();
    }

    public void ShowHqsl(LogDatabase database)
    {
        HqslWindow window = new(new HqslViewModel(AppServices.Current, database)) { Owner = Owner };
        window.ShowDialog();
    }

    public void ShowDigital(DigitalViewModel viewModel)
    {
        // A window that is still loaded is only activated, with no change to its WindowState, and
        // the viewModel passed on this call is not used. Otherwise a new window is owned by the
        // main window rather than the active one. Its Closed handler clears the field so the next
        // call creates a fresh window.
        if (_digitalWindow is not null && _digitalWindow.IsLoaded)
        {
            _digitalWindow.Activate();
            return;
        }

        _digitalWindow = new DigitalWindow(viewModel) { Owner = Application.Current.MainWindow };
        _digitalWindow.Closed += (_, _) => _digitalWindow = null;
        _digitalWindow.Show();
    }

    public void ShowDxCluster(DxClusterViewModel viewModel, bool autoConnect)
    {
        // Same single-instance pattern as ShowDigital; autoConnect only takes effect when a new
        // window is created.
        if (_clusterWindow is not null && _clusterWindow.IsLoaded)
        {
            _clusterWindow.Activate();
            return;
        }

        _clusterWindow = new DxClusterWindow(viewModel, autoConnect)
        {
            Owner = Application.Current.MainWindow,
        };
        _clusterWindow.Closed += (_, _) => _clusterWindow = null;
        _clusterWindow.Show();
    }

    public bool ShowJarlElog(JarlElogViewModel viewModel)
    {
        JarlElogWindow window = new(viewModel) { Owner = Owner };
        return window.ShowDialog() == true;
    }

    /// <summary>
    /// Static, so the slots are shared by all instances; each entry is removed by its window's
    /// Closed handler.
    /// </summary>
    private static readonly Dictionary<string, Window> _singletons = [];

    /// <summary>Non-modal tool window opened at most once;
    /// a still-live window is raised instead of creating a second one.</summary>
    private static void ShowSingleton(string key, Func<Window> create)
    {
        if (_singletons.TryGetValue(key, out Window? existing) && existing.IsLoaded)
        {
            if (existing.WindowState == WindowState.Minimized)
            {
                existing.WindowState = WindowState.Normal;
            }

            existing.Activate();
            return;
        }

        // create is invoked only here, so when a live window is found the view model captured by
        // the caller's lambda is never used. The Closed handler is attached before Show, so the
        // key is released whenever that window closes.
        Window window = create();
        window.Owner = Application.Current.MainWindow;
        window.Closed += (_, _) => _singletons.Remove(key);
        _singletons[key] = window;
        window.Show();
    }

    /// <summary>
    /// The keys "keyer", "rotator", "grayline" and "netshare" each allow one live window at a time.
    /// </summary>
    public void ShowKeyer(KeyerViewModel viewModel)
        => ShowSingleton("keyer", () => new KeyerWindow(viewModel));

    public void ShowRotator(RotatorViewModel viewModel)
        => ShowSingleton("rotator", () => new RotatorWindow(viewModel));

    public void ShowGrayline(QsoEntryViewModel entry)
        => ShowSingleton("grayline", () => new GraylineWindow(AppServices.Current, entry));

    public void ShowNetShare(NetShareViewModel viewModel)
        => ShowSingleton("netshare", () => new NetShareWindow(viewModel));

    public bool ShowOnlineQsl(OnlineQslViewModel viewModel)
    {
        new OnlineQslWindow(viewModel) { Owner = Owner }.ShowDialog();
        return viewModel.Changed;
    }

    public void ShowDxInfo(LogDatabase database, string query, QsoEntryViewModel? entry)
    {
        DxInfoWindow window = new(new DxInfoViewModel(AppServices.Current, database, query, entry)) { Owner = Owner };
        TrackModeless(window, database);
        window.Show();
    }

    // Modeless tool windows, tracked per database so they can be closed before that
    // database is swapped or retired.
    private readonly List<(Window Window, LogDatabase Database)> _modeless = [];

    /// <summary>
    /// The Closed handler drops every entry for this window, so the list holds only windows that
    /// have not closed.
    /// </summary>
    private void TrackModeless(Window window, LogDatabase database)
    {
        _modeless.Add((window, database));
        window.Closed += (_, _) => _modeless.RemoveAll(m => m.Window == window);
    }

    public void CloseWindowsFor(LogDatabase database)
    {
        // ToList takes a snapshot first because each Close raises Closed, whose handler removes
        // the entry from _modeless. Enumerating the list while it shrinks would throw.
        foreach ((Window window, _) in _modeless.Where(m => m.Database == database).ToList())
        {
            try
            {
                window.Close();
            }
            catch (InvalidOperationException)
            {
                // mid-closing already; its handler removes it from tracking
            }
        }
    }

    public void ShowWatchList(LogDatabase database, QsoEntryViewModel entry)
    {
        WatchListWindow window = new(new WatchListViewModel(AppServices.Current, database, entry))
        {
            Owner = Owner,
        };
        window.ShowDialog();
    }

    public void ShowAbout()
    {
        AboutWindow window = new() { Owner = Owner };
        window.ShowDialog();
    }

    /// <summary>
    /// Static and shown without an owner, so it can report an error where no DialogService instance
    /// or active window is at hand.
    /// </summary>
    public static void ShowException(Exception ex) =>
        MessageBox.Show(Localization.LocalizationManager.Instance.Format("Msg_UnexpectedError", ex.Message), Caption, MessageBoxButton.OK, MessageBoxImage.Error);
}
