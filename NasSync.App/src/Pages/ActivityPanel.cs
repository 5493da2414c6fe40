/*
 * Shows a day of sync activity as four tiles, a busiest-folders bar list and an hourly chart.
 * RecentRuns caches the run records from the stats file and parses them again only on a new write
 * time or after a minute. ActivityPanel.Update takes separate file and notes run lists. It
 * rebuilds the tiles and bars only when a fingerprint of those lists changes, but it redraws the
 * chart on every call.
 */
using NasSync.Core;
using NasSync.Core.Status;
using NasSync.Core.Sync;

using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

using Windows.UI;

namespace NasSync.App.Pages;

/// <summary>
/// The last 24 hours of runs from the run log. The file is parsed again
/// only when it changed or a minute has passed since the last read.
/// </summary>
internal sealed class RecentRuns
{
    private RunStats _stats;
    /// <summary>
    /// Starts at MinValue, which is also the value used for a missing file, so a file that never
    /// exists never counts as changed.
    /// </summary>
    private DateTime _fileTime = DateTime.MinValue;
    private DateTime _loadedAt = DateTime.MinValue;

    public RecentRuns(RunStats stats) { _stats = stats; Runs = new(); }

    public List<RunRecord> Runs { get; private set; }

    public List<RunRecord> Read()
    {
        // Because _loadedAt starts at MinValue, the first call always parses; after that a missing
        // file is re-read only by the one-minute rule.
        var time = File.Exists(_stats.File) ? File.GetLastWriteTimeUtc(_stats.File) : DateTime.MinValue;

        /* A day of runs, parsed again when the file changed or once a minute
           has passed since the last read. */
        if (time != _fileTime || DateTime.UtcNow - _loadedAt > TimeSpan.FromMinutes(1))
        {
            var runs = _stats.Since(DateTime.UtcNow.AddHours(-24));
            // A null result keeps the previous Runs and leaves both timestamps unchanged, so the
            // next call tries the parse again.
            if (runs is not null)
            {
                Runs = runs;
                _fileTime = time;
                _loadedAt = DateTime.UtcNow;
            }
        }

        return Runs;
    }
}

internal sealed class ActivityPanel : UserControl
{
    /// <summary>
    /// Kept as a field so that Update can change its tint as failures come and go.
    /// </summary>
    private readonly Border _problems;
    private readonly DashPanel _panel = new("dash.activity", "\uE9D9", Mac.C("MacTeal"), "Activity", "Activity");
    /// <summary>
    /// Index order is fixed: 0 runs, 1 data copied, 2 time spent, 3 problems; Update writes to the
    /// tiles by these indexes.
    /// </summary>
    private readonly (TextBlock Value, TextBlock Sub)[] _tiles = new (TextBlock, TextBlock)[4];
    private readonly ContentControl _busiest = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private readonly HourChart _chart = new("Copied per hour · last 24 hours", "The chart fills in as things sync", "ActivityChart", "Copied per hour");
    private string _shown = "";

    public ActivityPanel()
    {
        var runs = Dash.Tile("Sync runs", "\uE895", Mac.C("MacPurple"), out _tiles[0].Value, out _tiles[0].Sub, "ActivityRuns");
        var copied = Dash.Tile("Data copied", "\uE8AB", Mac.C("MacBlue"), out _tiles[1].Value, out _tiles[1].Sub, "ActivityCopied");
        var spent = Dash.Tile("Time spent syncing", "\uE916", Mac.C("MacTeal"), out _tiles[2].Value, out _tiles[2].Sub, "ActivityTime");
        _problems = Dash.Tile("Problems", "\uE7BA", Ui.Green, out _tiles[3].Value, out _tiles[3].Sub, "ActivityProblems");

        _panel.Body.Children.Add(Dash.TileRow(runs, copied, spent, _problems));
        _panel.Body.Children.Add(_busiest);
        _panel.Body.Children.Add(_chart);
        Content = _panel;
    }

    public void Update(AppState st, List<RunRecord> files, List<RunRecord> notes)
    {
        var copied = Mac.C("MacBlue");
        var samples = Mac.C("MacPurple");

        var activity = Activity.Busiest(st.Settings.FileSync.Pairs, files, notes, 5);
        // Built from both counts, the string form of each list's last record and the busiest
        // entries, so an unchanged log skips the text and bar rebuild below.
        string fingerprint = $"{files.Count}|{files.LastOrDefault()}|{notes.Count}|{notes.LastOrDefault()}|{string.Join(",", activity)}";
        if (fingerprint != _shown)
        {
            _shown = fingerprint;

            var summary = ActivitySummary.Of([.. files, .. notes]);
            var culture = System.Globalization.CultureInfo.CurrentCulture;

            _panel.Summary = summary.Subtitle;

            _tiles[0].Value.Text = summary.Runs.ToString("N0", culture);
            _tiles[0].Sub.Text = notes.Count.ToString("N0", culture) + " Notes Sync · " + files.Count.ToString("N0", culture) + " File Sync";
            _tiles[1].Value.Text = Words.Size(summary.Bytes);
            _tiles[1].Sub.Text = StatusRules.Count(summary.Changes, "file change");
            _tiles[2].Value.Text = Words.Seconds(summary.Seconds);
            // With zero runs the average is replaced by "No runs" rather than shown as an average
            // of nothing.
            _tiles[2].Sub.Text = summary.Runs == 0 ? "No runs" : "average " + Words.Seconds(summary.AverageSeconds);
            _tiles[3].Value.Text = summary.Failed.ToString("N0", culture);
            // Only exactly one failure reads as singular; 0 and 2 both read "failed runs".
            _tiles[3].Sub.Text = summary.Failed == 1 ? "failed run" : "failed runs";
            Dash.Tint(_problems, summary.Failed > 0 ? Ui.Red : Ui.Green);

            // Notes entries get the purple colour and a document symbol, while folder pairs get
            // blue, matching the chart series colours.
            _busiest.Content = Dash.Bars("Busiest · last 24 hours", activity.Select(b => new Dash.Bar(
                b.Name, b.Bytes, Words.Size(b.Bytes), b.Notes ? samples : copied, Glyph: b.Notes ? "doc.text.fill" : "\uE8D5")).ToList(), "Nothing was copied in the last 24 hours");
        }

        // Runs outside the fingerprint check, so the chart is refreshed every call; the series
        // keys must match the labels passed to PerHour.
        _chart.Update(Activity.PerHour(files, "File Sync")
            .Concat(Activity.PerHour(notes, "Notes Sync")).ToArray(),
            [new HourChart.Series("File Sync", "File Sync", copied),
             new HourChart.Series("Notes Sync", "Notes Sync", samples)],
            $"File Sync copied {Words.Size(files.Sum(r => r.Bytes))} and Notes Sync {Words.Size(notes.Sum(r => r.Bytes))} in the last 24 hours.");
    }
}
