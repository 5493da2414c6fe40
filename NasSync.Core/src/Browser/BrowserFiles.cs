/*
 * The file browser's work on the drive: listing a folder, naming things so they don't clash, and
 * putting things out of the way. On this PC what's deleted goes to the Recycle Bin (RecycleBin);
 * a NAS share has none, so it goes into a "NAS Sync Trash" folder at the top of the share, under
 * the same path it had below the share, which is how Put Back knows where it came from.
 */
using NasSync.Core.Sync;

namespace NasSync.Core.Browser;

/// <summary>Listing, naming, trashing and putting back files for the browser.</summary>
public static partial class BrowserFiles
{
    /// <summary>The folder at the top of a share that holds what was deleted from it.</summary>
    private const string NasTrashName = "NAS Sync Trash";

    /// <summary>Send a file or folder out of the way (Recycle Bin, or NAS Sync Trash on a share): null if it went, or why not.</summary>
    public static string? OutOfTheWay(string path)
    {
        try { Trash(path); return null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ex.Message; }
    }

    /// <summary>Send a file or folder to the Recycle Bin, or on a NAS share to its NAS Sync Trash; throws when it can't.</summary>
    public static void Trash(string path)
    {
        if (NasTrashRoot(path) is not { } root)
        {
            if (RecycleBin.Send(path) is { } why) throw new IOException(why);
            return;
        }
        var rel = Path.GetRelativePath(root + Path.DirectorySeparatorChar, path);
        var target = Path.Combine(root + Path.DirectorySeparatorChar, NasTrashName, rel);
        var folder = Path.GetDirectoryName(target)!;
        Directory.CreateDirectory(folder);
        // Something trashed from the same place before keeps its name; the newer one is numbered.
        target = Path.Combine(folder, UniqueName(Path.GetFileName(target), folder));
        if (Directory.Exists(path)) Directory.Move(path, target);
        else File.Move(path, target);
    }

    /// <summary>The top of the share <paramref name="path"/> is on, when it's a NAS share: "\\host\share", or "Z:" for a mapped drive; null on this PC.</summary>
    public static string? NasTrashRoot(string path)
    {
        var volume = BrowserVolume.Of(path);
        return volume.Network && volume.Root.Length > 0 ? volume.Root.TrimEnd('\\', '/') : null;
    }

    /// <summary>Where something in a NAS Sync Trash goes back to; null for anything that isn't in one.</summary>
    public static string? PutBackTarget(string path)
    {
        if (NasTrashRoot(path) is not { } root) return null;
        var rel = Path.GetRelativePath(root + Path.DirectorySeparatorChar, path);
        var parts = rel.Split('\\', '/');
        // The trash folder itself has nowhere to go back to.
        if (parts.Length < 2 || !string.Equals(parts[0], NasTrashName, StringComparison.OrdinalIgnoreCase)) return null;
        return Path.Combine([root + Path.DirectorySeparatorChar, .. parts[1..]]);
    }

    /// <summary>Move something out of a NAS Sync Trash to where it was, under a free name if that's taken.</summary>
    public static void PutBack(string path)
    {
        var to = PutBackTarget(path) ?? throw new IOException("It isn't in NAS Sync Trash.");
        var folder = Path.GetDirectoryName(to)!;
        Directory.CreateDirectory(folder);
        to = Path.Combine(folder, UniqueName(Path.GetFileName(to), folder));
        if (Directory.Exists(path)) Directory.Move(path, to);
        else File.Move(path, to);
        TidyTrash(path);
    }

    /// <summary>After something left a NAS Sync Trash, remove the folders above it there that are now empty.</summary>
    public static void TidyTrash(string path)
    {
        if (NasTrashRoot(path) is not { } root) return;
        var trash = Path.Combine(root + Path.DirectorySeparatorChar, NasTrashName);
        for (var folder = Path.GetDirectoryName(path); folder != null && folder.Length > trash.Length
             && folder.StartsWith(trash, StringComparison.OrdinalIgnoreCase); folder = Path.GetDirectoryName(folder))
            try
            {
                if (Directory.EnumerateFileSystemEntries(folder).Any()) return;
                Directory.Delete(folder);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }
    }

    /// <summary>Delete everything in a share's NAS Sync Trash for good.</summary>
    public static BrowserOutcome EmptyNasTrash(string root)
    {
        var trash = Path.Combine(root.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, NasTrashName);
        var left = 0;
        try
        {
            foreach (var entry in new DirectoryInfo(trash).EnumerateFileSystemInfos())
                try
                {
                    entry.Attributes &= ~FileAttributes.ReadOnly;
                    if (entry is DirectoryInfo d) d.Delete(true); else entry.Delete();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { left++; }
        }
        catch (DirectoryNotFoundException) { return new(null); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return new(ex.Message); }
        return new(left == 0 ? null : $"{left} item(s) couldn't be removed; one may be open on another PC.");
    }

    /// <summary>A name like <paramref name="name"/> that nothing in <paramref name="folder"/> has yet: "a.txt", then "a 2.txt", "a 3.txt"…</summary>
    public static string UniqueName(string name, string folder)
    {
        bool Taken(string n) => File.Exists(Path.Combine(folder, n)) || Directory.Exists(Path.Combine(folder, n));
        if (!Taken(name)) return name;
        var ext = Path.GetExtension(name);
        // A name that is only an extension, like ".env", is all stem.
        var stem = ext.Length == name.Length ? name : name[..^ext.Length];
        if (stem == name) ext = "";
        for (var n = 2; ; n++)
        {
            var candidate = $"{stem} {n}{ext}";
            if (!Taken(candidate)) return candidate;
        }
    }

    /// <summary>The name a duplicate takes: "a copy.txt" for a file, "a copy" for a folder.</summary>
    public static string CopyName(string name, bool folder)
    {
        var ext = folder ? "" : Path.GetExtension(name);
        if (ext.Length == name.Length) ext = "";
        return name[..^ext.Length] + " copy" + ext;
    }

    /// <summary>The folder holding <paramref name="path"/>; "" for the top of a drive or share.</summary>
    public static string Parent(string path)
    {
        var trimmed = path.TrimEnd('\\', '/');
        // \\host\share is a top, like C:\.
        if (trimmed.StartsWith(@"\\", StringComparison.Ordinal) && trimmed[2..].Split('\\', StringSplitOptions.RemoveEmptyEntries).Length <= 2) return "";
        return Path.GetDirectoryName(trimmed.Length == 0 ? path : trimmed) ?? "";
    }

    /// <summary>Whether <paramref name="path"/> sits directly in <paramref name="folder"/>.</summary>
    public static bool InFolder(string path, string folder)
        => string.Equals(Parent(path).TrimEnd('\\', '/'), folder.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

    /// <summary>The deepest folder every one of <paramref name="paths"/> is in.</summary>
    public static string CommonFolder(IReadOnlyList<string> paths)
    {
        var common = Parent(paths[0]);
        while (common.Length > 0 && !paths.All(p => TransferWorker.Inside(p, common))) common = Parent(common);
        return common;
    }

    /// <summary>Rename or move a file or folder; a change of case alone goes through a temporary name.</summary>
    public static void Rename(string path, string dest)
    {
        var folder = Directory.Exists(path);
        if (string.Equals(path, dest, StringComparison.OrdinalIgnoreCase) && path != dest && folder)
        {
            var step = Path.Combine(Parent(path), UniqueName(".nassync-rename", Parent(path)));
            Directory.Move(path, step);
            path = step;
        }
        if (folder) Directory.Move(path, dest);
        else File.Move(path, dest);
    }

    /// <summary>The contents of a folder, the free space on its volume, and what went wrong reading it (then the list is empty).</summary>
    public static (List<BrowserItem> Items, long? Free, string? Error) List(string path, bool hidden)
    {
        var items = new List<BrowserItem>();
        try
        {
            foreach (var info in new DirectoryInfo(path).EnumerateFileSystemInfos("*", new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = 0 }))
            {
                var attributes = info.Attributes;
                var isHidden = (attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0;
                if (isHidden && !hidden) continue;
                var isFolder = (attributes & FileAttributes.Directory) != 0;
                items.Add(new BrowserItem(info.FullName, info.Name, isFolder,
                    (attributes & FileAttributes.ReparsePoint) != 0 && BastionIntake.IsLink(info), isHidden,
                    info is FileInfo f ? f.Length : null, info.LastWriteTime));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        { return ([], null, ex.Message); }
        return (items, Free(path), null);
    }

    /// <summary>Bytes free to this user on the volume holding <paramref name="path"/>, or null when it can't be told.</summary>
    private static long? Free(string path)
    {
        try
        {
            if (OperatingSystem.IsWindows())
                return DriveMount.GetDiskFreeSpaceExW(path.TrimEnd('\\') + '\\', out long free, out _, out _) ? free : null;
            return new DriveInfo(path).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }
}
