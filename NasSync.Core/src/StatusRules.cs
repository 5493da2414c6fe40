/*
 * Turns each section's flags and counts into a Light, which is a pair of words and a Tone. It does
 * this with a chain of checks where the first match wins, so the order of the checks is the order
 * of priority. Most section methods work out their at-rest answer in a local function. While work
 * runs, they pass that answer through Working, which swaps the words but keeps a Warn or Bad
 * colour. Overall and Attention then combine the sections' results: Overall counts their tones
 * into a top line, and Attention lists the troubled sections worst first.
 */
namespace NasSync.Core;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// What the lights and their words say. Kept apart from any window so it can be checked quickly:
/// the window asks here and paints the answer, it doesn't work one out itself.
/// </summary>
public static class StatusRules
{
    /// <summary>What a stop that's still waiting on syncthing says.</summary>
    public const string Stopping = "Stopping…";

    /// <summary>“1 conflict” / “2 conflicts”.</summary>
    public static string Count(int n, string word)
        => n.ToString("N0", CultureInfo.CurrentCulture) + " " + word + (n == 1 ? "" : "s");

    /// <summary>
    /// A pair, a drive or a mount that is busy right now, in this item's own voice: "Syncing…"
    /// while it has work to do, "Stopping…" while it is waiting on whatever is finishing, and
    /// "Checking…" for a drive or mount.
    /// <para>
    /// A worry underneath keeps its colour, so it is never lost — a folder behind a conflict is
    /// still amber while it stops. Anything calmer reads as good while it works.
    /// </para>
    /// </summary>
    static Light Working(string words, Light atRest)
        => new(words, atRest.Tone is Tone.Warn or Tone.Bad ? atRest.Tone : Tone.Good);

    /// <summary>The overview's own light: what the programme as a whole would say in one breath.</summary>
    public static Light Notes(bool configured,  bool basic, bool running, bool enabled, string state,
                              int conflicts, int warnings = 0, bool skipped = false, bool cleared = false,
                              bool stopping = false)
    {
        // The at-rest answer is checked in priority order: off, safety pause, uncleared failure,
        // conflicts, cleared states, then the milder worries.
        Light AtRest()
        {
            if (!enabled)
            {
                // When off with conflicts, the light stays amber so they are not lost; for
                // example, 2 conflicts gives "Off · 2 conflicts".
                return conflicts <= 0
                    ? new Light("Off", Tone.Off)
                    : new Light("Off · " + Count(conflicts, "conflict"), Tone.Warn);
            }
            if (state is "guarded" or "emptied")
                return new Light("Paused for safety", Tone.Bad);
            // Cleared is still "not in sync", so it shows the quiet, greyed-out form of the state,
            // not no light at all.
            if (state == "error" && !cleared)
                return new Light("Last sync failed", Tone.Bad);
            // Conflicts outrank every cleared or milder state below, but a safety pause or an
            // uncleared failure comes first.
            if (conflicts > 0)
                return new Light(Count(conflicts, "conflict"), Tone.Warn);
            if (cleared)
            {
                // A cleared state not named here reads as up to date; conflicts have already been
                // checked above, so clearing never hides them.
                return state switch
                {
                    "error"       => new Light("Sync failed · cleared", Tone.Off),
                    "unavailable" => new Light("Paused · cleared", Tone.Off),
                    "unencrypted" => new Light("Not in sync · cleared", Tone.Off),
                    _             => new Light("Up to date", Tone.Good)
                };
            }
            if (state == "unavailable")
                return new Light("Paused", Tone.Warn);
            if (state == "unencrypted")
                return new Light("Not encrypted", Tone.Warn);
            // Warnings: the last run listed scan problems. Amber.
            if (warnings > 0)
                return new Light(Count(warnings, "warning"), Tone.Warn);
            // Files quietly not syncing — neither a problem in the state nor a scan error, so Warn.
            if (skipped)
                return new Light("Some files skipped", Tone.Warn);
            return new Light("Up to date", Tone.Good);
        }

        // These two checks come before the running check, so "Syncing…" never masks a missing
        // setup or a basic plan.
        if (!configured) return new Light("Not set up", Tone.Off);
        if (basic)       return new Light("Needs Pro", Tone.Off);
        var atRest = AtRest();
        // For example, running and not stopping with 2 conflicts gives "Syncing…" in Warn; with
        // nothing wrong it gives "Syncing…" in Good.
        return running ? Working(stopping ? Stopping : "Syncing…", atRest) : atRest;
    }

    /// <summary>The Files section's light: what the pairs say between them.</summary>
    public static Light Files(bool running, bool enabled, IReadOnlyList<PairLight> pairs, int conflicts,
                              bool basic = false, bool stopping = false, bool protectElsewhere = false)
    {
        Light AtRest()
        {
            // Only pairs that are switched on count towards activity; the empty-list and all-off
            // cases are decided next.
            var on = pairs.Where(p => p.On).ToList();

            var quiet = !enabled           ? "Off"
                      : pairs.Count == 0   ? "No folders yet"
                      : on.Count == 0      ? "All paused"
                      : null;
            // A quiet state with conflicts turns amber, and the lead tells which state it is: "Off
            // · 1 conflict", "Paused · 3 conflicts", or just "2 conflicts" when there are no
            // folders yet.
            if (quiet is not null)
            {
                if (conflicts == 0) return new Light(quiet, Tone.Off);
                var lead = quiet == "Off" ? "Off · " : quiet == "All paused" ? "Paused · " : "";
                return new Light(lead + Count(conflicts, "conflict"), Tone.Warn);
            }

            // If none of the switched-on pairs is being run by syncthing, the light reads as
            // waiting for Pro.
            var active = on.Where(p => p.Active).ToList();
            if (active.Count == 0)
                return new Light("Waiting for Pro", Tone.Warn);

            // Pairs the Protect section answers for are counted there rather than here.
            var physical = protectElsewhere ? active.Count(p => p.ProtectCounted) : 0;
            // With protectElsewhere, pairs that Protect counts leave the counts below; they come
            // back only as the Off "paused" word, after every worse word.
            var counted = protectElsewhere ? active.Where(p => !p.ProtectCounted).ToList() : active;

            // Pairs the user has already handled are kept out of the failure, waiting, encryption
            // and warning counts below: their word no longer drives the light. A folder paused for
            // safety stays Bad even so.
            var needing = counted.Where(p => !p.Cleared).ToList();
            static int N(List<PairLight> pp, Func<PairLight, bool> test) => pp.Count(test);

            // Guards and halts are counted over counted, not needing, so clearing a pair never
            // hides a safety pause; failures, waits and unencrypted pairs use needing and drop out
            // once cleared.
            var guards   = counted.Count(p => p.State == "protect");
            var halts    = counted.Count(p => p.State is "guarded" or "emptied");
            var failed   = N(needing, p => p.State == "error");
            if (guards > 0)   return new Light(Count(guards, "pair") + " paused", Tone.Bad);
            if (halts > 0)    return new Light($"{halts} paused for safety", Tone.Bad);
            if (failed > 0)   return new Light($"{failed} failed", Tone.Bad);

            // Among the Warn words the order is waiting, unencrypted, conflicts, then warnings,
            // and only the first one that applies shows.
            var waits = N(needing, p => p.State == "unavailable");
            var plain = N(needing, p => p.State == "unencrypted");
            if (waits > 0) return new Light($"{waits} waiting", Tone.Warn);
            if (plain > 0) return new Light($"{plain} not encrypted", Tone.Warn);
            if (conflicts > 0)
                return new Light(Count(conflicts, "conflict"), Tone.Warn);

            var warned = needing.Sum(p => p.Warnings);
            if (warned > 0) return new Light(Count(warned, "warning"), Tone.Warn);

            if (physical > 0) return new Light(Count(physical, "pair") + " paused", Tone.Off);

            // Handled pairs that are still not in sync: the light says so instead of going calm.
            var cleared = active.Count(p => p.Cleared && p.State is "error" or "unavailable" or "unencrypted");
            if (cleared > 0)
                return cleared < active.Count
                    ? new Light($"{active.Count - cleared} of {active.Count} in sync", Tone.Good)
                    : new Light("Not in sync · cleared", Tone.Off);

            // On the basic plan with more than one pair switched on, the light speaks only of the
            // one free pair being in sync.
            if (basic && on.Count > 1) return new Light("Free pair in sync", Tone.Good);
            return new Light($"All {active.Count} in sync", Tone.Good);
        }

        var atRest = AtRest();
        return running ? Working(stopping ? Stopping : "Syncing…", atRest) : atRest;
    }

    /// <summary>
    /// The Fill &amp; spill section's light: no cloud drive, not set up, off, something waiting,
    /// drives spilling to the NAS, or on for some or all drives.
    /// </summary>
    public static Light FillSpill(int drives, int setUp, int on, int waiting, int over)
    {
        // Checks run from least set up to most; waiting drives come before spilling, and spilling
        // comes before the plain "On".
        if (drives == 0) return new Light("No cloud drives", Tone.Off);
        if (setUp == 0)  return new Light("Not set up", Tone.Off);
        if (on == 0)     return new Light("Off", Tone.Off);
        if (waiting > 0) return new Light($"{waiting} waiting", Tone.Warn);
        if (over > 0)
            return new Light(over == 1 ? "Spilling to the NAS" : $"{over} drives spilling", Tone.Good);
        // For example, 2 of 2 drives on reads "On for all 2", 1 of 1 reads "On", and 2 of 5 reads
        // "On for 2 of 5".
        return new Light(on == drives ? on == 1 ? "On" : $"On for all {on}"
                                      : $"On for {on} of {drives}", Tone.Good);
    }

    /// <summary>
    /// The Protect section's light: paused pairs, files in quarantine, the protection list's
    /// state, and how many guards are off.
    /// </summary>
    public static Light Protect(int paused, int held, int guardsOff,
                                bool listOn, bool downloading, int hashes, double listAge)
    {
        // Paused pairs and quarantined files are Bad and outrank everything else; three or more
        // guards off read as Protect being off altogether.
        if (paused > 0) return new Light(Count(paused, "pair") + " paused", Tone.Bad);
        if (held > 0)   return new Light(held.ToString("N0", CultureInfo.CurrentCulture) + " in quarantine", Tone.Bad);
        if (guardsOff >= 3) return new Light("Off", Tone.Off);
        // The light is Busy only while the list is downloading and still holds no hashes; once it
        // has any, the age check applies instead.
        if (downloading && hashes == 0) return new Light("Getting the list…", Tone.Busy);
        if (listOn && hashes == 0)      return new Light("Waiting for the list", Tone.Warn);
        // The age limit is 3 × 24 × 3600 = 259,200 in listAge's units.
        if (listOn && listAge > 3 * 24 * 3600) return new Light("List out of date", Tone.Warn);
        if (guardsOff != 0) return new Light("On · " + Count(guardsOff, "guard") + " off", Tone.Warn);
        return new Light("On", Tone.Good);
    }

    /// <summary>
    /// The Mounts section's light: the nothing-yet states, the plain NAS, and the count of wanted
    /// mounts that made it (or why not).
    /// </summary>
    public static Light Mount(bool configured, bool enabled, bool checking,
                              int total, int connected, int unreachable, bool plain = false,
                              bool nasWithoutShares = false)
    {
        Light AtRest()
        {
            // A plain NAS skips this check, so with no wanted mounts it falls through to the next
            // one, where connected >= 0 holds and it reads "Not encrypted".
            if (total == 0 && !plain)
                return new Light(enabled ? "Kept unmounted" : "Auto-mount off", Tone.Off);
            // A plain NAS reads "Not encrypted" even when auto-mount is off, because the plain
            // check comes before the enabled one.
            if (connected >= total)
            {
                if (plain) return new Light("Not encrypted", Tone.Warn);
                return enabled ? new Light($"All {total} mounted", Tone.Good)
                               : new Light("Auto-mount off", Tone.Off);
            }
            if (!enabled)         return new Light("Auto-mount off", Tone.Off);
            if (connected > 0)    return new Light($"{connected} of {total} mounted", Tone.Warn);
            // If some mounts are reachable but none was made, that is Bad; if every one is
            // unreachable, the NAS itself is away, which is only Warn. For example, total 3 with
            // unreachable 1 gives "0 of 3 mounted".
            if (unreachable < total) return new Light($"0 of {total} mounted", Tone.Bad);
            return new Light("NAS not reachable", Tone.Warn);
        }

        // Without a configuration, a NAS that has no shares gets its own quiet words instead of
        // "Not set up".
        if (!configured)
            return nasWithoutShares
                ? new Light(enabled ? "No shares yet" : "Auto-mount off", Tone.Off)
                : new Light("Not set up", Tone.Off);
        var atRest = AtRest();
        return checking ? Working("Checking…", atRest) : atRest;
    }

    /// <summary>The Drives section's light, word for word the overview's Drives summary.</summary>
    public static Light Drives(bool enabled, bool checking,
                               int total, int connected, int ready, int held, int locked, int failing)
    {
        Light AtRest()
        {
            if (total == 0)
                return new Light(enabled ? "No drives yet" : "Checking off", Tone.Off);
            // A failing drive is reported even when checking is off, because this check comes
            // before the enabled one.
            if (failing > 0) return new Light(Count(failing, "drive") + " failing", Tone.Bad);
            if (!enabled) return new Light("Checking off", Tone.Off);

            // A drive held on purpose is settled, so it does not count as waiting.
            var waiting = Math.Max(0, connected - ready - held);
            if (waiting > 0)
                return locked >= waiting
                     ? new Light(Count(locked, "drive") + " locked", Tone.Warn)
                     : new Light($"{ready} of {connected - held} mounted", Tone.Warn);
            // This is reached only when nothing is waiting, so a ready count of 0 below means
            // every connected drive is held.
            if (connected == 0) return new Light("None connected", Tone.Off);
            if (ready == 0)     return new Light("Kept without a letter", Tone.Off);
            return ready == total ? new Light(total == 1 ? "Mounted" : $"All {total} mounted", Tone.Good)
                                  : new Light($"{ready} mounted", Tone.Good);
        }

        var atRest = AtRest();
        return checking ? Working("Checking…", atRest) : atRest;
    }

    /// <summary>
    /// The Browser dot: the transfers in flight and whether any failed. Red for a failed
    /// file, because `failed` covers a file that did not get there.
    /// </summary>
    public static Light Browser(int running, string verb, int failed)
    {
        // Any failed transfer turns the dot red, whatever is still running.
        var warn = failed > 0 ? Tone.Bad : Tone.Good;
        // Short caption in the section.
        if (running > 1)   return new Light($"{running} transfers…", warn);
        // A single transfer shows its own shortened verb; for example, a verb starting with
        // "Putting" becomes "Putting back…".
        if (running == 1)  return new Light(ShortVerb(verb) + "…", warn);
        return new Light(failed > 0 ? $"{failed} didn't finish" : "Ready", warn);
    }

    /// <summary>A short caption from the notification verb, not a second word set.</summary>
    public static string ShortVerb(string verb)
    {
        // Moves to a bin end in "to <destination>" and get a caption of their own; everything
        // else uses the word before the first space, with a few long ones clarified.
        if (verb.EndsWith(" to the Recycle Bin",   StringComparison.Ordinal)) return "Moving to Recycle Bin";
        // Only the moves to a bin need this suffix test; everything else is keyed on its first
        // word.
        if (verb.EndsWith(" to NAS Sync Trash",     StringComparison.Ordinal)) return "Moving to Trash";
        // A split limit of 2 stops at the first space; a verb with no space comes back whole
        // unless it matches a case below.
        var first = verb.Split(' ', 2)[0];
        return first switch
        {
            "Putting"   => "Putting back",
            "Making"    => "Making image",
            "Emptying"  => "Emptying Trash",
            "Preparing" => "Preparing email",
            _           => first
        };
    }

    /// <summary>The top-line summary the overview shows above the sections.</summary>
    public static Light Overall(IEnumerable<Tone> tones, bool running)
    {
        // Only Bad and Warn are counted; Off, Busy and Good add nothing. For example, two Bad and
        // one Warn give "2 critical · 1 warning", and one Warn alone gives "1 needs attention".
        var tones2 = tones.ToList();
        var bad  = tones2.Count(t => t == Tone.Bad);
        var warn =  tones2.Count(t => t == Tone.Warn);
        if (bad > 0)
            return new Light(warn > 0 ? $"{bad} critical · {Count(warn, "warning")}" : $"{bad} critical", Tone.Bad);
        if (warn > 0) return new Light($"{warn} need{(warn == 1 ? "s" : "")} attention", Tone.Warn);
        // With no worries, running changes the calm line to "Working…".
        return new Light(running ? "Working…" : "All good", Tone.Good);
    }

    /// <summary>
    /// Every section that needs a look, with its words, worst first: the trouble first, then the
    /// worries. Callers say so when the list is longer than it can show.
    /// </summary>
    public static List<string> Attention(IEnumerable<(string Name, Light Light)> sections)
    {
        var all = sections.ToList();
        // Bad sections come first, then Warn ones, and each group keeps the order the sections
        // arrived in; every entry reads "Name: words".
        return all.Where(s => s.Light.Tone == Tone.Bad)
            .Concat(all.Where(s => s.Light.Tone == Tone.Warn))
            .Select(s => s.Name + ": " + s.Light.Words)
            .ToList();
    }

    /// <summary>
    /// One pair as the Files section's light sees it: whether it is on, its state word, its
    /// warnings, whether syncthing is running it, whether the user cleared it, and whether the
    /// Protect section counts it instead. <see cref="State"/> is the pair's word, not its colour.
    /// </summary>
    public readonly record struct PairLight(
        bool On, string State, int Warnings,
        bool Active = true, bool Cleared = false,
        bool ProtectCounted = false);

    /// <summary>Where a group header's caption goes: on the title's line, or on a line of its
    /// own below it.</summary>
    public enum Layout { OneLine, TwoLines }

    /// <summary>
    /// The caption stays on the title's line while its whole width, with the count and the column
    /// spacing either side, fits in the room the title has; otherwise it goes below. The two
    /// margins are extra room kept clear before and after the caption.
    /// </summary>
    public static Layout WhichLayout(double title, double count, double words, double spacing, double before, double after)
        => before + words + after + count + 2 * spacing <= title ? Layout.OneLine : Layout.TwoLines;
}
