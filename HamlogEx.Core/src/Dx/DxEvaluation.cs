namespace HamlogEx.Core.Dx;

/// <summary>Result of evaluating a callsign on a band/mode against the worked index.</summary>
public sealed record DxEvaluation(
    DxStatus Status,
    DxLookupResult? Info,
    string WpxPrefix,
    bool EntityConfirmed,
    bool EntityBandConfirmed,
    bool CallConfirmed,
    int CallQsoCount);
