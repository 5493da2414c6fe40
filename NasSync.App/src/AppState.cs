/*
 * Keeps one shared snapshot for every window to draw from: settings, agent status, licence, the
 * last day's runs, conflict counts, busy reports and live spills. Refresh does most of the work.
 * It rereads the settings and run-stats files only when their write times move, then reloads the
 * agent's status and applies pending Stop clicks. It also recomputes the lights and starts
 * conflict counts and busy checks on the thread pool, whose results are posted back to the
 * dispatcher queue of the thread that started them. Start must run on a thread with a dispatcher
 * queue, and the timer then calls Refresh every five seconds, or every two while a run is on. Each
 * Refresh raises Changed and then PagesChanged, which is held back while minimized, and static
 * helpers start the agent, talk to it over its pipe and open folders, files and logs.
 */
using Microsoft.UI.Dispatching;
using NasSync.Core;
using NasSync.Core.Agent;
using NasSync.Core.Licensing;
using NasSync.Core.Status;
using NasSync.Core.Sync;
using NasSync.Core.Protect;
using System.Diagnostics;
namespace NasSync.App;
/// <summary>
/// The state of the settings and the agent, read from files, for the windows
/// to draw. The agent's status itself arrives only when it has been asked;
/// the ticker asks every few seconds while a window is open.
/// </summary>
public sealed class AppState
{
    /// <summary>
    /// One instance for every window; its constructor loads the settings, so Settings holds the
    /// saved file before Start runs.
    /// </summary>
    public static AppState Current { get; } = new();

    /// <summary>
    /// Null until Start, so a Refresh before then leaves the interval alone.
    /// </summary>
    DispatcherQueueTimer? _timer;
    /// <summary>
    /// True while a conflict count runs in the background, so Refresh doesn't start a second; it's
    /// cleared only by the posted callback.
    /// </summary>
    bool _counting;
    /// <summary>
    /// The same guard for the busy-pair check.
    /// </summary>
    bool _busyChecking;
    /// <summary>
    /// _pagesBehind records that a refresh happened while minimized, so restoring refreshes exactly
    /// once.
    /// </summary>
    bool _minimized, _pagesBehind;
    /// <summary>When the settings file was last written, as last read; the settings are read
    /// again only when that changes.</summary>
    DateTime _settingsStamp = DateTime.MinValue;
    /// <summary>The conflicts counted in each pair's folder, and when: counting them walks every
    /// file in the folder, so it's done in the background, soon after a run and every five minutes.</summary>
    Dictionary<string, int> _conflicts = [];
    /// <summary>
    /// MinValue makes the next Refresh count, as RecountConflicts relies on.
    /// </summary>
    DateTime _conflictsAt = DateTime.MinValue;
    /// <summary>
    /// A fingerprint of the last run times of the two-way pairs and the Notes; a change brings the
    /// next count forward.
    /// </summary>
    string _runsSeen = "";
    /// <summary>
    /// The run stats, queried here for the last day and handed to the busy check.
    /// </summary>
    readonly RunStats _stats = RunStats.Default;
    /// <summary>
    /// _statsTime is the stats file's write time at the last read, and _statsReadAt is when that
    /// read happened.
    /// </summary>
    DateTime _statsTime = DateTime.MinValue, _statsReadAt = DateTime.MinValue;
    public AppSettings Settings { get; private set; } = new();
    public IReadOnlyDictionary<string, SpillLiveRun> Spills { get; private set; } = new Dictionary<string, SpillLiveRun>();
    /// <summary>
    /// Computed from empty settings and no agent, so pages can draw before the first Refresh.
    /// </summary>
    public Overview Overview { get; private set; } = Lights.Compute(new(), PairFiles.Default, null, null, null);
    public PairFiles Files { get; } = PairFiles.Default;
    public SafetyCheck Safety { get; } = SafetyCheck.Default;
    public Protection Protect { get; } = Protection.Default;
    /// <summary>
    /// Reads as a trial with seven days left until Refresh first asks Licenses.Current.
    /// </summary>
    public LicenseInfo License { get; private set; } = new() { State = LicenseKind.Trial, DaysLeft = 7 };
    /// <summary>
    /// MinValue makes the next Refresh read the licence, whatever the ten-second clock says.
    /// </summary>
    DateTime _licenseAt = DateTime.MinValue;
    /// <summary>When each "Stop" was clicked: the tiles show the pair as stopping for up to four
    /// seconds after the click, until the agent reports it itself.</summary>
    readonly Dictionary<string, DateTime> _stopAsked = new(StringComparer.Ordinal);

    AppState()
    {
        // The stamp is still MinValue here, so this always tries a load.
        ReadSettingsIfChanged();
    }

    /// <summary>A "Stop" was clicked, so the tiles show "Stopping…" right away from every window,
    /// until the agent reports it.</summary>
    public void StopClicked(IEnumerable<string> ids)
    {
        // A repeated click on the same id restarts its four seconds.
        foreach (string id in ids) _stopAsked[id] = DateTime.UtcNow;
        Refresh();
    }
    /// <summary>Say to check the license again (after a pasted key), or to show that one just did.</summary>
    public void RefreshLicense() { _licenseAt = DateTime.MinValue; Refresh(); }
    /// <summary>The runs of the last twenty-four hours, read again when the run stats file changes
    /// or a minute has passed since the last read.</summary>
    public IReadOnlyList<RunRecord> Runs24 { get; private set; } = [];
    public AgentStatus? Agent { get; private set; }
    /// <summary>The Notes card's one line, with its tone.</summary>
    public (string Word, Tone Tone)? NotesReason { get; private set; }
    /// <summary>
    /// An answer that isn't fresh counts as no agent.
    /// </summary>
    public bool AgentRunning => Agent is { Fresh: true };
    /// <summary>The Basic version: only the free pair syncs.</summary>
    public bool Basic => License.Basic;
    /// <summary>
    /// Null outside the Basic version.
    /// </summary>
    public string? FreePair => Basic ? Licenses.FreePairId(Settings) : null;
    /// <summary>A pair's steady-state summary, for its list rows, computed from the agent's reply.</summary>
    public PairSummary Summary(Pair p) =>
        PairSummaries.For(p, Files, Agent, Conflicts(p.Id), Safety, Basic && p.Id != FreePair,
            () => Pages.PairMenu.DestKind(p, Settings), Settings.Safety.Percent, Basic,
            InstantWords.Checked(p, Settings.FileSync.InstantSync));
    /// <summary>
    /// Raised at the end of every Refresh, minimized or not.
    /// </summary>
    public event Action? Changed;
    /// <summary>Raised after Changed, except while the window is minimized; then once when it's
    /// restored.</summary>
    public event Action? PagesChanged;
    /// <param name="minimized">The window has been hidden or minimized: the ticker still reads,
    /// but the pages are told only once the window is restored.</param>
    public void SetMinimized(bool minimized)
    {
        // Restoring refreshes only when a refresh was held back while minimized.
        if (_minimized == minimized) return;
        _minimized = minimized;
        if (!minimized && _pagesBehind) { _pagesBehind = false; Refresh(); }
    }
    /// <summary>Conflicts in a pair's folder, from the last background count;
    /// <b>zero</b> before the first count.</summary>
    public int Conflicts(string pairId) => _conflicts.TryGetValue(pairId, out int n) ? n : 0;
    /// <summary>The busy report last found for a pair, or null while there isn't one, it isn't to
    /// be shown now, or the pair has the insight off.</summary>
    public BusyReport? BusyShown(string pairId)
    {
        // A pair with no report from the last background check.
        if (!_busy.TryGetValue(pairId, out var r)) return null;
        // A report dismissed until later, or otherwise not due, stays hidden.
        if (!r.Shown(BusyPairs.Now)) return null;
        // A pair missing from the settings gets null as well.
        var p = Settings.FindPair(pairId);
        return p is { BusyInsight: true } ? r : null;
    }
    /// <summary>Dismisses the busy reports of the named pairs for a week.</summary>
    public void DismissBusy(IEnumerable<string> ids)
    {
        // Read once, so every id gets the same end time.
        double now = BusyPairs.Now;
        // A copy, so _busy is replaced whole and the background check compares against a complete
        // dictionary.
        var next = new Dictionary<string, BusyReport>(_busy);
        foreach (string id in ids)
        {
            // Recorded in Files even for an id with no report in memory.
            BusyPairs.Dismiss(Files, id, now);
            // Example: now 1000.7 gives DismissedUntil 1000 + 604800 = 605800.
            if (next.TryGetValue(id, out var r))
                next[id] = r with { DismissedUntil = Math.Floor(now) + 7 * 86400d };
        }
        _busy = next;
        Refresh();
    }
    /// <summary>Check the busy pairs again the next time the ticker looks.</summary>
    public void RecheckBusy() => _busyAt = DateTime.MinValue;
    /// <summary>
    /// Call on the window's thread: the timer and the background posts use its queue.
    /// </summary>
    public void Start(DispatcherQueue queue)
    {
        _timer = queue.CreateTimer();
        _timer.Interval = AtRest;
        GuardedQueue.OnTick(_timer, Refresh);
        // Refreshes before the timer starts, so windows have data at once.
        Refresh();
        _timer.Start();
    }
    /// <summary>A run is on (a pair, the Notes, a spill, or a mount check), by a fresh answer of
    /// the agent; the ticker runs faster then.</summary>
    public bool Busy => Agent is { Fresh: true }
        && (Agent.RunningPairs.Count > 0 || Agent.NotesRunning || Agent.MountChecking
            || Agent.Spills.Count > 0);
    /// <summary>
    /// Background work already started still posts its results.
    /// </summary>
    public void Stop() => _timer?.Stop();
    static readonly TimeSpan StopShows = TimeSpan.FromSeconds(4);
    static readonly TimeSpan AtRest = TimeSpan.FromSeconds(5);
    static readonly TimeSpan WhileBusy = TimeSpan.FromSeconds(2);
    public void Refresh()
    {
        ReadSettingsIfChanged();
        ReadRunsIfChanged();
        // Reloaded every tick, so stop marks added below must be added again each time.
        Agent = AgentStatus.Load();
        // A copy, since entries are removed during the loop.
        foreach ((string id, var at) in _stopAsked.ToList())
        {
            // A stop mark is dropped after four seconds, when there's no fresh answer, when the
            // pair no longer runs, or when the agent lists it as waiting.
            if (DateTime.UtcNow - at > StopShows || Agent is not { Fresh: true } || !Agent.RunningPairs.Contains(id)
                || Agent.Waiting.Contains(id)) { _stopAsked.Remove(id); continue; }
            if (!Agent.Stopping.Contains(id)) Agent.Stopping.Add(id);
        }
        // The agent's live spills, from a fresh answer only, merged with those already shown.
        var agent = Agent is { Fresh: true } ? Agent : null;
        // Spills seen before are merged with the agent's, timed from the agent's last update, or
        // from now when there's no fresh answer.
        Spills = SpillLive.Merge(Spills, agent?.Spills ?? new(), SpillLiveRun.Seconds(agent?.UpdatedUtc ?? DateTime.UtcNow),
            DateTime.UtcNow);
        // Reads the licence at most every ten seconds.
        if (DateTime.UtcNow - _licenseAt > TimeSpan.FromSeconds(10))
        { _licenseAt = DateTime.UtcNow; License = Licenses.Current.Info(); }
        // Conflicts are passed as a lookup, so Lights sees the last background counts.
        Overview = Lights.Compute(Settings, Files, Agent, p => Conflicts(p.Id), ProtectFacts.Read(Protect),
            Pages.BrowserState.Light, Basic, Safety, Pages.BrowserState.LightAtRest,
            Pages.BastionStore.Overall);
        NotesReason = PairReasons.Notes(Settings, Files, Safety, Basic);
        // When a two-way pair or the Notes finished a run, count the conflicts again within a minute.
        string runsSeen = string.Join(",", Settings.FileSync.Pairs.Where(p => p.Mode == "both").Select(p => Files.Last(p.Id)?.Seconds ?? 0))
            + "|" + (Settings.Notes.Configured ? Files.Last("notes")?.Seconds ?? 0 : -1L);
        if (runsSeen != _runsSeen)
        {
            _runsSeen = runsSeen;
            // Moving the stamp back to four minutes ago makes the five-minute test pass within a
            // minute; it only moves back, so a count already due stays due.
            DateTime now = DateTime.UtcNow - TimeSpan.FromMinutes(4);
            if (_conflictsAt > now) _conflictsAt = now;
        }
        // Counted every five minutes, and never twice at once.
        if (DateTime.UtcNow - _conflictsAt > TimeSpan.FromMinutes(5) && !_counting) CountConflictsInBackground();
        // The busy-pair check reads every file the pair changed, in seconds on a big pair, so it's
        // on a minute's clock, and re-run when the run stats moved or the settings were saved.
        if (!_busyChecking && (DateTime.UtcNow - _busyAt > TimeSpan.FromMinutes(1) || _busyStats != _statsTime || _busySettings != _settingsStamp)) CheckBusyInBackground();
        if (_timer is not null)
        {
            // Tick faster while a run is on.
            if (_timer.Interval != (Busy ? WhileBusy : AtRest)) _timer.Interval = Busy ? WhileBusy : AtRest;
        }
        // Windows listen here even while minimized; the pages wait.
        Changed?.Invoke();
        // While minimized, the pages are told once the window is shown again.
        if (_minimized) { _pagesBehind = true; return; }
        PagesChanged?.Invoke();
    }
    void ReadSettingsIfChanged()
    {
        try
        {
            // A missing file reads as MinValue, which never equals a stamp set after a load.
            DateTime stamp = File.Exists(AppPaths.SettingsFile) ? File.GetLastWriteTimeUtc(AppPaths.SettingsFile) : DateTime.MinValue;
            // Returns early only when the write time is unchanged and a load has already happened.
            if (stamp == _settingsStamp && _settingsStamp != DateTime.MinValue) return;
            // A null answer keeps the old settings and stamp, so the next tick tries again.
            AppSettings? loaded = SettingsStore.TryLoad(4);
            if (loaded is null) return;
            Settings = loaded;
            // MinValue means never read.
            _settingsStamp = stamp == DateTime.MinValue ? DateTime.MinValue.AddTicks(1) : stamp;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
    void ReadRunsIfChanged()
    {
        try
        {
            // A missing stats file gives MinValue, which still compares like any other stamp.
            DateTime stamp = File.Exists(_stats.File) ? File.GetLastWriteTimeUtc(_stats.File) : DateTime.MinValue;
            // Reread after a minute even with no change, since the twenty-four-hour window slides.
            if (stamp == _statsTime && DateTime.UtcNow - _statsReadAt <= TimeSpan.FromMinutes(1)) return;
            var runs = _stats.Since(DateTime.UtcNow.AddHours(-24));
            // A null answer keeps the old runs and times, so the next tick retries.
            if (runs is null) return;
            Runs24 = runs;
            _statsTime = stamp;
            _statsReadAt = DateTime.UtcNow;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
    /// <summary>Counts the conflicts of the enabled two-way pairs and the Notes vault off the
    /// window's thread; a folder that couldn't be counted keeps its last count.</summary>
    void CountConflictsInBackground()
    {
        _counting = true;
        // Disabled pairs are skipped; the list is taken on the window's thread, before the
        // settings can change.
        var pairs = Settings.FileSync.Pairs.Where(p => p.Enabled && p.Mode == "both").Select(p => (p.Id, p.Local)).ToList();
        if (Settings.Notes.Configured) pairs.Add(("notes", Settings.Notes.Vault));
        // The window's queue, since Refresh runs on its thread.
        var queue = DispatcherQueue.GetForCurrentThread();
        // Kept so a folder that can't be counted keeps its old count, or zero when it had none.
        var last = _conflicts;
        Task.Run(() =>
        {
            // The dictionary is built anew, so pairs removed from the settings drop out.
            var counts = pairs.ToDictionary(p => p.Id, p => Lights.ConflictCount(p.Local, 1000) ?? last.GetValueOrDefault(p.Id));
            if (queue is null) return;
            GuardedQueue.Post(queue, () =>
            {
                // Swapped on the window's thread, so readers never see a count half written.
                _conflicts = counts;
                _conflictsAt = DateTime.UtcNow;
                _counting = false;
            });
        });
    }
    DateTime _busyAt = DateTime.MinValue, _busyStats = DateTime.MinValue, _busySettings = DateTime.MinValue;
    Dictionary<string, BusyReport> _busy = [];
    /// <summary>Checks the busy pairs off the window's thread, and takes the reports only when
    /// they changed.</summary>
    void CheckBusyInBackground()
    {
        // The settings and licence are taken on the window's thread before the task starts.
        AppSettings settings = Settings;
        bool pro = !Basic;
        _busyChecking = true;
        // The stamps the check starts from are recorded now, so a save or run during the check
        // sets off another.
        _busyStats = _statsTime;
        _busySettings = _settingsStamp;
        var queue = DispatcherQueue.GetForCurrentThread();
        Task.Run(() =>
        {
            Dictionary<string, BusyReport>? reports = null;
            // On a read failure the reports stay null, and _busy is kept as it was.
            try { reports = BusyPairs.Check(settings, Files, _stats, BusyPairs.Now, pro).ToDictionary(r => r.Id); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { Log.Write("app", "the busy check didn't finish: " + e.Message); }
            if (queue is null) return;
            GuardedQueue.Post(queue, () =>
            {
                _busyChecking = false;
                // Set even after a failure, so the retry waits a minute.
                _busyAt = DateTime.UtcNow;
                // Only when something moved: a notification (and a window relayout) for an
                // identical answer would happen every minute for nothing.
                if (reports is not null && (reports.Count != _busy.Count
                        || reports.Any(x => !_busy.TryGetValue(x.Key, out var b) || !b.Equals(x.Value))))
                { _busy = reports; Refresh(); }
            });
        });
    }
    /// <summary>Edits the settings off the window's thread, in a single read and write, then tells
    /// the agent to reload and refreshes.</summary>
    public async Task ChangeAsync(Action<AppSettings> change)
    {
        // SettingsStore.Update reads, changes and writes the file on the thread pool.
        AppSettings next = await Task.Run(() => SettingsStore.Update(change));
        // Take the saved settings and their time, so the refresh below doesn't read the file again.
        Settings = next;
        // If the file is gone, the old stamp stays.
        _settingsStamp = File.Exists(AppPaths.SettingsFile) ? File.GetLastWriteTimeUtc(AppPaths.SettingsFile) : _settingsStamp;
        // The agent reloads before the refresh, so the status read next reflects the new settings.
        await SendAsync("reload"); Refresh();
    }
    /// <summary>
    /// The pipe's name is per user; the default timeout is three seconds.
    /// </summary>
    public static Task<AgentReply?> SendAsync(string command, string? argument = null, TimeSpan? timeout = null) =>
        AgentPipeClient.SendAsync(AgentPipe.NameForCurrentUser(), new(command, argument),
            timeout ?? TimeSpan.FromSeconds(3));
    /// <summary>
    /// True only for a reply that came back with Ok set.
    /// </summary>
    public async Task<bool> PingAsync(TimeSpan? timeout = null) => (await SendAsync("ping", timeout: timeout))?.Ok == true;
    /// <summary>Starts the agent from where it installs itself beside the app
    /// (the app runs only for one user, and the agent is installed for that user,
    /// so the pipe and the settings file are the same ones the app reads).
    /// An elevated app asks the agent to run unelevated.</summary>
    public static bool StartAgent()
    {
        // AppLocations.Find returns null when the agent isn't where it installs.
        string? exe = AppLocations.Find(AppLocations.Agent);
        if (exe is null)
        { Log.Write("app", "the agent wasn't found, so it couldn't be started"); return false; }
        try
        {
            // Runs the agent in its own folder, without the shell.
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe)! };
            bool elevated = Elevation.IsElevated;
            if (elevated) psi.ArgumentList.Add("--unelevated");
            // The Process handle is released at once; the agent keeps running on its own.
            Process.Start(psi)?.Dispose();
            Log.Write("app", "started the agent: " + exe + (elevated ? ", as administrator, as the window runs" : ""));
            return true;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException)
        { Log.Write("app", "the agent couldn't be started: " + e.Message); return false; }
    }
    public static void OpenFolder(string path)
    {
        // The path is passed as one argument, so spaces need no quoting.
        try { var psi = new ProcessStartInfo("explorer.exe") { UseShellExecute = false }; psi.ArgumentList.Add(path); Process.Start(psi)?.Dispose(); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException) { Log.Write("app", $"couldn't open {path}: {e.Message}"); }
    }
    /// <summary>Shows a file or folder selected in Explorer, or, when it doesn't exist, the folder
    /// it would be in. On the thread pool: Explorer can sit for seconds over a slow drive.</summary>
    public static void ShowInExplorer(string path) => Task.Run(() =>
    {
        try
        {
            // Example: a missing C:\a\b.txt opens C:\a; with no parent folder, the path itself is
            // used.
            string target = File.Exists(path) || Directory.Exists(path) ? path : Path.GetDirectoryName(path) ?? path;
            // /select only when the path exists; otherwise the folder opens plainly.
            var psi = new ProcessStartInfo("explorer.exe") { Arguments = target == path ? $"/select,\"{path}\"" : $"\"{target}\"" };
            Process.Start(psi)?.Dispose();
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException) { Log.Write("app", $"couldn't show {path}: {e.Message}"); }
    });
    /// <summary>Count the conflicts again at the next refresh.</summary>
    public void RecountConflicts() { _conflictsAt = DateTime.MinValue; }
    public static void OpenLog(string path, string title)
    {
        // Creates the file first, so the window opens on something that exists.
        MakeLog(path);
        LogWindow.Show(path, title, () => path, RunsFor(path));
    }
    /// <summary>For the main log and the Notes log, a look at the runs of that kind going on now;
    /// null for any other log.</summary>
    static Func<IReadOnlyList<RunSeen>?>? RunsFor(string path)
    {
        // Case is ignored: the main log gives false, the Notes log true, and any other log null.
        bool? notes = string.Equals(path, PairRunner.DefaultMainLog, StringComparison.OrdinalIgnoreCase) ? false
            : string.Equals(path, NotesSync.DefaultLog, StringComparison.OrdinalIgnoreCase) ? true : null;
        // Any other log gets no live runs.
        if (notes is not { } n) return null;
        var files = AppState.Current.Files;
        // Loads the agent's status each time the window asks.
        return () => LiveRuns.Look(files, AgentStatus.Load(), n);
    }
    /// <summary>Open today's log, or yesterday's while today's file doesn't exist.</summary>
    public static void OpenTodaysLog()
    {
        // Today's file is made up front.
        MakeLog(Log.FileFor(DateTime.Now));
        LogWindow.Show("today", "Today's Log", () =>
        {
            var now = DateTime.Now;
            string today = Log.FileFor(now), yesterday = Log.FileFor(now.AddDays(-1));
            // Chosen again each time the window asks, so the view follows the date past midnight.
            return !File.Exists(today) && File.Exists(yesterday) ? yesterday : today;
        });
    }
    /// <summary>Makes the log's folder and an empty log file when there's none yet.</summary>
    static void MakeLog(string path)
    {
        // Appending nothing creates a missing file and leaves an existing one untouched.
        try { Directory.CreateDirectory(Path.GetDirectoryName(path)!); if (!File.Exists(path)) File.AppendAllText(path, ""); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Log.Write("app", $"couldn't make {path}: {e.Message}"); }
    }
    public static void OpenFile(string path)
    {
        // The shell opens the file with the program associated with its type.
        try { var psi = new ProcessStartInfo(path) { UseShellExecute = true }; Process.Start(psi)?.Dispose(); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException) { Log.Write("app", $"couldn't open {path}: {e.Message}"); }
    }
}
