/*
 * Walks one or both sides: it builds a root Folder per side, then lets SharedWalk.Run call the lambda
 * for each folder on up to `threads` threads. The lambda reads the folder, filters its entries,
 * passes its files to `found` and returns its subfolders. `gate` guards `over`, `noRoot`, `unread`
 * and every call to `found`, so `found` never runs twice at once. Once Run returns, `over` is set,
 * so callbacks that are still running report nothing after the result is built.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using NasSync.Core.Storage;
using NasSync.Engine;

namespace NasSync.Core.Sync;

/// <summary>
/// Walks the two synced folders (or one of them) in parallel and hands each folder's
/// files to the caller as soon as that folder is read. Temporary, ignored, missing,
/// unresolvable and clashing names are skipped. Roots that cannot be read, and internal
/// folders left unread, are reported in the result; a cancelled walk returns <c>null</c>.
/// </summary>
internal static class SyncedFiles
{
    /// <summary>
    /// Key is the folded relative key, empty only for a root, which is how Miss tells a root from
    /// an internal folder.
    /// </summary>
    readonly record struct Folder(int Side, string Path, string Rel, string Key);

    /// <remarks><paramref name="only"/> — walk only that side.</remarks>
    public static SyncedWalk Walk(string pc, string other, IgnoreSet ignores,
        Func<int, FolderEntry, string, bool> leave, Action<IReadOnlyList<SyncedFile>> found,
        int threads = 16, TimeSpan? stuckAfter = null, Action? tick = null,
        CancellationToken ct = default, int? only = null)
    {
        object gate = new();
        bool over = false;
        bool[] noRoot = new bool[2];
        var unread = new List<(int Side, string Key)>();
        List<Folder> roots = [];
        for (int s = 0; s < 2; s++)
        {
            if (only is int vantage && vantage != s) continue;
            // If one side's path cannot be extended, the walk stops before reading anything; a bad
            // PC path, for example, returns SyncedWalk(true, false, []).
            try { roots.Add(new Folder(s, PathX.Extended(s == 0 ? pc : other), "", "")); }
            catch (Exception e) when (e is ArgumentException or System.IO.IOException or NotSupportedException)
            { return new SyncedWalk(s == 0, s == 1, []); }
        }
        // A root that is not read marks its side; an internal folder is listed as unread.
        void Miss(Folder f)
        {
            if (f.Key.Length == 0) noRoot[f.Side] = true;
            else unread.Add((f.Side, f.Key));
        }
        var stuck = SharedWalk.Run(roots, threads, f =>
        {
            var (s, path, rel, key) = f;
            var list = FolderEntries.Read(path, out int err);
            if (list == null)
            {
                // An internal folder that is gone by now is not reported.
                lock (gate) if (!over)
                    { if (key.Length == 0 || !FolderEntries.IsNotFound(err)) Miss(f); }
                // No subfolders are returned, so nothing below this folder is walked.
                return [];
            }
            var all = new List<(FolderEntry e, string key, string rel)>();
            var keys = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var e in list)
            {
                // On cancellation the folder's files are dropped and its subfolders are not
                // returned.
                if (ct.IsCancellationRequested) return [];
                var fold = Names.Fold(e.Name);
                var k = PathX.JoinKey(key, fold);
                if (FileOps.IsTempName(e.Name) || ignores?.Matches(fold, k) == true) continue;
                if (e.Kind == Kind.Missing)
                    continue;
                // Temp, ignored and missing entries are not counted, so they never cause a clash.
                // Two names folding to the same key both reach a count of 2 and are skipped below.
                keys[k] = keys.GetValueOrDefault(k) + 1;
                all.Add((e, k, rel.Length == 0 ? e.Name : rel + "/" + e.Name));
            }
            var folders = new List<Folder>();
            var files = new List<SyncedFile>();
            foreach (var (e, k, name) in all)
            {
                if (keys[k] > 1 || e.Kind == Kind.Unresolvable) continue;
                // When the caller leaves a folder out, nothing below it is walked either.
                if (leave?.Invoke(s, e, k) == true) continue;
                if (e.Kind == Kind.Folder) folders.Add(new(s, PathX.Join(path, e.Name), name, k));
                else files.Add(new(s, name, k, e.Size, e.Marks, e.Stamp.Sec));
            }
            lock (gate)
                if (over) return [];
                else found(files);
            // These folders go back to SharedWalk.Run as this folder's children.
            return folders;
        }, ct, tick, null, stuckAfter ?? TimeSpan.FromSeconds(60), "NAS Sync count");
        // Folders the walk did not get to are reported like unreadable ones.
        lock (gate) { over = true; foreach (var f in stuck) Miss(f); return ct.IsCancellationRequested ? default : new(noRoot[0], noRoot[1], [.. unread]); }
    }
}
