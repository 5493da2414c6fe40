/*
 * Lays out a report chart: a caption that doubles as the hover readout, a legend, and a canvas
 * that subclasses draw on. Every resize empties the canvas and resets the hover state, then runs
 * the subclass's Draw and lets the shared ChartInk add bars after it. Pointer moves reach PointAt
 * as a host-relative X, and leaving the host sends null. Axis helpers draw gridlines and labels
 * and return a function from data value to canvas Y.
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
using NasSync.Core.Bastion;
using NasSync.Core.Status;

namespace NasSync.App.Pages;

/// <summary>
/// The reports as pictures an operator would recognise: real axes, real gridlines, and where the pointer is what
/// the picture cannot say on its own. One copy of that behaviour, for the bars and the line alike.
/// </summary>
abstract class BastionChart : UserControl
{
    /// <summary>
    /// Margins in pixels around the plot; Left leaves room for the 56-wide axis labels plus an
    /// 8-pixel gap.
    /// </summary>
    protected const double Left = 64, Right = 8, Top = 6, Bottom = 20;

    private readonly string _caption;
    protected Canvas Plot { get; } = new();
    private readonly ChartInk _bars = new();
    protected Rectangle Band { get; } = new() { RadiusX = 3, RadiusY = 3, Visibility = Visibility.Collapsed };
    /// <summary>
    /// Index of the point the cursor shows, -1 for none; subclasses compare against it to skip
    /// repeated updates.
    /// </summary>
    protected int Hover { get; set; } = -1;
    private readonly TextBlock _captionText = new()
    {
        TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <param name="legend">Whatever the picture's series mean, where the eye goes to learn it.</param>
    protected BastionChart(string caption, double height, string id, string name,
                           IReadOnlyList<(string Name, Windows.UI.Color Colour)> legend)
    {
        _caption = caption;
        ChartHeight = height;
        // A transparent brush, unlike no brush, makes the whole area hit-testable, so pointer
        // events arrive over empty parts of the chart too.
        Host = new ChartArea
        {
            Height = height,
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
        };

        // What's being looked at, and beside it what the picture's colours mean.
        var root = new StackPanel { Spacing = 6 };
        var head = new Grid { ColumnSpacing = 12 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _captionText.Text = caption;
        _captionText.Style = Ui.StyleOf("MacCaptionSecondary");
        // The caption carries the hover text, so its own automation id lets it be found apart from
        // the chart.
        AutomationProperties.SetAutomationId(_captionText, id + "Hover");
        head.Children.Add(_captionText);

        var keyed = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, VerticalAlignment = VerticalAlignment.Center };
        foreach (var (legendName, c) in legend)
        {
            var one = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            one.Children.Add(new Ellipse { Width = 9, Height = 9, Fill = Ui.Brush(c), VerticalAlignment = VerticalAlignment.Center });
            one.Children.Add(new TextBlock { Text = legendName, Style = Ui.StyleOf("SecondaryCaptionText") });
            keyed.Children.Add(one);
        }
        Grid.SetColumn(keyed, 1);
        head.Children.Add(keyed);
        root.Children.Add(head);

        Band.Style = Ui.StyleOf("ChartHoverBand");
        Host.Children.Add(Plot);
        AutomationProperties.SetAutomationId(Host, id);
        AutomationProperties.SetName(Host, name);

        Host.SizeChanged += (_, e) =>
        {
            Plot.Children.Clear();
            // Positions from the old size no longer apply, so the next pointer move is treated as
            // new and the caption returns to its resting text.
            Hover = -1;
            Say(null);
            // Below 160 wide nothing is drawn and the plot stays empty.
            if (e.NewSize.Width >= 160) { Draw(e.NewSize.Width); _bars.DrawInto(Plot); }
        };
        Host.PointerMoved += (_, e) => PointAt(e.GetCurrentPoint(Host).Position.X);
        Host.PointerExited += (_, _) => PointAt(null);

        root.Children.Add(Host);
        Content = root;
    }

    protected double ChartHeight { get; }
    protected ChartArea Host { get; }

    /// <summary>What says what the cursor is over — the same words for hearing them as for seeing them.</summary>
    protected void Say(string? text) => _captionText.Text = text ?? _caption;

    /// <summary>The picture's own account of itself — what a screen reader is told where it looks, since it has no other way in.</summary>
    protected void Describe(string help) => AutomationProperties.SetHelpText(Host, help);

    protected double PlotHeight => ChartHeight - Top - Bottom;

    /// <summary>A left axis of sizes, in the unit that suits the largest of them.</summary>
    protected Func<double, double> SizeAxis(double max, double width)
    {
        // A measure naming bytes grows the unit with the values — a busy account in terabytes, not in numbers too
        // big to read — and the whole axis is held to that one unit, so one line still reads against another.
        var (_, gb) = PerfText.AxisUnit("bytes", Math.Max(max, 1));
        var (top, step) = ChartScale.Nice(Math.Max(max, 1) * gb);
        // The step/1000 slack absorbs drift from repeated floating-point addition, so the top
        // gridline is still drawn.
        for (var v = 0.0; v <= top + step / 1000; v += step)
        {
            var yy = Math.Round(Top + PlotHeight * (1 - v / top)) + .5;
            var line = new Line
            { X1 = Left, X2 = width - Right, Y1 = yy, Y2 = yy, StrokeThickness = 1, Style = Ui.StyleOf("ChartGridLine") };
            if (v > 0) line.StrokeDashArray = [2, 3];
            Plot.Children.Add(line);
            AxisLabel(Words.Gb(v / gb), yy);
        }
        // Maps bytes to canvas Y, with zero on the baseline and the scale's top at Top: with a
        // chart 200 high, PlotHeight is 174, so half the top maps to 6 + 87 = 93.
        return v => Top + PlotHeight * (1 - v * gb / top);
    }

    /// <summary>A left axis of whole numbers of files.</summary>
    protected Func<double, double> CountAxis(double max, double width)
    {
        // The step is nice *and* whole — two files half a file apart would only ever print the same number twice.
        var (top, step) = ChartScale.Nice(Math.Max(max, 2));
        // Math.Round rounds halves to even, so a step of 0.5 becomes 0 and is lifted to 1 here.
        step = Math.Max(1, Math.Round(step));
        top = Math.Max(top, step);
        for (var v = 0.0; v <= top + .001; v += step)
        {
            var yy = Math.Round(Top + PlotHeight * (1 - v / top)) + .5;
            var line = new Line
            { X1 = Left, X2 = width - Right, Y1 = yy, Y2 = yy, StrokeThickness = 1, Style = Ui.StyleOf("ChartGridLine") };
            if (v > 0) line.StrokeDashArray = [2, 3];
            Plot.Children.Add(line);
            AxisLabel(v.ToString("N0", CultureInfo.CurrentCulture), yy);
        }
        return v => Top + PlotHeight * (1 - v / top);
    }

    void AxisLabel(string text, double y)
    {
        var label = new TextBlock { Text = text, Width = Left - 8, TextAlignment = TextAlignment.Right, Style = Ui.StyleOf("SecondaryCaptionText"), TextWrapping = TextWrapping.NoWrap };
        // Raised 9 so the label sits across its gridline rather than below it; with no left set,
        // it starts at the canvas edge and right-aligns against the plot.
        Canvas.SetTop(label, y - 9);
        Plot.Children.Add(label);
    }

    /// <summary>Dates down the bottom, each to the point it describes.</summary>
    protected void DateLabels(IEnumerable<(string Text, double X)> dates, double width) =>
        AxisWords.Put(Plot, dates.Select(d => (AxisWords.Label(d.Text), d.X, AxisWords.By.Center)).ToList(), Left - 10, width, Top + PlotHeight + 3);

    /// <summary>The chart's shapes are the app's shapes — so they draw through it, and one limit of detail holds both.</summary>
    protected void Bar(double x, double y, double width, double height, Microsoft.UI.Xaml.Media.Brush fill, bool rounded = true) =>
        _bars.Bar(x, y, width, Math.Max(1, height), fill, rounded ? 3 : 0);

    /// <summary>
    /// Covers the hovered range, at least 2 wide, and overhangs the plot by 2 pixels above and
    /// below.
    /// </summary>
    protected void ShowBand(double x0, double x1)
    {
        Band.Width = Math.Max(2, x1 - x0);
        Band.Height = PlotHeight + 4;
        Canvas.SetLeft(Band, x0); Canvas.SetTop(Band, Top - 2);
        Band.Visibility = Visibility.Visible;
    }

    /// <summary>A day, the way the native report writes a date — in the time the person keeps.</summary>
    protected static string Day(DateTime utc) =>
        utc.ToLocalTime().ToString("MMM d", CultureInfo.CurrentCulture);

    /// <summary>
    /// Called only after Plot has been emptied and only when the host is at least 160 wide, so
    /// every shape must be added again.
    /// </summary>
    protected abstract void Draw(double width);
    /// <summary>
    /// x is measured from the host's left edge, or null once the pointer has left.
    /// </summary>
    protected abstract void PointAt(double? x);
}
