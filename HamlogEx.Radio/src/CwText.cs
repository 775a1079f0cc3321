/*
 * Prepares text for sending as CW. Normalize maps full-width ASCII and the ideographic space to
 * plain ASCII, upper-cases it, keeps only sendable characters and collapses whitespace to single
 * spaces. Chunks splits the result into pieces of at most size characters.
 */
namespace HamlogEx.Radio;

/// <summary>
/// CW 送信用にテキストを整える。全角英数記号は半角へ、全角スペース・タブ・改行は半角スペースへ置換し、
/// 送れない文字は落とす。
/// </summary>
public static class CwText
{
    /// <summary>全角英数記号を半角へ、全角スペース・改行・タブを半角スペースへ畳み、A-Z/0-9/'/+,-./?=@:() 以外を落とす。</summary>
    public static string Normalize(string text)
    {
        var b = new System.Text.StringBuilder();
        foreach (var src in text ?? string.Empty)
        {
            // Full-width U+FF01–U+FF5E sit 0xFEE0 above ASCII, so full-width 'Ａ' (U+FF21) becomes
            // 'A' (U+0041).
            char ch = src is >= '\uFF01' and <= '\uFF5E' ? (char)(src - 0xFEE0) : src == '\u3000' ? ' ' : src;
            ch = char.ToUpperInvariant(ch);
            const string allowed = "+,-.0123456789:=?@'() /ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            if (allowed.Contains(ch)) b.Append(ch);
            else if (ch is '\t' or '\n' or '\r') b.Append(' ');
        }
        var s = System.Text.RegularExpressions.Regex.Replace(b.ToString(), " {2,}", " ");
        return s.Trim();
    }

    /// <summary>長文を単語境界で分割（単語が size 超なら強制分割）。</summary>
    public static IEnumerable<string> Chunks(string text, int size)
    {
        var rest = text;
        while (rest.Length > size)
        {
            // Searches backward from index size, so a space exactly at size still counts. With
            // "ABC DEF" and size 5, cut is 3, giving "ABC" and then "DEF". No space, or only a
            // leading one, forces a hard cut at size.
            var cut = rest.LastIndexOf(' ', size);
            if (cut <= 0) cut = size;
            yield return rest[..cut];
            rest = rest[cut..].TrimStart();
        }
        if (rest.Length > 0) yield return rest;
    }
}
