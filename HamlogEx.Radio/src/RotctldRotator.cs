/*
 * Drives a Hamlib rotctld server over TCP with newline-terminated text commands, and reads reply
 * lines until it has the number asked for or an RPRT status line arrives. The heading query also
 * stores the elevation it reads, and each move command sends that stored elevation back. A move
 * therefore keeps the current elevation once a query has been made, and sends 0.0 before that. A
 * semaphore serialises exchanges so that a reply cannot be taken by another command.
 */
using System.Globalization;
using System.Text;
using HamlogEx.Radio.Transports;

namespace HamlogEx.Radio;

/// <summary>
/// Hamlib の rotctld（TCP、既定ポート 4533）で回すローテーター。
/// <c>p</c> で方位・仰角を読み、<c>P az el</c> で回し、<c>S</c> で止める。
/// </summary>
public sealed class RotctldRotator(string host, int port) : IRotator
{
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(2);

    private readonly TcpCatTransport _transport = new(host, port);
    private readonly SemaphoreSlim _io = new(1, 1);
    private double _elevation;

    public bool IsConnected => _transport.IsOpen;

    /// <summary>
    /// Open is synchronous, so it runs on the thread pool, and ct can only keep it from starting.
    /// </summary>
    public Task ConnectAsync(CancellationToken ct = default) => Task.Run(_transport.Open, ct);

    /// <summary>
    /// Both angles are written with one decimal in the invariant culture. For example, 123.46 with
    /// no earlier query is sent as 'P 123.5 0.0'.
    /// </summary>
    public Task SetAzimuthAsync(double azimuth, CancellationToken ct = default)
        => ExchangeAsync(string.Create(CultureInfo.InvariantCulture, $"P {azimuth:0.0} {_elevation:0.0}"), 1, ct);

    public async Task<double?> GetAzimuthAsync(CancellationToken ct = default)
    {
        var reply = await ExchangeAsync("p", 2, ct).ConfigureAwait(false);
        // An early 'RPRT 0' leaves fewer than two lines. That case, or an azimuth that does not
        // parse, gives null.
        if (reply.Count < 2 || !double.TryParse(reply[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var azimuth))
            return null;
        // An elevation that does not parse is stored as 0 rather than failing the query.
        _elevation = double.TryParse(reply[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var el) ? el : 0;
        return azimuth;
    }

    public Task StopAsync(CancellationToken ct = default) => ExchangeAsync("S", 1, ct);

    /// <summary>1 行送り、最大 <paramref name="lines"/> 行の返事を読む。<c>RPRT</c> 行で終わり、0 以外はエラー。</summary>
    private async Task<List<string>> ExchangeAsync(string command, int lines, CancellationToken ct)
    {
        await _io.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Lines left over from an earlier exchange are dropped, so the first line read belongs
            // to this command.
            _transport.DiscardInput();
            await _transport.WriteAsync(Encoding.ASCII.GetBytes(command + "\n"), ct).ConfigureAwait(false);
            var reply = new List<string>();
            // Stops after the requested number of data lines without waiting for a trailing RPRT,
            // which is then discarded by the next exchange. For P and S, which ask for one line, a
            // bare 'RPRT 0' ends the read with an empty list.
            while (reply.Count < lines)
            {
                // Each line gets its own two-second timeout, so a two-line reply can take up to
                // four seconds.
                var frame = await _transport.ReadFrameAsync(CatTransportBase.Terminator((byte)'\n'), ReplyTimeout, ct)
                    .ConfigureAwait(false);
                var line = Encoding.ASCII.GetString(frame).Trim();
                if (line.StartsWith("RPRT ", StringComparison.Ordinal))
                {
                    // Any status other than 0, such as 'RPRT -1', becomes an exception, so a
                    // caller never sees a partial reply for a failed command.
                    if (line != "RPRT 0") throw new InvalidOperationException("rotctld error: " + line);
                    break;
                }
                reply.Add(line);
            }
            return reply;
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
