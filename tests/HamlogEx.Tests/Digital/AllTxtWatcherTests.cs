/*
 * Tests that AllTxtWatcher follows this month's ALL.TXT and raises DecodeReceived only for
 * received lines appended after it starts. It parses both the WSJT-X and the JTDX line layouts.
 * Events are pushed into an unbounded channel, so the test can await them in order, each with a
 * timeout.
 */
using System.Globalization;
using System.Threading.Channels;
using HamlogEx.Digital;

namespace HamlogEx.Tests.Digital;

public sealed class AllTxtWatcherTests
{
    [Fact]
    public async Task TailsNewWsjtxAndJtdxLinesOfTheMonthlyFile()
    {
        var dir = Directory.CreateTempSubdirectory("hamlogex-alltxt").FullName;
        try
        {
            // the watcher is given any monthly name and follows this month's file
            var file = Path.Combine(dir, DateTime.UtcNow.ToString("yyyyMM", CultureInfo.InvariantCulture) + "_ALL.TXT");
            // This line exists before the watcher starts, and the first event expected is W1AW, so
            // earlier content is not reported.
            File.WriteAllText(file, "240501_120000    14.074 Rx FT8    -10  0.1 1000 CQ JA9OLD PM95\n");
            var got = Channel.CreateUnbounded<WsjtxDecode>();
            // The second argument is the polling interval of 50 ms.
            using var watcher = new AllTxtWatcher(Path.Combine(dir, "200001_ALL.TXT"), TimeSpan.FromMilliseconds(50));
            watcher.DecodeReceived += (_, d) => got.Writer.TryWrite(d);

            // The four lines are: a Tx line that raises nothing, a WSJT-X Rx line, a JTDX line
            // with an eight-digit date and no frequency, and an unterminated Rx line.
            File.AppendAllText(file,
                "240501_120015    14.074 Tx FT8      0  0.0 1500 W1AW JA1ABC PM95\n" +
                "240501_120015    14.074 Rx FT8    -12  0.2 1234 CQ W1AW FN31\n" +
                "20240501_120030  -8  0.1 1500 + CQ DL1ABC JO62 *\n" +
                "240501_120045    14.074 Rx FT8    -3");

            var wsjtx = await got.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5));
            // The six-digit date 240501 becomes 2024-05-01, and the dial frequency comes from the
            // line.
            Assert.Equal(("ALL.TXT", (decimal?)14.074m, (DateTime?)new DateTime(2024, 5, 1), new TimeSpan(12, 0, 15), "FT8", "CQ W1AW FN31"),
                (wsjtx.Id, wsjtx.DialFrequencyMHz, wsjtx.DateUtc, wsjtx.Time, wsjtx.Mode, wsjtx.Message));
            var jtdx = await got.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5));
            // The JTDX line gets its own Id and a null frequency. The test expects mode FT4 and
            // the trailing "*" removed from the message.
            Assert.Equal(("JTDX ALL.TXT", (decimal?)null, -8, "FT4", "CQ DL1ABC JO62"),
                (jtdx.Id, jtdx.DialFrequencyMHz, jtdx.Snr, jtdx.Mode, jtdx.Message));
            // 150 ms covers three 50 ms polls.
            await Task.Delay(150); // the unterminated last line waits for its newline
            Assert.False(got.Reader.TryRead(out _));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
