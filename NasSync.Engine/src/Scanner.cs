/*
 * Builds a tree of SNode entries for one folder root, reading each directory with a single
 * FindFirstFileEx listing and recursing into subfolders. Unreadable folders, links, devices,
 * cloud-only files and name clashes become nodes carrying an Error rather than exceptions, and a
 * stopped scan marks the folders it reaches "Stopped". Engine temporary names older than seven
 * days are removed as they are met, and links are counted but left out of the tree. A shallow scan
 * leaves subfolders unread until Deepen is called, while ScanEntry, ScanFolder and Recheck re-read
 * single paths after the main scan.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace NasSync.Engine;

/// <summary>
/// Reads a root folder and everything under it. Listing uses FindFirstFileEx with a larger
/// buffer, one directory at a time.
/// A directory that can't be read becomes a node carrying the error, so sync can refuse to act on it.
/// </summary>
internal sealed class Scanner
{
    private readonly IgnoreSet _ignores;
    /// <summary>
    /// Updated with Interlocked, so increments from several threads sharing this Scanner are not
    /// lost.
    /// </summary>
    private int _links;
    public Scanner(string root, IgnoreSet ignores, bool treatAsNetwork)
    {
        Root = root;
        _ignores = ignores;
        // A root is local only when neither the caller nor PathX marks it as a network path, and
        // Recheck does nothing for a local root.
        Local = !treatAsNetwork && !PathX.IsNetwork(root);
    }
    public string Root { get; }
    public bool Local { get; }
    public int Links => _links;

    /// <summary>Whether a name is one of the engine's own temporary names. Old ones are removed during the scan.</summary>
    public static bool IsTempName(string name) => FileOps.IsTempName(name);

    public SNode? ScanRoot(CancellationToken ct, bool deep = true)
    {
        var (ok, e, info) = Native.Stat(Root);
        if (!ok)
        {
            // A missing root yields null, but any other failure yields an empty folder node with
            // an error, so the caller can tell "not there" from "can't be read".
            if (Native.IsNotFound(e)) return null;
            return new SNode("", "", Kind.Dir)
            {
                Error = $"Error in scanning directory:\n{Native.ErrorText(e)} [{PathX.Display(Root)}]",
                Kids = new(StringComparer.Ordinal),
            };
        }
        // A root that exists but is a file is fatal, since no tree could be built under it.
        if ((info.FileAttributes & Native.FILE_ATTRIBUTE_DIRECTORY) == 0) throw new FatalException(PathX.Display(Root) + " isn't a folder");
        var root = new SNode("", "", Kind.Dir) { Stamp = Stamp.FromFileTime(info.LastWriteTime.Value), Attributes = info.FileAttributes };
        ReadInto(root, Root, "", ct, deep);
        return root;
    }

    /// <summary>Re-read one folder the scan already placed.</summary>
    public SNode? ScanFolder(string path, string relKey, CancellationToken ct)
    {
        var n = new SNode("", "", Kind.Dir);
        // The fresh node gets only this folder's entries; subfolders are left unread, but files
        // still go through Fill, so cloud-only files are flagged.
        ReadInto(n, path, relKey, ct, deep: false);
        return n;
    }

    /// <summary>Read a folder the scan declined to descend into (<see cref="ScanRoot"/> with <c>deep: false</c>).</summary>
    public void Deepen(SNode n, string path, string relKey, CancellationToken ct) { if (n.Kind == Kind.Dir && n.Error == null) ReadInto(n, path, relKey, ct, deep: true); }

    /// <summary>How many folders have been read so far.</summary>
    public int FoldersRead => _foldersRead;
    private int _foldersRead;

    /// <summary>On a root that isn't local, refreshes a file node's size and time from a fresh look at its path.</summary>
    public void Recheck(SNode n, string path)
    {
        if (Local) return;
        var (ok, _, info) = Native.Stat(path);
        if (!ok || (info.FileAttributes & Native.FILE_ATTRIBUTE_DIRECTORY) != 0) return;
        // The two 32-bit halves are joined, for example a high part of 1 and a low part of 5 give
        // 4294967301 bytes.
        n.Size = ((long)info.FileSizeHigh << 32) | info.FileSizeLow;
        n.Stamp = Stamp.FromFileTime(info.LastWriteTime.Value);
    }

    /// <summary>
    /// Read one path on its own. <c>null</c> when the path isn't there, <paramref name="error"/> saying why.
    /// </summary>
    public SNode? ScanEntry(string path, string name, string key, string relKey, CancellationToken ct) => ScanEntry(path, name, key, relKey, ct, out _);

    /// <inheritdoc cref="ScanEntry(string, string, string, string, CancellationToken)"/>
    public SNode? ScanEntry(string path, string name, string key, string relKey, CancellationToken ct, out int error)
    {
        var (exists, e, info) = Native.Stat(path);
        error = e;
        if (!exists) return null;
        // Folders get size 0, matching List. The kind check reads the reparse tag from the path,
        // because no listing supplied it.
        var n = new SNode(name, key, KindOf(info.FileAttributes, 0, isLinkKnown: false, path)) { Size = (info.FileAttributes & Native.FILE_ATTRIBUTE_DIRECTORY) != 0 ? 0 : ((long)info.FileSizeHigh << 32) | info.FileSizeLow, Stamp = Stamp.FromFileTime(info.LastWriteTime.Value), Attributes = info.FileAttributes };
        Fill(n, path, relKey, ct);
        return n;
    }

    /// <remarks>
    /// A reparse point counts as a link only when its tag says so. When the tag isn't already known, it is read
    /// from the path. If that fails, the path is asked for a link target.
    /// </remarks>
    private static Kind KindOf(uint attributes, uint reparseTag, bool isLinkKnown, string? path)
    {
        // Link detection runs first, so a reparse point with a link tag is a Link even when it is
        // also a folder. Other reparse points fall through and are classed by their remaining
        // attributes.
        if ((attributes & Native.FILE_ATTRIBUTE_REPARSE_POINT) != 0 && (isLinkKnown ? IsLinkTag(reparseTag) : path != null && (Native.ReparseTag(path) is { } t ? IsLinkTag(t) : IsLinkPath(path))))
            return Kind.Link;
        // The device attribute wins over the folder test, and anything not a folder is a File.
        return (attributes & Native.FILE_ATTRIBUTE_DEVICE) != 0 ? Kind.Special : (attributes & Native.FILE_ATTRIBUTE_DIRECTORY) == 0 ? Kind.File : Kind.Dir;
    }
    internal static bool IsLinkTag(uint tag) => tag is Native.IO_REPARSE_TAG_SYMLINK or Native.IO_REPARSE_TAG_MOUNT_POINT or Native.IO_REPARSE_TAG_APPEXECLINK or 0xA000001D or (>= 0x80000023 and <= 0x80000026); // LX_SYMLINK; AF_UNIX, LX_FIFO, LX_CHR, LX_BLK

    /// <summary>
    /// Used when the reparse tag can't be read: whether the path has a link target.
    /// </summary>
    private static bool IsLinkPath(string path)
    {
        try
        {
            // Any link target counts, and a read failure counts as not a link.
            return new FileInfo(path).LinkTarget != null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Only folders are read further. The other kinds get an error message that stops them from
    /// being synced, and ordinary local files are left as listed.
    /// </summary>
    private void Fill(SNode n, string path, string relKey, CancellationToken ct)
    {
        switch (n.Kind)
        {
            case Kind.Dir: ReadInto(n, path, relKey, ct, deep: true); break;
            case Kind.Link: n.Error = PathX.Display(path) + " is a link (a symbolic link or junction), and links aren't synced on Windows"; break;
            case Kind.Special: n.Error = "path " + PathX.Display(path) + " has unknown file type"; break;
            case Kind.File when (n.Attributes & (0x1000u /* OFFLINE */ | 0x400000u /* RECALL_ON_DATA_ACCESS */)) != 0: n.Error = PathX.Display(path) + " is only in the cloud, not on this PC, so it wasn't read. Make it available on this device to sync it."; break;
        }
    }

    private void ReadInto(SNode n, string path, string relKey, CancellationToken ct, bool deep = true)
    {
        // Counted before any failure, so FoldersRead includes folders that could not be listed.
        Interlocked.Increment(ref _foldersRead);
        // Kids is set before any early return, so even a failed or stopped folder has an empty,
        // non-null dictionary.
        n.Kids = new(StringComparer.Ordinal);
        if (ct.IsCancellationRequested) { n.Error = "Stopped"; return; }
        var entries = List(path, out var error);
        if (entries == null) { n.Error = $"Error in scanning directory:\n{Native.ErrorText(error)} [{PathX.Display(path)}]"; return; }
        var cutoff = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 7 * 24 * 3600; // 7 days
        foreach (var entry in entries)
        {
            if (IsTempName(entry.Name)) // ours? removed if old, otherwise someone may still be using it
            {
                // Only old temporary names are removed, and a failed removal is ignored. Either
                // way the entry never enters the tree.
                if (entry.Stamp.Sec < cutoff) try { FileOps.RemoveTree(PathX.Join(path, entry.Name)); } catch (EngineException) { }
                continue;
            }
            var key = Names.Fold(entry.Name);
            var childRel = PathX.JoinKey(relKey, key);
            // The ignore test uses the folded key and folded relative path, so patterns are
            // matched against keys, not display names.
            if (_ignores.Matches(key, childRel)) continue; // ignored; nothing is done about this item

            if (entry.Kind == Kind.Link) { Interlocked.Increment(ref _links); continue; } // noted, nothing done about it

            // When two listed names fold to the same key, such as ones differing only in case, the
            // first node stays in Kids with an error and later ones are dropped. A third clash
            // overwrites the message with its own path.
            if (n.Kids.TryGetValue(key, out var dup))
            {
                dup.Error = $"Two or more files have names that differ only in case or in how accented letters are stored. Windows can't hold both, so neither is synced.  (File '{PathX.Display(PathX.Join(path, entry.Name))}')";
                continue;
            }
            var child = new SNode(entry.Name, key, entry.Kind) { Size = entry.Size, Stamp = entry.Stamp, Attributes = entry.Attributes };
            n.Kids[key] = child;
            // In a shallow read, child folders are added but not read; files and other kinds are
            // still checked by Fill.
            if (deep || child.Kind != Kind.Dir) Fill(child, PathX.Join(path, entry.Name), childRel, ct);
        }
    }

    /// <summary>
    /// The entries inside one folder, read through FindFirstFileExW (wide names, basic info, large fetch).
    /// <c>null</c> when the folder can't be listed, <paramref name="error"/> saying why.
    /// </summary>
    internal static unsafe List<RawEntry>? List(string path, out int error)
    {
        error = 0;
        var entries = new List<RawEntry>();
        Native.WIN32_FIND_DATAW data;
        // The "*" pattern lists every entry, including "." and "..". A handle of -1 means the
        // listing could not start.
        var handle = Native.FindFirstFileEx(PathX.Join(path, "*"), 1 /* BASIC_INFO */, &data, 0, 0, 2 /* LARGE_FETCH */);
        if (handle == -1)
        {
            var e = Marshal.GetLastPInvokeError();
            if (e == Native.ERROR_FILE_NOT_FOUND) // "*" matched nothing — an empty folder (or one holding only dot entries, which are stripped below)
            {
                var (exists, statError, info) = Native.Stat(path);
                // Without this check, a path that vanished or turned into a file would look like
                // an empty folder.
                if (exists && (info.FileAttributes & Native.FILE_ATTRIBUTE_DIRECTORY) != 0) // confirm it is still there, as a folder
                    return entries;
                // The path exists but isn't a folder, so a directory error is reported.
                error = exists ? Native.ERROR_DIRECTORY : statError;
                return null;
            }
            error = e;
            return null;
        }
        try
        {
            do
            {
                var name = new string(data.FileName); // stops at the terminating NUL
                if (name is "." or "..") continue;
                // In a find result, Reserved0 holds the reparse tag, so no extra call per entry is
                // needed.
                var kind = KindOf(data.FileAttributes, data.Reserved0, isLinkKnown: true, path: null);
                // Only files keep a size; folders, links and special entries get 0.
                var size = kind == Kind.File ? ((long)data.FileSizeHigh << 32) | data.FileSizeLow : 0;
                entries.Add(new RawEntry(name, kind, size, Stamp.FromFileTime(data.LastWriteTime.Value), data.FileAttributes));
            } while (Native.FindNextFile(handle, &data));
            var last = Marshal.GetLastPInvokeError();
            // The loop ends only when FindNextFile fails. Any reason other than "no more files"
            // discards the partial list, so a folder is never half read.
            if (last != Native.ERROR_NO_MORE_FILES) { error = last; return null; }
        }
        finally { Native.FindClose(handle); }
        return entries;
    }

    /// <summary>One entry as the listing found it.</summary>
    internal readonly record struct RawEntry(string Name, Kind Kind, long Size, Stamp Stamp, uint Attributes);
}
