/*
 * Keeps the lines a log window shows and says how that list changes, as LogEdit values the window
 * applies in order to its own collection. The list is the main log's lines, then one part per
 * running job with the lines of that job's own log. Main and Part take the batches the followers
 * read, Look takes the jobs running now and starts or stops their followers through the callbacks,
 * and a job that ended keeps its part until its lines turn up in the main log (the agent adds a
 * run's whole log there when it ends) or a few seconds pass. While the reader has paused the book,
 * changes are held back and counted, and Follow hands them on at once; when too many pile up they
 * are dropped and the logs are read afresh. Lines replaced by equal lines, on a reset or when a
 * part joins the main log, are remembered so the window can keep them selected (HandedTo).
 * Everything runs on the window's thread.
 */
using NasSync.Core;

namespace NasSync.App;

/// <summary>
/// The shown lines of one log window, with the lines of the jobs still running below the main log.
/// </summary>
internal sealed class LogBook<T> where T : class
{
    /// <summary>How long the part of a job that ended waits for its lines to reach the main log.</summary>
    private static readonly TimeSpan Linger = TimeSpan.FromSeconds(5);
    /// <summary>How long replaced lines are remembered for HandedTo.</summary>
    private static readonly TimeSpan Handing = TimeSpan.FromSeconds(10);

    private readonly Func<T, string> _text;
    private readonly Func<string, bool, T> _make;
    private readonly int _most, _keep, _partMost, _partKeep;
    private readonly Action<string, int, string> _followRun;
    private readonly Action<string> _stopRun;
    private readonly Action<int> _followLog;

    /// <summary>Main log lines first (_mainCount of them), then each part's lines in _parts order.</summary>
    private readonly List<T> _shown = [];
    private int _mainCount;
    private readonly List<JobLines> _parts = [];
    /// <summary>The jobs whose logs are followed now, by id; changed at once, even while paused.</summary>
    private readonly Dictionary<string, Run> _runs = new(StringComparer.Ordinal);
    /// <summary>Changes held back while paused, in the order they came.</summary>
    private readonly List<Action<List<LogEdit<T>>>> _held = [];
    private int _heldLines;
    /// <summary>True when held changes were dropped, so Follow reads everything afresh.</summary>
    private bool _stale;
    private int _gen;
    private int _runGen;
    private Dictionary<T, T> _handed = new(ReferenceEqualityComparer.Instance);
    private DateTime _handedAt;

    /// <summary>A job whose log is followed: its id, its run log and the generation of its follower.</summary>
    private sealed record Run(string Id, string Log, int Gen);

    /// <summary>A job's lines in the list: how many, and when the job was seen to end.</summary>
    private sealed class JobLines(string id)
    {
        public string Id { get; } = id;
        public int Count { get; set; }
        public DateTime? Ended { get; set; }
    }

    /// <summary>
    /// text reads a line's words and make turns words into a line (quiet: a note of the book's own).
    /// most and keep bound the main log's lines: past most, the oldest go until keep are left;
    /// partMost and partKeep do the same for each job. followRun, stopRun and followLog start and
    /// stop the followers, each with the generation its batches must carry.
    /// </summary>
    public LogBook(Func<T, string> text, Func<string, bool, T> make, int most, int keep, int partMost, int partKeep,
        Action<string, int, string> followRun, Action<string> stopRun, Action<int> followLog)
    {
        _text = text;
        _make = make;
        _most = most;
        _keep = Math.Min(keep, most);
        _partMost = partMost;
        _partKeep = Math.Min(partKeep, partMost);
        _followRun = followRun;
        _stopRun = stopRun;
        _followLog = followLog;
    }

    /// <summary>The lines as the window shows them, after the edits handed out so far.</summary>
    public IReadOnlyList<T> Shown => _shown;

    /// <summary>False while the reader has paused the book; changes then wait for Follow.</summary>
    public bool Following { get; private set; } = true;

    /// <summary>How many new lines wait below while paused.</summary>
    public int NewBelow => _heldLines;

    /// <summary>True when more came in while paused than is kept, so Follow reads the logs afresh.</summary>
    public bool Over => _stale;

    /// <summary>How many lines of the main log are shown.</summary>
    public int LogCount => _mainCount;

    /// <summary>True when the main log's earlier lines are left out.</summary>
    public bool Cut { get; private set; }

    /// <summary>
    /// Counts each start and stop of a job's follower, so an answer about the running jobs asked
    /// before a change can be told from one asked after it.
    /// </summary>
    public int Made { get; private set; }

    /// <summary>The status line's words.</summary>
    public string Bar(bool following)
    {
        if (following && Following) return "Following new lines";
        if (_stale) return "Paused · many new lines; Jump to End reads the log again";
        return _heldLines > 0 ? "Paused · " + StatusRules.Count(_heldLines, "new line") + " below" : "Paused";
    }

    /// <summary>The footer's words; open names the button that shows the whole file.</summary>
    public string Footer(string open) => Cut
        ? $"The last {_mainCount:N0} lines of the log. {open} shows all of it."
        : StatusRules.Count(_mainCount, "line");

    /// <summary>Holds changes back until Follow.</summary>
    public void Pause() => Following = false;

    /// <summary>
    /// Follows again: the edits held back while paused, or, when they were dropped, a new start
    /// that reads every log afresh.
    /// </summary>
    public List<LogEdit<T>> Follow()
    {
        var edits = new List<LogEdit<T>>();
        Following = true;
        if (_stale)
        {
            _stale = false;
            _held.Clear();
            _heldLines = 0;
            // Everything is read again: the main log and each running job's log, each under a new
            // generation so a batch already on its way is not taken.
            _shown.Clear();
            _mainCount = 0;
            _parts.Clear();
            Cut = false;
            edits.Add(new LogEdit<T>(LogEditKind.Reset, 0, 0, null));
            _followLog(++_gen);
            foreach (var run in _runs.Values.ToList())
            {
                _parts.Add(new JobLines(run.Id));
                var again = run with { Gen = ++_runGen };
                _runs[run.Id] = again;
                _followRun(again.Id, again.Gen, again.Log);
                Made++;
            }
            return edits;
        }
        foreach (var change in _held) change(edits);
        _held.Clear();
        _heldLines = 0;
        return Done(edits);
    }

    /// <summary>
    /// A batch of the main log. fresh replaces every main line, and cut says the file's start was
    /// left out. on, when known, is the jobs running as the batch was read, asked when Made was
    /// made: it starts and stops followers unless they changed since.
    /// </summary>
    public List<LogEdit<T>> Main(int gen, List<T> lines, bool fresh, bool cut, IReadOnlyList<RunSeen>? on, int made)
    {
        var edits = new List<LogEdit<T>>();
        if (gen != _gen) return edits;
        if (fresh && on != null && made == Made) Runs(on, DateTime.UtcNow, edits);
        Do(edits, lines.Count, e =>
        {
            if (fresh) MainAgain(lines, cut, e);
            else MainMore(lines, e);
        });
        return Done(edits);
    }

    /// <summary>
    /// A batch of a job's log. fresh replaces the part's lines; when it is also cut, the part
    /// starts with the log's first line (first, when it could be read) and a note that lines
    /// were left out.
    /// </summary>
    public List<LogEdit<T>> Part(string id, int gen, List<T> lines, bool fresh, bool cut, string? first)
    {
        var edits = new List<LogEdit<T>>();
        if (!_runs.TryGetValue(id, out var run) || run.Gen != gen) return edits;
        Do(edits, lines.Count, e =>
        {
            var part = _parts.Find(p => p.Id == id);
            if (part == null)
            {
                part = new JobLines(id);
                _parts.Add(part);
            }
            int start = Start(part);
            var add = lines;
            if (fresh)
            {
                Remove(start, part.Count, e);
                part.Count = 0;
                if (cut)
                {
                    add = new List<T>(lines.Count + 2);
                    if (!string.IsNullOrEmpty(first)) add.Add(_make(first, false));
                    add.Add(_make("…  earlier lines of this run are in its log", true));
                    add.AddRange(lines);
                }
            }
            Insert(start + part.Count, add, e);
            part.Count += add.Count;
            // A long run keeps only its newest lines.
            if (part.Count > _partMost)
            {
                int drop = part.Count - _partKeep;
                Remove(start, drop, e);
                part.Count -= drop;
            }
        });
        return Done(edits);
    }

    /// <summary>
    /// The jobs running now: a new one has its log followed, and one that ended stops being
    /// followed. Its part stays a few seconds for its lines to reach the main log. A list the
    /// agent's status couldn't vouch for (LiveRuns.Known) changes nothing.
    /// </summary>
    public List<LogEdit<T>> Look(IReadOnlyList<RunSeen> seen, DateTime now)
    {
        var edits = new List<LogEdit<T>>();
        // Without a fresh word from the agent nothing is known to have started or ended.
        if (!LiveRuns.Known(seen)) return edits;
        Runs(seen, now, edits);
        // Parts of jobs that ended and whose lines never showed up in the main log go in time.
        Do(edits, 0, e =>
        {
            foreach (var part in _parts.Where(p => p.Ended is { } ended && now - ended >= Linger).ToList())
                Drop(part, null, e);
        });
        return Done(edits);
    }

    /// <summary>The line that took this one's place, when it was replaced by an equal line lately.</summary>
    public T? HandedTo(T line)
    {
        // Followed along, as a line may be replaced again; a few steps are enough.
        T? to = null;
        for (int i = 0; i < 8 && _handed.TryGetValue(to ?? line, out var next); i++) to = next;
        return to;
    }

    /// <summary>
    /// A reset makes the window copy Shown as it is after every change, so a list holding one
    /// becomes that reset alone.
    /// </summary>
    private static List<LogEdit<T>> Done(List<LogEdit<T>> edits) =>
        edits.Exists(e => e.Kind == LogEditKind.Reset) ? [new LogEdit<T>(LogEditKind.Reset, 0, 0, null)] : edits;

    /// <summary>Starts and stops followers to match the jobs seen running.</summary>
    private void Runs(IReadOnlyList<RunSeen> seen, DateTime now, List<LogEdit<T>> edits)
    {
        var on = new HashSet<string>(StringComparer.Ordinal);
        foreach (var s in seen)
        {
            if (!on.Add(s.Id)) continue;
            if (_runs.TryGetValue(s.Id, out var run) && string.Equals(run.Log, s.Log, StringComparison.OrdinalIgnoreCase))
                continue;
            var started = new Run(s.Id, s.Log, ++_runGen);
            _runs[s.Id] = started;
            _followRun(started.Id, started.Gen, started.Log);
            Made++;
            // A job that runs again before its last part went starts a part of its own.
            Do(edits, 0, e =>
            {
                var old = _parts.Find(p => p.Id == s.Id);
                if (old != null) Drop(old, null, e);
            });
        }
        foreach (var id in _runs.Keys.Where(id => !on.Contains(id)).ToList())
        {
            _runs.Remove(id);
            _stopRun(id);
            Made++;
            Do(edits, 0, e =>
            {
                var part = _parts.Find(p => p.Id == id && p.Ended == null);
                if (part == null) return;
                part.Ended = now;
                // An ended job with nothing to show has nothing to wait for.
                if (part.Count == 0) Drop(part, null, e);
            });
        }
    }

    /// <summary>
    /// Applies a change now while following; while paused, holds it for Follow and counts its
    /// lines, dropping everything held once more lines wait than the main log keeps.
    /// </summary>
    private void Do(List<LogEdit<T>> edits, int lines, Action<List<LogEdit<T>>> change)
    {
        if (Following)
        {
            change(edits);
            return;
        }
        if (_stale) return;
        _held.Add(change);
        _heldLines += lines;
        if (_heldLines > _most)
        {
            _stale = true;
            _held.Clear();
        }
    }

    /// <summary>Every main line replaced by the batch, with the old ones handed to equal new ones.</summary>
    private void MainAgain(List<T> lines, bool cut, List<LogEdit<T>> edits)
    {
        var kept = lines.Count > _most ? lines.GetRange(lines.Count - _keep, _keep) : lines;
        Hand(_shown.GetRange(0, _mainCount), kept);
        _shown.RemoveRange(0, _mainCount);
        _shown.InsertRange(0, kept);
        _mainCount = kept.Count;
        Cut = cut || kept.Count < lines.Count;
        edits.Add(new LogEdit<T>(LogEditKind.Reset, 0, 0, null));
    }

    /// <summary>New main lines at the main log's end; parts whose lines they hold go.</summary>
    private void MainMore(List<T> lines, List<LogEdit<T>> edits)
    {
        if (lines.Count == 0) return;
        Insert(_mainCount, lines, edits);
        _mainCount += lines.Count;
        // A run that ended joins the main log whole: its part is recognised by its last line.
        var texts = new HashSet<string>(lines.Select(_text), StringComparer.Ordinal);
        foreach (var part in _parts.Where(p => p.Ended != null && p.Count > 0).ToList())
            if (texts.Contains(_text(_shown[Start(part) + part.Count - 1])))
                Drop(part, lines, edits);
        if (_mainCount > _most)
        {
            int drop = _mainCount - _keep;
            Remove(0, drop, edits);
            _mainCount -= drop;
            Cut = true;
        }
    }

    /// <summary>Takes a part out; its lines are handed to equal lines of into, when given.</summary>
    private void Drop(JobLines part, List<T>? into, List<LogEdit<T>> edits)
    {
        int start = Start(part);
        if (into != null) Hand(_shown.GetRange(start, part.Count), into);
        Remove(start, part.Count, edits);
        _parts.Remove(part);
    }

    /// <summary>Remembers, for each old line, the first unused new line with the same words.</summary>
    private void Hand(List<T> old, List<T> now)
    {
        var stamp = DateTime.UtcNow;
        if (stamp - _handedAt > Handing) _handed = new(ReferenceEqualityComparer.Instance);
        _handedAt = stamp;
        if (old.Count == 0 || now.Count == 0) return;
        var free = new Dictionary<string, Queue<T>>(StringComparer.Ordinal);
        foreach (var line in now)
        {
            var words = _text(line);
            if (!free.TryGetValue(words, out var queue)) free[words] = queue = new Queue<T>();
            queue.Enqueue(line);
        }
        foreach (var line in old)
            if (free.TryGetValue(_text(line), out var queue) && queue.Count > 0)
                _handed[line] = queue.Dequeue();
    }

    /// <summary>Where a part's lines start in the list.</summary>
    private int Start(JobLines part)
    {
        int at = _mainCount;
        foreach (var p in _parts)
        {
            if (p == part) break;
            at += p.Count;
        }
        return at;
    }

    /// <summary>Puts lines into the list at a place, and says so in an edit.</summary>
    private void Insert(int at, List<T> lines, List<LogEdit<T>> edits)
    {
        if (lines.Count == 0) return;
        _shown.InsertRange(at, lines);
        edits.Add(new LogEdit<T>(LogEditKind.Insert, at, lines.Count, lines.ToArray()));
    }

    /// <summary>Takes lines out of the list from a place, and says so in an edit.</summary>
    private void Remove(int at, int count, List<LogEdit<T>> edits)
    {
        if (count <= 0) return;
        _shown.RemoveRange(at, count);
        edits.Add(new LogEdit<T>(LogEditKind.Remove, at, count, null));
    }
}
