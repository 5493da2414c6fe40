/*
 * Answers questions about folders that may sit on a slow or stalled network drive: whether one
 * exists, whether it holds files, whether it holds files another lacks, and whether most of one
 * tree is missing from another. Each public check runs its walk on a background thread through
 * Watched, which gives up only when the walk stops making progress, not after a fixed time. The
 * walkers share one Walk, calling Step per folder and Entry per entry so Watched sees progress and
 * can make them quit through Leave. Entries is the one lister all walks use, so they skip the same
 * names. A null result means no answer: stopped, stalled or failed to read.
 */
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Threading;
using NasSync.Engine;
using static NasSync.Engine.PathX;

namespace NasSync.Core.Sync;

public static class Folders
{
    /// <summary>
    /// Once a walk has been quiet past the limit, Watched keeps waiting only while the drive still
    /// answers, and at most this many times the limit: 20 seconds gives 300.
    /// </summary>
    const int SlowMost = 15;

    /// <summary>
    /// Caps how many unreadable folders HasFiles records; past 50 the exception still rises,
    /// unrecorded.
    /// </summary>
    private const int MaxClosed = 50;

    /// <summary>A point below which a folder can't be said not to respond.</summary>
    public static TimeSpan RespondLimit { get; set; } = TimeSpan.FromSeconds(20);

    /// <summary>
    /// One level per listing; IgnoreInaccessible is false so an unreadable folder throws instead of
    /// looking empty, and hidden or system entries are not skipped.
    /// </summary>
    private static readonly EnumerationOptions OneFolder = new()
    {
        RecurseSubdirectories = false,
        IgnoreInaccessible = false,
        AttributesToSkip = FileAttributes.None, ReturnSpecialDirectories = false
    };

    public static bool Responds(string path, Func<bool>? stop = null)
    {
        // A blank path, a stall or a stop all give false, so false does not prove the folder is
        // missing.
        return !string.IsNullOrWhiteSpace(path) &&
               Watched(_ => Directory.Exists(Extended(path)), stop, path) == true;
    }

    public static bool Answers(string path, Func<bool>? stop = null)
    {
        // The probe targets a fresh random name at the volume root, so it can't hit a real file;
        // it only needs the drive to reply.
        var root = Path.GetPathRoot(Extended(path));
        if (root is not { Length: > 0 }) return false;
        var name = Path.Join(root, ".nassync-" + Guid.NewGuid().ToString("N"));
        return Within(TimeSpan.FromSeconds(30), () => Answered(name), stop) == true;
    }

    private static bool Answered(string name)
    {
        try
        {
            File.GetAttributes(name);
            return true;
        }
        catch (Exception exc)
        {
            // Not found or access denied are replies from the drive and count as answering; any
            // other error counts as no answer.
            return exc is FileNotFoundException or UnauthorizedAccessException;
        }
    }

    /// <summary>
    ///     Whether a folder holds anything at all, apart from what it's already known not to copy. It stops at the first file it
    ///     finds, so it's quick
    ///     on any folder with files, even a huge one; a folder with none at all still has to be looked through completely.
    /// </summary>
    public static bool? HasFiles(string path, IgnoreSet? ignores, IReadOnlySet<string>? moved = null,
        Func<bool>? stop = null, List<string>? denied = null)
    {
        // Returns null when it could not decide; if unreadable folders caused that, their paths
        // relative to the root, with '/' separators, are added to denied.
        var root = Extended(path);
        string[]? found = null;
        var yes = Watched(w =>
        {
            // Find adds each folder it could not list as the exception rises; the list is
            // published with Volatile.Write because this thread may still be running when Watched
            // returns.
            var closed = new List<string>();
            try
            {
                return Find(root, "", ignores, moved, w, closed);
            }
            catch (UnauthorizedAccessException)
            {
                // If the root itself could not be listed nothing is recorded. Example: root X and
                // closed X\A\B gives "A/B".
                if (!closed.Contains(root))
                    Volatile.Write(ref found,
                        closed.Select(d => d[root.Length..].TrimStart('\\').Replace('\\', '/')).ToArray());
                throw;
            }
        }, stop, path);
        // Recorded only when no answer came; after a stall found may still be null, so nothing is
        // added.
        if (yes is null)
        {
            var broke = Volatile.Read(ref found);
            if (broke is not null) denied?.AddRange(broke);
        }

        return yes;
    }

    public static bool? HoldsMore(string path, string other, IgnoreSet? ignores, Func<bool>? stop = null,
        IReadOnlySet<string>? moved = null)
    {
        // True when path has a file not at the same relative place in other, or a folder other
        // lacks, or has as a file, that holds any file.
        return Watched(w => More(Extended(path), Extended(other), "", ignores, moved, w), stop, path);
    }

    /// <summary>
    /// First collects every file in few, then walks many; true when many holds more than twice as
    /// many files, or more than half of many's files are absent from few. Example: 10 here, 15
    /// there with 8 missing gives 16 &gt; 15, so true.
    /// </summary>
    public static bool? MostMissing(string few, string many, IgnoreSet? ignores, Func<bool>? stop = null, IReadOnlySet<string>? moved = null)
    {
        var here = new HashSet<string>(StringComparer.Ordinal);
        if (Watched(w => EachFile(few, ignores, w, rel => here.Add(rel) || true), stop, few) is null)
            return null;
        return Watched(w =>
        {
            var there = new HashSet<string>(StringComparer.Ordinal);
            var missing = 0;
            EachFile(many, ignores, w, rel =>
            {
                missing += there.Add(rel) && !here.Contains(rel) ? 1 : 0;
                // Returning false ends the walk as soon as the count passes twice few's, since the
                // result is then settled.
                return there.Count <= 2 * here.Count;
            }, moved);
            return there.Count > 2 * here.Count || 2 * missing > there.Count;
        }, stop, many);
    }

    /// <summary>
    /// Runs work on a background thread with a 16 MiB stack, as Find and More recurse once per
    /// folder level, and watches walk.Steps every 250 ms. Any change resets the quiet clock, so a
    /// slow walk that keeps moving never times out. Quiet past the limit ends it, unless on is
    /// given and the drive still answers, which buys time up to SlowMost times the limit.
    /// </summary>
    internal static T? Watched<T>(Func<Walk, T> work, Func<bool>? stop, string? on = null, TimeSpan? limit = null,
        Func<string, bool>? answers = null) where T : struct
    {
        T? answer = null;
        var ms = (limit ?? RespondLimit).TotalMilliseconds;
        var walk = new Walk(stop);
        var done = new ManualResetEventSlim();
        new Thread(() =>
        {
            try
            {
                // Expected read failures and cancellation leave answer null, so the caller sees no
                // answer.
                answer = work(walk);
            }
            catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or SecurityException
                                            or OperationCanceledException)
            {
            }
            finally
            {
                done.Set();
            }
        }, 0x1000000) { IsBackground = true, Name = "NAS Sync folder look" }.Start();
        var was = -1L;
        var seen = Awake.Milliseconds;
        long? shown = null;
        while (!done.Wait(250))
        {
            if (stop is not null && stop())
            {
                walk.Leave();
                return null;
            }

            var now = walk.Steps;
            if (now != was)
            {
                was = now;
                seen = Awake.Milliseconds;
                continue;
            }

            var quiet = Awake.Milliseconds - seen;
            if (quiet <= ms) continue;
            if (on is not null && quiet <= ms * SlowMost)
            {
                // Between probes the drive is not asked again for the smaller of the limit and 15
                // seconds.
                if (shown is { } at && Awake.Milliseconds - at < Math.Min(ms, 15000)) continue;
                if (answers is null ? Answers(on, stop) : answers(on))
                {
                    shown = Awake.Milliseconds;
                    continue;
                }

                // The probe failed but the work finished meanwhile, so its answer is still
                // returned.
                if (done.IsSet) break;
            }

            // Leave makes the worker's next Entry or Step throw OperationCanceledException, so the
            // abandoned thread ends soon after.
            walk.Leave();
            return null;
        }

        return answer;
    }

    internal static IReadOnlySet<string> LinksIn(string dir)
    {
        // A null from FileOps.LinksIn becomes IOException if the folder exists,
        // DirectoryNotFoundException if not, so callers' catch filters treat it like any other
        // failed read.
        var links = FileOps.LinksIn(dir);
        if (links is null)
            throw Directory.Exists(dir)
                ? new IOException(Display(dir) + " can't be read")
                : new DirectoryNotFoundException(Display(dir));
        return links;
    }

    /// <summary>
    /// Lazy: each entry counts as progress, then temp names, reparse points that LinksIn lists,
    /// ignored names and moved paths are skipped. LinksIn runs at most once per folder, and only
    /// when a reparse point turns up. Names are folded with Names.Fold and relative paths joined
    /// with '/'.
    /// </summary>
    private static IEnumerable<(string Name, string Rel, string Path, bool Dir)> Entries(
        string dir, string rel, IgnoreSet? ignores, IReadOnlySet<string>? moved, Walk walk)
    {
        IReadOnlySet<string>? links = null;
        foreach (var entry in new DirectoryInfo(dir).EnumerateFileSystemInfos("*", OneFolder))
        {
            walk.Entry();
            var fname = entry.Name;
            if (FileOps.IsTempName(fname)) continue;
            if ((entry.Attributes & FileAttributes.ReparsePoint) != 0 &&
                (links ??= LinksIn(dir)).Contains(fname)) continue;
            var nm = Names.Fold(fname);
            var child = rel.Length == 0 ? nm : rel + "/" + nm;
            if (ignores is not null && ignores.Matches(nm, child)) continue;
            if (moved?.Contains(child) == true) continue;
            yield return (nm, child, entry.FullName, (entry.Attributes & FileAttributes.Directory) != 0);
        }
    }

    internal static bool Gone(string dir)
    {
        // True only when the path is missing but its parent still exists, so a folder deleted
        // during the walk is told apart from the whole tree going away.
        return !Path.Exists(dir) && Path.GetDirectoryName(dir) is { Length: > 0 } above && Directory.Exists(above);
    }

    /// <summary>
    ///     Whether a tree holds a file that isn't a temporary one. A folder that can't be read throws rather than
    ///     counting as one without files.
    /// </summary>
    internal static bool Find(string dir, string rel, IgnoreSet? ignores, IReadOnlySet<string>? moved, Walk walk,
        List<string>? closed = null)
    {
        // Files in this folder are checked before any subfolder is entered, so the first file ends
        // the search quickly.
        walk.Step();
        var folders = new List<(string Path, string Rel)>();
        try
        {
            foreach (var (_, name, path, trap) in Entries(dir, rel, ignores, moved, walk))
            {
                if (!trap) return true;
                folders.Add((path, name));
            }
        }
        catch (UnauthorizedAccessException)
            when (closed is not null && closed.Count < MaxClosed)
        {
            // Only the folder whose own listing failed is recorded; the rethrow at the end of this
            // method sits outside this try, so parents are not added.
            closed.Add(dir);
            throw;
        }

        UnauthorizedAccessException? blocked = null;
        foreach (var (sub, name) in folders)
            try
            {
                // An unreadable subfolder does not end the search: a file found in a later one
                // still returns true.
                if (Find(sub, name, ignores, moved, walk, closed))
                    return true;
            }
            catch (UnauthorizedAccessException exc)
            {
                blocked ??= exc;
            }
            catch (DirectoryNotFoundException) when (Gone(sub))
            {
            }

        // Denial is reported only when no file turned up anywhere; the first one is wrapped and
        // rethrown.
        if (blocked is not null)
            throw new UnauthorizedAccessException(blocked.Message, blocked);
        return false;
    }

    private static bool More(string dir, string other, string rel, IgnoreSet? ignores, IReadOnlySet<string>? moved,
        Walk walk)
    {
        // other is listed first into a map by folded name; TryAdd keeps the first of two names
        // that fold alike.
        walk.Step();
        var there = new Dictionary<string, (string Path, bool Dir)>(StringComparer.Ordinal);
        foreach (var e in Entries(other, rel, ignores, moved, walk))
            there.TryAdd(e.Name, (e.Path, e.Dir));
        walk.Step();
        var folders = new List<(string Path, string Rel, string? Other)>();
        foreach (var e in Entries(dir, rel, ignores, moved, walk))
        {
            // An entry matches only if other has the same name with the same kind, so a file
            // facing a folder counts as missing.
            var match = there.TryGetValue(e.Name, out var o) && o.Dir == e.Dir;
            if (e.Dir)
                folders.Add((e.Path, e.Rel, match ? o.Path : null));
            else if (!match)
                return true;
        }

        // Matched folders are compared again; unmatched ones count if they hold any file. Any
        // stops at the first true.
        return folders.Any(f => f.Other is null ? Find(f.Path, f.Rel, ignores, moved, walk) : More(f.Path, f.Other, f.Rel, ignores, moved, walk));
    }

    /// <summary>
    ///     Hands each file's relative name to <paramref name="next" /> until it returns false. It only reads names.
    /// </summary>
    private static bool EachFile(string root, IgnoreSet? ignores, Walk walk, Func<string, bool> next,
        IReadOnlySet<string>? moved = null)
    {
        // Uses an explicit stack instead of recursion, so tree depth doesn't grow the call stack.
        var pending = new Stack<(string Path, string Rel)>(new[] { (Extended(root), "") });
        while (pending.TryPop(out var at))
        {
            walk.Step();
            try
            {
                foreach (var (_, rel, path, folder) in Entries(at.Path, at.Rel, ignores, moved, walk))
                    if (folder)
                        pending.Push((path, rel));
                    else if (!next(rel))
                        return false;
            }
            catch (UnauthorizedAccessException)
                when (at.Rel.Length > 0)
            {
            }
            catch (DirectoryNotFoundException) when (at.Rel.Length > 0 && Gone(at.Path))
            {
            }
        }

        return true;
    }

    /// <summary>
    /// Unlike Watched, the limit is a fixed deadline. Without stop it waits once; with stop it
    /// polls every 250 ms. On timeout the thread is left running in the background.
    /// </summary>
    public static T? Within<T>(TimeSpan limit, Func<T> work, Func<bool>? stop = null) where T : struct
    {
        T? answer = null;
        var done = new ManualResetEventSlim();
        new Thread(() =>
        {
            try
            {
                answer = work();
            }
            catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or SecurityException
                                            or ArgumentException)
            {
            }
            finally
            {
                done.Set();
            }
        }) { IsBackground = true, Name = "NAS Sync look" }.Start();
        if (stop is null) return done.Wait(limit) ? answer : null;
        var clock = Stopwatch.StartNew();
        while (!done.Wait(250))
            if (stop() || clock.Elapsed > limit)
                return null;
        return answer;
    }

    /// <summary>
    /// Shared by the worker thread and Watched: the worker adds steps, the watcher reads Steps and
    /// calls Leave.
    /// </summary>
    internal sealed class Walk(Func<bool>? stop)
    {
        private long _steps;
        private volatile bool _left;

        public long Steps => Interlocked.Read(ref _steps);

        public void Leave()
        {
            _left = true;
        }

        public void Step()
        {
            // Step, called once per folder, also asks the stop callback; Entry only checks the
            // leave flag.
            if (stop?.Invoke() is true) throw new OperationCanceledException();
            Entry();
        }

        public void Entry()
        {
            if (_left) throw new OperationCanceledException();
            Interlocked.Increment(ref _steps);
        }
    }
}
