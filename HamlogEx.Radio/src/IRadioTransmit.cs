namespace HamlogEx.Radio;

/// <summary>
/// CW keying and PTT, which not every radio can do over CAT.
/// </summary>
public interface IRadioTransmit
{
    /// <summary>
    /// When false, SendCwAsync may throw NotSupportedException, as the Yaesu NewCAT driver does.
    /// </summary>
    bool CanSendCw { get; }

    Task SetPttAsync(bool transmit, CancellationToken cancellationToken = default);

    /// <summary>Keys the text as CW using the radio's internal keyer (Kenwood <c>KY</c>).</summary>
    Task SendCwAsync(string text, CancellationToken cancellationToken = default);

    Task StopCwAsync(CancellationToken cancellationToken = default);
}
