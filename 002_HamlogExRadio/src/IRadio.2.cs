using HamlogEx.Radio.Transports;

namespace HamlogEx.Radio;

/// <summary>Coarse operating mode. Protocol-specific codes are mapped to these values.</summary>
public enum RadioMode
{
    Unknown,
    LSB,
    USB,
    CW,
    CWR,
    AM,
    FM,
    RTTY,
    RTTYR,
    DataLSB,
    DataUSB,
    DataFM,
    DV
}

/// <summary>A transceiver that can be controlled over CAT.</summary>
public interface IRadio : IAsyncDisposable
{
    RadioModelInfo Model { get; }

    bool IsConnected { get; }

    Task ConnectAsync(CancellationToken cancellationToken = default);

    Task DisconnectAsync();

    /// <summary>Reads the current frequency and mode.</summary>
    Task<RadioState> ReadStateAsync(CancellationToken cancellationToken = default);

    /// <summary>Sets the operating frequency in Hz.</summary>
    Task SetFrequencyAsync(long frequencyHz, CancellationToken cancellationToken = default);

    /// <summary>Sets the operating mode.</summary>
    Task SetModeAsync(RadioMode mode, CancellationToken cancellationToken = default);

    /// <summary>Raised when the radio reports a state change out of command.</summary>
    event EventHandler<RadioState>? UnsolicitedState;
}

public enum RadioConnectionStatus
{
    Disconnected,
    Connecting,
    Connected,
    Error
}

public enum CatTransportKind
{
    Serial,
    Tcp
}
