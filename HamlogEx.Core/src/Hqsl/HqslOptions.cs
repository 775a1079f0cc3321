namespace HamlogEx.Hqsl;

/// <summary>メールサーバー 1 台の接続設定（SMTP、IMAP、POP3 共通）。</summary>
public sealed class MailServerSettings
{
    public string Host { get; init; } = string.Empty;

    /// <summary>0 のときはプロトコルと Security に応じた既定のポート。</summary>
    public int Port { get; init; }

    /// <summary>MailKit の SecureSocketOptions 名（"Auto", "StartTls", "SslOnConnect", "None"）。</summary>
    public string Security { get; init; } = "Auto";

    /// <summary>空なら認証しない。</summary>
    public string User { get; init; } = string.Empty;

    /// <summary>
    /// Used exactly as given; App supplies it already decrypted.
    /// </summary>
    public string Password { get; init; } = string.Empty;
}

/// <summary>HQSL の送受信に使う設定（App が設定画面の値から組み立てる。パスワードは復号済み）。</summary>
public sealed class HqslOptions
{
    /// <summary>自局のコールサイン（ファイル名の From、受信したカードの宛先照合）。</summary>
    public string MyCallsign { get; init; } = string.Empty;

    /// <summary>
    /// The sender of every HQSL mail; FromName is its display name.
    /// </summary>
    public string FromAddress { get; init; } = string.Empty;
    public string FromName { get; init; } = string.Empty;
    public MailServerSettings Smtp { get; init; } = new();

    /// <summary>"IMAP" または "POP3"。</summary>
    public string ReceiveProtocol { get; init; } = "IMAP";

    /// <summary>
    /// Which protocol is used for it comes from ReceiveProtocol.
    /// </summary>
    public MailServerSettings Receive { get; init; } = new();

    /// <summary>受信したカードと QSO の時刻差の許容（分）。</summary>
    public int MatchToleranceMinutes { get; init; } = 10;

    /// <summary>本文のテンプレート（QSL 定義と同じ {Call} などのプレースホルダ）。</summary>
    public string MessageTemplate { get; init; } = string.Empty;

    /// <summary>受信したカード画像の保存先フォルダー。</summary>
    public string StorageFolder { get; init; } = string.Empty;
}
