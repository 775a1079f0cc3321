/*
 * Draws a compass dial fitted to the shorter side of the control, with ticks every 10°, N/E/S/W
 * letters and up to three bearings. Station is drawn as a dotted line, Target as a dashed line and
 * Azimuth as a filled arrowhead, in that order, so the arrow lies on top. All three properties
 * come from one Register helper with AffectsRender, so changing any of them redraws the control.
 * At turns a compass bearing (0 = up, clockwise) into a screen point, and theme brushes fall back
 * to fixed colors when a resource is missing.
 */
using System.Windows;
using System.Windows.Media;
using HamlogEx.App.Services;

namespace HamlogEx.App.Controls;

/// <summary>
/// 方位表示用のコンパス。中心から北基準の方位線を描く。
/// 各値は null なら描かない。
/// </summary>
public sealed class Compass : FrameworkElement
{
    private static DependencyProperty Register(string name) =>
        DependencyProperty.Register(name, typeof(double?), typeof(Compass),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty AzimuthProperty = Register(nameof(Azimuth));

    public static readonly DependencyProperty TargetProperty = Register(nameof(Target));

    public static readonly DependencyProperty StationProperty = Register(nameof(Station));

    public double? Azimuth
    {
        get => (double?)GetValue(AzimuthProperty);
        set => SetValue(AzimuthProperty, value);
    }

    public double? Target
    {
        get => (double?)GetValue(TargetProperty);
        set => SetValue(TargetProperty, value);
    }

    public double? Station
    {
        get => (double?)GetValue(StationProperty);
        set => SetValue(StationProperty, value);
    }

    public Compass() => ThemeManager.RedrawOnChange(this);

    /// <summary>
    /// Falls back when the key is not found or the resource is not a Brush.
    /// </summary>
    private Brush Res(string key, Brush fallback) => TryFindResource(key) as Brush ?? fallback;

    protected override void OnRender(DrawingContext dc)
    {
        double size = Math.Min(ActualWidth, ActualHeight);
        // Below 40 px nothing is drawn, because r would be 2 or less.
        if (size < 40) return;
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        // Leaves an 18 px margin for the letters drawn at r + 10; a 200×150 control gives size 150
        // and r = 57.
        double r = size / 2 - 18;

        var fg = Res("Brush.Text", Brushes.Black);
        var fgDim = Res("Brush.TextSecondary", Brushes.Gray);
        var accent = Res("Brush.Accent", Brushes.SteelBlue);
        var grid = Res("Brush.Border", Brushes.LightGray);
        var warn = Res("Brush.Status.NewBand", Brushes.DarkOrange);
        // FormattedText needs the pixels-per-dip value to lay out text correctly at the monitor's
        // DPI.
        double scale = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var typeface = new Typeface(new FontFamily("Segoe UI, Yu Gothic UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

        dc.DrawEllipse(Res("Brush.Surface", Brushes.Transparent), new Pen(grid, 2), center, r, r);
        for (int deg = 0; deg < 360; deg += 10)
        {
            // Multiples of 30° get a 10 px tick, others 5 px; multiples of 90° use the text brush.
            // So 90° is text brush at 1.5 px width, 60° is grid brush at 1.5 and 40° is grid brush
            // at 1.
            double inner = deg % 30 == 0 ? r - 10 : r - 5;
            dc.DrawLine(new Pen(deg % 90 == 0 ? fg : grid, deg % 30 == 0 ? 1.5 : 1),
                At(center, inner, deg), At(center, r, deg));
        }
        foreach (var (card, deg) in new[] { ("N", 0), ("E", 90), ("S", 180), ("W", 270) })
        {
            var ft = new FormattedText(card, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, 13, fgDim, scale);
            var pos = At(center, r + 10, deg);
            dc.DrawText(ft, new Point(pos.X - ft.Width / 2, pos.Y - ft.Height / 2));
        }
        if (Station is double sdeg)
            dc.DrawLine(new Pen(warn, 2) { DashStyle = DashStyles.Dot }, center, At(center, r - 2, sdeg));
        if (Target is double tdeg)
            dc.DrawLine(new Pen(accent, 2) { DashStyle = DashStyles.Dash }, center, At(center, r - 2, tdeg));
        if (Azimuth is double adeg)
        {
            // The arrowhead is a triangle: its tip is r − 12 along the bearing, and its base
            // corners sit 8 px either side of the center, at right angles to the bearing.
            var tip = At(center, r - 12, adeg);
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                ctx.BeginFigure(tip, isFilled: true, isClosed: true);
                ctx.LineTo(At(center, 8, adeg - 90), true, false);
                ctx.LineTo(At(center, 8, adeg + 90), true, false);
            }
            g.Freeze();
            dc.DrawGeometry(accent, null, g);
            dc.DrawEllipse(accent, null, center, 5, 5);
        }
    }

    private static Point At(Point c, double radius, double deg)
    {
        double rad = deg * Math.PI / 180;
        // Screen Y grows downward, so Y subtracts the cosine: 0° gives (cx, cy − radius), the top,
        // and 90° gives (cx + radius, cy), the right.
        return new Point(c.X + radius * Math.Sin(rad), c.Y - radius * Math.Cos(rad));
    }
}
