/*
 * Holds the fixed table of built-in menu commands, plus helpers for two other kinds of string.
 * Each command pairs a key with a localization resource name and display text for its shortcut.
 * CleanLabel strips access-key underscores and trailing ellipses from menu header text. AppId and
 * AppNumber convert between an external-app number and its prefixed identifier in both directions,
 * so AppNumber(AppId(n)) gives n back for any int.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace HamlogEx.App.Services;

/// <summary>
/// Shortcut is display text such as "Ctrl+N"; the table uses an empty string for commands that have
/// no shortcut.
/// </summary>
public sealed record CommandInfo(string Key, string LabelResource, string Shortcut);

public static partial class CommandCatalog
{
    /// <summary>
    /// Marks a command key as an external-app entry rather than a built-in command; AppNumber
    /// matches it without regard to case.
    /// </summary>
    public const string AppPrefix = "App:";
    public const int MaxExternalApps = 20;

    /// <summary>
    /// Alternatives are tried left to right, so a parenthesized key such as "(_O)" is removed whole
    /// before the bare "_" branch can take only its underscore. Every other underscore is removed
    /// wherever it sits, while three dots or an ellipsis character are removed only at the end. For
    /// "Open Log(_O)..." the cleaned and trimmed label is "Open Log", and a null label becomes an
    /// empty string.
    /// </summary>
    [GeneratedRegex(@"\(_.\)|_|\.\.\.$|…$")]
    private static partial Regex AccessKey();

    /// <summary>Remove Windows access-key / ellipsis markup from a menu header label.</summary>
    public static string CleanLabel(string text) => AccessKey().Replace(text ?? string.Empty, string.Empty).Trim();

    /// <summary>
    /// Formats with the invariant culture so the digits never depend on the user's locale; AppId(3)
    /// gives "App:3".
    /// </summary>
    public static string AppId(int number) => AppPrefix + number.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns 0 for anything that lacks the prefix or whose remainder is not an integer. "app:7"
    /// gives 7, while "App:x", "App:" and "Notepad" give 0, so "App:0" cannot be told apart from a
    /// non-app key. NumberStyles.Integer also accepts a leading sign and surrounding spaces, so
    /// "App:-2" gives -2. A null id throws, since StartsWith is called on it.
    /// </summary>
    public static int AppNumber(string id) =>
        id.StartsWith(AppPrefix, StringComparison.OrdinalIgnoreCase) &&
        int.TryParse(id[AppPrefix.Length..], NumberStyles.Integer, CultureInfo.InvariantCulture, out int number)
            ? number
            : 0;

    /// <summary>
    /// Built-in commands in a fixed order, created once when the class is first used. Each Key is
    /// the command identifier and each LabelResource names the localized text shown for it.
    /// </summary>
    public static IReadOnlyList<CommandInfo> All { get; } =
    [
        new("NewLog", "Menu_New", "Ctrl+N"),
        new("OpenLog", "Menu_Open", "Ctrl+O"),
        new("Import", "Menu_Import", "Ctrl+I"),
        new("ExportAdif", "Menu_ExportAdif", string.Empty),
        new("ExportHamlogCsv", "Menu_ExportHamlogCsv", string.Empty),
        new("ExportLogListText", "Menu_ExportLogListText", string.Empty),
        new("Backup", "Menu_Backup", string.Empty),
        new("PrintPreview", "Menu_PrintPreview", string.Empty),
        new("Print", "Menu_Print", "Ctrl+P"),
        new("LogListEditor", "Menu_LogListEditor", string.Empty),
        new("SaveQso", "Menu_SaveQso", "Ctrl+S"),
        new("ClearEntry", "Menu_ClearEntry", "Esc"),
        new("SetNow", "Menu_SetNow", "Ctrl+T"),
        new("SaveWatch", "Menu_SaveWatch", "Ctrl+W"),
        new("EditQso", "Menu_EditQso", "Ctrl+E"),
        new("Replace", "Menu_Replace", "Ctrl+H"),
        new("Refresh", "Menu_Refresh", "F5"),
        new("ClearFilter", "Menu_ClearFilter", string.Empty),
        new("Statistics", "Menu_Statistics", string.Empty),
        new("Awards", "Menu_Awards", string.Empty),
        new("DxInfo", "Menu_DxInfo", string.Empty),
        new("WatchList", "Menu_WatchList", string.Empty),
        new("MarkSent", "Menu_MarkSent", string.Empty),
        new("MarkReceived", "Menu_MarkReceived", string.Empty),
        new("PrintQsl", "Menu_PrintQsl", string.Empty),
        new("PrintLabels", "Menu_PrintLabels", string.Empty),
        new("QslManager", "Menu_QslManager", string.Empty),
        new("QrReceive", "Menu_QrReceive", string.Empty),
        new("OnlineQsl", "Menu_OnlineQsl", string.Empty),
        new("DxCluster", "Menu_DxCluster", string.Empty),
        new("GoToRecord", "Menu_GoToRecord", "Ctrl+G"),
        new("ResetCounter", "Menu_ResetCounter", string.Empty),
        new("ExportCabrillo", "Menu_ExportCabrillo", string.Empty),
        new("ToggleContest", "Menu_ToggleContest", string.Empty),
        new("ExportJarlElog", "Menu_ExportJarlElog", string.Empty),
        new("Keyer", "Menu_Keyer", string.Empty),
        new("KeyerStop", "Menu_KeyerStop", string.Empty),
        new("CwMessage1", "Menu_CwMessage1", string.Empty),
        new("CwMessage2", "Menu_CwMessage2", string.Empty),
        new("CwMessage3", "Menu_CwMessage3", string.Empty),
        new("CwMessage4", "Menu_CwMessage4", string.Empty),
        new("CwMessage5", "Menu_CwMessage5", string.Empty),
        new("CwMessage6", "Menu_CwMessage6", string.Empty),
        new("CwMessage7", "Menu_CwMessage7", string.Empty),
        new("CwMessage8", "Menu_CwMessage8", string.Empty),
        new("VoiceMessage1", "Menu_VoiceMessage1", string.Empty),
        new("VoiceMessage2", "Menu_VoiceMessage2", string.Empty),
        new("VoiceMessage3", "Menu_VoiceMessage3", string.Empty),
        new("VoiceMessage4", "Menu_VoiceMessage4", string.Empty),
        new("Rotator", "Menu_Rotator", string.Empty),
        new("RotateToStation", "Menu_RotateToStation", string.Empty),
        new("Grayline", "Menu_Grayline", string.Empty),
        new("NetShare", "Menu_NetShare", string.Empty),
        new("Hqsl", "Menu_Hqsl", string.Empty),
        new("PrintDefinitionEditor", "Menu_PrintDefinitionEditor", string.Empty),
        new("RigConnect", "Menu_RigConnect", string.Empty),
        new("SwitchRig", "Menu_SwitchRig", "Ctrl+Shift+R"),
        new("TuneRig", "Menu_TuneRig", string.Empty),
        new("Digital", "Menu_Digital", string.Empty),
        new("UpdateCty", "Menu_UpdateCty", string.Empty),
        new("AreaCodeEditor", "Menu_AreaCodeEditor", string.Empty),
        new("DataCheck", "Menu_DataCheck", string.Empty),
        new("Settings", "Menu_Settings", string.Empty),
        new("Manual", "Menu_Manual", "F1"),
    ];
}
