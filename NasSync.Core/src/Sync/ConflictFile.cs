/*
 * A conflict copy and its original, as paths relative to the pair's root, joined with Root only
 * when asked. Only Conflicts.TagOf reads the copy's tag.
 */
using System.IO;

namespace NasSync.Core.Sync;

/// <summary>
/// A conflict copy found in a pair, beside the original it conflicted with.
///
/// The copy carries a tag in its name; recognising that tag is left to <see cref="Conflicts"/>, so
/// the detection and the app's resolution of it cannot drift apart.
/// </summary>
public sealed record ConflictFile(string PairId, string PairName, string Root, string Copy, string Original)
{
    /// <summary>Where the conflicting version is, now.</summary>
    public string CopyPath => Path.Combine(Root, Copy);

    /// <summary>Where the original it conflicted with is.</summary>
    public string OriginalPath => Path.Combine(Root, Original);

    /// <summary>
    /// Name and Folder come from Original, not Copy, so they show the file the user knows. Folder
    /// is empty for a file at the root.
    /// </summary>
    public string Name => Path.GetFileName(Original);
    public string Folder => Path.GetDirectoryName(Original) ?? "";

    /// <summary>
    /// Whether the copy's tag says the original was deleted: it ends in "_was_deleted)".
    /// </summary>
    public bool WasDeleted
    {
        get
        {
            // Only the file name is read, never folder names. A copy without a tag is never
            // counted as deleted.
            var tag = Conflicts.TagOf(Path.GetFileName(Copy));
            return tag is not null && tag.Value.EndsWith("_was_deleted)", System.StringComparison.Ordinal);
        }
    }
}
