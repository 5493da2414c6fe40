/*
 * Builds a dashboard control that shows CPU and memory use from a usage log over the last 24
 * hours, as four value tiles, two per-part bar lists and two hourly charts. The constructor lays
 * out the controls once. Update can then be called repeatedly: it re-reads the log only when the
 * log file's write time changes or a minute has passed, and it redraws only when the sample count,
 * the last sample or the current minute differs from the last redraw. The colour and glyph arrays
 * each hold three entries, matched to parts by position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.UI.Xaml.Controls;
using NasSync.Core.Status;
using Windows.UI;

namespace NasSync.App.Pages;

/// <summary>
/// The CPU and memory panel, fed by the agent's usage log: what NAS Sync
/// is using, by part, over the last day.
/// </summary>
sealed class UsagePanel : UserControl
{
    private readonly UsageLog _log = UsageLog.Default;
    private readonly DashPanel _panel = new("dash.usage", "gauge.with.dots.needle.33percent",
        Mac.C("MacIndigo"), "CPU & Memory", "Usage");

    /// <summary>The tile pairs, in the order they are filled.</summary>
    private readonly (TextBlock, TextBlock)[] _tiles = new (TextBlock, TextBlock)[4];
    private readonly ContentControl _cpuBars =
        new() { HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch };
    private readonly ContentControl _memBars =
        new() { HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch };
    private readonly HourChart _cpuChart = new("Average CPU per hour · last 24 hours",
        "The chart fills in over the next hours", "UsageCpuChart", "Average CPU per hour", true);
    private readonly HourChart _memChart = new("Average memory per hour · last 24 hours",
        "The chart fills in over the next hours", "UsageMemoryChart", "Average memory per hour",
        false);

    /// <summary>
    /// Holds the last successful load, so a failed reload keeps showing the older data.
    /// </summary>
    private List<UsageSample> _samples = new();
    /// <summary>
    /// Both times start at MinValue, so the first Update always loads the log because the
    /// one-minute age check is already passed.
    /// </summary>
    private DateTime _fileTime = DateTime.MinValue;
    private DateTime _loadedAt = DateTime.MinValue;
    /// <summary>
    /// Starts empty, so the first Update always redraws.
    /// </summary>
    private string _shown = "";

    public UsagePanel()
    {
        // Tile order here fixes the _tiles indexes that Update writes to: 0 and 1 for CPU, 2 and 3
        // for memory.
        _panel.Body.Children.Add(Dash.TileRow(
            Dash.Tile("CPU now", "cpu", Mac.C("MacIndigo"), out _tiles[0].Item1, out _tiles[0].Item2, "UsageCpuNow"),
            Dash.Tile("Average CPU", "chart.line.uptrend.xyaxis", Mac.C("MacBlue"), out _tiles[1].Item1, out _tiles[1].Item2, "UsageCpuAverage"),
            Dash.Tile("Memory now", "memorychip", Mac.C("MacTeal"), out _tiles[2].Item1, out _tiles[2].Item2, "UsageMemoryNow"),
            Dash.Tile("Average memory", "memorychip.fill", Mac.C("MacMint"), out _tiles[3].Item1, out _tiles[3].Item2, "UsageMemoryAverage")));
        _panel.Body.Children.Add(new DashSplit(_cpuBars, _memBars));
        _panel.Body.Children.Add(_cpuChart);
        _panel.Body.Children.Add(_memChart);
        Content = _panel;
    }

    /// <summary>Per-part colours: the app, then the agent, then the helper.</summary>
    private static Color[] CpuColors => [Mac.C("MacIndigo"), Mac.C("MacOrange"), Mac.C("MacCyan")];
    private static Color[] MemoryColors => [Mac.C("MacMint"), Mac.C("MacPurple"), Mac.C("MacYellow")];

    /// <summary>
    /// One glyph per part, in the same order as the colour arrays.
    /// </summary>
    private static readonly string[] PartGlyphs = ["macwindow", "gearshape.2.fill", "\uE895"];

    /// <summary>The first part is shown as "App" in the hour charts.</summary>
    private static string ChartName(string part) => part == UsageStats.Parts[0] ? "App" : part;

    /// <summary>Reload the log's recent window (the file's modify time
    /// changes whenever the agent writes, so an idle log is not re-read on
    /// every frame) and redraw.</summary>
    public void Update()
    {
        // A missing file yields MinValue. Reloads then happen only through the one-minute timer.
        var stamp = File.Exists(_log.File) ? File.GetLastWriteTimeUtc(_log.File) : DateTime.MinValue;
        if (stamp != _fileTime || DateTime.UtcNow - _loadedAt > TimeSpan.FromMinutes(1))
        {
            var s = _log.Since(DateTime.UtcNow.AddHours(-24));
            // When Since returns null, the samples and both times stay unchanged, so the next call
            // tries again.
            if (s is not null) { _samples = s; _fileTime = stamp; _loadedAt = DateTime.UtcNow; }
        }
        var samples = _samples;
        // Adding whole minutes since the epoch makes the view refresh at least once a minute even
        // if the log is idle. For example, 120 samples at minute 29000000 give "120|…|29000000",
        // and the key changes a minute later.
        var shown = $"{samples.Count}|{samples.LastOrDefault()}|{(long)(DateTime.UtcNow - DateTime.UnixEpoch).TotalMinutes}";
        if (shown == _shown) return;
        _shown = shown;

        _panel.Summary = UsageStats.Subtitle(samples);
        // The last sample counts as current only if it is under five minutes old; otherwise the
        // "now" tiles show a dash.
        var now = samples.LastOrDefault() is { Utc: var u } last && DateTime.UtcNow - u < TimeSpan.FromMinutes(5) ? last : null;
        _tiles[0].Item1.Text = now is null ? "—" : UsageStats.Percent(now.Cpu);
        _tiles[0].Item2.Text = "of one core";
        _tiles[1].Item1.Text = samples.Count == 0 ? "—" : UsageStats.Percent(samples.Average(x => x.Cpu));
        _tiles[1].Item2.Text = samples.Count == 0 ? "Measuring…" : $"peak {UsageStats.Percent(samples.Max(x => x.Cpu))}";
        _tiles[2].Item1.Text = now is null ? "—" : Words.Gb((long)now.Mem);
        _tiles[2].Item2.Text = "app, agent and runs";
        _tiles[3].Item1.Text = samples.Count == 0 ? "—" : Words.Gb((long)samples.Average(x => x.Mem));
        _tiles[3].Item2.Text = samples.Count == 0 ? "Measuring…" : $"peak {Words.Gb((long)samples.Max(x => x.Mem))}";

        var cpuColors = CpuColors;
        var memColors = MemoryColors;
        // No samples skips ByPart and gives an empty list, so both bar lists show "Measuring…".
        var parts = samples.Count == 0 ? [] : UsageStats.ByPart(samples);
        _cpuBars.Content = Dash.Bars("Average CPU by part", parts.Select((p, i) => new Dash.Bar(
            p.Name, p.Cpu, UsageStats.Percent(p.Cpu), cpuColors[i], Glyph: PartGlyphs[i]))
            .ToList(), "Measuring…");
        _memBars.Content = Dash.Bars("Average memory by part", parts.Select((p, i) => new Dash.Bar(
            p.Name, p.Mem, Words.Gb((long)p.Mem), memColors[i], Glyph: PartGlyphs[i]))
            .ToList(), "Measuring…");
        // The boolean passed to PerHour is false for CPU and true for memory. Series come from
        // UsageStats.Parts, not parts, so the chart gets every series even when there are no
        // samples; its text is then empty.
        _cpuChart.Update(UsageStats.PerHour(samples, false),
            [.. UsageStats.Parts.Select((p, i) => new HourChart.Series(p, ChartName(p), cpuColors[i]))],
            samples.Count == 0 ? "" :
            $"NAS Sync averaged {UsageStats.Percent(samples.Average(x => x.Cpu))} of one core: " +
            string.Join(", ", parts.Select(p => $"{p.Name} {UsageStats.Percent(p.Cpu)}")) + ".");
        _memChart.Update(UsageStats.PerHour(samples, true),
            [.. UsageStats.Parts.Select((p, i) => new HourChart.Series(p, ChartName(p), memColors[i]))],
            samples.Count == 0 ? "" :
            $"NAS Sync averaged {Words.Gb((long)samples.Average(x => x.Mem))} of memory: " +
            string.Join(", ", parts.Select(p => $"{p.Name} {Words.Gb((long)p.Mem)}")) + ".");
    }
}
