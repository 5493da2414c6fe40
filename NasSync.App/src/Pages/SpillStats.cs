/*
 * Builds the per-pair spill figures that the fill cards read, and keeps a parsed copy of this
 * machine's spill log. Load rebuilds the days, wait reasons, cloud-only totals and run stats, but
 * only when the pairs, the last file entry or the date change, or once a minute has passed. It
 * then always calls ReadLog. ReadLog stamps the log file, parses it on a worker thread and posts
 * the result back to the dispatcher queue it captured. There it replaces Files and raises Changed
 * only if the content differs. The remaining helpers turn these figures into colours, labels,
 * over-limit checks and dashboard bars.
 */
using Microsoft.UI.Dispatching;
using NasSync.Core;
using NasSync.Core.Status;
using NasSync.Core.Sync;
using Windows.UI;

namespace NasSync.App.Pages;

// Storage-fill gauges, fed by the spill verdicts.
//
// The idle pass records its verdicts to `spilled_to_nas.log` in the
// logs folder; the files listed there are read off the UI thread.
internal static class SpillStats
{
    // Raised on the UI thread when the load lands, so cards already
    // on screen can refresh their verdict.
    public static event Action? Changed;

    public static bool ShowHow { get; set; }

    // Spill days per cloud or limited pair, built on load so a hover
    // never recomputes them.
    public static Dictionary<string, List<SpillDay>> Days { get; private set; } = [];

    // Pairs whose verdict names why this idle pass wrote nothing.
    public static Dictionary<string, SpillWait> Waits { get; private set; } = [];

    // Pairs whose last log held verdicts but no bytes were sent, the
    // cloud folder agreeing with the NAS.
    public static Dictionary<string, (int Files, long Bytes)> CloudOnly { get; private set; } = [];

    // What each pair's last spill handed to the NAS, in words; pairs that never spilled have no key.
    public static Dictionary<string, string> Handed { get; private set; } = [];

    // Per-run stats for the limited pairs.
    public static List<SpillRunStat> Runs { get; private set; } = [];

    // Spill verdicts this machine wrote, read off its own log.
    public static List<SpilledFile> Files { get; private set; } = [];

    public static string LogPath =>
        Path.Combine(AppPaths.LogsFolder, "spilled_to_nas.log");

    /// <summary>
    /// The minimum time and the empty key make the very first Load rebuild everything.
    /// </summary>
    private static DateTime _loadedAt = DateTime.MinValue;
    private static string _loadKey = "";

    /// <summary>
    /// A pair that is neither cloud nor limited has no entry, so it gets an empty list rather than
    /// null.
    /// </summary>
    public static List<SpillDay> Of(string id) =>
        Days.TryGetValue(id, out var v) ? v : [];

    public static List<SpillDay> Of(IEnumerable<Pair> pairs) =>
        [.. pairs.SelectMany(p => Of(p.Id))];

    // Read once per settings change and drive change, not per refresh.
    public static void Load(AppState st)
    {
        // The key joins each pair's id, local path, limit and the first item of its last file
        // entry, then adds today's date, so any pair edit, new file entry or midnight forces a
        // rebuild.
        var key = string.Join("|", st.Settings.FileSync.Pairs.Select(p =>
            $$"""{{p.Id}},{{p.Local}},{{p.Limit}},{{st.Files.Last(p.Id)?.Item1}}""")
            .Append($"{DateTime.Today}"));
        // The fill dots re-key every ten seconds against an unchanged log
        // and pairs, and each rebuild made three full passes over it,
        // one per visible pair, on the UI thread. Within a minute a fill
        // the cards already hold reads as well as a fresh one; exact work
        // still runs the instant the file or a pair changes.
        if (key != _loadKey || DateTime.UtcNow - _loadedAt > TimeSpan.FromSeconds(60))
        {
            // Both are set before the rebuild, so every call in the next 60 seconds with the same
            // key skips the work.
            _loadKey = key;
            _loadedAt = DateTime.UtcNow;
            // Cloud and limited pairs only: dormant pairs live on the NAS,
            // so spilling to them is expected. Days is replaced wholesale,
            // never mutated, so a hover holding one still reads it whole.
            Days = st.Settings.FileSync.Pairs
                .Where(p => p.Limit.Length > 0
                    || CloudDrives.Service(p.Local, null, null) is not null)
                .ToDictionary(p => p.Id, p => FillSpill.Days(st.Files, p.Id));
            // Waits, CloudOnly and Runs cover limited pairs only, unlike Days, which also takes
            // cloud pairs.
            var pairs = st.Settings.FileSync.Pairs
                .Where(p => p.Limit.Length > 0).ToList();
            // Pairs with a null wait are dropped, so a missing key means no reason was recorded.
            Waits = pairs.Select(p => (p.Id, Wait: FillSpill.Wait(st.Files, p.Id)))
                .Where(x => x.Wait != null)
                .ToDictionary(x => x.Id, x => x.Wait!);
            Handed = st.Settings.FileSync.Pairs.Select(p => (p.Id, Last: FillSpill.LastMove(st.Files, p.Id)))
                .Where(x => x.Last != null)
                .ToDictionary(x => x.Id, x => $"{Words.StorageWarning} {x.Last!.Value.Files} files ({SpillData.Text(x.Last.Value.Bytes)})");
            CloudOnly = pairs.Select(p => (p.Id, Stat: FillSpill.CloudOnly(st.Files, p.Id)))
                .Where(x => x.Stat != null)
                .ToDictionary(x => x.Id, x => x.Stat!.Value);
            Runs = FillSpill.Runs(
                FillSpill.RunsFile(Path.Combine(AppPaths.DataFolder, "Stats")), pairs.Select(p => p.Id));
        }
        // Settings read again hold new pairs, so each gets its storage status even when the rebuild was skipped.
        foreach (var p in st.Settings.FileSync.Pairs) p.StorageStatus = Handed.GetValueOrDefault(p.Id);
        // This runs even when the rebuild was skipped, because the log's own stamp decides whether
        // it is re-read.
        ReadLog();
    }

    // The log is small, but a read can still stall, and this runs on the
    // UI thread.
    private static bool _reading;
    /// <summary>
    /// Set only after a successful read, so a failed read is retried on the next Load.
    /// </summary>
    private static string _logStamp = "";

    private static void ReadLog()
    {
        string path = LogPath;
        string stamp;
        try
        {
            var info = new FileInfo(path);
            // The stamp includes today's date, so an unchanged log is still re-read after
            // midnight, when the 90-day window moves. A missing file stamps as "none".
            stamp = info.Exists
                ? $"{info.Length}|{info.LastWriteTimeUtc.Ticks}|{DateTime.Today:yyyyMMdd}" : "none";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // If the file can't be inspected, the previous Files stay as they are.
            return;
        }
        // Only one read runs at a time. A change that lands mid-read is picked up by a later Load.
        if (stamp == _logStamp || _reading)
            return;
        _reading = true;
        // The queue is captured here because inside Task.Run the worker thread would have no
        // dispatcher queue of its own.
        var queue = DispatcherQueue.GetForCurrentThread();
        // Today minus 89 days gives a window of 90 calendar days, today included. The invariant
        // culture keeps the format fixed.
        string since = DateTime.Today.AddDays(-89).ToString("yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture);
        Task.Run(() =>
        {
            List<SpilledFile>? read = null;
            try
            {
                if (File.Exists(path))
                {
                    // Sharing read-write and delete lets the writer keep appending to or replacing
                    // the log while it is read.
                    using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete);
                    using var r = new StreamReader(fs);
                    read = SpillData.Spilled(r.ReadToEnd(), since);
                }
                else
                    read = [];
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            void Apply()
            {
                _reading = false;
                if (read == null)
                    return;
                _logStamp = stamp;
                // It is read when not shown too, so the verdicts are
                // already parsed when the token is switched on.
                if (!read.SequenceEqual(Files))
                {
                    Files = read;
                    Changed?.Invoke();
                }
            }
            // With no queue, or when posting fails, Apply runs right on the worker thread.
            if (queue == null || !GuardedQueue.Post(queue, Apply))
                Apply();
        });
    }

    // Rotating hues: neighbours always read as different.
    private static readonly string[] Palette =
    [
        "MacTeal", "MacBlue", "MacPurple", "MacMint",
        "MacIndigo", "MacCyan", "MacBrown", "MacGray",
    ];

    /// <summary>
    /// The index wraps, so 9 picks Palette[1], the same as 1.
    /// </summary>
    public static Color ColorAt(int i) => Mac.C(Palette[i % Palette.Length]);

    // Drive-name labels, deferred to the shared rule so every page
    // labels alike.
    public static Dictionary<string, string> Names(IEnumerable<Pair> drives) =>
        Core.Status.Activity.Names(drives);

    public static string Service(Pair p) =>
        CloudDrives.Service(p.Local, null, null) ?? "Cloud drive";

    // Over the line rather than at it: "full" means past the limit less
    // its zero-free reserve.
    public static bool Over(Pair p, long? used) =>
        p.LimitGB is var (gb, zero) && used is long u
        && u > (gb - zero) * 1073741824.0;

    /// <summary>
    /// The value is capped at 150 so one overfull pair can't stretch the bars. Pairs with no limit
    /// show a dash, and over-limit pairs are tinted orange.
    /// </summary>
    public static List<Dash.Bar> FullBars(IEnumerable<Pair> drives, AppState st) =>
        drives.Select(p =>
        {
            long? used = FillSpill.Used(st.Files, p.Id);
            double? pct = p.LimitGB is var (gb, zero)
                ? SpillData.Fullness(used, gb, zero) : null;
            return new Dash.Bar(
                p.DisplayName,
                Math.Min(pct ?? 0, 150),
                pct is double f ? $"{Math.Round(f):0}%" : "—",
                Over(p, used) ? Mac.C("MacOrange") : FileSyncPage.CloudTint(Service(p)),
                100,
                "\uE753");
        }).ToList();

    /// <summary>
    /// A pair with no recorded wait passes null for its wait reason.
    /// </summary>
    public static string Short(Pair p, AppState st) =>
        FillSpill.Short(p, st.Settings.FileSync.Pairs,
            FillSpill.Used(st.Files, p.Id), Waits.GetValueOrDefault(p.Id));
}
