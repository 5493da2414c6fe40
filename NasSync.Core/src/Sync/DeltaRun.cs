/*
 * Carries everything one big-file pass gets for a pair: four required strings, init-only settings
 * and callbacks. Raw and Note default to do-nothing delegates, so they can always be called.
 * Progress, Done, Own and Changed stay null unless supplied.
 */
using NasSync.Engine;

namespace NasSync.Core.Sync;

public sealed class DeltaRun
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Local { get; init; }
    public required string Dest { get; init; }

    public bool Mirror { get; init; }
    /// <summary>
    /// The null! default only silences the compiler; Ignores and the other properties defaulted
    /// this way are null unless the builder sets them.
    /// </summary>
    public IgnoreSet Ignores { get; init; } = null!;

    public IReadOnlyList<string> Within { get; init; } = null!;

    public NasFlow Flow { get; init; } = null!;
    public IReadOnlySet<string> Moved { get; init; } = null!;
    public Func<string, NasSync.Engine.FileOps.Entry, bool> Ours { get; init; } = null!;
    public VersionHistory Versions { get; init; } = null!;

    /// <summary>Machine log lines.</summary>
    public Action<string> Raw { get; init; } = _ => { };

    /// <summary>User-readable notes.</summary>
    public Action<string> Note { get; init; } = _ => { };

    public Action<string, long, long, long>? Progress { get; init; }

    public Action<long>? Done { get; init; }
    public CancellationToken Stop { get; init; }

    /// <summary>What this instance wrote on the NAS.</summary>
    public OwnChanges? Own { get; init; }

    /// <summary>Whether the tree changed since the last synced state; null where there is no such check.</summary>
    public Func<bool>? Changed { get; init; }
}
