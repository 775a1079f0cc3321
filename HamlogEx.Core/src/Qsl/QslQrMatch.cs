using HamlogEx.Core.Models;

namespace HamlogEx.Core.Qsl;

/// <summary>QR と候補 QSO の照合結果。</summary>
public sealed record QslQrMatch(Qso Qso, double MinutesApart);
