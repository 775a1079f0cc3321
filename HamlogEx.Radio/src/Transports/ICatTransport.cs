namespace HamlogEx.Radio.Transports;

/// <summary>
/// Byte pipe used by radio drivers. Drivers issue request/response exchanges
/// (write a command, then frame the reply) and must serialize their own access.
/// </summary>
public interface ICatTransport : IDisposable
{
    /// <summary>
    /// Can turn false without Close being called. The TCP implementation reports the socket's
    /// state.
    /// </summary>
    bool IsOpen { get; }

    /// <summary>Human readable endpoint description for logging, e.g. "COM3 @ 19200" or "192.168.1.5:7360".</summary>
    string Description { get; }

    /// <summary>
    /// Both implementations return at once when already open.
    /// </summary>
    void Open();

    /// <summary>
    /// Calling this when not open does nothing in both implementations.
    /// </summary>
    void Close();

    /// <summary>Writes a full command frame to the device.</summary>
    Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads bytes until <paramref name="findFrameEnd"/> returns the exact number of bytes that
    /// make up one complete response frame (which is returned with its terminator).
    /// This lets drivers deal with both Kenwood-style (<c>;</c> terminated) and Yaesu
    /// fixed-length responses using the same method.
    /// </summary>
    Task<byte[]> ReadFrameAsync(Func<IReadOnlyList<byte>, int> findFrameEnd, TimeSpan timeout,
        CancellationToken cancellationToken = default);

    /// <summary>Drops any buffered incoming bytes (after errors or unsolicited data).</summary>
    void DiscardInput();
}
