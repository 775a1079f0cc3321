/*
 * Loads local call lists from CSV, TSV or plain-text files and looks callsigns up across them.
 * UserListSet.Load walks the registered definitions in order and skips disabled or pathless ones.
 * It hands each remaining path to UserList.Load, which detects the encoding and feeds the lines to
 * Parse. Parse files every accepted entry under the key returned by
 * CallsignHelper.GetBaseCallsign, compared case-insensitively, so several entries can share one
 * key. UserListSet.Find then queries each list in turn and tags every hit with that list's name.
 */
using System.IO;
using HamlogEx.Core.IO;
using HamlogEx.Core.Models;

namespace HamlogEx.Core.Lists;

/// <summary>ローカルリストの登録 1 件。無効か Path が空の行は読み込みから外す。</summary>
public sealed class UserListDefinition
{
    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;

    public UserListDefinition Clone() => new() { Name = Name, Path = Path, Enabled = Enabled };

    /// <summary>区切り文字を空白にし、連続する空白を 1 つに詰める。</summary>
    public static string NormalizeName(string? name)
    {
        // Commas, pipes and double quotes become spaces, and Split with RemoveEmptyEntries
        // collapses runs of spaces. For example, " A,,B | C " becomes "A B C". A null name, or one
        // made only of delimiters, yields an empty string; UserListSet.Load replaces that with the
        // file name.
        var sanitized = (name ?? string.Empty).Replace(',', ' ').Replace('|', ' ').Replace('"', ' ').Trim();
        return string.Join(' ', sanitized.Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }
}

/// <summary>リストの 1 行(コールと付記)。</summary>
public sealed record UserListEntry(string Callsign, string Info);

/// <summary>リスト横断の照合結果。ListName は当たったリストの名前。</summary>
public sealed record UserListMatch(string ListName, string Callsign, string Info)
{
    /// <summary>
    /// An empty Info gives only the bracketed list name, with no trailing space.
    /// </summary>
    public override string ToString() => Info.Length == 0
        ? $"[{ListName}]"
        : $"[{ListName}] {Info}";
}

/// <summary>
/// 1 つのローカルリスト(CSV / TSV / TXT)。
/// 照合は基本コールの完全一致で引く。
/// </summary>
public sealed class UserList
{
    /// <summary>
    /// Maps each key to all entries that share it, in file order. Parse builds it with an ordinal
    /// case-insensitive comparer.
    /// </summary>
    private readonly Dictionary<string, List<UserListEntry>> _byBase;

    private UserList(string name, string path,
        Dictionary<string, List<UserListEntry>> byBase, int count)
    {
        Name = name;
        Path = path;
        _byBase = byBase;
        Count = count;
    }

    public string Name { get; }
    public string Path { get; }
    /// <summary>
    /// Number of accepted entries, which exceeds the number of keys when several calls share a base
    /// callsign.
    /// </summary>
    public int Count { get; }

    /// <summary>基本コールで引く。</summary>
    public IReadOnlyList<UserListEntry> Find(string callsign)
    {
        var key = CallsignHelper.GetBaseCallsign(callsign);
        // An input whose base callsign is empty returns an empty array without a lookup. A hit
        // returns the stored list itself.
        return key.Length > 0 && _byBase.TryGetValue(key, out var hits) ? hits : Array.Empty<UserListEntry>();
    }

    /// <summary>文字コードを推定して読む。</summary>
    public static UserList Load(string name, string path)
    {
        var encoding = TextEncodingDetector.Detect(path, false);
        // Exceptions from detection or reading propagate; UserListSet.Load turns the I/O, access
        // and argument kinds into error strings.
        return Parse(name, File.ReadLines(path, encoding), path);
    }

    public static UserList Parse(string name, IEnumerable<string> lines, string path = "")
    {
        var byBase = new Dictionary<string, List<UserListEntry>>(StringComparer.OrdinalIgnoreCase);
        var count = 0;

        foreach (var raw in lines)
        {
            // Trim runs first, then any leading byte order mark is removed, so the comment check
            // and the callsign see the real first character.
            var line = raw.Trim().TrimStart('\uFEFF');
            // Blank lines and lines starting with # or ; are skipped.
            if (line.Length == 0 || line[0] is '#' or ';')
                continue;

            var fields = SplitFields(line);
            if (fields.Count == 0)
                continue;

            // コール前後の引用符・◎・* は照合の邪魔なので除く。
            var call = fields[0].Trim().Trim('"', '◎', '*').ToUpperInvariant();
            // Rows whose first field fails CallsignHelper.IsValid are dropped silently and not
            // counted.
            if (!CallsignHelper.IsValid(call))
                continue;

            // The remaining fields are trimmed, empty ones are dropped, and the rest are joined
            // with single spaces; fields [call, " a ", "", "b"] give Info "a b".
            var info = string.Join(" ", fields.Skip(1).Select(f => f.Trim()).Where(f => f.Length > 0));
            // The entry keeps the full uppercased call, while the key is the base callsign, so
            // entries with the same base share one bucket.
            var key = CallsignHelper.GetBaseCallsign(call);
            if (!byBase.TryGetValue(key, out var hits))
                byBase[key] = hits = new List<UserListEntry>();
            hits.Add(new UserListEntry(call, info));
            count++;
        }

        return new UserList(name, path, byBase, count);
    }

    /// <summary>
    /// 先頭が引用符なら CSV として分ける。それ以外は最初に現れた区切り文字で判断し、
    /// タブはタブ区切り、カンマは CSV、空白は先頭フィールドと残り全体の 2 つに分ける。
    /// </summary>
    private static List<string> SplitFields(string line)
    {
        // A leading quote means the first field itself is quoted, so the CSV parser handles any
        // delimiters embedded in it.
        if (line[0] == '"')
            return CsvParser.ParseLine(line);

        // Only the first delimiter found decides the format. "CALL\tx,y" splits on tabs and keeps
        // "x,y" whole, while "CALL x,y" splits once at the space into "CALL" and "x,y". The
        // ideographic space U+3000 is handled like a space.
        var delimiter = line.IndexOfAny(new[] { '\t', ',', ' ', '\u3000' });
        return delimiter < 0
            ? new List<string> { line }
            : line[delimiter] switch
            {
                '\t' => line.Split('\t').ToList(),
                ',' => CsvParser.ParseLine(line),
                _ => new List<string> { line[..delimiter], line[(delimiter + 1)..] },
            };
    }
}

/// <summary>有効なリストを束ねた検索体。読込失敗はエラーとして残し、残りのリストを捨てない。</summary>
public sealed class UserListSet
{
    public UserListSet(IReadOnlyList<UserList> lists, IReadOnlyList<string> errors)
    {
        Lists = lists;
        Errors = errors;
    }

    /// <summary>空集合。</summary>
    public static UserListSet Empty { get; } = new(Array.Empty<UserList>(), Array.Empty<string>());

    public IReadOnlyList<UserList> Lists { get; }
    public IReadOnlyList<string> Errors { get; }
    public bool IsEmpty => Lists.Count == 0;

    public List<UserListMatch> Find(string callsign)
    {
        var matches = new List<UserListMatch>();
        // No lists or a blank callsign returns a new empty list, so the caller always gets its own
        // list.
        if (IsEmpty || string.IsNullOrWhiteSpace(callsign))
            return matches;

        // Matches come in list registration order, then file order within each list, and one
        // callsign may match in several lists.
        foreach (var list in Lists)
            foreach (var entry in list.Find(callsign))
                matches.Add(new UserListMatch(list.Name, entry.Callsign, entry.Info));
        return matches;
    }

    /// <summary>登録順に読む。</summary>
    public static UserListSet Load(IEnumerable<UserListDefinition> definitions)
    {
        var lists = new List<UserList>();
        var errors = new List<string>();

        // A null sequence is treated as empty.
        foreach (var def in definitions ?? Enumerable.Empty<UserListDefinition>())
        {
            if (!def.Enabled || string.IsNullOrWhiteSpace(def.Path))
                continue;

            var name = UserListDefinition.NormalizeName(def.Name);
            // A name that normalizes to empty falls back to the file name without its extension;
            // the path "lists/dx.csv" gives "dx".
            if (name.Length == 0) name = Path.GetFileNameWithoutExtension(def.Path);
            try
            {
                lists.Add(UserList.Load(name, def.Path));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                        or ArgumentException or NotSupportedException)
            {
                errors.Add($"{name}: {ex.Message}");
            }
        }
        return new UserListSet(lists, errors);
    }
}
