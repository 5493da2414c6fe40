using NasSync.Core.Licensing;
using NasSync.Core.Sync;

namespace NasSync.Core.Status;

/// <summary>
/// One tick of everything the tray's decisions read — the snapshot
/// <see cref="TrayView.Decide"/> is a pure function of.
///
/// - The tray reads this ONCE at real entry points (<c>Bind</c> / the 1 s tick /
///   an event), from the providers on <see cref="App"/> — <c>Gate.Facts</c>,
///   <c>Jobs.Used</c>, <c>Spill.Snapshot()</c>, <c>Monitor.Reason</c>,
///   <c>Stats.Open()</c>, <c>Config.Load()</c>, service load. <c>Decide</c> never
///   constructs one (structurally unreachable there).
/// - The diagnostics verifier synthesizes one for a synthetic pass.
/// - Nothing here needs a UI framework — <see cref="PairFacts"/> carries plain
///   <c>(R,G,B)</c>, not <c>System.Drawing.Color</c>.
/// - Spec: docs/spec/tray/tray-facts.md
/// </summary>
public sealed record TrayFacts
{
    /// <summary>The validated settings.</summary>
    public required AppSettings Settings { get; init; }

    /// <summary>From <c>Stats.Open()</c> (StatsDB), or empty before the window closes.</summary>
    public required Overview Overview { get; init; }

    /// <summary>The service's status file (<c>ReadStatus()</c>).</summary>
    public AgentStatus? Agent { get; init; }

    /// <summary>The NAS uplink last seen healthy, with its reason — the red tile's "connection restored" legend.</summary>
    public (DateTime At, string Reason)? NotesLast { get; init; }

    /// <summary>Bastion-reachable state, one entry per unique configured bastion.</summary>
    public IReadOnlyList<TrayBastion> Bastions { get; init; } = [];

    /// <summary>The effective license (<c>LicenseState.Current</c>).</summary>
    public LicenseInfo License { get; init; }

    /// <summary>Conflict papers awaiting review.</summary>
    public int Held { get; init; }

    /// <summary>Pair name → bytes (<c>Jobs.Used</c>).</summary>
    public IReadOnlyDictionary<string, long> Used { get; init; } = new Dictionary<string, long>();

    /// <summary>Pair name → spill-wait (<c>Spill.Snapshot()</c>).</summary>
    public IReadOnlyDictionary<string, SpillWait> SpillWaits { get; init; } = new Dictionary<string, SpillWait>();

    /// <summary>Pair name → not-watching reason (<c>Monitor.Reason</c>).</summary>
    public IReadOnlyDictionary<string, string> Reasons { get; init; } = new Dictionary<string, string>();

    /// <summary>Pair name → per-pair snapshot (below).</summary>
    public IReadOnlyDictionary<string, PairFacts> Facts { get; init; } = new Dictionary<string, PairFacts>();

    /// <summary>The service registration is writable here.</summary>
    public bool StartAtSignInChangeable { get; init; } = true;

    /// <summary>This tick's clock.</summary>
    public DateTime NowUtc { get; init; } = DateTime.UtcNow;
}
