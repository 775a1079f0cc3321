namespace HamlogEx.Radio.Keyers;

/// <summary>
/// CW over the transceiver's own CAT channel — the same ICwKeyer consumers as a
/// <see cref="WinKeyer"/>. The radio is looked up at send time, so a monitor attached later
/// keeps working.
/// </summary>
public sealed class RadioCwKeyer : ICwKeyer, IAsyncDisposable
{
    private readonly Func<RadioMonitor?> _monitor;

    public RadioCwKeyer(Func<RadioMonitor?> monitor) => _monitor = monitor;

    /// <summary>Available while a transceiver that can send CW is attached.</summary>
    public bool IsReady => _monitor() is { Transmitter.CanSendCw: true };

    /// <summary>The speed is left to the radio.</summary>
    public bool CanSetSpeed => false;

    public Task OpenAsync(CancellationToken ct = default) => Task.CompletedTask;

    public async Task SendAsync(string text, CancellationToken ct = default)
    {
        // Read once so the null check and the send use the same monitor, since the delegate may
        // return a different one on each call.
        var monitor = _monitor();
        // A missing radio and a false result both throw, so text is never dropped silently.
        if (monitor is null || !await monitor.SendCwAsync(text, ct).ConfigureAwait(false))
            throw new InvalidOperationException("The connected radio cannot send CW over CAT.");
    }

    /// <summary>Asks the radio to abort CW. A halt with nobody connected is a silent no-op.</summary>
    public Task StopAsync(CancellationToken ct = default)
        => _monitor()?.StopCwAsync(ct) ?? Task.CompletedTask;

    /// <summary>
    /// Ignored, matching CanSetSpeed being false.
    /// </summary>
    public Task SetSpeedAsync(int wpm, CancellationToken ct = default) => Task.CompletedTask;

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
