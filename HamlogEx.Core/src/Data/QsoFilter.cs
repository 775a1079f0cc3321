/*
 * Carries optional QSO query conditions as settable properties, each defaulting to no restriction.
 * IsEmpty reports whether any condition is set: text fields count only when not null or
 * whitespace, and Qsl and Hqsl only when they differ from All.
 */
using System;

namespace HamlogEx.Core.Data;

/// <summary>
/// QSO query condition. Empty values mean no restriction on that dimension.
/// </summary>
public sealed class QsoFilter
{
    public string? Callsign { get; set; }
    public string? Text { get; set; }
    public DateTime? FromUtc { get; set; }
    public DateTime? ToUtc { get; set; }
    public string? Band { get; set; }
    public string? Mode { get; set; }
    public string? Code { get; set; }
    public QslFilter Qsl { get; set; } = QslFilter.All;
    public char? QslVia { get; set; }
    public HqslFilter Hqsl { get; set; } = HqslFilter.All;
    public string? DxccPrefix { get; set; }
    public string? Source { get; set; }
    /// <summary>
    /// Descending and Limit are ordering and size settings, not conditions, so IsEmpty ignores
    /// them.
    /// </summary>
    public bool Descending { get; set; } = true;
    public int? Limit { get; set; }

    /// <summary>
    /// Each read builds a fresh instance, so changing one never alters another.
    /// </summary>
    public static QsoFilter Empty => new();

    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(Callsign)
        && string.IsNullOrWhiteSpace(Text)
        && FromUtc is null
        && ToUtc is null
        && string.IsNullOrWhiteSpace(Band)
        && string.IsNullOrWhiteSpace(Mode)
        && string.IsNullOrWhiteSpace(Code)
        && Qsl == QslFilter.All
        && QslVia is null
        && Hqsl == HqslFilter.All
        && string.IsNullOrWhiteSpace(DxccPrefix)
        && string.IsNullOrWhiteSpace(Source);
}
