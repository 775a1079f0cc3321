using HamlogEx.Core.Models;
using HamlogEx.Core.Qsl;

namespace HamlogEx.Hqsl;

/// <summary>受信したメールから読み取った交信（カードの From、日時、周波数、モード、宛先）。</summary>
public sealed record HqslQsoInfo(QslQrData Card);

/// <summary>
/// HQSL のカード画像のファイル名と件名の書式。HAMLOG の QSL と同じ
/// 「From_yyMMdd_HHmm_周波数_モード_To」（日時は日本時間、<see cref="QslQrData"/> の QR 書式から接頭辞を除いたもの）。
/// ファイル名に使えない '/' などは '-' に置き換え、読むときにコールサインの '-' を '/' に戻す。
/// </summary>
public static class HqslCodec
{
    /// <summary>
    /// Compared ignoring case in IsImageFile.
    /// </summary>
    private static readonly string[] ImageExtensions = [".jpg", ".jpeg", ".png", ".gif", ".bmp"];

    /// <summary>QSO のカード画像のファイル名（.jpg）。</summary>
    public static string BuildFileName(Qso qso, string myCall)
    {
        // Removing the QR prefix leaves the bare token, which Parse later prefixes again.
        var token = QslQrData.FromQso(qso, myCall).ToString()[QslQrData.Prefix.Length..];
        // Any '-' already in a callsign comes back as '/' when parsed.
        foreach (var c in "\\/:*?\"<>|")
            token = token.Replace(c, '-');
        return token + ".jpg";
    }

    /// <summary>カード画像として扱う拡張子か。</summary>
    public static bool IsImageFile(string path)
        => ImageExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 画像の添付ファイル名、件名、本文の語の順に書式に合うものを探し、<paramref name="myCall"/> 宛て
    /// （基底コールで比較。空なら宛先を問わない）のカードを返す。見つからなければ null。
    /// </summary>
    public static HqslQsoInfo? Parse(string subject, string body, IReadOnlyList<string> attachmentNames, string myCall)
    {
        // Attachment names come first, then the subject and the body, split on whitespace. The
        // first valid card addressed to myCall wins.
        var candidates = attachmentNames.Where(IsImageFile).Select(Path.GetFileNameWithoutExtension)
            .Concat(subject.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            .Concat(body.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        foreach (var text in candidates)
        {
            // The prefix is added back so the QR parser accepts a bare token.
            if (!QslQrData.TryParse(QslQrData.Prefix + text, out var card) || card is null) continue;
            card = card with { From = card.From.Replace('-', '/'), To = card.To.Replace('-', '/') };
            // An empty myCall accepts a card addressed to anyone.
            if (myCall.Trim().Length == 0
                || CallsignHelper.GetBaseCallsign(card.To).Equals(CallsignHelper.GetBaseCallsign(myCall.Trim()), StringComparison.OrdinalIgnoreCase))
                return new HqslQsoInfo(card);
        }
        return null;
    }
}
