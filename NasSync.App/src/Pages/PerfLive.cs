/*
 * Builds the live status panel for one section, file pairs or notes, and refreshes it each time
 * Update is called with the app state, the run history and a function that turns a pair key into a
 * display name. Update gathers the live runs for this section, sums their speed and copied
 * figures, adds at most one speed sample per agent status update, and then redraws the header
 * line, the item bar, the two tiles, the box tint and the graph in that order. The samples and the
 * figures last seen during a run outlive the run, so the idle panel can still show them. Size
 * changes re-run the fitting of the words, the bar fill and the graph through the SizeChanged
 * handlers, using the state that the last Update call stored.
 */
using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using NasSync.Core.Status;
using NasSync.Core.Sync;
using Windows.Foundation;
using Color = Windows.UI.Color;

namespace NasSync.App.Pages;

/// <summary>
/// The live panel of the file sync or notes section: what the engine is doing in the current run, with the
/// item's progress, speed and copied tiles and a speed graph; between runs, the last run and the next one.
/// A class so both sections share it.
/// </summary>
internal sealed class PerfLive : UserControl
{
    /// <summary>
    /// Builds the element tree once. Colour a tints the box, fills the bar and starts both graph
    /// gradients; colour b goes to the tiles and ends the gradients. The notes flag chooses between
    /// the notes run and the file pairs.
    /// </summary>
    public PerfLive(bool notes, Color a, Color b)
    {
        _notes = notes; _a = a; _b = b;
        var stack = new StackPanel { Spacing = 10 };

        // Only the words column is star-sized, so it is the one that gives up width when the
        // header is tight; the light, the title and the clock keep their natural size.
        var head = new Grid { ColumnSpacing = 8 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The 15 px halo and the 9 px dot share one cell, so the dot sits centred inside its halo.
        var light = new Grid { Width = 15, Height = 15, VerticalAlignment = VerticalAlignment.Center };
        light.Children.Add(_halo);
        _dot.HorizontalAlignment = HorizontalAlignment.Center;
        _dot.VerticalAlignment = VerticalAlignment.Center;
        light.Children.Add(_dot);
        head.Children.Add(light);
        _title.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(_title, 1);
        head.Children.Add(_title);
        _words.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(_words, "PerfLiveWords");
        _wordsRoom.Child = _words;
        // The words are fitted to the width they actually get, so they are fitted again whenever
        // that width changes.
        _wordsRoom.SizeChanged += (_, _) => FitWords();
        Grid.SetColumn(_wordsRoom, 2);
        head.Children.Add(_wordsRoom);
        _next.VerticalAlignment = VerticalAlignment.Center;
        _next.TextAlignment = TextAlignment.Right;
        Typography.SetNumeralAlignment(_next, FontNumeralAlignment.Tabular);
        AutomationProperties.SetAutomationId(_next, "PerfLiveNext");
        Grid.SetColumn(_next, 3);
        head.Children.Add(_next);
        stack.Children.Add(head);

        // The track and the fill share one grid cell. The fill is left-aligned and its width is
        // set by ShowFill.
        _bar.Children.Add(new Border { CornerRadius = new(3), Background = Mac.Wash(0.08) });
        _fill.Background = Ui.Brush(a);
        _bar.Children.Add(_fill);
        // The fill width is a fraction of the bar's actual width, so it is recomputed when the bar
        // resizes.
        _bar.SizeChanged += (_, _) => ShowFill();
        stack.Children.Add(_bar);

        var barLine = new Grid();
        barLine.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        barLine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        barLine.Children.Add(_barWords);
        Grid.SetColumn(_barTime, 1);
        barLine.Children.Add(_barTime);
        stack.Children.Add(barLine);

        var tiles = new Grid { ColumnSpacing = 10 };
        tiles.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        tiles.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var speedTile = Dash.Tile("Speed", "\uEC4A", b, out _speedValue, out _speedDetail, "PerfSpeedNow");
        // TitleOf depends on the tile's layout (a Border holding a StackPanel whose first child is
        // a Grid with the title as its second child); the casts throw if Dash.Tile lays the tile
        // out differently.
        _speedTitle = TitleOf(speedTile);
        tiles.Children.Add(speedTile);
        var copiedTile = Dash.Tile("Copied last run", "\uE8AB", b, out _copiedValue, out _copiedDetail, "PerfCopiedRun");
        _copiedTitle = TitleOf(copiedTile);
        Grid.SetColumn(copiedTile, 1);
        tiles.Children.Add(copiedTile);
        stack.Children.Add(tiles);

        var plot = new Grid { Height = GraphHeight };
        plot.Children.Add(_graph);
        _graphNote.HorizontalAlignment = HorizontalAlignment.Center;
        _graphNote.VerticalAlignment = VerticalAlignment.Top;
        // The left and right margins match the plot margins, so the note centres over the plotted
        // area and not over the label column.
        _graphNote.Margin = new Thickness(Left, 62.5, Right, 0);
        plot.Children.Add(_graphNote);
        // A resize always redraws, because the drawn key below only sees the canvas width after
        // layout.
        plot.SizeChanged += (_, _) => DrawGraph(true);
        AutomationProperties.SetName(plot, "Speed of this run");
        stack.Children.Add(plot);

        _box.Child = stack;
        AutomationProperties.SetAutomationId(_box, "PerfLive");
        Content = _box;
    }

    // The graph's height and the plot's margins inside it.
    private const double GraphHeight = 110, Left = 62, Right = 4, Top = 8, Bottom = 20;

    public void Update(AppState st, IReadOnlyList<RunRecord> runs, Func<string, string> name)
    {
        // A stopped agent counts as no agent, so every later step sees the section as idle.
        var agent = st.AgentRunning ? st.Agent : null;
        // Notes run under the single key "notes"; file sync asks the agent which pairs are
        // syncing, using the phase lookup.
        List<string> keys = agent is null ? [] : !_notes ? agent.Syncing(st.Files.Phase) : agent.NotesRunning ? ["notes"] : [];
        var lives = new List<LiveRun>();
        // A key without a live record yet is skipped, so the list of keys can be longer than the
        // list of live runs.
        foreach (var key in keys) if ((_notes ? agent!.NotesLive : agent!.Live.GetValueOrDefault(key)) is { } l) lives.Add(l);
        var on = keys.Count > 0;
        // Only the change from idle to running resets anything, so the samples and figures from
        // the last run stay until the next one begins.
        if (on && !_running)
        {
            // a new run starts the curve and every "last run" number over
            _samples.Clear();
            _seenCopied = 0; _seenFiles = 0; _seenItem = false;
            _any = false;
        }
        _running = on;
        var speed = lives.Sum(l => l.Speed);
        var copied = lives.Sum(l => l.Copied);
        var files = lives.Sum(l => l.DoneFiles);
        // Once set, this stays true for the rest of the run, even when the sums drop back to zero.
        if (copied > 0 || files > 0) _any = true;
        // The first run that reports an item size drives the bar; the others add only to the
        // totals.
        var item = lives.FirstOrDefault(l => l.ItemTotal > 0);
        if (on && agent!.UpdatedUtc != _sampledAt)
        {
            _sampledAt = agent.UpdatedUtc;  // once per status update, not once per call
            _samples.Add((agent.UpdatedUtc, speed));
            // Keeps at most 900 samples by dropping the oldest, so a long run shows its recent
            // stretch.
            if (_samples.Count > 900) _samples.RemoveAt(0);
            // These are captured only at sample time, so after the run ends the tiles show the
            // figures from its last status update.
            _seenCopied = copied; _seenFiles = files; _seenItem = item is not null;
        }
        // An empty pair list does not count as all paused; notes never do.
        _allPaused = !_notes && st.Settings.FileSync.Pairs.Count > 0 && st.Settings.FileSync.Pairs.All(p => !p.Enabled);
        ShowHead(st, agent, keys, lives, runs, name);
        ShowProgress(on, item);
        ShowTiles(on, speed, copied, files, runs);
        // Alpha 20 of 255 while running and 10 when idle; the border below uses 77 and 38.
        _box.Background = Ui.Brush(Color.FromArgb((byte)(on ? 20 : 10), _a.R, _a.G, _a.B));  // gently tinted on a run, in the section's own colour
        _box.BorderBrush = Ui.Brush(Color.FromArgb((byte)(on ? 77 : 38), _a.R, _a.G, _a.B));
        DrawGraph(false);
    }

    /// <summary>
    /// The speed curve of this run, or of the last one between runs. Redrawn only when the width, the latest
    /// sample, the state or the theme changed, unless forced.
    /// </summary>
    private void DrawGraph(bool force)
    {
        var width = _graph.ActualWidth;
        var latest = _samples.Count == 0 ? DateTime.MinValue : _samples[^1].At;
        // Redraws happen only when this key changes. The time is bucketed into 10 s steps, so
        // samples at 12:00:03 and 12:00:07 share a key, and the count is capped at 3 because only
        // the note changes below three samples.
        var key = string.Join("|", (int)width, latest.Ticks / TimeSpan.TicksPerSecond / 10, Math.Min(_samples.Count, 3), _running, Ui.Theme);
        if (!force && key == _drawn) return;
        _drawn = key;
        // Below three samples the note stands in for a curve that is not yet meaningful.
        _graphNote.Text = _samples.Count >= 3 ? "" : _running ? "Measuring speed…" : "The speed graph fills in while files are copied";
        _graphNote.Visibility = _samples.Count >= 3 ? Visibility.Collapsed : Visibility.Visible;
        _graph.Children.Clear();
        // Under 100 px wide, the canvas stays empty and only the note can show.
        if (width < 100) return;
        var points = _samples.Skip(1).ToList();  // the first is a baseline, not speed
        // The top is 15% above the fastest sample and never below 1.15; a peak of 4 MB/s gives
        // 4.6. The second value from ChartScale.Nice is the step between gridlines.
        double top = Math.Max(1, points.Count > 0 ? points.Max(s => s.Speed) : 0) * 1.15, range = ChartScale.Nice(top, 3).Item2;
        double pw = width - Left - Right, ph = GraphHeight - Top - Bottom;
        // Maps a speed to a y: 0 lands on the plot's floor at 8 + 82 = 90, and the top lands at 8.
        double Y(double v) => Top + ph * (1 - v / top);
        var format = CultureInfo.CurrentCulture;
        // The small tolerance keeps the last gridline when repeated additions of the step
        // overshoot the top by a rounding error.
        for (double v = 0; v <= top + 1e-9; v += range)
        {
            var y = Math.Round(Y(v)) + 0.5;  // a 1px rule blends across two rows when its edge lands on a boundary, and comes out two grey pixels wide
            _graph.Children.Add(new Line { X1 = Left, X2 = Left + pw, Y1 = y, Y2 = y, StrokeThickness = 0.5, Stroke = Mac.Tint(Mac.C("MacSecondaryText"), 0.5), StrokeDashArray = [2, 3] });
            var label = Mac.Secondary(v.ToString("0.###", format) + " MB/s", "MacCaption", false);
            label.Width = 54; label.TextAlignment = TextAlignment.Right;
            // The label is raised 8 px so that its text sits on its rule.
            Canvas.SetTop(label, y - 8);
            _graph.Children.Add(label);
        }
        // A line needs two points; with fewer, only the gridlines and labels are drawn.
        if (points.Count < 2) return;
        var t0 = points[0].At;
        // At least one second, so identical timestamps do not divide by zero.
        double span = Math.Max(1, (points[^1].At - t0).TotalSeconds);
        // Maps a time to an x: the first point lands on the left margin and the last on the right
        // edge of the plot.
        double X(DateTime t) => Left + pw * (t - t0).TotalSeconds / span;
        // The axis as four words whatever the width: the outermost label at each edge's full size and
        // anchor; one dropped if the words meet, never code-shortened.
        var tags = new List<(TextBlock Label, double X, AxisWords.By By)>();
        // Four ticks at 0, ⅓, ⅔ and the whole span. The first is anchored left and the last right,
        // so neither hangs past the plot.
        for (var i = 0; i < 4; i++)
        {
            var t = t0.AddSeconds(span * i / 3);
            tags.Add((AxisWords.Label(t.ToLocalTime().ToString("T", format)), X(t), i == 0 ? AxisWords.By.After : i == 3 ? AxisWords.By.Before : AxisWords.By.Center));
        }
        // The labels sit 4 px below the plot's floor, at y = 110 − 20 + 4 = 94.
        AxisWords.Put(_graph, tags, Left, Left + pw, GraphHeight - Bottom + 4);
        var pts = points.Select(s => new Point(X(s.At), Y(s.Speed))).ToList();
        // A clear fade down to nothing under the line, from the section's colour to the second one.
        var grad = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        grad.GradientStops.Add(new GradientStop { Color = Color.FromArgb(102, _a.R, _a.G, _a.B), Offset = 0 });
        grad.GradientStops.Add(new GradientStop { Color = Color.FromArgb(8, _b.R, _b.G, _b.B), Offset = 1 });
        // This curve is given the zero line's y for the filled area under the line; the stroke
        // below uses the same points without it.
        _graph.Children.Add(new Microsoft.UI.Xaml.Shapes.Path { Data = ChartInk.Curve(pts, Y(0)), Fill = grad });
        var line = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
        line.GradientStops.Add(new GradientStop { Color = _a, Offset = 0 });
        line.GradientStops.Add(new GradientStop { Color = _b, Offset = 1 });
        _graph.Children.Add(new Microsoft.UI.Xaml.Shapes.Path { Data = ChartInk.Curve(pts), Stroke = line, StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
    }

    // MARK: fields

    private readonly Color _a, _b;
    private readonly bool _notes;

    private const string Copying = "Copying ";

    /// <summary>
    /// Together with the _seen fields below, this is reset only when a new run starts.
    /// </summary>
    private bool _any;  // something was copied or finished this run
    private bool _running;
    private bool _allPaused;
    private long _seenCopied;
    private int _seenFiles;
    private bool _seenItem;
    /// <summary>
    /// The agent's UpdatedUtc at the last sample; a repeated value adds no sample.
    /// </summary>
    private DateTime _sampledAt;

    private readonly Border _box = new() { CornerRadius = new(12), Padding = new(14), BorderThickness = new(1) };

    private readonly Ellipse _halo = new() { Width = 15, Height = 15 };

    private readonly Ellipse _dot = new() { Width = 9, Height = 9 };

    private readonly TextBlock _title = Mac.Text("", "MacHeadline");

    private readonly TextBlock _words = Mac.Text("", "MacBody");

    private readonly Border _wordsRoom = new() { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center };

    private readonly TextBlock _next = Mac.Secondary("", "MacCallout", false);

    private readonly Grid _bar = new() { Height = 6 };

    private readonly Border _fill = new() { CornerRadius = new(3), HorizontalAlignment = HorizontalAlignment.Left };

    private readonly TextBlock _barWords = Mac.Text("", "MacCallout");

    private readonly TextBlock _barTime = Mac.Secondary("", "MacCallout", false);

    private readonly Canvas _graph = new();

    private readonly TextBlock _graphNote = Mac.Text("", "MacCaption", Mac.B("MacTertiaryText"));

    /// <summary>
    /// Speed samples in MB/s with their agent timestamps. The first one is treated as a baseline
    /// and is never plotted.
    /// </summary>
    private readonly List<(DateTime At, double Speed)> _samples = [];

    private readonly TextBlock _speedTitle, _speedValue, _speedDetail, _copiedTitle, _copiedValue, _copiedDetail;

    /// <summary>
    /// The key of the last drawing; starting empty means the first DrawGraph call always draws.
    /// </summary>
    private string _drawn = "";

    // The line's words: the lead, the item it acts on, whether that item is a name to shorten, and the
    // optional count to the far right.
    private (string Lead, string Brief, bool Name, string More) _line = ("", "", false, "");

    // MARK: members

    private static TextBlock TitleOf(Border tile) => (TextBlock)((Grid)((StackPanel)tile.Child).Children[0]).Children[1];

    /// <summary>
    /// The line in full when it fits, else without the count on the right, with a name shortened to the
    /// room. The accessibility name always carries the full line.
    /// </summary>
    private void FitWords()
    {
        var (lead, brief, name, more) = _line;
        var full = (lead + brief).TrimEnd() + more;
        AutomationProperties.SetName(_words, full);
        // The width that Measure reports always fits, so its text never clips.
        double room = _wordsRoom.ActualWidth - 1;  // a fraction under, so the width Measure reports always fits
        bool Fits(string s) { _words.Text = s; _words.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity)); return _words.DesiredSize.Width <= room + 0.5; }
        // Before layout gives the room a width, the full line is shown without measuring.
        if (brief.Length == 0 || room <= 0) { _words.Text = full; return; }  // the brief short-circuits until there is a width, and never measures zero
        // Tries the full line with the count first, then drops the count. Plain words are shown
        // whole; a name is shortened by Mac.Fit, cut at the end while copying and in the middle
        // otherwise. With no count, the full line is not measured at all.
        _words.Text = more.Length > 0 && Fits(full) ? full : !name ? (lead + brief).TrimEnd() : Mac.Fit(brief, room, _words, lead == Copying ? Mac.Cut.End : Mac.Cut.Middle, lead);
    }

    /// <summary>
    /// Measures the clock at 3599 s and at 359999 s and keeps the wider, rounded up, as the room to
    /// reserve for it.
    /// </summary>
    private static double RunningRoom()  // the widest running clock, in device-independent pixels
    {
        var wide = Mac.Secondary("", "MacCallout", false);
        Typography.SetNumeralAlignment(wide, FontNumeralAlignment.Tabular);  // the clock's own: the reserve must lay out like the digits it holds room for
        double widest = 0;
        foreach (var hours in new[] { "Running " + Words.Seconds(3599), "Running " + Words.Seconds(359999) })
        {
            wide.Text = hours; wide.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
            widest = Math.Max(widest, Math.Ceiling(wide.DesiredSize.Width));
        }
        return widest;
    }

    /// <summary>
    /// Sets the line's words and fits them into the room.
    /// </summary>
    private void ShowWords(string lead, string brief = "", bool name = false, string more = "")
    {
        // The words are stored so that a later resize can fit them again without a new Update
        // call.
        _line = (lead, brief, name, more);
        FitWords();
    }

    private void ShowHead(AppState st, AgentStatus? agent, List<string> running, List<LiveRun> lives, IReadOnlyList<RunRecord> runs, Func<string, string> name)
    {
        var on = running.Count > 0;
        var green = Mac.C("MacGreen");
        _dot.Fill = on ? Ui.Brush(green) : Mac.Tint(Mac.C("MacSecondaryText"), 0.5);
        _halo.Fill = on ? Mac.Tint(green, 0.3) : new SolidColorBrush(Colors.Transparent);
        _title.Text = on ? "Live" : "Idle";
        if (on)
        {
            string? tip = null;  // the whole line, for when the window cannot show it all
            // Only the first running key is named; the others appear only as the count.
            var key = running[0];  // the pair the line names
            var live = _notes ? agent!.NotesLive : agent!.Live.GetValueOrDefault(key);
            var phase = st.Files.Phase(key);
            // Stopping comes before every other state, so a pair that is winding down never shows
            // a phase or a file.
            if (_notes ? agent.NotesStopping : agent.Stopping.Contains(key)) ShowWords((_notes ? "" : name(key) + " · ") + "Stopping…");
            else if (live is null && phase.Length == 0) ShowWords("Getting ready…");  // a run just started; the first sample has not been read yet
            else if (!_notes && phase.Length > 0)
            {
                // The run is in a phase: what it is doing and on what, and how many other pairs run with it.
                var l = live ?? new();
                // Step gives the words for the phase and the detail that the tip uses when the
                // detail is not a name.
                var (Step, Detail) = l.Step(phase);
                var more = running.Count > 1 ? $" · {running.Count - 1} more syncing concurrently" : "";
                ShowWords(name(key) + " · " + Step + " ", l.Brief(phase), l.DetailIsName(phase), more);
                // The tip shows only the file name from the item path when the detail is a name,
                // and the raw detail otherwise.
                tip = $"{name(key)} · {Step} {(l.DetailIsName(phase) ? System.IO.Path.GetFileName(l.Item) : Detail)}".TrimEnd() + more;
            }
            else if (live is null || live.Item.Length == 0) ShowWords("Checking both sides for changes…");  // between files: no copy in flight at this instant
            else ShowWords(Copying, live.Item, true);
            Mac.LiveTip(_words, tip);
            // The clock counts from the earliest start among the live runs. A missing or MinValue
            // start shows plain "Running".
            var since = lives.Count > 0 ? lives.Min(l => l.StartedUtc) : (DateTime?)null;
            _next.Text = since is { } started && started > DateTime.MinValue ? "Running " + Words.Seconds(Math.Max(0, (DateTime.UtcNow - started).TotalSeconds)) : "Running";
            // Reserving the clock's widest width means the words column, and not the clock, gives
            // up room as the seconds grow.
            _next.MinWidth = RunningRoom();  // a fixed room, so a tight line takes it ahead of the clock rather than the clock over it
        }
        else
        {
            Mac.LiveTip(_words, null);
            _next.MinWidth = 0;
            // The history is read as oldest first, so its last entry is the latest finished run.
            var last = runs.Count > 0 ? runs[^1].EndUtc : (DateTime?)null;
            ShowWords(last is not null ? "Last run finished " + Words.AgoLong(last.Value) : "No runs yet");
            var configured = _notes ? st.Settings.Notes.Enabled && st.Settings.Notes.Configured : st.Settings.FileSync.Enabled;
            var next = agent is null ? (DateTime?)null : _notes ? agent.NextNotesSyncUtc : agent.NextFileSyncUtc;
            // With no next time, sec stays 0; that case is handled by the branch above before sec
            // is used.
            var sec = next is { } n ? (n - DateTime.UtcNow).TotalSeconds : 0;
            // The checks run in order: schedule off, then no agent, then no next time, then the
            // countdown. A run due in 45 s reads "Next run in about …", while 20 s or an overdue
            // time reads "Next run any moment".
            _next.Text = !configured ? "Schedule stopped"
                : agent is null ? "Not running in the background"
                : next is null ? _allPaused ? "Every pair is paused" : ""
                : sec > 30 ? "Next run in about " + Words.Seconds(sec)
                : "Next run any moment";
        }
    }

    // How far the current item is, 0 to 1, for the bar.
    private double _fraction;

    /// <summary>
    /// The fill is never narrower than the bar is tall, so an empty bar still shows a 6 px rounded
    /// stub; at 0.25 of 400 px it is 100 px wide.
    /// </summary>
    private void ShowFill() => _fill.Width = Math.Max(_bar.Height, _fraction * _bar.ActualWidth);

    private void ShowProgress(bool on, LiveRun? item)
    {
        var total = on && item is not null ? item.ItemTotal : 0;  // a step that reports none leaves the bar empty
        // The clamp keeps the bar within its track if the done count passes the total.
        _fraction = total > 0 ? Math.Clamp((double)item!.ItemDone / total, 0, 1) : 0;
        _bar.Opacity = on ? 1 : 0.35;
        ShowFill();
        if (total > 0)
        {
            // The percentage is truncated, so 99.9% reads 99% until the item is complete.
            _barWords.Text = $"{Words.Size(item!.ItemDone)} of {Words.Size(total)}  ({(int)(_fraction * 100)}%)";
            _barWords.Foreground = Mac.B("MacText");
            _barTime.Text = item.LeftWords();
        }
        else
        {
            // Nothing to time: with every pair paused between runs, say so.
            _barWords.Text = !on && _allPaused ? "Nothing syncs until you resume a pair" : LiveRun.BarWords(on, _any);
            _barWords.Foreground = Mac.B("MacSecondaryText");
            _barTime.Text = "";
        }
    }

    /// <summary>
    /// Speed now, and the copied figures with the item count underneath. This run's while one is on, the
    /// last run's after it.
    /// </summary>
    private void ShowTiles(bool on, double speed, long copied, int files, IReadOnlyList<RunRecord> runs)
    {
        _speedTitle.Text = on ? "Speed now" : "Speed";
        // Idle always reads 0.0 MB/s, whatever the last sample held.
        _speedValue.Text = (on ? speed : 0).ToString("0.0", CultureInfo.CurrentCulture) + " MB/s";
        _speedDetail.Text = on ? "average of the last few seconds" : "idle";
        // After any run seen by this panel, the idle tiles keep its figures; only before the first
        // run do they fall back to the history.
        if (on || _samples.Count > 0)
        {
            // An item still in flight at the last sample is counted as finished once the run is
            // over.
            var n = on ? files : _seenFiles + (_seenItem ? 1 : 0);
            _copiedTitle.Text = on ? "Copied this run" : "Copied last run";
            _copiedValue.Text = Words.Size(on ? copied : _seenCopied);
            _copiedDetail.Text = $"{n} item{(n == 1 ? "" : "s")} finished";  // this run's count while one is on, the last run's after it
            return;
        }
        var last = runs.Count > 0 ? runs[^1] : null;
        _copiedTitle.Text = "Copied last run";
        _copiedValue.Text = Words.Size(last?.Bytes ?? 0);
        // These figures come from the latest history entry, with counts formatted by
        // PerfText.Number and duration by Words.Seconds.
        _copiedDetail.Text = last is null ? "No runs yet" : $"{PerfText.Number(last.Files)} copied, {PerfText.Number(last.Deletes)} deleted in {Words.Seconds(last.Seconds)}";
    }
}
