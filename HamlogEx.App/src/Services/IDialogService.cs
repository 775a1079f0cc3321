/*
 * Declares the dialogs and windows the view models ask for, from file and folder pickers and text
 * prompts to the log tools and the award, QSL, cluster and keyer windows. Pickers and prompts
 * return a nullable string, so callers must handle getting nothing back. Each window receives the
 * LogDatabase or view model it works on from the caller rather than finding it itself.
 */
using HamlogEx.App.ViewModels;
using HamlogEx.Core.Data;
using HamlogEx.Core.Models;
using HamlogEx.Core.Qsl;
using HamlogEx.Core.Settings;

namespace HamlogEx.App.Services;

/// <summary>ダイアログと各画面の表示を担います。</summary>
public interface IDialogService
{
    string? OpenFile(string title, string filter, bool mustExist = true);
    string? AskText(string title, string prompt, string defaultText = "");
    string? SaveFile(string title, string filter, string defaultFileName);
    string? SelectFolder(string title, string initialFolder);
    void ShowReport(string title, string summary, IReadOnlyList<string> lines);
    bool ShowRestore(RestoreViewModel viewModel);
    bool ShowDataCheck(DataCheckViewModel viewModel);
    bool ShowAreaCodeEditor(LogDatabase database);
    bool ShowReplace(ReplaceViewModel viewModel);
    void ShowLogListEditor(LogListEditorViewModel viewModel);
    bool ShowQrReceive(QrReceiveViewModel viewModel);
    /// <summary>はい / いいえ / 取消 の問合せ。</summary>
    bool? AskYesNoCancel(string message);
    /// <summary>印刷定義の編集画面を開く。</summary>
    string? EditPrintDefinition(PrintKind kind, string? path = null);
    /// <summary>QSO の詳細編集画面を開く。</summary>
    bool EditQso(Qso qso, LogDatabase database);
    bool ShowSettings();
    void ShowStatistics(LogDatabase database);
    void ShowAwards(LogDatabase database);
    void ShowQslManager(LogDatabase database);
    void ShowHqsl(LogDatabase database);
    void ShowDigital(DigitalViewModel viewModel);
    void ShowDxCluster(DxClusterViewModel viewModel, bool autoConnect);
    bool ShowJarlElog(JarlElogViewModel viewModel);
    void ShowKeyer(KeyerViewModel viewModel);
    void ShowRotator(RotatorViewModel viewModel);
    void ShowGrayline(QsoEntryViewModel entry);
    void ShowNetShare(NetShareViewModel viewModel);
    bool ShowOnlineQsl(OnlineQslViewModel viewModel);
    /// <summary>
    /// Confirm gives a two-way answer; AskYesNoCancel returns bool? so that a third, cancel outcome
    /// can be told apart.
    /// </summary>
    bool Confirm(string message);
    void ShowInfo(string message);
    void ShowError(string message);
    /// <summary>DX 情報の画面を開く。</summary>
    void ShowDxInfo(LogDatabase database, string query, QsoEntryViewModel entry);
    void ShowAbout();
    /// <summary>監視リストを開く。</summary>
    void ShowWatchList(LogDatabase database, QsoEntryViewModel entry);
    /// <summary>開いている画面のうち、対象ログを参照する画面を閉じる (ログの切替・削除の前)。</summary>
    void CloseWindowsFor(LogDatabase database);
}
