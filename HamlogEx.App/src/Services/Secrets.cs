/*
 * Wraps Windows DPAPI with current-user scope: Protect stores the encrypted UTF-8 bytes of a
 * string as Base64, and Unprotect reverses it. Empty input and the handled failures both give an
 * empty string, so a caller cannot tell a failure from an empty secret.
 */
using System.Security.Cryptography;
using System.Text;

namespace HamlogEx.App.Services;

/// <summary>
/// パスワードなどを DPAPI (現在のユーザー) で暗号化した Base64 文字列にして設定へ保存する。
/// 空文字は空のまま。復号できないとき (別ユーザー・別 PC・Windows 以外) は空文字を返す。
/// </summary>
public static class Secrets
{
    public static string Protect(string? plain)
    {
        if (string.IsNullOrEmpty(plain)) return string.Empty;
        try
        {
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or PlatformNotSupportedException)
        {
            return string.Empty;
        }
    }

    public static string Unprotect(string? protectedText)
    {
        if (string.IsNullOrEmpty(protectedText)) return string.Empty;
        try
        {
            // FormatException covers stored text that is not valid Base64.
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedText), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or PlatformNotSupportedException)
        {
            return string.Empty;
        }
    }
}
