using System.Text.RegularExpressions;

namespace HamlogEx.Core.Models;

/// <summary>
/// Callsign analysis helpers: full calls with portable or operating suffixes
/// reduce to their base callsign, and Japanese ham calls (JA-JS, 7J-7N, 8J-8N)
/// can be recognised.
/// </summary>
public static partial class CallsignHelper
{
    private static readonly HashSet<string> Suffixes = new(StringComparer.OrdinalIgnoreCase)
    {
        "P", "M", "MM", "AM", "QRP", "A", "B", "R", "LH", "J"
    };

    /// <summary>
    /// Case-sensitive, so input must already be uppercase. The call ends with a letter and has a
    /// digit within its first four characters.
    /// </summary>
    [GeneratedRegex("^[A-Z0-9]{1,3}[0-9][A-Z0-9]*[A-Z]$", RegexOptions.CultureInvariant)]
    private static partial Regex CallPattern();

    /// <summary>
    /// Extracts the base callsign from a raw input (uppercased, split on "/").
    /// Known suffixes and single digits are dropped; the longest remaining part
    /// matching the callsign pattern wins.
    /// </summary>
    public static string GetBaseCallsign(string? callsign)
    {
        if (string.IsNullOrWhiteSpace(callsign))
        {
            return string.Empty;
        }

        var parts = callsign.Trim().ToUpperInvariant().Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            return string.Empty;
        }

        // A call without "/" is returned as is, without checking the pattern.
        if (parts.Length == 1)
        {
            return parts[0];
        }

        // Drops operating suffixes and single-digit area parts such as "/1".
        var candidates = parts.Where(p => !Suffixes.Contains(p) && !(p.Length == 1 && char.IsDigit(p[0]))).ToList();
        if (candidates.Count == 0)
        {
            // Every part was a suffix, so the first part is kept.
            return parts[0];
        }

        // Ties go to more letters after the last digit, then to the later part. For example,
        // "AB1CD/CD1AB" gives "CD1AB".
        var prefixed = candidates
            .Select((p, i) => (Value: p, Index: i))
            .Where(x => CallPattern().IsMatch(x.Value))
            .OrderByDescending(x => x.Value.Length)
            .ThenByDescending(x => SuffixLetters(x.Value))
            .ThenByDescending(x => x.Index)
            .Select(x => x.Value)
            .FirstOrDefault();

        // Nothing matched the pattern. The longest candidate wins, and the earliest wins on a tie.
        return prefixed ?? candidates.OrderByDescending(p => p.Length).First();
    }

    private static int SuffixLetters(string p)
    {
        var digit = -1;
        for (var i = 0; i < p.Length; i++)
        {
            if (char.IsDigit(p[i]))
            {
                digit = i;
            }
        }

        // "JA1ABC" gives 3, and a part with no digit gives 0.
        return digit < 0 ? 0 : p.Length - digit - 1;
    }

    public static bool IsValid(string? callsign)
    {
        var b = GetBaseCallsign(callsign);
        return b.Length >= 3 && CallPattern().IsMatch(b);
    }

    /// <summary>JA-JS, 7J-7N and 8J-8N prefixes.</summary>
    public static bool IsJapanese(string? callsign)
    {
        var b = GetBaseCallsign(callsign);
        // The base can be empty or one character, and both indexes below need two.
        if (b.Length < 2)
        {
            return false;
        }

        if (b[0] == 'J' && b[1] >= 'A' && b[1] <= 'S')
        {
            return true;
        }

        return (b[0] == '7' || b[0] == '8') && b[1] >= 'J' && b[1] <= 'N';
    }
}
