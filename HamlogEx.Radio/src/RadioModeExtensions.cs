/*
 * Converts between log mode names and radio modes. FromLogMode trims and upper-cases the name and
 * chooses the sideband for plain SSB by dial frequency: 7,074,000 Hz is below 10 MHz and gives
 * LSB, while 14,074,000 Hz gives USB. It maps every listed digital mode to DataUSB and anything
 * else to Unknown. ToLogMode folds sideband and reversed variants into one name, and gives null
 * for data and unknown modes.
 */
namespace HamlogEx.Radio;

/// <summary>ログのモード表記（HAMLOG 流: SSB, CW, FT8 …）と <see cref="RadioMode"/> の相互変換。</summary>
public static class RadioModeExtensions
{
    /// <summary>無線機の USB で運用するデジタルモード。</summary>
    private static readonly HashSet<string> DataModes = new(StringComparer.OrdinalIgnoreCase)
    {
        "FT8", "FT4", "JT65", "JT9", "JT4", "Q65", "MSK144", "FST4", "WSPR", "JS8",
        "PSK31", "PSK63", "PSK125", "BPSK31", "QPSK31", "OLIVIA", "MFSK", "HELL", "PKT", "DATA",
    };

    /// <summary>ログのモードとダイヤル周波数から無線機のモードを決める。Unknown は「モードを変えない」。</summary>
    public static RadioMode FromLogMode(string logMode, long frequencyHz) => logMode.Trim().ToUpperInvariant() switch
    {
        "SSB" => frequencyHz < 10_000_000 ? RadioMode.LSB : RadioMode.USB,
        "LSB" => RadioMode.LSB,
        "USB" => RadioMode.USB,
        "CW" => RadioMode.CW,
        "AM" => RadioMode.AM,
        "FM" => RadioMode.FM,
        "RTTY" => RadioMode.RTTY,
        "DV" or "DSTAR" or "D-STAR" or "C4FM" => RadioMode.DV,
        var m when DataModes.Contains(m) => RadioMode.DataUSB,
        _ => RadioMode.Unknown,
    };

    /// <summary>無線機のモードをログのモードへ。データモードと不明は一つに決まらないので null。</summary>
    public static string? ToLogMode(this RadioMode mode) => mode switch
    {
        RadioMode.LSB or RadioMode.USB => "SSB",
        RadioMode.CW or RadioMode.CWR => "CW",
        RadioMode.AM => "AM",
        RadioMode.FM => "FM",
        RadioMode.RTTY or RadioMode.RTTYR => "RTTY",
        RadioMode.DV => "DV",
        _ => null,
    };

    /// <summary>
    /// Only the three Data variants count, so a radio that is set to plain USB for a digital mode
    /// reports false.
    /// </summary>
    public static bool IsData(this RadioMode mode) => mode is RadioMode.DataLSB or RadioMode.DataUSB or RadioMode.DataFM;
}
