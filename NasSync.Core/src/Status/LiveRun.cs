/*
 * Tracks a running sync and puts it into words. LiveTracker is fed from the agent's output under
 * one lock. Planned grows the copy count, Line handles [BGN]/[END] markers and clears the current
 * item, and Progress handles whole-file "done total name" lines. Blocks and BlocksDone handle
 * block-level copies, whose sent bytes differ from their file position. Each report may add a
 * timestamped sample of cumulative bytes sent, and Snapshot turns the counters and the oldest
 * sample still in the window into a LiveRun, which maps a phase string and those numbers to
 * dialog, taskbar and speed words.
 */
using System.Text.Json.Serialization;

namespace NasSync.Core.Status;

/// <summary>
/// A sync in progress: which pair, how far it's got, and what's being copied now.
/// </summary>
public sealed record LiveRun
{
    /// <summary>
    /// Copied from the tracker's constructor argument; nothing in the tracker changes it.
    /// </summary>
    public DateTime StartedUtc { get; init; }

    /// <summary>Copies decided on.</summary>
    public int Planned { get; init; }

    /// <summary>Copies begun, including the one on screen.</summary>
    public int Begun { get; init; }

    /// <summary>Whatever's on screen: a relative path inside a pair, or a short phrase like "Locating sources…".</summary>
    public string Item { get; init; } = "";

    /// <summary>How much of the item on screen is copied, and how much of it there is.</summary>
    public long ItemDone { get; init; }
    /// <summary>
    /// Zero means there's no size to measure against: Percent returns 0 and Step leaves off the
    /// percentage.
    /// </summary>
    public long ItemTotal { get; init; }

    /// <summary>What's actually sent for the item, when the file uses block copy; <c>null</c> when the whole
    /// file is sent. Lets the overall speed and count count only what left the disk, beside whatever matched.</summary>
    public long? ItemSent { get; init; }

    /// <summary>Copies finished, and what they added up to.</summary>
    public int DoneFiles { get; init; }
    /// <summary>
    /// For block copies this grows by the bytes actually sent, not by the file's size; for
    /// whole-file copies it grows by the final done figure.
    /// </summary>
    public long DoneBytes { get; init; }

    /// <summary>The transfer rate right now, MB/s: 0 until there's a figure to give.</summary>
    public double Speed { get; init; }

    /// <summary>Bytes sent: whole copies plus what's sent for the item on screen.</summary>
    [JsonIgnore] public long Copied => DoneBytes + (ItemSent ?? ItemDone);

    /// <summary>0-100 through the item on screen.</summary>
    [JsonIgnore] public int Percent => ItemTotal <= 0 ? 0 : (int)Math.Clamp(ItemDone * 100 / ItemTotal, 0, 100);

    /// <summary>The dialog's heading for a setup step that has no copies to count.</summary>
    public static string StepTitle(string phase) => phase switch
    {
        "locating" => "Connecting…",
        "checking" => "Safety check…",
        "settling" => "Finishing up…",
        "restoring" => "Restoring files…",
        "spilling" => "Fill & Spill",
        "downloading" => "Downloading…",
        "moving" => "Moving…",
        _ => "Syncing…",
    };

    /// <summary>
    /// What the dialog shows: heading and detail. The detail is the current file's own progress line, the
    /// plan's count, or a word for a setup step with nothing to count.
    /// </summary>
    public (string Title, string Detail) Step(string phase) => phase switch
    {
        "locating" => ("Connecting…", "Finding the folders and the drive or share"),
        "checking" => ("Safety check…", "Comparing the folders with the last good sync"),
        "settling" => ("Finishing up…", "A last pass for files that changed while copying"),
        "restoring" => ("Restoring files…", "Putting back what the safety check found missing"),
        "spilling" => ("Fill & Spill", "Moving the oldest files to make room"),
        "downloading" => ("Downloading…", "Downloading the files you asked for from the cloud drive, so this sync copies them"),
        "moving" => ("Moving…", "Removing files from this PC that are safely on the destination"),
        _ when Item.Length > 0 => (
            Planned > 1 ? $"Syncing {Math.Clamp(Begun, 1, Planned)} of {Planned}" : "Copying…",
            Path.GetFileName(Item) + (ItemTotal > 0 ? $" · {Percent}%" : "")),
        _ when Planned > 0 => ($"Syncing {Math.Clamp(Begun, 1, Planned)} of {Planned}", "Applying changes"),
        _ => ("Reading files…", "Looking for new and changed files on both sides"),
    };

    /// <summary>
    /// The widest a step's title gets while it's shown, for laying out space: the last copy's title grows
    /// to "of" the plan total, and that's wider than any earlier one.
    /// </summary>
    public string WidestTitle(string phase)
    {
        // Step clamps Begun into 1..Planned, so the count in the title never has more digits than
        // Planned. With Planned 12 and Begun 3, Step gives "Syncing 3 of 12" and this returns
        // "Syncing 12 of 12".
        var (title, _) = Step(phase);
        var tail = $" of {Planned}";
        // Titles without the " of N" tail come back unchanged, and so does any title when Planned
        // is 1 or less.
        return Planned > 1 && title.StartsWith("Syncing ", StringComparison.Ordinal) && title.EndsWith(tail, StringComparison.Ordinal)
            ? "Syncing " + Planned + tail
            : title;
    }

    /// <summary>
    /// What the dialog tells the taskbar button: how far along, in a word, for someone at another window
    /// who never opens the dialog.
    /// </summary>
    public string Brief(string phase) => phase switch
    {
        "locating" => "Finding the folders",
        "checking" => "Comparing with the last sync",
        "settling" => "A last pass for late changes",
        "restoring" => "Putting back missing files",
        "spilling" => "Moving the oldest files",
        "downloading" => "Getting files from the cloud",
        "moving" => "Removing this PC's copies",
        _ when Item.Length > 0 || Planned > 0 => Step(phase).Detail,
        _ => "Checking for changes",
    };

    /// <summary>Whether the step's detail is the name of the file being copied rather than a phrase.</summary>
    public bool DetailIsName(string phase) => phase switch
    {
        "locating" or "checking" or "settling" or "spilling" or "restoring" or "downloading" or "moving" => false,
        _ => Item.Length > 0,
    };

    /// <summary>How much has been sent so far, and how many files are done.</summary>
    public string SentWords()
        => Copied <= 0
            ? "Big files send only their changed blocks"
            : Words.Size(Copied) + " sent so far" + (DoneFiles > 0 ? " · " + StatusRules.Count(DoneFiles, "file") + " done" : "");

    /// <summary>About how long the item on screen has left, at the current speed; empty when that can't be told.</summary>
    public string LeftWords()
        => Speed > 0.05 && ItemTotal > ItemDone && (ItemSent ?? ItemDone) == ItemDone
            ? "about " + Words.Seconds((ItemTotal - ItemDone) / (Speed * 1048576)) + " left"
            : "";

    /// <summary>What the bar says when nothing is being copied.</summary>
    public static string BarWords(bool on, bool copied)
        => on
            ? copied ? "Nothing being copied right now" : "Nothing being copied yet"
            : "Waiting for the next run";

    /// <summary>The speed in MB/s; empty until there's a figure to give.</summary>
    public string SpeedWords()
        => Speed > 0.05
            ? Speed.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + " MB/s"
            : "";
}

/// <summary>
/// Where the agent's current run has got to, gathered from its progress lines and handed out as a
/// <see cref="LiveRun"/> with a speed over the last few seconds. Thread-safe.
/// </summary>
public sealed class LiveTracker
{
    private DateTime _startedUtc;

    /// <summary>How far back the speed reading looks: long enough to smooth a run of small files, short enough to follow a slowdown.</summary>
    public const int SpeedWindowMs = 6000;

    /// <summary>
    /// Guards every field below. Methods enter it either through EnterScope or with a lock
    /// statement, and both take this same Lock.
    /// </summary>
    private readonly Lock _lock = new();
    /// <summary>
    /// Millisecond ticks. The default, Environment.TickCount64, keeps counting whatever happens to
    /// the wall clock, so rates don't jump when the system time is set.
    /// </summary>
    private readonly Func<long> _clock;
    /// <summary>
    /// Pairs of (tick, cumulative bytes sent), oldest first, at least 500 ms apart and trimmed to
    /// SpeedWindowMs.
    /// </summary>
    private readonly Queue<(long T, long Sent)> _samples = [];
    /// <summary>
    /// _begun counts [BGN] lines; _doneFiles counts items finished through Progress or BlocksDone.
    /// </summary>
    private int _planned, _begun, _doneFiles;
    private long _doneBytes;
    private string _item = "";
    private long _itemDone, _itemTotal;
    private string? _counted;         // the finished item last counted, so a repeated line doesn't count it twice
    private bool _open;               // a BGN line opened an item that no END line has closed yet
    private bool _blocks;             // the item on screen is a block-level copy
    private long _itemSent;           // its literal bytes sent so far, while _blocks is on

    public LiveTracker(DateTime startedUtc, Func<long>? clock = null) =>
        (_startedUtc, _clock, _item) = (startedUtc, clock ?? (() => Environment.TickCount64), "");

    /// <summary>Adds to the copies planned. Can grow between copies.</summary>
    public void Planned(int items)
    {
        // Negative counts add nothing, so the plan can only grow.
        using (_lock.EnterScope())
            _planned += Math.Max(0, items);
    }

    /// <summary>
    /// One wire line, as the agent reads it (<c>BGN</c>/<c>END</c> mark an agent-pushed item). Resets the
    /// item on the way through either, so an item that never reports progress still shows its bar empty.
    /// </summary>
    public void Line(string line)
    {
        // Markers are matched ordinally, trailing space included; any other line is ignored
        // without taking the lock.
        var begins = line.StartsWith("[BGN] ", StringComparison.Ordinal);
        if (!begins && !line.StartsWith("[END] ", StringComparison.Ordinal))
            return;
        lock (_lock)
        {
            if (begins)
            {
                // A new item re-arms the duplicate guard in Progress, so a file that finishes with
                // the same name as the previous one still counts.
                _begun++;
                _counted = null;
            }
            // After [END], Progress clears a finished item's name instead of leaving it on screen.
            _open = begins;
            _item = "";
            _itemDone = _itemTotal = 0;

            // Accounting returns to whole-file mode until Blocks reports again. Dropping the
            // item's bytes here can push Sent below the oldest sample, and Snapshot clamps that to
            // zero speed.
            _blocks = false;
            _itemSent = 0;
        }
    }

    /// <summary>
    /// Rsync progress for one block-level file: its place in the file, against the bytes actually sent for
    /// it. Sampled now, so the overall speed counts what left the disk and not what matched beside it.
    /// </summary>
    public void Blocks(string item, long position, long total, long sent)
    {
        using (_lock.EnterScope())
        {
            _item = item;
            _itemTotal = Math.Max(0, total);
            // Position is clamped into 0..total, so Percent stays in range even if the reported
            // position runs past the size.
            _itemDone = Math.Clamp(position, 0, _itemTotal);
            _itemSent = Math.Max(0, sent);
            // This is set before sampling, so Sent reads the bytes actually sent rather than the
            // file position.
            _blocks = true;
            Sample(_clock());
        }
    }

    /// <summary>
    /// A block-level file just finished: whatever move follows is a rename, not a copy, so what left the disk
    /// is these bytes even though the tree now holds the whole file.
    /// </summary>
    public void BlocksDone(long sent)
    {
        using (_lock.EnterScope())
        {
            _doneFiles++;
            // Moving the item's sent bytes into the done total keeps Sent continuous: with 100
            // done and 40 sent for the item, Sent is 140 both before and after.
            _doneBytes += Math.Max(0, sent);
            _item = "";
            _itemDone = _itemTotal = 0;

            _itemSent = 0;
            _blocks = false;
            Sample(_clock());
        }
    }

    /// <summary>A "done total item" progress line. done reaching total means the item just finished and joins the done totals.</summary>
    public void Progress(string text)
    {
        // The split stops at three fields, so a name with spaces stays whole: "500 1000 My
        // File.txt" gives 500, 1000 and "My File.txt". Lines with fewer fields, non-numbers or
        // negatives are ignored.
        var f = text.Split(' ', 3);
        if (f.Length < 3 || !long.TryParse(f[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var d)
            || !long.TryParse(f[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var t) || d < 0 || t < 0)
            return;
        using (_lock.EnterScope())
        {
            // Progress is the rate's source for whole-file copies. Blocks reports it themselves, sent
            // bytes and all, and would be double-counted here with the gross file size.
            _blocks = false;
            _itemSent = 0;
            if (d >= t)
            {
                // A finished copy's "d d name" line is counted once. The next Line re-arms the guard, so two
                // different files that share a name don't suppress each other.
                if (_counted != f[2])
                {
                    // Repeated lines for the same finished name, such as "1000 1000 a.txt" twice,
                    // add 1 file and 1000 bytes only once.
                    _counted = f[2];
                    _doneFiles++;
                    _doneBytes += d;
                }
                // The finished name stays on screen while a [BGN] item is open, with a zero total
                // so no percentage shows. Outside a marker pair it is cleared.
                _item = _open ? f[2] : "";
                _itemDone = _itemTotal = 0;

                _itemSent = 0;
            }
            else
            {
                // While the item is in progress, its bytes count towards Sent through _itemDone
                // until it finishes.
                _item = f[2];
                _itemDone = d;
                _itemTotal = t;
            }
            Sample(_clock());
        }
    }

    /// <summary>
    /// Builds a copy of the counters under the lock, with a speed taken from the samples still
    /// inside the window.
    /// </summary>
    public LiveRun Snapshot()
    {
        lock (_lock)
        {
            var now = _clock();
            // Pruning against now, not against the last report, lets the speed fall to 0 once
            // nothing has been reported for longer than SpeedWindowMs.
            Prune(now);
            var sent = Sent();
            // Rate: the sent bytes at the window's oldest sample against now. A window too short to be a
            // rate says 0 and shows nothing, rather than dividing by a millisecond.
            double speed = 0;
            if (_samples.Count > 0)
            {
                var (t, base_) = _samples.Peek();
                // Example: the oldest sample is at tick 1000 with 0 bytes, and now is 5000 with
                // 8,388,608 bytes sent. That is 4 seconds, which gives 2.0 MB/s.
                var seconds = (now - t) / 1000.0;
                if (seconds >= 1)
                    speed = Math.Max(0, (sent - base_) / seconds / 1048576);
            }
            // ItemSent is null outside a block copy, so LiveRun.Copied falls back to ItemDone,
            // just as the tracker's Sent does.
            return new()
            {
                StartedUtc = _startedUtc, Planned = _planned, Begun = _begun,
                Item = _item, ItemDone = _itemDone, ItemTotal = _itemTotal,
                ItemSent = _blocks ? _itemSent : null,
                DoneFiles = _doneFiles, DoneBytes = _doneBytes, Speed = speed,
            };
        }
    }

    /// <summary>Bytes sent so far: whole copies plus what's sent for the item on screen.</summary>
    private long Sent() => _doneBytes + (_blocks ? _itemSent : _itemDone);

    /// <summary>
    /// Called only with the lock held, right after the counters change.
    /// </summary>
    private void Sample(long now)
    {
        // At most one sample per 500 ms: two reports inside one look like an instant, and Snapshot divides
        // by the window's span, so it shouldn't be half a second either.
        if (_samples.Count == 0 || now - _samples.Last().T >= 500)
            _samples.Enqueue((now, Sent()));
        Prune(now);
    }

    private void Prune(long now)
    {
        // Samples strictly older than the window are dropped; one exactly SpeedWindowMs old stays.
        while (_samples.Count > 0 && now - _samples.Peek().T > SpeedWindowMs)
            _samples.Dequeue();
    }
}
