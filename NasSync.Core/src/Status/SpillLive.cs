/*
 * Fill & Spill runs as the window watches them: the agent reports each drive's run in flight
 * (SpillRun) with every status update, and SpillLive.Merge folds each report into what was shown
 * before, so a run keeps a short history of speeds to the NAS and from the cloud. A run that
 * drops out of the report has ended: it is kept, stamped with when it ended, for a while after.
 */
using NasSync.Core.Sync;

namespace NasSync.Core.Status;

/// <summary>One drive's Fill &amp; Spill run as shown: the agent's latest report of it, the speeds
/// measured between reports, and when it ended (null while it runs).</summary>
public sealed class SpillLiveRun
{
    /// <summary>The agent's latest report of the run.</summary>
    public required SpillRun Run { get; init; }

    /// <summary>Each measurement: when (Unix seconds), the speed to the NAS and the download
    /// speed (MB/s) since the one before. The first holds no speed.</summary>
    public IReadOnlyList<(double T, double Nas, double Down)> Samples { get; init; } = [];

    /// <summary>The speed to the NAS now, MB/s.</summary>
    public double Speed { get; init; }

    /// <summary>The download speed now, MB/s.</summary>
    public double DownloadSpeed { get; init; }

    /// <summary>Seconds left at the speed now, or null while it isn't known.</summary>
    public double? Left { get; init; }

    /// <summary>When the run ended, or null while it runs.</summary>
    public DateTime? FinishedUtc { get; init; }

    /// <summary>A time as the samples keep it: seconds since the Unix epoch.</summary>
    public static double Seconds(DateTime utc) => (utc.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds;
}

/// <summary>Folds the agent's reports of the runs in flight into the runs shown.</summary>
public static class SpillLive
{
    /// <summary>How long back the samples and the speeds reach.</summary>
    private const double Window = 600;

    /// <summary>How many of the last samples the speed now is taken over.</summary>
    private const int Smooth = 3;

    /// <summary>How long an ended run is still shown.</summary>
    private static readonly TimeSpan ShownAfter = TimeSpan.FromHours(1);

    private const double MB = 1024 * 1024;

    /// <summary>The runs shown after the agent's report taken at <c>t</c> (Unix seconds): a run
    /// still reported gains a sample when the report is newer than its last one, a run no longer
    /// reported is stamped as ended at <c>nowUtc</c>, and ended runs go once they are an hour
    /// old. A run whose figures went back started over, and starts a fresh history.</summary>
    public static IReadOnlyDictionary<string, SpillLiveRun> Merge(IReadOnlyDictionary<string, SpillLiveRun> shown,
        Dictionary<string, SpillRun> now, double t, DateTime nowUtc)
    {
        var merged = new Dictionary<string, SpillLiveRun>(StringComparer.Ordinal);
        foreach (var (id, run) in now)
        {
            var before = shown.GetValueOrDefault(id);
            if (before is null || before.FinishedUtc is not null || run.ToNas < before.Run.ToNas || run.Downloaded < before.Run.Downloaded)
            {
                merged[id] = new SpillLiveRun { Run = run, Samples = [(t, 0, 0)] };
                continue;
            }
            var last = before.Samples.Count > 0 ? before.Samples[^1].T : double.NegativeInfinity;
            if (t <= last)
            {
                // The same report again: only the figures can have been read anew.
                merged[id] = new SpillLiveRun { Run = run, Samples = before.Samples, Speed = before.Speed, DownloadSpeed = before.DownloadSpeed, Left = before.Left };
                continue;
            }
            var dt = t - last;
            var nas = Math.Max(0, run.ToNas - before.Run.ToNas) / MB / dt;
            var down = Math.Max(0, run.Downloaded - before.Run.Downloaded) / MB / dt;
            var samples = before.Samples.Append((T: t, Nas: nas, Down: down)).Where(s => s.T >= t - Window).ToList();
            var recent = samples.Skip(1).TakeLast(Smooth).ToList();
            var speed = recent.Count == 0 ? 0 : recent.Average(s => s.Nas);
            var downSpeed = recent.Count == 0 ? 0 : recent.Average(s => s.Down);
            merged[id] = new SpillLiveRun
            {
                Run = run,
                Samples = samples,
                Speed = speed,
                DownloadSpeed = downSpeed,
                Left = speed > 0 ? Math.Max(0, run.Need - run.ToNas) / MB / speed : null,
            };
        }
        foreach (var (id, gone) in shown)
        {
            if (merged.ContainsKey(id))
            {
                continue;
            }
            var ended = gone.FinishedUtc ?? nowUtc;
            if (nowUtc - ended < ShownAfter)
            {
                merged[id] = gone.FinishedUtc is null
                    ? new SpillLiveRun { Run = gone.Run, Samples = gone.Samples, FinishedUtc = ended }
                    : gone;
            }
        }
        return merged;
    }
}
