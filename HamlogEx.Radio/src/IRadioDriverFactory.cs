using HamlogEx.Radio.Transports;

namespace HamlogEx.Radio;

/// <summary>
/// A protocol driver (e.g. Kenwood, Yaesu New CAT, Yaesu legacy). One instance is registered per
/// supported protocol; it knows which catalogue models it handles and how to build an <see cref="IRadio"/>.
/// </summary>
public interface IRadioDriverFactory
{
    /// <summary>
    /// Identifies the protocol, such as "yaesu-newcat", and matches the driver class's own DriverId
    /// constant.
    /// </summary>
    string DriverId { get; }

    string DisplayName { get; }

    /// <summary>Model entries this driver knows about (the built-in defaults).</summary>
    IEnumerable<RadioModelInfo> GetModels();

    /// <summary>Creates the radio; the returned driver owns <paramref name="transport"/> afterwards.</summary>
    IRadio Create(RadioModelInfo model, ICatTransport transport);
}
