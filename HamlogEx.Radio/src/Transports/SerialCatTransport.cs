/*
 * Carries CAT traffic over a serial port. The options fix the line settings, and Open creates and
 * opens the port with its receive handler already attached. The DataReceived handler copies
 * whatever bytes are waiting into the base class buffer. Each write goes straight to the port's
 * stream and is flushed. Close detaches the handler before disposing the port, and _port is null
 * whenever no port is held.
 */
using System.IO.Ports;

namespace HamlogEx.Radio.Transports;

/// <summary>シリアルポート（COM / USB シリアル）の接続設定。</summary>
public sealed class SerialTransportOptions
{
    public string PortName { get; set; } = string.Empty;
    /// <summary>
    /// The defaults give 9600 baud, 8 data bits, no parity and one stop bit, with RTS and DTR off.
    /// </summary>
    public int BaudRate { get; set; } = 9600;
    public int DataBits { get; set; } = 8;
    public Parity Parity { get; set; } = Parity.None;
    public StopBits StopBits { get; set; } = StopBits.One;
    public bool RtsEnable { get; set; }
    public bool DtrEnable { get; set; }
}

/// <summary>シリアルポート越しの CAT。1 インスタンスが 1 つのポートを持つ。</summary>
public sealed class SerialCatTransport(SerialTransportOptions options) : CatTransportBase
{
    private SerialPort? _port;

    /// <summary>この PC のシリアルポート名。列挙できなければ空 (設定画面を開けなくしない)。</summary>
    public static string[] GetPortNames()
    {
        try
        {
            return SerialPort.GetPortNames();
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    public override bool IsOpen => _port?.IsOpen ?? false;

    public override string Description => $"{options.PortName} @ {options.BaudRate}";

    public override void Open()
    {
        // Calling Open while the port is already open does nothing.
        if (IsOpen) return;
        var port = new SerialPort(options.PortName, options.BaudRate, options.Parity, options.DataBits, options.StopBits)
        {
            Handshake = Handshake.None,
            RtsEnable = options.RtsEnable,
            DtrEnable = options.DtrEnable,
            WriteTimeout = 2000,
        };
        // Attached before opening, so bytes that arrive straight after Open reach the buffer.
        port.DataReceived += OnDataReceived;
        try
        {
            port.Open();
        }
        catch
        {
            // A failed open disposes the new port and rethrows, leaving _port unchanged so that
            // IsOpen stays false.
            port.Dispose();
            throw;
        }
        _port = port;
    }

    private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        var port = (SerialPort)sender;
        try
        {
            // Reads only the bytes waiting now. Read may return fewer than count, so only the
            // bytes actually read are passed on.
            var count = port.BytesToRead;
            if (count <= 0) return;
            var buffer = new byte[count];
            OnBytesReceived(buffer.AsSpan(0, port.Read(buffer, 0, count)));
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or TimeoutException)
        {
            // 閉じた直後の通知。読むものはない。
        }
    }

    public override async Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default)
    {
        // Writing without an open port throws InvalidOperationException.
        var port = _port ?? throw new InvalidOperationException("Not connected.");
        await port.BaseStream.WriteAsync(data, cancellationToken).ConfigureAwait(false);
        await port.BaseStream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    public override void Close()
    {
        var port = _port;
        // The field is cleared first, so IsOpen turns false at once and a second Close returns
        // straight away.
        _port = null;
        if (port is null) return;
        // Detached before disposing. A notification already in flight is absorbed by the catch in
        // OnDataReceived.
        port.DataReceived -= OnDataReceived;
        port.Dispose();
    }
}
