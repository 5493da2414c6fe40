/*
 * Turns run-log spill lines into per-file records, totals them by day, file ending and ending
 * group, and renders byte counts as size texts and chart axis marks. Spilled parses a log into
 * SpilledFile values and reads each size text through Bytes. ByExtension and Kinds total those
 * records, while Filled, Last and Busiest work on SpillDay totals the caller supplies. Text,
 * SizeUnit, Axis and Marks share the 1024-based constants, and Marks relies on Axis picking the
 * same unit for the same top. Every member is static and no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace NasSync.Core.Sync;

// Repeats of SpillDay (Snippets.cs) and SpilledFile (SpilledFile.cs), left out of the build: the callers read those.
#if SPILL_DATA_RECORDS
/// <summary>One day of spill.</summary>
public readonly record struct SpillDay(DateOnly Day, long Spilled, long Files, int Runs, long? Last);

/// <summary>One spilled file of a run log. Ext is the lower-cased file ending without the dot, empty for a file without one.</summary>
public readonly record struct SpilledFile(string Day, string Time, double Bytes, string Ext);
#endif

/// <summary>Day totals, size texts and chart marks from the run logs' spill lines.</summary>
public static class SpillData
{
    /// <summary>
    /// Units are binary, so "1.5 GB" parses to 1.5 × 1024³ = 1610612736 bytes.
    /// </summary>
    private const double Gib = 1024d * 1024 * 1024;
    private const double Mb = 1024d * 1024;

    /// <summary>The last <paramref name="n"/> days oldest first with 0 for the days without an entry,
    /// <paramref name="today"/> the local today.</summary>
    public static List<SpillDay> Filled(IEnumerable<SpillDay> days, int n, DateOnly? today = null)
    {
        DateOnly end = today ?? DateOnly.FromDateTime(DateTime.Now);
        // A later entry for the same day replaces an earlier one rather than adding to it.
        Dictionary<DateOnly, SpillDay> by = new();
        foreach (SpillDay d in days)
            by[d.Day] = d;

        // Range(0, n) reversed yields n-1 down to 0, so n = 3 gives end-2, end-1, end, oldest
        // first; a negative n yields an empty list.
        return Enumerable.Range(0, Math.Max(n, 0)).Reverse()
            .Select(i => end.AddDays(-i))
            .Select(d => by.TryGetValue(d, out SpillDay s) ? s : new SpillDay(d, 0, 0, 0, null))
            .ToList();
    }

    /// <summary>The day with the largest spilled bytes (0 bytes are ignored), <c>null</c>
    /// if the list has none with spill, ties go to the newer day.</summary>
    public static (DateOnly Day, double Bytes)? Busiest(IEnumerable<SpillDay> days)
    {
        Dictionary<DateOnly, double> m = new();
        // Unlike Filled, entries for the same day are summed here.
        foreach (SpillDay d in days.Where(d => d.Spilled > 0))
            m[d.Day] = m.GetValueOrDefault(d.Day) + d.Spilled;

        // Sorting by bytes and then by day descending makes the newer day win a tie, and the
        // nullable cast lets both branches share one type.
        return m.Count == 0 ? null
            : m.OrderByDescending(x => x.Value).ThenByDescending(x => x.Key).Select(x => ((DateOnly Day, double Bytes)?)(x.Key, x.Value)).First();
    }

    /// <summary>The spilled-file lines of <paramref name="log"/> dated from <paramref name="since"/> on. A line
    /// without four tab fields is skipped.</summary>
    public static List<SpilledFile> Spilled(string log, string since)
    {
        List<SpilledFile> o = new();
        foreach (string raw in log.Split('\n'))
        {
            string line = raw.TrimEnd('\r');
            // Cheap prefilter before splitting: the first ten characters are compared ordinally
            // with since, which orders dates only when both start with the same fixed-width,
            // year-first form.
            if (line.Length <= 17 || string.CompareOrdinal(line, 0, since, 0, 10) < 0) continue;

            // The limit of 4 keeps any further tabs inside the path field.
            string[] f = line.Split('\t', 4);
            if (f.Length != 4 || f[0].Length < 16) continue;

            // Backslashes are turned into slashes so the last segment is the file name whatever
            // separator the log used; "a\b.JPG" ends up as Ext "jpg".
            string[] parts = f[3].Replace('\\', '/').Split('/');
            string ext = Path.GetExtension(parts[^1]);
            // The first field is at least 16 characters long, so taking its first ten is always in
            // range; an unreadable size counts as 0 bytes but the file is still listed.
            o.Add(new SpilledFile(f[0][..10], f[1], Bytes(f[2]) ?? 0, ext.Length > 1 ? ext[1..].ToLowerInvariant() : ""));
        }

        return o;
    }

    /// <summary>"1.5 MB" back to bytes, <c>null</c> for a text that parses into none.</summary>
    public static double? Bytes(string text)
    {
        string[] p = text.Trim().Split(' ');
        // Exactly one space must separate number and unit, and the invariant culture makes "1,5
        // MB" fail; "1.5 MB" gives 1572864.
        if (p.Length != 2 || !double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double number) || number < 0) return null;

        // Unit names are matched case-sensitively, so "mb" returns null.
        return p[1] switch
        {
            "GB" => number * Gib,
            "MB" => number * Mb,
            "KB" => number * 1024,
            "bytes" or "byte" => number,
            _ => null,
        };
    }

    /// <summary>File count and bytes per ending, key <c>""</c> a file without one.</summary>
    public static Dictionary<string, (int Files, double Bytes)> ByExtension(IEnumerable<SpilledFile> files)
    {
        Dictionary<string, (int, double)> m = new();
        foreach (SpilledFile f in files)
        {
            (int count, double bytes) = m.GetValueOrDefault(f.Ext);
            // A new ending starts from the default (0, 0).
            m[f.Ext] = (count + 1, bytes + f.Bytes);
        }

        return m;
    }

    /// <summary>The highest unit at 1 GB, 1 MB, 1 KB and byte.</summary>
    public static string Text(double bytes, CultureInfo? culture = null)
    {
        CultureInfo c = culture ?? CultureInfo.CurrentCulture;
        // 150 GiB prints "150 GB" and 1.5 GiB prints "1.5 GB"; MB and KB are rounded to whole
        // numbers, and zero or negative input prints "0 GB".
        return bytes >= Gib ? (bytes / Gib).ToString(bytes >= 100 * Gib ? "0" : "0.0", c) + " GB"
            : bytes >= Mb ? (bytes / Mb).ToString("0", c) + " MB"
            : bytes >= 1024 ? (bytes / 1024).ToString("0", c) + " KB"
            : bytes > 0 ? ((long)bytes).ToString(c) + " bytes"
            : "0 GB";
    }

    /// <summary>The entries of <paramref name="days"/> within the last <paramref name="n"/> days up to today.</summary>
    public static List<SpillDay> Last(IEnumerable<SpillDay> days, int n, DateOnly? today = null)
    {
        DateOnly end = today ?? DateOnly.FromDateTime(DateTime.Now);
        // n = 7 gives from = end minus 6 days, seven days counted inclusively; only this lower
        // bound is applied.
        DateOnly from = end.AddDays(-(n - 1));
        return days.Where(d => d.Day >= from).ToList();
    }

    /// <summary>The endings grouped by <paramref name="groupOf"/>, largest bytes first, and a text of the six
    /// most frequent endings.</summary>
    public static (List<(string Group, int Files, double Bytes)> Groups, string Top) Kinds(IEnumerable<SpilledFile> files, Func<string, string> groupOf)
    {
        Dictionary<string, (int Files, double Bytes)> byExt = ByExtension(files);
        Dictionary<string, (int Files, double Bytes)> m = new();
        foreach ((string ext, (int Files, double Bytes) total) in byExt)
        {
            // groupOf receives "" for files without an ending, and endings mapped to one group are
            // summed.
            string group = groupOf(ext);
            (int count, double bytes) = m.GetValueOrDefault(group);
            m[group] = (count + total.Files, bytes + total.Bytes);
        }

        // Ties fall to the file count and then to the ordinal group name, so the order is
        // deterministic.
        List<(string Group, int Files, double Bytes)> groups = m
            .Select(x => (Group: x.Key, x.Value.Files, x.Value.Bytes))
            .OrderByDescending(k => k.Bytes)
            .ThenByDescending(k => k.Files)
            .ThenBy(k => k.Group, StringComparer.Ordinal)
            .ToList();

        // Files without an ending are left out, and the ranking is by file count, not bytes.
        IEnumerable<string> top = byExt
            .Where(x => x.Key.Length > 0)
            .OrderByDescending(x => x.Value.Files)
            .ThenBy(x => x.Key, StringComparer.Ordinal)
            .Take(6)
            .Select(x => "." + x.Key + " " + x.Value.Files.ToString("N0", CultureInfo.CurrentCulture));

        return (groups, string.Join(" · ", top));
    }

    /// <summary>The used bytes as a percentage of <paramref name="plan"/> minus <paramref name="free"/> GB,
    /// <c>null</c> without a value or room.</summary>
    public static double? Fullness(double? used, int plan, int free)
    {
        // plan and free are in GB: plan 4, free 1 and 1.5 GiB used give 1.5 / 3 × 100 = 50.
        if (used is not double u || plan <= free) return null;

        return u / ((plan - free) * Gib) * 100;
    }

    /// <summary>The unit size and name for a chart whose top is <paramref name="top"/> bytes.</summary>
    public static (double Size, string Name) SizeUnit(double top)
    {
        if (top >= Gib) return (Gib, "GB");

        (int size, string name) = top >= Mb ? (1048576, "MB") : top >= 1024 ? (1024, "KB") : (1, "bytes");
        return (size, name);
    }

    /// <summary>The axis values in bytes from 0 up to at least <paramref name="top"/>, at most about three steps.</summary>
    public static double[] Axis(double top)
    {
        // A top of zero or less falls back to 1 GB; then v = 1, the first step with v / s ≤ 3 is
        // 0.5, and the marks are 0, 0.5 and 1 GB.
        top = top > 0 ? top : Gib;
        double unit = SizeUnit(top).Size;
        double v = top / unit;
        // The candidates 1, 2, 2.5 and 5 times 10⁻² to 10⁴ are in ascending order, so the first
        // match is the smallest step that still leaves at most three intervals.
        List<double> steps = Enumerable.Range(-2, 7)
            .SelectMany(e => new[] { 1d, 2d, 2.5, 5d }.Select(m => m * Math.Pow(10, e)))
            .ToList();
        double step = steps.FirstOrDefault(s => v / s <= 3, steps[^1]);
        // Example: v = 7.3 picks step 2.5, because 7.3 / 2 = 3.65 is over three, and gives 3 steps
        // up to 7.5. The epsilon stops an exact multiple such as 6 / 2 from rounding up to 4
        // steps.
        int count = Math.Max((int)Math.Ceiling(v / step - 1e-9), 1);

        return Enumerable.Range(0, count + 1).Select(i => i * step * unit).ToArray();
    }

    /// <summary>The axis values of <see cref="Axis"/> with their labels in the chart's unit.</summary>
    public static List<(double Value, string Label)> Marks(double top)
    {
        (double Size, string Name) u = SizeUnit(top > 0 ? top : Gib);
        CultureInfo inv = CultureInfo.InvariantCulture;

        return Axis(top).Select(v =>
        {
            double a = v / u.Size;
            // A label gets as few decimals as the value needs: 2 shows as "2", 2.5 as "2.5" and
            // 0.25 as "0.25".
            string label = a == Math.Round(a) ? a.ToString("0", inv)
                : a * 10 == Math.Round(a * 10) ? a.ToString("0.0", inv)
                : a.ToString("0.00", inv);
            // The zero mark is a bare "0" without a unit.
            return (v, v == 0 ? "0" : label + " " + u.Name);
        }).ToList();
    }
}
