namespace HamlogEx.Core.Dx;

/// <summary>
/// "Is this call new?" result of <see cref="WorkedIndex.Evaluate"/>, in precedence order.
/// NewZone, NewGrid, NewGrid4, RisingBand, RisingMode and Domestic are not produced by
/// WorkedIndex; the App's colouring and display rules name them.
/// </summary>
public enum DxStatus
{
    /// <summary>
    /// Returned when neither a base callsign nor an entity could be derived from the input.
    /// </summary>
    Unknown,
    Dupe,
    NewEntity,
    NewBand,
    NewMode,
    NewSlot,
    NewCallNewEntity,
    NewCallsign,
    WorkedBefore,
    NewZone,
    NewGrid,
    NewGrid4,
    RisingBand,
    RisingMode,
    Domestic
}
