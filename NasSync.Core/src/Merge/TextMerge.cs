/*
 * Builds a line-level merge of two texts and writes the chosen result back. Of splits both texts
 * at line feeds, diffs the lines with any trailing return stripped, and turns the result into an
 * ordered list of parts, each an unchanged line or a block of changed lines, plus one MergeHunk
 * per block with nearby context. Merged walks those parts again, asking the caller which side to
 * keep for each block and fixing line endings. ReadText and MergesByLine decide whether files
 * qualify, and ReplaceKeepingUndo hands a copy of the current file to a recycle callback before
 * putting the merged text in its place.
 */
using System.Text;
using NasSync.Core.Sync;

namespace NasSync.Core.Merge;

/// <summary>
/// A stretch of lines in which the two versions differ.
///
/// <c>Old</c> and <c>New</c> are that stretch's lines in each version; <c>Before</c> and
/// <c>After</c> are up to two unchanged lines on either side, never reaching past another hunk.
/// </summary>
public sealed record MergeHunk(IReadOnlyList<string> Old, IReadOnlyList<string> New,
                               IReadOnlyList<string> Before, IReadOnlyList<string> After);

/// <summary>
/// The merged text of two versions, built hunk by hunk from a line diff.
///
/// Unchanged lines are taken from the new version; for each hunk the caller picks the old
/// lines, the new lines or both. Lines are compared without a trailing return.
/// </summary>
public sealed class TextMerge
{
    public IReadOnlyList<MergeHunk> Hunks { get; }

    /// <summary>
    /// These keep each line's trailing return so Merged can write lines back as they were; the diff
    /// and the hunks only see the stripped lines.
    /// </summary>
    private readonly string[] _oldRaw;
    private readonly string[] _newRaw;
    private readonly List<Part> _parts;
    private readonly List<Block> _blocks;
    private readonly Ending _ending;

    private TextMerge(string[] oldRaw, string[] newRaw, List<Part> parts, List<Block> blocks,
                      IReadOnlyList<MergeHunk> hunks)
    {
        _oldRaw = oldRaw;
        _newRaw = newRaw;
        _parts = parts;
        _blocks = blocks;
        Hunks = hunks;

        // The ending is judged from every line but the last, which has no line feed after it:
        // a\r\nb\r\n splits into a\r, b\r and an empty line, giving 2 of 2 and CrLf; one return
        // among two such lines gives Mixed; a text with no line feed is Lf.
        var last = newRaw.Length - 1;
        var crlf = newRaw.Take(last).Count(l => l.EndsWith('\r'));
        _ending = newRaw.Length < 2 || crlf == 0 ? Ending.Lf
                : crlf == last ? Ending.CrLf
                : Ending.Mixed;
    }

    /// <summary>Splits at the line feed; a return before it stays part of the line.</summary>
    private static string[] Raw(string text) => text.Split('\n');

    /// <summary>The line without a trailing return.</summary>
    private static string Shown(string raw) => raw.EndsWith('\r') ? raw[..^1] : raw;

    /// <summary>
    /// Diffs the two texts line by line, comparing lines without their trailing return.
    /// Returns null when the line diff gives no result.
    /// </summary>
    public static TextMerge? Of(string oldText, string newText, long maxCells = 9_000_000)
    {
        var oldRaw = Raw(oldText);
        var newRaw = Raw(newText);
        var old = oldRaw.Select(Shown).ToArray();
        var @new = newRaw.Select(Shown).ToArray();

        if (Conflicts.LineDiff(old, @new, maxCells) is not { } diff)
            return null;
        var (deleted, inserted) = diff;

        var parts = new List<Part>();
        var blocks = new List<Block>();
        var a = 0;
        var b = 0;
        while (a < old.Length || b < @new.Length)
        {
            if (a < old.Length && b < @new.Length && !deleted.Contains(a) && !inserted.Contains(b))
            {
                parts.Add(new Part(NewLine: b, Hunk: -1));     // an unchanged line, by its index in the new text
                a++; b++;
                continue;
            }
            var oldStart = a;
            var newStart = b;
            while (a < old.Length && deleted.Contains(a)) a++;
            while (b < @new.Length && inserted.Contains(b)) b++;
            if (a == oldStart && b == newStart)
            {
                // nothing here is marked as changed, yet the two sides don't line up: step past it
                a++; b++;
                continue;
            }
            // Block and hunk indexes match because both lists are filled in part order; Merged
            // relies on this when it passes part.Hunk to pick.
            parts.Add(new Part(NewLine: -1, Hunk: blocks.Count));
            blocks.Add(new Block(oldStart, a - oldStart, newStart, b - newStart));
        }

        var hunks = new List<MergeHunk>();
        for (var q = 0; q < parts.Count; q++)
        {
            if (parts[q].Hunk < 0) continue;

            // up to two unchanged lines either side, never reaching past another hunk
            var before = new List<string>();
            for (var v = q - 1; v >= 0 && parts[v].Hunk < 0 && before.Count < 2; v--)
                before.Insert(0, @new[parts[v].NewLine]);
            var after = new List<string>();
            for (var w = q + 1; w < parts.Count && parts[w].Hunk < 0 && after.Count < 2; w++)
                after.Add(@new[parts[w].NewLine]);

            var block = blocks[parts[q].Hunk];
            hunks.Add(new MergeHunk(
                old[block.OldStart..(block.OldStart + block.OldCount)],
                @new[block.NewStart..(block.NewStart + block.NewCount)],
                before,
                after));
        }

        return new TextMerge(oldRaw, newRaw, parts, blocks, hunks);
    }

    /// <param name="pick">Which version to take, for one hunk (by its <see cref="Hunks"/> index); taking both is neither.</param>
    public string Merged(Func<int, MergePick> pick)
    {
        // lines taken from the old text are brought to the new text's line ending, unless
        // the new text's endings are mixed
        var lines = new List<(string Text, bool Crlf)>();
        // Unchanged and new lines keep their raw text; only old lines are flagged for the ending
        // fix below. A pick of New keeps only new lines, Version only old ones, and any other
        // value both, old first.
        foreach (var part in _parts)
        {
            if (part.Hunk < 0) { lines.Add((_newRaw[part.NewLine], false)); continue; }

            var block = _blocks[part.Hunk];
            var chosen = pick(part.Hunk);
            if (chosen != MergePick.New)
                for (var i = 0; i < block.OldCount; i++) lines.Add((_oldRaw[block.OldStart + i], true));
            if (chosen != MergePick.Version)
                for (var i = 0; i < block.NewCount; i++) lines.Add((_newRaw[block.NewStart + i], false));
        }

        var merged = new StringBuilder();
        for (var j = 0; j < lines.Count; j++)
        {
            var (text, crlf) = lines[j];
            // Old lines lose their return and get one back only in a CrLf text and not on the last
            // line, which has no line feed after it: old x\r becomes x in an Lf text, and old x
            // becomes x\r in a CrLf one.
            if (crlf && _ending != Ending.Mixed)
                text = Shown(text) + (_ending == Ending.CrLf && j < lines.Count - 1 ? "\r" : "");
            if (j > 0) merged.Append('\n');
            merged.Append(text);
        }
        return merged.ToString();
    }

    /// <summary>Reads a file's text, or null when it is too big, not valid UTF-8 text, or not there.</summary>
    public static string? ReadText(string path, long maxBytes = 2_000_000)
    {
        try
        {
            var info = new FileInfo(path);
            // The size is checked before reading, so oversized files are never loaded; a file that
            // vanishes before the read gives null through the caught IOException.
            if (!info.Exists || info.Length > maxBytes) return null;

            var bytes = File.ReadAllBytes(path);
            if (Array.IndexOf<byte>(bytes, 0) >= 0) return null;   // a NUL byte means it isn't text

            // strict: invalid bytes throw rather than being replaced
            return new UTF8Encoding(false, throwOnInvalidBytes: true)
                .GetString(bytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or DecoderFallbackException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether the two files are merged line by line: both must read as text, and neither
    /// may be a drawing.
    /// </summary>
    public static bool MergesByLine(string other, string target)
    {
        var otherLines = Conflicts.TextLines(other);
        if (otherLines == null) return false;

        var targetLines = Conflicts.TextLines(target);
        if (targetLines == null) return false;

        var name = Path.GetFileName(target);
        // The drawing check uses the target's file name for both files' lines.
        return !Drawing.IsDrawing(name, otherLines)
            && !Drawing.IsDrawing(name, targetLines);
    }

    /// <summary>
    /// Writes the merged text over the file, as UTF-8 without a byte order mark. When the file
    /// exists, a copy of it is first handed to <paramref name="recycle"/> so it can be restored;
    /// if that fails nothing is changed. Returns null on success, otherwise the reason it stopped.
    /// </summary>
    public static string? ReplaceKeepingUndo(string target, string text, Func<string, string?> recycle)
    {
        try
        {
            if (File.Exists(target))
            {
                // a copy of the file as it is goes to the Recycle Bin before anything changes
                var folder = Path.Combine(Path.GetTempPath(),
                    "NAS Sync merge " + Guid.NewGuid().ToString("N")[..8]);
                Directory.CreateDirectory(folder);
                var copy = Path.Combine(folder, Path.GetFileName(target));
                try
                {
                    File.Copy(target, copy);
                    if (recycle(copy) is { } recycleError)
                        return "a copy of the file as it is couldn't go to the Recycle Bin first, "
                            + "so nothing was changed: " + recycleError;
                }
                finally
                {
                    // Runs on every path, a recycle error included; a folder that can't be deleted
                    // is left behind.
                    PartialFile.Remove(copy);
                    try { Directory.Delete(folder); } catch (IOException) { }
                }
            }

            // The merged text is first written whole to a uniquely named partial file beside the
            // target, and only then does SharedFile.Replace put it in the target's place; if that
            // throws, the partial file is deleted and the exception goes on to the catch below.
            var tempFile = Path.Combine(Path.GetDirectoryName(target)!,
                ".nassync-partial-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(tempFile, text, new UTF8Encoding(false));
            try
            {
                SharedFile.Replace(tempFile, target);
            }
            catch
            {
                SharedFile.Delete(tempFile);
                throw;
            }
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return ex.Message;
        }
    }

    /// <summary>A line of the merged text, and the hunk of the diff it came from when there was one.</summary>
    private readonly record struct Part(int NewLine, int Hunk);

    /// <summary>A stretch of changed lines on the two sides: <c>OldCount</c> lines starting at <c>OldStart</c>, the other <c>NewCount</c> lines at <c>NewStart</c>.</summary>
    private readonly record struct Block(int OldStart, int OldCount, int NewStart, int NewCount);

    /// <summary>
    /// Lf also covers a one-line text and one whose lines, apart from the last, carry no return;
    /// Mixed means only some do.
    /// </summary>
    private enum Ending { Lf, CrLf, Mixed }
}
