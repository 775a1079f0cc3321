using System.IO.Ports;
using System.Text;

namespace HamlogEx.Radio.Keyers;

/// <summary>
/// WinKeyer on its own serial port. On open we send Host Open (0x00 0x02) to switch the chip
/// into host mode; characters are then handed to it byte by byte.
/// </summary>
public sealed class WinKeyer : ICwKeyer, IAsyncDisposable
{
    private readonly string _portName;
    private SerialPort? _port;

    /// <summary>Set from the serial thread when the chip reports that its buffer is nearly full
    /// (XOFF); Send pauses until it clears.</summary>
    private volatile bool _xoff;

    /// <summary>Counts Stop calls; a Send that began before a Stop queues none of its remaining
    /// characters.</summary>
    private volatile int _stops;

    // Serializes single writes to the port.
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// Orders whole messages. Serializes Send against Send only — control calls take
    /// <see cref="_lock"/> directly and so can run between the characters of a message.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    /// <param name="portName">COM name for the direct-port transport, e.g. "COM5".</param>
    public WinKeyer(string portName) => _portName = portName;

    /// <summary>Version byte reported by the chip at open, or 0 if it did not answer.</summary>
    public int Version { get; private set; }

    public bool IsReady => _port is not null;

    public bool CanSetSpeed => true;

    public async Task OpenAsync(CancellationToken ct = default)
    {
        // A second call while open does nothing.
        if (_port is not null) return;

        var port = new SerialPort(_portName, 1200,
            Parity.None, 8, StopBits.Two)
        {
            Handshake = Handshake.None,
            DtrEnable = true,
            RtsEnable = false,
            ReadTimeout = 500,
            WriteTimeout = 1000,
        };
        // _port is set before Host Open because Write reads it.
        port.Open();
        _port = port;

        try
        {
            port.DiscardInBuffer();
            Write(Commands.HostOpen);

            // Give the chip time to answer with its version byte.
            await Task.Delay(300, ct).ConfigureAwait(false);

            var reply = new byte[16];
            // Only bytes already waiting are read. The first one is taken as the version, and no
            // bytes gives 0.
            var read = port.BytesToRead > 0
                ? port.Read(reply, 0, Math.Min(reply.Length, port.BytesToRead))
                : 0;
            Version = read > 0 ? reply[0] : 0;

            // Subscribed only after the version byte is consumed, so that byte never reaches
            // UpdateStatus.
            port.DataReceived += OnDataReceived;
        }
        catch
        {
            // On failure the port is released and _port cleared, so IsReady is false and OpenAsync
            // can be tried again.
            port.Dispose();
            _port = null;
            throw;
        }
    }

    public async Task SendAsync(string text, CancellationToken ct = default)
    {
        var message = CwText.Normalize(text);
        // An empty normalized message returns without taking any lock.
        if (message.Length == 0) return;

        // Read before waiting for _sendLock, so a Stop issued while this message waits behind
        // another one also cancels it.
        var stops = _stops;
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var bytes = Encoding.ASCII.GetBytes(message);
            for (var i = 0; i < bytes.Length; i++)
            {
                var ch = bytes[i];

                // Obey XOFF before queueing another byte. Bounded: a chip that never reports
                // XON must not hang Send forever.
                if (_xoff)
                {
                    // After 60 s without XON the flag is cleared and sending resumes.
                    var until = DateTime.UtcNow.AddSeconds(60);
                    while (_xoff && DateTime.UtcNow < until)
                        await Task.Delay(20, ct).ConfigureAwait(false);
                    if (_xoff) _xoff = false;
                }

                ct.ThrowIfCancellationRequested();
                await _lock.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    // Checked under _lock, the same lock StopAsync increments under. No byte of
                    // this message therefore follows the Clear Buffer command.
                    if (_stops != stops) return; // stopped: the chip's buffer was cleared, send no more
                    Write([ch]);
                }
                finally
                {
                    _lock.Release();
                }
            }
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        // Runs on the serial port's event thread. Port errors during close are caught so they do
        // not escape the handler.
        try
        {
            var port = _port;
            if (port is null) return;
            var count = port.BytesToRead;
            if (count <= 0) return;

            var buf = new byte[count];
            count = port.Read(buf, 0, count);
            for (var i = 0; i < count; i++) UpdateStatus(buf[i]);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException
                                        or TimeoutException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Status bytes have the form 110xxxxx; bit 0 carries XOFF.</summary>
    internal void UpdateStatus(byte b)
    {
        // Example: 0xC1 sets XOFF and 0xC0 clears it. Bytes without the 110 prefix leave it
        // unchanged.
        if ((b & 0b1110_0000) == 0b1100_0000) _xoff = (b & 0b0000_0001) != 0;
    }

    internal bool IsXoff => _xoff;

    /// <summary>Clear Buffer (0x0A) — drops the chip's queued characters and ends a running Send.</summary>
    public async Task StopAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Write(Commands.ClearBuffer);
            // Incremented under _lock so a running Send sees it before writing its next byte.
            _stops++;
            _xoff = false; // the buffer it reported on is gone — keying can resume
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task SetSpeedAsync(int wpm, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            Write(Commands.Speed(wpm));
        }
        finally
        {
            _lock.Release();
        }
    }

    private void Write(byte[] data)
    {
        var port = _port ?? throw new InvalidOperationException("WinKeyer is not open.");
        port.Write(data, 0, data.Length);
    }

    public ValueTask DisposeAsync()
    {
        var port = _port;
        // _port is cleared first so Write and OnDataReceived treat the keyer as closed.
        _port = null;
        if (port is not null)
        {
            port.DataReceived -= OnDataReceived;
            try
            {
                // Host Close is best effort; the port is closed and disposed whatever happens.
                port.Write(Commands.HostClose, 0, Commands.HostClose.Length);
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException
                                           or TimeoutException or UnauthorizedAccessException)
            {
                // Best effort.
            }

            port.Close();
            port.Dispose();
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>Host command bytes.</summary>
    public static class Commands
    {
        /// <summary>Set speed in WPM, clamped to 5–99.</summary>
        public static byte[] Speed(int wpm) => [0x02, (byte)Math.Clamp(wpm, 5, 99)];

        /// <summary>Host Open — switches the chip into host mode.</summary>
        public static readonly byte[] HostOpen = [0x00, 0x02];

        /// <summary>Host Close — leaves host mode.</summary>
        public static readonly byte[] HostClose = [0x00, 0x03];

        /// <summary>Clear Buffer — drops the queued characters.</summary>
        public static readonly byte[] ClearBuffer = [0x0A];

    }
}
