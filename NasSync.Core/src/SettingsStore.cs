/*
 * Loads, saves and updates the settings file as JSON, and runs every file access inside Locked so
 * that all of them queue on one named mutex per full path. A read goes from Text to FromJson to
 * Normalize. Text that won't parse goes to KeepAside, and the caller falls back to a fresh
 * AppSettings. Update holds the lock across read, change, Normalize, the pair bookkeeping and
 * Write, so no other writer gets in between. NormalBastions and Normalize change the objects they
 * are given and return them.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NasSync.Core;

/// <summary>
/// Reads and writes the settings file, so the settings survive a restart.
/// <para>
/// Everything that touches the file holds one named mutex per file, because
/// several things may write it at once, for example this program's window and
/// another copy that is still closing down. Without the mutex, one of them reads the
/// file, changes its copy, and writes the whole file back over the other's change.
/// Reads take the mutex too, so a reader can't catch the file midway through a write.
/// </para><para>
/// A reader tries its best. If it still can't read the file, it reports that once
/// and keeps quiet after, so a frozen storage doesn't write a line every time. It
/// sets a damaged file aside for a closer look and falls back to the defaults.
/// </para>
/// </summary>
public static partial class SettingsStore
{
    /// <summary>
    /// Comments and trailing commas are accepted, so a file edited by hand still parses. The
    /// camelCase names apply both ways, so ToJson output reads back through FromJson.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    // How often a read tries the file before it gives up.
    private const int Tries = 20;

    public static string ToJson(AppSettings s) => JsonSerializer.Serialize(s, Json);

    /// <summary>
    /// Returns null both for text that isn't JSON and for the literal null. Read treats either one
    /// as a damaged file.
    /// </summary>
    public static AppSettings? FromJson(string text)
    {
        try
        {
            // deserializing null is legal and gives null, so it can't be the
            // "this wasn't a settings file" answer — only a parse error is.
            var s = JsonSerializer.Deserialize<AppSettings>(text, Json);
            return s is null ? null : Normalize(s);
        }
        catch (JsonException) { return null; }
    }

    // -------------------------------------------------------------- Bastions --
    // The rules for the list live here in Core, so every front end applies the
    // same ones. They are applied on every read, so a hand-made settings file is
    // cleaned up like one made through a screen.

    /// <summary>The Bastions that are real, fixed up. A Bastion is real when it has an
    /// id, a sound name, a fully qualified PC folder without dot segments, and a NAS
    /// folder that is empty or just as sound. Ids and folders are trimmed, and folders
    /// lose their trailing slash unless they are a drive root. At most one Bastion is
    /// kept per id and per name.</summary>
    public static List<Bastion.BastionInfo> NormalBastions(List<Bastion.BastionInfo>? list)
    {
        // Items are checked in order and the first to claim an id or a name wins, so later clones
        // are dropped rather than merged.
        var kept = new List<Bastion.BastionInfo>();
        foreach (var asked in list ?? [])
        {
            if (asked is null) continue;
            // The input items themselves are rewritten, so the caller's objects change even when
            // they are then dropped.
            asked.Id = (asked.Id ?? "").Trim();
            asked.Name = asked.Name ?? "";
            // No trailing slash, so a child path added under it doesn't end up
            // with a pair of them. A drive root has to keep one ("D:" alone means
            // the current directory on D).
            asked.PcFolder = (asked.PcFolder ?? "").Trim().TrimEnd('\\', '/');
            asked.NasFolder = (asked.NasFolder ?? "").Trim().TrimEnd('\\', '/');
            // Worked: D:\ trims to D:, which is two characters with ':' second, so it becomes D:\
            // again. C:\Data\ becomes C:\Data and stays that way.
            asked.PcFolder += asked.PcFolder.Length == 2 && asked.PcFolder[1] == ':' ? "\\" : "";
            asked.NasFolder += asked.NasFolder.Length == 2 && asked.NasFolder[1] == ':' ? "\\" : "";
            // The PC folder must be a real full path. The NAS folder can be left
            // empty (settings kept without the NAS), but if it is set it must meet
            // the same rules.
            if (asked.Id.Length > 0
                && Bastion.BastionWords.NameProblem(asked.Name) is null
                && System.IO.Path.IsPathFullyQualified(asked.PcFolder)
                && !HasParentSegment(asked.PcFolder)
                && (asked.NasFolder.Length <= 0
                    || System.IO.Path.IsPathFullyQualified(asked.NasFolder)
                    && !HasParentSegment(asked.NasFolder))
                && !kept.Any(x => x.Id == asked.Id || string.Equals(x.Name, asked.Name, StringComparison.OrdinalIgnoreCase)))
            {
                // a lock time Lock doesn't offer is one it won't honour
                if (!Bastion.BastionInfo.LockChoices.Contains(asked.AutoLock)) asked.AutoLock = 15;
                kept.Add(asked);
            }
        }
        return kept;
    }

    // Whether any segment of the folder, split on either slash, is a parent-directory step.
    private static bool HasParentSegment(string folder) => folder.Split('\\', '/').Contains("..");

    // Keep only the answers this build accepts. An older file could have stored an
    // unknown one (for example a value added by a newer build); that would leave the
    // settings window with no matching card. "system" is valid and is the default.
    public static AppSettings Normalize(AppSettings s)
    {
        // Every nested section is created when missing, so the code below can read s.Nas, s.Alerts
        // and the rest without null checks.
        s.Nas ??= new NasSettings();
        s.Nas.Shares ??= [];
        // RequireEncryption is cleaned first and then merged into EncryptConnection, so every
        // required host is also in the encrypt list. With ["nas"] required and [] encrypted, both
        // end up ["nas"].
        s.Nas.RequireEncryption = Hosts(s.Nas.RequireEncryption);
        s.Nas.EncryptConnection = Hosts((s.Nas.EncryptConnection ?? []).Concat(s.Nas.RequireEncryption).ToList());
        s.FileSync ??= new FileSyncSettings();
        s.FileSync.Pairs ??= [];
        s.Notes ??= new NotesSettings();
        s.Notes.Vault = (s.Notes.Vault ?? "").Trim();
        s.Notes.Nas = (s.Notes.Nas ?? "").Trim();
        // Worked: 30 becomes 60, and 200000 becomes 86400, which is one day.
        s.Notes.IntervalSeconds = Math.Clamp(s.Notes.IntervalSeconds, 60, 24 * 3600);
        s.Safety ??= new SafetySettings();
        s.Protect ??= new ProtectSettings();
        if (!ProtectSettings.RansomChoices.Contains(s.Protect.RansomMin)) s.Protect.RansomMin = 10;
        s.Notifications ??= new NotificationSettings();
        s.Alerts ??= new AlertSettings();
        var alerts = s.Alerts;
        alerts.EmailTo = (alerts.EmailTo ?? "").Trim();
        alerts.SmtpHost = (alerts.SmtpHost ?? "").Trim();
        alerts.SmtpUser = (alerts.SmtpUser ?? "").Trim();
        // Ports outside 1 to 65535, including 0, become 465. Any security word except starttls
        // becomes ssl, including null or starttls in another case.
        alerts.SmtpPort = alerts.SmtpPort is > 0 and <= 65535 ? alerts.SmtpPort : 465;
        alerts.SmtpSecurity = alerts.SmtpSecurity == "starttls" ? "starttls" : "ssl";
        alerts.Events ??= [];
        alerts.UnreachHours = AlertSettings.UnreachChoices.Contains(alerts.UnreachHours) ? alerts.UnreachHours : 4;
        alerts.SpacePercent = AlertSettings.SpaceChoices.Contains(alerts.SpacePercent) ? alerts.SpacePercent : 10;
        // Each hour is clamped into 0 to 23 on its own: -1 becomes 0 and 30 becomes 23.
        alerts.QuietFrom = Math.Clamp(alerts.QuietFrom, 0, 23);
        alerts.QuietTo = Math.Clamp(alerts.QuietTo, 0, 23);
        alerts.Weekly = AlertSettings.WeeklyChoices.Contains(alerts.Weekly) ? alerts.Weekly : "notify";
        s.Storage ??= new StorageSettings();
        // Off entries are deduplicated ignoring case, while PairOrder and ShareOrder below keep
        // case-sensitive entries.
        s.Storage.Off = s.Storage.Off?.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList() ?? [];
        s.Storage.IntervalSeconds = Math.Clamp(s.Storage.IntervalSeconds, 3600, 30 * 24 * 3600);
        s.Storage.Hours = (s.Storage.Hours ?? "").Trim();
        if (s.Storage.Hours.Length > 0 && NasSync.Core.Sync.Schedule.ParseHours(s.Storage.Hours) is null)
            s.Storage.Hours = ""; // a value the parser can't read is no checking at all, not quiet hours
        s.Bastions = NormalBastions(s.Bastions);
        // A case or spacing variant of a known appearance is replaced by its entry in
        // Appearances.All, and anything unknown or null becomes system. PairSort works the same
        // way, with name as its fallback.
        s.Appearance = Appearances.All.FirstOrDefault(a => string.Equals(a, s.Appearance?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "system";
        s.PairSort = new[] { "name", "added", "manual" }
            .FirstOrDefault(x => string.Equals(x, s.PairSort?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "name";
        s.PairOrder = s.PairOrder?.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal).ToList() ?? [];
        s.ShareOrder = s.ShareOrder?.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal).ToList() ?? [];
        s.FileSync.IntervalSeconds = Math.Clamp(s.FileSync.IntervalSeconds, 60, 24 * 3600);
        // Zero or below stays 0, and anything above 100 is capped, so 250 becomes 100.
        s.FileSync.ParallelPairs = s.FileSync.ParallelPairs <= 0 ? 0 : Math.Min(s.FileSync.ParallelPairs, 100);
        s.Nas.MountIntervalSeconds = Math.Clamp(s.Nas.MountIntervalSeconds, 60, 24 * 3600);
        s.DriveMount ??= new DriveMountSettings();
        s.DriveMount.IntervalSeconds = Math.Clamp(s.DriveMount.IntervalSeconds, 60, 24 * 3600);
        // Drives with no id are dropped. Clones whose ids match after trimming and upper-casing
        // keep only the first, so e1 and " E1 " leave one entry, and the loop then rewrites its id
        // to E1.
        s.DriveMount.Drives = (s.DriveMount.Drives ?? []).Where(d => d is not null && !string.IsNullOrWhiteSpace(d.Id))
            .GroupBy(d => d.Id.Trim().ToUpperInvariant()).Select(g => g.First()).ToList();
        foreach (var d in s.DriveMount.Drives)
        {
            d.Id = d.Id.Trim().ToUpperInvariant();
            d.Volume = (d.Volume ?? "").Trim(); d.Name = (d.Name ?? "").Trim(); d.Kind = (d.Kind ?? "").Trim();
            // A letter that SharePaths.Drive doesn't accept is dropped, so nothing
            // tries to mount under it.
            d.Letter = NasSync.Core.Nas.SharePaths.Drive(d.Letter ?? "") ?? "";
        }
        s.Safety.Percent = Math.Clamp(s.Safety.Percent, 1, 100);
        s.Safety.MinimumFiles = Math.Clamp(s.Safety.MinimumFiles, 1, 1_000_000);
        // The host loses surrounding spaces and slashes, so \\nas\ becomes nas and is compared
        // with share hosts in the same form.
        s.Nas.Host = (s.Nas.Host ?? "").Trim().Trim('\\', '/');
        s.Nas.User = (s.Nas.User ?? "").Trim();
        // Shares with no name are removed first, so the loop below can call Trim on Name without a
        // null check.
        s.Nas.Shares.RemoveAll(x => x is null || string.IsNullOrWhiteSpace(x.Name));
        var shareKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var x in s.Nas.Shares)
        {
            x.Name = x.Name.Trim().Trim('\\', '/');
            x.Drive ??= "";
            // A share on the main NAS keeps no host of its own. A share without a
            // host keeps no user of its own, because the NAS's user applies. This
            // runs on every share, so a hand-edited file is repaired the same way
            // as one made here.
            x.Host = (x.Host ?? "").Trim().Trim('\\', '/');
            x.User = (x.User ?? "").Trim();
            if (x.Host.Length > 0 && NasSettings.SameHost(x.Host, s.Nas.Host)) x.Host = "";
            if (x.Host.Length == 0) x.User = "";
        }
        // The credential belongs to the machine, not to the share, so every share of
        // another machine takes that machine's user. The main NAS isn't among the
        // others, so its shares are untouched.
        foreach (var o in s.Nas.Others())
            foreach (var x in s.Nas.Shares.Where(x => x.Host.Length > 0 && NasSettings.SameHost(x.Host, o.Host)))
                x.User = o.User;
        // Duplicates are removed only after hosts are cleared and users are set, so the key
        // compares the repaired values. HashSet.Add returns false for a second share with the same
        // host and name ignoring case, and RemoveAll drops that share, keeping the first.
        s.Nas.Shares.RemoveAll(x => !shareKeys.Add(s.Nas.HostOf(x) + "\\" + x.Name));
        var pairKeys = new HashSet<string>(StringComparer.Ordinal);
        s.FileSync.Pairs.RemoveAll(p => p is null);
        foreach (var p in s.FileSync.Pairs)
        {
            p.Excludes ??= [];
            p.Name ??= ""; p.Local ??= ""; p.Nas ??= ""; p.Hours ??= "";
            p.Days = NasSync.Core.Sync.Schedule.NormalDays(p.Days); // 0 isn't a day; a hand-made file of all zeros is an empty one
            // Worked: -5 becomes 0, which means the global interval. 30 becomes 60, and 100000
            // becomes 86400.
            p.IntervalSeconds = p.IntervalSeconds <= 0 ? 0 : Math.Clamp(p.IntervalSeconds, 60, 24 * 3600); // <=0 reads as "use the global interval"
            // A duplicated or empty Id would make every "this pair" lookup land on the
            // first of its clones — add/remove/schedule-change/run-now reply
            // "pair not found". give a clone a fresh identity (its history is its
            // own now) and keep the rest.
            if (string.IsNullOrWhiteSpace(p.Id) || !pairKeys.Add(p.Id))
            {
                // The new id goes into the set as well, so a later pair that carries the same id
                // also gets a new one.
                p.Id = Pair.NewId();
                pairKeys.Add(p.Id);
            }
            if (!PairModes.IsValid(p.Mode))
                p.Mode = "both"; // a row from a future build only loses its direction
            // "low" is the only other priority; anything else counts as normal.
            if (p.Priority != "low")
                p.Priority = "normal";
        }
        return s;
    }

    /// <summary>
    /// Worked: [" nas\ ", "NAS", ""] gives ["nas"]. Blanks go, spaces and slashes are trimmed,
    /// case-insensitive duplicates keep the first, and the rest is sorted ignoring case.
    /// </summary>
    private static List<string> Hosts(List<string>? hosts) => (hosts ?? [])
        .Where(h => !string.IsNullOrWhiteSpace(h))
        .Select(h => h.Trim().Trim('\\', '/'))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .Order(StringComparer.OrdinalIgnoreCase)
        .ToList();

    public static AppSettings Load() => Load(AppPaths.SettingsFile);

    /// <param name="path">The settings file to read.</param>
    public static AppSettings Load(string path) => TryLoad(path) ?? new AppSettings();

    /// <summary>The current settings, or null when the file can't be read at the moment.
    /// <see cref="Load()"/> turns that same failure into a whole set of defaults, so it
    /// can't tell the two apart.</summary>
    public static AppSettings? TryLoad(int tries = Tries) => TryLoad(AppPaths.SettingsFile, tries);

    /// <summary>
    /// Returns null only when the locked work throws an I/O or access error. A file that yields no
    /// text becomes a fresh AppSettings here, so callers get defaults rather than null.
    /// </summary>
    public static AppSettings? TryLoad(string path, int tries = Tries)
    {
        try
        {
            var s = Locked(path, () => Read(path, tries) ?? new AppSettings());
            unreadable = false;
            return s;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Reported ONCE, not on every read: the settings are read often, and a
            // frozen storage would otherwise leave a report every time until it's fixed.
            if (!unreadable) { unreadable = true; Log.Write("settings", path + " couldn't be read: " + ex.Message); }
            return null;
        }
    }

    /// <summary>Writes the settings to <see cref="AppPaths.SettingsFile"/>.</summary>
    public static void Save(AppSettings s) => Save(s, AppPaths.SettingsFile);

    public static void Save(AppSettings s, string path) => Locked(path, () => { Write(s, path); return 0; });

    // Read → change → WRITE is one step: anything else lost one of two settings
    // saved at the same time.

    public static AppSettings Update(Action<AppSettings> change) => Update(change, AppPaths.SettingsFile);

    /// <inheritdoc cref="Update(Action{AppSettings})"/>
    public static AppSettings Update(Action<AppSettings> change, string path) => Locked(path, () =>
    {
        // A missing or damaged file gives defaults here, and Read has already set a damaged one
        // aside, so the change is applied to a fresh set.
        var s = Read(path) ?? new AppSettings();
        // The state before the change is captured first, because both PairMemory.Changing and
        // Attention.Changed compare it with the changed and normalized settings.
        var before = Sync.PairMemory.Of(s);
        change(s);
        // Normalize runs after change, so whatever the change wrote is repaired before it is
        // compared or saved.
        Normalize(s);
        // The Pairs, Safety and Alerts folders sit next to the settings file. They are found from
        // its full path, so a relative path still resolves.
        var folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        var files = new Sync.PairFiles(Path.Combine(folder, "Pairs"));
        var safety = new Sync.SafetyCheck(Path.Combine(folder, "Safety"));
        Sync.PairMemory.Changing(before, s, files, safety); // under the lock
        // Write comes after Changing, so the file is saved only when Changing returns normally.
        Write(s, path);
        Sync.Attention.Changed(before, s, files, safety, Alerts.AlertCenter.ForgetIn(Path.Combine(folder, "Alerts")));
        return s;
    });

    /// <summary>The file's text as it is now, or null when it can't be read. It is read
    /// under the same lock that <see cref="Update(Action{AppSettings})"/> and
    /// <see cref="Save(AppSettings, string)"/> take.</summary>
    internal static string? TextNow(string path)
    {
        // Failures give null without logging and without touching the unreadable flag, unlike
        // TryLoad.
        try { return Locked(path, () => Text(path, Tries)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    // Whether this process has already reported that the settings file can't be
    // read, so a frozen storage reports once instead of on every read. Cleared when
    // the file reads again.
    private static volatile bool unreadable;

    // The settings in the file, or null when it has no text. A file that isn't
    // settings is set aside, and the caller gets null.
    private static AppSettings? Read(string path, int tries = Tries)
    {
        var text = Text(path, tries);
        if (text is null) return null;
        // Text that FromJson rejects, including the literal null, goes to KeepAside before the
        // caller gets null.
        var s = FromJson(text);
        if (s is not null) return s;
        KeepAside(path);
        return null;
    }

    private static void KeepAside(string path)
    {
        // The aside copy stays in the same folder, named with the local time to the second:
        // settings.json becomes settings.damaged-yyyyMMdd-HHmmss.json.
        var aside = Path.Combine(Path.GetDirectoryName(path)!,
            $"{Path.GetFileNameWithoutExtension(path)}.damaged-{DateTime.Now:yyyyMMdd-HHmmss}{Path.GetExtension(path)}");
        SharedFile.Replace(path, aside);
        Log.Write("settings", path + " couldn't be read as settings; it was kept as " + Path.GetFileName(aside) + " and the defaults are used");
    }

    // One mutex per settings file. If the wait times out, the work goes on without
    // the lock rather than hanging. A mutex that its owner never released (an
    // abandoned one) counts as taken. It is released after the work, whatever T is.
    private static T Locked<T>(string path, Func<T> work)
    {
        // The key is the full path, upper-cased and hashed, so different spellings of one file,
        // such as a relative path or another letter case, share one mutex. The hash keeps the name
        // short and free of backslashes, and only its first 16 hex characters are used.
        var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(path).ToUpperInvariant())))[..16];
        // The Local\ prefix scopes the mutex to the current session, and using disposes the handle
        // after the release in finally.
        using var mutex = new Mutex(false, "Local\\NasSync.Settings." + id);
        var held = false;
        try
        {
            // WaitOne returns false after 30 seconds, so held stays false and work runs without
            // the lock. An abandoned mutex is still acquired by this thread, so held is set to
            // true and the mutex must be released.
            try { held = mutex.WaitOne(TimeSpan.FromSeconds(30)); }
            catch (AbandonedMutexException) { held = true; }
            return work();
        }
        finally
        {
            // Only a mutex this thread holds is released, because ReleaseMutex on one it doesn't
            // own throws.
            if (held) mutex.ReleaseMutex();
        }
    }
}
