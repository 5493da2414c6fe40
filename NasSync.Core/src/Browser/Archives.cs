/*
 * Compress and Expand in the browser: zip, tar and gzipped tar through the framework's own
 * readers and writers. An archive of one item takes its name, of several "Archive"; either is
 * made unique in the folder. Expanding puts an archive's contents into a new folder beside it.
 */
using System.Formats.Tar;
using System.IO.Compression;

namespace NasSync.Core.Browser;

/// <summary>Making and opening archives.</summary>
public static class Archives
{
    /// <summary>The formats Compress offers, by label and extension.</summary>
    public static List<(string Format, string Ext)> Formats { get; } = [("ZIP Archive", "zip"), ("TAR Archive", "tar"), ("Gzipped TAR Archive", "tar.gz")];

    /// <summary>Whether Expand can open a file of this name.</summary>
    public static bool CanExpand(string name) => Ext(name) != null;

    /// <summary>Put <paramref name="paths"/> into one archive in the folder they share.</summary>
    public static BrowserOutcome Compress(IReadOnlyList<string> paths, string ext, CancellationToken ct)
    {
        var folder = BrowserFiles.CommonFolder(paths);
        var stem = paths.Count == 1 ? Path.GetFileName(paths[0].TrimEnd('\\', '/')) : "Archive";
        var target = Path.Combine(folder, BrowserFiles.UniqueName(stem + "." + ext, folder));
        try
        {
            using (var file = new FileStream(target, FileMode.CreateNew))
            {
                if (ext == "zip")
                {
                    using var zip = new ZipArchive(file, ZipArchiveMode.Create);
                    foreach (var (path, name) in Entries(paths, folder))
                    {
                        ct.ThrowIfCancellationRequested();
                        if (path == null) zip.CreateEntry(name + "/");
                        else zip.CreateEntryFromFile(path, name);
                    }
                }
                else
                {
                    using var packed = ext == "tar.gz" ? new GZipStream(file, CompressionLevel.Optimal) : (Stream)file;
                    using var tar = new TarWriter(packed, TarEntryFormat.Pax, leaveOpen: ext == "tar");
                    foreach (var (path, name) in Entries(paths, folder))
                    {
                        ct.ThrowIfCancellationRequested();
                        if (path == null) tar.WriteEntry(new PaxTarEntry(TarEntryType.Directory, name + "/"));
                        else tar.WriteEntry(path, name);
                    }
                }
            }
            return new(null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            try { File.Delete(target); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            return new(ex is OperationCanceledException ? "It was stopped." : ex.Message);
        }
    }

    /// <summary>Unpack an archive into a new folder beside it, named after it.</summary>
    public static BrowserOutcome Expand(string archive, CancellationToken ct)
    {
        var name = Path.GetFileName(archive);
        var ext = Ext(name);
        if (ext == null) return new(name + " isn't an archive NAS Sync can open.");
        var folder = Path.GetDirectoryName(archive)!;
        var target = Path.Combine(folder, BrowserFiles.UniqueName(name[..^(ext.Length + 1)], folder));
        try
        {
            Directory.CreateDirectory(target);
            using var file = File.OpenRead(archive);
            if (ext == "zip")
            {
                using var zip = new ZipArchive(file, ZipArchiveMode.Read);
                foreach (var entry in zip.Entries)
                {
                    ct.ThrowIfCancellationRequested();
                    var to = Within(target, entry.FullName);
                    if (entry.FullName.EndsWith('/')) { Directory.CreateDirectory(to); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                    entry.ExtractToFile(to, false);
                }
            }
            else
            {
                using var packed = ext != "tar" ? new GZipStream(file, CompressionMode.Decompress) : (Stream)file;
                using var tar = new TarReader(packed);
                while (tar.GetNextEntry() is { } entry)
                {
                    ct.ThrowIfCancellationRequested();
                    var to = Within(target, entry.Name);
                    if (entry.EntryType == TarEntryType.Directory) { Directory.CreateDirectory(to); continue; }
                    if (entry.EntryType is not (TarEntryType.RegularFile or TarEntryType.V7RegularFile)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                    entry.ExtractToFile(to, false);
                }
            }
            return new(null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or OperationCanceledException)
        { return new(name + ": " + (ex is OperationCanceledException ? "it was stopped." : ex.Message)); }
    }

    private static string? Ext(string name)
        => new[] { "tar.gz", "tgz", "zip", "tar" }.FirstOrDefault(e => name.EndsWith("." + e, StringComparison.OrdinalIgnoreCase) && name.Length > e.Length + 1);

    /// <summary>Where an entry lands; an entry naming a place outside the target is refused.</summary>
    private static string Within(string target, string entry)
    {
        var full = Path.GetFullPath(Path.Combine(target, entry.Replace('\\', '/').TrimStart('/')));
        if (!TransferWorker.Inside(full, target)) throw new IOException(entry + " would land outside the folder.");
        return full;
    }

    /// <summary>Every file (with its path) and folder (path null) under the items, named relative to <paramref name="folder"/>.</summary>
    private static IEnumerable<(string? Path, string Name)> Entries(IReadOnlyList<string> paths, string folder)
    {
        foreach (var p in paths)
        {
            if (File.Exists(p)) { yield return (p, Path.GetRelativePath(folder, p).Replace('\\', '/')); continue; }
            yield return (null, Path.GetRelativePath(folder, p).Replace('\\', '/'));
            foreach (var e in new DirectoryInfo(p).EnumerateFileSystemInfos("*", SearchOption.AllDirectories))
                yield return (e is FileInfo ? e.FullName : null, Path.GetRelativePath(folder, e.FullName).Replace('\\', '/'));
        }
    }
}
