/*
 * Turns the app's settings into a backup file and back again. Items lists every setting group as a
 * selectable entry with a readable summary. Export serialises the settings through
 * SettingsStore.ToJson, keeps only the chosen subtrees, and adds per-pair data from PairFiles.
 * SaveCurrent writes the whole set to a timestamped file before an import. On the way in,
 * IsTheMacs and Refusal screen pasted text, Plan reads a file into an ImportPlan (each setting as
 * it is here and as the file would make it), ImportedClashes and NotesOff decide what must be
 * paused, Apply copies the parts an ImportPlan holds into the live AppSettings, and ApplyFiles
 * then restores what lives outside the settings.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using NasSync.Core.Sync;

namespace NasSync.Core;

public static class SettingsBackup
{
    /// <summary>
    /// Part keys. Every BackupItem carries one, and Export takes every item of a part when the
    /// part's key is in the chosen set. Nas, Drives and Notes also serve as JSON property names
    /// inside Export and SaveCurrent.
    /// </summary>
    public const string Nas = "nas";
    public const string Mount = "mount";
    public const string Drives = "drives";
    public const string Notes = "notes";
    public const string FileSync = "filesync";
    public const string Protection = "protection";
    public const string General = "general";

    public const string NeverIncluded = "Passwords and your license key are never included.";

    /// <summary>
    /// Starts with a space so PairWords can append it straight after "not checked by File
    /// Protection" when its caller passes stillPaused.
    /// </summary>
    public const string StillPaused = " (it stays paused by File Protection until you resume it)";

    /// <summary>
    /// Cap on ignore lines per pair. It is applied both when WithIgnored writes an export and when
    /// IgnoredIn reads one back, so a file brings in at most 5000 lines for a pair.
    /// </summary>
    internal const int MostIgnored = 5000;

    /// <summary>
    /// True only for a string value with something other than whitespace: a number, a JSON null, a
    /// missing key or a node that isn't an object all give false.
    /// </summary>
    internal static bool HasText(JsonNode? of, string key)
    {
        if (of is JsonObject obj && obj[key] is JsonValue v && v.TryGetValue<string>(out var s))
        {
            return s.Trim().Length > 0;
        }
        return false;
    }

    /// <summary>
    /// Gives a suffix to append to other text: null or an empty list yields "", while three lines
    /// yield ", " followed by whatever StatusRules.Count makes of 3 and "ignored item".
    /// </summary>
    internal static string IgnoredWords(IReadOnlyCollection<string>? lines)
    {
        if (lines == null || lines.Count <= 0)
        {
            return "";
        }
        return ", " + StatusRules.Count(lines.Count, "ignored item");
    }

    /// <summary>
    /// FirstOrDefault over the value-tuple array returns a default tuple when no part matches, and
    /// its Title is null then, so an unknown key such as "xyz" comes back unchanged as the title.
    /// </summary>
    public static string TitleOf(string part) =>
        Parts.FirstOrDefault(p => p.Part == part).Title ?? part;

    /// <summary>
    /// Builds the list the export screen shows, in screen order: main NAS, shares, mount schedule
    /// and encryption, storage, drives, notes, pairs, then protection and general items. Export
    /// calls it again to turn a chosen set of parts or ids into ids, so an item missing here can't
    /// be exported.
    /// </summary>
    public static List<BackupItem> Items(AppSettings s, BrowserLook? browser = null)
    {
        var items = new List<BackupItem>();
        NasSettings nas = s.Nas;
        // A blank or whitespace-only host means there is no main NAS, and then no "nas" item is
        // offered.
        bool main = nas.Host.Trim().Length > 0;
        if (main)
        {
            items.Add(new BackupItem(Nas, "nas", "Address and username",
                nas.User.Length > 0 ? $"{nas.User}@{nas.Host.Trim()}" : nas.Host.Trim(), ""));
        }
        foreach (ShareSetting share in nas.Shares)
        {
            string host = nas.HostOf(share);
            // The empty strings are dropped by the Where in the join. A share that is disabled, on
            // drive "Z" and shown on the desktop reads "unmounted, drive Z:, on the desktop";
            // TrimEnd(':') keeps "Z:" from turning into "Z::".
            var mountParts = new[]
            {
                share.Enabled ? "" : "unmounted",
                share.Drive.Length > 0 ? $"drive {share.Drive.TrimEnd(':')}:" : "",
                share.Desktop ? "on the desktop" : ""
            };
            // The host is named in the label only when the share lives on a host other than the
            // main one.
            items.Add(new BackupItem(ShareId(nas, share), "mount",
                NasSettings.SameHost(host, nas.Host) ? share.Name : $"{share.Name} on {host}",
                string.Join(", ", mountParts.Where(x => x.Length > 0)), ""));
        }
        // The mount schedule and both encryption lists are offered only when there is a main host
        // or at least one share to apply them to.
        if (main || nas.Shares.Count > 0)
        {
            items.Add(new BackupItem("mount-schedule", "mount",
                "Schedule", ScheduleText(nas.MountIntervalSeconds, nas.AutoConnect), ""));
            items.Add(new BackupItem("encryption", "mount",
                "Encrypt Connection", HostsText(nas.EncryptConnection), ""));
            items.Add(new BackupItem("encryption-require", "mount",
                "Require Encryption", HostsText(nas.RequireEncryption), ""));
        }
        // Storage scans and the drives schedule are always listed, even with no NAS or drives set
        // up.
        items.Add(new BackupItem("storage", "mount",
            "Storage scans", NasSync.Core.Storage.StorageStore.SettingsText(s.Storage), ""));
        foreach (ChosenDrive d in s.DriveMount.Drives)
        {
            items.Add(new BackupItem("drive:" + d.Id, "drives", DriveName(d), DriveWords(d), ""));
        }
        items.Add(new BackupItem("drives-schedule", "drives",
            "Schedule", ScheduleText(s.DriveMount.IntervalSeconds, s.DriveMount.On), ""));
        if (s.Notes.Configured)
        {
            // Only this item passes a last argument to BackupItem: the notes NAS folder. Every
            // other item passes "".
            items.Add(new BackupItem("notes-folders", "notes", "Vault and NAS folder", NotesWords(s.Notes), s.Notes.Nas));
            items.Add(new BackupItem("notes-schedule", "notes", "Schedule", ScheduleText(s.Notes.IntervalSeconds, s.Notes.Enabled), ""));
        }
        FileSyncSettings c = s.FileSync;
        foreach (Pair p in c.Pairs)
        {
            // An unnamed pair is labelled by the folder name of its local path, and its summary
            // joins PairText with the pair's own effective schedule.
            items.Add(new BackupItem("pair:" + p.Id, FileSync,
                p.Name.Length > 0 ? p.Name : Pair.FolderName(p.Local),
                PairText(p) + ScheduleText(p, c), ""));
        }
        items.Add(new BackupItem(FileSync + "-schedule", FileSync,
            "Schedule", OwnSchedules(c.Enabled) +
            $", {(c.ParallelPairs <= 0 ? "all" : c.ParallelPairs.ToString(CultureInfo.InvariantCulture))} pairs at once", ""));
        items.Add(new BackupItem("hash-list", Protection, "Hash list and ransomware guard", ProtectionText(s.Protect), ""));
        // The literal "protection" equals the Protection constant, so this item belongs to the
        // same part as the hash-list item.
        items.Add(new BackupItem("safety", "protection", "Mass-change guard",
            (s.Safety.Enabled
                ? $"pause at {s.Safety.Percent}% of files"
                : "off") + $", keep versions {s.Safety.VersionsDays} days",
            ""));
        // Alerts are offered once anything about email is set, even with email switched off, so a
        // saved recipient or SMTP host can still travel.
        if (s.Alerts.EmailOn || s.Alerts.EmailTo.Length > 0 || s.Alerts.SmtpHost.Length > 0)
        {
            items.Add(new BackupItem("alerts", "general", "Alerts", AlertWords(s.Alerts) + " (the email password isn't included)", ""));
        }
        items.Add(new BackupItem("power", "general", "Battery and metered networks",
            PowerText(c.PauseOnBattery, c.PauseOnMetered), ""));
        items.Add(new BackupItem("signin", "general", "Notification area at sign-in",
            s.StartAtSignIn ? "on" : "off", ""));
        items.Add(new BackupItem("notifications", "general", "Notifications",
            s.Notifications.Enabled ? "on" : "off", ""));
        items.Add(new BackupItem("app", "general", "Appearance and File Change Sync",
            AppText(s.Appearance, c.InstantSync, s.PairSort, browser, s.AutoUpdateCheck,
                s.ShareOrder.Count > 0),
            ""));
        // Bastions appear only when at least one exists. In Export this id also pulls in the
        // "home" value.
        if (s.Bastions.Count > 0)
        {
            items.Add(new BackupItem("bastions", "general", "Bastion",
                NasSync.Core.Bastion.BastionWords.SettingsText(s.Bastions) + " (passwords aren't included)", ""));
        }
        return items;
    }

    /// <summary>
    /// The id names the share's own host only when it differs from the main host. With main host
    /// "nas1", share "Photos" on "nas2" gives "share:nas2/Photos", while a blank or same host gives
    /// "share:Photos". Export and Items must build it the same way for a share to be found again.
    /// </summary>
    public static string ShareId(NasSettings nas, ShareSetting share) =>
        "share:" + (share.Host.Trim().Length > 0 && !NasSettings.SameHost(share.Host, nas.Host)
            ? share.Host.Trim() + "/" : "") + share.Name;

    /// <summary>
    /// Every id Items produces, with no browser look passed, so it selects the whole backup.
    /// </summary>
    public static HashSet<string> All(AppSettings s) =>
        Items(s).Select(i => i.Id).ToHashSet();

    /// <summary>
    /// Replaces the copied interval with the effective one from Schedule.Every, so the file carries
    /// the value the pair really runs at. It rewrites "days" from NormalDays and leaves the key out
    /// when that list is empty.
    /// </summary>
    private static void WithSchedule(JsonNode? of, Pair p, FileSyncSettings f)
    {
        if (of is not JsonObject o)
        {
            return;
        }
        o["intervalSeconds"] = Sync.Schedule.Every(p, f);
        var days = Sync.Schedule.NormalDays(p.Days);
        // The old key is removed first so that a pair whose normalised days are empty ends up with
        // no "days" key at all; Refusal accepts a missing key.
        o.Remove("days");
        if (days.Count > 0)
        {
            o["days"] = new JsonArray(days.Select(d => (JsonNode?)JsonValue.Create(d)).ToArray());
        }
    }

    /// <summary>
    /// What a pair has been told to leave alone, carried along so the
    /// importing PC leaves the same files alone.
    /// </summary>
    private static void WithIgnored(JsonNode? of, PairFiles? files, string id)
    {
        if (of is not JsonObject o || files == null)
        {
            return;
        }
        // At most MostIgnored lines are written.
        List<string> lines = files.IgnoredLines(id).Take(MostIgnored).ToList();
        // A non-empty list is written as it is. An empty array is written only when HasIgnored
        // says the id has no ignore record at all.
        if (lines.Count > 0 || !files.HasIgnored(id))
        {
            o["ignored"] = new JsonArray(lines.Select(l => (JsonNode?)JsonValue.Create(l)).ToArray());
        }
    }

    /// <summary>
    /// A key holding a JSON null counts as absent here, just as it does for Put.
    /// </summary>
    internal static bool HasKey(JsonObject o, string key) => o.ContainsKey(key) && o[key] != null;

    /// <summary>
    /// What a pair has moved off the PC - a list when there's something there
    /// to bring over, and nothing when there isn't.
    /// </summary>
    private static void WithMoved(JsonNode? of, PairFiles? files, string id)
    {
        if (of is not JsonObject o || files == null)
        {
            return;
        }
        var moved = FillSpill.MovedList(files, id);
        // Both null and an empty list leave the key out, so an import can't tell "nothing moved"
        // apart from "not exported".
        if (moved != null && moved.Count > 0)
        {
            o["movedOff"] = new JsonArray(moved.Select(l => (JsonNode?)JsonValue.Create(l)).ToArray());
        }
    }

    /// <summary>
    /// Reads "movedOff" back. Entries that aren't strings become empty strings and then go through
    /// PairFiles.IsPathInside with the rest, and exact duplicates are dropped. A missing or
    /// non-array key gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> MovedIn(JsonNode? of)
    {
        if (of is not JsonObject o || o[MovedOff] is not JsonArray list)
        {
            return Array.Empty<string>();
        }
        return list.Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s : "")
            .Where(PairFiles.IsPathInside).Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// What a pair's setup remembers about its drives, at each end - the serial
    /// number a drive reports, which stays the same on every PC where a drive
    /// letter doesn't.
    /// </summary>
    private static void WithDrives(JsonNode? of, PairFiles? files, Pair p)
    {
        if (of is not JsonObject o || files == null)
        {
            return;
        }
        (string key, string side, string folder)[] ends =
        {
            (PcDrive, "pc", p.Local),
            (OtherDrive, Nas, p.Nas)
        };
        foreach ((string key, string side, string folder) in ends)
        {
            string? serial = PairDrives.Noted(files, p.Id, side, folder);
            if (serial != null && PairDrives.IsSerial(serial))
            {
                o[key] = serial;
            }
        }
    }

    private const string MovedOff = "movedOff";
    private const string PcDrive = "pcDrive";
    private const string OtherDrive = "otherDrive";

    /// <summary>
    /// Gives "" when the key is missing, isn't a string, or PairDrives.IsSerial rejects it. Callers
    /// can therefore test for an empty string instead of null.
    /// </summary>
    private static string DriveIn(JsonNode? of, string key)
    {
        if (of is JsonObject o && o[key] is JsonValue v && v.TryGetValue<string>(out var s) &&
            PairDrives.IsSerial(s))
        {
            return s;
        }
        return "";
    }

    /// <summary>
    /// Null and an empty list mean different things. Null means the file had no "ignored" array,
    /// and ApplyFiles then leaves this PC's ignore list alone. An empty list is still passed to
    /// WriteIgnored.
    /// </summary>
    private static IReadOnlyList<string>? IgnoredIn(JsonNode? of)
    {
        if (of is not JsonObject o || o["ignored"] is not JsonArray list)
        {
            return null;
        }
        return list.Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s : "")
            .Where(PairFiles.IsIgnoredLine).Distinct(StringComparer.Ordinal)
            .Take(MostIgnored).ToList();
    }

    /// <summary>
    /// Builds the export text. The chosen set may hold item ids or whole part keys. The settings
    /// are serialised through SettingsStore.ToJson so the JSON shape matches the saved settings
    /// file, and only the taken subtrees are deep-cloned into a fresh object.
    /// </summary>
    public static string Export(AppSettings s, IReadOnlySet<string> chosen,
        BrowserLook? browser = null, PairFiles? files = null)
    {
        List<BackupItem> items = Items(s, browser);
        var take = new HashSet<string>(StringComparer.Ordinal);
        // Choosing "filesync", for example, takes every pair item and the filesync-schedule item,
        // because each of them has Part "filesync".
        foreach (BackupItem i in items.Where(i => chosen.Contains(i.Id) || chosen.Contains(i.Part)))
        {
            take.Add(i.Id);
        }
        JsonObject node = JsonNode.Parse(SettingsStore.ToJson(s))!.AsObject();
        var outFile = new JsonObject();
        // The version always goes out, whatever was chosen, so the reader can interpret the rest.
        outFile["version"] = node["version"]?.DeepClone();
        // The null-forgiving casts here and for notes and fileSync rely on ToJson always writing
        // those objects. driveMount, in contrast, is checked.
        var from = (JsonObject)node[Nas]!;
        var main = new JsonObject();
        if (take.Contains(Nas))
        {
            Put(from, main, "host", "user");
        }
        var nasShares = new JsonArray();
        JsonArray shareNodes = from["shares"]!.AsArray();
        // Shares are matched by position: the i-th JSON share is taken to be s.Nas.Shares[i]. The
        // loop stops at the shorter of the two lists.
        for (int i = 0; i < s.Nas.Shares.Count && i < shareNodes.Count; i++)
        {
            if (take.Contains(ShareId(s.Nas, s.Nas.Shares[i])))
            {
                nasShares.Add(shareNodes[i]!.DeepClone());
            }
        }
        if (nasShares.Count > 0)
        {
            main["shares"] = nasShares;
        }
        if (take.Contains("mount-schedule"))
        {
            Put(from, main, "autoConnect", "mountIntervalSeconds");
        }
        if (take.Contains("encryption"))
        {
            Put(from, main, "encryptConnection");
        }
        if (take.Contains("encryption-require"))
        {
            Put(from, main, "requireEncryption");
        }
        // An empty "nas" object is left out, so a file that takes no NAS item has no "nas" key.
        if (main.Count > 0)
        {
            outFile[Nas] = main;
        }
        if (take.Contains("storage"))
        {
            outFile["storage"] = node["storage"]?.DeepClone();
        }
        // The same positional matching as for shares, here between DriveMount.Drives and the
        // "drives" array. A missing array counts as empty.
        if (node["driveMount"] is JsonObject driveMount)
        {
            var takeDrives = new JsonObject();
            JsonArray driveNodes = driveMount[Drives] as JsonArray ?? new JsonArray();
            var kept = new JsonArray();
            for (int i = 0; i < s.DriveMount.Drives.Count && i < driveNodes.Count; i++)
            {
                if (take.Contains("drive:" + s.DriveMount.Drives[i].Id))
                {
                    kept.Add(driveNodes[i]?.DeepClone());
                }
            }
            if (kept.Count > 0)
            {
                takeDrives[Drives] = kept;
            }
            if (take.Contains("drives-schedule"))
            {
                Put(driveMount, takeDrives, "intervalSeconds", "on");
            }
            if (takeDrives.Count > 0)
            {
                outFile["driveMount"] = takeDrives;
            }
        }
        var notesFrom = (JsonObject)node[Notes]!;
        var notesOut = new JsonObject();
        if (take.Contains("notes-folders"))
        {
            Put(notesFrom, notesOut, "vault", Nas);
            // The notes ignore list is stored under the Notes key in PairFiles, just as a pair's
            // list is stored under the pair's Id.
            WithIgnored(notesOut, files, Notes);
        }
        if (take.Contains("notes-schedule"))
        {
            Put(notesFrom, notesOut, "enabled", "intervalSeconds");
        }
        if (notesOut.Count > 0)
        {
            outFile[Notes] = notesOut;
        }
        var syncFrom = (JsonObject)node["fileSync"]!;
        var syncOut = new JsonObject();
        var pairsOut = new JsonArray();
        JsonArray pairNodes = syncFrom["pairs"]!.AsArray();
        for (int i = 0; i < s.FileSync.Pairs.Count && i < pairNodes.Count; i++)
        {
            if (take.Contains("pair:" + s.FileSync.Pairs[i].Id))
            {
                // Each pair is cloned and then given its effective schedule, its ignore list, its
                // moved-off list and its drive serials. Only the cloned JSON changes, never the
                // AppSettings.
                JsonNode? pair = pairNodes[i]!.DeepClone();
                WithSchedule(pair, s.FileSync.Pairs[i], s.FileSync);
                WithIgnored(pair, files, s.FileSync.Pairs[i].Id);
                WithMoved(pair, files, s.FileSync.Pairs[i].Id);
                WithDrives(pair, files, s.FileSync.Pairs[i]);
                pairsOut.Add(pair);
            }
        }
        if (pairsOut.Count > 0)
        {
            syncOut["pairs"] = pairsOut;
            // freePair is kept only when the pair it names is itself in the file; otherwise it
            // would point at a pair the file doesn't carry.
            if (s.FileSync.FreePair.Length > 0 && take.Contains("pair:" + s.FileSync.FreePair))
            {
                Put(syncFrom, syncOut, "freePair");
            }
        }
        if (take.Contains("filesync-schedule"))
        {
            Put(syncFrom, syncOut, "enabled", "intervalSeconds", "parallelPairs");
            // The copied interval is replaced by Schedule.Usual over all pairs, whichever pairs
            // were chosen.
            syncOut["intervalSeconds"] = Sync.Schedule.Usual(s.FileSync.Pairs, s.FileSync);
        }
        if (take.Contains("power"))
        {
            Put(syncFrom, syncOut, "pauseOnBattery", "pauseOnMetered");
        }
        if (take.Contains("app"))
        {
            // File Change Sync is stored on fileSync but belongs to the "app" item, so it is
            // exported with appearance.
            Put(syncFrom, syncOut, "instantSync");
        }
        if (syncOut.Count > 0)
        {
            outFile["fileSync"] = syncOut;
        }
        if (take.Contains("hash-list"))
        {
            outFile["protect"] = node["protect"]?.DeepClone();
        }
        if (take.Contains("safety"))
        {
            outFile["safety"] = node["safety"]?.DeepClone();
        }
        if (take.Contains("alerts"))
        {
            outFile["alerts"] = node["alerts"]?.DeepClone();
        }
        if (take.Contains("signin"))
        {
            outFile["startAtSignIn"] = node["startAtSignIn"]?.DeepClone();
        }
        if (take.Contains("notifications"))
        {
            outFile["notifications"] = node["notifications"]?.DeepClone();
        }
        if (take.Contains("app"))
        {
            outFile["appearance"] = node["appearance"]?.DeepClone();
            outFile["pairSort"] = node["pairSort"]?.DeepClone();
            outFile["pairOrder"] = node["pairOrder"]?.DeepClone();
            outFile["shareOrder"] = node["shareOrder"]?.DeepClone();
            outFile["autoUpdateCheck"] = node["autoUpdateCheck"]?.DeepClone();
            if (browser != null)
            {
                outFile["browser"] = LookNode(browser);
            }
        }
        if (take.Contains("bastions"))
        {
            outFile["bastions"] = node["bastions"]?.DeepClone();
            // The exporting PC's profile folder goes with Bastions.
            outFile["home"] = Home();
        }
        return outFile.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// What importing a settings file would do to <paramref name="current"/>: the settings it
    /// holds, the parts and setting groups it brings (the Holds keys Apply reads), each setting as
    /// it is here and as the file would make it, and the pairs with what lives beside them in
    /// PairFiles. A pair that names the same folders on the same drives under other letters takes
    /// over this PC's folders first, and a pair that can't run from here is described as paused.
    /// Null when the text isn't a settings file this program can import: not JSON, the Mac's
    /// file, a schedule or days that aren't valid (<see cref="Refusal(string)"/>), or nothing it
    /// knows.
    /// </summary>
    public static ImportPlan? Plan(AppSettings current, string json, BrowserLook? browser = null,
        Machine? machine = null, PairFiles? files = null)
    {
        JsonObject root;
        try
        {
            if (JsonNode.Parse(json, null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) is not JsonObject o)
            {
                return null;
            }
            root = o;
        }
        catch (JsonException)
        {
            return null;
        }
        if (IsTheMacs(root) || Refusal(root) != null || SettingsStore.FromJson(json) is not { } from)
        {
            return null;
        }
        var nasNode = root[Nas] as JsonObject;
        var drivesNode = root["driveMount"] as JsonObject;
        var notesNode = root[Notes] as JsonObject;
        var syncNode = root["fileSync"] as JsonObject;
        var pairNodes = syncNode?["pairs"] as JsonArray;
        // Each group the file carries, under the key Apply reads it by.
        var holds = new HashSet<string>(StringComparer.Ordinal);
        void Hold(string key, bool there)
        {
            if (there)
            {
                holds.Add(key);
            }
        }
        Hold(Nas, nasNode is not null && (HasKey(nasNode, "host") || HasKey(nasNode, "user")));
        Hold("shares", nasNode?["shares"] is JsonArray);
        Hold("mount-schedule", nasNode is not null && (HasKey(nasNode, "autoConnect") || HasKey(nasNode, "mountIntervalSeconds")));
        Hold("encryption", nasNode is not null && HasKey(nasNode, "encryptConnection"));
        Hold("encryption-require", nasNode is not null && HasKey(nasNode, "requireEncryption"));
        Hold("storage", HasKey(root, "storage"));
        Hold(Drives, drivesNode?[Drives] is JsonArray);
        Hold("drives-schedule", drivesNode is not null && (HasKey(drivesNode, "intervalSeconds") || HasKey(drivesNode, "on")));
        Hold("notes-folders", notesNode is not null && (HasKey(notesNode, "vault") || HasKey(notesNode, Nas)));
        Hold("notes-schedule", notesNode is not null && (HasKey(notesNode, "enabled") || HasKey(notesNode, "intervalSeconds")));
        Hold("pairs", pairNodes is not null);
        Hold("filesync-schedule", syncNode is not null && HasKey(syncNode, "enabled"));
        Hold("parallel", syncNode is not null && HasKey(syncNode, "parallelPairs"));
        Hold("instant", syncNode is not null && HasKey(syncNode, "instantSync"));
        Hold("power", syncNode is not null && (HasKey(syncNode, "pauseOnBattery") || HasKey(syncNode, "pauseOnMetered")));
        Hold("hash-list", HasKey(root, "protect"));
        Hold("safety", HasKey(root, "safety"));
        Hold("alerts", HasKey(root, "alerts"));
        Hold("startAtSignIn", HasKey(root, "startAtSignIn"));
        Hold("notifications", HasKey(root, "notifications"));
        Hold("appearance", HasKey(root, "appearance"));
        Hold("pairSort", HasKey(root, "pairSort"));
        Hold("pairOrder", HasKey(root, "pairOrder"));
        Hold("shareOrder", HasKey(root, "shareOrder"));
        Hold("autoUpdateCheck", HasKey(root, "autoUpdateCheck"));
        Hold("bastions", root["bastions"] is JsonArray);
        BrowserLook? look = LookIn(root["browser"]);
        if (holds.Count == 0 && look is null)
        {
            return null;
        }
        int? fileEvery = syncNode?["intervalSeconds"] is JsonValue ev && ev.TryGetValue<int>(out int usual) && usual > 0 ? usual : null;

        // What lives beside each pair, by its place in the file.
        var pairs = new List<ImportedPair>();
        var drives = new List<(string, string)>();
        for (int i = 0; i < from.FileSync.Pairs.Count; i++)
        {
            JsonNode? node = pairNodes is not null && i < pairNodes.Count ? pairNodes[i] : null;
            drives.Add((DriveIn(node, PcDrive), DriveIn(node, OtherDrive)));
        }
        if (files is not null && holds.Contains("pairs"))
        {
            AtTheirDrives(current, from, drives, files);
        }
        for (int i = 0; i < from.FileSync.Pairs.Count; i++)
        {
            JsonNode? node = pairNodes is not null && i < pairNodes.Count ? pairNodes[i] : null;
            pairs.Add(new ImportedPair(from.FileSync.Pairs[i], IgnoredIn(node)!, drives[i].Item1, drives[i].Item2, MovedIn(node)));
        }
        IReadOnlyList<string>? notesIgnored = IgnoredIn(notesNode);

        // The exporting PC's profile folder goes with Bastions: a Bastion folder under it lands
        // under this PC's profile.
        if (holds.Contains("bastions") && root["home"] is JsonValue hv && hv.TryGetValue<string>(out string? home) && home.Trim().Length > 0)
        {
            string theirs = home.Trim().TrimEnd('\\'), mine = Home();
            foreach (NasSync.Core.Bastion.BastionInfo b in from.Bastions)
            {
                if (b.PcFolder.Equals(theirs, StringComparison.OrdinalIgnoreCase))
                {
                    b.PcFolder = mine;
                }
                else if (b.PcFolder.StartsWith(theirs + "\\", StringComparison.OrdinalIgnoreCase))
                {
                    b.PcFolder = mine + b.PcFolder[theirs.Length..];
                }
            }
        }

        var items = new List<ImportItem>();
        NasSettings nas = current.Nas, fromNas = from.Nas;
        if (holds.Contains(Nas))
        {
            static string Who(NasSettings n) => n.Host.Trim().Length == 0 ? "" : n.User.Length > 0 ? $"{n.User}@{n.Host.Trim()}" : n.Host.Trim();
            items.Add(Value(Nas, "Address and username", Who(nas), Who(fromNas), "None"));
        }
        if (holds.Contains("shares"))
        {
            foreach (ShareSetting x in fromNas.Shares)
            {
                string host = fromNas.HostOf(x);
                ShareSetting? have = nas.Find(host, x.Name);
                items.Add(Value("mount", NasSettings.SameHost(host, fromNas.Host) ? x.Name : $"{x.Name} on {host}",
                    have is null ? "" : ShareWords(have), ShareWords(x), "None"));
            }
        }
        if (holds.Contains("mount-schedule"))
        {
            items.Add(Value("mount", "Mount schedule", Schedule(nas.MountIntervalSeconds, nas.AutoConnect), Schedule(fromNas.MountIntervalSeconds, fromNas.AutoConnect)));
        }
        if (holds.Contains("encryption"))
        {
            items.Add(Value("mount", "Encrypt Connection", HostsWords(nas.EncryptConnection), HostsWords(fromNas.EncryptConnection)));
        }
        if (holds.Contains("encryption-require"))
        {
            items.Add(Value("mount", "Require Encryption", HostsWords(nas.RequireEncryption), HostsWords(fromNas.RequireEncryption)));
        }
        if (holds.Contains("storage"))
        {
            items.Add(Value("mount", "Storage scans", NasSync.Core.Storage.StorageStore.SettingsText(current.Storage), NasSync.Core.Storage.StorageStore.SettingsText(from.Storage)));
        }
        if (holds.Contains(Drives))
        {
            foreach (ChosenDrive d in from.DriveMount.Drives)
            {
                ChosenDrive? have = current.DriveMount.Drives.FirstOrDefault(x => x.Id == d.Id);
                items.Add(Value(Drives, DriveName(d), have is null ? "" : DriveWords(have), DriveWords(d), "None"));
            }
        }
        if (holds.Contains("drives-schedule"))
        {
            items.Add(Value(Drives, "Drive schedule", Schedule(current.DriveMount.IntervalSeconds, current.DriveMount.On), Schedule(from.DriveMount.IntervalSeconds, from.DriveMount.On)));
        }
        if (holds.Contains("notes-folders"))
        {
            items.Add(Value(Notes, "Vault and NAS folder", NotesWords(current.Notes, true),
                NotesWords(from.Notes, true) + (from.Notes.Configured ? IgnoredWords(notesIgnored) : ""), "None"));
        }
        if (holds.Contains("notes-schedule"))
        {
            items.Add(Value(Notes, "Notes schedule", Schedule(current.Notes.IntervalSeconds, current.Notes.Enabled), Schedule(from.Notes.IntervalSeconds, from.Notes.Enabled)));
        }
        if (holds.Contains("pairs"))
        {
            Dictionary<int, string> clashed = ImportedClashes(current, from, holds, machine);
            (List<Pair> all, List<Pair> became) = ImportedPairs(current.FileSync.Pairs, from.FileSync.Pairs);
            for (int i = 0; i < from.FileSync.Pairs.Count; i++)
            {
                Pair p = from.FileSync.Pairs[i];
                Pair? have = FindPair(current, p);
                // A pair with no schedule of its own runs at the file's usual interval, else at the
                // matching pair's here, as Apply gives it.
                int every = p.IntervalSeconds > 0 ? p.IntervalSeconds
                    : fileEvery ?? (have is not null ? Sync.Schedule.Every(have, current.FileSync) : Sync.Schedule.Every(p, from.FileSync));
                int everyHere = have is null ? 0 : Sync.Schedule.Every(have, current.FileSync);
                bool stillPaused = have is not null && have.Protect && !p.Protect && files is not null
                    && NasSync.Core.Protect.Protection.Paused(files, have.Id) is not null;
                string after = PairWords(p, have, every, stillPaused) + Waits(On(became[i]), all)
                    + IgnoredWords(pairs[i].Ignored)
                    + (clashed.TryGetValue(i, out string? why) ? ". Paused: " + why : "");
                ImportChange change = have is null ? ImportChange.Added
                    : PairKey(have) == PairKey(p) && everyHere == every && !clashed.ContainsKey(i) ? ImportChange.Same
                    : ImportChange.Changed;
                items.Add(new ImportItem(FileSync, p.DisplayName, after, change, have is null ? "" : PairWords(have, p, everyHere)));
            }
        }
        FileSyncSettings f = current.FileSync, ff = from.FileSync;
        if (holds.Contains("filesync-schedule"))
        {
            items.Add(Value(FileSync, "File Sync schedule", OwnSchedules(f.Enabled), OwnSchedules(ff.Enabled)));
        }
        if (holds.Contains("parallel"))
        {
            items.Add(Value(FileSync, "Pairs at once", Parallel(f.ParallelPairs), Parallel(ff.ParallelPairs)));
        }
        if (holds.Contains("hash-list"))
        {
            items.Add(Value(Protection, "Hash list", ListWords(current.Protect), ListWords(from.Protect)));
            items.Add(Value(Protection, "Ransomware guard", RansomWords(current.Protect), RansomWords(from.Protect)));
        }
        if (holds.Contains("safety"))
        {
            items.Add(Value(Protection, "Mass-change guard", SafetyWords(current.Safety), SafetyWords(from.Safety)));
        }
        if (holds.Contains("alerts"))
        {
            items.Add(Value(General, "Alerts", AlertWords(current.Alerts), AlertWords(from.Alerts)));
        }
        if (holds.Contains("power"))
        {
            items.Add(Value(General, "Battery and metered networks", PowerText(f.PauseOnBattery, f.PauseOnMetered), PowerText(ff.PauseOnBattery, ff.PauseOnMetered)));
        }
        if (holds.Contains("startAtSignIn"))
        {
            items.Add(Value(General, "Notification area at sign-in", OnOff(current.StartAtSignIn), OnOff(from.StartAtSignIn)));
        }
        if (holds.Contains("notifications"))
        {
            items.Add(Value(General, "Notifications", OnOff(current.Notifications.Enabled), OnOff(from.Notifications.Enabled)));
        }
        if (holds.Contains("appearance"))
        {
            items.Add(Value(General, "Appearance", Title(current.Appearance), Title(from.Appearance)));
        }
        if (holds.Contains("instant"))
        {
            items.Add(Value(General, "File Change Sync", OnOff(f.InstantSync), OnOff(ff.InstantSync)));
        }
        if (holds.Contains("pairSort"))
        {
            items.Add(Value(General, "Order of the pairs", SortWords(current.PairSort), SortWords(from.PairSort)));
        }
        if (holds.Contains("shareOrder"))
        {
            items.Add(Value(General, "Order of NAS Mount's shares", ShareOrderWords(current.ShareOrder.Count > 0), ShareOrderWords(from.ShareOrder.Count > 0)));
        }
        if (holds.Contains("autoUpdateCheck"))
        {
            items.Add(Value(General, "Daily update check", OnOff(current.AutoUpdateCheck), OnOff(from.AutoUpdateCheck)));
        }
        if (look is not null)
        {
            items.Add(Value(General, "File Browser", browser?.Words ?? "", look.Words));
        }
        if (holds.Contains("bastions"))
        {
            foreach (NasSync.Core.Bastion.BastionInfo b in from.Bastions)
            {
                NasSync.Core.Bastion.BastionInfo? have = current.Bastions.FirstOrDefault(c => c.Id == b.Id ||
                    string.Equals(c.Name, b.Name, StringComparison.OrdinalIgnoreCase));
                static string Where(NasSync.Core.Bastion.BastionInfo x) => x.PcFolder + (x.NasFolder.Length > 0 ? " ⇄ " + x.NasFolder : "");
                items.Add(new ImportItem(General, b.Name, Where(b),
                    have is null ? ImportChange.Added : BastionKey(have) == BastionKey(b) ? ImportChange.Same : ImportChange.Changed,
                    have is null ? "" : Where(have)));
            }
        }
        var parts = items.Select(i => i.Part).ToHashSet(StringComparer.Ordinal);
        return new ImportPlan(from, parts, items, holds, look ?? browser ?? new BrowserLook("", false, false), pairs, notesIgnored!, fileEvery);
    }

    /// <summary>
    /// The browser look a file carries, or null when it has none: the layout with both panes'
    /// hidden-files and tree switches, the second pane's only when set.
    /// </summary>
    private static BrowserLook? LookIn(JsonNode? of)
    {
        if (of is not JsonObject o || o["layout"] is not JsonValue lv || !lv.TryGetValue<string>(out string? layout))
        {
            return null;
        }
        static bool? Flag(JsonObject o, string key) => o[key] is JsonValue v && v.TryGetValue<bool>(out bool b) ? b : null;
        return new BrowserLook(layout, Flag(o, "hidden") ?? false, Flag(o, "tree") ?? false, Flag(o, "hidden2"), Flag(o, "tree2"));
    }

    /// <summary>
    /// Copies into s every part that plan.Holds names and returns notes for the user about what had
    /// to be paused or turned off. The clash checks run first, against s before any change, because
    /// once pairs are replaced the old state is gone.
    /// </summary>
    public static IReadOnlyList<string> Apply(AppSettings s, ImportPlan plan,
        PairFiles? files = null, Machine? machine = null)
    {
        AppSettings from = plan.From;
        IReadOnlySet<string> h = plan.Holds;
        var notes = new List<string>();
        // The file's pair Ids are captured before the loop below can rewrite p.Id, so
        // PairOrderHere can still map the file's pairOrder, which uses those original Ids.
        List<string> oldOrder = from.FileSync.Pairs.Select(p => p.Id).ToList();
        Dictionary<int, string> clashed = ImportedClashes(s, from, h, machine);
        string? turnedOff = NotesOff(s, from, h);
        if (h.Contains(Nas))
        {
            s.Nas.Host = from.Nas.Host;
            s.Nas.User = from.Nas.User;
        }
        if (h.Contains("shares"))
        {
            foreach (ShareSetting x in from.Nas.Shares)
            {
                string host = from.Nas.HostOf(x);
                // A share on the main host is stored with blank Host and User, so it keeps
                // following the main host. Any other share keeps its host and the user the file
                // had for that host.
                var copy = new ShareSetting
                {
                    Name = x.Name, Drive = x.Drive, Enabled = x.Enabled, Desktop = x.Desktop,
                    Host = NasSettings.SameHost(host, s.Nas.Host) ? "" : host,
                    User = NasSettings.SameHost(host, s.Nas.Host) ? "" : from.Nas.UserFor(host)
                };
                // An existing share with the same host and name is replaced in place, keeping its
                // place in the list; otherwise the copy is appended.
                ShareSetting? have = s.Nas.Find(host, x.Name);
                if (have == null)
                {
                    s.Nas.Shares.Add(copy);
                }
                else
                {
                    s.Nas.Shares[s.Nas.Shares.IndexOf(have)] = copy;
                }
            }
        }
        if (h.Contains("mount-schedule"))
        {
            s.Nas.AutoConnect = from.Nas.AutoConnect;
            s.Nas.MountIntervalSeconds = from.Nas.MountIntervalSeconds;
        }
        if (h.Contains("encryption"))
        {
            s.Nas.EncryptConnection = from.Nas.EncryptConnection.ToList();
            // Once the encrypted hosts are replaced, a host can stay in RequireEncryption only
            // while it is still encrypted. When "encryption-require" is held too, the step below
            // then rebuilds that list from the file.
            s.Nas.RequireEncryption.RemoveAll(x => !s.Nas.EncryptConnection.Any(e => NasSettings.SameHost(e, x)));
        }
        if (h.Contains("encryption-require"))
        {
            s.Nas.RequireEncryption = new List<string>();
            foreach (string host in from.Nas.RequireEncryption)
            {
                s.Nas.SetRequireEncryption(host, true);
            }
        }
        if (h.Contains("storage"))
        {
            s.Storage = from.Storage;
        }
        if (h.Contains(Drives))
        {
            foreach (ChosenDrive d in from.DriveMount.Drives)
            {
                var copy = new ChosenDrive
                {
                    Id = d.Id, Volume = d.Volume, Name = d.Name, Kind = d.Kind,
                    Letter = d.Letter, Held = d.Held, Desktop = d.Desktop
                };
                // Drives are matched by Id, unlike pairs, which are matched by their folders.
                int at = s.DriveMount.Drives.FindIndex(x => x.Id == d.Id);
                if (at < 0)
                {
                    s.DriveMount.Drives.Add(copy);
                }
                else
                {
                    s.DriveMount.Drives[at] = copy;
                }
            }
        }
        if (h.Contains("drives-schedule"))
        {
            s.DriveMount.IntervalSeconds = from.DriveMount.IntervalSeconds;
            s.DriveMount.On = from.DriveMount.On;
        }
        if (h.Contains("notes-folders"))
        {
            s.Notes.Vault = from.Notes.Vault;
            s.Notes.Nas = from.Notes.Nas;
        }
        if (h.Contains("notes-schedule"))
        {
            s.Notes.Enabled = from.Notes.Enabled;
            s.Notes.IntervalSeconds = from.Notes.IntervalSeconds;
        }
        if (h.Contains("pairs"))
        {
            for (int i = 0; i < from.FileSync.Pairs.Count; i++)
            {
                Pair p = from.FileSync.Pairs[i];
                // The index i is the pair's position in the file, the same index ImportedClashes
                // used. A clashing pair is disabled before it is stored, and the reason is added
                // to the notes.
                if (clashed.TryGetValue(i, out string? why))
                {
                    p.Enabled = false;
                    notes.Add($"The {p.DisplayName} pair is paused. {why}");
                }
                // Read before the Id can change below, so FreePair is moved to whatever Id the
                // pair ends up with here.
                bool freed = p.Id == from.FileSync.FreePair;
                Pair? have = FindPair(s, p);
                // A pair without its own interval takes the plan's FileEvery, then the matching
                // pair's interval here, then 0. For example, a file value of 0, no FileEvery and a
                // local match running every 900 seconds gives 900.
                if (p.IntervalSeconds <= 0)
                {
                    p.IntervalSeconds = plan.FileEvery ?? have?.IntervalSeconds ?? 0;
                }
                if (have == null)
                {
                    // A new pair whose Id is already used here by a pair with other folders gets a
                    // fresh Id, so two pairs never share one.
                    if (s.FileSync.Pairs.Any(x => x.Id == p.Id))
                    {
                        p.Id = Pair.NewId();
                    }
                    s.FileSync.Pairs.Add(p);
                }
                else
                {
                    // A matching pair keeps this PC's Id, so PairFiles data and order entries
                    // stored under it still apply.
                    p.Id = have.Id;
                    s.FileSync.Pairs[s.FileSync.Pairs.IndexOf(have)] = p;
                }
                if (freed)
                {
                    s.FileSync.FreePair = p.Id;
                }
            }
        }
        FileSyncSettings f = from.FileSync;
        if (h.Contains("filesync-schedule"))
        {
            s.FileSync.Enabled = f.Enabled;
        }
        if (h.Contains("parallel"))
        {
            s.FileSync.ParallelPairs = f.ParallelPairs;
        }
        if (h.Contains("instant"))
        {
            s.FileSync.InstantSync = f.InstantSync;
        }
        if (h.Contains("power"))
        {
            s.FileSync.PauseOnBattery = f.PauseOnBattery;
            s.FileSync.PauseOnMetered = f.PauseOnMetered;
        }
        if (h.Contains("safety"))
        {
            s.Safety = from.Safety;
        }
        if (h.Contains("hash-list"))
        {
            s.Protect = from.Protect;
        }
        if (h.Contains("appearance"))
        {
            s.Appearance = from.Appearance;
        }
        if (h.Contains("notifications"))
        {
            s.Notifications = from.Notifications;
        }
        if (h.Contains("startAtSignIn"))
        {
            s.StartAtSignIn = from.StartAtSignIn;
        }
        if (h.Contains("pairSort"))
        {
            s.PairSort = from.PairSort;
        }
        if (h.Contains("pairOrder"))
        {
            // The new order is mapped through oldOrder because the pairs' Ids in `from` may have
            // been rewritten above.
            s.PairOrder = PairOrderHere(s, from, oldOrder);
        }
        if (h.Contains("shareOrder"))
        {
            s.ShareOrder = ShareOrderHere(s, from);
        }
        if (h.Contains("autoUpdateCheck"))
        {
            s.AutoUpdateCheck = from.AutoUpdateCheck;
        }
        if (h.Contains("alerts"))
        {
            s.Alerts = from.Alerts;
        }
        if (h.Contains("bastions"))
        {
            foreach (NasSync.Core.Bastion.BastionInfo b in from.Bastions)
            {
                // A Bastion matches by Id or by name ignoring case. The copy that replaces it
                // keeps the local Id; unmatched Bastions are added as copies.
                int at = s.Bastions.FindIndex(c => c.Id == b.Id ||
                    string.Equals(c.Name, b.Name, StringComparison.OrdinalIgnoreCase));
                if (at >= 0)
                {
                    NasSync.Core.Bastion.BastionInfo copy = b.Copy();
                    copy.Id = s.Bastions[at].Id;
                    s.Bastions[at] = copy;
                }
                else
                {
                    s.Bastions.Add(b.Copy());
                }
            }
        }
        // Applied last, so it overrides an enabled Notes schedule copied in above.
        if (turnedOff != null)
        {
            s.Notes.Enabled = false;
            notes.Add("Notes Sync is turned off. " + turnedOff);
        }
        s.Configured = true;
        // Normalize runs after every field is set, so it sees the final mix of local and imported
        // values.
        SettingsStore.Normalize(s);
        if (files != null)
        {
            // PairFiles data is written only after the pairs are in, since it is keyed by the Ids
            // they end up with here.
            ApplyFiles(plan, files);
        }
        return notes;
    }

    /// <summary>
    /// The part of an import that can't be a field of the settings, and so has
    /// to be done separately from putting the settings back - what a pair
    /// ignored, what it moved off, and the drives it was set up against.
    /// </summary>
    private static void ApplyFiles(ImportPlan plan, PairFiles files)
    {
        if (plan.Holds.Contains("pairs"))
        {
            foreach (ImportedPair p in plan.Pairs)
            {
                // Null means the file had no ignore list for this pair, so the local list stays.
                // An empty list is still written.
                if (p.Ignored != null)
                {
                    files.WriteIgnored(p.Pair.Id, p.Ignored);
                }
                if (p.MovedOff.Count > 0)
                {
                    // What this PC already has in the list stays, and the
                    // imported entries it doesn't hold yet are added.
                    List<string>? held = FillSpill.MovedList(files, p.Pair.Id);
                    // Already-held entries are never removed. An imported entry is added only when
                    // IsMoved finds it isn't covered by the keys made from the held list.
                    HashSet<string> have = PathSync.Keys(held);
                    FillSpill.PutMoved(files, p.Pair.Id, held!.Concat(p.MovedOff.Where(r => !FillSpill.IsMoved(r, have))).ToList());
                }
                // Runs for every imported pair, whether or not the file named drive serials;
                // DriveIn gives "" for a missing one.
                PairDrives.Import(files, p.Pair, p.PcDrive, p.OtherDrive);
            }
        }
        if (plan.Holds.Contains("notes-folders") && plan.NotesIgnored != null)
        {
            files.WriteIgnored(Notes, plan.NotesIgnored);
        }
    }

    /// <summary>
    /// The "format" value has to be exactly this string; case and surrounding whitespace are not
    /// ignored.
    /// </summary>
    private static bool IsTheMacs(JsonObject node) =>
        node["format"] is JsonValue v && v.TryGetValue<string>(out var s) && s == "nas-sync-settings";

    /// <summary>
    /// Compares the settings before and after an import. It returns the Ids of pairs whose File
    /// Protection went from on to off and for which protection.PairTurnedOff reports true. It also
    /// clears dismissed busy-pair notices for pairs whose insight was turned back on. Pairs with no
    /// earlier version are skipped.
    /// </summary>
    public static IReadOnlyList<string> Applied(AppSettings before, AppSettings now, PairFiles files, NasSync.Core.Protect.Protection protection)
    {
        var names = new List<string>();
        foreach (Pair a in now.FileSync.Pairs)
        {
            Pair? previously = before.FindPair(a.Id);
            if (previously != null && previously.Protect && !a.Protect &&
                protection.PairTurnedOff(files, a.Id))
            {
                names.Add(a.Id);
            }
            if (previously != null && !previously.BusyInsight && a.BusyInsight)
            {
                BusyPairs.ClearDismissed(files, a.Id);
            }
        }
        return names;
    }

    /// <summary>
    /// Writes the whole current settings, not a chosen subset, together with each pair's ignored,
    /// moved-off and drive data and the browser look. It returns the path written. With no folder
    /// given, the file goes into "Settings Backups" under the app's data folder, which is created
    /// if missing.
    /// </summary>
    public static string SaveCurrent(AppSettings s, string? folder = null,
        PairFiles? files = null, BrowserLook? browser = null)
    {
        folder ??= Path.Combine(AppPaths.DataFolder, "Settings Backups");
        Directory.CreateDirectory(folder);
        // The name is stamped to the second, so two saves within the same second produce the same
        // path.
        string file = Path.Combine(folder, "Settings before import " +
            DateTime.Now.ToString("yyyy-MM-dd HHmmss", CultureInfo.InvariantCulture) + ".json");
        JsonObject node = JsonNode.Parse(SettingsStore.ToJson(s))!.AsObject();
        WithIgnored(node[Notes], files, Notes);
        JsonArray pairs = node["fileSync"]!["pairs"]!.AsArray();
        // JSON pair i is paired with s.FileSync.Pairs[i], so this relies on ToJson writing the
        // pairs in list order.
        for (int i = 0; i < pairs.Count; i++)
        {
            WithIgnored(pairs[i], files, s.FileSync.Pairs[i].Id);
            WithMoved(pairs[i], files, s.FileSync.Pairs[i].Id);
            WithDrives(pairs[i], files, s.FileSync.Pairs[i]);
        }
        if (browser != null)
        {
            node["browser"] = LookNode(browser);
        }
        File.WriteAllText(file, node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        return file;
    }

    private static JsonObject LookNode(BrowserLook browser)
    {
        var look = new JsonObject
        {
            ["layout"] = browser.Layout,
            ["hidden"] = browser.Hidden,
            ["tree"] = browser.Tree
        };
        // The second-pane flags are nullable, and each is written only when it holds a value, so a
        // reader can tell "not set" from false.
        if (browser.Hidden2 is bool hidden2)
        {
            look["hidden2"] = hidden2;
        }
        if (browser.Tree2 is bool tree2)
        {
            look["tree2"] = tree2;
        }
        return look;
    }

    /// <summary>
    /// Picks the largest unit that divides evenly: 3600 gives "every 1 hour", 7200 "every 2 hours",
    /// 300 "every 5 min", 90 "every 90 sec". When on is false, ", stopped" is appended.
    /// </summary>
    public static string ScheduleText(int seconds, bool on)
    {
        string every = seconds >= 3600 && seconds % 3600 == 0
            ? (seconds == 3600 ? "1 hour" : $"{seconds / 3600} hours")
            : seconds >= 60 && seconds % 60 == 0 ? $"{seconds / 60} min" : $"{seconds} sec";
        return $"every {every}" + (on ? "" : ", stopped");
    }

    /// <summary>
    /// An empty host list reads "off". HostsWords gives the same text with a capital letter for
    /// sentence starts.
    /// </summary>
    private static string HostsText(List<string> hosts) =>
        hosts.Count == 0 ? "off" : "on for " + string.Join(", ", hosts);

    private static string HostsWords(List<string> hosts) =>
        hosts.Count == 0 ? "Off" : "On for " + string.Join(", ", hosts);

    /// <summary>
    /// Summarises a pair as its NAS folder plus the mode in words. Modes recognised by
    /// PairModes.IsMoveMode add their age limit when MoveDays is above zero, and any other mode
    /// string is shown as it is. A Fill &amp; Spill size and ", off" for a disabled pair are added
    /// inside the brackets.
    /// </summary>
    public static string PairText(Pair p)
    {
        string mode = p.Mode switch
        {
            "both" => "two-way",
            "to-nas" => "one-way, mirror",
            "to-nas-keep" => "one-way, never deletes on the destination",
            "to-pc" => "one-way to this PC, mirror",
            "to-pc-keep" => "one-way to this PC, never deletes on this PC",
            _ when PairModes.IsMoveMode(p.Mode) =>
                "move to the destination, then remove from this PC" +
                (PairModes.MoveDays(p.Mode) > 0
                    ? $" (files older than {PairModes.MoveDays(p.Mode)} days)" : ""),
            _ => p.Mode
        };
        return p.Nas + " (" + mode +
            (p.LimitGB is var (get, keep) ? $", Fill & Spill {get} GB" : "") +
            (p.Enabled ? "" : ", off") + ")";
    }

    /// <summary>
    /// Gives "" when notes aren't configured. Otherwise the vault is shown by folder name, or as
    /// the full trimmed path when whole is set.
    /// </summary>
    private static string NotesWords(NotesSettings n, bool whole = false) =>
        n.Configured ? (whole ? n.Vault.Trim() : Pair.FolderName(n.Vault)) + " ⇄ " + n.Nas : "";

    /// <summary>
    /// For example, On with Sync on, Bastion off, Ransom on and RansomMin 50 gives "hash list on
    /// (File Sync, Bastion off), ransomware guard at 50 files".
    /// </summary>
    public static string ProtectionText(ProtectSettings p) =>
        (p.On ? $"hash list on (File Sync{(p.Sync ? "" : " off")}, Bastion{(p.Bastion ? "" : " off")})" : "hash list off") +
        ", ransomware guard " + (p.Ransom ? $"at {p.RansomMin} files" : "off");

    /// <summary>
    /// When the list is on but neither File Sync nor Bastions use it, it reads as serving Check a
    /// Folder only.
    /// </summary>
    private static string ListWords(ProtectSettings p) =>
        !p.On ? "Off" :
        p.Sync && p.Bastion ? "On, for File Sync and Bastions" :
        p.Sync ? "On, for File Sync" :
        p.Bastion ? "On, for Bastions" : "On, for Check a Folder only";

    /// <summary>The guard switch as a word, and the threshold with it when it's on.</summary>
    private static string RansomWords(ProtectSettings p) =>
        !p.Ransom ? "Off" : $"On, at {p.RansomMin} files";

    public static string PowerText(bool battery, bool metered) =>
        "on battery: " + (battery ? "pause" : "keep syncing") +
        ", on a metered network: " + (metered ? "pause" : "keep syncing");

    /// <summary>
    /// Any sort value other than "added" or "manual" is described as by name, and any appearance
    /// other than "light" or "dark" as System. The File Browser words are included only when a look
    /// was passed.
    /// </summary>
    public static string AppText(string appearance, bool instant, string sort,
        BrowserLook? browser, bool updateCheck = true, bool sharesArranged = false) =>
        $"{Title(appearance)} appearance, File Change Sync {(instant ? "on" : "off")}, " +
        "pairs " + (sort == "added" ? "by date added" : sort == "manual" ? "in the order you arranged them" : "by name") +
        (sharesArranged ? ", NAS Mount's shares in the order you arranged them" : "") +
        (browser == null ? "" : ", File Browser " + browser.Words) +
        ", daily update check " + (updateCheck ? "on" : "off");

    /// <summary>
    /// Unlike the mass-change item in Items, this includes the minimum folder size: Percent 30 with
    /// MinimumFiles 100 reads "On, at 30% of a folder of 100+ files".
    /// </summary>
    private static string SafetyWords(SafetySettings s) =>
        (s.Enabled ? $"On, at {s.Percent}% of a folder of {s.MinimumFiles}+ files" : "Off") +
        $", versions kept {StatusRules.Count(s.VersionsDays, "day")}";

    private static string SortWords(string sort) => sort switch
    {
        "added" => "By date added",
        "manual" => "In the order you arranged them",
        _ => "By name"
    };

    private static string ShareOrderWords(bool arranged) =>
        arranged ? "In the order you arranged them" : "In the order they were added";

    /// <summary>
    /// The email-alert card's state as words, with the recipient when one is set.
    /// </summary>
    public static string AlertWords(AlertSettings a) =>
        !a.EmailOn ? "off" :
        a.EmailTo.Length == 0 ? "email alerts" :
        $"email alerts to {a.EmailTo}";

    /// <summary>
    /// One setting as the import screen shows it: what this PC has now, what
    /// the file would make it, and whether that changes anything. An empty
    /// side shows <paramref name="none"/> instead.
    /// </summary>
    private static ImportItem Value(string part, string name, string now, string after,
        string none = "")
    {
        string shownAfter = after.Length > 0 ? after : none;
        string shownNow = now.Length > 0 ? now : none;
        // Empty sides show none before comparing, and the comparison ignores case. Now "" and
        // after "On" with none "Off" give Added. Now "on" and after "On" give Same. Both empty
        // give Same, because both show "Off". Added needs a non-empty none.
        return new ImportItem(part, name, shownAfter,
            now.Length == 0 && after.Length > 0 && none.Length > 0 ? ImportChange.Added :
            string.Equals(shownNow, shownAfter, StringComparison.OrdinalIgnoreCase) ? ImportChange.Same :
            ImportChange.Changed, shownNow);
    }

    private static List<string> PairOrderHere(AppSettings s, AppSettings from, IReadOnlyList<string>? fileIds = null)
    {
        // A pair from another PC may have another Id here, so it's matched
        // by its folders before the order is mapped over.
        var here = new Dictionary<string, string>(StringComparer.Ordinal);
        for (int i = 0; i < from.FileSync.Pairs.Count; i++)
        {
            Pair other = from.FileSync.Pairs[i];
            // The key is the pair's Id as it was in the file, taken from fileIds when given, and
            // the value is the Id of the matching pair here. If file pair "a1" matches local pair
            // "k9", pairOrder ["a1", "b2"] starts "k9". TryAdd keeps the first entry when two file
            // pairs share an Id.
            here.TryAdd(fileIds != null && i < fileIds.Count ? fileIds[i] : other.Id,
                FindPair(s, other)?.Id ?? other.Id);
        }
        // Ids with no mapping pass through unchanged. Distinct drops the second of two file Ids
        // that map to the same pair here.
        return from.PairOrder.Select(id => here.TryGetValue(id, out string? h) ? h : id)
            .Distinct(StringComparer.Ordinal).ToList();
    }

    private static List<string> ShareOrderHere(AppSettings s, AppSettings from)
    {
        var here = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (ShareSetting x in from.Nas.Shares)
        {
            string host = from.Nas.HostOf(x);
            var copy = new ShareSetting
            {
                Name = x.Name,
                Host = NasSettings.SameHost(host, s.Nas.Host) ? "" : host
            };
            here.TryAdd(AppSettings.ShareKey(x), AppSettings.ShareKey(s.Nas.Find(host, x.Name) ?? copy));
        }
        return from.ShareOrder.Select(k => here.TryGetValue(k, out string? h) ? h : k)
            .Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Matches by the two folders only, so an imported pair finds its local twin whatever its Id or
    /// name.
    /// </summary>
    private static Pair? FindPair(AppSettings s, Pair p) =>
        s.FileSync.Pairs.FirstOrDefault(x => Same(x, p));

    /// <summary>
    /// An imported pair that names the same folders as a pair here, on the
    /// same drives by serial number but perhaps under other letters, takes
    /// over that pair's folders.
    /// </summary>
    private static void AtTheirDrives(AppSettings current, AppSettings from,
        IReadOnlyList<(string, string)> drives, PairFiles files)
    {
        for (int i = 0; i < from.FileSync.Pairs.Count; i++)
        {
            Pair p = from.FileSync.Pairs[i];
            bool SameSaid(Pair have, string side, string here, string there, string serial)
            {
                if (string.Equals(here.TrimEnd('\\', '/'), there.TrimEnd('\\', '/'),
                    StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                // Beyond an exact match, two paths count as the same when both start with a drive
                // that SharePaths.Drive recognises and the rest after the first two characters
                // matches. The serial noted for the existing pair's end must also equal the file's
                // serial. For example, local "E:\Photos" and file "F:\Photos" match when both
                // drives report one serial.
                return serial.Length > 0 &&
                    NasSync.Core.Nas.SharePaths.Drive(there.Length > 1 ? there[..2] : "") != null &&
                    NasSync.Core.Nas.SharePaths.Drive(here.Length > 1 ? here[..2] : "") != null &&
                    string.Equals(here[2..].TrimEnd('\\', '/'), there[2..].TrimEnd('\\', '/'),
                        StringComparison.OrdinalIgnoreCase) &&
                    PairDrives.Noted(files, have.Id, side, here) == serial;
            }
            // drives[i] holds the file's serials for pair i, the PC end first. Only a pair with no
            // exact folder match is moved onto an existing pair's folders, and both ends must
            // agree.
            if (FindPair(current, p) == null &&
                current.FileSync.Pairs.FirstOrDefault(x =>
                    SameSaid(x, "pc", x.Local.Trim(), p.Local.Trim(), drives[i].Item1) &&
                    SameSaid(x, Nas, x.Nas.Trim(), p.Nas.Trim(), drives[i].Item2)) is Pair folded)
            {
                p.Local = folded.Local;
                p.Nas = folded.Nas;
            }
        }
    }

    /// <summary>
    /// The pairs as this PC will have them once the import is in - imported
    /// ones replace the pairs they match, the rest stand - and the imported
    /// pairs as they will be here.
    /// </summary>
    private static (List<Pair>, List<Pair>) ImportedPairs(List<Pair> current, List<Pair> file)
    {
        // Works on a copy, so the caller's list is never changed. The result previews the Ids
        // Apply will choose: the matching pair's Id, a new Id when the file's Id is taken, or else
        // the file's Id. A new Id made here is random, so it can differ from the one Apply makes
        // later.
        var all = current.ToList();
        var became = new List<Pair>();
        foreach (Pair p in file)
        {
            Pair? have = all.FirstOrDefault(x => Same(x, p));
            // Only the fields listed are carried into the preview, since the clash checks need no
            // others.
            Pair f = new()
            {
                Id = have?.Id ?? (all.Any(x => x.Id == p.Id) ? Pair.NewId() : p.Id),
                Enabled = p.Enabled, Name = p.Name, Local = p.Local, Nas = p.Nas,
                Mode = p.Mode, Limit = p.Limit, Excludes = p.Excludes
            };
            if (have == null)
            {
                all.Add(f);
            }
            else
            {
                all[all.IndexOf(have)] = f;
            }
            became.Add(f);
        }
        return (all, became);
    }

    /// <summary>
    /// Which enabled imported pairs can't be synced from here, by their index
    /// in the file, and why. An import that holds no pairs checks nothing.
    /// </summary>
    private static Dictionary<int, string> ImportedClashes(AppSettings current, AppSettings from,
        IReadOnlySet<string> holds, Machine? machine)
    {
        var refused = new Dictionary<int, string>();
        if (!holds.Contains("pairs"))
        {
            return refused;
        }
        // Notes are checked against the notes the import will leave: the file's when it brings
        // notes folders, this PC's otherwise.
        NotesSettings notes = holds.Contains("notes-folders") ? from.Notes : current.Notes;
        string vault = notes.Vault;
        List<PairPlan> have;
        (List<Pair> all, List<Pair> became) = ImportedPairs(current.FileSync.Pairs, from.FileSync.Pairs);
        // Enabled pairs that stay as they are. Imported pairs join this list one by one below,
        // only after they pass.
        have = all.Where(p => p.Enabled && !became.Contains(p))
            .Select(p => new PairPlan(p, vault, machine)).ToList();
        var here = current.FileSync.Pairs.Where(p => p.Enabled)
            .DistinctBy(p => p.Id).ToDictionary(p => p.Id, p => new PairPlan(p, current.Notes.Vault, machine), StringComparer.Ordinal);
        // Imported pairs whose Id already exists here are checked before new ones; the sort is
        // stable, so file order holds within each group. An accepted pair is then in have when
        // later pairs are checked.
        foreach (int i in Enumerable.Range(0, became.Count).Where(i => became[i].Enabled)
            .OrderBy(i => here.ContainsKey(became[i].Id) ? 0 : 1))
        {
            var plan = new PairPlan(became[i], vault, machine);
            PairPlan? old = here.GetValueOrDefault(plan.Id);
            // PairCheck.Ends is skipped for a pair that keeps an enabled local pair's Id and both
            // folders, since those ends are already in use here.
            string? problem = old == null || !PairMemory.SameText(old.Pair.Local, plan.Pair.Local) || !PairMemory.SameText(old.Pair.Nas, plan.Pair.Nas)
                ? PairCheck.Ends(plan.Pair.Local.Trim()) ?? PairCheck.Ends(plan.Pair.Nas.Trim())
                : null;
            problem ??= PairClash.Problem(plan, have, old, false, here) ??
                PairClash.SecondOfAFolder(plan, have, old) ??
                PairClash.NotesProblem(plan, notes, old);
            if (problem != null)
            {
                // The key is the index in became, which is in file order, so Apply can look it up
                // by position in from.FileSync.Pairs.
                refused[i] = problem;
            }
            else
            {
                have.Add(plan);
            }
        }
        return refused;
    }

    /// <summary>
    /// Why the imported Notes Sync has to be turned off, or null when it can
    /// stay as it is - only an enabled one whose folders are new or moved is
    /// checked against the enabled pairs.
    /// </summary>
    private static string? NotesOff(AppSettings current, AppSettings from, IReadOnlySet<string> holds)
    {
        // The enabled state after the import: the file's when it holds the notes schedule, this
        // PC's otherwise.
        bool enabled = holds.Contains("notes-schedule") ? from.Notes.Enabled : current.Notes.Enabled;
        // Nothing is checked unless the file brings configured notes folders that will be enabled.
        // For notes already configured here, the folders must also have moved.
        if (!holds.Contains("notes-folders") || !enabled || !from.Notes.Configured ||
            current.Notes.Configured && !NotesSync.FoldersMoved(current.Notes, from.Notes))
        {
            return null;
        }
        // A scratch AppSettings holding only this PC's enabled pairs, so NotesSync.Problem checks
        // the folders against those pairs.
        var on = new AppSettings();
        on.FileSync.Pairs.AddRange(current.FileSync.Pairs.Where(p => p.Enabled));
        return NotesSync.Problem(from.Notes.Vault, from.Notes.Nas, on);
    }

    /// <summary>
    /// What Fill &amp; Spill waits on for this pair, and for every other pair
    /// whose Fill &amp; Spill clashes with this one.
    /// </summary>
    private static string Waits(Pair x, List<Pair> all)
    {
        // When SpillClash finds a clash for this pair among all, the text names the pair it
        // reports first and the words it gives for why.
        string about = FillSpill.SpillClash(x, all) is var (waitsOn, why, _)
            ? $", Fill & Spill waits (the \"{waitsOn.DisplayName}\" pair {why})" : "";
        foreach (Pair other in all.Where(q => q.Id != x.Id && q.Limit.Length > 0))
        {
            // Each other pair with a Limit is tested alone against this pair. The third element
            // picks the reason: overlapping PC folders, or this pair copying into the other's
            // spill target.
            if (FillSpill.SpillClash(other, new[] { other, x }) is var (_, _, shares))
            {
                about += $", the \"{other.DisplayName}\" pair's Fill & Spill waits " +
                    (shares ? "(the two pairs' PC folders overlap)" : "(this pair copies files where it spills)");
            }
        }
        return about;
    }

    /// <summary>
    /// Copies the pair through a JSON round trip so that setting Enabled doesn't touch the
    /// original.
    /// </summary>
    private static Pair On(Pair p)
    {
        Pair copy = JsonSerializer.Deserialize<Pair>(JsonSerializer.Serialize(p))!;
        copy.Enabled = true;
        return copy;
    }

    /// <summary>
    /// Two pairs are the same one when they name the same two folders - the
    /// pair's own label and its place in the list aren't part of it.
    /// </summary>
    private static bool Same(Pair a, Pair b) =>
        string.Equals(a.Local.TrimEnd('\\', '/'), b.Local.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase) &&
        string.Equals(a.Nas.TrimEnd('\\', '/'), b.Nas.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

    private static string ShareWords(ShareSetting x) =>
        (x.Enabled ? "mounted" : "not mounted") +
        (x.Drive.Length > 0 ? ", drive " + x.Drive.TrimEnd(':') + ":" : "") +
        (x.Desktop ? ", on the desktop" : "");

    /// <summary>
    /// The text is equal for two pairs that have the same display name, the same exclusions in any
    /// order, and the same values for every serialised field other than those removed below.
    /// </summary>
    private static string PairKey(Pair p)
    {
        JsonObject o = JsonSerializer.SerializeToNode(p)!.AsObject();
        // Keys are compared ignoring case, so the removal works whatever casing the serializer
        // uses.
        foreach (string k in o.Select(x => x.Key).Where(k =>
            k.Equals("Id", StringComparison.OrdinalIgnoreCase) ||
            k.Equals("Local", StringComparison.OrdinalIgnoreCase) ||
            k.Equals("Nas", StringComparison.OrdinalIgnoreCase) ||
            k.Equals("Name", StringComparison.OrdinalIgnoreCase) ||
            k.Equals("Excludes", StringComparison.OrdinalIgnoreCase) ||
            k.Equals("IntervalSeconds", StringComparison.OrdinalIgnoreCase) ||
            k.Equals("Days", StringComparison.OrdinalIgnoreCase)).ToList())
        {
            o.Remove(k);
        }
        return p.DisplayName + "\n" + string.Join("\n", p.Excludes.Order(StringComparer.Ordinal)) + "\n" + o.ToJsonString();
    }

    /// <summary>
    /// A pair's exclusions, those the other pair doesn't have first, four at most.
    /// </summary>
    private static string ExclusionWords(Pair p, Pair? other)
    {
        // Rules the other pair lacks come first, then alphabetical ignoring case. With six rules,
        // two of them shared, the four unique ones show and " and 2 more" follows.
        var rules = p.Excludes.OrderBy(x => other == null || !other.Excludes.Contains(x) ? 0 : 1)
            .ThenBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        return $"{StatusRules.Count(rules.Count, "exclusion")} ({string.Join(", ", rules.Take(4))}" +
            (rules.Count > 4 ? $" and {rules.Count - 4} more" : "") + ")";
    }

    /// <summary>
    /// The long description of one pair. The name is mentioned only when it differs from the other
    /// pair's. Schedule days are added only when Schedule.EveryDay is false, and each disabled
    /// feature adds its own phrase.
    /// </summary>
    private static string PairWords(Pair p, Pair? other, int every, bool stillPaused = false) =>
        $"{p.Local} {PairModes.Arrow(p.Mode)} {p.Nas}" +
        (other != null && other.DisplayName != p.DisplayName ? ", named " + p.DisplayName : "") +
        (PairModes.IsMoveMode(p.Mode)
            ? ", moves files off this PC" +
              (PairModes.MoveDays(p.Mode) > 0
                  ? " once they're " + PairModes.MoveAgeText(PairModes.MoveDays(p.Mode)) + " old"
                  : "")
            : PairModes.KeepsDestination(p.Mode) ? ", never deletes" : "") +
        (p.LimitGB is var (get, keep)
            ? $", Fill & Spill at {get} GB keeping {keep} GB free" +
              (p.LimitPaused ? " (switched off)" : "")
            : "") +
        ", every " + Sync.Schedule.IntervalText(every) +
        (Sync.Schedule.EveryDay(p) ? "" : ", " + Sync.Schedule.DaysWords(p.Days)) +
        (p.Hours.Length > 0 ? ", " + p.Hours : "") +
        (p.Protect ? "" : ", not checked by File Protection" + (stillPaused ? StillPaused : "")) +
        (p.InstantSync ? "" : ", not when files change") +
        (p.BusyInsight ? "" : ", busy-pair insight off") +
        (p.Enabled ? "" : ", turned off") +
        (p.Excludes.Count > 0 ? ", " + ExclusionWords(p, other) : "") +
        (p.Priority == "low" ? ", low priority" : "");

    private static string Title(string appearance) => appearance switch
    {
        "light" => "Light",
        "dark" => "Dark",
        _ => "System"
    };

    /// <summary>
    /// Same wording either way; only a stopped schedule gets "(stopped)" added.
    /// </summary>
    private static string Schedule(int seconds, bool on) =>
        !on ? Status.Words.Every(seconds) + " (stopped)" : Status.Words.Every(seconds);

    /// <summary>
    /// Zero or less gives "Every pair at once", 1 gives "One at a time", and 3 gives "Up to 3".
    /// </summary>
    private static string Parallel(int n) => n <= 0 ? "Every pair at once" : n == 1 ? "One at a time" : $"Up to {n}";

    private static string OwnSchedules(bool on) => !on ? "stopped" : "each pair on its own schedule";

    private static string OnOff(bool on) => on ? "On" : "Off";

    /// <summary>
    /// Starts with a comma so Items can append it straight after PairText.
    /// </summary>
    private static string ScheduleText(Pair p, FileSyncSettings f) =>
        ", every " + Sync.Schedule.IntervalText(Sync.Schedule.Every(p, f)) + (Sync.Schedule.EveryDay(p) ? "" : ", " + Sync.Schedule.DaysWords(p.Days));

    /// <summary>
    /// Part key, the title the screen shows, and what the part covers. TitleOf searches this table
    /// by key.
    /// </summary>
    public static readonly (string Part, string Title, string Covers)[] Parts =
    {
        ("nas", "NAS", "The main NAS's address and username"),
        ("mount", "NAS Mount", "The shares, their drive letters, Show on Desktop, the schedule, encryption and Storage scans"),
        ("drives", "Drive Mount", "The drives it looks after, their letters and the schedule"),
        ("notes", "Notes Sync", "The vault and its NAS folder, and the schedule"),
        ("filesync", "File Sync", "The pairs and their schedules, and how pairs run"),
        ("protection", "File Protection", "The malware hash list, the ransomware guard and the safety check"),
        ("general", "General", "Appearance, notifications, email alerts, starting at sign-in, the order of the pairs and your Bastions")
    };

    /// <summary>
    /// A key that is missing, or whose value is a JSON null, is skipped, so the destination never
    /// gets a null for it.
    /// </summary>
    internal static void Put(JsonObject from, JsonObject to, params string[] keys)
    {
        foreach (string k in keys)
        {
            if (from[k] is JsonNode v)
            {
                to[k] = v.DeepClone();
            }
        }
    }

    /// <summary>
    /// Whether the text is a settings export at all. Comments and trailing
    /// commas are allowed in it.
    /// </summary>
    public static bool IsTheMacs(string json)
    {
        try
        {
            // The same lenient options as Refusal, so a file this accepts parses there too. Text
            // that can't be parsed counts as not an export.
            return JsonNode.Parse(json, null, new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) is JsonObject o && IsTheMacs(o);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Why a settings file's pairs can't be imported - a schedule or days that
    /// aren't valid. Null when there is nothing to flag or the text isn't JSON.
    /// </summary>
    public static string? Refusal(string json)
    {
        try
        {
            // Text that isn't a JSON object returns null, the same as a clean file, so IsTheMacs
            // has to run first to reject non-exports.
            return JsonNode.Parse(json, null,
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) is JsonObject root
                ? Refusal(root) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? Refusal(JsonObject node)
    {
        // Pairs that aren't JSON objects are skipped, and a file with no fileSync or pairs has
        // nothing to refuse.
        foreach (JsonObject p in node["fileSync"] is JsonObject f && f["pairs"] is JsonArray l
            ? l.OfType<JsonObject>() : [])
        {
            // A pair with no schedule key keeps this PC's schedule, so only a
            // value that's there and isn't a real schedule refuses the paste.
            if (p.ContainsKey("intervalSeconds") &&
                (p["intervalSeconds"] is not JsonValue v || !v.TryGetValue<int>(out int every) || (every != 0 && (every < 60 || every > 86400))))
            {
                return "A File Sync pair in the file has a schedule that isn't valid.";
            }
            if (p.ContainsKey("days"))
            {
                // Each day must be an integer from 1 to 7. An empty array passes, because All
                // holds on no items.
                if (p["days"] is not JsonArray days || !days.All(d =>
                    d is JsonValue w && w.TryGetValue<int>(out int n) && n >= 1 && n <= 7))
                {
                    return "A File Sync pair in the file has days that aren't valid.";
                }
            }
        }
        return null;
    }

    private static string DriveName(ChosenDrive d) =>
        d.Name.Length > 0 ? d.Name : d.Id;

    /// <summary>
    /// A drive kept without a letter says so even if a letter is stored. Empty parts are dropped
    /// from the join.
    /// </summary>
    private static string DriveWords(ChosenDrive d) =>
        string.Join(", ", new[]
        {
            d.Kind,
            d.Held ? "kept without a letter" : d.Letter.Length > 0 ? "drive " + d.Letter : "",
            d.Desktop ? "on the desktop" : ""
        }.Where(x => x.Length > 0));

    /// <summary>
    /// The profile path loses any trailing backslash.
    /// </summary>
    private static string Home() =>
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('\\');

    /// <summary>
    /// Joins the Bastion's name, both folders and three settings with "|", so two Bastions that
    /// differ in any of them give different keys.
    /// </summary>
    private static string BastionKey(NasSync.Core.Bastion.BastionInfo b) =>
        $"{b.Name}|{b.PcFolder}|{b.NasFolder}|{b.Hello}|{b.Saved}|{b.AutoLock}";
}
