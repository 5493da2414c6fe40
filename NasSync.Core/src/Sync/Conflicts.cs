/*
 * What conflict copies are made of: the tag the engine puts in a copy's name (" (conflict_on_<date>)",
 * " (conflict #n_on_<date>)", with "_was_deleted" before the bracket when the other side deleted
 * the file), a file read as lines of text, and the line diff a merge of two versions rests on.
 * Find gathers the copies in two-way pairs and the notes, Look reads a copy beside its original,
 * and the Keep and Merged actions settle one, the version let go going to the Recycle Bin.
 */
using System.Text.RegularExpressions;
using NasSync.Core.Merge;

namespace NasSync.Core.Sync;

/// <summary>
/// Conflict copies: recognising them, and comparing them with the file they conflicted with.
/// </summary>
public static partial class Conflicts
{
    /// <summary>
    /// The tag in a conflict copy's name, leading space and brackets included, right before the
    /// extension or at the end: "report (conflict #1_on_2026-03-02).txt" gives
    /// " (conflict #1_on_2026-03-02)". Null for any other name.
    /// </summary>
    public static Match? TagOf(string fileName) => Tag().Match(fileName) is { Success: true } m ? m : null;

    /// <summary>A file's lines, without their line ends, when it reads as text; null when it is too big, not UTF-8 text, or not there.</summary>
    public static IReadOnlyList<string>? TextLines(string path) =>
        TextMerge.ReadText(path) is { } text ? [.. text.Split('\n').Select(l => l.TrimEnd('\r'))] : null;

    /// <summary>
    /// Which lines of the old text are gone and which of the new are added, by their indexes,
    /// as a longest common run of lines leaves them; null when the two are too long to compare
    /// within <paramref name="maxCells"/> (old lines times new lines, after the common start
    /// and end are set apart).
    /// </summary>
    public static (HashSet<int> Deleted, HashSet<int> Inserted)? LineDiff(string[] old, string[] @new, long maxCells)
    {
        // Lines the two share at the start and the end are unchanged and need no table.
        int start = 0;
        while (start < old.Length && start < @new.Length && old[start] == @new[start]) start++;
        int endOld = old.Length, endNew = @new.Length;
        while (endOld > start && endNew > start && old[endOld - 1] == @new[endNew - 1]) { endOld--; endNew--; }
        int n = endOld - start, m = endNew - start;
        if ((long)n * m > maxCells) return null;
        // lengths[i, j]: the longest common run of old[start+i..] and new[start+j..].
        var lengths = new int[n + 1, m + 1];
        for (int i = n - 1; i >= 0; i--)
            for (int j = m - 1; j >= 0; j--)
                lengths[i, j] = old[start + i] == @new[start + j]
                    ? lengths[i + 1, j + 1] + 1
                    : Math.Max(lengths[i + 1, j], lengths[i, j + 1]);
        var deleted = new HashSet<int>();
        var inserted = new HashSet<int>();
        int a = 0, b = 0;
        while (a < n && b < m)
        {
            if (old[start + a] == @new[start + b]) { a++; b++; }
            else if (lengths[a + 1, b] >= lengths[a, b + 1]) deleted.Add(start + a++);
            else inserted.Add(start + b++);
        }
        while (a < n) deleted.Add(start + a++);
        while (b < m) inserted.Add(start + b++);
        return (deleted, inserted);
    }

    /// <summary>What an action on a conflict copy came to: whether it was done, and the sentence that says so.</summary>
    public sealed record Outcome(bool Done, string Message);

    /// <summary>A conflict copy read beside its original: whether each is there, their lines when they read as text, their diff, and when each was last changed.</summary>
    public sealed record Looked(bool Original, bool Copy, string[]? OriginalLines, string[]? CopyLines,
        (HashSet<int> OnlyCurrent, HashSet<int> OnlyCopy)? Diff, DateTime? OriginalDate, DateTime? CopyDate);

    /// <summary>The name the copy was made from: its name with the tag taken out, or null when it isn't a conflict copy.</summary>
    public static string? OriginalName(string name) =>
        TagOf(name) is { } tag ? name.Remove(tag.Index, tag.Length) : null;

    /// <summary>
    /// The conflict copies in the switched-on two-way pairs and the notes, at most
    /// <paramref name="most"/> of them, looking for no longer than <paramref name="seconds"/>.
    /// </summary>
    public static List<ConflictFile> Find(AppSettings s, int most = 500, int seconds = 10)
    {
        var found = new List<ConflictFile>();
        long until = Environment.TickCount64 + seconds * 1000L;
        var places = s.FileSync.Pairs.Where(p => p.Enabled && p.Mode == PairModes.Both)
            .Select(p => (p.Id, p.DisplayName, Root: p.Local.Trim())).ToList();
        if (s.Notes.Configured && s.Notes.Enabled) places.Add((NotesSync.Id, NotesSync.Name, s.Notes.Vault.Trim()));
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        foreach (var (id, name, root) in places)
        {
            if (root.Length == 0 || !Directory.Exists(root)) continue;
            try
            {
                foreach (var path in Directory.EnumerateFiles(root, "*(conflict*", options))
                {
                    if (found.Count >= most || Environment.TickCount64 > until) return found;
                    if (OriginalName(Path.GetFileName(path)) is not { } original) continue;
                    var copy = Path.GetRelativePath(root, path);
                    found.Add(new ConflictFile(id, name, root, copy, Path.Combine(Path.GetDirectoryName(copy) ?? "", original)));
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return found;
    }

    /// <summary>Reads a conflict copy and its original, for showing them side by side.</summary>
    public static Looked Look(ConflictFile f)
    {
        static DateTime? Changed(string path) => File.Exists(path) ? File.GetLastWriteTimeUtc(path) : null;
        bool original = File.Exists(f.OriginalPath), copy = File.Exists(f.CopyPath);
        var originalLines = original ? TextLines(f.OriginalPath)?.ToArray() : null;
        var copyLines = copy ? TextLines(f.CopyPath)?.ToArray() : null;
        var diff = originalLines is not null && copyLines is not null ? LineDiff(originalLines, copyLines, 9_000_000) : null;
        return new Looked(original, copy, originalLines, copyLines, diff, Changed(f.OriginalPath), Changed(f.CopyPath));
    }

    /// <summary>Keeps the current file; the conflict copy goes to the Recycle Bin.</summary>
    public static Outcome KeepCurrent(ConflictFile f, nint owner = 0) =>
        RecycleBin.Send(f.CopyPath, owner) is { } why
            ? new Outcome(false, $"The conflict copy couldn't go to the Recycle Bin: {why}.")
            : Done(f, $"kept the current {f.Name}; its conflict copy went to the Recycle Bin");

    /// <summary>Keeps the conflict copy under the file's name; the current file goes to the Recycle Bin.</summary>
    public static Outcome KeepCopy(ConflictFile f, nint owner = 0)
    {
        if (File.Exists(f.OriginalPath) && RecycleBin.Send(f.OriginalPath, owner) is { } why)
            return new Outcome(false, $"The current file couldn't go to the Recycle Bin: {why}.");
        try
        {
            File.Move(f.CopyPath, f.OriginalPath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new Outcome(false, $"The conflict copy couldn't take the file's name: {e.Message} The other version is in the Recycle Bin.");
        }
        return Done(f, $"kept the conflict copy as {f.Name}; the other version went to the Recycle Bin");
    }

    /// <summary>Keeps both: the conflict copy takes a name of its own beside the file.</summary>
    public static Outcome KeepBoth(ConflictFile f)
    {
        var folder = Path.GetDirectoryName(f.OriginalPath)!;
        var name = Browser.BrowserFiles.UniqueName(f.Name, folder);
        try
        {
            File.Move(f.CopyPath, Path.Combine(folder, name));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new Outcome(false, "The conflict copy couldn't be renamed: " + e.Message);
        }
        return Done(f, $"kept both versions of {f.Name}; the other is {name}");
    }

    /// <summary>After the two were merged into the file: the conflict copy goes to the Recycle Bin.</summary>
    public static Outcome Merged(ConflictFile f, nint owner = 0) =>
        RecycleBin.Send(f.CopyPath, owner) is { } why
            ? new Outcome(false, $"Merged, but the conflict copy couldn't go to the Recycle Bin: {why}.")
            : Done(f, $"merged the conflict copy into {f.Name}; the copy went to the Recycle Bin");

    /// <summary>A finished action, written to the log under the pair's name.</summary>
    private static Outcome Done(ConflictFile f, string said)
    {
        Log.Write(f.PairId == NotesSync.Id ? "notes" : "filesync", $"{f.PairName}: {said}");
        return new Outcome(true, FailureReason.Capital(said) + ".");
    }

    [GeneratedRegex(@" \(conflict(?: #[0-9]+)?_on_[0-9]{4}-[0-9]{2}-[0-9]{2}(?:_was_deleted)?\)(?=\.[^.]*$|$)", RegexOptions.CultureInvariant)]
    private static partial Regex Tag();
}
