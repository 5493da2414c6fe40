/*
 * Reads small settings files that another process may be rewriting, sharing every access so the
 * read doesn't block that process. Tries and Wait are for callers that retry, since ReadAllText
 * itself tries once. Write and Replace change such a file by renaming a whole new one over it, so
 * a reader sees the old text or the new, never part of either; Append adds to it in the same
 * shared way, and Delete takes it away.
 */
namespace NasSync.Core;

using System;
using System.IO;
using System.Text;

public static class SharedFile
{
    /// <summary>
    /// How many reads a caller may attempt before giving up.
    /// </summary>
    public const int Tries = 10;

    // Pause between tries.
    public static readonly TimeSpan Wait = TimeSpan.FromMilliseconds(25);

    // Reads a small file that may be replaced or held open by another process
    // while it's read, sharing read/write/delete so the read doesn't stand in
    // that process's way. A try can still fail, so the caller may try a few
    // times.
    public static string ReadAllText(string path)
    {
        using FileStream stream = new(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using StreamReader reader = new(stream);
        return reader.ReadToEnd();
    }

    /// <summary>The file's text, or null when there is no such file (or no such folder). Other
    /// failures reach the caller.</summary>
    public static string? ReadIfThere(string path)
    {
        try { return ReadAllText(path); }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { return null; }
    }

    /// <summary>Writes the whole text, UTF-8 without a byte order mark, to a ".new" file beside the
    /// target and then puts it in the target's place.</summary>
    public static void Write(string path, string text)
    {
        var part = path + ".new";
        File.WriteAllText(part, text, new UTF8Encoding(false));
        try { Replace(part, path); }
        catch { TryDelete(part); throw; }
    }

    /// <summary>Renames <paramref name="source"/> over <paramref name="target"/>, replacing it. While
    /// another process has the target open in a way that stands in the rename's way, it is tried
    /// again, up to <see cref="Tries"/> times; a last failure reaches the caller.</summary>
    public static void Replace(string source, string target)
    {
        for (var tries = 1; ; tries++)
        {
            try
            {
                File.Move(source, target, overwrite: true);
                return;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException
                && e is not (FileNotFoundException or DirectoryNotFoundException) && tries < Tries)
            {
                Thread.Sleep(Wait);
            }
        }
    }

    /// <summary>Adds the text at the end of the file, UTF-8 without a byte order mark, making the
    /// file when it isn't there. Readers and other writers are let in meanwhile.</summary>
    public static void Append(string path, string text)
    {
        using FileStream stream = new(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        stream.Write(new UTF8Encoding(false).GetBytes(text));
    }

    /// <summary>Deletes the file. One that isn't there, or whose folder isn't, is no failure; any
    /// other failure reaches the caller.</summary>
    public static void Delete(string path)
    {
        try { File.Delete(path); }
        catch (DirectoryNotFoundException) { }
    }

    // A leftover .new file is only clutter, so a failure to remove it is let go.
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
