using System.Net.Http.Headers;
using System.Text.Json;
using HamlogEx.Core.Models;

namespace HamlogEx.Core.Online;

/// <summary>A confirmed QSO (used for display).</summary>
public sealed record OnlineConfirmation(
    string Callsign,
    DateTime Utc,
    string Band,
    string Mode,
    DateTime? ReceivedDate);
