/*
 * Runs one pair's sync from start to end. Before the engine: the share is asked for, a drive that
 * took another letter is followed, the folders must be there and the connection encrypted where
 * that is required, File Protection and the safety check have their look, the pair's memory says
 * how the pass starts, an emptied folder waits for the owner's choice, the files asked for come
 * down from the cloud, Move finds which NAS files are its own, and big files go block by block
 * (Delta). Then the engine runs as a process of its own (EngineCommand),
 * with the arguments built here, and what it says on stdout is read back through EngineHost.Wire
 * into the pair's run log, the live figures and the progress events; stop and the NAS's busy
 * counts go to it on stdin. After it: Move's record and removals, Fill & Spill, the folders this
 * account may not read left out of a whole-folder pair, the exit code, issues, state and reason, the safety
 * listings, the pair's memory, the run's figures and Version History's tidy-up, and the run log
 * joins the main log. Statics name the keys other parts share with the runner.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using NasSync.Core.Protect;
using NasSync.Core.Status;
using NasSync.Engine;

namespace NasSync.Core.Sync;

/// <summary>
/// Runs pairs: one at a time per pair, as many pairs at once as FileSyncJob lets through.
/// </summary>
public sealed class PairRunner
{
    /// <summary>The exit code of a run that was stopped.</summary>
    public const int Cancelled = 143;

    /// <summary>The pair file File Protection's write faults are noted in: "name|what happened".</summary>
    public const string WriteFaultKey = "writefault";

    /// <summary>How long a stopped engine gets to end by itself before it is ended.</summary>
    private static readonly TimeSpan StopWait = TimeSpan.FromSeconds(10);

    /// <summary>Taken while a line is added to a log, by every runner of this process.</summary>
    private static readonly Lock Logs = new();

    private readonly IPairEvents _events;
    private readonly ConcurrentDictionary<string, DateTime> _tried = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, LiveTracker> _live = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, SpillRun> _spills = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, bool> _again = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Task> _left = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Process> _engines = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, bool> _finishing = new(StringComparer.Ordinal);

    /// <summary>A runner over these files, with the engine command and where the records and the main log go.</summary>
    public PairRunner(PairFiles files, SafetyCheck safety, string engine, string archiveDir, string mainLog, IPairEvents events)
    {
        Files = files;
        Safety = safety;
        Engine = engine;
        ArchiveDir = archiveDir;
        MainLog = mainLog;
        _events = events;
    }

    /// <summary>The File Sync runner of this PC: its pairs' files, safety check, records, versions and figures.</summary>
    public static PairRunner ForThisPc(IPairEvents events) => new(
        PairFiles.Default, SafetyCheck.Default, EngineCommand.ThisProgram(), AppPaths.ArchivesFolder, DefaultMainLog, events)
    {
        Versions = VersionHistory.Default,
        Protect = Protection.Default,
        Use = new NasUse(),
        Stats = RunStats.Default,
    };

    /// <summary>File Sync's log, where every run ends up.</summary>
    public static string DefaultMainLog => Path.Combine(AppPaths.LogsFolder, "file_sync.log");

    /// <summary>The key a pair's safety check files go under.</summary>
    public static string SafetyKey(string id) => "pair-" + id;

    /// <summary>
    /// The pair's state as it stands for what waits on it: File Protection's hold, a safety
    /// pause nobody let through, or an emptied folder with no choice made yet come before the
    /// state its last run wrote.
    /// </summary>
    public static string StateNow(PairFiles files, SafetyCheck? safety, string id) =>
        Protection.Paused(files, id) is not null ? PairStates.Protect
        : safety?.Waits(SafetyKey(id)) is not null ? PairStates.Guarded
        : files.Has(id, PairStates.Emptied) && !files.Has(id, "emptied-choice") ? PairStates.Emptied
        : files.State(id);

    /// <summary>Where each pair's own files (state, logs, issues) are kept.</summary>
    public PairFiles Files { get; }
    /// <summary>The mass-change guard the runs are checked against.</summary>
    public SafetyCheck Safety { get; }
    /// <summary>The command that starts the engine, as <see cref="EngineCommand.ThisProgram"/> writes it.</summary>
    public string Engine { get; }
    /// <summary>The folder the engine keeps each pair's record of the last sync in.</summary>
    public string ArchiveDir { get; }
    /// <summary>The log every pair's runs are told of in, one line each.</summary>
    public string MainLog { get; }

    /// <summary>This runner runs the notes, whose log and figures are their own.</summary>
    public bool ForNotes { get; set; }
    /// <summary>How long after a run its folders are looked at again, so what the run did has settled; zero for no settle pass.</summary>
    public TimeSpan SettleWait { get; set; }
    /// <summary>The date conflict copies are named with; today when null.</summary>
    public string? Today { get; set; }
    /// <summary>The earlier versions kept of replaced and deleted files; none kept when null.</summary>
    public VersionHistory? Versions { get; set; }
    /// <summary>File Protection, which checks a pair before it runs; no check when null.</summary>
    public Protection? Protect { get; set; }
    /// <summary>The clock runs are timed by; the system's when null.</summary>
    public Func<DateTime>? Times { get; set; }
    /// <summary>Who else uses the same NAS, so copies to it are paced.</summary>
    public NasUse? Use { get; set; }
    /// <summary>This PC's folders and drives; <see cref="Sync.Machine.This"/> when null.</summary>
    public Machine? Machine { get; set; }
    /// <summary>Where each run's figures are kept; none kept when null.</summary>
    public RunStats? Stats { get; set; }

    /// <summary>Asks for the share a path is on to be connected.</summary>
    public Action<string>? EnsureShare { get; set; }
    /// <summary>The host, when a path's share must be encrypted and its connection isn't.</summary>
    public Func<string, string?>? UnencryptedHost { get; set; }
    /// <summary>The NAS host behind a path, or null.</summary>
    public Func<string, string?>? NasOf { get; set; }
    /// <summary>The settings as runs see them now.</summary>
    public Func<AppSettings>? Current { get; set; }
    /// <summary>Adds excludes to a pair's settings; the pair as runs see it now, or null.</summary>
    public Func<string, IReadOnlyList<string>, Pair?>? LeaveOut { get; set; }
    /// <summary>Moves a pair's side ("pc" or "nas") from one path to another; the pair as runs see it now, or null.</summary>
    public Func<string, string, string, string, Pair?>? Follow { get; set; }

    private DateTime Now => Times?.Invoke() ?? DateTime.UtcNow;

    /// <summary>When a run of the pair was last started.</summary>
    public DateTime? TriedAt(string id) => _tried.TryGetValue(id, out var at) ? at : null;

    /// <summary>The figures of the pair's run in flight, or null when none is.</summary>
    public LiveRun? LiveOf(string id) => _live.TryGetValue(id, out var live) ? live.Snapshot() : null;

    /// <summary>The Fill &amp; Spill runs in flight, by pair.</summary>
    public Dictionary<string, SpillRun> Spills() => new(_spills, StringComparer.Ordinal);

    /// <summary>Whether the pair's run that just ended asked to go again; asking clears it.</summary>
    public bool TakeAgain(string id) => _again.TryRemove(id, out var again) && again;

    /// <summary>Work the pair's run left going, which a new run of it waits for; taking it clears it.</summary>
    public Task? TakeLeft(string id) => _left.TryRemove(id, out var left) ? left : null;

    /// <summary>
    /// A stopped run that hasn't ended: its engine is ended, and the run is let go. False while
    /// the run is writing what it did, which is soon over.
    /// </summary>
    public bool GiveUp(Pair pair, CancellationToken ct)
    {
        if (_finishing.ContainsKey(pair.Id)) return false;
        if (_engines.TryGetValue(pair.Id, out var engine))
        {
            try { engine.Kill(entireProcessTree: true); }
            catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        }
        Log.Write(ForNotes ? "notes" : "filesync", $"[{pair.DisplayName}] its stopped run was given up");
        return true;
    }

    /// <summary>A run that ended with an exception: noted as an error, or as stopped when it was.</summary>
    public int RunFailed(Pair p, Exception ex, CancellationToken ct)
    {
        bool stopped = ct.IsCancellationRequested;
        int rc = stopped ? Cancelled : 2;
        Line(MainLog, p, $"the run ended with an error{(stopped ? " as it was stopped" : "")}: {ex.Message}");
        Log.Write(ForNotes ? "notes" : "filesync", $"[{p.DisplayName}] the run ended with an error: {ex}");
        Files.SetLast(p.Id, rc, Now);
        if (!stopped)
            To(p, PairStates.Error, "the last sync ended early: " + FileOps.Clean(ex.Message), "Sync failed", $"{p.DisplayName}: the sync ended with an error.");
        Files.SetPhase(p.Id, "");
        _live.TryRemove(p.Id, out _);
        return rc;
    }

    /// <summary>
    /// Closes the runs a previous process left unfinished: each one's run log joins the main
    /// log as a stopped run, at the end <paramref name="end"/> gives (the run log's last write
    /// when it gives none). Returns each one, with whether it had written anything.
    /// </summary>
    public IEnumerable<(string Id, string Name, bool Logged)> EndCutShort(Func<string, DateTime?> end)
    {
        var done = new List<(string, string, bool)>();
        foreach (var id in Files.Phased().Where(id => (id == NotesSync.Id) == ForNotes))
        {
            // A restore is no run: its phase only goes.
            if (Files.Phase(id) == "restoring")
            {
                Files.SetPhase(id, "");
                continue;
            }
            var log = Files.RunLog(id);
            DateTime at = end(id) ?? (File.Exists(log) ? File.GetLastWriteTimeUtc(log) : Now);
            string name = id == NotesSync.Id ? NotesSync.Name : Current?.Invoke().FindPair(id)?.DisplayName ?? id;
            string text = SharedFile.ReadIfThere(log) ?? "";
            bool logged = text.Trim().Length > 0;
            var closing = new StringBuilder(text);
            if (text.Length > 0 && !text.EndsWith('\n')) closing.Append('\n');
            closing.Append(Stamp(at)).Append(" [").Append(name).Append("] stopped: NAS Sync or Windows ended while it ran\n");
            closing.Append(Stamp(at)).Append(" [").Append(name).Append("] finished (exit ").Append(Cancelled.ToString(CultureInfo.InvariantCulture)).Append(")\n");
            if (logged) Append(MainLog, closing.ToString());
            Files.SetLast(id, Cancelled, at);
            Files.SetPhase(id, "");
            Files.Remove(id, "stop");
            try { SharedFile.Delete(log); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            done.Add((id, name, logged));
        }
        return done;
    }

    /// <summary>
    /// Runs the pair once, over <paramref name="paths"/> only when given. Returns the exit code:
    /// 0 all done, 1 something skipped or the pair waits, 2 failures, 3 a fatal end,
    /// <see cref="Cancelled"/> when stopped.
    /// </summary>
    public int Run(Pair p, AppSettings s, CancellationToken ct, IReadOnlyList<string>? paths)
    {
        var id = p.Id;
        var started = Now;
        _tried[id] = started;
        Files.Remove(id, "stop");
        var log = Files.RunLog(id);
        try { SharedFile.Delete(log); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        var live = new LiveTracker(started);
        _live[id] = live;
        try
        {
            Files.SetPhase(id, "locating");
            Line(log, p, "starting " + PairModes.Describe(p.Mode).ToLowerInvariant()
                + (paths is { Count: > 0 } ? ", " + PathSync.Summary(paths) : ""));
            return RunChecked(p, s, ct, paths, log, live, started);
        }
        finally
        {
            _finishing[id] = true;
            try
            {
                Files.SetPhase(id, "");
                _live.TryRemove(id, out _);
                // The whole run joins the main log at once, so runs of pairs side by side don't mix.
                if (SharedFile.ReadIfThere(log) is { Length: > 0 } text)
                {
                    Append(MainLog, KeptInLog.Briefly(text));
                    try { SharedFile.Delete(log); }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                }
            }
            finally
            {
                _finishing.TryRemove(id, out _);
            }
        }
    }

    /// <summary>The run once its log is open: the checks, the engine, and what follows.</summary>
    private int RunChecked(Pair p, AppSettings s, CancellationToken ct, IReadOnlyList<string>? paths, string log, LiveTracker live, DateTime started)
    {
        var id = p.Id;
        string local = p.Local.Trim(), nas = p.Nas.Trim();
        if (PathX.IsNetwork(nas)) EnsureShare?.Invoke(nas);
        if (ct.IsCancellationRequested) return Stopped(p, log);

        // A drive that took another letter is followed there; another drive on its letter makes the pair wait.
        if (Follow is not null && PairDrives.Note(Files, p, Machine ?? Machine.This) is var (onSide, was, letter))
        {
            var noted = PairDrives.Noted(Files, id, onSide, was) ?? "";
            var found = PairDrives.Look(was, noted, Machine ?? Machine.This);
            var to = found.Letter + was[2..];
            if (found.Where != PairDrives.Where.Elsewhere || !PairDrives.MoveRecord(p, onSide == "pc" ? to : local, onSide == "nas" ? to : nas, ArchiveDir, Files)
                || Follow(id, onSide, was, to) is not { } followed)
            {
                Files.Write(id, PairDrives.GoneFile, $"{noted}\n{was}\n{(found.Where == PairDrives.Where.Another ? "another" : onSide)}");
                var why = $"another drive is at {letter} now, not the one this pair syncs ({was}). Skipping.";
                Line(log, p, why);
                return Waits(p, PairStates.Unavailable, FailureReason.Capital(why), "Folder unavailable");
            }
            PairDrives.Takes(Files, id, onSide, noted, was, to);
            Line(log, p, $"its drive is at {found.Letter} now, so the pair follows it to {to}");
            (p, local, nas) = (followed, followed.Local.Trim(), followed.Nas.Trim());
        }

        // Both folders have to be there: an empty one isn't taken for a folder that was emptied.
        foreach (var folder in new[] { local, nas })
            if (folder.Length == 0 || !Directory.Exists(folder))
            {
                var why = $"a folder is unavailable ({folder}). Skipping.";
                Line(log, p, why);
                // A drive away from its letter is noted, so the pair's card can say which.
                var away = folder == local ? "pc" : "nas";
                if (Follow is not null && PairDrives.IsAway(folder, Machine ?? Machine.This) && PairDrives.Noted(Files, id, away, folder) is { } serial)
                    Files.Write(id, PairDrives.GoneFile, $"{serial}\n{folder}\n{away}");
                return Waits(p, PairStates.Unavailable, FailureReason.Capital(why), "Folder unavailable");
            }
        Files.Remove(id, PairDrives.GoneFile);
        if (UnencryptedHost?.Invoke(nas) is { } host)
        {
            var why = $"The connection to {host} isn't encrypted, and Require Encryption is on. Nothing was copied.";
            Line(log, p, why);
            return Waits(p, PairStates.Unencrypted, why, "Connection not encrypted");
        }

        var vault = ForNotes ? "" : s.Notes.Vault;
        var leftOut = WholeFolders.LeftOut(local, nas, vault, Machine).Select(l => l.Pattern).ToList();
        var skips = WholeFolders.Skips(p, vault, Machine);
        var key = SafetyKey(id);
        var sides = SafetyCheck.SidesOf(p.Mode);
        var dirs = sides.Select(side => side == SafetyCheck.PcSide ? local : nas).ToList();

        // File Protection looks at what is new first: what it holds back doesn't reach the NAS.
        if (Protect is { } protect)
        {
            Files.SetPhase(id, "checking");
            if (protect.CheckPair(Files, p, [local, nas], skips, s.Protect, text => Line(log, p, text), ct, paths) is { } held)
            {
                Line(log, p, "PAUSED by File Protection: " + held);
                return Waits(p, PairStates.Protect, held, "Paused by File Protection");
            }
            if (ct.IsCancellationRequested) return Stopped(p, log);
        }

        // An emptied folder waits for the owner's choice; the choice is spent on this run.
        string? emptied = null;
        if (Files.Has(id, PairStates.Emptied))
        {
            emptied = Files.Read(id, "emptied-choice");
            if (emptied is not ("refill" or "empty"))
            {
                Line(log, p, "PAUSED: a folder is empty; syncing would delete everything on the other side");
                return Waits(p, PairStates.Emptied, Files.Read(id, PairFiles.Why) ?? "A folder is empty.", "A folder is empty");
            }
        }

        Files.SetPhase(id, "checking");
        var verdict = paths is { Count: > 0 }
            ? Safety.CheckPaths(key, dirs, paths, s.Safety, skips, ct, sides)
            : Safety.Check(key, dirs, s.Safety, skips, ct, sides);
        if (ct.IsCancellationRequested) return Stopped(p, log);
        if (verdict.Kind == SafetyVerdictKind.Paused)
        {
            Line(log, p, "PAUSED by safety check: " + verdict.Detail);
            return Waits(p, PairStates.Guarded, verdict.Detail, "Paused for safety");
        }
        if (verdict.Kind == SafetyVerdictKind.Unreadable)
        {
            var why = verdict.Detail + ". Nothing was copied. Trying again next time.";
            Line(log, p, why);
            return Waits(p, PairStates.Unavailable, FailureReason.Capital(why), "Folder can't be read");
        }

        var look = PairMemory.Look(p, p.Mode, Files, Safety, leftOut);
        if (emptied == "refill")
        {
            bool pcEmpty = Files.Read(id, PairStates.Emptied)?.Split('|')[0] == SafetyCheck.PcSide;
            look = PairMemory.Refill(look, id, pcEmpty ? nas : local, Files);
            Line(log, p, $"copying everything back into {(pcEmpty ? local : nas)}, as chosen");
        }
        else if (emptied == "empty")
        {
            bool pcEmpty = Files.Read(id, PairStates.Emptied)?.Split('|')[0] == SafetyCheck.PcSide;
            Line(log, p, $"deleting everything in {(pcEmpty ? nas : local)} as well, as chosen");
        }
        if (look.How == PassStart.Together) Line(log, p, look.Refill is null ? PairMemory.TogetherText : PairMemory.RefillText);
        else if (look.How == PassStart.Fresh) Line(log, p, PairMemory.FreshText);
        PairMemory.Starting(p, p.Mode, Files, leftOut);

        // Files the owner asked for from the cloud come down first, so this sync copies them.
        if (Files.Has(id, FillSpill.AskedFile))
        {
            Files.SetPhase(id, "downloading");
            if (SpillPass.Downloads(Files, p, ct) is { } fetched) Line(log, p, fetched);
            if (ct.IsCancellationRequested) return Stopped(p, log);
        }
        // Move replaces no file on the NAS that it didn't put there: which ones it did is looked up first.
        var blocks = Delta.Default;
        MoveKeeper? keeper = null;
        if (PairModes.IsMoveMode(p.Mode))
        {
            Files.SetPhase(id, "checking");
            string l = local, n = nas;
            keeper = new MoveKeeper(Files, p, local, nas, skips, paths is { Count: > 0 } ? paths : null!, blocks, new KeepBoth(Files, id, local, nas) { Ct = ct })
            {
                Record = new Lazy<ANode>(() => ArchiveFile.Load(ArchiveFile.PathFor(ArchiveDir, [l, n]))!),
            };
            if (keeper.Keep(() => ct.IsCancellationRequested) is { } unread)
            {
                var why = $"{unread} can't be read, so Move can't tell the files it put on the NAS from others. Nothing was copied.";
                Line(log, p, why);
                return Waits(p, PairStates.Unavailable, why, "Folder can't be read");
            }
            if (ct.IsCancellationRequested) return Stopped(p, log);
        }
        using var own = new OwnRecord(Safety.RecordFile(key));
        Files.SetPhase(id, "syncing");
        var big = Delta.PairOK(p, p.Mode) ? BigFiles(p, blocks, keeper, skips, paths, own, log, live, ct) : null;
        if (ct.IsCancellationRequested) return Stopped(p, log);

        var (switches, profile) = DefaultIgnores.ForEngine(p.Excludes, leftOut, ArchiveDir, id, big is { Ignore.Count: > 0 } ? Delta.WriteProfile(ArchiveDir, id, big.Ignore, null) : null);
        var mine = keeper?.Mine ?? (PairModes.IsMoveMode(p.Mode) && Files.Has(id, MoveKeeper.MineFile) ? Files.FileFor(id, MoveKeeper.MineFile) : null);
        var moved = Files.Has(id, FillSpill.MovedFile) ? Files.FileFor(id, FillSpill.MovedFile) : null;
        own.Begins();
        var args = Arguments(p, ArchiveDir, look.How, switches, profile, Versions?.EngineOptions(id) ?? [], paths,
            mine, moved, own.File, Today, lowPriority: p.Priority == "low", deleteAll: emptied == "empty");

        Files.SetPhase(id, "syncing");
        var hosts = new[] { NasOf?.Invoke(nas), NasOf?.Invoke(local) }.OfType<string>().ToList();
        using var use = hosts.Count > 0 ? Use?.Begin(hosts) : null;
        var said = new StringBuilder();
        // While a whole pass runs, the safety check watches the folders, and too much changing
        // meanwhile stops the engine and pauses the pair.
        string? paused = null;
        using var run = CancellationTokenSource.CreateLinkedTokenSource(ct);
        int exit;
        SyncResult? result;
        using (paths is null or { Count: 0 } && s.Safety.Enabled
            ? Safety.StartWatch(key, dirs, s.Safety, skips, own, look.How != PassStart.Ordinary,
                reason => { paused = reason; run.Cancel(); }, ct, sides)
            : null)
            exit = RunEngine(p, args, log, live, said, use, run.Token, out result);
        own.Ended(result?.OwnKept ?? false);
        result?.Skipped.AddRange(big?.Skipped ?? []);
        result?.Failed.AddRange(big?.Failed ?? []);
        if (paused is not null && !ct.IsCancellationRequested)
        {
            // What the watch found is what the next look goes by; the run's own record stays for it.
            if (result is not null) Files.SaveIssues(id, result, i => !i.Failed);
            Line(log, p, "PAUSED by safety check: " + paused);
            return Waits(p, PairStates.Guarded, paused, "Paused for safety");
        }
        bool stopped = ct.IsCancellationRequested;
        int rc = ExitOf(exit, result, stopped);

        if (result is not null && !stopped)
        {
            // A failed run's failures are what it gave up on; its issues are then what it skipped.
            var failed = FailureReason.Failed(result);
            Func<PairIssue, bool>? keep = rc == 2 || result.Fatal is not null ? i => !i.Failed : null;
            if (paths is { Count: > 0 }) Files.SaveIssuesUnder(id, result, paths, keep);
            else Files.SaveIssues(id, result, keep);
            Files.SaveFailures(id, keep is null ? [] : failed, other: keep is not null && result.Fatal is not null, paths);
        }
        if (emptied is not null)
        {
            Files.Remove(id, PairStates.Emptied);
            Files.Remove(id, "emptied-choice");
        }
        if (!stopped && result is { Fatal: null, Emptied: false } && rc is 0 or 1 or 2)
        {
            keeper?.Done(rc == 0 && paths is null or { Count: 0 } ? [""]
                : result.Copied.Where(c => c.Side == 1).Select(c => c.Path.Replace('\\', '/')), ArchiveFile.Load(ArchiveFile.PathFor(ArchiveDir, [local, nas]))!);
            AfterSync(p, s, skips, own, log, ct);
            LeaveOutDenied(p, result, log, ct);
        }
        // What the run left becomes what the next one goes by, unless it stopped short of it.
        if (!stopped && result is { Fatal: null, Emptied: false } && rc is 0 or 1 or 2)
        {
            if (paths is { Count: > 0 }) Safety.SavePaths(key, dirs, paths, skips, sides, ct, own);
            else if (SettleWait > TimeSpan.Zero && Settled(id, key, dirs, s.Safety, skips, own, sides, ct))
                Safety.Save(key, dirs, skips, sides: sides, ct: ct, own: own, settled: true);
            else Safety.Save(key, dirs, skips, sides: sides, ct: ct, own: own);
        }

        bool same = Current?.Invoke().FindPair(id) is not { } now || !PairMemory.Differs(p, now);
        if (!stopped && result is { Fatal: null })
            PairMemory.Ended(p, p.Mode, look, Files, allCopied: result.Failed.Count == 0 && result.Partial.Count == 0, same, leftOut);

        var seconds = (Now - started).TotalSeconds;
        Files.SetLast(id, rc, Now);
        Line(log, p, string.Create(CultureInfo.InvariantCulture, $"finished (exit {rc}, {seconds:0.0} s)"));
        if (result is not null)
            Stats?.Record(new RunRecord(started, seconds, result.FilesCopied, result.Deleted.Count, result.BytesCopied, rc, p.Id));

        if (stopped)
        {
            Files.MarkStopped(id);
            return rc;
        }
        if (result is { Emptied: true })
        {
            string side = result.EmptiedSide == 1 ? SafetyCheck.NasSide : SafetyCheck.PcSide;
            Files.Write(id, PairStates.Emptied, side + "|" + DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture));
            var why = $"The {(side == SafetyCheck.PcSide ? "PC" : "other")} folder is empty, so syncing would delete everything on the other side. Nothing was deleted.";
            return Waits(p, PairStates.Emptied, why, "A folder is empty", rc);
        }
        if (rc is 0 or 1 && result is not null)
        {
            Files.Write(id, "synced", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture));
            var from = Files.State(id);
            To(p, PairStates.Ok, "", "Synced", $"{p.DisplayName}: synced.");
            if (from == PairStates.Error) _events.AllClear(p, $"{p.DisplayName}: syncing again.");
        }
        else
        {
            var why = (result is null ? null : FailureReason.Of(result, said.ToString()))
                ?? FailureReason.Fatal(result!, said.ToString()) ?? "the sync ended early. View Log has the details.";
            To(p, PairStates.Error, why, "Sync failed", $"{p.DisplayName}: {why}");
        }
        // Files that changed while they were copied are taken again at once.
        if (result is not null && result.Skipped.Concat(result.Failed).Any(i => FailureReason.IsBusy(i.Path, i.Why)
            && i.Why.Contains("during synchronization", StringComparison.OrdinalIgnoreCase)))
            _again[id] = true;
        if (Versions is { } versions)
        {
            var pairs = (Current?.Invoke() ?? s).FileSync.Pairs.Select(x => x.Id).Append(NotesSync.Id).ToList();
            var days = s.Safety.VersionsDays;
            _left[id] = Task.Run(() =>
            {
                try { versions.Prune(id, days, pairs); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    Line(MainLog, p, "Version History couldn't be tidied: " + FileOps.Clean(e.Message));
                }
            });
        }
        return rc;
    }

    /// <summary>
    /// The settle pass: after <see cref="SettleWait"/>, whether what the folders hold now is
    /// within the safety settings, what the run itself did left out.
    /// </summary>
    private bool Settled(string id, string key, IReadOnlyList<string> dirs, SafetySettings s, IgnoreSet skips, OwnRecord own,
        IReadOnlyList<string> sides, CancellationToken ct)
    {
        Files.SetPhase(id, "settling");
        return !ct.WaitHandle.WaitOne(SettleWait) && Safety.Settles(key, dirs, s, skips, own, sides: sides, ct: ct);
    }

    /// <summary>
    /// The big files of a pair that copies to the NAS, updated block by block before the engine,
    /// which then leaves them alone. Null when the pass couldn't be made.
    /// </summary>
    private DeltaResult? BigFiles(Pair p, Delta blocks, MoveKeeper? keeper, IgnoreSet skips, IReadOnlyList<string>? paths, OwnRecord own,
        string log, LiveTracker live, CancellationToken ct)
    {
        own.Begins();
        var changes = new OwnChanges(own.File);
        try
        {
            var done = blocks.Pass(new DeltaRun
            {
                Id = p.Id, Name = p.DisplayName, Local = p.Local.Trim(), Dest = p.Nas.Trim(),
                Mirror = p.Mode == PairModes.ToNas, Ignores = skips, Within = paths is { Count: > 0 } ? paths : null!,
                Flow = new NasFlow(), Moved = FillSpill.MovedKeys(Files, p.Id), Ours = keeper is null ? null! : keeper.MayReplace,
                Versions = Versions!, Stop = ct, Own = changes,
                Raw = line => { Write(log, line); live.Line(line); },
                Note = text => Write(log, $"{Stamp(Now)} {text}"),
                Progress = live.Blocks, Done = live.BlocksDone,
            });
            if (done.Words(p.DisplayName) is { } words) Write(log, $"{Stamp(Now)} {words}");
            return done;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Line(log, p, "big files are left to the usual copy: " + FileOps.Clean(e.Message));
            return null;
        }
        finally
        {
            own.Ended(changes.Kept);
        }
    }

    /// <summary>
    /// After a sync: Move takes this PC's copies of the files old enough off it, and Fill &amp;
    /// Spill measures a limited folder and spills its oldest files to the NAS.
    /// </summary>
    private void AfterSync(Pair p, AppSettings s, IgnoreSet skips, OwnRecord own, string log, CancellationToken ct)
    {
        bool move = PairModes.IsMoveMode(p.Mode), spill = p.Limit.Length > 0 && !p.LimitPaused && FillSpill.WritesNas(p.Mode);
        if (!move && !spill) return;
        own.Begins();
        var changes = new OwnChanges(own.File);
        try
        {
            if (move)
            {
                Files.SetPhase(p.Id, "moving");
                if (SpillPass.Move(Files, p, skips, changes, ct) is { } moved) Line(log, p, moved);
            }
            if (spill && !ct.IsCancellationRequested)
            {
                Files.SetPhase(p.Id, "spilling");
                var run = _spills[p.Id] = new SpillRun();
                try
                {
                    var pairs = (Current?.Invoke() ?? s).FileSync.Pairs;
                    if (SpillPass.Spill(Files, p, skips, pairs, run, changes, FillSpill.RunsFile(Path.Combine(AppPaths.DataFolder, "Stats")), ct) is { } spilled)
                        Line(log, p, spilled);
                }
                finally
                {
                    _spills.TryRemove(p.Id, out _);
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Line(log, p, "files couldn't be taken off this PC: " + FileOps.Clean(e.Message));
        }
        finally
        {
            own.Ended(changes.Kept);
        }
    }

    /// <summary>
    /// A folder that holds the user folder, the Windows drive or a system folder leaves out the
    /// folders in it this account may not read, once they still refuse it after the sync.
    /// </summary>
    private void LeaveOutDenied(Pair p, SyncResult result, string log, CancellationToken ct)
    {
        string local = p.Local.Trim();
        if (LeaveOut is not { } leave || result.ScanErrors.Count == 0
            || WholeFolders.Kind(local, Machine) is not (FolderKind.HoldsHome or FolderKind.Startup or FolderKind.System)) return;
        var denied = result.ScanErrors.Select(e => e.Replace('\\', '/').Trim('/')).Where(e => e.Length > 0 && !Path.IsPathRooted(e))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(e => SafetyCheck.StillDenied(local, [e], () => ct.IsCancellationRequested))
            .Select(DefaultIgnores.Exact).OfType<string>().ToList();
        if (denied.Count > 0 && leave(p.Id, denied) is not null)
            Line(log, p, $"left out {StatusRules.Count(denied.Count, "folder")} this account may not read: {string.Join(", ", denied)}");
    }

    /// <summary>
    /// The engine's arguments for a pair: the host's own flag, the switches, the records'
    /// folder, the mode's direction, the pass's start, version history, the moved and mine
    /// lists, the paths, and the two roots, this PC's first (after the profile, when there is one).
    /// </summary>
    internal static List<string> Arguments(Pair p, string archiveDir, PassStart how, IReadOnlyList<string> switches, string? profile,
        IReadOnlyList<string> versions, IReadOnlyList<string>? paths, string? mine, string? moved, string? own, string? today,
        bool lowPriority = false, bool deleteAll = false)
    {
        string local = p.Local.Trim(), nas = p.Nas.Trim();
        var args = new List<string>();
        if (own is not null) args.AddRange([EngineHost.OwnFlag, own]);
        args.AddRange(switches);
        args.AddRange(["-archivedir", archiveDir]);
        // Two-way takes the newer version and keeps the other as a conflict copy; a mirror
        // forces its source, and the keep modes and Move never delete on the receiving side.
        var kept = new List<string>();
        if (p.Mode == PairModes.Both) args.AddRange(["-prefer", "newer", "-copyonconflict"]);
        else if (PairModes.ToNasSide(p.Mode))
        {
            args.AddRange(["-force", local]);
            if (PairModes.KeepsDestination(p.Mode)) kept.Add(nas);
        }
        else if (PairModes.ToPcSide(p.Mode))
        {
            args.AddRange(["-force", nas]);
            if (PairModes.KeepsDestination(p.Mode)) kept.Add(local);
        }
        // Putting the two folders together deletes nothing on either side.
        if (how is PassStart.Together or PassStart.Fresh)
        {
            args.Add("-together");
            kept = [local, nas];
        }
        foreach (var root in kept) args.AddRange(["-nodeletion", root]);
        if (deleteAll) args.Add("-confirmbigdel=false");
        args.AddRange(versions);
        if (moved is not null) args.AddRange(["-moved", moved]);
        if (mine is not null) args.AddRange(["-mine", mine]);
        if (today is not null) args.AddRange(["-today", today]);
        if (lowPriority) args.Add("-lowpriority");
        if (paths is { Count: > 0 }) args.AddRange(PathSync.EngineArgs(paths));
        if (profile is not null) args.Add(profile);
        args.AddRange([local, nas]);
        return args;
    }

    /// <summary>
    /// The code a run ends with: a stopped run's is <see cref="Cancelled"/>, otherwise the
    /// result's, or the process's when no result came back.
    /// </summary>
    internal static int ExitOf(int processExit, SyncResult? result, bool stopAsked) =>
        stopAsked && (result is null || result.Stopped || processExit != 0) ? Cancelled
        : result?.ExitCode ?? (processExit == 0 ? EngineHost.Fatal : processExit);

    /// <summary>
    /// Reads what the engine said, record by record, into <paramref name="to"/>, until its end.
    /// Returns the run's result, or null when none came.
    /// </summary>
    internal static SyncResult? Read(TextReader from, IEngineOutput to, Action? moving = null)
    {
        SyncResult? result = null;
        while (from.ReadLine() is { } line)
            if (EngineHost.Wire.Read(line, to, moving) is { } r) result = r;
        return result;
    }

    /// <summary>Starts the engine, tells it to stop when asked and how busy the NAS is, and reads what it says until it ends.</summary>
    private int RunEngine(Pair p, List<string> args, string log, LiveTracker live, StringBuilder said, NasUse.Using? use,
        CancellationToken ct, out SyncResult? result)
    {
        var (file, lead) = EngineCommand.Split(Engine);
        var utf8 = new UTF8Encoding(false);
        var start = new ProcessStartInfo(file)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = utf8,
            StandardOutputEncoding = utf8,
            StandardErrorEncoding = utf8,
        };
        foreach (var a in lead.Concat(args)) start.ArgumentList.Add(a);
        using var engine = Process.Start(start) ?? throw new IOException("the engine didn't start");
        _engines[p.Id] = engine;
        var input = engine.StandardInput;
        var gate = new Lock();
        void Send(string request)
        {
            using (gate.EnterScope())
            {
                try { input.WriteLine(request); input.Flush(); }
                catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException) { }
            }
        }
        // What the engine writes outside the protocol, a crash's text, goes to the run log.
        engine.ErrorDataReceived += (_, e) => { if (e.Data is { Length: > 0 } text) Write(log, text); };
        engine.BeginErrorReadLine();
        using var stop = ct.Register(() =>
        {
            Send(EngineHost.Wire.Stop);
            // An engine that doesn't stop by itself is ended.
            Task.Delay(StopWait).ContinueWith(_ =>
            {
                try { if (!engine.HasExited) engine.Kill(entireProcessTree: true); }
                catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            }, TaskScheduler.Default);
        });
        using var pace = use is null ? null : new Timer(_ =>
        {
            var busy = use.Busy;
            Send(EngineHost.Wire.BusyLine(busy));
        }, null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
        try
        {
            var sink = new RunOutput(this, p, log, live, said);
            result = Read(engine.StandardOutput, sink, use is null ? null : use.Copied);
            engine.WaitForExit();
            return engine.ExitCode;
        }
        finally
        {
            _engines.TryRemove(p.Id, out _);
            try { input.Close(); }
            catch (Exception e) when (e is IOException or InvalidOperationException) { }
        }
    }

    /// <summary>Where the engine's words go during a run: the run log, the live figures and the progress events.</summary>
    private sealed class RunOutput(PairRunner runner, Pair p, string log, LiveTracker live, StringBuilder said) : IEngineOutput
    {
        private readonly Lock _lock = new();

        public void Out(string line) => Said(line);

        public void Err(string line)
        {
            Said(line);
            live.Line(line);
        }

        public void Planned(int items) => live.Planned(items);

        public void Progress(string show, long done, long total)
        {
            live.Progress(string.Create(CultureInfo.InvariantCulture, $"{done} {total} {show}"));
            var percent = total > 0 ? (int)(Math.Min(1d, (double)done / total) * 100) : 100;
            runner._events.Progress(p, $"{PathX.FileName(show)} ({percent}%)");
        }

        private void Said(string line)
        {
            using (_lock.EnterScope()) said.Append(line).Append('\n');
            Write(log, line);
        }
    }

    /// <summary>A run that ends before the engine because it was stopped.</summary>
    private int Stopped(Pair p, string log)
    {
        Line(log, p, "stopped before it began copying");
        Files.SetLast(p.Id, Cancelled, Now);
        Files.MarkStopped(p.Id);
        return Cancelled;
    }

    /// <summary>A run that waits, on something that must change or on the owner: its state and why, and code 1 unless another is given.</summary>
    private int Waits(Pair p, string state, string why, string title, int rc = 1)
    {
        Files.SetLast(p.Id, rc, Now);
        To(p, state, why, title, $"{p.DisplayName}: {why}");
        return rc;
    }

    /// <summary>Writes the pair's state and reason, and tells of a change.</summary>
    private void To(Pair p, string to, string why, string title, string message)
    {
        var from = Files.State(p.Id);
        if (why.Length > 0) Files.Write(p.Id, PairFiles.Why, why);
        else Files.Remove(p.Id, PairFiles.Why);
        Files.Write(p.Id, "state", to);
        if (from == to) return;
        if (to == PairStates.Ok && from is PairStates.Guarded or PairStates.Protect or PairStates.Emptied
                or PairStates.Unavailable or PairStates.Unencrypted)
            _events.PauseLifted(p, from, title, message);
        else _events.StateChanged(p, from, to, title, message);
    }

    /// <summary>An agent line about the pair, with the time and the pair's name.</summary>
    private void Line(string log, Pair p, string text) => Write(log, $"{Stamp(Now)} [{p.DisplayName}] {text}");

    private static string Stamp(DateTime utc) =>
        utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>One line more in a log.</summary>
    internal static void Write(string log, string line) => Append(log, line + "\n");

    private static void Append(string log, string text)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(log)!);
            // One writer at a time: two appends at once could both find the same end.
            using (Logs.EnterScope()) SharedFile.Append(log, text);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
