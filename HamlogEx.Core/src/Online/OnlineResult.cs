/*
 * Holds the outcome of an online operation: a success flag, messages and counts. Fail returns an
 * unsuccessful result with one message and all counts zero.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace HamlogEx.Core.Online;

public sealed class OnlineResult
{
    public bool Success { get; init; }
    public List<string> Messages { get; init; } = new();
    public int Count { get; init; }
    public int Total { get; init; }
    public int Duplicates { get; init; }

    public static OnlineResult Fail(string message) =>
        new() { Success = false, Messages = { message } };
}
