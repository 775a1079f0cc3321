/*
 * Gives CAT drivers a common base for the connection lifecycle and for serialized request/response
 * exchanges with retry. ConnectAsync opens the transport and then runs the OnConnectedAsync hook.
 * DisconnectAsync gives OnDisconnectingAsync one second and then always closes. Drivers wrap each
 * write-and-read in ExclusiveAsync, so only one exchange touches the transport at a time, and they
 * read replies through ReadAsciiAsync. The same file declares the collision exception, the status
 * event args, the mode and status enums and the IRadio contract.
 */
using HamlogEx.Radio.Transports;

namespace HamlogEx.Radio;

/// <summary>
/// CI-V / CAT ドライバの共通基底。送受信はインスタンス内で排他（_io）し、
/// タイムアウト・衝突時は再試行する。
/// </summary>
public abstract class RadioBase : IRadio, IAsyncDisposable
{
    /// <summary>
    /// Holds one slot, so a second exchange waits until the first has read its reply and cannot
    /// consume another command's response.
    /// </summary>
    private readonly SemaphoreSlim _io = new(1, 1);

    protected RadioBase(RadioModelInfo model, ICatTransport transport)
    {
        Model = model;
        Transport = transport;
    }

    public abstract Task<RadioState> ReadStateAsync(CancellationToken cancellationToken = default);
    public abstract Task SetFrequencyAsync(long frequencyHz, CancellationToken cancellationToken = default);
    public abstract Task SetModeAsync(RadioMode mode, CancellationToken cancellationToken = default);

    public RadioModelInfo Model { get; }
    protected ICatTransport Transport { get; }
    public bool IsConnected { get; private set; }

    /// <summary>応答1回あたりの待ち時間。</summary>
    public TimeSpan ResponseTimeout { get; set; } = TimeSpan.FromMilliseconds(800);

    /// <summary>タイムアウト・衝突時の再試行回数。</summary>
    public int Retries { get; set; } = 2;

    /// <summary>ポーリング応答以外で届いた状態。</summary>
    public event EventHandler<RadioState>? UnsolicitedState;

    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        // The transport is opened before the hook so the hook can already talk to the radio. If
        // the hook throws, the transport is closed again and IsConnected stays false.
        Transport.Open();
        try
        {
            await OnConnectedAsync(cancellationToken).ConfigureAwait(false);
            IsConnected = true;
        }
        catch
        {
            Transport.Close();
            throw;
        }
    }

    public async Task DisconnectAsync()
    {
        // A radio that never connected, or whose connect failed, skips the disconnect hook and
        // only closes the transport.
        if (!IsConnected)
        {
            Transport.Close();
            return;
        }
        try
        {
            // Caps the disconnect hook at one second so a radio that does not answer cannot stall
            // shutdown.
            using var timeoutSource = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            await OnDisconnectingAsync(timeoutSource.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TimeoutException or OperationCanceledException or IOException or InvalidOperationException)
        {
            // best-effort: 切断直前の処理が失敗しても接続は必ず閉じる。
        }
        finally
        {
            // Runs even when the hook throws an exception the filter does not catch. That
            // exception still propagates, but only after the transport is closed.
            IsConnected = false;
            Transport.Close();
        }
    }

    protected virtual Task OnConnectedAsync(CancellationToken ct) => Task.CompletedTask;
    protected virtual Task OnDisconnectingAsync(CancellationToken ct) => Task.CompletedTask;

    protected void RaiseUnsolicitedState(RadioState state)
        => UnsolicitedState?.Invoke(this, state);

    /// <summary>
    /// 送受信の1往復を <c>_io</c> 排他で実行し、タイムアウト・衝突は再試行する。
    /// <c>retry=false</c> ではタイムアウト時に再送しない（副作用のある送信用）。
    /// 衝突時の再送は常に行う。
    /// </summary>
    protected Task<T> ExclusiveAsync<T>(Func<CancellationToken, Task<T>> action, CancellationToken ct)
        => ExclusiveAsync(action, ct, retry: true);

    protected async Task<T> ExclusiveAsync<T>(Func<CancellationToken, Task<T>> action, CancellationToken ct, bool retry)
    {
        // The wait sits outside try, so Release runs only after the slot was actually taken.
        // Cancellation while waiting throws without releasing.
        await _io.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // With Retries = 2, action runs at most three times. A timeout is retried only when
            // retry is true, while a collision is retried regardless. Once attempt reaches Retries
            // the filters fail and the exception propagates. Any other exception propagates at
            // once.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    return await action(ct).ConfigureAwait(false);
                }
                catch (TimeoutException) when (retry && attempt < Retries)
                {
                    // Drops leftover bytes so a late reply to the failed attempt is not read as
                    // the answer to the resend.
                    Transport.DiscardInput();
                }
                catch (CatCollisionException) when (attempt < Retries)
                {
                    Transport.DiscardInput();
                    // Random.Next(30) yields 0–29, so the back-off is 20–49 ms. This spreads out
                    // resends from devices that collided on the bus.
                    await Task.Delay(20 + Random.Shared.Next(30), ct).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            _io.Release();
        }
    }

    protected Task ExclusiveAsync(Func<CancellationToken, Task> action, CancellationToken ct, bool retry = true)
        => ExclusiveAsync(async c => { await action(c).ConfigureAwait(false); return true; }, ct, retry);

    /// <summary>コマンド文字列を ASCII で送信する。</summary>
    protected Task WriteAsciiAsync(string command, CancellationToken ct)
        => Transport.WriteAsync(System.Text.Encoding.ASCII.GetBytes(command), ct);

    /// <summary>終端文字までを ASCII 文字列で読む。</summary>
    protected async Task<string> ReadAsciiAsync(byte terminator, CancellationToken ct, TimeSpan? timeout = null)
    {
        var frame = await Transport.ReadFrameAsync(
            CatTransportBase.Terminator(terminator), timeout ?? ResponseTimeout, ct).ConfigureAwait(false);
        // Strips CR, LF, NUL and spaces from both ends of the decoded frame.
        return System.Text.Encoding.ASCII.GetString(frame).Trim('\r', '\n', '\0', ' ');
    }

    public virtual async ValueTask DisposeAsync()
    {
        // Disconnects first so the disconnect hook still has an open transport, then disposes the
        // transport.
        await DisconnectAsync().ConfigureAwait(false);
        Transport.Dispose();
        GC.SuppressFinalize(this);
    }
}

/// <summary>
/// Derives from IOException, so a collision raised inside OnDisconnectingAsync is among the
/// exceptions DisconnectAsync swallows.
/// </summary>
public sealed class CatCollisionException : IOException
{
    public CatCollisionException() : base("CI-V collision.")
    {
    }
}

public sealed class RadioStatusEventArgs : EventArgs
{
    public RadioStatusEventArgs(RadioConnectionStatus status, string? message = null)
    {
        Status = status;
        Message = message;
    }

    public RadioConnectionStatus Status { get; }
    public string? Message { get; }
}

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
