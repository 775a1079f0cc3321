/*
 * Buffers received bytes and hands them out as frames. Subclasses push bytes from their receive
 * thread, readers take frames from the front of the same list, and the list itself serves as the
 * lock. Each push completes the current TaskCompletionSource and replaces it with a new one, which
 * wakes every waiting reader to recheck the buffer. A framing function returns the length of a
 * complete frame, or 0 while the frame is incomplete. Terminator and FixedLength build the common
 * framing functions.
 */
namespace HamlogEx.Radio.Transports;

/// <summary>
/// 受信バッファを持つ <see cref="ICatTransport"/> の共通基底。派生クラスは受信したバイトを
/// <see cref="OnBytesReceived"/> で渡し、ドライバは <see cref="ReadFrameAsync"/> で 1 フレームずつ取り出す。
/// </summary>
public abstract class CatTransportBase : ICatTransport
{
    private readonly List<byte> _buffer = [];
    /// <summary>
    /// RunContinuationsAsynchronously stops awaiting readers from running inline on the receive
    /// thread while OnBytesReceived is still executing.
    /// </summary>
    private TaskCompletionSource _received = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public abstract bool IsOpen { get; }
    public abstract string Description { get; }
    public abstract void Open();
    public abstract void Close();
    public abstract Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken = default);

    /// <summary>
    /// <paramref name="findFrameEnd"/> が正の長さを返すまで待ち、その長さのフレームを終端込みで返す。
    /// <paramref name="timeout"/> を過ぎたら <see cref="TimeoutException"/>。
    /// </summary>
    public async Task<byte[]> ReadFrameAsync(Func<IReadOnlyList<byte>, int> findFrameEnd, TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        // One deadline covers every wait, so several partial arrivals cannot stretch the total
        // time beyond timeout.
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            Task received;
            lock (_buffer)
            {
                var length = findFrameEnd(_buffer);
                if (length > 0)
                {
                    var frame = _buffer.GetRange(0, length).ToArray();
                    _buffer.RemoveRange(0, length);
                    return frame;
                }
                // The task is captured under the same lock as the buffer check, so bytes that
                // arrive after the check complete this very task and are not missed.
                received = _received.Task;
            }
            var remaining = deadline - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero)
                throw new TimeoutException($"No reply from {Description}.");
            try
            {
                // Cancellation propagates as OperationCanceledException. A timeout falls through
                // to one more pass, which returns a frame if one has arrived and otherwise throws
                // TimeoutException.
                await received.WaitAsync(remaining, cancellationToken).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                // 最後にもう一度バッファを確かめてから期限切れにする。
            }
        }
    }

    public void DiscardInput()
    {
        lock (_buffer) _buffer.Clear();
    }

    public void Dispose() => Close();

    /// <summary>受信スレッドから呼ぶ。バッファへ足し、待っている読み出しを起こす。</summary>
    protected void OnBytesReceived(ReadOnlySpan<byte> data)
    {
        TaskCompletionSource received;
        lock (_buffer)
        {
            _buffer.AddRange(data);
            received = _received;
            _received = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        received.TrySetResult();
    }

    /// <summary>最初の <paramref name="terminator"/> までを 1 フレームとする。</summary>
    public static Func<IReadOnlyList<byte>, int> Terminator(byte terminator) => buffer =>
    {
        // Returns the index just past the first match, so the frame includes the terminator. For
        // 'AZ=123\r' with '\r', it returns 7.
        for (var i = 0; i < buffer.Count; i++)
            if (buffer[i] == terminator) return i + 1;
        return 0;
    };

    /// <summary>固定長 <paramref name="length"/> バイトを 1 フレームとする。</summary>
    public static Func<IReadOnlyList<byte>, int> FixedLength(int length)
        => buffer => buffer.Count >= length ? length : 0;
}
