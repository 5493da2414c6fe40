/*
 * Draws a stacked bar chart of per-hour or per-day values onto a Canvas inside a fixed-height
 * Grid, with a legend and an empty-state message over it. Update stores the values, series and
 * help text, rebuilds the legend only when the series change, and asks Draw for an unforced
 * redraw. Host size changes force a redraw. Draw computes the time window and filters the values
 * to it. It then picks a value scale in one of three modes (signed, caller-supplied marks, or
 * automatic), places gridlines and time labels, and queues the bars. _drawn and _legendShown hold
 * fingerprints that let repeated calls skip identical work.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using NasSync.Core.Status;
using System.Globalization;
using Windows.UI;

namespace NasSync.App.Pages;

/// <summary>
/// One row of stacked vector bars (each value split by color), one bar per
/// hour or per day. Redrawn only when its data, its width or the ten-minute
/// window changes, so repeated refreshes do not repaint identical graphs.
/// </summary>
internal sealed class HourChart : UserControl
{
    /// <summary>
    /// With data the plot area is ph = 130 − 17 − 19 = 94 px tall. EmptyHeight shrinks the host
    /// while only the message shows.
    /// </summary>
    private const double ChartHeight = 130, EmptyHeight = 90;
    private const double Top = 17, Bottom = 19, ValueGap = 5;
    private const double TimeIn = 3, TimeDown = 4.75;
    /// <summary>
    /// Each bar fills 69% of its slot and is centred in it, so a 20 px slot gives a 13.8 px bar
    /// with 3.1 px of space on each side.
    /// </summary>
    private const double BarShare = 0.69, Corner = 1;
    private readonly string _empty;
    private readonly bool _percent, _counts;
    private readonly int _days;
    /// <summary>
    /// Receives the largest per-bar total and returns the gridline values and labels. The last
    /// entry's value becomes the top of the scale, so the list must hold at least one mark, with
    /// the highest last.
    /// </summary>
    private readonly Func<double, List<(double Value, string Label)>>? _marks;
    /// <summary>
    /// When set, the signed scale is used even if percent, counts or marks are also given, and
    /// values below zero stack downward from the zero line.
    /// </summary>
    private readonly bool _signed;
    private readonly StackPanel _legend = new()
    {
        Orientation = Orientation.Horizontal, Spacing = 13
    };
    private readonly Grid _host = new() { Height = ChartHeight };
    private readonly Canvas _chart = new();
    private readonly TextBlock _emptyText = new()
    {
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
    };
    private IReadOnlyList<HourValue> _values = [];
    private IReadOnlyList<Series> _series = [];
    private string _help = "";
    /// <summary>
    /// Fingerprint of the last drawing; Draw compares against it to skip identical redraws.
    /// </summary>
    private string _drawn = "";
    /// <summary>
    /// Joined text of the series behind the current legend; Update compares against it, and Draw
    /// folds it into its fingerprint.
    /// </summary>
    private string _legendShown = "";

    /// One colored part of each bar.
    public sealed record Series(string Key, string Label, Color Color);

    /// <summary>
    /// id becomes the automation id of the chart host and, with "Caption" appended, of the caption.
    /// name is the host's accessible name.
    /// </summary>
    public HourChart(
        string caption, string empty, string id, string name, bool percent = false,
        bool counts = false, int days = 0,
        Func<double, List<(double Value, string Label)>>? marks = null,
        bool signed = false)
    {
        _empty = empty;
        _signed = signed;
        _counts = counts;
        _days = days;
        _percent = percent;
        _marks = marks;
        var outer = new StackPanel { Spacing = 6 };
        var label = new TextBlock
        {
            Text = caption,
            Style = Ui.StyleOf("SecondaryCaptionText"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap
        };
        AutomationProperties.SetAutomationId(label, id + "Caption");
        outer.Children.Add(label);
        // Children added later in a Grid render on top, so the legend and the empty message sit
        // over the canvas.
        _host.Children.Add(_chart);
        _legend.HorizontalAlignment = HorizontalAlignment.Right;
        _legend.VerticalAlignment = VerticalAlignment.Top;
        _host.Children.Add(_legend);
        _emptyText.Text = empty;
        _emptyText.Style = Ui.StyleOf("SecondaryCaptionText");
        _emptyText.Foreground = Mac.B("MacTertiaryText");
        _host.Children.Add(_emptyText);
        AutomationProperties.SetAutomationId(_host, id);
        AutomationProperties.SetName(_host, name);
        // Forced because bar positions and the label margin all depend on the width.
        _host.SizeChanged += (_, _) => Draw(force: true);
        outer.Children.Add(_host);
        Content = outer;
    }

    public void Update(IReadOnlyList<HourValue> values, IReadOnlyList<Series> series, string help)
    {
        _values = values;
        _series = series;
        _help = help;
        // Series is a record, so its ToString includes the key, label and colour. An unchanged
        // list gives the same string and the legend is left alone.
        var legend = string.Join(",", series);
        if (legend != _legendShown)
        {
            _legendShown = legend;
            _legend.Children.Clear();
            foreach (var s in series)
            {
                var item = new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 6
                };
                item.Children.Add(new Ellipse
                {
                    Width = 8, Height = 8, Fill = Ui.Brush(s.Color),
                    VerticalAlignment = VerticalAlignment.Center
                });
                item.Children.Add(new TextBlock
                {
                    Text = s.Label, Style = Ui.StyleOf("SecondaryCaptionText")
                });
                _legend.Children.Add(item);
            }
        }

        Draw(force: false);
    }

    private void Draw(bool force)
    {
        var w = _host.ActualWidth;
        var now = DateTime.UtcNow;
        // A 10-minute bucket in the fingerprint makes the window slide even when the data is
        // unchanged. Minutes since the epoch are divided by 10, so 12:34 and 12:39 UTC match but
        // 12:40 does not.
        var fingerprint = string.Join(
            "|", string.Join(",", _values), (int)w, _legendShown, _help,
            (long)now.Subtract(DateTime.UnixEpoch).TotalMinutes / 10);
        if (!force && fingerprint == _drawn)
        {
            return;
        }
        _drawn = fingerprint;
        _chart.Children.Clear();
        DateTime start, end;
        if (_days > 0)
        {
            // Whole local calendar days, up to and including today.
            var today = now.ToLocalTime().Date;
            end = Utc(today.AddDays(1));
            start = Utc(today.AddDays(-_days));
        }
        else
        {
            // A 25-hour window that ends one hour past PairTypeStats.HourOf(now).
            end = PairTypeStats.HourOf(now).AddHours(1);
            start = end.AddHours(-25);
        }

        // 25 in hourly mode; in day mode 192 for _days = 7 without a clock change.
        var hours = (end - start).TotalHours;
        var keys = _series.Select(s => s.Key).ToHashSet();
        // Values whose series key is not in the current series are dropped. Zeros are always
        // dropped, and negatives are dropped unless the chart is signed.
        var shown = _values.Where(v => v.HourUtc >= start && v.HourUtc < end &&
            (_signed ? v.Value != 0 : v.Value > 0) && keys.Contains(v.Series)).ToList();
        _emptyText.Visibility = shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _legend.Visibility = shown.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        _host.Height = shown.Count == 0 ? EmptyHeight : ChartHeight;
        AutomationProperties.SetHelpText(_host, shown.Count == 0 ? _empty : _help);
        // Below 120 px the canvas stays cleared; only the empty-state toggles above apply.
        if (shown.Count == 0 || w < 120)
        {
            return;
        }

        // Per-bar totals. In signed mode positive and negative values cancel here, so only the
        // keys of this map are used there.
        var hourly = shown.GroupBy(v => v.HourUtc)
            .ToDictionary(g => g.Key, g => g.Sum(v => v.Value));
        var grid = new List<(double Value, TextBlock Label)>();
        double left, pw, ph, factor, bottom = 0, top;
        double X(DateTime t) => left + pw * (t - start).TotalHours / hours;
        // Y scales a raw value by factor and maps bottom..top onto Top..Top+ph. bottom stays 0
        // except in signed mode.
        double Y(double v) => Top + ph * (1 - (v * factor - bottom) / (top - bottom));
        if (_signed)
        {
            // Positive and negative parts are summed separately per bar. With no negatives, least
            // is 0 and the floor sits at the zero line.
            var perHourPositive = shown.GroupBy(v => v.HourUtc).Select(g =>
                g.Where(v => v.Value > 0).Sum(v => v.Value)).ToList();
            var perHourNegative = shown.GroupBy(v => v.HourUtc).Select(g =>
                g.Where(v => v.Value < 0).Sum(v => v.Value)).ToList();
            var most = perHourPositive.Max();
            var least = perHourNegative.Min();
            var (axisUnit, perUnit) = PerfText.AxisUnit("bytes", Math.Max(most, -least));
            factor = perUnit;
            // A little headroom above and below the tallest bars.
            var floor = least * perUnit * 1.08;
            var ceiling = most * perUnit * 1.08;
            top = ceiling;
            bottom = floor;
            var step = ChartScale.Nice(top - bottom, 3).Step;
            // Gridlines fall on every multiple of step from the floor to the ceiling. The 1e-9 and
            // step/1000 tolerances keep rounding error from dropping the end lines.
            for (var m = Math.Ceiling(bottom / step - 1e-9); m * step <= top + step / 1000;
                 m += 1)
            {
                var value = m * step;
                grid.Add((value, Mark(Math.Abs(value) < step / 1000
                    ? "0"
                    : (value < 0 ? "−" : "+") + PerfText.Axis(Math.Abs(value), axisUnit))));
            }
        }
        else if (_marks is not null)
        {
            // Caller marks are already in display units, so factor is 1.
            var whichMarks = _marks(hourly.Values.Max());
            factor = 1;
            top = whichMarks[^1].Value;
            grid.AddRange(whichMarks.Select(m => (m.Value, Mark(m.Label))));
        }
        else
        {
            string unit;
            double perUnit;
            if (_percent || _counts)
            {
                // Counts and percentages are not scaled to a unit.
                (unit, perUnit) = ("", 1);
            }
            else
            {
                (unit, perUnit) = PerfText.AxisUnit("bytes", hourly.Values.Max());
            }

            factor = perUnit;
            var (most, step) = ChartScale.Nice(hourly.Values.Max() * factor, 2);
            top = most;
            // A count scale stays whole: "1.7 files" has no meaning.
            if (_counts && step % 1 != 0)
            {
                step = Math.Ceiling(step);
                top = Math.Ceiling(hourly.Values.Max() / step) * step;
            }

            for (double value = 0; value <= top + step / 1000; value += step)
            {
                grid.Add((value, Mark(_percent
                    ? value.ToString("0.##", CultureInfo.CurrentCulture) + "%"
                    : _counts
                        ? value.ToString("N0", CultureInfo.CurrentCulture)
                        : value == 0
                            ? "0 bytes"
                            : PerfText.Axis(value, unit))));
            }
        }

        // Mark has already measured every label, so DesiredSize is valid here. If the widest label
        // is 38.2 px, left becomes ceil(43.2) = 44.
        left = Math.Ceiling(grid.Max(l => l.Label.DesiredSize.Width) + ValueGap);
        pw = w - left;
        ph = ChartHeight - Top - Bottom;
        var axis = Mac.B("MacChartGrid");
        foreach (var (value, label) in grid)
        {
            // Grid values are already scaled, so factor is not applied. Rounding and adding 0.5
            // centres the 1 px line on a pixel row.
            var y = Math.Round(Top + ph * (1 - (value - bottom) / (top - bottom))) + 0.5;
            _chart.Children.Add(new Line
            {
                X1 = left, X2 = w, Y1 = y, Y2 = y,
                StrokeThickness = 1, Stroke = axis
            });
            Canvas.SetLeft(label, left - ValueGap - label.DesiredSize.Width);
            Canvas.SetTop(label, y - 6.5);
            _chart.Children.Add(label);
        }

        var baseY = Math.Round(Top + ph) + 0.5;
        foreach (var unix in Marks(start, end))
        {
            var local = unix.ToLocalTime();
            var stamp = new TextBlock
            {
                Text = local.ToString(_days > 0 ? "MMM d" : HourOnly, CultureInfo.CurrentCulture),
                Style = Ui.StyleOf("SecondaryCaptionText"),
                TextWrapping = TextWrapping.NoWrap
            };
            stamp.Measure(new Windows.Foundation.Size(
                double.PositiveInfinity, double.PositiveInfinity));
            // A time label that would run past the right edge, beyond a 0.5 px tolerance, is
            // skipped rather than clipped.
            if (X(unix) + TimeIn + stamp.DesiredSize.Width <= w + 0.5)
            {
                Canvas.SetLeft(stamp, X(unix) + TimeIn);
                Canvas.SetTop(stamp, baseY + TimeDown);
                _chart.Children.Add(stamp);
            }
        }

        // Width of one bar's slot: one hour of plot width, or 24 hours in day mode. With pw = 500
        // and hours = 25, the slot is 20 px.
        var slot = pw * (_days > 0 ? 24 : 1) / hours;
        var barWidth = slot * BarShare;
        var drawer = new ChartInk();
        foreach (var (hour, _) in hourly.OrderBy(h => h.Key))
        {
            var pile = X(hour) + (slot - barWidth) / 2;
            var height = 0.0;
            // Positive sums are taken in series order, so the first series sits at the bottom.
            // Pieces thinner than 0.01 px are not drawn but still raise the stack.
            var pieces = _series
                .Select(s => (s.Color,
                    shown.Where(v => v.HourUtc == hour && v.Series == s.Key)
                        .Sum(v => v.Value)))
                .Where(p => p.Item2 > 0)
                .ToList();
            for (var index = 0; index < pieces.Count; index++)
            {
                var (color, portion) = pieces[index];
                var level = Y(height + portion);
                var breath = Y(height) - level;
                // Only the topmost piece gets the rounded corner.
                if (breath > 0.01)
                {
                    drawer.Bar(pile, level, barWidth, breath, Ui.Brush(color),
                        index == pieces.Count - 1 ? Corner : 0);
                }
                height += portion;
            }

            // Below zero the pieces stack downward from the axis.
            double lowered = 0;
            foreach (var (color, portion) in _series
                         .Select(s => (s.Color,
                             shown.Where(v => v.HourUtc == hour && v.Series == s.Key)
                                 .Sum(v => v.Value)))
                         .Where(p => p.Item2 < 0))
            {
                // portion is negative, so Y(lowered + portion) lies lower on screen and breath
                // comes out positive. Below-zero pieces get no rounded corner.
                var level = Y(lowered);
                var breath = Y(lowered + portion) - level;
                if (breath > 0.01)
                {
                    drawer.Bar(pile, level, barWidth, breath, Ui.Brush(color), 0);
                }
                lowered += portion;
            }
        }

        // Every bar is queued on drawer before this single DrawInto call adds them to the canvas.
        drawer.DrawInto(_chart);
    }

    /// <summary>
    /// Cultures whose short time pattern has an AM/PM designator get "h tt" (for example "3 PM");
    /// others get the 24-hour "HH" (for example "15").
    /// </summary>
    private static string HourOnly =>
        CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Contains('t',
            StringComparison.Ordinal)
            ? "h tt"
            : "HH";

    /// <summary>
    /// Marks a local calendar time as Local so that day boundaries convert to UTC with the local
    /// offset in effect on that date.
    /// </summary>
    private static DateTime Utc(DateTime local) =>
        DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime();

    /// <summary>
    /// Day mode starts from the first local day on or after start that is the culture's first day
    /// of the week, then steps weekly while it does not pass end. Hour mode ticks every six hours,
    /// so a 25-hour window gets marks at 0, 6, 12, 18 and 24 hours.
    /// </summary>
    private IEnumerable<DateTime> Marks(DateTime start, DateTime end)
    {
        if (_days > 0)
        {
            var day = start.ToLocalTime().Date;
            while (day.DayOfWeek !=
                   CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek)
            {
                day = day.AddDays(1);
            }

            while (Utc(day) <= end)
            {
                yield return Utc(day);
                day = day.AddDays(7);
            }

            yield break;
        }

        for (var hour = start; hour < end; hour = hour.AddHours(6))
        {
            yield return hour;
        }
    }

    /// <summary>
    /// Measuring against unbounded space fills DesiredSize with the label's natural size before
    /// layout, which Draw needs to size the left margin and align labels.
    /// </summary>
    internal static TextBlock Mark(string text)
    {
        var label = new TextBlock
        {
            Text = text,
            Style = Ui.StyleOf("SecondaryCaptionText"),
            TextWrapping = TextWrapping.NoWrap
        };
        label.Measure(
            new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
        return label;
    }
}
