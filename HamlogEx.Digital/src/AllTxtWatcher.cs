using System.Text;
using System.Text.RegularExpressions;

namespace HamlogEx.Digital;

/// <summary>
/// Tails WSJT-X <c>ALL.TXT</c> and emits a <see cref="WsjtxDecode"/> for each complete line.
/// </summary>
/// <remarks>
/// <para>Both the WSJT-X line layout (yyMMdd date, dial MHz, Rx/Tx, mode) and the JTDX
/// layout (yyyyMMdd date, mode symbol) are accepted.</para>
/// <para>
/// A line is emitted only once its terminator has arrived; the unterminated tail is kept
/// for the next poll.
/// </para>
/// <para>
/// Monthly files (<c>yyyyMM_ALL.TXT</c>) are handled: the name is recomputed from UTC on
/// every poll, so long-lived watchers follow month boundaries.
/// </para>
/// </remarks>
public sealed partial class AllTxtWatcher : IDisposable
{
    private readonly string _path;
    private string _currentPath;
    private readonly Timer _timer;
    private readonly StringBuilder _partial = new();
    private readonly Decoder _decoder = new UTF8Encoding(false).GetDecoder(); // tolerant of invalid bytes
    private long _position;
    private bool _disposed;
    private int _polling;

    private const int MaxReadPerPoll = 1 << 20; // 1 MiB per tick; the rest follows on later ticks

    // monthly "yyyyMM_ALL.TXT"
    [GeneratedRegex(@"^[0-9]{6}_ALL\.TXT$", RegexOptions.IgnoreCase)]
    private static partial Regex MonthlyName();

    internal static string MonthlyPath(string path, DateTime utc)
    {
        var name = System.IO.Path.GetFileName(path);
        if (!MonthlyName().IsMatch(name)) return path; // single-file layout
        var dir = System.IO.Path.GetDirectoryName(path) ?? string.Empty;
        // Only the six leading digits are replaced. name[6..] keeps the configured suffix and its
        // casing.
        return System.IO.Path.Combine(dir, utc.ToString("yyyyMM", System.Globalization.CultureInfo.InvariantCulture)
            + name[6..]);
    }

    public string Path => _path;

    public event EventHandler<WsjtxDecode>? DecodeReceived;
    public event EventHandler<Exception>? Error;

    /// <param name="path">Path to ALL.TXT.</param>
    /// <param name="interval">Poll interval (default 1 s).</param>
    /// <remarks>
    /// The watcher always starts at end-of-file: existing content is skipped and only
    /// new lines are delivered.
    /// </remarks>
    public AllTxtWatcher(string path, TimeSpan? interval = null)
    {
        _path = path;
        _currentPath = MonthlyPath(path, DateTime.UtcNow);
        // Existing content is skipped by starting at the current length. A missing file starts at
        // 0, so a file created later is read from its first byte.
        _position = System.IO.File.Exists(_currentPath)
            ? new FileInfo(_currentPath).Length
            : 0; // file may not exist until WSJT-X opens a period
        var period = interval ?? TimeSpan.FromSeconds(1);
        // The first poll fires one period after construction, on a thread-pool thread, so both
        // events are raised off the caller's thread.
        _timer = new Timer(_ => Poll(), null, period, period);
    }

    private void Poll()
    {
        // Timer callbacks can overlap when a poll outlasts the period; the flag makes a second
        // callback return at once instead of reading from the same offset concurrently. It is
        // cleared in the finally block, so a throwing poll does not block later ticks.
        if (_disposed || Interlocked.Exchange(ref _polling, 1) == 1) return;
        try
        {
            var current = MonthlyPath(_path, DateTime.UtcNow);
            if (!string.Equals(current, _currentPath, StringComparison.OrdinalIgnoreCase))
            {
                // a new month: follow the new file from the top
                _currentPath = current;
                _position = 0;
                _partial.Clear();
                _decoder.Reset();
            }

            if (!System.IO.File.Exists(_currentPath)) return;
            using var fs = new FileStream(_currentPath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete); // never take the write lock from WSJT-X
            // All three are reset together so a stale tail is not glued onto the start of the new
            // content.
            if (fs.Length < _position) { _position = 0; _partial.Clear(); _decoder.Reset(); } // truncated/rotated
            if (fs.Length == _position) return;

            fs.Seek(_position, SeekOrigin.Begin);
            // The cast is safe because the size is capped at MaxReadPerPoll. A 3 MiB backlog
            // drains over three ticks.
            var buf = new byte[(int)Math.Min(fs.Length - _position, MaxReadPerPoll)];
            var read = fs.Read(buf, 0, buf.Length);
            if (read <= 0) return;
            // The offset advances by bytes read, not by lines. An unfinished line lives on in
            // _partial and the decoder's state, so both must be reset whenever _position is reset.
            _position += read;

            // decode to chars BEFORE splitting on \n — a multi-byte UTF-8 char cannot
            // be assumed to end on a line boundary. Malformed bytes become U+FFFD.
            var chars = new char[_decoder.GetCharCount(buf, 0, read)];
            var cc = _decoder.GetChars(buf, 0, read, chars, 0);
            _partial.Append(chars, 0, cc);
            var text = _partial.ToString();
            var lastNl = text.LastIndexOf('\n');
            // A run of more than 65536 chars with no newline is discarded, and the bytes already
            // read are not read again.
            if (lastNl < 0) { if (_partial.Length > 65536) _partial.Clear(); return; } // wait for the terminator; never emit a partial line
            // line-buffer: never split a WSJT-X line across two polls
            _partial.Clear();
            _partial.Append(text, lastNl + 1, text.Length - lastNl - 1);
            var complete = text[..lastNl];

            // Blank lines match neither pattern and are dropped by ParseLine.
            foreach (var line in complete.Split('\n'))
            {
                if (_disposed) return; // Dispose can land between lines
                var decode = ParseLine(line.TrimEnd('\r'));
                if (decode is null) continue;
                try { DecodeReceived?.Invoke(this, decode); }
                catch (Exception ex) { Error?.Invoke(this, ex); } // keep ingesting; one bad consumer must not stall it
            }
        }
        catch (Exception ex) { try { Error?.Invoke(this, ex); } catch { } }
        finally { Interlocked.Exchange(ref _polling, 0); }
    }

    [GeneratedRegex(@"^(?<d>\d{6})_(?<t>\d{6})\s+(?<f>[\d.]+)\s+(?<dir>Rx|Tx)\s+(?<mode>\S+)\s+(?<snr>-?\d+)\s+(?<dt>-?[\d.]+)\s+(?<df>\d+)\s+(?<msg>.+?)\s*$")]
    private static partial Regex WsjtxLine();

    // JTDX appends optional confidence markers (*, ^, ., d) after the message text
    [GeneratedRegex(@"^(?<d>\d{8})_(?<t>\d{6})\s+(?<snr>-?\d+)\s+(?<dt>-?[\d.]+)\s+(?<df>\d+)\s+(?<sym>[~#+$@:&]|\S)\s+(?<msg>.+?)\s*[*^.d]?\s*$")]
    private static partial Regex JtdxLine();

    /// <summary>Parse one ALL.TXT line. Returns null for lines to ignore (Tx lines, malformed rows).</summary>
    public static WsjtxDecode? ParseLine(string line)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var m = WsjtxLine().Match(line);
        if (m.Success)
        {
            // Tx lines are the shack's own transmissions — tracking them would make every QSO self-answer
            if (m.Groups["dir"].Value != "Rx") return null;
            if (!DateTime.TryParseExact(m.Groups["d"].Value, "yyMMdd", inv, System.Globalization.DateTimeStyles.None, out var d)
                || !TimeSpan.TryParseExact(m.Groups["t"].Value, "hhmmss", inv, out var t)
                || !int.TryParse(m.Groups["snr"].Value, System.Globalization.NumberStyles.AllowLeadingSign, inv, out var snr)
                || !double.TryParse(m.Groups["dt"].Value, System.Globalization.NumberStyles.Float, inv, out var dt)
                || !uint.TryParse(m.Groups["df"].Value, System.Globalization.NumberStyles.None, inv, out var df)
                || !decimal.TryParse(m.Groups["f"].Value, System.Globalization.NumberStyles.Float, inv, out var dialMHz)) return null;
            return new WsjtxDecode(
                "ALL.TXT", // sentinel: this decode came from file tail, not WSJT-X UDP
                true,      // isNewDecode
                t,
                snr,
                dt,
                df,
                m.Groups["mode"].Value,
                m.Groups["msg"].Value,
                false,
                false)
            {
                DialFrequencyMHz = dialMHz,   // dial frequency column
                DateUtc = DateTime.SpecifyKind(d, DateTimeKind.Utc), // ALL.TXT times are UTC
            };
        }

        // A JTDX line has an 8-digit date, so it never matches the 6-digit WSJT-X pattern tried
        // first.
        m = JtdxLine().Match(line);
        if (!m.Success) return null;
        if (!DateTime.TryParseExact(m.Groups["d"].Value, "yyyyMMdd", inv, System.Globalization.DateTimeStyles.None, out var jd)
            || !TimeSpan.TryParseExact(m.Groups["t"].Value, "hhmmss", inv, out var jt)
            || !int.TryParse(m.Groups["snr"].Value, System.Globalization.NumberStyles.AllowLeadingSign, inv, out var jsnr)
            || !double.TryParse(m.Groups["dt"].Value, System.Globalization.NumberStyles.Float, inv, out var jdt)
            || !uint.TryParse(m.Groups["df"].Value, System.Globalization.NumberStyles.None, inv, out var jdf)) return null;
        var sym = m.Groups["sym"].Value;
        // any other symbol falls through to FT8
        var mode = sym switch { "~" => "FT8", "+" => "FT4", "#" => "JT65", "@" => "JT9", _ => "FT8" };
        return new WsjtxDecode("JTDX ALL.TXT", true, jt, jsnr, jdt,
            jdf, mode, m.Groups["msg"].Value, false, false)
        {
            DateUtc = DateTime.SpecifyKind(jd, DateTimeKind.Utc),
        };
    }

    public void Dispose()
    {
        // The flag is set first so a poll already running stops at its next line check. Disposing
        // the timer does not wait for that poll to finish.
        _disposed = true;
        _timer.Dispose();
    }
}
