/*
 * Sets an older file aside under a free dated "kept" name instead of overwriting it, and decides
 * whether two copies hold the same bytes. Compare waits for a file to go quiet, settles a size
 * difference without reading, and only then reads both sides through FillSpill. PutAside finds a
 * name free on both sides, writes it into the plan through Note, and then renames the file in its
 * own folder. Outcomes collect in Kept, Busy, Twice and Unsure for the caller to report. Names
 * that were noted but never moved gather privately until Unnote removes them from the plan again.
 */
using NasSync.Engine;
using static NasSync.Engine.FileOps;

namespace NasSync.Core.Sync;

/// <summary>Set something aside instead of losing it. Never delete in its place, so never guess.</summary>
internal sealed class KeepBoth(PairFiles files, string id, string src, string dst)
{
    /// <summary>
    /// The source root is only probed, to make sure a chosen kept name is free on that side too.
    /// </summary>
    private readonly string _src = PathX.Extended(src);
    /// <summary>
    /// The destination root is where PutAside looks for the displaced file by default, and it must
    /// still exist before a failed rename is taken back out of the plan.
    /// </summary>
    private readonly string _dst = PathX.Extended(dst);

    /// <summary>How long a file has to be left alone before we believe we are looking at it.</summary>
    public TimeSpan Quiet { get; init; } = TimeSpan.FromSeconds(5);
    /// <summary>Online-only — fetching one copies the whole file down, for a decision we may not need.</summary>
    public Func<string, bool> CloudOnly { get; init; } = CloudFetch.IsCloudOnly;
    /// <summary>Built only when a comparison gets as far as reading, and shared with the whole pass after.</summary>
    public Lazy<NasFlow> Flow { get; init; }
    /// <summary>
    /// Passed into every content comparison; inside Aside it also serves as the step callback, so a
    /// cancel throws out of the read.
    /// </summary>
    public CancellationToken Ct { get; init; }
    /// <summary>Told the name being tried, before we touch the folder it should be in.</summary>
    public Action<string> Renaming { get; init; }
    /// <summary>What was set aside, and where — so it can be put back together.</summary>
    public List<(string Key, string Kept)> Kept { get; } = [];
    /// <summary>
    /// Relative paths that PutAside could not set aside, because the file was missing or no name
    /// could be used.
    /// </summary>
    public List<string> Busy { get; } = [];
    /// <summary>It is the old file itself, just under a newer name — whatever finds it there holds it once.</summary>
    public List<(string Twin, Engine.FileOps.Entry Main)> Twice { get; } = [];
    /// <summary>A file we wanted to set aside that we could not tell was the right one.</summary>
    public List<string> Unsure { get; } = [];

    /// <summary>Same size, and stamps no more than two seconds apart.</summary>
    public static bool LooksLike(Engine.FileOps.Entry a, Engine.FileOps.Entry b)
        => LooksLike(a, b.Size, b.Stamp.Sec);
    /// <summary>
    /// Example: both sizes 4096 with stamps 100 and 102 match, but 100 and 103 do not.
    /// </summary>
    public static bool LooksLike(Engine.FileOps.Entry a, long size, long mtime)
        => a.Size == size && Math.Abs(a.Stamp.Sec - mtime) <= 2;

    /// <summary>Whether the two are the same bytes. Never says yes on a size and a timestamp alone:
    /// the old iCloud came down with the right numbers and quietly different text inside.</summary>
    public Alike Compare(string pc, Engine.FileOps.Entry mine, string there, Engine.FileOps.Entry theirs, Action step)
    {
        // One the provider has moved off this machine would be copied now, in full, and discarded — everything for a read
        // that may settle nothing. The size is the header again, so a genuine difference still costs no read at all.
        if (CloudOnly(pc) || AtRest(pc, mine, step) is not { } pin) return Alike.Later;
        // Different sizes settle it without reading, but only if the file opens; one that cannot
        // be opened is put off rather than called different.
        if (pin.Size != theirs.Size) return CanBeRead(pc) ? Alike.Other : Alike.Later;
        // A null result means the read settled nothing, so the answer is deferred.
        if (FillSpill.Compared(pc, there, step, Ct, Flow?.Value) is not { } same) return Alike.Later;
        // Both sides are checked again after the read, so a file that changed mid-read never
        // yields a verdict.
        if (!AsItWas(pc, pin) || !AsItWas(there, theirs)) return Alike.Later;
        return same ? Alike.Same : Alike.Other;
    }

    /// <summary>Whether the file at <paramref name="path"/> will still be the one we read, when it came from there.</summary>
    private Engine.FileOps.Entry? AtRest(string path, Engine.FileOps.Entry was, Action step)
    {
        // Without a change time there is nothing to wait on, so the file counts as not settled.
        if (ChangedAt(path) is not { } when) return null;
        var idle = DateTime.UtcNow - when;
        // Already quiet long enough: one check that size and stamp are unchanged is enough.
        if (idle >= Quiet) return AsItWas(path, was) ? was : null;
        // Its own span, not the order's: set the file aside one day, and the sweep that runs right behind gets to wait again.
        var wait = idle > TimeSpan.Zero ? Quiet - idle : Quiet;
        // Example: with Quiet at 5 s and idle at 2 s, the loop waits 3 s; a change time ahead of
        // now waits the full 5 s.
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (clock.Elapsed < wait)
        {
            step();                                     // Pause / Cancel would otherwise wait out the whole stretch
            // Each sleep is between 1 and 100 ms and never runs past the remaining wait, so step
            // is polled about ten times a second.
            Thread.Sleep(TimeSpan.FromMilliseconds(Math.Clamp((wait - clock.Elapsed).TotalMilliseconds, 1, 100)));
        }
        // The same again — the moment of the first pass is the last moment it was ever looked at.
        return AsItWas(path, was) && ChangedAt(path) == when ? was : null;
    }

    /// <summary>
    /// Opens the file and closes it at once; only IO and access errors count as unreadable, and
    /// anything else propagates.
    /// </summary>
    private static bool CanBeRead(string path)
    {
        try { using var _ = OpenRead(path); return true; }
        // Waiting is pointless: whatever is that wrong with the read will be the same in a minute.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>A regular file, still the size and the stamp it read.</summary>
    internal static bool AsItWas(string path, Engine.FileOps.Entry was)
    {
        // Anything but a regular file, such as a folder, fails here even when its size and stamp
        // match.
        var e = Lstat(path);
        // The stamp again and not just the size — exactly what every other write here is checked against.
        return e is { Exists: true, Kind: Kind.File } && e.Size == was.Size && e.Stamp.SameTime(was.Stamp);
    }

    /// <summary>"spec.pdf" → "spec (kept 2024-05-03 22.10).pdf" — the Finder way: the point goes back before the last one.</summary>
    public static string KeptName(string rel, long mtime, int n = 1)
    {
        // Example: "docs/spec.pdf" gives cut 5, folder "docs/" and name "spec.pdf"; a name with no
        // '/' gives cut 0 and an empty folder.
        var cut = rel.LastIndexOf('/') + 1;
        var folder = rel[..cut];
        var name = rel[cut..];
        var (stem, suffix) = (name, "");
        var dot = name.LastIndexOf('.');
        // A suffix is split off only if the dot is not first, is followed by something, is at most
        // 17 UTF-8 bytes including the dot, and the rest is extension characters; ".bashrc" and
        // "a." keep their whole name as the stem.
        if (dot > 0 && name.Length - dot > 1 && System.Text.Encoding.UTF8.GetByteCount(name.AsSpan(dot)) <= 17 && IsExtension(name.AsSpan(dot + 1)))
            (stem, suffix) = (name[..dot], name[dot..]);
        // The stamp is rounded down to the minute in local time, so two versions from the same
        // minute share the base name and differ only by n.
        var when = DateTimeOffset.FromUnixTimeSeconds(mtime).LocalDateTime.ToString("yyyy-MM-dd HH.mm", System.Globalization.CultureInfo.InvariantCulture);
        // n of 1 adds no number; n of 3 adds " 3" right before the closing parenthesis.
        var note = $" (kept {when}{(n > 1 ? " " + n.ToString(System.Globalization.CultureInfo.InvariantCulture) : "")})";
        // Long names near the 255 bytes the server allows write new copies that upload but can no longer be read,
        // listed, or deleted anywhere else —so shorten the name itself (never its extension) to stay under a
        // safe limit in UTF-8. HFS+ storage expands some accents, so allow headroom already here.
        var limit = System.Text.Encoding.UTF8.GetByteCount(name) <= 143 ? 143 : 255;
        // Bytes are counted in the decomposed form, and one whole text element is cut from the end
        // of the stem each pass; the stem may end up empty, while the note and suffix always stay.
        while (stem.Length > 0 && System.Text.Encoding.UTF8.GetByteCount(Apart(stem + note + suffix)) > limit)
            stem = stem[..^LastLength(stem)];
        return folder + stem + note + suffix;
    }

    /// <summary>
    /// Only reached with at least one character after the dot, because KeptName checks the length
    /// first.
    /// </summary>
    private static bool IsExtension(ReadOnlySpan<char> text)
    {
        // Letters, digits, '-' and '_' only: "2 (kept …)" after a dot is no extension.
        foreach (var c in text)
            if (!char.IsLetterOrDigit(c) && c is not ('-' or '_')) return false;
        return true;
    }
    /// <summary>
    /// Normalize throws on text it cannot decompose, such as a lone surrogate, and then the name is
    /// measured as it stands.
    /// </summary>
    private static string Apart(string name)
    {
        try { return name.Normalize(System.Text.NormalizationForm.FormD); }
        catch (ArgumentException) { return name; }
    }
    /// <summary>
    /// Finds where the final text element starts and returns its length, so a surrogate pair or a
    /// letter with combining marks is removed whole; for "ab" plus "e" with a combining accent it
    /// returns 2.
    /// </summary>
    private static int LastLength(string text)
    {
        var last = 0;
        for (var i = 0; i < text.Length; i += System.Globalization.StringInfo.GetNextTextElementLength(text, i)) last = i;
        return text.Length - last;
    }

    /// <param name="path">The same file, spelled the other way — NFD against the NFC it was read under, on a Mac.</param>
    public bool PutAside(string rel, string path = null)
    {
        // The displaced file may be spelled the other way again on the other machine — both must be checked before one is treated as missing.
        var was = Aside(rel, path ?? Spelled(_dst, rel));
        // Exactly one of the two lists receives each call's path.
        if (was is not null) Kept.Add((rel, was));
        else Busy.Add(rel);
        return was is not null;
    }

    /// <param name="from">Also recognised for what it is, every time the source still holds it — a first overwrite
    /// is not guaranteed to be the later one (two edits in one tick can make the copy look the later one by its timestamp).</param>
    private string Aside(string rel, string from)
    {
        // ...or misses its first self and parks the same text a second time — (kept …) (kept …) (kept …) — or calls
        // the old bytes new whenever ITS size happens to match, in a folder the other machine never sees.
        if (Lstat(from) is not { Exists: true, Kind: Kind.File } was) return null;
        // Numbers run from 1 to 999, and the first that is free on the source side and either free
        // or already ours here wins.
        for (var n = 1; n <= 999; n++)
        {
            var kept = KeptName(rel, was.Stamp.Sec, n);
            var there = Lstat(Spelled(_src, kept));
            // The name must also be free where the file came from, or the copy carried over later
            // would land on something there.
            if (there.Exists || !IsNotFound(there.Error))   // any outcome but an explicit not-found might be a real file
                continue;
            // The slash becomes a backslash so FileName takes only the last segment, and the
            // target sits beside the file being moved.
            var to = PathX.Join(PathX.Parent(from), PathX.FileName(kept.Replace('/', '\\')));
            if (Lstat(to) is var me && me.Exists)
            {
                // Already where it should be — checked BEFORE the name is written down, or the first pass over it is where we give up.
                if (me.Kind == Kind.File && KeepBoth.LooksLike(was, me) && FillSpill.Compared(to, from, Ct.ThrowIfCancellationRequested, Ct, Flow?.Value) == true)
                {
                    // IsNoted returns false if the plan cannot be read, so Note is tried again; a
                    // failed Note gives up.
                    if (!IsNoted(kept) && !Note(kept)) return null;   // already there but never put into the plan
                    Twice.Add((rel, was));      // nothing about THIS file is wrong, whichever of the pair we later drop
                    return kept;
                }
                continue;                       // a different file under a name ours carries — never ever ever
            }
            // Any failure other than not-found leaves the target unknown, so nothing is renamed.
            if (!IsNotFound(me.Error)) return null;   // out of sight is gone, not absent
            // In the plan BEFORE the settling pause, so a stop in between leaves it known — and, crucially, renders it gone from
            // the log. Noted only on the way out blind: everything before it either stops the pass or puts the exact file back.
            if (!Note(kept)) return null;
            // The callback runs after the name is in the plan and before the folder is touched.
            Renaming?.Invoke(kept);
            // The file must still match what was read, and the move never overwrites, so a name
            // taken in the meantime fails it.
            if (AsItWas(from, was) && Renamed(from, to))            // atomic, and it is THE file we read
                return kept;
            // Not once the source has said out loud that it is gone (358/23): "I read its name, then the move failed" is not
            // proof the file is elsewhere — and saying "where is it" on the result plate is worse than saying nothing.
            var left = Lstat(to);
            // Taken back out of the plan only when the target is provably absent and the
            // destination root still exists; otherwise the name stays noted and is reported as
            // unsure.
            if (!left.Exists && IsNotFound(left.Error) && Directory.Exists(_dst)) _unnoted.Add(kept);
            else Unsure.Add(kept);
            return null;
        }
        // Also reached when every free name was a different file under our name.
        return null;    // 999 names, none of them free and none of them ours
    }

    private static bool Renamed(string from, string to)
    {
        try { File.Move(from, to, overwrite: false); return true; }
        // A racing writer can create either name in the same split second, so the exception
        // is as normal as the missing file.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Cache of the plan's moved list, loaded on the first IsNoted, kept in step by Note, and
    /// dropped by Unnote.
    /// </summary>
    private HashSet<string> _noted;
    /// <summary>Written into the plan, but the move never happened — to be taken out again.</summary>
    private readonly HashSet<string> _unnoted = new(StringComparer.Ordinal);

    /// <summary>
    /// A name counts as noted only if it is in the plan and not waiting to be removed; an
    /// unreadable plan reads as not noted.
    /// </summary>
    private bool IsNoted(string rel)
    {
        try { _noted ??= FillSpill.MovedList(files, id).ToHashSet(StringComparer.Ordinal); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
        return _noted.Contains(rel) && !_unnoted.Contains(rel);
    }

    /// <summary>Into the plan and into the settings at once, so a crash right after naming it leaves the file known —
    /// but NEVER renders it done: it is not done until it is at the other end.</summary>
    public bool Note(string rel)
    {
        // The caches change only after the plan accepted the name.
        if (!FillSpill.NoteMoved(files, id, rel)) return false;
        _noted?.Add(rel);
        _unnoted.Remove(rel);
        return true;
    }

    /// <summary>The name went back to what it was — whoever reads "hold where it lands" next must not hold what no longer exists.</summary>
    public void Unnote()
    {
        // Only names that Aside put in _unnoted are removed, and only if the plan still lists
        // them.
        if (_unnoted.Count == 0) return;        // only ever our OWN keep — never a copy the user kept deliberately
        try
        {
            var list = FillSpill.MovedList(files, id);
            if (list.RemoveAll(_unnoted.Contains) > 0) FillSpill.PutMoved(files, id, list);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        // The caches are reset even when the plan could not be rewritten, so the next IsNoted
        // reloads from the plan.
        _noted = null;
        _unnoted.Clear();
    }

    /// <summary>How the name is really spelled on that computer.</summary>
    /// <param name="seen">A folder's listing only — remembered per run; a name found there is found there for good.</param>
    internal static string Spelled(string root, string rel, Dictionary<string, Dictionary<string, string>> seen = null)
    {
        var path = PathX.Join(root, rel);
        // An all-ASCII path, or one that exists as joined, is returned without any folder listing.
        if (rel.All(char.IsAscii) || Lstat(path).Exists) return path;
        var at = root;
        foreach (var part in rel.Split('/'))
        {
            var next = PathX.Join(at, part);
            // ASCII is spelled the same on every machine. The rest might only be spelled the other way.
            if (!part.All(char.IsAscii) && !Lstat(next).Exists)
            {
                // With a cache, each folder is listed at most once per run; without one, every
                // non-ASCII part lists its folder again.
                if (seen?.TryGetValue(at, out var memo) != true) { memo = NamesIn(at); seen?.Add(at, memo); }
                // If a part has no folded match, the plainly joined path is returned, not a partly
                // resolved one.
                if (!memo.TryGetValue(Names.Fold(part), out var other)) return path;
                next = PathX.Join(at, other);
            }
            at = next;
        }
        return at;
    }

    /// <summary>
    /// Maps each folded name to its real spelling; when two entries fold alike, the first listed
    /// wins, and an unreadable folder gives an empty map.
    /// </summary>
    private static Dictionary<string, string> NamesIn(string folder)
    {
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        // What is really at the end of this path — subfolders included, exactly where a name like this parks itself.
        foreach (var e in FolderEntries.Read(folder, out _) ?? [])
            names.TryAdd(Names.Fold(e.Name), e.Name);
        return names;
    }

    /// <summary>
    /// Shows at most 20 pairs with only the file name of each kept copy; 23 entries end with ", and
    /// 3 more".
    /// </summary>
    public static string Text(IReadOnlyList<(string Key, string Kept)> kept)
        => string.Join(", ", kept.Take(20).Select(k => $"{k.Key} → {k.Kept[(k.Kept.LastIndexOf('/') + 1)..]}"))
           + (kept.Count > 20 ? $", and {kept.Count - 20} more" : "");
}
