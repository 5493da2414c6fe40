/*
 * Runs one two-way sync: both roots are scanned on two threads at once, every name is compared
 * with the record of the last sync, and each difference becomes an Item that is printed as the
 * plan and then carried out. Run wraps RunInner, which takes a lock file, walks the trees through
 * Walk and Entry (or WalkPaths when paths are named), performs every non-deletion before any
 * deletion, and retries failed items after a fresh look at each. The record tree is updated in
 * memory after every change and marked dirty; Save and MaybeSave write it, throttled by how long a
 * save takes. Copies land under a temporary name, are checked against the scan before and after,
 * and are announced to Own so they aren't taken for outside edits. Backups and conflict copies
 * keep what gets replaced or deleted.
 */
using System.Globalization;
using System.Security.Cryptography;

namespace NasSync.Engine;

/// <summary>
/// The engine of NAS Sync: the decision table, the copying, and the propagation of properties,
/// all behind one call, <see cref="Run" />.
/// </summary>
public sealed class SyncEngine
{
    /// <summary>
    /// Where this sync's log is kept. The engine never writes to the console or a file of
    /// its own; everything it says goes through here.
    /// </summary>
    private readonly IEngineOutput _out;

    private readonly SyncOptions o;

    /// <summary>
    /// The roots as the engine reads them.
    /// </summary>
    private readonly string[] _roots;

    /// <summary>
    /// One reader for each root.
    /// </summary>
    private readonly Scanner[] _scanners;

    /// <summary>
    /// Which roots were missing at the scan, and so may be made when something is copied there.
    /// </summary>
    private readonly bool[] _makeRoot = new bool[2];

    /// <summary>
    /// <c>true</c> when a record from an earlier sync was loaded.
    /// </summary>
    private bool _hasArchive;

    /// <summary>
    /// <c>true</c> when the record has changed and hasn't been written yet.
    /// </summary>
    private bool _dirty;

    /// <summary>
    /// Which roots held anything when this sync started.
    /// </summary>
    private readonly bool[] _hadSomething = new bool[2];

    /// <summary>
    /// Derived from the record folder and the two roots as the options give them, not from their
    /// extended forms in _roots.
    /// </summary>
    private readonly string _archivePath;

    /// <summary>
    /// The date embedded in conflict names.
    /// </summary>
    private readonly string _today;

    /// <summary>
    /// Filled in as the work goes on; Run adds the counters at the end and returns this same
    /// object.
    /// </summary>
    private readonly SyncResult _result = new();

    /// <summary>
    /// The record of the last sync as a tree keyed by folded names. It starts as an empty folder
    /// and is replaced only when a loaded record has a folder at its top; decisions read it, and
    /// every action that succeeds updates it in place.
    /// </summary>
    private ANode _archive = new(Kind.Dir);

    /// <summary>
    /// Decisions collected by Entry. RunInner and the retry loop take the list and reset it, so it
    /// only ever holds the round that is pending.
    /// </summary>
    private List<Item> _items = [];

    /// <summary>
    /// Everything left alone on purpose: conflicts, error items and failures of the skip kind. Any
    /// entry here makes the exit code at least 1.
    /// </summary>
    private readonly List<PathIssue> _skipped = [];

    /// <summary>
    /// Items whose action threw a failure that isn't a skip. The retry loop swaps it for a fresh
    /// list each round, and whatever remains at the end gives exit code 2.
    /// </summary>
    private List<Item> _failedItems = [];

    /// <summary>
    /// Display paths of files or folders that failed inside a folder copy. They count toward exit
    /// code 2 but are never retried, since they aren't items.
    /// </summary>
    private readonly List<string> _treeFailures = [];

    /// <summary>
    /// Top-level items whose folder copy skipped something inside it, each listed once.
    /// </summary>
    private readonly List<string> _partial = [];

    /// <summary>
    /// The folders that are never synced, as parsed from the options.
    /// </summary>
    private readonly List<LeftAlone> _leave;

    /// <summary>
    /// The moved paths, folded and sorted, made when first needed.
    /// </summary>
    private List<(string Key, string Path)>? _moved;

    /// <summary>
    /// Counts items whose action finished, property updates and deletions included, not only
    /// copies.
    /// </summary>
    private int _transferred;

    /// <summary>
    /// Counts single files that passed CopyFile, including each file inside a copied folder.
    /// </summary>
    private int _filesCopied;

    /// <summary>
    /// Transferred down to the byte, for <see cref="SyncResult.BytesCopied"/>.
    /// </summary>
    private long _bytesCopied;

    /// <summary>
    /// Starts at construction, so the first throttled save can't come before one interval has
    /// passed from then.
    /// </summary>
    private DateTime _lastSave = DateTime.UtcNow;

    /// <summary>
    /// How many times it has stayed open, for the one sync.
    /// </summary>
    private int _stayedOpen;

    /// <summary>
    /// Bytes from which a destination file is checked for being held open ahead of the copy.
    /// </summary>
    private const long LookFirst = 1048576;

    /// <summary>
    /// After this many files found held open, no more waiting for any of them.
    /// </summary>
    private const int MaxStayedOpen = 10;

    /// <summary>
    /// The shortest time, in seconds, between two saves of the record while a sync runs.
    /// </summary>
    private const double SaveEvery = 30;

    /// <summary>How often the record is written to disk while a sync is still running, so that a crash
    /// doesn't throw away the whole of a long sync. It's kept no more than once this often.</summary>
    private double _saveInterval = SaveEvery;

    /// <summary>
    /// Set by Attempt for the item it just ran and read straight after by Perform, which prints the
    /// end line and records the result only when it is true.
    /// </summary>
    private bool _done;

    /// <summary>Fingerprints computed this sync, for reports — re-used rather than recomputed.</summary>
    private int _fingerprints;

    /// <summary>
    /// Kept from Run so that every loop and wait below sees the stop request.
    /// </summary>
    private CancellationToken _ct;

    /// <summary>
    /// Held for the whole life of the sync, so that two of them never share one record.
    /// </summary>
    private FileStream? _lock;

    /// <summary>
    /// The network allowance that copies to and from non-local roots go through.
    /// </summary>
    public NasFlow Flow { get; init; } = new();

    /// <summary>
    /// Told about the engine's own changes on disk, so that they aren't taken for someone else's.
    /// </summary>
    public OwnChanges? Own { get; init; }

    /// <summary>
    /// Called at named points along the work, with the item, so a test can act there.
    /// </summary>
    internal Action<string, string>? Reached { get; set; }

    /// <summary>
    /// Does no disk work: the record folder and the lock are made in RunInner. When no record
    /// folder is given, a default under the local application data is written back into the options
    /// object.
    /// </summary>
    public SyncEngine(SyncOptions options, IEngineOutput? output = null)
    {
        o = options;
        // One listener, if nobody goes so far as to give the engine its own.
        _out = output ?? NullOutput.Instance;
        if (string.IsNullOrEmpty(o.ArchiveDir))
            o.ArchiveDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "NAS Sync", "Sync Records");
        // Every path built later is joined onto these extended forms of the roots.
        _roots = [PathX.Extended(o.Roots[0]), PathX.Extended(o.Roots[1])];
        // One reader for each root, each with its own rules about what it comes across.
        _scanners =
        [
            new Scanner(_roots[0], options.Ignores, options.TreatAsNetwork[0]),
            new Scanner(_roots[1], options.Ignores, options.TreatAsNetwork[1]),
        ];
        _archivePath = ArchiveFile.PathFor(o.ArchiveDir, o.Roots);
        // Each Leave entry parses into zero or more rules, flattened here into one list.
        _leave = [.. o.Leave.SelectMany(LeftAlone.Parse)];
        // Today from the options wins over the clock. The date is taken once, so every conflict
        // name in one sync carries the same date even if the sync runs past midnight.
        _today = o.Today ?? DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>The record of this sync, as it will be written. Where to look for it when
    /// saving didn't work out.</summary>
    public string ArchivePath => _archivePath;

    // ------------------------------------------------------------------
    // The main flow.
    // ------------------------------------------------------------------

    /// <summary>
    /// Brings the two roots back together and returns how it went. All that it has to say
    /// along the way is given to the listener.
    /// </summary>
    public SyncResult Run(CancellationToken ct = default)
    {
        _ct = ct;
        // A FatalException from anywhere in RunInner becomes exit code 3 with its message kept;
        // any other exception leaves Run, though the finally still releases the lock.
        try
        {
            _result.ExitCode = RunInner();
        }
        catch (FatalException x)
        {
            _out.Err("Fatal error: " + x.Message);
            _result.Fatal = x.Message;
            _result.ExitCode = 3;
        }
        finally
        {
            // Disposing the stream frees the lock file for the next sync, whether the run ended,
            // stopped or failed.
            _lock?.Dispose();
            _lock = null;
        }
        // The counters are copied out even after a fatal error, so the caller sees what was done
        // before it.
        _result.Stopped = ct.IsCancellationRequested;
        _result.Transferred = _transferred;
        _result.FilesCopied = _filesCopied;
        _result.BytesCopied = _bytesCopied;
        // The scanners count the links they leave alone, so the two sides' counts are added.
        _result.LinksLeftAlone = _scanners[0].Links + _scanners[1].Links;
        _result.Fingerprints = _fingerprints;
        _result.FoldersRead = _scanners[0].FoldersRead + _scanners[1].FoldersRead;
        _result.Skipped.AddRange(_skipped);
        _result.Partial.AddRange(_partial);
        _result.OwnKept = Own?.Kept ?? false;
        return _result;
    }

    /// <summary>
    /// Writes the record to disk if anything has changed since it was last written.
    /// </summary>
    private void Save()
    {
        // Nothing is written while the record is unchanged. A failed write leaves _dirty set, so
        // the next MaybeSave or the final Save tries again and RecordSaved reports false.
        if (!_dirty) return;
        var started = DateTime.UtcNow;
        if (ArchiveFile.Save(_archive, _archivePath)) _dirty = false;
        // _lastSave moves even when writing failed, so a failing disk is tried again at the
        // interval rather than after every item. Example: a save that took 3 seconds sets the
        // interval to 60 seconds; one that took 0.5 seconds gives 10, which the floor raises to
        // 30.
        _lastSave = DateTime.UtcNow;
        // How long this takes is how often it's dared to be done: saving never takes more than
        // a twentieth of the time between two saves.
        _saveInterval = Math.Max(SaveEvery, 20 * (_lastSave - started).TotalSeconds);
    }

    /// <summary>
    /// Saves the record only once things have been changed on disk for a while. Called after
    /// each item and after each file copied inside a folder.
    /// </summary>
    private void MaybeSave()
    {
        // Called after each item and after each file in a folder copy; it writes only when there
        // is something unsaved and the interval has passed since the last attempt.
        if (_dirty && (DateTime.UtcNow - _lastSave).TotalSeconds >= _saveInterval) Save();
    }

    // ------------------------------------------------------------------
    // Printing.
    // ------------------------------------------------------------------

    private static string Clock() => DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Pads with spaces to n characters but never cuts a longer string, so a long label just pushes
    /// the rest of the line to the right.
    /// </summary>
    private static string Pad(string s, int n) => s.Length >= n ? s : s + new string(' ', n - s.Length);

    /// <summary>
    /// Writes down what's going to happen, lining the decisions up in a tidy column.
    /// </summary>
    private void PrintPlan(List<Item> list)
    {
        // Each line is side A's label in 8 columns, the arrow, side B's label in 10 columns and
        // the display path. The same line goes into the result's plan and to the listener, and the
        // reason is printed beneath it for error items only.
        foreach (var it in list)
        {
            var line = $"{Pad(it.Labels[0], 8)} {it.Arrow} {Pad(it.Labels[1], 10)} {it.Show}  ";
            _result.Plan.Add(line);
            _out.Out(line);
            if (it.Action == ActionKind.Error) _out.Out(it.Why);
        }
    }

    private void Summary()
    {
        // Failed items and failures inside folder copies are listed together; the sync is called
        // complete only when both are empty, so skips and partial transfers don't make it
        // incomplete.
        var failed = _failedItems.Select(i => i.Show).Concat(_treeFailures).ToList();
        var all = failed.Count == 0;
        // Example: with 1 transferred, no partials, 2 skipped and nothing failed, the text reads
        // "1 item transferred, 2 skipped, 0 failed".
        var text =
            $"{_transferred} item{(_transferred == 1 ? "" : "s")} transferred, " +
            (_partial.Count > 0 ? $"{_partial.Count} partially transferred, " : "") +
            $"{_skipped.Count} skipped, {failed.Count} failed";
        _out.Err($"Synchronization {(all ? "complete" : "incomplete")} at {Clock()}  ({text})");
        foreach (var (show, why) in _skipped) _out.Err($"  skipped: {show} ({why})");
        foreach (var show in _partial) _out.Err("  partially transferred: " + show);
        foreach (var show in failed) _out.Err("  failed: " + show);
    }

    /// <summary>
    /// Used for a root whose scan returned nothing: an empty folder with an ordinal map, so the
    /// walk sees every name on the other side as present there only.
    /// </summary>
    private static SNode EmptyRoot() => new("", "", Kind.Dir) { Kids = new Dictionary<string, SNode>(StringComparer.Ordinal) };

    // ------------------------------------------------------------------
    // The run itself.
    // ------------------------------------------------------------------

    /// <summary>
    /// The whole sync from reading the record to printing the summary, with every kind of
    /// stop handled here and not beneath.
    /// </summary>
    private int RunInner()
    {
        // Without a folder for the record there's nothing to do here at all.
        try { Directory.CreateDirectory(o.ArchiveDir); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { throw new FatalException("can't make the folder " + o.ArchiveDir); }
        // The lock file is opened with no sharing and held in _lock until Run's finally. A second
        // sync of the same roots fails here with the in-use case and stops as fatal before
        // anything on disk is touched.
        try
        {
            _lock = new FileStream(ArchiveFile.LockPathFor(o.ArchiveDir, o.Roots),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException ex) when (FileOps.IsInUse(ex))
        { throw new FatalException("Warning: the archives are locked. Another sync of these folders is running."); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { throw new FatalException("can't open the lock file in " + o.ArchiveDir + ": " + ex.Message); }
        // A loaded record counts only when its top is a folder; otherwise, or when IgnoreRecord is
        // set, the sync runs as a first sync against an empty record.
        if (!o.IgnoreRecord && ArchiveFile.Load(_archivePath) is { Kind: Kind.Dir } loaded)
        {
            _archive = loaded;
            _hasArchive = true;
        }

        // -------- The scan (both roots are read at once). --------
        var deep = o.Paths.Count == 0;
        // Each thread writes only its own slot. The first exception from either is kept under a
        // lock, and a later one from the other thread is dropped.
        SNode?[] scans = [null, null];
        Exception? scanError = null;
        var threads = new Thread[2];
        for (var s = 0; s < 2; s++)
        {
            int side = s;
            // Each scan thread gets a 64 MiB stack and runs in the background, so it doesn't keep
            // the process alive on its own.
            threads[side] = new Thread(() =>
            {
                try { scans[side] = _scanners[side].ScanRoot(_ct, deep); }
                catch (Exception x) { lock (threads) { scanError ??= x; } }
            }, 64 << 20) { IsBackground = true, Name = "NAS Sync scan " + side };
            threads[side].Start();
        }
        // Both scans are waited for before any error is looked at, so neither thread is still
        // reading when the run stops.
        foreach (var t in threads) t.Join();
        // A fatal error from a scan is rethrown as it is; any other is wrapped so Run reports it
        // as fatal with its message.
        if (scanError is FatalException fatal) throw fatal;
        if (scanError is not null) throw new FatalException(scanError.Message);
        // A stop during the scan gives exit code 3 with no plan and nothing done.
        if (_ct.IsCancellationRequested) return 3;
        // A null scan means the root wasn't there; it is read as empty here and checked against
        // the record further down.
        var rootA = scans[0] ?? EmptyRoot();
        var rootB = scans[1] ?? EmptyRoot();
        // An error on a root itself ends the sync with exit code 1, after the error is shown as
        // the only plan line and recorded as a skip. When both roots have one, the first root's
        // error wins.
        if ((rootA.Error ?? rootB.Error) is { } rootError)
        {
            _out.Out("         error                ");
            _out.Out(rootError);
            _out.Err("[ERROR] Skipping \n  " + rootError);
            _skipped.Add(new("", rootError));
            _result.ScanErrors.Add(PathX.Display((rootA.Error is not null) ? _roots[0] : _roots[1]));
            Summary();
            return 1;
        }

        // Whether the record knows of anything under the roots that isn't ignored.
        bool WasThere(string k) => !o.Ignores.Matches(k, k);
        // known is true only when a record was loaded and holds at least one top-level name that
        // the ignore rules don't match.
        var known = _hasArchive
            && (_archive.Kids?.Keys.Any(WasThere) ?? false);
        // True when the other root is to be made like this one and deletions there are allowed.
        bool MissingSide(int side) => o.Force == side && !o.NoDeletion.Contains(1 - side);
        // A root counts as empty when it has no kids at all, a missing root read as empty
        // included.
        var emptyA = rootA.Kids is null || rootA.Kids.Count == 0;
        var emptyB = rootB.Kids is null || rootB.Kids.Count == 0;
        // With ConfirmBigDel, when exactly one root is empty and either the record knew of things
        // or a Force from the empty side may delete on the other, the sync stops with exit code 3
        // before any plan. Example: A emptied while the record has names gives emptyA true, emptyB
        // false, known true, so EmptiedSide is 0.
        if (o.ConfirmBigDel && (emptyA != emptyB) && (known || MissingSide(emptyA ? 0 : 1)))
        {
            _result.EmptiedSide = emptyA ? 0 : 1;
            _out.Out("Aborting...");
            _out.Err("The root of one of the replicas has been completely emptied.\nSyncing now could delete everything in the other replica.\n");
            _result.Emptied = true;
            return 3;
        }
        for (var side = 0; side < 2; side++)
        {
            if (scans[side] is null)
            {
                // A missing root is fatal where the record knew something there, or where the
                // other root would be made like it.
                if (known || MissingSide(side))
                    throw new FatalException(PathX.Display(_roots[side]) + ": " + Native.ErrorText(Native.ERROR_PATH_NOT_FOUND));
            }
            // A missing root that gets past the check above may be made when something is first
            // copied to it; EnsureRoot reads this flag.
            _makeRoot[side] = scans[side] is null;
            // Lets RootAnswers later tell a root that looks emptied from one that was empty from
            // the start.
            _hadSomething[side] = scans[side]?.Kids is { Count: > 0 };
        }
        // Without a record yet, one is written at the end.
        if (!_hasArchive) _dirty = true;
        // With no named paths the whole trees are walked from the top of the record; otherwise
        // only the named paths are.
        if (deep) Walk(rootA, rootB, _archive, "", "", "");
        else WalkPaths(rootA, rootB);

        // -------- Making the plan. --------
        var list = _items.OrderBy(i => i.Group).ThenBy(i => i.Show, StringComparer.Ordinal).ToList();
        // The plan is sorted by group, so error items (group 0) come first, then conflicts, skips
        // and two-sided changes (group 1), then one-sided changes (group 2), each group by display
        // path in ordinal order. _items is then cleared so the retries can collect fresh decisions
        // in it.
        _items = [];
        PrintPlan(list);

        // -------- Doing the work. --------
        _out.Planned(list.Count(i => !i.IsSkip));
        // When every item is a skip or an error, the record is still saved, since the walk may
        // have updated stamps or dropped names gone from both sides. An empty plan is a clean exit
        // 0; a plan of skips only gives 1.
        if (!list.Any(i => !i.IsSkip))
        {
            Save();
            _result.RecordSaved = !_dirty;
            if (list.Count == 0) return 0;
            _out.Out("No updates to propagate");
            foreach (var it in list)
                if (it.IsSkip) _skipped.Add(new(it.Show, it.Why));
            Summary();
            return 1;
        }
        // Deletions all run after every copy and property change, whatever the plan's order; a
        // stop request ends each pass at the next item.
        foreach (var it in list.Where(i => !i.IsDelete))
        {
            if (_ct.IsCancellationRequested) break;
            Perform(it);
        }
        foreach (var it in list.Where(i => i.IsDelete))
        {
            if (_ct.IsCancellationRequested) break;
            Perform(it);
        }
        int n = 0;
        // Each retry round prints the summary so far, waits a second (less if stopped), rescans
        // just the failed items and performs whatever new decisions come out, for at most Retry
        // rounds. Example: with Retry 2 and items still failing after the second round, the loop
        // ends and they are reported as failed.
        while (_failedItems.Count > 0 && n < o.Retry && !_ct.IsCancellationRequested)
        {
            n++;
            Summary();
            // The failed list is swapped out before the wait, so items that fail again in this
            // round collect in a fresh list for the next.
            var again = _failedItems;
            _failedItems = [];
            _ct.WaitHandle.WaitOne(1000);
            // LookAgain puts new decisions into _items and puts items it can't decide on again
            // straight back into _failedItems.
            LookAgain(again);
            var items = _items;
            _items = [];
            PrintPlan(items);
            foreach (var it in items.Where(i => !i.IsDelete))
            {
                if (_ct.IsCancellationRequested) break;
                Perform(it);
            }
            foreach (var it in items.Where(i => i.IsDelete))
            {
                if (_ct.IsCancellationRequested) break;
                Perform(it);
            }
        }
        // The last save runs even after a stop, so the record keeps whatever did finish;
        // RecordSaved says whether it got written.
        Save();
        _result.RecordSaved = !_dirty;
        // A stop returns 3 before the failures are put into the result and before the summary.
        if (_ct.IsCancellationRequested) return 3;
        foreach (var it in _failedItems)
            _result.Failed.Add(new(it.Show, it.Why) { Deleting = it.IsDelete });
        Summary();
        // Failures give 2, skips or partial transfers 1, a clean run 0.
        return (_failedItems.Count > 0 || _treeFailures.Count > 0) ? 2
            : (_skipped.Count != 0 || _partial.Count != 0) ? 1
            : 0;
    }

    /// <summary>
    /// Looks at the named items again, a fresh scan apiece, and puts down new decisions
    /// where the facts have changed since the first one.
    /// </summary>
    private void LookAgain(List<Item> again)
    {
        // Each failed item is scanned again on both sides, its own entry only, not its whole
        // folder.
        var fresh = again
            .Select(it => (it, a: Rescan(it, 0), b: Rescan(it, 1)))
            .ToList();
        // Whether each root answers is asked once, not for every item.
        var answers = new[] { RootAnswers(0), RootAnswers(1) };
        // "Gone" isn't the same as "no answer from that root", so that a name that went
        // missing while its root didn't answer is tried again rather than being crossed out.
        bool definitely((SNode?, int) look, int side) => look.Item1 is not null
            || (Native.IsNotThere(look.Item2) && answers[side]);
        // An item is decided again only when both sides give a definite answer: a node, or
        // not-there while that root still answers. Example: a file gone from B while B's root
        // lists fine is taken as deleted; the same with B's root not answering keeps the item
        // failed.
        foreach (var item in fresh)
        {
            var it = item.it;
            // Remembers where this item's new decisions start in _items, so they can be taken
            // back.
            var before = _items.Count;
            if (definitely(item.a, 0) && definitely(item.b, 1))
            {
                // Entry runs with the item's saved parent and paths, so the record is updated
                // where the first decision put it; when nothing is left to do it adds no item and
                // the old one is simply done.
                Entry(it.Key, item.a.Item1, item.b.Item1, it.Parent, it.ParentRel[0], it.ParentRel[1], it.ParentKey);
                // A delete may stay a delete on retry, and anything else may turn into anything
                // but a delete; otherwise the new decisions are removed and the item is failed
                // again.
                if (it.IsDelete || !_items.Skip(before).Any(x => x.IsDelete)) continue;
                // A retry that now turns into a delete is taken back and counts as failed.
                _items.RemoveRange(before, _items.Count - before);
            }
            _failedItems.Add(it);
        }
    }

    private (SNode?, int) Rescan(Item it, int side)
    {
        // Scans the single entry at the item's path on one side, keyed as in the first scan. The
        // error code comes back beside the node, so LookAgain can tell not-there from no answer.
        var name = PathX.FileName(it.Rel[side]);
        return (_scanners[side].ScanEntry(PathX.Join(_roots[side], it.Rel[side]), name, it.Key, it.RelKey, _ct, out var error), error);
    }

    // ------------------------------------------------------------------
    // Walking only the named paths.
    // ------------------------------------------------------------------

    private void WalkPaths(SNode rootA, SNode rootB)
    {
        // Each named path is followed down one name at a time through both scans and the record.
        // It stops at its last name, where either side isn't a readable folder, or at an ignored
        // or temporary name; where it stops becomes a Spot.
        var spots = new List<Spot>();
        foreach (var path in o.Paths)
        {
            SNode[] here = [rootA, rootB];
            var parent = _archive;
            string relA = "", relB = "", parentKey = "";
            // Paths are split on forward slashes; a path whose first name is temporary or ignored
            // adds no Spot at all.
            var names = path.Split('/');
            for (var p = 0; p < names.Length; p++)
            {
                var name = names[p];
                // Names are folded into keys, the way the scans and the record key their kids.
                var key = Names.Fold(name);
                var relKey = PathX.JoinKey(parentKey, key);
                if (Scanner.IsTempName(name) || o.Ignores.Matches(key, relKey)) break;
                var a = here[0].Kids?.GetValueOrDefault(key);
                var b = here[1].Kids?.GetValueOrDefault(key);
                // Stopping where either side isn't a folder leaves the whole entry there to Entry.
                // Example: for a/b/c where b is a file on B, the walk stops at b and a Spot is
                // made for b.
                if (p == names.Length - 1 || a is not { Kind: Kind.Dir, Error: null } || b is not { Kind: Kind.Dir, Error: null })
                {
                    spots.Add(new Spot(key, a, b, parent, relA, relB, parentKey, relKey));
                    break;
                }
                var nextA = PathX.JoinRel(relA, a.Name);
                var nextB = PathX.JoinRel(relB, b.Name);
                foreach (var (side, node, rel) in new[] { (0, a, nextA), (1, b, nextB) })
                {
                    // A folder whose kids weren't read yet is read now, once, so later paths
                    // through the same folder reuse what was read.
                    if (node.Kids is null)
                    {
                        var read = _scanners[side].ScanFolder(PathX.Join(_roots[side], rel), relKey, _ct);
                        node.Kids = read.Kids;
                        node.Error = read.Error;
                    }
                }
                // A folder that couldn't be read becomes the Spot itself, and Entry turns its
                // error into an error item.
                if (a.Error is not null || b.Error is not null)
                {
                    spots.Add(new Spot(key, a, b, parent, relA, relB, parentKey, relKey));
                    break;
                }
                // The record gets a folder node for each folder passed through, made when it's
                // missing or of another kind, so the decisions below have a place to land.
                var next = parent.Kids?.GetValueOrDefault(key);
                if (next is not { Kind: Kind.Dir })
                {
                    next = new ANode(Kind.Dir);
                    if (parent.Kids is not null) parent.Kids[key] = next;
                    _dirty = true;
                }
                here = [a, b];
                parent = next;
                relA = nextA;
                relB = nextB;
                parentKey = relKey;
            }
        }
        // Shallowest first, so that a path inside one already taken isn't taken twice.
        var done = new HashSet<string>(StringComparer.Ordinal);
        // Spots are taken by depth, counted as slashes in the key, and each is passed over when it
        // or any folder above it was already taken. Example: with a and a/b both named, a is taken
        // first, and a/b is then passed over because the prefix a is done.
        foreach (var spot in spots.OrderBy(s => s.RelKey.Count(c => c == '/')))
        {
            var prefix = "";
            var under = false;
            foreach (var part in spot.RelKey.Split('/'))
            {
                prefix = PathX.JoinKey(prefix, part);
                if (done.Contains(prefix))
                {
                    under = true;
                    break;
                }
            }
            if (under) continue;
            done.Add(spot.RelKey);
            // Before Entry decides on a spot, each side present there is passed to its own
            // scanner's Deepen with its full path and key.
            if (spot.A is not null)
                _scanners[0].Deepen(spot.A, PathX.Join(_roots[0], PathX.JoinRel(spot.RelA, spot.A.Name)), spot.RelKey, _ct);
            if (spot.B is not null)
                _scanners[1].Deepen(spot.B, PathX.Join(_roots[1], PathX.JoinRel(spot.RelB, spot.B.Name)), spot.RelKey, _ct);
            Entry(spot.Key, spot.A, spot.B, spot.Parent, spot.RelA, spot.RelB, spot.ParentKey);
        }
    }

    // ------------------------------------------------------------------
    // Doing one item.
    // ------------------------------------------------------------------

    private void Perform(Item it)
    {
        // Skips and error items only report and record the skip. Copies, property changes and
        // deletions run through Attempt, and the end line and the result entry come only when
        // Attempt marked the item done.
        switch (it.Action)
        {
            case ActionKind.Skip:
                _out.Err("[CONFLICT] Skipping " + it.Show + "\n  " + it.Why);
                _skipped.Add(new(it.Show, it.Why));
                break;
            case ActionKind.Error:
                _out.Err("[ERROR] Skipping " + it.Show + "\n  " + it.Why);
                _skipped.Add(new(it.Show, it.Why));
                break;
            case ActionKind.Copy:
            {
                var from = it.Side;
                var src = it.Nodes[from];
                // An item with no source node does nothing and isn't counted.
                if (src is null) return;
                // Reported as updating when a file replaces a file, and as copying otherwise,
                // folders and a file over a folder included.
                var what = src.Kind == Kind.File && it.Nodes[1 - from]?.Kind == Kind.File ? "Updating file" : "Copying";
                _out.Err($"[BGN] {what} {it.Show} from {PathX.Display(_roots[from])} to {PathX.Display(_roots[1 - from])}");
                Attempt(it, () => PerformCopy(it, from, src));
                if (_done)
                {
                    _out.Err("[END] " + what + " " + it.Show);
                    // Copied records the side that received the item.
                    _result.Copied.Add(new ConflictCopy(1 - from, it.Show));
                }
                break;
            }
            case ActionKind.Props:
                _out.Err($"[BGN] Copying properties for {it.Show} from {PathX.Display(_roots[it.Side])} to {PathX.Display(_roots[1 - it.Side])}");
                Attempt(it, () => PerformProps(it, it.Side));
                if (_done)
                {
                    _out.Err("[END] Copying properties for " + it.Show);
                    _result.DatesSet.Add(it.Show);
                }
                break;
            case ActionKind.Delete:
                _out.Err("[BGN] Deleting " + it.Show + " from " + PathX.Display(_roots[it.Side]));
                Attempt(it, () => PerformDelete(it, it.Side));
                if (_done)
                {
                    _out.Err("[END] Deleting " + it.Show);
                    _result.Deleted.Add(new ConflictCopy(it.Side, it.Show));
                }
                break;
        }
        // A throttled save after every item, whatever its outcome.
        MaybeSave();
    }

    /// <summary>
    /// EngineException says whether the failure is a skip: skips go to _skipped and are never
    /// retried, while other failures, and any other exception except running out of memory, put the
    /// item in _failedItems with its reason for the retry loop. A failure after a stop request is
    /// recorded nowhere.
    /// </summary>
    private void Attempt(Item it, Action work)
    {
        try
        {
            work();
            _done = true;
            // An item counts as transferred only when its work returned normally.
            _transferred++;
        }
        catch (EngineException x)
        {
            _done = false;
            if (_ct.IsCancellationRequested) return;
            if (x.Skip)
            {
                _skipped.Add(new(it.Show, x.Text) { Deleting = it.IsDelete });
                _out.Err("[ERROR] Skipping " + it.Show + "\n  " + x.Text);
            }
            else
            {
                _out.Out("Failed [" + it.Show + "]: " + x.Text);
                it.Why = x.Text;
                _failedItems.Add(it);
            }
        }
        catch (Exception x) when (x is not OutOfMemoryException)
        {
            _done = false;
            if (_ct.IsCancellationRequested) return;
            // Messages of exceptions other than EngineException pass through FileOps.Clean before
            // they are shown and stored.
            var why = FileOps.Clean(x.Message);
            _out.Out("Failed [" + it.Show + "]: " + why);
            it.Why = why;
            _failedItems.Add(it);
        }
    }

    /// <summary>
    /// For failures inside a folder copy: counted toward exit code 2 and put in the result at once,
    /// since there is no item to retry.
    /// </summary>
    private void TreeFailure(string show, string why)
    {
        _out.Out("Failed [" + show + "]: " + why);
        _treeFailures.Add(show);
        _result.Failed.Add(new(show, why));
    }

    /// <summary>
    /// Records a skip inside a folder copy and marks the top item as partly transferred, listing
    /// each top item only once.
    /// </summary>
    private void TreeSkip(string show, string why, Item top)
    {
        _skipped.Add(new(show, why));
        _out.Err("[ERROR] Skipping " + show + "\n  " + why);
        if (!_partial.Contains(top.Show)) _partial.Add(top.Show);
    }

    private void CheckName(string name, string show, int side)
    {
        // Only a destination the scanner calls local is checked for names Windows can't hold; the
        // failure is a skip, so it isn't retried.
        if (!_scanners[side].Local) return;
        if (Names.WindowsProblem(name) is { } problem)
            throw new EngineException(show + " wasn't copied to this PC: " + problem, true);
    }

    /// <summary>
    /// Turns a full path under a root into a root-relative path with forward slashes, dropping the
    /// root and the separator after it. Example: with root D:\Sync, the path D:\Sync\a\b.txt gives
    /// a/b.txt.
    /// </summary>
    private string RelOf(int side, string path) =>
        path.Substring(_roots[side].TrimEnd('\\').Length + 1).Replace('\\', '/');

    /// <summary>
    /// These pass the engine's own changes to Own, when there is one, by root-relative path.
    /// </summary>
    private void Puts(int side, string path, long size) => Own?.Put(side, RelOf(side, path), size);

    private void Goes(int side, string path) => Own?.Go(side, RelOf(side, path));

    private void Comes(int side, string path) => Own?.Come(side, RelOf(side, path));

    private void NotDone(int side, string path) => Own?.NotDone(side, RelOf(side, path));

    /// <summary>
    /// Announces a change on disk, makes it, and takes the announcement back if it failed.
    /// </summary>
    private void Doing(Action change, int side, string? goes = null, string? comes = null, string? puts = null, long size = 0)
    {
        // Announcements are made before the change, so nothing watching the disk sees the change
        // unannounced. On any failure each announced path is withdrawn and the exception goes on.
        if (comes is not null) Comes(side, comes);
        if (goes is not null) Goes(side, goes);
        if (puts is not null) Puts(side, puts, size);
        try
        {
            change();
        }
        catch
        {
            foreach (var path in new[] { puts, comes, goes }.OfType<string>()) NotDone(side, path);
            throw;
        }
        // Own.Done is called only after a change that was given a goes path.
        if (goes is not null) Own?.Done();
    }

    // ------------------------------------------------------------------
    // Copying.
    // ------------------------------------------------------------------

    private void PerformCopy(Item it, int s, SNode src)
    {
        // d is the destination side. The paths on each side are built from that side's own
        // relative path, since each side's relative path is built from its own name.
        var d = 1 - s;
        var dst = it.Nodes[d];
        var srcPath = PathX.Join(_roots[s], it.Rel[s]);
        var dstPath = PathX.Join(_roots[d], it.Rel[d]);
        // The destination root is made here when the scan found it missing and allowed that.
        EnsureRoot(d);
        var dir = PathX.Parent(dstPath);
        // When the loser is to be kept but nothing is at the destination, the copy itself is
        // what's kept: it lands under a conflict name marked as deleted, so that side's delete
        // still stands and the changed version sits beside it.
        var asConflict = it.KeepLoser && dst is null;
        var name = asConflict ? ConflictName(src.Name, it, true) : PathX.FileName(dstPath);
        var to = PathX.Join(dir, name);
        CheckName(name, it.Show, d);
        switch (src.Kind)
        {
            case Kind.File:
            {
                // The file is written to a temporary name in the destination folder and renamed
                // into place only after the checks, so a failure never leaves a half-written file
                // under the real name; the finally removes the temporary file whenever it wasn't
                // placed.
                var tmp = PathX.Join(dir, FileOps.TempName(name));
                var placed = false;
                try
                {
                    // The source is checked against its scan first: a newer stamp with the same
                    // size is taken on, while a missing, resized or older file fails as modified.
                    Refresh(src, srcPath, it.Show, s);
                    // A destination file that's held open fails before any bytes are copied, once
                    // either the source or the destination is 1 MiB or more.
                    if (dst is { Kind: Kind.File } && Math.Max(src.Size, dst.Size) >= LookFirst && FileOps.HeldOpen(dstPath))
                        throw FileOps.NotReplaced(dstPath);
                    // The copy gets the record's date when the source content is unchanged since
                    // the record, so a stamp that drifted within a second doesn't move the
                    // recorded date.
                    var date = AgreedDate(src, it.Parent.Kids?.GetValueOrDefault(it.Key), s);
                    var fp = CopyFile(srcPath, src, it.Show, tmp, date, d);
                    // The destination is checked again after the copy, which may have taken long;
                    // anything changed there fails the item rather than being overwritten.
                    CheckDest(dstPath, dst, it.Show, d, it.RelKey);
                    // Vacate backs up, keeps a conflict copy, and for a file leaves the old one in
                    // place to be replaced by the rename; kept and marked tell what to undo if
                    // placing fails.
                    var kept = Vacate(dstPath, dst, it, d, true, out var marked);
                    Reached?.Invoke("placing", it.Show);
                    // Replacing under the same name is announced as a put with the new size; a
                    // conflict name is announced as a new path.
                    if (to == dstPath) Puts(d, to, src.Size);
                    else Comes(d, to);
                    try
                    {
                        Place(tmp, to, dstPath, dst, it, d);
                    }
                    catch (EngineException)
                    {
                        // When placing fails, the announcement is withdrawn, and the conflict copy
                        // and a cleared read-only mark are undone where the destination is still
                        // the old file.
                        NotDone(d, to);
                        Unkeep(kept, dstPath, dst);
                        if (marked) MarkAgain(dstPath, dst!);
                        throw;
                    }
                    placed = true;
                    // The record node takes the new fingerprint, the same seconds for both sides,
                    // and the source's stamp as refreshed before the copy.
                    var node = new ANode(Kind.File) { Size = src.Size, Fp = fp, Times = [date.Sec, date.Sec] };
                    node.Stamps[s] = src.Stamp;
                    // For a conflict copy the destination stamp isn't recorded, since the record's
                    // name on that side doesn't refer to the conflict name.
                    var settled = SettledStamp(to, date, d);
                    if (!asConflict) node.Stamps[d] = settled;
                    it.Parent.Kids![it.Key] = node;
                    _dirty = true;
                    if (asConflict)
                        _result.ConflictCopies.Add(new ConflictCopy(d, PathX.JoinRel(it.ParentRel[d], name)));
                }
                finally
                {
                    if (!placed) TryDelete(tmp);
                }
                break;
            }
            case Kind.Dir:
            {
                // A folder is made under its real name, filled file by file, and only then renamed
                // to a conflict name when one is asked for; the record gets a fresh folder node
                // whose kids are added as each file lands.
                CheckDest(dstPath, dst, it.Show, d, it.RelKey);
                Vacate(dstPath, dst, it, d, false, out _);
                // old is the record's previous node, used for each file's agreed date and, for a
                // conflict copy, put back if the record can't be saved.
                var old = it.Parent.Kids?.GetValueOrDefault(it.Key);
                var node = new ANode(Kind.Dir);
                if (asConflict)
                {
                    // For a conflict copy the name is checked for the destination, and the fresh
                    // node must be saved to disk before anything is made; if that save fails, the
                    // old node goes back and the item is skipped.
                    CheckName(src.Name, it.Show, d);
                    Forget(it, old, node);
                }
                MakeDir(dstPath);
                it.Parent.Kids![it.Key] = node;
                _dirty = true;
                // CopyKids returns false when anything inside was skipped or failed.
                var whole = CopyKids(src, srcPath, dstPath, it.Show, node, old, s, it);
                if (asConflict)
                {
                    // Only a whole copy is renamed to the conflict name, with up to five tries;
                    // the destination side's stamps under it are then cleared in the record, as
                    // the real name no longer holds it.
                    if (whole && RenamedWhole(dstPath, to, d))
                    {
                        ForgetStamps(node, d);
                        _result.ConflictCopies.Add(new ConflictCopy(d, PathX.JoinRel(it.ParentRel[d], name)));
                        return;
                    }
                    // Otherwise the folder stays under its real name on both sides, and the item
                    // still counts as done.
                    _out.Err(it.Show + " was deleted on one side and changed on the other. It's on both again: it couldn't be kept whole under a conflict name.");
                    return;
                }
                break;
            }
            default:
                // Anything other than a file or a folder, a link included, fails the item.
                throw new EngineException("path " + PathX.Display(srcPath) + " has unknown file type", false);
        }
    }

    /// <summary>
    /// Puts a fresh node in the record and saves it at once; where that can't be saved, the
    /// old node goes back and the item is skipped.
    /// </summary>
    private void Forget(Item it, ANode? old, ANode now)
    {
        // The record is saved at once; _dirty still set after Save means the write failed.
        it.Parent.Kids![it.Key] = now;
        _dirty = true;
        Save();
        if (!_dirty) return;
        if (old is null) it.Parent.Kids.Remove(it.Key);
        else it.Parent.Kids[it.Key] = old;
        throw new EngineException(it.Show + " was deleted on one side and changed on the other, and the record of this sync can't be saved. It's tried again at the next run.", true);
    }

    private static void ForgetStamps(ANode n, int side)
    {
        // Clearing one side's stamps through the whole subtree makes the next sync's stamp
        // comparison fail there and fall through to size, fingerprint and date.
        n.Stamps[side] = default;
        foreach (var c in (n.Kids ?? new Dictionary<string, ANode>()).Values) ForgetStamps(c, side);
    }

    private bool RenamedWhole(string from, string to, int side)
    {
        // Both the new name and the removal of the old one are announced before the rename. There
        // are up to five tries 200 ms apart; a stop or the fifth failure withdraws both and
        // returns false.
        Comes(side, to);
        Goes(side, from);
        for (var look = 1; ; look++)
        {
            try
            {
                Rename(from, to, false, true, 1);
                Own?.Done();
                return true;
            }
            catch (EngineException)
            {
                if (look == 5 || _ct.WaitHandle.WaitOne(200))
                {
                    NotDone(side, to);
                    NotDone(side, from);
                    return false;
                }
            }
        }
    }

    /// <summary>
    /// Copies a scanned folder's kids into a folder already made, in ordinal key order, adding a
    /// record node for each folder made and each file placed. Problems with single kids are skipped
    /// or failed on their own and mark the top item partial; only a stop ends the whole copy.
    /// </summary>
    private bool CopyKids(SNode dir, string srcPath, string dstPath, string show, ANode node, ANode? old, int s, Item top)
    {
        var d = 1 - s;
        var whole = true;
        foreach (var kid in (dir.Kids ?? NoKids).Values.OrderBy(k => k.Key, StringComparer.Ordinal))
        {
            if (_ct.IsCancellationRequested) throw new EngineException("Stopped", false);
            var kidShow = PathX.JoinRel(show, kid.Name);
            var from = PathX.Join(srcPath, kid.Name);
            var to = PathX.Join(dstPath, kid.Name);
            var oldKid = old?.Kids?.GetValueOrDefault(kid.Key);
            // A kid the scan couldn't read is skipped with the scan's error.
            if (kid.Error is { } error)
            {
                TreeSkip(kidShow, error, top);
                whole = false;
                continue;
            }
            // Names a local destination can't hold are skipped one by one here rather than failing
            // the whole folder.
            if (_scanners[d].Local && Names.WindowsProblem(kid.Name) is { } problem)
            {
                TreeSkip(kidShow, kidShow + " wasn't copied to this PC: " + problem, top);
                whole = false;
                continue;
            }
            switch (kid.Kind)
            {
                case Kind.Dir:
                    try
                    {
                        // A folder that can't be made fails with everything under it left out.
                        MakeDir(to);
                    }
                    catch (EngineException x)
                    {
                        TreeFailure(kidShow, x.Text);
                        whole = false;
                        continue;
                    }
                    // The folder's node goes into the record before its contents, so files saved
                    // by MaybeSave along the way have a parent there.
                    var sub = new ANode(Kind.Dir);
                    node.Kids![kid.Key] = sub;
                    _dirty = true;
                    // whole stays true only when every level below was whole too.
                    whole &= CopyKids(kid, from, to, kidShow, sub, oldKid, s, top);
                    break;
                case Kind.File:
                    // Each file goes through a temporary name as single files do, but without a
                    // destination check, since this sync just made the folder.
                    var tmp = PathX.Join(dstPath, FileOps.TempName(kid.Name));
                    try
                    {
                        Refresh(kid, from, kidShow, s);
                        var date = AgreedDate(kid, oldKid, s);
                        FP fp;
                        var copied = false;
                        try
                        {
                            fp = CopyFile(from, kid, kidShow, tmp, date, d);
                            copied = true;
                            Reached?.Invoke("within", kidShow);
                            Puts(d, to, kid.Size);
                            // The rename doesn't replace, so a file already there under the name
                            // makes it fail.
                            Rename(tmp, to, false, false, 3);
                        }
                        catch
                        {
                            // The put is withdrawn only when it was announced, which happens after
                            // the copy; the temporary file is removed on every failure.
                            if (copied) NotDone(d, to);
                            TryDelete(tmp);
                            throw;
                        }
                        var made = new ANode(Kind.File) { Size = kid.Size, Fp = fp, Times = [date.Sec, date.Sec] };
                        made.Stamps[s] = kid.Stamp;
                        made.Stamps[d] = SettledStamp(to, date, d);
                        node.Kids![kid.Key] = made;
                        _dirty = true;
                        // A throttled save after each file, so a long folder copy is recorded as
                        // it goes.
                        MaybeSave();
                    }
                    catch (EngineException x)
                    {
                        // A stop goes on up and ends the whole copy; any other failure affects
                        // just this file.
                        if (_ct.IsCancellationRequested) throw;
                        whole = false;
                        if (x.Skip) TreeSkip(kidShow, x.Text, top);
                        else TreeFailure(kidShow, x.Text);
                    }
                    break;
                default:
                    TreeSkip(kidShow, "path " + PathX.Display(from) + " has unknown file type", top);
                    whole = false;
                    break;
            }
        }
        return whole;
    }

    /// <summary>
    /// The recorded date of a file whose content hasn't changed since the record, or nothing.
    /// </summary>
    private static long? UnchangedDate(SNode n, ANode? r, int side) =>
        r is { Kind: Kind.File } && r.Size == n.Size && Similar(n.Stamp.Sec, r.Times[side]) && (n.Fp is null || n.Fp == r.Fp)
            ? r.Times[side]
            : null;

    /// <summary>
    /// Keeps the scanned stamp when its seconds agree, and otherwise makes a stamp of those whole
    /// seconds with its two other fields zero.
    /// </summary>
    private static Stamp StampFor(long sec, SNode n) => sec != n.Stamp.Sec ? new Stamp(sec, 0, 0) : n.Stamp;

    /// <summary>
    /// The record's side-0 date is used when the file is unchanged since the record on this side:
    /// same size, seconds within 1 of the recorded date, and a matching fingerprint where one is
    /// known. Example: record times [1000, 1001] and a file on side 1 scanned at 1001 with the same
    /// size give 1000, so both sides end up with one date.
    /// </summary>
    private static Stamp AgreedDate(SNode n, ANode? r, int side) =>
        UnchangedDate(n, r, side).HasValue && r is not null ? StampFor(r.Times[0], n) : n.Stamp;

    private static string ModifiedText(string show) =>
        "The source file " + show + "\nhas been modified during synchronization.  Transfer aborted.";

    /// <summary>
    /// Only roots the scanner doesn't call local go through the network allowance.
    /// </summary>
    private NasFlow? FlowOf(int side) => !_scanners[side].Local ? Flow : null;

    /// <summary>
    /// Finds the flow by the root a full path lies under; a path under neither root gets none.
    /// </summary>
    private NasFlow? FlowAt(string path)
    {
        for (var side = 0; side < 2; side++)
            if (path.StartsWith(_roots[side].TrimEnd('\\') + "\\", StringComparison.Ordinal))
                return FlowOf(side);
        return null;
    }

    /// <summary>
    /// Copies one file to a temporary name beside its destination, hashing it on the way, and
    /// fails if the source changed while it was read.
    /// </summary>
    private FP CopyFile(string src, SNode node, string show, string tmp, Stamp date, int d)
    {
        // The source is opened with the size from the scan; a source gone by now fails as modified
        // during the sync, not as unreadable.
        var modified = ModifiedText(show);
        CopySource source;
        try
        {
            source = CopySource.Open(src, FlowOf(1 - d), node.Size, _ct);
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            if (FileOps.IsNotFound(x)) throw new EngineException(modified, false);
            throw FileOps.Unreadable(x, src);
        }
        using (source)
        {
            long lengthBefore;
            DateTime writtenBefore;
            try
            {
                // Length and last-write time are read from the open handle before copying and
                // again after it, so a change during the copy is caught even when the length stays
                // the same.
                lengthBefore = RandomAccess.GetLength(source.Handle);
                writtenBefore = File.GetLastWriteTimeUtc(source.Handle);
            }
            catch (IOException x)
            {
                throw FileOps.Unreadable(x, src);
            }
            // A length that differs from the scan fails before anything is written.
            if (lengthBefore != node.Size) throw new EngineException(modified, false);
            CopyTarget target;
            try
            {
                // The temporary target is made with the destination side's flow and the expected
                // size.
                target = CopyTarget.Create(tmp, FlowOf(d), node.Size, _ct);
            }
            catch (Exception x) when (x is IOException or UnauthorizedAccessException)
            {
                throw FileOps.Fail(x, "create", tmp);
            }
            using (target)
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                long total = 0;
                while (true)
                {
                    if (_ct.IsCancellationRequested) throw new EngineException("Stopped", false);
                    // Each turn reads into the buffer the target hands out, hashes exactly what
                    // was read, then tells the target how much to write; a read of zero ends the
                    // loop.
                    var buffer = target.Next();
                    int read;
                    try
                    {
                        read = source.Read(buffer);
                    }
                    catch (IOException x)
                    {
                        // A read error before any bytes arrived is reported as unreadable, later
                        // ones as a failed read.
                        if (total == 0) throw FileOps.Unreadable(x, src);
                        throw FileOps.Fail(x, "read", src);
                    }
                    catch (OperationCanceledException)
                    {
                        throw new EngineException("Stopped", false);
                    }
                    if (read == 0) break;
                    hash.AppendData(buffer.Slice(0, read));
                    try
                    {
                        target.Wrote(read);
                    }
                    catch (IOException x)
                    {
                        throw FileOps.Fail(x, "write", tmp);
                    }
                    catch (OperationCanceledException)
                    {
                        throw new EngineException("Stopped", false);
                    }
                    total += read;
                    _out.Progress(show, total, node.Size);
                }
                long lengthAfter;
                DateTime writtenAfter;
                try
                {
                    lengthAfter = RandomAccess.GetLength(source.Handle);
                    writtenAfter = File.GetLastWriteTimeUtc(source.Handle);
                }
                catch (IOException x)
                {
                    throw FileOps.Fail(x, "read", src);
                }
                // Three checks after the copy: the length still matches the scan, exactly that
                // many bytes were read, and the write time hasn't moved. Example: a 10-byte file
                // appended to during the copy has length 12 afterwards and fails as modified.
                if (lengthAfter != node.Size || total != node.Size || writtenAfter != writtenBefore)
                    throw new EngineException(modified, false);
                var fp = FileOps.ToFP(hash.GetHashAndReset());
                // A fingerprint already known from the scan must match the SHA-256 just computed;
                // otherwise the content changed since the scan even though size and date didn't.
                if (node.Fp is { } known && known != fp) throw new EngineException(modified, false);
                try
                {
                    // Finish is told whether the destination is a network root; the date is then
                    // set on the still-open handle.
                    target.Finish(!_scanners[d].Local, null);
                    File.SetLastWriteTimeUtc(target.Handle, date.Utc);
                }
                catch (IOException x)
                {
                    throw FileOps.Fail(x, "write", tmp);
                }
                catch (OperationCanceledException)
                {
                    throw new EngineException("Stopped", false);
                }
                // The counters go up only once the copy has passed every check.
                _filesCopied++;
                _bytesCopied += total;
                return fp;
            }
        }
    }

    /// <summary>
    /// Gives the file its date where that didn't stick, and returns the stamp it ends up with.
    /// </summary>
    private Stamp SettledStamp(string path, Stamp date, int side)
    {
        // On a network destination the date is set once more by path. The stamp is then read back
        // and, if its seconds still differ from the wanted date, set and read once more; a file
        // gone by then gives the default stamp, which is what gets recorded.
        if (!_scanners[side].Local) FileOps.SetDate(path, date);
        var entry = FileOps.Lstat(path);
        if (!entry.Exists) return default;
        if (entry.Stamp.Sec != date.Sec)
        {
            FileOps.SetDate(path, date);
            entry = FileOps.Lstat(path);
            if (!entry.Exists) return default;
        }
        return entry.Stamp;
    }

    private static void Refresh(SNode n, string path, string show, int side)
    {
        // Compares the file on disk with its scan: gone or resized means modified, any other stat
        // failure is a skip, an older stamp means modified, and a newer stamp is taken into the
        // node so later checks and the record use it.
        var entry = FileOps.Lstat(path);
        if (!entry.Exists)
        {
            if (Native.IsNotFound(entry.Error)) throw new EngineException(ModifiedText(show), false);
            throw new EngineException("Couldn't read " + PathX.Display(path) + ": " + Native.ErrorText(entry.Error), true);
        }
        if (entry.Size != n.Size) throw new EngineException(ModifiedText(show), false);
        if (entry.Stamp != n.Stamp)
        {
            if (entry.Stamp.Sec < n.Stamp.Sec) throw new EngineException(ModifiedText(show), false);
            n.Stamp = entry.Stamp;
        }
    }

    private Stamp StampOf(string path)
    {
        var entry = FileOps.Lstat(path);
        return entry.Exists ? entry.Stamp : default;
    }

    private void EnsureRoot(int side)
    {
        // A root that exists is left alone; one missing now but not missing at the scan fails, and
        // one made here isn't made again.
        if (FileOps.Exists(_roots[side])) return;
        if (!_makeRoot[side])
            throw new EngineException(Native.ErrorText(Native.ERROR_PATH_NOT_FOUND) + " [" + PathX.Display(_roots[side]) + "]", false);
        try
        {
            Directory.CreateDirectory(_roots[side]);
            _makeRoot[side] = false;
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            throw FileOps.Fail(x, "mkdir", _roots[side]);
        }
    }

    private bool RootThere(int side)
    {
        // True only when the root can be stat'ed and is a folder.
        var (ok, _, data) = Native.Stat(_roots[side]);
        return ok && (data.FileAttributes & Native.FILE_ATTRIBUTE_DIRECTORY) != 0;
    }

    /// <summary>
    /// Whether the root can be listed, and, where it held something at the start, still shows
    /// something that isn't ignored.
    /// </summary>
    private bool RootAnswers(int side)
    {
        // A root answers when it can be listed and, if it held something at the start, still lists
        // at least one name that's neither temporary nor ignored; a root that suddenly looks empty
        // is taken as not answering.
        var list = Scanner.List(_roots[side], out _);
        return list is not null && (!_hadSomething[side] || list.Any(e =>
            !Scanner.IsTempName(e.Name) && !o.Ignores.Matches(Names.Fold(e.Name), Names.Fold(e.Name))));
    }

    private static void MakeDir(string path)
    {
        // Fails when anything already has the name, so a folder made by someone else isn't taken
        // over; a nonzero code from Native.MakeFolder becomes the failure.
        if (FileOps.Exists(path))
            throw new EngineException("Cannot create a folder when that name is already taken. [mkdir(" + PathX.Display(path) + ")]", false);
        var code = Native.MakeFolder(path);
        if (code != 0) throw FileOps.Fail(code, "mkdir", path);
    }

    /// <summary>
    /// Moves the copied file into place, waiting a little where the file it replaces is open.
    /// </summary>
    private void Place(string tmp, string to, string dstPath, SNode? dst, Item it, int d)
    {
        // Only replacing an existing file is waited for: a failure of the skip kind gets up to
        // three tries 200 ms apart, with the destination checked again between tries. Once ten
        // files in this sync have stayed open through all three tries, every later one fails at
        // its first try.
        var replacing = dst is { Kind: Kind.File };
        for (var look = 1; ; look++)
        {
            try
            {
                Rename(tmp, to, replacing, false, 3);
                return;
            }
            catch (EngineException x) when (x.Skip && replacing)
            {
                if (look == 3) _stayedOpen++;
                if (look == 3 || _stayedOpen >= MaxStayedOpen || _ct.WaitHandle.WaitOne(200)) throw;
            }
            Reached?.Invoke("waited", it.Show);
            CheckDest(dstPath, dst, it.Show, d, it.RelKey);
        }
    }

    private void Rename(string from, string to, bool replace, bool isDir = false, int looks = 3)
    {
        // Moves a file or a folder, looping only for a folder held open: up to looks tries 200 ms
        // apart, then a skip. For other failures, a file in use, or a refused replace where
        // FileOps.MayNotGo(to) is false, becomes the not-replaced failure, and anything else fails
        // the rename.
        for (var look = 1; ; look++)
        {
            try
            {
                if (isDir) Directory.Move(from, to);
                else File.Move(from, to, replace);
                return;
            }
            catch (Exception x) when (x is IOException or UnauthorizedAccessException)
            {
                if (isDir && FileOps.FolderInUse(x, from))
                {
                    if (look < looks && !_ct.WaitHandle.WaitOne(200)) continue;
                    throw new EngineException(PathX.Display(from) + " can't be moved or deleted while a program has something in it open. It will be tried again at the next run.", true);
                }
                var denied = x is UnauthorizedAccessException || FileOps.Win32Code(x) == 5;
                if (FileOps.IsInUse(x) || (replace && denied && !FileOps.MayNotGo(to))) throw FileOps.NotReplaced(to);
                throw FileOps.Fail(x, "rename", to);
            }
        }
    }

    private static void TryDelete(string path)
    {
        // Removes a file and ignores any I/O or access failure; used for temporary files and
        // conflict copies being taken back.
        try
        {
            File.Delete(path);
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Fails where the destination is no longer what the scan saw.
    /// </summary>
    private FileOps.Entry CheckDest(string path, SNode? node, string show, int side, string relKey)
    {
        // The destination must still be what the scan saw: absent where the scan had nothing, the
        // same kind, and for a file the same size and time, while a folder is rescanned and
        // compared whole. Any stat failure other than not-found fails the item, so nothing is
        // replaced on a guess.
        var changed = "Destination updated during synchronization\nThe file " + show + " has been ";
        var entry = FileOps.Lstat(path);
        if (!entry.Exists)
        {
            if (Native.IsNotFound(entry.Error))
            {
                if (node is not null) throw new EngineException(changed + "deleted", false);
                return entry;
            }
            throw new EngineException($"Error in querying file information:\n{Native.ErrorText(entry.Error)} [stat({PathX.Display(path)})]", false);
        }
        if (node is null) throw new EngineException(changed + "created", false);
        if (entry.Kind != node.Kind) throw new EngineException(changed + "modified", false);
        switch (node.Kind)
        {
            case Kind.File:
                if (entry.Size != node.Size || !entry.Stamp.SameTime(node.Stamp))
                    throw new EngineException(changed + "modified", false);
                break;
            case Kind.Dir:
                var now = _scanners[side].ScanEntry(path, node.Name, node.Key, relKey, _ct);
                if (now is null || !SameTree(node, now)) throw new EngineException(changed + "modified", false);
                break;
        }
        return entry;
    }

    private static bool SameTree(SNode a, SNode b)
    {
        // Trees match only when no node carries an error, files agree in size and time, links in
        // target, and folders hold the same keys with matching kids; any other kind counts as
        // equal.
        if (a.Kind != b.Kind || a.Error is not null || b.Error is not null) return false;
        switch (a.Kind)
        {
            case Kind.File:
                return a.Size == b.Size && a.Stamp.SameTime(b.Stamp);
            case Kind.Link:
                return a.Link == b.Link;
            case Kind.Dir:
                var kidsA = a.Kids ?? NoKids;
                var kidsB = b.Kids ?? NoKids;
                if (kidsA.Count != kidsB.Count) return false;
                foreach (var (key, kid) in kidsA)
                    if (!kidsB.TryGetValue(key, out var other) || !SameTree(kid, other)) return false;
                return true;
            default:
                return true;
        }
    }

    /// <summary>
    /// Refuses to remove a folder that still holds files moved off this PC.
    /// </summary>
    private void KeepMoved(SNode node, Item it, int side)
    {
        // Only folders are checked, and only when there are moved paths. The list is built once,
        // folded with forward slashes and sorted, so a binary search finds the first path under
        // this folder.
        if (node.Kind != Kind.Dir || o.Moved.Count == 0) return;
        _moved ??= o.Moved
            .Select(m => (Key: Names.Fold(m.Replace('\\', '/')), Path: m))
            .OrderBy(m => m.Key, StringComparer.Ordinal)
            .ToList();
        // The trailing slash keeps a sibling from matching: folder a takes in a/x but not ab/x.
        var prefix = it.RelKey + "/";
        // A lower-bound search for the first key not less than the prefix.
        int lo = 0, hi = _moved.Count;
        while (lo < hi)
        {
            MovedCompares++;
            var mid = (lo + hi) / 2;
            if (string.CompareOrdinal(_moved[mid].Key, prefix) >= 0) hi = mid;
            else lo = mid + 1;
        }
        // Each moved path under the folder is checked on disk; one that exists, or can't be shown
        // to be gone, keeps the folder as a skip.
        for (; lo < _moved.Count && _moved[lo].Key.StartsWith(prefix, StringComparison.Ordinal); lo++)
        {
            MovedCompares++;
            var entry = FileOps.Lstat(PathX.Join(_roots[side], _moved[lo].Path));
            if (entry.Exists || !Native.IsNotFound(entry.Error))
                throw new EngineException(it.Show + " holds files that were moved off this PC, and these are the only copies, so it stays. It's looked at again at the next sync.", true);
        }
    }

    /// <summary>
    /// Counts the comparisons made by KeepMoved's search and by its walk along the matches.
    /// </summary>
    internal long MovedCompares { get; private set; }

    private void KeepLeft(SNode node, Item it, int side)
    {
        // A folder holding something that's never synced is neither replaced nor deleted; the
        // refusal is a skip.
        if (node.Kind != Kind.Dir) return;
        if (Left(side, it.Rel[side], it.RelKey) is { } what)
            throw new EngineException(StaysFor(it.Show, what), true);
    }

    /// <summary>
    /// Clears the way for a copy: backs up, keeps the loser as a conflict copy where asked,
    /// and removes what's there unless a file is to be replaced in place.
    /// </summary>
    private ConflictCopy? Vacate(string path, SNode? node, Item it, int side, bool keepFileInPlace, out bool marked)
    {
        marked = false;
        // Nothing at the destination means nothing to clear. Moved files and never-synced content
        // are checked first, and the backup is made before anything changes.
        if (node is null) return null;
        KeepMoved(node, it, side);
        KeepLeft(node, it, side);
        BackupEntry(path, node, it.Show, false);
        ConflictCopy? kept = null;
        if (it.KeepLoser)
        {
            var name = ConflictName(node.Name, it, false);
            var conflict = PathX.Join(PathX.Parent(path), name);
            // A file to be replaced in place is copied to the conflict name and stays, so the
            // rename of the new file can replace it; otherwise the old entry is renamed to the
            // conflict name and nothing is left to remove.
            if (node.Kind == Kind.File && keepFileInPlace)
            {
                Doing(() => PlainCopy(path, conflict, node.Size, node.Stamp, side, false), side, comes: conflict);
                kept = new ConflictCopy(side, PathX.JoinRel(it.ParentRel[side], name));
                _result.ConflictCopies.Add(kept);
            }
            else
            {
                Doing(() => Rename(path, conflict, false, node.Kind == Kind.Dir, 3), side, goes: path, comes: conflict);
                _result.ConflictCopies.Add(new ConflictCopy(side, PathX.JoinRel(it.ParentRel[side], name)));
                return null;
            }
        }
        Reached?.Invoke("kept", it.Show);
        // A folder being replaced is moved aside and removed whole.
        if (node.Kind == Kind.Dir)
        {
            RemoveFolder(path, node, it, side);
            return kept;
        }
        FileOps.Entry entry;
        try
        {
            // The file is checked again just before it is removed or replaced; a change since the
            // scan takes back the conflict copy made for it.
            entry = CheckDest(path, node, it.Show, side, it.RelKey);
        }
        catch (EngineException)
        {
            if (kept is not null)
            {
                TryDelete(PathX.Join(_roots[side], kept.Path));
                NotDone(side, PathX.Join(_roots[side], kept.Path));
                _result.ConflictCopies.Remove(kept);
            }
            throw;
        }
        // When the file isn't replaced in place, a read-only mark is cleared and the file deleted,
        // and the mark goes back if the delete fails.
        if (!keepFileInPlace)
        {
            var cleared = FileOps.ClearReadOnly(path);
            Goes(side, path);
            try
            {
                File.Delete(path);
            }
            catch (Exception x) when (x is IOException or UnauthorizedAccessException)
            {
                NotDone(side, path);
                if (cleared) MarkAgain(path, node);
                throw FileOps.Fail(x, "delete", path);
            }
        }
        else if (entry.ReadOnly)
        {
            // When replacing in place, a read-only mark is cleared so the rename can replace the
            // file; marked tells the caller to put it back if placing fails.
            marked = FileOps.ClearReadOnly(path);
        }
        return kept;
    }

    /// <summary>
    /// Renames a folder aside and removes it; where that can't be done, it's put back.
    /// </summary>
    private void RemoveFolder(string path, SNode node, Item it, int side)
    {
        // The folder is renamed to a temporary name beside it, checked against the scan there,
        // then removed as far as it can be. Whatever stops that puts the folder back under its
        // name, or under a deleted-conflict name when the name was taken meanwhile, and the item
        // fails with a message saying where the folder ended up.
        var tmp = PathX.Join(PathX.Parent(path), FileOps.TempName(node.Name));
        Doing(() => Rename(path, tmp, false, true, 3), side, goes: path);
        Reached?.Invoke("aside", it.Show);
        EngineException failure;
        var notChecked = true;
        try
        {
            CheckDest(tmp, node, it.Show, side, it.RelKey);
            notChecked = false;
            // RemoveWhatCan returns null when everything went, and the failure otherwise.
            var left = FileOps.RemoveWhatCan(tmp);
            if (left is null) return;
            failure = left;
        }
        catch (EngineException x)
        {
            failure = x;
        }
        var back = PutBack(tmp, path, node, it, side);
        // notChecked marks a failure of the check itself; the folder then went back where it was,
        // so the announcement of its removal is withdrawn.
        if (back == path && notChecked) NotDone(side, path);
        // When the folder couldn't be put back, the message says where it was left; otherwise the
        // temporary path in the message is replaced by where it is now.
        throw back is null
            ? new EngineException(failure.Text.TrimEnd('.') + ". It's in " + PathX.Display(tmp) + " now.", failure.Skip)
            : new EngineException(failure.Text.Replace(PathX.Display(tmp), PathX.Display(back), StringComparison.Ordinal), failure.Skip);
    }

    private string? PutBack(string tmp, string path, SNode node, Item it, int side)
    {
        // Up to fifty tries 200 ms apart; each takes the original name when it's free and a
        // deleted-conflict name otherwise, announcing a conflict name before trying it.
        for (var look = 1; ; look++)
        {
            var name = FileOps.Exists(path) ? ConflictName(node.Name, it, true) : null;
            var to = name is null ? path : PathX.Join(PathX.Parent(path), name);
            if (name is not null) Comes(side, to);
            try
            {
                Rename(tmp, to, false, true, 1);
                if (name is not null)
                    _result.ConflictCopies.Add(new ConflictCopy(side, PathX.JoinRel(it.ParentRel[side], name)));
                return to;
            }
            catch (EngineException)
            {
                if (name is not null) NotDone(side, to);
                if (look == 50) break;
                Thread.Sleep(200);
            }
        }
        // A folder left under the temporary name gets a fresh write time; a failure to set it is
        // ignored.
        try
        {
            Directory.SetLastWriteTimeUtc(tmp, DateTime.UtcNow);
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
        }
        return null;
    }

    private void Unkeep(ConflictCopy? copy, string path, SNode? node)
    {
        // Takes back a conflict copy only when the original is still exactly as scanned in kind,
        // size and time, so the copy is never the only version left.
        if (copy is null || node is null) return;
        var entry = FileOps.Lstat(path);
        if (entry.Exists && entry.Kind == node.Kind && entry.Size == node.Size && entry.Stamp.SameTime(node.Stamp))
        {
            TryDelete(PathX.Join(_roots[copy.Side], copy.Path));
            NotDone(copy.Side, PathX.Join(_roots[copy.Side], copy.Path));
            _result.ConflictCopies.Remove(copy);
        }
    }

    private static void MarkAgain(string path, SNode node)
    {
        // Sets read-only again only on a file that's still as scanned.
        var entry = FileOps.Lstat(path);
        if (entry.Exists && entry.Kind == node.Kind && entry.Size == node.Size && entry.Stamp.SameTime(node.Stamp))
            FileOps.SetReadOnly(path);
    }

    /// <summary>
    /// A name for a conflict copy that's free on both sides.
    /// </summary>
    private string ConflictName(string name, Item it, bool deleted)
    {
        // The name is split at its last dot so the tag goes before the extension; a name with no
        // dot gets none. Numbers count up until the name is free in the item's parent folder on
        // both sides: report.txt becomes report (conflict_on_<date>).txt, then report (conflict
        // #1_on_<date>).txt, with _was_deleted before the closing bracket for deleted ones.
        var dot = name.LastIndexOf('.');
        var stem = dot < 0 ? name : name.Substring(0, dot);
        var ext = dot < 0 ? "" : name.Substring(dot);
        var tail = deleted ? "_was_deleted" : "";
        for (var n = 0; ; n++)
        {
            var tag = n == 0 ? "conflict_on_" + _today + tail : $"conflict #{n}_on_{_today}{tail}";
            var candidate = $"{stem} ({tag}){ext}";
            var free = true;
            for (var side = 0; side < 2; side++)
            {
                var folder = it.ParentRel[side].Length == 0 ? _roots[side] : PathX.Join(_roots[side], it.ParentRel[side]);
                if (FileOps.Exists(PathX.Join(folder, candidate))) free = false;
            }
            if (free) return candidate;
        }
    }

    private void PlainCopy(string src, string dst, long size, Stamp stamp, int side, bool replace = false)
    {
        // Copies the bytes through a temporary name and renames into place, setting the date on
        // the temporary file and again on the result when the side is remote or the date didn't
        // stick. A side of -1 marks a copy to neither root, which uses no destination flow.
        var remote = side >= 0 && !_scanners[side].Local;
        var tmp = PathX.Join(PathX.Parent(dst), FileOps.TempName(PathX.FileName(dst)));
        var placed = false;
        try
        {
            FileOps.CopyData(src, tmp, size, FlowAt(src), remote ? Flow : null, _ct);
            FileOps.SetDate(tmp, stamp);
            Rename(tmp, dst, replace, false, 3);
            placed = true;
        }
        finally
        {
            if (!placed) TryDelete(tmp);
        }
        if (remote || FileOps.Lstat(dst).Stamp.Sec != stamp.Sec) FileOps.SetDate(dst, stamp);
    }

    // ------------------------------------------------------------------
    // Properties and deletions.
    // ------------------------------------------------------------------

    private void PerformProps(Item it, int s)
    {
        // Sets the destination's date from the source without copying data, after checking that
        // both are still as scanned.
        var d = 1 - s;
        var src = it.Nodes[s];
        var dst = it.Nodes[d];
        if (src is null || dst is null) return;
        var srcPath = PathX.Join(_roots[s], it.Rel[s]);
        var dstPath = PathX.Join(_roots[d], it.Rel[d]);
        Refresh(src, srcPath, it.Show, s);
        CheckDest(dstPath, dst, it.Show, d, it.RelKey);
        var old = it.Parent.Kids?.GetValueOrDefault(it.Key);
        // The date is the record's when the source is unchanged since the record, and the source's
        // own seconds otherwise.
        var date = UnchangedDate(src, old, s) ?? src.Stamp.Sec;
        var written = date;
        // Where the destination's recorded date is within a second of that date, the recorded date
        // is written instead. Example: date 1000 and a recorded destination time of 1001 write
        // 1001.
        if (old is { Kind: Kind.File } && Similar(date, old.Times[d])) written = old.Times[d];
        Doing(() => FileOps.SetDate(dstPath, StampFor(written, src)), d, puts: dstPath, size: src.Size);
        var node = old ?? new ANode(Kind.File);
        node.Kind = Kind.File;
        node.Kids = null;
        node.Size = src.Size;
        // The fingerprint is the scan's, else the record's when that was a file, else computed
        // now, since ChangeOf compares against it at the next sync.
        var fp = src.Fp ?? (old is { Kind: Kind.File } ? (FP?)old.Fp : null);
        node.Fp = fp ?? Hashed(src, srcPath);
        node.Times[s] = date;
        node.Times[d] = written;
        node.Stamps[s] = src.Stamp;
        // The destination stamp is read back from disk after the date is set, and is the default
        // if the file is gone.
        node.Stamps[d] = StampOf(dstPath);
        it.Parent.Kids![it.Key] = node;
        _dirty = true;
    }

    private void PerformDelete(Item it, int d)
    {
        var node = it.Nodes[d];
        if (node is null) return;
        var path = PathX.Join(_roots[d], it.Rel[d]);
        // Before deleting on side d, the other side must still lack the name and its root must
        // stat as a folder: a name that came back there fails the item as created, and a stat that
        // doesn't say not-there fails it too.
        var other = PathX.Join(_roots[1 - d], it.Rel[1 - d]);
        var (there, error, _) = Native.Stat(other);
        if (there)
            throw new EngineException("Destination updated during synchronization\nThe file " + it.Show + " has been created", false);
        if (!Native.IsNotThere(error) || !RootThere(1 - d))
            throw new EngineException($"Error in querying file information:\n{Native.ErrorText(error)} [stat({PathX.Display(other)})]", false);
        // Then the entry is checked against the scan, moved and never-synced content is protected,
        // and a file of 1 MiB or more that's held open fails at once, unless a conflict copy is
        // asked for.
        CheckDest(path, node, it.Show, d, it.RelKey);
        KeepMoved(node, it, d);
        KeepLeft(node, it, d);
        if (node.Kind == Kind.File && node.Size >= LookFirst && !it.KeepLoser && FileOps.HeldOpen(path))
            throw FileOps.InUse(path);
        // The backup, where patterns ask for one, is made before the entry is renamed or removed.
        BackupEntry(path, node, it.Show, true);
        Reached?.Invoke("kept", it.Show);
        if (it.KeepLoser)
        {
            var name = ConflictName(node.Name, it, false);
            var conflict = PathX.Join(PathX.Parent(path), name);
            Doing(() => Rename(path, conflict, false, node.Kind == Kind.Dir, 3), d, goes: path, comes: conflict);
            _result.ConflictCopies.Add(new ConflictCopy(d, PathX.JoinRel(it.ParentRel[d], name)));
        }
        else if (node.Kind == Kind.Dir)
        {
            RemoveFolder(path, node, it, d);
        }
        else
        {
            // With backups configured, the file is checked once more right before it is removed.
            if (o.Backup is not null) CheckDest(path, node, it.Show, d, it.RelKey);
            var cleared = FileOps.ClearReadOnly(path);
            Goes(d, path);
            var code = Native.RemoveFile(path);
            // Not-found counts as done only while the root still answers; otherwise the removal
            // fails, its announcement is withdrawn and a cleared read-only mark goes back.
            if (code != 0 && (!Native.IsNotFound(code) || !RootAnswers(d)))
            {
                NotDone(d, path);
                if (cleared) MarkAgain(path, node);
                throw FileOps.Fail(code, "delete", path);
            }
        }
        // The name leaves the record only once the entry is gone from disk or renamed aside.
        it.Parent.Kids?.Remove(it.Key);
        _dirty = true;
    }

    // ------------------------------------------------------------------
    // Backups.
    // ------------------------------------------------------------------

    /// <summary>
    /// Keeps a version of what's about to be replaced or deleted, where the backup patterns
    /// ask for it.
    /// </summary>
    private void BackupEntry(string path, SNode node, string show, bool deleting = false)
    {
        // Does nothing without a backup configuration, or when the patterns don't match the name
        // and the path, both folded and the path with forward slashes.
        var cfg = o.Backup;
        if (cfg is null) return;
        var name = PathX.FileName(show.Replace('/', '\\'));
        if (!cfg.Patterns.Matches(Names.Fold(name), Names.Fold(show.Replace('\\', '/')))) return;
        // The version sits at the display path under the backup folder, so the folder layout is
        // mirrored there.
        var version = PathX.Join(PathX.Extended(cfg.Dir), show);
        // A file identical to the newest version, by size and fingerprint, isn't copied again; the
        // version is just stamped as saved now.
        if (SameAsNewestVersion(path, node, version))
        {
            MarkSaved(version, DateTime.UtcNow);
            return;
        }
        PrepareBackupFolder(PathX.Parent(version), cfg);
        var kept = new KeptFolder();
        // A file, a folder with no version that can be listed, or a folder whose version both
        // lacks something and holds something extra, gets a full new version after the older ones
        // shift along; otherwise the folder's version is topped up in place.
        if (node.Kind != Kind.Dir || !HasKept(version, path, "", Names.Fold(show.Replace('\\', '/')), false, kept) || (kept.More && kept.Less))
        {
            ShiftVersions(version, cfg.MaxBackups);
            RawCopy(path, version, false);
            MarkSaved(version, DateTime.UtcNow);
            return;
        }
        // Files the folder has that the version lacks are copied in and stamped.
        foreach (var rel in kept.Missing)
        {
            RawCopy(PathX.Join(path, rel), PathX.Join(version, rel), true);
            MarkSaved(PathX.Join(version, rel), DateTime.UtcNow);
        }
        // The shared files are restamped and the version's creation time refreshed when something
        // was added or the version is over an hour old.
        if (kept.Missing.Count > 0 || DateTime.UtcNow - Directory.GetCreationTimeUtc(version) > TimeSpan.FromHours(1))
        {
            foreach (var rel in kept.Both) MarkSaved(PathX.Join(version, rel), DateTime.UtcNow);
            try
            {
                Directory.SetCreationTimeUtc(version, DateTime.UtcNow);
            }
            catch (Exception x) when (x is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Compares a kept folder version with the folder, noting what the version lacks and
    /// what both hold; false where they differ in a way that calls for a new version.
    /// </summary>
    private bool HasKept(string version, string folder, string at, string relKey, bool excluded, KeptFolder result)
    {
        // Lists a folder by exact name, leaving out temporary names and links.
        static Dictionary<string, FileSystemInfo> Listed(string path) =>
            new DirectoryInfo(path).EnumerateFileSystemInfos()
                .Where(i => !Scanner.IsTempName(i.Name) && !IsLink(i))
                .ToDictionary(i => i.Name, StringComparer.Ordinal);

        Dictionary<string, FileSystemInfo> kept, now;
        try
        {
            // A version that can't be listed just calls for a full new version; a folder that
            // can't be listed fails.
            kept = Listed(version);
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            return false;
        }
        try
        {
            now = Listed(folder);
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            throw FileOps.Fail(x, "list", folder);
        }
        foreach (var (name, info) in now)
        {
            if (_ct.IsCancellationRequested) throw new EngineException("Stopped", false);
            var key = Names.Fold(name);
            var keyHere = PathX.JoinKey(relKey, key);
            var ignored = excluded || o.Ignores.Matches(key, keyHere);
            // A name in the folder but not in the version is missing and sets More unless it's
            // ignored; matched names are removed from the version's list, so whatever remains
            // afterwards is in the version only.
            if (!kept.Remove(name, out var old))
            {
                result.Missing.Add(PathX.JoinRel(at, name));
                result.More |= !ignored;
                continue;
            }
            switch (old, info)
            {
                case (DirectoryInfo, DirectoryInfo):
                    if (!HasKept(PathX.Join(version, name), PathX.Join(folder, name), PathX.JoinRel(at, name), keyHere, ignored, result))
                        return false;
                    break;
                case (FileInfo oldFile, FileInfo file):
                    // Files count as the same by length and write time. A differing ignored file
                    // is just copied in again; a differing synced file calls for a new version.
                    if (oldFile.Length == file.Length && oldFile.LastWriteTimeUtc == file.LastWriteTimeUtc)
                        result.Both.Add(PathX.JoinRel(at, name));
                    else if (ignored)
                        result.Missing.Add(PathX.JoinRel(at, name));
                    else
                        return false;
                    break;
                // A file where the version has a folder, or the reverse, calls for a new version.
                default:
                    return false;
            }
        }
        // Names left only in the version set Less unless they're excluded or ignored.
        foreach (var name in kept.Keys)
        {
            var key = Names.Fold(name);
            result.Less |= !excluded && !o.Ignores.Matches(key, PathX.JoinKey(relKey, key));
        }
        return true;
    }

    /// <summary>
    /// A reparse point counts as a link only where FileOps.IsLinkAt confirms it; other reparse
    /// points are listed and copied like any entry.
    /// </summary>
    private static bool IsLink(FileSystemInfo i) =>
        (i.Attributes & FileAttributes.ReparsePoint) != 0 && FileOps.IsLinkAt(i.FullName);

    /// <summary>
    /// Stamps a kept version, and everything in it, with the time it was saved.
    /// </summary>
    public static void MarkSaved(string path, DateTime savedUtc)
    {
        // Stamps the creation time as the saved time on every file of a folder version and on the
        // folder itself, or on a single file; failures are ignored.
        try
        {
            if (Directory.Exists(path))
            {
                foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                    File.SetCreationTimeUtc(file, savedUtc);
                Directory.SetCreationTimeUtc(path, savedUtc);
            }
            else if (File.Exists(path))
            {
                File.SetCreationTimeUtc(path, savedUtc);
            }
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException or ArgumentException)
        {
        }
    }

    private bool SameAsNewestVersion(string path, SNode node, string version)
    {
        var now = FileOps.Lstat(path);
        var kept = FileOps.Lstat(version);
        // Only files of equal size are compared. A fingerprint the scan already has is used for
        // the current file, and a failure computing either one means not the same.
        if (!now.Exists || !kept.Exists || now.Kind != kept.Kind || now.Kind != Kind.File || now.Size != kept.Size)
            return false;
        try
        {
            var fp = node.Fp ?? FileOps.Fingerprint(path, _ct, FlowAt(path), now.Size, null);
            return fp == FileOps.Fingerprint(version, _ct, null, 0, null);
        }
        catch (EngineException)
        {
            return false;
        }
    }

    private void RawCopy(string src, string dst, bool replace = false)
    {
        // Copies a file or a whole folder tree into a backup version, leaving out temporary names
        // and links inside folders; a source gone since is passed over quietly, and a link at the
        // top fails.
        var entry = FileOps.Lstat(src);
        if (!entry.Exists)
        {
            if (Native.IsNotFound(entry.Error)) return;
            throw new EngineException(Native.ErrorText(entry.Error) + " [stat(" + PathX.Display(src) + ")]", false);
        }
        switch (entry.Kind)
        {
            case Kind.File:
                PlainCopy(src, dst, entry.Size, entry.Stamp, -1, replace);
                return;
            case Kind.Dir:
                try
                {
                    Directory.CreateDirectory(dst);
                }
                catch (Exception x) when (x is IOException or UnauthorizedAccessException)
                {
                    throw FileOps.Fail(x, "mkdir", dst);
                }
                List<string> names;
                try
                {
                    names = new DirectoryInfo(src).EnumerateFileSystemInfos()
                        .Where(i => !Scanner.IsTempName(i.Name) && !IsLink(i))
                        .Select(i => i.Name)
                        .ToList();
                }
                catch (Exception x) when (x is IOException or UnauthorizedAccessException)
                {
                    throw FileOps.Fail(x, "list", src);
                }
                foreach (var name in names) RawCopy(PathX.Join(src, name), PathX.Join(dst, name), false);
                break;
            default:
                throw new EngineException(PathX.Display(src) + " is a link by now, so it can't be kept", false);
        }
    }

    private static void PrepareBackupFolder(string dir, BackupConfig cfg) => MakeVersionFolder(dir, cfg.Dir, cfg.MaxBackups);

    /// <summary>
    /// Makes the folder for a version, shifting aside any file that's in the way of it or
    /// of a folder above it.
    /// </summary>
    public static void MakeVersionFolder(string dir, string versions, int max)
    {
        // Goes up from the version folder to the backup root, making each missing folder on the
        // way back down; a file standing where a folder is needed is first shifted into the
        // numbered versions. The backup root itself is made quietly, ignoring failure.
        var entry = FileOps.Lstat(dir);
        if (entry.Exists)
        {
            if (entry.Kind == Kind.Dir) return;
            ShiftVersions(dir, max);
        }
        var top = PathX.Extended(versions);
        var parent = PathX.Parent(dir);
        if (parent.Length > top.Length)
        {
            MakeVersionFolder(parent, versions, max);
        }
        else
        {
            try
            {
                Directory.CreateDirectory(top);
            }
            catch (Exception x) when (x is IOException or UnauthorizedAccessException)
            {
            }
        }
        try
        {
            Directory.CreateDirectory(dir);
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            throw FileOps.Fail(x, "mkdir", dir);
        }
    }

    /// <summary>
    /// Moves the kept versions one place along, dropping the oldest beyond <paramref name="max"/>.
    /// </summary>
    public static void ShiftVersions(string v, int max)
    {
        string Name(int i) => $"{v}.~{i}";
        if (!FileOps.Exists(v)) return;
        // With max zero or less no versions are kept, and v is just removed.
        if (max <= 0)
        {
            TryRemoveTree(v);
            return;
        }
        // Versions are named v.~1 (newest) up to v.~max. The first free number is found; if all
        // are taken, v.~max is removed; then each moves one up and v becomes v.~1. Example: max 3
        // with v.~1 and v.~2 present gives free 3, so v.~2 moves to v.~3, v.~1 to v.~2, and v to
        // v.~1.
        var free = 1;
        while (free <= max && FileOps.Exists(Name(free))) free++;
        if (free > max)
        {
            TryRemoveTree(Name(max));
            free = max;
        }
        for (var i = free; i > 1; i--) TryMove(Name(i - 1), Name(i));
        TryMove(v, Name(1));
    }

    private static void TryRemoveTree(string path)
    {
        try
        {
            FileOps.RemoveTree(path);
        }
        catch (EngineException)
        {
        }
    }

    private static void TryMove(string from, string to)
    {
        try
        {
            // Moves without replacing and carries the creation time across, since that time is
            // read as the version's saved time; failures are ignored.
            var entry = FileOps.Lstat(from);
            if (entry.Exists && entry.Kind == Kind.Dir)
            {
                var created = Directory.GetCreationTimeUtc(from);
                Directory.Move(from, to);
                Directory.SetCreationTimeUtc(to, created);
            }
            else
            {
                var created = File.GetCreationTimeUtc(from);
                File.Move(from, to, false);
                File.SetCreationTimeUtc(to, created);
            }
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException or ArgumentException)
        {
        }
    }

    // ------------------------------------------------------------------
    // Deciding.
    // ------------------------------------------------------------------

    private static bool Similar(long a, long b) => Math.Abs(a - b) <= 1;

    private FP Hashed(SNode n, string path)
    {
        // Fingerprints a file once: the result is stored on the scan node for later calls, and
        // _fingerprints counts only the ones computed here.
        if (n.Fp is { } fp) return fp;
        _fingerprints++;
        var made = FileOps.Fingerprint(path, _ct, FlowAt(path), n.Size, null);
        n.Fp = made;
        return made;
    }

    private Change ChangeOf(SNode? n, ANode? r, int side, string path, string relKey)
    {
        // Compares one scanned entry with the record on one side: absent from both is no change,
        // absent on disk is deleted, absent from the record or of another kind is new.
        if (n is null) return r is not null ? Change.Deleted : Change.None;
        if (r is null || n.Kind != r.Kind) return Change.New;
        switch (n.Kind)
        {
            case Kind.File:
                // A size or stamp that differs from the record has the scanner's Recheck look at
                // the node and path before anything is decided.
                if (n.Size != r.Size || n.Stamp != r.Stamps[side]) _scanners[side].Recheck(n, path);
                if (n.Size != r.Size) return Change.Changed;
                // With the same size but another stamp, content decides: a different fingerprint
                // is a change, the same content with a date within a second of the record is no
                // change and the new stamp goes into the record, and the same content with another
                // date is a property change. Example: recorded time 1000, file at 1001 with the
                // same fingerprint gives None; at 1500 it gives Props.
                if (n.Stamp == r.Stamps[side]) return Change.None;
                if (Hashed(n, path) != r.Fp) return Change.Changed;
                if (Similar(n.Stamp.Sec, r.Times[side]))
                {
                    r.Stamps[side] = n.Stamp;
                    _dirty = true;
                    return Change.None;
                }
                return Change.Props;
            case Kind.Link:
                return n.Link == r.Link ? Change.None : Change.Changed;
            case Kind.Dir:
                return DirChanged(n, r, side, path, relKey) ? Change.Changed : Change.None;
            default:
                return Change.Changed;
        }
    }

    private bool DirChanged(SNode n, ANode r, int side, string path, string relKey)
    {
        // A folder counts as changed on one side when it can't be read, has a name the record
        // lacks, has a kid that changed or couldn't be checked, or lacks a name the record has
        // that isn't ignored; the first sign ends the search.
        if (n.Error is not null) return true;
        var kids = n.Kids ?? NoKids;
        var known = r.Kids;
        foreach (var (key, kid) in kids)
        {
            if (known is null || !known.TryGetValue(key, out var old)) return true;
            if (kid.Error is not null) return true;
            Change change;
            try
            {
                change = ChangeOf(kid, old, side, PathX.Join(path, kid.Name), PathX.JoinKey(relKey, key));
            }
            catch (EngineException)
            {
                change = Change.Changed;
            }
            if (change != Change.None) return true;
        }
        if (known is not null)
        {
            foreach (var key in known.Keys)
                if (!kids.ContainsKey(key) && !o.Ignores.Matches(key, PathX.JoinKey(relKey, key))) return true;
        }
        return false;
    }

    /// <summary>
    /// Whether a folder differs from the record only by things that are gone from it.
    /// </summary>
    private bool OnlyLost(SNode n, ANode r, int side, string path, string relKey)
    {
        // True when every kid on disk is in the record and unchanged, recursing into folders;
        // names the record has but the disk lacks don't count against it.
        if (n.Error is not null) return false;
        foreach (var (key, kid) in n.Kids ?? NoKids)
        {
            if (kid.Error is not null || r.Kids is null || !r.Kids.TryGetValue(key, out var old)) return false;
            var kidPath = PathX.Join(path, kid.Name);
            var kidKey = PathX.JoinKey(relKey, key);
            try
            {
                var same = kid.Kind == Kind.Dir && old.Kind == Kind.Dir
                    ? OnlyLost(kid, old, side, kidPath, kidKey)
                    : ChangeOf(kid, old, side, kidPath, kidKey) == Change.None;
                if (!same) return false;
            }
            catch (EngineException)
            {
                return false;
            }
        }
        return true;
    }

    private void Walk(SNode a, SNode b, ANode r, string relA, string relB, string relKey)
    {
        // Every name on either side goes through Entry once: A's names paired with B's, then the
        // names B has that A lacks. Record names found on neither side are then dropped.
        var kidsA = a.Kids ?? NoKids;
        var kidsB = b.Kids ?? NoKids;
        foreach (var (key, node) in kidsA)
            Entry(key, node, kidsB.GetValueOrDefault(key), r, relA, relB, relKey);
        foreach (var (key, node) in kidsB)
            if (!kidsA.ContainsKey(key)) Entry(key, null, node, r, relA, relB, relKey);
        if (r.Kids is not null)
        {
            // The keys are copied to a list first, because the record's map is changed inside the
            // loop.
            foreach (var key in r.Kids.Keys.ToList())
            {
                if (!kidsA.ContainsKey(key) && !kidsB.ContainsKey(key))
                {
                    r.Kids.Remove(key);
                    _dirty = true;
                }
            }
        }
    }

    /// <summary>
    /// Decides what to do with one name under a folder, from both sides and the record.
    /// </summary>
    private void Entry(string key, SNode? a, SNode? b, ANode parent, string relA, string relB, string parentKey)
    {
        // A name gone from both sides is just dropped from the record.
        if (a is null && b is null)
        {
            parent.Kids?.Remove(key);
            _dirty = true;
            return;
        }
        var relKey = PathX.JoinKey(parentKey, key);
        var r = parent.Kids?.GetValueOrDefault(key);
        // With Together, a record entry is forgotten whenever the two sides aren't both present,
        // readable and of the same kind, so the entry is decided as if new.
        if (o.Together && r is not null
            && (a is null || b is null || a.Kind != b.Kind || a.Error is not null || b.Error is not null))
        {
            parent.Kids!.Remove(key);
            _dirty = true;
            r = null;
        }
        // Each side's relative path uses its own name, or the other side's name when the entry is
        // missing there, so a copy keeps the source's spelling of the name.
        var pA = PathX.JoinRel(relA, a?.Name ?? b!.Name);
        var pB = PathX.JoinRel(relB, b?.Name ?? a!.Name);
        var show = a is not null ? pA : pB;
        var pathA = PathX.Join(_roots[0], pA);
        var pathB = PathX.Join(_roots[1], pB);
        var nodes = new[] { a, b };

        Item Add(ActionKind action, int side = 0, string why = "", int group = 2, string[]? labels = null, string arrow = "")
        {
            var item = new Item
            {
                Action = action,
                Side = side,
                Why = why,
                Key = key,
                Parent = parent,
                Nodes = nodes!,
                Rel = [pA, pB],
                RelKey = relKey,
                ParentRel = [relA, relB],
                ParentKey = parentKey,
                Show = show,
                Group = group,
                Labels = labels ?? ["", ""],
                Arrow = arrow,
            };
            _items.Add(item);
            return item;
        }

        void AddError(string text)
        {
            Add(ActionKind.Error, 0, text, 0, null, "error");
            // Scan errors are also listed in the result by display path.
            if (text.StartsWith("Error in scanning directory", StringComparison.Ordinal)) _result.ScanErrors.Add(show);
        }

        // An error on either side makes an error item with no action; side A's error wins when
        // both have one.
        if ((a?.Error ?? b?.Error) is { } error)
        {
            AddError(error);
            return;
        }
        // Folders on both sides are never an action themselves: the record gets a folder node
        // where needed and the walk goes into them.
        if (a is { Kind: Kind.Dir } && b is { Kind: Kind.Dir })
        {
            ANode dir;
            if (r is { Kind: Kind.Dir })
            {
                dir = r;
            }
            else
            {
                dir = new ANode(Kind.Dir);
                parent.Kids![key] = dir;
                _dirty = true;
            }
            Walk(a, b, dir, pA, pB, relKey);
            return;
        }
        // A folder on one side only, that holds something never synced, isn't deleted whole:
        // it's made on the other side and walked, so only what may go goes.
        if ((a is null) != (b is null) && (a ?? b)!.Kind == Kind.Dir)
        {
            // has is the side that holds the folder. The conditions below are those under which it
            // would be deleted: has isn't the forced side, deletion is allowed there, and either
            // the record knew the folder or the other side is forced. Only then, and only when
            // Left finds never-synced content in it, is it walked instead.
            var has = a is null ? 1 : 0;
            var missing = 1 - has;
            if (o.Force != has && !o.NoDeletion.Contains(has)
                && (r is not null || o.Force == missing)
                && Left(has, has == 0 ? pA : pB, relKey) is not null)
            {
                var there = (a ?? b)!;
                // Unless the missing side is forced, the folder is made there now, during
                // planning; when that fails the entry becomes an error item.
                if (o.Force != missing)
                {
                    try
                    {
                        MakeDir(missing == 0 ? pathA : pathB);
                    }
                    catch (EngineException x)
                    {
                        AddError(show + " holds something that's never synced, so it stays, and it can't be made on the other side. " + x.Text);
                        return;
                    }
                }
                if (r is not { Kind: Kind.Dir })
                {
                    r = new ANode(Kind.Dir);
                    parent.Kids![key] = r;
                    _dirty = true;
                }
                // An empty folder takes the missing side's place, so the walk decides on each kid
                // on its own.
                var empty = new SNode(there.Name, key, Kind.Dir) { Kids = new Dictionary<string, SNode>(StringComparer.Ordinal) };
                Walk(a ?? empty, b ?? empty, r, pA, pB, relKey);
                return;
            }
        }
        Change changeA, changeB;
        try
        {
            // A failure while comparing, such as a fingerprint that can't be read, makes an error
            // item.
            changeA = ChangeOf(a, r, 0, pathA, relKey);
            changeB = ChangeOf(b, r, 1, pathB, relKey);
        }
        catch (EngineException x)
        {
            AddError(x.Text);
            return;
        }
        // A folder that on one side only lost things, facing a non-folder or nothing on the other
        // side, counts as unchanged there, so the other side's change or deletion goes through
        // without a conflict.
        if (r is { Kind: Kind.Dir })
        {
            if (changeB == Change.Changed && a is not { Kind: Kind.Dir } && OnlyLost(b!, r, 1, pathB, relKey))
                changeB = Change.None;
            else if (changeA == Change.Changed && b is not { Kind: Kind.Dir } && OnlyLost(a!, r, 0, pathA, relKey))
                changeA = Change.None;
        }
        if (changeA == Change.None && changeB == Change.None) return;
        string[] labels = [Label(changeA, a?.Kind ?? r?.Kind), Label(changeB, b?.Kind ?? r?.Kind)];
        // both means a change on each side; identical content on both sides is looked for before
        // it's called a conflict.
        var both = changeA != Change.None && changeB != Change.None;
        var same = false;
        if (both && a is not null && b is not null && a.Kind == b.Kind)
        {
            // Same-size files are compared by fingerprint; different sizes are never the same.
            if (a.Kind == Kind.File && a.Size == b.Size)
            {
                try
                {
                    same = Hashed(a, pathA) == Hashed(b, pathB);
                }
                catch (EngineException x)
                {
                    AddError(x.Text);
                    return;
                }
            }
            else if (a.Kind == Kind.Link)
            {
                same = a.Link == b.Link;
            }
        }
        if (both && same && a is not null && b is not null)
        {
            // Same content with dates within a second only needs the record brought up to date.
            // Otherwise only the dates differ, and the forced or preferred side wins a property
            // update, or the entry is skipped when there's no winner.
            if (a.Kind == Kind.Link || Similar(a.Stamp.Sec, b.Stamp.Sec))
            {
                var agreed = new ANode(a.Kind);
                if (a.Kind == Kind.File)
                {
                    agreed.Size = a.Size;
                    agreed.Fp = a.Fp.GetValueOrDefault();
                    agreed.Times = [a.Stamp.Sec, b.Stamp.Sec];
                    agreed.Stamps = [a.Stamp, b.Stamp];
                }
                else
                {
                    agreed.Link = a.Link;
                }
                parent.Kids![key] = agreed;
                _dirty = true;
                return;
            }
            if ((o.Force ?? Preferred(a, b)) is not { } winner)
            {
                Add(ActionKind.Skip, 0, "properties changed on both sides", 1, ["props", "props"], "<-?->");
                return;
            }
            Add(ActionKind.Props, winner, "", 1, ["props", "props"], winner == 0 ? "====>" : "<====");
            return;
        }
        // oneSided is the side that changed when only one did. Force comes first, then oneSided,
        // then Preferred. Example: A changed, B unchanged and no Force gives s = 0.
        int? oneSided = both ? null : changeA == Change.None ? 1 : 0;
        if ((o.Force ?? oneSided ?? Preferred(a, b)) is not { } s)
        {
            Add(ActionKind.Skip, 0, "contents changed on both sides", 1, labels, "<-?->");
            return;
        }
        var t = 1 - s;
        var src = nodes[s];
        var dst = nodes[t];
        // A single arrow and group 2 mark a winner that is the one side that changed; a double
        // arrow and group 1 mark any other winner.
        var arrow = oneSided == s ? (s == 0 ? "---->" : "<----") : (s == 0 ? "====>" : "<====");
        var group = oneSided == s ? 2 : 1;
        // A winner with nothing there means deleting on the other side, unless deletion is barred
        // there; KeepLoser asks for the loser to be kept as a conflict copy when both sides
        // changed.
        if (src is null)
        {
            if (o.NoDeletion.Contains(t))
            {
                Add(ActionKind.Skip, 0, "would delete a file with nodeletion or nodeletionpartial set", 1, labels, "<=?=>");
                return;
            }
            Add(ActionKind.Delete, t, "", group, labels, arrow).KeepLoser = o.CopyOnConflict && both;
            return;
        }
        if (dst is null)
        {
            Add(ActionKind.Copy, s, "", group, labels, arrow).KeepLoser = o.CopyOnConflict && both;
            return;
        }
        // Replacing a folder by a file or the reverse deletes what's there, so NoDeletion bars it
        // too.
        if (src.Kind != dst.Kind && o.NoDeletion.Contains(t))
        {
            Add(ActionKind.Skip, 0, "would delete a file with nodeletion or nodeletionpartial set", 1, labels, "<=?=>");
            return;
        }
        if (dst.Kind == Kind.Dir && Left(t, t == 0 ? pA : pB, relKey) is { } left)
        {
            Add(ActionKind.Skip, 0, StaysFor(show, left), 1, labels, "<=?=>");
            return;
        }
        // A one-sided change of date only is just a property update.
        if (src.Kind == Kind.File && dst.Kind == Kind.File && !both
            && (changeA == Change.Props || changeB == Change.Props))
        {
            Add(ActionKind.Props, s, "", group, labels, arrow);
            return;
        }
        // A file on the second root that this sync didn't put there itself is left alone.
        if (t == 1 && changeB != Change.None && dst.Kind == Kind.File && o.Mine is { } mine
            && (!mine.TryGetValue(relKey, out var seen) || !seen.Any(m => m.Size == dst.Size && Similar(m.Time, dst.Stamp.Sec))))
        {
            // Mine gives, per record key, pairs compared as size and seconds; a changed file on B
            // matching none of them within a second is skipped.
            Add(ActionKind.Skip, 0, "another file took the name " + show + " there while this sync ran, so it was left as it is", 1, labels, "<=?=>");
            return;
        }
        // Everything else is a copy from the winning side.
        Add(ActionKind.Copy, s, "", group, labels, arrow).KeepLoser = o.CopyOnConflict && both;
    }

    /// <summary>
    /// What in the folder is never synced, or null when there's nothing of the kind.
    /// </summary>
    private string? Left(int side, string rel, string relKey)
    {
        // Asks each never-synced rule that applies below this path what it finds in the folder;
        // the first answer wins, and null means none found anything.
        if (_leave.Count == 0) return null;
        var parts = relKey.Split('/');
        return _leave
            .Where(l => l.Below(parts))
            .Select(l => l.In(PathX.Join(_roots[side], rel), parts.Length))
            .FirstOrDefault(w => w is not null);
    }

    private static string StaysFor(string show, string what) =>
        show + " holds " + what + ", which is never synced, so it isn't deleted, replaced or renamed as a whole.";

    private int? Preferred(SNode? a, SNode? b)
    {
        // A root preference always picks its side, even when that side lacks the entry; Newer
        // picks the side present alone, or the later seconds, and gives no winner on a tie.
        switch (o.Prefer)
        {
            case Prefer.Root root:
                return root.Side;
            case Prefer.Newer _:
                if (a is null) return 1;
                if (b is null) return 0;
                if (a.Stamp.Sec > b.Stamp.Sec) return 0;
                if (b.Stamp.Sec > a.Stamp.Sec) return 1;
                return null;
            default:
                return null;
        }
    }

    private string Label(Change c, Kind? kind)
    {
        // Labels for the plan's columns; a new entry says "new" only when there was a record, so a
        // first sync just shows the kind.
        switch (c)
        {
            case Change.None:
                return "";
            case Change.Deleted:
                return "deleted";
            case Change.Props:
                return "props";
            case Change.Changed:
                return kind switch
                {
                    Kind.Dir => "chgd dir",
                    Kind.Link => "chgd lnk",
                    _ => "changed",
                };
            default:
                var what = kind switch
                {
                    Kind.Dir => "dir",
                    Kind.Link => "link",
                    _ => "file",
                };
                return _hasArchive ? "new " + what : what;
        }
    }

    /// <summary>
    /// Shared empty map used wherever a scan node has no kids; nothing here ever adds to it.
    /// </summary>
    private static readonly Dictionary<string, SNode> NoKids = new(StringComparer.Ordinal);

    /// <summary>
    /// Where a named path stops being walked, to be decided on from there.
    /// </summary>
    private sealed record Spot(string Key, SNode? A, SNode? B, ANode Parent, string RelA, string RelB, string ParentKey, string RelKey);

    /// <summary>
    /// How a kept folder version compares with the folder.
    /// </summary>
    private sealed class KeptFolder
    {
        /// <summary>
        /// Set when the folder has a synced name that the version lacks.
        /// </summary>
        public bool More { get; set; }

        /// <summary>
        /// Set when the version has a synced name that the folder lacks.
        /// </summary>
        public bool Less { get; set; }

        /// <summary>
        /// Relative paths to copy into the version: names it lacks, and ignored files that differ.
        /// </summary>
        public List<string> Missing { get; } = [];

        /// <summary>
        /// Relative paths of files that are the same in both, restamped when the version is
        /// refreshed.
        /// </summary>
        public List<string> Both { get; } = [];
    }
}
