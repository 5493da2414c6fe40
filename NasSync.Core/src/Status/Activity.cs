/*
 * Turns run records into dashboard figures: totals for a header line, pair labels, the busiest
 * pairs by bytes, and bytes per hour for a chart. Busiest uses Names to map pair ids to labels, so
 * duplicate display names and removed pairs are labelled the same way throughout. PerHour groups
 * runs with PairTypeStats.HourOf and leaves out runs that copied nothing, so an idle hour gets no
 * point at all rather than a zero.
 */
using NasSync.Core.Sync;

namespace NasSync.Core.Status;

/// <summary>
/// One header line for a run list: how often, how much, how crowded, how it went.
/// </summary>
public sealed record ActivitySummary(int Runs, long Bytes, int Changes, double Seconds, int Failed)
{
    /// <summary>
    /// Changes adds files and deletes, and a run counts as failed when its exit code is 2 or more;
    /// an empty collection gives all zeros.
    /// </summary>
    public static ActivitySummary Of(IReadOnlyCollection<RunRecord> runs) => new(
        Runs: runs.Count,
        Bytes: runs.Sum(r => r.Bytes),
        Changes: runs.Sum(r => r.Files + r.Deletes),
        Seconds: runs.Sum(r => r.Seconds),
        Failed: runs.Count(r => r.Exit >= 2));

    /// <summary>
    /// Guards the empty list, which would otherwise divide 0 by 0 and give NaN.
    /// </summary>
    public double AverageSeconds => Runs == 0 ? 0 : Seconds / Runs;

    /// <summary>The subtitle every page shares, so the tool says one number one way wherever it says it.</summary>
    public string Subtitle => $"{StatusRules.Count(Runs, "sync run")} · {Words.Size(Bytes)} copied in the last 24 hours";
}

/// <summary>
/// What one pair shifted, by name. Notes marks the entry for the notes vault.
/// </summary>
public sealed record BusyPair(string Name, long Bytes, bool Notes = false);

/// <summary>One hour's value of one series of a chart.</summary>
public sealed record HourValue(DateTime HourUtc, string Series, double Value);

/// <summary>
/// The queries a dashboard asks of the run list: 'which pair did I run', and 'what did it look like over the day'.
/// </summary>
public static class Activity
{
    public const string RemovedPair = "Removed pair";
    public const string NotesVault = "Obsidian vault";

    /// <summary>
    /// Pair ids resolved to labels, in the config's order. Where two pairs resolve to the same name,
    /// the later ones carry a running number.
    /// </summary>
    public static Dictionary<string, string> Names(IEnumerable<Pair> pairs)
    {
        Dictionary<string, int> seen = new(StringComparer.Ordinal);
        Dictionary<string, string> named = new(StringComparer.Ordinal);
        foreach (Pair pair in pairs)
        {
            // A repeated id keeps its first label and does not advance the counter for its name.
            if (named.ContainsKey(pair.Id)) continue;
            // Three pairs named Photos become Photos, Photos (2) and Photos (3); names are
            // compared ordinally, so names differing only in case count separately.
            int n = seen.GetValueOrDefault(pair.DisplayName) + 1;
            seen[pair.DisplayName] = n;
            named[pair.Id] = n == 1 ? pair.DisplayName : $"{pair.DisplayName} ({n})";
        }
        return named;
    }

    /// <summary>
    /// The pairs that copied the most bytes, busiest first, at most <paramref name="most"/> of them, plus the vault
    /// when it ran. A run of a pair that is no longer in the config is filed under RemovedPair.
    /// </summary>
    public static List<BusyPair> Busiest(IReadOnlyList<Pair> pairs, IEnumerable<RunRecord> runs, IReadOnlyCollection<RunRecord>? notes = null, int most = 5)
    {
        Dictionary<string, string> names = Names(pairs);
        // Runs whose pair id is unknown all fall into one empty-key group, which is labelled
        // RemovedPair; ties on bytes are ordered by name, ignoring case.
        List<BusyPair> byPair = runs
            .GroupBy(r => names.ContainsKey(r.Pair) ? r.Pair : "", StringComparer.Ordinal)
            .Select(g => new BusyPair(names.GetValueOrDefault(g.Key, RemovedPair), g.Sum(r => r.Bytes)))
            .OrderByDescending(b => b.Bytes).ThenBy(b => b.Name, StringComparer.CurrentCultureIgnoreCase)
            .Take(most)
            .ToList();
        // The vault is added after Take, so the list can hold most + 1 entries.
        if (notes is { Count: > 0 }) byPair.Add(new BusyPair(NotesVault, notes.Sum(r => r.Bytes), Notes: true));
        // Re-sorts so the vault sits by its byte count; ties keep their earlier order because the
        // sort is stable.
        return byPair.OrderByDescending(b => b.Bytes).ToList();
    }

    /// <summary>Bytes copied per hour, for the runs that copied anything, earliest hour first.</summary>
    public static List<HourValue> PerHour(IEnumerable<RunRecord> runs, string series = "File Sync")
        => runs
            .Where(r => r.Bytes > 0)
            .GroupBy(r => PairTypeStats.HourOf(r.StartUtc))
            .Select(g => new HourValue(g.Key, series, g.Sum(r => r.Bytes)))
            .OrderBy(h => h.HourUtc)
            .ToList();

    /// <summary>The local day containing this instant, as UTC, the way a run is stamped.</summary>
    public static DateTime DayOf(DateTime utc)
    {
        // At 23:30 UTC with a local offset of +2, it is 01:30 on the next local day, so the result
        // is 22:00 UTC on the same UTC date.
        DateTime local = utc.ToLocalTime();
        local = DateTime.SpecifyKind(local.Date, DateTimeKind.Local);
        return local.ToUniversalTime();
    }
}
