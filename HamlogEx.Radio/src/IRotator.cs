using HamlogEx.Radio.Transports;

namespace HamlogEx.Radio;

/// <summary>An azimuth rotator.</summary>
public interface IRotator : IAsyncDisposable
{
    bool IsConnected { get; }

    Task ConnectAsync(CancellationToken ct = default);

    /// <summary>Turns the antenna to the azimuth in degrees.</summary>
    Task SetAzimuthAsync(double azimuth, CancellationToken ct = default);

    /// <summary>Reads the current azimuth, or null when the rotator reports none.</summary>
    Task<double?> GetAzimuthAsync(CancellationToken ct = default);

    /// <summary>
    /// A null from GetAzimuthAsync means the rotator reported no position, not zero degrees.
    /// </summary>
    Task StopAsync(CancellationToken ct = default);
}
