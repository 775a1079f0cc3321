/*
 * Defines the ordered list of log-list columns that can be shown or hidden, pairing each column
 * key with a header key made by prefixing "Col_".
 */
namespace HamlogEx.App.Services;

/// <summary>ログ一覧の列。Key は MainWindow の列の GridColumn.Key、HeaderKey は見出しの文字列キー。</summary>
public sealed record LogColumnInfo(string Key, string HeaderKey);

/// <summary>ログ一覧で表示・非表示を選べる列 (並びは画面の順)。</summary>
public static class LogColumns
{
    /// <summary>
    /// Eighteen entries in screen order; for example "RstSent" becomes key "RstSent" with header
    /// key "Col_RstSent".
    /// </summary>
    public static IReadOnlyList<LogColumnInfo> All { get; } =
        new[]
        {
            "Call", "Date", "Time", "RstSent", "RstReceived", "Freq", "Band", "Mode", "Code", "Grid",
            "Qsl", "Name", "Qth", "Remarks1", "Remarks2", "Country", "Contest", "Source"
        }.Select(k => new LogColumnInfo(k, "Col_" + k)).ToList();
}
