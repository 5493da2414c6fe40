/*
 * Stores each share's latest scan as a JSON file in one folder, with the file name built from the
 * share's UNC path, and reads it back as null whenever it can't. From the saved scans, the
 * connected shares and the settings, it works out when the next scheduled scan is due. Scheduled
 * gives each share's due time, NextRun takes the earliest and clamps it to now, and OpenFrom
 * pushes it into the allowed hours. The text methods build on that chain: NextText words the wait,
 * and Summary and SettingsText join it with the interval and hours labels.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using NasSync.Core;
using NasSync.Core.Status;

namespace NasSync.Core.Storage;

/// <summary>
/// Keeps each share's last scan on this PC: one file per share, named from its path, with a second file
/// beside it that lists the share's folders.
/// </summary>
public sealed class StorageStore
{
    public string Folder { get; }

    public StorageStore(string folder) => Folder = folder;

    /// <summary>How often a scan looks at every file, even when nothing seems to have changed.</summary>
    public static readonly TimeSpan FullEvery = TimeSpan.FromDays(7);

    /// <summary>
    /// The shared store lives in a "storage" folder under AppPaths.DataFolder.
    /// </summary>
    public static StorageStore Default { get; } = new(Path.Combine(AppPaths.DataFolder, "storage"));

    /// A share's result file, named from its UNC path, with the characters a file name can't hold replaced.
    public string FileFor(string unc)
    {
        // Spaces at the ends and leading backslashes are dropped and case is folded, so one share
        // written in any case maps to one file. For example, "\\NAS\Photos" becomes
        // "nas_photos.json".
        var name = new StringBuilder();
        foreach (var ch in unc.Trim().TrimStart('\\').ToLowerInvariant())
            name.Append(ch is '\\' or '/' or ':' or '*' or '?' or '"' or '<' or '>' or '|' ? '_' : ch);
        return Path.Combine(Folder, $"{name}.json");
    }

    /// <summary>The list of every folder in a share, beside its result file.</summary>
    public static string IndexFor(string scanFile) =>
        scanFile.Substring(0, scanFile.Length - 5) + ".folders.json";

    /// <summary>
    /// Null when the share has never been saved or its file can't be read.
    /// </summary>
    public StorageScan? Load(string unc) => Read(FileFor(unc));

    public static StorageScan? Read(string file)
    {
        // A missing file, an IO or permission error and malformed JSON all come back as null, so
        // callers treat each of them as no scan. Any other exception still propagates.
        try { return File.Exists(file) ? JsonSerializer.Deserialize<StorageScan>(File.ReadAllText(file), Json) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    public void Save(StorageScan scan)
    {
        // The folder may not exist before the first save.
        Directory.CreateDirectory(Folder);
        var path = FileFor(scan.Share);
        var part = path + ".new";
        // The JSON is written to a ".new" file beside the target and then moved over it. The
        // result file is replaced whole rather than written in place. UTF-8 is used without a byte
        // order mark.
        File.WriteAllText(part, JsonSerializer.Serialize(scan, Json), new UTF8Encoding(false));
        File.Move(part, path, true);
    }

    private readonly Dictionary<string, (DateTime At, StorageScan Scan)> _cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Every saved scan, by share. A result file is read again only when its write time moved
    /// since the last call; one that can't be read is left out.
    /// </summary>
    public Dictionary<string, StorageScan> All()
    {
        var all = new Dictionary<string, StorageScan>(StringComparer.OrdinalIgnoreCase);
        List<string> files;
        try
        {
            files = Directory.Exists(Folder)
                ? [.. Directory.EnumerateFiles(Folder, "*.json").Where(f =>
                    f.EndsWith(".json", StringComparison.OrdinalIgnoreCase) && !f.EndsWith(".folders.json", StringComparison.OrdinalIgnoreCase))]
                : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { files = []; }
        lock (_cache)
        {
            foreach (var file in files)
            {
                DateTime at;
                try { at = File.GetLastWriteTimeUtc(file); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
                if (!_cache.TryGetValue(file, out var known) || known.At != at)
                {
                    if (Read(file) is not { } scan) { _cache.Remove(file); continue; }
                    _cache[file] = known = (at, scan);
                }
                all[known.Scan.Share] = known.Scan;
            }
            // Files that went away leave the cache too.
            foreach (var gone in _cache.Keys.Where(k => !files.Contains(k, StringComparer.OrdinalIgnoreCase)).ToList())
                _cache.Remove(gone);
        }
        return all;
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Enums are written as
    /// camelCase strings, and integers are still accepted for them when reading.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
    };

    // ---- the schedule ----------------

    /// <summary>
    /// When each connected share that the schedule isn't skipping is next due: its last scan plus the interval.
    /// A share with no scan yet is left out.
    /// </summary>
    public static List<(string Unc, DateTime Due)> Scheduled(
        StorageSettings st, IEnumerable<string> connected, IReadOnlyDictionary<string, StorageScan> scans) =>
        connected.Where(u => !st.IsOff(u))
            .Select(u => (Share: u, At: scans.TryGetValue(u, out var last)
                ? last.Date.AddSeconds(st.IntervalSeconds) : (DateTime?)null))
            .Where(x => x.At is not null).Select(x => (x.Share, x.At!.Value)).ToList();

    /// <summary>
    /// When the next scan is due: the earliest due share, not before now, moved into the allowed hours if
    /// any are set. Null when nothing is scheduled.
    /// </summary>
    public static DateTime? NextRun(
        StorageSettings st, IEnumerable<string> connected, IReadOnlyDictionary<string, StorageScan> scans, DateTime nowUtc)
    {
        // With no share due (none connected, all off, or none scanned yet), there is nothing to
        // schedule.
        var due = Scheduled(st, connected, scans);
        if (due.Count == 0) return null;
        var at = due.Min(x => x.Due);
        // A due time already past is clamped to now. For example, a daily interval with the last
        // scan at 08:00 yesterday gives 08:00 today; at 10:00 now, that becomes 10:00 before the
        // hours check.
        return OpenFrom(st.Hours, at > nowUtc ? at : nowUtc);
    }

    /// <summary>
    /// The first instant at or after <paramref name="utc"/> that falls in the allowed hours: the instant itself
    /// when there are no hours or it is inside them, otherwise the next time the hours begin.
    /// </summary>
    public static DateTime OpenFrom(string? hours, DateTime utc)
    {
        // The allowed hours are times of day, so the check works in local time and converts back
        // to UTC only when it moves the instant.
        var local = utc.ToLocalTime();
        if (Sync.Schedule.ParseHours(hours) is (var from, _)
            && !Sync.Schedule.InHours(hours, local))
        {
            // The from value counts minutes after local midnight. For example, with hours starting
            // at 02:00 (120) and the local time 09:00, today's 02:00 has passed, so the result is
            // 02:00 tomorrow.
            var day = local.Date.AddMinutes(from);
            return (day > local ? day : day.AddDays(1)).ToUniversalTime();
        }
        // Unparsable or absent hours, or an instant already inside them, return the input
        // unchanged.
        return utc;
    }

    // ---- the words --------------------------------------------------------------------------

    /// The interval in words.
    public static string Label(int seconds) => seconds switch
    {
        604800 => "Every week", 86400 => "Every day",
        _ when seconds >= 86400 && seconds % 86400 == 0 => $"Every {seconds / 86400} days",
        3600 => "Every hour", _ => seconds % 3600 == 0 ? $"Every {seconds / 3600} hours" : $"Every {Math.Max(1, seconds / 60)} minutes",
    };

    public static string Soon(TimeSpan left)
    {
        // Hours are rounded once and used for the middle range only. For example, 30 seconds gives
        // "1 min", 2.4 hours gives "2 hours", and 50 hours gives "2 days".
        var hours = (int)Math.Round(left.TotalHours);
        return left < TimeSpan.FromHours(1) ? $"{Math.Max(1, (int)Math.Round(left.TotalMinutes))} min"
            : hours >= 48 ? $"{(int)Math.Round(left.TotalDays)} days"
            : $"{hours} hour{(hours == 1 ? "" : "s")}";
    }

    /// A time of day in this culture's short form, or just the hour with am/pm when it falls on the hour
    /// and the culture writes am/pm.
    public static string Clock(int minutes)
    {
        // The minutes are counted from today's midnight, and only the time of day is printed.
        var at = DateTime.Today.AddMinutes(minutes);
        var culture = CultureInfo.CurrentCulture;
        // A 't' in the short pattern means the culture writes AM/PM, so 540 shows as "9 AM" in
        // such a culture. 570 falls through to the short form, such as "9:30 AM" or "09:30".
        return at.Minute == 0 && culture.DateTimeFormat.ShortTimePattern.Contains('t', StringComparison.Ordinal)
            ? at.ToString("h tt", culture) : at.ToString("t", culture);
    }

    /// The allowed hours as "from – until", or empty when there are none.
    public static string HoursShort(string? hours) =>
        Sync.Schedule.ParseHours(hours) is (var from, var until) ? $"{Clock(from)} – {Clock(until)}" : "";

    public static string NextText(
        StorageSettings st, IEnumerable<string> connected, IReadOnlyDictionary<string, StorageScan> scans, bool scanning, DateTime nowUtc)
    {
        // Empty when the schedule is off, a scan is running, or no share is due.
        if (!st.ScheduleOn || scanning || NextRun(st, connected, scans, nowUtc) is not { } next) return "";
        var left = next - nowUtc;
        // For example, 3 hours 10 minutes left reads "next in about 3 hours".
        return left <= TimeSpan.FromMinutes(1) ? "next any moment" : $"next in about {Soon(left)}";
    }

    public static string Summary(
        StorageSettings st, IEnumerable<string> connected, IReadOnlyDictionary<string, StorageScan> scans, bool scanning, DateTime nowUtc)
    {
        // A stopped schedule skips the interval, hours and next-run parts.
        if (!st.ScheduleOn) return "Scheduled scans: stopped";
        var next = NextText(st, connected, scans, scanning, nowUtc);
        var at = HoursShort(st.Hours);
        // Empty parts are left out with their separators. A full line looks like "Scheduled scans:
        // …, 10 PM – 6 AM · next in about 3 hours".
        return $"Scheduled scans: {Spoken.MidSentence(Label(st.IntervalSeconds))}"
            + (at.Length == 0 ? "" : $", {at}") + (next.Length == 0 ? "" : $" · {next}");
    }

    /// <summary>The settings in words: the interval, the hours, whether stopped, and the shares left out.</summary>
    public static string SettingsText(StorageSettings st)
    {
        var hours = Sync.Schedule.ParseHours(st.Hours) is (var from, var until) ? $" between {Clock(from)} and {Clock(until)}" : "";
        // Parts appear in the order interval, hours, stopped, and then the Off shares joined by
        // commas.
        return Spoken.MidSentence(Label(st.IntervalSeconds)) + hours + (st.ScheduleOn ? "" : ", stopped") + (st.Off.Count == 0 ? "" : ", off for " + string.Join(", ", st.Off));
    }

    /// <summary>
    /// Whether the next scan should look at every file: when the share has no scan yet, its last full scan is
    /// <see cref="FullEvery"/> old, or its folder list is missing.
    /// </summary>
    public bool NeedsFull(string unc, StorageScan? last, DateTime nowUtc) =>
        last is null || nowUtc - last.LastFull >= FullEvery || !File.Exists(IndexFor(FileFor(unc)));
}
