/*
 * Builds a sorted, de-duplicated list of installed font family names the first time it is read and
 * reuses that list afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace HamlogEx.App.Views;

/// <summary>
/// インストール済みフォント名の一覧（1 度だけ走査してキャッシュする）。
/// </summary>
public static class FontNames
{
    private static IReadOnlyList<string>? _all;

    /// <summary>
    /// Names that differ only in case collapse to one entry, and the list is sorted by the current
    /// culture, ignoring case.
    /// </summary>
    public static IReadOnlyList<string> All =>
        _all ??= Fonts.SystemFontFamilies
            .Select(f => f.Source)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
}
