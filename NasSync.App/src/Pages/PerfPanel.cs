/*
 * Shows a Performance card built entirely in code: a heading row with a period menu and a fold
 * button, four summary tiles, the live run box, a metric switch with a hover readout, a Canvas
 * chart, a legend and a footnote. Update is the entry point from outside; it refreshes pair names
 * and order, reloads the run ledger, and then refreshes the tiles, the folded line, the live box
 * and the chart, in that order, because all of them read the loaded runs. The period and metric
 * controls reload or redraw on their own, and Draw rebuilds the hover targets that PointAt and
 * ShowHover read. Fold state lives in Folds and reaches the card through its Changed event.
 */
using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;
using NasSync.Core;
using NasSync.Core.Status;
using NasSync.Core.Sync;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace NasSync.App.Pages;

/// <summary>
/// The Performance section — one <c>PerfPanel</c> serves both File Sync and
/// Notes Sync. File Sync gets one lane per pair; Notes Sync has a single
/// lane. The card folds up to one line of text. Drawn on a Canvas.
/// </summary>
internal sealed class PerfPanel : UserControl
{
    /// <summary>One lane colour per pair, in the pairs' order.</summary>
    private static readonly Windows.UI.Color[] Series =
    [
        Windows.UI.Color.FromArgb(255, 0x24, 0x74, 0xEA),
        Windows.UI.Color.FromArgb(255, 0x14, 0xB8, 0xA6),
        Windows.UI.Color.FromArgb(255, 0xE8, 0x79, 0xF9),
        Windows.UI.Color.FromArgb(255, 0xCA, 0x8A, 0x04),
    ];
    /// <summary>Too many pairs to give each one a lane of its own.</summary>
    private static readonly Windows.UI.Color Others = Windows.UI.Color.FromArgb(255, 0x7C, 0x7C, 0x7C);
    /// <summary>
    /// Per-mode accent pair, chosen in the constructor; the first two tiles, the bars, the
    /// single-lane gradients and the hover pill all take their colours from these.
    /// </summary>
    private readonly Windows.UI.Color Blue;
    private readonly Windows.UI.Color Teal;
    /// <summary>
    /// True for the Notes Sync card, which has one fixed lane keyed "notes" instead of one lane per
    /// pair.
    /// </summary>
    private readonly bool _notes;
    /// <summary>
    /// Grouping key shared by every pair that gets no colour of its own; LaneColor and the legend
    /// test for it by equality.
    /// </summary>
    private const string OtherLane = "\u0000other";
    /// <summary>What the chart measures — a stat, and never more than one.</summary>
    private static readonly (string Label, string Key)[] Metrics =
    [
        ("Throughput", "throughput"),
        ("Duration", "duration"),
        ("Files", "files"),
    ];
    /// <summary>
    /// Total canvas height; the plot area inside it is ChartHeight minus Top and Bottom, which is
    /// 188 px.
    /// </summary>
    private const double ChartHeight = 220;
    /// <summary>
    /// Margins around the plot: Left leaves a gutter for the 76 px wide value labels, and Bottom
    /// leaves room for the time marks under the axis.
    /// </summary>
    private const double Left = 84, Right = 12, Top = 8, Bottom = 24;
    /// <summary>
    /// Static, so the chosen period outlives this control and is shared by every PerfPanel in the
    /// process.
    /// </summary>
    private static int _hours = 24;
    /// <summary>
    /// Also static; it holds one of the Metrics keys and decides both what Value returns and
    /// whether Draw uses bars or lines.
    /// </summary>
    private static string _metric = "throughput";
    /// <summary>
    /// Key under which Folds remembers whether this card is closed; the two modes use different
    /// keys, so each card folds on its own.
    /// </summary>
    private readonly string FoldKey;
    private readonly RunStats _stats;
    private readonly StackPanel _open = new() { Spacing = 14 };
    private readonly TextBlock _folded = new() { TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap };
    private readonly Button _fold = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly FontIcon _chevron = new();
    private readonly Border _rangeSlot = new() { VerticalAlignment = VerticalAlignment.Center },
        _metricSlot = new() { VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Big and small text of the four tiles, filled by Dash.Tile through its out parameters and
    /// rewritten by ShowTiles.
    /// </summary>
    private readonly (TextBlock Big, TextBlock Small)[] _tiles = new (TextBlock, TextBlock)[4];
    private readonly PerfLive _liveBox;
    /// <summary>
    /// Capsule that frames the hover text; ShowHover keeps it in the layout all the time and only
    /// changes its padding and fill.
    /// </summary>
    private readonly Border _hoverPill = Mac.AsCapsule(new Border { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right });
    private readonly TextBlock _hoverText = new() { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
    private readonly ChartArea _chartHost = new() { Height = ChartHeight, Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
    private readonly Canvas _chart = new();
    /// <summary>
    /// Collects the bar shapes while Draw runs and adds them to the canvas in one call before the
    /// hover line.
    /// </summary>
    private readonly ChartInk _bars = new();
    private readonly StackPanel _empty = new() { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _emptyWords = new();
    private readonly Line _hoverLine = new() { StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 3, 3 }, Visibility = Visibility.Collapsed };
    private readonly StackPanel _legend = new() { Orientation = Orientation.Horizontal, Spacing = 16 };
    private readonly TextBlock _footnote = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Runs in the chosen period, as last loaded by Reload; on a failed read this keeps the
    /// previous list.
    /// </summary>
    private List<RunRecord> _runs = new();
    /// <summary>
    /// MinValue makes the first Reload always read, since more than a minute has passed since
    /// MinValue even when the file is missing.
    /// </summary>
    private DateTime _loadedAt = DateTime.MinValue, _fileTime = DateTime.MinValue;
    /// <summary>
    /// Cache key of the last drawing; Draw skips the work when a fresh key matches it.
    /// </summary>
    private string _drawn = "";
    /// <summary>
    /// Pair id to display name, and the pair ids in settings order; Rank, Lane, PairName and the
    /// legend all read them.
    /// </summary>
    private Dictionary<string, string> _names = new();
    private List<string> _order = new();
    /// <summary>
    /// Hover targets in the order they were drawn: each entry has its X on the canvas and either a
    /// run (line metrics) or a bar (files metric), never both.
    /// </summary>
    private readonly List<(double X, RunRecord? Run, PerfBar? Bar)> _points = new();
    /// <summary>
    /// Index into _points of the point under the cursor, or -1; Draw resets it because rebuilding
    /// _points makes old indexes meaningless.
    /// </summary>
    private int _hover = -1;
    /// <summary>
    /// Vertical reach of the plot, stored by Draw so PointAt can size the dashed hover line later.
    /// </summary>
    private (double Top, double Bottom) _plot;

    /// <param name="notes">Notes Sync's Performance section — the same panel,
    /// the Notes colours, and the one lane Notes Sync has.</param>
    public PerfPanel(bool notes = false)
    {
        // The mode flag and colours are set first because the tile and live-box construction below
        // reads Blue and Teal.
        _notes = notes;
        Blue = notes ? Windows.UI.Color.FromArgb(255, 0x8C, 0x5C, 0xF5) : Windows.UI.Color.FromArgb(255, 0x0D, 0x8C, 0xF2);   // Notes is purple, File Sync blue
        Teal = notes ? Windows.UI.Color.FromArgb(255, 0x40, 0x78, 0xF2) : Windows.UI.Color.FromArgb(255, 0x14, 0xB8, 0xA6);   // and its gradient cool end is indigo
        FoldKey = notes ? "perf.sync" : "perf.filesync";
        // Notes Sync reads its own stats file; File Sync uses the default ledger.
        _stats = notes ? new RunStats(NotesSync.StatsFile) : RunStats.Default;
        AutomationProperties.SetAutomationId(this, notes ? "NotesPerformance" : "Performance");
        var stack = new StackPanel { Spacing = 14 };

        // Heading row columns: the title spans the first two, so the period menu and the fold
        // button sit right-aligned in the two Auto columns.
        var head = new Grid { ColumnSpacing = 10 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var heading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
        heading.Children.Add(new FontIcon { Glyph = "\uE9D2", FontSize = 16, Foreground = Mac.B("MacText"), VerticalAlignment = VerticalAlignment.Center });
        heading.Children.Add(Mac.Text("Performance", "MacTitle3"));
        _folded.Style = Ui.StyleOf("MacCalloutSecondary"); _folded.VerticalAlignment = VerticalAlignment.Center;
        heading.Children.Add(_folded);
        // The whole heading toggles the fold like the chevron does; marking the tap handled keeps
        // it from bubbling further up the tree.
        heading.Tapped += (_, e) => { e.Handled = true; Folds.Toggle(FoldKey, Folds.IsClosed(FoldKey)); };
        Grid.SetColumnSpan(heading, 2);
        head.Children.Add(heading);
        // Builds the period menu before it is placed, so the slot already has content.
        ShowRange();
        Grid.SetColumn(_rangeSlot, 2);
        head.Children.Add(_rangeSlot);
        _fold.Content = _chevron;
        _fold.Style = Ui.StyleOf("MacPlainButton");
        _fold.Width = 26; _fold.Height = 26; _fold.Padding = new Thickness(0);
        _fold.Margin = new Thickness(4, 0, 0, 0);
        _chevron.FontSize = 11; _chevron.FontWeight = FontWeights.SemiBold;
        _chevron.Foreground = Mac.B("MacSecondaryText");
        AutomationProperties.SetAutomationId(_fold, "PerfFold");
        _fold.Click += (_, _) => Folds.Toggle(FoldKey, Folds.IsClosed(FoldKey));
        Grid.SetColumn(_fold, 3);
        head.Children.Add(_fold);
        stack.Children.Add(head);

        // 1. Four tiles: last run, average run, data copied, peak speed.
        var tiles = new Border[4];
        string[] titles = ["Last run", "Average run", "Data copied", "Peak speed"];
        string[] glyphs = ["\uE916", "\uE823", "\uE8AB", "\uEC4A"];
        string[] ids = ["PerfLastRun", "PerfAverageRun", "PerfDataCopied", "PerfPeakSpeed"];
        for (var n = 0; n < 4; n++)
            tiles[n] = Dash.Tile(titles[n], glyphs[n], n < 2 ? Blue : Teal, out _tiles[n].Big, out _tiles[n].Small, ids[n]);
        _open.Children.Add(Dash.TileRow(tiles));

        // 2. The run in flight, above the timeline - where you are going before
        //    the chart shows where you have been.
        _liveBox = new PerfLive(notes, Blue, Teal);
        _open.Children.Add(_liveBox);

        // 3. Which stat, then the hover readout.
        var chip = new Grid { ColumnSpacing = Right, Height = 30 };
        chip.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        chip.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ShowMetric();
        chip.Children.Add(_metricSlot);
        _hoverText.Style = Ui.StyleOf("MacCaption");   // footnote size, though it names the run you are pointing at
        _hoverText.TextWrapping = TextWrapping.NoWrap;
        AutomationProperties.SetAutomationId(_hoverText, "PerfHover");
        _hoverPill.Child = _hoverText;
        Grid.SetColumn(_hoverPill, 1);
        chip.Children.Add(_hoverPill);
        _open.Children.Add(chip);

        // 4. The chart, with gridlines.
        _hoverLine.Style = Ui.StyleOf("ChartHoverLine");
        // The canvas and the empty-state panel share the host, so the empty message sits over the
        // cleared chart when there is nothing to plot.
        _chartHost.Children.Add(_chart);
        _empty.Children.Add(new FontIcon { Glyph = "\uE9D2", FontSize = 28, Style = Ui.StyleOf("SecondaryIcon") });
        _emptyWords.Style = Ui.StyleOf("SecondaryText");
        _empty.Children.Add(_emptyWords);
        _chartHost.Children.Add(_empty);
        AutomationProperties.SetAutomationId(_chartHost, "PerfChart");
        AutomationProperties.SetName(_chartHost, "Performance chart");
        // A width change forces a redraw, because X positions and the cache key both depend on the
        // width.
        _chartHost.SizeChanged += (_, _) => Draw(true);
        _chartHost.PointerMoved += (_, e) => PointAt(e.GetCurrentPoint(_chartHost).Position.X);
        // Leaving the chart passes null, which clears the hover back to the hint.
        _chartHost.PointerExited += (_, _) => PointAt(null);
        _open.Children.Add(_chartHost);
        _open.Children.Add(_legend);
        _footnote.Style = Ui.StyleOf("SecondaryCaptionText");
        _open.Children.Add(_footnote);
        stack.Children.Add(_open);

        Content = Mac.Card(stack, 18);
        // Puts the hint text in the pill before the first Draw.
        ShowHover();
        // Subscribing on Loaded and removing on Unloaded means only a panel in the visual tree
        // reacts to fold changes; calling ShowFold at once applies the stored state.
        Loaded += (_, _) => { Folds.Changed += ShowFold; ShowFold(); };
        Unloaded += (_, _) => Folds.Changed -= ShowFold;
    }

    /// <summary>
    /// Switches between the open card and the one-line summary; the period menu hides with the body
    /// because it only acts on the hidden parts.
    /// </summary>
    void ShowFold()
    {
        var folded = Folds.IsClosed(FoldKey);
        _open.Visibility = folded ? Visibility.Collapsed : Visibility.Visible;
        _rangeSlot.Visibility = folded ? Visibility.Collapsed : Visibility.Visible;
        _folded.Visibility = folded ? Visibility.Visible : Visibility.Collapsed;
        _chevron.Glyph = folded ? "\uE76C" : "\uE70D";
        ToolTipService.SetToolTip(_fold, folded ? "Show Performance" : "Fold Performance up");
        AutomationProperties.SetName(_fold, folded ? "Show Performance" : "Fold Performance up");
    }

    /// <summary>
    /// Called from outside with fresh app state; names and order come first because the reload, the
    /// live box and the legend all look pairs up through them.
    /// </summary>
    public void Update(AppState st)
    {
        _names = _notes
            ? new() { ["notes"] = "Notes Sync" }
            : Activity.Names(st.Settings.FileSync.Pairs);
        _order = _notes ? ["notes"] : st.Settings.FileSync.Pairs.Select(p => p.Id).ToList();
        // Not forced: it rereads the ledger only when the file changed or a minute has passed.
        Reload(false);
        ShowTiles();
        ShowFolded(st);
        _liveBox.Update(st, _runs, PairName);
        Draw(false);
    }

    // The range menu: a PopUp over the tiles and the timeline, both drawn
    // from the same runs.
    // ---- controls -------------------------------------------------------

    void ShowRange()
    {
        // Each menu item carries its label, whether it is the current period, and an action that
        // calls PickRange with that item's hour count.
        _rangeSlot.Child = Mac.PopUp(
            $"Last {PerfRanges.Label(_hours)}",
            PerfRanges.All.Select(r => ("Last " + r.Item2, r.Item1 == _hours, new Action(() => PickRange(r.Item1)))),
            "PerfRange", "Time period for the tiles and charts");
    }

    /// <summary>
    /// Picking the current period again does nothing; otherwise the menu is rebuilt so the new
    /// period shows as selected, and the forced reload and redraw pick up the new window.
    /// </summary>
    void PickRange(int hours)
    {
        if (hours == _hours) return;
        _hours = hours;
        ShowRange();
        Reload(true);
        ShowTiles();
        Draw(true);
    }

    // What the chart measures, as a segmented control.
    void ShowMetric()
    {
        // The control is rebuilt on every change so its selected index follows _metric; the guard
        // skips a redraw when the chosen segment is already current.
        _metricSlot.Child = Mac.Segmented(
            Metrics.Select(m => (m.Label, "")).ToList(),
            Array.FindIndex(Metrics, m => m.Key == _metric),
            n =>
            {
                if (Metrics[n].Key != _metric) { _metric = Metrics[n].Key; ShowMetric(); Draw(true); }
            },
            300, "PerfMetric");
    }

    // ---- data -----------------------------------------------------------

    void Reload(bool force)
    {
        // A missing file gives MinValue, which never changes, so only the one-minute rule triggers
        // rereads then.
        var wrote = File.Exists(_stats.File) ? File.GetLastWriteTimeUtc(_stats.File) : DateTime.MinValue;
        // Even with an unchanged file it rereads once a minute, so the window's start moves on and
        // old runs drop out.
        if (!force && wrote == _fileTime && DateTime.UtcNow - _loadedAt < TimeSpan.FromMinutes(1)) return;
        var runs = _stats.Since(DateTime.UtcNow.AddHours(-_hours));
        if (runs is null) return;   // the ledger is mid-write - keep what is on screen
        // The file time is recorded only after a successful read, so a read that returned null is
        // tried again on the next call.
        _runs = runs; _fileTime = wrote; _loadedAt = DateTime.UtcNow;
    }

    void ShowTiles()
    {
        // A dash marks a tile with no data; for example, with no runs, the last-run tile shows a
        // dash over "No runs yet" and the peak tile a dash over "Nothing copied".
        var sum = PerfSummary.Of(_runs);
        var span = PerfRanges.Label(_hours);
        _tiles[0].Big.Text = sum.Last is { } last ? Words.Seconds(last.Seconds) : "—";
        _tiles[0].Small.Text = sum.Last is { } l ? Words.AgoLong(l.EndUtc) : "No runs yet";
        _tiles[1].Big.Text = sum.Runs > 0 ? Words.Seconds(sum.AverageSeconds) : "—";
        _tiles[1].Small.Text = $"{StatusRules.Count(sum.Runs, "run")} in {span}";
        _tiles[2].Big.Text = Words.Size(sum.Bytes);
        _tiles[2].Small.Text = $"{StatusRules.Count(sum.Changes, "file change")} in {span}";
        _tiles[3].Big.Text = sum.PeakSpeed is { } speed ? PerfText.Speed(speed) : "—";
        _tiles[3].Small.Text = sum.PeakSpeed is null ? "Nothing copied" : "Fastest copy";
    }

    void ShowFolded(AppState st)
    {
        // Runs count as "now" only while the agent is up; Notes checks its single flag and File
        // Sync takes the list of running pairs.
        List<string> running = st.AgentRunning
            ? (_notes ? (st.Agent.NotesRunning ? ["notes"] : []) : st.Agent.RunningPairs)
            : [];
        // The text starts with a middle dot because it follows the title on the same line; with no
        // runs and nothing running it is empty.
        _folded.Text = running.Count > 0
            ? "· running now"
            : _runs.Count > 0 ? "· last run " + Words.AgoLong(_runs[^1].EndUtc) : "";
    }

    /// <summary>
    /// Position of a pair in settings order; an unknown pair, such as a removed one, gets
    /// _order.Count and so sorts after every known pair.
    /// </summary>
    int Rank(string pair)
    {
        var index = _order.IndexOf(pair);
        return index < 0 ? _order.Count : index;
    }

    /// <summary>
    /// Only the first Series.Length pairs in settings order get their own lane; with six pairs, the
    /// fifth, the sixth and any removed pair all fall into OtherLane.
    /// </summary>
    string Lane(string pair)
    {
        var index = _order.IndexOf(pair);
        return index < 0 || index >= Series.Length ? OtherLane : pair;
    }

    /// <summary>
    /// Series[Rank(lane)] stays in range because Lane only returns a pair's id when its index is
    /// below Series.Length.
    /// </summary>
    Windows.UI.Color LaneColor(string lane) => lane == OtherLane ? Others : Series[Rank(lane)];

    /// <summary>
    /// Runs from pairs no longer in settings keep their ledger entries, so they still need a label.
    /// </summary>
    string PairName(string pair) => _names.GetValueOrDefault(pair, "Removed pair");

    /// <summary>
    /// Used only for the line metrics: speed when the metric is throughput, seconds otherwise.
    /// </summary>
    static double Value(RunRecord r) => _metric == "throughput" ? r.Throughput.Value : r.Seconds;

    // ---- drawing --------------------------------------------------------

    /// <summary>Redraws only when the runs, the choices, the width or the
    /// clock's step have changed, unless forced.</summary>
    void Draw(bool force)
    {
        // The key mixes run count, the newest start, metric, period, whole-pixel width, pair names
        // and a clock bucket; for 24 hours, every is 600, so the clock part changes once every ten
        // minutes, and for one hour it is 25 seconds.
        var width = _chartHost.ActualWidth;
        var now = DateTime.UtcNow;
        var every = Math.Max(10, _hours * 25);              // seconds between redraws as the span moves on
        var key = string.Join("|", _runs.Count,
            _runs.Count > 0 ? _runs[^1].StartUtc.Ticks : 0,  // the newest run's start
            _metric, _hours, (int)width,
            string.Join(",", _order.Select(id => id + _names.GetValueOrDefault(id, ""))),   // renamed, so the legend is redone
            (long)(now - DateTime.UnixEpoch).TotalSeconds / every);
        if (!force && key == _drawn) return;
        _drawn = key;
        _footnote.Text = PerfText.Footnote(_metric, _hours);
        // Clearing the canvas also detaches the hover line, which is added back on top at the end.
        _chart.Children.Clear(); _legend.Children.Clear(); _points.Clear();
        _hover = -1; ShowHover();
        // Below 120 px there is no room for the 84 px gutter and a useful plot, so the canvas
        // stays cleared.
        if (width < 120) return;

        var start = now.AddHours(-_hours);
        // Plot width after the margins; at 600 px it is 504, so a run halfway through the period
        // lands at X = 84 + 252 = 336.
        var size = width - Left - Right;
        double ph = ChartHeight - Top - Bottom;
        _plot = (Top, Top + ph);   // the dashed line's reach, which outlives the drawing
        // A run counts when it ended inside the period, even if it started before it.
        var shown = _runs.Where(r => r.EndUtc > start && (_metric != "throughput" || r.Throughput is not null)).ToList();
        _empty.Visibility = shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _legend.Visibility = Visibility.Collapsed;
        var span = PerfRanges.Label(_hours);
        if (shown.Count == 0)
        {
            _emptyWords.Text = _runs.Count == 0
                ? $"No runs in the last {span}."
                : $"Nothing was copied in the last {span}.";
            AutomationProperties.SetHelpText(_chartHost, _emptyWords.Text);
            return;
        }

        // File changes go in bars; speed and duration in lines.
        var plot = _metric == "files" ? PerfRanges.Bars(shown, _hours) : new List<PerfBar>();
        // For bars the peak is the tallest stack of new plus deleted files, with 0 when no bucket
        // exists; for lines it is the largest Value, and shown is never empty here.
        double peak = _metric == "files"
            ? plot.Select(b => b.Files + b.Deletes).DefaultIfEmpty(0).Max()
            : shown.Max(Value);
        // The unit and factor rescale the peak into display units, so the axis steps and labels
        // come out in that unit.
        var (unit, factor) = PerfText.AxisUnit(_metric, peak);
        AutomationProperties.SetHelpText(_chartHost, _metric switch
        {
            "throughput" => $"Copy speed of {StatusRules.Count(shown.Count, "run")} that copied data in the last {span}; the fastest {PerfText.Speed(peak)}.",
            "duration" => $"How long each of {StatusRules.Count(shown.Count, "run")} took in the last {span}; the longest {Words.Seconds(peak)}.",
            _ => $"{StatusRules.Count(_runs.Sum(r => r.Files), "file")} copied and {_runs.Sum(r => r.Deletes):N0} deleted in the last {span}.",
        });

        // Nice rounds the scaled peak up to a top value and a step; Y maps 0 to the plot's bottom
        // (196) and the top value to Top (8).
        var (topValue, step) = ChartScale.Nice(peak * factor);
        // The small tolerance keeps rounding in the repeated additions from skipping the top
        // gridline.
        for (double v = 0; v <= topValue + step / 1000; v += step)
        {
            double y = Math.Round(Y(v)) + 0.5;   // crisp one-pixel lines
            var line = new Line { X1 = Left, X2 = Left + size, Y1 = y, Y2 = y, StrokeThickness = 1 };
            line.Style = Ui.StyleOf("ChartGridLine");
            // The zero line is solid and the others dashed, so the baseline stands out.
            if (v > 0) line.StrokeDashArray = new() { 2, 3 };
            _chart.Children.Add(line);
            var label = new TextBlock { Text = PerfText.Axis(v, unit), Width = 76,
                TextAlignment = TextAlignment.Right, Style = Ui.StyleOf("SecondaryCaptionText"), TextWrapping = TextWrapping.NoWrap };
            // The label is right-aligned in its 76 px box at the gutter's left edge and raised so
            // it sits beside its line.
            Canvas.SetLeft(label, 0); Canvas.SetTop(label, y - 9);
            _chart.Children.Add(label);
        }

        // Time marks along the bottom, placed where they fit.
        var stamps = new List<(TextBlock Mark, double X, AxisWords.By Side)>();
        var ticked = PerfRanges.Ticks(start, now);
        foreach (var tick in ticked)
        {
            // Rounded and offset by half a pixel, like the value gridlines, so the one-pixel tick
            // is sharp.
            double x = Math.Round(X(tick)) + 0.5;
            _chart.Children.Add(new Line { X1 = x, X2 = x, Y1 = Top, Y2 = Top + ph,
                Style = Ui.StyleOf("ChartGridLine"), StrokeThickness = 0.5, StrokeDashArray = [2, 3] });
            _chart.Children.Add(new Line { X1 = x, X2 = x, Y1 = Top + ph, Y2 = Top + ph + 4,
                Style = Ui.StyleOf("ChartGridLine"), StrokeThickness = 1 });
            var local = tick.ToLocalTime();
            // Periods of a day or less are labelled with short local times, and longer ones with
            // month and day.
            var mark = _hours <= 24
                ? local.ToString("t", CultureInfo.CurrentCulture)
                : local.ToString("MMM d", CultureInfo.CurrentCulture);
            stamps.Add((AxisWords.Label(mark), x + 2, AxisWords.By.After));
        }
        // AxisWords.Put decides which labels fit across the width, so crowded marks are dropped,
        // not overlapped.
        AxisWords.Put(_chart, stamps, 0, width, Top + ph + 5);

        if (_metric == "files")
            // One bar per bucket: new files on top, deletions down from there.
            foreach (var b in plot)
            {
                // The bucket's edges are clamped to the plot, so a bucket reaching past either end
                // is cut at the border.
                double x = Math.Max(Left, X(b.StartUtc)), end = Math.Min(Left + size, X(b.EndUtc));
                double barWidth = Math.Max(2, end - x - 2);   // a stacked deletion bar shares the width
                // The new-files bar is rounded only when no deletion bar is stacked on it.
                if (b.Files > 0) Bar(x, Y(b.Files), barWidth, Y(0) - Y(b.Files), Ui.Brush(Blue), rounded: b.Deletes == 0);
                if (b.Deletes > 0)
                {
                    // A 2 px gap separates the deletion bar from a new-files bar beneath it; with
                    // no new files it starts on the baseline.
                    int cut = b.Files > 0 ? 2 : 0;
                    Bar(x, Y(b.Files + b.Deletes), barWidth, Y(b.Files) - Y(b.Files + b.Deletes) - cut,
                        Ui.Brush(Windows.UI.Color.FromArgb(115, Teal.R, Teal.G, Teal.B)), rounded: true);
                }
                // The hover target sits at the centre of the drawn bar.
                _points.Add((x + barWidth / 2, null, b));
            }
        else
        {
            // Speed is per run. Joining them, coloured by the pair that ran
            // them, shows who is falling behind; no ribbon, since there is no
            // total to add them up to.
            bool byPair = _runs.Select(r => r.Pair).Distinct().Count() > 1;
            // Runs are thinned for the period and grouped by lane, known pairs in settings order
            // and the shared lane last via int.MaxValue.
            var lanes = PerfRanges.Thinned(shown, _hours, Value)
                .GroupBy(r => Lane(r.Pair)).OrderBy(g => g.Key == OtherLane ? int.MaxValue : Rank(g.Key)).ToList();
            foreach (var pair in lanes)
            {
                // Each point's X is the run's start time, and its Y is the metric in display
                // units, matching the axis.
                var pts = pair.Select(r => new Point(X(r.StartUtc), Y(Value(r) * factor))).ToList();
                if (byPair)
                {
                    // With several pairs each lane gets a flat colour, so the legend can name it;
                    // the area fill is left out.
                    var colour = LaneColor(pair.Key);
                    _chart.Children.Add(new Path { Data = ChartInk.Curve(pts), Stroke = Ui.Brush(colour), StrokeThickness = 2.5, StrokeLineJoin = PenLineJoin.Round });
                    Dots(pts, 5, Ui.Brush(colour));
                }
                else
                {
                    var fill = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(0, 1) };
                    fill.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(115, Blue.R, Blue.G, Blue.B), Offset = 0 });
                    fill.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(13, Teal.R, Teal.G, Teal.B), Offset = 1 });
                    // With one pair the curve gets an area under it down to the baseline Y(0),
                    // fading from Blue to a faint Teal.
                    _chart.Children.Add(new Path { Data = ChartInk.Curve(pts, Y(0)), Fill = fill });
                    var stroke = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(1, 0) };
                    stroke.GradientStops.Add(new GradientStop { Color = Blue, Offset = 0 });
                    stroke.GradientStops.Add(new GradientStop { Color = Teal, Offset = 1 });
                    _chart.Children.Add(new Path { Data = ChartInk.Curve(pts), Stroke = stroke, StrokeThickness = 2.5, StrokeLineJoin = PenLineJoin.Round });
                    // Dots are skipped when 80 or more points are drawn.
                    if (pts.Count < 80) Dots(pts, 4.5, Ui.Brush(Blue));
                }
            }
            // The legend is shown only with several pairs, and it follows the same lane order as
            // the lines.
            if (byPair)
            {
                foreach (var pair in lanes)
                {
                    var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                    row.Children.Add(new Ellipse { Width = 9, Height = 9, Fill = Ui.Brush(LaneColor(pair.Key)), VerticalAlignment = VerticalAlignment.Center });
                    row.Children.Add(new TextBlock { Text = pair.Key == OtherLane ? "Other pairs" : PairName(pair.Key), Style = Ui.StyleOf("SecondaryCaptionText") });
                    _legend.Children.Add(row);
                }
                _legend.Visibility = Visibility.Visible;
            }
        }

        if (_metric != "files")
            foreach (var r in shown) _points.Add((X(r.StartUtc), r, null));
        _bars.DrawInto(_chart);
        // Drawn last so it sits above the bars, lines and dots.
        _chart.Children.Add(_hoverLine);   // the hover line goes on top of everything drawn

        // Linear map of time onto the plot width, from start at Left to now at Left + size.
        double X(DateTime t) => Left + size * (t - start).TotalSeconds / (now - start).TotalSeconds;
        double Y(double v) => Top + ph * (1 - v / topValue);
    }

    void Bar(double x, double y, double width, double height, Brush fill, bool rounded)
    {
        // A height below one pixel is raised to one, so a tiny count still shows; rounded bars get
        // a corner radius of 3.
        _bars.Bar(x, y, width, Math.Max(1, height), fill, rounded ? 3 : 0);
    }

    /// <summary>
    /// Each call builds its own ChartInk and adds its dots to the canvas right away, on top of the
    /// curve just drawn.
    /// </summary>
    void Dots(List<Point> pts, double size, Brush fill)
    {
        var ink = new ChartInk();
        foreach (var p in pts) ink.Dot(p, size, fill);
        ink.DrawInto(_chart);
    }

    // ---- hover tracking -------------------------------------------------

    /// <summary>Nearest point to the cursor.</summary>
    void PointAt(double? x)
    {
        int nearest = -1;
        // A linear scan over X only; on a tie the earlier point wins because the test is strictly
        // less than.
        if (x is double at && _points.Count > 0)
        {
            double closest = double.MaxValue;
            for (var i = 0; i < _points.Count; i++)
            {
                double distance = Math.Abs(_points[i].X - at);
                if (distance < closest) { nearest = i; closest = distance; }
            }
        }
        // An unchanged target returns early, so moving within one point's reach does no work.
        if (nearest == _hover) return;
        _hover = nearest;
        // The dashed line is snapped to the pixel grid the same way the gridlines are and spans
        // the plot stored by Draw.
        if (nearest >= 0) { _hoverLine.X1 = _hoverLine.X2 = Math.Round(_points[nearest].X) + 0.5; _hoverLine.Y1 = _plot.Top; _hoverLine.Y2 = _plot.Bottom; }
        ShowHover();
    }

    /// <summary>Shows what the cursor points at, or a hint when it points at
    /// nothing.</summary>
    void ShowHover()
    {
        var on = _hover >= 0;
        _hoverLine.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        _hoverText.Text = on
            ? _points[_hover].Run is { } r ? PerfText.Hover(r, PairName(r.Pair)) : PerfText.BarHover(_points[_hover].Bar!, _hours)
            : "Hover over the chart for details";
        _hoverText.Foreground = Mac.B(on ? "MacText" : "MacTertiaryText");
        // The pill is always laid out, so the row never resizes; inactive it
        // is clear and unpadded instead. A light wash of the blue.
        _hoverPill.Padding = on ? new(10, 5, 10, 5) : new(0);
        _hoverPill.Background = on ? Ui.Brush(Windows.UI.Color.FromArgb(26, Blue.R, Blue.G, Blue.B)) : null;
    }
}
