/*
 * Turns each drive's spill samples into a live line chart of speed to the NAS. Show rebuilds the
 * series, legend and screen-reader text, then calls Draw, which redraws only when a signature of
 * the data and width has changed. Draw lays out speed ticks, time labels and one polyline per
 * drive, and stores the plot's left edge and time range in _left, _t0 and _t1. PointAt reads those
 * fields to turn the pointer's x back into a time, so hover shows nothing until Draw has plotted
 * data. Resizing forces a redraw, and pointer moves and exits drive the crosshair and caption.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using NasSync.Core.Status;
using Windows.UI;

namespace NasSync.App.Pages;

/// <summary>Where the current spill run's speed to the NAS has been, per writer. One line each,
/// drawn in the colour the hash tiles give that drive.</summary>
/// <remarks>
/// The x axis is the local clock time of each sample, and the y axis is MB/s.
///
/// Hovering shows the time under the pointer and each drive's speed nearest to it.
/// </remarks>
internal sealed class SpillLiveChart : UserControl
{
    /// <summary>
    /// ChartHeight is the fixed height of the chart area, and Right, Top and Bottom are plot
    /// margins in pixels. The left margin is not fixed because Draw sizes it to the speed labels.
    /// </summary>
    private const double ChartHeight = 130, Right = 6, Top = 8, Bottom = 20;
    private const string Caption = "Speed to the NAS, each drive (MB/s)";

    private readonly TextBlock _caption;
    private readonly StackPanel _legend;
    private readonly ChartArea _host;
    private readonly Canvas _chart;
    private readonly Line _cross;
    private readonly TextBlock _measuring;
    /// <summary>
    /// Each point's T is seconds since the Unix epoch, read back through
    /// DateTime.UnixEpoch.AddSeconds. Speed is the sample's Nas value.
    /// </summary>
    private List<(string Label, Color Colour, List<(double T, double Speed)> Points)> _series = [];
    /// <summary>
    /// Signature of the last drawing, so a Show call with unchanged data and width skips the
    /// redraw.
    /// </summary>
    private string _drawn = "";
    /// <summary>
    /// Set by each full Draw and read by PointAt, so the hover mapping matches what is on screen.
    /// </summary>
    private double _left, _t0, _t1;

    public SpillLiveChart()
    {
        _caption = new TextBlock { Text = Caption, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap, VerticalAlignment = VerticalAlignment.Center };
        _legend = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, VerticalAlignment = VerticalAlignment.Center };
        _host = new ChartArea { Height = ChartHeight, Background = new SolidColorBrush(Colors.Transparent) };
        _chart = new Canvas();
        _cross = new Line { StrokeThickness = 1, Visibility = Visibility.Collapsed };
        _measuring = new TextBlock { Text = "Measuring speed…", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

        var panel = new StackPanel { Spacing = 6 };
        var header = new Grid { ColumnSpacing = 12 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _caption.Style = Ui.StyleOf("SecondaryCaptionText");
        AutomationProperties.SetAutomationId(_caption, "FillSpillLiveChartHover");
        header.Children.Add(_caption);
        Grid.SetColumn(_legend, 1);
        header.Children.Add(_legend);
        panel.Children.Add(header);

        _cross.Stroke = Mac.Tint(Mac.C("MacText"), 0.35);
        _host.Children.Add(_chart);
        _measuring.Style = Ui.StyleOf("SecondaryCaptionText");
        _measuring.Foreground = Mac.B("MacTertiaryText");
        _host.Children.Add(_measuring);
        AutomationProperties.SetAutomationId(_host, "FillSpillLiveChart");
        AutomationProperties.SetName(_host, Caption);
        _host.SizeChanged += (_, _) => Draw(force: true);
        _host.PointerMoved += (_, e) => PointAt(e.GetCurrentPoint(_host).Position.X);
        _host.PointerExited += (_, _) => PointAt(null);
        panel.Children.Add(_host);

        Content = panel;
    }

    public void Show(IReadOnlyList<(string Label, SpillLiveRun Run, Color Colour)> rows)
    {
        // The first sample of each run is dropped, so a drive shows no line until its run has at
        // least two samples.
        _series = [.. rows.Select(r => (r.Label, r.Colour, r.Run.Samples.Skip(1).Select(s => (s.T, s.Nas)).ToList()))];
        var any = _series.Sum(s => s.Points.Count);
        // Three points across all drives is the same threshold Draw and PointAt use, so the hint
        // stays up exactly while the chart is empty.
        _measuring.Visibility = any < 3 ? Visibility.Visible : Visibility.Collapsed;

        _legend.Children.Clear();
        // A single drive gets no legend, because the caption already names what its one line
        // shows.
        if (_series.Count > 1)
            foreach (var (label, colour, _) in _series)
            {
                var item = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                item.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = Ui.Brush(colour), VerticalAlignment = VerticalAlignment.Center });
                item.Children.Add(new TextBlock { Text = label, Style = Ui.StyleOf("SecondaryCaptionText") });
                _legend.Children.Add(item);
            }

        // Drives with no points yet are left out of the readout, and if none have points it falls
        // back to "Measuring speed".
        var readout = string.Join("; ", _series.Where(s => s.Points.Count > 0).Select(s => $"{s.Label} {SpillLiveWords.Speed(s.Points[^1].Speed)}"));
        AutomationProperties.SetHelpText(_host, readout.Length == 0 ? "Measuring speed" : "Speed to the NAS now: " + readout);
        Draw(force: false);
    }

    private void Draw(bool force)
    {
        var w = _host.ActualWidth;
        // Built from each series' label, point count and last time, plus the width. A change in
        // any of these redraws the chart.
        var signature = string.Join("|", _series.Select(s => $"{s.Label},{s.Points.Count},{(s.Points.Count > 0 ? s.Points[^1].T : 0)}")) + "|" + w;
        if (!force && signature == _drawn) return;
        _drawn = signature;

        _chart.Children.Clear();
        _cross.Visibility = Visibility.Collapsed;
        _caption.Text = Caption;
        var allPoints = _series.SelectMany(s => s.Points).ToList();
        // The chart is cleared first, so a narrow area or too few points leaves it empty, with
        // only the measuring hint.
        if (w < 160 || allPoints.Count < 3) return;

        // The peak gets 15% headroom and at least 1 MB/s. For example, a peak of 80 MB/s hands 92
        // to ChartScale.Nice, which returns the axis top and the step between ticks.
        var (axisTop, step) = ChartScale.Nice(Math.Max(1, allPoints.Max(p => p.Speed) * 1.15), 4);
        var ticks = new List<(double value, TextBlock text)>();
        // The step/1000 slack stops floating-point drift from dropping the top tick.
        for (var v = 0d; v <= axisTop + step / 1000; v += step)
        {
            var text = new TextBlock { Text = v.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture), Style = Ui.StyleOf("SecondaryCaptionText"), TextWrapping = TextWrapping.NoWrap };
            text.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
            ticks.Add((v, text));
        }
        // The widest speed label plus an 8 px gap, rounded up, becomes the left edge of the plot.
        _left = Math.Ceiling(ticks.Max(m => m.text.DesiredSize.Width) + 8);
        var pw = w - _left - Right;
        var ph = ChartHeight - Top - Bottom;

        _t0 = allPoints.Min(p => p.T);
        // The time span is at least 10 seconds, so samples that share one time still get a nonzero
        // width. For example, all points at 1000 give a range of 1000 to 1010.
        _t1 = Math.Max(_t0 + 10, allPoints.Max(p => p.T));
        double X(double t) => _left + pw * (t - _t0) / (_t1 - _t0);
        // ph is 130 − 8 − 20 = 102. Speed 0 maps to y = 110 at the plot's bottom, and axisTop maps
        // to y = 8.
        double Y(double v) => Top + ph * (1 - v / axisTop);

        foreach (var (value, text) in ticks)
        {
            // Rounding and adding half a pixel puts each 1 px guide on one pixel row, so it stays
            // sharp.
            var y = Math.Round(Y(value)) + 0.5;
            var guide = new Line { X1 = _left, X2 = _left + pw, Y1 = y, Y2 = y, StrokeThickness = 1, Style = Ui.StyleOf("ChartGridLine") };
            // The zero line stays solid as a baseline, and the guides above it are dashed.
            if (value > 0) guide.StrokeDashArray = [2, 3];
            _chart.Children.Add(guide);
            Canvas.SetLeft(text, _left - 8 - text.DesiredSize.Width);
            Canvas.SetTop(text, y - 9);
            _chart.Children.Add(text);
        }

        var axisTicks = new List<(TextBlock label, double x, AxisWords.By by)>();
        for (var i = 0; i < 4; i++)
        {
            // Four clock labels at 0, ⅓, ⅔ and all of the span. The end labels are aligned inward
            // so they stay inside the chart.
            var t = _t0 + (_t1 - _t0) * i / 3;
            var clock = DateTime.UnixEpoch.AddSeconds(t).ToLocalTime().ToString("t", System.Globalization.CultureInfo.CurrentCulture);
            axisTicks.Add((AxisWords.Label(clock), X(t), i switch { 0 => AxisWords.By.After, 3 => AxisWords.By.Before, _ => AxisWords.By.Center }));
        }
        AxisWords.Put(_chart, axisTicks, 0, w, Top + ph + 4);

        foreach (var (_, colour, points) in _series)
        {
            if (points.Count == 0) continue;
            var coords = new PointCollection();
            // Speeds are capped at axisTop, so no line can rise above the plot.
            foreach (var (t, speed) in points) coords.Add(new Windows.Foundation.Point(X(t), Y(Math.Min(speed, axisTop))));
            _chart.Children.Add(new Polyline { Points = coords, Stroke = Ui.Brush(colour), StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
            var latest = coords[^1];
            // The dot marks each drive's latest sample at the right end of its line.
            var dot = new Ellipse { Width = 8, Height = 8, Fill = Ui.Brush(colour), Stroke = Mac.B("MacCard"), StrokeThickness = 2 };
            Canvas.SetLeft(dot, latest.X - 4);
            Canvas.SetTop(dot, latest.Y - 4);
            _chart.Children.Add(dot);
        }

        _cross.Y1 = Top;
        _cross.Y2 = Top + ph;
        // Clearing the canvas removed the crosshair, so it is added back last, above every line.
        _chart.Children.Add(_cross);
    }

    private void PointAt(double? x)
    {
        // The crosshair and the hover caption also reset when the pointer is left of the plot or
        // leaves the chart.
        if (_series.Sum(s => s.Points.Count) < 3 || _t1 <= _t0 || x is null || x < _left)
        {
            _cross.Visibility = Visibility.Collapsed;
            _caption.Text = Caption;
            return;
        }
        var pw = _host.ActualWidth - _left - Right;
        // The pointer's x is clamped into the plot and mapped to a time. With _left 30 and pw 200,
        // x = 130 gives the middle of the range.
        var t = _t0 + (_t1 - _t0) * Math.Clamp((x.Value - _left) / Math.Max(1, pw), 0, 1);
        var vals = new List<string>();
        foreach (var (label, _, points) in _series.Where(s => s.Points.Count > 0))
        {
            var nearest = points.MinBy(p => Math.Abs(p.T - t));
            // A drive is listed only if it has a sample within 10 seconds of the hovered time, so
            // gaps are not filled from distant samples.
            if (Math.Abs(nearest.T - t) <= 10) vals.Add(label + " " + SpillLiveWords.Speed(nearest.Speed));
        }

        _cross.X1 = _cross.X2 = Math.Round(x.Value) + 0.5;
        _cross.Visibility = Visibility.Visible;
        var clock = DateTime.UnixEpoch.AddSeconds(t).ToLocalTime().ToString("T", System.Globalization.CultureInfo.CurrentCulture);
        // The caption says "not spilling" when no drive has a sample near the hovered time.
        _caption.Text = vals.Count == 0 ? clock + "  ·  not spilling" : clock + "  ·  " + string.Join("  ·  ", vals);
    }
}
