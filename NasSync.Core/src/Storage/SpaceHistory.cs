/*
 * Records per-volume capacity samples to a CSV file and turns them back into forecasts, warnings
 * and report lines. Note filters the volumes and checks a per-kind stamp file whose write time is
 * set to the sample's own time. It then appends one row per volume, refreshes the names file and,
 * at most daily, trims old rows, all under one process-wide lock. Parse turns the rows into per-id
 * sample lists in bytes, sorted by time, and Forecast fits a line through each list. SameVolume
 * and Groups merge ids that look like one disk, and ForecastAlert(s) and WeeklyLines pick one
 * forecast per group.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace NasSync.Core.Storage;

/// Remembers how full the disks are, so the app can say when they might fill up.
///
/// Two things are made durable:
/// * **`space.csv`** — one row per check, `time,volume,total_kb,available_kb`. Nothing else is
///   kept: this is a count, not a log, and it has to stay small.
/// * **`space_names.tsv`** — a disk's name as it was last seen, so the history still reads when
///   the disk is gone.
///
/// **Sizes are kept in KB and times in Unix seconds.**
///
/// **A fresh sample is recorded at most once an hour**, and only by a check that actually ran, so
/// closing and reopening the app costs nothing.
///
/// **Anything kept longer than `Keep` is dropped**, and the kept part can never change what the
/// estimate says, because the estimate looks at far less than that.
/// <param name="folder">the folder to keep it in</param>
public sealed class SpaceHistory(string folder)
{
    /// How old a sample can get before it is dropped: ninety days, well past the thirty the
    /// forecast looks at.
    public const double Keep = 90 * 86400d;
    /// <summary>
    /// Every data path is rooted here: the data files go in its Stats subfolder, and the stamp
    /// files sit directly in it.
    /// </summary>
    private readonly string _folder = folder;

    /// <summary>
    /// Static, so every instance in the process shares it: two histories over different folders
    /// still wait on each other, and it does nothing across processes.
    /// </summary>
    private static readonly System.Threading.Lock Gate = new();

    /// <summary>The real one, in the app's data folder.</summary>
    public static SpaceHistory Default => new(AppPaths.DataFolder);

    /// <summary>The running history.</summary>
    public string HistoryFile => Path.Combine(_folder, "Stats", "space.csv");

    /// <summary>What the disks are called, kept beside the history.</summary>
    public string NamesFile => Path.Combine(_folder, "Stats", "space_names.tsv");

    /// <summary>The file whose write time says when this kind of work was last done.</summary>
    private string Stamp(string kind) => Path.Combine(_folder, "space_" + kind + ".stamp");

    /// <summary>The one of these a share's disk is, as it keys the history.</summary>
    public static string ShareId(string host, string share) =>
        "nas:" + host + "/" + share.Replace(',', '_').Replace('\n', '_');

    /// <summary>
    /// <see cref="ShareId"/> of a workspace path, or <c>null</c> for a local folder.
    /// </summary>
    public static string? ShareIdOf(string unc)
    {
        // Leading backslashes are stripped and empty segments dropped, so \\nas1\photos\2020 gives
        // nas:nas1/photos, and anything below the share is ignored.
        string[] p = unc.TrimStart('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // Fewer than two segments, such as a bare server name, gives null.
        return p.Length < 2 ? null : ShareId(p[0], p[1]);
    }

    /// <summary>The file server behind one, for matching a share to another share's disk.</summary>
    public static string? Host(string id) =>
        id.StartsWith("nas:", StringComparison.Ordinal) ? id[4..].Split('/')[0] : null;

    // =====
    //  Wording
    // =====

    /// <summary>A count of bytes, in words — <c>1.1 TB</c>, <c>960 GB</c>, <c>1 MB</c>.</summary>
    public static string Words(double bytes)
    {
        // The absolute value picks the unit while the sign stays in the printed number, so minus
        // two GiB reads -2.0 GB.
        double size = Math.Abs(bytes);
        var c = CultureInfo.CurrentCulture;
        // The thresholds are powers of 1024, so 1.5e12 bytes divides to about 1.36 and prints as
        // 1.4 TB.
        if (size >= 1099511627776d)
        {
            double t = bytes / 1099511627776d;
            return t.ToString("0.0", c) + " TB";
        }
        if (size >= 1073741824d)
        {
            double g = bytes / 1073741824d;
            // From a hundred GB up no decimal is shown: 200 * 2^30 bytes prints 200 GB, but 5 *
            // 2^30 prints 5.0 GB.
            return g.ToString(size >= 1073741824d * 100 ? "0" : "0.0", c) + " GB";
        }
        return (bytes / 1048576d).ToString("0", c) + " MB";
    }

    /// <summary>A UTC instant, as the Unix seconds the history keeps them in.</summary>
    public static double Unix(DateTime utc) => (utc - DateTime.UnixEpoch).TotalSeconds;

    /// <summary>Now, in Unix seconds.</summary>
    public static double NowUnix => Unix(DateTime.UtcNow);

    // =====
    //  Recording
    // =====

    /// <summary>What the disks are called, keyed by which one — so it can be read with them gone.</summary>
    public Dictionary<string, string> Names()
    {
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string line in ReadLines(NamesFile))
        {
            // A line that doesn't split into exactly two fields, such as one whose name holds a
            // tab, is skipped, and a later line for the same id wins.
            string[] p = line.Split('\t');
            if (p.Length == 2)
                names[p[0]] = p[1];
        }
        return names;
    }

    /// <summary>
    /// Notes a sample for each disk, and the names of any that have them, keeping the history
    /// down to <c>Keep</c>.
    /// </summary>
    /// <returns>
    /// <c>true</c> if anything was recorded. <c>false</c> if there was nothing to note, the last
    /// sample is still fresh, or it couldn't be written.
    /// </returns>
    public bool Note(string kind, IEnumerable<SpaceVolume> volumes, double? at = null)
    {
        // The same t is used for the stamp, the rows and the trim cutoff.
        double t = at ?? NowUnix;
        // An id with a comma or newline would give Parse the wrong field count, and Parse rejects
        // a zero total, so such volumes are left out.
        List<SpaceVolume> vs = volumes.Where(v => v.TotalKB > 0 && !v.Id.Contains(',') && !v.Id.Contains('\n'))
                                      .ToList();
        // With nothing left, no stamp is touched, so a later check with real data can still record
        // this hour.
        if (vs.Count == 0)
            return false;
        try
        {
            // The lock covers the stamp test and every write, so two checks in one process can't
            // both pass the hourly test and append twice.
            using var _ = Gate.EnterScope();
            // Creating Stats also creates the folder the stamp files live in.
            Directory.CreateDirectory(Path.GetDirectoryName(HistoryFile)!);
            string stamp = Stamp(kind);
            if (File.Exists(stamp))
            {
                double last = Unix(File.GetLastWriteTimeUtc(stamp));
                // A sample at least 3450 seconds after the stamp records. A t earlier than the
                // stamp, as after the clock moves back or when a past at is passed, skips this
                // test and records.
                if (t >= last && t - last < 3450)
                    return false; // noted already this hour
            }
            File.WriteAllText(stamp, "");
            // The write time is set to t rather than left as now, so the test compares sample
            // times even when at is given.
            File.SetLastWriteTimeUtc(stamp, DateTime.UnixEpoch.AddSeconds(t));

            // Times are written as whole seconds and sizes in KB as given, and all rows go in one
            // append.
            Append(HistoryFile, string.Concat(vs.Select(v =>
                $"{(long)t},{v.Id},{v.TotalKB},{v.AvailKB}\n")));

            // each disk's name, where it has one, rewritten only when one of them changes
            Dictionary<string, string> names = Names();
            bool changed = false;
            // A name with a tab or newline is kept out of the names file only; its samples were
            // still recorded.
            foreach (SpaceVolume v in vs.Where(v => !v.Name.Contains('\t') && !v.Name.Contains('\n')))
                if (!names.TryGetValue(v.Id, out string? known) || known != v.Name)
                {
                    names[v.Id] = v.Name;
                    changed = true;
                }
            // The file is rewritten, sorted by id, only when a name is new or different.
            if (changed)
                Replace(NamesFile, string.Concat(names.OrderBy(n => n.Key, StringComparer.Ordinal)
                    .Select(n => n.Key + "\t" + n.Value + "\n")));

            TrimIfDue(t);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Write("storage", "the space used couldn't be noted: " + e.Message);
            return false;
        }
    }

    /// <summary>Drops the old samples — at most once a day, or <see cref="Note"/> would read the file twice on every check.</summary>
    private void TrimIfDue(double t)
    {
        string stamp = Stamp("trim");
        if (File.Exists(stamp))
        {
            double last = Unix(File.GetLastWriteTimeUtc(stamp));
            // The hourly pattern again, with a day: a run under 86400 seconds after the last, at
            // the same or a later t, skips.
            if (t >= last && t - last < 86400)
                return;
        }
        File.WriteAllText(stamp, "");
        // The stamp is set before reading, so the next trim is a day after this attempt however it
        // ends.
        File.SetLastWriteTimeUtc(stamp, DateTime.UnixEpoch.AddSeconds(t));
        List<string> lines = ReadLines(HistoryFile);
        // Rows are judged by their first field alone: the cutoff is t minus Keep, 7,776,000
        // seconds, and a row whose time won't parse is dropped with the old ones.
        List<string> kept = lines.Where(l => double.TryParse(l.Split(',')[0],
            NumberStyles.Float, CultureInfo.InvariantCulture, out double at) && at >= t - Keep).ToList();
        // The file is rewritten only when something was dropped.
        if (kept.Count < lines.Count)
            Replace(HistoryFile, string.Concat(kept.Select(l => l + "\n")));
    }

    // =====
    //  Reading
    // =====

    /// <summary>The noted history, each volume oldest-first.</summary>
    public Dictionary<string, List<SpaceSample>> Samples() => Parse(ReadText(HistoryFile));

    /// <summary>A history in the shape this keeps it, parsed from how it is kept.</summary>
    public static Dictionary<string, List<SpaceSample>> Parse(string text)
    {
        var all = new Dictionary<string, List<SpaceSample>>(StringComparer.Ordinal);
        foreach (string line in text.Split('\n'))
        {
            // Trimming a carriage return reads both line endings, and a final empty piece simply
            // fails the field count.
            string[] p = line.TrimEnd('\r').Split(',');
            // Any of these makes a row unusable, so it is skipped rather than failing the whole
            // history.
            if (p.Length != 4
                || !double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double at)
                || !double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double total)
                || !double.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double avail)
                || total <= 0 || avail < 0)
                continue; // a half-written line, or a corrupt one
            if (!all.TryGetValue(p[1], out List<SpaceSample>? list))
                all[p[1]] = list = [];
            // KB become bytes here, so every sample downstream is in bytes: 1,000 KB free becomes
            // 1,024,000.
            list.Add(new SpaceSample(at, total * 1024, avail * 1024));
        }
        // Sorting keeps each list oldest-first even if rows arrive out of order, which Forecast
        // and Daily rely on.
        foreach (List<SpaceSample> l in all.Values)
            l.Sort((a, b) => a.T.CompareTo(b.T));
        return all;
    }

    // =====
    //  Which disks are the same one
    // =====

    /// <summary>
    /// Whether two of these volume ids are the same disk.
    /// </summary>
    /// <remarks>
    /// A share's is <c>nas:HOST/NAME</c>, so the same disk under two names is two ids, and this is
    /// what joins them. Two shares on the same file server whose free space agrees to within a
    /// small margin are taken as one disk; anything else is only the same disk by the same id.
    /// </remarks>
    public static bool SameVolume((string Id, double Total, double Avail) a,
                                  (string Id, double Total, double Avail) b)
    {
        string? ha = Host(a.Id), hb = Host(b.Id);
        // Both ids must be shares on one server, compared without case. Their free space must then
        // agree within 2e9 bytes or 0.02% of the larger total, whichever is more: 4e9 for a
        // 20e12-byte disk, 2e9 for a 4e12-byte one.
        return ha != null && string.Equals(hb, ha, StringComparison.OrdinalIgnoreCase)
            ? Math.Abs(a.Avail - b.Avail) <= Math.Max(2e9, Math.Max(a.Total, b.Total) * 0.0002)
            : a.Id == b.Id;
    }

    /// <summary>
    /// Groups volumes that are the same disk, so a disk shared as two names warns once
    /// instead of once per name.
    /// </summary>
    public static List<List<string>> Groups(IEnumerable<(string Id, double Total, double Avail)> items)
    {
        var groups = new List<List<(string Id, double Total, double Avail)>>();
        foreach ((string id, double total, double avail) in items)
        {
            // An item joins the first group holding any member it matches, so the result depends
            // on input order, and an item matching two groups never merges them.
            List<(string Id, double Total, double Avail)>? g = groups.FirstOrDefault(
                g => g.Any(y => SameVolume(y, (id, total, avail))));
            if (g is not null) g.Add((id, total, avail));
            else groups.Add([(id, total, avail)]);
        }
        // Ids come back in input order, so group[0] is each group's first-seen member.
        return groups.Select(g => g.Select(v => v.Id).ToList()).ToList();
    }

    /// <summary>
    /// What a history says, about one disk.
    /// </summary>
    /// <param name="at">The Unix time to forecast as; now if not given.</param>
    public static SpaceForecast? Forecast(IReadOnlyList<SpaceSample> samples, double? at = null)
    {
        double t = at ?? NowUnix;
        // The window is the thirty days before t, plus an hour after it so a sample stamped just
        // after t still counts.
        var recent = samples.Where(s => s.T >= t - 30 * 86400d && s.T <= t + 3600d).ToList();
        // a disk that grew has been swapped out through the same name, so nothing before it counts
        for (int i = recent.Count - 1; i >= 1; i--)
            if (recent[i].Total > recent[i - 1].Total * 1.05)
            {
                // Scanning back from the newest finds the latest growth over 5%: for totals 4e12,
                // 4e12, 8e12 the window starts at the 8e12 sample.
                recent = recent.Slice(i, recent.Count - i);
                break;
            }
        if (recent.Count == 0)
            return null;
        SpaceSample first = recent[0], last = recent[^1];
        var f = new SpaceForecast
        {
            State = SpaceState.Learning, Span = last.T - first.T, Samples = recent.Count,
            Total = last.Total, Avail = last.Avail, PerDay = 0, DaysLeft = null,
        };
        // Under six samples, or under two days from first to last, stays Learning, with the newest
        // Total and Avail but no rate.
        if (recent.Count < 6 || f.Span < 2 * 86400d)
            return f;
        // a straight line through the whole days noted, fitted across the whole of them rather
        // than slope first half to second, so one odd day doesn't set the rate
        double n = recent.Count,
               sx = recent.Sum(s => s.T) / n, sy = recent.Sum(s => s.Avail) / n;
        double sxy = 0, sxx = 0;
        foreach (SpaceSample s in recent)
        {
            // Least-squares slope of free space over time: sxy over sxx is bytes per second,
            // negative while the disk fills.
            double dx = s.T - sx;
            sxy += dx * (s.Avail - sy);
            sxx += dx * dx;
        }
        // Zero only when every sample shares one time, which would divide by zero.
        if (sxx <= 0)
            return f;
        // The sign flips and seconds become days, so free space falling 1e9 bytes a day gives
        // perDay 1e9.
        double perDay = -sxy / sxx * 86400d;
        // a rate smaller than a hundredth of a percent a day (or 50 MB) is steady, unless it
        // would still fill the disk within a year
        double quiet = Math.Max(5e7, last.Total * 0.0001);
        // && binds tighter than ||, so either rule makes it Filling. On an 8e12-byte disk quiet is
        // 8e8: 1e9 a day fills, and so does 1e8 a day with 3e10 free, which is 300 days. 2e12 free
        // at 1e9 a day gives DaysLeft 2000.
        if (perDay >= quiet || perDay > 0 && last.Avail / perDay < 365)
            return f with { State = SpaceState.Filling, PerDay = perDay, DaysLeft = last.Avail / perDay };
        // Free space rising at least as fast as quiet is Shrinking, and anything between is
        // Steady, with its rate still kept.
        return perDay <= -quiet
            ? f with { State = SpaceState.Shrinking, PerDay = perDay }
            : f with { State = SpaceState.Steady, PerDay = perDay };
    }

    /// <summary>
    /// Which of these disks to forecast as one — the one filling soonest, if any are filling,
    /// since that is the disk worth warning about — and its forecast.
    /// </summary>
    /// <remarks>
    /// Every place that speaks of "the disk" finds it through this, so they all say the same thing.
    /// </remarks>
    public static (string Id, SpaceForecast F)? Forecast(IEnumerable<string> ids,
                                                         IReadOnlyDictionary<string, List<SpaceSample>> all,
                                                         double? at = null)
    {
        var each = new List<(string Id, SpaceForecast F)>();
        // Ids with no history, or no sample in the window, drop out here.
        foreach (string id in ids)
            if (all.TryGetValue(id, out List<SpaceSample>? s) && Forecast(s, at) is { } f)
                each.Add((id, f));
        var filling = each.Where(x => x.F.State == SpaceState.Filling).ToList();
        // The Filling member with the fewest DaysLeft wins; with none filling it is the first id
        // that had a forecast, and null when none had one.
        return filling.Count > 0
            ? filling.MinBy(x => x.F.DaysLeft ?? double.PositiveInfinity)
            : each.Count > 0 ? each[0] : null;
    }

    /// <summary>
    /// The space used each day — how far the free space fell from the last sample of the day
    /// before to the last sample of that day.
    /// </summary>
    /// <remarks>
    /// Where a disk grew between two days it was swapped out, so that day counts the growth in
    /// its used space instead.
    /// </remarks>
    public static List<(DateTime Day, double UsedKB)> Daily(IReadOnlyList<SpaceSample> samples,
                                                            int days = 30, double? at = null)
    {
        double t = at ?? NowUnix;
        // One extra day is read so the first asked day has a day before it: 30 days reads 31.
        double since = t - (days + 1) * 86400d;
        var byDay = new Dictionary<DateTime, SpaceSample>();
        foreach (SpaceSample s in samples.Where(x => x.T >= since && x.T <= t + 3600d))
        {
            DateTime d = DayOf(s.T);
            if (!byDay.TryGetValue(d, out SpaceSample hi) || s.T >= hi.T)
                byDay[d] = s;
        }
        var sortedDays = byDay.Keys.Order().ToList();
        var bars = new List<(DateTime Day, double UsedKB)>();
        // Each bar needs the day before, so bars start at the second day, and a day without
        // samples makes the next bar span the gap.
        for (int i = 1; i < sortedDays.Count; i++)
        {
            // For 500e9 free then 480e9 the bar is 20e9. After a swap from 4e12 with 1e12 free to
            // 8e12 with 4.9e12 free, used went from 3e12 to 3.1e12, so the bar is 1e11. Free space
            // that rose gives a negative bar.
            SpaceSample prev = byDay[sortedDays[i - 1]], cur = byDay[sortedDays[i]];
            // a grown disk through the same name is a disk swapped out, not space used
            bars.Add((sortedDays[i], cur.Total > prev.Total * 1.05
                ? cur.Total - cur.Avail - (prev.Total - prev.Avail)
                : prev.Avail - cur.Avail));
        }
        return bars;
    }

    /// <summary>The local day a Unix time is part of, as the UTC instant of its local midnight.</summary>
    private static DateTime DayOf(double t)
    {
        // Taking the date after converting to local time puts samples near midnight on the user's
        // day, not the UTC one.
        DateTime local = DateTime.UnixEpoch.AddSeconds(t).ToLocalTime();
        return DateTime.SpecifyKind(local.Date, DateTimeKind.Local).ToUniversalTime();
    }

    /// <summary>
    /// When the disk a forecast is for fills up, for a sentence that names a date rather than only
    /// counting days.
    /// </summary>
    /// <remarks>
    /// The year is given only when it isn't this one.
    /// <param name="at">The time to count forward from, as the forecast itself is made for.</param>
    /// </remarks>
    public static string FullDate(SpaceForecast f, double? at = null)
    {
        // Anything without DaysLeft, such as a forecast that isn't Filling, gives an empty string.
        if (f.DaysLeft is not { } days) return "";
        double t = at ?? NowUnix;
        DateTime now = DateTime.UnixEpoch.AddSeconds(t).ToLocalTime();
        DateTime due = DateTime.UnixEpoch.AddSeconds(t + days * 86400d).ToLocalTime();
        // The year appears only when the local due year differs from the local year at t.
        return due.ToString(due.Year == now.Year ? "MMM d" : "MMM d, yyyy",
                            System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Turns a <see cref="Forecast"/> into the one low-space warning, instead of each call site
    /// doing so on its own — so they can't drift apart.
    /// </summary>
    /// <remarks>
    /// Warns only when the disk should fill within thirty days. A disk that isn't filling, or
    /// won't fill for more than forty-five, clears the warning; in between it is left as it is.
    /// </remarks>
    public static void ForecastAlert(NasSync.Core.Alerts.AlertCenter c, string key, string what, string which,
                                     SpaceForecast? f,
                                     Action<string, string>? notify, double? at = null)
    {
        // A null or non-Filling forecast clears, DaysLeft from 30 to 45 changes nothing, and
        // clearing capitalises which[0], so which must be non-empty.
        double t = at ?? NowUnix;
        // A Filling forecast under thirty days but without FullIn neither warns nor clears.
        if (f is { State: SpaceState.Filling, DaysLeft: { } days } && f.FullIn is { } due && days < 30)
        {
            string subject = $"{what} full in {due}", body =
                $"At the rate it has filled over the last {f.SpanDays} day{(f.SpanDays == 1 ? "" : "s")} " +
                $"({f.RateText}), {which} will be full in {due}, around {FullDate(f, t)}. " +
                $"Free now: {Words(f.Avail)} of {Words(f.Total)}.";
            // Notify is offered only when no warning is open, email is on and it isn't a quiet
            // time, so one open warning notifies once.
            if (!c.IsOpen("low_space", key) && c.Settings.EmailFor("low_space") && !c.QuietNow())
                notify?.Invoke(subject, body);
            // Called on every run, keeping the open warning's text in step with the current rate.
            c.Problem("low_space", key, subject, body);
        }
        else if (f is not { State: SpaceState.Filling } || (f.DaysLeft ?? double.PositiveInfinity) > 45)
            c.Clear("low_space", key, $"{what} isn't filling up as fast",
                $"{char.ToUpperInvariant(which[0])}{which[1..]} {(f is { State: SpaceState.Filling, FullIn: { } lasts } ? "will last " + lasts + " at the rate it's filling now" : "isn't filling up any more")}.");
    }

    /// <summary>
    /// <see cref="ForecastAlert"/> for every disk a machine is seen to write to, forecast as
    /// the same disk where two names are one disk.
    /// </summary>
    /// <remarks>
    /// <param name="about">Names and sentences, by id.</param>
    /// </remarks>
    public void ForecastAlerts(NasSync.Core.Alerts.AlertCenter c, IReadOnlyList<SpaceVolume> vols,
                               IReadOnlyDictionary<string, (string what, string which)> about,
                               Action<string, string>? notify, double? at = null)
    {
        var all = Samples();
        // Volumes are grouped by their current figures, in bytes, not by the history.
        foreach (var group in Groups(vols.Select(v => (v.Id, v.TotalKB * 1024d, v.AvailKB * 1024d))))
        {
            // the problem and its notification belong to one disk, so the name that already has
            // one is kept and any of the same disk's other names are cleared
            List<string> open = group.Where(a => c.IsOpen("low_space", a + "-soon")).ToList();
            // A member that already has an open warning keeps it; otherwise the group's first
            // member names it.
            string id = open.Count > 0 ? open[0] : group[0];
            // The other members' open warnings are forgotten, so one disk carries at most one.
            foreach (string stale in open.Where(o => o != id))
                c.Forget("low_space", stale + "-soon");
            // A group without wording is skipped, after its stale warnings were already forgotten.
            if (!about.TryGetValue(id, out var what))
                continue;
            // With no forecast for any member, default leaves f null, and ForecastAlert then
            // clears this key.
            var (chosen, f) = Forecast(group, all, at) ?? default;
            ForecastAlert(c, id + "-soon", what.what, what.which, f, notify, at);
        }
    }

    /// <summary>
    /// One line per thing this machine writes to, saying roughly how long until that disk fills
    /// — what the weekly report says.
    /// </summary>
    /// <remarks>
    /// Only from a sample in the last six hours, so a server that isn't reachable at the moment
    /// isn't given a forecast that is several days old and reads as still true.
    /// <param name="at">The Unix time to forecast as, so two of these at the same instant agree.</param>
    /// </remarks>
    public List<string> WeeklyLines(double? at = null)
    {
        double t = at ?? NowUnix;
        Dictionary<string, string> names = Names();
        Dictionary<string, List<SpaceSample>> all = Samples();
        // Only ids with a sample within six hours of t take part, grouped by that sample and in
        // natural order, so groups and first members come out the same each time.
        var latest = all.Where(x => x.Value.Count > 0 && x.Value[^1].T >= t - 6 * 3600d)
                        .Select(x => (Id: x.Key, Total: x.Value[^1].Total, Avail: x.Value[^1].Avail))
                        .OrderBy(x => x.Id, NaturalOrder.Instance).ToList();
        var lines = new List<(double Days, string Text)>();
        // A line needs a Filling forecast under 365 days and a stored name for the chosen id.
        foreach (var g in Groups(latest))
            if (Forecast(g, all, t) is { Id: var id, F: { State: SpaceState.Filling, DaysLeft: { } d, FullIn: { } due } f }
                && d < 365 && names.TryGetValue(id, out string? what))
                lines.Add((d, $"At the rate it has filled over the last {f.SpanDays} days ({f.RateText}), " +
                              $"{what} will be full in {due}."));
        // Disks that fill sooner come first.
        return lines.OrderBy(l => l.Days).Select(l => l.Text).ToList();
    }

    // =====
    //  File I/O
    // =====

    /// <summary>A history or names file, as it is now — or empty, if there isn't one.</summary>
    private static List<string> ReadLines(string path) =>
        ReadText(path).Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToList();

    private static string ReadText(string path)
    {
        try
        {
            // Sharing read, write and delete lets this open the file while Append or Replace is
            // using it.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                                              FileShare.ReadWrite | FileShare.Delete);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return reader.ReadToEnd();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A missing file or folder, or one that can't be read, reads as empty, so a first run
            // has no history.
            return "";
        }
    }

    /// <summary>Adds to the end of a file, letting others read it meanwhile.</summary>
    private static void Append(string path, string text)
    {
        // Append mode creates the file when absent; others may read or delete it meanwhile, but
        // not write.
        using var stream = new FileStream(path, FileMode.Append, FileAccess.Write,
                                          FileShare.Read | FileShare.Delete);
        stream.Write(Encoding.UTF8.GetBytes(text));
    }

    /// <summary>
    /// Writes a whole file under a temporary name and then swaps it in, so a reader never sees
    /// half of it.
    /// </summary>
    private static void Replace(string path, string text)
    {
        string tmp = path + ".new";
        File.WriteAllText(tmp, text, new UTF8Encoding(false));
        // Overwrite must be true, or the move would throw whenever the target already exists.
        File.Move(tmp, path, true);
    }
}
