/*
 * Shows the last day of note-sync runs as four tiles (runs, notes changed, data copied, average
 * run) and an hourly chart of changes and deletions. The constructor builds the tiles once and
 * keeps their text blocks in _tiles. Update rewrites tile text only when its key changes, but
 * refreshes the chart on every call.
 */
namespace NasSync.App.Pages;

using Microsoft.UI.Xaml.Controls;
using NasSync.Core;
using NasSync.Core.Status;
using NasSync.Core.Sync;

/// <summary>The Obsidian sync dashboard: the last day as runs, changes and errors.</summary>
internal sealed class NotesPanel : UserControl
{
    private readonly DashPanel _panel = new(
        "dash.obsidian", "doc.text.fill", Mac.C("MacPurple"), "Notes Sync", "NotesDash", ("notes", "Open Notes Sync"));

    private readonly Border _runs;
    /// <summary>
    /// Each entry is [number, label] for one tile, in the order Runs, Notes changed, Data copied,
    /// Average run, matching the indexes Update writes.
    /// </summary>
    private readonly TextBlock[][] _tiles;
    private readonly HourChart _chart = new(
        "Note changes per hour · last 24 hours", "The chart fills in as your notes change", "NotesDashChart", "Note changes per hour",
        false, true, 0, null, false);
    private string _shown = "";

    public NotesPanel()
    {
        _runs = Dash.Tile("Runs · 24 hours", "\uE895", Mac.C("MacPurple"), out var runsN, out var runsL, "NotesDashRuns");
        var changed = Dash.Tile("Notes changed", "doc.text", Mac.C("MacIndigo"), out var changedN, out var changedL, "NotesDashChanged");
        var copied = Dash.Tile("Data copied", "\uE8AB", Mac.C("MacBlue"), out var copiedN, out var copiedL, "NotesDashCopied");
        var average = Dash.Tile("Average run", "\uE916", Mac.C("MacTeal"), out var avgN, out var avgL, "NotesDashAverage");
        _tiles = [[runsN, runsL], [changedN, changedL], [copiedN, copiedL], [avgN, avgL]];

        _panel.Body.Children.Add(Dash.TileRow(_runs, changed, copied, average));
        _panel.Body.Children.Add(_chart);
        Content = _panel;
    }

    public void Update(AppState st, List<RunRecord> runs)
    {
        var notes = st.Settings.Notes;
        // The key holds only the run count, the last run and the notes settings. A change to an
        // earlier run that leaves the count and last run the same does not refresh the tiles.
        var key = string.Join("|",
            runs.Count,
            runs.LastOrDefault(), notes.Configured, notes.Enabled, notes.IntervalSeconds);
        if (key != _shown)
        {
            _shown = key;

            var culture = System.Globalization.CultureInfo.CurrentCulture;
            var totals = NotesActivity.Of(runs);
            _panel.Summary = totals.Subtitle(notes.Configured);
            _tiles[0][0].Text = totals.Runs.ToString("N0", culture);
            _tiles[0][1].Text = totals.Failed > 0 ? totals.Failed.ToString("N0", culture) + " failed" : "none failed";
            // The runs tile turns red when any run failed.
            Dash.Tint(_runs, totals.Failed > 0 ? Ui.Red : Mac.C("MacPurple"));
            _tiles[1][0].Text = totals.Changed.ToString("N0", culture);
            _tiles[1][1].Text = totals.Deleted.ToString("N0", culture) + " deleted";
            _tiles[2][0].Text = Words.Size(totals.Bytes);
            _tiles[2][1].Text = "in 24 hours";
            // With zero runs the average is shown as a dash instead of a computed time.
            _tiles[3][0].Text = totals.Runs == 0 ? "—" : Words.Seconds(totals.AverageSeconds);
            _tiles[3][1].Text = notes.Enabled ? Words.Every(notes.IntervalSeconds) : "schedule stopped";
        }

        // Unlike the tiles, the chart is updated on every call. Its description sums Files and
        // Deletes straight from the runs passed in.
        _chart.Update(
            NotesActivity.PerHour(runs),
            [new("Changed", "Changed", Mac.C("MacPurple")), new("Deleted", "Deleted", Mac.C("MacPink"))],
            StatusRules.Count(runs.Sum(r => r.Files), "note") + " changed and "
            + runs.Sum(r => r.Deletes).ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " deleted in the last 24 hours.");
    }
}
