/*
 * Shows the last 30 days of data spilled to the NAS and of new data that came in, as four summary
 * tiles above two per-drive daily charts. The constructor builds the tiles and charts once. Update
 * then recomputes totals from the drive list and rewrites the text and charts in place. It returns
 * early when a fingerprint of its inputs matches the last one drawn.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NasSync.Core;
using NasSync.Core.Sync;

namespace NasSync.App.Pages;

/// <summary>How much has spilled over each day, in total.</summary>
internal sealed class SpillDailyPanel : UserControl
{
    private readonly DashPanel _panel = new("fs.daily", "\uE9D2", Mac.C("MacTeal"), "Spilled per Day", "FillSpillDaily");
    /// <summary>
    /// Slots 0 to 3 are spilled total, came-in total, daily average and busiest day; the
    /// constructor fills each pair through out parameters.
    /// </summary>
    private readonly (TextBlock Value, TextBlock Label)[] _tiles = new (TextBlock, TextBlock)[4];
    private readonly HourChart _spilled = new("Spilled to the NAS per day · last 30 days", "Nothing has spilled in the last 30 days", "FillSpillDailySpilled", "Spilled per day", false, false, 29, SpillData.Marks, false);
    private readonly HourChart _cameIn = new("Came in per day · last 30 days", "Nothing new came in during the last 30 days", "FillSpillDailyCameIn", "Came in per day", false, false, 29, SpillData.Marks, false);
    /// <summary>
    /// Starts empty, and a real fingerprint always contains "|", so the first Update always draws.
    /// </summary>
    private string _shown = "";

    public SpillDailyPanel()
    {
        _panel.Body.Children.Add(Dash.TileRow(
            Dash.Tile("Spilled · 30 days", "arrow.down.to.line", Mac.C("MacTeal"),   out _tiles[0].Value, out _tiles[0].Label, "FillSpillDailyTotal"),
            Dash.Tile("Came in · 30 days", "\uE896",             Mac.C("MacBlue"),   out _tiles[1].Value, out _tiles[1].Label, "FillSpillDailyCameInTotal"),
            Dash.Tile("Average per day",   "\uE94A",             Mac.C("MacMint"),   out _tiles[2].Value, out _tiles[2].Label, "FillSpillDailyAverage"),
            Dash.Tile("Busiest day",       "\uE787",             Mac.C("MacIndigo"), out _tiles[3].Value, out _tiles[3].Label, "FillSpillDailyBusiest")));
        _panel.Body.Children.Add(_spilled);
        _panel.Body.Children.Add(_cameIn);
        Content = _panel;
    }

    public void Update(IReadOnlyList<Pair> drives)
    {
        var days = SpillData.Last(SpillStats.Of(drives), 30);
        // Covers drive ids and names, the daily values, today's date and the theme, so a day
        // rollover or a light/dark switch redraws even when the data is unchanged.
        string drawnHash = string.Join(",", drives.Select(p => p.Id + p.DisplayName))
                           + "|" + string.Join(",", days) + "|" + SpillDash.Today + "|" + Mac.IsDark;
        if (drawnHash == _shown) return;
        _shown = drawnHash;

        (double came, double spilled, int files, int _) = FillSpill.Recent(days, 30);
        (DateOnly date, double spilled)? busiest = SpillData.Busiest(days);
        // Any total that is zero or below falls back to the nothing-spilled text.
        _panel.Summary   = spilled > 0 ? $"{SpillData.Text(spilled)} in {FillSpillUi.Plural(files, "file")} spilled in the last 30 days" : "Nothing spilled in the last 30 days";

        _tiles[0].Value.Text = SpillData.Text(spilled); _tiles[0].Label.Text = FillSpillUi.Plural(files, "file");
        // The plus sign appears only when came is above zero.
        _tiles[1].Value.Text = (came > 0 ? "+" : "") + SpillData.Text(came); _tiles[1].Label.Text = "new data in the cloud";
        // Always divides by 30, not by the number of days with data, so 3e9 bytes shows as 1e8 per
        // day.
        _tiles[2].Value.Text = SpillData.Text(spilled / 30); _tiles[2].Label.Text = "spilled, over 30 days";
        // A null busiest means no day qualified, so the tile shows a dash and "nothing spilled".
        _tiles[3].Value.Text = busiest is { } b ? SpillData.Text(b.spilled) : "—";
        _tiles[3].Label.Text = busiest is { } b1 ? SpillDash.When(b1.date) : "nothing spilled";

        // Both charts get the same series list.
        List<HourChart.Series> series = SpillDash.Series(drives);
        _spilled.Update(SpillDash.Values(drives, 30, d => d.Spilled), series,
            spilled > 0 ? $"{SpillData.Text(spilled)} spilled to the NAS in the last 30 days" : "Nothing has spilled in the last 30 days");
        _cameIn.Update(SpillDash.Values(drives, 30, d => d.InBytes), series,
            came > 0 ? $"{SpillData.Text(came)} came in during the last 30 days" : "Nothing new came in during the last 30 days");
    }
}
