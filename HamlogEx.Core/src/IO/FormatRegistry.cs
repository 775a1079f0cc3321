namespace HamlogEx.Core.IO;

/// <summary>アプリが使う取り込み・書き出し形式の一覧。先頭 (ADIF) はどれにも当たらないときの既定。Core の外の形式はアプリが足す。</summary>
public static class FormatRegistry
{
    private static readonly AdifImporter Adif = new();
    private static readonly HamlogCsvImporter HamlogCsv = new();

    /// <summary>
    /// Content detection returns the instances held here even if this list is replaced. Only the
    /// extension fallback reads the list, and the first match wins.
    /// </summary>
    public static IReadOnlyList<IQsoImporter> Importers { get; set; } = [Adif, HamlogCsv];

    public static IReadOnlyList<IQsoExporter> Exporters { get; } = [new AdifExporter(), new HamlogCsvExporter()];

    /// <summary>
    /// ファイルの先頭を見て形式を選ぶ (ADIF のタグ、または HAMLOG CSV の日付・時刻が並ぶ行)。
    /// 中身で決まらなければ拡張子で選び、それでも無ければ null。
    /// </summary>
    public static IQsoImporter? FindImporterFor(string path)
    {
        try
        {
            // Only the first 4096 bytes are examined, and shorter files give n below that.
            var head = new byte[4096];
            int n;
            using (var stream = File.OpenRead(path)) n = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
            var bytes = head[..n];
            var encoding = TextEncodingDetector.Detect(bytes);
            int bom = TextEncodingDetector.GetPreambleLength(bytes, encoding);
            var text = encoding.GetString(bytes, bom, n - bom);
            // ADIF is tested first, so a CSV whose head contains "<CALL:" is treated as ADIF.
            if (text.Contains("<EOH>", StringComparison.OrdinalIgnoreCase)
                || text.Contains("<CALL:", StringComparison.OrdinalIgnoreCase))
                return Adif;
            // The first non-blank line must parse as a full HAMLOG record.
            var first = text.Split('\n').Select(l => l.TrimEnd('\r')).FirstOrDefault(l => l.Trim().Length > 0);
            if (first is not null && HamlogCsvFormat.ToQso(CsvParser.ParseLine(first), out _) is not null)
                return HamlogCsv;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 読めなければ拡張子だけで選ぶ (読み込みの失敗は取り込みの中で知らせる)
        }
        var extension = Path.GetExtension(path);
        // The extension match ignores case.
        return Importers.FirstOrDefault(i => i.Extensions.Contains(extension, StringComparer.OrdinalIgnoreCase));
    }
}
