/*
 * Indexes a folder tree once, in the constructor, by callsign. Each memo or image file is filed
 * under the base callsign of the first word of its name. Find then looks up the base callsign of
 * the query and splits that file list into memos and images.
 */
using HamlogEx.Core.Models;

namespace HamlogEx.App.Services;

/// <summary>
/// 局ごとのメモ (テキスト) と写真を置くフォルダ。ファイル名の先頭の語 (区切りは _ - 空白 . ) を
/// コールサインとみなし、ベースコールで引く (例: JA1ABC.txt、JA1ABC_2019.jpg、JA1ABC-1.png)。
/// </summary>
public sealed class ReferenceFolder
{
    /// <summary>
    /// Extensions are compared ignoring case, so ".JPG" and ".Md" also match.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".png", ".bmp", ".gif" };
    private static readonly HashSet<string> MemoExtensions = new(StringComparer.OrdinalIgnoreCase) { ".txt", ".md" };

    /// <summary>
    /// Keyed by base callsign, ignoring case; each list holds full paths in sorted order.
    /// </summary>
    private readonly Dictionary<string, List<string>> _byCall = new(StringComparer.OrdinalIgnoreCase);

    public ReferenceFolder(string folder)
    {
        // Subfolders are searched too, and the sort gives each callsign's files a stable
        // alphabetical order.
        foreach (var path in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.OrdinalIgnoreCase))
        {
            var ext = Path.GetExtension(path);
            if (!ImageExtensions.Contains(ext) && !MemoExtensions.Contains(ext)) continue;
            // Only the text before the first separator is used, so "JA1ABC_2019.jpg" is keyed by
            // "JA1ABC".
            var word = Path.GetFileNameWithoutExtension(path).Split(['_', '-', ' ', '.'], 2)[0];
            var call = CallsignHelper.GetBaseCallsign(word);
            // Files whose first word yields an empty base callsign are ignored.
            if (call.Length == 0) continue;
            if (!_byCall.TryGetValue(call, out var list)) _byCall[call] = list = [];
            list.Add(path);
        }
    }

    /// <summary>コールサインのメモと写真。</summary>
    public (IReadOnlyList<string> memos, IReadOnlyList<string> images) Find(string callsign)
    {
        // An unknown callsign returns two empty lists.
        if (!_byCall.TryGetValue(CallsignHelper.GetBaseCallsign(callsign), out var files)) return ([], []);
        return (files.Where(f => MemoExtensions.Contains(Path.GetExtension(f))).ToList(),
            files.Where(f => ImageExtensions.Contains(Path.GetExtension(f))).ToList());
    }
}
