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
    private static System.Windows.DependencyProperty Register(string name) =>
        System.Windows.DependencyProperty.Register(name, typeof(double?), typeof(Compass),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly System.Windows.DependencyProperty AzimuthProperty = Register(nameof(Azimuth));

    public static readonly System.Windows.DependencyProperty TargetProperty = Register(nameof(Target));

    public static readonly System.Windows.DependencyProperty StationProperty = Register(nameof(Station));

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

    private Brush Res(string key, Brush fallback) => TryFindResource(key) as Brush ?? fallback;

    protected override void OnRender(System.Windows.Media.DrawingContext dc)
    {
        double size = System.Math.Min(ActualWidth, ActualHeight);
        if (size < 40) return;
        var center = new System.Windows.Point(ActualWidth / 2, ActualHeight / 2);
        double r = size / 2 - 18;

        var fg = Res("Brush.Text", Brushes.Black);
        var fgDim = Res("Brush.TextSecondary", Brushes.Gray);
        var accent = Res("Brush.Accent", Brushes.SteelBlue);
        var grid = Res("Brush.Border", Brushes.LightGray);
        var warn = Res("Brush.Status.NewBand", Brushes.DarkOrange);
        double scale = System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var typeface = new System.Windows.Media.Typeface(new System.Windows.Media.FontFamily("Segoe UI, Yu Gothic UI"), System.Windows.FontStyles.Normal, System.Windows.FontWeights.SemiBold, System.Windows.FontStretches.Normal);

        dc.DrawEllipse(Res("Brush.Surface", Brushes.Transparent), new System.Windows.Media.Pen(grid, 2), center, r, r);
        for (int deg = 0; deg < 360; deg += 10)
        {
            double inner = deg % 30 == 0 ? r - 10 : r - 5;
            dc.DrawLine(new System.Windows.Media.Pen(deg % 90 == 0 ? fg : grid, deg % 30 == 0 ? 1.5 : 1),
                At(center, inner, deg), At(center, r, deg));
        }
        foreach (var (card, deg) in new[] { ("N", 0), ("E", 90), ("S", 180), ("W", 270) })
        {
            var ft = new System.Windows.Media.FormattedText(card, System.Globalization.CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight, typeface, 13, fgDim, scale);
            var pos = At(center, r + 10, deg);
            dc.DrawText(ft, new System.Windows.Point(pos.X - ft.Width / 2, pos.Y - ft.Height / 2));
        }
        if (Station is double sdeg)
            dc.DrawLine(new System.Windows.Media.Pen(warn, 2) { DashStyle = System.Windows.Media.DashStyles.Dot }, center, At(center, r - 2, sdeg));
        if (Target is double tdeg)
            dc.DrawLine(new System.Windows.Media.Pen(accent, 2) { DashStyle = System.Windows.Media.DashStyles.Dash }, center, At(center, r - 2, tdeg));
        if (Azimuth is double adeg)
        {
            var tip = At(center, r - 12, adeg);
            var g = new System.Windows.Media.StreamGeometry();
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

    private static System.Windows.Point At(System.Windows.Point c, double radius, double deg)
    {
        double rad = deg * System.Math.PI / 180;
        return new System.Windows.Point(c.X + radius * System.Math.Sin(rad), c.Y - radius * System.Math.Cos(rad));
    }
}
