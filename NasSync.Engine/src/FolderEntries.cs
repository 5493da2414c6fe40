/*
 * Turns the scanner's listing of one folder into FolderEntry values, converting the raw attribute
 * word to FileAttributes. A failed listing passes through as null with its error code.
 */
using System.IO;

namespace NasSync.Engine;

/// <summary>
/// A first-level entry of a folder: its name, kind, size, attributes and stamp.
/// </summary>
public readonly record struct FolderEntry(string Name, Kind Kind, long Size, FileAttributes Marks, Stamp Stamp);

/// <summary>
/// A folder's entries as the listing reads them.
/// </summary>
public static class FolderEntries
{
    /// <summary>The entries in a folder, or null when it can't be read; <paramref name="error"/> then says why.</summary>
    public static List<FolderEntry>? Read(string path, out int error)
    {
        // Each entry is mapped one for one in the scanner's order; names, kinds, sizes and stamps
        // are copied unchanged.
        return Scanner.List(path, out error)?.ConvertAll(e => new FolderEntry(e.Name, e.Kind, e.Size, (FileAttributes)e.Attributes, e.Stamp));
    }

    /// <summary>Whether a listing's error code is a «not found».</summary>
    public static bool IsNotFound(int error)
    {
        return Native.IsNotFound(error);
    }
}
