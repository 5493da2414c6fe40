/*
 * Turns recorded sync runs into chart data and the words around it. PerfRanges puts runs into day,
 * hour or minute buckets in local time, cuts dense run lists down to each line's extremes per time
 * slot, and places time-axis ticks. ChartScale rounds value axes, and ChartCurve finds the Bezier
 * control points for a monotone line. PerfText formats footnotes, hover text, speeds and axis
 * labels. Unit(hours) is the shared key: Bars, Footnote and BarHover all call it, so a range's
 * buckets and its wording agree. Times come in and go out as UTC and become local time only for
 * flooring and display.
 */
using System.Globalization;
using NasSync.Core.Sync;

namespace NasSync.Core.Status;

/// <summary>The labelled time ranges the chart's picker offers, and the bucketing and
/// thinning of runs for them. Thinning drops runs rather than averaging them, so the
/// extremes of each time slot survive.</summary>
public static class PerfRanges
{
    /// <summary>
    /// Default is also an entry in All, so Label(Default) gives "24 hours".
    /// </summary>
    public const int Default = 24;

    /// <summary>Every range offered, in picker order.</summary>
    public static IReadOnlyList<(int Hours, string Label)> All { get; } =
    [
        (1, "1 hour"),
        (6, "6 hours"),
        (12, "12 hours"),
        (Default, "24 hours"),
        (168, "7 days"),
        (720, "30 days"),
    ];

    /// <summary>
    /// When no range matches, FirstOrDefault returns the default tuple, whose Label is null, and
    /// that null is what lets the ?? fallback run. For example, Label(48) gives "48 hours".
    /// </summary>
    public static string Label(int hours) =>
        // A range not in the list reads as its hours.
        All.FirstOrDefault(r => r.Hours == hours).Label ?? hours + " hours";

    /// <summary>The granularity to aggregate this range by: days for ranges over a day,
    /// hours for those over six hours, minutes for the rest.</summary>
    public static string Unit(int hours) =>
        hours > 24 ? "day" : hours > 6 ? "hour" : "minute";

    /// <summary>
    /// Buckets runs by the range's time unit, summing copied and deleted and counting runs -
    /// so a month of a busy pair is a count of cheap summary rows instead of a month of
    /// detail rows.
    /// </summary>
    public static List<PerfBar> Bars(IEnumerable<RunRecord> runs, int hours)
    {
        // The bounds are strict: 168 gives "day", 12 gives "hour", and 6 gives "minute".
        var unit = Unit(hours);
        // Grouping uses the floored local time, so day buckets start at local midnight. Each key
        // goes back to UTC only when its PerfBar is built.
        return runs
            .GroupBy(r => Floor(r.StartUtc.ToLocalTime(), unit))
            .OrderBy(g => g.Key)
            .Select(g =>
            {
                // A bucket ends one unit after its floor on the local clock. For example, an hour
                // bucket starting at 14:00 ends at 15:00.
                var end = unit == "day" ? g.Key.AddDays(1)
                    : unit == "hour" ? g.Key.AddHours(1)
                    : g.Key.AddMinutes(1);
                // Arguments are start, end, total Files, total Deletes and the number of runs in
                // the bucket.
                return new PerfBar(
                    g.Key.ToUniversalTime(),
                    end.ToUniversalTime(),
                    g.Sum(r => r.Files),
                    g.Sum(r => r.Deletes),
                    g.Count());
            })
            .ToList();
    }

    /// <summary>
    /// Keeps the runs worth drawing once there are too many to place distinctly - the lowest
    /// and highest value of each line in each time slot, plus the line's last run. Never
    /// averages. Up to 600 runs are all kept; above that the slot grows from 15 to 30 to 60
    /// seconds per hour of range until at most 1000 runs remain.
    /// </summary>
    public static List<RunRecord> Thinned(
        IReadOnlyList<RunRecord> runs,
        int hours,
        Func<RunRecord, double> value,
        Func<RunRecord, string>? line = null)
    {
        const int Threshold = 600, Ceiling = 1000;
        // At or below 600 runs, a copy of the whole list comes back unthinned.
        if (runs.Count <= Threshold) return runs.ToList();

        var kept = new List<RunRecord>();
        // For a 24-hour range the slots are 360 s, then 720 s, then 1440 s. If 60 seconds per hour
        // still leaves more than 1000 runs, that last result is returned anyway. Math.Max keeps
        // the slot at least 15 seconds when hours is zero or negative.
        foreach (var factor in new[] { 15.0, 30, 60 })
        {
            kept = Thinned(runs, TimeSpan.FromSeconds(Math.Max(1, hours) * factor), value, line);
            if (kept.Count <= Ceiling) break;
        }
        return kept;
    }

    /// <summary>
    /// Works in a single pass, so each line's runs are expected in time order. A slot closes when
    /// that line's next run falls in another slot. If a line returns to an earlier slot, that slot
    /// starts over rather than merging.
    /// </summary>
    internal static List<RunRecord> Thinned(
        IReadOnlyList<RunRecord> runs,
        TimeSpan step,
        Func<RunRecord, double> value,
        Func<RunRecord, string>? line = null)
    {
        // The flags are indexed by input position, so the result keeps the input order.
        var keep = new bool[runs.Count];
        // Per line: the slot's index, plus the slot's lowest, highest and most recent run.
        var slots = new Dictionary<string, (long Slot, int Low, int High, int Last)>(StringComparer.Ordinal);

        for (int i = 0; i < runs.Count; i++)
        {
            // Counts whole steps since the Unix epoch. With a 6-minute step, runs at 10:01 and
            // 10:05 share a slot and a run at 10:07 starts the next one.
            var slot = (runs[i].StartUtc - DateTime.UnixEpoch).Ticks / step.Ticks;
            // Without a line selector, runs are grouped by their Pair.
            var group = line?.Invoke(runs[i]) ?? runs[i].Pair;
            var found = slots.TryGetValue(group, out var s);
            if (found && s.Slot == slot)
            {
                // Strictly beyond, so the earliest of equal values wins.
                var v = value(runs[i]);
                slots[group] = (slot,
                    v < value(runs[s.Low]) ? i : s.Low,
                    v > value(runs[s.High]) ? i : s.High,
                    i);
            }
            else
            {
                // Leaving a slot keeps only its low and high. Its last run survives only if it is
                // one of those, so the lone "last" kept is each line's final run.
                if (found)
                    keep[s.Low] = keep[s.High] = true;
                slots[group] = (slot, i, i, i);
            }
        }

        // The slots still open at the end keep their low, high and last run.
        foreach (var s in slots.Values)
            keep[s.Low] = keep[s.High] = keep[s.Last] = true;

        return runs.Where((_, i) => keep[i]).ToList();
    }

    /// <summary>
    /// The floors are built with DateTimeKind.Local, and Date keeps the Kind, so the later
    /// ToUniversalTime converts correctly.
    /// </summary>
    private static DateTime Floor(DateTime local, string unit) => unit switch
    {
        "day" => local.Date,
        "hour" => new DateTime(local.Year, local.Month, local.Day, local.Hour, 0, 0, DateTimeKind.Local),
        _ => new DateTime(local.Year, local.Month, local.Day, local.Hour, local.Minute, 0, DateTimeKind.Local),
    };

    /// <summary>Time-axis ticks on whole steps of local time: the smallest step that leaves
    /// at most seven intervals across the span, aligned to the day for steps under a day and
    /// starting at midnight otherwise.</summary>
    public static List<DateTime> Ticks(DateTime startUtc, DateTime endUtc)
    {
        var span = endUtc - startUtc;
        // Example: a 24-hour span gives 8 intervals at 180 minutes, which is too many, so 240
        // minutes is picked for 6 intervals. Spans too long for even the 10080-minute step fall
        // back to 7 days.
        var step = new[] { 5, 10, 15, 30, 60, 120, 180, 240, 360, 720, 1440, 2880, 7200, 10080 }
            .Select(m => TimeSpan.FromMinutes(m))
            .FirstOrDefault(s => span / s <= 7, TimeSpan.FromDays(7));

        var local = startUtc.ToLocalTime();
        // A step of 240 with a local start of 09:37 gives floor(577/240)=2, so the first tick is
        // 08:00. Steps of a day or more start at local midnight.
        var first = step < TimeSpan.FromDays(1)
            ? local.Date.AddMinutes(Math.Floor(local.TimeOfDay.TotalMinutes / step.TotalMinutes) * step.TotalMinutes)
            : local.Date;

        var ticks = new List<DateTime>();
        // The first tick can fall before the start, so ticks earlier than startUtc are skipped.
        // Every tick is returned in UTC.
        for (var t = first; t.ToUniversalTime() <= endUtc; t = t.Add(step))
            if (t.ToUniversalTime() >= startUtc)
                ticks.Add(t.ToUniversalTime());
        return ticks;
    }
}

/// <summary>Rounded axis maximums.</summary>
public static class ChartScale
{
    /// <summary>A rounded axis maximum and gridline step: the step is 1, 2, 2.5, 5 or 10
    /// times a power of ten, the maximum the first multiple of it at or above the value.</summary>
    public static (double Max, double Step) Nice(double max, int steps = 4)
    {
        // NaN, zero and negative maximums all get a fixed 0-to-1 axis in quarters.
        if (double.IsNaN(max) || max <= 0) return (1, 0.25);
        var rough = max / steps;
        var power = Math.Pow(10, Math.Floor(Math.Log10(rough)));
        // Example: max 730 with 4 steps gives rough 182.5 and power 100, so step 200 and max
        // ceil(3.65)·200 = 800. The 0.999 tolerance lets a rough value a hair above a multiple
        // still pick that multiple.
        var step = new[] { 1.0, 2, 2.5, 5, 10 }.Select(m => m * power).First(s => s >= rough * 0.999);
        // The 1e-9 keeps an exact multiple from rising a step. For example, 800/200 stays 4 and
        // gives 800.
        return (Math.Ceiling(max / step - 1e-9) * step, step);
    }
}

/// <summary>The cubic segments a monotone chart line is drawn with. The slopes are limited,
/// so a swing between two samples stays between them, and a stretch of equal points stays
/// flat.</summary>
public static class ChartCurve
{
    /// <summary>The two control points of each segment's cubic Bezier, set from the slope at
    /// each of its ends. Returns none for fewer than two points.</summary>
    public static List<(double C1x, double C1y, double C2x, double C2y)> Controls(IReadOnlyList<(double X, double Y)> points)
    {
        // n is the number of segments.
        var n = points.Count - 1;
        if (n < 1) return [];

        var slope = new double[points.Count];

        // The sign sum is 0 when the neighbouring secants differ in sign or one is flat, so peaks
        // and plateaus get a flat tangent. Otherwise the slope is ±min(2|d1|, 2|d2|, |middle|).
        // Example: d1=1, d2=3, equal widths give middle 2 and slope 2.
        for (int i = 1; i < n; i++)
        {
            var d1 = Between(i - 1);
            var d2 = Between(i);
            var w1 = points[i].X - points[i - 1].X;
            var w2 = points[i + 1].X - points[i].X;
            // Weights each secant by the other side's width, and falls back to 0 when both widths
            // are zero.
            var middle = w1 + w2 > 0 ? (d1 * w2 + d2 * w1) / (w1 + w2) : 0;
            slope[i] = (Math.Sign(d1) + Math.Sign(d2))
                * Math.Min(Math.Min(Math.Abs(d1), Math.Abs(d2)), Math.Abs(middle) / 2);
        }

        // An end with nothing past it gets the slope its single segment gives.
        slope[0] = n == 1 ? Between(0)
            : (3 * Between(0) - slope[1]) / 2;
        // With one segment both ends take its secant, so it draws straight. Otherwise, for
        // example, d=1 next to an inner slope of 2 gives (3−2)/2 = 0.5.
        slope[n] = n == 1 ? Between(0)
            : (3 * Between(n - 1) - slope[n - 1]) / 2;

        var curves = new List<(double C1x, double C1y, double C2x, double C2y)>(n);
        for (int i = 0; i < n; i++)
        {
            // Control points sit one third of the segment's width along each end's tangent, which
            // turns the Hermite ends into a cubic Bezier.
            var t = (points[i + 1].X - points[i].X) / 3;
            curves.Add((points[i].X + t, points[i].Y + t * slope[i],
                        points[i + 1].X - t, points[i + 1].Y - t * slope[i + 1]));
        }
        return curves;

        // A zero or backward step in X counts as flat instead of dividing by zero.
        double Between(int i) => points[i + 1].X > points[i].X
            ? (points[i + 1].Y - points[i].Y) / (points[i + 1].X - points[i].X) : 0;
    }
}

/// <summary>Wording for the performance chart - its picker, footnote and tooltips -
/// free of the UI framework, so the numbers and the words can be tested.</summary>
public static class PerfText
{
    /// <summary>What the metric's bars or dots mean, beside the picker.</summary>
    public static string Footnote(string metric, int hours) => metric switch
    {
        "throughput" => "Copy speed for runs that copied data. Runs with nothing to copy aren't shown.",
        "duration" => "How long each run took, including checking both sides for changes.",
        _ => "Files copied or updated (solid) and deleted (light), per " + PerfRanges.Unit(hours) + ".",
    };

    /// <summary>What a dot says when the pointer reaches it.</summary>
    public static string Hover(RunRecord r, string pairName)
    {
        // The fields appear in fixed order (time, pair, duration, counts with size) and are joined
        // by a spaced middle dot.
        var parts = new List<string>
        {
            When(r.StartUtc),
            pairName,
            "took " + Words.Seconds(r.Seconds),
            $"{Number(r.Files)} copied, {Number(r.Deletes)} deleted, {Words.Size(r.Bytes)}",
        };
        // Speed is added only when Throughput has a value.
        if (r.Throughput is { } speed) parts.Add(Speed(speed));
        // Exit 0 adds nothing, exit 1 reads as skipped files, and any other code reads as failed
        // with that code.
        if (r.Exit != 0) parts.Add(r.Exit == 1 ? "some files skipped" : $"failed (exit {r.Exit})");
        return string.Join("  ·  ", parts);
    }

    /// <summary>What hovering a column says - its span, its totals, and how many runs it
    /// covers.</summary>
    public static string BarHover(PerfBar b, int hours)
    {
        // Day bars show only the date, hour bars show the start date and time up to the end time,
        // and minute bars show only the start.
        var when = PerfRanges.Unit(hours) switch
        {
            "day" => b.StartUtc.ToLocalTime().ToString("MMM d", CultureInfo.CurrentCulture),
            "hour" => When(b.StartUtc) + " to " + b.EndUtc.ToLocalTime().ToString("t", CultureInfo.CurrentCulture),
            _ => When(b.StartUtc),
        };
        return string.Join("  ·  ",
        [
            when,
            Number(b.Files) + " copied, " + Number(b.Deletes) + " deleted",
            StatusRules.Count(b.Runs, "run"),
        ]);
    }

    /// <summary>
    /// Uses group separators in the current culture with no decimals. For example, 12345 becomes
    /// "12,345" in en-US.
    /// </summary>
    public static string Number(int n) => n.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>"Sep 17, 2:55 PM" in local time.</summary>
    public static string When(DateTime utc)
    {
        var t = utc.ToLocalTime();
        // Combines the culture's abbreviated month and day with its short time pattern.
        return t.ToString("MMM d", CultureInfo.CurrentCulture) + ", " + t.ToString("t", CultureInfo.CurrentCulture);
    }

    /// <summary>A data rate in the unit <see cref="SpeedUnit"/> picks, with one decimal below
    /// ten except in bytes/s.</summary>
    public static string Speed(double mbPerSecond)
    {
        // Example: 0.004 MB/s is below 1, but times 1024 it is 4.096, so it becomes "4.1 KB/s".
        // Bytes per second always show as whole numbers.
        var (unit, factor) = SpeedUnit(mbPerSecond);
        var value = mbPerSecond * factor;
        return value.ToString(value < 10 && unit != "bytes/s" ? "0.0" : "0", CultureInfo.CurrentCulture) + " " + unit;
    }

    /// <summary>The unit a rate reads in, and the factor that turns MB/s into it.</summary>
    public static (string Unit, double Factor) SpeedUnit(double mbPerSecond) =>
        mbPerSecond >= 1.0 ? ("MB/s", 1.0)
        : mbPerSecond * 1024.0 >= 1.0 ? ("KB/s", 1024.0)
        : ("bytes/s", 1024.0 * 1024.0);

    /// <summary>One unit for a metric's whole axis, keyed by its biggest value: picked per
    /// bar, "45.08 s" reads bigger than "9.59 min" although it is less. Durations scale in
    /// seconds, minutes and hours, sizes in bytes, KB, MB and GB.</summary>
    public static (string Unit, double Per) AxisUnit(string metric, double max) => metric switch
    {
        "throughput" => SpeedUnit(max),
        "duration" => max >= 7200 ? ("hr", 1 / 3600.0)
            : max >= 120 ? ("min", 1 / 60.0)
            : ("s", 1.0),
        "bytes" => max >= 1024.0 * 1024 * 1024 ? ("GB", 1 / (1024.0 * 1024 * 1024))
            : max >= 1024.0 * 1024 ? ("MB", 1 / (1024.0 * 1024))
            : max >= 1024 ? ("KB", 1 / 1024.0)
            : ("bytes", 1.0),
        _ => ("", 1.0),
    };

    /// <summary>An axis figure to at most two decimals, followed by its unit if any.</summary>
    public static string Axis(double v, string unit) =>
        v.ToString("0.##", CultureInfo.CurrentCulture) + (unit.Length > 0 ? " " + unit : "");
}
