namespace HamlogEx.Core.Dx;

/// <summary>
/// WPX prefix extraction per the CQ WPX rules; operating suffixes such as
/// /P /M /MM /AM /QRP /A /B /LH /R /J are ignored.
/// </summary>
public static class WpxPrefix
{
    private static readonly HashSet<string> Ignored = new(StringComparer.Ordinal)
        { "P", "M", "MM", "AM", "QRP", "QRPP", "A", "B", "LH", "R", "J" };

    public static string Get(string callsign)
    {
        if (string.IsNullOrWhiteSpace(callsign)) return string.Empty;
        var all = callsign.Trim().ToUpperInvariant()
            .Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The first token is kept even if it matches an ignored suffix, provided other tokens
        // follow. QRP and QRPP are dropped everywhere.
        var parts = all
            .Where((p, i) => (i == 0 && all.Length > 1 && p is not ("QRP" or "QRPP")) || !Ignored.Contains(p))
            .ToList();
        if (parts.Count == 0) return string.Empty;
        if (parts.Count == 1) return FromCall(parts[0]);

        var (a, b) = (parts[0], parts[1]);
        // A bare number after the call (CALL/4) modifies the call itself
        if (b.All(char.IsDigit)) return Letters(FromCall(a)) + b;
        if (a.All(char.IsDigit)) return Letters(FromCall(b)) + a;
        // Portable prefix: the shorter token carries the prefix
        var shorter = a.Length <= b.Length ? a : b;
        bool hasDigit = shorter.Any(char.IsDigit);
        return hasDigit ? shorter : shorter + "0";
    }

    private static string FromCall(string call)
    {
        int lastDigit = -1;
        for (int i = 0; i < call.Length; i++)
            if (char.IsDigit(call[i])) lastDigit = i;
        // With no digit, the first two letters plus "0" are used, e.g. "RAEM" gives "RA0".
        if (lastDigit < 0) return (call.Length >= 2 ? call[..2] : call) + "0";
        // Everything up to the last digit is kept, e.g. "DL1ABC" gives "DL1".
        return call[..(lastDigit + 1)];
    }

    /// <summary>Strip area number from a prefix: "EA1" -> "EA", "P5" -> "P".</summary>
    private static string Letters(string prefix)
    {
        int i = prefix.Length;
        while (i > 0 && char.IsDigit(prefix[i - 1])) i--;
        return prefix[..i];
    }
}
