/*
 * Converts Turbo-QSL template text into a card PrintDefinition plus notes on what could not be
 * carried over exactly. ImportFile decodes the file bytes and passes the text and the file's
 * folder to Import. Import splits the text into lines, strips labels and comments, and dispatches
 * each line by its first character to the shared State. A FormatException on one line becomes a
 * note and conversion carries on with the next line. The helpers below handle quote-aware
 * splitting, literal joining, item codes (!xx) as placeholders, '?' conditions as expressions, and
 * colour conversion.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using HamlogEx.Core.IO;
using HamlogEx.Core.Models;

namespace HamlogEx.Core.Qsl;

/// <summary>
/// Turbo-QSL 0.83 のテンプレート（*.QTP / *.QFT）を HamlogEx の PrintDefinition に変換する。
/// </summary>
public static partial class TurboQslImporter
{
    /// <summary>
    /// Turbo-QSL の位置指定単位（印刷位置 1 = 0.1 mm）から mm への換算。
    /// </summary>
    private const double PositionUnitsPerMm = 10.0;

    /// <summary>
    /// アイテムコードと HamlogEx の差し込み書式の対応。
    /// </summary>
    private static readonly Dictionary<string, string> Items = new(StringComparer.Ordinal)
    {
        ["cp"] = "{Call}",
        ["CP"] = "{Call}",
        ["DY"] = "{Date:yyyy}",
        ["Dy"] = "{Date:yy}",
        ["DM"] = "{Date:MM}",
        ["Dm"] = "{Date:%M}",
        ["DJ"] = "{Date:MMM}",
        ["DD"] = "{Date:dd}",
        ["Dd"] = "{Date:%d}",
        ["DT"] = "{Date:yy/MM/dd}",
        ["TH"] = "{Time:HH}",
        ["Th"] = "{Time:%H}",
        ["TM"] = "{Time:mm}",
        ["Tm"] = "{Time:%m}",
        ["HR"] = "{His}",
        ["hR"] = "{His:R}",
        ["hS"] = "{His:S}",
        ["hT"] = "{His:T}",
        ["MR"] = "{My}",
        ["FR"] = "{Freq}",
        ["Fr"] = "{Freq}",
        ["Bt"] = "{Band}",
        ["Br"] = "{Band}",
        ["MD"] = "{Mode}",
        ["JC"] = "{Code}",
        ["Jc"] = "{Code}",
        ["QT"] = "{Qth}",
        ["NA"] = "{Name}",
        ["GL"] = "{Grid}",
        ["RG"] = "{Rig}",
        ["Pw"] = "{Pwr}",
        ["AN"] = "{Ant}",
        ["Hi"] = "{AntH}",
        ["Rm"] = "{RigRmks}",
        ["Lc"] = "{RigLoc}",
        ["Et"] = "{RigEtc}",
        ["r1"] = "{Rmks1}",
        ["r2"] = "{Rmks2}",
        ["Nw"] = "{Date:dd/MMM/yyyy}",
        ["NW"] = "{Date:yyyy/MM/dd}",
        ["nW"] = "{Date:yyyy-MM-dd}",
    };

    /// <summary>
    /// HamlogEx に同名のフィールドはないが、近い値を印字項目として保持しているもの。
    /// そのまま説明なく無視すると印刷内容から消えてしまうため、差分を注釈して近似する。
    /// </summary>
    private static readonly Dictionary<string, string> ApproxItems = new(StringComparer.Ordinal)
    {
        ["R1"] = "{Rmks1}",
        ["R2"] = "{Rmks2}",
        ["Rp"] = "{Rmks1}",
        ["F0"] = "{Freq}",
        ["F1"] = "{Freq}",
        ["F2"] = "{Freq}",
        ["F3"] = "{Freq}",
        ["F4"] = "{Freq}",
        ["F5"] = "{Freq}",
        ["F6"] = "{Freq}",
        ["F7"] = "{Freq}",
        ["F8"] = "{Freq}",
        ["F9"] = "{Freq}",
    };

    /// <summary>
    /// テンプレートファイルを変換する。
    /// </summary>
    public static TurboQslImportResult ImportFile(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // Encoding is detected from the raw bytes, and Shift-JIS is allowed as the fallback.
        var encoding = TextEncodingDetector.Detect(bytes, fallbackShiftJis: true);
        // The preamble length is skipped so that a byte order mark does not end up as text at the
        // start of the first line.
        var preamble = TextEncodingDetector.GetPreambleLength(bytes, encoding);
        var text = encoding.GetString(bytes, preamble, bytes.Length - preamble);

        var name = Path.GetFileNameWithoutExtension(path);
        // The absolute folder of the file becomes the base for relative image paths.
        return Import(text, name, Path.GetDirectoryName(Path.GetFullPath(path)));
    }

    /// <summary>
    /// テンプレート本文を変換する。
    /// </summary>
    public static TurboQslImportResult Import(string text, string name, string? baseDirectory = null)
    {
        // The default card settings are kept, but its elements are cleared so only the template's
        // output remains. MaxQsosPerItem stays 1 unless #MaxCall changes it.
        var def = PrintDefinition.CreateDefault(PrintKind.Card);
        def.Elements.Clear();
        def.Name = name;
        def.MaxQsosPerItem = 1;

        var result = new TurboQslImportResult { Definition = def };
        var state = new State(result, baseDirectory);
        // CRLF and lone CR both become LF, so line numbers count from 1 whatever the line endings.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

        for (var i = 0; i < lines.Length; i++)
        {
            var lineNo = i + 1;
            var raw = lines[i];

            // #Text は End まで複数行を1つのテキスト要素に積む
            if (state.TextBlock is not null)
            {
                // Inside a block only an #End line, label allowed, closes it. Other lines are kept
                // raw with trailing spaces trimmed, so ';' and labels stay part of the text.
                if (IsCommand(StripLabel(raw.Trim()), "End"))
                {
                    state.FlushTextBlock(lineNo);
                    continue;
                }
                state.TextBlock.Add(raw.TrimEnd());
                continue;
            }

            // The label is removed before the comment, so a line like "*10 ;note" ends up empty
            // and is skipped.
            var line = StripComment(StripLabel(raw.Trim())).Trim();
            if (line.Length == 0)
            {
                continue;
            }

            try
            {
                if (line[0] == '?')
                {
                    state.Condition(line, lineNo, raw);
                }
                else if (line[0] == '#')
                {
                    state.Command(line, lineNo, raw);
                }
                else if (line[0] == '$')
                {
                    // '$' lines are recorded as control flow and not carried out.
                    state.Note(lineNo, TurboQslNoteKind.ControlFlow, line, raw);
                }
                else
                {
                    state.Note(lineNo, TurboQslNoteKind.UnsupportedCommand, line, raw);
                }
            }
            catch (FormatException e)
            {
                // Only FormatException is caught here. Conditions deal with their own
                // NotSupportedException, and any other exception stops the import.
                state.Note(lineNo, TurboQslNoteKind.InvalidArgument, e.Message, raw);
            }
        }

        if (state.TextBlock is not null)
        {
            // An unterminated #Text block is still emitted, with its notes charged to the last
            // line.
            state.FlushTextBlock(lines.Length);
        }

        return result;
    }

    /// <summary>
    /// Matches '*' followed by digits and optional whitespace, so "*10 #Print ..." becomes "#Print
    /// ...".
    /// </summary>
    [GeneratedRegex(@"^\*\d+\s*")]
    private static partial Regex Label();

    /// <summary>
    /// 行頭のラベル（*nn）を取り除く。
    /// </summary>
    private static string StripLabel(string line) => Label().Replace(line, string.Empty);

    /// <summary>
    /// コメント（; 以降）を取り除く。文字列リテラル内の ; は除く。
    /// </summary>
    internal static string StripComment(string line)
    {
        // A quote toggles the in-string state, so a doubled "" toggles twice and stays in step.
        // For example, #Print 1,2,"a;b" ;c keeps "a;b" and drops ";c".
        var inString = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (c == '"')
            {
                inString = !inString;
                continue;
            }

            if (c == ';' && !inString)
            {
                return line[..i];
            }
        }

        return line;
    }

    private static bool IsCommand(string line, string name)
    {
        if (!line.StartsWith('#'))
        {
            return false;
        }

        var (cmd, _) = SplitCommand(line);
        return cmd.Equals(name, StringComparison.OrdinalIgnoreCase);
    }

    private static (string name, string argsRaw) SplitCommand(string line)
    {
        // The name is the run of letters, digits or underscores after '#'. An optional '=' after
        // it is dropped, so "#FontSize=12" gives ("FontSize", "12").
        var i = 1;
        while (i < line.Length && (char.IsLetterOrDigit(line[i]) || line[i] == '_'))
        {
            i++;
        }

        var name = line[1..i];
        var rest = line[i..].Trim();
        if (rest.StartsWith('='))
        {
            rest = rest[1..].Trim();
        }

        return (name, rest);
    }

    /// <summary>
    /// 引数をカンマで分ける。文字列リテラル内のカンマは分割しない。
    /// </summary>
    internal static List<string> SplitArgs(string args)
    {
        // Quotes are kept in each piece for Unquote to handle later. Empty input gives no
        // arguments, "a,,b" gives three pieces, and "a," gives "a" and an empty piece.
        var result = new List<string>();
        var sb = new StringBuilder();
        var inString = false;
        foreach (var c in args)
        {
            if (c == '"')
            {
                inString = !inString;
            }

            if (c == ',' && !inString)
            {
                result.Add(sb.ToString().Trim());
                sb.Clear();
                continue;
            }

            sb.Append(c);
        }

        if (sb.Length > 0 || result.Count > 0)
        {
            result.Add(sb.ToString().Trim());
        }

        return result;
    }

    /// <summary>
    /// 文字定数 "..." を連結した式を 1 本の文字列にする。
    /// 引用符の外にある連結子（+ &amp;）と空白は出力に現れない。
    /// </summary>
    internal static string Unquote(string s)
    {
        s = s.Trim();
        // Text without quotes is returned just trimmed, so spaces and '+' in it survive.
        if (!s.Contains('"'))
        {
            return s;
        }

        var sb = new StringBuilder();
        var inString = false;
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            if (c == '"')
            {
                // リテラル内の "" はエスケープされた引用符
                if (inString && i + 1 < s.Length && s[i + 1] == '"')
                {
                    sb.Append('"');
                    i++;
                    continue;
                }

                inString = !inString;
                continue;
            }

            // Outside literals, '+', '&' and whitespace are dropped and everything else is kept.
            // For example, "73 " + "de" gives "73 de", and "TNX" !cp gives "TNX!cp".
            if (!inString && (c is '+' or '&' || char.IsWhiteSpace(c)))
            {
                continue;
            }

            sb.Append(c);
        }

        return sb.ToString();
    }

    private static double Number(string s)
    {
        var t = s.Trim();
        // Invariant culture, so '.' is always the decimal point. Failure throws FormatException,
        // which Import records for the line.
        if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
        {
            return v;
        }

        throw new FormatException(t);
    }

    private static double Mm(string s)
    {
        // Converts 0.1 mm units to millimetres at two decimals, so "155" gives 15.5.
        return Math.Round(Number(s) / PositionUnitsPerMm, 2);
    }

    /// <summary>
    /// '!' followed by a letter and a letter or digit. An optional suffix of ",n,n", "+n"/"-n" or
    /// "$X" is consumed with it.
    /// </summary>
    [GeneratedRegex(@"!(?<code>[A-Za-z][A-Za-z0-9])(?<extra>(,\d+,\d+)|([+-]\d+)|(\$[A-Z]))?")]
    private static partial Regex ItemToken();

    /// <summary>
    /// アイテム参照（!xx）を HamlogEx の差し込み書式へ翻訳する。
    /// </summary>
    internal static string ConvertItems(string text, Action<TurboQslNoteKind, string> note)
    {
        // Lookup is case-sensitive: Items first, then ApproxItems with a note, otherwise the token
        // is left as written with an UnsupportedItem note. For example, "!cp,3,5" becomes "{Call}"
        // with an Approximated note, because the suffix is dropped.
        return ItemToken().Replace(text, m =>
        {
            var code = m.Groups["code"].Value;
            var extra = m.Groups["extra"].Value;
            if (Items.TryGetValue(code, out var mapped))
            {
                if (extra.Length > 0)
                {
                    note(TurboQslNoteKind.Approximated, $"{m.Value} → {mapped}");
                }

                return mapped;
            }

            if (ApproxItems.TryGetValue(code, out var approx))
            {
                note(TurboQslNoteKind.Approximated, $"{m.Value} → {approx}");
                return approx;
            }

            note(TurboQslNoteKind.UnsupportedItem, m.Value);
            return m.Value;
        });
    }

    /// <summary>
    /// A condition is '?', an optional '!' for negation, then either "$$" and a letter or letters
    /// with optional trailing digits, and the rest of the line as the argument.
    /// </summary>
    [GeneratedRegex(@"^\?\s*(?<not>!)?\s*(?<name>\$\$[A-Za-z]|[A-Za-z]+\d*)\s*(?<arg>.*)$")]
    private static partial Regex ConditionLine();

    /// <summary>
    /// 条件行（?名前 引数）を条件式へ翻訳する。?End は直前の条件を閉じる。
    /// 翻訳できない条件は NotSupportedException を投げる。
    /// </summary>
    internal static string? ConvertCondition(string line, out bool isEnd)
    {
        isEnd = false;
        var m = ConditionLine().Match(line.Trim());
        if (!m.Success)
        {
            throw new NotSupportedException(line);
        }

        var name = m.Groups["name"].Value;
        var negate = m.Groups["not"].Success;
        // The argument is joined from its literals before it is quoted into Qsl or Rmks
        // comparisons.
        var arg = Unquote(m.Groups["arg"].Value.Trim());

        if (name.Equals("End", StringComparison.OrdinalIgnoreCase))
        {
            isEnd = true;
            return null;
        }

        // Names are matched without regard to case. For example, ?Qsl1 "J" gives Qsl1="J" and
        // ?!Rcv gives not (Rcvd). Freq is accepted only when BandPlan yields a band; anything else
        // throws NotSupportedException.
        var expr = name.ToUpperInvariant() switch
        {
            "RCV" => "Rcvd",
            "POTBL" => "Portable",
            "UTC" => "Utc",
            "NAME" => "Name",
            "QSLM" => "Manager",
            "QSL1" => "Qsl1=" + Quote(arg),
            "QSL2" => "Qsl2=" + Quote(arg),
            "QSL3" => "Qsl3=" + Quote(arg),
            "RMSTR" => $"(Rmks1*={Quote(arg)} or Rmks2*={Quote(arg)})",
            "CLUB" => "Club",
            "DXST" => "Dx",
            "FREQ" when BandPlan.TryParseHamlogFrequency(arg, out _, out var band) && band is not null => "Band=" + band.Name,
            _ => throw new NotSupportedException(line),
        };

        return negate ? "not (" + expr + ")" : expr;
    }

    /// <summary>
    /// 色指定（#RRGGBB・#AARRGGBB・&amp;H/0x/$ の 16 進・10 進の BGR 値）を #AARRGGBB に変換する。
    /// </summary>
    internal static string ParseColor(string text)
    {
        var t = Unquote(text).Trim();
        // #RRGGBB gains an FF alpha and #AARRGGBB is uppercased. A '#' value of any other length
        // falls through to decimal parsing and throws.
        if (t.StartsWith('#') && (t.Length == 7 || t.Length == 9))
        {
            return t.Length == 7 ? "#FF" + t[1..].ToUpperInvariant() : t.ToUpperInvariant();
        }

        long value;
        if (t.StartsWith("&H", StringComparison.OrdinalIgnoreCase) || t.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            // Both &H and 0x take hexadecimal, and a trailing '&' is trimmed first.
            if (!long.TryParse(t[2..].TrimEnd('&'), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
            {
                throw new FormatException(t);
            }
        }
        else if (t.StartsWith('$'))
        {
            if (!long.TryParse(t[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
            {
                throw new FormatException(t);
            }
        }
        else if (!long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
        {
            throw new FormatException(t);
        }

        // Numbers are read as BGR, with red in the low byte and anything above 24 bits ignored.
        // For example, &H0000FF gives #FFFF0000 and 65280 gives #FF00FF00.
        var r = value & 0xFF;
        var g = (value >> 8) & 0xFF;
        var b = (value >> 16) & 0xFF;
        return $"#FF{r:X2}{g:X2}{b:X2}";
    }

    /// <summary>
    /// 条件式の文字列定数として引用符で囲む。
    /// </summary>
    internal static string Quote(string v) => "\"" + v.Replace("\"", "\"\"") + "\"";
}
