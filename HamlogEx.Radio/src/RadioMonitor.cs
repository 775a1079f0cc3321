/*
 * Keeps one radio connected on a background loop. Each round builds a radio from the factory,
 * attaches the unsolicited-state handler, connects, and then reads the state every poll interval
 * until something throws. Polled and unsolicited states both go through Publish, which stores the
 * last full state under a lock so that later partial updates can be completed from it. After a
 * failure, the radio is detached and disposed, an Error status is raised, and the loop waits two
 * seconds before building a new radio. Commands reach only the radio held in _radio, which is set
 * after connecting and cleared whenever a round ends.
 */
namespace HamlogEx.Radio;

/// <summary>
/// 無線機 1 台の接続・ポーリング・再接続の状態機械。失敗したら無線機を解放し、少し待って
/// ファクトリから新しい無線機を作り直す。イベントは任意のスレッドから上がる。
/// </summary>
public sealed class RadioMonitor : IAsyncDisposable
{
    /// <summary>失敗から再接続までの待ち時間。</summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);

    private readonly Func<IRadio> _radioFactory;
    private readonly TimeSpan _pollInterval;
    /// <summary>
    /// Cancelled only by DisposeAsync. Its token drives the loop and every radio call made from it.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private readonly Lock _stateLock = new();
    private Task? _loop;
    /// <summary>
    /// Volatile because caller threads read it through Connected and Transmitter while the loop
    /// writes it. It is null whenever no radio is connected.
    /// </summary>
    private volatile IRadio? _radio;
    /// <summary>
    /// The last published state, guarded by _stateLock. It is null until the first Publish.
    /// </summary>
    private RadioState? _last;

    public RadioMonitor(Func<IRadio> radioFactory, TimeSpan pollInterval)
    {
        _radioFactory = radioFactory;
        _pollInterval = pollInterval;
    }

    /// <summary>新しい状態（トランシーブの部分通知は直前の状態と合わせた完全な状態）。</summary>
    public event EventHandler<RadioState>? StateChanged;

    public event EventHandler<RadioStatusEventArgs>? StatusChanged;

    /// <summary>接続中の無線機の送信機能。未接続や送信機能のない機種では null。</summary>
    public IRadioTransmit? Transmitter => _radio as IRadioTransmit;

    /// <summary>裏で接続とポーリングを始め、すぐに戻る。</summary>
    public void Start() => _loop ??= Task.Run(() => RunAsync(_stop.Token));

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            IRadio? radio = null;
            try
            {
                StatusChanged?.Invoke(this, new RadioStatusEventArgs(RadioConnectionStatus.Connecting));
                radio = _radioFactory();
                // The handler is attached before ConnectAsync and detached in the finally block,
                // so it is removed on every path out of the round, including a failed connect.
                radio.UnsolicitedState += OnUnsolicitedState;
                await radio.ConnectAsync(ct).ConfigureAwait(false);
                // Set only after ConnectAsync succeeds, so commands issued during connection get
                // InvalidOperationException from Connected.
                _radio = radio;
                StatusChanged?.Invoke(this, new RadioStatusEventArgs(RadioConnectionStatus.Connected));
                // This loop ends only by an exception: either a failed read, or cancellation of ct
                // during the read or the delay.
                while (true)
                {
                    Publish(await radio.ReadStateAsync(ct).ConfigureAwait(false));
                    await Task.Delay(_pollInterval, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation from DisposeAsync ends the loop, but the finally block still runs
                // first and disposes the radio.
                return;
            }
            catch (Exception ex)
            {
                // Any other failure, including an OperationCanceledException not caused by ct, is
                // reported with its message, and the loop tries again after the retry delay.
                StatusChanged?.Invoke(this, new RadioStatusEventArgs(RadioConnectionStatus.Error, ex.Message));
            }
            finally
            {
                // Cleared before disposing, so callers stop reaching a radio that is being
                // released.
                _radio = null;
                if (radio is not null)
                {
                    radio.UnsolicitedState -= OnUnsolicitedState;
                    await radio.DisposeAsync().ConfigureAwait(false);
                }
            }
            try
            {
                // If cancellation arrives during this pause, the loop ends without raising another
                // Connecting status.
                await Task.Delay(RetryDelay, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>部分的な状態（周波数 0 やモード不明）を直前の状態で補ってから通知する。</summary>
    private void OnUnsolicitedState(object? sender, RadioState partial)
    {
        lock (_stateLock)
        {
            // A frequency of zero or less, or an Unknown mode, is taken from the last state. For
            // example, after 14.074 MHz USB, a partial state with frequency 0 and mode CW
            // publishes 14.074 MHz CW. With no earlier state, the missing part stays 0 or Unknown.
            partial = new RadioState(
                partial.FrequencyHz > 0 ? partial.FrequencyHz : _last?.FrequencyHz ?? 0,
                partial.Mode != RadioMode.Unknown ? partial.Mode : _last?.Mode ?? RadioMode.Unknown);
        }
        Publish(partial);
    }

    private void Publish(RadioState state)
    {
        lock (_stateLock) _last = state;
        // Handlers run outside the lock, on whichever thread called Publish, so they must marshal
        // to a UI thread themselves.
        StateChanged?.Invoke(this, state);
    }

    /// <summary>
    /// Throws while no radio is connected, so SetFrequencyAsync and SetModeAsync fail at once
    /// instead of waiting for a reconnect.
    /// </summary>
    private IRadio Connected => _radio ?? throw new InvalidOperationException("The radio is not connected.");

    public Task SetFrequencyAsync(long frequencyHz, CancellationToken ct = default)
        => Connected.SetFrequencyAsync(frequencyHz, ct);

    public Task SetModeAsync(RadioMode mode, CancellationToken ct = default)
        => Connected.SetModeAsync(mode, ct);

    /// <summary>無線機の内蔵キーヤーで CW を送る。CAT で CW を送れない時は false。</summary>
    public async Task<bool> SendCwAsync(string text, CancellationToken ct = default)
    {
        // Returns false both when nothing is connected and when the connected radio cannot send CW
        // over CAT.
        if (Transmitter is not { CanSendCw: true } transmitter) return false;
        await transmitter.SendCwAsync(text, ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// With no connected transmitter, this completes at once and does nothing.
    /// </summary>
    public Task StopCwAsync(CancellationToken ct = default)
        => Transmitter?.StopCwAsync(ct) ?? Task.CompletedTask;

    /// <summary>ループを止めて待ち、無線機を解放する。</summary>
    public async ValueTask DisposeAsync()
    {
        // Cancelling makes the loop dispose the current radio in its finally block. Awaiting the
        // loop means disposal finishes only after that has happened.
        _stop.Cancel();
        if (_loop is not null) await _loop.ConfigureAwait(false);
        // The token source is disposed only after the loop has stopped using its token.
        _stop.Dispose();
    }
}
