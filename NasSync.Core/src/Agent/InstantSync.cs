/*
 * Watches each wanted pair's local folder and turns file events into due times for instant passes.
 * Events pass through the pair's ignore rules and quiet areas, are recorded as area-relative
 * paths, and then schedule a due time that respects a settle delay, spacing from the last pass's
 * start and a pause after its end. The host is expected to take due pairs, call Started before a
 * pass and Finished after it, and call Update whenever settings change. All shared dictionaries
 * are guarded by one lock, and the wake callback always runs outside it.
 */
using NasSync.Core.Sync;
using NasSync.Engine;

namespace NasSync.Core.Agent;

/// <summary>Syncs a pair the moment something in it changes, instead of at the next timer.</summary>
/// <remarks>
/// Watch the pair's folder while it's due for instant sync, and once a change in
/// it has settled, run it — a short settle for the first, a longer gap when
/// passes keep taking long, and always a pause past the last pass's end.
///
/// The events are a hint, not the truth: a change the pair's rules ignore, one
/// in a quiet area, one the app itself keeps writing, and one heard right after
/// a pass that the pass itself made are dropped as they arrive. The timer still
/// does everything it did, so a lost event costs at most an interval.
/// </remarks>
public sealed class InstantSync : IDisposable
{
    /// <summary>
    /// One pair's file watcher, together with the filters decided when it started; Update rebuilds
    /// it instead of changing it.
    /// </summary>
    private sealed class Watch : IDisposable
    {
        private readonly FileSystemWatcher _watcher;
        private readonly IgnoreSet _ignores;
        private readonly IReadOnlyList<string> _quiet;
        private Watch(string folder, string passes, IgnoreSet ignores, IReadOnlyList<string> quiet,
                      FileSystemWatcher watcher)
        { Folder = folder; Passes = passes; _ignores = ignores; _quiet = quiet; _watcher = watcher; }

        public string Folder { get; }
        /// <summary>Every folder a pass of this pair goes over; when the set changes, the pair's watch does too.</summary>
        public string Passes { get; }

        /// <summary>The folders a pass of this pair hears about, told to the watcher.</summary>
        public static string PassesOver(Pair p, string vault)
        {
            // Folded into one newline-joined string so Update can spot any change in the
            // destination, vault or excludes with a single string comparison.
            string[] all = [p.Nas, vault, .. p.Excludes];
            return string.Join('\n', all);
        }

        /// <summary>Whether the cover ever gave out on this one; its levels can't be trusted then.</summary>
        public bool Broken { get; private set; }

        /// <summary>The pair's watch, or null if the folder can't be watched.</summary>
        public static Watch? Start(InstantSync owner, string id, Pair p, string vault, Machine machine)
        {
            FileSystemWatcher? watcher = null;
            try
            {
                // The vault's pair has no quiet areas and uses the default ignore rules over its
                // excludes, while other pairs take both from WholeFolders.
                var notes = id == "notes";
                // A pair with quiet areas under it hears far more, so its buffer is larger.
                IReadOnlyList<string> quiet = notes ? [] : WholeFolders.QuietAreas(p.Local, machine);
                // The buffer holds 1024 KB when quiet areas exist and 64 KB otherwise.
                watcher = new FileSystemWatcher(p.Local)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    InternalBufferSize = (quiet.Count > 0 ? 1024 : 64) * 1024,
                };
                var ignores = notes ? DefaultIgnores.Set(p.Excludes) : WholeFolders.Skips(p, vault, machine);
                var self = new Watch(p.Local, PassesOver(p, vault), ignores, quiet, watcher);
                // Turns a full path into a folder-relative one; a path that can't be made relative
                // is dropped silently.
                void Note(string full, bool folderMoved = false)
                {
                    string rel;
                    try { rel = Path.GetRelativePath(self.Folder, full); }
                    catch (ArgumentException) { return; }
                    owner.Changed(id, rel, folderMoved);
                }
                // Changes reported on a folder itself are skipped, so only files pass through
                // here.
                watcher.Changed += (_, e) => { if (!Directory.Exists(e.FullPath)) Note(e.FullPath); };
                watcher.Created += (_, e) => Note(e.FullPath);
                watcher.Deleted += (_, e) => Note(e.FullPath);
                // A move of a folder sets folderMoved on both halves, which makes Note fall back
                // to a whole pass.
                watcher.Renamed += (_, e) =>
                {
                    // Both the name taken and the one left behind.
                    bool folderMoved = Directory.Exists(e.FullPath);
                    Note(e.OldFullPath, folderMoved); Note(e.FullPath, folderMoved);
                };
                watcher.Error += (_, e) =>
                {
                    // An overflow means events were lost, so it is reported as a null path; any
                    // other error marks the watch broken, and the next Update replaces it.
                    if (e.GetException() is InternalBufferOverflowException) { owner.Changed(id, null); return; }
                    self.Broken = true;
                };
                watcher.EnableRaisingEvents = true;
                return self;
            }
            catch (Exception e) when (e is ArgumentException or IOException
                || e is UnauthorizedAccessException or PlatformNotSupportedException)
            {
                // Frees a watcher that was built before the failure; the pair then goes unwatched
                // until a later Update tries again.
                watcher?.Dispose();
                return null;
            }
        }

        /// <summary>Whether this path lies in one of the pair's quiet areas.</summary>
        public bool IsQuiet(string rel)
        {
            if (_quiet.Count == 0) return false;
            string key = PathSync.Key(rel);
            // Matches the area itself or anything below it at a '/' boundary: with area a/b, a/b/c
            // matches but a/bc doesn't.
            return _quiet.Any(q => key == q || (key.Length > q.Length && key[q.Length] == '/' && key.StartsWith(q, StringComparison.Ordinal)));
        }

        /// <summary>Whether quiet folders exist here at all.</summary>
        public bool HasQuiet => _quiet.Count > 0;

        /// <summary>Whether the pair's own rules would set this path aside.</summary>
        public bool Ignores(string rel)
        {
            // Walks the path one segment at a time, folding each name and testing it with its
            // prefix so far, so an ignored folder hides everything under it. For x\y\z.txt the
            // checks are (x, x), (y, x/y), then (z.txt, x/y/z.txt).
            if (Junk(rel)) return true;
            var parts = rel.Split(['\\'], StringSplitOptions.RemoveEmptyEntries);
            var prefix = "";
            foreach (var raw in parts)
            {
                var item = Names.Fold(raw);
                prefix = prefix.Length == 0 ? item : prefix + "/" + item;
                if (_ignores.Matches(item, prefix)) return true;
            }
            return false;
        }

        /// <summary>
        /// Events are switched off before disposal, so no new callbacks start during teardown.
        /// </summary>
        public void Dispose() { _watcher.EnableRaisingEvents = false; _watcher.Dispose(); }
    }

    /// <summary>
    /// The clock can be injected and defaults to UTC now; wake is called whenever a pair's due time
    /// changes.
    /// </summary>
    public InstantSync(Action wake, Func<DateTime>? now = null) { _wake = wake; _now = now ?? (() => DateTime.UtcNow); }
    private readonly Action _wake;
    private readonly Func<DateTime> _now;
    private bool _disposed;
    private readonly Lock _lock = new();
    private readonly Dictionary<string, Watch> _watches = new(StringComparer.Ordinal);
    /// <summary>
    /// One pending due time per pair; scheduling again replaces it instead of queueing.
    /// </summary>
    private readonly Dictionary<string, DateTime> _dueUtc = new(StringComparer.Ordinal);
    /// <summary>
    /// The start and end of each pair's last instant pass; the end stays null while that pass is
    /// still running.
    /// </summary>
    private readonly Dictionary<string, (DateTime StartedUtc, DateTime? EndedUtc)> _last = new(StringComparer.Ordinal);
    /// <summary>
    /// The pairs with a pass in progress, each mapped to whether that pass is instant.
    /// </summary>
    private readonly Dictionary<string, bool> _running = new(StringComparer.Ordinal);
    /// <summary>
    /// When each pair's last pass of any kind ended; this opens the quiet window in Changed.
    /// </summary>
    private readonly Dictionary<string, DateTime> _endedUtc = new(StringComparer.Ordinal);
    /// <summary>Since each pair's pass began, the area-relative paths heard about: what the next pass visits first.</summary>
    private readonly Dictionary<string, HashSet<string>> _paths = new(StringComparer.Ordinal);
    /// <summary>The pairs whose next pass takes everything.</summary>
    private readonly HashSet<string> _whole = new(StringComparer.Ordinal);

    public Machine Machine { get; init; } = Machine.This;

    /// <summary>How long after a change before running; short, so a save's flurry has passed.</summary>
    public TimeSpan Settle { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>How long after a pass ends a change is taken for the pass's own, unless the file was saved since.</summary>
    public TimeSpan Quiet { get; init; } = TimeSpan.FromSeconds(12);

    /// <summary>The folders being watched right now; empty while nothing's instant.</summary>
    public IReadOnlyList<string> Watched { get { lock (_lock) return [.. _watches.Keys]; } }

    /// <summary>The clock moved back: its passes haven't started or ended now, and neither have the settles pending.</summary>
    public void ClockSetBack(TimeSpan back)
    {
        // Saturates at MinValue, because subtracting past it would throw.
        static DateTime Less(DateTime t, TimeSpan by) => t - DateTime.MinValue < by ? DateTime.MinValue : t - by;
        lock (_lock)
        {
            foreach (var k in _dueUtc.Keys.ToList()) _dueUtc[k] = Less(_dueUtc[k], back);
            foreach (var k in _endedUtc.Keys.ToList()) _endedUtc[k] = Less(_endedUtc[k], back);
            // A pass still running keeps its null end.
            foreach (var (k, s) in _last.ToList()) _last[k] = (Less(s.StartedUtc, back), s.EndedUtc is { } e ? Less(e, back) : null);
        }
    }

    /// <summary>The soonest pending instant pass, for the timer's wait.</summary>
    /// <remarks>
    /// Null when none is pending, watched or not: the timer sleeps on it, and
    /// the wake the pass itself asks for ends that sleep too.
    /// </remarks>
    public DateTime? NextDueUtc { get { lock (_lock) return _dueUtc.Count == 0 ? null : _dueUtc.Values.Min(); } }

    /// <summary>The least gap from an instant pass's start to the next one's.</summary>
    /// <remarks>
    /// Three times the run, clamped between half a minute and ten minutes, so a
    /// slow pass spaces its successors out further.
    /// </remarks>
    public static TimeSpan Spacing(TimeSpan? took) =>
        TimeSpan.FromSeconds(Math.Min(600, Math.Max(30, 3 * (took ?? TimeSpan.Zero).TotalSeconds)));

    /// <summary>The pause after a finished pass's run, whatever its outcome.</summary>
    public static TimeSpan Pause(TimeSpan took) => TimeSpan.FromSeconds(Math.Clamp(took.TotalSeconds, 0, 600));

    /// <summary>Whether a pair should be watched: on, instant, and somewhere to sync there.</summary>
    public static bool Wants(Pair p, AppSettings s) => s.FileSync.Enabled && s.FileSync.InstantSync
        && p.Enabled && p.InstantSync && p.SeesChanges && p.Local.Length > 0
        && !PathX.IsNetwork(p.Local) && Directory.Exists(p.Local);

    /// <summary>Whether the vault should be watched: instant sync on and a vault to sync there.</summary>
    public static bool WantsNotes(AppSettings s) => s.Notes.Configured && s.Notes.Enabled
        && s.FileSync.InstantSync && !PathX.IsNetwork(s.Notes.Vault) && Directory.Exists(s.Notes.Vault);

    /// <summary>Match the watches to the pairs the settings want them on.</summary>
    public void Update(AppSettings s)
    {
        // The wanted set is built outside the lock, so disk and path checks don't hold up event
        // handling.
        var vault = s.Notes.Vault;
        var wanted = new Dictionary<string, Pair>(StringComparer.Ordinal);
        foreach (var p in s.FileSync.Pairs)
        {
            try { if (Wants(p, s)) wanted[p.Id] = p; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { }
            // A path the OS won't treat as a path can't be held a watch
            // either way; the timer decides for the pair.
        }
        try { if (WantsNotes(s)) wanted["notes"] = NotesSync.PairFor(s); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { }

        var stale = new List<Watch>();
        lock (_lock)
        {
            if (_disposed) return;
            foreach (var (id, w) in _watches.ToList())
            {
                // The pieces that feed its filter are part of its identity: a changed exclude
                // list or vault rebuilds the watch, and so does one that broke.
                if (!wanted.TryGetValue(id, out var p)
                    || !string.Equals(p.Local, w.Folder, StringComparison.OrdinalIgnoreCase)
                    || w.Passes != Watch.PassesOver(p, vault) || w.Broken)
                {
                    // The pending due time and the recorded paths go with the old watch, and the
                    // old watch is disposed only after the lock is released.
                    stale.Add(w); _watches.Remove(id); _dueUtc.Remove(id);
                    _paths.Remove(id); _whole.Remove(id);
                }
            }
            foreach (var (id, p) in wanted)
            {
                if (_watches.ContainsKey(id)) continue;
                var w = Watch.Start(this, id, p, vault, Machine);
                // A folder that can't be watched is left to the timer; the next Update tries it
                // again.
                if (w is null) continue;
                _watches[id] = w;
                // Whatever a retired watch had heard is no argument that this one
                // has heard every change, so the next pass takes everything.
                _whole.Add(id);
                _paths.Remove(id);
            }
        }
        foreach (var w in stale) w.Dispose();
    }

    /// <summary>The pairs whose pass is due now.</summary>
    /// <remarks>A changed pair has one due time; expiry takes it out.</remarks>
    public List<string> TakeDue(DateTime nowUtc)
    {
        lock (_lock)
        {
            // Pairs not yet due stay queued untouched.
            var due = _dueUtc.Where(d => d.Value <= nowUtc).Select(d => d.Key).ToList();
            foreach (var id in due) _dueUtc.Remove(id);
            return due;
        }
    }

    /// <summary>A pair's pass is starting: the time runs from here, and its folders are read at the end.</summary>
    /// <param name="instant">False for a scheduled or manual pass, which nothing here paces.</param>
    /// <returns>The area-relative paths to visit first; null means everything.</returns>
    public IReadOnlyList<string>? Started(string id, bool instant)
    {
        lock (_lock)
        {
            // Non-instant passes are recorded as running too, so changes during them are noted
            // without being scheduled.
            _running[id] = instant;
            _dueUtc.Remove(id);
            if (instant) _last[id] = (_now(), null);
            // The whole flag and the path set are consumed here even for non-instant passes, so
            // what is heard later belongs to the following pass.
            var whole = _whole.Remove(id);
            HashSet<string>? paths = _paths.Remove(id, out var set) ? set : null;
            // The list of paths is returned only for an instant pass that has recorded paths and
            // no pending whole pass.
            return instant && !whole && paths is not null && paths.Count > 0
                ? PathSync.Merge(paths, 100) : null;
        }
    }

    /// <summary>Everything the watch heard about since the last pass began; null when the next pass takes everything.</summary>
    internal IReadOnlyCollection<string>? Noted(string id)
    {
        // Hands back a copy, so the caller never shares the live set.
        lock (_lock) return _whole.Contains(id) ? null : _paths.TryGetValue(id, out var p) ? p.ToArray() : [];
    }

    /// <summary>Records a changed path for the pair's next pass; the vault's pair always takes everything.</summary>
    private void Note(string id, string? rel, bool folderMoved)
    {
        // Callers hold the lock. Once a whole pass is pending, individual paths are no longer
        // worth keeping.
        if (id == "notes" || _whole.Contains(id)) return;
        string area;
        // A change that says nothing, folder changes, and one the screen
        // can't carry each make the next pass read everything.
        if (rel is null || folderMoved || (area = PathSync.Clean(rel)!) is null)
        { _whole.Add(id); _paths.Remove(id); return; }
        // The set is created on first use, with ordinal comparison so paths differing only in case
        // stay distinct.
        if (!_paths.TryGetValue(id, out var set)) _paths[id] = set = new(StringComparer.Ordinal);
        set.Add(area);
        // Twenty thousand distinct paths between two passes is not a pass's
        // reading worth remembering: past that the next pass reads everything
        // and the memory stops growing with a breaking client's event rate.
        if (set.Count > 20000) { _whole.Add(id); _paths.Remove(id); }
    }

    /// <summary>A pass ended: an instant pass's run time counts from here, and so does the quiet after it.</summary>
    public void Finished(string id)
    {
        lock (_lock)
        {
            var now = _now();
            // Only an instant pass stamps its end time in _last; every pass, of any kind, starts a
            // quiet window.
            if (_running.Remove(id, out var instant) && instant && _last.TryGetValue(id, out var s))
                _last[id] = (s.StartedUtc, now);
            _endedUtc[id] = now;
        }
    }

    private DateTime DueAt(string id, DateTime now)
    {
        // Example with the default 5-second settle: a pass started at T took 700 seconds. Spacing
        // gives T+600, and the pause puts the end plus 600 at T+1300, which is later, so a change
        // at T+800 becomes due at T+1300 instead of T+805.
        var due = now + Settle;
        if (_last.TryGetValue(id, out var s))
        {
            // The end stays null while the pass runs; then Spacing sees zero, and only the
            // 30-second minimum after the start applies.
            var took = s.EndedUtc is { } e ? e - s.StartedUtc : (TimeSpan?)null;
            // A slow pass spaces its successors over its length, and the next
            // one waits out a pause after the last one ended. The clamp runs
            // before the add, so the pause stays bounded on any run.
            var earliest = s.StartedUtc + Spacing(took);
            if (s.EndedUtc is { } ended && Pause(took!.Value) is var pause && ended + pause > earliest) earliest = ended + pause;
            // Never earlier than the settle, nor than the spacing allows.
            if (earliest > due) due = earliest;
        }
        return due;
    }

    private static bool SavedSince(string path, DateTime endedUtc)
    {
        // Two seconds of slack before the end let a save that landed just as the pass closed count
        // as the user's own.
        try { return File.Exists(path) && File.GetLastWriteTimeUtc(path) >= endedUtc - TimeSpan.FromSeconds(2); }
        // A file that's gone or can't be looked at counts as not saved.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return false; }
    }

    /// <summary>The watch heard of a change; a null path says it lost track of what.</summary>
    internal void Changed(string id, string? rel, bool folderMoved = false)
    {
        bool wake;
        lock (_lock)
        {
            // Events for pairs no longer watched, and events after disposal, are dropped. Ignored
            // and quiet paths are dropped before they are ever recorded.
            if (_disposed || !_watches.TryGetValue(id, out var w)
                || rel is not null && (w.Ignores(rel) || w.IsQuiet(rel))) return;
            // Recording comes first, so housekeeping paths and changes during a running pass still
            // reach the next pass's list even when they schedule nothing.
            Note(id, rel, folderMoved);
            // An overflow where quiet areas are watched is left to the timer.
            if (rel is null && w.HasQuiet) return;
            if (rel is not null && Housekeeping(rel)) return;
            // The path is noted; a running pass isn't scheduled again.
            if (_running.ContainsKey(id)) return;
            var now = _now();
            // Right after a pass, a change is the pass's own unless the file was saved since.
            if (_endedUtc.TryGetValue(id, out var ended) && now < ended + Quiet
                && (rel is null || !SavedSince(Path.Combine(w.Folder, rel), ended))) return;
            var due = DueAt(id, now);
            // Wakes only when the due time is new or has moved, so repeated events with the same
            // result don't wake the timer again.
            wake = !_dueUtc.TryGetValue(id, out var was) || was != due;
            _dueUtc[id] = due;
        }
        if (wake) _wake();
    }

    /// <summary>True if this change is junk to set aside for good, not a change worth syncing.</summary>
    /// <remarks>Covers what the OS or an editor wrote but a person didn't mean,
    /// and the scratch files the engine itself writes next to real ones.</remarks>
    internal static bool Junk(string rel)
    {
        var name = Path.GetFileName(rel);
        // Checks the file name for the listed system artifacts, and every segment of the path
        // against the engine's temp naming, so anything inside a temp folder counts as junk too.
        return name == ".DS_Store" || name.StartsWith("._", StringComparison.Ordinal) || PathSync.IsICloudStandIn(name)
            || rel.Split('\\', '/').Any(p => FileOps.IsTempName(p));
    }

    /// <summary>True for an app writing inside a folder being synced, which would otherwise sync forever.</summary>
    /// <remarks>Obsidian's workspace files and its trash folder.</remarks>
    internal static bool Housekeeping(string rel)
    {
        // Wrapping the path in slashes anchors the matches at segment boundaries:
        // notes\.trash\a.md becomes /notes/.trash/a.md/ and matches. The workspace check is a
        // prefix, so any name that begins with it matches.
        var normal = "/" + rel.Replace('\\', '/') + "/";
        return normal.Contains("/.obsidian/workspace", StringComparison.OrdinalIgnoreCase)
            || normal.Contains("/.trash/", StringComparison.OrdinalIgnoreCase);
    }

    public void Dispose()
    {
        List<Watch> all;
        // Setting _disposed under the lock makes later Changed and Update calls return early; the
        // watchers are torn down after the lock is released.
        lock (_lock) { _disposed = true; all = [.. _watches.Values]; _watches.Clear(); _dueUtc.Clear(); }
        foreach (var w in all) w.Dispose();
    }
}
