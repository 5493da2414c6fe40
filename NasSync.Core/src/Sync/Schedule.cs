/*
 * When a pair syncs on its own: every so many seconds (its own interval, or File Sync's when it
 * keeps none), only on its days (1 = Monday … 7 = Sunday; none kept means every day) and only
 * inside its hours ("22:00-06:00", which may run past midnight). Due decides whether a pair starts
 * now, NextRunUtc when it next does, and AfterInterval counts the interval from the later of its
 * last run, the last scheduled start Asked noted, and the last try. Under Basic no days or hours
 * apply. OnBattery and OnMetered ask Windows whether this PC runs on battery or on a metered
 * connection. The rest puts the schedule in words.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using NasSync.Core.Status;
using NasSync.Core.Storage;

namespace NasSync.Core.Sync;

/// <summary>
/// A pair's schedule: whether it is due, when it next runs, and how that reads.
/// </summary>
public static class Schedule
{
    /// <summary>The pair's file noting when the schedule last started it, in Unix seconds.</summary>
    private const string AskedFile = "asked";

    /// <summary>Every day of the week, Monday (1) to Sunday (7), in the order they are shown.</summary>
    public static IReadOnlyList<int> AllDays { get; } = [1, 2, 3, 4, 5, 6, 7];

    /// <summary>The interval a pair syncs at: its own, or File Sync's when it keeps none.</summary>
    public static int Every(Pair p, FileSyncSettings f) => p.IntervalSeconds > 0 ? p.IntervalSeconds : f.IntervalSeconds;

    /// <summary>The interval most of the pairs sync at (the shorter on a tie); File Sync's own when there are no pairs.</summary>
    public static int Usual(IEnumerable<Pair> pairs, FileSyncSettings f) =>
        pairs.GroupBy(p => Every(p, f)).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).FirstOrDefault()?.Key ?? f.IntervalSeconds;

    /// <summary>The interval a new pair starts with: the one most pairs use.</summary>
    public static int ForNewPair(FileSyncSettings f) => Usual(f.Pairs, f);

    /// <summary>
    /// Days as they are kept: only 1 to 7, each once, in order; all seven are kept as none, which
    /// means every day.
    /// </summary>
    public static List<int> NormalDays(IEnumerable<int>? days)
    {
        List<int> kept = (days ?? []).Where(d => d is >= 1 and <= 7).Distinct().Order().ToList();
        return kept.Count == 7 ? [] : kept;
    }

    /// <summary>The days a pair syncs on: its own, or all seven when it keeps none.</summary>
    public static IReadOnlyList<int> DaysOf(Pair p) => NormalDays(p.Days) is { Count: > 0 } days ? days : AllDays;

    /// <summary>Whether a pair syncs on every day of the week.</summary>
    public static bool EveryDay(Pair p) => NormalDays(p.Days).Count == 0;

    /// <summary>A day's number as kept, for a date: Monday 1 … Sunday 7.</summary>
    private static int DayOf(DateTime local) => local.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)local.DayOfWeek;

    /// <summary>The day's full name in this PC's language.</summary>
    public static string DayName(int day) => CultureInfo.CurrentCulture.DateTimeFormat.GetDayName((DayOfWeek)(day % 7));

    /// <summary>The day's short name in this PC's language.</summary>
    public static string DayShort(int day) => CultureInfo.CurrentCulture.DateTimeFormat.GetAbbreviatedDayName((DayOfWeek)(day % 7));

    /// <summary>Days in words: "every day", "weekdays", "weekends", or the short names joined.</summary>
    public static string DaysWords(List<int> days)
    {
        List<int> d = NormalDays(days);
        return d.Count == 0 ? "every day"
            : d.SequenceEqual([1, 2, 3, 4, 5]) ? "weekdays"
            : d.SequenceEqual([6, 7]) ? "weekends"
            : string.Join(", ", d.Select(DayShort));
    }

    /// <summary>An interval after "every": "5 minutes", "hour", "2 hours".</summary>
    public static string IntervalText(int seconds) => Words.Every(seconds)["Every ".Length..];

    /// <summary>
    /// Sync hours as minutes after midnight: "22:00-06:00" or "22-6" gives (1320, 360). An end at
    /// or before the start runs past midnight. Null for empty or unreadable hours.
    /// </summary>
    public static (int From, int Until)? ParseHours(string? hours)
    {
        string[] ends = (hours ?? "").Split('-', '–');
        return ends.Length == 2 && Clock(ends[0]) is { } from && Clock(ends[1]) is { } until ? (from, until) : null;
    }

    /// <summary>A time of day, "6", "06", "6:30" or "06:30", as minutes after midnight; null when it is none.</summary>
    private static int? Clock(string text)
    {
        string[] parts = text.Trim().Split(':');
        int minute = 0;
        return parts.Length <= 2 && parts[0].Length is 1 or 2
            && int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int hour) && hour < 24
            && (parts.Length == 1 || parts[1].Length == 2
                && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out minute) && minute < 60)
            ? hour * 60 + minute : null;
    }

    /// <summary>
    /// Whether this local time is inside the hours. No hours, or hours that can't be read, allow
    /// every time; so does a start equal to the end.
    /// </summary>
    public static bool InHours(string? hours, DateTime local)
    {
        if (ParseHours(hours) is not (var from, var until) || from == until)
        {
            return true;
        }
        int now = local.Hour * 60 + local.Minute;
        return from < until ? now >= from && now < until : now >= from || now < until;
    }

    /// <summary>
    /// Whether the pair may sync at this local time: inside its hours on one of its days. Hours
    /// that run past midnight belong to the day they began on.
    /// </summary>
    public static bool InDaysAndHours(Pair p, DateTime local)
    {
        if (!InHours(p.Hours, local))
        {
            return false;
        }
        bool afterMidnight = ParseHours(p.Hours) is (var from, var until) && from > until && local.Hour * 60 + local.Minute < until;
        return DaysOf(p).Contains(DayOf(afterMidnight ? local.AddDays(-1) : local));
    }

    /// <summary>
    /// Whether a pair starts now. An enabled pair that was asked for starts at any time; otherwise
    /// its interval has to have passed, and (but under Basic) it has to be inside its days and hours.
    /// </summary>
    public static bool Due(Pair p, AppSettings s, PairFiles files, DateTime now, bool wanted, bool basic, DateTime? triedAt)
    {
        if (!p.Enabled)
        {
            return false;
        }
        if (wanted)
        {
            return true;
        }
        return (basic || InDaysAndHours(p, now.ToLocalTime()))
            && now >= AfterInterval(files, p.Id, Every(p, s.FileSync), now, triedAt);
    }

    /// <summary>Notes that the schedule started the pair now, so its next interval counts from here.</summary>
    public static void Asked(PairFiles files, string id, DateTime now) =>
        files.Write(id, AskedFile, new DateTimeOffset(now.ToUniversalTime()).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// When the interval next runs out: an interval after the latest of the last run's end, the
    /// last scheduled start and the last try; now when there has been none of these.
    /// </summary>
    public static DateTime AfterInterval(PairFiles files, string id, int everySeconds, DateTime nowUtc, DateTime? triedAt)
    {
        DateTime? last = files.Last(id) is (var ended, _) ? DateTimeOffset.FromUnixTimeSeconds(ended).UtcDateTime : null;
        if (long.TryParse(files.Read(id, AskedFile), NumberStyles.Integer, CultureInfo.InvariantCulture, out long asked)
            && DateTimeOffset.FromUnixTimeSeconds(asked).UtcDateTime is var at && (last == null || at > last))
        {
            last = at;
        }
        if (triedAt is { } tried && (last == null || tried.ToUniversalTime() > last))
        {
            last = tried.ToUniversalTime();
        }
        return last is { } l ? l.AddSeconds(everySeconds) : nowUtc;
    }

    /// <summary>
    /// When the pair next syncs on its own: when its interval runs out, but not before now, moved
    /// on to the next opening of its days and hours unless Basic leaves those out.
    /// </summary>
    public static DateTime NextRunUtc(Pair p, AppSettings s, PairFiles files, DateTime nowUtc, DateTime? triedAt, bool basic)
    {
        DateTime at = AfterInterval(files, p.Id, Every(p, s.FileSync), nowUtc, triedAt);
        if (at < nowUtc)
        {
            at = nowUtc;
        }
        return basic || Opening(p, at.ToLocalTime()) is not { } open ? at : open.ToUniversalTime();
    }

    /// <summary>
    /// The first local time at or after this one inside the pair's days and hours; null when
    /// there is none in the next week.
    /// </summary>
    private static DateTime? Opening(Pair p, DateTime local)
    {
        if (InDaysAndHours(p, local))
        {
            return local;
        }
        int start = ParseHours(p.Hours) is (var from, _) ? from : 0;
        for (int d = 0; d <= 7; d++)
        {
            DateTime at = local.Date.AddDays(d).AddMinutes(start);
            if (at > local && InDaysAndHours(p, at))
            {
                return at;
            }
        }
        return null;
    }

    /// <summary>
    /// What a pair outside its days and hours waits for, as "Waits till 10 PM" or "Waits till
    /// Monday 10 PM"; null while it may sync.
    /// </summary>
    public static string? Waits(Pair p, DateTime local)
    {
        if (Opening(p, local) is not { } open || open == local)
        {
            return null;
        }
        string time = ParseHours(p.Hours) is (var from, _) ? StorageStore.Clock(from) : "";
        return open.Date == local.Date ? "Waits till " + time
            : ("Waits till " + DayName(DayOf(open)) + " " + time).TrimEnd();
    }

    /// <summary>The days and hours a pair keeps to, in words: " on weekdays", " between 10 PM and 6 AM"; empty when it keeps none.</summary>
    private static string When(List<int> days, string hours) =>
        (NormalDays(days).Count == 0 ? "" : " on " + DaysWords(days))
        + (ParseHours(hours) is (var from, var until) ? $" between {StorageStore.Clock(from)} and {StorageStore.Clock(until)}" : "");

    /// <summary>The tip of a pair that waits for its days and hours: what it keeps to, and that Sync Now doesn't wait.</summary>
    public static string TagTip(Pair p, bool instant) =>
        "It syncs only" + When(p.Days, p.Hours) + "."
        + (instant ? " Changed files are synced then too." : "")
        + " Sync Now runs it at any time.";

    /// <summary>
    /// The schedule options' summary: the interval, then the days and hours (which Basic leaves
    /// out), and whether it also syncs when files change.
    /// </summary>
    public static string Caption(string every, List<int> days, string hours, bool instant, bool basic) =>
        every + (basic ? ", every day, at any time" : When(days, hours))
        + (instant ? ", and soon after files change" : "") + ".";

    /// <summary>What the change of one pair's schedule says: "Photos now syncs every hour on weekdays."</summary>
    public static string Said(string name, int seconds, List<int> days, string hours, bool basic) =>
        $"{name} now syncs {Spoken.MidSentence(Words.Every(seconds))}" + (basic ? "" : When(days, hours)) + ".";

    /// <summary>What the change of several pairs' schedules says: "3 pairs now sync every hour."</summary>
    public static string SaidAll(int count, int seconds) =>
        $"{count} pair{(count == 1 ? " now syncs" : "s now sync")} {Spoken.MidSentence(Words.Every(seconds))}.";

    /// <summary>File Sync's line among the jobs in Settings: each pair keeps its own schedule, or File Sync is stopped.</summary>
    public static string SettingsLine(bool stopped) =>
        stopped ? "Stopped: no pair syncs on its schedule until File Sync is turned on."
            : "Each pair on its own schedule, set in its menu under Schedule.";

    /// <summary>The File Sync page's schedule line.</summary>
    public static string PageLine(bool stopped) =>
        stopped ? "Stopped: pairs sync only when you choose Sync Now."
            : "Each pair syncs on its own schedule, and when its files change if File Change Sync is on.";

    /// <summary>Whether this PC runs on its battery; false on mains power, with no battery, or when Windows can't say.</summary>
    public static bool OnBattery()
    {
        try
        {
            // ACLineStatus 0 is offline; BatteryFlag 128 is "no system battery".
            return GetSystemPowerStatus(out SystemPowerStatus status) && status.ACLineStatus == 0 && (status.BatteryFlag & 128) == 0;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Whether this PC's internet connection is metered (a fixed or variable cost, roaming, or
    /// over its data limit), as Windows' network list manager says; false when it can't say.
    /// </summary>
    public static bool OnMetered()
    {
        object? manager = null;
        try
        {
            Type? type = Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"));
            manager = type == null ? null : Activator.CreateInstance(type);
            if (manager is not INetworkCostManager costs)
            {
                return false;
            }
            costs.GetCost(out uint cost, IntPtr.Zero);
            const uint Fixed = 0x2, Variable = 0x4, OverDataLimit = 0x10000, Roaming = 0x40000;
            return (cost & (Fixed | Variable | OverDataLimit | Roaming)) != 0;
        }
        catch (Exception e) when (e is COMException or InvalidCastException or PlatformNotSupportedException or NotSupportedException)
        {
            return false;
        }
        finally
        {
            if (manager != null && Marshal.IsComObject(manager))
            {
                Marshal.FinalReleaseComObject(manager);
            }
        }
    }

    /// <summary>kernel32's SYSTEM_POWER_STATUS.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        public byte ACLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    /// <summary>Fills in the power status; false on failure.</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);

    /// <summary>netlistmgr.h's INetworkCostManager; only its first method, GetCost, is called.</summary>
    [ComImport]
    [Guid("DCB00008-570F-4A9B-8D69-199FDBA5723B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface INetworkCostManager
    {
        void GetCost(out uint cost, IntPtr destination);
    }
}
