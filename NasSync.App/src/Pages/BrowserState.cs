/*
 * Holds the one browser state that the panes and job views all read. It covers the layout and
 * per-pane preferences kept in a JSON file, two caches of folder listings, the job list, and a
 * short-lived cache of favourites devices. Transfer and Work run jobs off the UI thread and report
 * progress back through Post. When a job finishes they call Changed, so panes showing touched
 * folders reload and FoldersChanged tells other listeners, and then TidyJobs, so clean finishes
 * drop out later. Appeared and Disappeared start and stop a ten-second timer that rereads network
 * or unwatched panes.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using Microsoft.UI.Dispatching;
using NasSync.Core;
using NasSync.Core.Browser;
using NasSync.Core.Nas;
using NasSync.Core.Sync;
using NasSync.Engine;

namespace NasSync.App.Pages;

/// <summary>
/// State the file browser's panes share: the layout, the cached folder listings, the jobs under way
/// and the devices for the favourites strip.
/// </summary>
internal sealed partial class BrowserState
{
    /// <summary>
    /// Built lazily on first read, bound to the dispatcher queue of whichever thread reads it
    /// first, so that first read decides where Post, the timer and TidyJobs run.
    /// </summary>
    public static BrowserState Shared => _shared ??= new BrowserState(DispatcherQueue.GetForCurrentThread());
    private static BrowserState? _shared;
    private readonly DispatcherQueue _queue;
    private DispatcherQueueTimer? _timer;
    /// <summary>
    /// When the device list was built (UTC) and the list itself; null means the next read of
    /// Devices builds it again.
    /// </summary>
    private (DateTime, List<BrowserDevice>)? _devices;
    public Layouts Layout { get; private set; }

    /// <summary>The pane the user last used: which one an action from a window that shows none of
    /// them applies to, and the one the window opens in.</summary>
    public int Active { get; set; }

    /// <summary>What is drawn: Basic mode has one pane, however the two were last arranged.</summary>
    public Layouts Shown => AppState.Current.Basic ? Layouts.Single : Layout;

    public bool TwoPanes => Shown != Layouts.Single;
    public bool Visible { get; private set; }

    /// <summary>The transfers and other jobs, running and recently finished.</summary>
    public List<TransferJob> Jobs { get; } = new();

    public Light Status
    {
        get
        {
            // The light gets the number of running jobs, the verb of the first one (empty when
            // none runs), and the count of finished jobs that kept failures.
            List<TransferJob> running = Jobs.Where(j => j.Running).ToList();
            return StatusRules.Browser(running.Count, running.FirstOrDefault()?.Verb ?? "", Unfinished);
        }
    }

    /// <summary>
    /// Counts only jobs that have stopped running and still hold failures; a running job with
    /// failures is not counted here.
    /// </summary>
    private int Unfinished => Jobs.Count(j => !j.Running && j.Failures.Count > 0);
    /// <summary>
    /// Usable before the shared state exists, in which case it reports no running jobs and no
    /// unfinished ones.
    /// </summary>
    public static Light Light => _shared?.Status ?? StatusRules.Browser(0, "", 0);

    /// <summary>The light with no job running: only jobs that finished with failures show.</summary>
    public static Light LightAtRest => StatusRules.Browser(0, "", _shared?.Unfinished ?? 0);
    public event Action? ViewChanged;
    public event Action? JobsChanged;

    /// <summary>Progress of one job.</summary>
    public event Action<TransferJob>? JobProgress;

    public event Action<IReadOnlyCollection<string>>? FoldersChanged;
    public BrowserPane[] Panes { get; }

    /// <summary>
    /// With one pane shown this is always pane 0, whatever Active holds; for example Active = 1 in
    /// Single layout still gives Panes[0].
    /// </summary>
    public BrowserPane ActivePane => Panes[TwoPanes ? Active : 0];

    /// <summary>
    /// Keyed by folder path, ignoring case: one set holds listings read with hidden items, the
    /// other without, and Keep leaves a folder in only one of them.
    /// </summary>
    private readonly Dictionary<string, List<BrowserItem>> _listings =
        new(StringComparer.OrdinalIgnoreCase), _listingsWithHidden = new(StringComparer.OrdinalIgnoreCase);

    private BrowserState(DispatcherQueue queue)
    {
        _queue = queue;
        Prefs p = Prefs.Load();
        // Parsing ignores case, so the saved "rows" becomes Rows; a missing or unknown value falls
        // back to Columns.
        Layout = Enum.TryParse(p.Layout, true, out Layouts l) ? l : Layouts.Columns;
        // The second pane falls back to the first pane's hidden and tree settings when its own
        // were never saved and read back as null.
        Panes = new[]
        {
            new BrowserPane(0, this, p.Pane0, p.Hidden, p.Tree),
            new BrowserPane(1, this, p.Pane1, p.Hidden1 ?? p.Hidden, p.Tree1 ?? p.Tree),
        };

        // Once for the whole list, not once per pane.
        JobsChanged += AppState.Current.Refresh;
    }

    /// <summary>
    /// Pane 0 maps to pane 1 and pane 1 to pane 0; with a single pane shown there is no other.
    /// </summary>
    public BrowserPane? Other(BrowserPane p) => TwoPanes ? Panes[1 - p.Id] : null;

    /// <summary>Which set of rows this folder's pane draws, and the set the working one is kept
    /// apart in.</summary>
    public IReadOnlyDictionary<string, List<BrowserItem>> Cache(bool hidden) => hidden ? _listingsWithHidden : _listings;

    /// <summary>Stores a folder's listing in the set it was read for, and drops it from the other.</summary>
    public void Keep(string folder, bool hidden, List<BrowserItem> items)
    {
        (hidden ? _listingsWithHidden : _listings)[folder] = items;
        (hidden ? _listings : _listingsWithHidden).Remove(folder);
    }

    /// <summary>The folder's last reading, for whichever of the two set it belongs to.</summary>
    public bool TryListing(string folder, out List<BrowserItem> items) =>
        _listingsWithHidden.TryGetValue(folder, out items!) || _listings.TryGetValue(folder, out items!);

    /// <summary>Runs an action on the UI thread, or right here when the queue won't take it.</summary>
    public void Post(Action a)
    {
        // When GuardedQueue.Post returns false the action runs synchronously on the calling
        // thread, which for progress reports is the worker's thread.
        if (!GuardedQueue.Post(_queue, () => a())) a();
    }

    /// <summary>Run a transfer from the panes: its progress and its failures are the browser's.
    /// <paramref name="verify"/> overrides the default, which reads back a move, and a copy outside Basic mode.</summary>
    public async void Transfer(IReadOnlyList<string> sources, string folder, bool move,
        bool? verify = null, string? verb = null, Action<IReadOnlyList<string>>? then = null)
    {
        // A duplicate goes into the folder it came from; anything else skips a source that holds the
        // folder or is already in it.
        bool duplicate = verb == "Duplicating";
        // Holds drops a source that is the target or contains it, e.g. copying C:\A into C:\A\B;
        // InFolder drops one whose parent is already the target.
        var srcs = sources.Where(s => duplicate || (!Holds(s, folder) && !BrowserFiles.InFolder(s, folder))).ToList();
        // Nothing left to do: no job is listed and the then callback is never called.
        if (srcs.Count == 0) return;
        // The job joins the list before the clash check, so it shows while the clash dialog is
        // open.
        var job = new TransferJob(verb ?? (move ? "Moving" : "Copying"), folder);
        Jobs.Add(job);
        JobsChanged?.Invoke();
        // An explicit verify wins; otherwise a move is always read back, and a copy only outside
        // Basic mode.
        bool check = verify ?? (move || !AppState.Current.Basic);

        // Names already in the target are looked for off the UI thread.
        (List<TransferWorker.Op> ops, List<(string Src, string Name)> clashes) = await Task.Run(() =>
        {
            var ready = new List<TransferWorker.Op>();
            var found = new List<(string Src, string Name)>();
            foreach (string s in srcs)
            {
                string name = Path.GetFileName(s.TrimEnd('\\'));
                // A duplicate takes a copy name made unique in its own folder, so it never reaches
                // the clash dialog.
                if (duplicate)
                    ready.Add(new TransferWorker.Op(s, Path.Combine(folder,
                        BrowserFiles.UniqueName(BrowserFiles.CopyName(name, Directory.Exists(s)), folder)), false));
                else if (File.Exists(Path.Combine(folder, name)) || Directory.Exists(Path.Combine(folder, name)))
                    found.Add((s, name));
                else
                    ready.Add(new TransferWorker.Op(s, Path.Combine(folder, name), false));
            }
            return (ready, found);
        });
        // One dialog answers for all clashing names at once.
        if (clashes.Count > 0)
        {
            string answer = await BrowserDialogs.ClashAsync(
                [.. clashes.Select(c => c.Name)], folder);
            // Keep Both gives each clash a unique name, computed off the UI thread; Replace keeps
            // the name and sets the overwrite flag; Skip adds nothing; any other answer clears
            // every op, non-clashing ones too, and marks the job cancelled.
            if (answer == "Keep Both")
                ops.AddRange(await Task.Run(() => clashes
                    .Select(c => new TransferWorker.Op(c.Src, Path.Combine(folder,
                        BrowserFiles.UniqueName(c.Name, folder)), false)).ToList()));
            else if (answer == "Replace")
                ops.AddRange(clashes.Select(c => new TransferWorker.Op(c.Src, Path.Combine(folder, c.Name), true)));
            else if (answer != "Skip") { ops.Clear(); job.Control.Cancelled = true; }
        }

        // The progress callback runs on the worker's thread, so each report is posted to the UI
        // thread before it touches the job.
        var worker = new TransferWorker(ops, move,
            check, job.Control,
            (total, done, files, filesDone, current, phase) => Post(() =>
            {
                // Reports that arrive once the job no longer counts as running are dropped.
                if (!job.Running) return;
                job.Total = total; job.Done = done; job.Files = files; job.FilesDone = filesDone; job.Current = current;
                // The worker's own finished or cancelled phase is not copied here; the final phase
                // is set after Run returns, from the Cancelled flag.
                job.Phase = phase == "finished" || phase == "cancelled" ? job.Phase : phase;
                JobProgress?.Invoke(job);
            }))
        {
            // What an overwrite replaces goes to the Recycle Bin first.
            MoveAside = BrowserFiles.Trash,
            AfterPutBack = BrowserFiles.TidyTrash,
        };
        // LongRunning gives the blocking worker its own thread rather than a pool thread; with no
        // ops, for example every clash skipped, the worker never runs.
        if (ops.Count > 0) await Task.Factory.StartNew(worker.Run, CancellationToken.None,
            TaskCreationOptions.LongRunning, TaskScheduler.Default);
        // The sources of every planned op, renamed ones included.
        List<string> landed = ops.Select(o => o.Src).ToList();

        job.Failures = worker.Failures.ToList();
        job.Phase = job.Control.Cancelled ? "cancelled" : "finished";
        job.FinishedAt = DateTime.UtcNow;
        // Both ends reload: the target folder and the parent of each source, which a move empties.
        Changed([folder, ..srcs.Select(BrowserFiles.Parent)]);
        TidyJobs();
        JobsChanged?.Invoke();

        // The sources are passed on only when every one of them landed, nothing failed and nobody cancelled.
        bool every = job.Failures.Count == 0 && landed.Count == srcs.Count;
        // For example, three sources with one skipped at the clash dialog leave two ops, so landed
        // (2) differs from srcs (3) and then gets an empty list.
        then?.Invoke(every && !job.Control.Cancelled ? landed : []);
    }

    /// <summary>Runs other work as a job of the browser: its failures are the list the body returns,
    /// or the message of what it threw.</summary>
    public async void Work(string verb, string folder, IReadOnlyList<string> refresh, bool stoppable,
        Func<CancellationToken, List<string>> body)
    {
        // Starts in the working phase, because the body reports no progress of its own.
        var job = new TransferJob(verb, folder) { Phase = "working", Stoppable = stoppable };
        Jobs.Add(job);
        JobsChanged?.Invoke();
        List<string> failures;
        try
        {
            // The body gets the job's cancellation token and is expected to watch it itself.
            failures = await Task.Factory.StartNew(() => body(job.Cancel.Token), CancellationToken.None,
                TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }
        catch (Exception ex)
        {
            // A cancellation counts as no failure; any other error becomes a single failure
            // holding its message.
            failures = ex is OperationCanceledException ? new List<string>() : new List<string> { ex.Message };
        }
        job.Failures = failures;
        // The phase comes from whether a stop was requested, even if the body ran to its end.
        job.Phase = job.Cancel.IsCancellationRequested ? "cancelled" : "finished";
        job.FinishedAt = DateTime.UtcNow;
        Changed(refresh);
        TidyJobs();
        JobsChanged?.Invoke();
    }

    /// <summary>The devices and places of the favourites strip, built again at most every two seconds.</summary>
    public IReadOnlyList<BrowserDevice> Devices
    {
        get
        {
            // Within two seconds of the last build the same list is handed back.
            if (_devices is { } cached && DateTime.UtcNow - cached.Item1 < TimeSpan.FromSeconds(2)) return cached.Item2;
            var d = BuildDevices();
            _devices = (DateTime.UtcNow, d);
            return d;
        }
    }

    /// <summary>Drops the cached devices, so the next read builds them again.</summary>
    public void PlacesChanged()
    {
        _devices = null;
    }

    /// <summary>A drive's label and root, or "Local Disk" where it has no label or can't be read.</summary>
    private static string DriveName(string root, string? label = null)
    {
        if (label is null)
        {
            // A drive that can't be read is given an empty label, so it gets the fallback name.
            try { label = new DriveInfo(root).VolumeLabel; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { label = ""; }
        }
        // For example root "C:\" with no label gives "Local Disk (C:)".
        return (string.IsNullOrWhiteSpace(label) ? "Local Disk" : label) + " (" + root.TrimEnd('\\') + ")";
    }

    /// <summary>The device and place that hold a path. Deepest wins. Null where none does.</summary>
    public (BrowserDevice device, BrowserPlace place)? Locate(string path)
    {
        (BrowserDevice, BrowserPlace)? found = default;
        // A longer place path is deeper; with equal lengths the first place found is kept. For
        // example, \\nas\share\photos beats \\nas\share for \\nas\share\photos\trip.
        foreach (BrowserDevice d in Devices)
            foreach (BrowserPlace p in d.Places)
                if (Holds(p.Path, path) && (found is not { } f || p.Path.Length > f.Item2.Path.Length))
                    found = (d, p);
        return found;
    }

    /// <summary>One folder and everything under it, on the separator they'll be compared against.</summary>
    public static bool Holds(string folder, string path)
    {
        // Trimming the separator lets a root such as "C:\" hold "C:\x".
        string f = folder.TrimEnd('\\');
        // The appended separator keeps "C:\Data" from holding "C:\Database".
        return path.Equals(f, StringComparison.OrdinalIgnoreCase) || path.StartsWith(f + "\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The pair a path falls in, on this machine's side or the other: deepest wins.
    /// Null where none does.</summary>
    public static (Pair pair, string root)? PairOf(string path)
    {
        // Each pair yields two (pair, folder) tuples, its local end and its NAS end, and the
        // deepest folder holding the path wins.
        var hit = PairClash.Deepest(AppState.Current.Settings.FileSync.Pairs
            .SelectMany(p => new[] { p.Local, p.Nas }, Tuple.Create), path, x => x.Item2);
        return hit is null ? null : (hit.Item1, hit.Item2.Trim().TrimEnd('\\'));
    }

    /// <summary>Under either folder of the configured notes pair.</summary>
    public static bool InNotes(string path)
    {
        NotesSettings notes = AppState.Current.Settings.Notes;
        // When the notes pair isn't configured this is false whatever its folders say; the stored
        // folders are trimmed before the comparison.
        return notes.Configured && (Holds(notes.Vault.Trim(), path) || Holds(notes.Nas.Trim(), path));
    }

    /// <summary>The notes pair's root folder itself.</summary>
    public static bool IsNotesFolder(string path)
    {
        NotesSettings notes = AppState.Current.Settings.Notes;
        string p = path.TrimEnd('\\');
        // An exact match ignoring case and trailing separators, so a folder inside the vault is
        // not the notes folder.
        return notes.Configured && (string.Equals(notes.Vault.Trim().TrimEnd('\\'), p, StringComparison.OrdinalIgnoreCase)
            || string.Equals(notes.Nas.Trim().TrimEnd('\\'), p, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>- Not one that's the folder itself: there's no second place it can go.
    /// - Not into another pane if every item is already there: that drop would do nothing.</summary>
    public static bool CanDrop(IReadOnlyList<string> sources, string folder) =>
        sources.Count > 0 && folder.Length > 0
        && !sources.Any(s => Holds(s, folder))
        && !sources.All(s => BrowserFiles.InFolder(s, folder));

    /// <summary>Ctrl always wins; then the button's choice; otherwise Windows's rule: a move between
    /// disks copies.</summary>
    public static bool DropIsMove(IReadOnlyList<string> sources, string folder, bool ctrl, bool shift) =>
        !ctrl && (shift || sources.All(s => BrowserVolume.Same(s, folder)));

    /// <summary>Sets and saves the chosen layout, and starts the second pane if it now shows and has no
    /// folder yet.</summary>
    public void SetLayout(Layouts l)
    {
        // The layout is saved before ViewChanged fires, so handlers see the stored state.
        Layout = l;
        Save();
        ViewChanged?.Invoke();
        // Starts the second pane only when two panes now show and it has never had a folder.
        if (TwoPanes && Panes[1].Path.Length == 0) Panes[1].Start();
    }

    public void Save()
    {
        // The first pane's settings are stored as Hidden and Tree, the second's as Hidden1 and
        // Tree1, and the layout in lower case.
        Prefs.Save(new Prefs(
            Layout.ToString().ToLowerInvariant(),
            Panes[0].ShowHidden, Panes[0].Tree,
            Panes[0].Path, Panes[1].Path,
            Panes[1].ShowHidden, Panes[1].Tree));
    }

    /// <summary>The browser's look: from the open browser if there is one, else from the saved preferences.</summary>
    public static BrowserLook SavedLook()
    {
        // While the browser is open its live panes answer, not the file.
        if (_shared is { } s)
            return new BrowserLook(s.Layout.ToString().ToLowerInvariant(),
                s.Panes[0].ShowHidden, s.Panes[0].Tree, s.Panes[1].ShowHidden, s.Panes[1].Tree);
        Prefs p = Prefs.Load();
        // Second-pane values missing from the file fall back to the first pane's, as when the
        // state is built.
        return new BrowserLook(p.Layout, p.Hidden, p.Tree, p.Hidden1 ?? p.Hidden, p.Tree1 ?? p.Tree);
    }

    /// <summary>Takes a look: onto the open browser if there is one, else into the saved preferences.</summary>
    public static void TakeLook(BrowserLook look)
    {
        // An unknown layout name falls back to Columns, as at load.
        Layouts layout = Enum.TryParse(look.Layout, true, out Layouts l) ? l : Layouts.Columns;
        // With no open browser, the else branch rewrites only the look fields of the saved
        // preferences and keeps the saved pane folders.
        if (_shared is { } s)
        {
            // SetLayout runs only on a change, sparing a save, a ViewChanged and a possible
            // second-pane start.
            if (s.Layout != layout) s.SetLayout(layout);
            s.Panes[0].SetHidden(look.Hidden);
            s.Panes[0].SetTree(look.Tree);
            s.Panes[1].SetHidden(look.SecondHidden);
            s.Panes[1].SetTree(look.SecondTree);
        }
        else Prefs.Save(Prefs.Load() with { Layout = layout.ToString().ToLowerInvariant(),
            Hidden = look.Hidden, Tree = look.Tree, Hidden1 = look.SecondHidden, Tree1 = look.SecondTree });
    }

    public void ReadAhead()
    {
        // Only panes that are shown read ahead; the hidden second pane is skipped.
        foreach (var p in Panes.Where(p => p.Id == 0 || TwoPanes)) p.ReadAhead();
    }

    public void Appeared()
    {
        // A shown pane with no folder yet starts; one with a folder reloads.
        Visible = true;
        foreach (var p in Panes.Where(p => p.Id == 0 || TwoPanes))
        {
            if (p.Path.Length == 0) p.Start();
            else p.Reload(false);
        }
        // The timer is created once and reused on every appearance.
        _timer ??= _queue.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(10);
        _timer.IsRepeating = true;
        // Removing the handler before adding it keeps repeated appearances from ticking twice.
        _timer.Tick -= Tick;
        _timer.Tick += Tick;
        _timer.Start();
    }

    public void Disappeared()
    {
        Visible = false;
        // Only the timer stops; running jobs and the listing caches are untouched.
        _timer?.Stop();
    }

    /// <summary>
    /// Panes still loading are skipped, so a tick never starts a second read over one under way.
    /// </summary>
    private void Tick(DispatcherQueueTimer sender, object args)
        => Faults.Run(() =>
        {
            // A local disk's own change signal keeps a pane honest; a NAS one can't: SMB reports what this
            // client did, not what someone else did on the server. Those, and unwatched folders, are read
            // again on each tick.
            foreach (var p in Panes.Where(p => (p.Id == 0 || TwoPanes) && !p.Loading
                && (BrowserVolume.Of(p.Path).Network || !p.Watched))) p.Reload(true);
        });

    /// <summary>A finished job without failures is dropped a little after it ends; one with failures
    /// stays until it is cleared.</summary>
    private void TidyJobs()
    {
        // The six-second delay outlasts the five-second age limit, so the job that ended just
        // before this call is old enough when the check runs. A null FinishedAt counts as long
        // finished. JobsChanged fires only when something was removed.
        Ui.After(_queue, TimeSpan.FromSeconds(6), () =>
        {
            if (Jobs.RemoveAll(j => !j.Running && j.Failures.Count == 0
                && DateTime.UtcNow - (j.FinishedAt ?? DateTime.MinValue) > TimeSpan.FromSeconds(5)) > 0) JobsChanged?.Invoke();
        });
    }
    /// <summary>Adds a job that runs elsewhere to this list.</summary>
    public void Track(TransferJob j)
    {
        // The caller owns the job's progress and must report it through Moved and Done.
        Jobs.Add(j);
        JobsChanged?.Invoke();
    }

    public void Clear(TransferJob j)
    {
        // Removes a job at once, whatever its state, which is how a job with failures leaves the
        // list.
        Jobs.Remove(j);
        JobsChanged?.Invoke();
    }

    /// <summary>Passes on a tracked job's progress.</summary>
    public void Moved(TransferJob j) => JobProgress?.Invoke(j);

    /// <summary>
    /// Ends a tracked job the same way Transfer and Work end theirs: reload, schedule tidying,
    /// redraw.
    /// </summary>
    public void Done(TransferJob j, IReadOnlyCollection<string> refresh)
    {
        Changed(refresh);
        TidyJobs();
        JobsChanged?.Invoke();
    }

    /// <summary>The panes show a folder as loaded, not as it is: a transfer changes the disk underneath, so
    /// each pane that's showing one of these folders has to be read again. Both what it copied <i>from</i>
    /// and what it copied <i>into</i>.</summary>
    public void Changed(IReadOnlyCollection<string> folders)
    {
        // Every pane is checked, the undrawn second one too. The match is exact ignoring case and
        // trailing separators, so a pane inside a changed folder is not reloaded.
        foreach (var p in Panes)
            if (folders.Any(f => string.Equals(f.TrimEnd('\\'), p.Path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)))
                p.Reload(true);

        // Anyone else holding one of these folders.
        FoldersChanged?.Invoke(folders);
    }

    /// <summary>
    /// Hidden1 and Tree1 are nullable so a file written without them reads back as "same as the
    /// first pane".
    /// </summary>
    private sealed record Prefs(string Layout, bool Hidden, bool Tree, string Pane0, string Pane1,
        bool? Hidden1 = null, bool? Tree1 = null)
    {
        /// <summary>
        /// The file lives in the app's data folder.
        /// </summary>
        static string FilePath => Path.Combine(AppPaths.DataFolder, "browser.json");
        public static Prefs Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    Prefs? p = JsonSerializer.Deserialize<Prefs>(File.ReadAllText(FilePath));
                    // String properties absent from the JSON come back null and are replaced here
                    // with the defaults.
                    if (p is not null) return p with { Layout = p.Layout ?? "columns", Pane0 = p.Pane0 ?? "", Pane1 = p.Pane1 ?? "" };
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
            // Any read or parse failure, like a missing file, gives the defaults: Columns, no
            // hidden items, no tree, no folders.
            return new Prefs("columns", false, false, "", "");
        }

        /// <summary>A failed write is ignored: the browser still works without its preferences.</summary>
        public static void Save(Prefs p)
        {
            try
            {
                Directory.CreateDirectory(AppPaths.DataFolder);
                // Writing to a temporary file and moving it over the old one means a failed write
                // leaves the previous file whole.
                string tmp = FilePath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(p));
                File.Move(tmp, FilePath, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Stored in lower case in the preferences and parsed back ignoring case; Single is also what
    /// Basic mode shows.
    /// </summary>
    public enum Layouts
    {
        Single,
        Columns,
        Rows,
    }
}
