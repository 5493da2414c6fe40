/*
 * Shortens a sync log in which many files were skipped to protect them from deletion, by returning
 * the text unchanged or rebuilt in two passes over its lines. The first pass collects the distinct
 * names from skip-notice pairs and single skip lines. If there are more than Listed names, the
 * second pass drops those lines, plus any line naming one of them after the arrow, and puts one
 * count line where the first dropped line was. The local checks share the split lines and the
 * lookup built between the passes.
 */
namespace NasSync.Core.Sync;

/// <summary>
/// Print Never Delete's protections once, instead of once per file.
/// </summary>
public static class KeptInLog
{
    /// <summary>
    /// Printed whole when the distinct file names kept in more than one place number this much at most.
    /// </summary>
    public const int Listed = 20;

    /// <summary>
    /// Kept matches this reason as a whole line after two spaces, and End matches it at the end of
    /// a line.
    /// </summary>
    private const string Why = "would delete a file with nodeletion or nodeletionpartial set";
    private const string Skip = "[CONFLICT] Skipping ";
    private const string Left = "  skipped: ";
    private const string End = $" ({Why})";
    private const string Arrow = "<=?=> ";
    /// <summary>
    /// Relocated skips this many characters after the arrow before the name starts.
    /// </summary>
    private const int Label = 11;

    /// <summary>
    /// Collects the names of the "[CONFLICT] Skipping {path}" / "  {Why}" pairs and of the
    /// "  skipped: {action} ({Why})" lines. With more than <see cref="Listed"/> distinct names, those lines,
    /// and the lines that point at one of those names after an arrow, are dropped, and one line in their place
    /// says how many items were kept.
    /// </summary>
    public static string Briefly(string text)
    {
        // Without the reason text, no line can match, so the same string comes back.
        if (!text.Contains(Why, StringComparison.Ordinal))
            return text;
        string[] lines = text.Split('\n');
        HashSet<string> names = new(StringComparer.Ordinal);
        // Kept and Skipped cannot both hold, because their prefixes differ; for example, "
        // skipped: copy a.txt ({Why})" yields the name "copy a.txt".
        for (int i = 0; i < lines.Length; i++)
            if (Kept(i))
                names.Add(At(i).Slice(Skip.Length).ToString());
            else if (Skipped(i))
            {
                ReadOnlySpan<char> action = At(i);
                names.Add(action.Slice(Left.Length, action.Length - End.Length - Left.Length).ToString());
            }
        // Repeated names count once; 20 names leave the log whole, while 21 collapse it.
        if (names.Count <= Listed)
            return text;
        // The span lookup lets Relocated test slices without allocating strings.
        HashSet<string>.AlternateLookup<ReadOnlySpan<char>> found = names.GetAlternateLookup<ReadOnlySpan<char>>();
        List<string> done = new(lines.Length);
        bool told = false;
        for (int i = 0; i < lines.Length; i++)
        {
            bool pair = Kept(i);
            if (!pair && !Skipped(i) && !Relocated(i))
            {
                done.Add(lines[i]);
                continue;
            }
            // The count line appears only once, at the position of the first dropped line.
            if (!told)
            {
                told = true;
                done.Add($"{names.Count} items that are gone from one folder stay in the other one (Never Delete), and aren't listed here");
            }
            // A pair also skips its reason line.
            i += pair ? 1 : 0;
        }
        // Kept lines still carry their '\r', so a CRLF log keeps its endings.
        return string.Join('\n', done);

        // The line as it is, the carriage return of a CRLF log split off.
        ReadOnlySpan<char> At(int i) => lines[i].AsSpan().TrimEnd('\r');

        // A "[CONFLICT] Skipping {path}" line followed by a line that is "  " and the reason alone.
        bool Kept(int i)
        {
            if (At(i).StartsWith(Skip, StringComparison.Ordinal) && i + 1 < lines.Length)
            {
                ReadOnlySpan<char> next = At(i + 1);
                // This length check makes the [2..] slice valid.
                if (next.Length >= 2 && next[0] == ' ' && next[1] == ' ' && next[2..].SequenceEqual(Why))
                    return true;
            }
            return false;
        }

        // A "  skipped: {action} ({Why})" line.
        bool Skipped(int i) =>
            At(i).Length >= Left.Length + End.Length
            && At(i).StartsWith(Left, StringComparison.Ordinal)
            && At(i).EndsWith(End, StringComparison.Ordinal);

        // A line whose name after the arrow, trailing double space cut off, is one of the collected names.
        bool Relocated(int i)
        {
            ReadOnlySpan<char> action = At(i);
            int arrow = action.IndexOf(Arrow, StringComparison.Ordinal);
            // The length check keeps the slice in range; the name may be empty.
            if (arrow < 0 || action.Length < arrow + Arrow.Length + Label)
                return false;
            ReadOnlySpan<char> name = action[(arrow + Arrow.Length + Label)..];
            // Only one trailing double space is cut.
            return found.Contains(name.EndsWith("  ", StringComparison.Ordinal) ? name[..^2] : name);
        }
    }
}
