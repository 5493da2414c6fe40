/*
 * Runs a batch of pairs, each on its own long-running thread, with a shared semaphore from
 * settings capping how many copy at once, and tracks every pair or reservation in one id-keyed
 * table under a lock. Before taking a slot, a pair waits for any leftover task recorded under its
 * id. Stopping a pair cancels its token, and a syncing pair also gets a timer that later abandons
 * the run and frees its slot. Ended and GiveUp race to finish an entry, and the Over flag decides
 * which one reports.
 */
using NasSync.Engine;

namespace NasSync.Core.Sync;

public sealed class FileSyncJob(PairRunner runner)
{
    private enum At
    {
        Waiting,
        Syncing,
        Held
    }

    /// <summary>
    /// One tracked run or reservation; Start, Stop and DropByChange all work on the same instance,
    /// which is why removals check reference equality.
    /// </summary>
    private sealed class Entry(string id, CancellationTokenSource cts, Pair? pair = null, JobWatch? watch = null)
    {
        public string Id => id;
        public CancellationTokenSource Cts => cts;
        public CancellationToken Token { get; } = cts.Token;
        // null for a held place
        public Pair? Pair => pair;
        public JobWatch? Watch => watch;
        public At At { get; set; }
        public bool ByChange { get; set; }
        public bool Stopped { get; set; }
        public bool Over { get; set; }
        // held only while copying
        public SemaphoreSlim? Turn { get; set; }
        public Timer? Patience { get; set; }
        // finished however it ended, so what follows is bound by it
        public TaskCompletionSource Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Completes only in Ended, after the run's thread is done; GiveUp records it as leftover
        /// so a new run of this id waits for the abandoned thread.
        /// </summary>
        public TaskCompletionSource Back { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private readonly Lock _lock = new();
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    // the gate is rebuilt only when the wanted width changes
    private readonly Lock _gateLock = new();
    private SemaphoreSlim? _gate;
    private int _gateSize;
    /// <summary>
    /// Per id, the task that must finish before that id may run or be reserved again; each task
    /// removes itself from here on completion.
    /// </summary>
    private readonly Dictionary<string, Task> _left = new(StringComparer.Ordinal);

    private SemaphoreSlim Gate(int size)
    {
        // Zero or negative gives 10000 slots, so effectively no limit; 250 becomes 100 and 4 stays
        // 4.
        size = size <= 0 ? 10000 : Math.Clamp(size, 1, 100);
        lock (_gateLock)
        {
            // A new width makes a new semaphore, and runs already started keep releasing to the
            // gate they captured.
            if (_gate is null || _gateSize != size)
            {
                _gate = new SemaphoreSlim(size);
                _gateSize = size;
            }
            return _gate;
        }
    }

    public PairRunner Runner { get; } = runner;

    /// <summary>
    /// Delay between stopping a syncing pair and the first GiveUp attempt.
    /// </summary>
    public TimeSpan GiveUpAfter { get; set; } = TimeSpan.FromSeconds(15);

    public Action? Changed { get; set; }

    /// <summary>
    /// Lock-free maximum that retries when another thread wrote in between; with target 2, value 5
    /// writes 5, and value 1 returns at once.
    /// </summary>
    private static void InterlockedMax(ref int target, int value)
    {
        int seen;
        do
        {
            seen = target;
            if (value <= seen)
                return;
        } while (Interlocked.CompareExchange(ref target, value, seen) != seen);
    }

    public bool IsRunning(string id)
    {
        lock (_lock) return _entries.ContainsKey(id);
    }

    /// <summary>
    /// Also true for held reservations, not only for copying pairs.
    /// </summary>
    public bool IsSyncing(string id)
    {
        lock (_lock) return _entries.TryGetValue(id, out var e) && e.At != At.Waiting;
    }

    public bool IsHeld(string id)
    {
        lock (_lock) return _entries.TryGetValue(id, out var e) && e.At == At.Held;
    }

    public bool AnyRunning { get { lock (_lock) return _entries.Count > 0; } }

    private List<string> Ids(Func<Entry, bool> which)
    {
        lock (_lock) return [.. _entries.Values.Where(which).Select(e => e.Id)];
    }

    public IReadOnlyCollection<string> Running => Ids(_ => true);
    public IReadOnlyCollection<string> Waiting => Ids(e => e.At == At.Waiting);
    /// <summary>
    /// Waiting entries never appear here, because Stop removes them at once.
    /// </summary>
    public IReadOnlyCollection<string> Stopping => Ids(e => e.Stopped && e.At != At.Waiting);

    // one view, one lock trip, so what the screen reads isn't three slightly different instants
    public (List<string> Running, List<string> Waiting, List<string> Stopping, List<string> LeftBehind) Now()
    {
        // Ids takes _lock again on the same thread, which Lock allows.
        lock (_lock) return (Ids(_ => true), Ids(e => e.At == At.Waiting), Ids(e => e.Stopped && e.At != At.Waiting), [.. _left.Keys]);
    }

    public IReadOnlyCollection<string> LeftBehind { get { lock (_lock) return [.. _left.Keys]; } }

    /// <summary>
    /// Fails while the id is running, waiting, held or has leftover work; while held, Start skips
    /// that id because TryAdd fails.
    /// </summary>
    public IDisposable? TryReserve(string id, out CancellationToken token)
    {
        var e = new Entry(id, new CancellationTokenSource()) { At = At.Held };
        lock (_lock)
        {
            if (_left.ContainsKey(id) || !_entries.TryAdd(id, e))
            {
                e.Cts.Dispose();
                token = default;
                return null;
            }
        }
        token = e.Cts.Token;
        // Marking Over makes a later Stop skip this entry before the id and token source are
        // freed.
        return new Release(() => { lock (_lock) { e.Over = true; _entries.Remove(id); e.Cts.Dispose(); } });
    }

    /// <summary>
    /// Clearing ByChange on a waiting entry keeps DropByChange from dropping it; anything not
    /// waiting gives false.
    /// </summary>
    public bool Joins(string id)
    {
        lock (_lock)
            if (_entries.TryGetValue(id, out var e) && e.At == At.Waiting)
            {
                e.ByChange = false;
                return true;
            }
            else return false;
    }

    // id is null for Stop all
    public IReadOnlyList<(string Id, bool GoesOn)> Stop(string? id, bool goesOn = false)
    {
        var answered = new List<(string Id, bool GoesOn)>();
        var dropped = new List<Entry>();
        lock (_lock)
            foreach (var e in _entries.Values.ToList().Where(e => !e.Over && (id is null || e.Id == id)))
            {
                answered.Add((e.Id, e.At != At.Waiting));
                // A waiting entry is reported right away; its thread then fails its wait on
                // cancellation or sees Over in MyTurn, and Ended skips a second report.
                if (e.At == At.Waiting)
                {
                    e.Stopped = true;
                    e.Over = true;
                    _entries.Remove(e.Id);
                    dropped.Add(e);
                }
                else if (!e.Stopped)
                {
                    e.Stopped = true;
                    // Only a copying pair gets the timer; a held reservation is just cancelled.
                    if (e.At == At.Syncing)
                    {
                        Runner.Files.AskToStop(e.Id);
                        e.Patience = new Timer(_ => GiveUp(e), null, GiveUpAfter, Timeout.InfiniteTimeSpan);
                    }
                }
                // Unless the pair goes on, the stopped mark stays until MyTurn removes it on the
                // next run.
                if (!goesOn && e.At != At.Held)
                    Runner.Files.MarkStopped(e.Id);
                Cancel(e);
            }
        // Reported outside the lock, so callbacks run without holding it.
        foreach (var e in dropped)
            Say(e, false);
        // Each Say already fired Changed, so this fires only when something beyond the dropped
        // entries changed.
        if (answered.Count > dropped.Count)
            Changed?.Invoke();
        return answered;
    }

    /// <summary>
    /// Drops only waiting, change-started entries whose id the predicate rejects, and returns their
    /// ids.
    /// </summary>
    public IReadOnlyList<string> DropByChange(Func<string, bool> syncs)
    {
        var dropped = new List<Entry>();
        lock (_lock)
            foreach (var e in _entries.Values.ToList().Where(e => !e.Over && e.At == At.Waiting && e.ByChange && !syncs(e.Id)))
            {
                e.Stopped = true;
                e.Over = true;
                _entries.Remove(e.Id);
                dropped.Add(e);
                Cancel(e);
            }
        foreach (var e in dropped)
            Say(e, false);
        return dropped.ConvertAll(e => e.Id);
    }

    private static void Cancel(Entry e)
    {
        try
        {
            e.Cts.CancelAsync();
        }
        catch (ObjectDisposedException)
        {
            // already released
        }
    }

    /// <summary>
    /// Runs on the timer thread: false from the runner retries every second, while true hands the
    /// still-running thread off as leftover and frees its slot for others.
    /// </summary>
    private void GiveUp(Entry e)
    {
        try
        {
            var left = Runner.GiveUp(e.Pair!, e.Token);
            lock (_lock)
            {
                // Ended already finished this entry.
                if (e.Over)
                    return;
                if (!left)
                {
                    e.Patience?.Change(TimeSpan.FromSeconds(1), Timeout.InfiniteTimeSpan);
                    return;
                }
                e.Over = true;
                Leave(e.Id, e.Back.Task);
                GiveBack(e);
            }
            Say(e, true);
        }
        catch (Exception ex)
        {
            Log.Write("filesync", $"[{e.Pair?.DisplayName}] giving up its stopped run ended with an error: {ex}");
        }
    }

    /// <summary>
    /// WhenAll joins a new task with an existing one, so both must end; the continuation removes
    /// only its own task, since a later call may have replaced it.
    /// </summary>
    private void Leave(string id, Task what)
    {
        lock (_lock)
        {
            var all = _left.TryGetValue(id, out var before) ? Task.WhenAll(before, what) : what;
            _left[id] = all;
            all.ContinueWith(_ =>
            {
                lock (_lock)
                    if (_left.TryGetValue(id, out var t) && ReferenceEquals(t, all))
                        _left.Remove(id);
                Changed?.Invoke();
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Nulling Turn makes the slot go back once, although both GiveUp and Ended call this.
    /// </summary>
    private static void GiveBack(Entry e)
    {
        e.Turn?.Release();
        e.Turn = null;
    }

    /// <summary>
    /// Callback errors are logged and swallowed, so Done is always completed and the table entry
    /// always cleared.
    /// </summary>
    private void Say(Entry e, bool started)
    {
        try
        {
            e.Watch?.Ended?.Invoke(e.Id, started);
        }
        catch (Exception ex)
        {
            Log.Write("filesync", $"[{e.Pair?.DisplayName}] what follows its run ended with an error: {ex}");
        }
        lock (_lock)
            if (_entries.TryGetValue(e.Id, out var cur) && ReferenceEquals(cur, e))
                _entries.Remove(e.Id);
        e.Done.TrySetResult();
        Changed?.Invoke();
    }

    /// <summary>
    /// Blocking form that looks up paths per id and waits for the highest code.
    /// </summary>
    public int Run(IReadOnlyList<Pair> pairs, AppSettings s, CancellationToken ct,
                   IReadOnlyDictionary<string, IReadOnlyList<string>>? paths = null, Action<string>? again = null)
        => Start(pairs, s, ct, new JobWatch
        {
            Starting = (id, _) => paths?.GetValueOrDefault(id),
            Again = again
        }).GetAwaiter().GetResult();

    /// <summary>
    /// Ids already in the table are skipped and add nothing to the result; if all are skipped the
    /// task yields 0.
    /// </summary>
    public Task<int> Start(IReadOnlyList<Pair> pairs, AppSettings s, CancellationToken ct, JobWatch watch)
    {
        int worst = 0;
        void Max(int rc) => InterlockedMax(ref worst, rc);
        // read once at the start — a change takes effect on the next run
        var gate = Gate(s.FileSync.ParallelPairs);
        var runs = new List<Task>();
        foreach (var p in pairs)
        {
            var e = new Entry(p.Id, CancellationTokenSource.CreateLinkedTokenSource(ct), p, watch)
            { ByChange = watch.ByChange.Contains(p.Id) };
            lock (_lock)
                if (!_entries.TryAdd(p.Id, e))
                {
                    e.Cts.Dispose();
                    continue;
                }
            runs.Add(e.Done.Task);
            // LongRunning because RunOne blocks on the leftover and gate waits.
            _ = Task.Factory.StartNew(() => RunOne(e, p, s, gate, Max), CancellationToken.None,
                TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }
        Changed?.Invoke();
        return Task.WhenAll(runs).ContinueWith(_ => Volatile.Read(ref worst), CancellationToken.None,
            TaskContinuationOptions.None, TaskScheduler.Default);
    }

    /// <summary>
    /// Cancellation leaves the code at 0, and any other exception lets the runner choose it; the
    /// finally always reports and ends the entry.
    /// </summary>
    private void RunOne(Entry e, Pair p, AppSettings s, SemaphoreSlim gate, Action<int> says)
    {
        int rc = 0;
        bool started = false;
        try
        {
            if (!MyTurn(e, gate))
                return;
            started = true;
            Changed?.Invoke();
            var paths = e.Watch?.Starting?.Invoke(p.Id, e.ByChange);
            rc = Runner.Run(p, s, e.Cts.Token, paths);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            rc = Runner.RunFailed(p, ex, e.Token);
        }
        finally
        {
            says(rc);
            Ended(e, started);
        }
    }

    /// <summary>
    /// Loops because a fresh leftover may be recorded while waiting; a cancelled wait throws, so
    /// RunOne ends with started false.
    /// </summary>
    private bool MyTurn(Entry e, SemaphoreSlim gate)
    {
        while (true)
        {
            Task? their;
            lock (_lock) _left.TryGetValue(e.Id, out their);
            if (their is null)
                break;
            their.Wait(e.Cts.Token);
        }
        gate.Wait(e.Cts.Token);
        lock (_lock)
        {
            // A stop or drop that came after the slot was taken gives the slot back.
            if (!e.Over)
            {
                e.Turn = gate;
                e.At = At.Syncing;
                // Clears a stopped mark left by an earlier stop.
                Runner.Files.Remove(e.Id, "stopped");
                return true;
            }
        }
        gate.Release();
        return false;
    }

    /// <summary>
    /// first is false when GiveUp or a drop already reported, so only one report and one Again ever
    /// happen.
    /// </summary>
    private void Ended(Entry e, bool started)
    {
        bool came = started && Runner.TakeAgain(e.Id);
        bool first;
        lock (_lock)
        {
            first = !e.Over;
            e.Over = true;
            e.Patience?.Dispose();
            GiveBack(e);
            if (started)
            {
                // Leftover work from the runner is recorded so the next run of this id waits for
                // it.
                var rest = Runner.TakeLeft(e.Id);
                if (rest is not null)
                    Leave(e.Id, rest);
            }
            e.Back.TrySetResult();
            e.Cts.Dispose();
        }
        if (!first)
            return;
        Say(e, started);
        // A stopped pair is never rerun, even if the runner asked for it.
        if (came && !e.Stopped)
            e.Watch?.Again?.Invoke(e.Id);
    }

    private sealed class Release(Action release) : IDisposable
    {
        private Action? _release = release;
        /// <summary>
        /// Exchange lets the action run at most once, even with concurrent Dispose calls.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
    }
}
