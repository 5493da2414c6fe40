/*
 * Works out whether a paused sync pair can be restored and, if so, which side's changes to undo
 * and how many files that means, and supplies helpers to carry a restore out. Plan wraps PlanOf,
 * which checks in a fixed order: the pair is tripped, both folders exist, neither side is off its
 * noted drive, and each watched side has changes against its last good listing. It then picks one
 * side, drops changes that already match, and counts what to put back. Put does a single file: it
 * copies beside the target, recycles the current copy, then renames into place. Every failure
 * comes back as a sentence, not an exception.
 */
using System.Globalization;
using NasSync.Engine;

namespace NasSync.Core.Sync;

public static class SafetyRestore
{
    //  The source is the side you get a deleted or damaged copy back from; the
    //  move modes have one direction only, so they have one side.

    private const string NotThereAnyMore = "What the safety check paused for isn't there any more. Syncing goes on after its next look.";

    /// <summary>
    /// Each tuple is (folder to repair, folder holding good copies, name of that source for
    /// messages). PlanOf reads SidesOf(p.Mode) at the same positions, so the order here is what
    /// ties each entry to its watched side.
    /// </summary>
    public static List<(string Damaged, string Source, string SourceName)> Sides(Pair p)
    {
        // The source name doubles as the side name in PlanOf's offline message, where only "the
        // NAS" earns the share hint.
        var toNas = (p.Local, p.Nas, PathX.IsNetwork(p.Nas) ? "the NAS" : "the drive");
        var toPc = (p.Nas, p.Local, "this PC");
        if (PairModes.ToNasSide(p.Mode)) return new() { toNas };
        if (PairModes.ToPcSide(p.Mode)) return new() { toPc };
        return new() { toNas, toPc };
    }

    //  Whether a pair's side sits on a drive there's no longer one under its
    //  letter for, and if so the sentence that says so: the drive moved to
    //  another letter, or isn't connected right now.
    //  Off the noted drive, not off another that happens to carry the letter.
    internal static string? OffItsDrive(PairFiles files, string id, string side, string path, Machine machine)
    {
        // The trimmed path is what both the noted-drive lookup and the messages use.
        path = path.Trim();
        var noted = PairDrives.Noted(files, id, side, path);
        // With no drive noted for this side there is nothing to compare against, so the side is
        // not treated as off its drive.
        if (noted is null) return null;
        var found = PairDrives.Look(path, noted, machine);
        // Elsewhere names the new letter. Returned and Back both mean the noted drive is absent.
        // Any other result means the side is on its drive.
        return found.Where switch
        {
            PairDrives.Where.Elsewhere => $"The drive with {Pair.FolderName(path)} is {found.Letter} now. The pair follows it there at its next sync. Try again after that.",
            PairDrives.Where.Returned or PairDrives.Where.Back =>
                "The drive that " + Pair.FolderName(path) + " was on at the last sync isn't connected right now.",
            _ => null,
        };
    }

    //  Off a drive either side is on, this PC's side first.
    private static string? OffTheirDrives(PairFiles? files, Pair p, Machine? machine) =>
        files is null ? null
              : OffItsDrive(files, p.Id, "pc", p.Local, machine ?? Machine.This)
                ?? OffItsDrive(files, p.Id, "nas", p.Nas, machine ?? Machine.This);

    //  Gone, where it should be, all the way to the top folder, and that top
    //  folder there. A path that can't be checked
    //  is kept rather than read as gone, since "gone" is the only thing the
    //  restore acts on that isn't a good copy already in place.
    internal static bool IsGone(string root, string rel)
    {
        // The walk compares lengths against the extended form of the root, so it stops before
        // reaching the root itself.
        var host = PathX.Extended(root);
        var full = PathX.Join(host, rel);
        // Example: with root D:\A and rel x\y.txt, it checks D:\A\x\y.txt and then D:\A\x. If
        // neither exists, the answer falls to whether D:\A exists.
        for (var p = full; p.Length > host.Length; p = PathX.Parent(p))
        {
            var e = FileOps.Lstat(p);
            // At the full path, anything other than a file counts as gone. At an ancestor, an
            // existing real folder means gone, but a link stops the walk with false.
            if (e.Exists) return p == full ? e.Kind != Kind.File : e.Kind != Kind.Link;
            // Any lstat error other than not-found makes the path count as not gone.
            if (!FileOps.IsNotFound(e.Error)) return false;
        }
        return Directory.Exists(root);
    }

    //  Finds the copies to put back, by what the safety check compared against,
    //  and reports what it finds rather than doing anything to a file.
    public static (RestorePlan? Plan, string Reason) Plan(Pair p, SafetyCheck safety, SafetySettings s,
                                                          string vault = "", Machine? machine = null,
                                                          PairFiles? files = null)
    {
        // Only IO and access errors become a reason here; any other exception still propagates. On
        // success, Reason is null.
        try { return PlanOf(p, safety, s, vault, machine, files); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            var (problem, fix) = SafetyCheck.Trouble(e, "Try again in a moment.");
            return (null, Capital(problem) + ", so the files can't be compared. " + fix);
        }
    }

    private static (RestorePlan? Plan, string Reason) PlanOf(Pair p, SafetyCheck safety, SafetySettings s, string vault,
                                                             Machine? machine, PairFiles? files)
    {
        var key = PairRunner.SafetyKey(p.Id);
        // Without the tripped mark there is nothing to restore.
        if (!safety.Has(key, "tripped"))
            return (null, "This pair isn't paused.");

        var sides = Sides(p);
        var watched = SafetyCheck.SidesOf(p.Mode);
        var skip = WholeFolders.Skips(p, vault, machine);

        // Offline sides are named, not "no copies".
        foreach (var (_, root, side) in sides)
            if (root.Length == 0 || !Directory.Exists(root))
                return (null, $"The folder on {side} isn't available right now{(side == "the NAS" ? " (is the share connected?)" : "")}.");
        // This checks the folders to be repaired. The loop above checked the source folders, so a
        // pair running both ways has each folder checked twice.
        foreach (var (dmg, _, _) in sides)
            if (dmg.Length == 0 || !Directory.Exists(dmg))
                return (null, Pair.FolderName(dmg) + " isn't available right now.");

        // And off a drive neither is on, which is the pair following its drive
        // elsewhere: back off it with the same words the sync uses, before
        // anything else is compared.
        var away = OffTheirDrives(files, p, machine);
        if (away is not null)
            return (null, away);

        // Every side the check compared, in the walk: the last good listing
        // is the previous one nothing moved past, so each change beside it
        // is one this pause can see.
        var found = new List<(int Side, List<string> Changes, string Good, string Now, bool Much)>();
        for (var i = 0; i < sides.Count; i++)
        {
            var root = sides[i].Damaged;
            // A side with no earlier listing to compare against is skipped, not refused.
            if (!safety.HasBefore(key, watched[i], watched, skip)) continue;
            var now = SafetyCheck.Listing(root, skip);
            if (now is null)
                return (null, Pair.FolderName(root) + " can't be read right now, so the files can't be compared. Try again in a moment.");
            var good = safety.GoesBy(key, watched[i], watched, skip, now);
            // A missing or empty good listing gives nothing to diff, so the side is skipped.
            if (good is not { Length: > 0 }) continue;
            var diffs = SafetyCheck.Changes(good, now, skip);
            if (diffs.Count > 0)
                found.Add((i, diffs, good, now, safety.IsMuch(root, good, now, s, skip)));
        }
        if (found.Count == 0)
            return (null, "Nothing has changed since the last good sync.");

        //  The damaged side is the one the check paused on: a side whose
        //  changes are too much, or the side the pause is about. Changes the
        //  pause isn't about stay out: what restore does to them isn't
        //  something its message approved.
        var about = safety.PausedSide(key, watched);
        // Changes on a side count only if they are too much, or if that side is the one the pause
        // names.
        var candidates = found.Where(x => x.Much || watched[x.Side] == about).ToList();

        // A change the pause flagged still has to be what restore acts on, and only one side's
        // changes can be put back at a time.
        if (candidates.Count > 1 || (about is null && candidates.Count == 0 && found.Count > 1))
            return (null, "Files changed on both sides, so there's no single good copy to restore from.");
        // The named side has no changes left, so what tripped the pause has been undone.
        if (candidates.Count == 0 && about is not null)
            return (null, NotThereAnyMore);

        // Prefer a side the pause is about; otherwise the only side that changed.
        var chosen = candidates.Count > 0 ? candidates[0] : found[0];
        // From here on, damaged and source come from the chosen side's tuple.
        var (damaged, source, sourceName) = sides[chosen.Side];

        //  When more than one side is restorable, the one that turns up is done
        //  on its own, and the full restore waits for the next check. What it
        //  puts against the paused side is what that check found, so a file
        //  with its own change still on the other side is offered then, on the
        //  full change list.
        var alike = new HashSet<string>();
        var more = 0;
        // There are at most two sides, so this loop runs at most once and the last assignment is
        // the only one.
        foreach (var (_, ch, _, n, _) in found.Where(x => x.Side != chosen.Side))
        {
            var mp = SafetyCheck.InBoth(damaged, chosen.Changes, chosen.Now, source, ch, n);
            // A null from InBoth means files couldn't be read, and the plan is abandoned rather
            // than guessed.
            if (mp is null) return (null, "Some of the files can't be read right now, so they can't be compared. Try again in a moment.");
            alike = mp.Value.Same;
            more = mp.Value.Asked;
        }
        // Each line splits as kind, flag, path. Additions ("A") and malformed lines are always
        // kept. Other changes are dropped when InBoth found the same path in its Same set.
        var changes = chosen.Changes
            .Where(c => { var x = c.Split('\t', 3); return x.Length != 3 || x[0] == "A" || !alike.Contains(x[2]); })
            .ToList();

        // A file that is back to what it was is left out.
        var intact = safety.Intact(damaged, changes);
        // A null means the damaged folder couldn't be read. It is distinct from an empty list,
        // which means nothing is intact.
        if (intact is null) return (null, Pair.FolderName(damaged) + " can't be read right now, so the files can't be compared. Try again in a moment.");
        changes.RemoveAll(intact.Contains);

        // And so is a change whose copy is already the same on the source.
        var mirror = SafetyCheck.SameThere(damaged, changes, chosen.Good, chosen.Now, source);
        if (mirror is null) return (null, "Some of the files can't be read right now, so they can't be compared. Try again in a moment.");
        changes.RemoveAll(mirror.Contains);

        // Counts changes left out because they already match across the two sides, reported
        // alongside the plan.
        var movedBack = alike.Count + mirror.Count;

        var restoring = 0;
        var keeping = 0;
        var gone = new HashSet<string>(StringComparer.Ordinal);
        foreach (var c in changes)
        {
            var f = Parse(c);
            // Lines that don't parse into three fields are skipped from the counts but stay in
            // changes.
            if (f is null) continue;
            var (kind, bad, rel) = f.Value;

            // A deleted or modified file is put back from the source where the source has it.
            var wrong = kind is "D" or "M";
            // Deletions and modifications never reach the keeping count, because each branch
            // continues or returns.
            if (wrong)
            {
                // The rel uses backslashes (see Parse), so it combines directly with the Windows
                // source path.
                if (File.Exists(Path.Combine(source, rel))) { restoring++; continue; }
                //  And what's gone for good is nothing to put back: it is noted, not restored.
                if (IsGone(source, rel)) { gone.Add(c); continue; }
                // The source copy is neither present nor provably gone, so nothing is planned on
                // an unreadable state.
                return (null, Pair.FolderName(source) + " can't be read right now, so the files can't be compared. Try again in a moment.");
            }

            // Any other kind counts as kept only when its flag is "1".
            if (bad) keeping++;
        }
        // If pruning for intact files removed everything and nothing matched across sides, the
        // pause has resolved itself. Otherwise, including when every change is gone from the
        // source, the source has nothing to give.
        if (restoring + keeping == 0)
            return (null, changes.Count == 0 && intact.Count > 0 && movedBack == 0
                ? NotThereAnyMore
                : Capital(sourceName) + " doesn't have good copies of these files.");

        // The gone set travels with the plan so the caller can report those files instead of
        // restoring them.
        return (new RestorePlan(damaged, source, sourceName, changes, restoring, keeping, gone.Count, more, movedBack, watched[chosen.Side], intact.Count)
        { NotThere = gone }, null);
    }

    /// <summary>
    /// Carries out the plan for a paused pair: each deleted or damaged file is put back from
    /// the side that has a good copy, and each new file with a ransomware-like name goes to the
    /// Recycle Bin, or on a share to its NAS Sync Trash. The restore is noted first, so the pause
    /// can't be let through meanwhile, and what it did is written to the log. A stop ends it
    /// between two files.
    /// </summary>
    public static RestoreResult Run(Pair p, SafetyCheck safety, SafetySettings s, string log, CancellationToken ct,
        Func<string, string?>? toRecycleBin = null, string vault = "", Machine? machine = null, PairFiles? files = null)
    {
        toRecycleBin ??= Browser.BrowserFiles.OutOfTheWay;
        var key = PairRunner.SafetyKey(p.Id);
        using var hold = Begin(safety, key, out var why);
        if (hold is null) return new RestoreResult(0, 0, 1, why);
        var (plan, reason) = Plan(p, safety, s, vault, machine, files);
        if (plan is null) return new RestoreResult(0, 0, 0, reason);
        int restored = 0, trashed = 0, failed = 0;
        foreach (var c in plan.Changes)
        {
            if (ct.IsCancellationRequested) break;
            // What's gone from the source as well is only noted, and lines that don't parse stay out.
            if (plan.NotThere.Contains(c) || Parse(c) is not var (kind, bad, rel)) continue;
            var damaged = Path.Combine(plan.Damaged!, rel);
            if (kind is "D" or "M")
            {
                if (Put(Path.Combine(plan.Source!, rel), damaged, toRecycleBin, out var problem)) restored++;
                else
                {
                    failed++;
                    Line(log, $"{rel}: couldn't be restored ({problem.TrimEnd('.')})");
                }
            }
            else if (bad)
            {
                if (toRecycleBin(damaged) is { } err)
                {
                    failed++;
                    Line(log, $"{rel}: couldn't go to the Recycle Bin ({err.TrimEnd('.')})");
                }
                else trashed++;
            }
        }
        var said = $"Restored {restored} file(s) in {plan.Damaged} from {plan.SourceLabel} after a safety pause; "
            + $"moved {trashed} file(s) with ransomware-like names to the Recycle Bin"
            + (failed > 0 ? $"; {failed} couldn't be restored, so syncing stays paused" : "");
        Line(log, said);
        return new RestoreResult(restored, trashed, failed, said);
    }

    //  The note is laid before anything is put back. A note that can't be laid is the
    //  restore's problem, not a copy's: there's nothing wrong with the files yet, so
    //  nothing is restored.
    private static IDisposable? Begin(SafetyCheck safety, string key, out string why)
    {
        // The hold is declared outside the try so the catch can release it when Holds fails after
        // StartRestore succeeded.
        IDisposable? hold = null;
        try
        {
            hold = safety.StartRestore(key);
            safety.Holds(key);
            why = "";
            // On success, the caller owns the returned hold and must dispose it.
            return hold;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            hold?.Dispose();
            why = "What's being restored can't be noted right now (" + FileOps.Clean(e.Message).TrimEnd('.') + "), so nothing was restored. Try again in a moment.";
            return null;
        }
    }

    //  Copies the good copy beside the destination under a temporary name, then puts it in place.
    //  With datedNow it is dated now rather than keeping the source's dates.
    internal static bool Put(string src, string dst, Func<string, string?> toRecycleBin, out string problem) =>
        Put(src, dst, toRecycleBin, false, out problem);
    /// <summary>
    /// The temp name sits in the destination's own folder, so the final step is a rename within one
    /// folder.
    /// </summary>
    internal static bool Put(string src, string dst, Func<string, string?> toRecycleBin, bool datedNow, out string problem)
    {
        problem = "";
        var folder = Path.GetDirectoryName(dst)!;
        var temp = Path.Combine(folder, FileOps.TempName(Path.GetFileName(dst)));
        try
        {
            Directory.CreateDirectory(folder);
            // Without overwrite, a temp file that is already there makes the copy fail instead of
            // being replaced.
            File.Copy(src, temp, overwrite: false);
            if (datedNow)
            {
                // One timestamp is used so the creation and write times match exactly.
                var now = DateTime.UtcNow;
                File.SetCreationTimeUtc(temp, now);
                File.SetLastWriteTimeUtc(temp, now);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A failed copy leaves no partial temp behind.
            PartialFile.Remove(temp);
            problem = e.Message;
            return false;
        }
        //  Failures of the copy and the rename are reported, not thrown.
        if (File.Exists(dst))
        {
            //  The wrong copy goes to the Recycle Bin (on a share, its NAS Sync Trash) and not just out
            //  of the way, so restoring one that wasn't wrong after all leaves the file there. And if
            //  it can't go there it isn't moved at all.
            if (toRecycleBin(dst) is { } vaultErr)
            {
                // When the current copy can't be recycled, it stays put and the copied temp is
                // discarded.
                PartialFile.Remove(temp);
                problem = "the current copy couldn't go to the Recycle Bin: " + vaultErr;
                return false;
            }
        }
        try
        {
            // No overwrite is requested because the destination was just recycled; a file that has
            // reappeared makes this fail.
            PartialFile.Finish(temp, dst, overwrite: false);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The temp is kept here, since the Bin now holds the only other copy, and the message
            // says where it is.
            problem = e.Message + " The good copy is at " + temp + "; the current copy is in the Recycle Bin";
            return false;
        }
    }

    //  Kind, the flag, and the path with "\" separators, less a leading "./".
    internal static (string Kind, bool Bad, string Rel)? Parse(string line)
    {
        // Splitting into at most three parts leaves any tabs inside the path intact.
        var parts = line.Split('\t', 3);
        if (parts.Length != 3)
            return null;
        var rel = parts[2].StartsWith("./", StringComparison.Ordinal)
            ? parts[2][2..]
            : parts[2];
        // Example: "D\t1\t./a/b.txt" gives ("D", true, "a\b.txt"). Any flag other than "1" is
        // false.
        return (parts[0], parts[1] == "1", rel.Replace('/', '\\'));
    }

    private static void Line(string log, string text)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(log)!);
            // Local time with the invariant culture keeps the stamp format fixed, and lines end in
            // "\n".
            File.AppendAllText(log, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + text + "\n", System.Text.Encoding.UTF8);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// An empty string comes back unchanged; otherwise only the first character is upper-cased,
    /// invariantly.
    /// </summary>
    private static string Capital(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
}
