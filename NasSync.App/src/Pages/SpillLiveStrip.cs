/*
 * Builds the live card for a running transfer: a four-column header (status icon, step text over
 * the run of names, speed reading, small speed chart) above a thin progress bar, all tinted with
 * one colour. ShowIcon swaps the header glyph by key, ShowLine either draws the speed samples as a
 * curve or shows a pulsing line, and ShowFill sizes the bar's fill from _fraction and the bar's
 * measured width. _iconKey and _lineKey remember what was last drawn, so a tick carrying the same
 * data rebuilds nothing. The control starts collapsed.
 */
using NasSync.Core.Status;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;

namespace NasSync.App.Pages;

/// <summary>The part of the tab that changes on every tick: the step, where in the list it has got, and the
/// speed curve (or the bar, before there is enough history to chart). Kept off the file list's ItemsRepeater
/// because swapping its whole ItemTemplate replaces every realised row's container.</summary>
internal sealed class SpillLiveStrip : UserControl
{
    /// <summary>
    /// Lays out the whole card once; afterwards only the Show methods change what it displays, and
    /// the tint passed here colours the icon, curve, end dot and card wash.
    /// </summary>
    public SpillLiveStrip(Color tint)
    {
        _tint = tint;
        Visibility = Visibility.Collapsed;
        var root = new StackPanel { Spacing = 7 };

        // Four columns: icon, main, speed, chart. Glyph at 18 against the 13 text tops so the icon and the token
        // bar read as the focal point.
        var header = new Grid { ColumnSpacing = 10 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        header.Children.Add(_icon);

        // The main column stacks "Downloading N of M" over the run of names, so a long run never pushes the
        // speed reading's right edge around.
        var mid = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        // The step wraps instead of trimming so it is always read in full, while the run of names
        // below it stays on one ellipsised line and keeps the header's height steady.
        _step.TextTrimming = TextTrimming.None;
        _step.TextWrapping = TextWrapping.Wrap;
        AutomationProperties.SetAutomationId(_step, "FillSpillLiveStep");
        mid.Children.Add(_step);
        _run.TextTrimming = TextTrimming.CharacterEllipsis;
        _run.TextWrapping = TextWrapping.NoWrap;
        // Tabular digits keep each number the same width, so counts and speeds that change every
        // tick don't make the text jitter sideways.
        Typography.SetNumeralAlignment(_run, FontNumeralAlignment.Tabular);
        AutomationProperties.SetAutomationId(_run, "FillSpillLiveRun");
        mid.Children.Add(_run);
        Grid.SetColumn(mid, 1);
        header.Children.Add(mid);

        var speed = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        _speed.HorizontalAlignment = HorizontalAlignment.Right;
        Typography.SetNumeralAlignment(_speed, FontNumeralAlignment.Tabular);
        AutomationProperties.SetAutomationId(_speed, "FillSpillLiveSpeed");
        speed.Children.Add(_speed);
        _speedWhat.HorizontalAlignment = HorizontalAlignment.Right;
        Typography.SetNumeralAlignment(_speedWhat, FontNumeralAlignment.Tabular);
        Mac.Size(_speedWhat, 11);
        speed.Children.Add(_speedWhat);
        Grid.SetColumn(speed, 2);
        header.Children.Add(speed);

        // Two strokes give the line a soft sheen without blurring it: a wide translucent pass under a thin solid
        // top.
        var tintBrush = Ui.Brush(tint);
        _glow.Stroke = tintBrush;
        _stroke.Stroke = tintBrush;
        _end.Fill = tintBrush;
        // Canvas children paint in the order added, so the wide glow sits under the thin stroke
        // and the end dot lands on top of both.
        _speeds.Children.Add(_glow);
        _speeds.Children.Add(_stroke);
        _speeds.Children.Add(_end);
        _line.Children.Add(_speeds);
        // Raw view keeps the decorative chart out of what screen readers walk; the speed is
        // already read out from _speed.
        AutomationProperties.SetAccessibilityView(_line, AccessibilityView.Raw);
        Grid.SetColumn(_line, 3);
        header.Children.Add(_line);

        root.Children.Add(header);

        // A rail behind the fill, so a bar that has not moved yet still announces itself as a bar.
        _bar.Children.Add(new Border { CornerRadius = new CornerRadius(3), Background = Mac.Wash(0.08) });
        _bar.Children.Add(_fill);
        // The fill's width is in pixels worked out from the bar's ActualWidth, which is 0 until
        // layout, so it must be recomputed whenever the bar is resized.
        _bar.SizeChanged += (_, _) => ShowFill();
        root.Children.Add(_bar);

        // The same radius and tint wash as the inline wait note one card above – one header and one
        // message answer this tab, so it reads as one thing.
        Content = new Border
        {
            Child = root,
            Padding = new Thickness(10),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Background = Mac.Tint(tint, 0.07),
            BorderBrush = Mac.Tint(tint, 0.18),
        };
        AutomationProperties.SetAutomationId(this, "FillSpillLive");
    }

    /// <summary>
    /// Shows one tick of a drive's run: collapsed without a run, the last run's outcome once it
    /// ended, else the step, how far the run has got, the speed now and its curve, and the bar.
    /// dest names where the spilled files go ("NAS").
    /// </summary>
    public void Update(SpillLiveRun? run, string dest, DateTime nowUtc)
    {
        if (run is null)
        {
            Visibility = Visibility.Collapsed;
            return;
        }
        Visibility = Visibility.Visible;
        var r = run.Run;
        bool done = run.FinishedUtc.HasValue;
        // While a file downloads from the cloud, the download speed is the one that says anything.
        bool download = !done && r.Step == "download";
        ShowIcon(done ? "done" : download ? "download" : "spill");
        _step.Text = done ? SpillLiveWords.Last(run, nowUtc) : SpillLiveWords.Step(run, dest) + SpillLiveWords.Waited(run, nowUtc);
        _run.Text = SpillLiveWords.Run(run);
        _speed.Text = done ? "" : SpillLiveWords.Speed(download ? run.DownloadSpeed : run.Speed);
        _speedWhat.Text = done ? "" : download ? "from the cloud" : "to the " + dest;
        // The first sample holds no speed.
        ShowLine(run.Samples.Skip(1).Select(x => download ? x.Down : x.Nas).ToList());
        _fraction = done ? 1 : r.Need > 0 ? Math.Clamp((double)r.ToNas / r.Need, 0, 1) : 0;
        _fill.Background = done ? Mac.B("MacGreen") : Ui.Brush(_tint);
        ShowFill();
    }

    /// <summary>
    /// "done" gets a green glyph and "download" a tinted one; any other key falls back to the
    /// tinted arrow symbol.
    /// </summary>
    private void ShowIcon(string key)
    {
        if (key == _iconKey) return;       // a tick without a change leaves the vector alone, so nothing creaks
        _iconKey = key;
        _icon.Child = key switch
        {
            "done" => Mac.Symbol("\uEC61", 18, Ui.Brush(Mac.C("MacGreen"))),
            "download" => Mac.Symbol("\uE896", 18, Ui.Brush(_tint)),
            _ => Mac.Symbol("arrow.right.circle", 18, Ui.Brush(_tint)),
        };
    }

    /// <summary>
    /// Plots the samples left to right across the chart, scaled to their own peak, or shows the
    /// pulsing line when there is nothing worth plotting.
    /// </summary>
    private void ShowLine(IReadOnlyList<double> speeds)
    {
        // Guarded because Max throws on an empty list.
        var peak = speeds.Count > 0 ? speeds.Max() : 0;
        if (speeds.Count < 2 || peak <= 0.01)
        {
            // Nothing has taken long enough to chart yet, or the run is stalled – a flat line would read as a
            // programme that has stopped, so keep the pulse.
            _wave ??= Mac.ActivityLine(90, 24, _tint);
            if (!_line.Children.Contains(_wave)) _line.Children.Add(_wave);
            _wave.Visibility = Visibility.Visible;
            _speeds.Visibility = Visibility.Collapsed;
            // Clearing the key makes the next real curve redraw even if its samples match the last
            // one drawn before the pulse.
            _lineKey = "";
            return;
        }
        if (_wave != null) _wave.Visibility = Visibility.Collapsed;
        _speeds.Visibility = Visibility.Visible;

        // Samples are keyed at two decimals in the invariant culture, so a change smaller than
        // half a hundredth rounds to the same key and skips the redraw, and a comma decimal can't
        // be confused with the separator.
        var key = string.Join(",", speeds.Select(s => s.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)));
        if (key == _lineKey) return;       // a tick that has not taken a new sample leaves the curve alone
        _lineKey = key;

        const double h = 24;
        const double pad = 2.5;
        // The scale is the peak with 15% of headroom, so the curve never touches the top.
        var top = peak * 1.15;

        var points = new PointCollection();
        for (var i = 0; i < speeds.Count; i++)
        {
            // The points share the 85 units between the pads evenly; with three samples x is 2.5,
            // 45 and 87.5, and Max(1, …) keeps the divisor from being zero.
            var x = pad + (LineWidth - 2 * pad) * i / Math.Max(1, speeds.Count - 1);
            // Y grows downwards, so a bigger speed sits higher: for samples 1, 2, 4 the top is
            // 4.6, and the sample 4 gives 21.5 − 19 × 0.87 ≈ 4.98 while 1 gives about 17.37.
            var y = h - pad - (h - 2 * pad) * Math.Clamp(speeds[i] / top, 0, 1);
            points.Add(new Point(x, y));
        }
        _stroke.Points = points;
        var down = new PointCollection();
        foreach (var p in points) down.Add(p);
        _glow.Points = down;
        // The 4×4 dot is moved by half its size so its centre sits on the newest sample.
        var last = points[points.Count - 1];
        Canvas.SetLeft(_end, last.X - 2);
        Canvas.SetTop(_end, last.Y - 2);
    }

    /// <summary>
    /// With a bar 200 wide, a fraction of 0.01 would give 2, so the fill is raised to 6; a fraction
    /// of 0, or a bar not yet measured, gives no fill at all.
    /// </summary>
    private void ShowFill()
    {
        var width = _bar.ActualWidth;
        _fill.Width = width <= 0 ? 0 : Math.Max(_fraction > 0 ? 6 : 0, width * _fraction);   // a sliver of colour, not full
    }

    /// <summary>
    /// The chart's size; ShowLine's h matches LineHeight.
    /// </summary>
    private const double LineWidth = 90, LineHeight = 24;
    private readonly Color _tint;
    private readonly Border _icon = new() { Width = 20, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _step = Mac.Text("", "MacCallout", weight: FontWeights.Medium);
    private readonly TextBlock _run = Mac.Secondary("", "MacCaption");
    private readonly TextBlock _speed = Mac.Text("", "MacCallout", weight: FontWeights.SemiBold);
    private readonly TextBlock _speedWhat = Mac.Secondary("", "MacCaption");
    private readonly Grid _line = new() { Width = LineWidth, Height = LineHeight, VerticalAlignment = VerticalAlignment.Center };
    private readonly Polyline _glow = new() { StrokeThickness = 4.5, Opacity = 0.22, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
    private readonly Polyline _stroke = new() { StrokeThickness = 1.8, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
    private readonly Ellipse _end = new() { Width = 4, Height = 4 };
    private readonly Canvas _speeds = new() { Width = LineWidth, Height = LineHeight, IsHitTestVisible = false };
    private readonly Grid _bar = new() { Height = 6 };
    private readonly Border _fill = new() { CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left };
    /// <summary>
    /// Created on first need in ShowLine and then only shown or hidden.
    /// </summary>
    private FrameworkElement? _wave;
    private string _iconKey = "", _lineKey = "";
    private double _fraction;
}
