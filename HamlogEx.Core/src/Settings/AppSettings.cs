using System.Text.Json.Serialization;
using HamlogEx.Core.Contest;
using HamlogEx.Core.Lists;

namespace HamlogEx.Core.Settings;

/// <summary>
/// アプリケーション設定の全体。<see cref="SettingsStore"/> が settings.json として読み書きする。
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Oldest entries beyond this count are dropped.
    /// </summary>
    private const int MaxRecentFiles = 10;

    /// <summary>表示言語。"auto" は OS の言語に従う。</summary>
    public string Language { get; set; } = "auto";
    public AppTheme Theme { get; set; }
    public TimeDisplayMode TimeDisplay { get; set; }

    public string MyCallsign { get; set; } = string.Empty;
    public string MyName { get; set; } = string.Empty;
    public string MyQth { get; set; } = string.Empty;

    /// <summary>モード別 RST に当てはまらないときの RST。</summary>
    public string DefaultRst { get; set; } = "59";
    public string DefaultTxPower { get; set; } = string.Empty;
    /// <summary>
    /// This is used when no other QSL setting applies.
    /// </summary>
    public char DefaultQslVia { get; set; } = 'J';

    /// <summary>前回ログした交信の QSL 発送方法 (QslViaDefaultMode.LastEntered で使う)。</summary>
    public char LastQslVia { get; set; }
    public QslViaDefaultMode QslViaDefault { get; set; }

    public bool AutoFillFromHistory { get; set; } = true;

    /// <summary>入力欄の周波数・モードを無線機に追従させる。</summary>
    public bool FollowRig { get; set; } = true;

    /// <summary>モード別 RST (<see cref="ModeRst"/>) を使う。</summary>
    public bool UseModeRst { get; set; } = true;
    public List<ModeRstEntry> ModeRst { get; set; } = EntryDefaults.CreateDefaultModeRst();
    public bool AutoLoadBundledAreaCodes { get; set; } = true;
    public bool AutoDateTimeOnCallsign { get; set; } = true;
    public List<UserListDefinition> UserLists { get; set; } = [];

    /// <summary>既定値から変えたキー割り当てだけを持つ。</summary>
    public List<KeyAssignment> KeyAssignments { get; set; } = [];

    /// <summary>外部アプリ (最大 20 件、区切り線を含む)。</summary>
    public List<ExternalApp> ExternalApps { get; set; } = [];

    /// <summary>入力欄の配置。空なら既定の配置 (<see cref="EntryFieldLayout.CreateDefault"/>)。</summary>
    public List<EntryField> EntryLayout { get; set; } = [];

    /// <summary>登録した交信を同時に書き込む別のログファイル。</summary>
    public List<string> AlsoSaveTo { get; set; } = [];
    public List<string> HiddenLogColumns { get; set; } = [];

    /// <summary>無効にしたデータチェック (QsoCheckKind の名前)。</summary>
    public List<string> DisabledChecks { get; set; } = [];

    /// <summary>最近使ったログファイル (新しい順)。</summary>
    public List<string> RecentFiles { get; set; } = [];
    public string? LastDatabasePath { get; set; }
    public string LogListDefinitionFile { get; set; } = string.Empty;
    public DateTime? CounterStartUtc { get; set; }

    public RigSettings Rig { get; set; } = new();
    public RigSettings Rig2 { get; set; } = new();

    /// <summary>使用中の無線機 (1 または 2)。</summary>
    public int ActiveRig { get; set; } = 1;
    public RigSelectMode RigSelect { get; set; }

    public DxSettings Dx { get; set; } = new();
    public DigitalSettings Digital { get; set; } = new();
    public HqslSettings Hqsl { get; set; } = new();
    public QslPrintSettings QslPrint { get; set; } = new();
    public BackupSettings Backup { get; set; } = new();
    public ImeSettings Ime { get; set; } = new();
    public WatchSettings Watch { get; set; } = new();
    public OnlineSettings Online { get; set; } = new();
    public CallbookSettings Callbook { get; set; } = new();
    public ClusterSettings Cluster { get; set; } = new();
    public ContestSettings Contest { get; set; } = new();
    public KeyerSettings Keyer { get; set; } = new();
    public RotatorSettings Rotator { get; set; } = new();
    public NetShareSettings NetShare { get; set; } = new();
    public ReferenceSettings Reference { get; set; } = new();

    /// <summary>読み込みに失敗して既定値にしたときの警告 (起動時に表示する)。保存しない。</summary>
    [JsonIgnore]
    public string? LoadWarning { get; init; }

    /// <summary>最近使ったファイルの先頭へ置く。同じパスは 1 件にまとめ、件数を制限する。</summary>
    public void AddRecentFile(string path)
    {
        // Blank paths are ignored, so the list never holds an empty entry.
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }
        // Paths are compared without regard to case, so opening an existing file again moves it to
        // the top under the new spelling, not a second copy.
        RecentFiles.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        RecentFiles.Insert(0, path);
        if (RecentFiles.Count > MaxRecentFiles)
        {
            // Only the tail is cut. With 11 entries, index 10 (the oldest) is removed.
            RecentFiles.RemoveRange(MaxRecentFiles, RecentFiles.Count - MaxRecentFiles);
        }
    }
}
