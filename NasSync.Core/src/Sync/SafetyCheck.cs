/*
 * Guards a two-folder sync pair against mass change by comparing text listings of each side with
 * what was recorded for that side. Each listing line holds Unix seconds, size and a "./" path, and
 * lines are sorted ordinally. Check and CheckPaths walk the folders and diff each one against its
 * saved or carried-forward listing. They look a second time after a wait, and if the reason
 * survives they write a "tripped" pause, the side it was found on and a change list. Allow writes
 * a one-run "allow" note that the next Check spends. Save, SavePaths and a background Watch record
 * what the sync left, using the sync's own record of actions so its own copies and deletes are not
 * counted. All state lives in files named key.what under Folder.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using NasSync.Engine;

namespace NasSync.Core.Sync;

/// <summary>
/// Asks whether a sync about to run would delete a lot at once.
///
/// It keeps a listing of every file at the end of the last run that went
/// through. Before the next one it makes a new listing and sizes them
/// up. A folder that cannot be read is reported instead of being taken
/// as empty. Ignored files are left out of both sides.
/// </summary>
public sealed partial class SafetyCheck
{
    /// <summary>
    /// Enumeration options shared by Walk and StillDenied. Walk recurses through subfolders itself
    /// after each folder's own entries are read.
    /// </summary>
    private static readonly EnumerationOptions OneFolder;
    /// <summary>
    /// Compared case-insensitively with the text after a path's last dot in IsRansomName.
    /// </summary>
    private static readonly string[] RansomExtensions;
    /// <summary>
    /// Matched anywhere in a path by ContainsAny, so a note name inside a longer file name or a
    /// folder name also counts.
    /// </summary>
    private static readonly System.Buffers.SearchValues<string> RansomNotes;
    /// <summary>
    /// Side names used in state file names such as "pc.manifest" and in the About text. SideNumber
    /// maps "pc" to 0 and every other side to 1.
    /// </summary>
    public const string PcSide = "pc";
    public const string NasSide = "nas";
    /// <summary>
    /// Suffixes that LooksGo deletes for both numbered sides, as "1.x" and "2.x".
    /// </summary>
    private static readonly string[] Looks;
    /// <summary>
    /// Suffix of the listing a side had when its change list was written. Unseen later judges only
    /// what that listing did not already show.
    /// </summary>
    private const string Shown = ".shown";
    /// <summary>
    /// The state files PauseGoes deletes to lift a pause.
    /// </summary>
    private static readonly string[] OfPause;
    /// <summary>
    /// Holds the side a pause was found on. PausedSide ignores it when that side is not among the
    /// current sides.
    /// </summary>
    private const string Where = "where";
    /// <summary>
    /// A restore keeps this file open. IsRestoring takes a failed exclusive open as a restore in
    /// progress.
    /// </summary>
    private const string Restores = "restoring";
    /// <summary>
    /// Returned whenever the token is cancelled part-way through a check, so callers never act on
    /// half-read listings.
    /// </summary>
    private static readonly SafetyVerdict Ended;
    /// <summary>
    /// The one pair key for which WhyIn also reports that every note is gone.
    /// </summary>
    private static readonly string NotesKey;
    /// <summary>
    /// Cap on how many changed virtual disk files Without looks into in one judgement.
    /// </summary>
    internal const int MostDisks = 1000;
    /// <summary>
    /// Prefix of a Changes line for a modified file that carries no ransomware flag. Only such
    /// lines count as changed disks in IsChangedDisk and Intact.
    /// </summary>
    private const string ChangedLine = "M\t0\t";
    /// <summary>
    /// Note written by Pass when a run went through. Carry later moves it to Judged together with
    /// the listings it vouches for.
    /// </summary>
    private const string Passed = "passed";
    private const string Judged = "judged";
    private const string Saw = "saw";
    private const string Record = "own";
    private const string RecordThen = "did";
    /// <summary>
    /// Suffix of the listing a side had before a watch first moved its current listing forward.
    /// Carry uses it as that side's pre-run state.
    /// </summary>
    private const string Before = "before";
    private const string LetThrough = "allowed";
    /// <summary>
    /// The How value of a passed note written when a watch paused the run. Only such notes carry
    /// own-record positions, which LetGo.From returns.
    /// </summary>
    private const string EndedByALook = "ended";

    /// <summary>
    /// Defaults: the walk gives up after 5000 denied folders, a watch looks every 15 minutes, and
    /// each look waits 2 seconds first.
    /// </summary>
    public SafetyCheck(string folder)
    {
        Folder = folder;
        DeniedMost = 5000;
        WatchEvery = TimeSpan.FromMinutes(15);
        WatchWait = TimeSpan.FromSeconds(2);
    }

    /// <summary>
    /// Builds a new instance on every call, rooted at the app data folder's Safety subfolder.
    /// </summary>
    public static SafetyCheck Default => new(Path.Combine(AppPaths.DataFolder, "Safety"));

    /// <summary>Where the last-run listings live, one set per pair.</summary>
    public string Folder { get; }

    /// <summary>How long a read can be silent before SafetyCheck gives up.</summary>
    public static TimeSpan ReadStall { get; set; }

    /// <summary>Called with each folder path as the check reads it.</summary>
    public Action<string>? Looking { get; set; }

    /// <summary>
    /// When set, SecondLookWait returns this value as is and skips both the network test and the
    /// registry lookup.
    /// </summary>
    public TimeSpan? SecondLookWaitOverride { get; set; }

    /// <summary>How many folders may be denied before the check stops reading.</summary>
    public int DeniedMost { get; set; }

    /// <summary>
    /// Every state file is "key.what" in Folder. Key "a1" with what "pc.manifest" gives
    /// "a1.pc.manifest", and Forget deletes by the "key.*" pattern.
    /// </summary>
    public string FileFor(string key, string what)
    {
        return Path.Combine(Folder, key + "." + what);
    }

    /// <summary>
    /// One line for each file: the time it was changed in seconds, how big
    /// it is in bytes, and its path, in sorted order.
    /// </summary>
    public static string Listing(string dir, IgnoreSet? ignores)
    {
        // There is no Gaps tracker here, so a denied or failing folder throws instead of being
        // counted. With no token to stop it, the result is taken as non-null.
        return Listed(dir, (items, walk) => Walk(dir, "", ignores, items, walk))!;
    }

    /// <summary>
    /// Any denial recorded during the walk makes gaps.Seen return true, so the listing becomes null
    /// and the caller reads the gaps for the reason. Looking is called once with the root folder.
    /// </summary>
    private string? Listing(string dir, IgnoreSet? ignores, CancellationToken ct, Gaps? gaps = null)
        => Listed(dir, (items, walk) => Walk(dir, "", ignores, items, walk, gaps) && gaps?.Seen() != true,
            ct, Looking);

    /// <summary>
    /// What cannot be looked at here. Null: readable, nothing left out.
    /// </summary>
    public SafetyVerdict? Unread(string dir, IgnoreSet? ignores, CancellationToken ct = default)
    {
        // The listing itself is thrown away; it is made only to fill the gaps. A successful walk,
        // a failure with no denial (a stall or stop) and a cancelled token all give null.
        var gaps = new Gaps(dir, DeniedMost);
        if (Listing(dir, ignores, ct, gaps) != null || gaps.Count <= 0 || ct.IsCancellationRequested)
            return null;
        return gaps.Verdict;
    }

    /// <summary>
    /// Whether reading any of these folders still fails.
    /// </summary>
    public static bool StillDenied(string dir, IReadOnlyList<string> folders, Func<bool>? stop = null)
        => Folders.Watched(w => folders.All(f =>
        {
            // The result is true only when every listed folder still throws
            // UnauthorizedAccessException. The first readable folder ends All with false, and
            // other exceptions propagate.
            w.Step();
            try
            {
                // Any() makes the enumeration actually open the folder, where access is refused.
                // The entry found is discarded.
                _ = new DirectoryInfo(PathX.Join(dir, f)).EnumerateFileSystemInfos("*", OneFolder).Any();
                return false;
            }
            catch (UnauthorizedAccessException) { return true; }
        }), stop, dir, ReadStall) == true;

    /// <summary>
    /// Whether the last listings for key know any of these paths. A listing
    /// that cannot be read counts as knowing them.
    /// </summary>
    public bool Knows(string key, IReadOnlyList<string> folders, IReadOnlyList<string> sides)
    {
        // Listing paths are matched against these keys after their "./" prefix is stripped.
        var keys = PathSync.Keys(folders);
        try
        {
            return sides.Any(side =>
            {
                // A side that no run has recorded counts as knowing every path. The set-aside
                // ".left" lines are searched along with the listing.
                var was = Listed(key, side, sides);
                return was == null
                    || Lines(was).Concat(Lines(ReadList(key, side + ".left") ?? "")).Any(l =>
                    {
                        if (Entry(l) is (var path, _))
                            return PathSync.Under(path[2..], keys);
                        return false;
                    });
            });
        }
        catch (NotReadException) { return true; }
    }

    /// <summary>
    /// A listing of only these paths. Relative paths in a stable order.
    /// </summary>
    public static string ListingUnder(string dir, IReadOnlyList<string> paths, IgnoreSet? ignores)
        => ListingUnder(dir, paths, ignores, CancellationToken.None, null)!;

    /// <summary>
    /// Lists only the named relative paths ('/'-separated): ignored and temp names are skipped,
    /// vanished paths are passed over, folders are walked in full and links are left out. Any
    /// recorded denial fails the whole listing.
    /// </summary>
    private static string? ListingUnder(string dir, IReadOnlyList<string> paths, IgnoreSet? ignores,
        CancellationToken ct, Action<string>? looking, Gaps? gaps = null)
        => Listed(dir, (items, walk) =>
        {
            foreach (var p in paths)
            {
                walk.Step();
                // LastIndexOf gives -1 for a top-level name, so the slice starts at 0 and takes
                // the whole path.
                if (PathSync.Ignored(p, ignores) || FileOps.IsTempName(p[(p.LastIndexOf('/') + 1)..]))
                    continue;
                var at = PathX.Join(dir, p);
                FileAttributes attrs;
                // A denied path inside a folder records its parent as denied and moves on. A
                // denied top-level path has no parent to record, so it falls to the last catch, is
                // noted as where the walk ended, and is rethrown.
                try { attrs = File.GetAttributes(at); }
                catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { continue; }
                catch (UnauthorizedAccessException) when (gaps != null && p.Contains('/'))
                {
                    // The parent stands in for what could not be named.
                    if (!gaps.Deny(p[..p.LastIndexOf('/')])) return false;
                    continue;
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { gaps?.Ended(p); throw; }
                // A reparse point that FileOps.IsLinkAt confirms is skipped, whether it is a
                // folder or a file.
                if ((attrs & FileAttributes.ReparsePoint) != 0 && FileOps.IsLinkAt(at)) continue;
                if ((attrs & FileAttributes.Directory) != 0)
                {
                    if (!Walk(at, p, ignores, items, walk, gaps)) return false;
                    continue;
                }
                try
                {
                    var file = new FileInfo(at);
                    // Times are whole Unix seconds, so two writes within the same second look the
                    // same.
                    items.Add((p, new DateTimeOffset(file.LastWriteTimeUtc).ToUnixTimeSeconds(), file.Length));
                }
                catch (FileNotFoundException) { }
            }
            // gaps.Seen marks the walk as finished. It returns true when anything was denied,
            // which makes the listing fail.
            return gaps?.Seen() != true;
        }, ct, looking);

    /// <summary>
    /// Runs the walk under Folders.Watched and returns null unless that reports true, which covers
    /// a stop or a stall. Otherwise it renders the items; seconds 1000, size 12 and path "a/b.txt"
    /// become "1000 12 ./a/b.txt".
    /// </summary>
    private static string? Listed(string dir, Func<List<(string, long, long)>, Folders.Walk, bool> walk,
        CancellationToken ct = default, Action<string>? looking = null)
    {
        var items = new List<(string Path, long Time, long Size)>();
        if (Folders.Watched(w =>
            {
                looking?.Invoke(dir);
                return walk(items, w);
            }, () => ct.IsCancellationRequested, dir, ReadStall) != true)
            return null;
        // The ordinal sort lets Compare, CarriedOut, New and With step through two listings in
        // lockstep using SequenceCompareTo, which is ordinal too.
        items.Sort((a, b) => string.CompareOrdinal(a.Path, b.Path));
        var text = new StringBuilder();
        foreach (var (path, time, size) in items)
            text.Append(time.ToString(CultureInfo.InvariantCulture)).Append(' ')
                .Append(size.ToString(CultureInfo.InvariantCulture)).Append(" ./").Append(path).Append('\n');
        return text.ToString();
    }

    /// <summary>
    /// Adds one folder's files to the listing, then its subfolders.
    /// </summary>
    private static bool Walk(string dir, string rel, IgnoreSet? ignores, List<(string, long, long)> items,
        Folders.Walk walk, Gaps? gaps = null)
    {
        walk.Step();
        // Subfolders are held back until this folder's enumeration succeeds, so a retry can throw
        // away a half-read attempt without having walked into them.
        var declined = new List<(string, string)>();
        // Marks where this folder's items begin, so a failed or vanished folder can take back
        // exactly the entries it added.
        var recorded = items.Count;
        for (var tries = 1; ; tries++)
        {
            try
            {
                // Link names are read at most once per folder attempt, and only when a reparse
                // point is met.
                IReadOnlySet<string>? links = null; // On the first reparse point in this folder only.
                foreach (var info in new DirectoryInfo(dir).EnumerateFileSystemInfos("*", OneFolder))
                {
                    walk.Entry();
                    var name = info.Name;
                    if (FileOps.IsTempName(name)) continue;
                    // Not NTFS junctions or symlinks: these lead somewhere else.
                    if ((info.Attributes & FileAttributes.ReparsePoint) != 0
                        && (links ??= Folders.LinksIn(dir)).Contains(name)) continue;
                    // Ignore rules are matched on the folded name and on the folded relative path.
                    // An ignored folder is neither listed nor walked into.
                    var folded = Names.Fold(name);
                    var child = rel.Length == 0 ? name : rel + "/" + name;
                    if (ignores != null && ignores.Matches(folded, Names.Fold(child))) continue;
                    if ((info.Attributes & FileAttributes.Directory) != 0)
                        declined.Add((info.FullName, child));
                    else
                        items.Add((child, new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeSeconds(),
                            ((FileInfo)info).Length));
                }
            }
            catch (DirectoryNotFoundException) when (rel.Length > 0 && Folders.Gone(dir))
            {
                // The folder went mid-way: its files don't exist any more either.
                items.RemoveRange(recorded, items.Count - recorded);
                // The walk reaches here only for a subfolder that Folders.Gone confirms is gone. A
                // missing root is rethrown instead, so it never reads as empty.
                return true;
            }
            catch (UnauthorizedAccessException) when (gaps != null && rel.Length > 0)
            {
                // Tried again a few times with a pause, and only then treated as denied.
                items.RemoveRange(recorded, items.Count - recorded);
                // The subfolders collected before the denial are dropped, so a retry starts the
                // folder afresh.
                declined.Clear();
                // The first denial of a listing gets 5 tries, with sleeps of 300, 600, 900 and
                // 1200 ms. With 1 to 19 earlier denials there are 2 tries, and from 20 on there is
                // one. The root folder is not retried; it is rethrown below.
                if (tries < (gaps.Count == 0 ? 5 : gaps.Count < 20 ? 2 : 1))
                {
                    Thread.Sleep(300 * tries);
                    walk.Step();
                    continue;
                }
                // Deny returns false once the cap is reached, which ends the whole walk with
                // failure.
                return gaps.Deny(rel);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException) { gaps?.Ended(rel); throw; }
            // Reached after a complete enumeration, which leaves the retry loop.
            break;
        }
        // Subfolders are walked depth-first after the folder's own files. Any false result from
        // below ends the walk at once.
        foreach (var (sub, child) in declined)
            if (!Walk(sub, child, ignores, items, walk, gaps)) return false;
        return true;
    }

    /// <summary>
    /// Splits at the second space, so a path may contain spaces: "1000 12 ./a b.txt" gives value
    /// "1000 12" and path "./a b.txt". A size-only "- 12 ./x" gives value "- 12". A line with fewer
    /// than two spaces gives null and is skipped by every caller.
    /// </summary>
    private static (string Path, string Value)? Entry(string line)
    {
        var sep = line.IndexOf(' ');
        var value = sep < 0 ? -1 : line.IndexOf(' ', sep + 1);
        return value >= 0 ? (line[(value + 1)..], line[..value]) : null;
    }

    private static IEnumerable<string> Lines(string text)
        => text.Split('\n', StringSplitOptions.RemoveEmptyEntries);

    // The same file: the same line, or a size-only line whose size matches.
    private static bool SameFile(ReadOnlySpan<char> saved, ReadOnlySpan<char> now)
        => saved.SequenceEqual(now)
           || saved.StartsWith("- ".AsSpan()) && saved[2..].SequenceEqual(SizeOf(now));

    /// <summary>
    /// Whether a path ends in a known ransomware extension or holds a
    /// known ransom note name.
    /// </summary>
    public static bool IsRansomName(ReadOnlySpan<char> path)
    {
        // The extension is whatever follows the last dot in the whole path. A path with no dot is
        // checked only for note names.
        var dot = path.LastIndexOf('.');
        if (dot >= 0)
        {
            var extension = path[(dot + 1)..];
            foreach (var e in RansomExtensions)
                if (extension.Equals(e.AsSpan(), StringComparison.OrdinalIgnoreCase))
                    return true;
        }
        return path.ContainsAny(RansomNotes);
    }

    /// <summary>Each path in a listing with its time and size.</summary>
    private static Dictionary<string, string> FilesIn(string listing)
    {
        // When a path appears twice, its later line wins.
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in Lines(listing))
            if (Entry(line) is (var path, var value))
                files[path] = value;
        return files;
    }

    /// <summary>A new name for a file that left its old one: the same path apart from case and spelling.</summary>
    private static Dictionary<string, (string Path, string Value)> Respelled(IReadOnlyCollection<string> gone,
        IReadOnlyCollection<(string Path, string Value)> fresh)
    {
        // Pairs each vanished path with a new path that has the same folded key. Gone and new
        // paths that only differ in how they are written then count as a rename, not a delete plus
        // an add.
        var moved = new Dictionary<string, (string, string)>(StringComparer.Ordinal);
        if (gone.Count == 0 || fresh.Count == 0)
            return moved;
        var shaped = new Dictionary<string, (string, string)>(StringComparer.Ordinal);
        // TryAdd keeps the first new path for each key. Remove then hands each one to at most one
        // gone path.
        foreach (var f in fresh)
            shaped.TryAdd(KeyOf(f.Path), f);
        foreach (var g in gone)
            if (shaped.Remove(KeyOf(g), out var f))
                moved[g] = f;
        return moved;
    }

    /// <summary>
    /// How many files went, how many changed, how many there were, and how
    /// many new or changed ones carry ransomware names. Ignored paths are
    /// skipped on either side.
    /// </summary>
    public static (int Gone, int Changed, int Lines, int Odd) Diff(string old, string cur, IgnoreSet? ignores = null)
    {
        // Paths are compared by exact ordinal text first. Only the leftovers are offered to
        // Respelled.
        var was = FilesIn(old);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var fresh = new List<(string Path, string Value)>();
        var changed = 0;
        var odd = 0;
        foreach (var line in Lines(cur))
            if (Entry(line) is (var path, var value))
                if (was.TryGetValue(path, out var before))
                {
                    seen.Add(path);
                    // A file present on both sides counts as changed when SameFile says it
                    // differs. A changed file with a ransomware name also counts as odd.
                    Count(before, path, value);
                }
                else fresh.Add((path, value));

        var gonePaths = was.Keys.Where(k => !seen.Contains(k)).ToList();
        var moved = Respelled(gonePaths, fresh);
        var spelled = moved.Values.Select(v => v.Path).ToHashSet(StringComparer.Ordinal);
        // New ransomware-named paths count as odd unless they are the new spelling of a vanished
        // file.
        odd += fresh.Count(e => IsRansomName(e.Path) && !spelled.Contains(e.Path));

        // A respelled file counts as changed only if its content line differs too. A rename with
        // the same time and size counts as nothing.
        var gone = 0; // Deleted and no new name for them.
        var all = was.Count;
        var left = new LeftAlone(ignores);
        foreach (var path in gonePaths)
            if (moved.TryGetValue(path, out var move)) Count(was[path], move.Path, move.Value);
            else if (left.Is(path)) all--; // Not ours to sync, either way.
            else gone++;
        return (gone, changed, all, odd);

        void Count(string before, string path, string value)
        {
            if (!SameFile(before, value))
            {
                changed++;
                if (IsRansomName(path)) odd++;
            }
        }
    }

    /// <summary>
    /// The changes as lines of kind, ransomware flag and path, with
    /// ransomware names first.
    /// </summary>
    public static List<string> Changes(string old, string cur, IgnoreSet? ignores = null)
    {
        // Builds the same comparison as Diff, but as text lines such as "M\t0\t./a.txt" instead of
        // counts.
        var was = FilesIn(old);
        var output = new List<(int Hit, string Path, string Value)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var fresh = new List<(string Path, string Value)>();
        foreach (var line in Lines(cur))
            if (Entry(line) is (var path, var value))
                if (was.TryGetValue(path, out var before))
                {
                    seen.Add(path);
                    Write(before, path, value);
                }
                else fresh.Add((path, value));

        var gonePaths = was.Keys.Where(k => !seen.Contains(k)).ToList();
        var moved = Respelled(gonePaths, fresh);
        var spelled = moved.Values.Select(v => v.Path).ToHashSet(StringComparer.Ordinal);
        foreach (var (path, value) in fresh.Where(e => !spelled.Contains(e.Path)))
        {
            var hit = IsRansomName(path);
            // Sort weights: 0 for any ransomware hit, 1 for deletes, 2 for modifies and 3 for
            // adds. Flagged lines therefore head the list whatever their kind.
            output.Add((hit ? 0 : 3, path, $"A\t{(hit ? 1 : 0)}\t{path}"));
        }

        var left = new LeftAlone(ignores);
        foreach (var path in gonePaths)
            if (moved.TryGetValue(path, out var move)) Write(was[path], move.Path, move.Value);
            else if (!left.Is(path)) output.Add((1, path, "D\t0\t" + path));
        // Ties within a weight are ordered by ordinal path, so the same pair of listings always
        // gives the same text, and ListId a stable hash.
        return output.OrderBy(x => x.Hit).ThenBy(x => x.Path, StringComparer.Ordinal).Select(x => x.Value).ToList();

        void Write(string before, string path, string value)
        {
            if (!SameFile(before, value))
            {
                var hit = IsRansomName(path);
                output.Add((hit ? 0 : 2, path, $"M\t{(hit ? 1 : 0)}\t{path}"));
            }
        }
    }

    /// <summary>
    /// Missing files and read failures both give null, unlike ReadNote, which throws
    /// NotReadException.
    /// </summary>
    private string? ReadFile(string key, string what)
    {
        try
        {
            var path = FileFor(key, what);
            return File.Exists(path) ? SharedFile.ReadAllText(path) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private void WriteFile(string key, string what, string text)
    {
        // The folder is created before every write, so a first write for a pair needs no other
        // setup.
        Directory.CreateDirectory(Folder);
        SharedFile.Write(FileFor(key, what), text);
    }

    private void RemoveFile(string key, string what) => RemoveFile(FileFor(key, what));

    /// <summary>
    /// Failures are swallowed. Deletes whose failure must reach the caller use SharedFile.Delete
    /// directly instead.
    /// </summary>
    private static void RemoveFile(string file)
    {
        try
        {
            SharedFile.Delete(file);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    public bool Has(string key, string what) => File.Exists(FileFor(key, what));

    /// <summary>
    /// The sides that are kept in this mode.
    /// </summary>
    public static IReadOnlyList<string> SidesOf(string mode)
        => PairModes.ToNasSide(mode) ? [PcSide] : PairModes.ToPcSide(mode) ? [NasSide] : [PcSide, NasSide];

    /// <summary>
    /// One folder defaults to the pc side only, two to pc then nas. dirs[i], sides[i] and the
    /// numbered file "i+1.current" always refer to the same side.
    /// </summary>
    private static IReadOnlyList<string> Sides(IReadOnlyList<string>? sides, int count)
        => sides ?? (count == 1 ? [PcSide] : [PcSide, NasSide]);

    /// <summary>
    /// Any side other than "pc" maps to "pc", so an unknown name pairs with the pc side.
    /// </summary>
    private static string Other(string side) => side == PcSide ? NasSide : PcSide;

    /// <summary>
    /// Renames numbered listings to the side that made them, unless a
    /// named listing is already there.
    /// </summary>
    public void NameListings(string key, IReadOnlyList<string> sides)
    {
        // Numbered listings are renamed only while no side has a named one. Once any named listing
        // exists, the numbered files are stale, and Listed ignores them.
        if (Has(key, "pc.manifest") || Has(key, "nas.manifest")) return;
        for (var i = sides.Count; i >= 1; i--)
        {
            try
            {
                // Replace overwrites any target. A numbered file with no matching side position is
                // left where it is.
                if (Has(key, $"{i}.manifest"))
                    SharedFile.Replace(FileFor(key, $"{i}.manifest"), FileFor(key, sides[i - 1] + ".manifest"));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// True when a run has recorded a non-empty listing for either side before.
    /// </summary>
    public bool HasListing(string key)
        => new[] { PcSide, NasSide, "1", "2" }
            .Any(side => new FileInfo(FileFor(key, side + ".manifest")) is { Exists: true, Length: > 0 });

    /// <summary>
    /// What a pair recorded for a side, or null for a side no run has recorded.
    /// </summary>
    private string? Listed(string key, string side, IReadOnlyList<string> sides)
    {
        // A named listing always wins. Without any named listing, the numbered file at this side's
        // position stands in. A damaged file throws DamagedException from ReadList.
        if (ReadList(key, side + ".manifest") is { } named) return named;
        if (Has(key, PcSide + ".manifest") || Has(key, NasSide + ".manifest")) return null;
        for (var i = 0; i < sides.Count; i++) if (sides[i] == side) return ReadList(key, $"{i + 1}.manifest");
        return null;
    }

    /// <summary>
    /// What one side had going into this run: its last listing plus what was set aside for it.
    /// </summary>
    private string? Own(string key, string side, IReadOnlyList<string> sides, IgnoreSet? ignores)
    {
        // Set-aside lines that are no longer ignored come back into the listing, so files the old
        // rules hid are counted as having existed. Listing lines win over set-aside ones for the
        // same path.
        var was = Listed(key, side, sides);
        if (was is null || ReadList(key, side + ".left") is not { Length: > 0 } left) return was;
        var lines = new Dictionary<string, string>(StringComparer.Ordinal);
        var skipped = new LeftAlone(ignores);
        foreach (var l in Lines(left))
            if (Entry(l) is (var path, _) && !skipped.Is(path)) lines[path] = l;
        if (lines.Count == 0) return was;
        foreach (var l in Lines(was))
            if (Entry(l) is (var path, _)) lines[path] = l;
        return Text(lines);
    }

    private static string Text(Dictionary<string, string> lines)
    {
        var text = new StringBuilder();
        foreach (var (_, line) in lines.OrderBy(k => k.Key, StringComparer.Ordinal))
            text.Append(line).Append('\n');
        return text.ToString();
    }

    /// <summary>
    /// The same list with the sizes kept and the dates given up.
    /// </summary>
    private static string? Borrowed(string? listing)
    {
        // "1000 12 ./a" becomes "- 12 ./a". Both null and an empty listing give null, so an empty
        // listing is never borrowed.
        if (string.IsNullOrEmpty(listing)) return null;
        var text = new StringBuilder();
        foreach (var line in Lines(listing))
            if (Entry(line) is (var path, var value))
                text.Append("- ").Append(value.AsSpan(value.IndexOf(' ') + 1)).Append(' ').Append(path).Append('\n');
        return text.ToString();
    }

    /// <summary>
    /// What each side had going into this run, or the other side's listing
    /// as sizes only if its own hasn't been written yet.
    /// </summary>
    private string?[] Saved(string key, IReadOnlyList<string> sides, IgnoreSet? ignores)
    {
        var saved = new string?[sides.Count];
        for (var i = 0; i < saved.Length; i++)
            saved[i] = Own(key, sides[i], sides, ignores) ?? Borrowed(Own(key, Other(sides[i]), sides, ignores));
        return saved;
    }

    /// <summary>What one side had going into this run.</summary>
    public string? SavedOf(string key, string side, IReadOnlyList<string> sides, IgnoreSet? ignores)
        => Own(key, side, sides, ignores) ?? Borrowed(Own(key, Other(side), sides, ignores));

    /// <summary>A run recorded a listing for this side.</summary>
    public bool HasListing(string key, string side) => Has(key, side + ".manifest");

    /// <summary>
    /// Keeps the ignored lines of the last listing that the new one lacks,
    /// for the next run to start from.
    /// </summary>
    private void SetAside(string key, string side, IReadOnlyList<string> sides, IgnoreSet? ignores, string listing)
    {
        // Reads the previous listing before the caller overwrites it. When this side has no named
        // listing yet, the other side's listing is borrowed as sizes only.
        var from = Has(key, side + ".manifest") ? side : Other(side);
        var was = UnlessDamaged(() => Listed(key, from, sides));
        var then = UnlessDamaged(() => ReadList(key, from + ".left"));
        if (from != side) { was = Borrowed(was); then = Borrowed(then); }
        // Nothing new to set aside, but an older ".left" may still hold lines that have to be
        // carried over, so only then is the work skipped.
        if (string.IsNullOrEmpty(was) || was == listing)
        {
            if (string.IsNullOrEmpty(then)) return;
        }
        var ours = new HashSet<string>(StringComparer.Ordinal);
        foreach (var line in Lines(listing))
            if (Entry(line) is (var path, _)) ours.Add(path);
        var skipped = new LeftAlone(ignores);
        var lines = new Dictionary<string, string>(StringComparer.Ordinal);
        // Keeps lines that are ignored now and are absent from the new listing. The old listing is
        // applied after the old ".left", so its lines win.
        foreach (var text in new[] { then, was })
            foreach (var line in Lines(text ?? ""))
                if (Entry(line) is (var path, _) && !ours.Contains(path) && skipped.Is(path))
                    lines[path] = line;
        WriteAside(key, side, lines);
    }

    private void WriteAside(string key, string side, Dictionary<string, string> aside)
    {
        if (aside.Count > 0)
            WriteFile(key, side + ".left", Text(aside));
        else
            RemoveFile(key, side + ".left");
    }

    /// <summary>
    /// Drops everything judged or looked at. During a pause it also blanks "about", so the next
    /// WriteChanges with ifOther finds a different About and rewrites the list.
    /// </summary>
    private void ListAnew(string key)
    {
        JudgedGo(key);
        LooksGo(key);
        if (Has(key, "tripped")) WriteFile(key, "about", "");
    }

    private void LooksGo(string key)
    {
        for (var side = 1; side <= 2; side++)
            foreach (var what in Looks)
                RemoveFile(key, $"{side}.{what}");
    }

    /// <summary>
    /// The pair's folder on this side is a different folder now, so its
    /// recorded listing is emptied and what was judged on it goes.
    /// </summary>
    public void FolderChanged(string key, string side)
    {
        // The emptied listing is not borrowed from the other side, so the first run on the new
        // folder is not judged; it just records the folder.
        NameListings(key, [PcSide, NasSide]);
        Directory.CreateDirectory(Folder);
        WriteFile(key, side + ".manifest", "");
        RemoveFile(key, side + ".left");
        RemoveFile(key, side + Shown);
        RemoveFile(key, Where);
        ListAnew(key);
    }

    /// <summary>
    /// Keeps only the sizes of this side's listings, dropping their dates.
    /// </summary>
    public void DatesGo(string key, string side, IReadOnlyList<string> sides)
    {
        Directory.CreateDirectory(Folder);
        NameListings(key, sides);
        // Carry runs first, so a passed note becomes judged state before the dates are stripped
        // from it. Damaged state is skipped here and below instead of stopping the call.
        try { Carry(key); }
        catch (DamagedException)
        {
        }
        foreach (var what in new[] { side + ".manifest", side + ".left", side + ".judged", side + ".saw" })
            if (Borrowed(UnlessDamaged(() => ReadList(key, what))) is { } from)
                WriteFile(key, what, from);
    }

    /// <summary>
    /// The sides watched and a hash of the ignore rules, so a change of
    /// either answers the verdict again.
    /// </summary>
    internal static string About(IReadOnlyList<string> sides, IgnoreSet? ignores)
        => string.Join(' ', sides) + "|" + Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(ignores?.Words ?? "")))[..16];

    /// <summary>The reason a kept pause holds, or null when there is none.</summary>
    public string? PauseReason(string key)
    {
        // The "tripped" file holds "seconds|reason".
        var tripped = ReadFile(key, "tripped")?.Trim();
        if (tripped is null) return null;
        var reason = tripped.IndexOf('|');
        return reason >= 0 ? tripped[(reason + 1)..] : tripped; // Old form: just the reason.
    }

    /// <summary>Why a run stopped on a kept pause, or null when it was allowed.</summary>
    public string? Waits(string key) => Has(key, "allow") ? null : PauseReason(key);

    /// <summary>
    /// Permits one run of the pair after checking that the current pause
    /// still matches the list the user looked at.
    /// </summary>
    public bool Allow(string key, string? list = null)
    {
        // Refused when there is no pause, when the list the user saw hashes differently from the
        // current one, or while a restore is running.
        if (!Has(key, "tripped") || (list is not null && list != ListId(key)) || IsRestoring(key)) return false;
        WriteFile(key, "allow",
            DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture) + "\n");
        // The restore check runs again after writing, which catches a restore that began in
        // between, and that allowance is withdrawn.
        if (!IsRestoring(key)) return true;

        RemoveFile(key, "allow");
        return false;
    }

    /// <summary>
    /// A short hash of the change list shown for the pair.
    /// </summary>
    public string ListId(string key)
    {
        var list = ReadFile(key, "changes");
        // 16 hex digits of the SHA-256 of the change list, or "" when there is none. Allow
        // compares it with what the user was shown.
        return list is null ? "" : Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(list)))[..16];
    }

    private void PauseGoes(string key)
    {
        foreach (var what in OfPause)
            RemoveFile(key, what);
    }

    public Action<string>? Restoring { get; set; }

    /// <summary>
    /// When the pause was made, or null if there isn't one.
    /// </summary>
    public DateTime? PausedSince(string key)
    {
        var tripped = ReadFile(key, "tripped")?.Trim();
        if (tripped is null) return null;
        var stop = tripped.IndexOf('|');
        // Reads the seconds before '|'. An old-form file holds only a reason, which does not
        // parse, so the result is null.
        return long.TryParse(stop < 0 ? tripped : tripped[..stop], CultureInfo.InvariantCulture, out var seconds)
            ? DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime : null;
    }

    /// <summary>
    /// The side the pause was found on, or null when none is recorded.
    /// </summary>
    public string? PausedSide(string key, IReadOnlyList<string> sides)
    {
        var side = ReadFile(key, Where)?.Trim();
        return side is not null && IndexOf(sides, side) >= 0 ? side : null;
    }

    private void IsAbout(string key, string? side)
    {
        // A held pause keeps the side it already recorded.
        if (side != null && !Has(key, "held")) WriteFile(key, Where, side + "\n");
    }

    /// <summary>
    /// Clears the pause files, then carries any passed note into judged state and drops the looks,
    /// so the next run judges from there.
    /// </summary>
    public void Lift(string key)
    {
        PauseGoes(key);
        LooksEnd(key);
    }

    /// <summary>
    /// Whether a restore holds its file open right now.
    /// </summary>
    private bool IsRestoring(string key)
    {
        try
        {
            // A file that opens exclusively means no restore holds it. A missing file means no
            // restore. Any other IO or access failure is taken as a restore holding it.
            using var _ = new FileStream(FileFor(key, Restores), FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { return false; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return true; }
    }

    /// <summary>
    /// Marks the pair's pause as held and withdraws any allowance.
    /// </summary>
    public void Holds(string key)
    {
        WriteFile(key, "held",
            DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture) + "\n");
        // SharedFile.Delete lets a failure propagate, so a hold never leaves an allowance behind
        // unnoticed.
        SharedFile.Delete(FileFor(key, "allow")); // An answer to an earlier pause doesn't follow it.
    }

    private void LooksEnd(string key)
    {
        try
        {
            // An unreadable record or note drops the passed note, so a later Carry finds nothing
            // stale to carry forward.
            Carry(key);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            RemoveFile(key, Passed);
        }
        LooksGo(key); // The next run looks again.
    }

    public void Hold(string key, string reason, IReadOnlyList<string> dirs, IgnoreSet? ignores, IReadOnlyList<string>? sides = null, string? about = null)
    {
        // Steps run in order: record the side, rewrite the pause keeping its start time, mark it
        // held, end the looks, then write the change list.
        if (about != null) WriteFile(key, Where, about + "\n");
        WritePause(key, reason, PausedSince(key));
        Holds(key);
        LooksEnd(key);
        try
        {
            // The list comes from each side's current listing file or, when there is none, from a
            // fresh walk of the folder.
            WriteChanges(key, dirs, ignores, Sides(sides, dirs.Count), default);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The pause is the point: the change list can be written next time.
        }
    }

    private (string Reason, SafetyVerdict? Stop, string? About) Evaluate(string key, IReadOnlyList<string> dirs,
        IReadOnlyList<string> sides, SafetySettings s, IgnoreSet? ignores, CancellationToken ct,
        bool paused = false, bool nothingDeleted = false, bool firstDenied = false, bool judges = true)
    {
        // Takes one fresh listing per folder and writes it to "i+1.current". It returns a stop
        // verdict for a folder that cannot be read, or the joined reasons and the first side they
        // were found on. With judges false it only refreshes the listings.
        var saved = Saved(key, sides, ignores);
        var why = "";
        string? about = null;
        for (var i = 0; i < dirs.Count; i++)
        {
            var dir = dirs[i];
            var was = saved[i];
            var gaps = new Gaps(dir, DeniedMost);
            var listing = Listing(dir, ignores, ct, gaps);
            if (listing == null || ct.IsCancellationRequested)
            {
                // A side with nothing recorded yet is passed over, unless firstDenied asks for the denial.
                if (string.IsNullOrEmpty(was) && !WasSeen(key, sides[i], sides, ignores) && !ct.IsCancellationRequested)
                {
                    if (firstDenied && gaps.Count > 0)
                        return ("", gaps.Verdict with { New = true }, null);
                    RemoveFile(key, $"{i + 1}.current");
                    continue;
                }
                return ("", gaps.Verdict, null);
            }
            WriteFile(key, $"{i + 1}.current", listing);
            if (!judges) continue;
            // One folder's finding is enough, so once one is reported the other is not judged.
            if (why.Length > 0 && !paused) continue;
            // The carried-forward judged listing is preferred to the saved one. An empty baseline
            // means nothing to compare against, and the side passes.
            var then = Since(key, sides, ignores, i, listing) ?? was;
            if (then == null || then.Length == 0) continue;
            var asked = WhyIn(key, dir, then, listing, ignores, s, ct, paused, nothingDeleted);
            if (asked.Length > 0)
            {
                about ??= sides[i]; // The first side a change was found on.
                why = why.Length > 0 ? why + "; " + asked : asked;
            }
        }
        return (why, null, about);
    }

    /// <summary>
    /// One side's answer, and for the notes pair whether all its notes are gone.
    /// </summary>
    private string WhyIn(string key, string dir, string was, string now, IgnoreSet? ignores, SafetySettings s,
        CancellationToken ct, bool paused, bool nothingDeleted)
    {
        var reason = Why(dir, was, now, ignores, s, ct, paused: paused, nothingDeleted: nothingDeleted);
        // Only the notes pair gets this check, and only when nothing else tripped and deletes are
        // counted. Losing every note trips it even below the percentage.
        if (reason.Length == 0 && !nothingDeleted && key == NotesKey
            && NotesGone(was, now, ignores) is var notes and > 0)
            return $"all the files in {Pair.FolderName(dir)} are gone ({notes})";
        return reason;
    }

    /// <summary>
    /// How many notes the earlier listing had, when none of them is left
    /// now; otherwise 0.
    /// </summary>
    internal static int NotesGone(string was, string now, IgnoreSet? ignores = null)
    {
        // A path with a ".obsidian" or ".trash" segment in its folded key is not a note. Ignored
        // paths are not counted either.
        bool IsNote(string path) => !KeyOf(path).Split('/').Any(part => part is ".obsidian" or ".trash");
        var left = new LeftAlone(ignores);
        var notes = new HashSet<string>(StringComparer.Ordinal);
        foreach (var line in Lines(was))
            if (Entry(line) is (var path, _) && IsNote(path) && !left.Is(path))
                notes.Add(KeyOf(path));
        // Returns the note count only when none of the notes' keys is left. With 40 notes before
        // and one of them still present, the result is 0.
        return notes.Count > 0 && Lines(now).All(l => Entry(l) is not (var path, _) || !notes.Contains(KeyOf(path)))
            ? notes.Count : 0;
    }

    /// <summary>
    /// Judges again what a shown change list left out, side by side, and
    /// returns the first reason found with its side.
    /// </summary>
    private (string Reason, string? Side) Unseen(string key, IReadOnlyList<string> dirs, IReadOnlyList<string> sides, SafetySettings s,
        IgnoreSet? ignores, bool nothingDeleted, CancellationToken ct)
    {
        // Works only after a change list was shown, meaning some side has a Shown listing. Without
        // one there is nothing the user has not already seen.
        if (!sides.Any(x => Has(key, x + Shown))) return ("", null);
        var saved = Saved(key, sides, ignores);
        for (var i = 0; i < dirs.Count; i++)
        {
            if (ReadList(key, $"{i + 1}.current") is not { Length: > 0 } now) continue;
            if ((Since(key, sides, ignores, i, now) ?? saved[i]) is not { Length: > 0 } was) continue;
            var files = FilesIn(was);
            // Changes the user already saw are taken out of both listings, so only what happened
            // since the list was shown is judged.
            var (wasOnce, nowOnce) = ReadList(key, sides[i] + Shown) is { } shown ? NotListed(files, shown, now) : (was, now);
            // The paused flag is set when the full baseline meets MinimumFiles. The smaller
            // remainder then cannot slip under the minimum-file rule.
            var asked = WhyIn(key, dirs[i], wasOnce, nowOnce, ignores, s, ct, files.Count >= s.MinimumFiles, nothingDeleted);
            if (asked is { Length: > 0 }) return (asked, sides[i]);
        }
        return ("", null);
    }

    /// <summary>
    /// The shown listing's lines that are unchanged since then, and the
    /// current listing without the paths that changed.
    /// </summary>
    private static (string Been, string Now) NotListed(Dictionary<string, string> was, string shown, string now)
    {
        // Paths whose shown line differed from the baseline were part of what the user saw.
        var seenChanged = new HashSet<string>(StringComparer.Ordinal);
        var been = new StringBuilder();
        foreach (var line in Lines(shown))
            if (Entry(line) is (var path, var value))
            {
                // A shown line kept as "been" matched the baseline at the time the list was shown.
                if (was.TryGetValue(path, out var off) && SameFile(off, value))
                    been.Append(line + '\n');
                else seenChanged.Add(path);
            }
        // When every shown line matched, the current listing is used as it is.
        if (seenChanged.Count == 0) return (been.ToString(), now);
        var nowLeft = new StringBuilder();
        foreach (var line in Lines(now))
            if (Entry(line) is (var path, _) && !seenChanged.Contains(path))
                nowLeft.Append(line + '\n');
        return (been.ToString(), nowLeft.ToString());
    }

    /// <summary>Whether a change between two listings would pause the pair.</summary>
    internal bool IsMuch(string dir, string was, string now, SafetySettings s, IgnoreSet? ignores)
        => Why(dir, was, now, ignores, s, CancellationToken.None, paused: true) is { Length: > 0 };

    /// <summary>
    /// The paths both sides have changed that hold the same content, and
    /// how many conflicts that leaves. Null when a file could not be compared.
    /// </summary>
    internal static (HashSet<string> Same, int Asked)? InBoth(string dir, IEnumerable<string> changes,
        string now, string other, IEnumerable<string> theirs, string there)
    {
        // Paths the other side added or modified. Its deletes are not conflicts.
        var changed = theirs.Select(ChangeParts).Where(c => c.Kind != "D")
            .Select(c => KeyOf(c.Path)).ToHashSet(StringComparer.Ordinal);
        // Conflicts are this side's deletes and modifies on paths the other side also changed.
        // This side's adds are not counted.
        var conflicts = changes.Select(ChangeParts).Where(c => c.Kind != "A" && changed.Contains(KeyOf(c.Path)))
            .Select(c => c.Path).ToList();
        var keys = conflicts.Select(p => KeyOf(p)).ToHashSet(StringComparer.Ordinal);
        var here = Find(keys.Contains, now);
        var onOther = Find(keys.Contains, there);
        var same = new HashSet<string>(StringComparer.Ordinal);
        foreach (var conflict in conflicts)
        {
            // A conflict missing from either listing stays counted as a conflict.
            if (!here.TryGetValue(KeyOf(conflict), out var onThis)
                || !onOther.TryGetValue(KeyOf(conflict), out var onThat)) continue;
            var alike = SameVersion(onThis.Value, FileAt(dir, onThis.Path), onThat.Value, FileAt(other, onThat.Path));
            // A single file that cannot be compared makes the whole answer null, so the caller
            // never trusts a partial count.
            if (alike is null) return null;
            if (alike == true) same.Add(conflict);
        }
        return (same, conflicts.Count - same.Count);
    }

    /// <summary>
    /// The changed files whose content the other folder already has. Null
    /// when a file could not be compared.
    /// </summary>
    internal static HashSet<string>? SameThere(string dir, IEnumerable<string> changes, string was, string now, string other)
    {
        // Only modified files are checked. The path is the third tab field of the change line.
        var mine = changes.Where(c => c.StartsWith("M\t", StringComparison.Ordinal))
            .Select(c => (Change: c, Path: c.Split('\t', 3)[2])).ToList();
        var keys = mine.Select(c => KeyOf(c.Path)).ToHashSet(StringComparer.Ordinal);
        var current = Find(keys.Contains, now);
        var before = Find(keys.Contains, was);
        var done = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (change, path) in mine)
        {
            if (!current.TryGetValue(KeyOf(path), out var here)) continue;
            var version = Version(FileAt(other, path));
            // A file gone from the other folder is simply not counted as done.
            if (version is null) continue;
            // The other folder still has what this one had before: that side didn't change it.
            if (before.TryGetValue(KeyOf(path), out var then) && DateOf(then.Value) != null
                && SameVersion(then.Value, version) && !SameVersion(here.Value, version))
                continue;
            // A null here makes the whole answer null, so the caller never trusts a partial set.
            var alike = SameVersion(here.Value, FileAt(dir, here.Path), version, FileAt(other, path));
            if (alike is null) return null;
            if (alike == true) done.Add(change);
        }
        return done;
    }

    /// <summary>The file a listing path names under a folder.</summary>
    private static string FileAt(string dir, string relative)
        => PathX.Join(PathX.Extended(dir), relative[2..].Replace('/', '\\'));

    /// <summary>A file's last change time in seconds and size, or null when it isn't there to read any more.</summary>
    private static string? Version(string file)
    {
        try
        {
            var info = new FileInfo(PathX.Extended(file));
            // Formatted like a listing value, "seconds size", so it compares with listing values
            // directly.
            return info.Exists
                ? string.Create(CultureInfo.InvariantCulture, $"{new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeSeconds()} {info.Length}")
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>The same size and, where both have one, a date at most two seconds apart.</summary>
    private static bool SameVersion(string a, string b)
        => SizeOf(a).SequenceEqual(SizeOf(b))
           && (DateOf(a) is not { } ta || DateOf(b) is not { } tb || Math.Abs(ta - tb) <= 2);

    /// <summary>
    /// Whether two files are the same: by listing values first, then by
    /// content when the sizes match (null when a file could not be read).
    /// </summary>
    private static bool? SameVersion(string a, string? fileA, string b, string? fileB)
        => SameVersion(a, b) ? true : !SizeOf(a).SequenceEqual(SizeOf(b)) ? false : FillSpill.Compared(fileA, fileB);

    /// <summary>
    /// An undated "- 12" has "-" before its space, which fails to parse and gives null.
    /// </summary>
    private static long? DateOf(string value)
        => long.TryParse(value.AsSpan(0, value.IndexOf(' ')), NumberStyles.AllowLeadingSign,
            CultureInfo.InvariantCulture, out var seconds) ? seconds : null;

    /// <summary>
    /// The words for a pause, or "" when the change is within the settings.
    /// </summary>
    private static string Reason(string dir, int deleted, int changed, int total, int suspicious, SafetySettings s, bool paused = false)
    {
        // Deleted 30 and changed 5 of 100 give 35%. A total of 0 gives 0%, so an empty folder
        // never trips on percentage.
        var percent = total > 0 ? (deleted + changed) * 100L / total : 0;
        var where = Pair.FolderName(dir);
        // Three or more ransomware names always trip, whatever the percentage or folder size.
        // Below that, an unpaused folder under MinimumFiles never trips.
        if (suspicious < 3)
        {
            if ((!paused && total < s.MinimumFiles)
                || percent < s.Percent) return "";
            return $"{deleted + changed} of {total} files in {where} " +
                   $"would change at once ({deleted} deleted, {changed} changed: {percent}%)";
        }
        return $"{suspicious} new or changed files in {where} have names " +
               "typical of ransomware (e.g. .encrypted, .locked, HOW_TO_DECRYPT)";
    }

    /// <summary>
    /// Whether what is left of a held pause is only virtual disks that are intact.
    /// </summary>
    private bool NothingLeft(string key, IReadOnlyList<string> dirs, IReadOnlyList<string> sides, IgnoreSet? ignores, CancellationToken ct)
    {
        // A held pause lifts only when every remaining change on the paused side is a changed
        // virtual disk that is still intact. With no side recorded, every side must pass.
        if (sides.Count == 0) return false;
        var looked = PausedSide(key, sides); // The known side only.
        var saved = Saved(key, sides, ignores);
        for (var side = 1; side <= saved.Length; side++)
        {
            if (looked is not null && sides[side - 1] != looked) continue;
            // A missing current listing or baseline keeps the pause, since nothing can be shown to
            // be harmless.
            if (ReadList(key, $"{side}.current") is not { } now) return false;
            if ((Since(key, sides, ignores, side - 1, now) ?? saved[side - 1]) is not { Length: > 0 } was) return false;
            var changes = Changes(was, now, ignores);
            if (changes.Count == 0) continue;
            // Intact gives null when a disk could not be read, and that keeps the pause too.
            if (changes.TrueForAll(IsChangedDisk) && Intact(dirs[side - 1], changes, ct) is { } intact && intact.Count == changes.Count) continue;
            return false;
        }
        return true;
    }

    /// <summary>Writes the pause with the time it started.</summary>
    private void WritePause(string key, string reason, DateTime? sinceUtc)
    {
        // A given start time is kept, so rewriting the reason does not restart how long the pair
        // has been paused.
        var stop = sinceUtc is { } t ? new DateTimeOffset(t).ToUnixTimeSeconds() : DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        WriteFile(key, "tripped", stop.ToString(CultureInfo.InvariantCulture) + "|" + reason + "\n");
    }

    private bool WriteChanges(string key, IReadOnlyList<string> dirs, IgnoreSet? ignores, IReadOnlyList<string> sides,
        CancellationToken ct, IReadOnlyList<(string Was, string Now)?>? found = null, bool ifOther = false)
    {
        var all = new StringBuilder();
        var saved = Saved(key, sides, ignores);
        var shown = new string?[dirs.Count];
        for (var i = 0; i < dirs.Count; i++)
        {
            var why = found?[i];
            // With found given, the was/now pairs come from the caller. Otherwise the current
            // listing file is used, and the folder is walked only when that file is empty or
            // missing.
            var listing = found is null ? ReadFile(key, $"{i + 1}.current") : why?.Now;
            if (found is null && string.IsNullOrEmpty(listing))
                listing = Listing(dirs[i], ignores, ct);
            if (ct.IsCancellationRequested) return false;
            shown[i] = listing;
            var was = found is null ? (listing != null ? Since(key, sides, ignores, i, listing) ?? saved[i] : null) : why?.Was;
            if (listing is null || string.IsNullOrEmpty(was)) continue;
            var changes = Changes(was, listing, ignores);
            if (changes.Count == 0) continue;
            // Summary counts cover all changes, in D M A order, for example "dir\t3 1 0\tpath".
            // Only the first 2000 change lines follow.
            var summary = string.Join(' ', new[] { "D", "M", "A" }
                .Select(k => changes.Count(c => c.StartsWith(k + "\t", StringComparison.Ordinal))));
            all.Append("dir\t").Append(summary).Append('\t').Append(dirs[i]).Append('\n');
            foreach (var change in changes.Take(2000)) all.Append(change).Append('\n');
        }
        var text = all.ToString();
        var about = About(sides, ignores);
        // With ifOther, an unchanged list under the same About, for sides that were all already
        // shown, is left alone and false is returned. The caller rewrites the pause reason only
        // when the list really changed.
        if (ifOther && ReadFile(key, "changes") == text && ReadFile(key, "about") == about
            && sides.Where((_, i) => shown[i] is not null).All(x => Has(key, x + Shown))) return false;
        // Shown listings are saved so Unseen can later judge only what the list did not show.
        for (var i = 0; i < dirs.Count; i++)
            if (shown[i] is { } seen) WriteFile(key, sides[i] + Shown, seen);
            else RemoveFile(key, sides[i] + Shown); // Nothing could be read: the stale listing describes another moment.
        WriteFile(key, "changes", text);
        WriteFile(key, "about", about);
        return true;
    }

    public TimeSpan SecondLookWait(IReadOnlyList<string> dirs)
    {
        if (SecondLookWaitOverride is { } waitOverride) return waitOverride;
        // Example: a share with a cache time of 30 gives max(10, 30) + 10 = 40 seconds. An unset
        // value gives 20 seconds, and a local pair always gives 5.
        if (!dirs.Any(PathX.IsNetwork)) return TimeSpan.FromSeconds(5); // Local disks have no client cache to wait out.
        // Windows keeps a folder listing fetched from a share for a while, so the second look waits that out.
        const int seconds = 10;
        return TimeSpan.FromSeconds(Math.Max(seconds, ShareCacheSeconds()) + 10);
    }

    /// <summary>
    /// How long Windows keeps a folder listing it has fetched from a share,
    /// in seconds, or ten if it is not set or cannot be read.
    /// </summary>
    private static int ShareCacheSeconds()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                "SYSTEM\\CurrentControlSet\\Services\\LanmanWorkstation\\Parameters");
            // Values are clamped to 0..300. A value that is not an integer falls back to 10.
            return key?.GetValue("DirectoryCacheLifetime") is int v ? Math.Clamp(v, 0, 300) : 10;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return 10;
        }
    }

    /// <summary>
    /// Looks at the folders and, if a sync pass would change too much at
    /// once, records it as paused, writes the change list, and reports
    /// Paused with a reason. Otherwise it reports Ok.
    /// </summary>
    public SafetyVerdict Check(string key, IReadOnlyList<string> dirs, SafetySettings s, IgnoreSet? ignores, CancellationToken ct = default, IReadOnlyList<string>? sides = null, bool nothingDeleted = false, bool firstDenied = false)
        => ByLists(key, ct, () => CheckWhole(key, dirs, s, ignores, ct, Sides(sides, dirs.Count), nothingDeleted, firstDenied));

    private SafetyVerdict CheckWhole(string key, IReadOnlyList<string> dirs, SafetySettings s, IgnoreSet? ignores,
        CancellationToken ct, IReadOnlyList<string> sides, bool nothingDeleted, bool firstDenied)
    {
        Directory.CreateDirectory(Folder);
        NameListings(key, sides);
        // Begins runs even when the guard is off, and receives whether it is enabled.
        Begins(key, sides, ignores, s.Enabled);
        if (!s.Enabled)
        {
            PauseGoes(key);
            return new SafetyVerdict(SafetyVerdictKind.Ok, "");
        }

        // Without a pause, any old allowance is deleted and is never spent on a later pause.
        if (!Has(key, "tripped")) SharedFile.Delete(FileFor(key, "allow")); // An older allowance doesn't carry over.
        if (Has(key, "allow"))
        {
            // The listings are refreshed without judging, and unreadable folders still stop the
            // check. Only what the shown list left out is judged, with a second look after the
            // wait.
            var evidence = Evaluate(key, dirs, sides, s, ignores, ct, judges: false);
            if (ct.IsCancellationRequested) return Ended;
            if (evidence.Stop is { } stop) return stop;
            var unseen = Unseen(key, dirs, sides, s, ignores, nothingDeleted, ct);
            if (unseen.Reason.Length > 0)
            {
                if (ct.WaitHandle.WaitOne(SecondLookWait(dirs))) return Ended;
                evidence = Evaluate(key, dirs, sides, s, ignores, ct, judges: false);
                if (ct.IsCancellationRequested) return Ended;
                if (evidence.Stop is { } again) return again;
                unseen = Unseen(key, dirs, sides, s, ignores, nothingDeleted, ct);
                if (ct.IsCancellationRequested) return Ended;
            }
            // The note is read again after the wait, because Holds may have withdrawn it in the
            // meantime. Then the run stays paused.
            var note = ReadNote(key, "allow");
            if (note is null) return StillPaused(key);
            // The allowance is deleted before either outcome, so it buys exactly one run.
            SharedFile.Delete(FileFor(key, "allow"));
            if (unseen.Reason.Length > 0)
            {
                // New changes the user never saw replace the reason and the list. The pause keeps
                // its original start time.
                WritePause(key, unseen.Reason, PausedSince(key));
                WriteChanges(key, dirs, ignores, sides, ct);
                return new SafetyVerdict(SafetyVerdictKind.Paused, unseen.Reason);
            }
            try
            {
                // Finish writes the passed note marked as let through, so Carry judges from the
                // listing taken before this run.
                var done = Finish(LetThrough);
                PauseGoes(key); // The allowance spent, nothing left to say.
                return done;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // The allowance goes back so the next run may still use it.
                WriteFile(key, "allow", note);
                throw;
            }
        }

        if (Has(key, "tripped"))
        {
            // Paused judging applies to both sides and skips the minimum file count, so a pause
            // does not lift just because a folder is small.
            var evidence = Evaluate(key, dirs, sides, s, ignores, ct, paused: true, nothingDeleted: nothingDeleted);
            if (ct.IsCancellationRequested) return Ended;
            // The pause lifts when nothing trips any more. A held pause lifts only if NothingLeft
            // finds nothing but intact virtual disks.
            if (evidence.Stop is null && evidence.Reason.Length == 0
                && (!Has(key, "held") || NothingLeft(key, dirs, sides, ignores, ct)))
            {
                PauseGoes(key);
                return Finish();
            }
            IsAbout(key, evidence.About);
            // A missing list is written. An existing one is rewritten only if it changed, and only
            // then is the reason refreshed, with the start time kept and only while not held.
            if (!Has(key, "changes"))
                WriteChanges(key, dirs, ignores, sides, ct);
            else if (evidence.Stop is null && WriteChanges(key, dirs, ignores, sides, ct, ifOther: true)
                     && evidence.Reason.Length > 0 && !Has(key, "held") && !ct.IsCancellationRequested)
                WritePause(key, evidence.Reason, PausedSince(key));
            return StillPaused(key);
        }

        // First look with firstDenied. The second look below drops firstDenied, so the New denial
        // verdict comes only from the first look.
        var found = Evaluate(key, dirs, sides, s, ignores, ct, false, nothingDeleted, firstDenied);
        if (ct.IsCancellationRequested) return Ended;
        if (found.Stop is { } whole) return whole;
        if (found.Reason.Length == 0) return Finish();
        // A reason must survive the second look after the wait before the pair pauses, which lets
        // a share's cached folder listing expire first.
        if (ct.WaitHandle.WaitOne(SecondLookWait(dirs))) return Ended;

        found = Evaluate(key, dirs, sides, s, ignores, ct, false, nothingDeleted);
        if (ct.IsCancellationRequested) return Ended;
        if (found.Stop is { } later) return later;
        if (found.Reason.Length == 0) return Finish();

        IsAbout(key, found.About);
        WritePause(key, found.Reason, null);
        WriteChanges(key, dirs, ignores, sides, ct);
        return new SafetyVerdict(SafetyVerdictKind.Paused, found.Reason);

        // Records the passed note under the current About, with how the run was let through.
        SafetyVerdict Finish(string how = "")
        {
            Pass(key, sides, ignores, how);
            return new SafetyVerdict(SafetyVerdictKind.Ok, "");
        }
    }

    /// <summary>Measures one pass early with the pair lock and pause writes owned by the caller.</summary>
    public SafetyVerdict Look(string key, IReadOnlyList<string> dirs, SafetySettings s, IgnoreSet? ignores, bool emptying, CancellationToken ct = default, IReadOnlyList<string>? sides = null)
        => ByLists(key, ct, () =>
        {
            // Lists both sides and, when nothing stops it, writes a passed note. The pass is
            // skipped while emptying or when the guard is off.
            LookBefore(key, dirs, s, ignores, emptying, ct, Sides(sides, dirs.Count));
            return new SafetyVerdict(SafetyVerdictKind.Ok, "");
        });

    private void LookBefore(string key, IReadOnlyList<string> dirs, SafetySettings s, IgnoreSet? ignores, bool emptying, CancellationToken ct, IReadOnlyList<string> sides)
    {
        Directory.CreateDirectory(Folder);
        NameListings(key, sides);
        Begins(key, sides, ignores, s.Enabled && !emptying);
        if (!s.Enabled) PauseGoes(key);
        if (s.Enabled && !emptying && Evaluate(key, dirs, sides, s, ignores, ct, judges: false).Stop is null
            && !ct.IsCancellationRequested)
            Pass(key, sides, ignores);
    }

    /// <summary>
    /// Records what each side holds at the end of a run.
    /// </summary>
    public void Save(string key, IReadOnlyList<string> dirs, IgnoreSet? ignores, bool unchanged = false, IReadOnlyList<string>? sides = null, CancellationToken ct = default, OwnRecord? own = null, bool settled = false)
    {
        sides = Sides(sides, dirs.Count);
        Directory.CreateDirectory(Folder);
        NameListings(key, sides);
        // Unchanged reuses the current listings, and settled reuses the "after" ones that Settles
        // wrote. Any missing listing makes both sides be walked again.
        var listings = unchanged | settled
            ? dirs.Select((_, i) => ReadList(key, $"{i + 1}.{(unchanged ? "current" : "after")}")).ToArray()
            : Array.Empty<string?>();
        if (listings.Length == 0 || listings.Any(string.IsNullOrEmpty))
            listings = After(key, dirs, sides, ignores, own, ct).Select(f => f?.Meanwhile?.Listing ?? f?.Now).ToArray();
        if (ct.IsCancellationRequested) return;
        // If a side could not be read while a passed note exists, nothing is saved, and the note
        // is left for Carry.
        if (listings.Any(l => l == null) && Has(key, Passed)) return;
        // SetAside reads the previous manifest, so it must run before the manifests are
        // overwritten below.
        for (var i = 0; i < dirs.Count; i++)
            if (listings[i] is { } listing)
                SetAside(key, sides[i], sides, ignores, listing);
        for (var i = 0; i < dirs.Count; i++)
            if (listings[i] is { } listing)
                WriteFile(key, sides[i] + ".manifest", listing);
        // Once every kept side has a named listing, the other side's files and the numbered files
        // are stale and go.
        if (sides.All(x => HasListing(key, x)))
        {
            foreach (var other in new[] { PcSide, NasSide }.Except(sides))
            {
                RemoveFile(key, other + ".manifest");
                RemoveFile(key, other + ".left");
            }
            RemoveFile(key, "1.manifest");
            RemoveFile(key, "2.manifest");
        }
        // The new manifests become the baseline, so judged state and looks from before no longer
        // apply.
        JudgedGo(key);
        LooksGo(key);
    }

    /// <summary>The lines of a listing under these paths, and how many lines it has that are not ignored.</summary>
    public static (string Under, int Count) LinesUnder(string listing, IReadOnlyList<string> paths, IgnoreSet? ignores = null)
    {
        // Count covers every line that is not ignored, not just the lines under the paths. A
        // partial check thus measures against the whole side: 10 deletions under the paths of a
        // 1000-file side are 1%.
        var keys = PathSync.Keys(paths);
        var left = new LeftAlone(ignores);
        var text = new StringBuilder();
        var count = 0;
        foreach (var line in Lines(listing))
            if (Entry(line) is (var path, _) && !left.Is(path))
            {
                count++;
                if (PathSync.Under(path[2..], keys)) text.Append(line).Append('\n');
            }
        return (text.ToString(), count);
    }

    /// <summary>A listing with the lines under these paths replaced by those of cur.</summary>
    public static string MergeListing(string listing, IReadOnlyList<string> paths, string cur)
    {
        // Drops the listing's lines under the paths and adds all of cur's lines, then re-sorts by
        // ordinal path.
        var keys = PathSync.Keys(paths);
        var lines = new List<(string Path, string Line)>();
        foreach (var line in Lines(listing))
            if (Entry(line) is (var path, _) && !PathSync.Under(path[2..], keys))
                lines.Add((path, line));
        foreach (var line in Lines(cur))
            if (Entry(line) is (var path, _))
                lines.Add((path, line));
        var text = new StringBuilder();
        foreach (var (_, line) in lines.OrderBy(k => k.Path, StringComparer.Ordinal))
            text.Append(line).Append('\n');
        return text.ToString();
    }

    private (string Reason, SafetyVerdict? Stop, string? About, (string Was, string Now)?[] Found) EvaluatePaths(string key,
        IReadOnlyList<string> dirs, IReadOnlyList<string> sides, IReadOnlyList<string> paths, SafetySettings s,
        IgnoreSet? ignores, CancellationToken ct)
    {
        var found = new (string Was, string Now)?[dirs.Count];
        var saved = Saved(key, sides, ignores);
        var why = "";
        string? about = null;
        for (var i = 0; i < dirs.Count; i++)
        {
            var dir = dirs[i];
            var was = saved[i];
            // A side never recorded is skipped, because a partial listing has nothing to compare
            // against.
            if (string.IsNullOrEmpty(was)) continue;
            var gaps = new Gaps(dir, DeniedMost);
            var listing = ListingUnder(dir, paths, ignores, ct, Looking, gaps);
            if (listing == null) return ("", gaps.Verdict, null, found);
            // The partial listing is kept as "i+1.look". AfterPaths later compares against it.
            WriteFile(key, $"{i + 1}.look", listing);
            var (under, count) = LinesUnder(was, paths, ignores);
            // Each side keeps its whole saved listing and the merged current one, so the change
            // list covers the entire side.
            found[i] = (was, MergeListing(was, paths, listing));
            if (why.Length == 0)
            {
                // Ignores are passed as null because both listings already leave ignored paths
                // out. Only the first side with a reason is recorded.
                why = Why(dir, under, listing, null, s, ct, count);
                about = why.Length > 0 ? sides[i] : null;
            }
        }
        return (why, null, about, found);
    }

    /// <summary>Checks only these paths of a pair.</summary>
    public SafetyVerdict CheckPaths(string key, IReadOnlyList<string> dirs, IReadOnlyList<string> paths, SafetySettings s, IgnoreSet? ignores, CancellationToken ct = default, IReadOnlyList<string>? sides = null)
        => ByLists(key, ct, () => CheckSome(key, dirs, paths, s, ignores, ct, Sides(sides, dirs.Count)));

    private SafetyVerdict CheckSome(string key, IReadOnlyList<string> dirs, IReadOnlyList<string> paths, SafetySettings s,
        IgnoreSet? ignores, CancellationToken ct, IReadOnlyList<string> sides)
    {
        Directory.CreateDirectory(Folder);
        Begins(key, sides, ignores, s.Enabled);
        if (!s.Enabled) return new SafetyVerdict(SafetyVerdictKind.Ok, "");
        var found = EvaluatePaths(key, dirs, sides, paths, s, ignores, ct);
        if (ct.IsCancellationRequested) return Ended;
        if (found.Stop is { } stop) return stop;
        if (found.Reason.Length == 0) return new SafetyVerdict(SafetyVerdictKind.Ok, "");
        // The same two-look rule as a whole check: the reason must still hold after the wait.
        if (ct.WaitHandle.WaitOne(SecondLookWait(dirs))) return Ended;
        found = EvaluatePaths(key, dirs, sides, paths, s, ignores, ct);
        if (ct.IsCancellationRequested) return Ended;
        if (found.Stop is { } later) return later;
        if (found.Reason.Length == 0) return new SafetyVerdict(SafetyVerdictKind.Ok, "");
        IsAbout(key, found.About);
        WritePause(key, found.Reason, null);
        WriteChanges(key, dirs, ignores, sides, ct, found.Found);
        return new SafetyVerdict(SafetyVerdictKind.Paused, found.Reason);
    }

    /// <summary>Records what these paths hold at the end of a run.</summary>
    public void SavePaths(string key, IReadOnlyList<string> dirs, IReadOnlyList<string> paths, IgnoreSet? ignores, IReadOnlyList<string>? sides = null, CancellationToken ct = default, OwnRecord? own = null)
    {
        sides = Sides(sides, dirs.Count);
        var saved = Saved(key, sides, ignores);
        // A null entry means the side had no saved listing or could not be read, and it is left
        // untouched.
        var seen = AfterPaths(key, dirs, paths, sides, saved, ignores, own, ct);
        if (ct.IsCancellationRequested) return;
        // Without a passed note, the looks describe nothing that will be carried, so they go.
        if (!Has(key, Passed)) LooksGo(key);
        for (var i = 0; i < dirs.Count; i++)
        {
            if (seen[i] is not { } now) continue;
            var under = now.Meanwhile?.Listing ?? now.Now;
            WriteFile(key, sides[i] + ".manifest", MergeListing(saved[i]!, paths, under));
            // Judged, saw, current and before listings take the same lines under the paths, so
            // carried state agrees with the new manifest.
            JudgedTakes(key, sides[i], paths, under);
            if (ReadList(key, sides[i] + ".left") is { Length: > 0 } left)
            {
                var skipped = new LeftAlone(ignores);
                var lines = new Dictionary<string, string>(StringComparer.Ordinal);
                // Set-aside lines that are no longer ignored are dropped rather than restored
                // here.
                foreach (var line in Lines(left))
                    if (Entry(line) is (var path, _) && skipped.Is(path))
                        lines[path] = line;
                WriteAside(key, sides[i], lines);
            }
        }
    }

    /// <summary>Removes everything kept for a pair.</summary>
    public void Forget(string key)
    {
        try
        {
            // Every "key.*" file goes. Failures stop the loop quietly.
            if (Directory.Exists(Folder))
                foreach (var file in Directory.EnumerateFiles(Folder, key + ".*"))
                    RemoveFile(file);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Called with each virtual disk path as it is looked into.</summary>
    public Action<string>? LookingInto { get; set; }

    private string Why(string dir, string was, string now, IgnoreSet? ignores, SafetySettings s, CancellationToken ct,
        int? total = null, bool paused = false, bool nothingDeleted = false)
    {
        // Diff against the baseline. Of recomputes the reason with the intact disks left out of
        // the changed count.
        var (gone, changed, all, odd) = Diff(was, now, ignores);
        string Of(int disks) => Reason(dir, nothingDeleted ? 0 : gone, changed - disks, total ?? all, odd, s, paused);
        var first = Of(0);
        // Disks are inspected only when the side tripped, something changed, and the ransomware
        // rule did not fire.
        if (first.Length != 0 && changed != 0 && odd < 3)
            return Without(dir, ChangedDisks(was, now), first, Of, ct);
        return first;
    }

    private string Why(string dir, Meanwhile m, SafetySettings s, bool nothingDeleted, CancellationToken ct)
    {
        string Of(int disks) => Reason(dir, nothingDeleted ? 0 : m.Gone, m.Changed - disks, m.Total, m.Odd, s);
        // With three or more ransomware names, no disk is looked into, so the reason stands as it
        // is.
        return Without(dir, m.Odd >= 3 ? [] : m.Disks, Of(0), Of, ct);
    }

    /// <summary>The reason again without the changed virtual disks that are intact.</summary>
    private string Without(string dir, IReadOnlyList<string> disks, string first, Func<int, string> of, CancellationToken ct)
    {
        // Example: 40 changed of 100 with Percent 30 trips. If 15 of those are intact disks, 25 of
        // 100 is 25%, which gives "" and lets the run go.
        if (first.Length == 0) return first;
        var intact = IntactDisks(dir, [.. disks.Take(MostDisks)], () => ct.IsCancellationRequested, LookingInto);
        // Disks that could not be read (null) or none intact leave the first reason unchanged.
        if (intact is not { Count: > 0 }) return first;
        var count = intact.Count;
        var reason = of(count);
        return reason.Length == 0
            ? ""
            : reason + $", not counting {count} virtual disk {(count == 1 ? "file that is" : "files that are")} intact";
    }

    private static List<string> ChangedDisks(string old, string cur)
    {
        var disks = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only paths VirtualDisks.CouldBe accepts are tracked. When the old listing has none, the
        // current listing is not scanned at all.
        foreach (var line in Lines(old))
            if (Entry(line) is (var path, var value) && VirtualDisks.CouldBe(path))
                disks[path] = value;
        var changed = new List<string>();
        foreach (var line in Lines(disks.Count == 0 ? "" : cur))
            if (Entry(line) is (var path, var value) && disks.TryGetValue(path, out var was) && !SameFile(was, value))
                changed.Add(path);
        return changed;
    }

    /// <summary>The virtual disks among these paths that are intact, or null when they could not be read.</summary>
    internal static List<string>? IntactDisks(string dir, IReadOnlyList<string> paths, Func<bool> stop,
        Action<string>? looking = null, TimeSpan? limit = null, Func<string, bool>? answers = null)
    {
        // Paths are accepted with or without the "./" prefix. Each one is checked with
        // VirtualDisks.Is under the folder's extended root.
        if (paths.Count == 0) return [];
        var root = PathX.Extended(dir);
        var intact = new List<string>();
        return Folders.Watched(w =>
        {
            foreach (var path in paths)
            {
                w.Step();
                var at = PathX.Join(root, path.StartsWith("./", StringComparison.Ordinal) ? path[2..] : path);
                looking?.Invoke(at);
                if (VirtualDisks.Is(at)) intact.Add(path);
            }
            return true;
        }, stop, dir, limit ?? ReadStall, answers) == true ? intact : null;
    }

    /// <summary>
    /// Only "M\t0\t" lines count. A flagged change never counts as a harmless disk.
    /// </summary>
    private static bool IsChangedDisk(string change)
        => change.StartsWith(ChangedLine, StringComparison.Ordinal) && VirtualDisks.CouldBe(change.AsSpan(ChangedLine.Length));

    /// <summary>The changed virtual disk lines whose disks are intact, or null when they could not be read.</summary>
    public HashSet<string>? Intact(string dir, IEnumerable<string> changes, CancellationToken ct = default)
    {
        var intact = IntactDisks(dir, [.. changes.Where(IsChangedDisk).Select(c => c[ChangedLine.Length..])],
            () => ct.IsCancellationRequested, LookingInto);
        // Maps intact paths back to their change lines, so callers can compare the counts with
        // Changes output.
        return intact?.Select(p => ChangedLine + p).ToHashSet(StringComparer.Ordinal);
    }

    public string RecordFile(string key) => FileFor(key, Record);

    private LetGo? ReadLetGo(string key, string what)
    {
        // A note is three lines: About, How, then "pc nas" record positions. Missing or unparsable
        // positions read as 0.
        if (ReadNote(key, what) is not { } text) return null;
        var lines = text.Split('\n');
        var places = lines.Length > 2 ? lines[2].Split(' ') : Array.Empty<string>();
        long Place(int i) => i < places.Length && long.TryParse(places[i], NumberStyles.None, CultureInfo.InvariantCulture, out var at) ? at : 0;
        var letGo = new LetGo(lines[0], lines.Length > 1 ? lines[1] : "", Place(0), Place(1));
        // Valid only when it names at least one side and every side is pc or nas.
        return letGo.Sides is { Count: > 0 } sides && sides.All(x => x is PcSide or NasSide) ? letGo : null;
    }

    private LetGo? Still(string key, string what, IReadOnlyList<string> sides, IgnoreSet? ignores)
        => ReadLetGo(key, what) is { } letGo && letGo.What == About(sides, ignores) ? letGo : null;

    private void Pass(string key, IReadOnlyList<string> sides, IgnoreSet? ignores, string how = "", long pc = 0, long nas = 0)
        => WriteFile(key, Passed, new LetGo(About(sides, ignores), how, pc, nas).Text);

    private bool Still(string key, IReadOnlyList<string> sides, IgnoreSet? ignores)
    {
        // The judged note must match the current About, and every side's judged and saw listings
        // must read without damage.
        if (Still(key, Judged, sides, ignores) is null) return false;
        try
        {
            foreach (var side in sides)
            {
                ReadList(key, side + ".judged");
                ReadList(key, side + ".saw");
            }
            return true;
        }
        catch (DamagedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Turns a passed run's listings into the judged ones the next run goes by.
    /// </summary>
    private void Carry(string key, IgnoreSet? ignores = null)
    {
        // A missing or invalid passed note is deleted and nothing is carried.
        if (ReadLetGo(key, Passed) is not { } passed)
        {
            SharedFile.Delete(FileFor(key, Passed));
            return;
        }
        var sides = passed.Sides;
        var saved = Saved(key, sides, ignores);
        var carried = new (string? Judged, string? Saw)[sides.Count];
        try
        {
            var judged = ReadLetGo(key, Judged);
            for (var i = 0; i < carried.Length; i++)
            {
                // Before falls back to current, so a side the watch never moved uses its current
                // listing for both.
                var current = ReadList(key, $"{i + 1}.current");
                var before = ReadList(key, $"{i + 1}.{Before}") ?? current;
                if (before == null) continue;
                // Ended by a look: the watch's current listing is what was judged. Let through:
                // the listing from before the run. A normal pass carries the old judged listing
                // over the sync's own acts, and keeps "before" as what was seen.
                carried[i] = passed.How switch
                {
                    EndedByALook => (current ?? before, null),
                    LetThrough => (before, null),
                    _ => (judged is null ? null : Since(key, judged, sides, ignores, i, before), before),
                };
            }
        }
        catch (DamagedException)
        {
            JudgedGo(key);
            return;
        }
        // A side with no saved listing gets one from what was seen or judged, or an empty one.
        for (var i = 0; i < carried.Length; i++)
            if (string.IsNullOrEmpty(saved[i]))
                WriteFile(key, sides[i] + ".manifest", carried[i].Saw ?? carried[i].Judged ?? "");
        foreach (var side in new[] { PcSide, NasSide })
        {
            var at = IndexOf(sides, side);
            Put(key, side + ".judged", at < 0 ? null : carried[at].Judged);
            Put(key, side + ".saw", at < 0 ? null : carried[at].Saw);
        }
        // The own record moves along with the note, so Since later replays the acts that were made
        // after these listings.
        if (Has(key, Record)) Move(key, Record, RecordThen);
        else SharedFile.Delete(FileFor(key, RecordThen));
        Move(key, Passed, Judged);
    }

    private static int IndexOf(IReadOnlyList<string> sides, string side)
    {
        for (var i = 0; i < sides.Count; i++)
            if (sides[i] == side) return i;
        return -1;
    }

    private void Move(string key, string from, string to) => SharedFile.Replace(FileFor(key, from), FileFor(key, to));

    private void Put(string key, string what, string? text)
    {
        if (text == null)
        {
            SharedFile.Delete(FileFor(key, what));
            return;
        }
        WriteFile(key, what, text);
    }

    private void JudgedGo(string key)
    {
        // These two use SharedFile.Delete, so a failure reaches the caller instead of leaving a
        // note that would later be carried.
        SharedFile.Delete(FileFor(key, Judged));
        SharedFile.Delete(FileFor(key, Passed));
        foreach (var what in new[] { Record, RecordThen, "pc.judged", "nas.judged", "pc.saw", "nas.saw" })
            RemoveFile(key, what);
    }

    public bool GoesBySince(string key) => Has(key, Passed) || Has(key, Judged);

    /// <summary>
    /// Judged or saw files count only while the judged note still matches the current About.
    /// </summary>
    private bool WasSeen(string key, string side, IReadOnlyList<string> sides, IgnoreSet? ignores)
        => (Has(key, side + ".judged") || Has(key, side + ".saw")) && Still(key, Judged, sides, ignores) is not null;

    public bool HasBefore(string key, string side, IReadOnlyList<string> sides, IgnoreSet? ignores)
        => WasSeen(key, side, sides, ignores)
           || Still(key, Passed, sides, ignores) is { How: EndedByALook }
           || SavedOf(key, side, sides, ignores) is { Length: > 0 };

    /// <summary>
    /// The judged listing is preferred. Without one the saved listing is used, and "" when there is
    /// neither.
    /// </summary>
    private string WentBy(string key, string side, IReadOnlyList<string> sides, IgnoreSet? ignores)
        => ReadList(key, side + ".judged") ?? SavedOf(key, side, sides, ignores) ?? "";

    private string? Since(string key, IReadOnlyList<string> sides, IgnoreSet? ignores, int i, string now)
        => Still(key, Judged, sides, ignores) is { } judged ? Since(key, judged, sides, ignores, i, now) : null;

    /// <summary>
    /// Replays the sync's acts on both sides since the judged note's position over the listing the
    /// side went by.
    /// </summary>
    private string Since(string key, LetGo judged, IReadOnlyList<string> sides, IgnoreSet? ignores, int i, string now)
    {
        var side = sides[i];
        return CarriedOut(WentBy(key, side, sides, ignores), now, OwnRecord.Of(FileFor(key, RecordThen)),
            judged.From(side), SideNumber(side), ReadList(key, side + ".saw"), ThereThen(key, side, sides, ignores));
    }

    private Func<string?> ThereThen(string key, string side, IReadOnlyList<string> sides, IgnoreSet? ignores)
        => () => IndexOf(sides, Other(side)) < 0 ? null : WentBy(key, Other(side), sides, ignores);

    public string? GoesBy(string key, string side, IReadOnlyList<string> sides, IgnoreSet? ignores, string now)
    {
        // After a watch ended the run, the watch's current listing is carried over the live own
        // record from the positions the pause noted.
        if (Still(key, Passed, sides, ignores) is { How: EndedByALook } passed
            && IndexOf(sides, side) is var at and >= 0
            && ReadList(key, $"{at + 1}.current") is { } current)
            return CarriedOut(current, now, OwnRecord.Of(RecordFile(key)), passed.From(side), SideNumber(side), null, () =>
            {
                var other = IndexOf(sides, Other(side));
                return other < 0 ? null : ReadList(key, $"{other + 1}.current");
            });
        var index = IndexOf(sides, side);
        // Otherwise the judged listing is carried forward, and failing that the saved one is used.
        return (index >= 0 ? Since(key, sides, ignores, index, now) : null) ?? SavedOf(key, side, sides, ignores);
    }

    private void JudgedTakes(string key, string side, IReadOnlyList<string> paths, string under)
    {
        void Take(string what)
        {
            if (UnlessDamaged(() => ReadList(key, what)) is { } list)
                WriteFile(key, what, MergeListing(list, paths, under));
        }

        if (Has(key, Judged))
        {
            Take(side + ".judged");
            Take(side + ".saw");
            // Records in the own record that the paths were taken, so their acts are not replayed
            // over the new lines.
            OwnRecord.Took(FileFor(key, RecordThen), SideNumber(side), paths);
        }
        if (ReadLetGo(key, Passed) is { } passed && IndexOf(passed.Sides, side) is var at and >= 0)
        {
            Take($"{at + 1}.current");
            Take($"{at + 1}.{Before}");
            OwnRecord.Took(RecordFile(key), SideNumber(side), paths);
        }
    }

    /// <summary>
    /// The listing a side went by, carried forward over what the sync
    /// itself did since then.
    /// </summary>
    internal static string CarriedOut(string was, string now, OwnRecord did, long from, int side, string? saw = null, Func<string?>? wasThere = null)
    {
        // Acts are counted only after the position `from`; a 0 position takes the whole record.
        // With no acts on either side, the old listing stands.
        var here = Acts.Of(did, side, from);
        var there = Acts.Of(did, 1 - side, from);
        if (here.None && there.None) return was;

        (Act Act, bool Mine)? Last(string key)
        {
            // The later of this side's last act and the other side's last copy or delete wins. A
            // tie goes to this side.
            var mine = here.Last(key);
            var theirs = there.Last(key, copiedOrDeleted: true);
            if (theirs is { } t && !(mine is { } m && m.At >= t.At)) return (t, false);
            return mine is { } own ? (own, true) : null;
        }

        bool Theirs(string key) => Last(key) is { Mine: false };

        // Lines the sync copied from the other side, taken from that side's seen listing where one
        // exists.
        var seen = Find(Theirs, there.None ? "" : saw ?? was);
        HashSet<string>? had = null;

        // A copy from the other side takes that side's dated line when the sizes agree. Otherwise
        // the current value is used if it has the copied size, or else an undated "- size" line.
        string ValueFor(string key, Act put, bool mine, string? then, string? value)
        {
            if (!mine && seen.TryGetValue(key, out var other) && HasSize(other.Value, put.Size)) return other.Value;
            if (mine || then == null) return value != null && HasSize(value, put.Size) ? value : Undated(put.Size);
            return then;
        }

        // A new ransomware-named path that the other side never had is not absorbed into the
        // baseline, so it is still judged as new.
        bool Planted(string path, string key)
        {
            if (!IsRansomName(path)) return false;
            if (had == null)
            {
                had = new HashSet<string>(StringComparer.Ordinal);
                var lines = new ListingLines(wasThere?.Invoke() ?? "");
                while (lines.Next()) had.Add(KeyOf(lines.Path));
            }
            return !had.Contains(key);
        }

        var kept = new List<(string Path, string Value)>();
        var placed = new HashSet<string>(StringComparer.Ordinal);
        var wasLines = new ListingLines(InOrder(was));
        var nowLines = new ListingLines(now);
        var more = wasLines.Next();
        var moreNow = nowLines.Next();
        while (more | moreNow)
        {
            // Merges two sorted listings. Example: was "./a", now "./b" gives order < 0 for "./a",
            // which has a previous value but no current one.
            var order = !more ? 1 : !moreNow ? -1 : wasLines.Path.SequenceCompareTo(nowLines.Path);
            var path = (order <= 0 ? wasLines.Path : nowLines.Path).ToString();
            var key = KeyOf(path);
            var value = order < 0 ? null : nowLines.Value.ToString();
            var then = order > 0 ? null : wasLines.Value.ToString();
            var last = Last(key);
            switch (last?.Act.Kind)
            {
                // The sync's own delete of a file that is now gone drops the line. A delete of a
                // file that still exists falls to default and keeps the old line.
                case 'D' when value == null && (last.Value.Mine || !seen.ContainsKey(key)):
                    break;
                case 'M':
                    // For an 'M' act the current line is taken, unless it is a new planted name.
                    if (value != null && !(then == null && Planted(path, key))) kept.Add((path, value));
                    break;
                case 'P':
                    var (act, mine) = last.Value;
                    // A copy made under a different spelling drops the old spelling's line.
                    if (order < 0 && act.Path != path[2..]) break;
                    placed.Add(key);
                    if (then == null && Planted(path, key)) break;
                    kept.Add((path, ValueFor(key, act, mine, then, value)));
                    break;
                default:
                    // Paths the sync did not touch keep their old line, so an outside change stays
                    // visible at the next judgement.
                    if (then != null) kept.Add((path, then));
                    break;
            }
            if (order <= 0) more = wasLines.Next();
            if (order >= 0) moreNow = nowLines.Next();
        }

        var extra = new Dictionary<string, (string Path, string Value)>(StringComparer.Ordinal);
        // Copies whose path appears in neither listing are added as lines, and then everything is
        // sorted again.
        foreach (var key in here.Keys.Concat(there.Keys))
            if (!placed.Contains(key) && Last(key) is { } found && found.Act.Kind == 'P'
                && !Planted("./" + found.Act.Path, key))
                extra[key] = ("./" + found.Act.Path, ValueFor(key, found.Act, found.Mine, null, null));
        if (extra.Count > 0)
        {
            kept.AddRange(extra.Values);
            kept.Sort((x, y) => string.CompareOrdinal(x.Path, y.Path));
        }
        var text = new StringBuilder();
        foreach (var (path, value) in kept)
            text.Append(value).Append(' ').Append(path).Append('\n');
        return text.ToString();
    }

    private string? ReadNote(string key, string what)
    {
        try
        {
            // Read failures become NotReadException, which ByLists and Knows handle apart from
            // other errors.
            return SharedFile.ReadIfThere(FileFor(key, what));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new NotReadException(FileOps.Clean(e.Message), e);
        }
    }

    private string? ReadList(string key, string what)
    {
        var text = ReadNote(key, what);
        // Empty or missing text is returned as it is. Text containing a NUL, or with no line that
        // parses, raises DamagedException.
        if (text is not { Length: > 0 } || !text.Contains('\0') && new ListingLines(text).Next()) return text;
        throw new DamagedException(FileFor(key, what));
    }

    private static string? UnlessDamaged(Func<string?> list)
    {
        try
        {
            // Only damage is turned into null. A NotReadException still propagates.
            return list();
        }
        catch (DamagedException)
        {
            return null;
        }
    }

    private static bool Each(OwnRecord did, int side, Action<OwnChange, long> each)
    {
        try
        {
            return did.Each(side, each);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new NotReadException(FileOps.Clean(e.Message), e);
        }
    }

    private SafetyVerdict ByLists(string key, CancellationToken ct, Func<SafetyVerdict> check)
    {
        try
        {
            return check();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // DamagedException and NotReadException are IOExceptions, so they land here too. A
            // pair that is paused without an allowance stays paused rather than turning
            // unreadable.
            if (ct.IsCancellationRequested) return Ended;
            if (Has(key, "tripped") && !Has(key, "allow")) return StillPaused(key);
            return new SafetyVerdict(SafetyVerdictKind.Unreadable, FileOps.Clean(e.Message)) { Lists = Trouble(e) };
        }
    }

    private SafetyVerdict StillPaused(string key)
        => new(SafetyVerdictKind.Paused, PauseReason(key) ?? "Too much would change at once");

    internal static (string, string) Trouble(Exception e, string again = "It tries again automatically.")
        => e switch
        {
            DamagedException => ("the safety check's list of its files is damaged",
                "To start a new one, turn off Mass-change guard on the File Protection page, sync once, and turn it on again."),
            NotReadException => ("the safety check's list of its files can't be read right now", again),
            _ when FileOps.Win32Code(e) is 39 or 112 =>
                ("the safety check's list of its files can't be saved because this PC's disk is full", again),
            _ => ("the safety check's list of its files can't be saved right now", again),
        };

    private static int SideNumber(string side) => side == PcSide ? 0 : 1;

    /// <summary>
    /// "./Docs/a.txt" becomes Names.Fold("Docs/a.txt"). All path matching between listings and acts
    /// goes through this key.
    /// </summary>
    private static string KeyOf(ReadOnlySpan<char> path) => Names.Fold(path[2..].ToString());

    /// <summary>
    /// "1000 12" and "- 12" both give "12". A value with no space is returned whole.
    /// </summary>
    private static ReadOnlySpan<char> SizeOf(ReadOnlySpan<char> value) => value[(value.IndexOf(' ') + 1)..];

    private static bool HasSize(ReadOnlySpan<char> value, long size)
        => long.TryParse(SizeOf(value), NumberStyles.None, CultureInfo.InvariantCulture, out var found) && found == size;

    private static string Undated(long size) => string.Create(CultureInfo.InvariantCulture, $"- {size}");

    /// <summary>
    /// What changed between two listings that the sync itself did not do.
    /// Null when the record of what it did could not be read.
    /// </summary>
    internal static Meanwhile? Compare(string saw, string now, OwnRecord own, int side, long upTo = long.MaxValue,
        int? total = null, IReadOnlySet<string>? within = null)
    {
        // Counts what differs between the listing last seen and now, then explains each difference
        // with the sync's own acts. What the sync did is accepted; everything else is put back
        // into the returned listing.
        var gone = new List<(string Path, string Value)>();
        var changed = new List<(string Path, string Was, string Now)>();
        var odd = new List<(string Path, string Value)>();
        var keys = new HashSet<string>(StringComparer.Ordinal);
        var differs = 0;
        var lines = 0;
        var added = 0;
        // The lockstep walk needs sorted input, and the seen listing may come from a merge.
        saw = InOrder(saw);
        var sawLines = new ListingLines(saw);
        var nowLines = new ListingLines(now);
        var more = sawLines.Next();
        var moreNow = nowLines.Next();
        while (more | moreNow)
        {
            var order = !more ? 1 : !moreNow ? -1 : sawLines.Path.SequenceCompareTo(nowLines.Path);
            if (order < 0)
            {
                differs++;
                gone.Add((sawLines.Path.ToString(), sawLines.Value.ToString()));
                keys.Add(KeyOf(sawLines.Path));
                more = sawLines.Next();
                continue;
            }
            // Lines counts current entries only, so the default total is the size of the folder
            // now.
            lines++;
            if (order > 0)
            {
                differs++;
                added++;
                // Only new ransomware-named paths are kept as odd. A changed one is counted among
                // the changes.
                if (IsRansomName(nowLines.Path))
                {
                    odd.Add((nowLines.Path.ToString(), nowLines.Value.ToString()));
                    keys.Add(KeyOf(nowLines.Path));
                }
                moreNow = nowLines.Next();
            }
            else
            {
                if (!SameFile(sawLines.Value, nowLines.Value))
                {
                    differs++;
                    changed.Add((nowLines.Path.ToString(), sawLines.Value.ToString(), nowLines.Value.ToString()));
                    keys.Add(KeyOf(nowLines.Path));
                }
                more = sawLines.Next();
                moreNow = nowLines.Next();
            }
        }

        if (gone.Count > 0 && added > 0)
        {
            var goneKeys = new HashSet<string>();
            foreach (var key in gone.Select(g => KeyOf(g.Path)))
                goneKeys.Add(key);
            var again = Respelled([.. gone.Select(g => g.Path)], New(saw, now, goneKeys));
            foreach (var (path, value) in gone)
                if (again.TryGetValue(path, out var moved))
                {
                    // A rename counted one gone and one added. It becomes 0, or 1 when the content
                    // changed too.
                    differs -= 2;
                    if (!SameFile(value, moved.Value))
                    {
                        differs++;
                        changed.Add((moved.Path, value, moved.Value));
                    }
                }
            var spelled = again.Values.Select(e => e.Path).ToHashSet(StringComparer.Ordinal);
            gone.RemoveAll(g => again.ContainsKey(g.Path));
            odd.RemoveAll(o => spelled.Contains(o.Path));
        }

        var acts = new Acts();
        ListingIndex? index = null;
        if (!Each(own, side, (c, at) =>
            {
                if (c.Kind == 'P')
                {
                    // Copies outside the checked paths are ignored in a partial check.
                    if (within != null && !PathSync.Under(c.Path, within)) return;
                    var key = Names.Fold(c.Path);
                    // A copy on a path with no difference that already has the copied size
                    // explains nothing and is not kept. The index is built only when first needed.
                    if (!keys.Contains(key) && !acts.Has(key)
                        && (index ??= new ListingIndex(now)).Size(c.Path) == c.Size) return;
                }
                acts.Add(c, at);
            }))
            return null;

        // addBack holds lines to add back, instead holds replacement values, without holds paths to
        // drop, and put holds copies expected to exist.
        var addBack = new Dictionary<string, string>(StringComparer.Ordinal);
        var instead = new Dictionary<string, string>(StringComparer.Ordinal);
        var without = new HashSet<string>(StringComparer.Ordinal);
        var put = new Dictionary<string, Act>(StringComparer.Ordinal);
        foreach (var (path, value) in gone)
        {
            var key = KeyOf(path);
            // A file that vanished with no act of the sync is added back, so its deletion is still
            // judged.
            if (acts.Last(key) is not { } act) addBack[path] = value;
            else if (act.Kind == 'P') put[key] = act;
        }
        foreach (var (path, was, value) in changed)
        {
            // An outside change restores the seen value. A change the sync made without a copy is
            // accepted.
            if (acts.Last(KeyOf(path)) is not { } act) instead[path] = was;
            else if (act.Kind != 'P') continue;
            else if (act.At <= own.Seen(side) && HasSize(was, act.Size)) instead[path] = was;
            else if (!HasSize(value, act.Size)) instead[path] = Undated(act.Size);
        }
        foreach (var (path, value) in odd)
        {
            var act = acts.Last(KeyOf(path));
            // A new ransomware-named path the sync did not copy, or deleted, is left out of the
            // listing.
            if (act is null || act.Value.Kind == 'D') without.Add(path);
            else if (act.Value.Kind == 'P' && !HasSize(value, act.Value.Size)) instead[path] = Undated(act.Value.Size);
        }
        // Copies on paths with no difference are checked too, since the file may still be missing
        // or of the wrong size.
        foreach (var key in acts.Keys)
            if (!keys.Contains(key) && acts.Last(key) is { Kind: 'P' } act)
                put[key] = act;
        if (put.Count > 0)
        {
            var nowAt = Find(put.ContainsKey, now);
            var sawAt = Find(put.ContainsKey, saw);
            foreach (var (key, act) in put)
            {
                if (nowAt.TryGetValue(key, out var here))
                {
                    // A wrong size that is not the seen line either is replaced by the copied
                    // size.
                    if (!HasSize(here.Value, act.Size)
                        && (!sawAt.TryGetValue(key, out var then) || !SameFile(then.Value, here.Value)))
                        instead[here.Path] = Undated(act.Size);
                }
                else if (sawAt.ContainsKey(key) || act.At <= upTo && act.At > own.Seen(side))
                    addBack["./" + act.Path] = Undated(act.Size);
            }
        }

        // Example: 1000 lines now, 3 left out, 2 added back gives a total of 999.
        var all = total ?? lines - without.Count + addBack.Count;
        // Fewer than 1 in 20 outside changes count as slight. With 1000 lines, 49 are slight and
        // 50 are not.
        var slight = (addBack.Count + instead.Count) * 20L < all;
        // The counts are taken before slight changes are cleared, so a reason can still be judged
        // on them. Only the returned listing accepts them.
        var found = new Meanwhile(addBack.Count, instead.Count, without.Count, differs, all, null)
        {
            Disks = [.. instead.Keys.Where(p => VirtualDisks.CouldBe(p))]
        };
        if (slight)
        {
            addBack.Clear();
            instead.Clear();
        }
        // A Listing is attached only when something really has to be added, replaced or dropped.
        return addBack.Count + instead.Count + without.Count != 0
            ? found with { Listing = With(now, addBack, instead, without) }
            : found;
    }

    /// <summary>The lines of now that saw lacks, for these keys.</summary>
    private static List<(string Path, string Value)> New(string saw, string now, HashSet<string> keys)
    {
        var found = new List<(string Path, string Value)>();
        var sawLines = new ListingLines(saw);
        var nowLines = new ListingLines(now);
        var more = sawLines.Next();
        var moreNow = nowLines.Next();
        // Assumes both listings are sorted. Only lines of now that saw lacks, and whose key is
        // asked for, are returned.
        while (moreNow)
        {
            var order = !more ? 1 : sawLines.Path.SequenceCompareTo(nowLines.Path);
            if (order < 0)
            {
                more = sawLines.Next();
                continue;
            }
            if (order > 0)
            {
                if (keys.Contains(KeyOf(nowLines.Path)))
                    found.Add((nowLines.Path.ToString(), nowLines.Value.ToString()));
            }
            else more = sawLines.Next();
            moreNow = nowLines.Next();
        }
        return found;
    }

    /// <summary>A listing with lines added, replaced and left out, in order.</summary>
    private static string With(string listing, Dictionary<string, string> more, Dictionary<string, string> instead, HashSet<string> without)
    {
        var adding = more.OrderBy(x => x.Key, StringComparer.Ordinal).ToList();
        var insteadOf = instead.GetAlternateLookup<ReadOnlySpan<char>>();
        var left = without.GetAlternateLookup<ReadOnlySpan<char>>();
        var text = new StringBuilder(listing.Length + adding.Count * 64);
        var next = 0;
        var lines = new ListingLines(listing);
        while (lines.Next())
        {
            // Added lines are slotted in ahead of the first existing path that sorts after them,
            // so the output stays sorted.
            for (; next < adding.Count && adding[next].Key.AsSpan().SequenceCompareTo(lines.Path) < 0; next++)
                text.Append(adding[next].Value).Append(' ').Append(adding[next].Key).Append('\n');
            if (!left.Contains(lines.Path))
                text.Append(insteadOf.TryGetValue(lines.Path, out var value) ? value.AsSpan() : lines.Value)
                    .Append(' ').Append(lines.Path).Append('\n');
        }
        for (; next < adding.Count; next++)
            text.Append(adding[next].Value).Append(' ').Append(adding[next].Key).Append('\n');
        return text.ToString();
    }

    private static Dictionary<string, (string Path, string Value)> Find(Func<string, bool> keys, string listing)
    {
        var found = new Dictionary<string, (string Path, string Value)>(StringComparer.Ordinal);
        var lines = new ListingLines(listing);
        while (lines.Next())
        {
            var key = KeyOf(lines.Path);
            if (keys(key))
                found.TryAdd(key, (lines.Path.ToString(), lines.Value.ToString()));
        }
        return found;
    }

    /// <summary>The listing sorted by path, unless it already is.</summary>
    private static string InOrder(string listing)
    {
        var lines = new ListingLines(listing);
        var last = "".AsSpan();
        while (lines.Next())
        {
            // Any path not strictly after the one before it, including a repeat, triggers a full
            // re-sort in which the last line for each path wins.
            if (last.SequenceCompareTo(lines.Path) >= 0)
            {
                var sorted = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var line in Lines(listing))
                    if (Entry(line) is (var path, _))
                        sorted[path] = line;
                return Text(sorted);
            }
            last = lines.Path;
        }
        return listing;
    }

    private Seen?[] After(string key, IReadOnlyList<string> dirs, IReadOnlyList<string> sides, IgnoreSet? ignores,
        OwnRecord? own, CancellationToken ct, long upTo = long.MaxValue)
    {
        var listings = new string?[dirs.Count];
        for (var i = 0; i < listings.Length; i++)
            listings[i] = Listing(dirs[i], ignores, ct);
        // Each side's Meanwhile compares the walk with its "i+1.current" listing. Without an own
        // record or a current listing there is none.
        return listings.Select((n, i) => n == null
            ? null
            : new Seen(n, own != null && ReadList(key, $"{i + 1}.current") is { } saw
                ? Compare(saw, n, own, SideNumber(sides[i]), upTo)
                : null)).ToArray();
    }

    private (string Reason, string? Side) ReasonFor(IReadOnlyList<string> dirs, IReadOnlyList<string> sides,
        IReadOnlyList<Meanwhile?> found, SafetySettings s, bool nothingDeleted, CancellationToken ct)
    {
        // The first side with a reason wins, in sides order.
        for (var i = 0; i < dirs.Count; i++)
            if (found[i] is { } m && Why(dirs[i], m, s, nothingDeleted, ct) is { Length: > 0 } reason)
                return (reason, sides[i]);
        return ("", null);
    }

    /// <summary>Whether what the folders hold after a run is within the settings.</summary>
    public bool Settles(string key, IReadOnlyList<string> dirs, SafetySettings s, IgnoreSet? ignores, OwnRecord? own, bool nothingDeleted = false, IReadOnlyList<string>? sides = null, CancellationToken ct = default)
    {
        // Without an own record, nothing can tell the sync's changes from others, so the run
        // counts as settled.
        if (!s.Enabled || own == null) return true;
        sides = Sides(sides, dirs.Count);
        try
        {
            var seen = After(key, dirs, sides, ignores, own, ct);
            if (ct.IsCancellationRequested) return true;
            for (var i = 0; i < seen.Length; i++)
                if (seen[i] is { Meanwhile: { } m } now && m.Differs * 20L < m.Total)
                    WriteFile(key, $"{i + 1}.after", m.Listing ?? now.Now);
            return ReasonFor(dirs, sides, [.. seen.Select(f => f?.Meanwhile)], s, nothingDeleted, ct).Reason.Length == 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An unreadable folder or record means the run did not settle.
            return false;
        }
    }

    /// <summary>Whether what these paths hold after a run is within the settings.</summary>
    public bool SettlesPaths(string key, IReadOnlyList<string> dirs, IReadOnlyList<string> paths, SafetySettings s, IgnoreSet? ignores, OwnRecord? own, IReadOnlyList<string>? sides = null, CancellationToken ct = default)
    {
        if (!s.Enabled || own == null) return true;
        sides = Sides(sides, dirs.Count);
        try
        {
            var seen = AfterPaths(key, dirs, paths, sides, Saved(key, sides, ignores), ignores, own, ct);
            if (ct.IsCancellationRequested) return true;
            return ReasonFor(dirs, sides, [.. seen.Select(f => f?.Meanwhile)], s, false, ct).Reason.Length == 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private Seen?[] AfterPaths(string key, IReadOnlyList<string> dirs, IReadOnlyList<string> paths, IReadOnlyList<string> sides,
        string?[] saved, IgnoreSet? ignores, OwnRecord? own, CancellationToken ct)
    {
        var listings = new string?[dirs.Count];
        for (var i = 0; i < listings.Length; i++)
            listings[i] = string.IsNullOrEmpty(saved[i]) ? null : ListingUnder(dirs[i], paths, ignores, ct, Looking);
        var keys = PathSync.Keys(paths);
        return listings.Select((n, i) => n == null
            ? null
            : new Seen(n, own != null && ReadList(key, $"{i + 1}.look") is { } look
                ? Compare(look, n, own, SideNumber(sides[i]), long.MaxValue, LinesUnder(saved[i]!, paths, ignores).Count, keys)
                : null)).ToArray();
    }

    public TimeSpan WatchEvery { get; set; }

    public TimeSpan WatchWait { get; set; }

    public Action? Looked { get; set; }

    internal Watch StartWatch(string key, IReadOnlyList<string> dirs, SafetySettings s, IgnoreSet? ignores, OwnRecord own,
        bool nothingDeleted, Action<string> pause, CancellationToken stopping, IReadOnlyList<string>? sides = null)
        => new(this, key, dirs, Sides(sides, dirs.Count), s, ignores, own, nothingDeleted, pause, stopping);

    /// <summary>
    /// Pauses the pair when the watch found a reason, otherwise moves the
    /// current listings forward. True when it paused.
    /// </summary>
    private bool Conclude(string key, IReadOnlyList<string> dirs, IReadOnlyList<string> sides, SafetySettings s,
        IgnoreSet? ignores, OwnRecord own, bool[] keeps, (string Reason, string? Side) why, Seen?[] folders, long upTo,
        Action<string> pause)
    {
        // A shape mismatch, or a state folder removed meanwhile, means nothing is concluded.
        if (folders.Length != dirs.Count || !Directory.Exists(Folder)) return false;
        if (why.Reason.Length > 0)
        {
            try
            {
                // The passed note records each side's own-record position, so GoesBy and Carry
                // replay only what came after this pause.
                Pass(key, sides, ignores, EndedByALook, own.Seen(SideNumber(PcSide)), own.Seen(SideNumber(NasSide)));
                IsAbout(key, why.Side);
                WritePause(key, why.Reason, null);
                // Write failures are swallowed. The pause callback below still runs, because
                // stopping the sync matters more than the list.
                WriteChanges(key, dirs, ignores, sides, default,
                    [.. folders.Select<Seen?, (string Was, string Now)?>(f =>
                        f is { Meanwhile: { } m } ? (m.Listing ?? f.Now, f.Now) : null)]);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
            pause(why.Reason);
            return true;
        }
        for (var i = 0; i < dirs.Count; i++)
        {
            if (folders[i] is not { Meanwhile: { } m } seen) continue;
            // The first listing from before the run is kept once as "before", which Carry later
            // uses as the pre-run state.
            if (!Has(key, $"{i + 1}.{Before}") && ReadList(key, $"{i + 1}.current") is { } current)
                WriteFile(key, $"{i + 1}.{Before}", current);
            // A kept side keeps its put-back listing and does not advance the seen point, so its
            // uncounted deletions are judged again next time.
            WriteFile(key, $"{i + 1}.current", keeps[i] ? m.Listing ?? seen.Now : seen.Now);
            if (!keeps[i]) own.Saw(SideNumber(sides[i]), upTo);
        }
        return false;
    }

    /// <summary>A change line's kind and path.</summary>
    internal static (string Kind, string Path) ChangeParts(string change)
    {
        var parts = change.Split('\t', 3);
        // A malformed line gives kind "" and path "./", which no kind filter selects.
        return parts is { Length: 3 } ? (parts[0], parts[2]) : ("", "./");
    }

    /// <summary>What could not be read during one listing.</summary>
    internal sealed class Gaps
    {
        public const int Most = 50;
        private readonly string _dir;
        private readonly int _most;
        private readonly Lock _lock = new();
        private readonly List<string> _denied = [];
        /// <summary>
        /// The first place the walk failed or was denied, used by Where.
        /// </summary>
        private string? _at;
        /// <summary>
        /// Set by Seen once the walk completed, so a verdict can say the denials were the only
        /// problem.
        /// </summary>
        private bool _whole;

        public Gaps(string dir, int most)
        {
            _dir = dir;
            _most = most;
        }

        public int Count
        {
            get
            {
                lock (_lock) return _denied.Count;
            }
        }

        public bool Seen()
        {
            lock (_lock)
            {
                _whole = true;
                // Called at the end of a walk. True means something was denied and the listing
                // must fail.
                return _denied.Count > 0;
            }
        }

        public IReadOnlyList<string> Denied
        {
            get
            {
                lock (_lock) return [.. _denied];
            }
        }

        public string Where
        {
            get
            {
                // Example: dir "D:\x" and "a/b" give "D:\x\a\b". An empty place means the root
                // folder itself.
                lock (_lock) return string.IsNullOrEmpty(_at) ? _dir : Path.Join(_dir, _at.Replace('/', '\\'));
            }
        }

        public bool Deny(string rel)
        {
            lock (_lock)
            {
                _at ??= rel;
                _denied.Add(rel);
                // With a cap of 5000, the 5000th denial returns false and ends the walk.
                return _denied.Count < _most;
            }
        }

        public void Ended(string rel)
        {
            lock (_lock) _at ??= rel;
        }

        public SafetyVerdict Verdict
        {
            get
            {
                var denied = Denied;
                // No denials means the walk ended on a failure, reported at the place it ended.
                if (denied is not { Count: > 0 })
                    return new SafetyVerdict(SafetyVerdictKind.Unreadable, Where);
                return new SafetyVerdict(SafetyVerdictKind.Unreadable, _dir) { Denied = denied, OnlyDenied = Whole };
            }
        }

        private bool Whole
        {
            get
            {
                lock (_lock) return _whole;
            }
        }
    }

    /// <summary>Whether a listing path is ignored, remembering the last folder asked about.</summary>
    private sealed class LeftAlone
    {
        private readonly IgnoreSet? _ignores;
        private string? _folder;
        private string _folderKey = "";
        private bool _folderIs;

        public LeftAlone(IgnoreSet? ignores)
        {
            _ignores = ignores;
        }

        public bool Is(string path)
        {
            // Without rules nothing is ignored. The folder's ignored state is cached across
            // consecutive paths in the same folder.
            if (_ignores is null) return false;
            var slash = path.LastIndexOf('/');
            // "./a/b/c.txt" gives folder "a/b". "./c.txt" has its slash at 1, so its folder is "".
            var folder = slash > 2 ? path[2..slash] : "";
            if (folder != _folder)
            {
                _folder = folder;
                _folderKey = Names.Fold(folder);
                _folderIs = PathSync.Ignored(folder, _ignores);
            }
            // A path inside an ignored folder is ignored whatever its own name.
            if (_folderIs) return true;
            var name = Names.Fold(path[(slash + 1)..]);
            return _ignores.Matches(name, PathX.JoinKey(_folderKey, name));
        }
    }

    private sealed record LetGo(string What, string How, long Pc, long Nas)
    {
        /// <summary>
        /// The sides are the words of the About text before '|'.
        /// </summary>
        public IReadOnlyList<string> Sides => What.Split('|')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// Only a note from a watch pause carries positions. Every other note replays the whole
        /// record from 0.
        /// </summary>
        public long From(string side) => How == EndedByALook ? (side == PcSide ? Pc : Nas) : 0;

        public string Text => string.Create(CultureInfo.InvariantCulture, $"{What}\n{How}\n{Pc} {Nas}\n");
    }

    private class NotReadException : IOException
    {
        public NotReadException(string message, Exception? inner = null) : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Derives from NotReadException and so from IOException. Every catch for those types also
    /// catches damage unless it catches damage first.
    /// </summary>
    private sealed class DamagedException : NotReadException
    {
        public DamagedException(string file) : base(file + " is damaged")
        {
        }
    }

    internal sealed record Meanwhile(int Gone, int Changed, int Odd, int Differs, int Total, string? Listing)
    {
        /// <summary>
        /// The replaced paths that VirtualDisks.CouldBe accepts, which Why(Meanwhile) checks for
        /// intact disks.
        /// </summary>
        public IReadOnlyList<string> Disks { get; init; } = [];
    }

    private readonly record struct Act(char Kind, long Size, long At, string Path);

    /// <summary>What the sync itself did to each path, in order.</summary>
    private sealed class Acts
    {
        private readonly Dictionary<string, List<Act>> _all = new(StringComparer.Ordinal);
        private bool _folders;

        public static Acts Of(OwnRecord did, int side, long from)
        {
            var acts = new Acts();
            Each(did, side, (c, at) =>
            {
                // Only acts after the given position are kept.
                if (at > from) acts.Add(c, at);
            });
            return acts;
        }

        public bool None => _all.Count == 0;

        public IEnumerable<string> Keys => _all.Keys;

        public bool Has(string key) => _all.ContainsKey(key);

        public void Add(OwnChange c, long at)
        {
            var key = Names.Fold(c.Path);
            // An 'X' entry undoes the latest act on its key. Without an earlier act it does
            // nothing.
            if (c.Kind == 'X')
            {
                if (_all.TryGetValue(key, out var undone) && undone.Count > 0)
                    undone.RemoveAt(undone.Count - 1);
                return;
            }
            if (!_all.TryGetValue(key, out var list))
                _all[key] = list = [];
            // Any act other than a copy may be on a folder, which makes Last look at parent keys.
            _folders |= c.Kind != 'P';
            list.Add(new Act(c.Kind, c.Size, at, c.Path));
        }

        public Act? Last(string key, bool copiedOrDeleted = false)
        {
            // With copiedOrDeleted, only 'D' and 'P' acts count.
            bool Counts(Act x) => !copiedOrDeleted || x.Kind is 'D' or 'P';

            Act? last = null;
            if (_all.TryGetValue(key, out var own))
            {
                var i = own.FindLastIndex(Counts);
                if (i >= 0) last = own[i];
            }
            // For "a/b/c" the keys "a" and "a/b" are checked. A later non-copy act on a parent
            // folder wins over the file's own last act.
            for (var at = _folders ? key.IndexOf('/') : -1; at >= 0; at = key.IndexOf('/', at + 1))
            {
                if (!_all.TryGetValue(key[..at], out var above)) continue;
                var j = above.FindLastIndex(x => x.Kind != 'P' && Counts(x));
                if (j >= 0 && !(last is { } l && above[j].At <= l.At))
                    last = above[j];
            }
            return last;
        }
    }

    /// <summary>Walks a listing's lines without copying them.</summary>
    private struct ListingLines
    {
        private readonly string _text;
        private int _next;
        private int _start;
        private int _path;
        private int _end;

        public ListingLines(string text)
        {
            _text = text;
        }

        public bool Next()
        {
            // Lines with fewer than two spaces are skipped. Path starts after the second space,
            // and Value ends before it.
            while (_next < _text.Length)
            {
                _start = _next;
                _end = _text.IndexOf('\n', _start);
                if (_end < 0) _end = _text.Length;
                _next = _end + 1;
                var first = _text.AsSpan(_start, _end - _start).IndexOf(' ');
                var second = first < 0 ? -1 : _text.AsSpan(_start + first + 1, _end - _start - first - 1).IndexOf(' ');
                if (second >= 0)
                {
                    _path = _start + first + 1 + second + 1;
                    return true;
                }
            }
            return false;
        }

        public readonly ReadOnlySpan<char> Path => _text.AsSpan(_path, _end - _path);

        public readonly ReadOnlySpan<char> Value => _text.AsSpan(_start, _path - 1 - _start);

        public readonly int Start => _start;

        public static ListingLines At(string text, int start)
        {
            // Starts parsing at a known line start. ListingIndex relies on that to read a single
            // line.
            var lines = new ListingLines(text) { _next = start };
            lines.Next();
            return lines;
        }
    }

    /// <summary>Finds a path's size in a sorted listing.</summary>
    private sealed class ListingIndex
    {
        private readonly string _text;
        private readonly List<int> _starts = [];

        /// <summary>
        /// Records each parsable line's start. The binary search below assumes the listing is
        /// sorted by ordinal path.
        /// </summary>
        public ListingIndex(string text)
        {
            _text = text;
            var lines = new ListingLines(text);
            while (lines.Next())
                _starts.Add(lines.Start);
        }

        public long? Size(string rel)
        {
            var low = 0;
            var high = _starts.Count - 1;
            while (low <= high)
            {
                var mid = (low + high) / 2;
                var line = ListingLines.At(_text, _starts[mid]);
                // Compares without the "./" prefix, because copy paths in the own record are
                // stored bare.
                var order = line.Path[2..].SequenceCompareTo(rel.AsSpan());
                if (order == 0)
                    return long.TryParse(SizeOf(line.Value), NumberStyles.None, CultureInfo.InvariantCulture, out var size)
                        ? size : null;
                if (order < 0) low = mid + 1;
                else high = mid - 1;
            }
            return null;
        }
    }

    private sealed record Seen(string Now, Meanwhile? Meanwhile);

    /// <summary>Looks at the folders now and then while a sync runs, and pauses it when too much changes.</summary>
    internal sealed class Watch : IDisposable
    {
        private readonly Lock _lock = new();
        private readonly ManualResetEventSlim _left = new();
        private readonly CancellationTokenSource _over;
        private readonly CancellationToken _token;
        private readonly SafetyCheck _safety;
        private readonly string _key;
        private readonly IReadOnlyList<string> _dirs;
        private readonly IReadOnlyList<string> _sides;
        private readonly SafetySettings _s;
        private readonly IgnoreSet? _ignores;
        private readonly OwnRecord _own;
        private readonly bool _nothingDeleted;
        private readonly Action<string> _pause;

        public Watch(SafetyCheck safety, string key, IReadOnlyList<string> dirs, IReadOnlyList<string> sides,
            SafetySettings s, IgnoreSet? ignores, OwnRecord own, bool nothingDeleted, Action<string> pause,
            CancellationToken stopping)
        {
            _safety = safety;
            _key = key;
            _dirs = dirs;
            _sides = sides;
            _s = s;
            _ignores = ignores;
            _own = own;
            _nothingDeleted = nothingDeleted;
            _pause = pause;
            // A linked source lets Dispose stop the watch without cancelling the caller's token.
            // The thread starts at once.
            _over = CancellationTokenSource.CreateLinkedTokenSource(stopping);
            _token = _over.Token;
            new Thread(Run) { IsBackground = true, Name = "NAS Sync watch" }.Start();
        }

        public void Dispose()
        {
            // Cancelling under the lock waits for a running Conclude to finish its writes. The
            // thread then gets up to 2 seconds to leave.
            lock (_lock) _over.Cancel();
            _left.Wait(TimeSpan.FromSeconds(2));
        }

        private bool Round()
        {
            // A reason found is looked at again after SecondLookWait. True means the pair was
            // paused, which ends the watch.
            var now = Look();
            if (now.Why.Reason.Length > 0)
            {
                if (_token.WaitHandle.WaitOne(_safety.SecondLookWait(_dirs))) return false;
                now = Look();
            }
            // With nothingDeleted, a side that would trip once deletions count keeps its put-back
            // listing, so those deletions stay visible.
            var keeps = now.Found.Select((f, i) =>
                _nothingDeleted && now.Why.Reason.Length == 0 && f?.Meanwhile is { } m
                && _safety.Why(_dirs[i], m, _s, false, _token).Length > 0).ToArray();
            lock (_lock)
                return !_token.IsCancellationRequested
                       && _safety.Conclude(_key, _dirs, _sides, _s, _ignores, _own, keeps, now.Why, now.Found, now.UpTo, _pause);
        }

        private ((string Reason, string? Side) Why, Seen?[] Found, long UpTo) Look()
        {
            // The record length is taken before waiting and walking. Acts recorded during the look
            // are left for the next round.
            var upTo = _own.Length;
            if (_token.WaitHandle.WaitOne(_safety.WatchWait))
                return (("", null), [], upTo);
            var found = _safety.After(_key, _dirs, _sides, _ignores, _own, _token, upTo);
            return (_safety.ReasonFor(_dirs, _sides, [.. found.Select(f => f?.Meanwhile)], _s, _nothingDeleted, _token),
                found, upTo);
        }

        private void Run()
        {
            try
            {
                var wait = _safety.WatchEvery.TotalMilliseconds;
                while (Sleep(wait))
                {
                    var started = Awake.Milliseconds;
                    var done = false;
                    try
                    {
                        // IO and access failures skip one round. The watch keeps running.
                        done = Round();
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    {
                    }
                    _safety.Looked?.Invoke();
                    if (done) return;
                    // Longer waits as the look itself takes longer.
                    wait = Math.Max(_safety.WatchEvery.TotalMilliseconds, (Awake.Milliseconds - started) * 20d);
                }
            }
            finally
            {
                _left.Set();
            }
        }

        private bool Sleep(double milliseconds)
        {
            var until = Awake.Milliseconds + milliseconds;
            // Checks the token at least once a second, and gives false as soon as it is cancelled.
            while (Awake.Milliseconds < until)
                if (_token.WaitHandle.WaitOne((int)Math.Clamp(until - Awake.Milliseconds, 1d, 1000d)))
                    return false;
            return !_token.IsCancellationRequested;
        }
    }
}
