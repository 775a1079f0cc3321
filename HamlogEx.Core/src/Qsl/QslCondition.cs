/*
 * Parses a text filter into a tree of nodes and evaluates that tree against one contact at a time
 * to decide whether the contact goes into QSL output. Parse hands the text to a Parser, which
 * tokenizes everything in its constructor and then builds And, Or, Not, truthy and comparison
 * nodes by recursive descent, recording each field name it meets. Evaluate walks the tree and
 * pulls each field's string value through a callback; the Qso overload supplies that callback from
 * QsoFields.Get. Check chains TryParse and Evaluate, letting blank text pass and returning
 * whenInvalid for text that fails to parse.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using HamlogEx.Core.Models;

namespace HamlogEx.Core.Qsl;

/// <summary>
/// QSL出力の条件式。交信 1 件ごとに式を評価し、出力するかを決める。
///
///   構文:   複合 := 項 ( ( && | || ) 項 )*      ※ && は || より強い。空白で並べた項は && とみなす
///           項   := [!] ( '(' 複合 ')' | 比較 )
///           比較 := フィールド [ 演算子 値 ]    ※ 演算子なしは真偽値扱い
///   && || ! の代わりに and or not も書ける。
///   値:   ダブルクォートか単一引用符で囲んだ文字列、または囲まない語。囲んだ中では引用符を重ねるとその文字になる。
///         囲まない値は | で区切って複数の候補を書ける
///
///   フィールド: 書式文字列と同じ名前のほか、次のもの
///               Qsl, Qsl1〜3, Rcvd, Sent, Portable, Dx, Club, Manager, Utc,
///               Power, Station, Continent, Dxcc, Prefix, State, Hqsl, Eqsl, Lotw,
///               FreqMHz, Freq(MHz、未記録は標準周波数), Year, Month, Hour
///
///   複数値のフィールド（UserList）は、値の 1 つでも一致すれば真とする
///   比較演算子: = (==) != (&lt;&gt;) ^= $= *= ~= &lt; &lt;= &gt; &gt;=。~= は正規表現（照合時間に上限付き）
///   大小比較は両辺が数値に読めるときだけ真になり得る
/// </summary>
public sealed class QslCondition
{
    /// <summary>
    /// Set once in the constructor, so one parsed condition can be evaluated any number of times.
    /// </summary>
    private readonly Node _root;

    private QslCondition(string text, Node root, IReadOnlyList<string> fields)
    {
        Text = text;
        _root = root;
        Fields = fields;
    }

    /// <summary>元の式（前後の空白を除いたもの）。</summary>
    public string Text { get; }

    /// <summary>式が参照しているフィールド名（出現順・重複なし。SQLの先回り取得に使う）。</summary>
    public IReadOnlyList<string> Fields { get; }

    /// <summary>式を解釈して木を作る。書式の誤りは <see cref="FormatException"/> で通知する。空の式は null。</summary>
    public static QslCondition? Parse(string text)
    {
        // Blank text gives null rather than an always-true tree, so callers must handle null;
        // Check treats it as a pass.
        if (string.IsNullOrWhiteSpace(text)) return null;
        var parser = new Parser(text);
        var root = parser.ParseAll();
        // Distinct keeps the first spelling in order of appearance, so "Dx and dx" gives Fields
        // ["Dx"].
        return new QslCondition(text.Trim(), root, parser.Fields.Distinct(StringComparer.OrdinalIgnoreCase).ToList());
    }

    /// <summary>設定画面用。例外を投げずに解釈できるか調べる。</summary>
    public static bool TryParse(string text, out QslCondition? condition, out string error)
    {
        // Only FormatException is turned into a false result; whitespace-only text returns true
        // with a null condition.
        try
        {
            condition = Parse(text);
            error = string.Empty;
            return true;
        }
        catch (FormatException ex)
        {
            condition = null;
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// <paramref name="getField"/> は検査したいフィールド名を受けて、その値を返す（DB側が未記録なら空文字）。
    /// </summary>
    public bool Evaluate(Func<string, string> getField)
        => _root.Eval(getField);

    /// <summary>
    /// 交信 1 件について評価する。フィールドの値は <see cref="QsoFields.Get"/> で得る。
    /// 日時は表示ゾーンに換算した開始時刻を基準にする。
    /// </summary>
    public bool Evaluate(Qso qso, QslRenderContext? context = null)
    {
        // Without a context, a fresh QslRenderContext decides the display zone used for Year,
        // Month and Hour.
        var ctx = context ?? new QslRenderContext();
        return Evaluate(name => QsoFields.Get(name, qso, ctx));
    }

    /// <summary>
    /// 条件式が未設定（空）のときは通す。解釈できないときは <paramref name="whenInvalid"/> を返す（既定: 通す）。<br/>
    /// 解釈できない式は <see cref="TryParse"/> で検知して設定画面で知らせる。
    /// </summary>
    public static bool Check(string? text, Qso qso, QslRenderContext? context = null, bool whenInvalid = true)
    {
        if (string.IsNullOrWhiteSpace(text)) return true;
        // The error text is discarded here; with the default whenInvalid, a broken expression lets
        // every contact through.
        return TryParse(text, out var condition, out _) ? condition?.Evaluate(qso, context) ?? true : whenInvalid;
    }

    public override string ToString() => Text;

    /// <summary>条件式で使えるフィールド名の一覧（書式の名前と条件専用の名前。重複なし）。</summary>
    public static IReadOnlyList<string> FieldNames { get; } =
        QslPlaceholders.Names.Concat(QsoFields.ConditionOnlyNames).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();


    // ------------------------------------------------------------------
    // Model
    // ------------------------------------------------------------------

    private abstract class Node
    {
        public abstract bool Eval(Func<string, string> get);
    }

    /// <summary>
    /// The &amp;&amp; short-circuits, so when the left side is false the right side is not
    /// evaluated and its fields are never fetched.
    /// </summary>
    private sealed class AndNode(Node left, Node right) : Node
    {
        public override bool Eval(Func<string, string> get) => left.Eval(get) && right.Eval(get);
    }

    private sealed class OrNode(Node left, Node right) : Node
    {
        /// <summary>
        /// The || short-circuits the same way: a true left side skips the right side.
        /// </summary>
        public override bool Eval(Func<string, string> get) => left.Eval(get) || right.Eval(get);
    }

    private sealed class NotNode(Node inner) : Node
    {
        public override bool Eval(Func<string, string> get) => !inner.Eval(get);
    }

    /// <summary>演算子なしの単独の項。フィールドに値があるか（空でなく 0 でないか）。</summary>
    private sealed class TruthyNode(string field) : Node
    {
        public override bool Eval(Func<string, string> get)
        {
            var v = get(field)?.Trim();
            // Only the exact text "0" counts as false, so "00" or "0.0" is true; whitespace-only
            // values are trimmed to empty and are false.
            return !string.IsNullOrEmpty(v) && v != "0";
        }
    }

    private sealed class CompareNode(string field, string op, IReadOnlyList<string> values, Regex? regex) : Node
    {
        // 複数値のフィールドは、完全一致ではなく「リスト上の値が1つでも一致するか」で判定する。
        // 完全一致だけのままだと、`UserList=3` を書いた式が `3` 以外も含むリスト（`2, 3`）では常に偽になる。
        private readonly bool _multi = QsoFields.MultiValueNames.Contains(field);

        /// <summary>
        /// A null from the getter is treated as an empty value.
        /// </summary>
        public override bool Eval(Func<string, string> get)
        {
            var actual = (get(field) ?? string.Empty).Trim();
            // The is-pattern covers all five operators, so for multi-value fields *= and the
            // numeric comparisons still see the whole joined string.
            if (_multi && op is "=" or "!=" or "^=" or "$=" or "~=")
            {
                // The split is on exactly ", ", so "2, 3" gives ["2", "3"] and UserList=3 hits on
                // the second element.
                var items = actual.Split(", ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // For != each element is tested with =, and the result is negated below: "2, 3"
                // with UserList!=3 gives hit=true and returns false; an empty list gives true for
                // != and false for =.
                var hit = items.Any(item => EvalOne(item, op == "!=" ? "=" : op));  // != は「= に一致する要素がない」と読む
                return op == "!=" ? !hit : hit;
            }
            return EvalOne(actual, op);
        }

        private bool EvalOne(string actual, string op)
        {
            switch (op)
            {
                // values holds the candidates, so the unquoted value "CW|SSB" matches either one.
                case "=": return values.Any(v => Eq(actual, v));
                case "!=": return !values.Any(v => Eq(actual, v));
                case "^=": return values.Any(v => actual.StartsWith(v, StringComparison.OrdinalIgnoreCase));
                case "$=": return values.Any(v => actual.EndsWith(v, StringComparison.OrdinalIgnoreCase));
                case "*=": return values.Any(v => actual.Contains(v, StringComparison.OrdinalIgnoreCase));
                case "~=":
                    // The pattern was compiled in ParseTerm with a 200 ms limit; a timeout counts
                    // as no match.
                    try { return regex!.IsMatch(actual); }
                    catch (RegexMatchTimeoutException) { return false; }
            }

            // 比較（< <= > >=）。両辺が数値に読めないときは「満たさない」（文字列の大小では決めない）。
            if (!TryNumber(actual, out var a) || !TryNumber(values[0], out var b)) return false;
            // Only values[0] is read, and ParseTerm does not split comparison values on '|', so
            // Hour<1|2 compares against "1|2", which is not a number, and is false.
            return op switch
            {
                "<" => a < b,
                "<=" => a <= b,
                ">" => a > b,
                ">=" => a >= b,
                _ => false
            };
        }

        /// <summary>
        /// Equality is case-insensitive first and numeric second, so "7.0" equals "7" and "1e1"
        /// equals "10"; with a leading zero, "07" equals only "07".
        /// </summary>
        private static bool Eq(string actual, string expected)
        {
            // 先頭ゼロ付きの数字列は数値としては比較しない。
            if (string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)) return true;
            if (HasLeadingZero(actual) || HasLeadingZero(expected)) return false;
            return TryNumber(actual, out var x) && TryNumber(expected, out var y) && x == y;
        }

        private static bool HasLeadingZero(string s)
        {
            var t = s.Trim();
            // A lone "0" is not a leading zero, and "0.5" contains '.', so both still compare as
            // numbers.
            return t.Length >= 2 && t[0] == '0' && t.All(char.IsAsciiDigit);
        }

        /// <summary>
        /// NumberStyles.Float with the invariant culture accepts sign, '.', exponent and
        /// surrounding space, but not ',', so "14.074" parses and "1,5" does not.
        /// </summary>
        private static bool TryNumber(string s, out decimal d)
            => decimal.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d);
    }

    private enum Tok
    {
        Ident, Value, Op, And, Or, Not, LParen, RParen, End
    }

    /// <summary>
    /// Position is a 0-based index into the text; messages report Position + 1.
    /// </summary>
    private readonly record struct Token(Tok Kind, string Text, int Position);

    /// <summary>解釈器。シンプルなもの（再帰下降）。</summary>
    private sealed class Parser
    {
        /// <summary>
        /// Two-character operators come before their one-character prefixes, so "&lt;=" is not read
        /// as "&lt;" followed by "=".
        /// </summary>
        private static readonly string[] Ops = ["==", "!=", "<>", "^=", "$=", "*=", "~=", "<=", ">=", "=", "<", ">"];

        private readonly string _text;
        private readonly List<Token> _tokens = [];
        /// <summary>
        /// The End token is always last and nothing consumes it, so Peek stays inside _tokens.
        /// </summary>
        private int _index;

        /// <summary>
        /// Names are kept in order with duplicates; Parse removes the duplicates.
        /// </summary>
        public List<string> Fields { get; } = [];

        public Parser(string text)
        {
            _text = text;
            Tokenize();
        }

        public Node ParseAll()
        {
            var node = ParseOr();
            // Anything left over, such as the ")" in "Dx)", is reported at that token.
            if (Peek.Kind != Tok.End) throw Error($"'{Peek.Text}'");
            return node;
        }

        private Token Peek => _tokens[_index];

        private Token Next() => _tokens[_index++];

        /// <summary>
        /// The reported position is the current token's, which may be later than where the problem
        /// began.
        /// </summary>
        private FormatException Error(string detail) => new($"Invalid condition near {detail} (position {Peek.Position + 1}): {_text}");

        private Node ParseOr()
        {
            var node = ParseAnd();
            while (Peek.Kind == Tok.Or)
            {
                Next();
                // The chain is left-associative: a || b || c becomes Or(Or(a, b), c).
                node = new OrNode(node, ParseAnd());
            }
            return node;
        }

        private Node ParseAnd()
        {
            var node = ParseUnary();
            while (true)
            {
                // && で結んだ項。
                if (Peek.Kind == Tok.And) { Next(); node = new AndNode(node, ParseUnary()); continue; }
                // 空白だけで区切って並べた項も && とみなす。
                if (Peek.Kind is Tok.Not or Tok.LParen or Tok.Ident)
                    node = new AndNode(node, ParseUnary());
                else
                    return node;
            }
        }

        private Node ParseUnary()
        {
            var t = Peek;
            switch (t.Kind)
            {
                case Tok.Not:
                    Next();
                    // ! binds to a single unary, so "!Dx && Rcvd" is (!Dx) && Rcvd, and "!!Dx" is
                    // a double negation.
                    return new NotNode(ParseUnary());
                case Tok.LParen:
                    Next();
                    var inner = ParseOr();
                    if (Peek.Kind != Tok.RParen) throw Error("')' expected");
                    Next();
                    // Parentheses only group and add no node to the tree.
                    return inner;
                case Tok.Ident:
                    return ParseTerm();
                default:
                    throw Error(t.Kind == Tok.End ? "end" : $"'{t.Text}'");
            }
        }

        private Node ParseTerm()
        {
            var name = Peek.Text;
            // Unknown names are rejected while parsing, so evaluation only asks for names that
            // IsKnown accepts.
            if (!QsoFields.IsKnown(name)) throw Error($"unknown field '{name}'");
            Next();
            Fields.Add(name);

            // A bare name becomes a truthy test, but it is still recorded in Fields.
            if (Peek.Kind != Tok.Op) return new TruthyNode(name);

            var op = Next().Text;
            if (op == "==") op = "=";
            if (op == "<>") op = "!=";

            // Unquoted values arrive as Ident, because the tokenizer emits Ident for any word
            // after an operator.
            if (Peek.Kind is not (Tok.Value or Tok.Ident)) throw Error("value expected");
            var valueToken = Next();
            var quoted = valueToken.Kind == Tok.Value;

            Regex? regex = null;
            IReadOnlyList<string> values;

            if (op == "~=")
            {
                // 正規表現は大文字小文字を無視し、照合時間に上限を付ける。
                try { regex = new Regex(valueToken.Text, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200)); }
                catch (ArgumentException ex) { throw Error($"regex: {ex.Message}"); }
                // The raw pattern is also stored as values[0].
                values = [valueToken.Text];
            }
            else switch (op)
            {
                case "<": case "<=": case ">": case ">=":
                    // Comparison values are only trimmed and never split on '|'.
                    values = [valueToken.Text.Trim()];
                    break;
                default:
                    // A quoted value is one literal candidate, so 'a|b' stays whole; unquoted
                    // "a|b" gives ["a", "b"] and "a|" gives ["a", ""].
                    values = quoted
                        ? [valueToken.Text]
                        : [.. valueToken.Text.Split('|').Select(v => v.Trim())];
                    break;
            }

            return new CompareNode(name, op, values, regex);
        }

        // ------------------------------------------------------------------
        // 字句解析
        // ------------------------------------------------------------------

        private void Tokenize()
        {
            string s = _text;
            var i = 0;
            while (i < s.Length)
            {
                var c = s[i];
                // Whitespace only separates tokens; implicit && comes from ParseAnd, not from
                // here.
                if (char.IsWhiteSpace(c)) { i++; continue; }
                var pos = i;

                if (c == '(') { _tokens.Add(new Token(Tok.LParen, "(", i++)); continue; }
                if (c == ')') { _tokens.Add(new Token(Tok.RParen, ")", i++)); continue; }
                // A single & or | is not a token; it falls through to word scanning, which keeps
                // "a|b" together as one value.
                if (c == '&' && i + 1 < s.Length && s[i + 1] == '&') { _tokens.Add(new Token(Tok.And, "&&", i)); i += 2; continue; }
                if (c == '|' && i + 1 < s.Length && s[i + 1] == '|') { _tokens.Add(new Token(Tok.Or, "||", i)); i += 2; continue; }

                if (c is '"' or '\'')
                {
                    var sb = new StringBuilder();
                    i++;
                    var closed = false;
                    while (i < s.Length)
                    {
                        if (s[i] == c)
                        {
                            // A doubled quote is an escaped quote, so 'it''s' yields it's.
                            if (i + 1 < s.Length && s[i + 1] == c) { sb.Append(c); i += 2; continue; }
                            i++;
                            closed = true;
                            break;
                        }
                        sb.Append(s[i++]);
                    }
                    // An unterminated quote is reported at the opening quote's position.
                    if (!closed) throw new FormatException($"Unterminated quote (position {pos + 1}): {_text}");
                    _tokens.Add(new Token(Tok.Value, sb.ToString(), pos));
                    continue;
                }

                // 演算子は長いものから。
                var op = Ops.FirstOrDefault(o => string.CompareOrdinal(s, i, o, 0, o.Length) == 0);
                // This runs even right after another operator, so a value's first character is
                // never part of a word when it begins an operator or is '!'.
                if (op != null) { _tokens.Add(new Token(Tok.Op, op, i)); i += op.Length; continue; }
                if (c == '!') { _tokens.Add(new Token(Tok.Not, "!", i++)); continue; }

                // 識別子・値。空白・括弧・クォート・&&・|| で切る。直前が演算子でなければ
                // 演算子や ! でも切る（演算子の後の値では = や ! も値に含める）。
                var afterOp = _tokens.Count > 0 && _tokens[^1].Kind == Tok.Op;
                // After an operator the scan does not stop at operator characters or '!', so
                // Dx=a=b yields the value "a=b".
                while (i < s.Length
                  && !char.IsWhiteSpace(s[i]) && s[i] != '(' && s[i] != ')' && s[i] != '"' && s[i] != '\''
                  && !(!afterOp && (Ops.Any(o => string.CompareOrdinal(s, i, o, 0, o.Length) == 0) || s[i] == '!'))
                  && !(s[i] == '&' && i + 1 < s.Length && s[i + 1] == '&')
                  && !(s[i] == '|' && i + 1 < s.Length && s[i + 1] == '|'))
                    i++;
                if (i == pos) throw new FormatException($"Unexpected '{c}' (position {pos + 1}): {_text}");
                var word = s[pos..i];

                // After an operator, and, or and not are plain values; elsewhere they are matched
                // case-insensitively, so "AND" also works.
                if (afterOp)
                    _tokens.Add(new Token(Tok.Ident, word, pos));
                else
                {
                    var tok = word.ToLowerInvariant() switch
                    {
                        "and" => Tok.And,
                        "or" => Tok.Or,
                        "not" => Tok.Not,
                        _ => Tok.Ident
                    };
                    _tokens.Add(new Token(tok, word, pos));
                }
            }
            // End sits at the text length, so an error at the end reports the length + 1.
            _tokens.Add(new Token(Tok.End, string.Empty, s.Length));
        }
    }
}
