using System.Globalization;

namespace HamlogEx.Radio;

/// <summary>
/// 無線機から読んだ周波数とモード。周波数 0 以下は「不明」、<see cref="RadioMode.Unknown"/> は
/// モード不明を表す（CI-V トランシーブの部分的な通知ではどちらかが欠ける）。
/// </summary>
public sealed class RadioState(long frequencyHz, RadioMode mode)
{
    /// <summary>
    /// Example: 14074000 gives FormatFrequency "14.074.000" and FrequencyMHz 14.074.
    /// </summary>
    public long FrequencyHz { get; } = frequencyHz;

    public RadioMode Mode { get; } = mode;

    /// <summary>MHz 単位の周波数（decimal なので "0.######" で正確に書ける）。</summary>
    public decimal FrequencyMHz => FrequencyHz / 1_000_000m;

    /// <summary>MHz.kHz.Hz の区切りで書く（例: 14.074.000）。</summary>
    public string FormatFrequency()
        => string.Create(CultureInfo.InvariantCulture,
            $"{FrequencyHz / 1_000_000}.{FrequencyHz / 1000 % 1000:000}.{FrequencyHz % 1000:000}");
}
