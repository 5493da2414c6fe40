/*
 * What going into a Bastion takes from a file or folder on the drive: every file under it, with
 * its path inside the Bastion and its size. Links and junctions are left out, since what they
 * point at isn't part of the folder; other reparse points (cloud placeholders, deduplicated files)
 * are read like any file. What can't be read is listed, so it doesn't go in part-way.
 */
namespace NasSync.Core.Browser;

/// <summary>The files one source brings into a Bastion.</summary>
public sealed class BastionIntake
{
    /// <summary>The file or folder on the drive.</summary>
    public required string Source { get; init; }
    /// <summary>Whether the source is a folder.</summary>
    public bool Folder { get; init; }
    /// <summary>Every file, by full path on the drive and by path relative to the source ("" for a lone file).</summary>
    public List<(string Path, string Relative, long Size)> Files { get; } = [];
    /// <summary>Every folder under the source, relative to it, so empty ones go in too.</summary>
    public List<string> Folders { get; } = [];
    /// <summary>Folders (or the file itself) that couldn't be read, so it can't go in whole.</summary>
    public List<string> Unread { get; } = [];
    /// <summary>Bytes in all the files.</summary>
    public long Size => Files.Sum(f => f.Size);

    /// <summary>Whether a reparse point is a link or junction to somewhere else, rather than a file that merely has a reparse tag.</summary>
    public static bool IsLink(FileSystemInfo item)
    {
        try { return item.LinkTarget != null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return true; }
    }

    /// <summary>List what <paramref name="source"/> brings in; stops early when <paramref name="cancelled"/> says so.</summary>
    public static BastionIntake Of(string source, Func<bool> cancelled)
    {
        if (!Directory.Exists(source))
        {
            var one = new BastionIntake { Source = source };
            try { one.Files.Add((source, "", new FileInfo(source).Length)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { one.Unread.Add(source); }
            return one;
        }
        var intake = new BastionIntake { Source = source, Folder = true };
        var pending = new Stack<(string Path, string Rel)>();
        pending.Push((source, ""));
        while (pending.Count > 0 && !cancelled())
        {
            var (path, rel) = pending.Pop();
            List<FileSystemInfo> items;
            try { items = new DirectoryInfo(path).EnumerateFileSystemInfos().ToList(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                intake.Unread.Add(path);
                continue;
            }
            foreach (var item in items)
            {
                if ((item.Attributes & FileAttributes.ReparsePoint) != 0 && IsLink(item)) continue;
                var childRel = rel.Length == 0 ? item.Name : rel + "/" + item.Name;
                if (item is DirectoryInfo) { intake.Folders.Add(childRel); pending.Push((item.FullName, childRel)); }
                else intake.Files.Add((item.FullName, childRel, ((FileInfo)item).Length));
            }
        }
        return intake;
    }
}
