using HamlogEx.Core.Online;
using HamlogEx.Stubs;

namespace HamlogEx.Tests.Net;

public sealed class DxClusterTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Reads exactly count lines. Each read times out separately after Timeout.
    /// </summary>
    private static async Task<List<string>> ReadAsync(DxClusterStandIn cluster, int count)
    {
        var lines = new List<string>();
        while (lines.Count < count) lines.Add(await cluster.Received.ReadAsync().AsTask().WaitAsync(Timeout));
        return lines;
    }

    [Fact]
    public async Task LogsInWithTheCallsignRaisesSpotsAndReportsTheClosedLine()
    {
        await using var cluster = new DxClusterStandIn("JA1ZZZ-2");
        await using var client = new DxClusterClient();
        var lines = new List<string>();
        var spot = new TaskCompletionSource<DxSpot>(TaskCreationOptions.RunContinuationsAsynchronously);
        var closed = new TaskCompletionSource<Exception?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Lines are added and read under a lock, because the handler can run on another thread
        // while the test reads the list.
        client.LineReceived += l => { lock (lines) lines.Add(l); };
        client.SpotReceived += s => spot.TrySetResult(s);
        client.Disconnected += e => closed.TrySetResult(e);

        // The login is sent as given in lowercase. The blank " " command is not sent, as the next
        // assertion shows.
        await client.ConnectAsync("127.0.0.1", cluster.Port, "ja1abc", ["set/page 0", " ", "sh/dx 5"]);
        Assert.Equal(["ja1abc", "set/page 0", "sh/dx 5"], await ReadAsync(cluster, 3));
        var at = DateTime.UtcNow.AddMinutes(-3);
        // Truncating to the whole minute lets the parsed spot time equal at exactly.
        at = at.AddTicks(-(at.Ticks % TimeSpan.TicksPerMinute));
        await cluster.SpotAsync("JA1XYZ-#", 14025.0m, "vk9abc", "CW up 2", at);

        // The spotted call is uppercased, and 14025.0 kHz maps to 20m.
        Assert.Equal(new DxSpot(at, "JA1XYZ-#", 14025.0m, "VK9ABC", "CW up 2", "20m"), await spot.Task.WaitAsync(Timeout));
        lock (lines)
            Assert.Equal(["Welcome to JA1ZZZ-2", "login: ", "Hello JA1ABC, this is JA1ZZZ-2", "JA1ABC de JA1ZZZ-2 >"], lines[..4]);
        cluster.Drop(reset: false);
        // A graceful close reports a null error.
        Assert.Null(await closed.Task.WaitAsync(Timeout));
    }

    [Fact]
    public async Task LineResetByTheClusterIsReportedWithTheError()
    {
        await using var cluster = new DxClusterStandIn("JA1ZZZ-2");
        await using var client = new DxClusterClient();
        var closed = new TaskCompletionSource<Exception?>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.Disconnected += e => closed.TrySetResult(e);

        await client.ConnectAsync("127.0.0.1", cluster.Port, "JA1ABC");
        await ReadAsync(cluster, 1);
        cluster.Drop(reset: true);
        // A reset connection is reported as an IOException.
        Assert.IsAssignableFrom<IOException>(await closed.Task.WaitAsync(Timeout));
    }
}
