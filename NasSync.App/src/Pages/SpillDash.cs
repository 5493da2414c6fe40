/*
 * Two dashboard cards that rebuild only when a fingerprint string of their inputs changes.
 * SpillServicesPanel groups cloud drives by service beside their fill bars. SpillKindsPanel takes
 * the spilled-file log of the last 30 days for the given drives and groups it by file kind. Each
 * Update either returns early or clears and rebuilds the panel body.
 */
using Microsoft.UI.Xaml.Controls;
using Windows.UI;
using NasSync.Core;
using NasSync.Core.Sync;
using NasSync.Core.Status;
using NasSync.Core.Storage;

namespace NasSync.App.Pages;

internal sealed class SpillServicesPanel : UserControl
{
    private readonly DashPanel _panel = new("fs.services", "\uE81E", Mac.C("MacBlue"),
        "Drives by Service", "FillSpillServices");
    /// <summary>
    /// Starts empty, and every computed key contains a "|", so the first Update always draws.
    /// </summary>
    private string _shown = "";

    public SpillServicesPanel()
    {
        Content = _panel;
    }

    public void Update(AppState st, IReadOnlyList<Pair> drives)
    {
        // Used space per drive Id is computed once and reused for the key, the totals and the
        // table; duplicate Ids would make ToDictionary throw.
        var used = drives.ToDictionary(p => p.Id, p => FillSpill.Used(st.Files, p.Id));
        // Today and the theme are in the key so the 30-day window rolls over at midnight, and
        // colours fetched through Mac.C are fetched again when the theme changes.
        var key = string.Join(",", drives.Select(p => p.Id + p.DisplayName + p.Local + p.Limit + used[p.Id]))
            + "|" + string.Join(",", SpillStats.Of(drives))
            + "|" + SpillDash.Today + "|" + Mac.IsDark;
        if (key == _shown) return;
        _shown = key;

        // Services keep the order in which drives first name them, so drives in services X, Y, X
        // give the rows X then Y.
        var services = new List<string>();
        foreach (var p in drives)
            if (!services.Contains(SpillStats.Service(p))) services.Add(SpillStats.Service(p));

        // A drive with no used figure counts as 0, and one with no LimitGB adds 0 GB to the plan
        // total.
        var totalUsed = used.Values.Sum(u => u ?? 0);
        var totalLimit = drives.Sum(p => p.LimitGB?.Item1 ?? 0);
        _panel.Summary = $"{FillSpillUi.Plural(drives.Count, "cloud drive")} on {FillSpillUi.Plural(services.Count, "service")} · {SpillData.Text(totalUsed)} used of {totalLimit:N0} GB";

        var teal = Mac.C("MacTeal");
        var rows = services.Select(s =>
        {
            var inService = drives.Where(p => SpillStats.Service(p) == s).ToList();
            // Only the spilled size and file count of the 30-day tuple are shown; a service with
            // nothing spilled gets a dash instead of a teal zero.
            var (_, spilled, files, _) = FillSpill.Recent(SpillStats.Of(inService), 30);
            return new[]
            {
                new Dash.Cell(s),
                Dash.Num(inService.Count),
                new(SpillData.Text(inService.Sum(p => used[p.Id] ?? 0))),
                new(inService.Sum(p => p.LimitGB?.Item1 ?? 0).ToString("N0") + " GB"),
                spilled > 0 ? new Dash.Cell(SpillData.Text(spilled), teal) : new Dash.Cell("–", null, true),
                Dash.Num(files, teal),
            };
        });
        // Cleared first so a rebuild replaces the old split instead of stacking a second one.
        _panel.Body.Children.Clear();
        _panel.Body.Children.Add(new DashSplit(
            Dash.Bars("How full · the full bar is where spilling starts", SpillStats.FullBars(drives, st), "No cloud drives set up"),
            Dash.Table(new[] { "Service", "Drives", "Used", "Plans", "Spilled · 30 days", "Files" }, rows)));
    }
}

internal sealed class SpillKindsPanel : UserControl
{
    private readonly DashPanel _panel = new("fs.kinds", "\uE8C8", Mac.C("MacPurple"),
        "Spilled by Kind", "FillSpillKinds");
    private string _shown = "";

    public SpillKindsPanel()
    {
        Content = _panel;
    }

    public void Update(IReadOnlyList<Pair> drives)
    {
        // Today minus 29 days gives a 30-day window that includes today; the invariant yyyy-MM-dd
        // form lets the ordinal comparison below order days as dates.
        var since = DateTime.Today.AddDays(-29).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var names = drives.Select(p => p.DisplayName).ToHashSet();
        var spilled = SpillStats.Files.Where(f => string.CompareOrdinal(f.Day, since) >= 0 && names.Contains(f.Pair)).ToList();
        var key = spilled.Count + "|" + spilled.LastOrDefault() + "|" + spilled.Sum(f => f.Bytes)
            + "|" + since + "|" + string.Join(",", names) + "|" + Mac.IsDark;
        if (key == _shown) return;
        _shown = key;

        // Grouped, because a plain extension leaves Word and Excel apart.
        var (rows, top) = SpillData.Kinds(spilled, FileKinds.GroupOf);
        var total = rows.Sum(k => k.Bytes);
        var count = rows.Sum(k => k.Files);
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        _panel.Summary = count == 0
            ? "Nothing spilled in the last 30 days"
            : FillSpillUi.Plural(count, "file") + ", " + SpillData.Text(total) + ", spilled in the last 30 days";

        // Bars are sized by bytes, but when every kind totals 0 bytes they fall back to file
        // counts, so three empty files still draw a bar of 3 labelled "3 files".
        var bars = rows.Select(k => new Dash.Bar(k.Group,
            total > 0 ? k.Bytes : k.Files,
            total > 0 ? SpillData.Text(k.Bytes) : k.Files.ToString("N0", culture) + " files",
            SpillDash.KindColor(k.Group), Glyph: FileKinds.GlyphOf(k.Group) ?? "\uE8A5")).ToList();
        var table = rows.Select(k => new Dash.Cell[]
        {
            new(k.Group),
            Dash.Num(k.Files),
            new(SpillData.Text(k.Bytes)),
            new(total > 0 ? (k.Bytes / total * 100).ToString("0") + "%" : "–", null, true),
        });

        var tableStack = new StackPanel { Spacing = 12 };
        tableStack.Children.Add(Dash.Table(new[] { "Kind", "Files", "Size", "Share" }, table));
        if (top.Length > 0)
        {
            var line = Mac.Secondary("Most spilled: " + top, "MacCaption", wrap: true);
            line.MaxLines = 2;
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(line, "FillSpillKindsTop");
            tableStack.Children.Add(line);
        }
        _panel.Body.Children.Clear();
        _panel.Body.Children.Add(new DashSplit(
            Dash.Bars("Size spilled by kind · last 30 days", bars, "Nothing has spilled in the last 30 days"),
            tableStack));
    }
}
