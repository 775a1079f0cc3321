using System.Globalization;
using System.Text;

namespace HamlogEx.Core.Dx;

/// <summary>
/// Parser and prefix/exact callsign lookup for the cty.dat database
/// (colon-separated records terminated by ';') and its CSV variant.
/// Files are read as Latin-1.
///  - A slashed callsign is resolved to the part that is not a full call;
///    when both or neither look like a full call, the shorter part wins.
///  - Aliases may carry overrides: (CQ zone), [ITU zone], {continent}
///    and &lt;lat/lon&gt;; '=' marks an exact callsign entry.
/// </summary>
public sealed class CtyDatabase
{
    // Portable/operating suffixes that never name an entity
    private static readonly HashSet<string> IgnoredSuffixes = new(StringComparer.Ordinal)
        { "P", "M", "QRP", "QRPP", "A", "B", "LH", "LGT", "R", "T", "J", "E", "X", "N", "BCN" };

    /// <summary>
    /// Kept in load order, and FindEntity returns the first entity whose key or primary prefix
    /// matches.
    /// </summary>
    private readonly List<DxEntity> _entities = new();
    /// <summary>
    /// The two plain tables hold the aliases of every entity. The two Dxcc tables leave out
    /// WAE-only entities and are the ones Lookup uses by default.
    /// </summary>
    private readonly Dictionary<string, Alias> _prefixes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Alias> _prefixesDxcc = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Alias> _exact = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Alias> _exactDxcc = new(StringComparer.Ordinal);

    public IReadOnlyList<DxEntity> Entities => _entities;

    /// <summary>DXCC entities only (excludes WAE-only pseudo-entities).</summary>
    public IEnumerable<DxEntity> DxccEntities => _entities.Where(e => !e.IsWaeOnly);
    public string? SourcePath { get; private set; }

    public DxEntity? FindEntity(string primaryPrefixOrKey) =>
        _entities.FirstOrDefault(e => e.Key.Equals(primaryPrefixOrKey, StringComparison.OrdinalIgnoreCase)
                                   || e.PrimaryPrefix.Equals(primaryPrefixOrKey, StringComparison.OrdinalIgnoreCase));

    public static CtyDatabase Load(string path)
    {
        string text;
        // Latin-1 maps every byte to one char, so reading never fails on bytes that are not valid
        // UTF-8.
        using (var reader = new StreamReader(path, Encoding.Latin1))
            text = reader.ReadToEnd();
        // The extension is checked first. Any other file is treated as CSV only when its content
        // looks like it.
        var db = path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase) || LooksLikeCsv(text)
            ? ParseCsv(text) : ParseDat(text);
        db.SourcePath = path;
        return db;
    }

    private static bool LooksLikeCsv(string text)
    {
        var firstLine = text.Split('\n', 2)[0];
        // A first line with at least eight commas and no colon counts as CSV, because every dat
        // record separates its fields with colons.
        return firstLine.Count(c => c == ',') >= 8 && !firstLine.Contains(':');
    }

    public static CtyDatabase ParseDat(string text)
    {
        var db = new CtyDatabase();
        foreach (var raw in text.Split(';'))
        {
            var record = raw.Trim();
            if (record.Length == 0) continue;
            // The limit of 9 keeps any further colons inside the alias field. Alias lists run over
            // several lines, and TrimEntries removes the line breaks.
            var f = record.Split(':', 9);
            // Records with fewer than nine fields are skipped without an error.
            if (f.Length < 9) continue;
            var primary = f[7].Trim();
            // The '*' is stripped here, and DxEntity.Key adds it back for WAE-only entities.
            bool exactPrimary = primary.StartsWith('*');   // ignore in DXCC mode
            if (exactPrimary) primary = primary[1..];
            // The dat format has no DXCC number, so Dxcc stays 0. Longitude and UTC offset are
            // sign-flipped, and alias <lat/lon> overrides get the same flip in ParseAlias.
            var entity = new DxEntity(
                Name: f[0].Trim(), PrimaryPrefix: primary, Dxcc: 0,
                Continent: f[3].Trim(), CqZone: ParseInt(f[1]), ItuZone: ParseInt(f[2]),
                Latitude: ParseDouble(f[4]), Longitude: -ParseDouble(f[5]), UtcOffset: -ParseDouble(f[6]),
                IsWaeOnly: exactPrimary);
            db.AddEntity(entity, f[8].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }
        return db;
    }

    public static CtyDatabase ParseCsv(string text)
    {
        var db = new CtyDatabase();
        foreach (var raw in text.Split('\n'))
        {
            // Each CSV line is one record, so its trailing ';' terminator is removed.
            var record = raw.Trim().TrimEnd(';');
            if (record.Length == 0) continue;
            // The limit of 10 keeps the space-separated alias list whole in the last field.
            var f = record.Split(',', 10);
            if (f.Length < 10) continue;
            var primary = f[0].Trim();
            bool exactPrimary = primary.StartsWith('*');
            if (exactPrimary) primary = primary[1..];
            var entity = new DxEntity(
                Name: f[1].Trim(), PrimaryPrefix: primary, Dxcc: ParseInt(f[2]),
                Continent: f[3].Trim(), CqZone: ParseInt(f[4]), ItuZone: ParseInt(f[5]),
                Latitude: ParseDouble(f[6]), Longitude: -ParseDouble(f[7]), UtcOffset: -ParseDouble(f[8]),
                IsWaeOnly: exactPrimary);
            db.AddEntity(entity, f[9].Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }
        return db;
    }

    private void AddEntity(DxEntity entity, IEnumerable<string> aliases)
    {
        _entities.Add(entity);
        foreach (var token in aliases)
        {
            var alias = ParseAlias(entity, token, out var key, out bool exact);
            // An alias made only of override blocks leaves an empty key and is dropped.
            if (key.Length == 0) continue;
            // "Without-WAE" table: a non-WAE entity overrides a WAE-only one
            // for the same key. We simply overwrite with non-WAE entries only.
            var table = exact ? _exact : _prefixes;
            // For a key that repeats, the entity loaded later wins.
            table[key] = alias;
            // Because WAE-only entries are skipped here, the DXCC tables keep the last non-WAE
            // entity even when a WAE-only one follows it.
            if (!entity.IsWaeOnly)
            {
                var tableDxcc = exact ? _exactDxcc : _prefixesDxcc;
                tableDxcc[key] = alias;
            }
        }
    }

    private static Alias ParseAlias(DxEntity entity, string token, out string key, out bool exact)
    {
        exact = token.StartsWith('=');
        if (exact) token = token[1..];
        int? cq = null, itu = null;
        double? lat = null, lon = null;
        string? continent = null;
        var sb = new StringBuilder();
        for (int i = 0; i < token.Length; i++)
        {
            char c = token[i];
            // The contents of '~' pairs are skipped and not stored.
            char close = c switch { '(' => ')', '[' => ']', '<' => '>', '{' => '}', '~' => '~', _ => '\0' };
            // Only characters outside brackets form the key, upper-cased so they match the
            // upper-cased call in Lookup.
            if (close == '\0') { sb.Append(char.ToUpperInvariant(c)); continue; }
            int end = token.IndexOf(close, i + 1);
            // An unclosed bracket ends the key at that point, and the rest of the token is
            // ignored.
            if (end < 0) break;
            var content = token[(i + 1)..end];
            switch (c)
            {
                case '(': cq = ParseInt(content); break;
                case '[': itu = ParseInt(content); break;
                case '{': continent = content; break;
                case '<':
                    var ll = content.Split('/');
                    if (ll.Length == 2) { lat = ParseDouble(ll[0]); lon = -ParseDouble(ll[1]); }
                    break;
            }
            i = end;
        }
        key = sb.ToString();
        return new Alias(entity, cq, itu, continent, lat, lon);
    }

    /// <summary>
    /// Text that cannot be parsed becomes 0, both here and in ParseDouble.
    /// </summary>
    private static int ParseInt(string s) =>
        int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
    private static double ParseDouble(string s) =>
        double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>
    /// Resolves a callsign to its entity. Returns null for empty input,
    /// maritime/aeronautical mobiles and calls without a matching prefix.
    /// </summary>
    public DxLookupResult? Lookup(string callsign, bool includeWae = false)
    {
        if (string.IsNullOrWhiteSpace(callsign)) return null;
        // The whole call, slashes included, is tried first against the exact table.
        var call = callsign.Trim().ToUpperInvariant();
        var exactMap = includeWae ? _exact : _exactDxcc;
        var prefixMap = includeWae ? _prefixes : _prefixesDxcc;
        if (exactMap.TryGetValue(call, out var exactAlias))
            return ToResult(exactAlias, call);

        var parts = call.Split('/', StringSplitOptions.RemoveEmptyEntries).ToList();
        if (parts.Count == 0) return null;
        if (parts.Count > 1 && parts[^1] is "MM" or "AM") return null; // moving stations

        // Strip portable suffixes, keeping at least one part
        var filtered = parts.Where((p, i) => i == 0 || !IgnoredSuffixes.Contains(p)).ToList();
        if (filtered.Count == 0) filtered.Add(parts[0]);
        parts = filtered;

        string candidate;
        if (parts.Count == 1)
        {
            candidate = parts[0];
            if (exactMap.TryGetValue(candidate, out var exact2)) return ToResult(exact2, candidate);
        }
        else
        {
            // Only the first two parts are used; for "K1ABC/4/QRP" the "QRP" has already been
            // removed.
            var (a, b) = (parts[0], parts[1]);
            // CALL/4 and 4/CALL: the bare digit replaces the call's area digit
            if (b.Length == 1 && char.IsDigit(b[0]))
                candidate = IsUsCall(a) ? "W" + b[0] : ReplaceAreaDigit(a, b[0]);
            else if (a.Length == 1 && char.IsDigit(a[0]))
                candidate = ReplaceAreaDigit(b, a[0]);
            else
            {
                // HG4X/P5 -> P5: the part that is not a full call is the prefix
                bool aIsCall = LooksLikeFullCall(a), bIsCall = LooksLikeFullCall(b);
                // If both parts look like full calls, or neither does, the shorter one wins, and a
                // tie goes to the first part.
                candidate = aIsCall == bIsCall ? (a.Length <= b.Length ? a : b) : (aIsCall ? b : a);
            }
        }

        // Longest-prefix match
        for (int len = candidate.Length; len > 0; len--)
        {
            // The result reports the prefix that actually matched, not the whole candidate.
            if (prefixMap.TryGetValue(candidate[..len], out var alias))
                return ToResult(alias, candidate[..len]);
        }
        return null;
    }

    private static bool IsUsCall(string s) =>
        s.Length >= 3 && s[0] is 'A' or 'K' or 'N' or 'W'                 // quick check: prefix begins with A, K, N or W
        && (char.IsDigit(s[1]) || (char.IsLetter(s[1]) && char.IsDigit(s[2])))
        && (s[0] != 'A' || s[1] is >= 'A' and <= 'L');                     // AA-AL only

    private static bool LooksLikeFullCall(string s)
    {   // has a digit not at the end and at least a short prefix + suffix around it
        int lastDigit = -1;
        for (int i = 0; i < s.Length; i++) if (char.IsDigit(s[i])) lastDigit = i;
        // Examples: "HG4X" gives true (digit at 2, length 4). "P5" and "DL1" give false.
        return lastDigit >= 1 && lastDigit < s.Length - 1 && s.Length >= 4;
    }

    /// <summary>
    /// Replaces the last run of area digits of a call with the given digit;
    /// appends the digit when the call has no area digit after its first character.
    /// </summary>
    private static string ReplaceAreaDigit(string call, char digit)
    {
        // Example: "VK10AB" with '9' gives "VK9AB". When the only digit is the first character,
        // the digit is appended.
        int i = call.Length - 1;
        for (; i >= 0; i--) if (char.IsDigit(call[i])) break;
        if (i > 0)
        {
            int j = i;
            while (j > 0 && char.IsDigit(call[j - 1])) j--;
            return call[..j] + digit + call[(i + 1)..];
        }
        return call + digit;
    }

    /// <summary>
    /// Overrides from the alias take precedence over the entity's own values.
    /// </summary>
    private static DxLookupResult ToResult(Alias a, string matched) => new(
        a.Entity, matched,
        a.Continent ?? a.Entity.Continent,
        a.Cq ?? a.Entity.CqZone,
        a.Itu ?? a.Entity.ItuZone,
        a.Lat ?? a.Entity.Latitude,
        a.Lon ?? a.Entity.Longitude);

    private sealed record Alias(DxEntity Entity, int? Cq, int? Itu, string? Continent, double? Lat, double? Lon);
}
