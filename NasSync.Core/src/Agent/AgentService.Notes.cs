/*
 * The other half of AgentService: when Notes Sync starts, and which pairs are held back from the
 * starts nobody asked for. StartDue calls StartNotes on every pass with what it found for the
 * notes: asked for by hand, files changed in the vault, an encryption turn, or queued to go again.
 * Notes run on their own job, as one pair, on a copy of the settings taken at the start. HeldBack
 * keeps a pair that was stopped by hand, or that waits for an answer after a safety or protection
 * pause, from being started by a file change or an encryption turn; its schedule and Sync Now
 * still start it.
 */
using NasSync.Core.Sync;

namespace NasSync.Core.Agent;

public sealed partial class AgentService
{
    /// <summary>
    /// Starts Notes Sync when it is set up and on and not already running: at once when asked for
    /// by hand, otherwise only while no battery, metered or update wait holds syncs back, when its
    /// interval is up, when it is queued to go again, or, unless it is held back, when its vault
    /// changed or its encryption wait turned. Under Basic nothing starts, and the wait is logged
    /// once.
    /// </summary>
    private void StartNotes(AppSettings s, CancellationToken ct, DateTime now, bool asked, bool changed, bool early, bool again)
    {
        const string id = NotesSync.Id;
        if (!s.Notes.Configured || !s.Notes.Enabled)
            return;
        if (_notes.IsRunning(id))
        {
            // An asked run that can't join a waiting one is logged once as syncing already.
            if (asked && !_notes.Joins(id))
                SaySyncing(id);
            return;
        }
        PairRunner runner = _notes.Runner;
        bool waits = PowerPaused(s).Length > 0 || UpdateWaits(now);
        bool due = NextRun(runner, id, s.Notes.IntervalSeconds) <= DateTime.UtcNow;
        bool byChange = !asked && !due && !again && (changed || early) && !HeldBack(NotesSync.PairFor(s));
        if (!asked && (waits || !(due || again || byChange)))
            return;
        if (_o.License is { IsPro: false } license)
        {
            license.BasicSkip("notes", "notes", "NAS Sync Basic doesn't sync notes: Notes Sync waits for Pro. Nothing was deleted.");
            return;
        }
        string why = asked ? " (Sync Now)"
            : due ? ""
            : again ? " (settings changed)"
            : changed ? " (files changed)"
            : " (encryption changed)";
        Log.Write("notes", "starting " + NotesSync.Name + why);
        _again.TryRemove(id, out _);
        if (!asked && due)
            Schedule.Asked(runner.Files, id, now);
        var byHand = new HashSet<string>(StringComparer.Ordinal);
        var changes = new HashSet<string>(StringComparer.Ordinal);
        if (asked)
            byHand.Add(id);
        else if (byChange && changed)
            changes.Add(id);
        // The run gets a copy made now, so a later settings read doesn't change it.
        AppSettings snapshot = s.Clone();
        Batch(_notes.Start([NotesSync.PairFor(snapshot)], snapshot, ct, Watch(changes, byHand)));
    }

    /// <summary>
    /// Whether a pair stays out of the starts a file change or an encryption turn would give it:
    /// it was stopped by hand, or it waits for an answer after a safety or protection pause.
    /// </summary>
    private bool HeldBack(Pair p)
    {
        PairRunner runner = (p.Id == NotesSync.Id ? _notes : _job).Runner;
        return runner.Files.StoppedAt(p.Id).HasValue
            || runner.Files.State(p.Id) is "guarded" or "emptied" or "protect"
            || runner.Safety.Waits(PairRunner.SafetyKey(p.Id)) != null;
    }
}
