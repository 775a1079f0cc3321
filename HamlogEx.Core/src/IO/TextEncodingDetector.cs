using System.Text;

namespace HamlogEx.Core.IO;

/// <summary>
/// HAMLOG・TurboQSL・ADIF などのファイルが UTF-8 か Shift_JIS かを推定する。
/// BOM があればそれに従い、UTF-8 として正しく復号できれば UTF-8、できなければ Shift_JIS とみなす。
/// </summary>
public static class TextEncodingDetector
{
    /// <summary>
    /// throwOnInvalidBytes makes any invalid sequence throw DecoderFallbackException. A default
    /// decoder would substitute U+FFFD silently, and every file would then pass as UTF-8.
    /// </summary>
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);

    public static Encoding Utf8NoBom { get; } = new UTF8Encoding(false);

    /// <summary>Shift_JIS (CP932)。コードページ プロバイダを登録して得る。</summary>
    public static Encoding ShiftJis { get; } = GetShiftJis();

    private static Encoding GetShiftJis()
    {
        // Code page 932 is not available on .NET Core until this provider is registered; without
        // it GetEncoding(932) throws.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding(932);
    }

    /// <summary>ファイルの文字コードを推定する。<paramref name="honorBom"/> が false なら BOM を見ず中身だけで判定する。</summary>
    public static Encoding Detect(string path, bool honorBom)
    {
        var bytes = File.ReadAllBytes(path);
        return honorBom ? Detect(bytes) : DetectContent(bytes, fallbackShiftJis: true);
    }

    /// <summary>
    /// バイト列の文字コードを推定する。UTF-8 として不正なとき、<paramref name="fallbackShiftJis"/> なら
    /// Shift_JIS、そうでなければ UTF-8 のまま（不正なバイトは置換文字）とする。
    /// </summary>
    public static Encoding Detect(byte[] bytes, bool fallbackShiftJis = true)
    {
        ReadOnlySpan<byte> data = bytes;
        if (data.StartsWith((ReadOnlySpan<byte>)[0xEF, 0xBB, 0xBF])) return Encoding.UTF8;
        if (data.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xFE])) return Encoding.Unicode;
        if (data.StartsWith((ReadOnlySpan<byte>)[0xFE, 0xFF])) return Encoding.BigEndianUnicode;
        return DetectContent(bytes, fallbackShiftJis);
    }

    private static Encoding DetectContent(byte[] bytes, bool fallbackShiftJis)
    {
        try
        {
            // The count is discarded; the call only validates. Pure ASCII passes, so ASCII-only
            // files come out as UTF-8.
            StrictUtf8.GetCharCount(bytes);
            return Utf8NoBom;
        }
        catch (DecoderFallbackException)
        {
            return fallbackShiftJis ? ShiftJis : Utf8NoBom;
        }
    }

    /// <summary><paramref name="data"/> が <paramref name="encoding"/> の BOM で始まればその長さ、でなければ 0。</summary>
    public static int GetPreambleLength(ReadOnlySpan<byte> data, Encoding encoding)
    {
        var preamble = encoding.Preamble;
        // Encodings with an empty preamble, such as Utf8NoBom, always give 0.
        return preamble.Length > 0 && data.StartsWith(preamble) ? preamble.Length : 0;
    }
}
