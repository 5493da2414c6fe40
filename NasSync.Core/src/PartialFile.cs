/*
 * Puts a file written under a temporary name in its place, and clears such a file away when the
 * writing failed. Finish first makes sure the partial file's bytes are on the disk, then takes the
 * target's name in one rename, so a reader, or a restart after a power cut, finds the old file or
 * the new one whole, never half of one.
 */
namespace NasSync.Core;

/// <summary>Partial files: written beside their target, then renamed into its place.</summary>
public static class PartialFile
{
    /// <summary>Renames <paramref name="part"/> to <paramref name="target"/>.</summary>
    /// <param name="committed">Flush the partial file's bytes to the disk first. A caller that
    /// flushed them itself, or is only renaming a file already there, passes false.</param>
    /// <param name="replaceFolder">An empty folder standing at the target's name is taken away
    /// first; a folder with something in it still makes the rename fail.</param>
    /// <param name="overwrite">A file at the target's name is replaced. Without it that file makes
    /// the rename fail with an IOException.</param>
    public static void Finish(string part, string target, bool committed = true, bool replaceFolder = true, bool overwrite = true)
    {
        if (committed)
        {
            using var stream = new FileStream(part, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            stream.Flush(flushToDisk: true);
        }
        if (replaceFolder && Directory.Exists(target))
            Directory.Delete(target);
        File.Move(part, target, overwrite);
    }

    /// <summary>Deletes a partial file that won't be finished. One that's already gone, or can't be
    /// deleted, is left as it is: a leftover partial file is only clutter.</summary>
    public static void Remove(string part)
    {
        try
        {
            // A copy of a read-only file is read-only too, and Windows won't delete one.
            if (File.Exists(part))
            {
                File.SetAttributes(part, File.GetAttributes(part) & ~FileAttributes.ReadOnly);
                File.Delete(part);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
