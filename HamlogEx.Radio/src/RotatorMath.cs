namespace HamlogEx.Radio;

/// <summary>方位角の計算。</summary>
public static class RotatorMath
{
    /// <summary>方位を [0, 360) に収める。</summary>
    public static double Normalize(double degrees) => ((degrees % 360) + 360) % 360;

    /// <summary>ロングパスの方位（反対側）。</summary>
    public static double LongPath(double bearing) => Normalize(bearing + 180);
}
