using System.Text;
using HamlogEx.Core.Models;

namespace HamlogEx.Core.IO;

/// <summary>QSO を書き出すファイル形式。</summary>
public interface IQsoExporter
{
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
}
