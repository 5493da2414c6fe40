/*
 * Keeps the folded sidebar headings in memory. They are loaded from a JSON array file on first use
 * and rewritten whole on each change, and a missing or unreadable file means nothing is folded.
 */
using NasSync.Core;
using System.Text.Json;

namespace NasSync.App;

/// <summary>
/// Which sidebar groups are folded away, remembered between runs.
/// </summary>
/// <remarks>
/// Stored by heading. The set is small, so it is held whole and rewritten whole.
/// </remarks>
internal static class SidebarFolds
{
    private static string FilePath => Path.Combine(AppPaths.DataFolder, "sidebar-folds.json");

    private static HashSet<string>? _folded;

    /// <summary>
    /// The file is read once per run, on the first query, so edits made to it later in the run go
    /// unseen.
    /// </summary>
    private static HashSet<string> Folded => _folded ??= Load();

    /// <summary>True when the group with this heading has been folded away.</summary>
    public static bool IsFolded(string heading) => Folded.Contains(heading);

    /// <summary>Folds or unfolds a group, and keeps the answer between runs.</summary>
    public static void Set(string heading, bool folded)
    {
        // Add and Remove return false when nothing changed, for example when folding a heading
        // that is already folded, and then nothing is written.
        if (!(folded ? Folded.Add(heading) : Folded.Remove(heading)))
        {
            return; // nothing changed, nothing to write
        }

        try
        {
            Directory.CreateDirectory(AppPaths.DataFolder);
            // Ordinal sorting makes the file text depend only on the set and not on the order
            // groups were folded.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(Folded.Order(StringComparer.Ordinal).ToArray()));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Not worth stopping for: for the rest of this run it still holds.
        }
    }

    private static HashSet<string> Load()
    {
        try
        {
            var saved = JsonSerializer.Deserialize<string[]>(File.ReadAllText(FilePath));
            // A file holding JSON null also yields an empty set.
            return new HashSet<string>(saved ?? [], StringComparer.Ordinal);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new HashSet<string>(StringComparer.Ordinal); // nothing was folded yet, or the last try wrote nothing
        }
    }
}
