/*
 * How text reads when it is said inside a sentence rather than at its start, and what a screen
 * reader says for a button that repeats in every row.
 */
namespace NasSync.Core.Status;

/// <summary>
/// Text shaped for saying.
/// </summary>
public static class Spoken
{
    /// <summary>Single words that are names, and keep their capital wherever they stand.</summary>
    private static readonly HashSet<string> Names = new(StringComparer.Ordinal) { "Windows", "Obsidian", "Bastion", "I" };

    /// <summary>
    /// The text as it reads after other words: "Every hour" gives "every hour". Names keep their
    /// capitals: a word with another capital or a digit in it ("NAS", "OneDrive"), a name such as
    /// "Windows", and a name of two capitalised words ("File Sync", "Fill &amp; Spill").
    /// </summary>
    public static string MidSentence(string text)
    {
        string t = text.Trim();
        string[] words = t.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || !char.IsUpper(words[0][0]))
        {
            return t;
        }
        string first = words[0];
        bool named = first.Skip(1).Any(c => char.IsUpper(c) || char.IsDigit(c))
            || Names.Contains(first.TrimEnd('.', ',', ':', ';', '!', '?'))
            || words.Skip(1).FirstOrDefault(w => w != "&") is { Length: > 0 } next && char.IsUpper(next[0]);
        return named ? t : char.ToLowerInvariant(first[0]) + t[1..];
    }

    /// <summary>A row's button as a screen reader says it: its title, then the row it belongs to.</summary>
    public static string Button(string title, string row) => row.Length == 0 ? title : title + ", " + row;
}
