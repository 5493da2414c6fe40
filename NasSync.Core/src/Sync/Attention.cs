/*
 * Sorts each problem a folder-sync pair reports into a kind, and turns everything the pair reports
 * into a set of string keys. Clear writes the current time plus those keys to the "cleared" file.
 * ClearedAt honours that record only for a week, only while CanClear holds, and only while every
 * current key is among the recorded ones. Settle brings an error state in line with the failures
 * that remain and then drops a record that no longer holds; Ignore and LeaveOutExcluded both end
 * by calling it. Exclude patterns are built from item paths, and excludes added for files another
 * program held are noted in the "denied" file so IncludeDenied can take them back.
 */
namespace NasSync.Core.Sync;

using System.Globalization;
using NasSync.Core.Protect;

/// Everything NAS Sync must not silently forget: the trouble each pair reports, and what was put aside.
public static class Attention
{
    /// How long putting a pair's problems aside lasts. Long enough that a holiday doesn't undo it; not forever, so
    /// trouble that's still there comes back.
    public static readonly TimeSpan ClearedFor = TimeSpan.FromDays(7);

    /// The file that records what was put aside, and when.
    public const string ClearedFile = "cleared";

    /// <summary>
    /// The per-pair files whose last write time and length Stamp reads, in this fixed order; each
    /// becomes one positional field of the stamp, so changing the list changes every stamp.
    /// </summary>
    private static readonly string[] Kept =
        ["state", "why", "last", "issues.json", "busy", "failed.json",
         "ignored", ClearedFile, "emptied", "emptied-choice", "protect",
         "more"];

    /// <summary>
    /// Appended by Key and stripped by KindIn: "busy" becomes "busy-deleting".
    /// </summary>
    private const string DeletingEnd = "-deleting";

    /// What Ignore says when there's nothing left to put on the list.
    private const string NothingToIgnore = "There's nothing to ignore any more.";

    /// The ignore list wouldn't give anything back: a disk full of errors, or an antivirus watching the file.
    public const string CantGetAtIgnored =
        "NAS Sync can't get at the list of what's ignored right now, so nothing was changed. Try again in a moment.";

    /// Where the excludes added for files another program held are noted, after the time they were written.
    public const string DeniedFile = "denied";

    /// Which kind of trouble a problem is, from the line the engine wrote for it.
    public static string Kind(PairIssue i)
    {
        // Ordinal substring test against the engine's line; the chain below stops at the first
        // match, so the exact "couldn't be read" check wins over every substring test, and
        // FailureReason.CauseOf only sees lines nothing earlier claimed.
        bool Says(string words) => i.Why.Contains(words, StringComparison.Ordinal);
        return i.Why == "couldn't be read" ? "unread"
            : CloudFetch.IsCloudWarning(i.Why) ? "cloud"
            : FailureReason.IsBusy(i.Path, i.Why) ? "busy"
            : Says("wasn't copied to this PC: ") ? "wrongname"
            : Says("links aren't synced on Windows") ? "link"
            : Says("holds files that were moved off this PC") ? "moved"
            : Says("names that differ only in case") ? "exists"
            : FailureReason.CauseOf(i.Why, i.Path);
    }

    /// The one key a line is put aside under. A file that'll be deleted is kept apart from one that waits.
    public static string Key(PairIssue i)
    {
        var kind = Kind(i);
        // A file that will be deleted gets its own key, so putting aside a waiting "busy" file
        // doesn't also put aside a "busy" file about to be deleted.
        return ToBeDeleted(i) ? $"{kind}{DeletingEnd}" : kind;
    }

    /// <summary>
    /// Deleting lines of kind "notempty" or "moved" keep the plain kind, so they share a key with
    /// their non-deleting counterparts.
    /// </summary>
    internal static bool ToBeDeleted(PairIssue i) => i.Deleting && Kind(i) is not ("notempty" or "moved");

    /// The kind of trouble a put-aside key stands for, deleting or not.
    internal static string KindIn(string key) =>
        key.EndsWith(DeletingEnd, StringComparison.Ordinal) ? key[..^DeletingEnd.Length] : key;

    /// One problem's identity: the kind and the path, separated by a character no path contains.
    internal static string Id(PairIssue i) => $"{Key(i)}\t{PathSync.Key(i.Path)}";

    public static bool CanIgnore(PairIssue i) =>
        Kind(i) != "unread"; // A folder whose contents couldn't be read: nothing inside it was compared.

    /// One pair's alert key.
    public static string AlertKey(string id) => id == "notes" ? "obsidian" : $"pair-{id}";

    /// One pair's complete list, including what's given up after too many tries.
    public static List<PairIssue> Items(PairFiles files, string id)
    {
        // Failures count only while the pair is in the error state, and they come before the
        // issues.
        IReadOnlyList<PairIssue> left = files.State(id) == "error" ? files.Failures(id).Item1 : [];
        var issues = files.Issues(id);
        return [.. left, .. issues];
    }

    /// What the pair's files were this moment, so whatever relies on them can stand aside if they change.
    public static string Stamp(PairFiles files, SafetyCheck? safety, string id)
    {
        // Taken once and passed to ClearedAt as now, so the last field is computed from the same
        // whole second the rest of the stamp was read in.
        var t = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return string.Join("|",
            Kept.Select(what =>
            {
                // A missing file gives an empty field rather than being skipped, so a file
                // appearing or vanishing still changes the stamp.
                var info = new FileInfo(files.FileFor(id, what));
                return info is { Exists: true }
                    ? FormattableString.Invariant($"{info.LastWriteTimeUtc.Ticks} {info.Length}")
                    : "";
            }).Append(safety?.Waits(PairRunner.SafetyKey(id)) ?? "")
            .Append(ClearedAt(files, safety, id, DateTimeOffset.FromUnixTimeSeconds(t))?.ToString(CultureInfo.InvariantCulture) ?? ""));
    }

    /// Whether the notes pair's last pass went through but skipped something, with nothing failed or left uncopied.
    public static bool NotesSkipped(PairFiles files) =>
        files.State("notes") == "ok" &&
        files.Last("notes") is { Item2: 1 } &&
        files.FailuresLeft("notes") is ([], false) &&
        files.NotCopied("notes").Count == 0;

    /// Every problem one pair is currently reporting, one string apiece: what Clear records, and what ClearedAt
    /// compares against.
    public static HashSet<string> Keys(PairFiles files, string id) =>
        files.Issues(id).Select(i => "issue\t" + Id(i)).ToHashSet(StringComparer.Ordinal)
            .Concat(
                files.State(id) == "error" ? files.Failures(id) is var (items, truncated)
                    ? items.Select(i => "failed\t" + Id(i)).Concat(truncated || items.Count == 0
                        ? [$"error\t{Said(files.Read(id, "why") ?? "")}"]
                        : [])
                    : [] :
                files.State(id) is "unavailable" or "unencrypted" ? [$"{files.State(id)}\t{Said(files.Read(id, "why") ?? "")}"] :
                id == "notes" && NotesSkipped(files) ? ["skipped"] :
                [])
            .ToHashSet(StringComparer.Ordinal);

    private static string Said(string why)
    {
        // A path that can't be read right now is named by its root alone, and digits are dropped, so the same trouble
        // keeps the same key from one pass to the next. Tabs and line breaks would split the key, so they become spaces.
        int cut = why.IndexOf(" can't be read right now", StringComparison.Ordinal);
        // "D:\Photos\a can't be read right now" becomes "D:\ can't be read right now"; a cut of 0
        // means no path precedes the phrase, and the text is then left alone.
        if (cut > 0 && Path.IsPathRooted(why[..cut])) why = Path.GetPathRoot(why[..cut]) + why[cut..];
        return new string(why.Where(c => !char.IsDigit(c)).Select(c => c is '\t' or '\n' or '\r' ? ' ' : c).ToArray());
    }

    /// Whether a pair's problems can be put aside: nothing's waiting on a safety check or a protection pause, no mass
    /// deletion is waiting on a choice, and something is being reported.
    public static bool CanClear(PairFiles files, SafetyCheck? safety, string id) =>
        safety?.Waits(PairRunner.SafetyKey(id)) is null &&
        (!files.Has(id, "emptied") || files.Has(id, "emptied-choice")) &&
        Protection.Paused(files, id) is null &&
        PairRunner.StateNow(files, safety, id) is not ("guarded" or "emptied" or "protect") &&
        Keys(files, id).Count > 0;

    /// When a pair's problems were put aside, while that still holds: within a week, while they can still be cleared,
    /// and while every problem the pair reports is one that was put aside.
    public static long? ClearedAt(PairFiles files, SafetyCheck? safety, string id,
        DateTimeOffset? now = null)
    {
        // The record is a Unix-seconds first line followed by one key per line; an empty or
        // missing file means nothing is held.
        if (files.Lines(id, ClearedFile) is not [{ } first, ..]) return null; // Nothing was put aside.
        // With then = 1000, any t from 940 up to 1000 + 604799 keeps the record; a t of 939 or
        // less drops it, so a clock turned back more than a minute ends it.
        long t = (now ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds(), then;
        // A clock set back by more than a minute since doesn't stretch the week.
        return long.TryParse(first, CultureInfo.InvariantCulture, out then) &&
               t - then < (long)ClearedFor.TotalSeconds && t >= then - 60 &&
               CanClear(files, safety, id) &&
               // Where the problems themselves can't be read, there's nothing to tell whether any of them is new, so
               // the record is trusted.
               (!files.CanTell(id) || Keys(files, id).IsSubsetOf(files.Lines(id, ClearedFile)!.Skip(1)))
            ? then
            : null;
    }

    /// Put a pair's reported problems aside, and forget the alerts that came with them.
    public static bool Clear(PairFiles files, SafetyCheck? safety, string id, Action<string, string> forget,
        DateTimeOffset? now = null)
    {
        // CanClear also requires at least one key, so a record with only a timestamp is never
        // written.
        if (!CanClear(files, safety, id)) return false;
        // Keys are sorted ordinally, one per line after the timestamp; ClearedAt skips that first
        // line and tests the current keys as a subset of the rest.
        files.Write(id, ClearedFile,
            (now ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture) +
            string.Concat(Keys(files, id).Order(StringComparer.Ordinal).Select(k => "\n" + k)));
        // Both alerts are forgotten under one alert key, which is "obsidian" for the notes pair.
        forget("sync_failed", AlertKey(id));
        forget("unencrypted", AlertKey(id));
        return true;
    }

    /// <summary>
    /// Removes the record whether or not it still holds.
    /// </summary>
    public static void Unclear(PairFiles files, string id) => files.Remove(id, ClearedFile);

    /// Drop what was put aside once it no longer holds.
    public static void ForgetCleared(PairFiles files, SafetyCheck? safety, string id)
    {
        // The record is only removed when the problems can be read; otherwise it stays on disk,
        // and ClearedAt still decides on its own whether it holds.
        if (files.Has(id, ClearedFile) && files.CanTell(id) && ClearedAt(files, safety, id) is null)
            Unclear(files, id);
    }

    /// Bring a failed pair's state in line with what's still failing, then drop what was put aside if it no longer holds.
    public static void Settle(PairFiles files, SafetyCheck? safety, string id, Action<string, string> forget)
    {
        // Acts only on a pair in the error state that has a failures record.
        if (files.State(id) == "error" && files.HasFailures(id))
        {
            var (items, truncated) = files.Failures(id);
            // An empty, untruncated list means nothing is failing any more: with "synced" present
            // the state becomes "ok" and the reason goes, otherwise the pair is handed to
            // Answered.
            if (!truncated && items.Count == 0)
            {
                if (files.Has(id, "synced"))
                {
                    files.Write(id, "state", "ok");
                    files.Remove(id, "why");
                }
                else
                {
                    files.Answered(id);
                }
                forget("sync_failed", AlertKey(id));
            }
            else if (!truncated)
            {
                // Failures remain and the list is complete, so the reason is rebuilt from them; a
                // truncated list leaves the old reason, since the full set is unknown.
                files.Write(id, "why", FailureReason.Capital(Text(items)));
            }
        }
        // Runs for every pair, failed or not.
        ForgetCleared(files, safety, id);
    }

    /// The reason line for a pair's problems; folders that couldn't be read are only spoken of when nothing else is.
    public static string Text(IReadOnlyList<PairIssue> items)
    {
        // With one unread folder and one busy file, only the busy file is spoken of; with only
        // unread folders, their paths go to Incomplete.
        var shown = items.Where(i => Kind(i) != "unread").ToList();
        return shown.Count > 0 ? FailureReason.Said(shown)
            : FailureReason.Incomplete([.. items.Select(i => i.Path)]) + " It will try again automatically.";
    }

    /// Put a problem's paths on a pair's ignore list and settle the pair. Says how many were added, or why none were.
    public static IgnoreDone Ignore(PairFiles files, SafetyCheck? safety, string id, IReadOnlyList<PairIssue> items, Action<string, string> forget)
    {
        // Unread folders are never ignored; an empty input and an input of only unread folders get
        // different messages.
        var eligible = items.Where(CanIgnore).ToList();
        if (eligible.Count == 0)
            return new(0, items.Count == 0 ? NothingToIgnore : "A folder that couldn't be read can't be ignored: nothing in it was compared. Exclude it instead.", false);
        // Failures are read before ignoring, because Settle below may rewrite them; a pair not in
        // error gets an empty record, so nothing matches at the end.
        var what = files.State(id) == "error" ? files.LeftOf(id) : new(false, [], 0);
        IReadOnlyList<PairIssue> added;
        // IO and access errors change nothing and return CantGetAtIgnored; other exceptions
        // propagate.
        try { added = files.Ignore(id, eligible); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new(0, CantGetAtIgnored, false);
        }
        // Settles even when nothing was added, since the ignore list may still have been
        // rewritten.
        Settle(files, safety, id, forget);
        // When every eligible name could be listed, they were all already ignored; otherwise a tab
        // or line break kept one out.
        if (added.Count == 0)
            return new(0, eligible.All(PairFiles.CanList)
                ? NothingToIgnore
                : "A name with a tab or a line break in it can't be ignored.", false);
        var failed = what is null ? null : what.Items.Select(Id).ToHashSet(StringComparer.Ordinal);
        // The third value is true when the failures couldn't be read, when an added item matches a
        // failure by Id, or when More reports a positive count.
        return new(added.Count, null, failed is null || added.Any(i => failed.Contains(Id(i))) || files.More(id) > 0);
    }

    /// The exclude patterns for the given items, without repeats and without any that an earlier one already covers,
    /// and how many items couldn't be put as a pattern.
    public static (List<string> Fixed, int Cant) ExcludePatterns(IEnumerable<(string Text, bool File)> items, ExcludeHow how)
    {
        List<string> list = [];
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        var cant = 0;
        // A null pattern is counted as one that can't be expressed; repeats are dropped
        // case-insensitively, keeping the first spelling.
        void Add(string? pattern)
        {
            if (pattern is null) cant++;
            else if (seen.Add(pattern)) list.Add(pattern);
        }
        foreach (var (text, file) in items)
        {
            var path = text.Replace('\\', '/');
            // Empty, "." and rooted inputs are skipped without being counted as impossible.
            if (path is "" or "." || Path.IsPathRooted(text)) continue;
            var i = path.LastIndexOf('/');
            // "a/b/c" not marked as a file gives folder "a/b"; a file, or a name without a slash,
            // keeps the whole path.
            var folder = i < 0 || file ? path : path[..i];
            if (how == ExcludeHow.Items) { Add(DefaultIgnores.Exact(path)); continue; }
            if (how == ExcludeHow.Folders) { Add(DefaultIgnores.Exact(folder)); continue; }
            // In the remaining mode only the last segment is used as a literal name: "a/b/c" not
            // marked as a file gives "b". It counts as impossible if empty, padded with
            // whitespace, flagged by Problem, or read back as an exact path.
            var just = DefaultIgnores.Literal(folder[(folder.LastIndexOf('/') + 1)..]);
            Add(just.Length > 0 && just == just.Trim() && DefaultIgnores.Problem(just) is null && DefaultIgnores.ExactPath(just) is null ? just : null);
        }
        var all = DefaultIgnores.Only(list);
        // An exact-path pattern is dropped when its parent is already ignored by the whole list,
        // since it would add nothing; patterns without a slash are always kept.
        return (list.Where(p => { var x = DefaultIgnores.ExactPath(p); return x is null || x.LastIndexOf('/') < 0 || !PathSync.Ignored(x[..x.LastIndexOf('/')], all); }).ToList(), cant);
    }

    /// The excludes to add for the given items, or, when none can be added, why not.
    public static (List<string> Added, string? Why) Exclude(IReadOnlyCollection<string> had, IEnumerable<(string Text, bool File)> items, ExcludeHow how)
    {
        var (eligible, cant) = ExcludePatterns(items, how);
        if (eligible.Count == 0)
            return ([], cant > 0 ? $"{(cant == 1 ? "That name" : "Those names")} can't be in a list of exclusions. Exclude the folder instead." : "There's nothing to exclude any more.");
        // Excludes already present, in any case, aren't added again.
        var added = eligible.Where(p => !had.Contains(p, StringComparer.OrdinalIgnoreCase)).ToList();
        var size = had.Count + added.Count;
        // The limit is 500 in all: 490 existing and 20 new make 510, so nothing is added and the
        // message names 510; when every pattern was already there, the empty list comes back with
        // no reason.
        return (size <= 500 || added.Count == 0) ? (added, null)
            : ([], DefaultIgnores.MostText + $" These would make it {size.ToString("N0", CultureInfo.CurrentCulture)}. Exclude their folders instead.");
    }

    /// Excludes covering the given folders, merged into shared parent folders until there are no more than most of them.
    internal static List<string> DeniedPatterns(IEnumerable<string> folders, int most = 100)
    {
        var list = PathSync.Covering(folders.Select(f => f.Replace('\\', '/')));
        // Each round finds the parent shared by the most entries, preferring the deeper one and
        // then ordinal order. Folders a/b/x, a/b/y and a/b/z, for instance, become a/b. If no
        // parent is shared, every entry at the deepest level is lifted to its parent instead.
        while (list.Count > most)
        {
            var full = list.Select(PathSync.Parent).Where(d => d.Length > 0).GroupBy(PathSync.Key)
                .OrderByDescending(g => g.Count())
                .ThenByDescending(g => PathSync.Depth(g.Key))
                .ThenBy(g => g.Key, StringComparer.Ordinal)
                .FirstOrDefault();
            // When no entry has a parent left, the loop stops even though the list may still
            // exceed most.
            if (full is null) break;
            var deepest = list.Max(f => PathSync.Depth(f));
            list = full.Count() <= 1
                ? PathSync.Covering(list.Select(f => PathSync.Depth(f) == deepest ? PathSync.Parent(f) : f))
                : PathSync.Covering([.. list.Where(f => !PathSync.Under(f, new HashSet<string>(StringComparer.Ordinal) { full.Key })), full.First()]);
        }
        // Folders for which Exact gives no pattern are left out silently.
        return list.Select(DefaultIgnores.Exact).OfType<string>().ToList();
    }

    /// The excludes noted as added for files another program held that the pair still has.
    public static List<string> DeniedLeftOut(PairFiles files, string id, IReadOnlyCollection<string> excludes) =>
        (files.Read(id, DeniedFile) ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries).Skip(1)
            .Where(excludes.ToHashSet(StringComparer.OrdinalIgnoreCase).Contains).ToList();

    internal static void NoteDenied(PairFiles files, string id, IReadOnlyCollection<string> excludes, IReadOnlyList<string> patterns)
    {
        // Earlier notes are kept only if the pair still has that exclude; new patterns are
        // appended unless already present in any case.
        var all = DeniedLeftOut(files, id, excludes);
        all.AddRange(patterns.Where(p => !all.Contains(p, StringComparer.OrdinalIgnoreCase)));
        // The whole note is rewritten with a fresh timestamp first line, so the time is that of
        // the latest addition.
        files.Write(id, DeniedFile, string.Concat(
            all.Prepend(DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture))
                .Select(l => l + "\n")));
    }

    /// <summary>
    /// Only the note goes; the excludes themselves stay in the settings.
    /// </summary>
    public static void ForgetDenied(PairFiles files, string id) => files.Remove(id, DeniedFile);

    /// Take back each noted exclude the pair's exclusions can do without, and say how many were taken back.
    public static int IncludeDenied(PairFiles files, AppSettings s, string id, Machine? machine = null)
    {
        var p = s.FindPair(id);
        // An unknown pair takes nothing back.
        if (p is null) return 0;
        var added = 0;
        foreach (var e in DeniedLeftOut(files, id, p.Excludes))
        {
            // Each removal is checked against the exclusions left after earlier removals, so
            // taking one back can block a later one; every spelling that matches
            // case-insensitively is removed together.
            var next = p.Excludes.Where(x => !string.Equals(x, e, StringComparison.OrdinalIgnoreCase)).ToList();
            if (PairClash.ExclusionsProblem(p, next, s, p.Mode, machine) is null)
            {
                p.Excludes = next;
                added++;
            }
        }
        return added;
    }

    /// Drop what a pair's excludes now cover from its failures and its list of what wasn't copied, then settle the
    /// pair. Says whether anything was dropped.
    public static bool LeaveOutExcluded(PairFiles files, SafetyCheck? safety, string id, IReadOnlyCollection<string> excludes, Action<string, string> forget)
    {
        // With no excludes or no failure record, nothing is dropped and the pair isn't settled.
        if (excludes.Count == 0 || files.LeftOf(id) is not { } left) return false;
        var all = DefaultIgnores.Only(excludes);
        // Failures are rewritten only when at least one is now excluded.
        var did = left.Items.Any(i => PathSync.Ignored(i.Path, all));
        if (did)
            files.WriteFailures(id, [.. left.Items.Where(i => !PathSync.Ignored(i.Path, all))], left.Other, true, left.More);
        // Items not copied that are now excluded are dropped through KeepIssues.
        if (files.NotCopied(id).Any(i => PathSync.Ignored(i.Path, all)))
        {
            files.KeepIssues(id, i => !PathSync.Ignored(i.Path, all));
            did = true;
        }
        Settle(files, safety, id, forget);
        // If nothing is left failing and the list is complete, but a failures record remains, it's
        // rewritten empty.
        if (files.FailuresLeft(id) is ([], false) && files.HasFailures(id))
            files.WriteFailures(id, [], false, false, 0);
        return did;
    }

    /// After the settings change, drop from each pair's lists what its newly added excludes cover.
    public static void Changed(SettingsBefore before, AppSettings after, PairFiles files, SafetyCheck? safety, Action<string, string> forget)
    {
        // Only pairs that existed before and gained at least one exclude are processed; new pairs
        // and pairs that only lost excludes are skipped, and all current excludes are applied, not
        // just the new ones.
        foreach (var p in after.FileSync.Pairs)
            if (before.Pairs.TryGetValue(p.Id, out var was) && p.Excludes.Except(was.Excludes, StringComparer.OrdinalIgnoreCase).Any()) LeaveOutExcluded(files, safety, p.Id, p.Excludes, forget);
    }
}
