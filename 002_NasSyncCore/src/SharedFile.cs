/*
 * Reads small settings files that another process may be rewriting, sharing every access so the
 * read doesn't block that process. Tries and Wait are for callers that retry, since ReadAllText
 * itself tries once.
 */
namespace NasSync.Core;

using System;
using System.IO;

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
}
