/*
 * Hands the sync engine options that make it save a copy of each file it replaces into a per-pair
 * folder under Folder, then looks after those copies. After a run, Prune ages out one pair's
 * copies and Trim sweeps every pair's folder against the drive's space limits. List and Original
 * turn stored copies back into pair-relative paths with a version number. Restore and Delete act
 * on one stored path only after Inside has confirmed it lies under that pair's folder. Folder, the
 * Now clock and TestDisk are shared by every step, so changing any of them changes every age and
 * space check.
 */
using System.Text.RegularExpressions;
using NasSync.Engine;

namespace NasSync.Core.Sync;

/// <summary>One saved older copy.</summary>
public sealed record SavedVersion(string Rel, int N, DateTime ModifiedUtc, DateTime SavedUtc, long Bytes, string Stored)
{
    public string Name => Path.GetFileName(Rel);
    /// <summary>
    /// Empty for a file at the top of the pair's folder, since Rel then has no directory part.
    /// </summary>
    public string Folder => Path.GetDirectoryName(Rel) ?? "";
}

/// <param name="Restored">Where the restored file went.</param>
public sealed record VersionOutcome(bool Done, string Message, string? Restored = null);

/// <summary>
/// Version History: keeps an earlier copy of a file whenever the engine is about to replace it.
/// One folder per pair, and inside it the folders the files were in, so a version can be shown
/// or put back where it came from.
/// </summary>
public sealed partial class VersionHistory
{
    /// <summary>
    /// Passed to the engine as the -maxbackups value in EngineOptions.
    /// </summary>
    public const int MaxPerFile = 10;

    /// <summary>Never spends more than this share of the drive on saved versions.</summary>
    public const double MaxShare = 0.10;

    public const string PausedText =
        "Version History is paused for this run: this PC's disk is nearly full, so no earlier " +
        "versions are being kept.";

    /// <summary>When the folder of versions was last swept, so the sweep does not walk the whole
    /// folder on every run.</summary>
    private const string TrimStamp = "trimmed.stamp";

    /// <summary>
    /// Skipping reparse points keeps enumeration from following links or junctions out of the
    /// history folder, so Trim and Expire never count or delete files they lead to.
    /// </summary>
    private static readonly EnumerationOptions Everything = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };

    /// <summary>
    /// Every age check, every cutoff and the trim stamp read this clock, so setting it shifts all
    /// of them together.
    /// </summary>
    public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

    public VersionHistory(string folder) => Folder = folder;

    /// <summary>
    /// Builds a new instance on each access.
    /// </summary>
    public static VersionHistory Default => new(AppPaths.VersionsFolder);

    public string Folder { get; }

    /// <summary>Tests only: stands in for the real drive.</summary>
    public (double Total, double Free)? TestDisk { get; set; }

    /// <summary>The name of a pair's folder of versions.</summary>
    public static string Key(string pairId) => "pair-" + pairId;

    public string KeyFolder(string pairId) => Path.Combine(Folder, Key(pairId));

    /// <summary>
    /// The free space the history keeps clear of itself. Five per cent of the drive, no less
    /// than five GB and no more than twenty.
    /// </summary>
    public static double FloorFor(double total) =>
        Math.Min(Math.Max(total * 0.05, 5e9), 20e9);

    /// <summary>The drive the saved versions live on, as (total, free) in bytes - or null when it
    /// cannot be read.</summary>
    public (double Total, double Free)? Disk()
    {
        // A set TestDisk answers without touching any drive.
        if (TestDisk is { } t) return t;
        try
        {
            // The full path is resolved first so a relative Folder still yields a drive root; no
            // root means null, which callers treat as room.
            var root = Path.GetPathRoot(Path.GetFullPath(Folder));
            if (string.IsNullOrEmpty(root)) return null;
            var drive = new DriveInfo(root);
            // A drive that is not ready or reports a zero size also gives null; AvailableFreeSpace
            // is the space open to the current user.
            return drive.IsReady && drive.TotalSize > 0
                ? ((double)drive.TotalSize, (double)drive.AvailableFreeSpace)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    /// <summary>
    /// True when the history may take another copy: the free space is at least
    /// <see cref="FloorFor"/>. When the figure cannot be read it answers yes.
    /// </summary>
    public bool HasRoom
    {
        get
        {
            // An unreadable disk counts as room, so copies keep being made. Example of the floor:
            // a 40 GB drive gives 2e9, raised to 5e9; a 1 TB drive gives 50e9, capped at 20e9.
            if (Disk() is not var (total, free)) return true;
            return free >= FloorFor(total);
        }
    }

    /// <summary>Room for a file of that size: no bigger than MaxShare of the drive, and leaving
    /// the floor free once it is kept.</summary>
    public bool HasRoomFor(long bytes)
    {
        if (Disk() is not var (total, free)) return true;
        // Example on a 1 TB drive: the share cap is 100e9 and the floor 20e9, so with 25e9 free a
        // 6e9 file is refused because 19e9 would be left.
        return bytes <= total * MaxShare && free - bytes >= FloorFor(total);
    }

    /// <summary>The options that make the engine keep an older copy of a file when a run is about
    /// to replace or delete it - none when the disk is short of room or the pair's folder
    /// cannot be made.</summary>
    public IReadOnlyList<string> EngineOptions(string pairId)
    {
        // Without room no options are returned, and the engine runs without keeping copies for
        // this pair.
        if (!HasRoom) return [];
        try { Directory.CreateDirectory(KeyFolder(pairId)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
        // Each flag and its value are separate list items; the count is formatted with the
        // invariant culture so it stays plain digits.
        return ["-backup", "Name *", "-backupdir", KeyFolder(pairId),
            "-maxbackups", MaxPerFile.ToString(System.Globalization.CultureInfo.InvariantCulture)];
    }

    /// <summary>After a run: drop what of this pair's history is too old to keep, then trim the
    /// whole folder.</summary>
    /// <remarks>
    /// <paramref name="livePairIds"/> is every pair this PC holds, even hidden ones: a folder is
    /// kept exactly while its pair still is, and a hidden pair is still a pair.
    /// </remarks>
    public void Prune(string pairId, int days, IEnumerable<string> livePairIds)
    {
        // The pair's own expiry runs on every call, even when Trim then skips itself because of
        // its ten-minute stamp.
        Expire(Key(pairId), days);
        Trim(days, livePairIds);
    }

    /// <summary>Drops the versions saved under one key that are older than the keep-for range.</summary>
    /// <remarks>
    /// Clocked by when the version was saved (its creation time), not by when the file was last
    /// written.
    /// </remarks>
    public void Expire(string key, int days)
    {
        var pairFolder = Path.Combine(Folder, key);
        if (!Directory.Exists(pairFolder)) return;
        // Math.Max means a days value of zero or below still keeps copies for one day.
        var cutoff = Now() - TimeSpan.FromDays(Math.Max(1, days));
        foreach (var f in FilesIn(pairFolder))
            if (f.CreationTimeUtc < cutoff) Remove(f.FullName);
        // Removes folders left empty by the deletions, but never the pair's folder itself.
        RemoveEmptyFolders(pairFolder);
    }

    /// <summary>Enforces the space share across the folder. While there is room it runs at most
    /// once every ten minutes; when space is short, or when forced, every time.</summary>
    /// <remarks>
    /// Folders of pairs that no longer exist are expired and removed first. Then versions go,
    /// oldest first, while the history is over its share of the drive, or while the free space is
    /// below the floor and the version is more than a day old.
    /// </remarks>
    public void Trim(int days, IEnumerable<string> livePairIds, bool force = false)
    {
        if (!Directory.Exists(Folder)) return;
        var stamp = Path.Combine(Folder, TrimStamp);
        // A sweep is skipped only when it is not forced, there is room, and the stamp was written
        // less than ten minutes ago; short space always sweeps.
        if (!force && HasRoom && File.Exists(stamp)
            && Now() - File.GetLastWriteTimeUtc(stamp) < TimeSpan.FromMinutes(10)) return;
        try
        {
            // The stamp is written before the sweep and dated with Now(), the clock the skip check
            // reads. A failure is ignored, so the sweep still runs and the next call is just not
            // held back.
            File.WriteAllText(stamp, "");
            File.SetLastWriteTimeUtc(stamp, Now());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        // Any folder under Folder whose name is not a live pair's key, compared ignoring case,
        // counts as stale; the stamp is a file, so Keys never lists it.
        var live = livePairIds.Select(Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var key in Keys().Where(k => !live.Contains(k)))
        {
            Expire(key, days);
            // Only an empty folder is deleted, so a stale pair's folder stays until Expire has
            // aged out all of its copies.
            TryDeleteFolder(Path.Combine(Folder, key));
        }

        // Without disk figures the space limits cannot be worked out, so this part is skipped.
        if (Disk() is not var (total, free)) return;
        // Copies from every pair go into one list, oldest saved first; zero-byte copies would free
        // nothing.
        var files = Keys()
            .SelectMany(k => FilesIn(Path.Combine(Folder, k)))
            .Select(f => (f.FullName, f.CreationTimeUtc, Bytes: (double)f.Length))
            .Where(v => v.Bytes > 0) // skips empty files
            .OrderBy(v => v.CreationTimeUtc)
            .ToList();
        // tooMuch is how far the copies exceed the share, killFloor how far free space is below
        // the floor. Example on a 100 GB drive: the share is 10e9 and the floor 5e9, so 12e9 of
        // copies with 3e9 free gives 2e9 and 2e9.
        var tooMuch = files.Sum(v => v.Bytes) - total * MaxShare;
        var killFloor = FloorFor(total) - free;
        var graceCutoff = Now() - TimeSpan.FromDays(1);
        foreach (var v in files) // oldest first
        {
            // Continues while over the share whatever a copy's age, or while below the floor for
            // copies older than a day. Because the list is sorted oldest first, every copy after
            // the first recent one is recent too.
            if (tooMuch <= 0 && (killFloor <= 0 || v.CreationTimeUtc >= graceCutoff)) break;
            Remove(v.FullName);
            tooMuch -= v.Bytes;
            // The size is subtracted even when Remove fails silently, so a locked copy still
            // counts as freed.
            killFloor -= v.Bytes;
        }

        // Keys is read again, so folders deleted above are not revisited.
        foreach (var key in Keys()) RemoveEmptyFolders(Path.Combine(Folder, key));
    }

    /// <summary>A pair's saved versions.</summary>
    public List<SavedVersion> List(string pairId)
    {
        var pairFolder = KeyFolder(pairId);
        var list = new List<SavedVersion>();
        if (!Directory.Exists(pairFolder)) return list;
        foreach (var f in FilesIn(pairFolder))
        {
            // Files whose names FileOps.IsTempName accepts are left out of the list.
            if (FileOps.IsTempName(f.Name)) continue;
            var (rel, n) = Original(Path.GetRelativePath(pairFolder, f.FullName));
            // ModifiedUtc is the copy's last write time and SavedUtc its creation time; Stored is
            // the full path that Restore and Delete take back. The list keeps enumeration order
            // and is not sorted.
            list.Add(new SavedVersion(rel, n, f.LastWriteTimeUtc, f.CreationTimeUtc, f.Length, f.FullName));
        }
        return list;
    }

    /// <summary>Splits a path saved by the engine with -backup Name back into what to look for in
    /// the pair's folder and which version it was. A plain file has version 0.</summary>
    /// <remarks>Every component, not just the last, is stripped of its version marker.</remarks>
    public static (string Rel, int N) Original(string stored)
    {
        // Example: "docs.~2\report.txt.~3" gives ("docs\report.txt", 3), since N is the highest
        // marker found. The regex is greedy, so "a.~1.~2" loses only ".~2". The result is always
        // joined with backslashes.
        var n = 0;
        var parts = stored.Split('\\', '/');
        for (var i = 0; i < parts.Length; i++)
        {
            var m = Numbered().Match(parts[i]);
            if (!m.Success) continue;
            n = Math.Max(n, int.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture));
            parts[i] = m.Groups[1].Value;
        }
        return (string.Join('\\', parts), n);
    }

    /// <summary>The folder a restore writes into: the NAS folder when the pair's mode syncs to
    /// the PC side, else the local folder.</summary>
    public static string RestoreRoot(Pair p) => PairModes.ToPcSide(p.Mode) ? p.Nas : p.Local;

    /// <summary>Why a saved version cannot be restored right now because its restore folder is
    /// not on this PC's drive for the pair, else null.</summary>
    public static string? OffItsDrive(Pair p, PairFiles files, Machine? machine = null) =>
        SafetyRestore.OffItsDrive(files, p.Id, PairModes.ToPcSide(p.Mode) ? "nas" : "pc",
            RestoreRoot(p), machine ?? Machine.This);

    /// <summary>Where a file of <paramref name="p"/> is under the folder
    /// <see cref="RestoreRoot"/> names.</summary>
    public static string CurrentPath(Pair p, string rel) => Path.Combine(RestoreRoot(p), rel);

    /// <summary>
    /// Puts a saved version back where the file was under the folder <see cref="RestoreRoot"/>
    /// names, or beside it as a copy named for the version; the next run syncs it.
    /// </summary>
    public VersionOutcome Restore(Pair p, string stored, bool asCopy,
        Func<string, string?>? toRecycleBin = null, PairFiles? files = null, Machine? machine = null)
    {
        // Restore defaults to BrowserFiles.OutOfTheWay, while Delete defaults to RecycleBin.Send.
        toRecycleBin ??= Browser.BrowserFiles.OutOfTheWay;
        // The path is checked against the pair's folder before anything else is looked at.
        var rel = Inside(p.Id, stored);
        if (rel is null)
            return new(false, "That isn't one of this pair's saved versions.");
        if (!File.Exists(stored))
            return new(false, "That version is no longer there.");
        var root = RestoreRoot(p);
        // The check comes first, and nothing is written before it.
        if (files is not null && OffItsDrive(p, files, machine) is { } moved)
            return new(false, moved + " Nothing was changed.");
        // The drive check only runs when files is given; a missing restore folder is always
        // refused.
        if (!Directory.Exists(root))
            return new(false, $"The folder to restore into ({root}) isn't available right now, so nothing was changed.");
        // rel still carries the version markers; Original strips them to get the live file's path.
        var target = Original(rel).Rel;
        var live = Path.Combine(root, target);
        if (asCopy)
        {
            // Named for when that version was last written; a number follows when that name
            // is taken too.
            var when = File.GetLastWriteTime(stored).ToString("yyyy-MM-dd HH.mm",
                System.Globalization.CultureInfo.InvariantCulture);
            var dir = Path.GetDirectoryName(live)!;
            var name = Path.GetFileName(live);
            // dot > 0 keeps a name that starts with a dot, such as ".profile", whole as the stem.
            // "report.txt" becomes "report (version <time>).txt"; the time is local, from the
            // copy's last write.
            var dot = name.LastIndexOf('.');
            var (stem, ext) = dot > 0 ? (name[..dot], name[dot..]) : (name, "");
            live = Path.Combine(dir, $"{stem} (version {when}){ext}");
            // The numbering starts at 2 and steps past folders as well as files.
            for (var n = 2; File.Exists(live) || Directory.Exists(live); n++)
                live = Path.Combine(dir, $"{stem} (version {when} {n}){ext}");
        }
        // After the copy naming above this can only trigger on an in-place restore.
        if (Directory.Exists(live))
            return new(false, $"A folder has that file's name now ({target}), so nothing was changed.");
        // datedNow: true dates the restored file now rather than with the version's own dates;
        // did carries the reason when Put fails.
        if (!SafetyRestore.Put(stored, live, toRecycleBin, datedNow: true, out var did))
            return new(false, $"Couldn't restore {Path.GetFileName(live)}: {did}");
        Log.Write("filesync",
            $"[{p.DisplayName}] Version History: restored {target}{(asCopy ? " as " + Path.GetFileName(live) : "")}");
        // The outcome carries the path written, so a caller can point at the restored file.
        return new(true, asCopy
            ? $"Restored as {Path.GetFileName(live)}. It syncs on the next run."
            : $"Restored {Path.GetFileName(live)}. It syncs on the next run.", live);
    }

    /// <summary>
    /// Takes a saved version off the history: renames it after the file and when it was last
    /// written, then moves it to the Recycle Bin. When the bin will not take it, the name goes
    /// back.
    /// </summary>
    /// <returns>Why it could not be deleted; null when it has been</returns>
    public string? Delete(string pairId, string stored,
        Func<string, string?>? toRecycleBin = null)
    {
        // toRecycleBin returns null on success and a reason otherwise.
        toRecycleBin ??= path => RecycleBin.Send(path);
        var rel = Inside(pairId, stored);
        if (rel is null)
            return "That isn't one of this pair's saved versions.";
        if (!File.Exists(stored))
            // Already gone counts as deleted only when it really is.
            return FileOps.ReallyGone(stored) ? null : "The saved version isn't available right now.";
        // recycled tracks the path actually sent to the bin; it stays the stored path when the
        // rename fails or the new name is taken. saved holds the creation time so a rename back
        // can restore the age that Expire and Trim go by.
        var recycled = stored;
        var saved = DateTime.MinValue;
        try
        {
            saved = File.GetCreationTimeUtc(stored);
            var when = File.GetLastWriteTime(stored).ToString("yyyy-MM-dd HH.mm",
                System.Globalization.CultureInfo.InvariantCulture);
            // The name appends " (saved version <time>)" after the original file name and its
            // extension, so "report.txt.~3" becomes "report.txt (saved version <time>)".
            var name = Path.GetFileName(Original(rel).Rel) + " (saved version " + when + ")";
            var deleted = Path.Combine(Path.GetDirectoryName(stored)!, name);
            // An existing entry with that name is left untouched, and the copy is binned under its
            // stored name instead.
            if (!File.Exists(deleted) && !Directory.Exists(deleted))
            {
                File.Move(stored, deleted);
                recycled = deleted;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        if (toRecycleBin(recycled) is { } bad)
        {
            // Renaming back keeps the copy listed under its stored path. saved is always read
            // before the move, so the time put back is real.
            if (recycled != stored) Rename(recycled, stored, saved);
            return "Couldn't move it to the Recycle Bin: " + bad;
        }
        RemoveEmptyFolders(KeyFolder(pairId));
        return null;
    }

    private static void Rename(string path, string stored, DateTime saved)
    {
        try
        {
            // Errors are swallowed, so Delete reports the Recycle Bin failure either way.
            PartialFile.Finish(path, stored, false);
            File.SetCreationTimeUtc(stored, saved);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The path of one version of <paramref name="pairId"/>, relative to the pair's
    /// folder, or null when it is not one of that pair's - the check that keeps a restore from
    /// trusting a path that was typed or left behind.</summary>
    private string? Inside(string pairId, string stored)
    {
        try
        {
            // The trailing separator keeps "pair-ab" from matching a path under "pair-abc". Full
            // paths resolve "..", so a path is judged by where it lands. The length check rejects
            // the pair's folder itself.
            var key = Path.GetFullPath(KeyFolder(pairId)).TrimEnd('\\') + "\\";
            var path = Path.GetFullPath(stored);
            return path.StartsWith(key, StringComparison.OrdinalIgnoreCase) && path.Length > key.Length
                ? path[key.Length..] : null;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return null; }
    }

    private IEnumerable<string> Keys()
    {
        // ToList runs inside the try, so enumeration errors give an empty list here and not later
        // in a caller.
        try { return Directory.EnumerateDirectories(Folder).Select(Path.GetFileName).OfType<string>().ToList(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    private static List<FileInfo> FilesIn(string dir)
    {
        // Enumerated eagerly for the same reason; an unreadable folder yields no files.
        try { return new DirectoryInfo(dir).EnumerateFiles("*", Everything).ToList(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return []; }
    }

    private static void Remove(string path)
    {
        try
        {
            // The read-only flag is cleared first, because File.Delete refuses read-only files;
            // any failure leaves the file in place.
            var attr = File.GetAttributes(path);
            if ((attr & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(path, attr & ~FileAttributes.ReadOnly);
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static void RemoveEmptyFolders(string dir)
    {
        List<string> folders;
        // Longest paths first, so children go before their parents and a parent emptied that way
        // is deleted in turn.
        try { folders = Directory.EnumerateDirectories(dir, "*", Everything).OrderByDescending(d => d.Length).ToList(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }
        foreach (var d in folders) TryDeleteFolder(d);
    }

    private static void TryDeleteFolder(string dir)
    {
        try
        {
            // Only empty folders go, so no saved copy is ever deleted with a folder.
            if (!Directory.EnumerateFileSystemEntries(dir).Any())
                Directory.Delete(dir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>A name the engine numbered: the original name, then the version after ".~".</summary>
    [GeneratedRegex(@"^(.+)\.~([0-9]+)$")]
    private static partial Regex Numbered();

    /// <summary>
    /// Which of <paramref name="rels"/> (paths relative to a pair's drive) are gone at
    /// <paramref name="p"/>'s restore point - checked in parallel, under a fixed time budget.
    /// </summary>
    /// <param name="gone">Replaces the check for whether a file is gone.</param>
    /// <param name="limit">How long the whole check may take before what is left is skipped.</param>
    public static HashSet<string> Deleted(Pair p, IEnumerable<string> rels, TimeSpan? limit = null, Func<string, bool>? gone = null)
    {
        var root = RestoreRoot(p);
        // Duplicates are dropped ignoring case, so each path is checked once.
        var queue = new System.Collections.Concurrent.ConcurrentQueue<string>(rels.Distinct(StringComparer.OrdinalIgnoreCase));
        var deleted = new System.Collections.Concurrent.ConcurrentQueue<string>();
        var late = new ManualResetEventSlim();
        void scan()
        {
            // Threads stop taking new paths once late is set; a check already running carries on
            // in the background.
            while (!late.IsSet && queue.TryDequeue(out var rel))
            {
                // A gone override receives the full current path; the default check receives the
                // root and the relative path.
                try { if (gone?.Invoke(CurrentPath(p, rel)) ?? SafetyRestore.IsGone(root, rel)) deleted.Enqueue(rel); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }
            }
        }
        // Up to eight threads, and none at all for an empty list, which then returns an empty set
        // at once.
        var threads = Enumerable.Range(0, Math.Min(8, queue.Count))
            .Select(_ => new Thread(scan){IsBackground=true, Name="NAS Sync version look"})
            .ToList();
        threads.ForEach(t => t.Start());
        // One shared deadline: with the default four seconds, if the first Join waits three, the
        // rest share the last second.
        var until = Environment.TickCount64 + (long)(limit ?? TimeSpan.FromSeconds(4)).TotalMilliseconds;
        threads.ForEach(t => t.Join((int)Math.Max(0, until - Environment.TickCount64)));
        late.Set();
        // A snapshot: paths not checked in time, or found gone after the deadline, are left out
        // and so count as still present.
        return deleted.ToHashSet(StringComparer.OrdinalIgnoreCase);
    }
}
