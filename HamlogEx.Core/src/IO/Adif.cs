/*
 * Reads and writes ADIF records and maps mode names between the internal form and ADIF's
 * MODE/SUBMODE pair. Parse scans raw bytes for tags and decodes only each field's value with the
 * given encoding. When the tag characters are not single bytes, it falls back to ParseChars on a
 * decoded string. Both return one case-insensitive field dictionary per record. WriteField writes
 * length counts in the same byte sense that Parse reads, and ToAdifMode and FromAdifMode use the
 * SubmodeParent grouping in opposite directions.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace HamlogEx.Core.IO;

/// <summary>ADIF のサブモードと親モードの対応。</summary>
public static class Adif
{
    /// <summary>
    /// Maps each submode to its ADIF parent mode, keyed case-insensitively. The four parent values
    /// used here are the same four that FromAdifMode checks before it trusts a submode.
    /// </summary>
    private static readonly Dictionary<string, string> SubmodeParent = new(StringComparer.OrdinalIgnoreCase)
    {
        ["FT4"] = "MFSK", ["FST4"] = "MFSK", ["JS8"] = "MFSK", ["Q65"] = "MFSK",
        ["PSK31"] = "PSK", ["PSK63"] = "PSK", ["PSK125"] = "PSK",
        ["USB"] = "SSB", ["LSB"] = "SSB",
        ["C4FM"] = "DIGITALVOICE", ["DSTAR"] = "DIGITALVOICE", ["FREEDV"] = "DIGITALVOICE", ["DMR"] = "DIGITALVOICE",
        // ADIF 3.1.5 追加
        ["FST4W"] = "MFSK", ["BPSK31"] = "PSK",
    };

    /// <summary>
    /// ADIF テキストを解析して QSO ごとのフィールド辞書を返す。
    /// ADIF ファイルはエンコーディングが不明なことが多いため、バイト列を
    /// テキストにせず '&lt;' のバイト走査で解析し、データ部のみ指定エンコーディングで復号する
    /// （日本語などマルチバイト文字が長さ指定通りに取り出される）。
    /// '&lt;' '&gt;' ':' とインデックスは ASCII なのでエンコーディング非依存。
    /// </summary>
    public static List<Dictionary<string, string>> Parse(ReadOnlySpan<byte> data, Encoding encoding)
    {
        // Encodings where '<' takes more than one byte (UTF-16 and wider) cannot be scanned byte
        // by byte, so the input minus its preamble is decoded whole and parsed by character.
        if (encoding.GetByteCount("<") != 1) // UTF-16 系は従来の文字列版で解析
        {
            int preamble = TextEncodingDetector.GetPreambleLength(data, encoding);
            return ParseChars(encoding.GetString(data[preamble..]));
        }

        var result = new List<Dictionary<string, string>>();
        var current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int pos = TextEncodingDetector.GetPreambleLength(data, encoding);
        // A UTF-8 byte order mark is also skipped when the detector reported no preamble for the
        // given encoding.
        if (pos == 0 && data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF) pos = 3;

        while (pos < data.Length && (data[pos] is (byte)'\t' or (byte)'\r' or (byte)' ' or (byte)'\n')) pos++;
        // A header starts with text rather than '<', and its fields are ignored until EOH. A file
        // whose first non-whitespace byte is '<' has no header.
        bool inHeader = pos < data.Length && data[pos] != (byte)'<';

        while (pos < data.Length)
        {
            int lt = data[pos..].IndexOf((byte)'<');
            if (lt < 0) break;
            pos += lt + 1; // '<' の直後

            int gt = data[pos..].IndexOf((byte)'>');
            if (gt < 0) break;

            // With a single-byte '<', the tag name and length are ASCII bytes, so ASCII decoding
            // works whatever the value encoding is.
            string tag = Encoding.ASCII.GetString(data[pos..(pos + gt)]);
            pos += gt + 1;

            // A tag splits into name, length and an optional type; for example "QSO_DATE:8:D"
            // gives three parts, and the type part is never read.
            string[] t = tag.Split(':');
            string name = t[0].Trim().ToUpperInvariant();
            if (name == "EOH")
            {
                inHeader = false;
                // Clearing drops any fields read before EOH when the file had no header text, so
                // they do not reach the first record.
                current.Clear();
                continue;
            }
            if (name == "EOR")
            {
                // A record is kept only once the header is over and only if it has a field, so
                // consecutive EOR tags add no empty records.
                if (!inHeader && current.Count > 0) result.Add(current);
                current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                continue;
            }
            // Tags with no length, or with a sign or spaces in it, are skipped without consuming a
            // value, because NumberStyles.None accepts digits only.
            if (t.Length < 2 || !int.TryParse(t[1], NumberStyles.None, CultureInfo.InvariantCulture, out int length)) continue;
            // ADIF では長さは「バイト数」。残りより大きい指定は残りに丸める
            length = Math.Min(length, data.Length - pos);
            // The value is exactly length bytes. A three-character Japanese name stored as UTF-8
            // is written <NAME:9> and is decoded whole here.
            string value = encoding.GetString(data[pos..(pos + length)]);
            pos += length;
            // A repeated field name overwrites the earlier value.
            if (!inHeader) current[name] = value;
        }

        // Data that ends without a final EOR still yields its last record, but only when that
        // record carries CALL.
        if (current.Count > 0 && current.ContainsKey("CALL")) result.Add(current);
        return result;
    }

    private static List<Dictionary<string, string>> ParseChars(string text)
    {
        var result = new List<Dictionary<string, string>>();
        var current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int pos = 0;
        while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
        bool inHeader = pos < text.Length && text[pos] != '<';

        while (pos < text.Length)
        {
            int lt = text.IndexOf('<', pos);
            if (lt < 0) break;
            int gt = text.IndexOf('>', lt + 1);
            if (gt < 0) break;
            string[] t = text.Substring(lt + 1, gt - lt - 1).Split(':');
            pos = gt + 1;
            string name = t[0].Trim().ToUpperInvariant();
            if (name == "EOH") { inHeader = false; current.Clear(); continue; }
            if (name == "EOR")
            {
                if (!inHeader && current.Count > 0) result.Add(current);
                current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                continue;
            }
            if (t.Length < 2 || !int.TryParse(t[1], NumberStyles.None, CultureInfo.InvariantCulture, out int length)) continue;
            // Here the length counts characters rather than bytes, because the text is already
            // decoded.
            length = Math.Min(length, text.Length - pos);
            if (!inHeader) current[name] = text.Substring(pos, length);
            pos += length;
        }
        if (current.Count > 0 && current.ContainsKey("CALL")) result.Add(current);
        return result;
    }

    /// <summary>ADIF のフィールドを1つ書く（値は指定エンコーディング上のバイト長で記録する）。</summary>
    public static void WriteField(TextWriter w, Encoding encoding, string name, string? value)
    {
        // Null or empty values write nothing, so an absent field and an empty one read back the
        // same way.
        if (string.IsNullOrEmpty(value)) return; // 値が空白のフィールドは記録しない
        w.Write('<');
        w.Write(name);
        w.Write(':');
        // The length is the value's byte count in encoding, so the writer must output in that same
        // encoding for Parse to read the value back whole. The trailing space separates fields.
        w.Write(encoding.GetByteCount(value).ToString(CultureInfo.InvariantCulture));
        w.Write('>');
        w.Write(value);
        w.Write(' ');
    }

    /// <summary>(ADIF モード, ADIF サブモード)</summary>
    public static (string AdifMode, string? AdifSubmode) ToAdifMode(string? mode)
    {
        // Blank input maps to an empty mode with no submode.
        if (string.IsNullOrWhiteSpace(mode)) return (string.Empty, null);
        string m = mode.Trim().ToUpperInvariant();
        // 旧サブモードの綴りを ADIF 3.1.5 の綴りに寄せる
        if (m is "D-STAR" or "DV") m = "DSTAR";
        // A known submode returns its parent along with itself; for example "usb" gives (SSB, USB)
        // and "D-STAR" gives (DIGITALVOICE, DSTAR). Anything else becomes the mode itself, as "cw"
        // gives (CW, null).
        return SubmodeParent.TryGetValue(m, out string? parent) ? (parent, m) : (m, null);
    }

    public static string FromAdifMode(string? mode, string? submode)
    {
        // The submode is used only when mode is null or one of the four parents, so (MFSK, FT4)
        // gives FT4 while (CW, X) gives CW. An empty-string mode does not count as null.
        if (!string.IsNullOrWhiteSpace(submode)
            && (mode is null || mode.Equals("MFSK", StringComparison.OrdinalIgnoreCase)
                             || mode.Equals("PSK", StringComparison.OrdinalIgnoreCase)
                             || mode.Equals("DIGITALVOICE", StringComparison.OrdinalIgnoreCase)
                             || mode.Equals("SSB", StringComparison.OrdinalIgnoreCase)))
        {
            string s = submode.Trim().ToUpperInvariant();
            return s == "DSTAR" ? "DV" : s; // ADIF の DSTAR は内部モード DV
        }
        return (mode ?? string.Empty).Trim().ToUpperInvariant();
    }
}
