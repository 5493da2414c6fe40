/*
 * Walks a share's folder tree on several threads through SharedWalk and turns each folder into one
 * record from a single listing pass. It then turns those records into a size tree by folder and a
 * tree by file type. Run owns the walk: each worker call either reuses the earlier record of an
 * unchanged folder or calls List, and it adds its result to the records dictionary and the running
 * tallies under one lock. After the walk, folders that were never processed are filled from
 * earlier records through KeepFromLast. Folders that failed are filled the same way, but only
 * after FolderThere confirms that the root and the folder still exist. Build then links the
 * records by their slash-separated keys, adds sizes upward with Total, and trims small items with
 * Node and ByType.
 */
using System.Diagnostics;

namespace NasSync.Core.Storage;

// Lists a share's folder tree on several threads and keeps one record per folder. On a quick
// run a folder whose time has not changed since the last scan keeps its record without being
// listed again. A folder that cannot be listed keeps its last record while it is still there.
public static class StorageScanner
{
    /// <summary>
    /// Gives seconds since the Unix epoch rounded to three places, so two times less than half a
    /// millisecond apart give the same value; the 1.5 ms tolerance on a quick run rests on this
    /// rounding.
    /// </summary>
    public static double Stamp(DateTime utc) => Math.Round((utc - DateTime.UnixEpoch).TotalSeconds, 3);

    // How long the walk may go without getting anywhere before the scan gives up.
    public static readonly TimeSpan StuckAfter = TimeSpan.FromMinutes(2);

    // Called with a folder's path just before it is listed.
    internal static Action<string>? BeforeListing;

    // A time at or before 1601 is what the file system gives when it does not know the time.
    private static double? DateOf(string path)
    {
        // Year 1601 itself also counts as unknown, since only later years pass. Any read failure
        // also gives null, which on a quick run makes the folder count as changed.
        try { var d = Directory.GetLastWriteTimeUtc(path); return d.Year > 1601 ? Stamp(d) : (double?)null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException) { return null; }
    }

    // Turns the folder records into the folder tree and the view by file type.
    public static StorageScan Build(string share, string label, IReadOnlyDictionary<string, FolderRecord> records, int unreadable)
    {
        // each record holds its own folder's count and size; the folders above add them up
        var root = new Dir(label);
        // by file type, for the Types tab
        var byType = new Dictionary<string, (long Bytes, int Files)>(StringComparer.Ordinal);
        // Keys are share-relative paths joined with '/', and the empty key is the root, so the
        // loop rebuilds the tree by finding or creating one Dir per path part.
        foreach (var (rel, rec) in records)
        {
            var d = root;
            if (rel.Length > 0) foreach (var part in rel.Split('/')) d = d.Child(part);
            // At this point each Dir holds only its own files, and Total later adds in the
            // subfolders; plain assignment is enough because each key appears once.
            d.Bytes = rec.B; d.Files = rec.F;
            d.Big = [.. rec.Bn.Zip(rec.Bs)];
            d.Types = rec.T;
            foreach (var (ext, v) in rec.T)
            {
                byType.TryGetValue(ext, out var ex);
                // Each type entry is a two-element array, bytes then file count, as List builds
                // it; a type not seen yet starts from a zeroed tuple.
                byType[ext] = (ex.Bytes + v[0], ex.Files + (int)v[1]);
            }
        }
        Total(root);
        // Example: a 10 GB share gives a 5 MB floor, while a 1 GB share gives 500 KB, which is
        // raised to the 1 MB minimum.
        var floor = Math.Max((long)(root.Bytes * 0.0005), 1_000_000);   // below this an item is too small to show on its own
        var tree = Node(root, floor, 0);
        var groups = new Dictionary<string, List<StorageNode>>(StringComparer.Ordinal);
        foreach (var (ext, v) in byType)
        {
            var g = FileKinds.GroupOf(ext);
            if (!groups.TryGetValue(g, out var list)) groups[g] = list = [];
            list.Add(new() { Name = ext.Length == 0 ? "No extension" : "." + ext, Bytes = v.Bytes, Files = v.Files, Kind = StorageKind.Type });
        }
        var bigTypes = groups.Select(kv =>
        {
            var kids = kv.Value.OrderByDescending(x => x.Bytes).ToList();
            var shown = kids.Where(x => x.Bytes >= floor).ToList();
            var bag = kids.Where(x => x.Bytes < floor).ToList();
            // The bag is added only beside at least one shown type. If every type in a group is
            // under the floor, the group gets no children and keeps only its totals.
            if (bag.Count > 0 && shown.Count > 0) shown.Add(new() { Name = "Other types", Bytes = bag.Sum(x => x.Bytes), Files = bag.Sum(x => x.Files), Kind = StorageKind.Other });
            // Group totals sum every type, including the bagged ones, so the group sizes still add
            // up to the share.
            return new StorageNode { Name = kv.Key, Bytes = kids.Sum(x => x.Bytes), Files = kids.Sum(x => x.Files), Kind = StorageKind.Type, Children = shown };
        }).OrderByDescending(x => x.Bytes).ToList();
        return new StorageScan
        {
            Share = share, Folders = records.Count - 1, Unreadable = unreadable, Tree = tree,
            Types = new() { Name = label, Bytes = root.Bytes, Files = root.Files, Kind = StorageKind.Folder, Children = bigTypes },
        };
    }

    // Copies a folder's record and those of all folders below it from the earlier records,
    // leaving alone any the scan already has.
    private static void KeepFromLast(IReadOnlyDictionary<string, FolderRecord> previous, string key, Dictionary<string, FolderRecord> records)
    {
        var stack = new Stack<string>();
        stack.Push(key);
        while (stack.Count > 0)
        {
            var k = stack.Pop();
            // A folder the scan already has, or one missing from previous, ends that branch, so
            // nothing below it is copied and this scan's records are never overwritten. Example:
            // previous has "a" with subfolders b and c, and records already has "a/b"; then "a"
            // and "a/c" are copied, and "a/b" with everything under it is left as scanned.
            if (records.ContainsKey(k) || !previous.TryGetValue(k, out var r)) continue;
            records[k] = r;
            foreach (var s in r.S) stack.Push(k + "/" + s);
        }
    }

    // Scans the share below root. With earlier records this is a quick run that lists only the
    // folders whose time changed. Gives null when the root is not there, the scan is cancelled
    // or the root could not be listed.
    public static (StorageScan, Dictionary<string, FolderRecord>)? Run(string share, string label, string root, IReadOnlyDictionary<string, FolderRecord>? previous, CancellationToken ct, Action<int, long, string>? progress = null, int? workers = null, TimeSpan? stuckAfter = null, Func<IReadOnlyDictionary<string, FolderRecord>?>? last = null)
    {
        var sw = Stopwatch.StartNew();
        // The scan's date is taken before the walk starts, so it marks the start of the scan and
        // not its end.
        var date = DateTime.UtcNow;
        try { if (!Directory.Exists(root)) return null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return null; }
        var gate = new Lock(); // the running tallies, updated by several threads at once
        var records = new Dictionary<string, FolderRecord>(StringComparer.Ordinal);
        var failed = new List<(string Rel, string Path)>(); // folders this could not list; the previous record is kept
        var unreadable = 0; var files = 0; var relisted = 0; long bytes = 0; var current = "";
        var over = false;
        var options = new EnumerationOptions
        { AttributesToSkip = FileAttributes.None, IgnoreInaccessible = false, RecurseSubdirectories = false, ReturnSpecialDirectories = false };
        // the walk starts at the share's root
        var walk = new WorkQueue<Work>(new Work(root, new(), null));
        // Full runs use 12 workers and quick runs 32 unless workers is given. The callback runs on
        // several threads at once, so shared state is touched only under gate. The progress
        // callback copies the tallies under the lock and reports them outside it.
        var g = SharedWalk.Run(walk, workers ?? (previous == null ? 12 : 32), w =>
        {
            var rel = string.Join("/", w.Rel);
            // a folder's time comes from its parent's listing; where it is not known it is only
            // read here on a quick run, where it decides whether the folder is listed again
            var m = w.Known ?? (previous == null ? null : DateOf(w.Path));
            var found = new List<Work>();
            FolderRecord? rec = null; var relist = false;
            // an unchanged folder is not listed again: its record is kept and its subfolders are still walked
            if (previous != null && previous.TryGetValue(rel, out var old) && m is { } mm && Math.Abs(old.M - mm) < 1.5 / 1000)
            {
                rec = old;
                // Children are queued with no known time, so each one reads its own time through
                // DateOf when its turn comes; nothing deeper than MaxDepth levels is queued.
                if (w.Rel.Count < MaxDepth) found.AddRange(old.S.Select(s => new Work(Path.Combine(w.Path, s), [.. w.Rel, s], null)));
            }
            else if (List(w, m, options, found) is { } listed) { rec = listed; relist = true; }
            lock (gate)
            {
                if (!over)
                {
                    // A failed folder is kept for the later existence check only below the root,
                    // and only when an earlier record can exist for it. On a quick run that means
                    // previous holds its key; on a full run it means a last provider was passed.
                    if (rec is { } r) { records[rel] = r; files += r.F; bytes += r.B; } else { unreadable++; if (w.Rel.Count > 0 && (previous == null ? last != null : previous.ContainsKey(rel))) failed.Add((rel, w.Path)); }
                    if (relist) relisted++;
                    current = rel;
                    // A folder with no record yields no further work. Its subtree stays unwalked
                    // and is filled later from earlier records if the folder is still there.
                    return rec == null ? [] : found;
                }
            }
            // once the walk is over, late results are dropped
            return Array.Empty<Work>();
        }, ct, () => { if (progress != null) { int f; long b; string c; lock (gate) { f = files; b = bytes; c = current; } progress(f, b, c); } }, null, stuckAfter ?? StuckAfter, "NAS Sync storage scan");
        lock (gate) over = true; // workers still running add nothing more
        // Without the root's own record there is no tree to build, so this is treated like a
        // cancelled scan.
        if (ct.IsCancellationRequested || !records.ContainsKey("")) return null;
        // Work items still left in g below the root never reached a worker. Each is counted as
        // unreadable and named by its joined key.
        var missing = g.Where(w => w.Rel.Count > 0).Select(w => string.Join("/", w.Rel)).ToList();
        unreadable += missing.Count;
        // the earlier records that folders which could not be listed fall back to
        var before = previous ?? ((failed.Count + missing.Count > 0 ? last?.Invoke() : null));
        // Failed folders with no earlier record have nothing to fall back to and are dropped
        // before the existence check.
        failed.RemoveAll(f => before == null || !before.ContainsKey(f.Rel));
        // Folders that were never reached take their earlier records without an existence check.
        if (before != null) missing.ForEach(k => KeepFromLast(before, k, records));
        // A folder that could not be listed keeps its earlier record only if it is still there.
        // If the root itself is not there the share is unreachable and there is no scan. The
        // checks run side by side and get ThereWait at most.
        if (unreadable > 0)
        {
            // The root is always ask[0], so failed[i] pairs with ask[i + 1] below.
            var ask = failed.Select(f => f.Path).Prepend(root).Select(p => Task.Run(() => FolderThere(p))).ToArray();
            // A timeout returns normally, and a faulted check raises AggregateException. Either
            // way, an unfinished or faulted check counts as not there through There.
            try { Task.WaitAll(ask, (int)ThereWait.TotalMilliseconds, ct); } catch (OperationCanceledException) { return null; } catch (AggregateException) { }
            if (!There(ask[0])) return null;
            // This runs under gate because workers still running after the walk still take that
            // lock before dropping their results.
            lock (gate) for (var i = 0; i < failed.Count; i++) if (There(ask[i + 1])) KeepFromLast(before!, failed[i].Rel, records);
            bool There(Task<bool> ask) => ask is { IsCompletedSuccessfully: true, Result: true };
        }
        var scan = Build(share, label, records, unreadable);
        // Changed counts the folders that were listed again, and only on quick runs; full runs
        // leave it null.
        scan.Date = date; scan.Seconds = sw.Elapsed.TotalSeconds; scan.Quick = previous != null; scan.Changed = previous == null ? null : relisted;
        return (scan, records);
    }
    /// <summary>
    /// Holds the existence test for the checks after the walk; it is Directory.Exists unless
    /// replaced.
    /// </summary>
    internal static Func<string, bool> FolderThere = Directory.Exists;
    private static readonly TimeSpan ThereWait = TimeSpan.FromSeconds(20);

    // How many levels below the root are walked.
    public const int MaxDepth = 64;

    // One folder from one streaming pass: its own bytes and file count, its twelve biggest
    // files, its totals by type and its subfolders. A folder that cannot be listed gives no
    // record, and a reparse point is neither counted nor walked into.
    private static FolderRecord? List(Work w, double? known, EnumerationOptions options, List<Work> subs)
    {
        // If any folder on the path has an extension found in FileKinds.Packages, every file below
        // it is counted under that one extension instead of its own.
        var probe = w.Rel.Select(FileKinds.Ext).FirstOrDefault(FileKinds.Packages.Contains) ?? "";  // a change to a project's folder is a change to the project
        long bytes = 0; var nf = 0;
        var big = new List<(string, long)>();
        var types = new Dictionary<string, long[]>(StringComparer.Ordinal);
        var kids = new List<string>();
        try
        {
            BeforeListing?.Invoke(w.Path);
            foreach (var i in new DirectoryInfo(w.Path).EnumerateFileSystemInfos("*", options))
            {
                // a link is not followed, so what it points to is not counted as part of the share
                if (i.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                // A subfolder is always named in kids, but it is queued only within MaxDepth. Its
                // time from this listing becomes its Known value, so it does not read its time
                // again.
                if (i.Attributes.HasFlag(FileAttributes.Directory)) { kids.Add(i.Name); if (w.Rel.Count < MaxDepth) subs.Add(new Work(i.FullName, [.. w.Rel, i.Name], Stamp(i.LastWriteTimeUtc))); continue; }
                var n = ((FileInfo)i).Length; bytes += n; nf++;
                if (n >= 1_000_000)  // the twelve biggest files of at least a megabyte are kept
                    if (big.Count < 12) big.Add((i.Name, n));
                    else { var at = big.FindIndex(x => x.Item2 == big.Min(y => y.Item2)); if (big[at].Item2 < n) big[at] = (i.Name, n); }
                var e = probe.Length > 0 ? probe : FileKinds.Ext(i.Name);   // package folders are one thing
                if (!types.TryGetValue(e, out var tv)) types[e] = tv = new long[2];
                tv[0] += n; tv[1]++;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException) { subs.Clear(); return null; }
        // The time comes from the parent's listing, else from a fresh read, else 0.
        return new FolderRecord { M = known ?? DateOf(w.Path) ?? 0, B = bytes, F = nf, Bn = [.. big.Select(x => x.Item1)], Bs = [.. big.Select(x => x.Item2)], T = types, S = kids };
    }

    /// <summary>
    /// Builds a tree node that first holds its own folder's values and after Total holds the sums
    /// for its whole subtree.
    /// </summary>
    private sealed class Dir(string name)
    {
        public string Name { get; } = name;
        public long Bytes { get; set; }
        public int Files { get; set; }
        public Dictionary<string, Dir> Kids { get; } = new(StringComparer.Ordinal);
        public List<(string Name, long Bytes)> Big { get; set; } = [];
        public Dictionary<string, long[]> Types { get; set; } = new();
        public Dir Child(string n) => Kids.TryGetValue(n, out var d) ? d : Kids[n] = new Dir(n);
    }

    /// <summary>
    /// Adds children first, so each child's totals already include its own subtree when added to
    /// its parent.
    /// </summary>
    private static void Total(Dir d) { foreach (var k in d.Kids.Values) { Total(k); d.Bytes += k.Bytes; d.Files += k.Files; } }

    private static StorageNode Node(Dir d, long floor, int depth)
    {
        var n = new StorageNode { Name = d.Name, Bytes = d.Bytes, Files = d.Files };
        // Subfolders are shown for at most 12 levels below the root. Deeper folders and folders
        // under the floor only count toward their parent's remainder.
        var kids = depth < 12 ? d.Kids.Values.Where(k => k.Bytes >= floor).Select(k => Node(k, floor, depth + 1)).ToList() : [];
        kids.AddRange(d.Big.Where(x => x.Bytes >= floor).Select(x => new StorageNode { Name = x.Name, Bytes = x.Bytes, Files = 1, Kind = StorageKind.File }));   // the files this folder holds itself
        // A folder with nothing above the floor below it is shown split by file type instead.
        if (kids.Count == 0) { n.Children = ByType(d); return n; }
        var named = kids.Sum(x => x.Bytes);
        // Example: a 50 MB folder with shown items of 30 MB and a 5 MB floor gets a 20 MB Smaller
        // items entry. A remainder under the floor is left out, so the children can add up to less
        // than the folder.
        if (d.Bytes - named >= floor) kids.Add(new StorageNode { Name = "Smaller items", Bytes = d.Bytes - named, Files = d.Files - kids.Sum(x => x.Files), Kind = StorageKind.Other });
        n.Children = [.. kids.OrderByDescending(x => x.Bytes)];
        return n;
    }

    // What a folder with nothing big enough to show below it is made of, split by file type,
    // each type with its biggest files.
    private static List<StorageNode> ByType(Dir d)
    {
        if (d.Bytes <= 0) return [];
        // Example: a 2 GB folder gives a 4 MB cutoff, and a 100 MB folder gives 200 KB, which is
        // raised to 1 MB.
        var unit = Math.Max((long)(d.Bytes * 0.002), 1_000_000);  // a type smaller than this goes into the smaller items
        var nodes = d.Types.Where(kv => kv.Value.Length == 2 && kv.Value[0] >= unit).Select(kv =>
        {
            var n = new StorageNode { Name = kv.Key.Length == 0 ? "No extension" : "." + kv.Key, Bytes = kv.Value[0], Files = (int)kv.Value[1], Kind = StorageKind.Type };
            var big = d.Big.Where(x => FileKinds.Ext(x.Name) == kv.Key).Select(x => new StorageNode { Name = x.Name, Bytes = x.Bytes, Files = 1, Kind = StorageKind.File }).ToList();
            var named = big.Sum(x => x.Bytes);
            // The remainder gets a bucket only when it reaches 1 MB. Its file count is clamped at
            // zero.
            if (big.Count > 0 && n.Bytes - named >= 1_000_000) big.Add(new StorageNode { Name = "Other " + n.Name + " files", Bytes = n.Bytes - named, Files = Math.Max(n.Files - big.Count, 0), Kind = StorageKind.Other });
            n.Children = [.. big.OrderByDescending(x => x.Bytes)];  // the biggest files of the type first
            return n;
        }).ToList();
        var done = nodes.Sum(x => x.Bytes);
        if (nodes.Count > 0 && d.Bytes - done >= 1_000_000) nodes.Add(new StorageNode { Name = "Smaller items", Bytes = d.Bytes - done, Files = Math.Max(d.Files - nodes.Sum(x => x.Files), 0), Kind = StorageKind.Other });
        if (nodes.Count == 1 && nodes[0].Kind == StorageKind.Other) return [];
        return [.. nodes.OrderByDescending(x => x.Bytes)];
    }

    // One piece of work for the walk. Known is the folder's time when its parent's listing gave it.
    private sealed record Work(string Path, List<string> Rel, double? Known);
}
