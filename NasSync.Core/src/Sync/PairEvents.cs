/*
 * Validates and condenses changed relative paths before they reach the engine as -path arguments,
 * and answers folder, ignore and containment questions about them. Clean normalises each path,
 * Covering folds case through Key and drops any path whose ancestor is also listed, and Merge
 * chains the two, rolling the deepest entries into their parents until the list fits. Resolve and
 * Beside also end in Covering, so each list they return has no duplicates or nested entries and is
 * sorted ordinally. IPairEvents gives reports default bodies, so an implementer overrides only
 * what it needs.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using NasSync.Engine;

namespace NasSync.Core.Sync;

/// <summary>
/// What a sync engine reports back to whoever asked it to run.
/// </summary>
public interface IPairEvents
{
    /// <summary>What a pair is doing now.</summary>
    void StateChanged(Pair pair, string from, string to, string title, string message);

    /// <summary>A pause lifting reads as an OK, not a note.</summary>
    void PauseLifted(Pair pair, string from, string title, string message) =>
        StateChanged(pair, from, "ok", title, message);

    /// <summary>The folder has caught up with the other end.</summary>
    void AllClear(Pair pair, string message) {}

    /// <summary>Something worth a banner.</summary>
    void Notify(Pair pair, string title, string message) {}

    /// <summary>How far the copy has got.</summary>
    void Progress(Pair pair, string text) {}
}

// The changed paths travel into the engine as -path flags, so every item is
// checked before it goes on the command line.
public static class PathSync
{
    /// <summary>
    /// The default ceiling on the length of Merge's result before entries are rolled up into their
    /// folders.
    /// </summary>
    public const int MaxPaths = 100;
    /// <summary>
    /// More raw changes than this make Merge return null before any path is cleaned.
    /// </summary>
    public const int MaxChanges = 20000;

    /// <summary>The relative path, normalised — '/' separators, no empty,
    /// '.' or '..' segment, no NUL — or null when it isn't one.</summary>
    public static string Clean(string rel)
    {
        // A leading separator would make the path absolute, and a line break, NUL or colon rejects
        // the path outright.
        if (rel.Length == 0 || rel[0] is '/' or '\\' ||
            rel.IndexOfAny(['\n', '\r', '\0', ':']) >= 0)
            return null;
        // Both separators split, and empty and '.' segments vanish, so a\.\b//c gives the parts a,
        // b and c.
        List<string> parts = [.. rel.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries).Where(p => p != ".")];
        // A '..' anywhere rejects the whole path instead of being resolved, and a path of only
        // dots and separators is rejected too; otherwise the parts rejoin with '/', giving a/b/c.
        return parts.Count == 0 || parts.Contains("..") ? null : string.Join('/', parts);
    }

    /// <summary>Case-folded and '/'-separated.</summary>
    public static string Key(string path) => Names.Fold(path.Replace('\\', '/'));

    /// <summary>The folder holding a path — '' at the top level.</summary>
    public static string Parent(string path) =>
        path.LastIndexOf('/') is >= 0 and var i ? path[..i] : "";

    /// <summary>How many segments the path has — 1 at the top level.</summary>
    public static int Depth(string path) => 1 + path.Count(c => c == '/');

    /// <summary>The folders between the account folder and the path itself,
    /// shallowest first.</summary>
    public static List<string> Ancestors(string path)
    {
        List<string> all = [];
        // Each '/' ends one ancestor: a/b/c adds a and a/b, while a top-level name yields an empty
        // list.
        for (int i = path.IndexOf('/'); i >= 0; i = path.IndexOf('/', i + 1))
            all.Add(path[..i]);
        return all;
    }

    /// <summary>The paths covered rather than listed — where a folder is
    /// reported along with its children, the children drop away.</summary>
    public static List<string> Covering(IEnumerable<string> paths)
    {
        // folded → as written, so the covering list keeps first sight of each
        // path.
        Dictionary<string, string> byKey = new(StringComparer.Ordinal);
        foreach (string p in paths)
            byKey.TryAdd(Key(p), p);
        // A key stays only when none of its ancestor keys is present, so a, a/b and a/c reduce to
        // a; the sort is on the spelling kept, not the key.
        return [.. byKey.Where(kv => !Ancestors(kv.Key).Any(byKey.ContainsKey)).Select(kv => kv.Value).Order(StringComparer.Ordinal)];
    }

    /// <summary>The changed set as the next run's covering list — or null
    /// where that is wrong: an empty set, more than <see cref="MaxChanges"/>,
    /// or a path that isn't one (<see cref="Clean"/>). A set still larger
    /// than <paramref name="max"/> has its deepest entries rolled up into
    /// their parent folders; where even the top level can't get it small
    /// enough, it is reported as a full run.</summary>
    public static List<string> Merge(
        IReadOnlyCollection<string> changed, int max = MaxPaths)
    {
        if (changed.Count == 0 || changed.Count > MaxChanges) return null;
        List<string> paths = new(changed.Count);
        foreach (string p in changed)
        {
            string n = Clean(p);
            // One bad path voids the whole list, so no unchecked item reaches the command line.
            if (n == null) return null;
            paths.Add(n);
        }
        List<string> covered = Covering(paths);
        // With max 2, a/b/c, a/b/d and a/e are three entries; only the depth-3 pair rolls up to
        // a/b, and Covering leaves a/b and a/e, which fits.
        while (covered.Count > max) {
            int deepest = covered.Max(Depth);
            // Once every entry is top level there is nothing left to roll up, so a list still over
            // max yields null.
            if (deepest <= 1) return null;
            // Each pass lifts only the deepest level by one; Covering then merges duplicates and
            // drops children of newly listed parents.
            covered = Covering(covered.Select(p => Depth(p) == deepest ? Parent(p) : p));
        }
        return covered;
    }

    /// <summary>Covered too, but each path stands in for its shallowest
    /// ancestor that <paramref name="isFolder"/> doesn't call a folder on
    /// both sides. Folder verdicts are kept, so no folder is checked
    /// twice.</summary>
    public static List<string> Resolve(IEnumerable<string> paths, Func<int, string, bool> isFolder)
    {
        Dictionary<string, bool> known = new(StringComparer.Ordinal);
        bool FolderOnBoth(string a)
        {
            string key = Key(a);
            if (!known.TryGetValue(key, out bool folder))
            {
                // A path counts as a folder only when sides 0 and 1 both say so; && skips the
                // side-1 probe once side 0 says no.
                folder = isFolder(0, a) && isFolder(1, a);
                known[key] = folder;
            }
            return folder;
        }
        // Each path becomes its shallowest ancestor that fails FolderOnBoth, or stays itself when
        // all pass: for a/b/c, with a a folder on both sides and a/b not, the result is a/b.
        return Covering(paths.Select(p => Ancestors(p).FirstOrDefault(a => !FolderOnBoth(a)) ?? p));
    }

    // A cloud drive's stand-in for a file it keeps elsewhere: the name with a
    // dot in front and ".icloud" behind.
    internal static bool IsICloudStandIn(string name) =>
        name.Length > ".icloud".Length && name[0] == '.' &&
        name.EndsWith(".icloud", StringComparison.OrdinalIgnoreCase);

    public static bool IsFolder(string path)
    {
        try
        {
            string ex = PathX.Extended(path);
            FileAttributes attrs = File.GetAttributes(ex);
            return (attrs & FileAttributes.Directory) != 0 &&
                // a reparse point is a folder unless it is a link
                ((attrs & FileAttributes.ReparsePoint) == 0
                    || !FileOps.IsLinkAt(path));
        }
        catch (Exception e) when (
            e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) {
            // A missing, unreadable or malformed path counts as not a folder instead of throwing.
            return false;
        }
    }

    /// <summary>
    /// Every path becomes a flag-and-value pair: a and b/c give -path, a, -path, b/c.
    /// </summary>
    public static List<string> EngineArgs(IEnumerable<string> paths) => [..
        paths.SelectMany(p => new[] { "-path", p })];

    public static string Summary(IReadOnlyList<string> paths) =>
        $"{paths.Count} changed item{(paths.Count == 1 ? "" : "s")} ({List(paths)})";

    /// <summary>
    /// At most three names are shown: five paths give a, b, c and 2 more.
    /// </summary>
    public static string List(IReadOnlyList<string> paths) =>
        string.Join(", ", paths.Take(3)) + (paths.Count > 3 ? $" and {paths.Count - 3} more" : "");

    // The others not already under one of the paths, covered.
    public static List<string> Beside(IReadOnlyList<string> paths, IEnumerable<string> others)
    {
        HashSet<string> keys = Keys(paths);
        // Clean at the splice.
        return Covering(others.Select(Clean).OfType<string>().Where(o => !Under(o, keys)));
    }

    // Each relative path, case-folded.
    public static HashSet<string> Keys(IEnumerable<string> paths) =>
        paths.Select(Key).ToHashSet(StringComparer.Ordinal);

    // Whether the path or one of its folders is among the keys.
    public static bool Under(string rel, IReadOnlySet<string> keys)
    {
        string k = Key(rel);
        // the name itself, then every ancestor folder between it and the
        // provider root
        if (keys.Contains(k)) return true;
        // For key docs/a/x the prefixes docs and docs/a are tried, so a listed folder covers
        // everything below it; the keys must already be folded, as Keys makes them.
        for (int i = k.IndexOf('/'); i >= 0; i = k.IndexOf('/', i + 1))
            if (keys.Contains(k[..i])) return true;
        return false;
    }

    // Whether the path or one of its folders matches an ignore pattern.
    public static bool Ignored(string rel, Engine.IgnoreSet ignores)
    {
        // no patterns: nothing to skip
        if (ignores == null) return false;
        string acc = "";
        // fold the same way every other name is — a pattern like "cache" has
        // to match "Cache" or "CACHE" just as well.
        foreach (string p in rel.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries))
        {
            string folded = Names.Fold(p);
            // The running key grows one folded segment at a time, so each level is matched by its
            // own name and by its path so far; the first hit returns, so an ignored folder hides
            // everything beneath it.
            acc = PathX.JoinKey(acc, folded);
            if (ignores.Matches(folded, acc)) return true;
        }
        return false;
    }
}
