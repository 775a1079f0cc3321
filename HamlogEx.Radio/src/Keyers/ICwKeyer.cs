namespace HamlogEx.Radio.Keyers;

/// <summary>
/// Keys CW text.
/// </summary>
public interface ICwKeyer : IAsyncDisposable
{
    bool IsReady { get; }

    /// <summary>True when <see cref="SetSpeedAsync"/> actually does something.</summary>
    bool CanSetSpeed { get; }

    Task OpenAsync(CancellationToken ct = default);

    /// <summary>Plays the text.</summary>
    Task SendAsync(string text, CancellationToken ct = default);

    /// <summary>Immediately aborts whatever is playing and releases the line.</summary>
    Task StopAsync(CancellationToken ct = default);

    /// <summary>
    /// When CanSetSpeed is false, this call does nothing, so the keying speed stays unchanged.
    /// </summary>
    Task SetSpeedAsync(int wpm, CancellationToken ct = default);
}
