/*
 * Runs storage scans of shares and mounted drives one at a time on a background task, with a queue
 * for Scan All and a once-a-minute scheduler, and hands out progress as snapshots. Callers, the
 * scan task and its progress callback all touch the same fields, so every read and write goes
 * through _gate. Start claims the single scanning slot and launches Run. Run saves the result,
 * frees the slot in finally and calls Next, which takes the queue's front and starts it, so a
 * sweep moves forward one finished scan at a time. _allRun counts cancellations, so a handoff
 * begun before one can see that it is stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NasSync.Core.Status;

namespace NasSync.Core.Storage;

/// <summary>
/// Built by StorageJob.Status from one locked read, so its fields agree with each other.
/// </summary>
public sealed class StorageStatus
{
    public string? Scanning { get; set; }

    public bool Quick { get; set; }

    public int Files { get; set; }

    public long Bytes { get; set; }

    public string Folder { get; set; } = "";

    /// <summary>Why the scan failed, by share, failures only.</summary>
    public Dictionary<string, string> Failed { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Scanned including the one running, at the start of a Scan All; zero otherwise.</summary>
    public int AllTotal { get; set; }

    /// <summary>Left to run.</summary>
    public int AllLeft { get; set; }

    /// <summary>
    /// Everything the screen shows apart from the running counts, in one string to compare — a
    /// change in it means a repaint.
    /// </summary>
    public string ShownKey()
    {
        // Files, Bytes and Folder are left out, so progress ticks alone don't force a repaint.
        return string.Join('|', Scanning, Quick, AllTotal, AllLeft,
            string.Join(',', Failed.Select(x => x.Key + "=" + x.Value)));
    }

    /// <summary>The running line: what is being scanned and how far it has got.</summary>
    public string Progress(string label)
    {
        return $"{(Quick ? "Rescanning" : "Scanning")} {label}… {Files:N0} files, {Words.Gb(Bytes)} so far";
    }

    /// <summary>The folder being read, with Windows separators; a space when there is none.</summary>
    public string FolderLine()
    {
        return Folder.Length != 0 ? Folder.Replace('/', '\\') : " ";
    }
}

/// <summary>One share's scan after another. <c>PassOver</c> is asked about each turn of a sweep.</summary>
public sealed class StorageJob(StorageStore store)
{
    private readonly object _gate = new();
    private readonly Dictionary<string, string> _failed = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTime> _attempted = new(StringComparer.OrdinalIgnoreCase); // attempted, UTC, per sharePath
    /// <summary>
    /// The token source of the scan running now, null when idle. Cancel and LeaveOut signal it. Run
    /// clears this field under the lock before disposing the source.
    /// </summary>
    private System.Threading.CancellationTokenSource? _cancel;
    /// <summary>
    /// Starts out completed, so Stop returns at once when no scan was ever started.
    /// </summary>
    private System.Threading.Tasks.Task _task = System.Threading.Tasks.Task.CompletedTask;
    private string? _scanning;
    private bool _quick;
    private int _files;
    private long _bytes;
    private string _folder = "";
    /// <summary>
    /// Read and set only by Tick, to space its passes a minute apart.
    /// </summary>
    private DateTime _lastTickUtc = DateTime.MinValue;

    /// <summary>
    /// Keys still to scan in the current sweep, front first. A nonzero _allTotal marks a sweep in
    /// progress.
    /// </summary>
    private readonly List<string> _all = [];
    private int _allTotal;
    private int _allRun;                                  // identifies the sweep a runner still owes back to after a wait

    public Action? Finished { get; set; }

    /// <summary>Why a share of a sweep is passed over, or null to scan it. Null — every share is scanned.</summary>
    public Func<string, string?>? PassOver { get; set; }

    /// <summary>How long without a folder reading before a scan is passed over. Null — the default.</summary>
    internal TimeSpan? StuckAfter { get; set; }

    /// <summary>
    /// A mounted drive's root and a name to show it by, for a key that names one — handed
    /// <c>drive:</c> plus its volume id. Null — a key without one can be listed and removed but
    /// not scanned.
    /// </summary>
    public Func<string, (string Root, string Name)?>? Drive { get; set; }

    /// <summary>The scanning key for a mounted drive, from its volume id.</summary>
    public static string DriveKey(string id) => DrivePrefix + id;

    public static bool IsDrive(string key) => key.StartsWith(DrivePrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>What a key shows: a share by its link, a drive by its name.</summary>
    public string NameOf(string key) => IsDrive(key) ? Drive?.Invoke(key)?.Name ?? "the drive" : LabelOf(key);

    public StorageStore Store => store;

    /// <summary>
    /// True also in the gap between one share finishing and the next one starting.
    /// </summary>
    public bool AllRunning { get { lock (_gate) return _allTotal > 0; } }

    public string? Scanning { get { lock (_gate) return _scanning; } }

    public StorageStatus Status()
    {
        lock (_gate)
        {
            // Failed is copied, so the snapshot can be read without the lock while the scan keeps
            // updating the job.
            return new StorageStatus
            {
                Scanning = _scanning,
                Quick = _quick,
                Files = _files,
                Bytes = _bytes,
                Folder = _folder,
                Failed = new Dictionary<string, string>(_failed, StringComparer.OrdinalIgnoreCase),
                AllTotal = _allTotal,
                AllLeft = _all.Count,
            };
        }
    }

    /// <summary>The link without its server — what shows for a share, and its folder on disk.</summary>
    public static string LabelOf(string unc)
    {
        // When Split gives a first part p, the label skips 2 + p.Length + 1 characters of the key,
        // after trailing backslashes are trimmed. E.g. a p of 3 characters makes the label start
        // at index 6. Otherwise the key comes back unchanged.
        return Nas.SharePaths.Split(unc) is (var p, _) ? unc.TrimEnd('\\')[(2 + p.Length + 1)..] : unc;
    }

    /// <summary>
    /// Starts a scan of a connected share, or one share of a Scan All — on the background task, never
    /// on the calling thread. A full scan when asked for or when the store says one is due;
    /// otherwise a quick rescan. Returns why not, null if it started.
    /// </summary>
    public string? Start(string unc, bool full, int? run = null)
    {
        string label, root;

        lock (_gate)
        {
            // A turn of a sweep that has since been cancelled starts nothing.
            if (run is { } r && r != _allRun) return "";
            // The check and the claim below happen under the same lock, so two callers can't both
            // start a scan.
            if (_scanning != null) return "Wait for the scan that's running to finish.";

            label = LabelOf(unc);
            root = unc;
            if (IsDrive(unc))
            {
                // A drive is scanned at its root and shown by its name. The key itself stays the
                // identity for the store, for failures and for cancelling.
                if (Drive?.Invoke(unc) is not var (d, l))
                    return "Couldn't read the drive. Check that it's mounted and try again.";
                (root, label) = (d, l);
            }
            var last = store.Load(unc);
            // The previous scan loaded here is handed to Run. Run uses it for the full-scan date
            // and as the fallback baseline.
            var quick = !full && !store.NeedsFull(unc, last, DateTime.UtcNow);
            (_scanning, _quick, _files, _bytes, _folder) = (unc, quick, 0, 0, "");
            _failed.Remove(unc);
            var cancel = new System.Threading.CancellationTokenSource();
            _cancel = cancel;

            // LongRunning gives the scan its own thread. With CancellationToken.None the task
            // always runs, and stopping reaches the scanner through the cancel source.
            _task = System.Threading.Tasks.Task.Factory.StartNew(
                () => Run(unc, label, root, quick, last, cancel),
                System.Threading.CancellationToken.None,
                System.Threading.Tasks.TaskCreationOptions.LongRunning,
                System.Threading.Tasks.TaskScheduler.Default);
        }

        return null;
    }

    /// <summary>The prefix of the scanning key for a mounted drive.</summary>
    public const string DrivePrefix = "drive:";

    /// <summary>
    /// Scans every key given, one after the other. Returns why not, null if it started. One sweep at
    /// a time.
    /// </summary>
    public string? StartAll(IReadOnlyList<string> keys)
    {
        lock (_gate)
        {
            if (_scanning != null || _allTotal > 0) return "Wait for the scan that's running to finish.";

            _all.Clear();
            // Empty keys and duplicates that differ only in case are dropped, so the total counts
            // each share once. The log line below reports the count as it was passed in.
            _all.AddRange(keys.Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase));
            _allTotal = _all.Count;
        }

        Log.Write("storage", $"Scan All: {keys.Count} to scan");
        // Next starts the first share outside the lock. False means the list was empty or every
        // key was passed over.
        return Next() ? null : "Nothing here can be scanned now.";
    }

    /// <summary>Starts the next queued share if nothing is running. False once the queue is empty.</summary>
    private bool Next()
    {
        while (true)
        {
            string unc;
            int run;
            lock (_gate)
            {
                // The running scan calls Next itself when it ends, so this loop stops here and
                // reports the sweep as going on.
                if (_scanning != null) return true;
                if (_all.Count == 0) { _allTotal = 0; return false; }
                (unc, run) = (_all[0], _allRun);
                _all.RemoveAt(0);
            }

            // A reason from PassOver passes the share over; without one it is started.
            var why = PassOver?.Invoke(unc) ?? Start(unc, false, run);
            if (why == null) return true;

            // A sweep cancelled meanwhile records nothing; a scan started meanwhile puts this
            // share back at the front of the queue.
            lock (_gate)
            {
                // A cancelled sweep records nothing. The result only says whether some other scan
                // holds the slot.
                if (run != _allRun) return _scanning != null;
                // Another Start, such as Tick's, took the slot between the first lock and Start.
                // The share waits at the front for that scan's Next.
                if (_scanning != null) { _all.Insert(0, unc); return true; }
                // An empty reason passes the share over without recording a failure. The loop then
                // moves on to the next key.
                if (why.Length > 0) _failed[unc] = why;
            }
            if (why.Length > 0) Log.Write("storage", $"Scan All passed over {unc}: {why}");
        }
    }

    private void Run(string unc, string label, string root, bool quick, StorageScan? last, System.Threading.CancellationTokenSource cancel)
    {
        var file = store.FileFor(unc);
        var index = StorageStore.IndexFor(file);
        var what = IsDrive(unc) ? label + " (" + root.TrimEnd('\\') + ")" : unc;

        try
        {
            Log.Write("storage", (quick ? "rescanning" : "scanning") + " " + what);

            // The run before this one, for reading again where nothing has changed.
            var previous = quick ? FolderList.Read(index) : null;
            var result = StorageScanner.Run(unc, label, root, previous, cancel.Token,
                (f, b, folder) =>
                {
                    // Assigned together under the lock — the poller reads the three as one line.
                    lock (_gate) (_files, _bytes, _folder) = (f, b, folder);
                },
                stuckAfter: StuckAfter,
                // A full scan's run before this one, read off disk only when the scanner asks.
                last: quick ? null : () => FolderList.Read(index));

            if (result is var (scan, folders))
            {
                // A quick scan keeps the last full scan's date, or uses its own date when there
                // was no earlier scan. E.g. a full scan on day 1 and a quick one on day 3 leave
                // FullDate on day 1.
                scan.FullDate = scan.Quick ? last?.LastFull ?? scan.Date : scan.Date;

                Directory.CreateDirectory(store.Folder);

                // The change since the run before, against its saved sizes, or its folder records
                // when none were saved.
                var growth = StorageGrowth.SizesFile(file);
                var sizes = StorageGrowth.Sizes(folders);
                var baseline = StorageGrowth.Read(growth);
                // The fallback baseline takes the previous scan's date and its folder list. The
                // list is read here only when a quick scan hasn't already loaded it.
                if (baseline == null && last != null
                    && (previous ?? FolderList.Read(index)) is { } before)
                    baseline = new StorageGrowth.Saved { Date = last.Date, Sizes = StorageGrowth.Sizes(before) };
                // With no baseline at all, the scan is saved without growth.
                if (baseline is { } b)
                    scan.Growth = StorageGrowth.Make(b.Sizes, sizes, b.Date);

                // Growth is worked out before the sizes file is overwritten below. An IOException
                // in any of these writes skips the rest and records a save failure.
                FolderList.Write(folders, index);
                store.Save(scan);
                StorageGrowth.Write(new StorageGrowth.Saved { Date = scan.Date, Sizes = sizes }, growth);

                Log.Write("storage", $"{what}: {scan.Tree.Files:N0} files, {Words.Size(scan.Tree.Bytes)} in {scan.Folders:N0} folders, {Words.Seconds(scan.Seconds)}"
                    + (scan.Quick ? $", {scan.Changed:N0} read again" : "")
                    + (scan.Unreadable > 0 ? $", {scan.Unreadable:N0} couldn't be read" : ""));
            }
            else if (!cancel.IsCancellationRequested)
            {
                lock (_gate) _failed[unc] = "Couldn't read " + label + ". Check that it's mounted and try again.";
                Log.Write("storage", $"{what}: couldn't be read");
            }
            else
                Log.Write("storage", $"{what}: scan stopped");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            lock (_gate) _failed[unc] = "The scan of " + label + " couldn't be saved: " + ex.Message;
            Log.Write("storage", $"{what}: the scan couldn't be saved: " + ex.Message);
        }
        finally
        {
            // finally runs on every path, so the slot is always freed. It is freed before Next, so
            // Next can start the following share, and Finished runs last, when that share has
            // already started.
            lock (_gate) { _scanning = null; _cancel = null; }
            // The source is disposed only after the field is cleared under the lock, so Cancel
            // can't reach it through _cancel.
            cancel.Dispose();
            Next();
            Finished?.Invoke();
        }
    }

    /// <summary>
    /// Stops the scan running now (if any). <paramref name="only"/> cancels just that share if it's
    /// the one running. <paramref name="all"/> also clears the queue and invalidates any handoff in
    /// flight — without it only the share running now stops. Returns whether anything was stopped.
    /// </summary>
    public bool Cancel(bool all = true, string? only = null)
    {
        lock (_gate)
        {
            // With only set, nothing changes and false is returned unless that very share is the
            // one scanning.
            if (only != null && !string.Equals(_scanning, only, StringComparison.OrdinalIgnoreCase))
                return false;
            if (all)
            {
                _all.Clear();
                _allTotal = 0;
                // Bumping _allRun makes any Next still between taking a key and starting it treat
                // that turn as stale.
                _allRun++;
            }
            _cancel?.Cancel();
            return true;
        }
    }

    /// <summary>
    /// Gives up on every share <paramref name="off"/> takes — both the queue and the one scanning.
    /// </summary>
    public void LeaveOut(Func<string, bool> off)
    {
        lock (_gate)
        {
            var left = _all.RemoveAll(k => off(k));
            // Shrinking the total together with the queue keeps the sweep's total and its count
            // left in step.
            if (left > 0) _allTotal = Math.Max(0, _allTotal - left);

            var running = _scanning;
            // The running scan is only signalled. Its Run still frees the slot and calls Next,
            // which goes on with what is left.
            if (running != null && off(running)) _cancel?.Cancel();
        }
    }

    /// <summary>Cancels everything and waits up to <paramref name="wait"/> for the running scan to end.</summary>
    public void Stop(TimeSpan wait)
    {
        Cancel();
        // Cancel() clears the queue, so the finishing Run's Next starts nothing new. Wait's result
        // is ignored, and the scan may still be running when this returns.
        _task.Wait(wait);
    }

    /// <summary>
    /// Starts a due scan under <c>engine.storage</c>, at most once a minute. Returns the key of
    /// the share whose scan it started, null otherwise.
    /// </summary>
    public string? Tick(AppSettings s, IEnumerable<Nas.ShareStatus> shares, Func<bool> onBattery, Func<bool> onMetered, DateTime nowUtc, IEnumerable<string>? drives = null)
    {
        var settings = s.Storage;
        // The gates, in order: schedule on, nothing scanning or sweeping, inside the hours
        // (checked in local time), and a minute since the last pass.
        if (!settings.ScheduleOn || Scanning != null || AllRunning || !Sync.Schedule.InHours(settings.Hours, nowUtc.ToLocalTime()) || nowUtc - _lastTickUtc < TimeSpan.FromMinutes(1))
            return null;
        // The minute counts from any pass that gets this far, even one that goes on to start
        // nothing.
        _lastTickUtc = nowUtc;

        // A catch-up scan after the battery pause waits for it to lift, the way a file sync does.
        if ((s.FileSync.PauseOnBattery && onBattery()) || (s.FileSync.PauseOnMetered && onMetered()))
            return null;

        var shown = shares.Where(x => x.State == Nas.ShareState.Connected).Select(x => x.Unc).Concat(drives ?? [])
            .ToList();
        // A share that was tried waits the scan interval, capped at an hour, before the next try.
        // E.g. 600 s gives 10 minutes and 7200 s gives 3600 s. An untried share has MinValue here,
        // so it qualifies at once.
        var retry = TimeSpan.FromSeconds(Math.Min(settings.IntervalSeconds, 3600));
        var unc = StorageStore.Scheduled(settings, shown, store.All())
            .Where(x => x.Due <= nowUtc && nowUtc - _attempted.GetValueOrDefault(x.Unc) >= retry)
            .OrderBy(x => x.Due)
            .Select(x => x.Unc)
            .FirstOrDefault();
        if (unc == null) return null;

        // Recorded before starting, so a share whose start fails is still held off by the retry
        // gap.
        _attempted[unc] = nowUtc;
        // Any reason Start gives, such as busy or an unreadable drive, returns null.
        return Start(unc, false) != null ? null : unc;
    }
}
