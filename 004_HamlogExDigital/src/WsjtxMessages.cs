namespace HamlogEx.Digital;

/// <summary>Base record for a single WSJT-X UDP datagram payload.</summary>
public abstract record WsjtxMessage(string Id);

/// <summary>Periodic liveness announcement (type 0). <paramref name="MaxSchema"/> = highest protocol version supported.</summary>
public sealed record WsjtxHeartbeat(string Id, uint MaxSchema, string Version, string Revision) : WsjtxMessage(Id);
