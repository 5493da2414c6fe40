/*
 * Immutable record of one pair's last-run facts, filled through init setters, from which getters
 * derive counts and a label. Counts picks the most pressing held-back fact and falls back to
 * State, and Shown lets that fact replace only the new, ok or stopped states. Of gathers the facts
 * from the pair's files, its safety check and File Protection's pause.
 */
using NasSync.Core.Protect;
using NasSync.Core.Sync;

namespace NasSync.Core.Status;

public sealed record PairFacts
{
    public string State { get; init; } = "new";

    public int? LastExit { get; init; }

    // One sentence on why it stopped, or empty.
    public string Why { get; init; } = "";

    // What the last cloud run kept rather than carry out: null, or "3 remote 12 destination files", or "removals".
    public string? Guarded { get; init; }

    // SyncLimit in effect, or 0.
    public int Limit { get; init; }

    // The guarded run noted nothing the user could object to (first mirror, nothing deleted).
    public bool OfNotes { get; init; }

    // What the last cloud run emptied, worded for a byte cap (only when SyncLimit is bytes): "31 GB",
    // or "" when nothing small was emptied beyond the cap.
    public string Emptied { get; init; } = "";

    public string? Protect { get; init; }

    public int Conflicts { get; init; }

    public IReadOnlyList<PairIssue> Warnings { get; init; } = [];

    public IReadOnlyList<PairIssue> Failed { get; init; } = [];

    public bool Cleared { get; init; }

    public bool Skipped { get; init; }

    public string DriveGone { get; init; } = "";

    // The run wrote to a destination that isn't the configured one: the letter and the name it found.
    public string OtherDrive { get; init; } = "";

    public string Dest { get; init; } = "NAS";

    public string Cloud { get; init; } = "the cloud";

    /// <summary>
    /// Any Dest other than exactly "NAS" counts as a drive, and the comparison is case-sensitive.
    /// </summary>
    public bool Drive { get { return Dest != "NAS"; } }

    public int Items { get { return Warnings.Count + Failed.Count; } }

    /// <summary>
    /// Every warning counts as ignorable, and a failure counts only if Attention.CanIgnore accepts
    /// it: 2 warnings and 3 failures with one refused give 5 - 1 = 4.
    /// </summary>
    public int Ignorable { get { return Items - Failed.Count(i => !Attention.CanIgnore(i)); } }

    /// <summary>
    /// True exactly when Counts would return protect, guarded or emptied instead of State.
    /// </summary>
    public bool WaitsForYou { get { return Protect != null || Guarded != null || Emptied.Length > 0; } }

    public string Counts
    {
        // Priority order is Protect, then Guarded, then a non-empty Emptied, so several held-back
        // facts still yield one word.
        get { return Protect != null ? "protect" : Guarded != null ? "guarded" : Emptied.Length > 0 ? "emptied" : State; }
    }

    /// <summary>What the pair's files, its safety check and File Protection say about it now.
    /// <c>conflicts</c> is counted by the caller; <c>dest</c> names the destination ("NAS",
    /// "Drive", "USB Drive"), NAS when not given; <c>limit</c> is the SyncLimit in effect.</summary>
    public static PairFacts Of(Pair p, PairFiles files, SafetyCheck? safety, int conflicts = 0, Func<string?>? dest = null, int limit = 0)
    {
        var id = p.Id;
        var state = PairRunner.StateNow(files, safety, id);
        var last = files.Last(id);
        // An emptied side waits until a choice is recorded; Mark keeps the side before the '|'.
        var emptied = files.Has(id, "emptied") && !files.Has(id, "emptied-choice")
            ? files.Read(id, "emptied") is { } e && e.IndexOf('|') is > 0 and var bar ? e[..bar] : "nas"
            : "";
        var gone = PairDrives.Gone(files, id);
        return new PairFacts
        {
            State = state,
            LastExit = last?.Exit,
            Why = files.Read(id, PairFiles.Why) ?? "",
            Guarded = safety?.Waits(PairRunner.SafetyKey(id)),
            Limit = limit,
            OfNotes = id == "notes",
            Emptied = emptied,
            Protect = Protection.Paused(files, id)?.Text,
            Conflicts = conflicts,
            Warnings = files.Issues(id),
            Failed = state == "error" ? files.Failures(id).Items : [],
            Cleared = Attention.ClearedAt(files, safety, id) is not null,
            Skipped = last is { Exit: 1 },
            // The away record names the path whose drive went; "another" says a different drive
            // now holds its letter.
            DriveGone = gone is { Another: false } g ? g.Path : "",
            OtherDrive = gone is { Another: true } o && o.Path.Length >= 2 && o.Path[1] == ':' ? o.Path[..2] : "",
            Dest = dest?.Invoke() ?? "NAS",
            Cloud = CloudDrives.Service(p.Local) ?? "the cloud",
        };
    }

    public string Shown
    {
        // Any state other than new, ok or stopped is shown as it stands, even while something
        // waits for the owner.
        get { return State is "new" or "ok" or "stopped" ? Counts : State; }
    }
}
