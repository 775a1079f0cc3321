namespace HamlogEx.App.Services;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HamlogEx.Core.Settings;

/// <summary>
/// Token expansion and launching of the external application set in settings.
///
/// <c>{Name}</c> tokens are replaced with the current QSO's field values.
/// </summary>
public static partial class ExternalAppLauncher
{
    /// <summary>Field names that can be used as <c>{Name}</c> tokens.</summary>
    public static IReadOnlyList<string> FieldNames { get; } =
        ["Call", "Freq", "Mode", "Band", "Code", "Grid", "Name", "Qth", "MyCall"];

    [GeneratedRegex(@"\{(?<name>[A-Za-z]+)\}")]
    private static partial Regex Token();

    private enum Escape { None, Url, Argument, FileName }

    /// <summary>
    /// Expands tokens. urlEncode=true percent-encodes values as data (for a URL
    /// template). Unknown tokens are left as-is.
    /// </summary>
    public static string Expand(
        string template, IReadOnlyDictionary<string, string> values, bool urlEncode)
        => ExpandCore(template, values,
            urlEncode ? Escape.Url : Escape.None);

    /// <summary>
    /// Expands the launcher argument string. Values are data, not a shell
    /// command: shell metacharacters are removed and a value containing
    /// whitespace is quoted unless it already sits inside quotes.
    /// </summary>
    public static string ExpandArguments(
        string template, IReadOnlyDictionary<string, string> values)
        => ExpandCore(template, values, Escape.Argument);

    private static string ExpandCore(
        string template, IReadOnlyDictionary<string, string> values, Escape escape) =>
        string.IsNullOrEmpty(template)
            ? string.Empty
            : Token().Replace(template, m => !values.TryGetValue(m.Groups["name"].Value, out var v)
                ? m.Value
                : escape == Escape.Url ? Uri.EscapeDataString(v)
                : escape == Escape.FileName ? CleanFileNamePart(v)
                : escape == Escape.Argument ? CleanArgumentValue(v, template, m.Index)
                : v);

    private static string CleanFileNamePart(string v)
    {
        // Keep the value usable as a file name part.
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(v.Select(c =>
            invalid.Contains(c) || c is '/' or ':' or '\\' || char.IsControl(c) ? '_' : c)
            .ToArray());
        // A single Replace can leave pairs behind ("...." becomes ".."), so it repeats until no
        // ".." remains, giving ".".
        while (safe.Contains("..", StringComparison.Ordinal))
            safe = safe.Replace("..", ".", StringComparison.Ordinal);
        return safe.Trim();
    }

    private static string CleanArgumentValue(string v, string template, int index)
    {
        // Removing '"' keeps a value from closing the surrounding quote and starting a new
        // argument.
        const string BadMeta = "\"%&<>^|";
        var clean = new string(v.Where(c => !BadMeta.Contains(c) && !char.IsControl(c)).ToArray()).Trim();
        // A trailing backslash would escape the closing quote.
        clean = clean.TrimEnd('\\');
        // An odd count of '"' before the token means it sits inside an open quote, so no extra
        // quotes are added. Example: in "\"{Name} x\"" the token at index 1 has one quote before
        // it and stays unquoted.
        bool hasQuote = template.Take(index).Count(c => c == '"') % 2 == 1;
        return clean.Any(char.IsWhiteSpace) && !hasQuote ? "\"" + clean + "\"" : clean;
    }

    /// <summary>
    /// Whether the launch target is an http(s) URL rather than a file path.
    /// URLs are opened via the shell's URL association.
    /// </summary>
    public static bool IsUrl(string path) =>
        path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
        path.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Starts the external app. If Path is a URL, its tokens are expanded as
    /// URL percent-encoded data; otherwise they are expanded as file name parts.
    /// Arguments are expanded with shell-safe quoting. UseShellExecute=true for both.
    /// The working directory is the configured one, or else the program's own directory.
    /// </summary>
    public static void Start(ExternalApp app, IReadOnlyDictionary<string, string> values)
    {
        // Trim outer quotes: a configured path could still arrive with quotes.
        var path = app.Path.Trim().Trim('"');
        if (path.Length == 0)
            throw new InvalidOperationException("No file is specified.");

        bool url = IsUrl(path);
        // On a file path, values are cleaned as file name parts, so a value cannot add separators
        // or drive colons to the path.
        var psi = new System.Diagnostics.ProcessStartInfo(
            url ? Expand(path, values, urlEncode: true)
                : ExpandCore(path, values, Escape.FileName))
        {
            UseShellExecute = true,   // for URLs, hand off to the browser
            Arguments = ExpandArguments(app.Arguments, values)
        };

        if (!url)
        {
            // For a local program, use an explicit WorkingDirectory when configured;
            // otherwise use the executable's own directory.
            string? dir = !string.IsNullOrWhiteSpace(app.WorkingDirectory)
                ? app.WorkingDirectory
                : SafeDirectory(path);
            // A configured directory that does not exist is ignored and the default working
            // directory applies.
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                psi.WorkingDirectory = dir;
        }

        // With UseShellExecute the shell may hand off to an existing process and return null.
        // Disposing only frees the handle and does not wait.
        System.Diagnostics.Process.Start(psi)?.Dispose();
    }

    private static string? SafeDirectory(string path)
    {
        // A relative path resolves against the current directory. If the path is invalid, the
        // result is null and no working directory is set.
        try { return Path.GetDirectoryName(Path.GetFullPath(path)); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        { return null; }
    }
}
