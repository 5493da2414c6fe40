/*
 * Judges whether each file sync pair runs too often or too long, and points at the folders behind
 * it. After every observed run, NoteRun merges the run into hourly buckets through ActivityHours
 * and Adding, and appends per-folder churn lines. Check reloads those buckets, falling back to
 * stats.csv through HoursFromStats, and passes them to Assess. For busy pairs it ranks the churn
 * folders with Folders and flags the ones the pair's exclusions already cover. The busy-since
 * marker that Check writes and removes comes back into Assess as wasBusy, which gives the verdict
 * hysteresis across calls.
 */
using System.Globalization;
using System.Text;
using NasSync.Engine;

namespace NasSync.Core.Sync;

// How often a file sync pair runs, and how much of each hour it's actually busy: per-hour buckets
// on disk (the pair's "activity" file), with stats.csv as the fallback. Plain text, one line per
// hour, so a person can read it with cat too. `busy-since` marks a pair that is currently busy.
public static class BusyPairs
{
    // How long of activity before the verdict can mean anything, and the shape of "busy": at least
    // ActivePerHour runs with changes per hour, and either
    //   - it ran OftenFactor × as often as its interval asks, while running for at least CostShare
    //     of the time;
    //   - or it ran for at least HeavyShare of the time.
    public const double LearnHours = 48;
    /// <summary>
    /// For example, with a 15-minute interval the usual rate is 4 runs per hour, so "often" means a
    /// PerHour of at least 16.
    /// </summary>
    public const double OftenFactor = 4;
    public const double ActivePerHour = 1;
    /// <summary>
    /// CostShare means 150 busy seconds per scheduled hour, and HeavyShare means 900.
    /// </summary>
    public const double CostShare = 1.0 / 24;
    public const double HeavyShare = 1.0 / 4;
    // While a pair is busy, its own shape only has to hold this much to stay busy, so the verdict
    // doesn't flap on the edge.
    public const double StayFactor = 0.8;
    /// <summary>
    /// Adding prunes to this window and the stats.csv lookback uses it, so the 168-hour week window
    /// always fits inside it.
    /// </summary>
    public const int KeepHours = 192;        // what the app keeps on disk: 8 days
    // A pair the user waved off isn't reported again for this long.
    public const double DismissDays = 7;
    /// <summary>
    /// NoteRun checks this after each append, and only a file over 512000 bytes is rewritten.
    /// </summary>
    public const long ChurnLimit = 500 * 1024;  // churn file size that triggers the day-scale rewrite
    public const int ChurnKeep = 4000;          // and how many of the last day's lines it keeps
    public const string ActivityFile = "activity";
    public const string ChurnFile = "churn";
    public const string DismissedFile = "busy-dismissed";
    public const string SinceFile = "busy-since";

    /// <summary>
    /// Every number is read and written with the invariant culture, so a locale with comma decimals
    /// can't change the file layout.
    /// </summary>
    static readonly CultureInfo C = CultureInfo.InvariantCulture;

    /// <summary>
    /// Unix seconds with a millisecond fraction; every hour bucket and churn timestamp uses this
    /// time base.
    /// </summary>
    public static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    // ---- buckets -------------------------------------------------------------------------------

    public static List<PairHour> Parse(string text)
    {
        // A line must hold exactly five space-separated fields: hour start, runs, active runs,
        // busy seconds and bytes. A malformed line is dropped on its own without failing the file,
        // and null text gives an empty list.
        var hs = new List<PairHour>();
        foreach (var line in (text ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries
          | StringSplitOptions.TrimEntries))
        {
            var main = line.Split(' ');
            if (main.Length == 5 && long.TryParse(main[0], NumberStyles.Integer, C, out var hour)
             && int.TryParse(main[1], NumberStyles.Integer, C, out var runs)
             && int.TryParse(main[2], NumberStyles.Integer, C, out var active)
             && double.TryParse(main[3], NumberStyles.Float, C, out var seconds)
             && long.TryParse(main[4], NumberStyles.Integer, C, out var bytes))
                hs.Add(new PairHour(hour, runs, active, seconds, bytes));
        }
        return hs;
    }

    /// <summary>
    /// This is the inverse of Parse, but seconds are rounded to one decimal, so a round trip loses
    /// fractions below 0.05 s.
    /// </summary>
    public static string Text(IEnumerable<PairHour> hs) =>
        string.Concat(hs.Select(h =>
          $"{h.Hour.ToString(C)} {h.Runs.ToString(C)} {h.Active.ToString(C)} " +
          $"{h.Seconds.ToString("0.0", C)} {h.Bytes.ToString(C)}\n"));

    /// <summary>
    /// Floor rather than a cast keeps times before the epoch in the right hour; for example, t =
    /// 7199.9 gives 3600.
    /// </summary>
    public static long HourStart(double t) => (long)System.Math.Floor(t / 3600) * 3600;

    /// <summary>
    /// Returns a new list and never changes the input. Buckets from before the kept window are
    /// pruned first, so the caller always gets back a trimmed history.
    /// </summary>
    public static List<PairHour> Adding(IEnumerable<PairHour> hs, double start, double seconds,
      bool active, long bytes, double now)
    {
        var h = HourStart(start);
        // With now in hour H, oldest is H minus 191 hours, so 192 buckets survive, the current one
        // included.
        var oldest = HourStart(now) - (KeepHours - 1) * 3600L;
        var byHour = hs.Where(x => x.Hour >= oldest).ToList();
        // A run that started before the window isn't recorded, but the pruned list still comes
        // back, so the caller rewrites the file trimmed.
        if (h < oldest)
            return byHour;
        var i = byHour.FindIndex(x => x.Hour == h);
        if (i >= 0)
        {
            var old = byHour[i];
            // Negative seconds or bytes are clamped to zero, so a bad measurement can't shrink a
            // bucket. FindIndex updates the first bucket with that hour.
            byHour[i] = old with { Runs = old.Runs + 1, Active = old.Active + (active ? 1 : 0),
              Seconds = old.Seconds + System.Math.Max(0, seconds),
              Bytes = old.Bytes + System.Math.Max(0, bytes) };
        }
        else
        {
            byHour.Add(new PairHour(h, 1, active ? 1 : 0, System.Math.Max(0, seconds),
              System.Math.Max(0, bytes)));
            // Sorting on insert keeps the list in hour order, and Text writes it out in that
            // order.
            byHour.Sort((a, b) => a.Hour.CompareTo(b.Hour));
        }
        return byHour;
    }

    // The hours stats.csv still remembers for one pair, the same shape: what's behind the pair's
    // own verdict when there's no per-pair activity file yet.
    public static List<PairHour> HoursFromStats(IEnumerable<RunRecord> runs, string id)
    {
        // Runs are bucketed by their start hour only, so a long run that crosses an hour counts
        // entirely in the hour it began.
        var byHour = new Dictionary<long, PairHour>();
        foreach (var r in runs.Where(r => r.Pair == id))
        {
            // StartUtc is taken as UTC whatever its Kind, so an unspecified DateTime isn't shifted
            // by the local offset.
            var hour = HourStart(new DateTimeOffset(
              DateTime.SpecifyKind(r.StartUtc, DateTimeKind.Utc)).ToUnixTimeSeconds());
            var cur = byHour.TryGetValue(hour, out var old) ? old : new PairHour(hour, 0, 0, 0, 0);
            byHour[hour] = cur with { Runs = cur.Runs + 1,
              Active = cur.Active + (r.Files + r.Deletes > 0 ? 1 : 0),
              Seconds = cur.Seconds + System.Math.Max(0, r.Seconds),
              Bytes = cur.Bytes + System.Math.Max(0, r.Bytes) };
        }
        // Sorted by hour to match the order that Parse and Adding keep.
        return byHour.Values.OrderBy(x => x.Hour).ToList();
    }

    // ---- the verdict ---------------------------------------------------------------------------

    // How many hours a day the pair's sync window covers, at least one; no window means all 24.
    public static double DayHours(string syncHours)
    {
        // A window that doesn't parse counts as the whole day.
        var w = Schedule.ParseHours(syncHours ?? "");
        if (w is not (var s, var e))
            return 24;
        // An end at or before the start wraps past midnight: start 1320 and end 360 give 1440 −
        // 1320 + 360 = 480 minutes, which is 8 hours. Equal ends give 24 hours, and anything under
        // an hour is raised to 1.
        return System.Math.Max(1.0, (s < e ? e - s : 1440 - s + e) / 60.0);
    }

    // days: how many days of the week the pair runs, between 1 and 7; together with the window's
    // hours it scales the hours the pair could have been running. wasBusy is the caller's memory of
    // the last verdict: a pair that's already busy only has to hold StayFactor of the shape.
    public static BusyVerdict Assess(IReadOnlyList<PairHour> hs, int interval, string syncHours,
      double now, bool wasBusy = false, int days = 7)
    {
        // Runs per hour the schedule asks for, with any interval under 60 s treated as 60 s; for
        // example, a 300 s interval gives 12.
        var usual = 3600.0 / System.Math.Max(60, interval);
        var cur = HourStart(now);
        // Fraction of wall-clock time the pair may run: an 8-hour window on 5 days gives 8/24 ×
        // 5/7 ≈ 0.238.
        var share = DayHours(syncHours) / 24 * System.Math.Clamp(days, 1, 7) / 7;
        // Buckets later than the current hour are ignored.
        var past = hs.Where(h => h.Hour <= cur).ToList();
        if (past.Count == 0)
            return new BusyVerdict { Learning = true, LearnHoursLeft = LearnHours, UsualPerHour = usual };
        // first anchors the learning period, and it keeps both windows from reaching back before
        // the earliest recorded hour.
        var first = past.Min(h => h.Hour);
        PairActivity LastHours(int hours)
        {
            // The window covers the current hour plus the hours − 1 before it, so LastHours(24) spans
            // 23 full hours plus the partial current one.
            var from = System.Math.Max(first, cur - (hours - 1) * 3600L);
            var b = past.Where(h => h.Hour >= from).ToList();
            return new PairActivity
            {
                Runs = b.Sum(h => h.Runs),
                Active = b.Sum(h => h.Active),
                Seconds = b.Sum(h => h.Seconds),
                Bytes = b.Sum(h => h.Bytes),
                // Averaged over the hours the window spans, never less than one, and only the
                // share of them the pair is scheduled to run.
                Hours = (System.Math.Max(1.0, (now - from) / 3600) * share)
            };
        }
        var verdict = new BusyVerdict
        {
            Day = LastHours(24),
            Week = LastHours(168),
            UsualPerHour = usual
        };
        // Span is measured from the start of the earliest bucket. Under 48 hours, both windows are
        // still returned, but Busy stays false.
        var span = (now - first) / 3600;
        if (span < LearnHours)
            return verdict with { Learning = true, LearnHoursLeft = LearnHours - span };
        // While busy, either window only has to hold StayFactor of the shape it started on.
        var k = wasBusy ? StayFactor : 1;
        // Take a full-day pair with a usual rate of 4 and a day window of 24 Hours. A pair not yet
        // busy needs 24 active runs, and either a PerHour of 16 with 3600 busy seconds, or 21600
        // busy seconds on its own. With k = 0.8 those limits become 19.2 active runs, 12.8 per
        // hour with 2880 s, or 17280 s.
        bool Is(PairActivity a) => a.Active >= k * a.Hours * ActivePerHour
          && (a.PerHour >= k * OftenFactor * usual && a.Seconds >= k * CostShare * a.Hours * 3600
           || a.Seconds >= k * HeavyShare * a.Hours * 3600);
        // Both the day window and the week window must qualify, so one heavy day doesn't make a
        // pair busy, and one quiet day ends the busy state.
        return verdict with { Busy = Is(verdict.Day) && Is(verdict.Week) };
    }

    // ---- where the time goes --------------------------------------------------------------------

    // Names that are tooling rather than work: version control history, installed packages, build
    // output and caches. VM bundles are known by their extension.
    static readonly HashSet<string> HistoryNames = new(new[] { ".git", ".svn", ".hg", ".bzr" },
      StringComparer.OrdinalIgnoreCase);
    static readonly HashSet<string> PackageNames = new(new[] { "node_modules", "bower_components",
      "jspm_packages", ".venv", ".pnpm-store" }, StringComparer.OrdinalIgnoreCase);
    static readonly HashSet<string> BuildNames = new(new[] { "build", ".build", "deriveddata",
      "dist", "obj", ".next", ".nuxt", ".svelte-kit", ".turbo" }, StringComparer.OrdinalIgnoreCase);
    static readonly HashSet<string> CacheNames = new(new[] { ".cache", "cache", "caches",
      "__pycache__", ".pytest_cache", ".mypy_cache", ".ruff_cache", ".sass-cache", ".parcel-cache",
      ".gradle", ".npm", ".tox" }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The sets are case-insensitive and checked in this order. Build folders also match a
    /// cmake-build- prefix, and VM bundles match only by suffix.
    /// </summary>
    public static BusyKind KindOf(string name)
    {
        if (HistoryNames.Contains(name)) return BusyKind.History;
        if (PackageNames.Contains(name)) return BusyKind.Packages;
        if (BuildNames.Contains(name) || name.StartsWith("cmake-build-",
          StringComparison.OrdinalIgnoreCase)) return BusyKind.Build;
        if (CacheNames.Contains(name)) return BusyKind.Cache;
        return name.EndsWith(".vmwarevm", StringComparison.OrdinalIgnoreCase)
          || name.EndsWith(".pvm", StringComparison.OrdinalIgnoreCase)
          || name.EndsWith(".utm", StringComparison.OrdinalIgnoreCase)
          ? BusyKind.VirtualMachine : BusyKind.Other;
    }

    // The part of a changed path worth showing as "where the work is": through its first tooling
    // component (`BackupProject/.git/objects/ab/…` → `BackupProject/.git`), else its folder with
    // the file cut off, at most four levels deep.
    public static string FolderKey(string path)
    {
        // Backslashes become slashes first, so Windows-style and POSIX paths give the same key,
        // and empty components from doubled slashes vanish.
        var parts = path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The earliest tooling component wins, so `web/node_modules/x/.git/a` keys on
        // `web/node_modules`.
        var tooling = System.Array.FindIndex(parts, x => KindOf(x) != BusyKind.Other);
        if (tooling >= 0)
            return string.Join('/', parts.Take(tooling + 1));
        // A trailing slash marks a folder and keeps its last part; otherwise the file name is
        // dropped, so `a/b/c/d/e/f.txt` gives `a/b/c/d`.
        return string.Join('/', (path.EndsWith('/') || path.EndsWith('\\') ? parts : parts.SkipLast(1)).Take(4));
    }

    // One line per folder changed in this run: `<epoch>\t<folder>\t<events>\t<bytes>`. A folder
    // that shows up more than once in a run gets its numbers added; paths holding a tab or a line
    // break are skipped.
    public static string ChurnLines(double start, IEnumerable<BusyChange> changes)
    {
        // Insertion order is tracked separately, so lines come out in first-seen order rather than
        // in dictionary order.
        var by = new Dictionary<string, (int Count, long Bytes)>(StringComparer.Ordinal);
        var order = new List<string>();
        // A tab or line break would break a churn line's fields or lines, so such paths are left
        // out entirely.
        foreach (var change in changes.Where(c => !c.Path.Contains('\t') && !c.Path.Contains('\n')
          && !c.Path.Contains('\r')))
        {
            var key = FolderKey(change.Path);
            // A missing key leaves cur at its default (0, 0), so the first change starts from
            // zero. Each change counts as at least one event.
            if (!by.TryGetValue(key, out var cur))
                order.Add(key);
            by[key] = (cur.Count + System.Math.Max(1, change.Count), cur.Bytes + System.Math.Max(0, change.Bytes));
        }
        // Every line of one run shares the run's start second, and Folders counts distinct runs by
        // that value.
        var t = ((long)System.Math.Floor(start)).ToString(C);
        return string.Concat(order.Select(k =>
          $"{t}\t{k}\t{by[k].Count.ToString(C)}\t{by[k].Bytes.ToString(C)}\n"));
    }

    // The busiest folders in the churn file since `since`, and how many runs changed anything in
    // that time. A unit follows its busiest subfolder down as long as that one holds StayFactor of
    // the unit's changes, up to four levels or a tooling folder.
    public static (List<BusyFolder> Folders, int Runs) Folders(string churn, double since, int limit = 5)
    {
        // Only well-formed lines at or after since are kept, and the folder field is split into
        // components for the prefix walk below.
        var lines = new List<ChurnLine>();
        foreach (var raw in (churn ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // TrimEnd('\r') tolerates CRLF line endings.
            var f = raw.TrimEnd('\r').Split('\t');
            if (f.Length == 4 && long.TryParse(f[0], NumberStyles.Integer, C, out var t) && t >= since
              && int.TryParse(f[2], NumberStyles.Integer, C, out var count)
              && long.TryParse(f[3], NumberStyles.Integer, C, out var bytes))
                lines.Add(new ChurnLine(t, f[1].Split('/', StringSplitOptions.RemoveEmptyEntries), count, bytes));
        }
        // Runs are counted as distinct timestamps, so two runs that start in the same second count
        // as one.
        var runs = lines.Select(l => l.Time).Distinct().Count();

        // A folder ending in tooling is its own unit whatever its depth; everything else groups on
        // its first two components.
        static bool Special(IReadOnlyList<string> key) => key.Count > 0 && KindOf(key[key.Count - 1]) != BusyKind.Other;
        // The tuple shares its Lines list with the stored entry, so adding to space after the
        // lookup fills the stored group.
        var keyspace = new Dictionary<string, (List<string> Key, List<ChurnLine> Lines)>(StringComparer.Ordinal);
        foreach (var line in lines)
        {
            var key = Special(line.Key) ? line.Key.ToList() : line.Key.Take(2).ToList();
            var name = string.Join('/', key);
            if (!keyspace.TryGetValue(name, out var space))
                keyspace[name] = space = (key, new List<ChurnLine>());
            space.Lines.Add(line);
        }
        // The prefix test compares whole components, so `a/bc` isn't under `a/b`.
        static bool under(string[] key, List<string> unit)
        {
            if (key.Length < unit.Count)
                return false;
            for (var i = 0; i < unit.Count; i++)
                if (key[i] != unit[i])
                    return false;
            return true;
        }
        var folders = new List<BusyFolder>();
        foreach (var (startKey, fileLines) in keyspace.Values)
        {
            var unit = startKey.ToList();
            // Descent stops at four components, or as soon as the unit ends in a tooling folder.
            while (!Special(unit) && unit.Count < 4)
            {
                // total also counts lines that end exactly at the unit, so changes recorded at the
                // unit itself weigh against descending.
                var total = fileLines.Where(l => under(l.Key, unit)).Sum(l => l.Count);
                var below = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var line in fileLines.Where(l => l.Key.Length > unit.Count && under(l.Key, unit)))
                    below[line.Key[unit.Count]] = below.GetValueOrDefault(line.Key[unit.Count]) + line.Count;
                if (below.Count == 0 || total <= 0)
                    break;
                // Ties on count are broken by ordinal name, so the result doesn't depend on
                // dictionary order.
                var top = below.OrderByDescending(x => x.Value).ThenBy(x => x.Key,
                  StringComparer.Ordinal).First();
                // Suppose `Projects/app` has 100 changes, 85 of them under `src`: 85 is at least
                // 80, so the unit becomes `Projects/app/src`. With 70 under `src`, it stays put.
                if (top.Value < StayFactor * total)
                    break;
                unit.Add(top.Key);
            }
            // The figures come from the final unit only, so sibling folders left behind by the
            // descent aren't counted here.
            var shown = fileLines.Where(l => under(l.Key, unit)).ToList();
            // A unit with no components, from a line with an empty path, is reported as Other.
            folders.Add(new BusyFolder(string.Join('/', unit), shown.Sum(l => l.Count),
              shown.Select(l => l.Time).Distinct().Count(), shown.Sum(l => l.Bytes),
              unit.Count == 0 ? BusyKind.Other : KindOf(unit[^1]), false));
        }
        // Ranked by changes, then runs, then path, and cut to limit. The returned run count covers
        // all parsed lines, not only the folders kept.
        return (folders.OrderByDescending(f => f.Changes).ThenByDescending(f => f.Runs)
          .ThenBy(f => f.Path, StringComparer.Ordinal).Take(limit).ToList(), runs);
    }

    // One folder as an exclusion the engine will take, only for packages, build output and
    // caches, and only for a plain path without wildcard or backslash characters that the parser
    // accepts. The pattern is returned only if it really matches the folder.
    public static string? ExcludePattern(BusyFolder f)
    {
        if (f.Kind is not (BusyKind.Packages or BusyKind.Build or BusyKind.Cache) || f.Path.Length == 0
          || f.Path.IndexOfAny(new[] { '*', '?', '[', ']', '{', '}', '\\' }) >= 0
          || DefaultIgnores.Problem(f.Path) != null)
            return null;
        // The pattern is written with backslashes between components, and Excluded then checks it
        // against the slash-separated path.
        var pattern = f.Path.Replace('/', '\\');
        return Excluded(f.Path, new[] { pattern }) ? pattern : null;
    }

    // Does any of these exclusions match this path, or any folder above it?
    public static bool Excluded(string path, IEnumerable<string> excludes)
    {
        // Entries that DefaultIgnores.Problem rejects, or that make ToPattern throw an
        // ArgumentException, are skipped one by one, so one bad entry doesn't disable the rest.
        var set = new IgnoreSet();
        foreach (var e in excludes.Where(e => DefaultIgnores.Problem(e) == null))
        {
            try { set.Add(DefaultIgnores.ToPattern(e)); }
            catch (ArgumentException) { }
        }
        // With no usable exclusions, or an empty path, the answer is false.
        if (set.IsEmpty || path.Length == 0)
            return false;
        // Walk down the path the way the engine does: each folder's own folded name together with
        // the path so far.
        var full = "";
        foreach (var raw in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            var name = Names.Fold(raw);
            full = PathX.JoinKey(full, name);
            // Every prefix is tested, so excluding a parent folder covers everything below it, and
            // the walk returns at the first hit.
            if (set.Matches(name, full))
                return true;
        }
        return false;
    }

    // ---- the app's -----------------------------------------------------------------------------

    // The activity file when the app wrote one, else stats.csv's hours for the pair — what's
    // behind a verdict on a pair the file hasn't caught up with.
    public static List<PairHour> ActivityHours(PairFiles files, RunStats? stats, string id, double now,
      List<RunRecord>? runs = null)
    {
        // An existing activity file always wins, even when Parse gets nothing from it. stats.csv
        // is only consulted before the first NoteRun for the pair.
        if (files.Has(id, ActivityFile))
            return Parse(files.Read(id, ActivityFile));
        // Runs supplied by the caller are used as given; otherwise stats.csv is read from
        // KeepHours before now.
        runs ??= stats?.Since(DateTimeOffset.FromUnixTimeMilliseconds(
          (long)((now - KeepHours * 3600.0) * 1000)).UtcDateTime);
        // Without stats the pair starts with no history, which Assess reports as learning.
        return runs != null ? HoursFromStats(runs, id) : new List<PairHour>();
    }

    // What the app calls after each run it observed: hour buckets on disk (kept to KeepHours),
    // plus the busiest folders appended to the churn file (trimmed back when it grows).
    public static void NoteRun(PairFiles files, RunStats? stats, string id, double start,
      double seconds, bool active, long bytes, IReadOnlyCollection<BusyChange> changes, double now)
    {
        // Reading through ActivityHours means the first write seeds the activity file from
        // stats.csv, so history already in stats isn't lost when the file first appears.
        var hours = Adding(ActivityHours(files, stats, id, now), start, seconds, active, bytes, now);
        // The whole pruned bucket list is rewritten on every run, without a trailing newline.
        files.Write(id, ActivityFile, Text(hours).TrimEnd('\n'));

        // A run without changes still updates the buckets but adds nothing to the churn file.
        if (changes.Count == 0)
            return;
        var path = files.FileFor(id, ChurnFile);
        try
        {
            Directory.CreateDirectory(files.Folder);
            File.AppendAllText(path, ChurnLines(start, changes), new UTF8Encoding(false));
            // The size is checked after the append, and the rewrite runs only once the file is
            // over ChurnLimit.
            if (new FileInfo(path).Length <= ChurnLimit)
                return;
            // The last day's lines are written to .new and swapped in, so a reader never sees a
            // half-written file.
            var lines = SharedFile.ReadAllText(path).Split('\n', StringSplitOptions.RemoveEmptyEntries)
              .Where(l => long.TryParse(l.Split('\t')[0], NumberStyles.Integer, C, out var t)
                && t >= now - 86400);
            // Of the lines from the last 24 hours, at most the newest 4000 are kept, and older
            // lines are dropped whatever their number.
            var kept = lines.TakeLast(ChurnKeep);
            File.WriteAllText(path + ".new", string.Concat(kept.Select(l => l + "\n")),
              new UTF8Encoding(false));
            SharedFile.Replace(path + ".new", path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed churn write is logged and swallowed; the activity file was already written
            // by this point.
            Log.Write("filesync", "a run's busy notes weren't saved: " + ex.Message);
        }
    }

    // Every file sync pair, assessed: the verdict, when it was dismissed, and for a busy pair the
    // folders behind it. `busy-since` is written when a pair turns busy and removed when it stops
    // being busy outside its learning time.
    public static List<BusyReport> Check(AppSettings s, PairFiles files, RunStats? stats, double now,
      bool pro = true)
    {
        // Shared across all pairs and loaded lazily, at most once.
        List<RunRecord>? runs = null;
        var reports = new List<BusyReport>();
        foreach (var p in s.FileSync.Pairs)
        {
            // stats.csv is read once, and only when a pair has no activity file to go on.
            if (!files.Has(p.Id, ActivityFile) && runs == null && stats != null)
                runs = stats.Since(DateTimeOffset.FromUnixTimeMilliseconds(
                  (long)((now - KeepHours * 3600.0) * 1000)).UtcDateTime)
                  ?? new List<RunRecord>();

            // Whether busy-since exists is the memory of the last verdict, and it is passed to
            // Assess as wasBusy.
            var wasBusy = files.Has(p.Id, SinceFile);
            var interval = Schedule.Every(p, s.FileSync);
            // Without pro, the pair is assessed as if it ran all day on all seven days, whatever
            // its window and days.
            var verdict = Assess(ActivityHours(files, stats, p.Id, now, runs), interval,
              pro ? p.Hours : "", now, wasBusy, pro ? Schedule.DaysOf(p).Count : 7);

            // Busy since is the start of the current busy span: written once when it starts, and
            // removed when the pair is no longer busy, except while it's still learning.
            if (verdict.Busy && !wasBusy)
                files.Write(p.Id, SinceFile, ((long)now).ToString(C));
            else if (!verdict.Busy && wasBusy && !verdict.Learning)
                files.Remove(p.Id, SinceFile);

            // Off comes from the pair's BusyInsight setting, and the report is still built and
            // returned when it is set.
            var report = new BusyReport(p.Id) { Verdict = verdict, Interval = interval,
              Off = !p.BusyInsight };
            // A dismissal file that is missing or doesn't parse as a number leaves DismissedUntil
            // unset; a valid timestamp gets seven days added.
            if (double.TryParse(files.Read(p.Id, DismissedFile), NumberStyles.Float, C, out var dismissed))
                report = report with { DismissedUntil = dismissed + DismissDays * 86400 };
            if (verdict.Busy)
            {
                // A churn file that can't be read counts as absent: the folder list comes back
                // empty while the verdict stands.
                string? churn = null;
                try
                {
                    var path = files.FileFor(p.Id, ChurnFile);
                    churn = File.Exists(path) ? SharedFile.ReadAllText(path) : null;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
                // Folders are drawn only from the last 24 hours of churn, the same span as the day
                // window.
                var (folders, changingRuns) = Folders(churn, now - 86400);
                // A folder is flagged when the pair's current exclusions already match its path or
                // a folder above it.
                report = report with { Folders = [.. folders.Select(f => f with
                  { Excluded = f.Path.Length > 0 && Excluded(f.Path, p.Excludes) })],
                  ChangingRuns = changingRuns };
            }
            reports.Add(report);
        }
        return reports;
    }

    // Waving off what the app is about to report; it stays off for DismissDays.
    public static void Dismiss(PairFiles files, string id, double now) =>
      files.Write(id, DismissedFile, ((long)now).ToString(C));

    /// <summary>
    /// Removing the file lets the pair be reported again at once.
    /// </summary>
    public static void ClearDismissed(PairFiles files, string id) => files.Remove(id, DismissedFile);

    /// <summary>
    /// A parsed churn line: the run's start second, the folder's components, the event count and
    /// the bytes.
    /// </summary>
    sealed record ChurnLine(long Time, string[] Key, int Count, long Bytes);
}
