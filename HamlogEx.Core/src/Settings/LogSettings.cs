using HamlogEx.Core.Data;
using HamlogEx.Core.Models;
using HamlogEx.Core.Qsl;

namespace HamlogEx.Core.Settings;

/// <summary>DX (エンティティ判定・自局位置) の設定。</summary>
public sealed class DxSettings
{
    /// <summary>登録時に cty.dat からエンティティ・ゾーンなどを埋める。</summary>
    public bool AutoFillDxInfo { get; set; } = true;

    /// <summary>交信確認とみなす QSL の種類。</summary>
    public ConfirmationPolicy Confirmation { get; set; } = ConfirmationPolicy.Paper | ConfirmationPolicy.Lotw;

    /// <summary>cty.dat のパス。空欄はダウンロードしたファイル。</summary>
    public string CtyFilePath { get; set; } = string.Empty;
    public string MyGrid { get; set; } = string.Empty;

    /// <summary>自局の緯度・経度 (両方あるときだけ使い、なければ MyGrid)。</summary>
    public double? MyLatitude { get; set; }
    public double? MyLongitude { get; set; }
}

/// <summary>WSJT-X 連携の設定。</summary>
public sealed class DigitalSettings
{
    public bool Enabled { get; set; }
    public bool AutoStart { get; set; } = true;
    public int UdpPort { get; set; } = 2237;

    /// <summary>マルチキャストで受けるときのグループ。空欄はユニキャスト。</summary>
    public string MulticastGroup { get; set; } = string.Empty;

    /// <summary>受けたパケットを転送するポート。0 は転送しない。</summary>
    public int ForwardPort { get; set; }

    /// <summary>このコンピューター以外からのパケットも受ける。</summary>
    public bool AllowRemote { get; set; }
    public DigitalAutoLogMode AutoLog { get; set; }

    /// <summary>WSJT-X のデコード画面で新しい局を強調する。</summary>
    public bool HighlightInWsjtx { get; set; } = true;

    /// <summary>デコードを読む ALL.TXT。空欄は UDP のデコードを使う。</summary>
    public string AllTxtPath { get; set; } = string.Empty;
}

/// <summary>QSL カード・ラベル印刷の設定。</summary>
public sealed class QslPrintSettings
{
    public string CardDefinitionFile { get; set; } = string.Empty;
    public string LabelDefinitionFile { get; set; } = string.Empty;

    /// <summary>印刷後に発送済みにするか尋ねる。</summary>
    public bool AskMarkSentAfterPrint { get; set; } = true;

    /// <summary>転送リスト・除外リストで印刷対象を絞る。</summary>
    public bool UsePrintFilter { get; set; }
    public string TransferListFile { get; set; } = string.Empty;
    public string ExcludeListFile { get; set; } = string.Empty;

    /// <summary>機器装備情報。</summary>
    public List<RigAntEntry> RigAnt { get; set; } = [];
}

/// <summary>バックアップの設定。</summary>
public sealed class BackupSettings
{
    /// <summary>終了時、ログが変わっていればバックアップする。</summary>
    public bool AutoBackupOnExit { get; set; } = true;

    /// <summary>自動バックアップを残す世代数 (1〜100)。</summary>
    public int Generations { get; set; } = 10;
    public DateTime? LastBackupUtc { get; set; }

    /// <summary>バックアップ先。空欄は既定のフォルダー。</summary>
    public string Folder { get; set; } = string.Empty;
    public bool IncludeCty { get; set; }
}

/// <summary>入力欄ごとの IME 制御の設定。</summary>
public sealed class ImeSettings
{
    public bool Enabled { get; set; } = true;

    /// <summary>DX 局のときは欄の設定によらず英数にする。</summary>
    public bool AlphanumericForDx { get; set; } = true;
    public ImeFieldMode Name { get; set; } = ImeFieldMode.Japanese;
    public ImeFieldMode Qth { get; set; } = ImeFieldMode.Japanese;
    public ImeFieldMode Remarks1 { get; set; }
    public ImeFieldMode Remarks2 { get; set; }
}

/// <summary>ウォッチ (聞こえた局のメモ) の設定。</summary>
public sealed class WatchSettings
{
    public bool Enabled { get; set; } = true;

    /// <summary>保持する件数 (WatchRepository.MinCapacity〜MaxCapacity)。</summary>
    public int Capacity { get; set; } = WatchRepository.MinCapacity;

    /// <summary>コールサイン入力時にウォッチを検索する。</summary>
    public bool SearchOnCallsign { get; set; }
}

/// <summary>局ごとのメモ・写真を置くフォルダーの設定。</summary>
public sealed class ReferenceSettings
{
    public bool Enabled { get; set; }
    public string Folder { get; set; } = string.Empty;
}
