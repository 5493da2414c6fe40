/*
 * Keeps the PC's sync work going in the background. One thread runs Loop, which calls Pass again
 * and again. Each pass reads the settings when the file has changed. It then hands mount checks,
 * drive checks and conflict counts to pool tasks through Beside, starts whatever runs are due, and
 * writes the status file. Commands from the app reach Handle on other threads. Most of them only
 * set a flag or clear a due time and then set _wake, so the loop runs its next pass at once.
 * Shared state lives in volatile fields, concurrent dictionaries and a few locks: _startLock for
 * starting and unasking runs, _mountGate for connects and disconnects, _publishLock for the status
 * file and _alertLock for alert work.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NasSync.Core.Nas;
using NasSync.Core.Protect;
using NasSync.Core.Licensing;
using NasSync.Core.Sync;
using NasSync.Core.Status;
using NasSync.Core.Storage;
using NasSync.Core.Alerts;

namespace NasSync.Core.Agent;

/// <summary>
/// Runs File Sync, Notes Sync, NAS Mount and the drive checks in the background,
/// answers the app's requests and writes the status file the app reads.
/// </summary>
public sealed partial class AgentService : IDisposable
{

    /// <summary>
    /// How long a share's measured encryption stays cached in WithEncryption before it is measured
    /// again. A pass that makes a new connection clears the whole cache sooner.
    /// </summary>
    private static readonly TimeSpan EncryptionEvery = TimeSpan.FromMinutes(1);
    /// <summary>
    /// How long a connected share's total and free bytes stay cached in WithSpace before the keeper
    /// is asked again.
    /// </summary>
    private static readonly TimeSpan SpaceEvery = TimeSpan.FromMinutes(5);
    /// <summary>
    /// The key in _syncNow that means "every pair that may sync". Unask expands it into the single
    /// pair ids before it removes any of them, so cancelling one pair keeps the others queued.
    /// </summary>
    private const string All = "*";

    private readonly AgentOptions _o;
    private readonly IAgentEvents? _events;
    private readonly FileSyncJob _job;
    private readonly FileSyncJob _notes;
    private readonly ShareKeeper _keeper;
    private readonly InstantSync _instant;
    private readonly StorageJob _storage;
    /// <summary>
    /// Set only by Stop, after it writes the final status marked stopped. PublishStatus returns
    /// without writing once it is set, so a late run event can't overwrite that file.
    /// </summary>
    private bool _lastStatus;
    /// <summary>
    /// Built on the settings file path. Runs, and the encryption check for runs, read the settings
    /// through it rather than through _settings, which only the loop refreshes.
    /// </summary>
    private readonly SettingsNow _now;
    /// <summary>
    /// What <see cref="ForBasic"/> was applied to, and what it gave back, so the same
    /// settings are not copied again on every read.
    /// </summary>
    private (AppSettings From, AppSettings Basic)? _basic;
    /// <summary>
    /// Guards _basic, so two runs asking for settings at the same time don't both build and swap
    /// the Basic copy.
    /// </summary>
    private readonly Lock _basicLock = new();

    /// <summary>
    /// The settings file's last-write time at the last successful read. A different stamp, or
    /// _reload being set, makes ReadSettingsIfChanged read the file again.
    /// </summary>
    private DateTime _settingsStamp = DateTime.MinValue;

    /// <summary>
    /// Whether this agent has, since it started, read the settings file at all.
    /// </summary>
    private bool _settingsRead;

    private DateTime? _lastDrivesCheckUtc;
    /// <summary>
    /// The value DriveMount.Letters gave when the last drive pass started. Pass compares it on
    /// every pass and starts a drive pass at once when it differs, without waiting for the drive
    /// interval.
    /// </summary>
    private uint _driveLetters;
    /// <summary>
    /// Set by a check-drives command whose argument is "health". The next drive pass then reads
    /// every attached drive's health, not only the ones whose last reading is an hour old. Pass
    /// clears it when it starts that drive pass.
    /// </summary>
    private volatile bool _drivesHealthNow;
    /// <summary>
    /// Loaded from the drives state file by the first drive pass that has chosen drives, and kept
    /// in memory after that; DrivesPass saves it only when its JSON has changed.
    /// </summary>
    private DrivesState _drivesState = null!;
    /// <summary>
    /// Set by mount-now and by remount. The next mount pass then connects shares even when
    /// auto-connect is off, and clears the flag before it works.
    /// </summary>
    private volatile bool _mountForce;
    private DateTime? _lastMountCheckUtc;
    /// <summary>
    /// The tasks Pass hands to Beside. Beside starts a piece again only once its last task has
    /// completed, so a slow mount or drive check never runs twice at once.
    /// </summary>
    private Task _watching = Task.CompletedTask;
    private Task _mounting = Task.CompletedTask;
    private Task _lookingAtDrives = Task.CompletedTask;
    private Task _counting = Task.CompletedTask;
    /// <summary>
    /// True only while the keeper is connecting or looking at shares. stop-mount asks the keeper to
    /// stop only when this is set, and the status file shows it.
    /// </summary>
    private volatile bool _mountChecking;

    /// <summary>Until when syncs run even on battery or a metered connection; Sync Once Anyway sets it.</summary>
    private long _powerOverrideUntilUtc;

    /// <summary>
    /// Until when nothing this service starts by itself may run, because an update is
    /// being put in. A sync can still be asked for by hand.
    /// </summary>
    private long _updateWaitsUntilUtc;

    private readonly AlertCenter? _alerts;
    /// <summary>
    /// Set while Reconnect tears down and rebuilds a host's connections. StartDuePairs starts
    /// nothing while it is set.
    /// </summary>
    private volatile bool _holdRuns;
    /// <summary>
    /// The host that Reconnect Now is working on, or null. StartReconnect refuses a second host
    /// while this is set, and the status file reports it.
    /// </summary>
    private volatile string? _reconnecting;
    private volatile ReconnectResult? _reconnected;
    /// <summary>
    /// Whether start-at-sign-in has been applied once since this agent started. After that it is
    /// applied again only when the setting changes.
    /// </summary>
    private bool _startChecked;
    /// <summary>
    /// Desktop share shortcuts get their pictures once per agent run, on the first settings read
    /// that sees a desktop folder.
    /// </summary>
    private bool _repainted;
    private Thread? _thread;
    private bool _disposed;
    private const string NotesAlertKey = "obsidian";

    /// <summary>
    /// Set to cut the loop's wait short. It resets itself automatically, so several Sets made
    /// before the loop waits wake it only once.
    /// </summary>
    private readonly AutoResetEvent _wake = new(false);
    private readonly Lock _startLock = new();
    /// <summary>
    /// Pair ids, "notes" or All that were asked to sync now, whether by the app, by a drive coming
    /// back or by a finished restore. It is used as a concurrent set, so the byte values mean
    /// nothing. StartDue removes an id once it has handled it.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _syncNow = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids that should sync again after their current run. The bool is true when that next run may
    /// start at once, whatever the schedule says. When it is false, StartDue still waits for the
    /// pair's days and hours.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _again = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids already logged as "syncing already", so that line is written only once per run. The
    /// Ended callback in Watch removes the id when its run ends.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _saidSyncing = new(StringComparer.Ordinal);
    private readonly Lock _publishLock = new();
    /// <summary>
    /// The latest progress text for each running id, set by the forwarder and copied into the
    /// status file for running pairs.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _progress = new(StringComparer.Ordinal);
    /// <summary>
    /// Conflict-copy counts per pair id, or for "notes", as CountConflicts last found them. Ids
    /// that are no longer configured are removed there.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _conflicts = new(StringComparer.Ordinal);
    private readonly Lock _batchLock = new();
    /// <summary>
    /// Tasks that Stop waits for: the continuations of run batches, and restores. Completed tasks
    /// are pruned whenever a new one is added, so the list doesn't grow.
    /// </summary>
    private readonly List<Task> _batches = new();
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>
    /// The settings as the loop last read them. The field is only ever replaced as a whole, so a
    /// method that copies it into a local keeps one consistent set for its whole run.
    /// </summary>
    private volatile AppSettings _settings = new();
    /// <summary>
    /// Starts true, so the very first pass reads the settings file whatever its time stamp.
    /// </summary>
    private volatile bool _reload = true;
    private volatile List<ShareStatus> _shareStatus = new();
    /// <summary>
    /// When the next mount pass is due. DateTime.MinValue means "now", and commands clear it to
    /// that value to force a pass.
    /// </summary>
    private DateTime _mountDueUtc = DateTime.MinValue;
    private DateTime _drivesDueUtc = DateTime.MinValue;
    private List<DriveStatus> _driveStatus = new();
    /// <summary>
    /// When a connection was last made or rebuilt. Scheduled and queued starts wait
    /// AfterMountChange after it, and the status file reports that wait.
    /// </summary>
    private DateTime _lastMountChangeUtc = DateTime.MinValue;
    private DateTime _conflictsDueUtc = DateTime.MinValue;
    private DateTime _statusDueUtc = DateTime.MinValue;
    /// <summary>
    /// Either "", "battery" or "metered". It is written under _powerLock, and it is read without
    /// the lock to decide whether Sync Now must lift a pause.
    /// </summary>
    private volatile string _powerPaused = "";
    private readonly Lock _powerLock = new();
    /// <summary>
    /// Hosts whose sign-in the keeper reports as refused, each with the keeper's text. A host that
    /// is new to this dictionary raises a notice once.
    /// </summary>
    private Dictionary<string, string> _signInNeeded = new(StringComparer.OrdinalIgnoreCase);
    private readonly Lock _alertLock = new();
    /// <summary>
    /// The tail of the chain of alert actions. Each new action is appended after it, so alert
    /// actions run one at a time and in the order they were asked for.
    /// </summary>
    private Task _alertWork = Task.CompletedTask;
    private DateTime _alertsDueUtc = DateTime.MinValue;
    /// <summary>
    /// Failed passes per share, counted only while auto-connect is on. The count is reset when the
    /// share connects, and the alert fires when it reaches exactly two.
    /// </summary>
    private readonly Dictionary<string, int> _mountFails = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// When each host was first seen with a share unreachable and none connected. Its age is
    /// compared with the unreachable-hours setting.
    /// </summary>
    private readonly Dictionary<string, DateTime> _unreachableSince = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Held while shares are connected, disconnected or rebuilt: by the mount pass, by Unmount and
    /// by Reconnect.
    /// </summary>
    private readonly Lock _mountGate = new();
    /// <summary>
    /// For each share UNC, when its encryption was measured and what the keeper's Encryption
    /// returned. An empty text is what marks a connection as unencrypted throughout this class.
    /// </summary>
    private readonly Dictionary<string, (DateTime, string)> _encryption = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Hosts already logged and noticed as having an unencrypted connection. A host is noted again
    /// only after it has been seen encrypted.
    /// </summary>
    private readonly HashSet<string> _plainNoted = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Ids to start ahead of their schedule because their encryption wait should begin or end.
    /// StartDue removes them once starts are not on hold.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _encryptionDue = new(StringComparer.Ordinal);
    /// <summary>
    /// Turns already queued, as "id wait" or "id go", so each turn queues one start rather than one
    /// per mount pass.
    /// </summary>
    private HashSet<string> _encryptionKicked = new(StringComparer.Ordinal);
    private Task _reconnectWork = Task.CompletedTask;
    /// <summary>
    /// For each drive id, the desktop-shortcut state last applied: "off", "away", or the path and
    /// name joined by a bar.
    /// </summary>
    private readonly Dictionary<string, string> _driveShortcuts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The clock reading at the start of the last pass. SeeClock compares the next reading with it
    /// to notice the clock going back.
    /// </summary>
    private DateTime _passUtc = DateTime.MinValue;
    private DateTime _licenseDueUtc = DateTime.MinValue;
    private DateTime _trialKeptUtc = DateTime.MinValue;
    private DateTime _licenseCheckedUtc = DateTime.MinValue;
    private Task _licenseCheck = Task.CompletedTask;
    /// <summary>
    /// The first update of the protection list is due 20 seconds after start, not on the very first
    /// pass.
    /// </summary>
    private DateTime _protectDueUtc = DateTime.UtcNow + TimeSpan.FromSeconds(20);
    private Task _protectUpdate = Task.CompletedTask;
    private readonly UsageMeter _meter = new();
    private readonly UsageLog _usage = UsageLog.Default;
    private DateTime _usageDueUtc = DateTime.MinValue;
    /// <summary>
    /// For each share UNC, when its space was measured and its total and free bytes. Zeros mark a
    /// measurement that gave nothing.
    /// </summary>
    private readonly Dictionary<string, (DateTime, long, long)> _space = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Both runners get this agent's callbacks. A runner passed in through the options is rebuilt
    /// around the same parts, so its events still reach this agent.
    /// </summary>
    public AgentService(AgentOptions? options = null, IAgentEvents? events = null)
    {
        _o = options ?? new AgentOptions();
        _events = events;
        _now = new SettingsNow(_o.SettingsFile);

        // One forwarder for both runners, so a run is reported the same way whether
        // it's a pair's or the notes mirror's.
        var forwarder = new Forwarder(this);
        PairRunner filesync = _o.Runner ?? PairRunner.ForThisPc(forwarder);
        if (_o.Runner != null)
        {
            // A runner that was passed in already has its own events object. Copying its parts
            // into a new runner built with the forwarder makes this agent see its events, and the
            // initializer carries over its other settings.
            filesync = new PairRunner(filesync.Files, filesync.Safety, filesync.Engine, filesync.ArchiveDir, filesync.MainLog, forwarder)
            {
                SettleWait = filesync.SettleWait, Today = filesync.Today, Versions = filesync.Versions,
                Protect = filesync.Protect, Times = filesync.Times, Use = filesync.Use, Machine = filesync.Machine,
            };
        }

        if (_o.AlertsFolder is { } alertFolder)
        {
            _alerts = new AlertCenter(alertFolder, _o.AlertsLog ?? AlertCenter.DefaultLog,
                _o.AlertPasswords ?? CredentialPasswords.Current, () => _settings.Alerts,
                () => _o.License?.IsPro ?? true,
                (t, m) => _events?.Notice(t, m),
                _o.AlertClock, _o.AlertMail);
        }
        PairRunner notes = _o.NotesRunner
            ?? NotesSync.ForThisPc(forwarder);
        if (_o.NotesRunner != null)
            notes = new PairRunner(notes.Files, notes.Safety, notes.Engine, notes.ArchiveDir, notes.MainLog, forwarder)
            {
                ForNotes = true, SettleWait = notes.SettleWait, Today = notes.Today, Versions = notes.Versions,
                Stats = notes.Stats, Times = notes.Times,
                Machine = notes.Machine,
            };

        _keeper = _o.Shares ?? ShareKeeper.ForThisPc();
        // The lambda reads _settings.Nas at call time, so a run asking for its share gets the NAS
        // settings that the loop currently holds, not those from start-up. The notes runner shares
        // the same delegate.
        filesync.EnsureShare = path => _keeper.EnsureFor(_settings.Nas, path);
        notes.EnsureShare = filesync.EnsureShare;
        filesync.UnencryptedHost = UnencryptedHost;
        notes.UnencryptedHost = UnencryptedHost;
        filesync.NasOf = NasOf;
        notes.NasOf = NasOf;
        // The notes runner takes the file-sync runner's Use, whichever runner each of them started
        // from.
        notes.Use = filesync.Use;

        // Runs read their settings through SettingsForRuns, so under a non-Pro license they see
        // the Basic limits applied by ForBasic.
        filesync.Current = SettingsForRuns;
        notes.Current = SettingsForRuns;

        // Only the file-sync runner can write new excludes or moved folders back to the settings
        // file; the notes runner gets neither callback.
        filesync.LeaveOut = LeaveOut;
        filesync.Follow = Follow;

        _job = new FileSyncJob(filesync) { Changed = OnRuns };
        _notes = new FileSyncJob(notes) { Changed = OnRuns };

        // A change the watchers see only sets _wake. StartDue collects which ids are due through
        // TakeDue on the next pass, once InstantSync's settle and quiet times have passed.
        _instant = new InstantSync(() => _wake.Set(), null)
        {
            Settle = _o.InstantSettle,
            Quiet = _o.InstantQuiet,
        };

        // When a scan finishes, the status is made due at once and the loop is woken, so the app
        // sees the result without waiting for the next status interval.
        _storage = new StorageJob(_o.Storage ?? StorageStore.Default)
        {
            Finished = () => { _statusDueUtc = DateTime.MinValue; _wake.Set(); },
            Drive = k => DrivePlace(k),
            PassOver = StoragePassOver,
        };
    }

    /// <summary>A connected drive's place and its label, by the name its index is stored under.</summary>
    private (string Path, string Label)? DrivePlace(string key)
    {
        // The drive pass replaces _driveStatus from another task, so the list is read once into a
        // local and the lookup and the label both use that same list.
        var seen = _driveStatus;
        // Only a drive that is connected and has a path counts. Its key is built with
        // StorageJob.DriveKey and compared without regard to case, the same way the storage index
        // stores it.
        DriveStatus? drive = seen.FirstOrDefault(d =>
            d.State == "connected" && d.Path.Length > 0
            && string.Equals(StorageJob.DriveKey(d.Id), key, StringComparison.OrdinalIgnoreCase));
        return drive == null
            ? null
            : (drive.Path, DriveMount.Label(drive.Name, drive.Total, seen.Select(d => d.Name)));
    }

    /// <summary>
    /// The storage keys of the chosen drives that are connected with a path and an id. Pass hands
    /// them to the storage job's Tick.
    /// </summary>
    private List<string> MountedDrives() =>
        _driveStatus.Where(d => d.State == "connected" && d.Path.Length > 0 && d.Id.Length > 0)
            .Select(d => StorageJob.DriveKey(d.Id)).ToList();

    /// <summary>What storage scans are running right now.</summary>
    public StorageJob StorageScans => _storage;

    /// <summary>What is being watched for changed files.</summary>
    public IReadOnlyList<string> Watched => _instant.Watched;

    /// <summary>The runs of File Sync's pairs.</summary>
    public FileSyncJob Job => _job;

    /// <summary>The notes mirror's runs.</summary>
    public FileSyncJob Notes => _notes;

    public Task AlertsSent
    {
        get
        {
            lock (_alertLock)
                return _alertWork;
        }
    }

    /// <summary>The NAS connections this agent keeps.</summary>
    public NasSync.Core.Nas.ShareKeeper Keeper => _keeper;

    public ReconnectResult? LastReconnect => _reconnected;

    public Task ReconnectWork => _reconnectWork;

    public AppSettings Settings => _settings;

    public void Start()
    {
        // Runs left unfinished by the previous process are closed in the log before the loop can
        // start new ones.
        EndCutShortRuns();
        // The network events only move the next mount pass earlier. Dispose unhooks them under the
        // same option.
        if (_o.WatchNetwork)
        {
            NetworkChange.NetworkAddressChanged += OnNetworkChanged;
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailability;
        }
        // A background thread, so it doesn't keep the process alive; Stop still joins it for a
        // while.
        _thread = new Thread(Loop) { IsBackground = true, Name = "NAS Sync agent" };
        _thread.Start();
        Log.Write("agent", "File Sync and NAS Mount started");
    }

    private void EndCutShortRuns()
    {
        AgentStatus? last = null;
        DateTime? written = null;
        try
        {
            // The status file left by the last process says which runs were going when it stopped.
            // Its last-write time is used as the moment those runs ended.
            last = AgentStatus.Load(_o.StatusFile);
            written = last != null ? File.GetLastWriteTimeUtc(_o.StatusFile) : null;
        }
        catch (Exception e)
        {
            last = null;
            written = null;
            Log.Write("agent", "the last status couldn't be read for the runs that were cut short: " + e.Message);
        }
        foreach (var (runner, log) in new[] { (_job.Runner, "filesync"), (_notes.Runner, "notes") })
        {
            try
            {
                // EndCutShort asks, for each cut-short run, what time to record as its end. The
                // answer is the last status write when that status showed the run going — for
                // notes, NotesRunning; for a pair, running and not waiting. Otherwise it is null.
                foreach (var (_, name, logged) in runner.EndCutShort(id =>
                    last == null || !(runner.ForNotes ? last.NotesRunning : last.RunningPairs.Contains(id) && !last.Waiting.Contains(id))
                        ? null
                        : written))
                {
                    Log.Write(log, logged
                        ? "[" + name + "] the run that was on when NAS Sync or Windows ended is in the log now, as a stopped one"
                        : "[" + name + "] the run that was on when NAS Sync or Windows ended had written nothing yet: it's a stopped one now");
                }
            }
            catch (Exception e)
            {
                // An error in one runner is logged, and the loop goes on to the other runner.
                Log.Write("agent", "the runs that were cut short couldn't be put in the log: " + e);
            }
        }
    }

    /// <summary>
    /// A second call returns at once. When wait is given, every wait after cancelling shares one
    /// deadline; with no wait, each step gets its own limit.
    /// </summary>
    public void Stop(TimeSpan? wait = null)
    {
        if (_stopping.IsCancellationRequested)
            return;
        // Example: with wait at 10 s, if the batches take 8 s, storage gets at most 2 s and the
        // thread join gets what remains, down to 0. With no wait, the limits are 15 s, 5 s and 5
        // s.
        long until = Environment.TickCount64 + (long)(wait ?? TimeSpan.Zero).TotalMilliseconds;
        TimeSpan Within(TimeSpan most) =>
            wait.HasValue ? TimeSpan.FromMilliseconds(Math.Max(0L, until - Environment.TickCount64)) : most;

        // Cancelling first lets the loop, the restores and Beside's waits see the stop. The jobs
        // and scans are then told to stop, and the wake makes the loop notice.
        _stopping.Cancel();
        _job.Stop(null, true);
        _notes.Stop(null, true);
        _storage.Cancel(true, null);
        _wake.Set();
        Task[] batches;
        // The list is copied under its lock because Batch and StartRestore add to it from other
        // threads.
        lock (_batchLock)
            batches = _batches.ToArray();
        Task.WaitAll(batches, Within(TimeSpan.FromSeconds(15)));
        _storage.Stop(Within(TimeSpan.FromSeconds(5)));
        _thread?.Join(Within(TimeSpan.FromSeconds(5)));
        // The final status is built and saved under the publish lock, and _lastStatus is set
        // inside that same lock. A PublishStatus waiting on the lock therefore finds the flag set
        // and doesn't overwrite the stopped status.
        lock (_publishLock)
        {
            AgentStatus status = BuildStatus();
            status.Stopped = true;
            status.Save(_o.StatusFile);
            _lastStatus = true;
        }
        Log.Write("agent", "File Sync and NAS Mount stopped");
    }

    public AgentReply Handle(AgentRequest request)
    {
        // A blank argument becomes null, and any other argument is trimmed, so every case below
        // can test for null alone.
        string? arg = string.IsNullOrWhiteSpace(request.Argument) ? null : request.Argument.Trim();
        switch (request.Command)
        {
            case "ping":
                return new AgentReply(true, "running", Environment.ProcessId, AppInfo.Version, null);
            case "sync-now":
                return SyncNow(arg);
            case "sync-choice":
            case "sync-changed":
                if (arg != null)
                    return SyncAfterChoice(arg, request.Command == "sync-choice");
                return new AgentReply(false, "Which pair?", 0, null, null);
            case "stop-sync":
                return StopSync(arg, false);
            case "end-sync":
                if (arg != null)
                    return StopSync(arg, true);
                return new AgentReply(false, "Which pair?", 0, null, null);
            case "reload":
                // The next pass reads the settings file even if its time stamp hasn't changed.
                _reload = true;
                _wake.Set();
                return new AgentReply(true, "Settings read again", 0, null, null);
            case "power-override":
                OverridePower();
                Log.Write("filesync", "Sync Once Anyway: syncs run for the next 15 minutes");
                _statusDueUtc = DateTime.MinValue;
                _wake.Set();
                return new AgentReply(true, "Syncing once anyway", 0, null, null);
            case "update-waits":
                // The deadline counts from this request, so a repeated request moves it forward
                // again instead of adding to it.
                Interlocked.Exchange(ref _updateWaitsUntilUtc, (DateTime.UtcNow + _o.UpdateWaits).Ticks);
                return new AgentReply(true, "Nothing starts by itself until the update is in", 0, null, null);
            case "check-shares":
                _mountDueUtc = DateTime.MinValue;
                _wake.Set();
                return new AgentReply(true, "Checking the shares", 0, null, null);
            case "check-drives":
                _reload = true;
                // The OR keeps a health request that a plain check-drives might otherwise clear
                // before the next drive pass takes it.
                _drivesHealthNow |= arg == "health";
                _drivesDueUtc = DateTime.MinValue;
                _wake.Set();
                return new AgentReply(true, "Checking the drives", 0, null, null);
            case "mount-now":
                _mountForce = true;
                _mountDueUtc = DateTime.MinValue;
                _wake.Set();
                return new AgentReply(true, "Mounting", 0, null, null);
            case "stop-mount":
                if (!_mountChecking)
                    return new AgentReply(true, "Nothing to stop", 0, null, null);
                // The keeper checks this flag while it works. MountPass then keeps or fills in the
                // status of the shares it didn't reach.
                _keeper.StopRequested = true;
                return new AgentReply(true, "Stopping", 0, null, null);
            case "unmount":
            case "remount":
                return Unmount(arg, request.Command == "remount");
            case "reconnect":
                return StartReconnect(arg);
            case "encryption-changed":
                if (arg != null)
                    ForgetEncryption(arg);
                _reload = true;
                _mountDueUtc = DateTime.MinValue;
                _wake.Set();
                return new AgentReply(true, "Checking the shares", 0, null, null);
            case "signed-in":
                if (arg != null)
                    _keeper.ClearSignInNeeded(arg);
                _mountDueUtc = DateTime.MinValue;
                _wake.Set();
                return new AgentReply(true, "Checking the shares", 0, null, null);
            case "restore":
                return StartRestore(arg);
            case "storage-scan":
                return StartStorageScan(arg);
            case "storage-scan-all":
                return StartStorageScanAll(arg);
            case "storage-cancel":
            {
                // The argument is a mode and an optional key, joined by a bar. "one" skips to the
                // next item; anything else stops the whole scan. Splitting into at most two parts
                // keeps any bar in the key.
                string[] parts = (arg ?? "").Split('|', 2);
                bool one = parts[0] == "one";
                if (_storage.Cancel(!one, parts.Length == 2 ? parts[1] : null))
                    return new AgentReply(true, one ? "Going on to the next" : "Stopping the scan", 0, null, null);
                return new AgentReply(true, "That scan has finished already", 0, null, null);
            }
            case "status":
                return new AgentReply(true, JsonSerializer.Serialize(BuildStatus(), AgentStatus.JsonOptions), Environment.ProcessId, AppInfo.Version, null);
            case "notice":
                if (arg != null)
                {
                    // The first line is the notice's title and the rest is its text. An argument
                    // with no newline becomes a title with an empty text.
                    int newline = arg.IndexOf('\n');
                    _events?.Notice(newline < 0 ? arg : arg.Substring(0, newline).Trim(), newline < 0 ? "" : arg.Substring(newline + 1).Trim());
                }
                return new AgentReply(true, "Shown", 0, null, null);
            case "test-alert":
                _events?.Notice("NAS Sync test", "Alerts are working. You'll see one like this when a share or sync needs attention.");
                return new AgentReply(true, "Sent", 0, null, null);
            case "stop":
                return new AgentReply(true, "stopping", Environment.ProcessId, AppInfo.Version, null);
            default:
                return new AgentReply(false, "Unknown command \"" + request.Command + "\".", 0, null, null);
        }
    }

    /// <summary>
    /// Asks one pair, "notes", or every pair that may sync (when id is null) to sync now. It
    /// answers started, joined, syncing, stopping or off.
    /// </summary>
    private AgentReply SyncNow(string? id)
    {
        // An id the loop's settings don't know makes the next pass read the file again, since the
        // app may have just added that pair.
        if (id != null && id != "notes" && _settings.FindPair(id) == null)
            _reload = true;
        // Notes can sync by hand even while File Sync is off; pairs can't.
        if (id != "notes" && FileSyncStopped())
            return IsStopped;
        // A Sync Now lifts a battery or metered pause for PowerOverrideFor.
        if (_powerPaused.Length > 0)
            OverridePower();
        string started = "started";
        lock (_startLock)
        {
            FileSyncJob job = id == "notes" ? _notes : _job;
            // With no id, the request covers every pair that CanSync allows: enabled ones, and
            // under a Basic license only the free pair.
            List<string> asked = id == null
                ? _settings.FileSync.Pairs.Where(CanSync).Select(p => p.Id).ToList()
                : new List<string> { id };
            List<string> syncing = asked.Where(job.IsSyncing).ToList();
            foreach (string x in syncing)
                SaySyncing(x);
            // The request returns without queueing anything only when every id it covers is
            // already syncing. Example: three pairs asked and two of them syncing means the third
            // is still queued.
            if (asked.Count > 0 && syncing.Count == asked.Count)
            {
                return id != null && job.Stopping.Contains(id)
                    ? new AgentReply(true, "It's being stopped", 0, null, "stopping")
                    : new AgentReply(true, "It's syncing already", 0, null, "syncing");
            }
            if (id == null)
            {
                // For every pair, the reply says "joined" when some run is already going, and All
                // is queued for StartDue.
                started = job.AnyRunning ? "joined" : started;
                _syncNow[All] = 0;
            }
            else if (!job.Joins(id))
            {
                _syncNow[id] = 0;
            }
        }
        Wake();
        return new AgentReply(true, id == null ? "Syncing every pair now" : "Syncing now", 0, null, started);
    }

    /// <summary>
    /// The loop's settings can lag behind the file. Before a request is refused, the file itself is
    /// read again, and a failed read counts as stopped.
    /// </summary>
    private bool FileSyncStopped()
    {
        if (_settings.FileSync.Enabled)
            return false;
        return !(SettingsStore.TryLoad(_o.SettingsFile, 2)?.FileSync?.Enabled ?? false);
    }

    private bool CanSync(Pair p)
    {
        if (!p.Enabled)
            return false;
        Licenses? license = _o.License;
        // Without a license object every enabled pair may sync. A non-Pro license allows only the
        // free pair.
        return license == null || license.IsPro || p.Id == Licenses.FreePairId(_settings);
    }

    /// <summary>
    /// sync-choice lifts any power pause and lets the pair start at once; sync-changed starts at
    /// once only when no pause is on.
    /// </summary>
    private AgentReply SyncAfterChoice(string id, bool lifts)
    {
        if (id != "notes" && FileSyncStopped())
            return IsStopped;
        if (lifts && _powerPaused.Length > 0)
            OverridePower();
        bool now = lifts || _powerPaused.Length == 0;
        lock (_startLock)
        {
            if (!(id == "notes" ? _notes : _job).Joins(id))
                _again.AddOrUpdate(id, now, (_, was) => was | now);
        }
        Wake();
        return new AgentReply(true, "Syncing now", 0, null, "started");
    }

    /// <summary>
    /// Removes queued requests for the id, or for every pair when id is null, and asks the job to
    /// stop its runs. The reply's state is "stopping" when a run is still ending, "unqueued" when
    /// something was dropped, and "idle" otherwise.
    /// </summary>
    private AgentReply StopSync(string? id, bool goesOn = false)
    {
        FileSyncJob job = id == "notes" ? _notes : _job;
        string state;
        lock (_startLock)
        {
            List<string> unasked = Unask(id);
            IReadOnlyList<(string, bool)> stopped = job.Stop(id, goesOn);
            // Only a stop that ends everything marks the queued ids as stopped in their files;
            // end-sync only drops them.
            if (!goesOn)
            {
                foreach (string x in unasked)
                    job.Runner.Files.MarkStopped(x);
            }
            state = stopped.Any(x => x.Item2) ? "stopping" : stopped.Count + unasked.Count > 0 ? "unqueued" : "idle";
        }
        Wake();
        return new AgentReply(true, "Stopping", 0, null, state);
    }

    private List<string> Unask(string? id)
    {
        // All is expanded first. Example: All is queued with pairs a, b and c, and b is stopped; a
        // and c stay queued, and only b is removed.
        if (id != "notes" && _syncNow.TryRemove(All, out _))
        {
            foreach (Pair p in _settings.FileSync.Pairs.Where(CanSync))
                _syncNow[p.Id] = 0;
        }
        // Requests from both queues are gathered. With a null id everything except notes goes;
        // otherwise only that id.
        List<string> asked = _syncNow.Keys.Concat(_again.Keys)
            .Where(x => id == null ? x != "notes" : x == id)
            .Distinct()
            .ToList();
        foreach (string x in asked)
        {
            _syncNow.TryRemove(x, out _);
            _again.TryRemove(x, out _);
        }
        return asked;
    }

    private void SaySyncing(string id)
    {
        // TryAdd makes the line appear once per run; the id is removed when its run ends.
        if (!_saidSyncing.TryAdd(id, 0))
            return;
        bool notes = id == "notes";
        string name = notes ? "Notes Sync" : _settings.FindPair(id)?.DisplayName ?? id;
        Log.Write(notes ? "notes" : "filesync", "[" + name + "] it's syncing already, so it isn't started or queued again. It syncs again at its next schedule.");
    }

    /// <summary>
    /// Called after a settings change that isn't the first read. It stops what the new settings
    /// turned off or removed, unless the job holds that id (as a restore does).
    /// </summary>
    private void StopWhatsOff(AppSettings before)
    {
        AppSettings now = _settings;
        bool fileSyncOff = before.FileSync.Enabled && !now.FileSync.Enabled;
        foreach (string id in _job.Running)
        {
            Pair? p = now.FindPair(id);
            // A running pair stops when it is gone, disabled, or File Sync was just turned off.
            if (p == null || ((fileSyncOff || !p.Enabled) && !_job.IsHeld(id)))
                StopSync(id, true);
        }
        if (fileSyncOff)
        {
            lock (_startLock)
                Unask(null);
        }
        // Notes stop when they are no longer configured, or when they were just turned off.
        if (!now.Notes.Configured || (before.Notes.Enabled && !now.Notes.Enabled))
        {
            if (!_notes.IsHeld("notes"))
                StopSync("notes", true);
        }
        _storage.LeaveOut(now.Storage.IsOff);
    }

    /// <summary>
    /// Runs a safety restore for a pair or for notes on its own thread. The job's reservation keeps
    /// any run from starting on that id until the restore ends.
    /// </summary>
    private AgentReply StartRestore(string? id)
    {
        bool notes = id == "notes";
        Pair? p = notes
            ? (_settings.Notes.Configured ? NotesSync.PairFor(_settings) : null)
            : id == null ? null : _settings.FindPair(id);
        if (id == null || p == null)
            return new AgentReply(false, notes ? "Notes Sync isn't set up." : "That pair isn't set up.", 0, null, null);
        FileSyncJob job = notes ? _notes : _job;
        // A null hold means the id is running or already reserved, so the restore is refused.
        IDisposable? hold = job.TryReserve(id, out CancellationToken token);
        if (hold == null)
            return new AgentReply(false, notes ? "Notes Sync is syncing right now. Try again when it finishes." : "This pair is syncing right now. Try again when it finishes.", 0, null, null);
        PairFiles files = job.Runner.Files;
        var finished = new TaskCompletionSource();
        var thread = new Thread(() =>
        {
            bool restored = false;
            try
            {
                // The old result is cleared and the phase is set first, so the app doesn't show a
                // stale result while this restore runs.
                files.Remove(id, "restore-result");
                files.SetPhase(id, "restoring");
                _statusDueUtc = DateTime.MinValue;
                _wake.Set();
                Log.Write("filesync", "[" + p.DisplayName + "] restoring files after the safety pause");
                // The restore ends either when the reservation's token is cancelled or when the
                // agent stops.
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, _stopping.Token);
                RestoreResult result = SafetyRestore.Run(p, job.Runner.Safety, _settings.Safety, job.Runner.MainLog, linked.Token, null, notes ? "" : _settings.Notes.Vault, job.Runner.Machine, files);
                string at = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
                // The result is stored as unix seconds, restored, trashed and failed counts, and
                // the message, joined by bars.
                files.Write(id, "restore-result", $"{at}|{result.Restored}|{result.Trashed}|{result.Failed}|{result.Message}");
                Log.Write("filesync", "[" + p.DisplayName + "] " + result.Message);
                // Only a restore with no failures that changed something counts as answered, and
                // only then is the pair queued to sync again.
                if (result.Failed == 0 && result.Restored + result.Trashed > 0)
                {
                    files.Answered(id);
                    restored = true;
                }
            }
            catch (Exception e)
            {
                Log.Write("filesync", $"[{p.DisplayName}] the restore failed: {e}");
                string at = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
                // On an error the stored result shows one failure, so the pause stays and the pair
                // isn't queued.
                files.Write(id, "restore-result", at + "|0|0|1|The restore stopped with an error: " + e.Message + " Syncing stays paused.");
            }
            finally
            {
                files.SetPhase(id, "");
                files.Remove(id, "stop");
                // The reservation is released in finally whatever happened, and the restore is
                // queued only when the agent isn't stopping.
                hold.Dispose();
                if (restored && !_stopping.IsCancellationRequested)
                    _syncNow[id] = 0;
                _statusDueUtc = DateTime.MinValue;
                finished.TrySetResult();
                _wake.Set();
            }
        }) { IsBackground = true, Name = "NAS Sync restore" };
        thread.SetApartmentState(ApartmentState.STA);
        // The restore's task joins _batches, so Stop waits for it as it waits for runs.
        lock (_batchLock)
        {
            _batches.RemoveAll(t => t.IsCompleted);
            _batches.Add(finished.Task);
        }
        thread.Start();
        return new AgentReply(true, "Restoring", 0, null, null);
    }

    private AgentReply Unmount(string? unc, bool remount)
    {
        if (unc == null)
            return new AgentReply(false, "Which share?", 0, null, null);
        // Waits up to 10 seconds for a mount pass or a reconnect to let go of the gate, and exits
        // the gate only if it was entered.
        bool entered = _mountGate.TryEnter(TimeSpan.FromSeconds(10));
        string? refused;
        try
        {
            refused = _keeper.Disconnect(_settings.Nas, unc, remount);
        }
        finally
        {
            if (entered)
                _mountGate.Exit();
        }
        // The share's cached encryption is dropped, so the next pass measures it again.
        lock (_encryption)
            _encryption.Remove(unc);
        // After a plain unmount of a share that is now switched off in settings, its status shows
        // Off at once. The file is read again because the app may have changed the share just
        // before this call.
        if (refused == null && !remount)
        {
            NasSettings nas = (SettingsStore.TryLoad(_o.SettingsFile, 20) ?? _settings).Nas;
            ShareSetting? share = nas.Shares.FirstOrDefault(x =>
                string.Equals(SharePaths.Unc(nas.HostOf(x), x.Name), unc, StringComparison.OrdinalIgnoreCase));
            if (share != null && !share.Enabled)
            {
                string letter = SharePaths.Drive(share.Drive) ?? "";
                _shareStatus = _shareStatus.Select(x => string.Equals(x.Unc, unc, StringComparison.OrdinalIgnoreCase)
                    ? new ShareStatus(x.Name, x.Unc, letter, ShareState.Off, "", 0, 0, null)
                    : x).ToList();
                _statusDueUtc = DateTime.MinValue;
            }
        }
        // A remount forces the next pass to connect even with auto-connect off; a plain unmount
        // clears that force.
        _mountForce = remount;
        _mountDueUtc = DateTime.MinValue;
        _wake.Set();
        if (refused != null)
            return new AgentReply(false, char.ToUpperInvariant(refused[0]) + refused.Substring(1) + ", so it stayed mounted.", 0, null, null);
        return new AgentReply(true, remount ? "Remounting" : "Unmounted", 0, null, null);
    }

    private AgentReply StartStorageScan(string? arg)
    {
        // The argument is a mode and a share or drive key joined by a bar. A mode of "full" asks
        // for a full scan.
        string[]? parts = arg?.Split('|', 2);
        if (parts == null || parts.Length != 2 || parts[1].Trim().Length == 0)
            return new AgentReply(false, "Which share?", 0, null, null);
        string unc = parts[1].Trim();
        string name = _storage.NameOf(unc);
        if (_settings.Storage.IsOff(unc))
            return new AgentReply(false, "Scanning is off for " + name + ".", 0, null, null);
        // A drive key needs a connected drive with a path, and a share needs a Connected status.
        // Either way the scan is refused early with the same wording.
        bool unreadable = StorageJob.IsDrive(unc)
            ? !DrivePlace(unc).HasValue
            : !_shareStatus.Any(x => x.State == ShareState.Connected && string.Equals(x.Unc, unc, StringComparison.OrdinalIgnoreCase));
        if (unreadable)
            return new AgentReply(false, "Couldn't read " + name + ". Check that it's mounted and try again.", 0, null, null);
        string? refused = _storage.Start(unc, parts[0] == "full", null);
        if (refused != null)
            return new AgentReply(false, refused, 0, null, null);
        _statusDueUtc = DateTime.MinValue;
        _wake.Set();
        return new AgentReply(true, "Scanning", 0, null, null);
    }

    private AgentReply StartStorageScanAll(string? arg)
    {
        // The app sends the keys one per line. Keys with scanning off are dropped, and a request
        // left with none is refused.
        List<string> keys = (arg ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(k => !_settings.Storage.IsOff(k))
            .ToList();
        if (keys.Count == 0)
            return new AgentReply(false, "Scanning is off for every one of them.", 0, null, null);
        string? refused = _storage.StartAll(keys);
        if (refused != null)
            return new AgentReply(false, refused, 0, null, null);
        _statusDueUtc = DateTime.MinValue;
        _wake.Set();
        return new AgentReply(true, "Scanning", 0, null, null);
    }

    /// <summary>
    /// The storage job calls this before it scans a key. It returns an empty string when scanning
    /// is off for the key, null when the key can be read, and the reason when it can't.
    /// </summary>
    private string? StoragePassOver(string key)
    {
        if (_settings.Storage.IsOff(key))
            return "";
        bool unreadable = StorageJob.IsDrive(key)
            ? !DrivePlace(key).HasValue
            : !_shareStatus.Any(x => x.State == ShareState.Connected && string.Equals(x.Unc, key, StringComparison.OrdinalIgnoreCase));
        if (!unreadable)
            return null;
        return "Couldn't read " + _storage.NameOf(key) + ". Check that it's mounted and try again.";
    }

    public void Resumed()
    {
        Log.Write("agent", "woke from sleep");
        // After sleep the mount pass is due SettleAfterWake from now, even if it had been due
        // sooner, to give the network time to come back.
        _mountDueUtc = DateTime.UtcNow + _o.SettleAfterWake;
        _wake.Set();
    }

    private void OnNetworkChanged(object? sender, EventArgs e)
    {
        // A network change only moves the mount pass earlier, never later.
        DateTime due = DateTime.UtcNow + _o.SettleAfterWake;
        if (due < _mountDueUtc)
            _mountDueUtc = due;
        _wake.Set();
    }

    private void OnNetworkAvailability(object? sender, NetworkAvailabilityEventArgs e)
    {
        Log.Write("agent", e.IsAvailable ? "the network is back" : "the network went away");
        OnNetworkChanged(sender, e);
    }

    /// <summary>
    /// Runs passes until Stop cancels. An error in one pass is logged and the loop goes on to the
    /// next.
    /// </summary>
    private void Loop()
    {
        CancellationToken ct = _stopping.Token;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                Pass(ct);
            }
            catch (Exception e)
            {
                Log.Write("agent", "the agent's loop hit an error: " + e);
            }
            DateTime now = DateTime.UtcNow;
            // The wait lasts until the earliest of: the tick, the status due time, the mount due
            // time and the next file-change start.
            DateTime[] due =
            {
                now + _o.Tick,
                _statusDueUtc,
                _mountDueUtc > now ? _mountDueUtc : now + _o.Tick,
                _instant.NextDueUtc ?? now + _o.Tick,
            };
            TimeSpan wait = due.Min() - now;
            try
            {
                // The wait is at least 50 ms, so a due time of DateTime.MinValue doesn't spin the
                // loop.
                _wake.WaitOne(wait < TimeSpan.FromMilliseconds(50) ? TimeSpan.FromMilliseconds(50) : wait);
            }
            catch (ObjectDisposedException)
            {
                // The event is disposed only after the thread has ended, but a dispose racing the
                // wait ends the loop here.
                break;
            }
        }
    }

    /// <summary>
    /// When the clock goes back by more than 7 seconds, every due time moves back by the same
    /// amount, so each wait keeps its remaining length.
    /// </summary>
    private void SeeClock(DateTime now)
    {
        TimeSpan back = _passUtc - now;
        // Less stops at MinValue, so a due time of "now" stays "now". Example: the clock goes back
        // one hour while mount was due in three minutes; mount is still due three minutes later.
        DateTime Less(DateTime t) => t - DateTime.MinValue < back ? DateTime.MinValue : t - back;
        // Ticks stop at zero, so a deadline that had already passed stays passed.
        long LessTicks(long t) => t > back.Ticks ? t - back.Ticks : 0L;

        _passUtc = now;
        if (back <= TimeSpan.FromSeconds(7))
            return;
        Log.Write("agent", $"the clock was set back {(long)back.TotalSeconds} seconds: what waits for a time waits as long as it was going to");
        _mountDueUtc = Less(_mountDueUtc);
        _drivesDueUtc = Less(_drivesDueUtc);
        _lastMountChangeUtc = Less(_lastMountChangeUtc);
        _conflictsDueUtc = Less(_conflictsDueUtc);
        _statusDueUtc = Less(_statusDueUtc);
        _alertsDueUtc = Less(_alertsDueUtc);
        _licenseDueUtc = Less(_licenseDueUtc);
        _trialKeptUtc = Less(_trialKeptUtc);
        _licenseCheckedUtc = Less(_licenseCheckedUtc);
        _protectDueUtc = Less(_protectDueUtc);
        _usageDueUtc = Less(_usageDueUtc);
        Interlocked.Exchange(ref _updateWaitsUntilUtc, LessTicks(Interlocked.Read(ref _updateWaitsUntilUtc)));
        Interlocked.Exchange(ref _powerOverrideUntilUtc, LessTicks(Interlocked.Read(ref _powerOverrideUntilUtc)));
        _instant.ClockSetBack(back);
    }

    /// <summary>
    /// Does nothing until the settings have been read once. The looks run first through Beside, so
    /// starts in this pass see fresh share and drive states when those come back in time.
    /// </summary>
    private void Pass(CancellationToken ct)
    {
        DateTime began = DateTime.UtcNow;
        SeeClock(began);
        ReadSettingsIfChanged();
        if (!_settingsRead)
            return;
        AppSettings s = _settings;
        DateTime now = DateTime.UtcNow;
        if (_o.WatchFolders)
            Beside(ref _watching, "Watching the pairs' folders", () => _instant.Update(s), ct);
        if (now >= _mountDueUtc && !ct.IsCancellationRequested)
            Beside(ref _mounting, "Checking the shares", () => MountPass(s, began), ct);
        uint letters = DriveMount.Letters();
        // A drive pass runs when its interval is up or the drive letters changed, but only when
        // the last drive pass has finished. The letters are recorded before it starts.
        if ((now >= _drivesDueUtc || letters != _driveLetters) && !ct.IsCancellationRequested && _lookingAtDrives.IsCompleted)
        {
            _driveLetters = letters;
            // The health request is taken and cleared here, so a request made while this pass runs
            // counts for the next one.
            bool health = _drivesHealthNow;
            _drivesHealthNow = false;
            Beside(ref _lookingAtDrives, "Looking at the drives", () => DrivesPass(s, health), ct);
        }
        if (now >= _conflictsDueUtc)
            Beside(ref _counting, "Looking for conflict copies", () => CountConflicts(s), ct);
        if (_o.MeasureUsage && now >= _usageDueUtc)
        {
            // Each of these due times is set before its work, so a slow or failing step waits its
            // interval instead of running on every pass.
            _usageDueUtc = now + TimeSpan.FromMinutes(1);
            MeasureUsage();
        }
        if (_o.UpdateProtection && now >= _protectDueUtc)
        {
            _protectDueUtc = now + _o.ProtectionEvery;
            UpdateProtectionList(s);
        }
        Licenses? license = _o.License;
        if (license != null && now >= _licenseDueUtc)
        {
            _licenseDueUtc = now + TimeSpan.FromMinutes(1);
            LicensePass(license);
        }
        if (_alerts != null && now >= _alertsDueUtc)
        {
            _alertsDueUtc = now + TimeSpan.FromMinutes(1);
            Alert(c =>
            {
                c.Flush();
                // The weekly summary covers run records from the last seven days, or none if none
                // can be read, plus the open alerts and any space lines.
                c.WeeklyIfDue(() => AlertCenter.WeeklySummary(
                    RunStats.Default.Since(DateTime.UtcNow.AddDays(-7)) ?? new List<RunRecord>(),
                    c.Open(), DateTime.UtcNow, _o.Space?.WeeklyLines(null)));
            });
        }
        // Starts are decided after the looks, and the storage tick follows them, using the share
        // states the mount pass left.
        StartDuePairs(s, ct);
        if (!ct.IsCancellationRequested)
        {
            string? rescan = _storage.Tick(s, _shareStatus, _o.OnBattery, _o.OnMetered, DateTime.UtcNow, MountedDrives());
            if (rescan != null)
            {
                Log.Write("storage", "scheduled rescan of " + rescan);
                _statusDueUtc = DateTime.MinValue;
            }
        }
        // Status is written when it is due. Many steps make it due at once by setting
        // DateTime.MinValue.
        if (DateTime.UtcNow >= _statusDueUtc)
            PublishStatus();
    }

    /// <summary>
    /// Runs one look on a long-running task and waits up to LookLimit for it. If it finishes in
    /// time, its exception is rethrown here, and Loop logs it.
    /// </summary>
    private void Beside(ref Task work, string what, Action act, CancellationToken ct)
    {
        if (!work.IsCompleted)
            return;
        // The task is stored in work before the wait, so the next pass skips this look while the
        // task runs on.
        Task task = work = Task.Factory.StartNew(act, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        try
        {
            if (task.Wait((int)_o.LookLimit.TotalMilliseconds, ct))
                return;
        }
        catch (AggregateException e) when (e.InnerException != null)
        {
            // The inner exception is rethrown with its own stack, rather than the
            // AggregateException that Wait wraps it in.
            ExceptionDispatchInfo.Throw(e.InnerException);
        }
        catch (OperationCanceledException)
        {
            // The wait ends when Stop cancels, and the task is left to finish.
            return;
        }
        Log.Write("agent", what + " takes long, so it goes on by itself; syncs start meanwhile");
        // A look that outlives its limit logs when it ends, makes the status due and wakes the
        // loop so its result is used soon.
        task.ContinueWith(t =>
        {
            Exception? error = t.Exception?.InnerException;
            Log.Write("agent", what + " is done" + (error != null ? $", with an error: {error}" : ""));
            _statusDueUtc = DateTime.MinValue;
            Wake();
        }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
    }

    /// <summary>
    /// Callbacks from tasks can outlive Dispose. A disposed event is ignored here rather than
    /// thrown into their threads.
    /// </summary>
    private void Wake()
    {
        try
        {
            _wake.Set();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private void ReadSettingsIfChanged()
    {
        DateTime stamp;
        try
        {
            // A file that doesn't exist counts as stamp DateTime.MinValue. If the stamp can't be
            // read, nothing changes this pass.
            stamp = File.Exists(_o.SettingsFile) ? File.GetLastWriteTimeUtc(_o.SettingsFile) : DateTime.MinValue;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            return;
        }
        if (!_reload && stamp == _settingsStamp)
            return;
        // A read that fails keeps the old settings, with _reload and the old stamp left as they
        // were, so the next pass tries again.
        AppSettings? read = SettingsStore.TryLoad(_o.SettingsFile, 4);
        if (read == null)
            return;
        AppSettings before = _settings;
        bool first = !_settingsRead;
        _settings = read;
        _settingsRead = true;
        _settingsStamp = stamp;
        _reload = false;
        // Desktop pictures are set once, after the first successful read.
        if (_o.DesktopFolder is { } desk && !_repainted)
        {
            _repainted = true;
            Repaint(desk);
        }
        // Start-at-sign-in is applied on the first read, and after that only when the setting
        // changes.
        if (_o.ManageStartAtSignIn && (!_startChecked || before.StartAtSignIn != _settings.StartAtSignIn))
        {
            _startChecked = true;
            StartChange? change = StartAtSignIn.Apply(_settings.StartAtSignIn, Environment.ProcessPath, null);
            if (change is not null)
                Log.Write("agent", change.Words);
        }
        // Comparing the serialized settings ignores a file that was touched but not changed.
        // Example: saving the same settings does nothing.
        if (SettingsStore.ToJson(before) != SettingsStore.ToJson(_settings))
        {
            // The first read stops nothing, since nothing has started yet.
            if (!first)
                StopWhatsOff(before);
            // The mount pass is brought forward only when the NAS part changed. Conflicts and
            // status are redone for any change.
            if (!SameNas(before.Nas, _settings.Nas))
                _mountDueUtc = DateTime.MinValue;
            _conflictsDueUtc = DateTime.MinValue;
            _statusDueUtc = DateTime.MinValue;
        }
    }

    private static bool SameNas(NasSettings a, NasSettings b) =>
        JsonSerializer.Serialize(a) == JsonSerializer.Serialize(b);

    /// <summary>
    /// Connects or looks at every configured share, adds space and encryption, then logs changes,
    /// raises alerts and notices, and sets the next pass's time.
    /// </summary>
    private void MountPass(AppSettings s, DateTime began)
    {
        NasSettings nas = s.Nas;
        // With no share that has a host, status and sign-in states are emptied and the next check
        // is an interval away.
        if (!nas.Shares.Any(x => nas.HostOf(x).Length > 0))
        {
            _shareStatus = new List<ShareStatus>();
            _signInNeeded = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _mountDueUtc = DateTime.UtcNow + TimeSpan.FromSeconds(nas.MountIntervalSeconds);
            return;
        }
        HashSet<string> inUse = HostsInUse(s);
        // The force is taken and cleared before work, so a mount-now that arrives during the pass
        // counts for the next pass.
        bool force = _mountForce;
        _mountForce = false;
        // The due time is set before work. At the end it is replaced only if nothing moved it
        // meanwhile, or if the new time is sooner.
        DateTime due = DateTime.UtcNow + TimeSpan.FromSeconds(nas.MountIntervalSeconds);
        _mountDueUtc = due;
        _keeper.StopRequested = false;
        _mountChecking = true;
        // Status is written first, so the app shows that shares are being checked.
        PublishStatus();
        // Comparing the keeper's count before and after tells whether this pass made a connection.
        int made = _keeper.ConnectionsMade;
        List<ShareStatus> list;
        lock (_mountGate)
        {
            try
            {
                // When auto-connect is on, or the pass is forced, shares are connected. Otherwise
                // they are only looked at. The keeper is told, by a test against HostsInUse, which
                // hosts running syncs use.
                list = nas.AutoConnect | force
                    ? _keeper.EnsureAll(nas, host => inUse.Any(x => NasSettings.SameHost(x, host)))
                    : _keeper.Look(nas);
            }
            finally
            {
                _mountChecking = false;
            }
            // After a stop request, the shares not yet looked at keep their last status, or show
            // "Not checked yet" (Off when disabled), so the list stays complete.
            if (_keeper.StopRequested)
            {
                _keeper.StopRequested = false;
                HashSet<string> looked = list.Select(x => x.Unc).ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (ShareSetting share in nas.Shares)
                {
                    string unc = SharePaths.Unc(nas.HostOf(share), share.Name);
                    if (looked.Contains(unc))
                        continue;
                    list.Add(_shareStatus.FirstOrDefault(x => string.Equals(x.Unc, unc, StringComparison.OrdinalIgnoreCase))
                        ?? new ShareStatus(share.Name, unc, SharePaths.Drive(share.Drive) ?? "",
                            share.Enabled ? ShareState.Unknown : ShareState.Off,
                            share.Enabled ? "Not checked yet" : "", 0, 0, null));
                }
                Log.Write("mount", $"the pass was cancelled after {looked.Count} of {nas.Shares.Count} shares");
            }
            list = WithSpace(list);
            // A new connection clears the encryption cache, since each connection's encryption can
            // differ.
            list = WithEncryption(list, _keeper.ConnectionsMade != made);
        }
        if (_keeper.StateFolder is { } stateFolder)
            Encryption.Judge(stateFolder, nas, list, () => OpenHosts(list), began, Encryption.BootUtc);
        List<ShareStatus> before = _shareStatus;
        _shareStatus = list;
        _lastMountCheckUtc = DateTime.UtcNow;
        // A new connection sets the mount-change time, and scheduled starts wait AfterMountChange
        // after it.
        if (_keeper.ConnectionsMade != made)
            _lastMountChangeUtc = DateTime.UtcNow;
        foreach (ShareStatus st in list)
        {
            ShareStatus? was = before.FirstOrDefault(x => string.Equals(x.Unc, st.Unc, StringComparison.OrdinalIgnoreCase));
            // Only shares whose state or detail changed are logged, so a steady share writes
            // nothing each pass.
            if (was != null && was.State == st.State && was.Detail == st.Detail)
                continue;
            // A Failed share's log line gets a hint from Encryption.MountHint for its host.
            string hint = st.State == ShareState.Failed && SharePaths.Split(st.Unc) is { } split
                ? Encryption.MountHint(nas, split.Item1)
                : "";
            Log.Write("mount", $"{st.Unc}{(st.Drive.Length > 0 ? " (" + st.Drive + ")" : "")}: {st.State}{(st.Detail.Length > 0 ? ", " + st.Detail : "")}{hint}");
        }
        var signIn = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (NasEntry entry in nas.All())
        {
            string? by = _keeper.SignInNeeded(entry.Host);
            if (by == null)
                continue;
            signIn[entry.Host] = by;
            // A host is noticed only when it is newly added. The dictionary is rebuilt each pass,
            // so a host that recovers and fails again is noticed again.
            if (!_signInNeeded.ContainsKey(entry.Host))
                _events?.Notice("Sign in to " + entry.Host + " again", "The NAS didn't accept the sign-in, so NAS Sync stopped trying. Open NAS Sync to sign in again.");
        }
        _signInNeeded = signIn;
        MountAlerts(nas, list);
        NoteSpace(list);
        EncryptionAlerts(nas, list);
        RecheckEncryptionWaits(s, list);
        // Conflicts count as well, since retrying them sooner won't change them.
        bool allWell = list.All(x => x.State is ShareState.Connected or ShareState.Off || ShareKeeper.IsConflict(x));
        TimeSpan every = TimeSpan.FromSeconds(nas.MountIntervalSeconds);
        // While a share is unwell and auto-connect is on, the retry comes in at most 60 seconds.
        // Example: with a 300 s interval it retries in 60 s; with 30 s it stays at 30 s.
        DateTime next = DateTime.UtcNow + (allWell || !nas.AutoConnect ? every : TimeSpan.FromSeconds(Math.Min(60, nas.MountIntervalSeconds)));
        // A command that set MinValue during the pass keeps that value, because MinValue is
        // neither due nor later than next, and the next pass runs at once.
        if (_mountDueUtc == due || next < _mountDueUtc)
            _mountDueUtc = next;
        _statusDueUtc = DateTime.MinValue;
    }

    /// <summary>
    /// The hosts behind the local and NAS paths of running pairs, and of notes when notes are
    /// running.
    /// </summary>
    private HashSet<string> HostsInUse(AppSettings s)
    {
        var hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(string path)
        {
            // Blank paths are skipped, and so are paths NasOf finds no NAS host for.
            if (path.Trim().Length == 0)
                return;
            string? host = NasOf(path);
            if (host != null)
                hosts.Add(host);
        }
        foreach (string id in _job.Running)
        {
            Pair? p = s.FindPair(id);
            if (p == null)
                continue;
            Add(p.Local);
            Add(p.Nas);
        }
        if (_notes.IsRunning("notes"))
            Add(s.Notes.Nas);
        return hosts;
    }

    /// <summary>
    /// Records each connected NAS volume's size in the space history and raises forecast alerts
    /// when Note returns true.
    /// </summary>
    private void NoteSpace(List<ShareStatus> list)
    {
        SpaceHistory? space = _o.Space;
        if (space == null)
            return;
        var vols = new List<SpaceVolume>();
        var about = new Dictionary<string, (string, string)>(StringComparer.Ordinal);
        foreach (ShareStatus st in list.Where(x => x.State == ShareState.Connected && x.Total > 0))
        {
            // A UNC such as \\host\share\sub yields the host and the share. Shares that give the
            // same space id are counted once.
            string[] parts = st.Unc.TrimStart('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
                continue;
            string id = SpaceHistory.ShareId(parts[0], parts[1]);
            if (about.ContainsKey(id))
                continue;
            // Sizes are stored in KiB, so bytes are divided by 1024.
            vols.Add(new SpaceVolume(id, "the NAS volume with " + parts[1] + " on " + parts[0], st.Total / 1024, st.Free / 1024));
            about[id] = ("NAS " + parts[0], "the NAS volume with " + parts[1]);
        }
        if (space.Note("nas", vols, null))
            Alert(c => space.ForecastAlerts(c, vols, about, (t, m) => _events?.Notice(t, m), null));
    }

    /// <summary>
    /// Keeps alerts for shares that fail to connect, hosts that stay unreachable, and NAS volumes
    /// low on space.
    /// </summary>
    private void MountAlerts(NasSettings nas, List<ShareStatus> list)
    {
        static string HostOf(string unc)
        {
            string[] parts = unc.TrimStart('\\').Split('\\', 2);
            return parts.Length == 0 ? "" : parts[0];
        }

        if (_alerts == null)
            return;
        AlertSettings settings = _settings.Alerts;
        DateTime now = DateTime.UtcNow;
        foreach (ShareStatus st in list)
        {
            string unc = st.Unc;
            if (st.State == ShareState.Connected)
            {
                _mountFails.Remove(unc);
                Alert(c => c.Clear("mount_failed", unc, "NAS share connected again", unc + " is connected again."));
            }
            else if (nas.AutoConnect && st.State is ShareState.Failed or ShareState.Unreachable)
            {
                // The count rises on every failing pass, and the alert fires only when it reaches
                // exactly 2, so the alert isn't raised again on every later failure.
                if ((_mountFails[unc] = _mountFails.GetValueOrDefault(unc) + 1) == 2)
                {
                    string detail = st.Detail.Length > 0 ? " (" + st.Detail + ")" : "";
                    Alert(c => c.Problem("mount_failed", unc, "NAS share won't connect", unc + " has failed to connect twice" + detail + ". NAS Sync keeps trying. Open NAS Sync › NAS Mount to connect it again or view the log.", 1));
                }
            }
        }
        foreach (string host in list.Select(x => HostOf(x.Unc)).Where(h => h.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
        {
            List<ShareStatus> onHost = list.Where(x => string.Equals(HostOf(x.Unc), host, StringComparison.OrdinalIgnoreCase)).ToList();
            // A host counts as unreachable only when some share on it is unreachable and none is
            // connected. Its start time is kept until a share connects.
            if (onHost.Any(x => x.State == ShareState.Unreachable) && !onHost.Any(x => x.State == ShareState.Connected))
            {
                if (!_unreachableSince.TryGetValue(host, out DateTime since))
                    _unreachableSince[host] = since = now;
                // Whole hours are compared with the setting. Example: 5.9 hours counts as 5, so
                // with a setting of 6 there is no alert yet.
                int hours = (int)(now - since).TotalHours;
                if (hours < settings.UnreachHours)
                    continue;
                string when = since.ToLocalTime().ToString("ddd MMM d, h:mm tt", CultureInfo.CurrentCulture);
                Alert(c => c.Problem("unreachable", host, "NAS " + host + " unreachable", $"This PC hasn't been able to reach the NAS at {host} since {when} ({hours} hours). Shares on it aren't connected and syncs with it are paused. Check that the NAS is on and this PC is on the same network (or VPN).", 1));
                continue;
            }
            if (onHost.Any(x => x.State == ShareState.Connected))
            {
                _unreachableSince.Remove(host);
                Alert(c => c.Clear("unreachable", host, "NAS " + host + " reachable again", "This PC can reach the NAS at " + host + " again."));
            }
        }
        var volumes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (ShareStatus st in list.Where(x => x.State == ShareState.Connected && x.Total > 0))
        {
            string host = HostOf(st.Unc);
            // Shares on one host that report the same total size are taken as one volume, so it
            // gets one alert.
            string volume = $"{host}-{st.Total}";
            if (!volumes.Add(volume))
                continue;
            // Example: 5 GB free of 100 GB gives 5, since the integer division truncates.
            int free = (int)(st.Free * 100 / st.Total);
            string words = $"The NAS volume with {st.Unc} has {free}% free ({Words.Size(st.Free)} of {Words.Size(st.Total)}).";
            // Above the line and below the line plus 2 there is no change. Example: with 10%, 11%
            // neither raises nor clears, which keeps the alert from flapping.
            if (free < settings.SpacePercent)
                Alert(c => c.Problem("low_space", volume, "NAS " + host + " low on space", words + " Syncs fail once it's full.", 1));
            else if (free >= settings.SpacePercent + 2)
                Alert(c => c.Clear("low_space", volume, "NAS " + host + " has space again", words));
        }
    }

    /// <summary>
    /// Gives each desktop share shortcut its picture: the share's own picture when one exists,
    /// otherwise the default share icon. Errors are logged per share.
    /// </summary>
    private void Repaint(string desk)
    {
        int painted = 0;
        foreach (ShareSetting share in _settings.Nas.Shares.Where(x => x.Desktop))
        {
            try
            {
                string host = _settings.Nas.HostOf(share);
                string icon = SharePictures.Icon(share.Name, host, _settings.Nas) ?? DesktopShortcuts.ShareIcon;
                if (DesktopShortcuts.Repaint(desk, SharePaths.Unc(host, share.Name), icon))
                    painted++;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is COMException)
            {
                Log.Write("agent", "couldn't give " + share.Name + "'s desktop shortcut its picture: " + e.Message);
            }
        }
        if (painted > 0)
            Log.Write("agent", $"{painted} desktop shortcut{(painted == 1 ? "" : "s")} given {(painted == 1 ? "its" : "their")} picture by name");
    }

    /// <summary>
    /// Updates a chosen drive's desktop shortcut only when its state changed since the last pass.
    /// The state is off, away, or the drive's path and name.
    /// </summary>
    private void KeepShortcut(ChosenDrive c, AttachedDrive? a)
    {
        string? desk = _o.DesktopFolder;
        if (desk == null)
            return;
        string state = !c.Desktop
            ? "off"
            : a is { Readable: true, Path: { Length: > 0 } } ? a.Path + "|" + c.Name : "away";
        if (_driveShortcuts.TryGetValue(c.Id, out string? was) && was == state)
            return;
        try
        {
            string? done = DesktopShortcuts.KeepDrive(desk, c, a, File.Exists(DesktopShortcuts.DriveIcon) ? DesktopShortcuts.DriveIcon : null);
            if (done != null)
                Log.Write("drives", c.Name + "'s desktop shortcut " + done);
            // The state is saved only after success, so a failed update is tried again on the next
            // pass.
            _driveShortcuts[c.Id] = state;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is COMException)
        {
            Log.Write("drives", "couldn't keep " + c.Name + "'s desktop shortcut: " + e.Message);
        }
    }

    /// <summary>
    /// Reads every chosen drive's state, health and space, raises and clears alerts, logs connects
    /// and disconnects, queues pairs on drives that just became ready, and saves what changed.
    /// </summary>
    private void DrivesPass(AppSettings s, bool health = false)
    {
        DriveMountSettings d = s.DriveMount;
        DateTime now = DateTime.UtcNow;
        // The due time is set first, so an error still waits an interval before the next drive
        // pass.
        _drivesDueUtc = now + TimeSpan.FromSeconds(d.IntervalSeconds);
        _lastDrivesCheckUtc = now;
        if (d.Drives.Count == 0)
        {
            _driveStatus = new List<DriveStatus>();
            return;
        }
        string file = _o.DrivesStateFile ?? Path.Combine(Path.GetDirectoryName(_o.SettingsFile) ?? AppPaths.DataFolder, "drives.json");
        DrivesState state = _drivesState ??= DrivesState.Load(file);
        // The state's JSON before the pass, compared at the end so that the file is written only
        // when something changed.
        string json = state.Json();
        List<AttachedDrive> attached = DriveMount.Attached();
        long seconds = new DateTimeOffset(now).ToUnixTimeSeconds();
        var statuses = new List<DriveStatus>();
        var here = new List<string>();
        var ready = new List<string>();
        var kick = new List<Pair>();
        var vols = new List<SpaceVolume>();
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (ChosenDrive c in d.Drives)
        {
            AttachedDrive? a = DriveMount.Find(c, attached);
            string driveState = DriveMount.State(c, a);
            KeepShortcut(c, a);
            // A readable drive shows its own name; otherwise the chosen name, then any attached
            // name, then the id.
            string name = a is { Readable: true } ? a.Name : c.Name.Length > 0 ? c.Name : a?.Name ?? c.Id;
            if (a != null)
            {
                state.Seen[c.Id] = seconds;
                here.Add(c.Id);
            }
            // Health is read when monitoring is on, once an hour per drive (3600 s), or for every
            // attached drive when the app asked.
            if (d.On && a != null && (health || !state.HealthAt.TryGetValue(c.Id, out long at) || seconds - at >= 3600))
            {
                string reading = DriveMount.Health(a);
                string before = state.Health.GetValueOrDefault(c.Id, "");
                state.Health[c.Id] = reading;
                state.HealthAt[c.Id] = seconds;
                if (reading == "Failing")
                {
                    // The notice and the log line appear only on the change to Failing. The alert
                    // is asked for on each reading.
                    if (before != "Failing")
                    {
                        Log.Write("drives", name + " reports a hardware problem (S.M.A.R.T. status: Failing)");
                        _events?.Notice("Drive failing", name + " reports a hardware problem. Copy what's on it to another drive soon.");
                    }
                    Alert(x => x.Problem("volume_failed", "health-" + c.Id, "Drive " + name + " is failing", name + " (" + a.Kind + ") reports a hardware problem: its S.M.A.R.T. status is Failing. Copy what's on it to another drive soon, and replace it.", 1));
                }
                else if (reading == "Verified")
                {
                    Alert(x => x.Clear("volume_failed", "health-" + c.Id, "Drive " + name + " checks out again", name + " reports no hardware problem (S.M.A.R.T. status: Verified)."));
                }
            }
            statuses.Add(new DriveStatus
            {
                Id = c.Id,
                Name = name,
                Kind = a?.Kind ?? c.Kind,
                State = driveState,
                Path = a?.Path ?? "",
                FileSystem = a?.FileSystem ?? "",
                Total = a?.Total ?? 0,
                Free = a?.Free ?? 0,
                Health = a == null ? "" : state.Health.GetValueOrDefault(c.Id, ""),
                Model = a?.Model ?? "",
                SeenUtc = state.Seen.TryGetValue(c.Id, out long seen) ? DateTimeOffset.FromUnixTimeSeconds(seen).UtcDateTime : null,
            });
            if (driveState == "connected" && a != null)
            {
                ready.Add(c.Id);
                if (d.On)
                {
                    // A drive newly ready (not in the last saved Ready list) queues its enabled
                    // pairs that sit in "unavailable" state. Each pair is queued once.
                    if (!state.Ready.Contains(c.Id, StringComparer.OrdinalIgnoreCase) && s.FileSync.Enabled)
                        kick.AddRange(DriveMount.PairsOn(s, a).Where(p => p.Enabled && _job.Runner.Files.State(p.Id) == "unavailable" && !kick.Contains(p)));
                    if (a.Total > 0)
                    {
                        // Space is recorded in KiB under the drive's storage key, the same key
                        // DrivePlace and the scans use.
                        vols.Add(new SpaceVolume(StorageJob.DriveKey(c.Id), "the drive " + name, a.Total / 1024, a.Free / 1024));
                        names[c.Id] = name;
                        int free = DriveMount.FreePercent(a);
                        int low = s.Alerts.SpacePercent;
                        string words = $"{name} has {free}% free ({Words.Size(a.Free)} of {Words.Size(a.Total)})";
                        // The same 2-point gap as the NAS volumes keeps this alert from flapping.
                        if (free < low)
                            Alert(x => x.Problem("low_space", "drive-" + c.Id, "Drive " + name + " low on space", words + ". Syncs and copies to it fail once it's full.", 1));
                        else if (free >= low + 2)
                            Alert(x => x.Clear("low_space", "drive-" + c.Id, "Drive " + name + " has space again", words + "."));
                    }
                }
            }
        }
        SpaceHistory? space = _o.Space;
        if (space != null && space.Note("drive", vols, null))
        {
            Dictionary<string, List<SpaceSample>> samples = space.Samples();
            foreach (var (id, named) in names)
            {
                // Each drive's forecast comes from its own samples, with none when the history has
                // no samples for it.
                SpaceForecast? forecast = samples.TryGetValue(StorageJob.DriveKey(id), out List<SpaceSample>? got)
                    ? SpaceHistory.Forecast(got, null)
                    : null;
                Alert(x => SpaceHistory.ForecastAlert(x, "drive-" + id + "-soon", "Drive " + named, named, forecast, (t, m) => _events?.Notice(t, m), null));
            }
        }
        HashSet<string> chosen = d.Drives.Select(x => x.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Low-space and failing alerts for drives that are no longer chosen are dropped.
        Alert(x => x.Drop(o =>
        {
            if (o.Event == "low_space" && DriveOfAlert(o.Key, "drive-") is { } lowDrive && !chosen.Contains(lowDrive))
                return true;
            if (o.Event == "volume_failed" && DriveOfAlert(o.Key, "health-") is { } failedDrive)
                return !chosen.Contains(failedDrive);
            return false;
        }));
        if (d.On)
        {
            // Drives whose presence differs from the last saved list are logged as connected or
            // disconnected.
            foreach (ChosenDrive c in d.Drives.Where(x => here.Contains(x.Id) != state.Attached.Contains(x.Id, StringComparer.OrdinalIgnoreCase)))
            {
                DriveStatus st = statuses.First(y => y.Id == c.Id);
                Log.Write("drives", !here.Contains(c.Id)
                    ? st.Name + " disconnected"
                    : $"{st.Name} connected ({st.Kind}{(st.Path.Length > 0 ? ", at " + st.Path.TrimEnd('\\') : st.State == "unreadable" ? ", locked or unreadable" : ", no drive letter")})");
            }
            if (kick.Count > 0)
            {
                Log.Write("drives", (kick.Count == 1 ? "a File Sync pair" : $"{kick.Count} File Sync pairs") + " waiting for the drive sync" + (kick.Count == 1 ? "s" : "") + " now");
                foreach (Pair p in kick)
                    _syncNow[p.Id] = 0;
                _wake.Set();
            }
            // These lists are saved only while monitoring is on. After it is switched back on, the
            // drives present then count as just connected, and their pairs are queued.
            state.Attached = here;
            state.Ready = ready;
        }
        // History for drives removed from the settings is forgotten.
        foreach (string gone in state.Seen.Keys.Where(k => !d.Drives.Any(x => x.Id == k)).ToList())
        {
            state.Seen.Remove(gone);
            state.Health.Remove(gone);
            state.HealthAt.Remove(gone);
        }
        if (state.Json() != json)
            state.Save(file);
        _driveStatus = statuses;
    }

    /// <summary>
    /// Gets the drive id back from an alert key. Example: "drive-ABC-soon" with prefix "drive-"
    /// gives "ABC"; a key without the prefix gives null.
    /// </summary>
    internal static string? DriveOfAlert(string key, string prefix)
    {
        if (!key.StartsWith(prefix, StringComparison.Ordinal))
            return null;
        string rest = key.Substring(prefix.Length);
        return rest.EndsWith("-soon", StringComparison.Ordinal) ? rest.Substring(0, rest.Length - 5) : rest;
    }

    private void Alert(Action<AlertCenter> act)
    {
        AlertCenter? center = _alerts;
        if (center == null)
            return;
        lock (_alertLock)
        {
            // Each action runs after the one before it, on a pool thread. With
            // TaskContinuationOptions.None, a later action still runs after an earlier one failed.
            _alertWork = _alertWork.ContinueWith(_ =>
            {
                try
                {
                    act(center);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    // Only file errors are caught and logged. Any other error faults this step,
                    // and the next step still runs.
                    Log.Write("alerts", "an alert couldn't be recorded: " + e.Message);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Turns a run's new state into an alert. Notes use NotesAlertKey, pairs use "pair-" plus the
    /// id, and File Protection's pause uses its own "protect-" key, so each can be cleared on its
    /// own.
    /// </summary>
    private void PairAlert(Pair pair, string to, string title, string message)
    {
        if (pair.Id == "notes")
        {
            switch (to)
            {
                case "error":
                    Alert(c => c.Problem("sync_failed", NotesAlertKey, title, message, 1));
                    break;
                case "guarded":
                case "emptied":
                    Alert(c => c.Problem("guard", NotesAlertKey, title, message, 1));
                    break;
                case "unencrypted":
                    Alert(c => c.Problem("unencrypted", NotesAlertKey, title, message, 1));
                    break;
                case "ok":
                    Alert(c => AllClear(c, pair, message));
                    break;
            }
            return;
        }
        string key = "pair-" + pair.Id;
        string protect = "protect-" + pair.Id;
        switch (to)
        {
            case "error":
                Alert(c => c.Problem("sync_failed", key, title, message, 1));
                break;
            case "guarded":
            case "emptied":
                Alert(c => c.Problem("guard", key, title, message, 1));
                break;
            case "protect":
                Alert(c => c.Problem("guard", protect, title, message, 1));
                break;
            case "unencrypted":
                Alert(c => c.Problem("unencrypted", key, title, message, 1));
                break;
            case "ok":
                Alert(c => AllClear(c, pair, message));
                break;
        }
    }

    /// <summary>
    /// "ok" clears every problem its key can hold at once, whichever state the run came back from.
    /// </summary>
    internal static void AllClear(AlertCenter c, Pair pair, string message)
    {
        if (pair.Id == "notes")
        {
            c.Clear("unencrypted", NotesAlertKey, "Notes Sync is encrypted and syncing again", message);
            c.Clear("sync_failed", NotesAlertKey, "Notes Sync working again", message);
            c.Clear("guard", NotesAlertKey, "Notes Sync resumed after the safety pause", message);
            return;
        }
        string key = "pair-" + pair.Id;
        c.Clear("guard", "protect-" + pair.Id, "File sync resumed after File Protection's pause", message);
        c.Clear("unencrypted", key, "File sync is encrypted and syncing again", message);
        c.Clear("sync_failed", key, "File sync working again", message);
        c.Clear("guard", key, "File sync resumed after the safety pause", message);
    }

    internal static void PauseLifted(AlertCenter c, Pair pair, string from)
    {
        // Only a lifted safety pause clears an alert. Other kinds of lift leave alerts alone.
        if (from == "guarded")
            c.Clear("guard", pair.Id == "notes" ? NotesAlertKey : "pair-" + pair.Id, "Safety pause lifted", "What the safety check paused for isn't there any more, so syncing goes on.");
    }

    /// <summary>
    /// Adds total and free bytes to connected shares, measured at most once per SpaceEvery.
    /// </summary>
    private List<ShareStatus> WithSpace(List<ShareStatus> list)
    {
        DateTime now = DateTime.UtcNow;
        var result = new List<ShareStatus>(list.Count);
        foreach (ShareStatus st in list)
        {
            if (st.State != ShareState.Connected)
            {
                result.Add(st);
                continue;
            }
            if (!_space.TryGetValue(st.Unc, out var known) || now - known.Item1 > SpaceEvery)
            {
                // A measurement that gives nothing is cached as zeros for the same time, and the
                // share's status is left as it was.
                known = _keeper.Net.Space(st.Unc) is { } got ? (now, got.Item1, got.Item2) : (now, 0L, 0L);
                _space[st.Unc] = known;
            }
            result.Add(known.Item2 <= 0 ? st : st with { Total = known.Item2, Free = known.Item3 });
        }
        return result;
    }

    /// <summary>
    /// Adds each connected share's encryption, measured at most once per EncryptionEvery. A share
    /// that isn't connected loses its cached value.
    /// </summary>
    private List<ShareStatus> WithEncryption(List<ShareStatus> list, bool connected)
    {
        DateTime now = DateTime.UtcNow;
        var result = new List<ShareStatus>(list.Count);
        lock (_encryption)
        {
            if (connected)
                _encryption.Clear();
            foreach (ShareStatus st in list)
            {
                if (st.State != ShareState.Connected)
                {
                    _encryption.Remove(st.Unc);
                    result.Add(st);
                    continue;
                }
                if (!_encryption.TryGetValue(st.Unc, out var known) || now - known.Item1 > EncryptionEvery)
                {
                    known = (now, _keeper.Net.Encryption(st.Unc));
                    _encryption[st.Unc] = known;
                }
                result.Add(st with { Encryption = known.Item2 });
            }
        }
        return result;
    }

    /// <summary>
    /// Drops the cached encryption of every share on this host, so the next pass measures it again.
    /// </summary>
    private void ForgetEncryption(string host)
    {
        lock (_encryption)
        {
            foreach (string unc in _encryption.Keys.Where(u => SharePaths.Split(u) is { } split && NasSettings.SameHost(split.Item1, host)).ToList())
                _encryption.Remove(unc);
        }
    }

    /// <summary>
    /// Hosts of connected shares plus hosts of any network connection the keeper's Net lists, even
    /// ones not in the settings.
    /// </summary>
    private HashSet<string> OpenHosts(List<ShareStatus> list)
    {
        var hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (ShareStatus st in list.Where(x => x.State == ShareState.Connected))
        {
            if (SharePaths.Split(st.Unc) is { } split)
                hosts.Add(split.Item1.Trim());
        }
        foreach (var connection in _keeper.Net.Connections())
        {
            if (SharePaths.Split(connection.Item2) is { } split)
                hosts.Add(split.Item1.Trim());
        }
        return hosts;
    }

    /// <summary>
    /// The NAS host behind a local or UNC path, or null when the path has no share root.
    /// </summary>
    private string? NasOf(string path) =>
        Encryption.ShareRoot(path, _keeper.Net) is { } root && SharePaths.Split(root) is { } split ? split.Item1 : null;

    /// <summary>
    /// Returns the host when the path's share requires encryption but its connection measures as
    /// unencrypted; otherwise null. The settings are read fresh, so a run sees a just-changed
    /// requirement.
    /// </summary>
    private string? UnencryptedHost(string path)
    {
        NasSettings nas = (_now.Read() ?? _settings).Nas;
        if (nas.RequireEncryption.Count == 0)
            return null;
        string? root = Encryption.ShareRoot(path, _keeper.Net);
        if (root == null || SharePaths.Split(root) is not { } split || !nas.RequiresEncryption(split.Item1))
            return null;
        // The measurement is taken straight away, not from the cache.
        return _keeper.Net.Encryption(root) == "" ? split.Item1 : null;
    }

    private void EncryptionAlerts(NasSettings nas, List<ShareStatus> list)
    {
        // Hosts that no longer require encryption are forgotten, so if they require it again they
        // are noted again.
        _plainNoted.RemoveWhere(h => !nas.RequiresEncryption(h));
        foreach (string host in nas.RequireEncryption)
        {
            // Only connected shares with a measured encryption count. A host with none of those
            // keeps its alert and its noted state.
            List<ShareStatus> onHost = list.Where(x => x != null && x.State == ShareState.Connected && x.Encryption != null
                && SharePaths.Split(x.Unc) is { } split && NasSettings.SameHost(split.Item1, host)).ToList();
            if (onHost.Any(x => x.Encryption == ""))
            {
                // The log line and the notice come once per unencrypted spell; the alert is asked
                // for on every pass.
                if (_plainNoted.Add(host))
                {
                    Log.Write("mount", "The connection to " + host + " isn't encrypted, and Require Encryption is on for it: File Sync pairs and Notes Sync on it wait. In NAS Sync, click a share on it › Reconnect Now; if it still isn't encrypted, check that SMB encryption isn't turned off on the NAS.");
                    _events?.Notice("Connection to " + host + " isn't encrypted", "Syncs to this NAS wait until it's encrypted. In NAS Sync, click a share › Reconnect Now.");
                }
                Alert(c => c.Problem("unencrypted", "nas-" + host, "Connection to NAS " + host + " isn't encrypted", "Require Encryption is on for " + host + ", but its connection isn't encrypted, so File Sync pairs and Notes Sync on it are waiting. In NAS Sync, click a share on it › Reconnect Now; if it still isn't encrypted, check that SMB encryption isn't turned off on the NAS.", 1));
            }
            else if (onHost.Count > 0)
            {
                _plainNoted.Remove(host);
                Alert(c => c.Clear("unencrypted", "nas-" + host, "Connection to NAS " + host + " is encrypted", "The connection to " + host + " is encrypted now; syncs to it carry on."));
            }
        }
    }

    /// <summary>
    /// Queues a start for each pair or notes whose "unencrypted" wait should begin or end, so the
    /// run itself can enter or leave that state.
    /// </summary>
    private void RecheckEncryptionWaits(AppSettings s, IReadOnlyList<ShareStatus> list)
    {
        // Returns "wait" when the path's share requires encryption, isn't encrypted, and the pair
        // isn't waiting yet. It returns "go" when the pair waits but doesn't need to. Otherwise it
        // returns null.
        string? Turn(string id, string path, PairFiles files)
        {
            if (path.Trim().Length == 0)
                return null;
            string? root = Encryption.ShareRoot(path, _keeper.Net);
            if (root == null || SharePaths.Split(root) is not { } split)
                return null;
            // Only a connected share's status counts. A share not found gives no turn.
            ShareStatus? st = list.FirstOrDefault(x => x.State == ShareState.Connected && string.Equals(x.Unc, root, StringComparison.OrdinalIgnoreCase));
            if (st == null)
                return null;
            bool waits = s.Nas.RequiresEncryption(split.Item1) && st.Encryption == "";
            if ((files.State(id) == "unencrypted") == waits)
                return null;
            return waits ? "wait" : "go";
        }

        var turns = new List<(string, string)>();
        if (s.Notes.Configured && Turn("notes", s.Notes.Nas, _notes.Runner.Files) is { } notesTurn)
            turns.Add(("notes", "notes " + notesTurn));
        foreach (Pair p in s.FileSync.Pairs.Where(x => x.Enabled))
        {
            if (Turn(p.Id, p.Nas, _job.Runner.Files) is { } pairTurn)
                turns.Add((p.Id, p.Id + " " + pairTurn));
        }
        var kicked = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (id, turn) in turns)
        {
            // A turn for a running id isn't queued now. It stays remembered only if it was already
            // queued, so after the run ends a turn that is still needed is queued then.
            if (id == "notes" ? _notes.IsRunning(id) : _job.IsRunning(id))
            {
                if (_encryptionKicked.Contains(turn))
                    kicked.Add(turn);
            }
            else
            {
                // Each turn is queued once. Example: pair p waits and its share becomes encrypted,
                // giving "p go". It is queued on this pass and skipped on later passes while the
                // same turn is still reported.
                if (!_encryptionKicked.Contains(turn))
                    _encryptionDue[id] = 0;
                kicked.Add(turn);
            }
        }
        _encryptionKicked = kicked;
        if (!_encryptionDue.IsEmpty)
            _wake.Set();
    }

    /// <summary>
    /// Starts Reconnect Now for one host on a long-running task. The check and the set are under
    /// _batchLock, so two requests can't both start.
    /// </summary>
    private AgentReply StartReconnect(string? host)
    {
        if (host == null)
            return new AgentReply(false, "Which NAS?", 0, null, null);
        lock (_batchLock)
        {
            string? busy = _reconnecting;
            if (busy != null)
                return new AgentReply(false, busy + " is reconnecting already.", 0, null, null);
            _reconnecting = host;
            _reconnectWork = Task.Factory.StartNew(() =>
            {
                List<string> words;
                try
                {
                    words = Reconnect(host);
                }
                catch (Exception e)
                {
                    Log.Write("mount", $"{host}: Reconnect Now hit an error: {e}");
                    words = new List<string> { "error=" + e.Message };
                }
                _reconnected = new ReconnectResult(host, words, DateTime.UtcNow);
                _reconnecting = null;
                _statusDueUtc = DateTime.MinValue;
                _wake.Set();
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }
        _statusDueUtc = DateTime.MinValue;
        _wake.Set();
        return new AgentReply(true, "Reconnecting", 0, null, null);
    }

    /// <summary>
    /// Waits for syncs to end, disconnects every connection to the host that belongs to its shares,
    /// and reconnects the shares. It returns words for the app: busy, kept, outside=, conflict,
    /// not-mounted, plain, encrypted= and why=.
    /// </summary>
    private List<string> Reconnect(string host)
    {
        var result = new List<string>();
        // New runs are held for the whole reconnect, and finally lifts the hold whatever happens.
        _holdRuns = true;
        try
        {
            DateTime until = DateTime.UtcNow + TimeSpan.FromMinutes(2);
            // Waits up to two minutes, checking every 250 ms. A sync still running after that
            // gives "busy".
            while ((_job.AnyRunning || _notes.IsRunning("notes")) && DateTime.UtcNow < until && !_stopping.IsCancellationRequested)
                Thread.Sleep(250);
            if (_job.AnyRunning || _notes.IsRunning("notes") || _stopping.IsCancellationRequested)
            {
                Log.Write("mount", host + ": not reconnected, a sync kept running");
                return new List<string> { "busy" };
            }
            AppSettings settings = SettingsStore.TryLoad(_o.SettingsFile, 20) ?? _settings;
            NasSettings nas = settings.Nas;
            // Shares are sorted shallowest first. They are disconnected in reverse, so nested
            // shares go before their parents.
            List<ShareSetting> shares = nas.SharesOn(host).OrderBy(x => Depth(x.Name)).ToList();
            var mine = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ShareSetting share in shares)
            {
                mine.Add(SharePaths.Unc(host, share.Name));
                if (SharePaths.Drive(share.Drive) is { } letter)
                    mine.Add(letter);
            }
            // The top shares of the configured ones, and the share roots of the sync paths on this
            // host, count as ours too.
            var tops = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ShareSetting share in shares)
                tops.Add(SharePaths.Unc(host, SharePaths.Parts(share.Name).Item1));
            foreach (string path in settings.FileSync.Pairs.SelectMany(p => new[] { p.Local, p.Nas }).Append(settings.Notes.Nas))
            {
                if (path.Trim().Length == 0)
                    continue;
                if (Encryption.ShareRoot(path, _keeper.Net) is { } root && SharePaths.Split(root) is { } split && NasSettings.SameHost(split.Item1, host))
                    tops.Add(SharePaths.Unc(split.Item1, split.Item2));
            }

            bool OnHost((string, string) c) => SharePaths.Split(c.Item2) is { } hostSplit && NasSettings.SameHost(hostSplit.Item1, host);
            // A connection with a local name counts as ours by that name (a drive letter). One
            // without counts by its remote path.
            bool Ours((string, string) c) => c.Item1.Length > 0
                ? mine.Contains(c.Item1)
                : mine.Contains(c.Item2.TrimEnd('\\')) || tops.Contains(c.Item2.TrimEnd('\\'));

            var results = new List<ShareStatus>();
            bool conflict = false;
            List<string> outside;
            lock (_mountGate)
            {
                // The keeper disconnects the configured shares first. Then any remaining
                // connection without a local name that is on this host and ours is disconnected,
                // deepest first, and finally the host's IPC$.
                foreach (ShareSetting share in Enumerable.Reverse(shares))
                    _keeper.Disconnect(nas, SharePaths.Unc(host, share.Name), false);
                foreach (var connection in _keeper.Net.Connections().Where(c => c.Item1.Length == 0 && OnHost(c) && Ours(c)).OrderByDescending(c => Depth(c.Item2)).ToList())
                    _keeper.Net.Disconnect(connection.Item2);
                _keeper.Net.Disconnect(SharePaths.Unc(host, "IPC$"));
                List<(string, string)> left = _keeper.Net.Connections().Where(OnHost).ToList();
                // Connections still left that aren't ours are reported as outside, with the local
                // name first when there is one.
                outside = left.Where(c => !Ours(c)).Select(c => c.Item1.Length > 0 ? c.Item1 + " (" + c.Item2 + ")" : c.Item2).ToList();
                ForgetEncryption(host);
                var connections = _keeper.Net.Connections();
                string? conflictDetail = null;
                foreach (ShareSetting share in shares)
                {
                    // After one share reports a conflict, the enabled shares after it are marked
                    // Failed with the same detail and are not tried.
                    if (conflictDetail != null && share.Enabled)
                    {
                        results.Add(new ShareStatus(share.Name, SharePaths.Unc(host, share.Name), SharePaths.Drive(share.Drive) ?? "", ShareState.Failed, conflictDetail, 0, 0, null));
                    }
                    else
                    {
                        ShareStatus st = _keeper.Ensure(nas, share, connections);
                        results.Add(st);
                        if (ShareKeeper.IsConflict(st))
                        {
                            conflictDetail = st.Detail;
                            conflict = true;
                        }
                    }
                }
                _lastMountChangeUtc = DateTime.UtcNow;
                // When nothing was left, any pending encryption state for the host is cleared.
                // When only our own connections were left, the result says "kept".
                if (left.Count == 0 && _keeper.StateFolder is { } stateFolder)
                    Encryption.ClearPending(stateFolder, host);
                else if (outside.Count == 0)
                    result.Add("kept");
                results = Refreshed(results);
            }
            if (outside.Count > 0)
                result.Add("outside=" + string.Join("|", outside));
            if (conflict)
                result.Add("conflict");
            List<string> encryption = results.Where(x => x.State == ShareState.Connected).Select(x => x.Encryption).Where(x => x != null).Select(x => x!).ToList();
            // "not-mounted" means no share connected, "plain" means one connected unencrypted, and
            // otherwise the first share's encryption is reported.
            result.Add(encryption.Count == 0 ? "not-mounted" : encryption.Contains("") ? "plain" : "encrypted=" + encryption[0]);
            if (encryption.Count == 0 && results.FirstOrDefault(x => x.State == ShareState.Failed && x.Detail.Length > 0) is { } failed)
                result.Add("why=" + failed.Detail);
            Log.Write("mount", host + ": reconnected (" + string.Join(", ", result) + ")");
            return result;
        }
        finally
        {
            _holdRuns = false;
            // The next mount pass runs at once, so every share's status is rebuilt after the
            // reconnect.
            _mountDueUtc = DateTime.MinValue;
            _statusDueUtc = DateTime.MinValue;
            _wake.Set();
        }
    }

    /// <summary>
    /// The number of backslashes in the cleaned path, used to order shares and connections by
    /// nesting.
    /// </summary>
    private static int Depth(string path) => SharePaths.Clean(path).Count(c => c == '\\');

    /// <summary>
    /// Measures encryption for the connected results and updates the cache. It then puts the
    /// results into _shareStatus, keeping the old sizes when a result has none. Shares not in
    /// _shareStatus aren't added.
    /// </summary>
    private List<ShareStatus> Refreshed(List<ShareStatus> after)
    {
        DateTime now = DateTime.UtcNow;
        var fresh = new List<ShareStatus>(after.Count);
        lock (_encryption)
        {
            foreach (ShareStatus st in after)
            {
                if (st.State != ShareState.Connected)
                {
                    _encryption.Remove(st.Unc);
                    fresh.Add(st);
                    continue;
                }
                string encryption = _keeper.Net.Encryption(st.Unc);
                _encryption[st.Unc] = (now, encryption);
                fresh.Add(st with { Encryption = encryption });
            }
        }
        var byUnc = new Dictionary<string, ShareStatus>(StringComparer.OrdinalIgnoreCase);
        foreach (ShareStatus st in fresh)
            byUnc.TryAdd(st.Unc, st);
        _shareStatus = _shareStatus.Select(x =>
        {
            if (!byUnc.TryGetValue(x.Unc, out ShareStatus? got))
                return x;
            return got.Total != 0 ? got : got with { Total = x.Total, Free = x.Free };
        }).ToList();
        _statusDueUtc = DateTime.MinValue;
        return fresh;
    }

    /// <summary>
    /// Records one usage sample a minute. File errors are ignored, and the next minute tries again.
    /// </summary>
    private void MeasureUsage()
    {
        try
        {
            if (_meter.Measure() is { } sample)
                _usage.Add(sample);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Starts the trial once an hour if one is needed, runs the gate every minute, and checks the
    /// license once an hour in the background, one check at a time.
    /// </summary>
    private void LicensePass(Licenses license)
    {
        DateTime now = DateTime.UtcNow;
        if (now - _trialKeptUtc > TimeSpan.FromHours(1))
        {
            _trialKeptUtc = now;
            license.StartTrialIfNeeded();
        }
        license.Gate((title, message) => _events?.Notice(title, message));
        if (_licenseCheck.IsCompleted && now - _licenseCheckedUtc > TimeSpan.FromHours(1))
        {
            _licenseCheckedUtc = now;
            _licenseCheck = Task.Run(() =>
            {
                string? answer = license.Check(false);
                // A license that was revoked or has ended makes the status due at once, so the app
                // shows it straight away.
                if (answer is "revoked" or "ended")
                {
                    _statusDueUtc = DateTime.MinValue;
                    _wake.Set();
                }
            });
        }
    }

    /// <summary>
    /// Updates the protection hash list in the background when it is due, one update at a time, and
    /// logs the result.
    /// </summary>
    private void UpdateProtectionList(AppSettings s)
    {
        if (!_protectUpdate.IsCompleted)
            return;
        Protection p = Protection.Default;
        if (!p.UpdateDue(s.Protect))
            return;
        _protectUpdate = Task.Run(() =>
        {
            string? error = p.UpdateList(false);
            Log.Write("protect", error == null ? $"hash list up to date: {p.Meta().Count:N0} hashes" : "File Protection couldn't update its hash list: " + error);
        });
    }

    public int Conflicts(string id) => _conflicts.GetValueOrDefault(id);

    /// <summary>
    /// Counts conflict copies for enabled two-way pairs and for notes, then raises or clears
    /// conflict alerts and drops the alerts of pairs that are gone.
    /// </summary>
    private void CountConflicts(AppSettings s)
    {
        void Counted(string id, string folder)
        {
            // A count of null leaves the last known count; 1000 is passed through to
            // ConflictCount.
            if (Lights.ConflictCount(folder, 1000) is int count)
                _conflicts[id] = count;
        }

        _conflictsDueUtc = DateTime.UtcNow + _o.ConflictsEvery;
        foreach (Pair p in s.FileSync.Pairs)
        {
            // Running pairs are skipped and keep their last count until a later pass.
            if (p.Enabled && p.Mode == "both" && !_job.IsRunning(p.Id))
                Counted(p.Id, p.Local);
        }
        if (s.Notes.Configured && !_notes.IsRunning("notes"))
            Counted("notes", s.Notes.Vault);
        foreach (string id in _conflicts.Keys)
        {
            if (id == "notes" ? !s.Notes.Configured : s.FindPair(id) == null)
                _conflicts.TryRemove(id, out _);
        }
        if (_alerts == null)
            return;
        foreach (Pair p in s.FileSync.Pairs.Where(x => x.Enabled && x.Mode == "both"))
        {
            if (!_conflicts.TryGetValue(p.Id, out int n))
                continue;
            string name = p.DisplayName;
            string key = "pair-" + p.Id;
            Alert(c =>
            {
                if (n > 0)
                    c.Problem("conflicts", key, "File sync conflict", $"{name}: {n} file(s) changed on both sides and have a \"conflict\" copy. Open NAS Sync › File Sync to choose which version to keep.", n);
                else
                    c.Clear("conflicts", key, "File sync conflicts resolved", name + ": no conflict copies are left.");
            });
        }
        if (s.Notes.Configured && _conflicts.TryGetValue("notes", out int notes))
        {
            Alert(c =>
            {
                if (notes > 0)
                    c.Problem("conflicts", NotesAlertKey, "Notes Sync conflict", $"{notes} note(s) changed in two places and have a \"conflict\" copy. Open NAS Sync › Notes Sync › Conflicts to choose which version to keep.", notes);
                else
                    c.Clear("conflicts", NotesAlertKey, "Notes Sync conflicts resolved", "No conflict copies are left in your vault.");
            });
        }
        HashSet<string> ids = s.FileSync.Pairs.Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
        bool notesOn = s.Notes.Configured;
        // Keys of pairs that no longer exist lose their alerts. "pair-" is 5 characters and
        // "protect-" is 8, so the rest of each key is the pair id.
        Alert(c => c.Drop(o =>
            (o.Key.StartsWith("pair-", StringComparison.Ordinal) && !ids.Contains(o.Key.Substring(5)))
            || (o.Key.StartsWith("protect-", StringComparison.Ordinal) && !ids.Contains(o.Key.Substring(8)))
            || (o.Key == NotesAlertKey && !notesOn)));
    }

    /// <summary>
    /// Settings as runs should see them. Without a license, or with Pro, that is what the file
    /// holds. Under Basic it is a Basic-limited copy, rebuilt only when Read returns a different
    /// object.
    /// </summary>
    private AppSettings? SettingsForRuns()
    {
        AppSettings? now = _now.Read();
        Licenses? license = _o.License;
        if (now == null || license == null || license.IsPro)
            return now;
        lock (_basicLock)
        {
            if (_basic is not { } basic || !ReferenceEquals(basic.From, now))
                _basic = basic = (now, ForBasic(now.Clone()));
            return basic.Basic;
        }
    }

    /// <summary>
    /// Adds excludes to a pair in the settings file, skipping those it has already (ignoring case)
    /// and keeping the order. It returns the pair as runs will now see it, or null on a file error
    /// or a missing pair.
    /// </summary>
    private Pair? LeaveOut(string id, IReadOnlyList<string> exclusions)
    {
        try
        {
            SettingsStore.Update(s =>
            {
                Pair? p = s.FindPair(id);
                if (p == null)
                    return;
                var excludes = new List<string>();
                excludes.AddRange(p.Excludes);
                excludes.AddRange(exclusions.Where(x => !p.Excludes.Contains(x, StringComparer.OrdinalIgnoreCase)));
                p.Excludes = excludes;
            }, _o.SettingsFile);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            return null;
        }
        return SettingsForRuns()?.FindPair(id);
    }

    /// <summary>
    /// Moves a pair's PC or NAS path to a new place, but only while it still reads as the old one.
    /// It returns the pair as runs will see it, or null on a file error.
    /// </summary>
    private Pair? Follow(string id, string side, string from, string to)
    {
        try
        {
            SettingsStore.Update(s =>
            {
                Pair? p = s.FindPair(id);
                if (p == null)
                    return;
                if (side == "pc" && PairMemory.SameText(p.Local, from))
                    p.Local = to;
                else if (side == "nas" && PairMemory.SameText(p.Nas, from))
                    p.Nas = to;
            }, _o.SettingsFile);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            return null;
        }
        return SettingsForRuns()?.FindPair(id);
    }

    /// <summary>
    /// Changes the settings it is given in place and returns them: one pair at a time, normal
    /// priority, and no hour or day limits.
    /// </summary>
    private static AppSettings ForBasic(AppSettings s)
    {
        s.FileSync.ParallelPairs = 1;
        foreach (Pair p in s.FileSync.Pairs)
        {
            p.Priority = "normal";
            p.Hours = "";
            p.Days = new List<int>();
        }
        return s;
    }

    private void StartDuePairs(AppSettings s, CancellationToken ct)
    {
        if (ct.IsCancellationRequested)
            return;
        DateTime now = DateTime.UtcNow;
        // Nothing starts while the wait after a connection change runs, or while a reconnect holds
        // runs.
        if (now - _lastMountChangeUtc < _o.AfterMountChange || _holdRuns)
            return;
        lock (_startLock)
            StartDue(s, now, ct);
    }

    /// <summary>
    /// Decides what starts this pass: asked-for ids, pairs due by schedule, runs queued again,
    /// pairs with changed files, and pairs whose encryption wait turned. The chosen pairs start as
    /// one batch on a snapshot of the settings.
    /// </summary>
    private void StartDue(AppSettings s, DateTime now, CancellationToken ct)
    {
        // The encryption ids are taken for this pass. They leave _encryptionDue only when starts
        // aren't on hold and their feature is on, so otherwise they are tried again later.
        HashSet<string> early = _encryptionDue.Keys.ToHashSet(StringComparer.Ordinal);
        bool waits = PowerPaused(s).Length > 0 || UpdateWaits(now);
        foreach (string id in early)
        {
            if (!waits && (id == "notes" ? s.Notes.Enabled : s.FileSync.Enabled))
                _encryptionDue.TryRemove(id, out _);
        }
        HashSet<string> asked = _syncNow.Keys.ToHashSet(StringComparer.Ordinal);
        bool off = !s.FileSync.Enabled;
        var again = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (id, rightAway) in _again)
        {
            FileSyncJob job = id == "notes" ? _notes : _job;
            // Running ids wait for their run to end. While File Sync is off and a reload is
            // pending, pair ids also wait for the settings read.
            if (job.IsRunning(id) || (off && _reload && id != "notes"))
                continue;
            // An id that may start at once joins the asked ids, so the schedule check lets it
            // through.
            if (rightAway)
            {
                _again.TryRemove(id, out _);
                asked.Add(id);
                continue;
            }
            bool gone = id == "notes" ? !s.Notes.Configured : s.FindPair(id) is not { Enabled: true };
            // An id whose pair is gone or disabled, or that was stopped, is dropped from the
            // queue.
            if (gone || job.Runner.Files.StoppedAt(id).HasValue)
            {
                _again.TryRemove(id, out _);
                continue;
            }
            again.Add(id);
        }
        // With File Sync off, pair requests don't start. They stay queued only while a reload is
        // pending, in case the read turns File Sync on.
        if (off)
        {
            bool reload = _reload;
            foreach (string id in asked.Where(x => x != "notes").ToList())
            {
                asked.Remove(id);
                if (!reload)
                    _syncNow.TryRemove(id, out _);
            }
        }
        bool all = asked.Contains(All);
        // Scheduled starts need File Sync on, no power pause and no update wait; asked-for starts
        // need none of these.
        bool scheduled = s.FileSync.Enabled && PowerPaused(s).Length == 0 && !UpdateWaits(now);
        Licenses? license = _o.License;
        bool basic = license != null && !license.IsPro;
        string? free = basic ? Licenses.FreePairId(s) : null;
        var waiting = new List<string>();
        HashSet<string> changed = _instant.TakeDue(now).ToHashSet(StringComparer.Ordinal);
        StartNotes(s, ct, now, asked.Contains("notes"), changed.Contains("notes"), early.Contains("notes"), again.Contains("notes"));
        if (asked.Contains("notes"))
        {
            _syncNow.TryRemove("notes", out _);
            asked.Remove("notes");
        }
        // Pairs that no longer sync on file changes are dropped from the job's wait for their turn
        // and logged.
        foreach (string id in _job.DropByChange(x => s.FileSync.InstantSync && s.FindPair(x) is { InstantSync: true }))
            Log.Write("filesync", "[" + (s.FindPair(id)?.DisplayName ?? id) + "] it no longer syncs when files change, so it doesn't wait for its turn any more. It syncs at its next schedule.");
        var start = new List<Pair>();
        var byChange = new HashSet<string>(StringComparer.Ordinal);
        var byHand = new HashSet<string>(StringComparer.Ordinal);
        foreach (Pair p in s.FileSync.Pairs)
        {
            bool wanted = all || asked.Contains(p.Id);
            if (_job.IsRunning(p.Id))
            {
                // An asked pair that is running and can't be joined is logged once as already
                // syncing.
                if (wanted && !_job.Joins(p.Id))
                    SaySyncing(p.Id);
                continue;
            }
            if (!(wanted | scheduled))
                continue;
            // Under Basic, a non-free pair that is due is listed as waiting for Pro instead of
            // starting.
            if (basic && p.Id != free)
            {
                if (Schedule.Due(p, s, _job.Runner.Files, now, wanted, true, _job.Runner.TriedAt(p.Id)))
                    waiting.Add(p.DisplayName);
            }
            else if (Schedule.Due(p, s, _job.Runner.Files, now, wanted, basic, _job.Runner.TriedAt(p.Id)))
            {
                start.Add(p);
                if (wanted)
                    byHand.Add(p.Id);
                else
                    Schedule.Asked(_job.Runner.Files, p.Id, now);
            }
            else
            {
                // A queued-again pair starts when it is enabled and inside its days and hours;
                // under Basic no days or hours apply.
                if (again.Contains(p.Id) && p.Enabled
                    && (basic || Schedule.InDaysAndHours(p, now.ToLocalTime())))
                {
                    start.Add(p);
                    continue;
                }
                // A changed-files start also needs both the global and the pair's file-change
                // setting, and a pair that HeldBack doesn't hold.
                if (changed.Contains(p.Id) && s.FileSync.InstantSync && p.InstantSync && p.Enabled
                    && (basic || Schedule.InDaysAndHours(p, now.ToLocalTime())) && !HeldBack(p))
                {
                    start.Add(p);
                    byChange.Add(p.Id);
                    continue;
                }
                if (early.Contains(p.Id) && p.Enabled
                    && (basic || Schedule.InDaysAndHours(p, now.ToLocalTime())) && !HeldBack(p))
                {
                    start.Add(p);
                }
            }
        }
        if (waiting.Count > 0)
            license!.BasicSkip("filesync", "pairs", "NAS Sync Basic syncs one pair. Waiting for Pro: " + string.Join(", ", waiting) + ". Nothing was deleted.");
        foreach (string id in asked)
            _syncNow.TryRemove(id, out _);
        if (start.Count == 0)
            return;
        // Only one reason is logged, in this order of precedence: asked, files changed,
        // encryption, then settings. Example: when a Sync Now and a file change start together,
        // the line says "Sync Now".
        string why = asked.Count > 0 ? " (Sync Now)"
            : byChange.Count > 0 ? " (files changed)"
            : start.Any(p => early.Contains(p.Id)) ? " (encryption changed)"
            : start.Any(p => again.Contains(p.Id)) ? " (settings changed)"
            : "";
        Log.Write("filesync", "starting " + string.Join(", ", start.Select(p => p.DisplayName)) + why);
        foreach (Pair p in start)
            _again.TryRemove(p.Id, out _);
        // Runs get a clone made at this moment, so later settings reads don't change them. Under
        // Basic the clone gets ForBasic's limits.
        AppSettings snapshot = basic ? ForBasic(s.Clone()) : s.Clone();
        Batch(_job.Start(start.Select(p => snapshot.FindPair(p.Id)).ToList(), snapshot, ct, Watch(byChange, byHand)));
    }

    /// <summary>
    /// Callbacks for the job. When a run ends, its progress and its "syncing already" note are
    /// cleared and the file watchers are told. A run asked to go again is queued, able to start at
    /// once if it was asked for by hand.
    /// </summary>
    private JobWatch Watch(HashSet<string> byChange, HashSet<string> byHand) => new JobWatch
    {
        ByChange = byChange,
        Starting = _instant.Started,
        Ended = (id, started) =>
        {
            _progress.TryRemove(id, out _);
            _saidSyncing.TryRemove(id, out _);
            if (started)
                _instant.Finished(id);
            Wake();
        },
        Again = id =>
        {
            _again.AddOrUpdate(id, byHand.Contains(id), (_, was) => was || byHand.Contains(id));
            Wake();
        },
    };

    /// <summary>
    /// When a batch of runs ends, conflicts and status are made due and the loop is woken. The task
    /// joins _batches so Stop waits for it.
    /// </summary>
    private void Batch(Task runs)
    {
        Task done = runs.ContinueWith(_ =>
        {
            _conflictsDueUtc = DateTime.MinValue;
            _statusDueUtc = DateTime.MinValue;
            Wake();
        }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        lock (_batchLock)
        {
            _batches.RemoveAll(t => t.IsCompleted);
            _batches.Add(done);
        }
    }

    /// <summary>
    /// Builds the status file's content from the current settings, the jobs, shares, drives,
    /// storage and reconnect state.
    /// </summary>
    private AgentStatus BuildStatus()
    {
        AppSettings s = _settings;
        string paused = PowerPaused(s);
        var (running, waiting, stopping, leftBehind) = _job.Now();
        var notes = _notes.Now();
        Dictionary<string, LiveRun> live = running
            .Select(id => (id, _job.Runner.LiveOf(id)))
            .Where(x => x.Item2 != null)
            .ToDictionary(x => x.Item1, x => x.Item2!);
        // The next file-sync time is the earliest next run among enabled pairs; under Basic only
        // the free pair counts.
        DateTime? next = null;
        if (s.FileSync.Enabled)
        {
            Licenses? license = _o.License;
            bool basic = license != null && !license.IsPro;
            string? free = basic ? Licenses.FreePairId(s) : null;
            foreach (Pair p in s.FileSync.Pairs.Where(x => x.Enabled && (!basic || x.Id == free)))
            {
                DateTime at = Schedule.NextRunUtc(p, s, _job.Runner.Files, DateTime.UtcNow, _job.Runner.TriedAt(p.Id), basic);
                if (next == null || at < next)
                    next = at;
            }
        }
        return new AgentStatus
        {
            UpdatedUtc = DateTime.UtcNow,
            ProcessId = Environment.ProcessId,
            Version = AppInfo.Version,
            RunningPairs = running,
            Progress = running
                .Select(id => (Id: id, Text: _progress.GetValueOrDefault(id)))
                .Where(x => x.Text != null)
                .ToDictionary(x => x.Id, x => x.Text!),
            Live = live,
            Spills = _job.Runner.Spills(),
            Waiting = waiting,
            Stopping = stopping,
            LeftBehind = [.. leftBehind, .. notes.Item4],
            Shares = _shareStatus,
            MountChecking = _mountChecking,
            OnBattery = paused == "battery",
            OnMetered = paused == "metered",
            NextFileSyncUtc = next,
            NotesRunning = notes.Item1.Count > 0,
            NotesStopping = notes.Item3.Count > 0,
            NotesLive = _notes.Runner.LiveOf("notes"),
            NextNotesSyncUtc = s.Notes.Configured && s.Notes.Enabled ? NextRun(_notes.Runner, "notes", s.Notes.IntervalSeconds) : null,
            LastMountCheckUtc = _lastMountCheckUtc,
            Drives = _driveStatus,
            LastDrivesCheckUtc = _lastDrivesCheckUtc,
            WaitingAfterMount = DateTime.UtcNow - _lastMountChangeUtc < _o.AfterMountChange,
            SignInNeeded = new Dictionary<string, string>(_signInNeeded),
            Storage = _storage.Status(),
            Reconnecting = _reconnecting,
            Reconnected = _reconnected,
        };
    }

    private static DateTime NextRun(PairRunner runner, string id, int everySeconds) =>
        Schedule.AfterInterval(runner.Files, id, everySeconds, DateTime.UtcNow, runner.TriedAt(id));

    /// <summary>
    /// Returns why scheduled syncs wait: "battery", "metered" or "". An override in force beats
    /// both, and battery is checked before metered. A change is logged once and makes the status
    /// due.
    /// </summary>
    private string PowerPaused(AppSettings s)
    {
        string now = DateTime.UtcNow.Ticks < Interlocked.Read(ref _powerOverrideUntilUtc) ? ""
            : s.FileSync.PauseOnBattery && _o.OnBattery() ? "battery"
            : s.FileSync.PauseOnMetered && _o.OnMetered() ? "metered"
            : "";
        string was;
        // The lock makes one caller see each change, so the transition is logged once.
        lock (_powerLock)
        {
            was = _powerPaused;
            if (now == was)
                return now;
            _powerPaused = now;
        }
        Log.Write("filesync", now switch
        {
            "battery" => "on battery power: syncs wait until this PC is plugged in (Settings › Schedules)",
            "metered" => "on a metered connection: syncs wait until this PC is back on its usual network (Settings › Schedules)",
            _ => "syncing again: no longer on " + (was == "battery" ? "battery power" : "a metered connection"),
        });
        _statusDueUtc = DateTime.MinValue;
        return now;
    }

    private bool UpdateWaits(DateTime now) => now.Ticks < Interlocked.Read(ref _updateWaitsUntilUtc);

    /// <summary>
    /// The override runs PowerOverrideFor from now, and the pause is cleared at once. Both happen
    /// under the same lock as PowerPaused's change.
    /// </summary>
    private void OverridePower()
    {
        lock (_powerLock)
        {
            Interlocked.Exchange(ref _powerOverrideUntilUtc, (DateTime.UtcNow + PowerOverrideFor).Ticks);
            _powerPaused = "";
        }
    }

    /// <summary>
    /// Runs call this when their state changes. A failed write is logged, and the loop is asked to
    /// write again soon.
    /// </summary>
    private void OnRuns()
    {
        try
        {
            PublishStatus();
        }
        catch (Exception e)
        {
            Log.Write("agent", "the status couldn't be written: " + e.Message);
            _statusDueUtc = DateTime.MinValue;
            Wake();
        }
    }

    private void PublishStatus()
    {
        lock (_publishLock)
        {
            if (_lastStatus)
                return;
            AgentStatus status = BuildStatus();
            status.Save(_o.StatusFile);
            // While a run or a scan is going, the status is written every LiveEvery; otherwise
            // every StatusEvery.
            _statusDueUtc = DateTime.UtcNow + (status.RunningPairs.Count > 0 || status.NotesRunning || status.Storage.Scanning != null ? _o.LiveEvery : _o.StatusEvery);
            if (_events == null)
                return;
            AppSettings settings = _settings;
            PairFiles files = _job.Runner.Files;
            Protection? protect = _job.Runner.Protect;
            ProtectFacts? facts = protect != null ? ProtectFacts.Read(protect) : null;
            Licenses? license = _o.License;
            bool basic = license != null && !license.IsPro;
            // The overview for the event listener is built only when there is one, from the same
            // status just saved.
            Overview overview = Lights.Compute(settings, files, status,
                p => _conflicts.TryGetValue(p.Id, out int n) ? n : 0,
                facts, null, basic, _job.Runner.Safety, null, _events.Bastion);
            _events.StatusChanged(status, overview);
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        // Stop comes first, so the loop has been cancelled and joined before anything is disposed.
        Stop();
        _instant.Dispose();
        if (_o.WatchNetwork)
        {
            NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailability;
        }
        // The event and the token source are disposed only when the loop thread has ended. A
        // thread still running may still wait on them.
        if (_thread == null || !_thread.IsAlive)
        {
            _wake.Dispose();
            _stopping.Dispose();
        }
    }

    private static readonly AgentReply IsStopped = new AgentReply(true, "File Sync is stopped", 0, null, "off");
    public static readonly TimeSpan PowerOverrideFor = TimeSpan.FromMinutes(15);

    private sealed class Forwarder : IPairEvents
    {
        /// <summary>
        /// Turns run events into log lines, alerts, app events and status updates for the agent it
        /// was built with.
        /// </summary>
        private readonly AgentService _agent;
        /// <summary>
        /// For each id, the state last announced that its files didn't show yet, and when, in unix
        /// seconds.
        /// </summary>
        private readonly ConcurrentDictionary<string, (string, long)> _unwritten = new(StringComparer.Ordinal);

        public Forwarder(AgentService agent)
        {
            _agent = agent;
        }

        /// <summary>
        /// True when this state was already announced and the files still don't show it, so the
        /// repeat is skipped. A state the files show clears the memory. A later entry from Last
        /// with a zero second item lets the state be announced again.
        /// </summary>
        private bool IsSaid(string id, string state)
        {
            PairFiles files = (id == "notes" ? _agent._notes : _agent._job).Runner.Files;
            if (files.State(id) == state)
            {
                _unwritten.TryRemove(id, out _);
                return false;
            }
            if (_unwritten.TryGetValue(id, out var said) && said.Item1 == state)
            {
                if (!(files.Last(id) is { } last && last.Item2 == 0 && last.Item1 > said.Item2))
                    return true;
            }
            _unwritten[id] = (state, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            return false;
        }

        public void StateChanged(Pair pair, string from, string to, string title, string message) =>
            Changed(pair, from, to, title, message, false);

        public void PauseLifted(Pair pair, string from, string title, string message) =>
            Changed(pair, from, "ok", title, message, true);

        public void AllClear(Pair pair, string message) =>
            _agent.Alert(c => AgentService.AllClear(c, pair, message));

        private void Changed(Pair pair, string from, string to, string title, string message, bool lifted)
        {
            if (IsSaid(pair.Id, to))
                return;
            // The pair's name is taken off the front of the message for the log line, because the
            // line already has it in brackets. Example: "Docs: folder missing" becomes "folder
            // missing".
            string text = message.StartsWith(pair.DisplayName + ": ", StringComparison.Ordinal)
                ? message.Substring(pair.DisplayName.Length + 2)
                : message;
            Log.Write(pair.Id == "notes" ? "notes" : "filesync", $"[{pair.DisplayName}] {from} -> {to}: {text}");
            // Every announced state change makes the status due and wakes the loop.
            _agent._statusDueUtc = DateTime.MinValue;
            _agent._wake.Set();
            if (lifted)
                _agent.Alert(c => AgentService.PauseLifted(c, pair, from));
            else
                _agent.PairAlert(pair, to, title, message);
            // The app hears of state changes and notifications only when notifications are on; the
            // log and the alerts don't depend on it.
            if (_agent._settings.Notifications.Enabled)
                _agent._events?.StateChanged(pair, from, to, title, message);
        }

        public void Notify(Pair pair, string title, string message)
        {
            if (_agent._settings.Notifications.Enabled)
                _agent._events?.Notify(pair, title, message);
        }

        public void Progress(Pair pair, string text)
        {
            // The text is kept for the status file before it is passed on.
            _agent._progress[pair.Id] = text;
            _agent._events?.Progress(pair, text);
        }
    }

}
