using HamlogEx.Core.Models;

namespace HamlogEx.Core.Qsl;

/// <summary>印刷から除外した QSO とその理由。</summary>
public sealed record QslSkipped(Qso Qso, QslSkipReason Reason);
