using System.Text;
using HamlogEx.Core.Models;

namespace HamlogEx.Core.IO;

/// <summary>QSO を読み込むファイル形式。</summary>
public interface IQsoImporter
{
    string Id { get; }
    string DisplayName { get; }
    /// <summary>ドット付きの拡張子（".adi" など）。</summary>
    IReadOnlyList<string> Extensions { get; }
    /// <summary>
    /// Bad records become warnings and SkippedCount. Cancellation and file read errors are thrown.
    /// </summary>
    ImportResult Import(string path, ImportOptions options, CancellationToken cancellationToken = default);
}

public sealed class ImportOptions
{
    /// <summary>null なら自動判定する。</summary>
    public Encoding? Encoding { get; set; }
    /// <summary>ファイルに無いときに入れる自局コールサイン。</summary>
    public string? StationCallsign { get; set; }
}

/// <summary>取り込みの警告 1 件（ADIF ではレコード番号、CSV では行番号）。</summary>
public sealed record ImportMessage(int LineNumber, string Message);

/// <summary>
/// Qsos holds only the accepted records. Warnings can outnumber SkippedCount, because TIME_ON
/// warnings keep the record.
/// </summary>
public sealed class ImportResult
{
    public List<Qso> Qsos { get; } = [];
    public List<ImportMessage> Warnings { get; } = [];
    /// <summary>読み飛ばしたレコード数。</summary>
    public int SkippedCount { get; set; }
}
