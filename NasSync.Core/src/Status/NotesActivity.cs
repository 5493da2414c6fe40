/*
 * Sums note sync run records into one activity total and lays them out per hour. Of adds files,
 * deletes, bytes and seconds across the runs. PerHour groups runs by their start hour and emits at
 * most one changed and one deleted point per hour.
 */
namespace NasSync.Core.Status;

/// <summary>What the notes sync has done: how often it ran, how many notes it changed, how many it deleted, how much it moved and
/// how long that took.</summary>
public sealed record NotesActivity(int Runs, int Changed, int Deleted, long Bytes, double Seconds, int Failed)
{
    /// <summary>Seconds per run, 0 when there were no runs.</summary>
    public double AverageSeconds => Runs == 0 ? 0 : Seconds / Runs;

    /// <summary>The sums over the given runs; a run that exited with 2 or more counts as failed.</summary>
    public static NotesActivity Of(IReadOnlyCollection<Core.Sync.RunRecord> runs) => new(
        runs.Count,
        runs.Sum(r => r.Files),
        runs.Sum(r => r.Deletes),
        runs.Sum(r => r.Bytes),
        runs.Sum(r => r.Seconds),
        runs.Count(r => r.Exit >= 2));

    /// <summary>"3 note changes in 2 runs in the last 24 hours", or "Not set up" when it is not configured.</summary>
    public string Subtitle(bool configured) => configured
        ? StatusRules.Count(Changed + Deleted, "note change") + " in " + StatusRules.Count(Runs, "run") + " in the last 24 hours"
        : "Not set up";

    /// <summary>
    /// Series labels PerHour puts on its points, so changed and deleted values in the same hour
    /// stay apart.
    /// </summary>
    public const string ChangedSeries = "Changed";
    public const string DeletedSeries = "Deleted";

    /// <summary>How many notes were changed and how many deleted, per hour. A run spans hours, so one is attributed to the hour it
    /// started in, like any other count of starts.</summary>
    public static List<HourValue> PerHour(IEnumerable<Core.Sync.RunRecord> runs)
    {
        List<HourValue> points = [];
        // Each run lands wholly in the bucket HourOf gives for its start time; ordering by key
        // keeps points in ascending hour order.
        foreach (var h in runs.GroupBy(r => PairTypeStats.HourOf(r.StartUtc)).OrderBy(g => g.Key))
        {
            int changed = h.Sum(r => r.Files);
            // An hour whose runs changed nothing gets no Changed point rather than a zero one, and
            // deletes work the same way. Runs with 3 files and 0 deletes in one hour give a single
            // Changed point of 3.
            if (changed > 0)
            {
                points.Add(new(h.Key, ChangedSeries, changed));
            }

            int deleted = h.Sum(r => r.Deletes);
            if (deleted > 0)
            {
                points.Add(new(h.Key, DeletedSeries, deleted));
            }
        }
        return points;
    }
}
