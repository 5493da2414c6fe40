/*
 * Shows one cloud drive's spills day by day: a bar for each day of the last 30 with the bytes that
 * went to the NAS that day, drawn by HourChart in its day mode with one series, and a line under
 * the caption saying the total. The days come in as SpillData.Filled gives them.
 */
using Microsoft.UI.Xaml.Controls;
using NasSync.Core.Status;
using NasSync.Core.Sync;

namespace NasSync.App.Pages;

/// <summary>
/// The spill episodes of one Fill & Spill pair: what spilled on each of the last 30 days.
/// </summary>
internal sealed class SpillChart : UserControl
{
    private const int Days = 30;

    public SpillChart(List<SpillDay> days, string name)
    {
        // 29 days back plus today: the same window as the Fill & Spill dashboard's daily charts.
        var chart = new HourChart($"Spilled per day · last {Days} days", $"Nothing has spilled in the last {Days} days",
            "FillSpillPairChart", name + ", spilled per day", false, false, Days - 1, SpillData.Marks);
        double spilled = days.Sum(d => (double)d.Spilled);
        int files = days.Sum(d => d.Files);
        chart.Update(
            days.Where(d => d.Spilled > 0).Select(d => new HourValue(SpillDash.Utc(d.Day), "spilled", d.Spilled)).ToList(),
            [new HourChart.Series("spilled", "Spilled to the NAS", Mac.C("MacTeal"))],
            spilled > 0
                ? $"{SpillData.Text(spilled)} in {FillSpillUi.Plural(files, "file")} spilled to the NAS in the last {Days} days"
                : $"Nothing has spilled in the last {Days} days");
        Content = chart;
    }
}
