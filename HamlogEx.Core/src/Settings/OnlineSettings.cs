namespace HamlogEx.Core.Settings;

/// <summary>
/// オンライン QSL (eQSL / LoTW / Club Log / QRZ) と免許情報の設定。
/// 名前が Protected で終わる値は App 側で保護した文字列。
/// </summary>
public sealed class OnlineSettings
{
    public string EqslUser { get; set; } = string.Empty;
    public string EqslPasswordProtected { get; set; } = string.Empty;
    public string EqslQthNickname { get; set; } = string.Empty;

    /// <summary>旧版の受信済み時刻。ログ側へ移したら消す。</summary>
    public DateTime? EqslLastDownloadUtc { get; set; }

    public string LotwLogin { get; set; } = string.Empty;
    public string LotwPasswordProtected { get; set; } = string.Empty;

    /// <summary>旧版の最終 QSL。ログ側へ移したら消す。</summary>
    public string LotwLastQsl { get; set; } = string.Empty;
    public string TqslPath { get; set; } = string.Empty;
    public string TqslStationLocation { get; set; } = string.Empty;
    public string TqslPasswordProtected { get; set; } = string.Empty;

    public string ClublogEmail { get; set; } = string.Empty;
    public string ClublogPasswordProtected { get; set; } = string.Empty;
    public string ClublogCallsign { get; set; } = string.Empty;
    public string ClublogApiKeyProtected { get; set; } = string.Empty;
    public bool ClublogBatchUpload { get; set; }

    public string QrzLogbookKeyProtected { get; set; } = string.Empty;

    /// <summary>登録した交信を自動でアップロードする。</summary>
    public bool AutoUpload { get; set; }

    /// <summary>コールサイン入力時に免許情報を調べる。</summary>
    public bool LicenseLookup { get; set; }

    /// <summary>QTH が空欄なら免許情報の所在地で埋める。</summary>
    public bool LicenseAutoFillQth { get; set; } = true;
}

/// <summary>コールブック (QRZ.com / HamQTH) の設定。</summary>
public sealed class CallbookSettings
{
    public CallbookProvider Provider { get; set; }
    public bool AutoLookup { get; set; } = true;

    /// <summary>日本の局も調べる。</summary>
    public bool IncludeJapan { get; set; }
    public string User { get; set; } = string.Empty;
    public string PasswordProtected { get; set; } = string.Empty;
}

/// <summary>DX クラスターの接続設定。</summary>
public sealed class ClusterSettings
{
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; } = 7300;

    /// <summary>ログインに使うコールサイン。</summary>
    public string Callsign { get; set; } = string.Empty;

    /// <summary>ログイン後に送るコマンド (1 行 1 コマンド)。</summary>
    public string LoginCommands { get; set; } = string.Empty;
    public bool AutoConnect { get; set; }

    /// <summary>保持するスポットの上限 (50〜5000)。</summary>
    public int MaxSpots { get; set; } = 500;
}

/// <summary>ネットワーク共有 (複数局でのログ共有) の設定。</summary>
public sealed class NetShareSettings
{
    public NetShareMode Mode { get; set; }
    public bool AutoStart { get; set; }

    /// <summary>Client のときの接続先。</summary>
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; } = 52000;

    /// <summary>局名。空欄はコンピューター名。</summary>
    public string StationName { get; set; } = string.Empty;

    /// <summary>旧版の平文パスフレーズ。保存時に消す。</summary>
    public string Passphrase { get; set; } = string.Empty;
    public string PassphraseProtected { get; set; } = string.Empty;
}

/// <summary>HQSL (電子 QSL のメール送受信) の設定。</summary>
public sealed class HqslSettings
{
    public string FromAddress { get; set; } = string.Empty;
    public string FromName { get; set; } = string.Empty;
    public string SmtpHost { get; set; } = string.Empty;
    public int SmtpPort { get; set; } = 587;

    /// <summary>"Auto"、"StartTls"、"SslOnConnect" または "None"。</summary>
    public string SmtpSecurity { get; set; } = "Auto";
    public string SmtpUser { get; set; } = string.Empty;
    public string SmtpPasswordProtected { get; set; } = string.Empty;

    /// <summary>"IMAP" または "POP3"。</summary>
    public string ReceiveProtocol { get; set; } = "IMAP";
    public string ReceiveHost { get; set; } = string.Empty;
    public int ReceivePort { get; set; } = 993;
    public string ReceiveSecurity { get; set; } = "Auto";
    public string ReceiveUser { get; set; } = string.Empty;
    public string ReceivePasswordProtected { get; set; } = string.Empty;

    /// <summary>受信した HQSL と交信を照合するときの時刻の許容差 (1〜1440 分)。</summary>
    public int MatchToleranceMinutes { get; set; } = 30;
    public string MessageTemplate { get; set; } = string.Empty;

    /// <summary>送受信した HQSL の保存先。空欄は既定のフォルダー。</summary>
    public string StorageFolder { get; set; } = string.Empty;

    /// <summary>メール画像の印刷定義ファイル。空欄は既定の定義。</summary>
    public string DefinitionFile { get; set; } = string.Empty;
}
