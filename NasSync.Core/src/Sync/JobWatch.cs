/*
 * The callbacks a batch of runs hands FileSyncJob: which pairs were started by a change, the
 * paths each run is to look at as it starts, what follows when a run ends, and a run that asked
 * to go again.
 */
namespace NasSync.Core.Sync;

/// <summary>
/// What a batch of runs is told about, and asks, as each run goes.
/// </summary>
public sealed class JobWatch
{
    /// <summary>The pairs a change started, which a later look may drop while they still wait.</summary>
    public IReadOnlySet<string> ByChange { get; init; } = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>As a run takes its slot, with the pair's id and whether a change started it: the paths to look at, or null for the whole pair.</summary>
    public Func<string, bool, IReadOnlyList<string>?>? Starting { get; init; }

    /// <summary>A run ended, with the pair's id and whether it had started.</summary>
    public Action<string, bool>? Ended { get; init; }

    /// <summary>A run that ended asked to go again.</summary>
    public Action<string>? Again { get; init; }
}
