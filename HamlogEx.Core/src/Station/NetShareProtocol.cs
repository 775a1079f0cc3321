/*
 * Defines the authenticated room-sharing protocol helpers: KeyOf stretches the passphrase into a
 * 32-byte key, each side sends ProofOf over both connection nonces from NewNonce, and the peer
 * verifies it with CheckProof. Limit and LimitText clean names and text before they go into
 * single-line JSON messages. The Json options are shared with NetShareMessage. ToAdif and FromAdif
 * carry QSOs as ADIF, and IsSameQso spots duplicates.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using HamlogEx.Core.Models;

namespace HamlogEx.Core.Station;

/// <summary>共有部屋のプロトコル vol.2（認証付き）。
///
/// トランスポートは行区切り JSON。認証は平文パスワードを流さず、
/// HMAC-SHA256 のチャレンジ・レスポンス方式を採る（接続ごとにサーバ側ノンス＋クライアント側
/// ノンスを使用）。
///
/// 鍵: K = PBKDF2-SHA256(pass, salt="HamlogEx.NetShare.v2", 100,000 反復, 32B)
/// 証明: Proof_s=HMAC(K,"s|Ns|Nc") / Proof_c=HMAC(K,"c|Ns|Nc")</summary>
public static class NetShareProtocol
{
    public const int Version = 2;

    public const int MaxLineLength = 1024 * 1024;
    public const int MaxHandshakeLineLength = 4 * 1024;
    public const int MinPassphraseLength = 8;
    public const int MaxNameLength = 32;
    public const int MaxChatLength = 500;

    public static byte[] KeyOf(string passphrase)
        => Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(passphrase ?? string.Empty),
            Encoding.UTF8.GetBytes("HamlogEx.NetShare.v2"),
            100_000, HashAlgorithmName.SHA256, 32);

    /// <summary>
    /// The role string keeps server and client proofs apart, so a proof made for one role does not
    /// match the other, even over the same two nonces.
    /// </summary>
    public static string ProofOf(byte[] key, string role, string serverNonce, string clientNonce)
        => Convert.ToBase64String(HMACSHA256.HashData(
            key, Encoding.UTF8.GetBytes($"{role}|{serverNonce}|{clientNonce}")));

    public static bool CheckProof(byte[] key, string role, string serverNonce,
        string clientNonce, string proof)
    {
        if (string.IsNullOrEmpty(proof)) return false;
        var expected = Encoding.ASCII.GetBytes(ProofOf(key, role, serverNonce, clientNonce));
        var actual = Encoding.ASCII.GetBytes(proof);
        // FixedTimeEquals does not stop at the first differing byte, and a proof of a different
        // length simply yields false.
        return CryptographicOperations.FixedTimeEquals(expected, actual);
    }

    /// <summary>
    /// 16 random bytes encode to a 24-character Base64 string.
    /// </summary>
    public static string NewNonce() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));

    /// <summary>チャットのように改行を許す入力をサニタイズする。
    /// 改行は保持し、それ以外の制御文字を除去する。</summary>
    public static string LimitText(string s, int max)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        // Control characters are dropped before Trim, so the length is checked only after
        // cleaning, and truncation counts UTF-16 chars.
        var t = new string(s.Where(c => c == '\n' || !char.IsControl(c)).ToArray()).Trim();
        return t.Length <= max ? t : t[..max];
    }

    // プロトコル行のサニタイズ。トランスポートが行区切りの JSON のため、
    // 行分割を誘発する改行・制御文字は完全に除去する。
    public static string Limit(string s, int max)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        var t = new string(s.Where(c => !char.IsControl(c)).ToArray()).Trim();
        return t.Length <= max ? t : t[..max];
    }

    // ADIF の入出力を使って QSO ⇔ ADIF を相互変換する。
    public static string ToAdif(Qso q) => HamlogEx.Core.IO.AdifExporter.ToRecord(q, null);
    public static Qso? FromAdif(string adif)
    {
        if (string.IsNullOrWhiteSpace(adif)) return null;
        // ADIF records follow a header that ends in <EOH>, so prefixing it lets a bare record
        // parse; only the first record is kept.
        var q = HamlogEx.Core.IO.AdifImporter.ParseText("<EOH>" + adif).FirstOrDefault();
        if (q is null) return null;
        q.Id = 0; // 受信側では新規 QSO として扱う
        return q;
    }

    // 重複判定: 同一局 + 同一バンド + 同一モードで ±1 分以内。
    public static bool IsSameQso(Qso a, Qso b)
        => CallsignHelper.GetBaseCallsign(a.Callsign)
               .Equals(CallsignHelper.GetBaseCallsign(b.Callsign), StringComparison.OrdinalIgnoreCase)
           && a.Band.Equals(b.Band, StringComparison.OrdinalIgnoreCase)
           && a.Mode.Equals(b.Mode, StringComparison.OrdinalIgnoreCase)
           && Math.Abs((a.StartUtc - b.StartUtc).TotalMinutes) <= 1;

    /// <summary>
    /// Null properties are left out, so a chat message line carries no adif or peers fields.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
