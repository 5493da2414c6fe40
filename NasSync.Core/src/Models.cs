/*
 * Defines the settings object graph that is saved as the app's JSON config, with computed helpers
 * marked JsonIgnore so they never reach the file. AppSettings is the root: it owns one section per
 * area and the list of Pair objects, and each pair carries a direction string that PairModes
 * interprets. Pair.Take merges one save's edits onto the stored pair field by field. Clone
 * round-trips through SettingsStore JSON so an edit form can work on a copy. Pair lists are
 * ordered by PairSorts, which falls back to a NaturalOrder comparison of display names.
 */
using System.Text.Json.Serialization;
using NasSync.Core.Bastion;
using NasSync.Core.Nas;

namespace NasSync.Core;

/// <summary>
/// One folder sync — pure data.
/// </summary>
public sealed class Pair
{
    /// <summary>
    /// Every constructed pair draws a fresh id, which the saved value replaces when the JSON holds
    /// one. Take never copies Id, so merging keeps the pair's identity.
    /// </summary>
    public string Id { get; set; } = NewId();
    /// <summary>Turn an old saved pair off without losing it.</summary>
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// When this is blank or only whitespace, DisplayName falls back to the local folder's own
    /// name.
    /// </summary>
    public string Name { get; set; } = "";
    public string Local { get; set; } = "";
    public string Nas { get; set; } = "";
    /// <summary>
    /// Holds one of the PairModes strings, including the to-nas-move forms with an age suffix.
    /// IsValid is the check for an acceptable value.
    /// </summary>
    public string Mode { get; set; } = PairModes.Both;
    public string Priority { get; set; } = "normal";
    /// <summary>When this pair's bandwidth limit (`Limit`) is lifted, as "start-end" 24h clock hours
    /// like "22-6" — empty for all hours.</summary>
    public string Hours { get; set; } = "";
    /// <summary>Which days of the week (0 = Sunday … 6 = Saturday) the bandwidth limit applies — empty
    /// for every day.</summary>
    public List<int> Days { get; set; } = new();
    /// <summary>File types or patterns never synced.</summary>
    public List<string> Excludes { get; set; } = new();
    /// <summary>Keep what this pair already copied alive.</summary>
    public bool Protect { get; set; } = true;
    /// <summary>Free instant sync — this pair's private switch.</summary>
    public bool InstantSync { get; set; } = true;
    public bool BusyInsight { get; set; } = true;
    /// <summary>Bandwidth limit: the day and happy-hour GB values as "day:hour", ending in ":paused"
    /// while paused.</summary>
    public string Limit { get; set; } = "";

    /// <summary>Seconds between this pair's own syncs; a manual Sync now works anytime.</summary>
    public int IntervalSeconds { get; set; }
    /// <summary>
    /// True for every mode except those ToPcSide matches. So "to-pc" and "to-pc-keep" give false,
    /// while Both, the to-nas modes and every Move form give true.
    /// </summary>
    [JsonIgnore] public bool SeesChanges => !PairModes.ToPcSide(Mode);
    /// <summary>
    /// This is an ordinal suffix test, so "5:10:paused" counts as paused, while "5:10" and an empty
    /// limit do not.
    /// </summary>
    [JsonIgnore] public bool LimitPaused => Limit.EndsWith(":paused", StringComparison.Ordinal);
    /// <summary>What the pair's last spill handed to the NAS, in words starting with Words.StorageWarning; null before it has spilled. The App fills it from the spill records.</summary>
    [JsonIgnore] public string? StorageStatus { get; set; }
    /// <summary>The day/happy-hour GB values of a limit; null for an unlimited one.</summary>
    [JsonIgnore]
    public (int Day, int Hour)? LimitGB
    {
        get
        {
            // Splitting "5:10:paused" gives three parts and only the first two are read, so a
            // paused limit still yields (5, 10). An empty Limit splits into one empty part and
            // yields null.
            string[] parts = Limit.Split(':');
            // NumberStyles.None accepts digits only. A sign, spaces or a decimal point in either
            // part makes the whole value null rather than partly parsed.
            return parts.Length >= 2 && int.TryParse(parts[0], System.Globalization.NumberStyles.None,
                       System.Globalization.CultureInfo.InvariantCulture, out int day)
                   && int.TryParse(parts[1], System.Globalization.NumberStyles.None,
                       System.Globalization.CultureInfo.InvariantCulture, out int hour)
                ? (day, hour)
                : null;
        }
    }
    /// <summary>The custom name, or the local folder's own name.</summary>
    [JsonIgnore] public string DisplayName => string.IsNullOrWhiteSpace(Name) ? FolderName(Local) : Name.Trim();

    /// <summary>Sync configs are journaled like the inbox: a change made while this app holds
    /// unsaved state must not erase one made elsewhere. A field moves only when this save changed it;
    /// a collection moves only when its content differs.</summary>
    public void Take(Pair was, Pair becomes)
    {
        // Each field is a three-way merge: was is this save's starting copy, becomes is its edited
        // copy, and the current value stays unless the save changed it. Example: with was.Name
        // "A", becomes.Name "A" and current "B", the result keeps "B"; if becomes.Name is "C", the
        // result is "C" whatever the current value.
        Enabled = TakeIfChanged(Enabled, was.Enabled, becomes.Enabled);
        Name = TakeIfChanged(Name, was.Name, becomes.Name);
        Local = TakeIfChanged(Local, was.Local, becomes.Local);
        Nas = TakeIfChanged(Nas, was.Nas, becomes.Nas);
        Mode = TakeIfChanged(Mode, was.Mode, becomes.Mode);
        Priority = TakeIfChanged(Priority, was.Priority, becomes.Priority);
        Hours = TakeIfChanged(Hours, was.Hours, becomes.Hours);
        IntervalSeconds = TakeIfChanged(IntervalSeconds, was.IntervalSeconds, becomes.IntervalSeconds);
        // Lists compare element by element in order, so the same days in a new order count as a
        // change. A changed list is copied with ToList, so this pair never shares the other pair's
        // list; an unchanged one keeps the current instance.
        Days = was.Days.SequenceEqual(becomes.Days) ? Days : becomes.Days.ToList();
        Excludes = was.Excludes.SequenceEqual(becomes.Excludes) ? Excludes : becomes.Excludes.ToList();
        Protect = TakeIfChanged(Protect, was.Protect, becomes.Protect);
        InstantSync = TakeIfChanged(InstantSync, was.InstantSync, becomes.InstantSync);
        BusyInsight = TakeIfChanged(BusyInsight, was.BusyInsight, becomes.BusyInsight);
        Limit = TakeIfChanged(Limit, was.Limit, becomes.Limit);
    }
    /// <summary>A short random id for a new pair.</summary>
    public static string NewId() => Guid.NewGuid().ToString("N")[..8];

    /// <summary>The last component of a folder path; tolerates a trailing slash and both kinds.</summary>
    public static string FolderName(string path)
    {
        // Trimming separators first makes "C:\Data\Photos\" give "Photos" rather than an empty
        // string. A path with no separator left, such as "C:\" trimmed to "C:", comes back whole,
        // and an empty path gives an empty name.
        string t = path.TrimEnd('\\', '/');
        int i = t.LastIndexOfAny(new[] { '\\', '/' });
        return i >= 0 ? t[(i + 1)..] : t;
    }

    /// <summary>The current value, unless this save changed it from was to becomes.</summary>
    internal static T TakeIfChanged<T>(T now, T was, T becomes) => EqualityComparer<T>.Default.Equals(was, becomes) ? now : becomes;
}

/// <summary>A sync pair's direction, as used throughout.</summary>
public static class PairModes
{
    public const string Both = "both";
    /// <summary>
    /// This is the prefix ToNasSide tests, so ToNasKeep and every Move form also count as flowing
    /// toward the NAS.
    /// </summary>
    public const string ToNas = "to-nas";
    /// <summary>
    /// This is the prefix ToPcSide tests, which ToPcKeep shares.
    /// </summary>
    public const string ToPc = "to-pc";
    /// <summary>PC to NAS, but keep files deleted on the PC.</summary>
    public const string ToNasKeep = "to-nas-keep";
    /// <summary>NAS to PC, but keep files deleted on the NAS.</summary>
    public const string ToPcKeep = "to-pc-keep";
    /// <summary>PC to NAS, then delete the PC copy once it has sat that long with no change — frees space on this small PC.
    /// A bare "to-nas-move" is Move with no age recorded (old saves); a NUMBER after the dash is how many days.</summary>
    public const string Move = "to-nas-move";
    /// <summary>
    /// Only the fixed modes are listed here. Move and its aged forms are recognised by IsMoveMode
    /// instead, so All alone never contains them.
    /// </summary>
    public static readonly string[] All = { Both, ToNas, ToPc, ToNasKeep, ToPcKeep };
    /// <summary>Ages a pair's Move may state (in days); 0 is Move alone.</summary>
    public static readonly int[] MoveAgeChoices = { 0, 1, 7, 30, 90, 365 };

    /// <summary>
    /// A Move mode passes only if its age is one of MoveAgeChoices: "to-nas-move-7" is valid and
    /// "to-nas-move-5" is not. Bare "to-nas-move" reads as age 0 and passes.
    /// </summary>
    public static bool IsValid(string mode) => All.Contains(mode) ||
        IsMoveMode(mode) && MoveAgeChoices.Contains(MoveDays(mode));

    /// <summary>
    /// Bare Move matches by equality and aged forms match by the "to-nas-move-" prefix, so a word
    /// such as "to-nas-mover" is not a Move.
    /// </summary>
    public static bool IsMoveMode(string mode) => mode == Move || mode.StartsWith("to-nas-move-", StringComparison.Ordinal);

    /// <summary>The age a Move waits for, as stated beside `Move` in the mode; 0 — no age, move at
    /// once — when none is.</summary>
    public static int MoveDays(string mode) =>
        mode.StartsWith("to-nas-move-", StringComparison.Ordinal)
        && int.TryParse(mode.AsSpan(Move.Length + 1), System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out int days)
            ? days : 0;

    /// <summary>The mode word stating an age: `MoveMode(7)` is "to-nas-move-7"; 0 or fewer is Move alone.</summary>
    public static string MoveMode(int days) => days <= 0 ? Move : $"{Move}-{days.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
    /// <summary>How an age reads for a person.</summary>
    public static string MoveAgeText(int days) => days switch { 1 => "1 day", 7 => "1 week", 365 => "1 year", _ => $"{days.ToString(System.Globalization.CultureInfo.InvariantCulture)} days" };

    /// <summary>Flows from this PC toward the NAS.</summary>
    public static bool ToNasSide(string mode) => mode.StartsWith(ToNas, StringComparison.Ordinal);

    /// <summary>Flows toward this PC from the NAS.</summary>
    public static bool ToPcSide(string mode) => mode.StartsWith(ToPc, StringComparison.Ordinal);

    /// <summary>Never delete on the receiving side — keep files deleted over there instead.</summary>
    public static bool KeepsDestination(string mode) => mode is ToNasKeep or ToPcKeep || IsMoveMode(mode);

    /// <summary>
    /// Unknown modes fall through to the raw string. Example: "to-nas-move-7" reads "Move: PC to
    /// NAS, files older than 1 week", while bare "to-nas-move" adds no age clause.
    /// </summary>
    public static string Describe(string mode) => mode switch
    {
        Both => "Two-way",
        ToNas => "PC to NAS (mirror)",
        ToPc => "NAS to PC (mirror)",
        ToNasKeep => "PC to NAS (keep deleted files)",
        ToPcKeep => "NAS to PC (keep deleted files)",
        _ when IsMoveMode(mode) => "Move: PC to NAS" + (MoveDays(mode) > 0 ? $", files older than {MoveAgeText(MoveDays(mode))}" : ""),
        _ => mode,
    };

    /// <summary>Unicode arrows for lists.</summary>
    public static string Arrow(string mode) => mode == Both ? "⇄" : ToPcSide(mode) ? "←" : "→";
}

/// <summary>Folder sync settings.</summary>
public sealed class FileSyncSettings
{
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// This is the section-wide interval; each Pair keeps its own IntervalSeconds separately.
    /// </summary>
    public int IntervalSeconds { get; set; } = 300;
    /// <summary>The default for a pair that keeps none of its own.</summary>
    public bool InstantSync { get; set; } = true;
    /// <summary>Folder syncs running at once; 0 is the words "Unlimited".</summary>
    public int ParallelPairs { get; set; } = 4;
    /// <summary>
    /// 0 is placed last and stands for Unlimited, matching the meaning ParallelPairs gives it.
    /// </summary>
    public static readonly int[] ParallelChoices = { 1, 2, 3, 4, 5, 10, 15, 20, 30, 40, 50, 60, 70, 80, 90, 100, 0 };
    /// <summary>
    /// The stored order of this list is exactly what the Added sort shows, since that sort only
    /// copies the sequence.
    /// </summary>
    public List<Pair> Pairs { get; set; } = new();
    public bool PauseOnBattery { get; set; } = false;
    public bool PauseOnMetered { get; set; } = false;

    /// <summary>The free pair's folder on the NAS.</summary>
    public string FreePair { get; set; } = "";

    /// <summary>Whether a pair mode is one NAS Sync Basic leaves alone: Move and Never Delete are
    /// Pro, so a pair with such a mode can't be the free pair.</summary>
    public bool Touched(string mode) => PairModes.IsMoveMode(mode) || PairModes.KeepsDestination(mode);
}

/// <summary>One-way PC notes backup.</summary>
public sealed class NotesSettings
{
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Vault and Nas must both be non-blank after trimming for Configured to be true. That flag
    /// also gates the "notes" entry in AppSettings.SyncIds.
    /// </summary>
    public string Vault { get; set; } = "";
    public string Nas { get; set; } = "";
    public int IntervalSeconds { get; set; } = 180;

    /// <summary>Both ends chosen — Backup now may start.</summary>
    [JsonIgnore] public bool Configured => Vault.Trim().Length > 0 && Nas.Trim().Length > 0;
}

/// <summary>Safety catches.</summary>
public sealed class SafetySettings
{
    public bool Enabled { get; set; } = true;

    /// <summary>The choices offered for the catch, in percent.</summary>
    public static readonly int[] Choices = { 10, 20, 30, 50, 75 };

    /// <summary>
    /// Meant to hold one of Choices; the default 30 is among them.
    /// </summary>
    public int Percent { get; set; } = 30;
    public int MinimumFiles { get; set; } = 50;

    /// <summary>How long old copies are kept, in days.</summary>
    public int VersionsDays { get; set; } = 30;
}

/// <summary>Ransomware protection.</summary>
public sealed class ProtectSettings
{
    public bool On { get; set; } = true;
    public bool Sync { get; set; } = true;
    public bool Bastion { get; set; } = true;
    public bool Ransom { get; set; } = true;

    /// <summary>The catch-ups to offer, in whole minutes.</summary>
    public static readonly int[] RansomChoices = { 5, 10, 25, 50 };

    /// <summary>Second line: catch-up window in minutes.</summary>
    public int RansomMin { get; set; } = 10;
}

/// <summary>Master switch for alerts.</summary>
public sealed class NotificationSettings
{
    public bool Enabled { get; set; } = true;
}
/// <summary>Events that can interrupt you.</summary>
public sealed class AlertSettings
{
    public bool EmailOn { get; set; } = false;
    public string EmailTo { get; set; } = "";
    public string SmtpHost { get; set; } = "";
    /// <summary>
    /// The defaults pair port 465 with "ssl" security.
    /// </summary>
    public int SmtpPort { get; set; } = 465;
    public string SmtpSecurity { get; set; } = "ssl";
    public string SmtpUser { get; set; } = "";
    /// <summary>Allow a plaintext SMTP connection (no encryption).</summary>
    public bool SmtpInsecure { get; set; } = false;
    /// <summary>Per-event switches; a missing key means on.</summary>
    public Dictionary<string, bool> Events { get; set; } = new();
    /// <summary>
    /// A missing key yields true and a stored key yields its own value, so an event name never
    /// recorded is emailed by default.
    /// </summary>
    public bool EmailFor(string ev) => !Events.TryGetValue(ev, out bool on) || on;
    /// <summary>Hours unreachable before the email, guarding flaky Wi-Fi.</summary>
    public static readonly int[] UnreachChoices = { 1, 2, 4, 8, 12, 24, 48 };
    public int UnreachHours { get; set; } = 4;
    /// <summary>Free space percent for space-low.</summary>
    public static readonly int[] SpaceChoices = { 5, 10, 15, 20, 25 };
    public int SpacePercent { get; set; } = 10;
    /// <summary>Quiet hours: from, to, and whether urgent ones still go.</summary>
    public bool QuietOn { get; set; } = false;
    /// <summary>
    /// The defaults 22 and 7 give a window that runs past midnight, so From may be larger than To.
    /// </summary>
    public int QuietFrom { get; set; } = 22;
    public int QuietTo { get; set; } = 7;
    public bool QuietUrgent { get; set; } = true;
    /// <summary>All clear after trouble.</summary>
    public bool AllClear { get; set; } = true;
    /// <summary>Weekly summary: off, in the Inbox, or also by email.</summary>
    public static readonly string[] WeeklyChoices = { "off", "notify", "email" };
    /// <summary>
    /// Meant to hold one of WeeklyChoices; the default shows the summary in the Inbox only, with no
    /// email.
    /// </summary>
    public string Weekly { get; set; } = "notify";
}
/// <summary>Storage-folder scheduling.</summary>
public sealed class StorageSettings
{
    public bool ScheduleOn { get; set; } = true;
    public static readonly int[] Intervals = { 3600, 21600, 43200, 86400, 259200, 604800 };
    /// <summary>
    /// The default of 86_400 seconds, one day, is one of Intervals.
    /// </summary>
    public int IntervalSeconds { get; set; } = 86_400;
    public string Hours { get; set; } = "";
    public List<string> Off { get; set; } = new();
    /// <summary>
    /// Matches UNC paths ignoring case under ordinal rules, so a share recorded in another casing
    /// still counts as off. An empty Off list means nothing is off.
    /// </summary>
    public bool IsOff(string unc) => Off.Any(x => string.Equals(x, unc, StringComparison.OrdinalIgnoreCase));
}
/// <summary>The whole setup — App/config.json, pure data.</summary>
public sealed class AppSettings
{
    /// <summary>
    /// Starts at 1 on a freshly built settings object.
    /// </summary>
    public int Version { get; set; } = 1;
    public NasSettings Nas { get; set; } = new();
    public FileSyncSettings FileSync { get; set; } = new();
    public NotesSettings Notes { get; set; } = new();
    public SafetySettings Safety { get; set; } = new();
    public ProtectSettings Protect { get; set; } = new();
    public NotificationSettings Notifications { get; set; } = new();
    public AlertSettings Alerts { get; set; } = new();
    public StorageSettings Storage { get; set; } = new();
    public DriveMountSettings DriveMount { get; set; } = new();
    public List<BastionInfo> Bastions { get; set; } = new();
    /// <summary>Start with Windows, signed in.</summary>
    public bool StartAtSignIn { get; set; } = true;
    /// <summary>Check once a day for a new version and offer it in Settings.</summary>
    public bool AutoUpdateCheck { get; set; } = true;

    /// <summary>"system", "light", or "dark".</summary>
    public string Appearance { get; set; } = Appearances.System;
    /// <summary>The pair list's order; "manual" uses PairOrder.</summary>
    public string PairSort { get; set; } = PairSorts.Name;
    /// <summary>Pair ids, for sort "manual".</summary>
    public List<string> PairOrder { get; set; } = new();
    /// <summary>The NAS list's remembered order; "" is the normal order.</summary>
    public List<string> ShareOrder { get; set; } = new();

    /// <summary>
    /// False on a freshly built object, so new settings start as not yet set up. Unlike
    /// Notes.Configured, which is computed, this is a stored flag.
    /// </summary>
    public bool Configured { get; set; } = false;

    /// <summary>
    /// Returns the first pair whose id matches exactly, or null when none does.
    /// </summary>
    public Pair? FindPair(string id) => FileSync.Pairs.FirstOrDefault(p => p.Id == id);

    /// <summary>The pair list in the current display order.</summary>
    public List<Pair> Sorted(IEnumerable<Pair> pairs) => PairSorts.Sorted(pairs, PairSort, PairOrder);

    /// <summary>A host-prefixed, lower-cased share key for the manual order list. A shared name is not
    /// unique across a setup's devices, so a bare name would steer one device's layout onto another.</summary>
    public static string ShareKey(ShareSetting share) =>
        ((share.Host.Trim().Length > 0 ? share.Host.Trim() + "\\" : "") + SharePaths.Clean(share.Name)).ToLowerInvariant();
    /// <summary>
    /// Keys each share by ShareKey, so ShareOrder entries only match when built the same way, with
    /// the host prefix and lower case included.
    /// </summary>
    public List<ShareSetting> ArrangedShares(IEnumerable<ShareSetting> shares) =>
        Arranged.InOrder(shares, ShareOrder, ShareKey);

    /// <summary>
    /// Adds the fixed id "notes" after the pair ids only when both notes folders are set. Otherwise
    /// it returns just the pair ids, in list order.
    /// </summary>
    public IEnumerable<string> SyncIds() => Notes.Configured
        ? FileSync.Pairs.Select(p => p.Id).Append("notes")
        : FileSync.Pairs.Select(p => p.Id);

    /// <summary>A deep copy — the settings form edits a clone, saved only on OK, so Cancel discards.</summary>
    public AppSettings Clone() => SettingsStore.FromJson(SettingsStore.ToJson(this)) ?? new AppSettings();
}

/// <summary>
/// The allowed Appearance values, kept as strings so the config stores them as written.
/// </summary>
public static class Appearances
{
    public const string System = "system";
    public const string Light = "light";
    public const string Dark = "dark";
    public static readonly string[] All = { System, Light, Dark };
}

/// <summary>How the pair list is ordered.</summary>
public static class PairSorts
{
    public const string Name = "name";
    public const string Added = "added";
    public const string Manual = "manual";
    /// <summary>
    /// Added copies the input order, and Manual delegates to Arranged.InOrder keyed by Id. Any
    /// other value, including Name or an unrecognised string, falls back to a natural sort of
    /// DisplayName. OrderBy is stable, so pairs with equal names keep their input order.
    /// </summary>
    public static List<Pair> Sorted(IEnumerable<Pair> pairs, string sort, IReadOnlyList<string>? order = null) => sort switch
    {
        Added => pairs.ToList(),
        Manual => Arranged.InOrder(pairs, order, p => p.Id),
        _ => pairs.OrderBy(p => p.DisplayName, NaturalOrder.Instance).ToList(),
    };
}

/// <summary>Sort like a person reads: case aside, digit runs by value, so "Folder 2" comes before
/// "Folder 10". Implemented here rather than delegated to a registered sorting table, so the order is
/// identical on every Windows and .NET version and needs no admin setup.</summary>
public sealed class NaturalOrder : IComparer<string>
{
    /// <summary>
    /// The comparer keeps no state, so one shared instance serves every sort.
    /// </summary>
    public static readonly NaturalOrder Instance = new();
    public int Compare(string? x, string? y)
    {
        // Null compares as empty, so null and "" are equal and both sort before any non-empty
        // string.
        x ??= ""; y ??= "";
        int i = 0, j = 0;
        while (i < x.Length && j < y.Length)
        {
            // Digit runs are compared only when both sides stand at a digit; a digit against a
            // letter falls to the character comparison below.
            if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
            {
                // A run of digits, leading zeros aside, compares by how many digits remain and then
                // digit by digit.
                int i0 = i, j0 = j;
                while (i < x.Length && char.IsDigit(x[i])) i++;
                while (j < y.Length && char.IsDigit(y[j])) j++;
                // Dropping leading zeros lets "007" and "7" compare equal as numbers. An all-zero
                // run becomes empty and so sorts below any nonzero run.
                string dx = x[i0..i].TrimStart('0'), dy = y[j0..j].TrimStart('0');
                // A longer trimmed run is the bigger number, so "10" beats "9" by length alone;
                // runs of equal length compare character by character. Example: "Folder 2" against
                // "Folder 10" reaches runs "2" and "10", of lengths 1 and 2, so the result is
                // negative.
                int c = dx.Length == dy.Length ? string.CompareOrdinal(dx, dy) : dx.Length.CompareTo(dy.Length);
                // When the runs are equal the loop carries on, with i and j already past both
                // runs.
                if (c != 0) return c;
            }
            else
            {
                // Single characters compare under the current culture ignoring case, so "a" and
                // "A" tie and the next character decides.
                int c = string.Compare(x[i].ToString(), y[j].ToString(), StringComparison.CurrentCultureIgnoreCase);
                if (c != 0) return c;
                i++; j++;
            }
        }
        // When one side runs out, the one with less left sorts first, so "abc" comes before
        // "abcd". Names that differed only in leading zeros, such as "file007" and "file7", end
        // equal here.
        return (x.Length - i).CompareTo(y.Length - j);
    }
}
