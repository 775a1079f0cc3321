namespace HamlogEx.Core.Settings;

/// <summary>無線機 1 台分の接続設定。</summary>
public sealed class RigSettings
{
    public bool Enabled { get; set; }

    /// <summary>起動時に接続する。</summary>
    public bool AutoConnect { get; set; } = true;

    /// <summary>無線機モデル (RadioModelCatalog の Id)。</summary>
    public string ModelId { get; set; } = string.Empty;

    /// <summary>"serial" または "tcp"。</summary>
    public string Transport { get; set; } = "serial";
    public string PortName { get; set; } = string.Empty;
    public int BaudRate { get; set; } = 9600;
    public int DataBits { get; set; } = 8;

    /// <summary>System.IO.Ports.Parity の名前。</summary>
    public string Parity { get; set; } = "None";

    /// <summary>"One" または "Two"。</summary>
    public string StopBits { get; set; } = "One";
    public bool Rts { get; set; }
    public bool Dtr { get; set; }

    /// <summary>TCP 接続先 (rigctld など)。</summary>
    public string Host { get; set; } = "localhost";
    public int TcpPort { get; set; } = 4532;

    /// <summary>CI-V アドレス (16 進)。空欄ならモデルの既定値。</summary>
    public string CivAddress { get; set; } = string.Empty;

    /// <summary>状態を読む間隔 (100〜10000 ms)。</summary>
    public int PollIntervalMs { get; set; } = 500;
}

/// <summary>CW/音声キーヤーの設定。</summary>
public sealed class KeyerSettings
{
    public KeyerType Type { get; set; }

    /// <summary>WinKeyer のシリアルポート。</summary>
    public string Port { get; set; } = string.Empty;

    /// <summary>CW の速度 (5〜60 WPM)。</summary>
    public int Wpm { get; set; } = 25;

    /// <summary>RST・交換・通番の数字をカットナンバーにする。</summary>
    public bool CutNumbers { get; set; }

    /// <summary>F1〜F8 の CW メッセージ。</summary>
    public List<KeyerMessage> CwMessages { get; set; } = CreateDefaultCw();

    /// <summary>V1〜V4 の音声メッセージ (Text は WAV ファイルのパス)。</summary>
    public List<KeyerMessage> VoiceMessages { get; set; } = [];

    /// <summary>音声メッセージの再生デバイス。空欄は既定のデバイス。</summary>
    public string AudioDevice { get; set; } = string.Empty;

    /// <summary>音声メッセージの再生中は無線機の PTT を入れる。</summary>
    public bool VoicePtt { get; set; } = true;

    /// <summary>CQ 繰り返しの間隔 (0.5〜120 秒)。</summary>
    public double CqIntervalSeconds { get; set; } = 3;

    /// <summary>CQ を繰り返す上限回数 (0〜999)。</summary>
    public int CqMaxRepeats { get; set; } = 10;

    /// <summary>F1〜F8 の既定の CW メッセージ。</summary>
    public static List<KeyerMessage> CreateDefaultCw() =>
    [
        new() { Label = "CQ", Text = "CQ CQ DE {MyCall} {MyCall} K" },
        new() { Label = "Exch", Text = "{Call} {Rst} {Exch}" },
        new() { Label = "TU", Text = "TU {MyCall}" },
        new() { Label = "MyCall", Text = "{MyCall}" },
        new() { Label = "Call", Text = "{Call}" },
        new() { Label = "B4", Text = "QSO B4" },
        new() { Label = "?", Text = "?" },
        new() { Label = "AGN", Text = "AGN" }
    ];
}

/// <summary>キーヤーのメッセージ 1 件。</summary>
public sealed class KeyerMessage
{
    /// <summary>ボタンの表示名。</summary>
    public string Label { get; set; } = string.Empty;

    /// <summary>CW ならマクロ ({MyCall} など) を含む送信文、音声なら WAV ファイルのパス。</summary>
    public string Text { get; set; } = string.Empty;
}

/// <summary>ローテーターの接続設定。</summary>
public sealed class RotatorSettings
{
    public RotatorType Type { get; set; }

    /// <summary>rotctld の接続先。</summary>
    public string Host { get; set; } = "localhost";
    public int TcpPort { get; set; } = 4533;

    /// <summary>GS-232 のシリアルポート。</summary>
    public string Port { get; set; } = string.Empty;
    public int BaudRate { get; set; } = 9600;

    /// <summary>表示方位とローテーター方位の差 (-180〜180 度)。</summary>
    public double Offset { get; set; }
}
