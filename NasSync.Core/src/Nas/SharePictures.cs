/*
 * Chooses the picture and the colour of a share's shortcut, and writes the coloured icon file. For
 * reads only the words of the share's last folder and returns the first group whose word set holds
 * one of them. Color gives a host its index in a per-computer text file and appends hosts it
 * hasn't seen, under a cross-process mutex held by FileTurn, so two processes can't each drop the
 * other's new line. Icon joins the two: turn 0 returns the installed .ico itself, and any other
 * turn returns a cached copy named by a hash stamp and written through a staged file and a move.
 * When something fails, the installed file is returned.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace NasSync.Core.Nas;

/// <summary>
/// The artwork on the NAS's shortcuts. The picture is chosen from the share's name, by the words in its last
/// folder; a share with no matching word gets the whole-NAS picture, a folder inside a share the folder picture.
/// What varies by the NAS is the colour the picture is shown in: its hue is turned by one of a few angles, so
/// shortcuts to two NASes are told apart, and each NAS keeps its colour from run to run in a file of this
/// computer's.
/// </summary>
public static class SharePictures
{
    /// <summary>The turns tried, in order; the colour the shortcut is shown with counts these off.</summary>
    public static readonly IReadOnlyList<double> Hues = [ 0, 3.14, 5.25, 1.05, 4.2, 2.1 ];

    /// <summary>The art's edition, stamped into every turned copy's name so an edition's changes reach them.</summary>
    public const string Look = "1";

    /// <summary>
    /// The pictures, to the words of a share's name that select each. The first group one of the name's words
    /// is in wins, so the order of the groups is also the order the pictures are tried in.
    /// </summary>
    private static readonly (string Look, string Words)[] Groups =
    {
        ("surveillance", "surveillance cctv cameras nvr footage doorbell"),
        ("backup", "backup backups bak timemachine restore restores recovery"),
        ("archive", "archive archives archived attic"),
        ("cold", "cold frozen glacier"),
        ("snapshots", "snapshot snapshots version versions history revisions"),
        ("sync", "sync synced syncing mirror mirrors replica replicas replication rsync unison"),
        ("cloud", "cloud icloud dropbox onedrive gdrive googledrive"),
        ("trash", "trash recycle recycled deleted garbage"),
        ("temp", "temp tmp temporary scratch transfer transfers"),
        ("cache", "cache caches cached"),
        ("incoming", "incoming inbox upload uploads intake ingest"),
        ("outgoing", "outgoing outbox export exports publish published deliverables"),
        ("downloads", "download downloads torrent torrents"),
        ("vault", "vault private secret secrets encrypted locked confidential safe"),
        ("keys", "key keys cert certs certificates credentials passwords ssl tls"),
        ("security", "security secure antivirus firewall quarantine protection"),
        ("shared", "shared share shares public common everyone collaboration"),
        ("pipeline", "pipeline pipelines etl filter filters workflow workflows"),
        ("tags", "tag tags metadata catalog catalogs index labels"),
        ("movies", "movie movies film films tv shows cinema"),
        ("videos", "video videos clips youtube recordings"),
        ("photos", "photo photos picture pictures pics image images camera lightroom"),
        ("audio", "audio podcast podcasts voice sound sounds samples"),
        ("media", "media music songs itunes plex jellyfin emby"),
        ("books", "book books ebook ebooks kindle library comics magazines"),
        ("games", "game games gaming steam roms minecraft"),
        ("design", "design designs creative artwork art graphics figma photoshop illustrator"),
        ("discs", "disc discs iso isos dvd dvds cd cds bluray"),
        ("notes", "note notes obsidian journal journals diary notebook notebooks wiki"),
        ("documents", "document documents doc docs paperwork scans pdf pdfs"),
        ("spreadsheets", "spreadsheet spreadsheets excel sheets csv"),
        ("presentations", "presentation presentations slides keynote powerpoint deck decks"),
        ("reports", "report reports dashboards analytics"),
        ("mail", "mail email emails mailbox outlook gmail pst"),
        ("chat", "chat chats messages slack discord imessage whatsapp"),
        ("web", "web website websites www site sites html wordpress htdocs"),
        ("database", "database databases db dbs sql mysql postgres sqlite mongodb"),
        ("logs", "log logs logging syslog audit audits"),
        ("monitoring", "monitor monitoring metrics grafana telemetry prometheus nagios zabbix"),
        ("code", "code source src repo repos repositories git github dev development programming"),
        ("scripts", "script scripts terminal shell automation cron bash ansible"),
        ("containers", "container containers docker kubernetes podman compose"),
        ("vms", "vm vms virtual virtualization virtualmachines vmware proxmox parallels hyperv esxi"),
        ("network", "network networks networking lan vpn router dns unifi"),
        ("settings", "settings config configs configuration configurations preferences prefs dotfiles setup admin"),
        ("tools", "tool tools utilities utils drivers maintenance"),
        ("software", "software app apps applications installer installers programs packages"),
        ("tech", "tech technical technology engineering hardware it"),
        ("models", "model models ai ml llm ollama"),
        ("finance", "finance finances financial bank banking accounting tax taxes budget budgets investments payroll"),
        ("receipts", "receipt receipts invoice invoices bills billing expenses statements"),
        ("legal", "legal contract contracts law compliance policies agreements nda"),
        ("hr", "hr humanresources resume resumes cv hiring recruiting employees benefits"),
        ("marketing", "marketing ads advertising campaign campaigns brand branding social press"),
        ("sales", "sales customers crm shop store orders retail ecommerce"),
        ("support", "support helpdesk ticket tickets help service"),
        ("education", "education school schools college university classes courses homework lessons training learning teaching study"),
        ("research", "research science lab labs experiments papers studies thesis"),
        ("health", "health medical doctor fitness hospital prescriptions"),
        ("projects", "project projects tasks assignments planning"),
        ("team", "team teams management staff departments group groups members org"),
        ("work", "work office business company corporate client clients"),
        ("travel", "travel trip trips vacation vacations holiday holidays flights"),
        ("maps", "map maps gis gps navigation locations"),
        ("calendar", "calendar calendars schedule schedules events timeline appointments"),
        ("recipes", "recipe recipes cooking food meals kitchen"),
        ("ideas", "idea ideas brainstorm drafts inspiration concepts"),
        ("favorites", "favorite favorites favourite favourites starred best"),
        ("family", "family kids parents wedding baby"),
        ("personal", "personal me mine my"),
        ("home", "home homes user users"),
        ("tower", "server servers system systems nas infrastructure rack datacenter"),
        ("data", "data dataset datasets bigdata splunk"),
    };

    /// <summary>The groups, the wording of each as the set of its words.</summary>
    private static readonly (string Look, HashSet<string> Words)[] Sets =
        [.. Groups.Select(g => (g.Look, g.Words.Split(' ').ToHashSet(StringComparer.Ordinal)))];

    /// <summary>Every picture this may choose, in the order the groups give -- the set, then the two fallbacks.</summary>
    public static IReadOnlyList<string> All { get; } =
        [ .. Groups.Select(g => g.Look), "nas", "folder" ];

    /// <summary>The set's icons, as the NasSync installer put them.</summary>
    public static string InstalledFolder =>
        Path.Combine(AppContext.BaseDirectory, "Assets", "shares");

    /// <summary>The turned icons -- made from the installed ones, on demand, never installed over them.</summary>
    public static string MadeFolder =>
        Path.Combine(AppPaths.DataFolder, "Shortcut Pictures");

    /// <summary>The shortcuts' colours, one NAS host a line.</summary>
    public static string ColorsFile =>
        Path.Combine(AppPaths.DataFolder, "shortcut-colors.txt");

    /// <summary>The picture of a share: the first group one of its last folder's words is in, else the folder picture for a folder inside a share, or the whole-NAS picture.</summary>
    public static string For(string share)
    {
        var subpath = SharePaths.Clean(share);
        // Only the last level's words count. For "Media\Old Backups" the words are old, backups
        // and oldbackups, so the share gets the backup picture even though it sits under Media.
        var words = NameWords(SharePaths.Last(subpath));

        // Sets keeps the order of Groups, so a name with words from two groups gets the earlier
        // one. "PhotoBackup" gives photo, backup and photobackup, and backup comes before photos.
        foreach (var (look, wanted) in Sets)
        {
            // The match is ordinal and case-sensitive, which works because NameWords lower-cases
            // its words and every group word is lower-case.
            if (wanted.Overlaps(words))
                return look;
        }

        // Nothing matched. A backslash left after Clean means a folder below the share, so
        // "Media\Misc" gets folder and "Misc" gets nas. An empty name gives the set {""}, which no
        // group holds, so it gets nas.
        return subpath.Contains('\\') ? "folder" : "nas";
    }

    /// <summary>The words of a name: its runs of letters, split where a lower-case letter is followed by an upper-case one, lower-cased, and all of them joined as one more.</summary>
    internal static HashSet<string> NameWords(string name)
    {
        var runs = new List<string>();
        var run = new StringBuilder();
        // risingAt is true when the last letter added was lower-case; only then does an upper-case
        // letter start a new run.
        var risingAt = false;

        // FormC joins a base letter and its combining mark into one character first. A combining
        // mark isn't a letter, so it would otherwise cut the run. Runes keep letters outside the
        // basic plane from being split into surrogate halves.
        foreach (var symbol in name.Normalize(NormalizationForm.FormC).EnumerateRunes())
        {
            if (Rune.IsLetter(symbol))
            {
                // An upper-case letter after a lower-case one starts a new run, so "myPhotos"
                // gives my and Photos. Capitals in a row stay together, so "NASBackups" stays one
                // run.
                if (Rune.IsUpper(symbol) && risingAt)
                {
                    runs.Add(run.ToString());

                    run.Clear();
                }

                run.Append(symbol.ToString());

                risingAt = Rune.IsLower(symbol);
            }
            else if (run.Length > 0 && Rune.GetUnicodeCategory(symbol) is UnicodeCategory.DecimalDigitNumber or UnicodeCategory.LetterNumber or UnicodeCategory.OtherNumber)
            {
                // Digits and other number characters join a run only once a letter has started it,
                // and they leave risingAt as it was. "tv2Shows" gives tv2 and Shows. In "99Photos"
                // the leading digits are dropped, which leaves photos.
                run.Append(symbol.ToString());
            }
            else
            {
                // Any other character, such as a space, underscore, hyphen or dot, ends the run.
                // Clearing risingAt means a capital after it doesn't split again.
                if (run.Length > 0)
                {
                    runs.Add(run.ToString());

                    run.Clear();
                }

                risingAt = false;
            }
        }

        if (run.Length > 0)
            runs.Add(run.ToString());

        // The invariant culture makes the lower-casing, and so the matching, the same on every
        // machine.
        var spoken = runs.Select(w => w.ToLowerInvariant()).ToList();
        var words = new HashSet<string>();

        foreach (var word in spoken)
            words.Add(word);

        // The joined word lets a name written as separate words match a compound group word. "Time
        // Machine" gives time, machine and timemachine, and timemachine is in the backup group.
        words.Add(string.Concat(spoken));

        return words;
    }

    /// <summary>
    /// The colour a shortcut to this host is shown with, as the turn of its picture: the host's place in this
    /// computer's file, the hosts in the order this computer has met them, starting with the set-up NAS. The
    /// saved hosts are never erased, and nothing is written while the file can't be read or its turn wasn't had.
    /// </summary>
    public static int Color(string host, NasSettings nas, string file)
    {
        // A blank host gets turn 0, the installed art, and the file isn't opened.
        if (host.Trim().Length == 0) return 0;

        // The turn is held until the method returns, so the read, the append and the write form
        // one step across processes.
        using var turn = new FileTurn(file);

        var lines = ReadLines(file);
        // A null list means the read failed. The host still gets a colour from an empty list, but
        // the write below is skipped, so the saved hosts survive.
        var hosts = lines ?? [];
        var migrated = false;

        // The set-up NAS is put first in an empty file so that it holds index 0, the untinted art.
        // With the file empty, a set-up host A and a new host B give the lines A and B, and B gets
        // turn 1.
        if (hosts.Count == 0 && nas.Host.Trim().Length > 0)
        {
            hosts.Add(nas.Host.Trim());

            migrated = true;
        }

        // The first saved line that NasSettings.SameHost accepts gives the index, so a host
        // already listed keeps its place.
        var where = hosts.FindIndex(h => NasSettings.SameHost(h, host));

        // A new host goes at the end, so the indexes of the hosts already saved never shift.
        if (where < 0)
        {
            where = hosts.Count;

            hosts.Add(host.Trim());

            migrated = true;
        }

        // The file is written only when a line was added, the read succeeded, and the turn was
        // held or no mutex could be made.
        if (migrated && lines != null && turn.MayWrite)
            WriteLines(file, hosts);

        // Indexes wrap around the six turns: the seventh host, at index 6, gets 0 and shares the
        // first host's colour.
        return where % Hues.Count;
    }

    /// <summary>A shortcut's icon file, for a share on a host; null when its picture isn't installed.</summary>
    public static string? Icon(string share, string host, NasSettings nas) =>
        Icon(For(share), Color(host, nas, ColorsFile), InstalledFolder, MadeFolder);

    /// <summary>A picture's file in a colour: the installed file as it is when there is no colour, else the turn's own made file, written once there.</summary>
    internal static string? Icon(string picture, int color, string installed, string made)
    {
        // The picture name, a group's look or nas or folder, picks the installed file
        // "<picture>.ico".
        var source = Path.Combine(installed, picture + ".ico");

        if (!File.Exists(source))
            return null;

        var hue = color % Hues.Count;

        // Turn 0 returns the installed file itself and makes no copy.
        if (hue == 0)
            return source;

        string? copy = null;
        // These are declared outside the try so that the catch can reuse a finished copy and the
        // finally can remove a leftover staged file.
        string? staged = null;

        try
        {
            var art = File.ReadAllBytes(source);
            // The name holds the picture, the turn index and the stamp. New art, a new angle or a
            // new Look gives a new name, so an old copy is never taken for the current one.
            copy = Path.Combine(made, $"{picture}-{hue}-{Stamp(art, Hues[hue])}.ico");

            // A copy that already exists and that IconHue.IsWhole accepts is reused without
            // turning the art again.
            if (Whole(copy))
                return copy;

            var turned = IconHue.Turn(art, Hues[hue]);

            Directory.CreateDirectory(made);

            // Each call stages under its own random name, so processes making the same copy don't
            // write into one file. CreateNew throws rather than open an existing file.
            staged = copy + "." + Guid.NewGuid().ToString("N") + ".new";

            using (var file = new FileStream(staged, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                file.Write(turned);
                // The bytes reach the disk before the rename, so the copy's name only ever points
                // at a fully written file.
                file.Flush(flushToDisk: true);
            }

            // A copy another process finished in the meantime is replaced by identical content.
            File.Move(staged, copy, overwrite: true);

            return copy;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // The same copy may have been finished by another process while this one failed; if
            // so, it is used.
            if (copy != null && Whole(copy))
                return copy;

            Log.Write("mount", "couldn't make the " + picture + " picture in another NAS's color: " + e.Message);

            // Falling back to the untinted installed file still gives the shortcut an icon.
            return source;
        }
        finally
        {
            // staged is still there only if the move didn't happen. A failure to delete it is
            // ignored so that it can't hide the result.
            if (staged != null)
            {
                try { File.Delete(staged); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>The edition to give a turn's made copy: one that changes with its art, its turn, or this edition's.</summary>
    internal static string Stamp(byte[] art, double angle)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        // Look and the angle go first, separated by "|". "R" with the invariant culture writes the
        // angle the same way on every machine, so a decimal comma can never change the stamp.
        hash.AppendData(Encoding.UTF8.GetBytes(Look + "|" + angle.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "|"));

        hash.AppendData(art);

        // The stamp is the first 12 hex characters of the hash, lower-cased.
        return Convert.ToHexString(hash.GetHashAndReset())[..12].ToLowerInvariant();
    }

    private static bool Whole(string path)
    {
        try
        {
            // An unreadable file counts as not whole, so the caller makes the copy again.
            return File.Exists(path) && IconHue.IsWhole(File.ReadAllBytes(path));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// The file's hosts; null when it couldn't be read -- which would otherwise let the file be rewritten
    /// without its hosts. A file that isn't there is none yet, left for the caller to make.
    /// </summary>
    private static List<string>? ReadLines(string file)
    {
        try
        {
            // Lines are trimmed and blank ones dropped, so a host's index is its place among the
            // non-blank lines.
            return File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            // A missing file or folder means no hosts yet; Color then seeds the list and writes
            // the file.
            return [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Write("mount", "the NASes' shortcut colors couldn't be read, so they're left as they are: " + e.Message);

            // null tells Color to give a colour without writing anything.
            return null;
        }
    }

    /// <summary>The whole file or nothing: a straight write that dies partway would leave a half-made one, read as a file with no hosts.</summary>
    private static void WriteLines(string file, List<string> lines)
    {
        var staged = file + "." + Guid.NewGuid().ToString("N") + ".new";

        try
        {
            // This creates the data folder on the first write.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllLines(staged, lines);
            // Writing the staged file first and then moving it means the colours file is either
            // the old one or the whole new one.
            File.Move(staged, file, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // On failure the old file is left as it was. Color still returns the index it worked
            // out, but the new host isn't saved.
            try { File.Delete(staged); }
            catch (Exception f) when (f is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// One process at a time with a colours file, by a mutex named after the file. MayWrite when the turn was
    /// had, or when no mutex could be made at all.
    /// </summary>
    private sealed class FileTurn : IDisposable
    {
        private readonly Mutex? _mutex;
        private readonly bool _held;

        public FileTurn(string file)
        {
            Mutex mutex;

            try
            {
                // The name comes from the full, upper-cased path, so different spellings or letter
                // cases of one file share a mutex. Hashing keeps the name short and free of
                // backslashes.
                var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(file).ToUpperInvariant())))[..16];

                // The "Local\" prefix shares the mutex only between processes in the same session.
                mutex = new Mutex(false, "Local\\NasSync.ShortcutColors." + key);
            }
            catch (Exception e) when (e is UnauthorizedAccessException or IOException or WaitHandleCannotBeOpenedException or ArgumentException or NotSupportedException)
            {
                // When no mutex can be made, writing is allowed without one rather than never
                // saving colours.
                MayWrite = true;

                return;
            }

            _mutex = mutex;

            try
            {
                // The wait is at most ten seconds. On timeout _held is false, so Color still reads
                // but doesn't write.
                _held = mutex.WaitOne(TimeSpan.FromSeconds(10));
            }
            catch (AbandonedMutexException)
            {
                // A mutex abandoned by a process that died is still handed to this thread, so the
                // turn counts as held.
                _held = true;
            }

            MayWrite = _held;
        }

        public bool MayWrite { get; }

        public void Dispose()
        {
            // Only a held mutex is released, and on the thread that took it, since Color creates
            // and disposes the turn in one method.
            if (_held)
                _mutex!.ReleaseMutex();

            _mutex?.Dispose();
        }
    }
}
