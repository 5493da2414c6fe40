/*
 * Draws two hover-aware bar charts on a shared BastionChart base: a stacked thirty-day count of
 * files moved in, copied in and sent out, and a column per copy run sized by bytes. Each Draw
 * clears its slot list, gets a value-to-y function from a base axis helper, re-adds the hover Band
 * hidden, then records each column's horizontal range while drawing bars. PointAt later finds the
 * pointer in those ranges, shows the Band over the hit column and passes a one-line summary to
 * Say, or hides both when the pointer leaves. Both charts reserve 64 pixels on the left and 8 on
 * the right of the given width.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using NasSync.Core;
using NasSync.Core.Bastion;
using NasSync.Core.Status;
using Windows.Foundation;

namespace NasSync.App.Pages;

/// <summary>
/// What Bastion moved for, each day of the last month: one column per day,
/// what moved in on the bottom - arrivers and copies apart - and what went
/// out at the top.
/// </summary>
internal sealed class BastionDayChart : BastionChart
{
    /// <summary>
    /// Order here is the stacking order from the bottom and the order of hover text; the labels
    /// double as keys in _days and match what What returns.
    /// </summary>
    private static readonly (string Label, string Color)[] Kinds =
    {
        ("Moved in", "MacTeal"), ("Copied in", "MacBlue"), ("Out", "MacOrange"),
    };
    /// <summary>
    /// Counts keyed by day and one of the Kinds labels; a missing key reads as zero.
    /// </summary>
    private readonly Dictionary<(DateOnly Day, string Kind), int> _days;
    /// <summary>
    /// Horizontal extent of each day's column, filled by Draw and read by PointAt, so hovering
    /// finds nothing until a draw has run.
    /// </summary>
    private readonly List<(double Left, double Right, DateOnly Day)> _slots = new();

    /// <summary>The files of each event counted on its local day under its kind.</summary>
    public BastionDayChart(IReadOnlyList<BastionEvent> events)
        : base("In and out, last 30 days", 120, "BastionDayChart", "Files in and out, last 30 days",
            Kinds.Select(k => (k.Label, Mac.C(k.Color))).ToList())
    {
        _days = new();
        foreach (var e in events)
        {
            var key = (DateOnly.FromDateTime(e.At.ToLocalTime()), What(e));
            _days[key] = _days.GetValueOrDefault(key) + e.Files;
        }
        Describe(string.Join(", ", Kinds.Select(KindTotal)));
    }

    /// <summary>
    /// Any "out" event counts as Out whatever Moved says; only inbound events split on Moved.
    /// </summary>
    public static string What(BastionEvent e)
        => e.Kind == "out" ? "Out" : e.Moved ? "Moved in" : "Copied in";

    /// <summary>
    /// Local calendar date, read afresh on each access, so the window moves at local midnight on
    /// the next draw.
    /// </summary>
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Now);

    protected override void Draw(double w)
    {
        _slots.Clear();
        // Twenty-nine days back plus today gives thirty columns, oldest on the left.
        var from = Today.AddDays(-29);
        var plot = w - 64 - 8;
        // A width of 472 leaves 400 pixels, so each day gets about 13.3.
        var slot = plot / 30;
        var counts = Enumerable.Range(0, 30)
            .Select(i => Kinds.Sum(k => _days.GetValueOrDefault((from.AddDays(i), k.Label)))).ToList();
        // Scaled to the busiest day's total, so the tallest stack sets the axis.
        var count = CountAxis(counts.Max(), w);
        Plot.Children.Add(Band);
        Band.Visibility = Visibility.Collapsed;

        // When the columns are narrow the axis has to skip days or the names
        // run into each other.
        var step = new[] { 1, 2, 3, 5, 7, 10 }.FirstOrDefault(n => slot * n >= 52, 10);
        var labels = new List<(string, double)>();
        // Counting down from 29 keeps today always labelled; with 13.3-pixel slots, 5 is the first
        // step reaching 52 pixels, so days 29, 24 and so on down to 4 get names.
        for (var i = 29; i >= 0; i -= step)
            labels.Add((from.AddDays(i).ToString("MMM d", CultureInfo.CurrentCulture), 64 + slot * i + slot / 2));
        // Reversed so labels run left to right.
        labels.Reverse();
        DateLabels(labels, w);

        // Bar width is the slot less 3 pixels, kept between 2 and 16; a 13.3 slot gives 10.3,
        // centred by the next line.
        var cap = Math.Max(2, Math.Min(16, slot - 3));
        for (var i = 0; i < 30; i++)
        {
            var day = from.AddDays(i);
            var left = 64 + slot * i + (slot - cap) / 2;
            // The hover range covers the whole slot, wider than the bar.
            _slots.Add((64 + slot * i, 64 + slot * (i + 1), day));
            // Empty kinds are dropped so the gap and the topmost flag count only drawn segments.
            var kinds = Kinds
                .Select(k => (k.Color, Count: _days.GetValueOrDefault((day, k.Label))))
                .Where(p => p.Count > 0).ToList();
            double at = 0;
            for (var j = 0; j < kinds.Count; j++)
            {
                // Every segment above the bottom one loses 2 pixels at its base, leaving a gap
                // over the one below.
                var gap = at > 0 ? 2 : 0;
                // The top edge is the y of the running total after this kind; the last argument is
                // true only for the highest segment.
                Bar(left, count(at + kinds[j].Count), cap, count(at) - count(at + kinds[j].Count) - gap,
                    Mac.B(kinds[j].Color), j == kinds.Count - 1);
                at += kinds[j].Count;
            }
        }
    }

    protected override void PointAt(double? x)
    {
        // Ranges are half-open, so a pointer on a boundary belongs to the right-hand day; null
        // means the pointer left.
        var hover = x is { } px ? _slots.FindIndex(s => px >= s.Left && px < s.Right) : -1;
        // Nothing is redrawn while the pointer stays in the same column.
        if (hover == Hover) return;
        Hover = hover;
        if (hover < 0) { Band.Visibility = Visibility.Collapsed; Say(null); return; }
        var (left, right, day) = _slots[hover];
        ShowBand(left, right);
        var parts = Kinds.Select(k => (Label: k.Label, Count: _days.GetValueOrDefault((day, k.Label))))
            .Where(p => p.Count > 0).ToList();
        var when = day.ToString("ddd, MMM d", CultureInfo.CurrentCulture);
        Say(parts.Count == 0
            ? $"{when}  ·  nothing in or out"
            : when + "  ·  " + string.Join("  ·  ", parts.Select(p => p.Label.ToLowerInvariant() + " " + StatusRules.Count(p.Count, "file"))));
    }

    private string KindTotal((string Label, string Color) k)
        => k.Label + ": " + StatusRules.Count(_days.Where(d => d.Key.Kind == k.Label).Sum(d => d.Value), "file");
}

/// <summary>
/// What each run that Bastion actually carried copied, to the NAS or off it:
/// a column per run, and pointing at one says how much it moved and how long
/// that took.
/// </summary>
internal sealed class BastionCopyChart : BastionChart
{
    private readonly IReadOnlyList<BastionCopyRun> _runs;
    private readonly List<(double Left, double Right)> _slots = new();

    public BastionCopyChart(IReadOnlyList<BastionCopyRun> runs)
        : base("Copied each time it locked", 100, "BastionCopyChart", "Copied each time it locked",
            new ValueArray<(string Label, Windows.UI.Color Color)>(("Up to date", Mac.C("MacBlue")), ("Didn't finish", Mac.C("MacOrange"))))
    {
        // Copied into a new list so later changes to the caller's list leave the chart unchanged.
        _runs = runs.ToList();
        Describe((_runs.Count == 1 ? "1 copy" : $"{_runs.Count:N0} copies") + ", "
            + Words.Gb((long)_runs.Sum(r => r.Bytes)) + " in all");
    }

    protected override void Draw(double w)
    {
        _slots.Clear();
        // Max needs at least one run; the largest run sets the axis.
        var bytes = SizeAxis(_runs.Max(r => r.Bytes), w);
        Plot.Children.Add(Band);
        Band.Visibility = Visibility.Collapsed;
        // At least eight slots share the width, so three runs on 400 pixels get 50 each and sit
        // left aligned instead of widening.
        var slot = (w - 64 - 8) / Math.Max(_runs.Count, 8);
        // Bars run from 2 to 18 pixels with 4 kept clear between neighbours.
        var cap = Math.Max(2, Math.Min(18, slot - 4));
        for (var i = 0; i < _runs.Count; i++)
        {
            var left = 64 + slot * i;
            // Slots are recorded even for zero-byte runs, so those can still be pointed at.
            _slots.Add((left, left + slot));
            var run = _runs[i];
            // A run that copied nothing sits on the floor rather than as a sliver.
            if (run.Bytes > 0)
                Bar(left + (slot - cap) / 2, bytes(run.Bytes), cap, bytes(0) - bytes(run.Bytes), Mac.B(run.Ok ? "MacBlue" : "MacOrange"), true);
        }
    }

    protected override void PointAt(double? x)
    {
        var hover = x is { } px ? _slots.FindIndex(s => px >= s.Left && px < s.Right) : -1;
        if (hover == Hover) return;
        Hover = hover;
        if (hover < 0) { Band.Visibility = Visibility.Collapsed; Say(null); return; }
        ShowBand(_slots[hover].Left, _slots[hover].Right);
        var run = _runs[hover];
        // The run time is shown in local time; a run that did not finish gets an extra note.
        var when = run.At.ToLocalTime();
        Say(when.ToString("MMM d", CultureInfo.CurrentCulture) + " at " + when.ToString("t", CultureInfo.CurrentCulture) + "  ·  "
            + Words.Gb((long)run.Bytes) + " in " + Words.Seconds(run.Seconds) + (run.Ok ? "" : "  ·  didn't finish"));
    }
}
