/*
 * Condenses a run list into its final run, mean duration, totals and peak throughput, and PerfBar
 * holds counts for a time span.
 */
using NasSync.Core.Sync;

namespace NasSync.Core.Status;

public sealed record PerfSummary(RunRecord? Last, double AverageSeconds, int Runs, long Bytes, int Changes,
    double? PeakSpeed)
{
    /// <summary>
    /// Empty input gives no last run and an average of 0, and changes count files plus deletes.
    /// </summary>
    public static PerfSummary Of(IReadOnlyList<RunRecord> runs) => new(
        runs.Count > 0 ? runs[^1] : null,
        runs.Count > 0 ? runs.Average(r => r.Seconds) : 0,
        runs.Count,
        runs.Sum(r => r.Bytes),
        runs.Sum(r => r.Files + r.Deletes),
        runs.Select(r => r.Throughput).Max());
}

/// <summary>A span of time with the files written, the deletes and the runs in it.</summary>
public sealed record PerfBar(DateTime StartUtc, DateTime EndUtc, int Files, int Deletes, int Runs);
