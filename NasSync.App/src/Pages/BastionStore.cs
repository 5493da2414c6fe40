/*
 * Keeps every unlocked Bastion session in a static table keyed by Bastion id, alongside per-id
 * tables (busy text, sizes, stats, records, last use, missing bundles, measuring) that the pages
 * read through small accessors. A copy in or out builds a TransferJob, runs the file work on a
 * long-running task, and posts progress back through the dispatcher queue captured by Start;
 * Finish then schedules the job's removal from the line. Unlocking runs PrepareAsync to level the
 * PC and NAS copies, then asks for a password until AttachAsync opens a session. LockAsync puts
 * back opened copies, writes and saves the record, disposes the session and marks the NAS copy
 * pending for PushAsync. Start must run first: without its queue, Post drops every update and
 * Refresh returns at once, and a 30-second Tick then drives auto-lock, NAS pushes, bringing back
 * opened files and tidying. Start also hooks the PC's sleep and the session's lock, on which
 * LockAll locks every open Bastion. Every state change goes through Raise, which fires Changed and
 * rewrites the shared status file only when its content differs.
 */
using System.Collections.Concurrent;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.Win32;
using NasSync.Core;
using NasSync.Core.Bastion;
using NasSync.Core.Browser;
using NasSync.Core.Protect;
using NasSync.Core.Status;
using Windows.Security.Credentials.UI;

namespace NasSync.App.Pages;

/// <summary>
/// The application's way to a Bastion: which ones are open, which is copying
/// in or out and how far it's got, and the actions the Bastion page and its
/// rows send.
///
/// Everything here that touches a drive runs on a task and posts back, so the
/// UI thread stays out of the files.
///
/// <see cref="Share"/> writes what the app shows about each Bastion next to its
/// settings, so the other processes can read it.
/// </summary>
internal static class BastionStore
{
    /// <summary>
    /// The three outcomes of AttachAsync: UnlockAsync returns true on Opened, false on Failed, and
    /// asks again on WrongPassword.
    /// </summary>
    enum Attach { Opened, WrongPassword, Failed }

    /// <summary>
    /// One copy going into or out of a Bastion. The same one the browser's
    /// transfers line shows.
    /// </summary>
    static readonly Dictionary<string, TransferJob> Jobs = [];

    /// <summary>The <see cref="Jobs"/> that are going OUT of a Bastion.</summary>
    static readonly HashSet<Guid> Outward = [];

    /// <summary>How many times each Bastion's files have changed, counted from here.</summary>
    static readonly ConcurrentDictionary<string, int> FilesVersions = new(StringComparer.Ordinal);

    /// <summary>
    /// Open sessions keyed by Bastion id. An entry here is what IsOpen means and what every action
    /// checks first. LockAsync removes it only after the session is disposed.
    /// </summary>
    static readonly Dictionary<string, BastionSession> Sessions = [];
    /// <summary>
    /// Busy text per Bastion id, set by SetBusy and the progress posts and cleared by Done. While
    /// an entry exists, copies, locks, unlocks, checks and NAS pushes of that Bastion all refuse to
    /// start.
    /// </summary>
    static readonly Dictionary<string, string> Doing = [];
    /// <summary>
    /// Bytes on disk per bundle, filled by Refresh's periodic measure and by Measure. An id without
    /// an entry makes the next Refresh measure every bundle.
    /// </summary>
    static readonly Dictionary<string, long> SizesNow = [];
    /// <summary>
    /// Contents figures from the last Measure of the current session; Forget drops them when the
    /// Bastion locks.
    /// </summary>
    static readonly Dictionary<string, BastionStats> StatsNow = [];
    /// <summary>
    /// The Bastion's own record as read by the last Measure; it is stored only when that Measure's
    /// session is still the open one.
    /// </summary>
    static readonly Dictionary<string, BastionRecord> RecordsNow = [];
    /// <summary>
    /// Last use in UTC, set by every copied file, Touch, unlock and bring-back. LastUse reads a
    /// missing entry as "now", so a Bastion with no entry is never old enough for Tick to
    /// auto-lock.
    /// </summary>
    static readonly Dictionary<string, DateTime> Used = [];
    /// <summary>
    /// Ids whose bundle IsBastion didn't find at the last Refresh. Status reads it, and an id
    /// leaves it once it unlocks or is pulled from the NAS.
    /// </summary>
    static readonly HashSet<string> Gone = [];
    /// <summary>
    /// Marks a Measure in flight for an id, so a second Measure of the same Bastion returns at once
    /// instead of running alongside it.
    /// </summary>
    static readonly HashSet<string> MeasuringNow = [];
    /// <summary>
    /// A Bastion that has locked cleanly is removed from this set again, so the next failure to
    /// lock warns once more.
    /// </summary>
    static readonly HashSet<string> Warned = []; // told it can't lock yet, in this session

    /// <summary>The Bastions whose files are being brought back in, so it isn't started twice.</summary>
    static readonly HashSet<string> Bringing = [];

    /// <summary>
    /// PushAsync adds the id before probing the NAS folder and removes it in a finally block. A
    /// second Tick that arrives while the NAS is slow to answer therefore returns instead of
    /// probing again.
    /// </summary>
    static readonly HashSet<string> Looking = []; // looking for the NAS before a copy to it
    /// <summary>
    /// Created on the first read of State, not at type load.
    /// </summary>
    static BastionState? _state;

    /// <summary>What's kept about each Bastion: which versions have been copied to the NAS.</summary>
    public static BastionState State => _state ??= new BastionState(BastionState.DefaultFile);
    /// <summary>
    /// When Refresh last measured every bundle. LockAsync resets it to MinValue so the next Refresh
    /// measures again.
    /// </summary>
    static DateTime _sizedAt = DateTime.MinValue;
    /// <summary>
    /// The UI dispatcher given to Start. While it is null, Post drops its action and Finish
    /// schedules no removal.
    /// </summary>
    static DispatcherQueue? _queue;
    /// <summary>
    /// Ticks every 30 seconds into Tick, through GuardedQueue.OnTick.
    /// </summary>
    static DispatcherQueueTimer? _timer;
    /// <summary>
    /// Stops Refresh from overlapping itself. A call made while one is running is dropped, not
    /// queued.
    /// </summary>
    static bool _refreshing;
    /// <summary>
    /// Null until LookForHelloAsync answers, so HelloAvailable reads false until the check
    /// completes.
    /// </summary>
    static bool? _hello;

    /// <summary>The unencrypted copies of a Bastion's files that were opened.</summary>
    public static BastionOpened Opened { get; } = new(BastionOpened.DefaultRoot);

    /// <summary>
    /// Saved passwords, keyed by Bastion id; used by Hello and by unlocking without asking.
    /// </summary>
    static IBastionPasswords Passwords => BastionPasswords.Current;
    /// <summary>
    /// On the Basic tier, PushAsync, PrepareAsync and AttachAsync ignore the NAS copy, and
    /// SetUpAsync allows only one Bastion.
    /// </summary>
    static bool Basic => AppState.Current.Basic;

    /// <summary>Every Bastion's state changed, so a page showing a list of them should redraw.</summary>
    public static event Action? Changed;

    /// <summary>
    /// A Bastion's files were worked on and a view of it should be rebuilt. A Bastion
    /// isn't a folder on the drive, so the browser's watcher never sees this.
    /// </summary>
    public static event Action<string>? FilesChanged;

    /// <summary>The change count of a Bastion's files, counted from here.</summary>
    public static int FilesVersion(string id) => FilesVersions.GetValueOrDefault(id);

    /// <summary>
    /// The counter is raised before the event fires, so a handler that calls FilesVersion already
    /// sees the new count.
    /// </summary>
    static void RaiseFilesChanged(string id)
    {
        // The first change of an id stores 1, so FilesVersion's default of 0 means nothing has
        // changed from here.
        FilesVersions.AddOrUpdate(id, 1, (_, n) => n + 1);
        FilesChanged?.Invoke(id);
    }

    /// <summary>A copy going into or out of a Bastion moved on.</summary>
    public static event Action<string, TransferJob>? JobMoved;

    /// <summary>The copy going into or out of a Bastion, if one has run since it was opened.</summary>
    public static TransferJob? Job(string id) => Jobs.GetValueOrDefault(id);

    /// <summary>A copy that's going out of a Bastion, rather than into it. False for a job that isn't one.</summary>
    public static bool GoingOut(TransferJob j) => Outward.Contains(j.Id);

    /// <summary>Bring <paramref name="paths"/> into the Bastion, then delete the originals once each copy is checked.</summary>
    public static async Task ToBastionAsync(BastionInfo? b, IReadOnlyList<string> paths, bool move)
    {
        // With no Bastion given, the first in the list is used, or setup runs when the list is
        // empty. A null from setup ends the call quietly.
        b ??= await EnsureAsync();
        // UnlockAsync returns true at once for an open Bastion, so only a locked one prompts for a
        // password here.
        if (b == null || paths.Count == 0 || !await UnlockAsync(b)) return;

        // An empty folder string is the Bastion's root.
        await AddAsync(b, paths, "", move);
    }

    /// <summary>
    /// Bring <paramref name="sources"/> into <paramref name="folder"/> — the root for ""
    /// — of an open Bastion, then delete the originals once each copy's been checked.
    /// </summary>
    /// <remarks>
    /// Returns whether the whole job finished: every file copied, and with a move, the
    /// originals off the drive.
    /// </remarks>
    public static async Task<bool> AddAsync(BastionInfo b, IReadOnlyList<string> sources, string folder, bool move = false)
    {
        // Not open means there is no session to write into; the call returns false without a
        // dialog.
        if (!Sessions.TryGetValue(b.Id, out var s) || sources.Count == 0) return false;

        // One copy at a time.
        if (Job(b.Id) is { Running: true } || Busy(b.Id) != null)
        {
            // Busy covers unlocking, locking, checking and NAS work as well as copies. Either kind
            // of activity refuses a new copy.
            await Problem("Wait for the copy that's running",
                "Files go in and out of a Bastion one copy at a time.");
            return false;
        }

        // OriginalsWait marks a move whose originals still have to go to the Recycle Bin. It is
        // cleared only after every original went.
        var job = new TransferJob(move ? "Moving" : "Copying", b.Name)
            { Phase = "preparing", OriginalsWait = move };
        // Tracked before any filtering or scanning, so the job is on both transfer lines and can
        // be stopped during those slow steps.
        Track(b.Id, job);

        // Trailing backslashes are trimmed, so "D:\x\" and "d:\x" collapse into one entry in the
        // case-insensitive Distinct, which keeps the first. GetFileName then returns "x" rather
        // than an empty string. Paths that no longer exist are dropped.
        var srcs = await Task.Run(() => sources.Select(p => p.TrimEnd('\\'))
            .Where(p => (File.Exists(p) || Directory.Exists(p))
                // The opened copies of a Bastion can't go into one.
                && !Inside(p, BastionOpened.DefaultRoot))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList());
        // What the job didn't take, in order, for the transfer line: the clashes a
        // skip left where they are, and what File Protection kept out.
        var skipped = new List<string>();
        // File Protection settings: the scan runs only when protection is on, its Bastion option
        // is on, and something is left to copy.
        var protect = AppState.Current.Settings.Protect;
        if (protect.On && protect.Bastion && srcs.Count > 0)
        {
            // The phase change is announced to both the Bastion page and the browser's line before
            // the scan, which can take a while.
            job.Phase = "protect";
            JobMoved?.Invoke(b.Id, job);
            BrowserState.Shared.Moved(job);
            // The scan runs off the UI thread and is given a callback that reads
            // job.Control.Cancelled, so Stop can end it before any copying starts.
            var r = await Task.Run(() => AppState.Current.Protect.Scan(srcs, "bastion", b.Name, false, null, null,
                () => job.Control.Cancelled, true));

            // Recorded against this Bastion: how many were scanned, and how many were kept out
            // (found plus not moved).
            AppState.Current.Protect.NoteBastion(b.Id, r.Total, r.Found.Count + r.NotMoved.Count);

            // What matched a hash reported as malware but couldn't be moved to quarantine,
            // by its name and whether it's a folder.
            var held = r.HoldingNotMoved
                .Select(h => (name: Path.GetFileName(h.TrimEnd('\\')), folder: Directory.Exists(h)))
                .ToList();

            // Only when the scan kept something out does the job's list, source set and dialog
            // change.
            if (r.Found.Count > 0 || held.Count > 0)
            {
                // Quarantined names go into skipped before the held ones, so the transfer line
                // lists them in that order.
                skipped.AddRange(r.Found.Select(f => TransferWords.Quarantined(f.Name)));
                // Whether a held path is a folder is tested now, after the scan, and picks between
                // the two wordings.
                skipped.AddRange(held.Select(h => h.name + ": "
                    + (h.folder ? "a file in it matches" : "matches") +
                    " a hash reported as malware but couldn't be moved to quarantine, " +
                    "so it was left where it is (File Protection)"));

                // The held paths, matched case-insensitively, so a path whose case differs from
                // the scan's output is still excluded.
                var holding = r.HoldingNotMoved.ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Anything quarantine moved away now fails the existence test. Held paths still
                // exist, so they are removed by name.
                srcs = await Task.Run(() =>
                    srcs.Where(p => (File.Exists(p) || Directory.Exists(p))
                                    && !holding.Contains(p)).ToList());
                Log.Write("bastion", $"{b.Name}: File Protection kept out {r.Found.Count + r.NotMoved.Count} file(s) of {r.Total}");
                ProtectStore.Reload();
                // The last argument tells the dialog whether anything is still going in after what
                // was kept out.
                await Ui.ShowAsync(ProtectStore.BastionDialog(
                    r.Found.Select(f => f.Name).ToList(),
                    r.NotMoved.Select(n => Path.GetFileName(n)).ToList(),
                    held, b.Name, srcs.Count > 0));
            }
        }

        // What's already in the Bastion under the same name is asked about once.
        var ops = new List<InOp>();
        // Sources whose name already exists in the target folder; they are asked about together,
        // in one dialog.
        var clashes = new List<(string Source, string Name)>();
        foreach (var src in srcs)
        {
            var name = Path.GetFileName(src);
            // Find returns non-null when an entry with the joined Bastion path exists, folder or
            // file.
            if (s.Find(BastionSession.Join(folder, name)) != null)
            {
                clashes.Add((src, name));
                continue;
            }

            // Replaces stays null, so Export writes a new entry and nothing goes to the Bastion's
            // Trash.
            ops.Add(new InOp(src, folder, name, null));
        }

        // Asked only when the scan wasn't stopped. The dialog names the Bastion for its root, or
        // else the folder's last segment: for "Photos/2020" it shows "2020".
        if (clashes.Count > 0 && !job.Control.Cancelled)
            switch (await ClashAsync(clashes.Select(c => c.Name).ToList(), folder == "" ? b.Name : folder[(folder.LastIndexOf('/') + 1)..]))
            {
                // Skipped names become failures, so a copy with any skip reports false, and a move
                // with any skip keeps every original.
                case "Skip":
                    // Left in place, and said on the line, with its name and what kept it.
                    skipped.AddRange(clashes.Select(c => c.Name + ": already there, left as it is"));
                    break;
                case "Keep Both":
                    // Each clash gets a name that is free in the folder, computed from the session
                    // before anything is written.
                    ops.AddRange(clashes.Select(c => new InOp(c.Source, folder, s.UniqueName(c.Name, folder), null)));
                    break;
                case "Replace":
                    // Replaces carries the existing entry's Bastion path; Export is given it, and
                    // placed later records both paths.
                    ops.AddRange(clashes.Select(c => new InOp(c.Source, folder, c.Name, BastionSession.Join(folder, c.Name))));
                    break;
                // "" is Stop, or a dialog closed any other way. Clearing ops means nothing is
                // counted or copied, and asked below records that the stop came before any
                // copying.
                default:
                    // Stopped before a byte moved.
                    ops.Clear();
                    job.Control.Cancelled = true;
                    break;
            }

        // Whether the job was stopped before anything was copied.
        bool asked = job.Control.Cancelled;

        // Every op's files and bytes counted before a byte is copied, for the
        // transfer line's "copied X of Y".
        var plan = await Task.Run(() => ops.Select(o => (op: o, intake: BastionIntake.Of(
            o.Source, () => job.Control.Cancelled)))
            .ToList());
        // File and byte totals come from BastionIntake before any copying, so the line can show "X
        // of Y" from the start.
        job.Files = plan.Sum(p => p.intake.Files.Count);
        // Total is the planned byte count. The loop's running offset climbs toward it as each op
        // finishes.
        job.Total = plan.Sum(p => p.intake.Size);
        job.Phase = "copying";
        // Whole copies only.
        var done = new List<string>();
        // Where each copy went inside the Bastion.
        var placed = new List<string>();
        // Failures start with every skipped or kept-out entry, so the job can only count as whole
        // when nothing was skipped.
        var failures = new List<string>(skipped);

        // Posted to the UI thread after each op completes. It keeps FilesDone and the last-use
        // time changing on one thread only.
        void Progressed()
        {
            job.FilesDone++;
            Used[b.Id] = DateTime.UtcNow;
        }

        // LongRunning gives the loop its own thread. Export blocks, and Progress sleeps on this
        // thread while the job is paused.
        await Task.Factory.StartNew(() =>
        {
            // Bytes of the ops already finished. Each progress report is this offset plus the
            // bytes of the current op.
            long at = 0;
            foreach (var (op, intake) in plan)
            {
                var file = op.Source;
                // Stop is checked between ops. Returning leaves done and placed holding only the
                // ops that finished whole.
                if (job.Control.Cancelled) return;
                try
                {
                    // The current name goes out through the dispatcher, since this runs on the
                    // worker thread.
                    Post(() =>
                    {
                        job.Current = Path.GetFileName(file);
                        JobMoved?.Invoke(b.Id, job);
                    });
                    // A fixed copy for the callback. If the first op was 1,000 bytes, the second
                    // reports 1,000 + n however the loop's offset moves later.
                    var at2 = at;
                    // Export is given the token, the progress callback and TryTrash. Cancelling
                    // the token raises OperationCanceledException, which ends the loop below.
                    s.Export(intake, folder, op.Name, op.Replaces, job.Cancel.Token,
                        n => Progress(b.Id, job, at2 + n), TryTrash);
                    // These run only after Export returned, so done and placed never name a
                    // half-written copy.
                    at += intake.Size;
                    Post(Progressed);
                    done.Add(file);
                    if (op.Replaces != null) placed.Add(op.Replaces);
                    // For a replace, placed holds the replaced path and then the new one.
                    placed.Add(BastionSession.Join(folder, op.Name));
                }
                catch (OperationCanceledException) { return; }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // The file's name leads, as it does on every other line of it.
                    failures.Add(Path.GetFileName(file) + ": " + e.Message);
                }
            }
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);

        // Whole means no failures or skips, not stopped, and every filtered source finished. For
        // example, three sources with one skipped clash leave one failure, so the result is false.
        var all = failures.Count == 0 && !job.Control.Cancelled && done.Count == srcs.Count;
        // A move that finished writes its record once the originals are dealt with.
        if (!(move && all)) await FinishedIntoAsync(false);

        // The log names at most five failures and marks a stopped job.
        Log.Write("bastion", $"{b.Name}: {(move ? "moved" : "copied")} {job.FilesDone} file(s), {Words.Size(job.Done)}, into {(folder.Length == 0 ? "its top" : folder)}" +
            (failures.Count > 0 ? $"; {failures.Count} not: {string.Join("; ", failures.Take(5))}" : "") +
            (job.Control.Cancelled ? " (stopped)" : ""));

        // The browser refreshes the folders the sources came from, since a move will take files
        // out of them.
        Finish(b, job, failures, done.Select(Path.GetDirectoryName).OfType<string>().ToList());

        if (move)
        {
            // A move that didn't finish whole trashes nothing: every original stays, including
            // those whose copy succeeded.
            if (!all)
            {
                // A move that can't finish keeps the originals.
                var stopped = job.Control.Cancelled && !asked;
                // Silent when the person chose Stop at the clash dialog and nothing was copied:
                // asked is true, done is 0 and failures equal the skips. A Stop during copying,
                // any copied file or any real error shows the dialog.
                if (stopped || done.Count > 0 || failures.Count > skipped.Count)
                {
                    var (title, text) = TransferWords.OriginalsKept(b.Name, stopped, failures.Count);
                    await Problem(title, text);
                }
            }
            else
            {
                // Each original goes to the Recycle Bin. A failure becomes "name: message" and
                // doesn't stop the rest.
                var left = await Task.Run(() => done
                    .Select(d => { try { BrowserFiles.Trash(d); return (string?)null; }
                                   catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Path.GetFileName(d) + ": " + e.Message; } })
                    .OfType<string>().ToList());

                // The browser redraws the source folders, since originals have left them.
                BrowserState.Shared.Changed([.. done.Select(Path.GetDirectoryName).OfType<string>()]);
                // The record says "moved" only when every original went.
                await FinishedIntoAsync(left.Count == 0);
                if (left.Count == 0)
                {
                    // Clearing OriginalsWait and re-announcing the job lets both lines show the
                    // move as finished.
                    job.OriginalsWait = false;
                    JobMoved?.Invoke(b.Id, job);
                    BrowserState.Shared.Moved(job);
                }

                // Originals that stayed are listed for the person to move by hand.
                if (left.Count > 0)
                    await Ui.ShowAsync(new Dialog
                    {
                        Badge = "\uE783", Tint = Ui.Orange, Icon = "Bastion",
                        Title = $"Copied into \"{b.Name}\", but some originals stayed",
                        Subtitle = "These couldn't be moved to the Recycle Bin. Move them yourself.",
                        List = left, ListWraps = true, Close = ""
                    });
                else if (!State.Get(b.Id).MoveExplained)
                {
                    // The flag is set before the dialog is shown, so the explanation appears once
                    // per Bastion even if the dialog is dismissed.
                    State.Change(b.Id, o => o.MoveExplained = true);
                    await Ui.ShowAsync(new Dialog
                    {
                        Badge = "\uEA18", Tint = Mac.C("MacGreen"), Icon = "Bastion",
                        Title = $"Moved into \"{b.Name}\"",
                        Subtitle = "Every file was checked byte for byte before its original went to the Recycle Bin.",
                        Points =
                        [
                            "Empty the Recycle Bin (and NAS Sync Trash on a NAS) once you're sure, so no unencrypted copy is left",
                            "Lock the Bastion on its page, or let it lock itself"
                        ],
                        Close = ""
                    });
                }
            }
        }

        // The return value doesn't depend on whether the originals reached the Recycle Bin; that
        // outcome is reported by the dialogs above.
        return all;

        // What this copy did, written into the Bastion's own record while it's open.
        async Task FinishedIntoAsync(bool moved)
        {
            // InEvent may return null, in which case nothing is written.
            var e = BastionWords.InEvent(placed, done, job.FilesDone, job.Done, moved, job.Started);
            // A Bastion locked meanwhile has a disposed session, so nothing is written to it.
            if (e == null || !IsOpen(b.Id)) return;
            // Failures are swallowed: the copy stands even if its record can't be written.
            // ObjectDisposedException covers a lock that disposed the session mid-write.
            await Task.Run(() =>
            {
                try { s.Note(e); }
                catch (Exception x) when (x is IOException or UnauthorizedAccessException or ObjectDisposedException) { }
            });
        }
    }

    /// <summary>
    /// Copy a Bastion's entries out into a folder on the drive, and with a move, delete
    /// them from the Bastion once everything has come out. A copy that collides with
    /// something already at the destination asks once per job.
    /// </summary>
    /// <returns><c>false</c> — and the Bastion's copies left where they are — unless
    /// everything came out and, for a move, was removed from the Bastion.</returns>
    public static async Task<bool> ExportAsync(BastionInfo b, IReadOnlyList<BastionEntry> items, string dest, bool move)
    {
        // Not open, or nothing selected: returns false without a dialog.
        if (!Sessions.TryGetValue(b.Id, out var s) || items.Count == 0) return false;

        // One copy at a time.
        if (Job(b.Id) is { Running: true } || Busy(b.Id) != null)
        {
            // Same single-copy rule as AddAsync, covering busy states as well as running copies.
            await Problem("Wait for the copy that's running",
                "Files go in and out of a Bastion one copy at a time.");
            return false;
        }

        // Started before what's there already is compared, so it's on the transfers
        // line while it's looked at.
        var job = new TransferJob(move ? "Moving" : "Copying", dest) { Phase = "preparing" };
        // Added to Outward before Track announces the job, so GoingOut is already true for the
        // first JobMoved handler.
        Outward.Add(job.Id);
        Track(b.Id, job);

        // Clashes are found by name directly in the destination, as a file or a folder, off the UI
        // thread.
        var clashes = await Task.Run(() => items.Where(i =>
            File.Exists(Path.Combine(dest, i.Name)) || Directory.Exists(Path.Combine(dest, i.Name))).Select(i => i.Name).ToList());
        // Target name and replace flag per Bastion path, matched case-insensitively. Items that
        // are skipped are removed from it.
        var targets = items.ToDictionary(i => i.Path, i => (name: i.Name, replace: false), StringComparer.OrdinalIgnoreCase);
        // What the job didn't take, in order, for the transfer line.
        var failures = new List<string>();
        // Answered with the same strings as the Bastion-side dialog. Anything else means Stop.
        if (clashes.Count > 0)
            switch (await BrowserDialogs.ClashAsync(clashes, dest))
            {
                // Skipped items leave targets and become failures, so the export returns false and
                // a move deletes nothing from the Bastion.
                case "Skip": items.Where(i => clashes.Contains(i.Name)).ToList()
                    .ForEach(i => { targets.Remove(i.Path); failures.Add(i.Name + ": already there, left as it is"); }); break;
                // Keep Both gives each clash a name that is free in the destination, found off the
                // UI thread.
                case "Keep Both": foreach (var i in items.Where(i => clashes.Contains(i.Name)))
                    targets[i.Path] = (await Task.Run(() => BrowserFiles.UniqueName(i.Name, dest)), false); break;
                case "Replace": foreach (var i in items.Where(i => clashes.Contains(i.Name)))
                    targets[i.Path] = (i.Name, true); break;
                // Stop empties targets, so work is empty and the loop does nothing.
                default: targets.Clear(); job.Control.Cancelled = true; break;
            }
        // Each folder's whole subtree, so the files and bytes can be counted up front.
        var work = items.Where(i => targets.ContainsKey(i.Path))
            .Select(i => (entry: i, descendants: !i.Folder ? new List<BastionEntry> { i } : s.Under(i.Path)))
            .ToList();
        // Only files count toward the totals; folders add nothing. A single file is its own
        // one-entry subtree.
        job.Files = work.Sum(w => w.descendants.Count(e => !e.Folder));
        job.Total = work.Sum(w => w.descendants.Where(e => !e.Folder).Sum(e => e.Size));
        job.Phase = "copying";
        var done = new List<BastionEntry>();
        await Task.Factory.StartNew(() =>
        {
            // Running byte offset across all items. Failed files are added too, so later progress
            // lines up with Total.
            long at = 0;
            foreach (var (i, descendants) in work)
            {
                // Stop is checked before each item and again before each entry inside it.
                if (job.Control.Cancelled) return;
                // The name and replace flag chosen at the clash step, which may differ from the
                // entry's own name.
                var (name, replace) = targets[i.Path];
                var to = Path.Combine(dest, name);
                // A replaced folder is copied beside what's there, and swapped in once it's whole.
                var destRoot = i.Folder && replace ? Path.Combine(dest, BrowserFiles.UniqueName(name, dest)) : to;
                // Whether this item came out whole. Only whole items go into done and may be
                // deleted by a move.
                var ok = true;
                foreach (var de in descendants)
                {
                    if (job.Control.Cancelled) { ok = false; break; }
                    // The descendant's path relative to the item, with '/' turned into '\'. For
                    // item "Docs" and entry "Docs/a/b.txt", rel is "a\b.txt"; the item itself
                    // gives "".
                    var rel = de.Path.Length == i.Path.Length ? "" : de.Path[(i.Path.Length + 1)..].Replace('/', '\\');
                    // An empty rel means the item itself, which lands at the item's destination
                    // root.
                    var target = rel.Length == 0 ? destRoot : Path.Combine(destRoot, rel);
                    try
                    {
                        // Folders are created rather than exported, so empty folders survive the
                        // copy.
                        if (de.Folder)
                        {
                            Directory.CreateDirectory(target); // a folder inside copies to a folder, even an empty one
                            continue;
                        }

                        // The parent is created first, since entries may not arrive parent before
                        // child.
                        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                        // A fixed offset for this file's progress callback, as in AddAsync.
                        var at2 = at;
                        Post(() =>
                        {
                            job.Current = de.Name;
                            JobMoved?.Invoke(b.Id, job);
                        });
                        // Overwrite is asked for only when a single file is replaced. A replaced
                        // folder is written into a fresh sibling, so nothing there needs
                        // overwriting.
                        s.Export(de, target, replace && !i.Folder, n => Progress(b.Id, job, at2 + n), job.Cancel.Token, TryTrash);
                        at += de.Size;
                        // Posted after each file that came out whole.
                        Post(Progressed);
                    }
                    catch (OperationCanceledException) { ok = false; break; }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    {
                        // The planned bytes are counted here too, so the line's total still adds up.
                        ok = false;
                        // The failure is named by its path under the item, such as "Docs\a\b.txt",
                        // or by its own name for a single file.
                        failures.Add((rel.Length == 0 ? de.Name : i.Name + "\\" + rel)
                            + ": " + e.Message);
                        // The failed file's planned bytes are still added, so later progress keeps
                        // in step with Total.
                        at += de.Size;
                    }
                }
                // The swap runs only for a replaced folder that came out whole, which is the only
                // case where destRoot differs from to.
                if (ok && destRoot != to)
                    try
                    {
                        // What was there goes to the Recycle Bin, and the new copy takes its place.
                        var sent = TryTrash(to);
                        // The throw reaches the catch below, which leaves the fresh copy under its
                        // sibling name and reports where it is.
                        if (sent != null) throw new IOException("What was there couldn't be moved to the Recycle Bin: " + sent);
                        // The old folder is already in the Recycle Bin, so the move lands the new
                        // one under the original name.
                        Directory.Move(destRoot, to);
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    {
                        ok = false;
                        // The message names the sibling folder, so the person can find the copy
                        // that did come out.
                        failures.Add($"{name}: {e.Message} (it's beside it as \"{Path.GetFileName(destRoot)}\")");
                    }
                // A partial item is left out of done, so a move never deletes an entry that didn't
                // fully come out.
                if (ok) done.Add(i);
            }
        }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);

        void Progressed()
        {
            job.FilesDone++;
            Used[b.Id] = DateTime.UtcNow;
        }

        // Whole means no failures or skips, not stopped, and every selected item came out.
        var all = failures.Count == 0 && !job.Control.Cancelled && done.Count == items.Count;

        // A move deletes from the Bastion only when everything came out. A partial move leaves the
        // Bastion untouched.
        if (move && all)
            await Task.Run(() =>
            {
                try
                {
                    // One Delete call for every top-level item that came out.
                    s.Delete(done.Select(d => d.Path).ToList());
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    failures.Add($"They're out, but couldn't be removed from \"{b.Name}\": {e.Message}");
                }
            });

        // What came out, in the Bastion's own record.
        if (done.Count > 0 && IsOpen(b.Id))
        {
            // Moved is set only for a whole move. Files takes the larger of files copied and items
            // done, so exporting only empty folders still counts. Names holds at most twenty.
            var e = new BastionEvent { At = DateTime.UtcNow, Kind = "out", Moved = move && all,
                Files = Math.Max(job.FilesDone, done.Count), Bytes = job.Done, Place = dest,
                Names = done.Take(20).Select(d => d.Name).ToList(), Checked = true,
                Start = job.Started };
            // Written off the UI thread. A failure, including a session disposed by a lock, is
            // ignored.
            await Task.Run(() =>
            {
                try
                {
                    s.Note(e);
                }
                catch (Exception x) when (x is IOException or UnauthorizedAccessException or ObjectDisposedException) { }
            });
        }

        // The log names at most five failures and marks a stopped job.
        Log.Write("bastion", $"{b.Name}: {(move ? "moved" : "copied")} {job.FilesDone} file(s), {Words.Size(job.Done)}, out to {dest}" +
            (failures.Count > 0 ? $"; {failures.Count} not: {string.Join("; ", failures.Take(5))}" : "") +
            (job.Control.Cancelled ? " (stopped)" : ""));
        // The browser refreshes only the destination, since nothing on the drive was removed.
        Finish(b, job, failures, [dest]);
        // Said only when the move copied something but deleted nothing, so the person knows the
        // Bastion still holds those files.
        if (move && !all && done.Count > 0)
            await Problem("Nothing was removed from the Bastion",
                "Not everything came out of \"" + b.Name + "\", so what did is still inside it too. The details are in its transfer line.");
        return all;
    }

    /// <summary>Open one of a Bastion's files, through an unencrypted copy of it on this PC.</summary>
    public static async Task OpenAsync(BastionInfo b, BastionEntry file)
    {
        // Locked: nothing is opened and nothing is said.
        if (!Sessions.TryGetValue(b.Id, out var s)) return;
        string? failure;
        // Opened.Open returns null when the file opened, or a reason when it didn't. A thrown I/O
        // error or a disposed session is turned into that reason.
        try { failure = await Task.Run(() => Opened.Open(b.Id, s, file)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ObjectDisposedException) { failure = e.Message; }
        if (failure != null) await Problem("\"" + file.Name + "\" couldn't be opened", failure);
    }

    /// <summary>Rename a file or folder inside a Bastion.</summary>
    public static async Task RenameAsync(BastionInfo b, BastionEntry item)
    {
        // Locked: the rename is ignored.
        if (!Sessions.TryGetValue(b.Id, out var s)) return;
        var name = await BrowserDialogs.NameAsync("Rename \"" + item.Name + "\"", "\uE8AC", "Rename", item.Name, !item.Folder);
        // Null is Cancel. An unchanged name is compared before trimming, so padding a name with
        // spaces still goes on to the checks below.
        if (name == null || name == item.Name) return;
        name = name.Trim();
        var to = BastionSession.Join(item.Parent, name);
        // An empty name, a name BastionNames rejects, or ".Trash" (in any case) at the root is
        // refused with that reason. A nested folder may be named ".Trash".
        var why = name.Length == 0 ? "Give it a name." : BastionNames.Problem(name) ?? (item.Parent.Length == 0 && string.Equals(name, ".Trash", StringComparison.OrdinalIgnoreCase) ? "That name is kept for its Trash." : null);
        if (why == null)
            try
            {
                // Opened copies are told about the new path in the same background step, so an
                // opened file follows its entry.
                await Task.Run(() => { s.Move(item.Path, to); Opened.Moved(b.Id, item.Path, to); });
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { why = e.Message; }
        if (why != null) { await Problem("\"" + item.Name + "\" couldn't be renamed", why); return; }
        // Touch, the changed event and a fresh Measure run only after a successful rename.
        Touch(b.Id);
        RaiseFilesChanged(b.Id);
        Measure(b);
    }

    /// <summary>Move the selection into a folder of the same Bastion, each under a name that's free there.</summary>
    public static async Task MoveInsideAsync(BastionInfo b, IReadOnlyList<BastionEntry> items, string folder)
    {
        // Locked: nothing is moved.
        if (!Sessions.TryGetValue(b.Id, out var s)) return;
        var failures = await Task.Run(() =>
        {
            var bad = new List<string>();
            // Items already in the target folder are skipped, comparing parents
            // case-insensitively.
            foreach (var i in items.Where(i => !string.Equals(i.Parent, folder, StringComparison.OrdinalIgnoreCase)))
            {
                // Each item takes a name that is free in the target, so nothing there is
                // overwritten.
                var to = BastionSession.Join(folder, s.UniqueName(i.Name, folder));
                // Opened copies follow the entry to its new path.
                try { s.Move(i.Path, to); Opened.Moved(b.Id, i.Path, to); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { bad.Add(i.Name + ": " + e.Message); }
            }
            return bad;
        });
        // Touch and the changed event fire even when every item failed, since some may have moved.
        Touch(b.Id);
        RaiseFilesChanged(b.Id);
        if (failures.Count > 0)
            await Ui.ShowAsync(new Dialog
            {
                Badge = "\uE783", Tint = Ui.Orange, Icon = "Bastion",
                Title = "Some items weren't moved", List = failures, ListWraps = true, Close = ""
            });
    }

    /// <summary>Make a folder inside a location — the Bastion's root, or an open folder's path — once the name's accepted.</summary>
    public static async Task NewFolderAsync(BastionInfo b, string folder)
    {
        // Locked: nothing is made.
        if (!Sessions.TryGetValue(b.Id, out var s)) return;
        // The suggested name is already free in the folder, so accepting it as offered succeeds.
        var name = await BrowserDialogs.NameAsync("New Folder", "\uE8F4", "Create", s.UniqueName("New folder", folder), false);
        if (name == null) return;
        name = name.Trim();
        // The same name rules as RenameAsync: empty, rejected by BastionNames, or ".Trash" at the
        // root.
        var why = name.Length == 0 ? "Give it a name." : BastionNames.Problem(name) ?? (folder.Length == 0 && string.Equals(name, ".Trash", StringComparison.OrdinalIgnoreCase) ? "That name is kept for its Trash." : null);
        if (why == null)
            try { await Task.Run(() => s.NewFolder(BastionSession.Join(folder, name))); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { why = e.Message; }
        if (why != null) { await Problem("The folder wasn't made", why); return; }
        Touch(b.Id);
        RaiseFilesChanged(b.Id);
    }

    /// <summary>Move things into the Bastion's own Trash, from where they can be put back.</summary>
    public static async Task TrashAsync(BastionInfo b, IReadOnlyList<BastionEntry> items)
    {
        // Locked, or nothing selected: returns without a word.
        if (!Sessions.TryGetValue(b.Id, out var s) || items.Count == 0) return;
        try
        {
            // The whole selection goes in one call. A failure is reported as one message, and what
            // did move stays moved.
            await Task.Run(() => s.Trash(items.Select(i => i.Path).ToList()));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            await Problem("Not everything was moved to its Trash", e.Message);
        }
        Touch(b.Id);
        RaiseFilesChanged(b.Id);
        Measure(b); // the counted size should reflect whatever got trashed
    }

    /// <summary>Restore items from the Bastion's Trash.</summary>
    public static async Task PutBackAsync(BastionInfo b, IReadOnlyList<BastionEntry> items)
    {
        // Locked: nothing is put back.
        if (!Sessions.TryGetValue(b.Id, out var s)) return;
        var failures = await Task.Run(() =>
        {
            var bad = new List<string>();
            // One at a time, so one failure doesn't stop the rest. Each failure is recorded by
            // name.
            foreach (var item in items)
                try { s.PutBack(item.Path); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { bad.Add(item.Name + ": " + e.Message); }
            return bad;
        });
        Touch(b.Id);
        RaiseFilesChanged(b.Id);
        Measure(b);
        if (failures.Count > 0)
            await Ui.ShowAsync(new Dialog
            {
                Badge = "\uE783", Tint = Ui.Orange, Icon = "Bastion",
                Title = "Some items weren't put back", List = failures, ListWraps = true, Close = ""
            });
    }

    /// <summary>Delete everything in an open Bastion's Trash for good, once asked.</summary>
    public static async Task EmptyTrashAsync(BastionInfo b)
    {
        // Locked: nothing is asked.
        if (!Sessions.TryGetValue(b.Id, out var s)) return;
        var answer = await Ui.ShowAsync(new Dialog
        {
            Badge = "\uE74D", Tint = Ui.Orange, Icon = "Bastion",
            Title = $"Empty \"{b.Name}\"'s Trash?",
            Subtitle = "These are deleted for good, however long they've been there. The record of each one stays.",
            Primary = "Empty", Close = "Cancel"
        });
        if (answer != ContentDialogResult.Primary) return;

        try
        {
            // Flush is given a test that keeps only paths under the root's ".Trash/" folder, in
            // any case.
            await Task.Run(() => s.Flush(f => f.StartsWith(".Trash/", StringComparison.OrdinalIgnoreCase)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            await Problem("They couldn't be removed for good", e.Message);
        }
        // Touch, the event and Measure run even after a failure, since part of the Trash may
        // already be gone.
        Touch(b.Id);
        RaiseFilesChanged(b.Id);
        Measure(b);
    }

    // A Bastion's copy is shown on the browser's transfers line too.
    static void Track(string id, TransferJob job)
    {
        // A newer job replaces the previous one for the same Bastion, which is why Finish's
        // delayed removal checks identity.
        Jobs[id] = job;
        BrowserState.Shared.Track(job);
        JobMoved?.Invoke(id, job);
        Raise();
    }

    /// <summary>
    /// Runs on the copy thread. While the job is paused it sleeps in 200 ms steps, which holds the
    /// copy inside Export, until it is resumed or stopped.
    /// </summary>
    static void Progress(string id, TransferJob job, long done)
    {
        while (job.Control.Paused && !job.Control.Cancelled) System.Threading.Thread.Sleep(200);
        // The new count reaches the job and both lines through the dispatcher.
        Post(() =>
        {
            // A post that arrives after the job stopped running is ignored, so a late report can't
            // overwrite the final count.
            if (!job.Running) return;
            job.Done = done;
            JobMoved?.Invoke(id, job);
            BrowserState.Shared.Moved(job);
        });
    }

    /// <summary>
    /// Ends a copy in or out: sets failures, phase and time, tells the browser which folders to
    /// refresh, remeasures, and schedules the line's removal.
    /// </summary>
    static void Finish(BastionInfo b, TransferJob job, List<string> failures, IReadOnlyCollection<string> refresh)
    {
        // The list given here is the one the transfer line shows, skips and kept-out files
        // included.
        job.Failures = failures;
        // The phase is "cancelled" for a stopped job and "finished" otherwise, even when files
        // failed.
        job.Phase = job.Control.Cancelled ? "cancelled" : "finished";
        job.FinishedAt = DateTime.UtcNow;
        // Finishing counts as use, so the auto-lock countdown restarts from the end of the copy.
        Used[b.Id] = DateTime.UtcNow;
        BrowserState.Shared.Done(job, refresh);
        JobMoved?.Invoke(b.Id, job);
        RaiseFilesChanged(b.Id);
        Measure(b);
        Raise();

        // The line stays a while after a copy: a success for a few seconds,
        // a mistake for longer.
        if (_queue != null)
            Ui.After(_queue, TimeSpan.FromSeconds(failures.Count == 0 ? 6 : 60), () =>
            {
                // Only the same job is removed. If a newer copy started within the 6 or 60
                // seconds, its entry stays.
                if (Jobs.GetValueOrDefault(b.Id) == job)
                {
                    Outward.Remove(job.Id);
                    Jobs.Remove(b.Id);
                    JobMoved?.Invoke(b.Id, job);
                    Raise();
                }
            });
    }

    /// <summary>
    /// Lets the person dismiss a finished line early. A running job is never cleared here.
    /// </summary>
    public static void ClearJob(string id)
    {
        if (Jobs.TryGetValue(id, out var job) && !job.Running)
        {
            Outward.Remove(job.Id);
            Jobs.Remove(id);
            BrowserState.Shared.Clear(job);
            JobMoved?.Invoke(id, job);
            Raise();
        }
    }

    /// <summary><paramref name="path"/> is <paramref name="root"/>, or inside it.</summary>
    static bool Inside(string path, string root) =>
        string.Equals(path, root, StringComparison.OrdinalIgnoreCase)
        || path.StartsWith(root.TrimEnd('\\') + '\\', StringComparison.OrdinalIgnoreCase);

    /// <summary>Say what to do with files that are already where we're about to copy them.</summary>
    /// <returns>"Replace", "Keep Both", "Skip", or "" for Stop.</returns>
    static async Task<string> ClashAsync(IReadOnlyList<string> names, string folder)
    {
        // Set by the Skip button, which sits in the footer outside the dialog's own three buttons.
        string? chosen = null;
        Dialog? d = null;
        // Skip records its choice and then hides the dialog. d is assigned below, before the
        // dialog can be shown.
        var skip = Mac.Button("Skip", () => { chosen = "Skip"; d?.Hide(); }, "MacButton", true,
            "Bring in the rest, and leave these as they are");
        AutomationProperties.SetAutomationId(skip, "ClashSkip");
        d = new Dialog
        {
            Badge = "\uE8C8", Tint = Ui.Orange, Icon = "Bastion",
            Title = names.Count == 1
                ? $"\"{names[0]}\" is already in {folder}"
                : $"{names.Count} items are already in {folder}",
            Subtitle = "Choose what to do with the ones that are already there.",
            ListTitle = names.Count == 1 ? "" : "Already there",
            List = names.Count == 1 ? [] : names,
            // Replace keeps the one that was there in this Bastion's own Trash.
            Callout = "Replace moves the ones already there to the Bastion's Trash once " +
                      "each new one is in, so they can be put back.",
            Footer = Mac.Spread(
                Mac.Secondary("Or leave these as they are, and bring in the rest:", "MacCallout", true),
                skip),
            Primary = "Replace",
            Secondary = "Keep Both",
            Close = "Stop"
        };
        // Hiding from the Skip button returns a result that is neither Primary nor Secondary.
        var choice = await Ui.ShowAsync(d);
        // A Skip choice overrides the dialog result. Otherwise Primary is Replace, Secondary is
        // Keep Both, and anything else is "", read as Stop.
        return chosen ?? (choice == ContentDialogResult.Primary ? "Replace"
            : choice == ContentDialogResult.Secondary ? "Keep Both" : "");
    }

    /// <summary>Every Bastion this PC knows about.</summary>
    public static IReadOnlyList<BastionInfo> List => AppState.Current.Settings.Bastions;

    /// <summary>
    /// Looked up by id in the current settings list; null if the Bastion was removed.
    /// </summary>
    public static BastionInfo? Find(string id) => List.FirstOrDefault(b => b.Id == id);

    public static bool IsOpen(string id) => Sessions.ContainsKey(id);

    public static int OpenCount => Sessions.Count;

    public static BastionSession? Session(string id) => Sessions.GetValueOrDefault(id);

    /// <summary>What a Bastion is doing right now, or null.</summary>
    public static string? Busy(string id) => Doing.GetValueOrDefault(id);

    /// <summary>
    /// True if any Bastion is doing something or any copy is running.
    /// </summary>
    public static bool AnyBusy => Doing.Count > 0 || Jobs.Values.Any(j => j.Running);

    public static long? Size(string id) => SizesNow.TryGetValue(id, out var bytes) ? bytes : null;

    public static BastionStats? Stats(string id) => StatsNow.GetValueOrDefault(id);

    public static BastionRecord? Record(string id) => RecordsNow.GetValueOrDefault(id);

    public static bool Measuring(string id) => MeasuringNow.Contains(id);

    /// <summary>
    /// An id with no entry reads as used just now.
    /// </summary>
    public static DateTime LastUse(string id) => Used.GetValueOrDefault(id, DateTime.UtcNow);

    public static bool Pending(string id) => State.Get(id).Pending;

    /// <summary>
    /// Combines the busy text, open state, missing bundle, pending NAS copy and the tier through
    /// BastionRules.
    /// </summary>
    public static Light Status(BastionInfo b) =>
        BastionRules.Status(Busy(b.Id), IsOpen(b.Id), Gone.Contains(b.Id), Pending(b.Id), Basic);

    /// <summary>
    /// The sessions count is passed along with every Bastion's status.
    /// </summary>
    public static Light Overall => BastionRules.Overall([.. List.Select(Status)], Sessions.Count);

    /// <summary>
    /// False until the Hello check has answered yes.
    /// </summary>
    public static bool HelloAvailable => _hello == true;

    static void Post(Action a)
    {
        // Read once, so a null check and the use refer to the same queue.
        var queue = _queue;
        // Before Start, or without a queue, the action is dropped rather than run on the calling
        // thread.
        if (queue == null) return;
        GuardedQueue.Post(queue, () => a());
    }

    // What this process last wrote for the other processes to read.
    static string _shared = "";

    /// <summary>
    /// Every state change fires Changed for the open pages and offers the new picture to the other
    /// processes.
    /// </summary>
    static void Raise()
    {
        Changed?.Invoke();
        Share();
    }

    /// <summary>
    /// What this process says about each Bastion, in the file the other processes
    /// read. Written only when the picture's changed.
    /// </summary>
    static void Share()
    {
        // The current process id is written with the items, so readers know which process wrote
        // them.
        var shown = new BastionsShown { ProcessId = Environment.ProcessId };
        foreach (var b in List)
        {
            // The light is computed with the same Status the pages use, so other processes show
            // the same words and tone.
            var light = Status(b);
            shown.Items.Add(new BastionsShown.Shown
            {
                Id = b.Id, Words = light.Words, Tone = light.Tone,
                Open = IsOpen(b.Id), Busy = Busy(b.Id) != null,
            });
        }

        // ProcessId isn't part of what gets compared: it's new every launch.
        var fingerprint = string.Join("|", shown.Items.Select(x =>
            $"{x.Id}:{x.Words}:{x.Tone}:{x.Open}:{x.Busy}"));
        // Unchanged content returns before Save, so frequent Raise calls rarely touch the file.
        // For example, a progress post that changes no light writes nothing.
        if (fingerprint == _shared) return;
        _shared = fingerprint;
        shown.Save();
    }

    /// <summary>Record what a Bastion is doing.</summary>
    static void SetBusy(string id, string what)
    {
        // Replacing the text of an existing entry keeps the Bastion busy. Only Done frees it.
        Doing[id] = what;
        Raise();
    }

    static void Done(string id)
    {
        // Removing an id that isn't there still raises, so the pages redraw.
        Doing.Remove(id);
        Raise();
    }

    /// <summary>Start keeping an eye on the Bastions.</summary>
    public static void Start(DispatcherQueue queue)
    {
        // The queue is stored first, since everything that posts back depends on it.
        _queue = queue;
        _timer = queue.CreateTimer();
        // The interval Tick runs at; auto-lock is judged against it, so a lock can come up to 30
        // seconds late.
        _timer.Interval = TimeSpan.FromSeconds(30);
        GuardedQueue.OnTick(_timer, Tick);
        _timer.Start();
        // Settings changes trigger Refresh, so an added or moved Bastion is checked without
        // waiting for the timer.
        AppState.Current.Changed += Refresh;
        // As the Set Up dialog promises: every open Bastion locks when the PC sleeps or is locked.
        SystemEvents.PowerModeChanged += (_, e) =>
        {
            if (e.Mode == PowerModes.Suspend) Post(() => LockAll("the PC is going to sleep"));
        };
        SystemEvents.SessionSwitch += (_, e) =>
        {
            if (e.Reason == SessionSwitchReason.SessionLock) Post(() => LockAll("the PC was locked"));
        };
        // Not awaited: the Hello answer arrives later and raises when it does.
        LookForHelloAsync();
        // Tidy is given a test that is false for every id, so the opened copies left by the last
        // run are all handled as locked.
        Task.Run(() => Opened.Tidy(_ => false, true)); // last run's copies of locked Bastions go
        Refresh();
    }

    /// <summary>Whether Windows Hello can be used on this PC, asked once at launch.</summary>
    static async Task LookForHelloAsync()
    {
        try
        {
            // Only Available counts. Any other state, or an exception, leaves Hello switched off.
            _hello = await UserConsentVerifier.CheckAvailabilityAsync()
                == UserConsentVerifierAvailability.Available;
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException
            or InvalidOperationException or UnauthorizedAccessException) { _hello = false; }
        // Raised so pages that grey out the Hello option redraw once the answer is in.
        Raise();
    }

    /// <summary>
    /// Every 30s: locks any Bastion that's sat unused past its own Auto-lock time,
    /// copies to the NAS the ones still waiting for it, brings back what's owed to
    /// the open ones, and tidies the opened copies of the ones that are locked.
    /// </summary>
    static void Tick()
    {
        // No Bastions, nothing to look after, and Refresh is skipped too.
        if (List.Count == 0) return;

        var now = DateTime.UtcNow;
        // A snapshot, since locking changes settings and sessions while the loop runs.
        foreach (var b in List.ToList())
        {
            var job = Job(b.Id);
            // The rule decides what a running copy means for auto-lock: Wait skips this round,
            // Lock locks directly, anything else stops the copy first.
            var withCopy = BastionWords.WithCopy(job is { Running: true }, true, true, job is { Running: true, Paused: true });
            // AutoLock 0 never locks. With AutoLock 15 and a last use at 10:00, the first Tick at
            // or after 10:15 locks it.
            if (IsOpen(b.Id) && Busy(b.Id) == null && withCopy != LockWithCopy.Wait && b.AutoLock > 0
                && now - LastUse(b.Id) >= TimeSpan.FromMinutes(b.AutoLock))
            {
                // Neither call is awaited, so one slow lock doesn't hold back the rest of the
                // Tick.
                if (withCopy != LockWithCopy.Lock) LockStoppingAsync(b, "unused, its copy paused");
                else LockAsync(b, false, true, "");
            }
        }

        // A pending NAS copy is pushed only for a Bastion that is locked, idle and still in the
        // settings.
        foreach (var id in State.PendingIds())
            if (!IsOpen(id) && Busy(id) == null && Find(id) is { } b) PushAsync(b);

        // A snapshot of the open sessions; BringBack returns at once for one that is busy or
        // already bringing back.
        foreach (var (id, s) in Sessions.ToList())
            BringBack(id, s, null);

        // Captured before the background task, so Tidy sees the open ids as they were at this
        // Tick.
        var open = Sessions.Keys.ToHashSet();
        Task.Run(() => Opened.Tidy(open.Contains, false));

        Refresh();
    }

    /// <summary>Note that an open Bastion was just used, so it doesn't lock itself yet.</summary>
    public static void Touch(string id) { if (IsOpen(id)) Used[id] = DateTime.UtcNow; }

    /// <summary>Ask the drive again whether each Bastion is there, and now and then how big it is.</summary>
    public static async void Refresh()
    {
        // Dropped when a Refresh is already running or Start hasn't run.
        if (_refreshing || _queue == null) return;
        _refreshing = true;
        try
        {
            // Copies are taken on the UI thread, so the background work doesn't read settings that
            // change under it.
            var list = List.Select(b => b.Copy()).ToList();
            // Sizes are measured every ten minutes, or at once when any Bastion has never been
            // measured.
            var measure = DateTime.UtcNow - _sizedAt > TimeSpan.FromMinutes(10) || list.Any(b => !SizesNow.ContainsKey(b.Id));
            // The time is taken before the measure, so a slow measure doesn't delay the next one.
            if (measure) _sizedAt = DateTime.UtcNow;
            var (gone, sizes) = await Task.Run(() =>
            {
                // A Bastion whose bundle isn't found is gone, and its size isn't measured.
                var gone = list.Where(b => !BastionVault.IsBastion(b.Bundle)).Select(b => b.Id).ToHashSet();
                var sizes = measure ? list.Where(b => !gone.Contains(b.Id)).ToDictionary(b => b.Id, b => BastionSession.SizeOnDisk(b.Bundle)) : null;
                return (gone, sizes);
            });
            // Any change in which Bastions are gone, or any changed size, triggers one Raise.
            var vanished = !Gone.SetEquals(gone);
            Gone.Clear();
            Gone.UnionWith(gone);
            // A Bastion that disappeared changes the count, and a changed size changes the value;
            // either replaces the whole table.
            if (sizes != null && (sizes.Count != SizesNow.Count || sizes.Any(x => SizesNow.GetValueOrDefault(x.Key, -1) != x.Value)))
            {
                SizesNow.Clear();
                foreach (var (id, bytes) in sizes) SizesNow[id] = bytes;
                vanished = true;
            }

            if (vanished) Raise();
        }
        finally { _refreshing = false; }
    }

    /// <summary>
    /// Lock every Bastion this session has open (<paramref name="why"/> is written
    /// to the log). Nothing waits for it.
    /// </summary>
    public static void LockAll(string why)
    {
        // With nothing open it returns without writing to the log.
        if (Sessions.Count == 0) return;
        Log.Write("bastion", "locking every Bastion (" + why + ")");
        // A snapshot of the open Bastions; each lock runs on without being awaited.
        foreach (var b in List.Where(b => IsOpen(b.Id)).ToList())
            LockStoppingAsync(b, why);
    }

    /// <summary>Stop a copy that's still running, so the Bastion it's using gets to lock.</summary>
    static async Task LockStoppingAsync(BastionInfo b, string why)
    {
        var job = Job(b.Id);
        // The copy is stopped only when the rule says a running copy is stopped for a lock.
        if (job is { Running: true } && BastionWords.WithCopy(true, false, true, false) == LockWithCopy.StopThenLock)
        {
            Log.Write("bastion", b.Name + ": stopping the copy that's using it, so it locks (" + why + ")");
            job.Stop();
            // Waits up to 30 seconds. If the copy still runs after that, the quiet LockAsync below
            // returns false and the Bastion stays open.
            await WaitFor(() => !job.Running, TimeSpan.FromSeconds(30));
        }
        await LockAsync(b, false, true, why);
    }

    /// <summary>Lock the open Bastions before the app closes, asking first about a copy that's still running. <c>false</c> means the app should stay open.</summary>
    public static async Task<bool> LockForCloseAsync()
    {
        // Locked one after another, so each question about a running copy comes up on its own.
        foreach (var b in List.Where(b => IsOpen(b.Id)).ToList())
        {
            var job = Job(b.Id);
            if (job is { Running: true })
            {
                var ask = await Ui.ShowAsync(new Dialog
                {
                    Badge = "\uE72E", Tint = Ui.Orange, Icon = "Bastion",
                    Title = $"Files are still going {(GoingOut(job) ? "out of" : "into")} \"{b.Name}\"",
                    Subtitle = "Closing NAS Sync stops the copy and locks it. Nothing half-copied is kept, and originals stay where they are.",
                    Primary = "Stop and Close", Close = "Keep Going"
                });
                // Keep Going, or any other close, keeps the app open.
                if (ask != ContentDialogResult.Primary) return false;
                job.Stop();
                await WaitFor(() => !job.Running, TimeSpan.FromSeconds(30));
            }

            // Not quiet, so a file still open in an app is asked about. If that Bastion stays
            // unlocked, the app stays open.
            if (!await LockAsync(b, false, false, "closing"))
                return false;
        }
        return true;
    }

    /// <summary>Wait until <paramref name="done"/> says so, or <paramref name="most"/> runs out.</summary>
    static async Task WaitFor(Func<bool> done, TimeSpan most)
    {
        // Polls every 100 ms. It returns at the deadline even if done never turned true, so
        // callers check again.
        var until = DateTime.UtcNow + most;
        while (!done() && DateTime.UtcNow < until) await Task.Delay(100);
    }

    /// <summary>
    /// Lock it: take back everything it handed out (<paramref name="force"/> takes
    /// the ones still open in an app too), and close the file.
    ///
    /// The timers and the power events pass <paramref name="quiet"/> and have no one
    /// to ask: then there are no dialogs, and a Bastion that can't lock stays open.
    /// </summary>
    public static async Task<bool> LockAsync(BastionInfo b, bool force = false, bool quiet = false, string why = "")
    {
        // Already locked counts as success.
        if (!Sessions.TryGetValue(b.Id, out var s)) return true;
        // Another operation on it, such as an unlock, a check or a NAS push, makes the lock fail.
        if (Busy(b.Id) != null) return false; // an operation's underway

        // A copy that's still running. Asked because locking stops it.
        var running = Job(b.Id);
        // A running copy blocks a quiet lock. Otherwise the person chooses, and only Secondary,
        // the stop button, goes ahead.
        if (running is { Running: true })
        {
            if (quiet) return false;
            var (title, text, stop, keep) = BastionWords.CopyUsing(b.Name);
            if (await Ui.ShowAsync(new Dialog
            {
                Badge = "\uE72E", Tint = Ui.Orange, Icon = "Bastion",
                Title = title, Subtitle = text,
                Primary = keep, Secondary = stop, SecondaryPlace = Ui.Place.Left, Close = ""
            }) != ContentDialogResult.Secondary) return false;
            // The copy is stopped and given up to 30 seconds to end. Locking goes ahead after that
            // even if it hasn't.
            running.Stop();
            await WaitFor(() => !running.Running, TimeSpan.FromSeconds(30));
        }

        // Marked busy before anything is put back, so BringBack, copies and a second lock stay
        // out.
        SetBusy(b.Id, "Locking…");
        // What's still being brought back in finishes first.
        await WaitFor(() => !Bringing.Contains(b.Id), TimeSpan.FromSeconds(60));

        // Opened copies go back into the Bastion; with force, the ones still open in an app go
        // back too. A disposed session gives an empty result.
        var put = await Task.Run(() =>
        {
            try { return Opened.PutBack(b.Id, s, force); }
            catch (ObjectDisposedException) { return new BastionPutBack(); }
        });

        // Files still open in an app stop a lock that wasn't forced. The Bastion stays open.
        if (put.InUse.Count > 0 && !force)
        {
            // Done runs before any dialog, so the Bastion isn't shown as locking while the
            // question waits.
            Done(b.Id);
            var held = put.InUse.Count == 1
                ? "\"" + put.InUse[0] + "\" is still open in an app."
                : $"{put.InUse.Count} of its files are still open in apps.";

            // Quiet callers get no dialog. Resetting the last use means the next try comes a full
            // Auto-lock period later: fifteen minutes for AutoLock 15.
            if (quiet)
            {
                // Tried again later; said once per session.
                Used[b.Id] = DateTime.UtcNow;
                // Add returns false for an id already warned, so the notice appears once per
                // session.
                if (Warned.Add(b.Id))
                    Notice(b.Name + " is still unlocked", BastionWords.StillUnlocked(held, b.AutoLock));
                return false;
            }

            var again = await Ui.ShowAsync(new Dialog
            {
                Badge = "\uE72E", Tint = Ui.Orange, Icon = "Bastion",
                Title = "\"" + b.Name + "\" couldn't be locked",
                Subtitle = held,
                Points = ["Close the file, or quit the app using it, then lock it again",
                          "Lock Anyway brings in what was last saved: changes the app hasn't saved yet stay out"],
                List = put.InUse.Count > 1 ? (IReadOnlyList<string>)put.InUse : [],
                Primary = "Keep Unlocked", Secondary = "Lock Anyway",
                SecondaryPlace = Ui.Place.Left, Close = ""
            });
            // Lock Anyway runs the whole lock again with force, so files still open in apps are
            // taken back as last saved.
            if (again == ContentDialogResult.Secondary) return await LockAsync(b, force: true, quiet: false, why: why);
            return false;
        }

        // The locked event and Save are tried first, and Dispose runs even if they fail, so the
        // session is always closed.
        await Task.Run(() =>
        {
            // The record of this Bastion's life is written before it shuts.
            try { s.Note(new BastionEvent { At = DateTime.UtcNow, Kind = "locked" }); s.Save(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ObjectDisposedException)
            {
                Log.Write("bastion", b.Name + ": its record couldn't be written as it locked: " + e.Message);
            }
            s.Dispose();
        });
        // The session leaves the table only after it is disposed, so IsOpen stays true until the
        // file is closed.
        Sessions.Remove(b.Id);
        Forget(b.Id);
        // Cleared here, so the next time this Bastion can't lock it warns again.
        Warned.Remove(b.Id); // the next unlock that can't lock warns again, once per session

        // The cached size is measured again.
        _sizedAt = DateTime.MinValue;

        // Removed directly rather than through Done, since Raise runs below.
        Doing.Remove(b.Id);

        Log.Write("bastion", "locked " + b.Name + (why.Length > 0 ? " (" + why + ")" : "") +
            (put.Reasons.Count > 0 ? "; kept on this PC: " + string.Join("; ", put.Reasons) : ""));
        // A Bastion with a NAS folder is marked pending, so its new state goes to the NAS.
        if (b.NasFolder.Length > 0)
        {
            State.Change(b.Id, o => o.Pending = true);
            // Closing doesn't push. The pending flag lets a later Tick or launch copy it through
            // PendingIds.
            if (why != "closing") PushAsync(b);
        }

        Raise();
        // The lock reset the size timestamp, so this Refresh measures every bundle.
        Refresh();
        // Files that couldn't go back stay on this PC and are listed, unless the lock was quiet.
        if (put.Problems.Count > 0 && !quiet)
            await Ui.ShowAsync(new Dialog
            {
                Badge = "\uE783", Tint = Ui.Orange, Icon = "Bastion",
                Title = "Some files didn't go into \"" + b.Name + "\"",
                Subtitle = "They're kept on this PC and go into it when it's next unlocked.",
                List = put.Problems, ListWraps = true, Close = ""
            });
        return true;
    }

    /// <summary>
    /// Drops the figures that belonged to the closed session. SizesNow stays, since the bundle's
    /// size still applies.
    /// </summary>
    static void Forget(string id)
    {
        StatsNow.Remove(id);
        RecordsNow.Remove(id);
        Used.Remove(id);
        MeasuringNow.Remove(id);
    }

    /// <summary>Bring the Bastion's copy on the NAS up to date with this PC's, and remember what was copied.</summary>
    public static async Task PushAsync(BastionInfo b)
    {
        // Nothing to push without a NAS folder. An open or busy Bastion, the Basic tier, or a
        // probe already running returns too.
        if (b.NasFolder.Length == 0 || IsOpen(b.Id) || Busy(b.Id) != null || Basic || !Looking.Add(b.Id)) return;
        bool nasIsThere;
        try
        {
            // Off the UI thread, since an absent network share can take a long time to answer.
            nasIsThere = await Task.Run(() => Directory.Exists(b.NasFolder));
        }
        finally { Looking.Remove(b.Id); }
        // Checked again after the await, since the Bastion may have been unlocked or become busy
        // meanwhile.
        if (!nasIsThere || IsOpen(b.Id) || Busy(b.Id) != null) return;

        SetBusy(b.Id, "Copying to the NAS…");
        // The stored signatures from the last push; none recorded gives null.
        var before = State.Get(b.Id);
        var started = DateTime.UtcNow;
        (string, string)? had = before.NasSignature.Length > 0 || before.PcSignature.Length > 0
            ? (before.PcSignature, before.NasSignature) : null;
        // Progress goes into the busy text. The result gives the problem, the name of a NAS copy
        // kept aside, bytes copied, whether copying ran, and the new signatures.
        var (problem, keptAs, copied, ran, pcSig, nasSig) = await Task.Run(() => BastionCopies.BringUpToDate(b.Bundle, b.NasBundle, had,
            p => Post(() => Doing[b.Id] = $"Copying to the NAS… {(int)(p * 100)}%")));
        // Timed to the end of the work, for the copy run's record.
        var seconds = (DateTime.UtcNow - started).TotalSeconds;
        State.Change(b.Id, o =>
        {
            // A copy run is logged whenever copying ran, with whether it worked.
            if (ran) o.Copies.Add(new BastionCopyRun(DateTime.UtcNow, seconds, copied, problem == null));

            // Signatures and the cleared pending flag are stored only when everything worked, so a
            // failed push is tried again at the next Tick.
            if (problem == null && pcSig != null && nasSig != null)
            {
                o.PcSignature = pcSig; o.NasSignature = nasSig;
                o.CopiedAt = DateTime.UtcNow;
                o.Pending = false;
            }
        });

        Log.Write("bastion", problem == null
            ? b.Name + ": the NAS copy is up to date" + (ran ? $" ({Words.Gb(copied)} copied in {Words.Seconds(seconds)})" : "")
            : b.Name + ": the NAS copy couldn't be brought up to date: " + problem);
        // Freed before the notice, so the Bastion shows as idle while the notice is up.
        Done(b.Id);
        // When another PC had changed the NAS copy, this push kept it aside under a new name; the
        // person is told it.
        if (keptAs != null)
            Notice("Another PC changed \"" + b.Name + "\"", "Its copy on the NAS was kept beside yours, as \"" + keptAs + "\".");
    }

    /// <summary>Open a Bastion: get its copies level, then ask for its password until it opens or the person gives up.</summary>
    public static async Task<bool> UnlockAsync(BastionInfo b)
    {
        // Already open is success. Busy fails, so two unlocks never run at once.
        if (IsOpen(b.Id)) return true;
        if (Busy(b.Id) != null) return false;
        // Copies that can't be levelled, or that the person declined, end the unlock without a
        // password prompt.
        if (!await PrepareAsync(b)) return false;

        var note = "";
        // Loops until the password works, the person cancels, or opening fails for another reason.
        while (true)
        {
            var pw = await PasswordAsync(b, note);
            if (pw == null) return false;
            switch (await AttachAsync(b, pw))
            {
                case Attach.Opened: return true;
                case Attach.Failed: return false;
            }
            // After a wrong password the note is set, so PasswordAsync asks rather than reusing a
            // stored one.
            note = "That password isn't right. Try again.";
        }
    }

    /// <summary>
    /// Get the two copies level before asking anyone for a password, so the password
    /// is for the copy that leads.
    /// </summary>
    static async Task<bool> PrepareAsync(BastionInfo b)
    {
        // An empty NAS bundle path means no NAS folder or the Basic tier; then only this PC's copy
        // is looked at.
        var nas = b.NasFolder.Length == 0 || Basic ? "" : b.NasBundle;
        var before = State.Get(b.Id);
        SetBusy(b.Id, "Checking…");
        // All four checks read the drive, so they run off the UI thread.
        var (pcUnfinished, pcSig, nasSig, nasPart, pcProblem) = await Task.Run(() =>
        {
            var pcUnfinished = BastionCopies.Incomplete(b.Bundle);
            string? pcSig = null, nasSig = null, nasPart = null, pcProblem = null;
            // An unreadable PC copy is remembered as a problem rather than thrown.
            try { pcSig = BastionCopies.Signature(b.Bundle); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { pcProblem = e.Message; }
            // An unfinished NAS copy gets no signature, so the rules treat it as not there.
            if (nas.Length > 0 && !BastionCopies.Incomplete(nas)) nasSig = BastionCopies.SignatureNow(nas);
            // Non-null names the PC the NAS copy is open on.
            if (nas.Length > 0) nasPart = BastionCopies.OpenElsewhere(nas, null);
            return (pcUnfinished, pcSig, nasSig, nasPart, pcProblem);
        });
        Done(b.Id);

        // An unreadable PC copy stops the unlock, unless it is unfinished, in which case the rules
        // below decide.
        if (pcProblem != null && !pcUnfinished)
        {
            await Problem("This PC's copy of \"" + b.Name + "\" can't be read right now", pcProblem, "\uE814");
            return false;
        }

        // Open on another PC: changes made on both at once can't be put together.
        if (nasPart != null && await Ui.ShowAsync(new Dialog
        {
            Badge = "\uE72E", Tint = Ui.Orange, Icon = "Bastion",
            Title = $"\"{b.Name}\" is open on {nasPart}",
            Subtitle = "Changes made on both PCs at once can't be put together: one PC's changes would be kept beside the other's as a separate copy.",
            Points = ["Lock it on " + nasPart + " first, then unlock it here"],
            Primary = "Unlock Anyway", Close = "Cancel"
        }) != ContentDialogResult.Primary) return false;

        (string, string)? had = before.PcSignature.Length > 0 || before.NasSignature.Length > 0
            ? (before.PcSignature, before.NasSignature) : null;
        // BastionRules picks the case from both signatures, the stored ones and whether this PC's
        // copy is unfinished.
        switch (BastionRules.Prepare(pcSig, nasSig, had, pcUnfinished))
        {
            case BastionPrepare.Unfinished:
                await Problem($"\"{b.Name}\" wasn't finished copying from the NAS",
                    "Connect the NAS and unlock it again, so NAS Sync can finish. Opening it as it is could damage the files in it.", "\uE814");
                // The unfinished copy isn't opened, to avoid damaging it.
                return false;
            case BastionPrepare.Missing:
                await MissingAsync(b);
                return false;
            case BastionPrepare.Pull:
                return await PullAsync(b);
            case BastionPrepare.Choose:
                var which = await Ui.ShowAsync(new Dialog
                {
                    Badge = "\uE8AB", Tint = Ui.Orange, Icon = "Bastion",
                    Title = $"\"{b.Name}\" changed on this PC and on the NAS",
                    Subtitle = "Choose which one to open. The other is kept beside it, so nothing is lost.",
                    Primary = "Use This PC's", Secondary = "Use the NAS's", Close = "Cancel"
                });
                // Primary opens this PC's copy as it is. The NAS copy is left to the next push.
                if (which == ContentDialogResult.Primary) return true;
                // Anything but Use the NAS's cancels the unlock.
                if (which != ContentDialogResult.Secondary) return false;

                // This PC's copy is kept beside it before the NAS's is brought over it.
                var kept = await Task.Run(() => BastionCopies.KeepAside(b.Bundle, "this PC's copy"));
                // Without the set-aside copy nothing is overwritten, so the unlock stops here.
                if (kept == null)
                {
                    await Problem("This PC's copy of \"" + b.Name + "\" couldn't be kept aside",
                        "Another program can have a file in it open. Nothing was copied over it. Close what uses it and unlock it again.", "\uE814");
                    return false;
                }
                Log.Write("bastion", b.Name + ": this PC's copy was kept aside as " + kept + "; the NAS's opens");
                // The NAS copy is pulled over this PC's copy, which now sits beside it.
                return await PullAsync(b);
            default:
                return true; // nothing to do
        }
    }

    /// <summary>Bring this PC's copy up to date from the NAS's, which is newer.</summary>
    static async Task<bool> PullAsync(BastionInfo b)
    {
        // Marked busy for the whole copy; the busy text shows its percentage.
        SetBusy(b.Id, "Getting it from the NAS…");
        var (problem, pc, nas) = await Task.Run(() =>
        {
            string? problem = null;
            long copied = 0;
            try
            {
                // The PC folder may not exist yet, for a Bastion that has so far lived only on the
                // NAS.
                Directory.CreateDirectory(b.PcFolder);
                // Mirror returns a problem string or null. A thrown I/O error is turned into a
                // problem too.
                problem = BastionCopies.Mirror(b.NasBundle, b.Bundle, out copied,
                    p => Post(() => Doing[b.Id] = $"Getting it from the NAS… {(int)(p * 100)}%"));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { problem = e.Message; }
            // Signatures are taken after the copy, so they describe the copies as they now stand.
            return (problem, BastionCopies.SignatureNow(b.Bundle), BastionCopies.SignatureNow(b.NasBundle));
        });
        Done(b.Id);
        if (problem != null) { await Problem("\"" + b.Name + "\" couldn't be copied from the NAS", problem); return false; }

        // Both signatures are stored together, so the next prepare sees the copies as level.
        if (pc != null && nas != null)
        {
            State.Change(b.Id, o =>
            {
                o.PcSignature = pc;
                o.NasSignature = nas;
            });
        }

        // The bundle is now on this PC, so it no longer counts as gone.
        Gone.Remove(b.Id);
        Log.Write("bastion", b.Name + ": this PC's copy was brought up to date from the NAS");
        return true;
    }

    /// <summary>Saying the Bastion isn't where it should be, and offering to show where it was looked for.</summary>
    static async Task MissingAsync(BastionInfo b)
    {
        var drop = await Ui.ShowAsync(new Dialog
        {
            Badge = "\uE721", Tint = Ui.Orange, Icon = "Bastion",
            Title = "\"" + b.Name + "\" isn't where it was",
            Subtitle = b.NasFolder.Length == 0
                ? "NAS Sync looked for it in " + b.PcFolder + "."
                : "NAS Sync looked for it in " + b.PcFolder + " and on the NAS. If the NAS isn't connected, connect it and try again.",
            Facts = [("Looked for", b.Name + ".bastion")],
            Primary = "OK", Secondary = "Show Folder", SecondaryPlace = Ui.Place.Last, Close = ""
        });
        // Show Folder opens the PC folder, or its drive root if the folder itself is gone.
        if (drop == ContentDialogResult.Secondary)
        {
            string where;
            if (Directory.Exists(b.PcFolder)) where = b.PcFolder;
            else where = Path.GetPathRoot(b.PcFolder) ?? b.PcFolder;

            AppState.OpenFolder(where);
        }
    }

    /// <summary>The password to use: the saved or Hello one when there is one, otherwise ask.</summary>
    static async Task<string?> PasswordAsync(BastionInfo b, string note)
    {
        // Only the first try uses a stored password. After a wrong one the person is always asked,
        // so a stale stored password can't loop.
        if (note.Length == 0 && b.Saved)
        {
            var stored = Passwords.Read(b.Id);
            if (stored != null) return stored;
        }

        // Hello is asked only when a stored password exists, so passing Hello always has a
        // password to hand back.
        if (note.Length == 0 && b.Hello && HelloAvailable && Passwords.Read(b.Id) != null
            && await HelloAsync("Unlock \"" + b.Name + "\""))
        {
            // Read again after Hello, since the prompt can take a while.
            var stored = Passwords.Read(b.Id);
            if (stored != null) return stored;
        }

        return await AskAsync(b, note);
    }

    /// <summary>Whether Windows Hello verified the person, asked over the app's window when there is one.</summary>
    static async Task<bool> HelloAsync(string why)
    {
        try
        {
            // With a window, Hello asks over it. With no handle it is asked on its own.
            var handle = App.Window?.Handle ?? 0;
            return handle == 0
                ? await UserConsentVerifier.RequestVerificationAsync(why) == UserConsentVerificationResult.Verified
                : await UserConsentVerifierInterop.RequestVerificationForWindowAsync(handle, why) == UserConsentVerificationResult.Verified;
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException or InvalidOperationException or UnauthorizedAccessException)
        {
            Log.Write("bastion", "Windows Hello couldn't be asked: " + e.Message);
            // Any failure to ask reads as not verified, and the person is asked to type the
            // password.
            return false;
        }
    }

    static async Task<string?> AskAsync(BastionInfo b, string note)
    {
        // A fresh box for each prompt, so nothing typed before carries over.
        var box = Secret("Password", "BastionPassword");
        Dialog? d = null;
        var entered = false;
        box.KeyDown += (_, e) =>
        {
            // Enter with a password typed closes the dialog as if Unlock were pressed; an empty
            // box ignores it.
            if (e.Key != Windows.System.VirtualKey.Enter || box.Password.Length <= 0) return;
            entered = true;
            e.Handled = true;
            d?.Hide();
        };
        d = new Dialog
        {
            Badge = "\uE72E", Tint = Ui.Blue, Icon = "Bastion",
            Title = "Unlock \"" + b.Name + "\"",
            Subtitle = "Enter the Bastion's password.",
            Accessory = Field("Password", box),
            Callout = note,
            Warning = note.Length > 0,
            Primary = "Unlock", Close = "Cancel"
        };
        // When Enter closed it, the result is not Primary, so the entered flag counts instead.
        var answer = await Ui.ShowAsync(d);
        var pw = box.Password;
        // The box is emptied right after reading, so the password doesn't stay in the control.
        box.Password = "";
        // An empty password is never returned, whichever way the dialog closed.
        return (answer == ContentDialogResult.Primary || entered) && pw.Length > 0 ? pw : null;
    }

    static async Task<Attach> AttachAsync(BastionInfo b, string pw)
    {
        // Busy while the vault opens, so nothing else starts on this Bastion.
        SetBusy(b.Id, "Unlocking…");
        var nas = b.NasFolder.Length == 0 || Basic ? "" : b.NasBundle;
        BastionSession? s = null;
        string? problem = null;
        var wrong = false;
        await Task.Run(() =>
        {
            // A wrong password is caught separately from the I/O, JSON and crypto failures, which
            // stop the loop with their message.
            try { s = BastionVault.Open(b.Bundle, pw, nas); }
            catch (BastionPasswordException) { wrong = true; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or System.Security.Cryptography.CryptographicException)
            { problem = e.Message; }
        });
        // Removed directly; each outcome below raises itself.
        Doing.Remove(b.Id);
        if (wrong) { Raise(); return Attach.WrongPassword; }
        if (s == null) { Raise(); await Problem("\"" + b.Name + "\" couldn't be unlocked", problem ?? ""); return Attach.Failed; }

        // With Hello or saving on, a password that worked is stored if it differs from the stored
        // one.
        if (b.Hello || b.Saved)
            if (Passwords.Read(b.Id) != pw)
                Passwords.Save(b.Id, pw);

        // What was opened from it before, to be brought back in.
        var kept = await Task.Run(() => Opened.Listed(b.Id));
        // The session becomes open only after everything above succeeded.
        Sessions[b.Id] = s;
        Used[b.Id] = DateTime.UtcNow;
        Gone.Remove(b.Id);
        Log.Write("bastion", "unlocked " + b.Name + (s.Recovered ? " (its list of files was read from the copy before its last change)" : ""));
        // Given the listed files, it catches up rather than doing a plain bring-back.
        BringBack(b.Id, s, kept);
        Measure(b);
        Raise();
        return Attach.Opened;
    }

    /// <summary>Bring back into an open Bastion what's owed to it, once nobody's working on it.</summary>
    static async void BringBack(string id, BastionSession s, IReadOnlySet<string>? leftovers)
    {
        // Skipped while the Bastion is busy or copying. Add fails when a bring-back is already
        // running, which is why Tick can call this every time.
        if (Busy(id) != null || Job(id) is { Running: true } || !Bringing.Add(id)) return;
        try
        {
            var (brought, failed) = await Task.Run(() =>
            {
                try
                {
                    // Tick passes null and gets the plain bring-back. After an unlock, CatchUp
                    // handles the files opened before.
                    if (leftovers == null) return (Opened.BringBack(id, s), new List<string>());
                    var put = Opened.CatchUp(id, s, leftovers);
                    return (put.BroughtBack, put.Reasons);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or ObjectDisposedException)
                {
                    // I/O errors or a session disposed by a lock give empty lists, and the next
                    // Tick tries again.
                    return (new List<string>(), new List<string>());
                }
            });

            if (failed.Count > 0 && Find(id) is { } b)
                Log.Write("bastion", b.Name + ": not brought in yet, tried again at the next look: " + string.Join("; ", failed));
            // Only if something came back and the Bastion is still open; that counts as use, and
            // it is remeasured.
            if (brought.Count > 0 && Find(id) is { } found && IsOpen(id))
            {
                Used[id] = DateTime.UtcNow;
                Log.Write("bastion", found.Name + ": brought back " + string.Join(", ", brought));
                Measure(found);
                RaiseFilesChanged(id);
            }
        }
        finally { Bringing.Remove(id); }
    }

    /// <summary>What's inside an open Bastion, and how big it is on disk.</summary>
    public static async void Measure(BastionInfo b)
    {
        // Locked, or already measuring: returns without raising.
        if (!Sessions.TryGetValue(b.Id, out var s) || !MeasuringNow.Add(b.Id)) return;
        // Raised so the page can show that it is measuring.
        Raise();

        var bundle = b.Bundle;
        var (stats, record, bundleSize) = await Task.Run(() =>
        {
            try
            {
                var measured = s.Measure();
                // The measured size is written into the Bastion's own record before the record is
                // read back.
                s.NoteSize(measured, DateTime.UtcNow);
                return (measured, s.ReadRecord(), (long?)BastionSession.SizeOnDisk(bundle));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ObjectDisposedException)
            { return ((BastionStats?)null, (BastionRecord?)null, (long?)null); }
        });

        MeasuringNow.Remove(b.Id);
        // The bundle size is kept even when the session changed, since it describes the bundle,
        // not the session.
        if (bundleSize is { } bytes) SizesNow[b.Id] = bytes;

        // A Measure of a session that's since been closed or replaced doesn't count.
        if (Sessions.TryGetValue(b.Id, out var now) && ReferenceEquals(now, s) && stats != null && record != null)
        {
            StatsNow[b.Id] = stats;
            RecordsNow[b.Id] = record;
        }

        Raise();
    }

    /// <summary>Read back every file in an open Bastion and check it, so damage shows up before somebody needs the file.</summary>
    public static async Task CheckAsync(BastionInfo b)
    {
        // Locked or busy: nothing is checked.
        if (!Sessions.TryGetValue(b.Id, out var s) || Busy(b.Id) != null) return;
        SetBusy(b.Id, "Checking for problems…");

        // Off the UI thread, reporting as it goes.
        var problems = await Task.Run(() =>
        {
            try
            {
                // Progress is posted as a percentage and counts as use, so a long check doesn't
                // auto-lock the Bastion it is reading.
                return s.Check(p => Post(() =>
                {
                    // Once the busy entry is gone, a late progress post is ignored and can't bring
                    // the text back.
                    if (!Doing.ContainsKey(b.Id)) return;

                    Doing[b.Id] = $"Checking for problems… {(int)(p * 100)}%";
                    Used[b.Id] = DateTime.UtcNow;
                    Raise();
                }));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ObjectDisposedException)
            { return [e.Message]; }
        });
        Done(b.Id);
        // Finishing counts as use, so auto-lock starts again from the end of the check.
        Used[b.Id] = DateTime.UtcNow;

        Log.Write("bastion", problems.Count == 0
            ? b.Name + ": checked, no problems"
            : $"{b.Name}: checked, {problems.Count} problem(s): {string.Join("; ", problems.Take(6))}");
        // The log takes the first six problems and the dialog the last six.
        await Ui.ShowAsync(problems.Count > 0
            ? new Dialog
            {
                Badge = "\uE783", Tint = Ui.Orange, Icon = "Bastion",
                Title = $"\"{b.Name}\" has a problem",
                Subtitle = "Lock it, then unlock it again. If this keeps happening, copy its files somewhere safe and make a new Bastion." +
                    (b.NasFolder.Length > 0 ? " Its copy on the NAS may still hold them as they were." : ""),
                ListTitle = "What NAS Sync found", List = problems.TakeLast(6).ToList(), ListWraps = true, Close = ""
            }
            : new Dialog
            {
                Badge = "\uE73E", Tint = Mac.C("MacGreen"), Icon = "Bastion",
                Title = "No problems found in \"" + b.Name + "\"",
                Subtitle = "Every file in it was read back and checked byte for byte.",
                Close = ""
            });
    }

    /// <summary>At least one Bastion, creating one on first use.</summary>
    public static async Task<BastionInfo?> EnsureAsync()
    {
        // Any Bastion will do; setup runs only when the list is empty.
        var b = List.FirstOrDefault();
        return b ?? await SetUpAsync();
    }

    /// <summary>The set-up form's fields and answers.</summary>
    sealed class SetupForm
    {
        /// <summary>
        /// Builds the form into panel and is called again after each folder choice. The same
        /// controls are reused each time, so the panels they sat in are emptied first.
        /// </summary>
        void Fill(StackPanel panel)
        {
            // A WinUI element can have only one parent, so the old holders let go of the reused
            // controls before they are added again.
            foreach (var p in _holders) p.Children.Clear();
            _holders.Clear();

            AutomationProperties.SetName(_name, "Name");
            AutomationProperties.SetAutomationId(_name, "BastionName");
            AutomationProperties.SetAutomationId(_hello, "BastionHello");
            AutomationProperties.SetAutomationId(_saved, "BastionSaved");
            // Hello can be ticked only when Hello is available, and the tooltip says why not.
            _hello.IsEnabled = HelloAvailable;
            ToolTipService.SetToolTip(_hello, HelloAvailable ? "Unlock with your face, fingerprint or PIN instead of typing the password" : "Windows Hello isn't set up on this PC.");
            panel.Children.Add(Mac.Text("Name", "MacCallout", null, false, FontWeights.SemiBold));
            panel.Children.Add(_name);
            panel.Children.Add(Where("On this PC", Shown(PcFolder), "Choose", "Choose the folder on this PC",
                async () =>
                {
                    var f = await PickFolderAsync("Choose");
                    // A chosen folder rebuilds the form, so the new path is shown.
                    if (f != null) { PcFolder = f; Fill(panel); }
                }, "BastionPcFolder"));
            // A copy on the NAS is part of Pro.
            if (_basic)
                panel.Children.Add(Where("Copy on the NAS", "Part of NAS Sync Pro", null, null, null, "BastionNasFolder"));
            else
                panel.Children.Add(Where("Copy on the NAS", NasFolder.Length == 0 ? "None" : NasFolder, NasFolder.Length == 0 ? "Choose" : "Remove",
                    NasFolder.Length == 0 ? "Choose a NAS folder for the copy" : "Remove the NAS folder for the copy",
                    async () =>
                    {
                        // The button removes a chosen NAS folder, or picks one when there is none;
                        // either way the form is rebuilt.
                        if (NasFolder.Length > 0) NasFolder = "";
                        else { var f = await PickFolderAsync("Choose"); if (f != null) NasFolder = f; }
                        Fill(panel);
                    }, "BastionNasFolder"));
            panel.Children.Add(_hello);
            panel.Children.Add(_saved);
            var warn = Mac.Secondary("Anyone who can sign in to this PC as you could open it.", "MacCaption", false);
            // The warning matches the Saved box's current state on each rebuild, and the handlers
            // follow later changes.
            warn.Visibility = Saved ? Visibility.Visible : Visibility.Collapsed;
            _saved.Checked += (_, _) => warn.Visibility = Visibility.Visible;
            _saved.Unchecked += (_, _) => warn.Visibility = Visibility.Collapsed;
            panel.Children.Add(warn);
            var first = Field("Password", _password);
            first.Margin = new Thickness(0, 4, 0, 0);
            panel.Children.Add(first);
            var second = Field("Type it again", _again);
            panel.Children.Add(second);
            // These are the panels that hold reused controls, emptied on the next Fill.
            _holders.AddRange([panel, first, second]);
        }

        // The user folder is shown by its name rather than its path.
        static string Shown(string path) =>
            string.Equals(path.TrimEnd('\\'), Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringComparison.OrdinalIgnoreCase)
                ? "Your user folder" : path;

        /// <summary>
        /// One row: a label, a value shown as a path, and an optional button placed in the second
        /// column.
        /// </summary>
        static Grid Where(string label, string value, string? button, string? spoken, Func<Task>? act, string id)
        {
            var grid = new Grid { ColumnSpacing = 10 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var text = new StackPanel { Spacing = 1 };
            text.Children.Add(Mac.Text(label, "MacCallout", null, false, FontWeights.SemiBold));
            var shown = Mac.PathLines(value, "MacCaption", Mac.B("MacSecondaryText"), "", "", "", 1, true, null, null, null);
            AutomationProperties.SetAutomationId(Mac.PathText(shown), id);
            text.Children.Add(shown);
            grid.Children.Add(text);
            // The button appears only with both text and an action. The Basic NAS row passes
            // neither, so it is text only.
            if (button != null && act != null)
            {
                var b = Mac.Button(button, () => act(), "MacButton", true, null);
                b.VerticalAlignment = VerticalAlignment.Top;
                // The spoken name falls back to the button's text.
                AutomationProperties.SetName(b, spoken ?? button);
                Grid.SetColumn(b, 1);
                grid.Children.Add(b);
            }
            return grid;
        }

        readonly List<Panel> _holders = [];
        readonly bool _basic;
        readonly TextBox _name;
        readonly PasswordBox _password, _again;
        readonly CheckBox _hello, _saved;

        /// <summary>
        /// The name field starts with the given name, and both folders start with the PC folder at
        /// the user profile and no NAS folder.
        /// </summary>
        public SetupForm(string name, bool basic)
        {
            _basic = basic;
            _name = new TextBox { Text = name, MinWidth = 360, HorizontalAlignment = HorizontalAlignment.Stretch };
            _password = Secret("Password", "BastionNewPassword", "At least 8 characters");
            _again = Secret("Type it again", "BastionNewPasswordAgain");
            _hello = new CheckBox { Content = "Unlock with Windows Hello" };
            _saved = new CheckBox { Content = "Unlock without asking (password saved in Credential Manager)" };
            // The default PC folder is the user profile, which the form shows as "Your user
            // folder".
            PcFolder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            NasFolder = "";
        }

        public string Name => _name.Text;
        public string PcFolder { get; private set; }
        public string NasFolder { get; private set; }
        public bool Hello => _hello.IsChecked == true;
        public bool Saved => _saved.IsChecked == true;
        public string Password => _password.Password;
        public string Again => _again.Password;
        /// <summary>Empty the second password box, after the two didn't match.</summary>
        public void ClearAgain() => _again.Password = "";

        /// <summary>Take what's been typed out of the password boxes.</summary>
        public void Clear()
        {
            // Called on every way out of setup, so typed passwords don't stay in the boxes.
            _password.Password = "";
            _again.Password = "";
        }

        /// <summary>
        /// A fresh panel each call, since the dialog is rebuilt on every round of SetUpAsync.
        /// </summary>
        public UIElement View()
        {
            var panel = new StackPanel { Spacing = 10, MinWidth = 420 };
            Fill(panel);
            return panel;
        }
    }

    /// <summary>Create a Bastion, in this PC's folder and — optionally — with a copy on the NAS.</summary>
    public static async Task<BastionInfo?> SetUpAsync()
    {
        // Basic allows one Bastion. A second one offers Pro instead.
        if (List.Count > 0 && Basic)
        {
            await LicenseUi.NeedsProAsync("More than one Bastion", "Basic has one Bastion on this PC. Pro adds more, each with its own password, and keeps a copy of each on your NAS.");
            return null;
        }

        // The first Bastion gets a suggested name; later ones start with an empty name.
        var form = new SetupForm(List.Count == 0 ? "NAS Sync Bastion" : "", Basic);
        var error = "";
        string name;
        bool exists;
        // Loops until every check passes or the person cancels. error carries the last problem
        // into the next dialog.
        while (true)
        {
            var d = new Dialog
            {
                Badge = "\uEA18", Tint = Ui.Blue, Icon = "Bastion", Title = List.Count == 0 ? "Set Up Your Bastion" : "Add a Bastion",
                Subtitle = "One encrypted place (AES-256) for the files you want locked away. Nobody can open it without its password.",
                Points =
                [
                    "Files you move in are copied and checked byte for byte; then the originals go to the Recycle Bin",
                    "It locks itself when it isn't in use, and when the PC sleeps or locks",
                    "Write the password down somewhere safe. Without it, nobody can open the Bastion, NAS Sync included"
                ],
                Accessory = form.View(), Callout = error, Warning = error.Length > 0,
                Primary = "Create Bastion", Close = "Cancel"
            };
            // The boxes are emptied on cancel, so the passwords don't stay in the controls.
            if (await Ui.ShowAsync(d) != ContentDialogResult.Primary)
            {
                form.Clear();
                return null;
            }

            name = form.Name.Trim();
            var bad = BastionWords.NameProblem(name);
            if (bad != null)
            {
                error = bad;
                continue;
            }

            // Names must differ from existing Bastions, ignoring case.
            if (List.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                error = "You already have a Bastion named \"" + name + "\".";
                continue;
            }

            // The folder check reads the drive, so it runs off the UI thread.
            var problem = await Task.Run(() => BastionWords.FolderProblem(form.PcFolder, null, null));
            if (problem != null)
            {
                error = problem;
                continue;
            }

            // A NAS folder has to be on a network volume.
            if (form.NasFolder.Length > 0 && !await Task.Run(() => BrowserVolume.Of(form.NasFolder).Network))
            {
                error = "Choose a folder on the NAS for its copy, not one on this PC.";
                continue;
            }

            // One that's already there is used with its own password.
            exists = await Task.Run(() => BastionVault.IsBastion(BastionVault.PathFor(form.PcFolder, name))
                || form.NasFolder.Length > 0 && BastionVault.IsBastion(BastionVault.PathFor(form.NasFolder, name)));
            // An existing bundle skips the password checks, since it keeps the password it was
            // made with.
            if (exists) break;

            // Fewer than 8 characters is refused before the two boxes are compared.
            if (form.Password.Length < 8)
            {
                error = "Use at least 8 characters for the password.";
                continue;
            }
            if (form.Password == form.Again) break;

            error = "The two passwords don't match.";
            // Only the second box is emptied, so the first password stays typed.
            form.ClearAgain();
        }

        // A new id and an Auto-lock of 15 minutes.
        var b = new BastionInfo { Id = BastionInfo.NewId(), Name = name, PcFolder = form.PcFolder, NasFolder = form.NasFolder,
            Hello = form.Hello, Saved = form.Saved, AutoLock = 15 };

        // An existing bundle is added to the settings without creating anything, after the person
        // agrees.
        if (exists)
        {
            form.Clear();
            if (await Ui.ShowAsync(new Dialog
            {
                Badge = "\uEA18", Tint = Ui.Blue, Icon = "Bastion",
                Title = $"There's already a Bastion named \"{name}\" there",
                Subtitle = "Use it? You'll unlock it with the password it was made with.",
                Primary = "Use It", Close = "Cancel"
            }) != ContentDialogResult.Primary) return null;

            // A copy goes into the settings, so later changes to b don't reach the stored entry.
            await AppState.Current.ChangeAsync(s => s.Bastions.Add(b.Copy()));
            Log.Write("bastion", $"added {name}, already in {form.PcFolder}" + (form.NasFolder.Length > 0 ? " or " + form.NasFolder : ""));
            Refresh();
            return b;
        }

        var made = await CreateAsync(b, form.Password);
        form.Clear();
        return made;
    }

    static async Task<BastionInfo?> CreateAsync(BastionInfo b, string password)
    {
        // The settings get the entry before the vault is made, so its id is known while it is
        // busy; on failure it is removed again.
        await AppState.Current.ChangeAsync(s => s.Bastions.Add(b.Copy()));
        SetBusy(b.Id, "Creating…");
        var problem = await Task.Run(() =>
        {
            // The PC folder is created first, since the vault lives inside it.
            try { Directory.CreateDirectory(b.PcFolder); BastionVault.Create(b.Bundle, password); return null; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return e.Message; }
        });
        Done(b.Id);
        if (problem != null)
        {
            // The entry added above is taken back, so the settings don't name a
            // Bastion that was never made.
            await AppState.Current.ChangeAsync(s => s.Bastions.RemoveAll(x => x.Id == b.Id));
            await Problem("The Bastion couldn't be made", problem);
            return null;
        }

        // With Hello or saving on, the password is stored, since no one has unlocked it yet to
        // store it.
        if (b.Hello || b.Saved) Passwords.Save(b.Id, password);
        State.Change(b.Id, o => o.PasswordSet = DateTime.UtcNow);
        Log.Write("bastion", $"made {b.Name} in {b.PcFolder}" + (b.NasFolder.Length > 0 ? ", with a copy in " + b.NasFolder : ""));

        // A copy on the NAS is made straight away.
        if (b.NasFolder.Length > 0)
        {
            // Pending is set before the push, so a push that can't start now is retried by Tick.
            State.Change(b.Id, o => o.Pending = true);
            PushAsync(b);
        }
        Refresh();
        return b;
    }

    /// <summary>Change one Bastion's setting and save it.</summary>
    static Task ChangeAsync(BastionInfo b, Action<BastionInfo> change) =>
        AppState.Current.ChangeAsync(s =>
        {
            // Found again by id in the settings being changed, so the change lands on the stored
            // entry and not on a copy.
            var x = s.Bastions.FirstOrDefault(x => x.Id == b.Id);
            if (x != null) change(x);
        });

    /// <summary>Turn Windows Hello or unlocking without asking on or off, saving the password when one is needed.</summary>
    public static async Task SetUnlockAsync(BastionInfo b, bool hello, bool saved)
    {
        // A password is asked for only when one is needed and none is stored.
        if ((hello || saved) && Passwords.Read(b.Id) == null)
        {
            // The password is asked for, and checked while the Bastion is locked,
            // before anything is stored.
            var error = "";
            string pw;
            while (true)
            {
                var box = Secret("Password", "BastionSavePassword");
                var answer = await Ui.ShowAsync(new Dialog
                {
                    Badge = "\uE8D7", Tint = Ui.Blue, Icon = "Bastion",
                    Title = "Enter the password for \"" + b.Name + "\"",
                    Subtitle = "NAS Sync saves it in Credential Manager, so " + (hello ? "Windows Hello" : "NAS Sync") + " can unlock the Bastion.",
                    Accessory = Field("Password", box), Callout = error, Warning = error.Length > 0,
                    Primary = "Save", Close = "Cancel"
                });
                pw = box.Password;
                box.Password = "";
                // Cancel or an empty box leaves the settings unchanged; Raise puts the toggles
                // back.
                if (answer != ContentDialogResult.Primary || pw.Length == 0) { Raise(); return; }
                // An open Bastion accepts it as it stands; a locked one has the password checked
                // against its vault off the UI thread.
                if (IsOpen(b.Id) || await Task.Run(() => BastionVault.PasswordWorks(b.Bundle, pw)))
                    break;
                error = "That password isn't right.";
            }

            // If Credential Manager refuses the password, the settings stay as they were.
            if (!Passwords.Save(b.Id, pw))
            {
                await Problem("The password couldn't be saved", "Credential Manager didn't take it. Try again, or leave these off and type the password.");
                Raise();
                return;
            }
        }
        // With both off, the stored password is removed.
        if (!hello && !saved) Passwords.Forget(b.Id);
        await ChangeAsync(b, x => { x.Hello = hello; x.Saved = saved; });
        Raise();
    }

    /// <summary>
    /// Change a locked Bastion's password. A copy on the NAS is brought up to the new
    /// password straight away.
    /// </summary>
    public static async Task ChangePasswordAsync(BastionInfo b)
    {
        // A Bastion must be locked before its password can change.
        if (IsOpen(b.Id))
        {
            await Ui.ShowAsync(new Dialog
            {
                Badge = "\uE785", Tint = Ui.Orange, Icon = "Bastion",
                Title = "Lock \"" + b.Name + "\" first",
                Subtitle = "Its password can only be changed while it's locked.",
                Close = ""
            });
            return;
        }

        var old = Secret("Current password", "BastionOldPassword");
        StackPanel? oldRow = null;
        var error = "";
        string oldPassword;
        while (true)
        {
            // The previous row lets go of the box, so the same PasswordBox can join a new panel.
            oldRow?.Children.Clear();
            oldRow = Field("Current password", old);
            var first = await Ui.ShowAsync(new Dialog
            {
                Badge = "\uE8D7", Tint = Ui.Blue, Icon = "Bastion",
                Title = "Change the password for \"" + b.Name + "\"",
                Subtitle = "First, its current password.",
                Accessory = oldRow, Callout = error, Warning = error.Length > 0,
                Primary = "Next", Close = "Cancel"
            });
            oldPassword = old.Password;
            // Cancel empties the box and ends without changing anything.
            if (first != ContentDialogResult.Primary) { old.Password = ""; return; }
            // The current password is checked against the vault before a new one is asked for.
            if (await Task.Run(() => BastionVault.PasswordWorks(b.Bundle, oldPassword))) break;
            error = "That password isn't right.";
            old.Password = "";
        }
        old.Password = "";

        var fresh = Secret("New password", "BastionChangedPassword", "At least 8 characters");
        var again = Secret("Type it again", "BastionChangedPasswordAgain");
        StackPanel? freshRow = null, againRow = null;
        error = "";
        while (true)
        {
            // Both old rows let go of their boxes before new rows are made around them.
            freshRow?.Children.Clear();
            againRow?.Children.Clear();
            freshRow = Field("New password", fresh);
            againRow = Field("Type it again", again);
            var fields = new StackPanel { Spacing = 10, MinWidth = 380 };
            fields.Children.Add(freshRow);
            fields.Children.Add(againRow);
            var second = await Ui.ShowAsync(new Dialog
            {
                Badge = "\uE8D7", Tint = Ui.Blue, Icon = "Bastion",
                Title = "Choose a new password for \"" + b.Name + "\"",
                Subtitle = b.NasFolder.Length == 0 ? "" : "The copy on the NAS takes the new password too.",
                Points = ["Write it down somewhere safe. Without it, nobody can open the Bastion, NAS Sync included"],
                Accessory = fields, Callout = error, Warning = error.Length > 0,
                Primary = "Change Password", Close = "Cancel"
            });
            if (second != ContentDialogResult.Primary) { fresh.Password = ""; again.Password = ""; return; }
            // Fewer than 8 characters is refused. Both boxes keep what was typed.
            if (fresh.Password.Length < 8) { error = "Use at least 8 characters."; continue; }
            // A mismatch empties only the second box.
            if (fresh.Password != again.Password) { error = "The two passwords don't match."; again.Password = ""; continue; }
            break;
        }
        // Read before the boxes are emptied; held only until ChangePassword runs.
        var newPassword = fresh.Password;
        fresh.Password = "";
        again.Password = "";

        if (Busy(b.Id) != null)
        {
            await Problem("The password wasn't changed", "\"" + b.Name + "\" is busy right now. Try again once it's finished.");
            return;
        }
        SetBusy(b.Id, "Changing its password…");

        var problem = await Task.Run(() =>
        {
            // Both passwords go to the vault. A password error's message is shown like any other
            // failure.
            try { BastionVault.ChangePassword(b.Bundle, oldPassword, newPassword); return (string?)null; }
            catch (BastionPasswordException e) { return e.Message; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or System.Security.Cryptography.CryptographicException)
            { return e.Message; }
        });
        Done(b.Id);
        if (problem != null) { await Problem("The password wasn't changed", problem); return; }

        // A stored password is replaced with the new one, so Hello and unlocking without asking
        // keep working.
        if (b.Hello || b.Saved) Passwords.Save(b.Id, newPassword);
        State.Change(b.Id, o => o.PasswordSet = DateTime.UtcNow);
        Log.Write("bastion", b.Name + ": its password was changed");

        // The NAS copy is marked pending and pushed, so it takes the new password too.
        if (b.NasFolder.Length > 0)
        {
            State.Change(b.Id, o => o.Pending = true);
            PushAsync(b);
        }

        await Ui.ShowAsync(new Dialog { Badge = "\uE73E", Tint = Mac.C("MacGreen"), Icon = "Bastion",
            Title = "The password for \"" + b.Name + "\" was changed", Close = "" });
    }

    /// <summary>Have a copy on the NAS from now on (Pro).</summary>
    public static async Task ChooseNasFolderAsync(BastionInfo b)
    {
        if (Basic)
        {
            await LicenseUi.NeedsProAsync("A copy of your Bastion on the NAS", "Basic keeps the Bastion on this PC. Pro keeps a copy on your NAS too, brought up to date each time it locks.");
            return;
        }

        // Cancel, or a picker that didn't open, ends quietly here; PickFolderAsync has already
        // said why.
        var path = await PickFolderAsync("Choose");
        if (path == null) return;

        // The folder must be on a network volume.
        if (!await Task.Run(() => BrowserVolume.Of(path).Network))
        {
            await Problem("Choose a folder on the NAS", "The copy goes on the NAS, not on this PC with the Bastion itself.");
            return;
        }
        await ChangeAsync(b, x => x.NasFolder = path);
        // Nothing has been copied to the new folder yet.
        State.Change(b.Id, o => { o.PcSignature = ""; o.NasSignature = ""; o.Pending = true; });
        Log.Write("bastion", b.Name + ": its copy goes in " + path);
        // Found again, since b still holds the old NAS folder; the updated settings entry is
        // pushed.
        if (Find(b.Id) is { } updated) PushAsync(updated);
    }

    /// <summary>Stop keeping a copy on the NAS; the copy already there is left alone.</summary>
    public static async Task StopNasCopyAsync(BastionInfo b)
    {
        var ask = await Ui.ShowAsync(new Dialog
        {
            Badge = "\uEDA2", Tint = Ui.Orange, Icon = "Bastion",
            Title = "Stop keeping a copy of \"" + b.Name + "\" on the NAS?",
            Subtitle = "The copy already there stays where it is, as it is now.",
            Primary = "Stop", Close = "Cancel"
        });
        if (ask != ContentDialogResult.Primary) return;
        // The NAS folder is cleared and pending is dropped, so Tick stops pushing; the NAS copy is
        // left where it is.
        await ChangeAsync(b, x => x.NasFolder = "");
        State.Change(b.Id, o => o.Pending = false);
        Log.Write("bastion", b.Name + ": no copy on the NAS any more");
        Raise();
    }

    /// <summary>Remove a Bastion from NAS Sync — it and its files stay where they are.</summary>
    public static async Task RemoveAsync(BastionInfo b)
    {
        // The places to be listed, shown as paths.
        var places = new List<(string, string)> { ("On this PC", b.Bundle) };
        if (b.NasFolder.Length > 0) places.Add(("On the NAS", b.NasBundle));
        var ask = await Ui.ShowAsync(new Dialog
        {
            Badge = "\uE738", Tint = Ui.Orange, Icon = "Bastion",
            Title = $"Remove \"{b.Name}\" from NAS Sync?",
            Subtitle = "The Bastion itself and everything in it stay where they are: NAS Sync just stops opening it. Add it again with Add Another Bastion and its password.",
            Facts = places, PathFacts = new HashSet<string> { "On this PC", "On the NAS" },
            Primary = "Remove", Close = "Cancel"
        });
        // An open Bastion must lock first. A lock that fails or is declined keeps it in the list.
        if (ask != ContentDialogResult.Primary || IsOpen(b.Id) && !await LockAsync(b)) return;

        // Files still waiting to go into it are asked about before it's removed.
        var waiting = await Task.Run(() =>
        {
            // Files saved on this PC that haven't gone back in yet; a read error is treated as
            // none.
            try { return Opened.Waiting(b.Id); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return new List<string>(); }
        });
        if (waiting.Count > 0)
        {
            var choice = await Ui.ShowAsync(new Dialog
            {
                Badge = "\uE783", Tint = Ui.Orange, Icon = "Bastion",
                Title = $"Some files aren't in \"{b.Name}\" yet",
                Subtitle = "They were saved on this PC and go into it when it's next unlocked.",
                List = waiting, ListWraps = true,
                Callout = "If it's removed now, they stay on this PC, unencrypted.", Warning = true,
                Primary = "Unlock", Secondary = "Remove Anyway", SecondaryPlace = Ui.Place.Left, Close = "Cancel"
            });
            if (choice == ContentDialogResult.Primary)
            {
                // Unlocking and locking brings those files in before removing it. Failing either
                // step stops the removal.
                if (!await UnlockAsync(b) || !await LockAsync(b)) return;
            }
            else if (choice != ContentDialogResult.Secondary) return;
        }

        var removed = await Task.Run(() =>
        {
            // The opened copies are released and listed; they stay on this PC unencrypted.
            try { return Opened.Forsake(b.Id); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return new List<string>(); }
        });
        // Saved password, state and settings entry are removed; the bundles on disk stay.
        Passwords.Forget(b.Id);
        State.Forget(b.Id);
        await AppState.Current.ChangeAsync(s => s.Bastions.RemoveAll(x => x.Id == b.Id));
        SizesNow.Remove(b.Id);

        Log.Write("bastion", $"removed {b.Name} from NAS Sync (left in {b.PcFolder})" +
            (removed.Count > 0 ? "; kept on this PC: " + string.Join("; ", removed) : ""));
        Raise();

        if (removed.Count > 0)
        {
            // They stay where NAS Sync opened them, unencrypted.
            var note = new Dialog
            {
                Badge = "\uE783", Tint = Ui.Orange, Icon = "Bastion",
                Title = $"Files from \"{b.Name}\" stay on this PC",
                Subtitle = "They weren't in it yet, so they're kept where NAS Sync opened them. They aren't encrypted: move them somewhere safe, or delete them.",
                List = removed.Select(Path.GetFileName).OfType<string>().ToList(), ListWraps = true,
                Primary = "OK", Secondary = "Show in File Explorer", Close = ""
            };
            // Explorer shows the first of the files left behind.
            if (await Ui.ShowAsync(note) == ContentDialogResult.Secondary) AppState.ShowInExplorer(removed[0]);
        }
    }

    /// <summary>How long this PC keeps a Bastion open while it's unused before locking it.</summary>
    public static async Task SetAutoLockAsync(BastionInfo b, int minutes)
    {
        await ChangeAsync(b, x => x.AutoLock = minutes);
        // Counts as use, so the new time runs from now and not from the last use.
        Touch(b.Id);
        Raise();
    }

    /// <summary>
    /// A one-button notice dialog; badge defaults when none is given.
    /// </summary>
    static Task Problem(string title, string subtitle, string? badge = null) =>
        Ui.ShowAsync(new Dialog { Badge = badge ?? "\uE783", Tint = Ui.Orange, Icon = "Bastion",
            Title = title, Subtitle = subtitle, Close = "" });

    /// <summary>Something to tell the person with no dialog on screen to say it in.</summary>
    static void Notice(string title, string message) =>
        AppState.SendAsync("notice", title + "\n" + message);

    /// <summary>
    /// A labelled PasswordBox with an automation id for testing and accessibility.
    /// </summary>
    static PasswordBox Secret(string name, string id, string placeholder = "")
    {
        var box = new PasswordBox
        {
            PlaceholderText = placeholder, MinWidth = 320, HorizontalAlignment = HorizontalAlignment.Stretch
        };
        AutomationProperties.SetName(box, name);
        AutomationProperties.SetAutomationId(box, id);
        // The first password box of a dialog takes the focus when it appears empty.
        box.Loaded += (_, _) =>
        {
            // Only boxes named as the first field of their dialog take focus, and only when empty,
            // so a reused box that still holds text keeps its place.
            if (box.Password.Length == 0 && name is "Password" or "Current password" or "New password") box.Focus(FocusState.Programmatic);
        };
        return box;
    }

    /// <summary>
    /// A bold label above the given control.
    /// </summary>
    static StackPanel Field(string label, FrameworkElement box) => new()
    {
        Spacing = 4,
        Children = { Mac.Text(label, "MacCallout", null, false, FontWeights.SemiBold), box }
    };

    /// <summary>Windows' own folder chooser, starting at This PC.</summary>
    internal static async Task<string?> PickFolderAsync(string commit, string nothing = "No folder was chosen", string instead = "")
    {
        var pc = "::{20D04FE0-3AEA-1069-A2D8-08002B30309D}";
        // Pick returns null both when the person cancels and when the chooser fails; Failure tells
        // the two apart.
        var path = FolderDialog.Pick(pc, "", commit);
        if (path != null) return path;
        var why = FolderDialog.Failure;
        // Only a chooser that didn't open gets a dialog; a cancel ends quietly.
        if (why != null) await Problem(nothing, "Windows' folder chooser didn't open (" + why + ")." + (instead.Length > 0 ? " " + instead : ""));
        return null;
    }

    /// <summary>Windows' own file chooser, starting in Documents.</summary>
    internal static async Task<IReadOnlyList<string>> PickFilesAsync(string commit)
    {
        // The same null rule as PickFolderAsync. An empty list is returned either way.
        var paths = FolderDialog.PickFiles(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "", commit);
        if (paths != null) return paths;
        var why = FolderDialog.Failure;
        if (why != null) await Problem("Nothing was added", "Windows' file chooser didn't open (" + why + "). Drag the files onto the list instead.");
        return [];
    }

    /// <summary>Send a file or folder to the Recycle Bin: null if it went, or why not.</summary>
    internal static string? TryTrash(string path)
    {
        // Given to Export as its way to send replaced things to the Recycle Bin, and used for the
        // folder swap in ExportAsync.
        try
        {
            BrowserFiles.Trash(path);
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The error message stands in for the result, so callers can tell what went wrong
            // without catching anything.
            return e.Message;
        }
    }

    /// <summary>
    /// One planned copy into a Bastion: where from, which folder, the name to write, and the path
    /// of the entry it replaces, if any.
    /// </summary>
    sealed record InOp(string Source, string Folder, string Name, string? Replaces);
}
