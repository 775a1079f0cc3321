/*
 * Holds the user's connection choices and builds a driver from them. CreateTransport returns a TCP
 * transport for Tcp and a serial transport for every other kind. RadioFactory merges the parameter
 * overrides into a copy of the chosen model and asks the registry for the driver matching that
 * copy.
 */
using HamlogEx.Radio.Transports;

namespace HamlogEx.Radio;

public sealed class RadioConnectionOptions
{
    public CatTransportKind TransportKind { get; set; } = CatTransportKind.Serial;
    public SerialTransportOptions Serial { get; set; } = new();
    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 4532;

    /// <summary>モデル設定の上書き（civAddress/dataCommand/modeE/freqDigits/...）。</summary>
    public Dictionary<string, string> ParameterOverrides { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public ICatTransport CreateTransport() => TransportKind switch
    {
        CatTransportKind.Tcp => new TcpCatTransport(Host, Port),
        _ => new SerialCatTransport(Serial),
    };
}

public static class RadioFactory
{
    public static IRadio Create(RadioDriverRegistry registry, RadioModelInfo model, RadioConnectionOptions options)
    {
        // Works on a copy, so overrides never change the shared catalog preset.
        var effective = model.With(options.ParameterOverrides);
        return registry.Create(effective, options.CreateTransport());
    }
}
