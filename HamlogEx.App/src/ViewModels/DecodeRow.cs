using System.Globalization;
using HamlogEx.App.Localization;
using HamlogEx.Core.Dx;
using HamlogEx.Digital;

namespace HamlogEx.App.ViewModels;

/// <summary>
/// 受信デコード表示用の1行。
/// </summary>
public sealed class DecodeRow
{
    /// <summary>元のデコード結果。</summary>
    public required WsjtxDecode Source { get; init; }

    /// <summary>交信相手のコールサイン。</summary>
    public string Call { get; init; } = string.Empty;

    /// <summary>相手局のグリッド。不明なら空。</summary>
    public string Grid { get; init; } = string.Empty;

    /// <summary>相手局の国名。不明なら空。</summary>
    public string Country { get; init; } = string.Empty;

    /// <summary>受信バンド。</summary>
    public string Band { get; init; } = string.Empty;

    /// <summary>受信に使ったデータモード。</summary>
    public string Mode { get; init; } = string.Empty;

    /// <summary>このデコードがCQかどうか。</summary>
    public bool IsCq { get; init; }

    /// <summary>アワード観点の状態。未判定なら null。</summary>
    public DxStatus? Status { get; init; }

    /// <summary>状態の表示文言。未判定は空。</summary>
    public string StatusText => Status is { } s ? LocalizationManager.Instance["DxStatus_" + s] : string.Empty;

    /// <summary>新規と判定された呼び出しかどうか（ハイライト対象）。</summary>
    public bool IsNew => Status is DxStatus.NewBand or DxStatus.RisingBand or DxStatus.RisingMode
        or DxStatus.NewEntity or DxStatus.NewGrid;

    /// <summary>ハイライト色の判定キー。</summary>
    public string Highlight => Status?.ToString() ?? string.Empty;

    /// <summary>時刻（HH:mm:ss）。</summary>
    public string Time => Source.Time.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);

    /// <summary>SNR。</summary>
    public int Snr => Source.Snr;

    /// <summary>DT。</summary>
    public string Dt => Source.DeltaTime.ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>DF。</summary>
    public uint Df => Source.DeltaFrequency;

    /// <summary>メッセージ。</summary>
    public string Message => Source.Message;
}
