/*
 * Decides, before a mirror run, which files already on the network drive this tool may overwrite,
 * and keeps a per-pair "sent" record of what it wrote there. The local tree is walked first; each
 * matching far file is then checked in batches of folders against the old record, the record tree,
 * `_blocks`, or a content comparison through `_both`. The outcome is written to a "mine" file of
 * replaceable size/time pairs and to the "sent" record, which marks not-yet-confirmed entries with
 * "~". Keep must run before MayReplace and Done, because they rely on the state it fills in.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NasSync.Engine;
namespace NasSync.Core.Sync;

internal sealed class MoveKeeper
{
    readonly PairFiles _pairFiles;
    readonly Pair _pair;
    readonly string _local;
    readonly string _nas;
    readonly IgnoreSet _ignores;
    readonly IReadOnlyList<string> _only;
    readonly Delta _blocks;
    readonly KeepBoth _both;
    readonly string _src;
    readonly string _dst;
    /// <summary>
    /// Parsed "sent" record as it was when constructed: relative path to every size/time pair
    /// recorded for it, or null if the record is missing, unreadable or written for other pair
    /// paths.
    /// </summary>
    readonly Dictionary<string, HashSet<Sent>> _old;
    /// <summary>
    /// True when the pair is marked "synced" but has no "sent" record; only then can the record
    /// tree alone prove a far file is ours.
    /// </summary>
    readonly bool _synced;
    readonly List<SyncedFile> _files = [];
    /// <summary>
    /// Far files found equal in content to the local file, filled in parallel by Look so SaveSame
    /// can keep them even if the look is cut short.
    /// </summary>
    readonly ConcurrentDictionary<string, Sent> _same = new(StringComparer.Ordinal);
    Dictionary<string, Sent> _there = new(StringComparer.Ordinal);
    Dictionary<string, List<Sent>> _mine = new(StringComparer.Ordinal);
    IReadOnlySet<string> _moved = new HashSet<string>();
    /// <summary>
    /// Set only after a complete look; Done does nothing until then.
    /// </summary>
    bool _looked;

    public const string SentFile = "sent";
    public const string MineFile = "mine";

    public MoveKeeper(PairFiles files, Pair p, string src, string dst, IgnoreSet ignores, IReadOnlyList<string> only, Delta blocks, KeepBoth both)
    {
        _pairFiles = files;
        _pair = p;
        _local = src;
        _nas = dst;
        _ignores = ignores;
        _only = only;
        _blocks = blocks;
        _both = both;
        _src = PathX.Extended(_local);
        _dst = PathX.Extended(_nas);
        _old = Read(_pairFiles, _pair);
        // Read runs once here, so later Save and Write calls merge against this snapshot rather
        // than re-reading the file.
        _synced = _pairFiles.Has(_pair.Id, "synced") && !_pairFiles.Has(_pair.Id, SentFile);
        Stat = FileOps.Lstat;
    }

    /// <summary>
    /// Path of the written "mine" file; null until Keep succeeds, which makes MayReplace allow
    /// every replacement.
    /// </summary>
    public string Mine { get; private set; }

    public List<string> Later { get; } = [];

    /// <summary>
    /// Defaults to FileOps.Lstat; init lets a caller swap the stat used for far-side lookups in
    /// Ask.
    /// </summary>
    internal Func<string, FileOps.Entry> Stat { get; init; }

    internal TimeSpan? Respond { get; init; }

    /// <summary>
    /// Record tree consulted by InRecord; its Value is only read when an old entry or the synced
    /// fallback needs it.
    /// </summary>
    public Lazy<ANode> Record { get; init; }

    /// <summary>
    /// Files whose far copy could not be judged, plus those `_both` still reports busy; each must
    /// be noted before the run may go on.
    /// </summary>
    public IReadOnlyList<string> Left => [.. Later, .. _both.Busy];

    public bool MayReplace(string rel, FileOps.Entry there)
    {
        // A far file is replaceable if its exact size and stamp were listed as mine; otherwise
        // only `_blocks` can still claim it, and with no `_blocks` the answer is false.
        if (Mine != null && (!_mine.TryGetValue(rel, out var sent) || !sent.Any(s => s.Matches(there))))
            return _blocks?.IsOurs(_pair.Id, rel, there) ?? false;
        return true;
    }

    /// <summary>
    /// Header line of the "sent" file; a record whose first line differs belongs to other pair
    /// paths and is ignored.
    /// </summary>
    static string Head(Pair p) => p.Local + "\t" + p.Nas + "\n";

    /// <summary>
    /// Rewrites only the header of an existing record for the new paths and keeps its entries; read
    /// or write errors leave the old file as it was.
    /// </summary>
    public static void Renamed(PairFiles files, Pair p, string local, string nas)
    {
        try
        {
            if (files != null)
            {
                string text = SharedFile.ReadIfThere(files.FileFor(p.Id, SentFile));
                if (text != null && text.StartsWith(Head(p), StringComparison.Ordinal))
                    files.Put(p.Id, SentFile, (local + "\t" + nas + "\n" + text.Substring(Head(p).Length)).TrimEnd('\n'));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Each line after the header is "[~]size&lt;TAB&gt;mtime&lt;TAB&gt;rel", and a leading "~"
    /// marks a planned entry, for example "~100\t500\ta/b.txt" gives Sent(100, 500, true) under
    /// "a/b.txt".
    /// </summary>
    internal static Dictionary<string, HashSet<Sent>> Read(PairFiles files, Pair p)
    {
        string text;
        try
        {
            text = SharedFile.ReadIfThere(files.FileFor(p.Id, SentFile));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        string head = Head(p);
        if (text?.StartsWith(head, StringComparison.Ordinal) != true)
            return null;
        var all = new Dictionary<string, HashSet<Sent>>(StringComparer.Ordinal);
        foreach (string line in text.Substring(head.Length).Split('\n'))
        {
            // Splitting into at most three parts keeps any tab inside the relative path; lines
            // with fewer fields or bad numbers are skipped.
            string[] parts = line.Split('\t', 3);
            if (parts.Length != 3)
                continue;
            string size = parts[0], time = parts[1], rel = parts[2];
            if (rel.Length > 0
                && long.TryParse(size.AsSpan().TrimStart('~'), NumberStyles.None, CultureInfo.InvariantCulture, out long bytes)
                && long.TryParse(time, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long mtime))
            {
                if (!all.TryGetValue(rel, out var set))
                    all[rel] = set = [];
                set.Add(new Sent(bytes, mtime, size.StartsWith('~')));
            }
        }
        return all;
    }

    /// <summary>
    /// Returns null when done or stopped, or else the path that blocked the look, and
    /// `_both.Unnote()` runs whatever the outcome.
    /// </summary>
    public string Keep(Func<bool> stop)
    {
        try
        {
            return KeepTheirs(stop);
        }
        finally
        {
            _both.Unnote();
        }
    }

    string KeepTheirs(Func<bool> stop)
    {
        // A partial run with no usable record has nothing to keep, so it returns null and leaves
        // Mine null.
        if (_only != null && _old == null)
            return null;
        SyncedWalk walked = ListFiles(stop);
        if (walked == null)
            return null;
        // Returns the local root as the blocking path when the walk reports no PC side.
        if (walked.NoPc)
            return _local;
        // Look runs under Folders.Watched; an empty result means it did not finish, so only the
        // same-content matches found so far are saved.
        Box<Found>? looked = Folders.Watched<Box<Found>>(w => new Box<Found>(Look(w)), stop, _nas, Respond, null);
        if (!looked.HasValue)
        {
            SaveSame();
            return stop() ? null : _nas;
        }
        Found found = looked.Value.Value;
        if (found.Unread != null)
            return found.Unread;
        _there = found.There;
        _mine = found.Mine;
        _moved = found.Moved;
        _looked = true;
        foreach (var (rel, path) in found.Theirs)
        {
            if (stop())
                return null;
            _both.PutAside(rel, path);
        }
        // Files `_both` saw twice are also allowed to be replaced at their given stamp.
        foreach (var (rel, entry) in _both.Twice)
            found.Replaceable(rel, entry);
        Later.AddRange(found.Later);
        // Stops at the first file that cannot be noted and returns its far path with backslash
        // separators.
        foreach (string rel in Left)
        {
            if (!_both.Note(rel))
                return Path.Combine(_nas, rel.Replace('/', '\\'));
        }
        // Saving with no copied set writes "~" planned entries for files about to be sent, so a
        // later look can still tell them apart.
        Save(null);
        var text = new StringBuilder();
        // The "mine" file has no header or "~" marks, only "size<TAB>mtime<TAB>rel" for each
        // replaceable stamp, sorted by path.
        foreach (var (rel, sent) in _mine.OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            foreach (Sent s in sent)
                text.Append(CultureInfo.InvariantCulture, $"{s.Size}\t{s.MTime}\t{rel}\n");
        }
        try
        {
            _pairFiles.Put(_pair.Id, MineFile, text.ToString());
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return _pairFiles.FileFor(_pair.Id, MineFile);
        }
        Mine = _pairFiles.FileFor(_pair.Id, MineFile);
        return null;
    }

    /// <summary>
    /// Confirms the record after a run; `copied` holds the keys that were copied, and an empty key
    /// means the whole tree was.
    /// </summary>
    public void Done(IEnumerable<string> copied, ANode record)
    {
        if (!_looked)
            return;
        List<string> list = copied.ToList();
        HashSet<string> keys = PathSync.Keys(list);
        var sent = new Dictionary<string, Sent?>(StringComparer.Ordinal);
        foreach (SyncedFile file in _files)
        {
            ANode node = Recorded(record, file.Key);
            ANode recorded = node != null && node.Kind == Kind.File ? node : null;
            // A file outside the copied keys is kept only if the record node matches its local
            // size and first time within one second; a missing node fails the size test first, so
            // Times is never read on null.
            if (!list.Contains("") && !PathSync.Under(file.Rel, keys))
            {
                if (recorded?.Size != file.Size || Math.Abs(recorded.Times[0] - file.MTime) > 1)
                    continue;
            }
            // The stored stamp is the record's size and second time; a null value makes Save fall
            // back to the local size and mtime.
            sent[file.Rel] = recorded != null ? new Sent(recorded.Size, recorded.Times[1], false) : null;
        }
        Save(sent);
    }

    /// <summary>
    /// Walks the record tree one "/"-separated name at a time; any missing level yields null.
    /// </summary>
    internal static ANode Recorded(ANode record, string key)
    {
        foreach (string name in key.Split('/'))
            record = record?.Kids?.GetValueOrDefault(name);
        return record;
    }

    /// <summary>
    /// Rebuilds the whole record: old entries for paths not walked this time are carried over,
    /// unless a full run finds the local file gone, and walked paths are recomputed.
    /// </summary>
    void Save(Dictionary<string, Sent?> copied)
    {
        HashSet<string> left = Left.ToHashSet(StringComparer.Ordinal);
        var all = new Dictionary<string, HashSet<Sent>>(StringComparer.Ordinal);
        HashSet<string> listed = _files.Select(f => f.Rel).ToHashSet(StringComparer.Ordinal);
        foreach (var (rel, sent) in _old ?? new Dictionary<string, HashSet<Sent>>())
        {
            if (!listed.Contains(rel) && (_only != null || !Gone(rel)))
                all[rel] = [.. sent];
        }
        foreach (SyncedFile file in _files)
        {
            all.Remove(file.Rel);
            // A walked file no longer present as a local file loses its entry entirely.
            FileOps.Entry here = FileOps.Lstat(PathX.Join(_src, file.Rel));
            if (!here.Exists || here.Kind != Kind.File)
                continue;
            var kept = new HashSet<Sent>();
            bool seen = _there.TryGetValue(file.Rel, out Sent there);
            if (seen)
                kept.Add(there);
            // Order matters: a confirmed copy wins; Done without this file, a pending file or a
            // moved path keeps the old entries; otherwise a new "~" planned stamp is added when
            // the far file is missing or differs, e.g. local 100/500 against far 90/400 gives
            // "~100\t500".
            if (copied != null && copied.TryGetValue(file.Rel, out Sent? done))
                kept.Add(done ?? new Sent(file.Size, file.MTime, false));
            else if (copied != null || left.Contains(file.Rel) || FillSpill.IsMoved(file.Rel, _moved))
                kept.UnionWith(_old?.GetValueOrDefault(file.Rel) ?? new HashSet<Sent>());
            else if (!seen || there.Size != file.Size || there.MTime != file.MTime)
                kept.Add(new Sent(file.Size, file.MTime, true));
            if (kept.Count > 0)
                all[file.Rel] = kept;
        }
        Write(all);
    }

    void SaveSame()
    {
        // With no record and the synced fallback in use, the content matches would only turn that
        // fallback off, so nothing is written.
        if (_same.IsEmpty || _old == null && _synced)
            return;
        var all = (_old ?? new Dictionary<string, HashSet<Sent>>())
            .ToDictionary(x => x.Key, x => x.Value.ToHashSet(), StringComparer.Ordinal);
        foreach (var (rel, sent) in _same)
        {
            if (!all.TryGetValue(rel, out var set))
                all[rel] = set = [];
            set.Add(sent);
        }
        Write(all);
    }

    void Write(Dictionary<string, HashSet<Sent>> all)
    {
        var text = new StringBuilder(Head(_pair));
        foreach (var (rel, sent) in all.OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            // Sorting paths and stamps makes the same data always produce the same file text.
            foreach (Sent s in sent.OrderBy(s => s.Size).ThenBy(s => s.MTime).ThenBy(s => s.Planned))
                text.Append(CultureInfo.InvariantCulture, $"{(s.Planned ? "~" : "")}{s.Size}\t{s.MTime}\t{rel}\n");
        }
        _pairFiles.Write(_pair.Id, SentFile, text.ToString().TrimEnd('\n'));
    }

    bool Gone(string rel)
    {
        FileOps.Entry entry = FileOps.Lstat(PathX.Join(_src, rel));
        // A path counts as gone only on a not-found error while the local root still exists, so an
        // unreachable root never wipes entries.
        return !entry.Exists && FileOps.IsNotFound(entry.Error) && Directory.Exists(_src);
    }

    /// <summary>
    /// Lists local files through SyncedFiles.Walk, collecting them into `_files`; returns null if
    /// the walk failed or stop() turned true.
    /// </summary>
    SyncedWalk ListFiles(Func<bool> stop)
    {
        HashSet<string> keys = _only == null ? null : PathSync.Keys(_only);
        using var ended = CancellationTokenSource.CreateLinkedTokenSource(_both.Ct);

        // Keeps a key that lies under a requested key or is an ancestor of one; with only "a/b",
        // "a" is kept and "c" is skipped.
        bool Skip(string key) =>
            keys != null && !PathSync.Under(key, keys) && !keys.Any(k => k.StartsWith(key + "/", StringComparison.Ordinal));

        SyncedWalk walked = SyncedFiles.Walk(
            _local, _nas, _ignores,
            (_, _, key) =>
            {
                // Cancels the linked token so the walk ends early; Cancel may race with disposal
                // once the walk has returned.
                if (stop())
                {
                    try
                    {
                        ended.Cancel();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }
                return Skip(key);
            },
            list =>
            {
                foreach (SyncedFile file in list)
                    _files.Add(file);
            },
            16, null, null, ended.Token, 0);
        return walked == null || stop() ? null : walked;
    }

    /// <summary>
    /// Folders are ordered by depth, so a parent is asked before its children and folders under one
    /// found missing are dropped from later batches of 64.
    /// </summary>
    Found Look(Folders.Walk walk)
    {
        var found = new Found { Moved = FillSpill.MovedKeys(_pairFiles, _pair.Id) };
        var folders = _files
            .Where(f => !FillSpill.IsMoved(f.Rel, found.Moved))
            .GroupBy(f => PathSync.Parent(f.Rel), StringComparer.Ordinal)
            .OrderBy(g => g.Key.Length == 0 ? 0 : PathSync.Depth(g.Key))
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => (Folder: g.Key, Files: g.ToList()))
            .ToList();
        var gone = new HashSet<string>(StringComparer.Ordinal);
        var unsure = new List<(SyncedFile File, string Path, FileOps.Entry Entry)>();
        for (int start = 0; start < folders.Count; start += 64)
        {
            walk.Step();
            var some = folders.Skip(start).Take(64)
                .Where(f => f.Folder.Length == 0 || !PathSync.Under(f.Folder, gone))
                .ToList();
            var answers = new Answer[some.Count];
            // Up to 16 folders are asked at once; a cancelled walk.Entry stops the loop.
            Parallel.For(0, some.Count, new ParallelOptions { MaxDegreeOfParallelism = 16 }, (i, loop) =>
            {
                answers[i] = Ask(some[i].Folder, some[i].Files, walk);
                try
                {
                    walk.Entry();
                }
                catch (OperationCanceledException)
                {
                    loop.Stop();
                }
            });
            walk.Step();
            // Answers are read in folder order, so the first unreadable path wins and ends the
            // look.
            for (int n = 0; n < some.Count; n++)
            {
                string unread = answers[n].Unread;
                if (unread != null)
                {
                    found.Unread = unread;
                    return found;
                }
                if (answers[n].Gone)
                    gone.Add(PathSync.Key(some[n].Folder));
                foreach (var there in answers[n].There)
                {
                    if (WePutIt(there.File, there.Entry))
                    {
                        found.There[there.File.Rel] = new Sent(there.Entry.Size, there.Entry.Stamp.Sec, false);
                        found.Replaceable(there.File.Rel, there.Entry);
                    }
                    else
                    {
                        unsure.Add(there);
                    }
                }
            }
        }
        // Far files not proven ours are compared with the local file; equal content is recorded as
        // ours, different content is put aside, and an unclear result waits in Later.
        foreach (var (file, path, entry) in unsure)
        {
            walk.Step();
            string mine = PathX.Join(_src, file.Rel);
            FileOps.Entry here = FileOps.Lstat(mine);
            if (!here.Exists || here.Kind != Kind.File)
                continue;
            switch (_both.Compare(mine, here, path, entry, walk.Step))
            {
                case Alike.Same:
                    found.There[file.Rel] = _same[file.Rel] = new Sent(entry.Size, entry.Stamp.Sec, false);
                    found.Replaceable(file.Rel, entry);
                    break;
                case Alike.Other:
                    found.Theirs.Add((file.Rel, path));
                    break;
                default:
                    found.Later.Add(file.Rel);
                    break;
            }
        }
        return found;
    }

    bool WePutIt(SyncedFile f, FileOps.Entry d)
    {
        HashSet<Sent> sent = null;
        // A planned entry that matches the far file and also looks like the local file counts only
        // if the record tree confirms it.
        if ((_old?.TryGetValue(f.Rel, out sent) ?? false)
            && sent.Any(s => s.Matches(d) && (!s.Planned || !KeepBoth.LooksLike(d, f.Size, f.MTime) || InRecord(f, d))))
            return true;
        if (_old == null && _synced && InRecord(f, d))
            return true;
        // As a last resort `_blocks` decides, and with no `_blocks` the file is not ours.
        return _blocks?.IsOurs(_pair.Id, f.Rel, d) ?? false;
    }

    /// <summary>
    /// True when the record node for this file is a file whose size and second time look like the
    /// far entry.
    /// </summary>
    bool InRecord(SyncedFile f, FileOps.Entry d)
    {
        ANode node = Recorded(Record?.Value, f.Key);
        return node != null && node.Kind == Kind.File && KeepBoth.LooksLike(d, node.Size, node.Times[1]);
    }

    static bool NotThere(int error) => FileOps.IsNotFound(error) || error is 123 or 161 or 206;

    /// <summary>
    /// Returns the far files that match the given local files in one folder, or marks the folder
    /// gone, or names a path that could not be read; access-denied errors are ignored.
    /// </summary>
    Answer Ask(string folder, List<SyncedFile> list, Folders.Walk walk)
    {
        var answer = new Answer();
        string dir = folder.Length == 0 ? _dst : KeepBoth.Spelled(_dst, folder, null);
        if (folder.Length > 0)
        {
            FileOps.Entry self = Stat(dir);
            if (!self.Exists)
            {
                if (NotThere(self.Error))
                    answer.Gone = true;
                else if (!FileOps.IsDenied(self.Error))
                    answer.Unread = PathX.Display(dir);
                return answer;
            }
            if (self.Kind != Kind.Folder)
            {
                answer.Gone = true;
                return answer;
            }
        }
        // Small sets of ASCII-named files are stat'ed by name directly, which skips reading the
        // whole folder listing.
        if (list.Count <= 4 && list.All(f => PathX.FileName(f.Rel.Replace('/', '\\')).All(char.IsAscii)))
        {
            foreach (SyncedFile file in list)
            {
                string path = PathX.Join(dir, file.Rel.Substring(file.Rel.LastIndexOf('/') + 1));
                FileOps.Entry entry = Stat(path);
                if (entry.Exists)
                {
                    if (entry.Kind == Kind.File)
                        answer.There.Add((file, path, entry));
                }
                else if (!NotThere(entry.Error) && !FileOps.IsDenied(entry.Error))
                {
                    answer.Unread = PathX.Display(path);
                    return answer;
                }
            }
            return answer;
        }
        List<FolderEntry> entries = FolderEntries.Read(dir, out int error);
        if (entries == null)
        {
            if (!FileOps.IsDenied(error))
                answer.Unread = PathX.Display(dir);
            return answer;
        }
        // Names are folded, so one local file can match several far entries, and each becomes its
        // own candidate.
        var byName = entries.Where(x => x.Kind == Kind.File).ToLookup(x => Names.Fold(x.Name), StringComparer.Ordinal);
        var again = new List<(SyncedFile File, string Path)>();
        foreach (SyncedFile file in list)
        {
            foreach (FolderEntry listed in byName[Names.Fold(file.Rel.Substring(file.Rel.LastIndexOf('/') + 1))])
            {
                string path = PathX.Join(dir, listed.Name);
                var seen = new FileOps.Entry(true, 0, Kind.File, listed.Size, listed.Stamp, (uint)listed.Marks);
                // Listing data is trusted only when it already proves the file ours; otherwise the
                // path is stat'ed again below for full details.
                if (WePutIt(file, seen))
                    answer.There.Add((file, path, seen));
                else
                    again.Add((file, path));
            }
        }
        var stats = new FileOps.Entry[again.Count];
        Parallel.For(0, again.Count, new ParallelOptions { MaxDegreeOfParallelism = 16 }, (i, loop) =>
        {
            stats[i] = Stat(again[i].Path);
            try
            {
                walk.Entry();
            }
            catch (OperationCanceledException)
            {
                loop.Stop();
            }
        });
        for (int n = 0; n < again.Count; n++)
        {
            FileOps.Entry stat = stats[n];
            if (stat.Exists)
            {
                if (stat.Kind == Kind.File)
                    answer.There.Add((again[n].File, again[n].Path, stat));
            }
            else if (!NotThere(stat.Error) && !FileOps.IsDenied(stat.Error))
            {
                answer.Unread = PathX.Display(again[n].Path);
                return answer;
            }
        }
        return answer;
    }

    /// <summary>
    /// Result of a look: replaceable stamps per path, far files proven ours, files to set aside,
    /// pending files, moved keys, or the first unreadable path.
    /// </summary>
    sealed class Found
    {
        public void Replaceable(string rel, FileOps.Entry e)
        {
            if (!Mine.TryGetValue(rel, out var list))
                Mine[rel] = list = [];
            list.Add(new Sent(e.Size, e.Stamp.Sec, false));
        }

        public string Unread { get; set; }
        public List<(string Rel, string Path)> Theirs { get; } = [];
        public List<string> Later { get; } = [];
        public Dictionary<string, Sent> There { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, List<Sent>> Mine { get; } = new(StringComparer.Ordinal);
        public HashSet<string> Moved { get; set; } = [];
    }

    /// <summary>
    /// Wraps Found in a struct so Folders.Watched can return it as a nullable value, with HasValue
    /// telling whether the look finished.
    /// </summary>
    readonly record struct Box<T>(T Value);

    /// <summary>
    /// One folder's answer: the folder is missing, or a path could not be read, or the far files
    /// that matched.
    /// </summary>
    sealed class Answer
    {
        public bool Gone { get; set; }
        public string Unread { get; set; }
        public List<(SyncedFile File, string Path, FileOps.Entry Entry)> There { get; } = [];
    }
}
