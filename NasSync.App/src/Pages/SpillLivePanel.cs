/*
 * Builds a hidden-by-default dashboard card and refreshes it from app state. The constructor
 * assembles four tiles, a chart and a row stack inside one panel. Update matches each drive with
 * its run in st.Spills and collapses the card when none has one. Otherwise it totals speeds and
 * remaining bytes over unfinished runs, rewrites the tiles, and passes every matched run to the
 * chart and ShowRows.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using NasSync.Core;
using NasSync.Core.Status;

namespace NasSync.App.Pages;

sealed partial class SpillLivePanel : UserControl
{
    readonly DashPanel _panel;
    /// <summary>
    /// _leftTitle is kept so the last tile can switch its heading between "Left this run" and
    /// "Moved last run".
    /// </summary>
    readonly TextBlock _nowValue, _nowDetail, _nasValue, _nasDetail, _downValue, _downDetail, _leftTitle, _leftValue, _leftDetail;
    readonly SpillLiveChart _chart;
    readonly StackPanel _rows;
    readonly Dictionary<string, (TextBlock Drive, TextBlock Pair, TextBlock Moved)> _rowParts = new(System.StringComparer.Ordinal);
    string _rowsKey = "";

    public SpillLivePanel()
    {
        _panel = new DashPanel("fs.live", "\uE9D9", Mac.C("MacTeal"), "Live", "FillSpillLive");
        _chart = new SpillLiveChart();
        _rows = new StackPanel { Spacing = 6 };
        // The card starts collapsed and becomes visible only once Update finds at least one run.
        Visibility = Visibility.Collapsed;
        AutomationProperties.SetAutomationId(this, "FillSpillLivePanel");

        var left = Dash.Tile("Left this run", "\uE823", Mac.C("MacIndigo"), out _leftValue, out _leftDetail, "FillSpillLiveLeft");
        // Reaches the tile's title by position in its tree; if Dash.Tile's layout changes shape,
        // these casts throw.
        _leftTitle = (TextBlock)((Grid)((StackPanel)left.Child).Children[0]).Children[1];
        _panel.Body.Children.Add(Dash.TileRow(
            Dash.Tile("Spilling now", "arrow.down.to.line", Mac.C("MacTeal"), out _nowValue, out _nowDetail, "FillSpillLiveNow"),
            Dash.Tile("To the NAS now", "gauge.with.dots.needle.33percent", Mac.C("MacBlue"), out _nasValue, out _nasDetail, "FillSpillLiveToNas"),
            Dash.Tile("Downloading now", "\uE896", Mac.C("MacMint"), out _downValue, out _downDetail, "FillSpillLiveDownloading"),
            left));
        _panel.Body.Children.Add(_chart);
        _panel.Body.Children.Add(_rows);
        Content = _panel;
    }

    // Live rewrites every Cloud moved row and the throughput graph each tick,
    // so do nothing at all when no drive is spilling.
    public void Update(AppState st, IReadOnlyList<Pair> drives)
    {
        var names = SpillStats.Names(drives);
        var live = new List<(Pair Pair, SpillLiveRun Run, Windows.UI.Color Color, string Name)>();
        // The loop index picks the colour, so a drive keeps the colour of its place in drives even
        // when earlier drives have no run.
        for (var i = 0; i < drives.Count; i++)
        {
            var pair = drives[i];
            if (st.Spills.TryGetValue(pair.Id, out var run))
                live.Add((pair, run, SpillStats.ColorAt(i), names.GetValueOrDefault(pair.Id) ?? pair.DisplayName));
        }

        if (live.Count == 0)
        {
            Visibility = Visibility.Collapsed;
            return;
        }

        Visibility = Visibility.Visible;
        // Finished runs stay in live, so they still count toward moved, the chart and the rows,
        // but not toward speeds or what is left.
        var active = live.Where(r => r.Run.FinishedUtc is null).ToList();
        var speed = active.Sum(r => r.Run.Speed);
        var down = active.Sum(r => r.Run.DownloadSpeed);
        // The card's job is progress: what the current run has left
        var left = active.Sum(r => System.Math.Max(0L, r.Run.Run.Need - r.Run.Run.ToNas));
        var moved = live.Sum(r => r.Run.Run.ToNas);

        _panel.Summary = active.Count == 0
            ? "No drive is spilling now; the last run is shown"
            : $"{FillSpillUi.Plural(active.Count, "drive")} spilling · {SpillLiveWords.Speed(speed)} to the NAS";

        _nowValue.Text = $"{active.Count} of {drives.Count}";
        _nowDetail.Text = active.Count == 0 ? "between runs" : "cloud drives";
        _nasValue.Text = SpillLiveWords.Speed(speed);
        _nasDetail.Text = "all drives together";
        _downValue.Text = SpillLiveWords.Speed(down);
        _downDetail.Text = "from the cloud";
        _leftTitle.Text = active.Count == 0 ? "Moved last run" : "Left this run";
        // With no active run, the tile shows the moved total and its heading reads "Moved last
        // run".
        _leftValue.Text = Words.Size(active.Count == 0 ? moved : left);
        _leftDetail.Text = active.Count == 0 ? "all drives" : Words.Size(moved) + " moved so far";

        _chart.Show([.. live.Select(r => (r.Name, r.Run, r.Color))]);
        ShowRows(st, live);
    }
}
