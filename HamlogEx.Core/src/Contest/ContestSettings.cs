/*
 * A mutable settings object for contest operation, with a default on every property. JarlElog
 * reads the Jarl* fields, Address, Email, Soapbox and Operators for the summary sheet. It also
 * reads JarlTimeJst for log-sheet times and JarlEncoding to choose the output encoding.
 */
namespace HamlogEx.Core.Contest;

/// <summary>
/// コンテスト運用状態。
/// </summary>
public sealed class ContestSettings
{
    /// <summary>
    /// Master switch for contest mode; the shown code here does not read it.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>通番を送る。5NN#CK などテンプレートが {SERIAL} を含むときの自動値。</summary>
    public bool UseSerial { get; set; }

    /// <summary>送信する通番の現在値。QSO を新規登録すると加算される。</summary>
    public int NextSerial { get; set; } = 1;

    public string ContestId { get; set; } = string.Empty;

    /// <summary>省略可。設定するとログの登録/編集がこの期間内（[start,end]）に制限される。</summary>
    public DateTime? StartUtc { get; set; }

    /// <summary>
    /// Optional end of the window whose start is StartUtc; a null value leaves that side open.
    /// </summary>
    public DateTime? EndUtc { get; set; }

    /// <summary>送信交換のテンプレート。{SERIAL} は通番に置換する。</summary>
    public string SentExchange { get; set; } = string.Empty;

    /// <summary>重複判定をモード別に行う。</summary>
    public bool DupeByMode { get; set; } = true;

    // ---- サマリーシート用カテゴリ ----
    public string CategoryOperator { get; set; } = "SINGLE-OP";
    public string CategoryBand { get; set; } = "ALL";
    public string CategoryMode { get; set; } = "MIXED";
    public string CategoryPower { get; set; } = "HIGH";
    public string CategoryStation { get; set; } = "FIXED";
    public string CategoryTransmitter { get; set; } = "ONE";
    /// <summary>
    /// Written as the MULTIOPLIST tag; the tag is left out when this is blank after trimming.
    /// </summary>
    public string Operators { get; set; } = string.Empty;

    // ---- 参加者情報（省略可） ----
    public string Club { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    /// <summary>
    /// Written as the ADDRESS tag after OneLine merges its lines into one with single spaces; the
    /// tag is written even when empty.
    /// </summary>
    public string Address { get; set; } = string.Empty;
    /// <summary>ソープボックスコメント</summary>
    public string Soapbox { get; set; } = string.Empty;

    // ---- JARL 電子ログのサマリーシート項目 ----
    public string JarlContestName { get; set; } = string.Empty;   // CONTESTNAME
    /// <summary>
    /// The CONTESTNAME and CATEGORYCODE tags are written even when these values are empty.
    /// </summary>
    public string JarlCategoryCode { get; set; } = string.Empty;  // CATEGORYCODE
    public string JarlOpCallsign { get; set; } = string.Empty;     // OPCALLSIGN
    public string JarlTel { get; set; } = string.Empty;            // TEL
    /// <summary>
    /// POWER is another tag that is always written; the others in this group are omitted when
    /// blank.
    /// </summary>
    public string JarlPower { get; set; } = string.Empty;          // POWER（W の数値のみ）
    public string JarlOpPlace { get; set; } = string.Empty;        // OPPLACE
    public string JarlPowerSupply { get; set; } = string.Empty;    // POWERSUPPLY（0=商用/1=非常用）
    public string JarlFdCoeff { get; set; } = string.Empty;        // FDCOEFF
    public string JarlRegClubNumber { get; set; } = string.Empty;  // REGCLUBNUMBER
    public string JarlAge { get; set; } = string.Empty;            // AGE
    /// <summary>
    /// Written through unchanged apart from trimming; nothing here checks the YYMMDD form.
    /// </summary>
    public string JarlLicenseDate { get; set; } = string.Empty;    // LICENSEDATE (YYMMDD)

    /// <summary>ログシートの時刻帯（true=JST、false=UTC）。</summary>
    public bool JarlTimeJst { get; set; } = true;

    /// <summary>出力の文字コード。"shift_jis" または "utf-8"。</summary>
    public string JarlEncoding { get; set; } = "shift_jis";
}
