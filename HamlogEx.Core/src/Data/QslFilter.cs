namespace HamlogEx.Core.Data;

/// <summary>Paper QSL condition of <see cref="QsoFilter.Qsl"/>.</summary>
public enum QslFilter
{
    /// <summary>
    /// All adds no condition in QsoRepository.AppendWhere.
    /// </summary>
    All,
    NotSent,
    SentNotReceived,
    Received,
    NotReceived
}

/// <summary>HQSL condition of <see cref="QsoFilter.Hqsl"/>.</summary>
public enum HqslFilter
{
    All,
    NotSent,
    Sent,
    Received,
    NotReceived
}
