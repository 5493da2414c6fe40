/*
 * Builds a dashboard panel that groups the configured sync pairs by kind. It shows a bar per kind
 * sized against the largest kind, a table of syncing, attention, paused and sent counts, and an
 * hourly chart of bytes sent. Update is the single entry point. It reloads the last day's run
 * records when they are stale and asks PairTypeStats for one row per kind. The bars and table are
 * rebuilt only when those rows or the pair count change, while the chart gets fresh data on every
 * call. Tint ties each kind key to one colour so the bars, icons and chart series match.
 */
using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using NasSync.Core;
using NasSync.Core.Status;
using NasSync.Core.Sync;
using Windows.UI;

namespace NasSync.App.Pages;

/// <summary>What each of your pairs is for, and what each of them has done.</summary>
/// <remarks>
/// The counts are the shape of the setup: ten "Folder Sync"s and two "File Sync"s is a
/// whole different thing from the other way around, and nobody can see that from sixty
/// folder picks. The table then says which of each is working and how much each has
/// sent, and the chart says what each of them has sent over the day.
/// </remarks>
internal sealed class PairTypesPanel : UserControl
{
    /// <summary>
    /// The framed panel whose Body holds the bars and table, then the chart; its Summary carries
    /// the subtitle set in Update.
    /// </summary>
    private readonly DashPanel _panel;
    private readonly HourChart _chart;

    /// <summary>
    /// Each kind has one colour, the same in the bars, the table and the chart.
    /// </summary>
    private static Color Tint(string key) => Mac.C(key switch
    {
        "both" => "MacBlue",
        "to-nas" => "MacTeal",
        "fill-spill" => "MacIndigo",
        "to-pc" => "MacPurple",
        _ => "MacOrange",
    });

    /// <summary>
    /// Source of run records; Reload asks it only for runs from the last 24 hours.
    /// </summary>
    private readonly RunStats _stats = RunStats.Default;
    private readonly StackPanel _counts = new() { Spacing = 9 };
    private readonly Grid _table = new() { ColumnSpacing = 16, RowSpacing = 8 };
    /// <summary>
    /// _runs, _loadedAt and _fileTime form a cache, so the runs are reread only when the file's
    /// write time changes or a minute has passed.
    /// </summary>
    private List<RunRecord> _runs = new();
    private DateTime _loadedAt = DateTime.MinValue;
    private DateTime _fileTime = DateTime.MinValue;
    private List<PairTypeRow> _rows = new();
    /// <summary>
    /// Key of the rows last drawn, compared in Update to skip rebuilding the bars and table.
    /// </summary>
    private string _shown = "";

    public PairTypesPanel(bool link)
    {
        // With link set, the help anchor gets an Overview prefix and the panel offers a link to
        // the File Sync page; the chart's anchor is derived from the same string.
        var hash = link ? "OverviewPairTypes" : "PairTypes";
        _panel = new DashPanel("pairtypes", Shapes.Bars(21, Ui.Brush(Tint("both"))),
            "Pairs by Type", hash, link ? ("files", "Open File Sync") : null);
        _panel.Body.Children.Add(new DashSplit(_counts, _table, 340, 820));
        _chart = new HourChart("Sent per hour by type · last 24 hours",
            "The chart fills in as your pairs sync", hash + "Chart", "Sent per hour by type");
        _panel.Body.Children.Add(_chart);
        Content = _panel;
    }

    public void Update(AppState st, IReadOnlyDictionary<string, PairSummary> sums)
    {
        // Reload runs first so the rows and the chart below use the newest runs the cache allows.
        Reload();
        var pairs = st.Settings.FileSync.Pairs;
        // When the agent is not running, no pair counts as syncing, whatever the agent object
        // still holds.
        var running = st.AgentRunning ? st.Agent.RunningPairs : new List<string>();
        _rows = PairTypeStats.Rows(pairs, sums, running, _runs);

        // The change key is each row's string form joined with bars, plus the pair count, so the
        // bars and table are rebuilt only when that text differs from what was last drawn.
        var key = string.Join("|", _rows) + pairs.Count;
        if (key != _shown)
        {
            _shown = key;
            _panel.Summary = PairTypeStats.Subtitle(pairs.Count, _rows);
            ShowCounts();
            ShowTable();
        }
        // The chart is updated on every call, outside the key check, because per-hour values move
        // with time even when the counts stay the same. The series follow _rows so each kind keeps
        // its bar colour, and the last argument is a spoken summary naming only kinds that sent
        // something.
        _chart.Update(PairTypeStats.PerHour(pairs, _runs).Select(x =>
                new HourValue(x.HourUtc, x.Type, x.Bytes)).ToList(),
            _rows.Select(r => new HourChart.Series(r.Type.Key, r.Type.Short, Tint(r.Type.Key))).ToList(),
            "What each type sent in the last 24 hours: " +
            string.Join(", ", _rows.Where(r => r.Sent > 0).Select(r => $"{r.Type.Short} {Words.Size(r.Sent)}")) + ".");
    }

    private void Reload()
    {
        // A missing stats file reads as DateTime.MinValue, which matches the initial _fileTime, so
        // only the one-minute age forces a read.
        var modified = File.Exists(_stats.File) ? File.GetLastWriteTimeUtc(_stats.File) : DateTime.MinValue;
        // Skipping needs both an unchanged write time and a read less than a minute old; _loadedAt
        // starts at MinValue, so the first call always reads.
        if (modified == _fileTime && DateTime.UtcNow - _loadedAt < TimeSpan.FromMinutes(1)) return;
        var runs = _stats.Since(DateTime.UtcNow.AddHours(-24));
        if (runs is null) return;  // Nothing read this time. The old read stands a moment.
        // The three fields move together only after a successful read, so a failed read is retried
        // on the next Update.
        _runs = runs; _fileTime = modified; _loadedAt = DateTime.UtcNow;
    }

    /// <summary>One bar per kind, its length the number of pairs of that kind.</summary>
    private void ShowCounts()
    {
        _counts.Children.Clear();
        _counts.Children.Add(new TextBlock { Text = "How many of each", Style = Ui.StyleOf("SecondaryCaptionText") });
        // max is at least 1, so with no rows or all-zero counts the bars get columns 0* and 1* and
        // show nothing rather than a zero-width layout.
        var max = Math.Max(1, _rows.Select(r => r.Pairs).DefaultIfEmpty(1).Max());
        foreach (var row in _rows)
        {
            var line = new Grid { ColumnSpacing = 8 };
            line.ColumnDefinitions.Add(new() { Width = new(140) });
            line.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            line.ColumnDefinitions.Add(new() { Width = new(28) });

            line.Children.Add(new TextBlock { Text = row.Type.Short, Style = Ui.StyleOf("MacCallout"),
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });

            // The second column is the rest of the track, so each bar is measured
            // against the largest kind.
            var track = new Grid { Height = 14, VerticalAlignment = VerticalAlignment.Center };
            // For example, with max 10, a kind with 2 pairs gets columns 2* and 8*, so its bar
            // fills a fifth of the track.
            track.ColumnDefinitions.Add(new() { Width = new(row.Pairs, GridUnitType.Star) });
            track.ColumnDefinitions.Add(new() { Width = new(max - row.Pairs, GridUnitType.Star) });
            var color = Tint(row.Type.Key);
            // StartPoint (0,0) to EndPoint (0,1) runs the gradient top to bottom, from a lighter
            // shade of the kind's colour to the colour itself.
            var bar = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(0, 1) };
            bar.GradientStops.Add(new() { Color = Dash.Lighter(color), Offset = 0 });
            bar.GradientStops.Add(new() { Color = color, Offset = 1 });
            // The border sits only in the track's first column, so its width is the star share set
            // above.
            track.Children.Add(new Border { CornerRadius = new(4), Background = bar });
            Grid.SetColumn(track, 1);
            line.Children.Add(track);

            var count = new TextBlock { Text = row.Pairs.ToString("N0", CultureInfo.CurrentCulture),
                Style = Ui.StyleOf("MacCallout"), FontWeight = FontWeights.SemiBold,
                TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(count, 2);
            line.Children.Add(count);
            // Screen readers get one name for the whole line, the kind's title and count, instead
            // of three separate cells.
            AutomationProperties.SetName(line, row.Type.Title + ": " + StatusRules.Count(row.Pairs, "pair"));
            _counts.Children.Add(line);
        }
    }

    /// <summary>The table: one row per kind, how many of each are in that state.</summary>
    private void ShowTable()
    {
        // Children, columns and rows are all cleared so that repeated rebuilds do not stack.
        _table.Children.Clear();
        _table.ColumnDefinitions.Clear();
        _table.RowDefinitions.Clear();
        // The first five columns size to their content and the last takes the remaining width.
        for (var c = 0; c < 6; c++)
            _table.ColumnDefinitions.Add(new() { Width = c == 5 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });

        var heads = new[] { "Type", "Pairs", "Syncing", "Attention", "Paused", "Sent · 24 hours" };
        _table.RowDefinitions.Add(new() { Height = GridLength.Auto });
        for (var c = 0; c < heads.Length; c++)
            Cell(new TextBlock { Text = heads[c], Style = Ui.StyleOf("SecondaryCaptionText"),
                TextAlignment = c == 0 ? TextAlignment.Left : TextAlignment.Right,
                HorizontalAlignment = c == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right }, 0, c);

        // Row 1 holds a one-pixel rule spanning every column between headings and data, which is
        // why data rows start at 2.
        _table.RowDefinitions.Add(new() { Height = GridLength.Auto });
        var rule = new Border { Height = 1, Style = Ui.StyleOf("TableRule") };
        Grid.SetColumnSpan(rule, heads.Length);
        Cell(rule, 1, 0);

        var row = 2;
        foreach (var r in _rows)
        {
            _table.RowDefinitions.Add(new() { Height = GridLength.Auto });
            var tint = Tint(r.Type.Key);

            var type = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
            // The icon tile backs the glyph with the kind's colour at alpha 41 of 255, and the
            // glyph itself uses the full colour.
            type.Children.Add(new Border { Width = 20, Height = 20, CornerRadius = new(5),
                Background = Ui.Brush(Color.FromArgb(41, tint.R, tint.G, tint.B)),
                Child = Mac.TypeIcon(Glyphs[r.Type.Key], 11, Ui.Brush(tint)) });
            type.Children.Add(new TextBlock { Text = r.Type.Short, Style = Ui.StyleOf("MacCallout"),
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
            ToolTipService.SetToolTip(type, r.Type.Title + ": " + Spoken.MidSentence(r.Type.Help));
            Cell(type, row, 0);

            Cell(Number(r.Pairs, null), row, 1);
            Cell(Number(r.Syncing, Ui.Green), row, 2);
            // Attention counts turn red when the row is critical and orange otherwise.
            Cell(Number(r.Attention, r.Critical ? Ui.Red : Ui.Orange), row, 3);
            // Paused counts always use the secondary style but still turn semibold when above
            // zero.
            Cell(Number(r.Paused, null, secondary: true), row, 4);

            // Nothing sent shows a dash in the secondary style, matching how Number treats zero
            // counts.
            var sent = new TextBlock { Text = r.Sent > 0 ? Words.Size(r.Sent) : "–",
                Style = Ui.StyleOf("MacCallout"),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            if (r.Sent == 0) sent.Style = Ui.StyleOf("MacCalloutSecondary");
            Cell(sent, row, 5);
            row++;
        }
    }

    private static TextBlock Number(int n, Color? color, bool secondary = false)
    {
        // Zero shows as a dash, and other counts use current-culture grouping, e.g. 1234 as 1,234
        // in English.
        var text = new TextBlock { Text = n == 0 ? "–" : n.ToString("N0", CultureInfo.CurrentCulture),
            Style = Ui.StyleOf("MacCallout"),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        if (n == 0 || secondary) text.Style = Ui.StyleOf("MacCalloutSecondary");
        // Bold weight and colour apply only to counts above zero, so an empty cell stays a muted
        // dash; a null colour keeps the style's own foreground.
        if (n > 0)
        {
            text.FontWeight = FontWeights.SemiBold;
            if (color is { } c) text.Foreground = Mac.ForText(c);
        }
        return text;
    }

    /// <summary>
    /// Places an element at a row and column of the table; callers set any span first, as the rule
    /// does.
    /// </summary>
    private void Cell(FrameworkElement e, int row, int column)
    {
        Grid.SetRow(e, row);
        Grid.SetColumn(e, column);
        _table.Children.Add(e);
    }

    /// <summary>
    /// The icon for each kind.
    /// </summary>
    private static readonly Dictionary<string, string> Glyphs = new()
    {
        ["both"] = "\uE8AB",
        ["to-nas"] = "\uE72A",
        ["to-pc"] = "\uE72B",
        ["fill-spill"] = "icloud.and.arrow.up",
        ["move"] = "arrow.right.to.line",
    };
}
