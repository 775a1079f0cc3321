/*
 * Describes a single bulk text replacement: which QSO text field to change, how Find is matched,
 * the replacement text, whether case matters and a condition that limits which QSOs take part.
 */
namespace HamlogEx.Core.Maintenance;

/// <summary><see cref="ReplaceOptions.Find"/> の照合方法、または検索語を使わない操作。</summary>
public enum ReplaceMatchMode
{
    Contains,
    Whole,
    StartsWith,
    EndsWith,
    Regex,
    Empty,
    SetAll,
    Append,
    Prepend
}

/// <summary>一括置換の対象にできる QSO の文字列項目（この順で表示される）。</summary>
public enum QsoTextField
{
    /// <summary>
    /// QsoChecker also uses this enum to name the field that an issue's fix writes to.
    /// </summary>
    Callsign, Name, Qth, Code, GridLocator, Remarks1, Remarks2, Mode, Band, RstSent, RstReceived,
    StationCallsign, TxPower, Country, State, QslVia, QslText, PotaRef, SotaRef, WwffRef, Iota,
    MyPotaRef, MySotaRef, MyWwffRef, ContestId
}

/// <summary>一括置換 1 回分の指定（項目・照合・文字列・条件）。</summary>
public sealed class ReplaceOptions
{
    public QsoTextField Field { get; init; }
    public ReplaceMatchMode Match { get; init; }
    public string Find { get; init; } = string.Empty;
    public string Replacement { get; init; } = string.Empty;
    public bool CaseSensitive { get; init; }
    /// <summary>QslCondition の条件式。空なら全 QSO。</summary>
    public string Condition { get; init; } = string.Empty;
}
