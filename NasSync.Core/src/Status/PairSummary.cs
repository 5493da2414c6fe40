/*
 * Holds the tone, words and flags one pair is shown with, and its reason in full and in brief.
 * Brief falls back to the full reason when no shorter one was set, so callers can always read
 * Brief.
 */
using NasSync.Core.Sync;

namespace NasSync.Core.Status;

/// <summary>What the tray menu and the Status window show for a pair. Computed in Core so the two can't disagree about one.</summary>
public sealed record PairSummary(Tone Tone, string Words, string Detail, bool Running, bool WaitsForPro = false, PairReason? Reason = null)
{
    /// <summary>
    /// Set only through Brief's init accessor; it stays null when no brief reason is given.
    /// </summary>
    private readonly PairReason? _brief;

    /// <summary>Whether there is a reason to show for the pair.</summary>
    public bool NeedsAttention => Reason is not null;

    /// <summary>Paused for a reason.</summary>
    public bool Stopping { get; init; }

    /// <summary>A sync hasn't finished since it was due to.</summary>
    public bool DidntSync { get; init; }

    /// <summary>Did copy some (and failed on others).</summary>
    public bool Partly { get; init; }

    /// <summary>The last sync's problems were cleared.</summary>
    public bool Cleared { get; init; }

    /// <summary>The pair's reason, said briefly; the <see cref="Reason"/> itself when none was given.</summary>
    public PairReason? Brief
    {
        // A null brief means the full Reason is shown wherever the brief one is asked for.
        get => _brief ?? Reason;
        init => _brief = value;
    }
}
