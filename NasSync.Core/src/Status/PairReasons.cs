/*
 * Turns one pair's facts into the words and actions the app shows for it. Of picks a single reason
 * in a fixed order: a File Protection find, then a safety guard, then an emptied side, then the
 * State string, and last any conflicts and copy warnings. Brief and Acts both start from Of's
 * result. Brief shortens the Protection and Review reasons by pulling counts out of the full text
 * with the regexes below. Acts turns the reason's act into an ordered list of buttons. The title,
 * menu and tip methods map each act to its words, and Notes runs the same logic for the Notes Sync
 * pair.
 */
using System.Text.RegularExpressions;
using NasSync.Core.Sync;

namespace NasSync.Core.Status;

/// <summary>
/// Everything the app says about why a pair is where it is, and what can be done about it.
/// </summary>
public static partial class PairReasons
{
    /// <summary>A File Protection pause, said in full.</summary>
    public static string ProtectFound(PairFacts f)
    {
        // Both texts are tidied first, so any advice to open NAS Sync is dropped before reuse.
        var detail = Tidy(f.Why);
        var found = Tidy(f.Protect ?? "");
        // Protect wins over Why, and Why wins over the generic line. Sentence ends the chosen text
        // with a period so the appended sentence reads on, e.g. "2 files look encrypted" becomes
        // "2 files look encrypted. Nothing has been copied since."
        return Sentence(found.Length > 0 ? found : detail.Length > 0 ? detail : "File Protection found something in this pair") + " Nothing has been copied since.";
    }

    /// <summary>Each pair File Protection paused, one line per pair with its label.</summary>
    public static string ProtectRow(IEnumerable<(string Label, PairFacts Pair)> pairs) =>
        string.Join("\n", pairs.Where(p => p.Pair.Protect != null).Select(p => p.Label + ": " + ProtectFound(p.Pair)));

    /// <summary>Why the pair is where it is, with what to do about it; or nothing, which is normal.</summary>
    public static PairReason? Of(PairFacts f)
    {
        var why = Tidy(f.Why);
        // The fallback text is used only when Why is empty after tidying, so any recorded Why
        // replaces the default wording.
        string Or(string text) => why.Length > 0 ? why : text;

        // The order of these checks is the precedence: a Protect find beats a guard, which beats
        // an emptied side. All three beat whatever State says.
        if (f.Protect != null)
            return new(ProtectFound(f) + " Choose what to do in File Protection.", PairAct.Protection);
        if (f.Guarded is { } guarded)
            return new(Guarded(f, guarded), PairAct.Review);
        if (f.Emptied.Length > 0)
        {
            // An Emptied value of "pc" means the PC side; any other non-empty value is taken as
            // the destination side.
            return new((f.Emptied == "pc" ? "The PC folder" : "The folder on the " + f.Dest) + " is empty. Nothing was deleted. Choose whether to copy everything back or to empty both sides.", PairAct.Choose);
        }

        // These cases cover a State that says protect, guarded or emptied without the matching
        // field. Once Cleared, the unavailable, unencrypted and error cases are skipped and fall
        // through to conflicts.
        switch (f.State) {
            case "protect":
                // NothingCopied strips a trailing "Nothing was copied." so it isn't said twice
                // next to "Nothing has been copied since.", e.g. "Paused. Nothing was copied."
                // becomes "Paused."
                return new(Sentence(NothingCopied().Replace(Or("File Protection paused this pair"), "")) + " Nothing has been copied since. Choose what to do in File Protection.", PairAct.Protection);
            case "guarded":
                return new(Guarded(f, NothingCopied().Replace(why, "")), PairAct.Review);
            case "emptied":
                return new(Sentence(Or("One of the folders is empty. Nothing was deleted")) + " Choose whether to copy everything back or to empty both sides.", PairAct.Choose);
            case "unavailable" when !f.Cleared:
                return new(Or("One of its folders isn't available, so it isn't syncing. It resumes automatically."), PairAct.Resolve);
            case "unencrypted" when !f.Cleared:
                return new(Or("The connection to the " + f.Dest + " isn't encrypted, and Require Encryption is on for it. Nothing was copied."), PairAct.Resolve);
            case "error" when !f.Cleared:
            {
                // A null or zero LastExit gives no code; LastExit 3 gives "The last sync failed
                // (exit 3)."
                var failed = Or(f.LastExit is null or 0 ? "The last sync failed." : $"The last sync failed (exit {f.LastExit}).");
                // The pointer to View Log is added only when no items are listed and the text
                // neither mentions View Log already nor says it resumes automatically.
                var nowhere = f.Items > 0 || failed.Contains("View Log", StringComparison.Ordinal) || failed.Contains("automatically", StringComparison.Ordinal) ? "" : " View Log has the details.";
                return new(failed + nowhere, PairAct.Resolve);
            }
        }

        // Reached only when nothing above matched; each finding adds one sentence, and they are
        // joined with spaces.
        var said = new List<string>();
        if (f.Conflicts > 0)
            said.Add(f.Conflicts == 1
                ? "1 file changed on both sides. The older version was kept as a \"conflict\" copy."
                : $"{f.Conflicts} files changed on both sides. The older version of each was kept as a \"conflict\" copy.");
        // Clearing hides the warnings and the skipped note, but conflicts are still reported.
        if (!f.Cleared)
        {
            said.AddRange(Warned(f));
            // The generic skipped line appears only when there are no specific warnings to explain
            // it.
            if (f.Skipped && f.Warnings.Count == 0)
                said.Add("The last sync skipped some files. View Log says which.");
        }
        // Any conflict makes Conflicts the act, even alongside warnings; when nothing was said,
        // the pair is normal and the result is null.
        return said.Count == 0 ? null : new(string.Join(" ", said), f.Conflicts > 0 ? PairAct.Conflicts : PairAct.Resolve);
    }

    /// <summary>The same reason, said briefly.</summary>
    public static PairReason? Brief(PairFacts f)
    {
        // Reads the first capture group, drops thousands commas and parses it invariantly, so
        // "1,204" gives 1204. No match or an unparsable value gives null.
        int? Number(Regex re, string text)
        {
            var m = re.Match(text);
            return m is { Success: true } && int.TryParse(m.Groups[1].Value.Replace(",", "", StringComparison.Ordinal), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : null;
        }

        var reason = Of(f);
        if (reason is null)
            return null;
        // Only the Protection and Review reasons are reworded; every other reason is returned from
        // Of unchanged.
        if (reason.Act == PairAct.Protection)
        {
            // The raw Protect text is searched here, untidied; the tidied Why is used only when
            // Protect is null.
            var found = f.Protect ?? Tidy(f.Why);
            // E.g. "3 files matched a hash reported as malware … moved to quarantine" gives "3
            // files matched known malware and went to quarantine".
            var malware = Number(MalwareCount(), found) is { } m ? $"{m} file{(m == 1 ? "" : "s")} matched known malware" + (found.Contains("moved to quarantine", StringComparison.Ordinal) ? " and went to quarantine" : "") : null;
            var encrypted = Number(EncryptedCount(), found) is { } e ? $"{e} changed files look encrypted" : null;
            // OfType drops the null parts, so both findings are joined with ", and ". When neither
            // count was found, the generic line is used.
            var said = string.Join(", and ", new[] { malware, encrypted }.OfType<string>());
            return new((said.Length == 0 ? "File Protection paused this pair" : said) + ". Choose what to do in File Protection.", reason.Act);
        }
        if (reason.Act == PairAct.Review)
        {
            // E.g. "… would change at once (40 deleted, 10 changed: 25%)" gives "25% of its files
            // changed at once."
            var changed = Number(GuardedPercent(), f.Guarded ?? Tidy(f.Why)) is { } p
                ? $"{p}% of its files changed at once."
                : "The safety check paused this pair.";
            return new(changed + " Review the changes, and if you made them, choose Sync Anyway.", reason.Act);
        }
        return reason;
    }

    /// <summary>
    /// Anchored at the start of the text; the count may contain commas.
    /// </summary>
    [GeneratedRegex(@"^([\d,]+) files? matched a hash reported as malware")]
    private static partial Regex MalwareCount();

    [GeneratedRegex(@"([\d,]+) changed files no longer look like their kind")]
    private static partial Regex EncryptedCount();

    /// <summary>
    /// Only the percentage is captured, and it must be plain digits without commas.
    /// </summary>
    [GeneratedRegex(@"would change at once \([\d,]+ deleted, [\d,]+ changed: (\d+)%\)")]
    private static partial Regex GuardedPercent();

    /// <summary>A share's guarding, said in full: what happened and what to do about it.</summary>
    public static string Guarded(PairFacts f, string guarded) =>
        SafetyWords.Facts(guarded, f.Limit, f.OfNotes ? "Notes Sync" : "a pair") + " " +
        (f.OfNotes
            ? "NAS Sync paused Notes Sync in case something like ransomware did it, so nothing has been copied since. Review the changes, and if you made them, choose Sync Anyway."
            : "NAS Sync paused this pair in case something like ransomware did it, so nothing has been copied since. Review the changes, and if you made them, choose Sync Anyway.");

    /// <summary>What to offer for a pair, in order; the first is what stands out. Empty is nothing.</summary>
    public static List<PairAct> Acts(PairFacts f)
    {
        // Derived from Of, so the first act offered always matches the reason being shown.
        var reason = Of(f);
        if (reason is null)
            return [];
        switch (reason.Act)
        {
            case PairAct.Review:
                return [PairAct.Review, PairAct.Exclusions, PairAct.Log];
            case PairAct.Choose:
            case PairAct.Protection:
            case PairAct.Again:
                return [reason.Act, PairAct.Log];
            default:
                // Conflicts stands alone when there is nothing to exclude or the rest was cleared;
                // otherwise the resolve list follows it.
                if (reason.Act == PairAct.Conflicts && (f.Items <= 0 || f.Cleared))
                    return [PairAct.Conflicts];
                return reason.Act == PairAct.Conflicts ? [PairAct.Conflicts, .. ToResolve(f)] : reason.Act == PairAct.Resolve ? ToResolve(f) : [reason.Act];
        }
    }

    /// <summary>
    /// Builds the order Resolve, then mount or drive acts, then Again, Exclude and Ignore when they
    /// have counts, and Clear last. E.g. an unavailable pair on a drive, with OtherDrive set and no
    /// items, gives Resolve, UseDrive, Drives, Again, Clear.
    /// </summary>
    private static List<PairAct> ToResolve(PairFacts f)
    {
        var acts = new List<PairAct> { PairAct.Resolve };
        if (f.State == "unavailable")
        {
            if (f.OtherDrive.Length > 0)
                acts.Add(PairAct.UseDrive);
            // Drives is offered when the pair is on a drive or a drive is known gone; otherwise
            // Shares is offered.
            acts.Add(f.Drive || f.DriveGone.Length > 0 ? PairAct.Drives : PairAct.Shares);
        }
        if (f.State == "unencrypted")
            acts.Add(PairAct.Shares);
        acts.Add(PairAct.Again);
        if (f.Items > 0)
            acts.Add(PairAct.Exclude);
        if (f.Ignorable > 0)
            acts.Add(PairAct.Ignore);
        acts.Add(PairAct.Clear);
        return acts;
    }

    /// <summary>What an act's button says, with how many items when there are some.</summary>
    public static string ButtonTitle(PairAct act, PairFacts f) => act switch
    {
        PairAct.Exclude when f.Items > 0 => "Exclude " + ItemCount(f.Items),
        PairAct.Ignore when f.Ignorable > 0 => "Ignore " + ItemCount(f.Ignorable),
        _ => Title(act)
    };

    /// <summary>What an act is called. The button shows the finds when there are some; the window's title doesn't.</summary>
    public static string Title(PairAct act) => act switch
    {
        PairAct.Review => "Review Changes",
        PairAct.Choose => "Choose What to Do",
        PairAct.Protection => "Review in File Protection",
        PairAct.Conflicts => "Resolve Conflicts",
        PairAct.Resolve => "Resolve",
        PairAct.Exclude => "Exclude",
        PairAct.Ignore => "Ignore",
        PairAct.Clear => "Clear",
        PairAct.UseDrive => "Use This Drive",
        PairAct.Shares => "Show NAS Mount",
        PairAct.Drives => "Show Drive Mount",
        PairAct.Exclusions => "Exclusions",
        PairAct.Log => "View Log",
        PairAct.Pause => "Pause This Pair",
        _ => "Try Again"
    };

    /// <summary>What an act is called in the dock menu, with how many items need attention.</summary>
    public static string MenuTitle(PairAct act, PairFacts f) => act switch
    {
        PairAct.Exclude => "Exclude " + N(f.Items),
        PairAct.Ignore => "Ignore " + N(f.Ignorable),
        _ => Title(act)
    };

    /// <summary>The line for a pair paused for safety, with when it happened if that's known.</summary>
    public static string PausedText(string? when) => when is null ? "Paused for safety." : "Paused for safety " + when + ". Nothing has been copied since.";

    /// <summary>What an act does, in one line, for its tooltip.</summary>
    public static string Tip(PairAct act) => act switch
    {
        PairAct.Review => "This pair paused because many files changed at once. See which, then sync anyway or restore.",
        PairAct.Choose => "One side of this pair is empty. Copy everything back, or empty both sides.",
        PairAct.Protection => "File Protection paused this pair. See what it found and choose what to do.",
        PairAct.Conflicts => "Compare the two versions of each file that changed on both sides, and choose which to keep.",
        PairAct.Resolve => "See everything this pair needs attention for, and choose what to do about it.",
        PairAct.Exclude => "Leave them alone on both sides from now on: never copied, never deleted by themselves. You choose between the items, their folders and everything with their names.",
        PairAct.Ignore => "Stop saying that they need attention. They aren't copied as long as the same thing keeps them from it; every sync still tries.",
        PairAct.Clear => "Take this pair off what needs attention. It's said again when something else is wrong, or in a week if this still is.",
        PairAct.UseDrive => "Another drive has the letter of the one this pair was on. If it has taken that one's place, sync with it from now on. You're asked first.",
        PairAct.Shares => "See whether the share is connected.",
        PairAct.Drives => "See whether the drive is connected and mounted.",
        PairAct.Exclusions => "Names and paths this pair never syncs, like node_modules or *.tmp.",
        PairAct.Log => "Read what the last syncs said, line by line.",
        PairAct.Pause => "Stop syncing this pair. Nothing is deleted.",
        _ => "Sync this pair now."
    };

    /// <summary>The one line for Notes Sync wherever settings are looked at; nothing while it's off, not set up or on a basic sync, or while it is paused waiting for a choice.</summary>
    public static (string Words, Tone Tone)? Notes(AppSettings s, PairFiles files, SafetyCheck? safety, bool basic, bool evenCleared = false)
    {
        // An unconfigured, disabled or basic Notes Sync gives no line at all.
        if (!s.Notes.Configured || !s.Notes.Enabled || basic)
            return null;
        var facts = PairFacts.Of(NotesSync.PairFor(s), files, safety, 0);
        // With evenCleared, cleared problems are still put into words.
        if (evenCleared)
            facts = facts with { Cleared = false };
        // Notes-specific wording replaces Of's default, which speaks of "its folders".
        if (facts.State == "unavailable" && facts.Why == "")
            facts = facts with { Why = "The NAS sync folder isn't available, so notes aren't syncing. It resumes automatically." };
        if (facts.WaitsForYou || facts.State is "guarded" or "emptied" or "protect")
            return null;
        // Only the error state is Bad; conflicts, warnings and the unavailable or unencrypted
        // states are Caution.
        return Of(facts) is { } reason
            ? (reason.Text, facts.State == "error" ? Tone.Bad : Tone.Caution)
            : null;
    }

    /// <summary>What needs saying about files the last sync didn't copy when nothing stopped it, one line per kind.</summary>
    private static IEnumerable<string> Warned(PairFacts f)
    {
        // Each list tests every warning on its own, so a warning that passes two tests is counted
        // in both.
        var busy = f.Warnings.Where(i => FailureReason.IsBusy(i.Path, i.Why)).ToList();
        var cloud = f.Warnings.Where(i => CloudFetch.IsCloudWarning(i.Why)).ToList();
        var names = f.Warnings.Where(i => i.Why.Contains("wasn't copied to this PC: ", StringComparison.Ordinal)).ToList();
        // Except keeps only warnings found in none of the three lists, and it also collapses equal
        // entries in what remains.
        var other = f.Warnings.Except(busy).Except(cloud).Except(names).ToList();
        // The sentences come out in this order: busy, bad names, other, then cloud-only.
        if (busy.Count > 0)
            yield return busy.Count == 1
                ? "1 file has been in use at every sync for over an hour, so it isn't copied."
                : $"{busy.Count} files have been in use at every sync for over an hour, so they aren't copied.";
        if (names.Count > 0)
            yield return names.Count == 1
                ? "1 item's name isn't possible on Windows, so it isn't copied to this PC."
                : $"{names.Count} items' names aren't possible on Windows, so they aren't copied to this PC.";
        if (other.Count > 0)
            yield return FailureReason.Items(other) + ".";
        if (cloud.Count > 0)
            yield return cloud.Count == 1
                ? "1 file is only in " + f.Cloud + ", not on this PC, so it isn't copied."
                : $"{cloud.Count} files are only in {f.Cloud}, not on this PC, so they aren't copied.";
    }

    /// <summary>How many files were in use and weren't copied, as a sentence. Null when there are none of them.</summary>
    public static string? InUse(int n) => n < 1 ? null : n == 1
        ? "1 file was in use and wasn't copied. The next sync takes it."
        : n + " files were in use and weren't copied. The next sync takes them.";

    /// <summary>A count of items that need attention, as words.</summary>
    private static string N(int n) => n.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " " + (n == 1 ? "Item That Needs" : "Items That Need") + " Attention";

    /// <summary>A count of items, as words.</summary>
    private static string ItemCount(int n) => n.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " " + (n == 1 ? "Item" : "Items");

    /// <summary>
    /// Trims the text and adds a period unless it already ends in . ! ? or …; an empty string stays
    /// empty.
    /// </summary>
    private static string Sentence(string s)
    {
        s = s.Trim();
        return s.Length != 0 && s[^1] is not ('.' or '!' or '?' or '…') ? s + "." : s;
    }

    /// <summary>The text without its advice to open NAS Sync, which says nothing here.</summary>
    private static string Tidy(string s) => OpenNasSync().Replace(s, "").Trim();

    /// <summary>
    /// Takes any leading whitespace, "Open NAS Sync" and everything up to the next period. E.g.
    /// "Paused. Open NAS Sync to review." becomes "Paused."
    /// </summary>
    [GeneratedRegex(@"\s*Open NAS Sync[^.]*\.")]
    private static partial Regex OpenNasSync();

    /// <summary>
    /// Matches only at the end of the text; both "more" and the final period are optional.
    /// </summary>
    [GeneratedRegex(@"\s*Nothing (more )?was copied\.?\s*$")]
    private static partial Regex NothingCopied();
}
