using HamlogEx.Core.Models;

namespace HamlogEx.Core.IO;

/// <summary>Turbo HAMLOG の CSV 形式で書き出す。文字コードの既定は Shift_JIS、時刻は <see cref="ExportOptions.TimeZone"/> に従う。</summary>
public sealed class HamlogCsvExporter : IQsoExporter
{
    public string Id => "hamlog-csv";
    public string DisplayName => "HAMLOG CSV";
    public string Extension => ".csv";

    public void Export(string path, IEnumerable<Qso> qsos, ExportOptions options)
    {
        // The file is overwritten, lines end in CRLF, and every field is quoted. Shift_JIS is used
        // when no encoding is given.
        using var writer = new StreamWriter(path, append: false, options.Encoding ?? TextEncodingDetector.ShiftJis)
        {
            NewLine = "\r\n",
        };
        foreach (var q in qsos)
            writer.WriteLine(CsvParser.FormatLine(HamlogCsvFormat.ToFields(q, options.TimeZone), true));
    }
}
