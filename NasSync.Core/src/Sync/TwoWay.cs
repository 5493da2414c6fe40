/*
 * What a pair turning two-way needs to know of its folders, and the words of the ask. Count walks
 * both folders and sorts each file: only on this PC (Moved when Fill & Spill or Move took it off
 * the PC before, Cloud when it is only a cloud placeholder), only on the other side, the same on
 * both, or different. Room reads the space free on both sides. Text turns the finding into the
 * ask's words, and AsksNew says whether a new pair needs asking at all: only when both sides hold
 * files, when the count isn't whole, or when a side lacks the room. IsThere tells a folder that
 * isn't there at all from one that is there but couldn't be read.
 */
using System.Runtime.InteropServices;
using NasSync.Core.Status;
using NasSync.Engine;

namespace NasSync.Core.Sync;

/// <summary>
/// The folders of a pair that is or becomes two-way.
/// </summary>
public static class TwoWay
{
    /// <summary>Whether the folder is there.</summary>
    public static bool IsThere(string path) => Directory.Exists(path);

    /// <summary>
    /// Counts what both folders hold. A folder that isn't there yet counts as empty; one that is
    /// there but can't be read gives no count. Null when the count was stopped.
    /// </summary>
    public static TwoWayFound? Count(string pc, string other, IgnoreSet ignores, IReadOnlySet<string>? moved,
        Action<int, int>? progress, CancellationToken ct)
    {
        var seen = new int[2];
        int cloudFolders = 0;
        var sides = new[] { new Dictionary<string, SyncedFile>(StringComparer.Ordinal), new Dictionary<string, SyncedFile>(StringComparer.Ordinal) };

        // Folders on this PC that are only in the cloud are counted, not walked.
        bool InCloud(int side, FolderEntry e, string key)
        {
            if (side == 1 || e.Kind != Kind.Folder || !CloudFetch.CloudMarks(e.Marks)) return false;
            Interlocked.Increment(ref cloudFolders);
            return true;
        }

        SyncedWalk? walk = SyncedFiles.Walk(pc, other, ignores, InCloud, files =>
        {
            foreach (SyncedFile f in files)
            {
                sides[f.Side][f.Key] = f;
                Interlocked.Increment(ref seen[f.Side]);
            }
        }, tick: () => progress?.Invoke(Volatile.Read(ref seen[0]), Volatile.Read(ref seen[1])), ct: ct);
        if (walk is null || ct.IsCancellationRequested) return null;
        if (walk.NoPc && IsThere(pc)) return new TwoWayFound(TwoWayLook.UnreadPc);
        if (walk.NoOther && IsThere(other)) return new TwoWayFound(TwoWayLook.UnreadOther);

        FileSum only = default, cloud = default, theirs = default, wasMoved = default;
        int both = 0, differ = 0;
        long differPc = 0, differOther = 0;
        foreach (SyncedFile f in sides[0].Values)
        {
            if (sides[1].TryGetValue(f.Key, out SyncedFile o))
            {
                // A file is the same on both sides when its size and its time to the second agree.
                if (o.Size == f.Size && o.MTime == f.MTime) both++;
                else { differ++; differPc += f.Size; differOther += o.Size; }
                continue;
            }
            if (CloudFetch.CloudMarks(f.Marks)) { cloud = cloud.And(f.Size); continue; }
            only = only.And(f.Size);
            if (moved is not null && FillSpill.IsMoved(f.Key, moved)) wasMoved = wasMoved.And(f.Size);
        }
        foreach (SyncedFile o in sides[1].Values.Where(o => !sides[0].ContainsKey(o.Key)))
            theirs = theirs.And(o.Size);
        return new TwoWayFound(TwoWayLook.Counted, new TwoWayCount
        {
            Pc = only, Other = theirs, Cloud = cloud, CloudFolders = cloudFolders, Moved = wasMoved,
            Both = both, Differ = differ, DifferPc = differPc, DifferOther = differOther, Unread = walk.Unread.Count,
        });
    }

    /// <summary>
    /// The space free to this user beside each folder; a side that can't be measured has none.
    /// Shared when both folders are on one volume, whose reading the PC side carries.
    /// </summary>
    public static TwoWayRoom Room(string pc, string other)
    {
        string? pcVolume = Volume(pc), otherVolume = Volume(other);
        bool shared = pcVolume != null && string.Equals(pcVolume, otherVolume, StringComparison.OrdinalIgnoreCase);
        return new TwoWayRoom(Free(pc), shared ? null : Free(other), shared);
    }

    /// <summary>
    /// Whether a new pair is asked before it goes two-way: when both sides already hold files that
    /// the first sync puts together, when the count isn't there or isn't whole, or when a side
    /// hasn't the room for what comes to it.
    /// </summary>
    public static bool AsksNew(TwoWayFound found, TwoWayRoom room) =>
        found.Count is not { } c || c.BothHold || c.Unread > 0 || c.CloudFolders > 0 || Short(c, room) != null;

    /// <summary>The words of the ask: what the first two-way sync does with what was found.</summary>
    public static TwoWayText Text(TwoWayPair about, TwoWayFound found, TwoWayRoom room)
    {
        string there = "the " + about.Kind;
        string name = about.Name.Length > 0 ? about.Name : "this pair";
        string title = about.New ? $"Sync {name} both ways?" : $"Make {name} two-way?";
        List<string> points =
        [
            $"New and changed files on this PC are copied to {there}, and those on {there} to this PC.",
            $"Files deleted on one side are deleted on the other.",
            "A file changed on both sides is kept twice: the other copy is set beside it as a conflict.",
        ];
        const string pointsTitle = "From the first sync on:";
        if (found.Count is not { } c)
        {
            string why = found.Look switch
            {
                TwoWayLook.Away => $"{FailureReason.Capital(there)} can't be reached right now, so NAS Sync couldn't look at what's on both sides.",
                TwoWayLook.UnreadPc => "The folder on this PC can't be read right now, so NAS Sync couldn't count what's on it.",
                TwoWayLook.UnreadOther => $"The folder on {there} can't be read right now, so NAS Sync couldn't count what's on it.",
                _ => "What's on both sides wasn't counted.",
            };
            return new TwoWayText(title, why, [], pointsTitle, points,
                "Files that are on only one side are copied to the other; nothing is deleted by the first sync.", true, false);
        }

        List<(string Label, string Value)> facts = [];
        if (c.Pc.Files > 0) facts.Add(("Only on this PC", Sum(c.Pc)));
        if (c.Other.Files > 0) facts.Add(($"Only on {there}", Sum(c.Other)));
        if (c.Both > 0) facts.Add(("The same on both", MirrorAsk.Files(c.Both)));
        if (c.Differ > 0) facts.Add(("Different on both", MirrorAsk.Files(c.Differ)));
        if (c.Cloud.Files > 0) facts.Add(("Only in the cloud", Sum(c.Cloud)));
        if (c.CloudFolders > 0) facts.Add(("Only in the cloud", $"{MirrorAsk.Folders(c.CloudFolders)}, so there may be more"));
        if (c.Unread > 0) facts.Add(("Couldn't be read", $"{MirrorAsk.Folders(c.Unread)}, so there may be more"));
        if (c.Other.Files > 0 && PairModes.IsMoveMode(about.Mode))
            points.Add($"Files Move took off this PC come back to it from {there}.");

        string? shortOf = Short(c, room);
        string subtitle = shortOf
            ?? (c.ToPc == 0 && c.ToOther == 0 ? "Both sides hold the same files, so the first sync copies nothing."
                : $"The first sync copies {Words.Size(c.ToOther)} to {there} and {Words.Size(c.ToPc)} to this PC.");
        string callout = c.Differ > 0
            ? $"{MirrorAsk.Files(c.Differ)} differ between the two sides. Both copies of each are kept, one as a conflict, so nothing is lost."
            : "Nothing is deleted by the first sync: files on only one side are copied to the other.";
        bool warns = shortOf != null || c.Differ > 0 || c.Unread > 0 || c.CloudFolders > 0 || (c.Other.Files > 0 && PairModes.IsMoveMode(about.Mode));
        return new TwoWayText(title, subtitle, facts, pointsTitle, points, callout, warns, shortOf == null);
    }

    /// <summary>Why a side hasn't the room for what the first sync copies to it, or null when it has, or the room isn't known.</summary>
    private static string? Short(TwoWayCount c, TwoWayRoom room)
    {
        if (room.Shared)
            return room.Pc is { } free && c.ToPc + c.ToOther > free
                ? $"Both folders are on one disk with {Words.Size(free)} free, and the first sync copies {Words.Size(c.ToPc + c.ToOther)}."
                : null;
        if (room.Pc is { } pcFree && c.ToPc > pcFree)
            return $"This PC has {Words.Size(pcFree)} free, and the first sync copies {Words.Size(c.ToPc)} to it.";
        if (room.Other is { } otherFree && c.ToOther > otherFree)
            return $"The other side has {Words.Size(otherFree)} free, and the first sync copies {Words.Size(c.ToOther)} to it.";
        return null;
    }

    private static string Sum(FileSum s) => $"{MirrorAsk.Files(s.Files)} · {Words.Size(s.Bytes)}";

    /// <summary>Bytes free to this user beside the folder, or null when that can't be told.</summary>
    private static long? Free(string path)
    {
        try
        {
            return DriveMount.GetDiskFreeSpaceExW(Existing(path).TrimEnd('\\') + '\\', out long free, out _, out _) ? free : null;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>The volume's own path (its root or mount point, or the share), or null when it can't be told.</summary>
    private static string? Volume(string path)
    {
        try
        {
            var buffer = new char[1024];
            return GetVolumePathNameW(Existing(path), buffer, (uint)buffer.Length) ? new string(buffer).TrimEnd('\0') : null;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>The folder, or the nearest folder above it that is there, since a new pair's folder may not be made yet.</summary>
    private static string Existing(string path)
    {
        string? at = path;
        while (at is not null && !Directory.Exists(at)) at = PathX.Parent(at) is var up && up != at ? up : null;
        return at ?? path;
    }

    /// <summary>kernel32: the mount point of the volume a path is on.</summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetVolumePathNameW(string path, [Out] char[] volume, uint length);
}
