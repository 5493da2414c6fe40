/*
 * Remembers how each folder pair was last run and decides how the next pass must start. Of
 * snapshots the pairs and notes folders before an edit, and Changing compares the edited settings
 * against that snapshot, writing per-pair marks through PairFiles and telling SafetyCheck about
 * moved sides. When a pass is set up, Look reads those marks and the "ran" file to choose a
 * PassStart. Starting and Ended rewrite the "ran" file, and Ended then clears only the marks Look
 * saw.
 */
namespace NasSync.Core.Sync;

/// <summary>
/// Remembers, per folder pair, what the engine was last asked to do, so a later run
/// can say when something changed.
/// </summary>
public static class PairMemory
{
    /// <summary>
    /// Mark names stored per pair id through PairFiles; Changing writes them with empty text.
    /// </summary>
    public const string NewMark = "new";
    public const string MergeMark = "merge";
    public const string RefillMark = "refill";

    /// <summary>
    /// The last pass started for a pair, in a file of its own rather than inside any
    /// mark, so telling whether one matches is a single read.
    /// </summary>
    private const string Ran = "ran";

    public const string TogetherText =
        "putting both folders together first: what only one has is copied to the other, and nothing is deleted";

    public const string RefillText =
        "copying everything back isn't done yet: what couldn't be copied is tried again, and nothing is deleted";

    public const string FreshText =
        "putting both folders together: what only one has is copied to the other, and nothing is deleted";

    /// <summary>
    /// The pair list and notes folders as they stand before the settings change them.
    /// </summary>
    public static SettingsBefore Of(AppSettings s)
    {
        // Ordinal keys, so ids differing only in case stay apart; a repeated id keeps the last
        // pair.
        var pairs = new Dictionary<string, PairBefore>(StringComparer.Ordinal);
        foreach (var p in s.FileSync.Pairs)
        {
            pairs[p.Id] = new PairBefore(p.Mode, p.Excludes.ToList(), p.Local, p.Nas);
        }

        return new SettingsBefore(pairs, s.Notes.Vault, s.Notes.Nas);
    }

    /// <summary>
    /// Compares the edited pair list against the one before and marks what follows from it:
    /// a new pair or a moved folder gets the new-folders mark, and a pair switched to "both"
    /// or with an exclude taken away gets the merge mark.
    /// </summary>
    public static void Changing(SettingsBefore before, AppSettings after, PairFiles files, SafetyCheck safety)
    {
        foreach (var p in after.FileSync.Pairs)
        {
            // A pair id missing from the snapshot is brand new, so it only gets the new mark and
            // skips the other checks.
            if (!before.Pairs.TryGetValue(p.Id, out var was))
            {
                files.Mark(p.Id, NewMark, "");
                continue;
            }

            var sides = Moved(was.Local, was.Nas, p);
            // A mode change or a moved folder passes SafetyCheck the sides the old mode used.
            if (was.Mode != p.Mode || sides.Count > 0)
                safety.NameListings(PairRunner.SafetyKey(p.Id), SafetyCheck.SidesOf(was.Mode));
            if (sides.Count > 0)
            {
                files.Mark(p.Id, NewMark, "");
                FoldersChanged(p.Id, sides, files, safety);
            }

            // Merge is needed when the pair switched into "both", or when an old exclude pattern
            // is gone. For example, before ["*.tmp","bin"] and after ["bin"] leaves "*.tmp" in
            // Except, which marks it. Adding an exclude never does.
            if ((p is { Mode: "both" } && was.Mode != "both")
                || Patterns(was.Excludes).Except(Patterns(p.Excludes), StringComparer.Ordinal).Any())
            {
                files.Mark(p.Id, MergeMark, "");
            }
        }

        // The notes folders are checked on every edit, whatever happened to the pairs.
        NotesMoved(before.Vault, before.Nas, after.Notes, files, safety);
    }

    /// <summary>
    /// Marks the notes as new when either of their folders changed while they are configured.
    /// </summary>
    public static void NotesMoved(string vault, string nas, NotesSettings now, PairFiles files,
        SafetyCheck safety)
    {
        var changed = new List<string>();
        if (!SameText(vault, now.Vault))
            changed.Add("pc");
        if (!SameText(nas, now.Nas))
            changed.Add("nas");
        // Unconfigured notes get no mark, even when their paths changed.
        if (now.Configured && changed.Count > 0)
        {
            files.Mark("notes", NewMark, "");
            FoldersChanged("notes", changed, files, safety);
        }
    }

    /// <summary>
    /// Takes away the marks that recorded a folder's contents as they were, and which that
    /// folder moving makes old. <paramref name="sides"/> are the folders that differ.
    /// </summary>
    private static void FoldersChanged(string id, IEnumerable<string> sides, PairFiles files, SafetyCheck safety)
    {
        // SafetyCheck is keyed by the derived key, while PairFiles uses the raw id.
        var tag = PairRunner.SafetyKey(id);
        foreach (var s in sides)
            safety.FolderChanged(tag, s);
        // Every listed mark, the refill mark included, is dropped for this id.
        foreach (var mark in new[] { "synced", "emptied", "emptied-choice", RefillMark, "restore-result", "bothempty" })
            files.Remove(id, mark);

        // Answered is only called while SafetyCheck holds no "tripped" entry for the key.
        if (!safety.Has(tag, "tripped"))
        {
            files.Answered(id);
        }
    }

    /// <summary>
    /// The marks a pass reads as it is being set up. Folders that moved since the last
    /// pass are marked new here too, and the result says how the pass has to start.
    /// </summary>
    public static MemoryLook Look(Pair p, string mode, PairFiles files, SafetyCheck safety,
        IReadOnlyList<string>? leftOut = null)
    {
        var id = p.Id;
        var pass = LastPass(files, id);
        // Folders are only compared when the ran file holds a non-empty PC folder; otherwise
        // nothing counts as moved.
        List<string> moved = pass is { Local: not null and not "" }
            ? Moved(pass.Local, pass.Nas, p) : new();
        if (moved.Count > 0 && !files.Has(id, NewMark))
        {
            // A failed mark write is swallowed. The moved count still makes newFolder true below,
            // so this pass starts Fresh anyway.
            try { files.Mark(id, NewMark, ""); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            FoldersChanged(id, moved, files, safety);
        }
        bool newFolder = moved.Count > 0 || files.Has(id, NewMark);
        // Merge holds when the merge mark exists, or when no readable pass exists but a ran file
        // does, or the pair never synced and its state isn't "ok". It also holds when the last
        // pass wasn't "both" or excluded a pattern that is now neither excluded nor left out. For
        // example, last ["*.tmp"], now [] with no leftOut, gives merge.
        bool merge = files.Has(id, MergeMark)
            || (pass == null && (files.Has(id, Ran)
                || (!files.Has(id, "synced") && files.State(id) != "ok")))
            || (pass != null && (pass.Mode != "both"
                || pass.Excludes.Except(
                    Patterns(p.Excludes).Concat(leftOut ?? Array.Empty<string>()),
                    StringComparer.Ordinal).Any()));
        // Null means there is no refill mark; a mark whose text reads as null becomes "".
        var refill = files.Has(id, RefillMark) ? files.Read(id, RefillMark) ?? "" : null;
        // Refill wins over everything, a mode other than "both" always starts Same, and for "both"
        // a new folder outranks merge.
        return new MemoryLook(
            refill != null
                ? PassStart.Together
                : mode != "both" ? PassStart.Same
                : newFolder ? PassStart.Fresh
                : merge ? PassStart.Together : PassStart.Same,
            files.Read(id, NewMark), files.Read(id, MergeMark), refill);
    }

    /// <summary>
    /// The first part of the refill mark's text, or null when there is none.
    /// </summary>
    public static string? RefilledFrom(MemoryLook look) =>
        look.Refill?.Split('|')[0];

    /// <summary>
    /// Records that a pass is copying everything back from <paramref name="full"/>, and makes
    /// the pass start by putting both folders together.
    /// </summary>
    public static MemoryLook Refill(MemoryLook look, string id, string full, PairFiles files)
    {
        // The mark is only rewritten when its first part differs from full. The returned Refill is
        // read back, so it always matches what is stored.
        if (RefilledFrom(look) != full)
            files.Mark(id, RefillMark, full);
        return look with { How = PassStart.Together, Refill = files.Read(id, RefillMark) ?? "" };
    }

    /// <summary>
    /// Notes the pass as it starts, unless it is a "both" pass.
    /// </summary>
    public static void Starting(Pair p, string mode, PairFiles files, IReadOnlyList<string>? leftOut = null)
    {
        // A "both" pass leaves the ran file as it was until Ended notes it.
        if (mode != "both") Note(p, mode, files, leftOut);
    }

    /// <summary>
    /// Notes the pass that just ended and, when the settings are still the same, takes away
    /// the marks <paramref name="look"/> found, as long as they were not written again since.
    /// </summary>
    public static void Ended(Pair p, string mode, MemoryLook look, PairFiles files,
        bool allCopied, bool same, IReadOnlyList<string>? leftOut = null)
    {
        // The pass is always noted, even when the settings changed during it.
        Note(p, mode, files, leftOut);
        if (!same)
            return;
        // A mark is removed only if Look found non-empty text and the file still holds exactly
        // that text. A mark rewritten during the pass therefore survives for the next one.
        TakeAway(p.Id, NewMark, look.New, files);
        TakeAway(p.Id, MergeMark, look.Merge, files);
        // Refill is cleared only when everything was copied, the mode is "both", or the mode keeps
        // the destination.
        if (allCopied || mode == "both" || PairModes.KeepsDestination(mode))
            TakeAway(p.Id, RefillMark, look.Refill, files);
    }

    private static void TakeAway(string id, string mark, string? found, PairFiles files)
    {
        if (found is { Length: > 0 } && files.Read(id, mark) == found)
            files.Remove(id, mark);
    }

    /// <summary>
    /// The last pass started for a pair: mode, both folders and the exclude patterns,
    /// one per line, or null when nothing usable was written.
    /// </summary>
    private static PairMemory.Pass? LastPass(PairFiles files, string id)
    {
        // The ran file's lines are mode, PC folder, network folder, then patterns; a trailing "\r"
        // is trimmed so CRLF text reads the same.
        var lines = files.Read(id, Ran) is { Length: > 0 } text
            ? text.Split('\n').Select(l => l.TrimEnd('\r')).ToList() : null;
        // Fewer than three lines gives null, which Look treats as needing a merge while the ran
        // file exists. Empty pattern lines are dropped.
        return lines is { Count: >= 3 }
            ? new PairMemory.Pass(lines[0], lines[1], lines[2],
                lines.Skip(3).Where(l => l.Length > 0).ToList())
            : null;
    }

    private static void Note(Pair p, string mode, PairFiles files, IReadOnlyList<string>? leftOut)
    {
        // For example, mode "both", local " C:\A ", nas "Z:\A", excludes ["*.tmp"] and leftOut
        // ["*.tmp","x"] give "both\nC:\A\nZ:\A\n*.tmp\nx".
        var text = string.Join('\n', new[] { mode, p.Local.Trim(), p.Nas.Trim() }
            .Concat(Patterns(p.Excludes).Concat(leftOut ?? [])
                .Distinct(StringComparer.Ordinal)));
        // The file is only written when its text would change.
        if (files.Read(p.Id, Ran) != text)
            files.Write(p.Id, Ran, text);
    }

    /// <summary>
    /// The patterns the usable exclude lines become, without repeats.
    /// </summary>
    private static List<string> Patterns(IEnumerable<string> excludes) =>
        excludes.Where(e => DefaultIgnores.Problem(e) is null)
            .Select(DefaultIgnores.ToPattern)
            .Distinct(StringComparer.Ordinal).ToList();

    /// <summary>
    /// Whether the way a pair works differs between the two.
    /// </summary>
    public static bool Differs(Pair started, Pair now) =>
        started.Mode != now.Mode
        || !SameText(started.Local, now.Local)
        || !SameText(started.Nas, now.Nas)
        || (!started.Excludes.SequenceEqual(now.Excludes)
            && !Patterns(started.Excludes).ToHashSet(StringComparer.Ordinal)
                .SetEquals(Patterns(now.Excludes)));
    /// <summary>
    /// Trims and ignores case, but unlike SameFolder it keeps slashes and drive letters
    /// significant.
    /// </summary>
    public static bool SameText(string a, string b) =>
        string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Which of the two sides differ from what was remembered.
    /// </summary>
    private static List<string> Moved(string local, string nas, Pair p)
    {
        // The "pc" and "nas" labels are what FoldersChanged passes on to SafetyCheck.
        var sides = new List<string>();
        if (!SameFolder(local, p.Local))
            sides.Add("pc");
        if (!SameFolder(nas, p.Nas))
            sides.Add("nas");
        return sides;
    }

    /// <summary>
    /// Compares two folder paths ignoring case, slash direction, a trailing slash and the drive letter.
    /// </summary>
    private static bool SameFolder(string a, string b)
    {
        static string Plain(string path)
        {
            // For example, "D:/Sync/" becomes "\Sync" and "E:\sync" becomes "\sync", which compare
            // equal. "\\nas\share\" has no colon in position 1, so it only loses the trailing
            // slash.
            var plain = path.Trim().Replace('/', '\\').TrimEnd('\\');
            return plain.Length < 2 || plain[1] != ':' ? plain : plain.Substring(2);
        }

        return string.Equals(Plain(a), Plain(b), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Fields follow the ran file's line order.
    /// </summary>
    private sealed record Pass(string Mode, string Local, string Nas, IReadOnlyList<string> Excludes);
}
