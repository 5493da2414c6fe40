/*
 * Collects filled chart shapes as path figures grouped by fill, then adds one Path element per
 * group to a panel. Bar, Pill and Dot append closed figures to the shared geometry that Of returns
 * for their brush. Curve is static and returns its own geometry without touching that list.
 * DrawInto clears the list, so each batch of shapes is drawn once.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using NasSync.Core.Status;
using Windows.Foundation;
using Windows.UI;
namespace NasSync.App.Pages;
internal sealed class ChartInk
{
    /// <summary>
    /// Key holds a colour only for fully opaque solid brushes, so separate brushes of the same
    /// colour share one geometry.
    /// </summary>
    private readonly List<(Brush Fill, Color? Key, PathGeometry Geom)> _inks = new();
    public void Bar(double x, double y, double width, double height, Brush fill, double radius)
    {
        // Only the top corners are rounded, so the radius is clamped to half the width and the
        // full height; width 10, height 4, radius 6 gives r = 4.
        var r = Math.Max(0, Math.Min(radius, Math.Min(width / 2, height)));
        var f = new PathFigure { StartPoint = new Point(x, y + height), IsClosed = true };
        f.Segments.Add(new LineSegment { Point = new Point(x, y + r) });
        Corner(f, x + r, y, r);
        f.Segments.Add(new LineSegment { Point = new Point(x + width - r, y) });
        Corner(f, x + width, y + r, r);
        f.Segments.Add(new LineSegment { Point = new Point(x + width, y + height) });
        Of(fill).Figures.Add(f);
    }
    public void Pill(double x, double y, double width, double height, Brush fill, double radius)
    {
        // All four corners are rounded, so the radius is clamped to half the smaller side; width
        // 20, height 8, radius 10 gives r = 4, which makes semicircular ends.
        var r = Math.Max(0, Math.Min(radius, Math.Min(width, height) / 2));
        var f = new PathFigure { StartPoint = new Point(x + r, y), IsClosed = true };
        f.Segments.Add(new LineSegment { Point = new Point(x + width - r, y) });
        Corner(f, x + width, y + r, r);
        f.Segments.Add(new LineSegment { Point = new Point(x + width, y + height - r) });
        Corner(f, x + width - r, y + height, r);
        f.Segments.Add(new LineSegment { Point = new Point(x + r, y + height) });
        Corner(f, x, y + height - r, r);
        f.Segments.Add(new LineSegment { Point = new Point(x, y + r) });
        Corner(f, x + r, y, r);
        Of(fill).Figures.Add(f);
    }
    public void Dot(Point center, double size, Brush fill)
    {
        var r = size / 2;
        var f = new PathFigure { StartPoint = new Point(center.X - r, center.Y), IsClosed = true };
        // The circle is built from two half-circle arcs, because a single arc that ends where it
        // starts draws nothing.
        f.Segments.Add(new ArcSegment { Point = new Point(center.X + r, center.Y), Size = new Size(r, r), SweepDirection = SweepDirection.Clockwise });
        f.Segments.Add(new ArcSegment { Point = new Point(center.X - r, center.Y), Size = new Size(r, r), SweepDirection = SweepDirection.Clockwise });
        Of(fill).Figures.Add(f);
    }
    public static Geometry Curve(IReadOnlyList<Point> pts, double? floor = null)
    {
        // With a floor, the figure starts on the floor below the first point and is closed to form
        // an area; without one, it is an open line.
        var f = new PathFigure { StartPoint = floor != null ? new Point(pts[0].X, floor.Value) : pts[0], IsClosed = floor != null };
        if (floor != null)
            f.Segments.Add(new LineSegment { Point = pts[0] });
        // A single point gets a short flat stub so it still shows. An empty list throws on pts[0].
        if (pts.Count == 1)
            f.Segments.Add(new LineSegment { Point = new Point(pts[0].X + 0.1, pts[0].Y) });
        var cps = ChartCurve.Controls(pts.Select(p => (p.X, p.Y)).ToList());
        // Entry i joins pts[i] to pts[i + 1], so Controls must return fewer entries than there are
        // points.
        for (var i = 0; i < cps.Count; i++)
        {
            var (c1x, c1y, c2x, c2y) = cps[i];
            f.Segments.Add(new BezierSegment { Point1 = new Point(c1x, c1y), Point2 = new Point(c2x, c2y), Point3 = pts[i + 1] });
        }
        if (floor != null)
            f.Segments.Add(new LineSegment { Point = new Point(pts[^1].X, floor.Value) });
        return new PathGeometry { Figures = { f } };
    }
    public void DrawInto(Panel panel)
    {
        foreach (var (fill, _, geom) in _inks)
            panel.Children.Add(new Microsoft.UI.Xaml.Shapes.Path { Data = geom, Fill = fill });
        _inks.Clear();
    }
    private static void Corner(PathFigure fig, double x, double y, double r)
    {
        // A zero radius adds no arc, which leaves the corner square.
        if (r > 0)
            fig.Segments.Add(new ArcSegment { Point = new Point(x, y), Size = new Size(r, r), SweepDirection = SweepDirection.Clockwise });
    }
    private PathGeometry Of(Brush fill)
    {
        Color? key = fill is SolidColorBrush s && s.Opacity >= 1 ? s.Color : null;
        foreach (var (b, k, g) in _inks)
            if (ReferenceEquals(b, fill) || key != null && k == key)
                return g;
        // Nonzero makes same-direction figures that overlap fill together instead of cancelling
        // each other out.
        var geom = new PathGeometry { FillRule = FillRule.Nonzero };
        _inks.Add((fill, key, geom));
        return geom;
    }
}
