using System.Text;
using HamlogEx.Core.Models;

namespace HamlogEx.Core.IO;

/// <summary>QSO を書き出すファイル形式。</summary>
public interface IQsoExporter
{
    /// <summary>
    /// Id names a format, not a direction. "hamlog-csv" is shared with the importer.
    /// </summary>
    string Id { get; }
    string DisplayName { get; }
    /// <summary>ドット付きの拡張子（".adi" など）。</summary>
    string Extension { get; }
    void Export(string path, IEnumerable<Qso> qsos, ExportOptions options);
}

public sealed class ExportOptions
{
    /// <summary>null なら UTF-8（BOM なし）。</summary>
    public Encoding? Encoding { get; set; }
    public string ProgramName { get; set; } = "HamlogEx";
    public string ProgramVersion { get; set; } = string.Empty;
    /// <summary>日時を書く時刻帯。ADIF は規格どおり常に UTC で書く。</summary>
    public TimeZoneMode TimeZone { get; set; } = TimeZoneMode.Utc;
}

/// <summary>書き出し・読み込みで日時を表す時刻帯。</summary>
public enum TimeZoneMode { Utc, Jst, Local }
