/*
 * The main Dashboard card for Fill & Spill shows four number tiles, fill bars for the active cloud
 * drives and a 14-day chart of spilled size. Update reloads the spill statistics and works out the
 * drive lists and totals. It rewrites the tiles, summary and bars only when their fingerprint
 * changes, and hands the chart fresh values on every call.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NasSync.Core;
using NasSync.Core.Sync;

namespace NasSync.App.Pages;

// The Dashboard card for Fill & Spill.

internal sealed class SpillOverviewPanel : UserControl
{
    private readonly DashPanel _panel = new("dash.fillspill", "arrow.down.to.line",
        Mac.C("MacTeal"), "Fill & Spill", "FillSpillDash", ("fillspill", "Open Fill & Spill"));
    /// <summary>
    /// The constructor fills these through the out parameters of Dash.Tile, so all four entries are
    /// set before Update writes to them.
    /// </summary>
    private readonly (TextBlock Num, TextBlock Cap)[] _tiles = new (TextBlock, TextBlock)[4];
    private readonly ContentControl _bars = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private readonly HourChart _chart = new("Spilled per day · last 14 days",
        "Nothing has spilled in the last 14 days", "FillSpillDashChart", "Spilled per day",
        false, false, 13, SpillData.Marks);
    private string _shown = "";

    public SpillOverviewPanel()
    {
        _panel.Body.Children.Add(Dash.TileRow(
            Dash.Tile("Cloud drives on", "\uE753", Mac.C("MacTeal"), out _tiles[0].Num, out _tiles[0].Cap, "FillSpillDashOn"),
            Dash.Tile("Came in · 7 days", "\uE896", Mac.C("MacBlue"), out _tiles[1].Num, out _tiles[1].Cap, "FillSpillDashCameIn"),
            Dash.Tile("Spilled · 7 days", "arrow.down.to.line", Mac.C("MacTeal"), out _tiles[2].Num, out _tiles[2].Cap, "FillSpillDashSpilled"),
            Dash.Tile("Spilled so far", "\uEDA2", Mac.C("MacIndigo"), out _tiles[3].Num, out _tiles[3].Cap, "FillSpillDashTotal")));
        _panel.Body.Children.Add(new DashSplit(_bars, _chart));
        Content = _panel;
    }

    public void Update(AppState st)
    {
        // Runs before every SpillStats read in this method.
        SpillStats.Load(st);
        var s = st.Settings;
        // Only pairs whose local path CloudDrives.Service recognises count as cloud drives; the
        // next line drops paused ones, so bars, chart and totals cover active drives while the
        // first tile counts against all of them, e.g. "2 of 3" with one paused.
        var drives = s.FileSync.Pairs.Where(p => CloudDrives.Service(p.Local) is not null).ToList();
        var on = drives.Where(p => !p.LimitPaused).ToList();
        var active = on.Count(p => !p.LimitPaused);
        // Any configured NAS switches the summary destination from the paired drives to the NAS.
        var nas = s.Nas.All().Count > 0;
        var days = SpillData.Last(SpillStats.Of(on), 14);
        var plans = on.Sum(p => st.Files.MovedCount(p.Id));

        var key = string.Join(",", drives.Select(p => p.Id + p.DisplayName + p.Limit + FillSpill.Used(st.Files, p.Id)))
            + "|" + string.Join(",", days) + "|" + plans
            + "|" + st.Overview.FillSpill + "|" + nas + "|" + SpillDash.Today + "|" + Mac.IsDark;
        if (key != _shown)
        {
            _shown = key;
            // Seven-day totals come from the 14 days already fetched; a positive incoming size
            // gets a leading "+".
            var (toNas, gone, files, _) = FillSpill.Recent(days, 7);
            var dest = nas ? "the NAS" : "the paired drives";
            _panel.Summary = gone > 0
                ? SpillData.Text(gone) + " spilled to " + dest + " in the last 7 days"
                : "Nothing spilled in the last 7 days";

            _tiles[0].Num.Text = active + " of " + drives.Count;
            _tiles[0].Cap.Text = st.Overview.FillSpill.Words;
            _tiles[1].Num.Text = (toNas > 0 ? "+" : "") + SpillData.Text(toNas);
            _tiles[1].Cap.Text = "new data in the cloud";
            _tiles[2].Num.Text = SpillData.Text(gone);
            _tiles[2].Cap.Text = FillSpillUi.Plural(files, "file");
            _tiles[3].Num.Text = plans.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
            _tiles[3].Cap.Text = "files now on the NAS only";

            _bars.Content = Dash.Bars("How full · the full bar is where spilling starts",
                SpillStats.FullBars(on, st), "No cloud drives set up");
        }
        // This runs outside the key check, so the chart refreshes on every call; its caption falls
        // back to the empty-state text when the 14-day spilled sum is not positive.
        _chart.Update(SpillDash.Values(on, 14, d => d.Spilled), SpillDash.Series(on),
            SpillData.Last(SpillStats.Of(on), 14).Sum(d => d.Spilled) is > 0
                ? SpillData.Text(SpillData.Last(SpillStats.Of(on), 14).Sum(d => d.Spilled)) + " spilled in the last 14 days"
                : "Nothing has spilled in the last 14 days");
    }
}
