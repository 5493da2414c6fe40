/*
 * Picks the one sentence the tray shows after a Sync Now, Sync all, stop or end-of-sync event,
 * from the agent's per-pair answer strings. Now sorts each asked pair by its answer and chooses a
 * sentence from the counts. Again and All reuse Now's wording or the shared Already sentence.
 * Ended ranks pairs that didn't sync above stopped pairs, then cleared pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NasSync.Core.Status;

// Turns the agent's answer about the pairs we asked it to sync into one sentence.
public static class SyncWords
{
    // The full sentence for a sync that didn't start: what it is, and what to get back on.
    public const string Off = "File Sync is stopped. Choose Enable File Sync first.";

    public const string StopAll = "Stopping every sync…";
    public const string AllStopped = "Stopped. Files already copied stay; the next sync picks up the rest.";

    /// <summary>
    /// Only ever appended after a sentence that names what failed, so it has no subject of its own.
    /// </summary>
    const string NoAnswer = "NAS Sync's background agent didn't answer.";

    // Each asked pair as (name, the agent's answer for it): "started", "joined" (a sync was already
    // running, and every pair that isn't syncing joins it up to the concurrent cap), "syncing" (this
    // pair already is), "stopping" (this pair is being stopped), or "off" (the agent isn't syncing at all).
    public static string Now(IReadOnlyList<(string, string)> asked)
    {
        // An empty list gives an empty string, and one "off" answer overrides every other answer,
        // so [("Docs","started"),("Pics","off")] gives Off.
        if (asked.Count == 0 || asked.Any(a => a.Item2 == "off")) return asked.Count == 0 ? "" : Off;
        var one = asked.Count == 1;
        // A single pair is named; three pairs become "3 pairs".
        var name = one ? asked[0].Item1 : $"{asked.Count} pairs";
        // Pairs that were already running or stopping; they did not start now.
        var links = asked.Where(a => a.Item2 == "syncing" || a.Item2 == "stopping").Select(a => a.Item1).ToList();
        // Answers outside the five known strings land in neither count.
        var began = asked.Count(a => a.Item2 == "started" || a.Item2 == "joined");
        // Nothing began: the sentence depends on whether something was already running.
        if (began == 0)
        {
            if (links.Count > 0)
            {
                if (!one) return $"These {asked.Count} pairs are already syncing. Each one syncs again at its next schedule.";
                // A lone stopping pair gets its own sentence, since it can't be restarted until it
                // stops.
                return asked[0].Item2 == "stopping" ? name + " is stopping. Choose Sync Now again once it has stopped." : Already(name);
            }
            // Nothing began and nothing was running, so the answers, such as unknown strings, are
            // treated as no answer.
            return "Couldn't start syncing " + name + ". " + NoAnswer;
        }
        // Mixed case: for 2 started and ("Docs","syncing"), the result is the StatusRules.Count
        // result for 2, then ": syncing now. Docs is already syncing and syncs again at the next
        // schedule."
        if (links.Count > 0)
        {
            // Keeps verb agreement: "is … syncs" for one name, "are … sync" for a count.
            var done = links.Count == 1 ? links[0] + " is already syncing and syncs" :
                $"{links.Count} are already syncing and sync";
            return StatusRules.Count(began, "pair") + ": syncing now. " + done + " again at the next schedule.";
        }
        // Every pair began; only several pairs get the note about the concurrent cap.
        return name + ": syncing now" + (one ? "" : ", up to your concurrent pairs setting at a time") + ".";
    }

    // The sentence for pressing Sync again while a pair is already running: what's true now.
    public static string Again(string name, string answer) =>
        answer == "started" || answer == "joined" ? name + ": syncing now. What's left is listed here when it's done." : Now(new[] { (name, answer) });

    // Pressing Sync for a paused pair.
    public static string Paused(string name) => name + " is paused. Resume it first.";

    // Whether a sync keeps the previous version of a changed or deleted file in Version History; it
    // doesn't while this PC's disk is nearly full.
    public static string Kept(bool keeps) => keeps
        ? "If you sync, the previous version of each changed or deleted file stays in Version History."
        : "If you sync, no previous versions are kept: this PC's disk is nearly full, so Version History makes no copies right now.";

    // "Sync Now" for every pair: the same answers as Now, across all pairs.
    // answer is null when the agent didn't answer.
    public static string All(string? answer, IReadOnlyList<string> on) => answer switch
    {
        null => "Couldn't start syncing. " + NoAnswer,
        "off" => Off,
        "joined" => "File Sync was already running: every pair that isn't syncing joins it, up to your concurrent pairs setting.",
        "syncing" or "stopping" => on.Count == 1 ? Already(on[0]) : "Every pair is already syncing. Each one syncs again at its next schedule.",
        _ => "Syncing every pair now.",
    };

    // The agent ended its syncs: one sentence for how the pairs closed.
    public static string Ended(IReadOnlyList<(string, bool, PairSummary?)> pairs)
    {
        // Only failures that carry a reason count here, so a DidntSync summary with no Reason is
        // ignored.
        var stopped = pairs.Where(p => p.Item3 is { DidntSync: true, Reason: not null }).ToList();
        var synced = pairs.Where(p => p.Item2).Select(p => p.Item1).ToList();
        var began = pairs.Where(p => p.Item3 is { Cleared: true }).Select(p => p.Item1).ToList();
        // One failure shows its own reason; Partly adds "completely" to the verb.
        if (stopped.Count == 1) return $"{stopped[0].Item1} didn't sync{(stopped[0].Item3!.Partly ? " completely" : "")}: {stopped[0].Item3!.Reason!.Text}";
        // Several failures list the names and defer the reasons to the list.
        if (stopped.Count > 1) return string.Join(", ", stopped.Select(p => p.Item1)) + " didn't sync completely. Each one says why in the list.";
        // Checked only when nothing failed, and cleared pairs only when nothing was stopped, so
        // the order sets which sentence wins.
        if (synced.Count > 0)
            return $"File Sync finished. {string.Join(", ", synced)} {(synced.Count == 1 ? "was" : "were")} stopped.";
        if (began.Count > 0) return $"File Sync finished. {string.Join(", ", began)}: as when you cleared {(began.Count == 1 ? "it" : "them")}.";
        return "File Sync finished. All folders are up to date.";
    }

    // "Stopping", then: this pair is stopped.
    public static string Stopping(string name) => name + ": stopping…";
    public static string HasStopped(string name) => name + " is stopped. Files already copied stay; its next sync picks up the rest.";

    // Stop with nothing to stop: the agent didn't answer, the pair only waited to sync and no longer
    // does, or it isn't syncing.
    public static string NothingToStop(string name, string? answer) => answer switch
    {
        null => "Couldn't stop " + name + ". " + NoAnswer,
        "unqueued" => name + " no longer waits to sync. It syncs at its next schedule.",
        _ => name + " isn't syncing right now.",
    };

    /// <summary>
    /// Shared by Now and All so a single already-running pair reads the same either way.
    /// </summary>
    static string Already(string name) => name + " is already syncing. It syncs again at its next schedule.";
}
