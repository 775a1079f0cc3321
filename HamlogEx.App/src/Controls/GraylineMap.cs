/*
 * Draws a world map fitted into the control at a 2:1 aspect. It shows ocean, land, a 30° grid,
 * night shading for the Utc time, the subsolar point and, when both positions are set, the
 * great-circle path between them. Land is built once, in degree units, into a static cache and
 * scaled with a transform when drawn. Night shading is a 360×180 bitmap cached per instance and
 * rebuilt only when Utc moves 30 s or more. Positions are Points with X as longitude and Y as
 * latitude.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using HamlogEx.App.Services;
using HamlogEx.Core.Station;

namespace HamlogEx.App.Controls;

/// <summary>
/// 昼夜の境界と太陽直下点、自局⇔DX局の大圏経路を描く世界地図。
/// Utc プロパティの時刻で描画する。
/// </summary>
public sealed class GraylineMap : FrameworkElement
{
    public static readonly DependencyProperty UtcProperty =
        DependencyProperty.Register(nameof(Utc), typeof(DateTime), typeof(GraylineMap),
            new FrameworkPropertyMetadata(DateTime.UtcNow, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty MyPositionProperty =
        DependencyProperty.Register(nameof(MyPosition), typeof(Point?), typeof(GraylineMap),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty DxPositionProperty =
        DependencyProperty.Register(nameof(DxPosition), typeof(Point?), typeof(GraylineMap),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public DateTime Utc
    {
        get => (DateTime)GetValue(UtcProperty);
        set => SetValue(UtcProperty, value);
    }

    /// <summary>Point(Lon, Lat)で渡す。null=非表示。</summary>
    public Point? MyPosition
    {
        get => (Point?)GetValue(MyPositionProperty);
        set => SetValue(MyPositionProperty, value);
    }

    public Point? DxPosition
    {
        get => (Point?)GetValue(DxPositionProperty);
        set => SetValue(DxPositionProperty, value);
    }

    /// <summary>
    /// Built once and frozen, then shared by every instance.
    /// </summary>
    private static Geometry? _land;

    // 座標系: X = 経度 + 180 (0..360)、Y = 90 - 緯度 (0..180)
    private static Geometry Land()
    {
        if (_land is not null) return _land;
        var geometry = new StreamGeometry { FillRule = FillRule.Nonzero };
        using (var ctx = geometry.Open())
        {
            foreach (var ring in WorldMap.Land)
            {
                // Reading ring[0] means every ring must hold at least one point; each ring becomes
                // one closed, filled figure.
                ctx.BeginFigure(new Point(ring[0].Lon + 180, 90 - ring[0].Lat), isFilled: true, isClosed: true);
                ctx.PolyLineTo(ring.Skip(1).Select(p => new Point(p.Lon + 180, 90 - p.Lat)).ToList(), true, false);
            }
        }
        geometry.Freeze();
        return _land = geometry;
    }

    private WriteableBitmap? _night;
    private DateTime _nightUtc;

    // 360x180 grid = 64,800 points. Compute darkness only when utc shifts beyond 30s.
    private WriteableBitmap Night(DateTime utc)
    {
        // The difference is taken as an absolute value, so moving back in time counts too: cached
        // at 12:00:00, a Utc of 12:00:25 reuses the bitmap and 12:00:30 rebuilds it.
        if (_night is not null && Math.Abs((utc - _nightUtc).TotalSeconds) < 30) return _night;
        var bitmap = new WriteableBitmap(360, 180, 96, 96, PixelFormats.Bgra32, null);
        var pixels = new byte[360 * 180 * 4];
        var sun = Grayline.SubsolarPoint(utc);
        for (int row = 0; row < 180; row++)
        {
            // Each pixel samples the center of its one-degree cell: row 0 is latitude 89.5 and row
            // 179 is −89.5; col 0 is longitude −179.5.
            double lat = 89.5 - row;
            for (int col = 0; col < 360; col++)
            {
                double lon = col - 179.5;
                double elevation = Grayline.SunElevation(lat, lon, sun);
                // Alpha is 0 with the sun at or above the horizon and 150 at −12° or lower, linear
                // in between. −6° gives 75, and −3° gives 37.5, truncated to 37.
                int alpha = elevation >= 0 ? 0 : elevation <= -12 ? 150 : (int)(-elevation / 12.0 * 150);
                int i = (row * 360 + col) * 4;
                // Bytes are in Bgra32 order; the color is the same for every pixel and only the
                // alpha varies.
                pixels[i] = 40;
                pixels[i + 1] = 20;
                pixels[i + 2] = 10;
                pixels[i + 3] = (byte)alpha;
            }
        }
        // Stride 1440 is 360 pixels × 4 bytes.
        bitmap.WritePixels(new Int32Rect(0, 0, 360, 180), pixels, 1440, 0);
        bitmap.Freeze();
        _nightUtc = utc;
        return _night = bitmap;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        double width = double.IsInfinity(availableSize.Width) ? 720 : availableSize.Width;
        double height = double.IsInfinity(availableSize.Height) ? width / 2 : availableSize.Height;
        // Returns the largest 2:1 size that fits: 800×300 gives 600×300, and infinite space gives
        // 720×360.
        return new Size(Math.Min(width, height * 2), Math.Min(height, width / 2));
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w < 100 || h < 50) return;
        // Uniform scale, centered: a 1000×400 control gives scale ≈2.22, a map 800 wide, ox = 100
        // and oy = 0.
        double scale = Math.Min(w / 360, h / 180);
        double ox = (w - 360 * scale) / 2, oy = (h - 180 * scale) / 2;

        // Uses the same X = lon + 180, Y = 90 − lat mapping as Land, then applies the scale and
        // offset.
        Point P(double lon, double lat) => new(ox + (lon + 180) * scale, oy + (90 - lat) * scale);

        var ocean = new SolidColorBrush(Color.FromRgb(43, 90, 140));
        var land = new SolidColorBrush(Color.FromRgb(127, 168, 106));
        var grid = new SolidColorBrush(Color.FromArgb(60, 255, 255, 255));
        dc.DrawRectangle(ocean, null, new Rect(ox, oy, 360 * scale, 180 * scale));
        // Maps Land's degree units to pixels; the 0.3 pen width is scaled along with it.
        dc.PushTransform(new MatrixTransform(scale, 0, 0, scale, ox, oy));
        dc.DrawGeometry(land, new Pen(new SolidColorBrush(Color.FromRgb(94, 130, 78)), 0.3), Land());
        dc.Pop();
        // Meridians run from −150 to 150 and parallels from −60 to 60; ±180 and ±90 fall on the
        // map's edges.
        for (int deg = -150; deg <= 150; deg += 30) dc.DrawLine(new Pen(grid, 0.5), P(deg, 90), P(deg, -90));
        for (int deg = -60; deg <= 60; deg += 30) dc.DrawLine(new Pen(grid, 0.5), P(-180, deg), P(180, deg));

        var utc = Utc;
        // Stretched over the same rectangle as the map, so each pixel covers one degree cell.
        dc.DrawImage(Night(utc), new Rect(ox, oy, 360 * scale, 180 * scale));
        var (sunLat, sunLon) = Grayline.SubsolarPoint(utc);
        dc.DrawEllipse(Brushes.Gold, new Pen(Brushes.Orange, 1), P(sunLon, sunLat), 7, 7);

        if (MyPosition is Point my && DxPosition is Point dx)
        {
            // Latitude is passed before longitude, so Y comes before X.
            var path = Grayline.GreatCircle(my.Y, my.X, dx.Y, dx.X, 128);
            var pen = new Pen(Brushes.Yellow, 2);
            for (int i = 1; i < path.Count; i++)
            {
                // A jump of more than 180° in longitude, such as 179 to −179, crosses the map
                // edge; drawing it would cut across the whole map.
                if (Math.Abs(path[i - 1].Lon - path[i].Lon) > 180) continue;
                dc.DrawLine(pen, P(path[i - 1].Lon, path[i - 1].Lat), P(path[i].Lon, path[i].Lat));
            }
            dc.DrawEllipse(Brushes.OrangeRed, new Pen(Brushes.White, 1.5), P(dx.X, dx.Y), 5, 5);
        }
        // Drawn last, so the own-station dot sits on top of the path; it is drawn even without a
        // DX position.
        if (MyPosition is Point my2)
            dc.DrawEllipse(Brushes.Red, new Pen(Brushes.White, 1.5), P(my2.X, my2.Y), 5, 5);
    }
}
