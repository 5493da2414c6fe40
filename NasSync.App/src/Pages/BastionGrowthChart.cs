/*
 * Draws stored size against time as a shaded line, and follows the pointer to the nearest sample.
 * Draw runs after the base chart empties the canvas on each resize. It maps every point to the
 * screen and keeps the result in _at, at the same index as in _points. PointAt searches only those
 * cached positions, so it depends on a Draw at the current size. The crosshair and dot are reused
 * shapes that go back in on every draw and show only while a point is hovered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using NasSync.Core;
using NasSync.Core.Bastion;
using NasSync.Core.Status;
using Windows.Foundation;
using Windows.UI;

namespace NasSync.App.Pages;

/// <summary>
/// How much the account has held over time, from points the app already keeps. The axes are labelled and
/// gridlined the way a native chart's are, and where your cursor is says in words what the picture can't name.
/// </summary>
sealed partial class BastionGrowthChart : BastionChart
{
    /// <summary>
    /// Must hold at least one point, since Draw reads the first and last without checking.
    /// </summary>
    readonly List<BastionPoint> _points;
    /// <summary>
    /// Screen position of each point from the last Draw, matching _points index for index.
    /// </summary>
    readonly List<(double X, double Y)> _at = [];
    readonly Line _cross;
    readonly Ellipse _dot;

    /// <summary>The points in time order, with the crosshair and dot made once for every draw.</summary>
    public BastionGrowthChart(IReadOnlyList<BastionPoint> points)
        : base("Held over time", 140, "BastionGrowthChart", "Size held over time",
            new ValueArray<(string Name, Windows.UI.Color Colour)>(("Size held", Mac.C("MacTeal"))))
    {
        _points = points.OrderBy(p => p.At).ToList();
        _cross = new Line { StrokeThickness = 1, Style = Ui.StyleOf("ChartHoverLine") };
        _dot = new Ellipse { Width = 9, Height = 9, Fill = Mac.B("MacTeal"), Stroke = Mac.B("MacWindow"), StrokeThickness = 2 };
        Describe($"From {Words.Gb(_points[0].Bytes)} on {Day(_points[0].At)} to {Words.Gb(_points[^1].Bytes)} on {Day(_points[^1].At)}");
    }

    /// <summary>Draws the line, the shading under it and both axes to the width given.</summary>
    protected override void Draw(double w)
    {
        _at.Clear();
        var from = _points[0].At;
        // At least one second, so a single point or identical timestamps don't divide by zero;
        // such a series plots at the left edge.
        var span = Math.Max(1d, (_points[^1].At - from).TotalSeconds);
        var pw = w - Left - Right;
        double X(DateTime t) => Left + pw * (t - from).TotalSeconds / span;

        // Up the side — by how much: the peak, on the same axis the line is drawn on.
        var y = SizeAxis(_points.Max(p => p.Bytes), w);
        var teal = Mac.C("MacTeal");

        // Under the line.
        var area = new PathFigure { StartPoint = new Point(X(_points[0].At), y(0)), IsClosed = true };
        var outline = new PathFigure { StartPoint = new Point(X(_points[0].At), y(_points[0].Bytes)) };
        foreach (var p in _points)
        {
            var pt = new Point(X(p.At), y(p.Bytes));
            area.Segments.Add(new LineSegment { Point = pt });
            outline.Segments.Add(new LineSegment { Point = pt });
            _at.Add((pt.X, pt.Y));
        }
        area.Segments.Add(new LineSegment { Point = new Point(X(_points[^1].At), y(0)) });
        var fill = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        // A vertical fade of the line's own colour, from alpha 0x59 at the top of the shape to
        // 0x08 at its bottom.
        fill.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(0x59, teal.R, teal.G, teal.B), Offset = 0 });
        fill.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(0x08, teal.R, teal.G, teal.B), Offset = 1 });
        Plot.Children.Add(new Microsoft.UI.Xaml.Shapes.Path { Data = new PathGeometry { Figures = { area } }, Fill = fill });
        Plot.Children.Add(new Microsoft.UI.Xaml.Shapes.Path
        {
            Data = new PathGeometry { Figures = { outline } }, Stroke = Ui.Brush(teal),
            StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round,
        });

        // Along the bottom — when. The first day, the last, and the middle once it can be said without crowding.
        var dates = new List<(string, double)> { (Day(_points[0].At), X(_points[0].At)) };
        // At a width of 600 the plot is 528 wide, so a run of ten days gets a middle label; a run
        // under two days or a narrow chart keeps only its ends.
        if (pw > 320 && (_points[^1].At - from).TotalDays >= 2)
        {
            var mid = from.AddSeconds(span / 2);
            dates.Add((Day(mid), X(mid)));
        }
        // Compared in local time, so a run within one local day gets one label rather than the
        // same day twice.
        if (_points[^1].At.ToLocalTime().Date != from.ToLocalTime().Date) dates.Add((Day(_points[^1].At), X(_points[^1].At)));
        DateLabels(dates, w);

        // The cursor lives here, above everything drawn, and when the pointer has no point to speak of it's hidden.
        Plot.Children.Add(_cross);
        Plot.Children.Add(_dot);
        _cross.Visibility = _dot.Visibility = Visibility.Collapsed;
    }

    /// <summary>Follows the nearest point to where the pointer is, and says what happened there.</summary>
    protected override void PointAt(double? x)
    {
        var nearest = -1;
        if (x is { } pointer && _at.Count > 0)
        {
            var best = double.MaxValue;
            for (var i = 0; i < _at.Count; i++)
            {
                // Only horizontal distance counts, and the strict comparison keeps the earlier
                // point on a tie.
                var d = Math.Abs(_at[i].X - pointer);
                if (d < best) { best = d; nearest = i; }
            }
        }
        // A repeat of the same point, or of no point, ends here so the caption isn't rewritten on
        // every pointer move.
        if (nearest == Hover) return;
        Hover = nearest;

        if (nearest < 0)
        {
            _cross.Visibility = _dot.Visibility = Visibility.Collapsed;
            Say(null);
            return;
        }

        var (px, py) = _at[nearest];
        // Rounded and offset half a pixel so the one-pixel line falls on a pixel centre instead of
        // blurring across two.
        _cross.X1 = _cross.X2 = Math.Round(px) + .5;
        _cross.Y1 = Top; _cross.Y2 = Top + PlotHeight;
        _cross.Visibility = Visibility.Visible;
        Canvas.SetLeft(_dot, px - 4.5); Canvas.SetTop(_dot, py - 4.5);
        _dot.Visibility = Visibility.Visible;

        var p = _points[nearest];
        var local = p.At.ToLocalTime();
        Say($"{local.ToString("MMM d", CultureInfo.CurrentCulture)} at {local.ToString("t", CultureInfo.CurrentCulture)}  ·  {Words.Gb(p.Bytes)}  ·  {StatusRules.Count(p.Files, "file")}");
    }
}
