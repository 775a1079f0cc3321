using HamlogEx.Core.Models;

namespace HamlogEx.Digital;

/// <summary>
/// Converts WSJT-X network messages into the logger's <see cref="Qso"/> type.
/// </summary>
public static class WsjtxLogMapper
{
    /// <summary>Value for <see cref="Qso.Source"/> marking WSJT-X-originated rows.</summary>
    public const string SourceName = "WSJT-X";

    /// <summary>Maps a logged-QSO message; <paramref name="defaultStationCall"/> is used when the message carries no own call.</summary>
    public static Qso ToQso(WsjtxQsoLogged m, string? defaultStationCall = null)
    {
        // The start time falls back to time off, then to the current time.
        var start = m.TimeOnUtc ?? m.TimeOffUtc ?? DateTime.UtcNow;
        var qso = new Qso
        {
            Callsign = m.DxCall,
            StationCallsign = string.IsNullOrWhiteSpace(m.MyCall) ? (defaultStationCall ?? string.Empty) : m.MyCall,
            StartUtc = start,
            GridLocator = m.DxGrid,
            Mode = m.Mode,
            RstSent = m.ReportSent,
            RstReceived = m.ReportReceived,
            TxPower = m.TxPower,
            Name = m.Name,
            Remarks1 = m.Comments,
            ExchangeSent = m.ExchangeSent,
            ExchangeReceived = m.ExchangeReceived,
            Source = m.Id.Contains("JTDX", StringComparison.OrdinalIgnoreCase) ? "JTDX" : SourceName,
        };
        // A zero frequency leaves Band and FrequencyMHz unset.
        if (m.TxFrequencyHz != 0)
        {
            // Decimal division keeps the value exact: 14,074,000 Hz gives 14.074 MHz. Rounding to
            // 6 places keeps 1 Hz resolution.
            var mhz = m.TxFrequencyHz / 1_000_000m;
            qso.Band = BandPlan.GetBand(mhz)?.Name ?? string.Empty;
            qso.FrequencyMHz = Math.Round(mhz, 6);
        }
        return qso;
    }
}

/// <summary>
/// Reads WSJT-X's <c>wsjtx.log</c> — a comma-separated file. Columns:
/// <c>date on, time on, date off, time off, Call, Grid, MHz, Mode, RST(sent), RST(rcvd), Power, Comments, Name</c>
/// Parsed with <see cref="Core.IO.CsvParser"/> (RFC 4180), so comments containing commas
/// do not shift the columns.
/// </summary>
public sealed class WsjtxLogCsvImporter : Core.IO.IQsoImporter
{
    public string Id => "wsjtx-log";
    public string DisplayName => "WSJT-X wsjtx.log";
    public IReadOnlyList<string> Extensions { get; } = [".log"];

    public Core.IO.ImportResult Import(string path, Core.IO.ImportOptions options, CancellationToken cancellationToken = default)
    {
        // The file is read as UTF-8.
        using var reader = new StreamReader(path, System.Text.Encoding.UTF8);
        return Import(reader, options, cancellationToken);
    }

    public Core.IO.ImportResult Import(TextReader reader, Core.IO.ImportOptions options, CancellationToken cancellationToken = default)
    {
        var result = new Core.IO.ImportResult();
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        string? raw;
        var lineNo = 0;
        while ((raw = reader.ReadLine()) is not null)
        {
            cancellationToken.ThrowIfCancellationRequested();
            lineNo++;
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var c = Core.IO.CsvParser.ParseLine(raw);
            // Missing trailing columns read as empty strings, so columns 8–12 are optional.
            string Cell(int i) => i < c.Count ? c[i].Trim() : string.Empty;
            // Index 7 (Mode) is the last required column. Shorter rows are skipped with a warning.
            if (c.Count < 8) { result.Warnings.Add(new Core.IO.ImportMessage(lineNo, "Too few columns.")); result.SkippedCount++; continue; }
            // The date and time cells are not trimmed, so padded values fail the exact format.
            if (!DateTime.TryParseExact(c[0] + " " + c[1], "yyyy-MM-dd HH:mm:ss", inv,
                    System.Globalization.DateTimeStyles.None, out var start))
            { result.Warnings.Add(new Core.IO.ImportMessage(lineNo, $"Invalid date/time: {c[0]} {c[1]}")); result.SkippedCount++; continue; }
            var qso = new Qso
            {
                Callsign = Cell(4),
                StartUtc = DateTime.SpecifyKind(start, DateTimeKind.Utc),
                GridLocator = Cell(5),
                Mode = Cell(7),
                RstSent = Cell(8),
                RstReceived = Cell(9),
                TxPower = Cell(10),
                Remarks1 = Cell(11),
                Name = Cell(12),
                StationCallsign = options.StationCallsign ?? string.Empty,
                Source = WsjtxLogMapper.SourceName,
            };
            // An unparsable frequency leaves Band and FrequencyMHz unset. A frequency outside the
            // band plan gives an empty Band.
            if (decimal.TryParse(Cell(6), System.Globalization.NumberStyles.Float, inv, out var mhz))
            { qso.Band = BandPlan.GetBand(mhz)?.Name ?? string.Empty; qso.FrequencyMHz = mhz; }
            result.Qsos.Add(qso);
        }
        return result;
    }

    /// <summary>
    /// The newest QSO row of a live <c>wsjtx.log</c>. The file is opened with
    /// <c>FileShare.ReadWrite</c> so WSJT-X can keep appending while it is read.
    /// Returns null while WSJT-X is yet to create the file or nothing valid is in it.
    /// </summary>
    public Qso? ReadLatest(string path)
    {
        if (!File.Exists(path)) return null;
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var r = new StreamReader(fs);
        // The whole file is read on every call, and only the last non-blank line is used.
        var rows = r.ReadToEnd().Split('\n').Where(l => !string.IsNullOrWhiteSpace(l)).ToArray();
        if (rows.Length == 0) return null;
        // Default options leave StationCallsign empty. A malformed last row gives null.
        return Import(new StringReader(rows[^1]), new Core.IO.ImportOptions())
            .Qsos.FirstOrDefault();
    }
}
