/*
 * An unlocked Bastion: its key, its catalog in memory, and every change to its files. Paths inside
 * are relative with forward slashes; "" is the top and ".Trash" its own Trash, where trashed things
 * keep where they came from. Content goes in as new sealed files under data/, read back and
 * compared before the catalog names them, and is removed only once nothing names it. The catalog
 * is written after every change (the one before is kept as catalog.previous), the record when
 * something is noted. Disposing forgets the key and lets go of the Bastion, after which every
 * member throws ObjectDisposedException.
 */
using System.Security.Cryptography;
using System.Text.Json;
using NasSync.Core.Browser;
using NasSync.Core.Storage;

namespace NasSync.Core.Bastion;

/// <summary>An open Bastion.</summary>
public sealed class BastionSession : IDisposable
{
    /// <summary>The Bastion's own Trash at its top.</summary>
    private const string TrashFolder = ".Trash";
    private const string CatalogFile = "catalog", PreviousCatalog = "catalog.previous", RecordFile = "record";

    private readonly string _bundle;
    private readonly byte[] _key;
    private readonly FileStream _held;
    private readonly Lock _gate = new();
    private readonly Dictionary<string, BastionEntry> _entries = new(StringComparer.OrdinalIgnoreCase);
    private readonly BastionRecord _record;
    private bool _disposed;

    internal BastionSession(string bundle, byte[] key, FileStream held, bool recovered, List<BastionEntry> entries, BastionRecord record)
    {
        _bundle = bundle;
        _key = key;
        _held = held;
        Recovered = recovered;
        _record = record;
        foreach (var e in entries) _entries[e.Path] = e;
    }

    /// <summary>The newest catalog couldn't be read, so the one before its last change was.</summary>
    public bool Recovered { get; }

    /// <summary>A path inside <paramref name="folder"/>; "" is the top.</summary>
    public static string Join(string folder, string name) => folder.Length == 0 ? name : folder + "/" + name;

    /// <summary>Whether a path is the Trash or inside it.</summary>
    public static bool InTrash(string path)
        => string.Equals(path, TrashFolder, StringComparison.OrdinalIgnoreCase) || path.StartsWith(TrashFolder + "/", StringComparison.OrdinalIgnoreCase);

    /// <summary>Bytes the Bastion takes on the drive, encrypted, with its Trash.</summary>
    public static long SizeOnDisk(string bundle)
    {
        try { return new DirectoryInfo(bundle).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }
    }

    /// <summary>Whether <paramref name="path"/> is a folder: the top, the Trash, or a folder entry.</summary>
    public bool IsFolder(string path)
    {
        lock (_gate)
        {
            Open();
            return path.Length == 0 || string.Equals(path, TrashFolder, StringComparison.OrdinalIgnoreCase)
                || _entries.TryGetValue(path, out var e) && e.Folder;
        }
    }

    /// <summary>The entry at <paramref name="path"/>, or null.</summary>
    public BastionEntry? Find(string path)
    {
        lock (_gate) { Open(); return _entries.GetValueOrDefault(path)?.Copy(); }
    }

    /// <summary>What's directly in <paramref name="folder"/>.</summary>
    public List<BastionEntry> List(string folder)
    {
        lock (_gate)
        {
            Open();
            var list = _entries.Values.Where(e => string.Equals(e.Parent, folder, StringComparison.OrdinalIgnoreCase)).Select(e => e.Copy()).ToList();
            // The Trash is always there at the top, even before anything went into it.
            if (folder.Length == 0 && !_entries.ContainsKey(TrashFolder)) list.Add(new BastionEntry { Path = TrashFolder, Folder = true });
            return list;
        }
    }

    /// <summary>What's directly in the Trash.</summary>
    public List<BastionEntry> Trashed() => List(TrashFolder);

    /// <summary>The entry at <paramref name="path"/> and everything under it, each folder before what's in it.</summary>
    public List<BastionEntry> Under(string path)
    {
        lock (_gate)
        {
            Open();
            return Subtree(path).OrderBy(e => e.Path, StringComparer.Ordinal).Select(e => e.Copy()).ToList();
        }
    }

    /// <summary>A name like <paramref name="name"/> that nothing in <paramref name="folder"/> has: "a.txt", then "a 2.txt"…</summary>
    public string UniqueName(string name, string folder)
    {
        lock (_gate)
        {
            Open();
            return UniqueNameLocked(name, folder);
        }
    }

    /// <summary>Make a folder at <paramref name="path"/>.</summary>
    public void NewFolder(string path)
    {
        lock (_gate)
        {
            Open();
            ParentMustBeFolder(path);
            if (_entries.ContainsKey(path)) throw new IOException("Something called \"" + Name(path) + "\" is already there.");
            _entries[path] = new BastionEntry { Path = path, Folder = true, Modified = DateTime.UtcNow };
            WriteCatalog();
        }
    }

    /// <summary>Rename or move a file or folder, with everything in it.</summary>
    public void Move(string from, string to)
    {
        lock (_gate)
        {
            Open();
            if (!_entries.ContainsKey(from)) throw new FileNotFoundException("\"" + Name(from) + "\" isn't there any more.");
            if (to.StartsWith(from + "/", StringComparison.OrdinalIgnoreCase)) throw new IOException("A folder can't go inside itself.");
            ParentMustBeFolder(to);
            // A change of case alone is the same entry.
            if (_entries.ContainsKey(to) && !string.Equals(from, to, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Something called \"" + Name(to) + "\" is already there.");
            Rename(from, to);
            WriteCatalog();
        }
    }

    /// <summary>Move things into the Trash, each keeping where it came from; returns how many went.</summary>
    public int Trash(IReadOnlyList<string> paths)
    {
        lock (_gate)
        {
            Open();
            var moved = 0;
            foreach (var path in paths.Where(p => _entries.ContainsKey(p) && !InTrash(p)))
            {
                TrashOne(path);
                moved++;
            }
            WriteCatalog();
            return moved;
        }
    }

    /// <summary>Put something from the Trash back where it was; under a free name if that's taken, recreating its folder if it's gone.</summary>
    public void PutBack(string path)
    {
        lock (_gate)
        {
            Open();
            if (!_entries.TryGetValue(path, out var e) || e.TrashedFrom is not { } from)
                throw new IOException("\"" + Name(path) + "\" isn't in the Trash.");
            var folder = from.Contains('/') ? from[..from.LastIndexOf('/')] : "";
            // Folders it was in that have gone since are made again.
            var parts = folder.Split('/', StringSplitOptions.RemoveEmptyEntries);
            for (var i = 1; i <= parts.Length; i++)
            {
                var f = string.Join('/', parts[..i]);
                if (!_entries.ContainsKey(f)) _entries[f] = new BastionEntry { Path = f, Folder = true, Modified = DateTime.UtcNow };
            }
            var to = Join(folder, UniqueNameLocked(Name(from), folder));
            Rename(path, to);
            _entries[to].TrashedAt = null;
            _entries[to].TrashedFrom = null;
            WriteCatalog();
        }
    }

    /// <summary>Remove things and everything in them for good.</summary>
    public void Delete(IReadOnlyList<string> paths)
    {
        lock (_gate)
        {
            Open();
            var gone = paths.SelectMany(Subtree).ToList();
            foreach (var e in gone) _entries.Remove(e.Path);
            WriteCatalog();
            RemoveBlobs(gone);
        }
    }

    /// <summary>Remove for good every entry whose path <paramref name="which"/> picks; returns how many.</summary>
    public int Flush(Func<string, bool> which)
    {
        lock (_gate)
        {
            Open();
            var gone = _entries.Values.Where(e => which(e.Path)).ToList();
            foreach (var e in gone) _entries.Remove(e.Path);
            WriteCatalog();
            RemoveBlobs(gone);
            return gone.Count;
        }
    }

    /// <summary>
    /// Bring a file or folder from the drive in as <paramref name="name"/> in <paramref name="folder"/>.
    /// With <paramref name="replaces"/>, what's at that path goes to the Trash once the new one is whole.
    /// Going in, nothing on the drive is replaced, so <paramref name="tryTrash"/> isn't needed.
    /// </summary>
    public void Export(BastionIntake intake, string folder, string name, string? replaces, CancellationToken ct,
        Action<long> progress, Func<string, string?> tryTrash)
    {
        if (intake.Unread.Count > 0)
            throw new IOException(intake.Unread.Count == 1 ? intake.Unread[0] + " couldn't be read." : $"{intake.Unread.Count} folders in it couldn't be read, such as {intake.Unread[0]}.");
        // A replacement is built under a free name first, so the old one stays whole until the new one is.
        var target = Join(folder, replaces == null ? name : UniqueName(name, folder));
        var added = new List<BastionEntry>();
        try
        {
            long before = 0;
            if (intake.Folder)
            {
                added.Add(new BastionEntry { Path = target, Folder = true, Modified = Directory.GetLastWriteTimeUtc(intake.Source) });
                added.AddRange(intake.Folders.Select(f => new BastionEntry { Path = Join(target, f), Folder = true, Modified = DateTime.UtcNow }));
            }
            foreach (var (path, rel, _) in intake.Files)
            {
                var at = before;
                added.Add(SealFile(path, rel.Length == 0 ? target : Join(target, rel), n => progress(at + n), ct));
                before += added[^1].Size;
            }
            lock (_gate)
            {
                Open();
                ParentMustBeFolder(target);
                if (_entries.ContainsKey(target)) throw new IOException("Something called \"" + Name(target) + "\" is already there.");
                foreach (var e in added) _entries[e.Path] = e;
                if (replaces != null)
                {
                    if (_entries.ContainsKey(replaces)) TrashOne(replaces);
                    Rename(target, replaces);
                }
                WriteCatalog();
            }
        }
        catch
        {
            RemoveBlobs(added);
            throw;
        }
    }

    /// <summary>
    /// Copy a file out to <paramref name="target"/> on the drive, checked against its hash on the way.
    /// With <paramref name="overwrite"/>, what's there goes through <paramref name="tryTrash"/> (null when it went) once the copy is whole.
    /// </summary>
    public void Export(BastionEntry entry, string target, bool overwrite, Action<long> progress,
        CancellationToken ct = default, Func<string, string?>? tryTrash = null)
    {
        var e = Find(entry.Path) ?? throw new FileNotFoundException("\"" + entry.Name + "\" isn't in it any more.");
        if (e.Folder) { Directory.CreateDirectory(target); return; }
        if (!overwrite && (File.Exists(target) || Directory.Exists(target))) throw new IOException("\"" + System.IO.Path.GetFileName(target) + "\" is already there.");
        var part = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(target)!, ".nassync-partial-" + System.IO.Path.GetFileName(target));
        try
        {
            Unpack(e, part, progress, ct);
            if (File.Exists(target) || Directory.Exists(target))
            {
                if ((tryTrash ?? (p => { File.Delete(p); return null; }))(target) is { } why)
                    throw new IOException("What was there couldn't be moved to the Recycle Bin: " + why);
            }
            File.Move(part, target);
        }
        catch
        {
            try { File.Delete(part); } catch (Exception x) when (x is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }

    /// <summary>Read every file back and check it against its hash; returns what's wrong, one line each.</summary>
    public List<string> Check(Action<double> progress)
    {
        var files = Snapshot().Where(e => !e.Folder).ToList();
        var total = Math.Max(1L, files.Sum(e => e.Size));
        long done = 0;
        var problems = new List<string>();
        foreach (var e in files)
        {
            var at = done;
            try
            {
                using var from = new FileStream(BlobPath(e.Blob), FileMode.Open, FileAccess.Read, FileShare.Read, BastionVault.Chunk);
                var hash = BastionVault.Unseal(from, Stream.Null, Key(), SealedKind.Data, n => progress((double)(at + n) / total));
                if (Convert.ToHexStringLower(hash) != e.Hash) problems.Add(e.Path + ": it doesn't read back as it went in");
            }
            catch (FileNotFoundException) { problems.Add(e.Path + ": its encrypted data is missing"); }
            catch (DirectoryNotFoundException) { problems.Add(e.Path + ": its encrypted data is missing"); }
            catch (CryptographicException) { problems.Add(e.Path + ": its encrypted data is damaged"); }
            catch (IOException x) { problems.Add(e.Path + ": " + x.Message); }
            done += e.Size;
            progress((double)done / total);
        }
        return problems;
    }

    /// <summary>Files, folders and bytes outside the Trash, by kind and largest first, and the room left on its drive.</summary>
    public BastionStats Measure()
    {
        var all = Snapshot().Where(e => !InTrash(e.Path)).ToList();
        var files = all.Where(e => !e.Folder).ToList();
        double free = 0;
        try { free = new DriveInfo(System.IO.Path.GetFullPath(_bundle)).AvailableFreeSpace; }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { }
        return new BastionStats
        {
            At = DateTime.UtcNow,
            Bytes = files.Sum(e => (double)e.Size),
            Files = files.Count,
            Folders = all.Count(e => e.Folder),
            Free = free,
            Kinds = files.GroupBy(e => FileKinds.GroupOf(FileKinds.Ext(e.Name)))
                .Select(g => (g.Key, g.Sum(e => (double)e.Size), g.Count())).OrderByDescending(k => k.Item2).ToList(),
            Largest = files.OrderByDescending(e => e.Size).Take(10).Select(e => (e.Path, (double)e.Size)).ToList(),
        };
    }

    /// <summary>Add something that happened to the record, and write it.</summary>
    public void Note(BastionEvent e)
    {
        lock (_gate)
        {
            Open();
            _record.Events.Add(e);
            if (_record.Events.Count > 2000) _record.Events.RemoveRange(0, _record.Events.Count - 2000);
            WriteRecord();
        }
    }

    /// <summary>Add a measure to the record's growth points, when it changed or a day has passed.</summary>
    public void NoteSize(BastionStats stats, DateTime at)
    {
        lock (_gate)
        {
            Open();
            if (_record.Points.LastOrDefault() is { } last && last.Bytes == stats.Bytes && last.Files == stats.Files && at - last.At < TimeSpan.FromDays(1)) return;
            _record.Points.Add(new BastionPoint(at, stats.Bytes, stats.Files));
            if (_record.Points.Count > 1000) _record.Points.RemoveRange(0, _record.Points.Count - 1000);
            WriteRecord();
        }
    }

    /// <summary>A copy of the record as it stands.</summary>
    public BastionRecord ReadRecord()
    {
        lock (_gate) { Open(); return new BastionRecord { Events = [.. _record.Events], Points = [.. _record.Points] }; }
    }

    /// <summary>Write the catalog and the record.</summary>
    public void Save()
    {
        lock (_gate) { Open(); WriteCatalog(); WriteRecord(); }
    }

    /// <summary>Forget the key and let go of the Bastion.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            CryptographicOperations.ZeroMemory(_key);
            _held.Dispose();
        }
    }

    /// <summary>Decrypt one file entry to <paramref name="file"/>, checked against its hash, dated as it was.</summary>
    internal void Unpack(BastionEntry e, string file, Action<long>? progress = null, CancellationToken ct = default)
    {
        using (var from = new FileStream(BlobPath(e.Blob), FileMode.Open, FileAccess.Read, FileShare.Read, BastionVault.Chunk))
        using (var to = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None, BastionVault.Chunk))
        {
            byte[] hash;
            try { hash = BastionVault.Unseal(from, to, Key(), SealedKind.Data, progress, ct); }
            catch (CryptographicException) { throw new IOException("Its encrypted data is damaged."); }
            if (Convert.ToHexStringLower(hash) != e.Hash) throw new IOException("It didn't read back as it went in.");
        }
        File.SetLastWriteTimeUtc(file, e.Modified);
    }

    /// <summary>Give an existing file entry new content from <paramref name="file"/> on the drive.</summary>
    internal void Rewrite(string path, string file)
    {
        var fresh = SealFile(file, path, null, default);
        lock (_gate)
        {
            Open();
            if (!_entries.TryGetValue(path, out var old) || old.Folder)
            {
                RemoveBlobs([fresh]);
                throw new FileNotFoundException("\"" + Name(path) + "\" isn't in it any more.");
            }
            _entries[path] = fresh;
            WriteCatalog();
            RemoveBlobs([old]);
        }
    }

    /// <summary>Read the catalog, or the one before it when the newest can't be read.</summary>
    internal static (List<BastionEntry> Entries, bool Recovered) ReadCatalog(string bundle, byte[] key)
    {
        try { return (ReadSealed<List<BastionEntry>>(Path(bundle, CatalogFile), key, SealedKind.Catalog), false); }
        catch (Exception ex) when (ex is IOException or CryptographicException or JsonException && File.Exists(Path(bundle, PreviousCatalog)))
        { return (ReadSealed<List<BastionEntry>>(Path(bundle, PreviousCatalog), key, SealedKind.Catalog), true); }
    }

    /// <summary>Read the record; a Bastion without one starts a fresh one.</summary>
    internal static BastionRecord ReadRecordFile(string bundle, byte[] key)
        => File.Exists(Path(bundle, RecordFile)) ? ReadSealed<BastionRecord>(Path(bundle, RecordFile), key, SealedKind.Record) : new BastionRecord();

    private static T ReadSealed<T>(string file, byte[] key, SealedKind kind)
    {
        using var from = File.OpenRead(file);
        using var plain = new MemoryStream();
        BastionVault.Unseal(from, plain, key, kind);
        return JsonSerializer.Deserialize<T>(plain.ToArray()) ?? throw new JsonException(System.IO.Path.GetFileName(file) + " is empty.");
    }

    private void WriteSealed<T>(string name, T value, SealedKind kind, string? previous = null)
    {
        var file = Path(_bundle, name);
        using (var plain = new MemoryStream(JsonSerializer.SerializeToUtf8Bytes(value)))
        using (var to = new FileStream(file + ".new", FileMode.Create, FileAccess.Write, FileShare.None))
        {
            BastionVault.Seal(plain, to, _key, kind);
            to.Flush(true);
        }
        if (previous != null && File.Exists(file)) File.Move(file, Path(_bundle, previous), true);
        File.Move(file + ".new", file, true);
    }

    private void WriteCatalog() => WriteSealed(CatalogFile, _entries.Values.OrderBy(e => e.Path, StringComparer.Ordinal).ToList(), SealedKind.Catalog, PreviousCatalog);

    private void WriteRecord() => WriteSealed(RecordFile, _record, SealedKind.Record);

    /// <summary>Seal one file from the drive into a new data file, read it back, and say what the catalog should hold for it.</summary>
    private BastionEntry SealFile(string source, string path, Action<long>? progress, CancellationToken ct)
    {
        var blob = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        var file = BlobPath(blob);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
        try
        {
            byte[] hash;
            long size;
            using (var from = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, BastionVault.Chunk))
            using (var to = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None, BastionVault.Chunk))
            {
                hash = BastionVault.Seal(from, to, Key(), SealedKind.Data, progress, ct);
                size = from.Position;
                to.Flush(true);
            }
            // Read back from the drive and compared, so nothing counts as in until it's known to come out.
            using (var back = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, BastionVault.Chunk))
                if (!BastionVault.Unseal(back, Stream.Null, Key(), SealedKind.Data, null, ct).AsSpan().SequenceEqual(hash))
                    throw new IOException("Its copy didn't read back the same.");
            return new BastionEntry { Path = path, Size = size, Modified = File.GetLastWriteTimeUtc(source), Blob = blob, Hash = Convert.ToHexStringLower(hash) };
        }
        catch
        {
            try { File.Delete(file); } catch (Exception x) when (x is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }

    private void TrashOne(string path)
    {
        var to = Join(TrashFolder, UniqueNameLocked(Name(path), TrashFolder));
        if (!_entries.ContainsKey(TrashFolder)) _entries[TrashFolder] = new BastionEntry { Path = TrashFolder, Folder = true, Modified = DateTime.UtcNow };
        Rename(path, to);
        _entries[to].TrashedAt = DateTime.UtcNow;
        _entries[to].TrashedFrom = path;
    }

    private string UniqueNameLocked(string name, string folder)
    {
        if (!_entries.ContainsKey(Join(folder, name))) return name;
        var ext = System.IO.Path.GetExtension(name);
        var stem = ext.Length == name.Length ? name : name[..^ext.Length];
        if (stem == name) ext = "";
        for (var n = 2; ; n++)
            if (!_entries.ContainsKey(Join(folder, $"{stem} {n}{ext}"))) return $"{stem} {n}{ext}";
    }

    /// <summary>Move an entry and everything under it to a new path.</summary>
    private void Rename(string from, string to)
    {
        foreach (var e in Subtree(from).ToList())
        {
            _entries.Remove(e.Path);
            e.Path = to + e.Path[from.Length..];
            _entries[e.Path] = e;
        }
    }

    private IEnumerable<BastionEntry> Subtree(string path)
        => _entries.Values.Where(e => string.Equals(e.Path, path, StringComparison.OrdinalIgnoreCase)
                                      || e.Path.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase));

    private void ParentMustBeFolder(string path)
    {
        var parent = path.Contains('/') ? path[..path.LastIndexOf('/')] : "";
        if (!(parent.Length == 0 || _entries.TryGetValue(parent, out var p) && p.Folder))
            throw new DirectoryNotFoundException("The folder \"" + parent + "\" isn't there any more.");
    }

    /// <summary>Remove the data files of entries nothing names any more.</summary>
    private void RemoveBlobs(IEnumerable<BastionEntry> gone)
    {
        foreach (var e in gone.Where(e => e.Blob.Length > 0))
            try { File.Delete(BlobPath(e.Blob)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private List<BastionEntry> Snapshot()
    {
        lock (_gate) { Open(); return _entries.Values.Select(e => e.Copy()).ToList(); }
    }

    private byte[] Key()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _key;
    }

    private void Open() => ObjectDisposedException.ThrowIf(_disposed, this);

    private string BlobPath(string blob) => System.IO.Path.Combine(_bundle, "data", blob[..2], blob);

    private static string Path(string bundle, string name) => System.IO.Path.Combine(bundle, name);

    private static string Name(string path) => path[(path.LastIndexOf('/') + 1)..];
}
