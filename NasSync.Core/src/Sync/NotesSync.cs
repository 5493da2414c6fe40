/*
 * Sets the notes up as a two-way folder pair: it builds the pair and its runner, finds a vault
 * under the account's iCloudDrive folder, and turns the last run's recorded code and state into a
 * status note. It also checks folder choices before they are saved. Problem compares the entered
 * folders with each other and with every File Sync pair, on this PC's side and on the NAS side as
 * seen through mapped shares. ForgetFolders hands the old and new folders to
 * PairMemory.NotesMoved.
 */
using NasSync.Engine;
using IO = System.IO;

namespace NasSync.Core.Sync;

/// <summary>
/// Obsidian notes, two-way with the NAS — core's half: what is real about the
/// feature, with no paint in it. The Notes tab draws state dots, health grids and
/// version lists; this file says what they mean.
///
/// Editing on this PC and on the NAS both take, and conflicts land in
/// <c>_conflicts/</c> the way File Sync's do.
/// </summary>
public static class NotesSync
{
    /// <summary>
    /// Id is the key under which LastSync reads the notes' run record, and it is also the pair's Id
    /// in PairFor.
    /// </summary>
    public const string Id = "notes", Name = "Notes Sync";

    /// <summary>The notes' own log.</summary>
    public static string DefaultLog => IO.Path.Combine(AppPaths.LogsFolder, "obsidian_sync.log");

    /// <summary>The notes' own figures — one csv shared by the tray and the scheduled run.</summary>
    public static string StatsFile => IO.Path.Combine(AppPaths.DataFolder, "Stats", "obsidian.csv");

    /// <summary>The notes arranged as a pair, so a run goes through PairRunner: snapshots, history, memory and Changed.log are what make a folder pair trustworthy — and Excludes below keeps Obsidian's own working files out.</summary>
    public static Pair PairFor(AppSettings s) => new()
    {
        Id = Id, Name = Name, Local = s.Notes.Vault, Nas = s.Notes.Nas, Mode = "both",
        Enabled = s.Notes.Enabled,
        Excludes = Excludes.ToList(),   // a copy, so the pair can't change the shared list
    };

    /// <summary>The notes' pair wired to its log, its versions, its memory and its figures.</summary>
    public static PairRunner ForThisPc(IPairEvents events) => new PairRunner(
        PairFiles.Default, SafetyCheck.Default, EngineCommand.ThisProgram(),
        AppPaths.ArchivesFolder, DefaultLog, events)
    {
        ForNotes = true,
        Versions = VersionHistory.Default,
        Stats = new RunStats(StatsFile),
    };

    /// <summary>The Obsidian vault iCloud keeps — null when there isn't one on this account.</summary>
    public static string? ICloudFolder(string? profile = null)
    {
        // The candidates are tried in order and the first one that exists wins, so the documents
        // container is preferred over the outer folder it sits in.
        string cloud = IO.Path.Combine(profile ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "iCloudDrive");
        foreach (string vault in new[]
        {
            IO.Path.Combine(cloud, "iCloud~md~obsidian", "Documents"),   // mobile Obsidian's documents container
            IO.Path.Combine(cloud, "iCloud~md~obsidian"),
            IO.Path.Combine(cloud, "Obsidian"),                          // a plain folder syncs too
        })
        {
            // A folder that can't be checked is skipped and the next candidate tried, rather than
            // failing the whole lookup.
            try { if (IO.Directory.Exists(vault)) return vault; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return null;
    }

    /// <summary>Whether a vault sits inside the account's iCloud Drive folder — matched on whole folder names, case-insensitively.</summary>
    public static bool InICloud(string vault, string? profile = null)
    {
        // An empty vault counts as not being in iCloud Drive.
        if (vault.Length == 0) return false;
        string cloud = IO.Path.Combine(profile ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "iCloudDrive");
        // A separator is added to both sides so only whole folder names match: …\iCloudDrive\Notes
        // matches, …\iCloudDrive2\Notes doesn't, and the iCloudDrive folder itself counts as
        // inside.
        string v = IO.Path.TrimEndingDirectorySeparator(vault) + IO.Path.DirectorySeparatorChar;
        string c = IO.Path.TrimEndingDirectorySeparator(cloud) + IO.Path.DirectorySeparatorChar;
        return v.StartsWith(c, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Which cloud a vault is on, for the descriptions a tray says.</summary>
    public static string Subtitle(string vault) => "Obsidian vault, "
        + (InICloud(vault) ? "iCloud" : "this PC") + " ⇄ NAS, two-way";

    /// <summary>When the notes last synced, and how they say it — for the Status line and the tray's tooltip.</summary>
    public static (DateTime When, string Note)? LastSync(PairFiles files)
    {
        // No record for the notes means no status line at all; otherwise the unix seconds become a
        // UTC time.
        if (files.Last(Id) is not (long unix, int code)) return null;
        DateTime when = DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime;
        string? state = files.State(Id);

        // The arms are tried top to bottom, so codes 0 and 143 win over any state. Code 1 with
        // state guarded reads as paused, and code 1 with an unlisted state reads as some files
        // skipped. Any other code without a paused state reads as failed.
        return (when, (code, state) switch
        {
            (0, _) => "",
            (PairRunner.Cancelled, _) => " (cancelled)",
            (_, "unavailable" or "guarded" or "emptied" or "protect") => " (paused)",
            (_, "unencrypted") => "",
            (1, _) => " (some files skipped)",
            _ => " (failed)"
        });
    }

    /// <summary>Whether the vault or the NAS notes folder changed between two settings — never when the notes weren't set up before. Differences in surrounding spaces and letter case don't count.</summary>
    public static bool FoldersMoved(NotesSettings before, NotesSettings after)
    {
        // A first setup never counts as a move, so there is no old memory to forget.
        if (!before.Configured) return false;
        return !string.Equals(before.Vault.Trim(), after.Vault.Trim(), StringComparison.OrdinalIgnoreCase)
            || !string.Equals(before.Nas.Trim(), after.Nas.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Forgets the notes' own memory and snapshots for the old folders when either folder moved, so the new folders don't start from a memory of other ones.</summary>
    public static void ForgetFolders(NotesSettings before, NotesSettings after, PairFiles files, SafetyCheck safety) =>
        PairMemory.NotesMoved(before.Vault, before.Nas, after, files, safety);

    /// <summary>Why the two notes folders can't be used as entered, or null when they can: both filled, the vault a full path on this PC, the NAS one a full path, neither inside the other, and neither already synced by a File Sync pair.</summary>
    public static string? Problem(string vault, string nas, AppSettings s)
    {
        // Both folders are trimmed first, so surrounding spaces never decide a check.
        vault = vault.Trim();
        nas = nas.Trim();
        if (vault.Length == 0 || nas.Length == 0) return "Choose both folders.";
        // The vault must be fully qualified, like C:\Notes, and not served over a network; a
        // relative path or a UNC path is refused.
        if (!IO.Path.IsPathFullyQualified(vault) || PathX.IsNetwork(vault))
            return "The vault has to be a folder on this PC.";
        if (!IO.Path.IsPathFullyQualified(nas)) return "Choose the NAS folder from File Explorer or the NAS's share.";
        // The first non-null message wins, and the vault's comes before the NAS folder's.
        if ((PairCheck.Ends(vault) ?? PairCheck.Ends(nas)) is { } ends) return ends;
        // Inside compares with trailing separators, so D:\Notes and D:\Notes2 are neither the same
        // folder nor nested.
        if (Inside(vault, nas) || Inside(nas, vault))
            return "The two folders can't be the same folder or inside each other.";

        // A folder synced by two pairs at once: a File Sync pair on the vault, or on the
        // NAS folder as seen through the shares mapped right now.
        Machine machine = Machine.This;
        // The NAS folder is put in share form once, so Z:\notes and \\server\share\notes compare
        // equal while Z: maps to that share.
        string nasAsShare = machine.OnShare(PairCheck.Clean(nas));
        foreach (Pair p in s.FileSync.Pairs)
        {
            // The loop reads an empty result from WholeFolders.In as the same folder, and any
            // other non-null result as a pair folder inside the vault. The first pair that matches
            // decides the message.
            string common = WholeFolders.In(WholeFolders.Real(vault), WholeFolders.Real(p.Local));
            string pNas = machine.OnShare(PairCheck.Clean(p.Nas));
            // An overlap on the NAS side, in either direction, is reported the same way as the
            // same local folder.
            if (common == "" || Inside(nasAsShare, pNas) || Inside(pNas, nasAsShare))
                return $"File Sync's pair \"{p.DisplayName}\" already syncs that folder. " +
                       "Choose another, or remove the pair first.";
            if (common != null)
                return $"File Sync's pair \"{p.DisplayName}\" syncs a folder inside that vault. " +
                       "Choose another vault, or remove the pair first.";
        }
        return null;
    }

    /// <summary>Normalised trailing-\ prefix match, OrdinalIgnoreCase — one folder straight off a setting, and another.</summary>
    static bool Inside(string folder, string parent)
    {
        // An empty setting is inside nothing and contains nothing.
        if (folder.Length == 0 || parent.Length == 0) return false;
        // Forward slashes become backslashes, so settings written either way compare alike.
        string a = IO.Path.TrimEndingDirectorySeparator(folder.Replace('/', '\\')) + '\\';
        string b = IO.Path.TrimEndingDirectorySeparator(parent.Replace('/', '\\')) + '\\';
        return a.StartsWith(b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>What the notes never sync: .trash is the vault's recycle bin, .git a repository's own files, and the rest are Obsidian's and its plug-ins' working state, rewritten by the app itself.</summary>
    public static readonly string[] Excludes =
    [
        ".trash",
        ".git",
        // Obsidian's open-file lists and two plug-ins' state files: the app rewrites them
        // while it runs, so syncing them fights its writer, and nobody edits them by hand.
        ".obsidian/workspace.json",
        ".obsidian/workspace-mobile.json",
        ".obsidian/plugins/recent-files-obsidian/data.json",
        ".obsidian/plugins/obsidian-quiet-outline/markdown-states.json",
        // The same files at any depth, for vaults kept in a folder below the synced root.
        "*/.obsidian/workspace.json",
        "*/.obsidian/workspace-mobile.json",
        "*/.obsidian/plugins/recent-files-obsidian/data.json",
        "*/.obsidian/plugins/obsidian-quiet-outline/markdown-states.json",
    ];
}
