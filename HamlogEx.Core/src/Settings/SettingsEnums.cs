namespace HamlogEx.Core.Settings;

/// <summary>画面の配色。System は OS の設定に従う。</summary>
public enum AppTheme { System, Light, Dark }

/// <summary>日時表示の基準。</summary>
public enum TimeDisplayMode { Jst, Utc, Local }

/// <summary>QSL 発送方法の初期値の決め方。</summary>
public enum QslViaDefaultMode
{
    /// <summary>常に既定値 (DefaultQslVia)。</summary>
    Fixed,

    /// <summary>前回ログした交信の値。</summary>
    LastEntered,

    /// <summary>同じ局との過去の交信の値。</summary>
    SameStation
}

/// <summary>2 台の無線機のどちらを使うかの選び方。</summary>
public enum RigSelectMode
{
    Manual,

    /// <summary>最後に操作された (周波数・モードが変わった) 無線機を使う。</summary>
    LastChanged
}

/// <summary>WSJT-X が記録した交信の扱い。</summary>
public enum DigitalAutoLogMode
{
    /// <summary>そのままログに登録する。</summary>
    Automatic,

    /// <summary>入力欄へ転記する。</summary>
    ToEntry,

    /// <summary>無視する。</summary>
    Off,

    /// <summary>登録し、相手局の強調を消してデコードを再評価する。</summary>
    Contest
}

/// <summary>入力欄へフォーカスしたときの IME の状態。</summary>
public enum ImeFieldMode { Keep, Japanese, Alphanumeric }

public enum CallbookProvider { None, Qrz, HamQth }

public enum KeyerType { None, WinKeyer, Radio }

public enum RotatorType { None, Rotctld, Gs232 }

public enum NetShareMode { Off, Host, Client }
