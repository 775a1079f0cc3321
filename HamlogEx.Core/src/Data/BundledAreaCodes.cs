/*
 * Loads the code table embedded in the assembly, parses it with AreaCodeRepository.ParseCsv, and
 * keeps the parsed list for later calls.
 */
using System.Reflection;
using System.Text;
using HamlogEx.Core.IO;

namespace HamlogEx.Core.Data;

/// <summary>アセンブリに埋め込んだ市区町村コード（JCC/JCG）の表（code,name,kind,lat,lon / UTF-8）。</summary>
public static class BundledAreaCodes
{
    public const string ResourceName = "HamlogEx.Core.Data.AreaCodes.csv";

    private static List<AreaCode>? _cache;

    public static IReadOnlyList<AreaCode> Load()
    {
        // After the first successful load, the same list is returned. A missing resource throws
        // before the cache is set, so later calls throw again.
        if (_cache is not null) return _cache;
        using Stream res = typeof(BundledAreaCodes).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException(
                $"Bundled area code table not found: {ResourceName}");
        using var sr = new StreamReader(res, Encoding.UTF8);
        var lines = new List<string>();
        while (sr.ReadLine() is { } line) lines.Add(line);
        return _cache = AreaCodeRepository.ParseCsv(lines);
    }
}
