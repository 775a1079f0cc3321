/*
 * Wraps one cluster spot for display, formatting its time and frequency and carrying the DX status
 * and mode found by the cluster view model. NewGrid gets a status label but does not count as new,
 * so the new-only filter hides it.
 */
using System.Globalization;
using HamlogEx.App.Localization;
using HamlogEx.App.Mvvm;
using HamlogEx.App.Services;
using HamlogEx.Core.Dx;
using HamlogEx.Core.Online;
using HamlogEx.Radio;

namespace HamlogEx.App.ViewModels;

/// <summary>DX クラスターの 1 スポット行。</summary>
public sealed class SpotRow
{
    public required DxSpot Spot { get; init; }

    /// <summary>
    /// The UTC time is converted by TimeDisplay and shown as HH:mm.
    /// </summary>
    public string Time => TimeDisplay.ToDisplay(Spot.TimeUtc).ToString("HH:mm", CultureInfo.InvariantCulture);
    public string Frequency => Spot.FrequencyKHz.ToString("0.0", CultureInfo.InvariantCulture);
    public string DxCall => Spot.DxCall;
    public string Band => Spot.Band;
    public string Comment => Spot.Comment;
    public string Spotter => Spot.Spotter;

    /// <summary>DXCC マスターで判定した状態。</summary>
    public DxStatus? Status { get; init; }

    /// <summary>新規 (要対応) を示す状態文言。</summary>
    public string StatusText => Status is DxStatus.NewBand or DxStatus.RisingBand or DxStatus.RisingMode
        or DxStatus.NewEntity or DxStatus.NewGrid
        ? LocalizationManager.Instance["DxStatus_" + Status.Value]
        : string.Empty;

    /// <summary>新規スポットか。</summary>
    public bool IsNew => Status is DxStatus.NewBand or DxStatus.RisingBand or DxStatus.RisingMode or DxStatus.NewEntity;

    /// <summary>一覧の色付け用タグ — 新規ステータスの列挙名そのもの。</summary>
    public string Highlight => Status?.ToString() ?? string.Empty;
    public string Mode { get; init; } = string.Empty;

    /// <summary>スポットのモード。コメント中のモード名（FT8、CW、USB など）から決め、無ければ空。</summary>
    public static string ModeOf(DxSpot spot)
    {
        // The frequency is passed in hertz for the mode lookup, e.g. 14074.0 kHz gives 14,074,000;
        // anything below one hertz is truncated.
        long hz = (long)(spot.FrequencyKHz * 1000);
        // The first word that maps to a known mode wins; a mode with no log name falls back to the
        // word upper-cased.
        foreach (var word in spot.Comment.Split([' ', ',', '/', ':', ';', '(', ')'], StringSplitOptions.RemoveEmptyEntries))
        {
            var mode = RadioModeExtensions.FromLogMode(word, hz);
            if (mode != RadioMode.Unknown) return mode.ToLogMode() ?? word.ToUpperInvariant();
        }
        return string.Empty;
    }
    public string Country { get; init; } = string.Empty;
}
