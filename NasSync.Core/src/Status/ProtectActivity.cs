/*
 * Summarizes quarantine findings: how many were put back or deleted, the top sources and
 * extensions of held files, and daily counts per status over the last 30 days. found feeds the
 * totals and the daily series, while held feeds only the two top lists, which Top caps at six.
 */
using NasSync.Core.Protect;

namespace NasSync.Core.Status;

/// <summary>What the quarantine has done: how many files were put back and deleted, where the held files came from, what kind they
/// are, and how many findings there were per day over the last 30 days.</summary>
public sealed record ProtectActivity(int PutBack, int Deleted, IReadOnlyList<(string Where, int Count)> Where, IReadOnlyList<(string Extension, int Count)> Kinds, IReadOnlyList<HourValue> PerDay)
{
    public static ProtectActivity Of(IReadOnlyList<Finding> found, IReadOnlyList<Finding> held, DateTime nowUtc)
    {
        // A finding with no source name falls back to its raw source.
        var where = Top(held.Select(f => f.SourceName.Length == 0 ? f.Source : f.SourceName));
        var kinds = Top(held.Select(f => f.Kind.Length == 0 ? "no extension" : "." + f.Kind));
        DateTime month = nowUtc.AddDays(-30);
        // At is seconds since the Unix epoch, scaled to milliseconds and truncated before
        // converting. Held maps to the quarantine series, restored to put back, and any other
        // status to deleted. Grouping by the day and series pair gives one count per pair, and the
        // day goes in the HourUtc field.
        var perDay = found.Select(f => (At: DateTimeOffset.FromUnixTimeMilliseconds((long) (f.At * 1000)).UtcDateTime, f.Status))
            .Where(f => f.At >= month)
            .Select(f => (Day: Activity.DayOf(f.At), Series: f.Status == "held" ? HeldSeries : f.Status == "restored" ? BackSeries : GoneSeries))
            .GroupBy(f => f)
            .Select(g => new HourValue(g.Key.Day, g.Key.Series, g.Count()))
            .OrderBy(v => v.HourUtc)
            .ToList();

        // These totals count every finding passed in, not only those in the last 30 days.
        return new ProtectActivity(found.Count(f => f.Status == "restored"), found.Count(f => f.Status == "deleted"), where, kinds, perDay);
    }

    /// <summary>The most common keys, most first, capped at six — shared by where the files were and what kind they were.</summary>
    internal static List<(string Item, int Count)> Top(IEnumerable<string> keys)
        => keys.GroupBy(k => k)
            .Select(g => (Item: g.Key, Count: g.Count()))
            .OrderByDescending(x => x.Count).ThenBy(x => x.Item, StringComparer.CurrentCultureIgnoreCase)
            .Take(6).ToList();

    public const string HeldSeries = "In quarantine";
    public const string BackSeries = "Put back";
    public const string GoneSeries = "Deleted";
}
