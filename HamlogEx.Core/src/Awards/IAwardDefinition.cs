using HamlogEx.Core.Models;

namespace HamlogEx.Core.Awards;

/// <summary>
/// An award: how the log is grouped into entities, how each one is filled
/// (worked/confirmed) and which grid is shown (bands × modes and the expected total,
/// if any). The confirmation logic is applied outside, by
/// <see cref="AwardEngine"/>: the same award works with QSL, LoTW or eQSL.
/// </summary>
public interface IAwardDefinition
{
    /// <summary>Award id (e.g. "dxcc").</summary>
    string Id { get; }

    /// <summary>Localization key of its name (e.g. "Award_Dxcc").</summary>
    string NameKey { get; }

    /// <summary>Entity key of the QSO (e.g. the DXCC prefix); <c>null</c> if the QSO counts towards nothing.</summary>
    string? GetKey(Qso qso);

    /// <summary>A key's description for display: the country name for DXCC, the key itself otherwise.</summary>
    string DescribeKey(string key);

    /// <summary>All the award's entities, in CANONICAL ORDER, for the "worked/target" count; <c>null</c> when no total is known.</summary>
    IReadOnlyList<string>? AllKeys { get; }

    /// <summary>An entity the operator EXCLUDED by hand for this award (e.g. an IOTA that does not exist or a badly imported reference). By default nothing is excluded.</summary>
    bool IsDeleted(string key) => false;

    /// <summary>Keys of the entities the QSO counts towards; by default only that of <see cref="GetKey"/>.</summary>
    IEnumerable<string> GetKeys(Qso qso)
    {
        // A null or empty key yields no keys, so the QSO counts for no entity. Overrides may
        // return several keys; AwardEngine still counts the QSO once in QsoCount.
        var key = GetKey(qso);
        return string.IsNullOrEmpty(key) ? Array.Empty<string>() : new[] { key };
    }
}
