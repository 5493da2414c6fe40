/*
 * Holds one tab's place, back and forward history, filter and sort, and turns folder listings into
 * what the table shows. Start or Go first shows any cached items for the path, then Reload runs
 * BrowserFiles.List on a task and hands the result back through State.Post. A generation counter,
 * bumped by every Reload and by Stop, makes late results and slow timers from older reads drop
 * themselves. FolderWatch calls Poke on change notices, which schedules at most one quiet Reload
 * at a time. Changed and LoadingChanged tell listeners what to redraw.
 */
using NasSync.Core;
using NasSync.Core.Browser;

namespace NasSync.App.Pages;

/// <summary>One notebook tab: where it is in the shared tree, how it is sorted, and its filter box.</summary>
internal sealed class BrowserPane
{
    public BrowserPane(int id, BrowserState state, string path, bool hidden, bool tree)
    {
        Id = id;
        State = state;
        Path = path;
        ShowHidden = hidden;
        Tree = tree;
        // The watch is given Poke, so change notices for the watched folder come back into this
        // pane.
        _watch = new FolderWatch(Poke);
    }
    public int Id { get; }
    public BrowserState State { get; }
    public bool ShowHidden { get; private set; }
    public bool Tree { get; private set; }
    public event Action? ViewChanged;
    public void SetHidden(bool on)
    {
        if (ShowHidden == on) return;
        // The cache is keyed by the hidden flag, so the current items no longer match and a fresh
        // read follows.
        ShowHidden = on; State.Save(); ViewChanged?.Invoke(); Reload();
    }
    public void SetTree(bool on) { if (Tree != on) { Tree = on; State.Save(); ViewChanged?.Invoke(); } }
    public string Path { get; private set; }
    public List<BrowserItem> Items { get; private set; } = [];
    public string Filter { get; private set; } = "";
    public string SortKey { get; private set; } = "name";
    public bool Ascending { get; private set; } = true;
    public bool Loading { get; private set; }
    /// <summary>A listing still going past two seconds: the dot turns, calmly.</summary>
    public bool Slow { get; private set; }
    public string? Error { get; private set; }
    public long? Free { get; private set; }
    public bool Watched => _watch.Watching;
    public List<string> Selection { get; set; } = [];
    public List<BrowserItem> Picked { get; set; } = [];
    public bool CanGoBack => _back.Count > 0;
    public bool CanGoForward => _forward.Count > 0;
    private readonly Stack<string> _back = new(), _forward = new();
    private readonly FolderWatch _watch;
    /// <summary>
    /// Each Reload and Stop raises this; a posted result applies only while it still equals the
    /// value captured when its read began.
    /// </summary>
    private int _generation;
    /// <summary>
    /// True while a watch-triggered re-read is scheduled, so bursts of notices schedule only one.
    /// </summary>
    private bool _pending;
    private DateTime _lastWatchRead = DateTime.MinValue;
    public event Action? Changed;
    public event Action? LoadingChanged;
    /// <summary>First look at the tree: cached items if any, then a live read.</summary>
    public void Start()
    {
        // A missing place must not stick forever: restore points it somewhere real, once
        var streamed = Path.Length == 0 || !BrowserVolume.Of(Path).Network && !Directory.Exists(Path);
        if (streamed)
        {
            var nas = State.Devices.FirstOrDefault(d => d.Kind == DeviceKind.Nas)?.Places.FirstOrDefault()?.Path;
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Tab 0 prefers the first place of the first NAS device; every other tab, or tab 0
            // without one, goes to the user profile.
            Path = Id != 0 ? home : nas ?? home;
        }
        Items = State.Cache(ShowHidden).TryGetValue(Path, out var cached) ? cached : [];
        Changed?.Invoke(); Reload();
    }
    public void Go(string p, bool record = true)
    {
        // The same folder, compared case-insensitively, only re-reads and leaves history alone.
        if (string.Equals(p, Path, StringComparison.OrdinalIgnoreCase)) { Reload(); return; }
        // GoBack and GoForward pass false because they move the stacks themselves; an empty path
        // is never recorded.
        if (record && Path.Length > 0) { _back.Push(Path); _forward.Clear(); }
        Path = p; Selection = []; Picked = []; Filter = ""; Error = null;
        Items = State.Cache(ShowHidden).TryGetValue(p, out var cached) ? cached : [];
        State.Save(); Changed?.Invoke(); Reload();
    }
    public void GoBack()
    {
        if (_back.Count == 0) return;
        // The current path is pushed before Go replaces it, and record is false so the forward
        // stack survives.
        _forward.Push(Path); Go(_back.Pop(), false);
    }
    public void GoForward()
    {
        if (_forward.Count == 0) return;
        _back.Push(Path); Go(_forward.Pop(), false);
    }
    /// <summary>Top of the tree: a drive root, where GoUp can no longer go anywhere.</summary>
    public bool AtTop => System.IO.Path.GetDirectoryName(Path.TrimEnd('\\')) is null || (Path.Length == 3 && Path[1] == ':');
    public void GoUp() { if (!AtTop) Go(BrowserFiles.Parent(Path)); }
    public void SetFilter(string f)
    {
        if (f == Filter) return;
        Filter = f; Changed?.Invoke();
    }
    public void SetSort(string key, bool ascending)
    {
        SortKey = key; Ascending = ascending; Changed?.Invoke();
    }

    /// <summary>Before the tree has laid out: a disk folder is answered inside 100 ms, else an empty frame and one dot.</summary>
    public void ReadAhead()
    {
        // Only drive-letter paths with nothing shown yet; a UNC path has '\' at index 1 and is
        // skipped.
        if (Path.Length < 3 || Path[1] != ':' || Items.Count > 0) return;
        var path = Path; var hidden = ShowHidden;
        try
        {
            if (new DriveInfo(path[..3]).DriveType != DriveType.Fixed) return;
            var read = Task.Run(() => BrowserFiles.List(path, hidden));
            // If the read has not finished in 100 ms the method returns and this read's result is
            // not used here.
            if (!TaskWaits.WaitOrLetGo(read, TimeSpan.FromMilliseconds(100))) return;
            var (items, free, error) = read.Result;
            if (error is not null) return;
            // A good result is also cached under its hidden flag, so later Go and Start calls find
            // it.
            Items = items; Free = free; State.Keep(path, hidden, items);
        }
        catch (Exception ex) when (ex is AggregateException or IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException) { }
    }
    /// <summary>Read entirely off-thread (the share round-trip takes a second), then apply or hold still.</summary>
    public void Reload(bool quiet = false)
    {
        if (Path.Length == 0) return;
        // Path and the flag are captured so the read and its cache entry keep the values of this
        // call even if the tab moves on.
        var gen = ++_generation; var p = Path; var hidden = ShowHidden;
        // A quiet read leaves the spinner and the current error alone.
        if (!quiet) { Loading = true; Error = null; LoadingChanged?.Invoke(); }
        // The slow mark is set only if this read is still the latest and the pane is still
        // loading, so a quiet read never shows it.
        _ = Task.Delay(2500).ContinueWith(_ => State.Post(() =>
        {
            if (gen != _generation || !Loading) return;
            Slow = true; LoadingChanged?.Invoke();
        }), TaskScheduler.Default);
        // LongRunning hints the scheduler to give the read its own thread rather than hold a pool
        // thread.
        Task.Factory.StartNew(() =>
        {
            (List<BrowserItem> items, long? free, string? error) r;
            try { r = BrowserFiles.List(p, hidden); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or System.Security.SecurityException) { r = ([], null, ex.Message); }
            State.Post(() =>
            {
                if (gen != _generation) return;
                var wasLoading = Loading || Slow;
                Loading = false; Slow = false;
                // Starts true if the error or free space differs, before the items are compared.
                var changed = Error != r.error || Free != r.free;
                Error = r.error; Free = r.free;
                // A failed quiet read keeps the items already shown and does not overwrite the
                // cache with an empty list.
                if (r.error is null || !quiet)
                {
                    if (!SameItems(r.items, Items)) { Items = r.items; changed = true; }
                }
                if (r.error is null || !quiet) State.Keep(p, hidden, r.items);
                _watch.Watch(p);
                // Without real changes, listeners still hear LoadingChanged so a spinner or slow
                // mark that was up goes away.
                if (changed) Changed?.Invoke();
                else if (wasLoading) LoadingChanged?.Invoke();
            });
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
    }
    /// <summary>Equality by what shows, not by identity: search hands every query fresh rows.</summary>
    private static bool SameItems(List<BrowserItem> a, List<BrowserItem> b)
        => a.Count == b.Count && a.SequenceEqual(b);
    /// <summary>
    /// Raising the generation makes in-flight reads and slow timers discard themselves.
    /// </summary>
    public void Stop() { _generation++; _watch.Stop(); var wasLoading = Loading || Slow; Loading = false; Slow = false; if (wasLoading) LoadingChanged?.Invoke(); }

    /// <summary>The OS said something changed: one quiet re-read, at most once a second (windows send them in bursts).</summary>
    private void Poke(string p) => State.Post(() =>
    {
        // Notices while a re-read is pending, while not visible, or for a folder this tab has left
        // are dropped.
        if (_pending || !State.Visible || !string.Equals(p, Path, StringComparison.OrdinalIgnoreCase)) return;
        _pending = true;
        // Last read 0.2 s ago gives max(0.3, 0.8) = 0.8 s; 2 s ago gives max(0.3, -1) = 0.3 s.
        _ = Task.Delay(TimeSpan.FromSeconds(Math.Max(0.3, 1.0 - (DateTime.UtcNow - _lastWatchRead).TotalSeconds)))
            .ContinueWith(_ => State.Post(() => { _pending = false; _lastWatchRead = DateTime.UtcNow; Reload(quiet: true); }), TaskScheduler.Default);
    });

    /// <summary>What the table shows: filter, then the chosen order (folders always above files).</summary>
    public List<BrowserItem> Shown()
    {
        // Case-insensitive substring on the name; an empty filter passes Items, which Sorted
        // copies rather than reorders.
        var visible = Filter.Length == 0 ? Items : Items.Where(i => i.Name.Contains(Filter, StringComparison.CurrentCultureIgnoreCase)).ToList();
        return Sorted(visible);
    }
    /// <summary>Any set of items, in this pane's order (folders above files). Search results get the same order as the names.</summary>
    public List<BrowserItem> Sorted(IEnumerable<BrowserItem> items)
    {
        bool asc = Ascending;
        string key = SortKey;
        var list = items.ToList();
        list.Sort((a, b) =>
        {
            // This returns before the ascending flip, so folders stay above files in both
            // directions.
            if (a.IsFolder != b.IsFolder) return a.IsFolder ? -1 : 1;
            // Unknown keys, "name" included, give 0 and fall to the name comparison;
            // Nullable.Compare puts missing values first.
            int cmp = key switch
            {
                "date" => Nullable.Compare(a.Modified, b.Modified),
                "size" => Nullable.Compare(a.Size, b.Size),
                "kind" => string.Compare(BrowserShell.Kind(a), BrowserShell.Kind(b), StringComparison.CurrentCultureIgnoreCase),
                _ => 0,
            };
            if (cmp == 0) cmp = BrowserShell.CompareNames(a.Name, b.Name);
            // Descending negates the whole result, the name tie-break too.
            return asc ? cmp : -cmp;
        });
        return list;
    }
}

/// <summary>One row's identity: its folder stays where it is while the settled view rebuilds under the pointer.</summary>
internal sealed record BrowserRow(NasSync.Core.Browser.BrowserItem Item, int Depth, bool Open, bool Reading)
{
    public string Key => Item.Path;
}
