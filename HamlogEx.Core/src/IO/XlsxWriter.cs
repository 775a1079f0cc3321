using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Text;

namespace HamlogEx.Core.IO;

/// <summary>
/// 表を Excel ブック (.xlsx) に書く。SpreadsheetML の最小の部品 (ブック、シート、書式) を
/// zip にまとめるだけなので、追加のパッケージは要らない。文字列はセルに直接書く (共有文字列表は使わない)。
/// </summary>
public sealed class XlsxWriter
{
    private readonly List<XlsxSheet> _sheets = [];

    /// <summary>シートを追加する。Excel で使えない文字は除き、31 文字に切り、重複する名前には番号を付ける。</summary>
    public XlsxSheet AddSheet(string name)
    {
        // Strips the characters Excel rejects in sheet names; a null name is treated as empty.
        var baseName = string.Concat((name ?? string.Empty).Where(c => "[]:*?/\\".IndexOf(c) < 0)).Trim();
        if (baseName.Length == 0) baseName = "Sheet";
        if (baseName.Length > 31) baseName = baseName[..31];
        var unique = baseName;
        // Names are compared without case. A second "Log" becomes "Log (2)" and a third "Log (3)".
        // The base is cut so base plus suffix stays within 31: a 31-character base keeps 27
        // characters before " (2)".
        for (int i = 2; _sheets.Any(s => s.Name.Equals(unique, StringComparison.OrdinalIgnoreCase)); i++)
        {
            var suffix = $" ({i})";
            unique = baseName[..Math.Min(baseName.Length, 31 - suffix.Length)] + suffix;
        }
        var sheet = new XlsxSheet(unique);
        _sheets.Add(sheet);
        return sheet;
    }

    /// <summary>ブックを書く。一時ファイルに書いてから置き換えるので、失敗しても前のファイルは残る。</summary>
    public void Save(string path)
    {
        // A workbook needs at least one sheet, so an empty writer still produces "Sheet1".
        if (_sheets.Count == 0) AddSheet("Sheet1");
        var full = Path.GetFullPath(path);
        var tmp = full + ".tmp";
        using (var zip = ZipFile.Open(tmp, ZipArchiveMode.Create))
        {
            // Each sheet part needs its own Override. The number i + 1 must match the names used
            // in workbook.xml.rels and in the sheet loop below.
            Write(zip, "[Content_Types].xml",
                "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                + "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>"
                + string.Concat(_sheets.Select((_, i) => $"<Override PartName=\"/xl/worksheets/sheet{i + 1}.xml\" "
                    + "ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>"))
                + "</Types>");
            Write(zip, "_rels/.rels",
                "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/>"
                + "</Relationships>");
            Write(zip, "xl/workbook.xml",
                "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" "
                + "xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>"
                + string.Concat(_sheets.Select((s, i) => $"<sheet name=\"{Escape(s.Name)}\" sheetId=\"{i + 1}\" r:id=\"rId{i + 1}\"/>"))
                + "</sheets></workbook>");
            // The styles relationship takes the id after the sheets, so it never collides with
            // rId1..rIdN. With 3 sheets it is rId4.
            Write(zip, "xl/_rels/workbook.xml.rels",
                "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + string.Concat(_sheets.Select((_, i) => $"<Relationship Id=\"rId{i + 1}\" "
                    + "Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" "
                    + $"Target=\"worksheets/sheet{i + 1}.xml\"/>"))
                + $"<Relationship Id=\"rId{_sheets.Count + 1}\" "
                + "Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/>"
                + "</Relationships>");
            // 書式 0 = 標準、1 = 太字 (見出し)
            Write(zip, "xl/styles.xml",
                "<styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">"
                + "<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font></fonts>"
                + "<fills count=\"2\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill></fills>"
                + "<borders count=\"1\"><border><left/><right/><top/><bottom/><diagonal/></border></borders>"
                + "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>"
                + "<cellXfs count=\"2\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/>"
                + "<xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyFont=\"1\"/></cellXfs>"
                + "</styleSheet>");
            // Sheet files are numbered by list position, the same order as in workbook.xml, so the
            // first added sheet is the first tab.
            for (int i = 0; i < _sheets.Count; i++)
                Write(zip, $"xl/worksheets/sheet{i + 1}.xml", _sheets[i].ToXml());
        }
        File.Move(tmp, full, overwrite: true);
    }

    private static void Write(ZipArchive zip, string name, string xml)
    {
        // No BOM, because the declaration already states UTF-8. The using closes the entry stream
        // before the next CreateEntry, since a zip in Create mode allows only one open entry at a
        // time.
        using var writer = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
        writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\r\n");
        writer.Write(xml);
    }

    /// <summary>XML の文字データとして書けない制御文字を除いて実体参照にする。</summary>
    internal static string Escape(string text)
        => SecurityElement.Escape(string.Concat(text.Where(c => c is '\t' or '\n' or '\r' || !char.IsControl(c))));
}

/// <summary><see cref="XlsxWriter"/> の 1 シート。行は追加した順に並ぶ。</summary>
public sealed class XlsxSheet
{
    private readonly List<(object?[] Values, bool Header)> _rows = [];
    /// <summary>
    /// Sorted so the &lt;col&gt; elements come out in ascending column order.
    /// </summary>
    private readonly SortedDictionary<int, double> _widths = [];

    internal XlsxSheet(string name) => Name = name;

    public string Name { get; }

    /// <summary>行を追加する。数値は数値のセル、null と DBNull は空のセル、ほかは文字列になる。</summary>
    public void AddRow(params object?[] values) => _rows.Add((values, false));

    /// <summary>太字の見出し行を追加する。</summary>
    public void AddHeader(params string[] headers) => _rows.Add((headers, true));

    /// <summary>列 (0 から数える) の幅を文字数で決める。</summary>
    public XlsxSheet SetColumnWidth(int column, double width)
    {
        _widths[column] = width;
        return this;
    }

    internal string ToXml()
    {
        var sb = new StringBuilder("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">");
        if (_widths.Count > 0)
        {
            sb.Append("<cols>");
            foreach (var (column, width) in _widths)
                sb.Append(CultureInfo.InvariantCulture, $"<col min=\"{column + 1}\" max=\"{column + 1}\" width=\"{width}\" customWidth=\"1\"/>");
            sb.Append("</cols>");
        }
        sb.Append("<sheetData>");
        for (int r = 0; r < _rows.Count; r++)
        {
            sb.Append(CultureInfo.InvariantCulture, $"<row r=\"{r + 1}\">");
            var (values, header) = _rows[r];
            for (int c = 0; c < values.Length; c++)
                AppendCell(sb, CellName(c) + (r + 1).ToString(CultureInfo.InvariantCulture), values[c], header);
            sb.Append("</row>");
        }
        sb.Append("</sheetData></worksheet>");
        return sb.ToString();
    }

    private static void AppendCell(StringBuilder sb, string reference, object? value, bool header)
    {
        var style = header ? " s=\"1\"" : string.Empty;
        switch (value)
        {
            // No <c> element is written at all, so the cell is absent rather than holding an empty
            // string.
            case null or DBNull:
                return;
            case byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal:
                // Invariant formatting so the decimal separator is always '.'.
                var number = Convert.ToString(value, CultureInfo.InvariantCulture);
                sb.Append(CultureInfo.InvariantCulture, $"<c r=\"{reference}\"{style}><v>{number}</v></c>");
                return;
            default:
                // IFormattable values such as DateTime are written as invariant text, not as Excel
                // date serials.
                var text = value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value.ToString() ?? string.Empty;
                sb.Append(CultureInfo.InvariantCulture,
                    $"<c r=\"{reference}\" t=\"inlineStr\"{style}><is><t xml:space=\"preserve\">{XlsxWriter.Escape(text)}</t></is></c>");
                return;
        }
    }

    /// <summary>列番号 (0 から) を A, B, …, Z, AA, … にする。</summary>
    private static string CellName(int column)
    {
        var name = string.Empty;
        // Bijective base 26: column 25 gives "Z", column 26 gives "AA", and column 701 gives "ZZ".
        for (int n = column + 1; n > 0; n = (n - 1) / 26)
            name = (char)('A' + (n - 1) % 26) + name;
        return name;
    }
}
