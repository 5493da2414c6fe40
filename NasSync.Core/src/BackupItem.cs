/*
 * Holds one backup entry for display and splits its detail around the path it names into the text
 * before, the path and the text after.
 */
namespace NasSync.Core;

/// <summary>One entry of a backup as it is shown: a title and a detail that may contain a path.</summary>
public sealed record BackupItem(string Id, string Part, string Title, string Detail, string DetailPath = "")
{
    /// <summary>Whether the title is a path - true for shares.</summary>
    public bool TitleIsPath => Id.StartsWith("share:", StringComparison.Ordinal);

    /// <summary>The detail split around its last occurrence of the path, if it holds one.</summary>
    public (string Before, string Path, string After)? DetailParts {
        get {
            if (DetailPath.Length == 0)
                return null;
            // The ordinal search runs from the end, so Detail "a to a" with DetailPath "a" splits
            // as ("a to ", "a", ""). A missing path gives null.
            int at = Detail.LastIndexOf(DetailPath, StringComparison.Ordinal);
            if (at >= 0)
                return (Detail[..at], DetailPath, Detail[(at + DetailPath.Length)..]);
            return null;
        }
    }
}
