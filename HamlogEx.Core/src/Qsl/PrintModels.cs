/*
 * Defines a millimetre rectangle whose Contains test counts points on any of its four edges as
 * inside, and a record for one print issue holding its kind, element index and detail text.
 */
namespace HamlogEx.Core.Qsl;

/// <summary>mm 単位の矩形。</summary>
public readonly record struct MmRect(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;

    /// <summary>境界を含めて判定する。</summary>
    public bool Contains(double x, double y) => x >= X && x <= Right && y >= Y && y <= Bottom;
}

/// <summary>印刷結果の一件。</summary>
public sealed record PrintIssue(PrintIssueKind Kind, int ElementIndex, string Detail = "");
