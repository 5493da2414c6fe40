/*
 * What a Fill & Spill run leaves behind, and how the window reads it back. Per pair: the days
 * ("spilldays": day, bytes that came in, bytes spilled, files spilled, bytes on this PC after),
 * the files left only in the cloud ("cloudonly": files|bytes), the last spill ("lastmove":
 * seconds|files|bytes), and the files the owner asked to have downloaded ("download", one path a
 * line). For all pairs: one JSON line per spill run in the stats folder, and the spill log, one
 * tab-separated line per spilled file (local time, pair, size, path) that SpillData.Spilled reads.
 * Also which files a spill takes (the oldest ones, a day old at least) and a preview of it.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using NasSync.Engine;

namespace NasSync.Core.Sync;

public static partial class FillSpill
{
    /// <summary>The pair's file of spill days: one "yyyy-MM-dd TAB in TAB spilled TAB files TAB used" line a day.</summary>
    public const string DaysFile = "spilldays";

    /// <summary>The pair's file of what is only in the cloud: "files|bytes".</summary>
    public const string CloudOnlyFile = "cloudonly";

    /// <summary>The pair's file of its last spill: "seconds|files|bytes".</summary>
    public const string LastMoveFile = "lastmove";

    /// <summary>The pair's file of the files the owner asked to have downloaded, one relative path a line.</summary>
    public const string AskedFile = "download";

    /// <summary>How many days a pair's day file keeps.</summary>
    private const int DaysKept = 400;

    /// <summary>The spill runs file may reach this many lines before it is cut to <see cref="RunsKept"/>.</summary>
    private const int RunsLimit = 3000, RunsKept = 2500;

    /// <summary>How old a file must be before it spills: one changed in the last day stays.</summary>
    public const long SettledFor = 86400;

    /// <summary>How many files a preview names.</summary>
    private const int SampleSize = 5;

    private static readonly Lock Gate = new();

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    /// <summary>The spill log: every spilled file, one line each.</summary>
    public static string SpillLog => Path.Combine(AppPaths.LogsFolder, "spilled_to_nas.log");

    /// <summary>The file the spill runs are kept in, in the given stats folder.</summary>
    public static string RunsFile(string statsFolder) => Path.Combine(statsFolder, "fillspill.jsonl");

    /// <summary>The pair's spill days, oldest first; empty when it has none.</summary>
    public static List<SpillDay> Days(PairFiles files, string id)
    {
        var days = new List<SpillDay>();
        foreach (var line in files.Lines(id, DaysFile))
        {
            var f = line.Split('\t');
            if (f.Length < 4 || !DateOnly.TryParseExact(f[0], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
                || !long.TryParse(f[1], NumberStyles.None, CultureInfo.InvariantCulture, out long came)
                || !long.TryParse(f[2], NumberStyles.None, CultureInfo.InvariantCulture, out long spilled)
                || !int.TryParse(f[3], NumberStyles.None, CultureInfo.InvariantCulture, out int count))
                continue;
            long? used = f.Length > 4 && long.TryParse(f[4], NumberStyles.None, CultureInfo.InvariantCulture, out long u) ? u : null;
            days.Add(new SpillDay(day, came, spilled, count, used));
        }
        return [.. days.OrderBy(d => d.Day)];
    }

    /// <summary>
    /// Adds a run's figures to the pair's day: what came in, what spilled and how many files,
    /// and what is on this PC now.
    /// </summary>
    public static void AddDay(PairFiles files, string id, DateOnly day, long came, long spilled, int count, long used)
    {
        using (Gate.EnterScope())
        {
            var days = Days(files, id).ToDictionary(d => d.Day);
            var was = days.GetValueOrDefault(day);
            days[day] = new SpillDay(day, (was?.InBytes ?? 0) + came, (was?.Spilled ?? 0) + spilled, (was?.Files ?? 0) + count, used);
            var c = CultureInfo.InvariantCulture;
            files.Write(id, DaysFile, string.Join('\n', days.Values.OrderBy(d => d.Day).TakeLast(DaysKept).Select(d =>
                string.Join('\t', d.Day.ToString("yyyy-MM-dd", c), d.InBytes.ToString(c), d.Spilled.ToString(c), d.Files.ToString(c),
                    d.Used?.ToString(c) ?? ""))));
        }
    }

    /// <summary>
    /// The last <paramref name="n"/> days of the days given: bytes that came in, bytes spilled,
    /// files spilled, and how many days that is over (from the first day recorded when that is
    /// later, 0 with none).
    /// </summary>
    public static (double New, double Moved, int Files, int Days) Recent(IEnumerable<SpillDay> days, int n = 7)
    {
        var all = days.ToList();
        if (all.Count == 0) return (0, 0, 0, 0);
        var today = DateOnly.FromDateTime(DateTime.Now);
        var last = SpillData.Last(all, n, today);
        int over = Math.Clamp(today.DayNumber - all.Min(d => d.Day).DayNumber + 1, 1, Math.Max(n, 1));
        return (last.Sum(d => (double)d.InBytes), last.Sum(d => (double)d.Spilled), last.Sum(d => d.Files), over);
    }

    /// <summary>The files of the pair's folder that are only in the cloud, as its last spill counted them; null before one has.</summary>
    public static (int Files, long Bytes)? CloudOnly(PairFiles files, string id) =>
        files.Read(id, CloudOnlyFile)?.Split('|') is [var f, var b]
        && int.TryParse(f, NumberStyles.None, CultureInfo.InvariantCulture, out int count)
        && long.TryParse(b, NumberStyles.None, CultureInfo.InvariantCulture, out long bytes)
            ? (count, bytes) : null;

    /// <summary>When the pair last spilled, and how many files and bytes; null before it has.</summary>
    public static (DateTimeOffset At, int Files, long Bytes)? LastMove(PairFiles files, string id) =>
        files.Read(id, LastMoveFile)?.Split('|') is [var at, var f, var b]
        && long.TryParse(at, NumberStyles.None, CultureInfo.InvariantCulture, out long seconds)
        && int.TryParse(f, NumberStyles.None, CultureInfo.InvariantCulture, out int count)
        && long.TryParse(b, NumberStyles.None, CultureInfo.InvariantCulture, out long bytes)
            ? (DateTimeOffset.FromUnixTimeSeconds(seconds), count, bytes) : null;

    /// <summary>The spill runs of these pairs kept in <paramref name="file"/>, oldest first; empty when it can't be read.</summary>
    public static List<SpillRunStat> Runs(string file, IEnumerable<string> ids)
    {
        var wanted = ids.ToHashSet(StringComparer.Ordinal);
        var runs = new List<SpillRunStat>();
        try
        {
            if (SharedFile.ReadIfThere(file) is not { } text) return runs;
            foreach (var line in text.Split('\n'))
            {
                if (line.Trim().Length == 0) continue;
                try
                {
                    if (JsonSerializer.Deserialize<SpillRunStat>(line, Json) is { } run && wanted.Contains(run.Pair)) runs.Add(run);
                }
                catch (JsonException) { }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return [.. runs.OrderBy(r => r.Start)];
    }

    /// <summary>Adds a spill run to <paramref name="file"/>, cutting it back to its newest lines once it grows too long.</summary>
    public static void SaveRun(string file, SpillRunStat run)
    {
        using (Gate.EnterScope())
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                SharedFile.Append(file, JsonSerializer.Serialize(run, Json) + "\n");
                var lines = (SharedFile.ReadIfThere(file) ?? "").Split('\n').Where(l => l.Length > 0).ToList();
                if (lines.Count <= RunsLimit) return;
                SharedFile.Write(file, string.Join('\n', lines.Skip(lines.Count - RunsKept)) + "\n");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Log.Write("filesync", "a spill run's figures weren't saved: " + e.Message);
            }
        }
    }

    /// <summary>The spill log's line for one spilled file: local time, the pair, its size and its path.</summary>
    public static string SpilledLine(DateTime utc, string pair, long bytes, string rel) =>
        utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\t" + pair.Replace('\t', ' ')
        + "\t" + SpillData.Text(bytes, CultureInfo.InvariantCulture) + "\t" + rel.Replace('/', '\\');

    /// <summary>The lines of the spill log that are one pair's, or a line saying there are none.</summary>
    public static string SpilledLines(string log, string only)
    {
        var text = new StringBuilder();
        foreach (var raw in log.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.Split('\t', 4) is [_, var pair, _, _] && pair == only) text.Append(line).Append('\n');
        }
        return text.Length > 0 ? text.ToString() : $"Nothing from {only} has spilled to the NAS yet.\n";
    }

    /// <summary>
    /// Asks for files that are only in the cloud to be downloaded before the pair's next sync,
    /// so that sync copies them: added to what was asked already.
    /// </summary>
    public static void AskToDownload(PairFiles files, string id, IEnumerable<string> paths)
    {
        using (Gate.EnterScope())
        {
            var asked = files.Lines(id, AskedFile).Where(l => l.Length > 0).ToList();
            asked.AddRange(paths.Where(p => p.Length > 0 && !asked.Contains(p, StringComparer.Ordinal)));
            if (asked.Count > 0) files.Write(id, AskedFile, string.Join('\n', asked));
        }
    }

    /// <summary>
    /// The files of a folder a spill counts: every file the pair syncs, those only in the cloud
    /// too, less the ones that stay on this PC by name.
    /// Null when the folder can't be read or the look was stopped.
    /// </summary>
    internal static List<SyncedFile>? Look(string folder, IgnoreSet? skips, CancellationToken ct)
    {
        var all = new List<SyncedFile>();
        var walk = SyncedFiles.Walk(folder, "", skips ?? new IgnoreSet(), (_, e, _) => e.Kind == Kind.File && StaysByName(e.Name, e.Marks),
            found => all.AddRange(found), 8, null, null, ct, only: 0);
        return walk is null || walk.NoPc ? null : all;
    }

    /// <summary>
    /// The files a spill takes to bring <paramref name="used"/> down to <paramref name="limit"/>:
    /// the oldest first, each one a day old at least. RecentOnly when those aren't enough.
    /// </summary>
    internal static (List<SyncedFile> Take, bool RecentOnly) Pick(IEnumerable<SyncedFile> files, long used, long limit, long now)
    {
        var take = new List<SyncedFile>();
        foreach (var f in files.Where(f => f.MTime <= now - SettledFor).OrderBy(f => f.MTime).ThenBy(f => f.Rel, StringComparer.Ordinal))
        {
            if (used <= limit) break;
            take.Add(f);
            used -= f.Size;
        }
        return (take, used > limit);
    }

    /// <summary>
    /// What a spill of <paramref name="folder"/> would take at a plan of <paramref name="plan"/> GB
    /// keeping <paramref name="free"/> GB free (a GB being <paramref name="gb"/> bytes): what the
    /// folder holds, and the oldest files that would go. Null when the folder can't be read.
    /// </summary>
    public static SpillPreview? PreviewSpill(string folder, int plan, int free, IgnoreSet skips, double gb, CancellationToken ct = default)
    {
        if (Look(folder, skips, ct) is not { } files || ct.IsCancellationRequested) return null;
        long used = files.Sum(f => f.Size);
        var (take, recentOnly) = Pick(files, used, (long)((plan - free) * gb), Now);
        return new SpillPreview(used, files.Count, take.Sum(f => f.Size), take.Count, recentOnly,
            take.Count > 0 ? take.Min(f => f.MTime) : 0, take.Count > 0 ? take.Max(f => f.MTime) : 0,
            [.. take.Take(SampleSize).Select(f => (f.Rel.Replace('/', '\\'), f.Size))]);
    }
}
