namespace HamlogEx.Core.IO;

/// <summary>Turbo HAMLOG の CSV 形式を読む。文字コードは指定が無ければ判定する (既定は Shift_JIS)。</summary>
public sealed class HamlogCsvImporter : IQsoImporter
{
    public string Id => "hamlog-csv";
    public string DisplayName => "HAMLOG CSV";
    public IReadOnlyList<string> Extensions { get; } = [".csv"];

    public ImportResult Import(string path, ImportOptions options, CancellationToken cancellationToken = default)
    {
        var bytes = File.ReadAllBytes(path);
        var encoding = options.Encoding ?? TextEncodingDetector.Detect(bytes);
        int bom = TextEncodingDetector.GetPreambleLength(bytes, encoding);
        // The text is split on LF with CR trimmed, so CRLF and LF files both work. A quoted field
        // cannot span lines.
        var lines = encoding.GetString(bytes, bom, bytes.Length - bom).Split('\n');
        var result = new ImportResult();
        for (int i = 0; i < lines.Length; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var line = lines[i].TrimEnd('\r');
            if (line.Trim().Length == 0) continue;
            var q = HamlogCsvFormat.ToQso(CsvParser.ParseLine(line), out var error);
            if (q is null)
            {
                // The line number is the 1-based physical line, with blank lines counted.
                result.Warnings.Add(new ImportMessage(i + 1, error!));
                result.SkippedCount++;
                continue;
            }
            // The option overrides every record, because this format has no station field.
            if (!string.IsNullOrEmpty(options.StationCallsign)) q.StationCallsign = options.StationCallsign;
            result.Qsos.Add(q);
        }
        return result;
    }
}
