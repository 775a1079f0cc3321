/*
 * Drives a serial rotator controller by writing ASCII commands ending in CR through a
 * SerialCatTransport, and reads one CR-terminated reply for the heading query. One semaphore
 * serialises every exchange, so a heading query cannot interleave with a move or stop command on
 * the port. ConnectAsync must open the transport first, because writing to an unopened transport
 * throws InvalidOperationException.
 */
using System.Globalization;
using System.Text;
using HamlogEx.Radio.Transports;

namespace HamlogEx.Radio;

/// <summary>
/// YAESU GS-232A/B 制御器（シリアル、CR 終端、8N1）のローテーター。
/// <c>Mnnn</c> で回し、<c>C</c> で方位を読み（GS-232A は <c>+0nnn</c>、B は <c>AZ=nnn</c>）、<c>S</c> で止める。
/// </summary>
public sealed class Gs232Rotator(string portName, int baudRate) : IRotator
{
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(1);

    private readonly SerialCatTransport _transport = new(new SerialTransportOptions { PortName = portName, BaudRate = baudRate });
    private readonly SemaphoreSlim _io = new(1, 1);

    public bool IsConnected => _transport.IsOpen;

    public Task ConnectAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        _transport.Open();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The heading is rounded to whole degrees, with ties going to even, and padded to three
    /// digits, so 45.6 is sent as M046.
    /// </summary>
    public Task SetAzimuthAsync(double azimuth, CancellationToken ct = default)
        => SendAsync(string.Create(CultureInfo.InvariantCulture, $"M{Math.Round(azimuth):000}"), ct);

    public async Task<double?> GetAzimuthAsync(CancellationToken ct = default)
    {
        await _io.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Stale bytes are dropped before asking, so the frame read next is the reply to this C
            // command.
            _transport.DiscardInput();
            await _transport.WriteAsync(Encoding.ASCII.GetBytes("C\r"), ct).ConfigureAwait(false);
            // Waits up to one second for a frame ending in CR. A timeout surfaces as a
            // TimeoutException from the transport, not as null.
            var reply = Encoding.ASCII.GetString(await _transport.ReadFrameAsync(
                CatTransportBase.Terminator((byte)'\r'), ReplyTimeout, ct).ConfigureAwait(false));
            // Takes the first run of ASCII digits, which fits both reply forms: '+0123\r' yields
            // '0123' and parses to 123, and 'AZ=123\r' yields '123'. A reply with no digits gives
            // an empty string, so TryParse fails and the method returns null.
            var digits = string.Concat(reply.SkipWhile(c => !char.IsAsciiDigit(c)).TakeWhile(char.IsAsciiDigit));
            return int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var azimuth) ? azimuth : null;
        }
        finally
        {
            _io.Release();
        }
    }

    public Task StopAsync(CancellationToken ct = default) => SendAsync("S", ct);

    /// <summary>返事のないコマンドを送る。</summary>
    private async Task SendAsync(string command, CancellationToken ct)
    {
        await _io.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _transport.WriteAsync(Encoding.ASCII.GetBytes(command + "\r"), ct).ConfigureAwait(false);
        }
        finally
        {
            _io.Release();
        }
    }

    public ValueTask DisposeAsync()
    {
        _transport.Dispose();
        return ValueTask.CompletedTask;
    }
}
