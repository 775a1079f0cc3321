/*
 * Replaces the app's dialog and print services in tests. Each question is answered from state the
 * test sets up beforehand, and each display or print request is appended to a public list the test
 * can inspect afterwards. File pickers take the next queued path. Text prompts take the next
 * queued text, or fall back to the supplied default. Yes/no prompts return ConfirmAnswer. Methods
 * that open a window go through Show, which records the argument and returns ShowAnswer's verdict,
 * so one delegate decides whether any window counts as accepted.
 */
using HamlogEx.App.Services;
using HamlogEx.App.ViewModels;
using HamlogEx.Core.Data;
using HamlogEx.Core.Models;
using HamlogEx.Core.Qsl;

namespace HamlogEx.Tests.App;

/// <summary>
/// テスト用のダイアログ・印刷サービス。問い合わせには用意した答え (既定は「はい」) を返し、
/// 表示・印刷の依頼は記録する。
/// </summary>
public sealed class TestDialogs : IDialogService, IPrintService
{
    /// <summary>
    /// Shared by OpenFile, SaveFile and SelectFolder in call order. A test must enqueue one entry
    /// per picker call, because Dequeue on an empty queue throws InvalidOperationException. Null
    /// entries are allowed and are returned as they are.
    /// </summary>
    public Queue<string?> Files { get; } = new();
    public Queue<string?> Texts { get; } = new();
    /// <summary>
    /// Returned by both Confirm and AskYesNoCancel. Because it is a plain bool, AskYesNoCancel can
    /// never return null through this mock.
    /// </summary>
    public bool ConfirmAnswer { get; set; } = true;
    /// <summary>
    /// Decides the result of every Show call from the object being shown, and the default accepts
    /// everything. Void methods still call it but discard the answer.
    /// </summary>
    public Func<object, bool> ShowAnswer { get; set; } = _ => true;
    public List<string> Messages { get; } = [];
    public List<string> Errors { get; } = [];
    /// <summary>
    /// Holds the argument handed to Show, usually a view model, entry or database. ShowSettings and
    /// ShowAbout record their own method name, and ShowDxInfo records only the query string.
    /// </summary>
    public List<object> Shown { get; } = [];
    /// <summary>
    /// Each print call adds one pair. What is the title for the titled PrintLog and for PrintTable
    /// (which adds an empty QSO list); otherwise it is the definition's name.
    /// </summary>
    public List<(IReadOnlyList<Qso> Qsos, string What)> Printed { get; } = [];

    public string? OpenFile(string title, string filter, bool mustExist = true) => Files.Dequeue();
    public string? SaveFile(string title, string filter, string defaultFileName) => Files.Dequeue();
    public string? SelectFolder(string title, string initialFolder) => Files.Dequeue();
    /// <summary>
    /// Unlike the pickers, an empty Texts queue is not an error: the caller's defaultText is
    /// returned instead.
    /// </summary>
    public string? AskText(string title, string prompt, string defaultText = "") => Texts.Count > 0 ? Texts.Dequeue() : defaultText;
    public bool? AskYesNoCancel(string message) { Messages.Add(message); return ConfirmAnswer; }
    public bool Confirm(string message) { Messages.Add(message); return ConfirmAnswer; }
    public void ShowInfo(string message) => Messages.Add(message);
    public void ShowError(string message) => Errors.Add(message);
    /// <summary>
    /// Only the summary is recorded; the title and lines are dropped.
    /// </summary>
    public void ShowReport(string title, string summary, IReadOnlyList<string> lines) => Messages.Add(summary);
    /// <summary>
    /// Records the kind, then returns the path passed in when ShowAnswer accepts, or null
    /// otherwise. With the default null path, acceptance still yields null.
    /// </summary>
    public string? EditPrintDefinition(PrintKind kind, string? path = null) => Show(kind) ? path : null;
    public bool EditQso(Qso qso, LogDatabase database) => Show(qso);
    public bool ShowRestore(RestoreViewModel viewModel) => Show(viewModel);
    public bool ShowDataCheck(DataCheckViewModel viewModel) => Show(viewModel);
    public bool ShowAreaCodeEditor(LogDatabase database) => Show(database);
    public bool ShowReplace(ReplaceViewModel viewModel) => Show(viewModel);
    public void ShowLogListEditor(LogListEditorViewModel viewModel) => Show(viewModel);
    public bool ShowQrReceive(QrReceiveViewModel viewModel) => Show(viewModel);
    /// <summary>
    /// There is no argument to record, so the method's own name goes into Shown.
    /// </summary>
    public bool ShowSettings() => Show(nameof(ShowSettings));
    public void ShowStatistics(LogDatabase database) => Show(database);
    public void ShowAwards(LogDatabase database) => Show(database);
    public void ShowQslManager(LogDatabase database) => Show(database);
    public void ShowHqsl(LogDatabase database) => Show(database);
    public void ShowDigital(DigitalViewModel viewModel) => Show(viewModel);
    public void ShowDxCluster(DxClusterViewModel viewModel, bool autoConnect) => Show(viewModel);
    public bool ShowJarlElog(JarlElogViewModel viewModel) => Show(viewModel);
    public void ShowKeyer(KeyerViewModel viewModel) => Show(viewModel);
    public void ShowRotator(RotatorViewModel viewModel) => Show(viewModel);
    public void ShowGrayline(QsoEntryViewModel entry) => Show(entry);
    public void ShowNetShare(NetShareViewModel viewModel) => Show(viewModel);
    public bool ShowOnlineQsl(OnlineQslViewModel viewModel) => Show(viewModel);
    public void ShowDxInfo(LogDatabase database, string query, QsoEntryViewModel entry) => Show(query);
    public void ShowAbout() => Show(nameof(ShowAbout));
    public void ShowWatchList(LogDatabase database, QsoEntryViewModel entry) => Show(entry);
    public void CloseWindowsFor(LogDatabase database) { }

    private bool Show(object what)
    {
        Shown.Add(what);
        // The argument is recorded before the answer is asked, so Shown also lists windows the
        // delegate rejects.
        return ShowAnswer(what);
    }

    public void PrintLog(IReadOnlyList<Qso> qsos, string title, bool preview) => Printed.Add((qsos, title));
    public void PrintLog(IReadOnlyList<Qso> qsos, LogListDefinition definition, QslRenderContext context, bool preview, string? titleOverride = null)
        => Printed.Add((qsos, definition.Name));
    public void PrintQslItems(IReadOnlyList<Qso> qsos, PrintDefinition definition, QslRenderContext context, bool preview)
        => Printed.Add((qsos, definition.Name));
    public void PrintTable(string title, string subtitle, IReadOnlyList<string> headers, IReadOnlyList<IReadOnlyList<string>> rows, bool preview)
        => Printed.Add(([], title));
    /// <summary>
    /// Returns the same fixed four-byte array for any input, so callers get non-empty bytes without
    /// any rendering.
    /// </summary>
    public byte[] RenderJpeg(Qso qso, PrintDefinition definition, QslRenderContext context) => [0xFF, 0xD8, 0xFF, 0xD9];
}
