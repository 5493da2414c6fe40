/*
 * Builds a radial storage chart as a Grid of three stacked canvases: wedges, a hover overlay, and
 * labels. The constructor first walks the node tree into a flat list of arcs with angles, ring
 * depth and colour. Drawing, label fitting, hit testing and highlighting all read that list, so
 * the walk must finish before anything is drawn. Pointer moves are turned into a path by hit
 * testing and passed to a shared hover object, whose change event redraws only the overlay. Taps
 * on a folder pass its path to the zoom callback, and taps in the centre call the up callback.
 */
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using NasSync.Core.Status;
using NasSync.Core.Storage;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Text;
using FontWeights = Microsoft.UI.Text.FontWeights;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using WinUIColors = Microsoft.UI.Colors;

namespace NasSync.App.Pages;

// Four-ring radial chart of a storage tree: wedges sized by bytes, separated
// by card-coloured dividers, with labels fitted to the room each wedge has.
internal sealed class Sunburst : Grid
{
    /// <summary>
    /// Walk stops recursing past this depth, and the space between the centre hole and the outer
    /// edge is split evenly among this many rings.
    /// </summary>
    public const int Rings = 4;

    private readonly SunburstHover _hover;
    private readonly bool _canGoUp;
    private readonly StorageNode _root;
    /// <summary>
    /// One entry per drawn wedge, in walk order, so a parent always comes before its children.
    /// </summary>
    private readonly List<Arc> _arcs = [];
    private readonly Canvas _overlay = new() { IsHitTestVisible = false };
    /// <summary>
    /// Centre, hole radius, ring width and outer radius, fixed at construction from the size. With
    /// the default 360, the centre is 180, the outer radius 178, the hole 53.4 and each ring 31.15
    /// wide.
    /// </summary>
    private readonly double _cx, _cy, _r0, _w, _r;
    private readonly Color _card;

    /// <summary>
    /// Static, so one unattached text block and one width cache serve every chart; the cache key is
    /// text, font size and weight value.
    /// </summary>
    private static readonly TextBlock Ruler = new();
    private static readonly Dictionary<(string, double, ushort), double> Widths = [];

    /// <summary>
    /// A0 and A1 are radians, clockwise on screen from the top, within [-π/2, 3π/2]. Path holds the
    /// names from the chart root down to the node.
    /// </summary>
    private sealed record Arc(string[] Path, StorageNode Node, int Depth, double A0, double A1, Color Color);

    public Sunburst(StorageNode root, Func<string, int, Color> tint, bool canGoUp, SunburstHover hover,
        Action<string[]> zoom, Action up, double size = 360)
    {
        _root = root;
        _canGoUp = canGoUp;
        _hover = hover;
        Width = size;
        Height = size;
        // A transparent brush, unlike no background, makes the whole square take pointer input, so
        // hover and taps register in the gaps between wedges too.
        Background = new SolidColorBrush(WinUIColors.Transparent);
        _card = Mac.C("MacCard");
        _cx = _cy = size / 2;
        _r = _cx - 2;
        _r0 = _r * 0.30;
        _w = (_r - _r0) / Rings;
        // Starts at the top (-π/2) and spans a full turn. The gray base is never used, because
        // depth 1 always takes its colour from tint.
        Walk(root, [], 1, -Math.PI / 2, Math.PI * 2, WinUIColors.Gray, 0, tint,
            new Dictionary<(int, int, bool, StorageKind), Color>());

        // Base geometry, overlay, then labels drawn last so nothing covers them.
        Canvas layer1 = new() { IsHitTestVisible = false };
        Draw(layer1);
        Children.Add(layer1);
        // The overlay sits between wedges and labels, so the hover tint dims wedges while names
        // stay readable.
        Children.Add(_overlay);
        Canvas layer2 = new() { IsHitTestVisible = false };
        Names(layer2);
        Children.Add(layer2);

        // Every move sends the hit path, or null outside the chart, to the hover object; the
        // redraw happens in Highlight through its Changed event.
        PointerMoved += (_, e) => _hover.Set(Hit(e.GetCurrentPoint(this).Position));
        PointerExited += (_, _) => _hover.Set(null);
        Tapped += (_, e) =>
        {
            var p = Hit(e.GetPosition(this));
            if (p is null)
            {
                return;
            }

            // An empty path means the centre chip was tapped; it goes up only when this chart can.
            if (p.Length == 0)
            {
                if (_canGoUp)
                {
                    up();
                }

                return;
            }

            // Only folders with children zoom; leaves do nothing.
            var node = _root.Find(p);
            if (node is { Children.Count: > 0 })
            {
                zoom(p);
            }
        };
        _hover.Changed += Highlight;
        // Without this the hover hub stays subscribed to a chart that is no
        // longer shown.
        Unloaded += (_, _) => _hover.Changed -= Highlight;
        Loaded += (_, _) =>
        {
            // Removing before adding keeps exactly one subscription, whether the constructor's
            // handler is still attached or an earlier unload removed it.
            _hover.Changed -= Highlight;
            _hover.Changed += Highlight;
        };
        AutomationProperties.SetName(this, $"Storage chart of {root.Name}: " + Words.Gb(root.Bytes));
    }

    /// <summary>
    /// Lays the children of n side by side across [a0, a0 + span], each with a share proportional
    /// to its bytes. For example, a 1 GB child of a 4 GB folder spanning π gets π/4. b carries the
    /// top-level colour down the branch, and top carries the top-level ancestor's index.
    /// </summary>
    private void Walk(StorageNode n, string[] path, int depth, double a0, double span, Color b, int top,
        Func<string, int, Color> tint, Dictionary<(int, int, bool, StorageKind), Color> shades)
    {
        // A node with no bytes gets no child arcs, which also keeps the division below from
        // dividing by zero.
        if (n.Bytes <= 0)
        {
            return;
        }

        var a = a0;
        for (var i = 0; i < n.Children.Count; i++)
        {
            var c = n.Children[i];
            var childSpan = span * c.Bytes / n.Bytes;
            // The loop stops at the first child under 0.004 radians instead of skipping it. That
            // child and every sibling after it get no arc, leaving a blank gap at the end of the
            // range.
            if (childSpan < 0.004)
            {
                break;
            }

            // At depth 1, tint picks a colour from the name and index. Deeper rings reuse the
            // top-level colour, which Shade varies by depth, sibling position and kind.
            var baseColor = depth == 1 ? tint(c.Name, i) : b;
            var topIndex = depth == 1 ? i : top;
            // Shades are built once per chart per key, not once per arc.
            var k = (topIndex, depth, i % 2 == 1, c.Kind);
            if (!shades.TryGetValue(k, out var colour))
            {
                colour = StorageColors.Shade(baseColor, depth, i, c.Kind);
                shades[k] = colour;
            }

            var p = path.Append(c.Name).ToArray();
            _arcs.Add(new(p, c, depth, a, a + childSpan, colour));
            if (depth < Rings)
            {
                Walk(c, p, depth + 1, a, childSpan, baseColor, topIndex, tint, shades);
            }

            a += childSpan;
        }
    }

    private Point At(double radius, double angle)
        => new(_cx + radius * Math.Cos(angle), _cy + radius * Math.Sin(angle));

    private (double, double) Radii(int depth)
    {
        // Leaves 1 px at the inner edge and 0.5 px at the outer edge as gaps between rings. At
        // size 360, ring 1 runs from 54.4 to 84.05, and ring 2 starts at 85.55.
        var r1 = _r0 + _w * (depth - 1) + 1;
        return (r1, r1 + _w - 1.5);
    }

    private PathFigure Slice(Arc a)
    {
        var (r1, r2) = Radii(a.Depth);
        // An arc segment needs this flag when the span exceeds π, or it takes the shorter way
        // between the same endpoints.
        var large = a.A1 - a.A0 > Math.PI;
        PathFigure f = new()
        {
            StartPoint = At(r2, a.A0),
            IsClosed = true,
            IsFilled = true,
        };
        // The outer arc runs clockwise from A0 to A1, a line goes inward, and the inner arc
        // returns counterclockwise to close the wedge.
        f.Segments.Add(new ArcSegment
        {
            Point = At(r2, a.A1),
            Size = new(r2, r2),
            SweepDirection = SweepDirection.Clockwise,
            IsLargeArc = large,
        });
        f.Segments.Add(new LineSegment { Point = At(r1, a.A1) });
        f.Segments.Add(new ArcSegment
        {
            Point = At(r1, a.A0),
            Size = new(r1, r1),
            SweepDirection = SweepDirection.Counterclockwise,
            IsLargeArc = large,
        });
        return f;
    }

    /// <summary>
    /// A full-turn arc starts and ends at the same point, which an arc segment cannot draw, so such
    /// arcs are drawn as rings. The tolerance absorbs rounding in summed spans.
    /// </summary>
    private static bool Whole(Arc a) => a.A1 - a.A0 >= (2 * Math.PI) - 0.000001;

    private void Circle(PathGeometry g, double r)
    {
        PathFigure f = new()
        {
            StartPoint = new(_cx + r, _cy),
            IsClosed = true,
            IsFilled = true,
        };
        // Two half-circles, because one arc segment cannot return to its own start point.
        f.Segments.Add(
            new ArcSegment { Point = new(_cx - r, _cy), Size = new(r, r), SweepDirection = SweepDirection.Clockwise });
        f.Segments.Add(
            new ArcSegment { Point = new(_cx + r, _cy), Size = new(r, r), SweepDirection = SweepDirection.Clockwise });
        g.Figures.Add(f);
    }

    private void Draw(Canvas layer)
    {
        // Wedges of one colour share a geometry, so the chart holds one path
        // per colour rather than one per wedge. Full rings are drawn apart as
        // two circles with an even-odd fill.
        var divider = new SolidColorBrush(_card);
        foreach (var group in _arcs.Where(a => !Whole(a)).GroupBy(a => a.Color))
        {
            PathGeometry g = new();
            foreach (var a in group)
            {
                g.Figures.Add(Slice(a));
            }

            layer.Children.Add(new Path
            {
                Data = g,
                Fill = new SolidColorBrush(group.Key),
                Stroke = divider,
                StrokeThickness = 1,
            });
        }

        foreach (var a in _arcs.Where(Whole))
        {
            var (r1, r2) = Radii(a.Depth);
            // With even-odd fill, the inner circle cuts a hole in the outer one, leaving only the
            // ring.
            PathGeometry g = new() { FillRule = FillRule.EvenOdd };
            Circle(g, r2);
            Circle(g, r1);
            layer.Children.Add(
                new Path { Data = g, Fill = new SolidColorBrush(a.Color), Stroke = divider, StrokeThickness = 1 });
        }

        // The hole's radius is 2 px short of _r0, 3 px inside where ring 1 starts, so a gap shows
        // between them.
        var dia = _r0 * 2 - 4;
        Ellipse hole = new()
        {
            Width = dia,
            Height = dia,
            Fill = new LinearGradientBrush
            {
                StartPoint = new(0.5, 0),
                EndPoint = new(0.5, 1),
                GradientStops =
                {
                    new() { Color = StorageColors.Rgb(0.16, 0.33, 0.56), Offset = 0 },
                    new() { Color = StorageColors.Rgb(0.07, 0.17, 0.33), Offset = 1 },
                },
            },
        };

        Canvas.SetLeft(hole, _cx - (dia / 2));
        Canvas.SetTop(hole, _cy - (dia / 2));
        layer.Children.Add(hole);
    }

    private static double WidthOf(string text, double size, FontWeight weight)
    {
        var key = (text, size, weight.Weight);
        if (Widths.TryGetValue(key, out var w))
        {
            return w;
        }

        Ruler.Text = text;
        Ruler.FontSize = size;
        Ruler.FontWeight = weight;
        Ruler.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
        // Rounding up makes fitting err toward shorter text.
        w = Math.Ceiling(Ruler.DesiredSize.Width);
        // Clearing the whole cache past 20000 entries bounds its size, at the cost of measuring
        // again.
        if (Widths.Count > 20000)
        {
            Widths.Clear();
        }

        Widths[key] = w;
        return w;
    }

    // The text itself if it fits, else the longest shortened form with an
    // ellipsis that does, or null when even min characters don't.
    private static string? Fitted(string s, double width, double size, FontWeight weight, int min = 3)
    {
        if (width <= 0)
        {
            return null;
        }

        if (WidthOf(s, size, weight) <= width)
        {
            return s;
        }

        // Each step cuts about a sixth of the current length, so long names need few measurements.
        // A 30-character name tries 29, 25, 21, 18, 15, 13, 11, then every length down to min;
        // lengths between steps are never tried.
        for (var n = s.Length - 1; n >= min; n -= Math.Max(1, n / 6))
        {
            var t = s[..n] + "…";
            if (WidthOf(t, size, weight) <= width)
            {
                return t;
            }
        }

        return null;
    }

    private void Names(Canvas layer)
    {
        foreach (var a in _arcs)
        {
            // rm is the ring's middle radius, len the arc length there, and at the label centre at
            // the wedge's mid angle.
            var rm = _r0 + (_w * (a.Depth - 0.5));
            var len = rm * (a.A1 - a.A0);
            var mid = (a.A0 + a.A1) / 2;
            var at = At(rm, mid);
            // The chord inside the ring's outer edge is the room that's really
            // there; arc length alone would let a narrow sliver hold a name.
            // Inset for the shadow's blur.
            var outer = rm + (_w / 2) - 2;
            // Room(r) is the chord of the outer edge at distance rm + r/2, the outermost reach of
            // a block r tall centred on rm, capped at the arc length less 8. At size 360, a
            // quarter-turn wedge in ring 1 has len ≈ 108, but Room(24) ≈ 32, so the chord decides.
            double Room(double r) => Math.Min(len - 8, 2 * Math.Sqrt(Math.Max(0, (outer * outer) - ((rm + (r / 2)) * (rm + (r / 2))))));
            List<(string, double, FontWeight, double)> lines = [];
            var angle = 0.0;
            if (len >= 40)
            {
                // Text runs along the ring; in the lower half (sin > 0, as y points down) it is
                // turned the other way so it never reads upside down.
                angle = Math.Sin(mid) > 0 ? mid - (Math.PI / 2) : mid + (Math.PI / 2);
                var size = Words.Gb(a.Node.Bytes);
                var whole = Room(24); // two rows
                string? name;
                // The two-row form needs rings at least 30 px wide and a name with at least six
                // visible characters, and the size text must fit uncut.
                if (_w >= 30 && Fitted(a.Node.Name, whole, 11, FontWeights.SemiBold, 6) is { } wide &&
                    WidthOf(size, 9.5, FontWeights.Normal) <= whole)
                {
                    name = wide;
                    lines.Add((name, 11, FontWeights.SemiBold, 1));
                    lines.Add((size, 9.5, FontWeights.Normal, 0.85));
                }
                else if ((name = Fitted(a.Node.Name, Room(13), 11, FontWeights.SemiBold)) is not null) // one row
                {
                    lines.Add((name, 11, FontWeights.SemiBold, 1));
                }
            }

            // Radial text is the fallback when no tangential form fit or the wedge is under 40 px
            // long. It is used only if the inner edge, the wedge's narrowest part, still gives 12
            // px of arc.
            if (lines.Count == 0 && ((rm - (_w / 2)) * (a.A1 - a.A0)) >= 12)
            {
                // Too short along the ring: the name runs radially, readable side up.
                angle = Math.Cos(mid) < 0 ? mid + Math.PI : mid;
                var name = Fitted(a.Node.Name, _w - 6, 10, FontWeights.SemiBold);
                if (name is not null)
                {
                    lines.Add((name, 10, FontWeights.SemiBold, 1));
                }
            }

            if (lines.Count > 0)
            {
                layer.Children.Add(Label(lines, at, angle * 180 / Math.PI));
            }
        }

        // Centre chip: folder name above total size.
        var dia = (_r0 * 2) - 4;
        List<(string, double, FontWeight, double)> centreLines = [];
        // If even three characters and an ellipsis don't fit the hole, the name is dropped; the
        // size line is always added.
        var n = Fitted(_root.Name, dia - 14, 13, FontWeights.Bold);
        if (n is not null)
        {
            centreLines.Add((n, 13, FontWeights.Bold, 1));
        }

        centreLines.Add((Words.Gb(_root.Bytes), 11, FontWeights.Medium, 0.9));
        // The chip is drawn unrotated and without a shadow, 2 px above the centre; the up icon,
        // when shown, sits below it at _cy + 16.
        layer.Children.Add(Label(centreLines, new Point(_cx, _cy - 2), 0, false));

        if (_canGoUp)
        {
            var up = Mac.Icon("\uE74A", 9, new SolidColorBrush(Windows.UI.Color.FromArgb(178, 255, 255, 255)));
            up.Width = 20;
            up.Height = 12;
            Canvas.SetLeft(up, _cx - 10);
            Canvas.SetTop(up, _cy + 16);
            layer.Children.Add(up);
        }
    }

    // A block of centred lines, rotated by degrees about its middle and
    // centred on the given point.
    private static FrameworkElement Label(List<(string, double, FontWeight, double)> lines, Point at, double degrees,
        bool shadow = true)
    {
        // The negative spacing pulls rows 1 px closer together. Each line's alpha is its shade
        // times 255, so 0.85 gives 217.
        StackPanel block = new() { Spacing = -1 };
        foreach (var (text, size, weight, shade) in lines)
        {
            TextBlock t = new()
            {
                Text = text,
                FontSize = size,
                FontWeight = weight,
                Foreground = new SolidColorBrush(
                    Windows.UI.Color.FromArgb((byte)Math.Round(shade * 255), 255, 255, 255)),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                LineHeight = size + 3,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            };
            block.Children.Add(shadow ? Shadowed(t) : t);
        }

        // Centred on the point by its measured size.
        block.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var wide = block.DesiredSize.Width;
        var tall = block.DesiredSize.Height;
        block.RenderTransformOrigin = new Point(0.5, 0.5);
        block.RenderTransform = new RotateTransform { Angle = degrees };
        Canvas.SetLeft(block, at.X - (wide / 2));
        Canvas.SetTop(block, at.Y - (tall / 2));
        return block;
    }

    // Composition drop shadow from the text's alpha mask, drawn on a canvas
    // behind the text so it rotates with it.
    private static FrameworkElement Shadowed(TextBlock text)
    {
        Grid wrap = new() { HorizontalAlignment = HorizontalAlignment.Center };
        Canvas behind = new();
        wrap.Children.Add(behind);
        wrap.Children.Add(text);
        // The mask and sprite are rebuilt on every size change, so the shadow matches the text's
        // current extent. The sprite hangs on the canvas, which the Grid stacks under the text.
        text.SizeChanged += (_, _) =>
        {
            // No mask can be built before the text has a width.
            if (text.ActualWidth <= 0)
            {
                return;
            }

            var compositor = ElementCompositionPreview.GetElementVisual(text).Compositor;
            DropShadow shadow = compositor.CreateDropShadow();
            shadow.BlurRadius = 3;
            shadow.Opacity = 0.55f;
            shadow.Color = WinUIColors.Black;
            shadow.Mask = text.GetAlphaMask();
            SpriteVisual sprite = compositor.CreateSpriteVisual();
            sprite.Size = new((float)text.ActualWidth, (float)text.ActualHeight);
            sprite.Shadow = shadow;
            ElementCompositionPreview.SetElementChildVisual(behind, sprite);
        };
        return wrap;
    }

    // A slice (path) or [] for the centre chip; null outside the chart or
    // where no arc is drawn.
    private string[]? Hit(Point p)
    {
        // The distance from the centre picks the ring, and the angle picks the wedge within it.
        var dx = p.X - _cx;
        var dy = p.Y - _cy;
        var r = Math.Sqrt((dx * dx) + (dy * dy));
        if (r < _r0)
        {
            return [];
        }

        if (r > _r)
        {
            return null;
        }

        // Ring 1 spans _r0 up to _r0 + _w. A point exactly on the outer edge gives depth 5, which
        // no arc has, so the result is null.
        var depth = (int)((r - _r0) / _w) + 1;
        var a = Math.Atan2(dy, dx);
        // Atan2 returns (-π, π], while arcs run from -π/2 to 3π/2, so angles left of the top move
        // up a turn: -3π/4 becomes 5π/4.
        if (a < -Math.PI / 2)
        {
            a += Math.PI * 2;
        }

        // Where no arc covers the point, such as beyond a leaf in deeper rings, the result is
        // null.
        var hit = _arcs.FirstOrDefault(x => x.Depth == depth && a >= x.A0 && a < x.A1);
        return hit?.Path;
    }

    private void Highlight()
    {
        // The overlay is rebuilt from scratch on every change, so a null path just leaves it
        // empty.
        _overlay.Children.Clear();
        var p = _hover.Path;
        if (p is null)
        {
            return;
        }

        if (p.Length == 0)
        {
            // The hole gets a faint card-coloured tint (alpha 51, 20%) only when going up is
            // possible.
            if (_canGoUp)
            {
                var dia = _r0 * 2 - 4;
                Ellipse up = new()
                {
                    Width = dia,
                    Height = dia,
                    Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(51, _card.R, _card.G, _card.B)),
                };
                Canvas.SetLeft(up, _cx - dia / 2);
                Canvas.SetTop(up, _cy - dia / 2);
                _overlay.Children.Add(up);
            }

            return;
        }

        // A hover path that matches none of this chart's arcs leaves hit null, and the whole chart
        // is then dimmed.
        var hit = _arcs.FirstOrDefault(a => SunburstHover.Same(a.Path, p));

        // One even-odd path tints everything but the hovered arc: the rings
        // inside it and the rest of its own ring and those outside.
        var glassInner = _r0 - 0.5;
        var glassOuter = _r + 1;
        PathGeometry glass = new() { FillRule = FillRule.EvenOdd };
        if (hit is null)
        {
            Circle(glass, glassOuter);
            Circle(glass, glassInner);
        }
        else
        {
            // This is the hovered ring's inner edge; the annulus from just inside the hole out to
            // it dims every ring nearer the centre.
            var inner = _r0 + (_w * (hit.Depth - 1)) + 0.25;
            if (hit.Depth > 1)
            {
                Circle(glass, inner);
                Circle(glass, glassInner);
            }

            if (!Whole(hit))
            {
                // The wedge runs from the arc's end clockwise to its start plus a full turn,
                // between inner and the outer edge. It dims the rest of its ring and all outer
                // rings outside its angle, while descendants within the angle stay undimmed. For
                // example, an arc from 0 to π/2 leaves a sweep of 3π/2, which sets IsLargeArc.
                var o = hit.A0 + (Math.PI * 2);
                var sweep = o - hit.A1;

                PathFigure wedge = new()
                {
                    StartPoint = At(glassOuter, hit.A1),
                    IsClosed = true,
                    IsFilled = true,
                };
                wedge.Segments.Add(new ArcSegment
                {
                    Point = At(glassOuter, o),
                    Size = new(glassOuter, glassOuter),
                    SweepDirection = SweepDirection.Clockwise,
                    IsLargeArc = sweep > Math.PI,
                });
                wedge.Segments.Add(new LineSegment { Point = At(inner, o) });
                wedge.Segments.Add(new ArcSegment
                {
                    Point = At(inner, hit.A1),
                    Size = new(inner, inner),
                    SweepDirection = SweepDirection.Counterclockwise,
                    IsLargeArc = sweep > Math.PI,
                });
                glass.Figures.Add(wedge);
            }
        }

        // Alpha 115 is about 45% of the card colour.
        _overlay.Children.Add(
            new Path { Data = glass, Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(115, _card.R, _card.G, _card.B)) });

        // A white outline around the hovered arc, drawn over the tint.
        if (hit is not null)
        {
            Geometry ring;
            // The outline reuses the drawn arc's own geometry, a ring or a slice, so its 2 px
            // stroke traces the hovered arc's edges.
            if (Whole(hit))
            {
                var (r1h, r2h) = Radii(hit.Depth);
                PathGeometry top = new() { FillRule = FillRule.EvenOdd };
                Circle(top, r2h);
                Circle(top, r1h);
                ring = top;
            }
            else
            {
                PathGeometry top = new();
                top.Figures.Add(Slice(hit));
                ring = top;
            }

            _overlay.Children.Add(
                new Path { Data = ring, Stroke = new SolidColorBrush(WinUIColors.White), StrokeThickness = 2 });
        }
    }
}
