/*
 * RunChart draws one bar per run that started in the trailing 24 hours onto a canvas, and its
 * caption describes the bar under the pointer. Update stores the runs and calls Draw, which
 * rebuilds the canvas only when a short signature of the data, width and time has changed. A
 * resize always forces a redraw. Draw also refills _bars with each run's bar centre, which PointAt
 * searches on every pointer move. SpillDash is a set of static helpers for daily storage charts:
 * dates, per-day values, drive series and file-kind colours.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using NasSync.Core;
using NasSync.Core.Sync;
using NasSync.Core.Status;

namespace NasSync.App.Pages;

/// <summary>How much each run of one pair sent over the last 24 hours. Each run is a bar: green when block updates saved bytes, red when the run failed, blue otherwise. Hovering a bar describes that run in the caption.</summary>
internal sealed class RunChart : UserControl
{
    const string Caption = "Sent per run · last 24 hours";
    /// <summary>
    /// Plot is the plot height in pixels, and the rest are margins around it; tick labels get Left
    /// - 8 pixels of width, right-aligned.
    /// </summary>
    const double Plot = 64, Left = 58, Right = 4, Top = 6, Bottom = 20;

    // Below this width the caption and legend stop sharing a line.
    const double CaptionRoom = 380;

    /// <summary>
    /// Index into _bars of the highlighted bar, or -1 for none; Draw resets it because it rebuilds
    /// _bars.
    /// </summary>
    int _hover = -1;
    readonly TextBlock _caption = new()
    {
        Text = Caption,
        TextTrimming = TextTrimming.CharacterEllipsis,
        TextWrapping = TextWrapping.NoWrap
    };

    readonly StackPanel _legend = new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 10,
        Visibility = Visibility.Collapsed
    };
    readonly ChartArea _host = new() { Height = 90, Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
    readonly Canvas _canvas = new();
    readonly TextBlock _empty = new() { Text = "The chart fills in as this pair syncs", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    readonly Rectangle _band = new() { RadiusX = 2, RadiusY = 2, Visibility = Visibility.Collapsed };
    /// <summary>
    /// Bar centres in the same start-time order as the filtered runs, so an index from PointAt maps
    /// straight to its run.
    /// </summary>
    readonly List<(double X, RunRecord Run)> _bars = [];
    IReadOnlyList<RunRecord> _runs = [];
    /// <summary>
    /// Signature of the last draw; a non-forced Draw that produces the same string does nothing.
    /// </summary>
    string _drawn = "";

    public RunChart()
    {
        var stack = new StackPanel { Spacing = 6 };

        _caption.Style = Ui.StyleOf("SecondaryCaptionText");
        AutomationProperties.SetAutomationId(_caption, "PairChartHover");

        var head = new Grid { ColumnSpacing = 10 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        head.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        head.Children.Add(_caption);
        _legend.Children.Add(Key("block updates", "MacGreen"));
        _legend.Children.Add(Key("whole files", "MacBlue"));
        AutomationProperties.SetAutomationId(_legend, "PairChartLegend");
        Grid.SetColumn(_legend, 1);
        head.Children.Add(_legend);

        // Below CaptionRoom the two don't fit side by side.
        head.SizeChanged += (_, e) =>
        {
            // At a width of 300, for example, the legend moves to row 1 and spans both columns
            // under the caption.
            var narrow = e.NewSize.Width < CaptionRoom;
            Grid.SetRow(_legend, narrow ? 1 : 0);
            Grid.SetColumn(_legend, narrow ? 0 : 1);
            Grid.SetColumnSpan(_legend, narrow ? 2 : 1);
            head.RowSpacing = narrow ? 3 : 0;
        };
        stack.Children.Add(head);

        _empty.Style = Ui.StyleOf("SecondaryCaptionText");
        _empty.Foreground = Mac.B("MacTertiaryText");
        _band.Style = Ui.StyleOf("ChartHoverBand");
        _host.Children.Add(_canvas);
        _host.Children.Add(_empty);
        AutomationProperties.SetAutomationId(_host, "PairChart");
        AutomationProperties.SetName(_host, Caption);

        // Forced, so a resize redraws even when the truncated width in the signature is unchanged.
        _host.SizeChanged += (_, _) => Draw(force: true);
        _host.PointerMoved += (_, e) => PointAt(e.GetCurrentPoint(_host).Position.X);
        // Null clears the highlight and restores the plain caption.
        _host.PointerExited += (_, _) => PointAt(null);

        stack.Children.Add(_host);
        Content = stack;
    }

    /// <summary>One legend entry: a colour swatch and its words.</summary>
    static StackPanel Key(string words, string color)
    {
        var ink = Mac.ForText(Mac.C(color));
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        row.Children.Add(new Rectangle { Fill = ink, Width = 8, Height = 8, RadiusX = 1.5, RadiusY = 1.5, VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(new TextBlock { Text = words, Style = Ui.StyleOf("MacCaption"), FontSize = 10.5, LineHeight = 12.5, Foreground = ink, VerticalAlignment = VerticalAlignment.Center });
        return row;
    }

    /// <summary>
    /// Not forced: repeated identical updates within one ten-minute bucket leave the canvas as it
    /// is.
    /// </summary>
    public void Update(IReadOnlyList<RunRecord> runs) { _runs = runs; Draw(force: false); }

    void Draw(bool force)
    {
        var width = _host.ActualWidth;
        var end = DateTime.UtcNow;
        // Ten-minute buckets, so the 24-hour window slides without redrawing on every update.
        var drawn = $"{_runs.Count}|{(_runs.Count == 0 ? "" : _runs[0].Line() + " " + _runs[^1].Line())}|{(int)width}|{(long)(end - DateTime.UnixEpoch).TotalMinutes / 10}";
        if (!force && drawn == _drawn) return;
        _drawn = drawn;

        _canvas.Children.Clear();
        _bars.Clear();
        _hover = -1;
        _band.Visibility = Visibility.Collapsed;
        _caption.Text = Caption;

        var start = end.AddHours(-24);
        // Sorting by start time keeps bars and _bars in time order.
        var runs = _runs.Where(r => r.StartUtc >= start).OrderBy(r => r.StartUtc).ToList();
        _empty.Visibility = runs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The legend appears only when some run sent less than its full size through block
        // updates.
        _legend.Visibility = runs.Any(r => r.FullBytes > r.Bytes) ? Visibility.Visible : Visibility.Collapsed;
        // With no runs the host shrinks to the bare plot height and shows only the empty message.
        _host.Height = runs.Count == 0 ? Plot : 90;
        // An exit code of 2 or more counts as failed; the caption treats 1 as a partial run.
        var failed = runs.Count(r => r.Exit >= 2);
        // Read aloud: how many runs, how much they sent, how many failed.
        AutomationProperties.SetHelpText(_host, runs.Count == 0 ? _empty.Text : StatusRules.Count(runs.Count, "run") + ", " + Words.Size(runs.Sum(r => r.Bytes)) + " sent in all" + (failed > 0 ? ", " + failed + " failed" : ""));
        // Below 120 px nothing is drawn, but the help text above is still set.
        if (runs.Count == 0 || width < 120) return;

        var pw = width - Left - Right;
        // The floor of 1 keeps the axis top above zero when every run sent nothing.
        var max = Math.Max(1, runs.Max(r => r.Bytes));
        var (unit, factor) = PerfText.AxisUnit("bytes", max);
        var (top, step) = ChartScale.Nice(max * factor, 2);

        _canvas.Children.Add(_band);
        // The step/1000 slack keeps the top gridline when repeated addition overshoots slightly;
        // for example, 0.1 added three times gives 0.30000000000000004.
        for (var v = 0.0; v <= top + step / 1000; v += step)
        {
            // The value is rounded and then offset by 0.5 so the 1 px line sits on a pixel centre.
            // v = 0 gives 70.5, and v = top gives 6.5.
            var y = Math.Round(Top + Plot * (1 - v / top)) + 0.5;
            var line = new Line { X1 = Left, X2 = Left + pw, Y1 = y, Y2 = y, StrokeThickness = 1, Style = Ui.StyleOf("ChartGridLine") };
            // Only the zero baseline is solid.
            if (v > 0) line.StrokeDashArray = [2, 3];
            _canvas.Children.Add(line);
            var tick = new TextBlock { Text = PerfText.Axis(v, unit), Width = Left - 8, TextAlignment = TextAlignment.Right, Style = Ui.StyleOf("SecondaryCaptionText"), TextWrapping = TextWrapping.NoWrap };
            Canvas.SetTop(tick, y - 9);
            _canvas.Children.Add(tick);
        }

        // X maps time across the plot width, so 12 hours after start lands at Left + pw/2. Y
        // converts bytes into the axis unit with factor before scaling.
        double X(DateTime t) => Left + pw * (t - start).TotalHours / 24;
        double Y(double v) => Top + Plot * (1 - v * factor / top);
        AxisWords.Put(_canvas,
            [.. PerfRanges.Ticks(start, end).Select(t => (AxisWords.Label(FileSyncPage.HourLabel(t.ToLocalTime())), Math.Round(X(t)) + 0.5, AxisWords.By.Center))], 38, width, top: 74);

        var blue = Ui.Brush(Mac.C("MacBlue"));
        var red = Ui.Brush(Mac.C("MacRed"));
        var green = Ui.Brush(Mac.C("MacGreen"));
        var ink = new ChartInk();
        // Bars are painted from a thinned list keyed by outcome, while _bars below keeps every run
        // for hovering.
        foreach (var r in PerfRanges.Thinned(runs, 24, r => r.Bytes, r => r.Exit >= 2 ? "failed" : r.FullBytes > r.Bytes ? "blocks" : ""))
        {
            // The cap keeps at least a 2 px bar: Y(0) is 70, so min(70, 68) gives a bar 2 px tall.
            var h = Math.Min(Y(r.Bytes), Top + Plot - 2);
            // The clamp keeps the 3 px bar inside the plot. A failure colours the bar red even
            // when block updates saved bytes.
            ink.Pill(Math.Clamp(X(r.StartUtc), Left, Left + pw - 3), h, 3, Top + Plot - h, r.Exit >= 2 ? red : r.FullBytes > r.Bytes ? green : blue, 1.5);
        }
        // Adding 1.5 gives the centre of the 3 px bar.
        _bars.AddRange(runs.Select(r => (X: Math.Clamp(X(r.StartUtc), Left, Left + pw - 3) + 1.5, Run: r)));
        ink.DrawInto(_canvas);
    }

    /// <summary>Picks the bar nearest the pointer, within 8 px, and describes its run in the caption.</summary>
    void PointAt(double? x)
    {
        var pick = -1;
        if (x is { } at)
        {
            var best = double.MaxValue;
            for (var i = 0; i < _bars.Count; i++)
            {
                var d = Math.Abs(_bars[i].X - at);
                // Only bars within 8 px qualify; with the strict comparison, a tie keeps the
                // earlier bar.
                if (d < best && d < 8) { best = d; pick = i; }
            }
        }
        // A repeated pick does nothing, so moving over the same bar doesn't rebuild the caption.
        if (pick == _hover) return;
        _hover = pick;

        if (pick < 0) { _band.Visibility = Visibility.Collapsed; _caption.Text = Caption; return; }

        var (barX, run) = _bars[pick];
        // The band is 9 px wide, centred on the bar, and reaches 2 px above and below the plot.
        _band.Width = 9; _band.Height = Plot + 4;
        Canvas.SetLeft(_band, barX - 4.5); Canvas.SetTop(_band, Top - 2);
        _band.Visibility = Visibility.Visible;

        // Short time pattern in local time and the current culture.
        var when = run.StartUtc.ToLocalTime().ToString("t", System.Globalization.CultureInfo.CurrentCulture);
        // "nothing had changed" beats a run of zeros.
        var changes = run.Files == 0 && run.Deletes == 0
            ? "nothing had changed"
            : StatusRules.Count(run.Files, "file") + ", " + Words.Size(run.Bytes) + " sent"
              + (run.Deletes > 0 ? ", " + run.Deletes.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " deleted" : "")
              + (run.FullBytes > run.Bytes ? " (" + Words.Size(run.FullBytes - run.Bytes) + " not sent thanks to block updates)" : "");
        // Says what went wrong in words, not only in colour.
        _caption.Text = when + " · " + changes + " · took " + Words.Seconds(run.Seconds) + (run.Exit >= 2 ? " · failed" : run.Exit == 1 ? " · some files skipped" : "");
    }
}

/// <summary>What the spill charts say about themselves: a date, numbers with words, a drive's colour.</summary>
internal static class SpillDash
{
    /// <summary>Divide glyph from the icon font, shown between values.</summary>
    public const string Divide = "\uE94A";

    /// <summary>
    /// Today's date in local time.
    /// </summary>
    public static DateOnly Today => DateOnly.FromDateTime(DateTime.Now);
    /// <summary>Local midnight of the day, in UTC.</summary>
    public static DateTime Utc(DateOnly day) => day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Local).ToUniversalTime();
    /// <summary>
    /// Abbreviated weekday, month and day, formatted for the current culture.
    /// </summary>
    public static string When(DateOnly day) => day.ToString("ddd, MMM d", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// For each drive, the last n days' stats are read; days where pick gives zero or less are
    /// dropped, and each remaining day becomes a value at its local midnight in UTC, tagged with
    /// the pair's Id.
    /// </summary>
    public static List<NasSync.Core.Status.HourValue> Values(IEnumerable<NasSync.Core.Pair> drives, int n, Func<SpillDay, double> pick) =>
        [.. drives.SelectMany(p => NasSync.Core.Sync.SpillData.Last(SpillStats.Of(p.Id), n)
            .Where(d => pick(d) > 0).Select(d => new NasSync.Core.Status.HourValue(Utc(d.Day), p.Id, pick(d))))];

    public static List<NasSync.App.Pages.HourChart.Series> Series(IReadOnlyList<NasSync.Core.Pair> drives)
    {
        // Names are looked up by Id, while the colour follows the drive's position, so reordering
        // the drives changes their colours.
        var names = SpillStats.Names(drives);
        return [.. drives.Select((p, i) => new NasSync.App.Pages.HourChart.Series(p.Id, names[p.Id], SpillStats.ColorAt(i)))];
    }

    public static Windows.UI.Color KindColor(string kind)
    {
        var (r, g, b) = NasSync.Core.Storage.FileKinds.ColorOf(kind);
        // Each channel is treated as a fraction, scaled to 0–255 and rounded, with alpha always
        // opaque: 0.5 gives 127.5, which Math.Round sends to the even 128.
        return Windows.UI.Color.FromArgb(255, (byte)Math.Round(r * 255), (byte)Math.Round(g * 255), (byte)Math.Round(b * 255));
    }
}
