/*
 * Counts what a mirror pair's first sync would delete from its destination, then turns that count
 * into the text of the confirmation prompt. MirrorPlaces decides which folder is the source and
 * which the destination, and how each is named. Count walks the destination first and collects
 * every file it holds. It then walks the source and strikes out each file also found there, so
 * what is left exists only on the destination. Text takes the MirrorFound that Count returns: with
 * no count it says why nothing was counted, and otherwise it shows totals, the largest files and
 * the folders that weren't looked into.
 */
using System.Globalization;
using NasSync.Core.Status;
using NasSync.Engine;

namespace NasSync.Core.Sync;

/// <summary>What a mirror pair is moving things between, in the words the app uses: each folder's short name
/// and where it is, with the place added to the name only when both folders have the same name.</summary>
public sealed record MirrorPlaces
{
    /// <summary>
    /// Marks a place as the local machine; Paths drops any entry whose place is exactly this
    /// string.
    /// </summary>
    private const string ThisPc = "this PC";

    readonly string source;
    readonly string dest;
    readonly string sourceShort;
    readonly string sourceWhere;
    readonly string destShort;
    readonly string destWhere;

    /// <summary>
    /// toNas picks the direction: true makes pc the source and other the destination, and false
    /// does the reverse. Example: pc and other both "Docs" with toNas true give Source "Docs on
    /// this PC" and Dest "Docs on " plus otherWhere; with different names, each is just its short
    /// name.
    /// </summary>
    public MirrorPlaces(string pc, string other, string otherWhere, bool toNas)
    {
        sourceShort = toNas ? pc : other;
        sourceWhere = toNas ? ThisPc : otherWhere;
        destShort = toNas ? other : pc;
        destWhere = toNas ? otherWhere : ThisPc;
        var same = string.Equals(pc, other, StringComparison.OrdinalIgnoreCase);
        source = SourceShort + (same ? " on " + SourceWhere : "");
        dest = DestShort + (same ? " on " + DestWhere : "");
    }

    /// <summary>
    /// Built anew on every read, and only the side that isn't this PC appears, so a PC-to-NAS pair
    /// yields just a "To" entry holding otherWhere.
    /// </summary>
    public IReadOnlyDictionary<string, string> Paths =>
        new (string Key, string Where)[] { ("From", SourceWhere), ("To", DestWhere) }
            .Where(f => f.Where != ThisPc).ToDictionary(f => f.Key, f => f.Where);

    public string Source => source;
    public string SourceShort => sourceShort;
    public string SourceWhere => sourceWhere;
    public string Dest => dest;
    public string DestShort => destShort;
    public string DestWhere => destWhere;
}

/// <summary>Looking, not acting: what a mirror's first sync would delete that the destination already has.</summary>
public static class MirrorAsk
{
    const int Shown = 5;

    // Walks the destination, then the source. If a walk doesn't finish, it returns null rather than a count
    // as if there were nothing there.
    public static MirrorFound? Count(string pc, string other, bool toNas, IgnoreSet ignores,
        IReadOnlySet<string>? moved = null, Action<int, int>? progress = null, CancellationToken ct = default,
        int threads = 16, TimeSpan? stuckAfter = null)
    {
        // Side 0 is the PC folder and side 1 the other folder, which the InCloud check below
        // relies on; from and to map source and destination onto them.
        int from = toNas ? 0 : 1, to = toNas ? 1 : 0;
        // Running file totals per side: the walk callbacks add to them with Interlocked, and the
        // progress callback reads them with Volatile.
        var seen = new int[2];
        var inCloud = new List<(int Side, string Key)>();
        // Files on the destination not yet found on the source, keyed by Key; the value keeps the
        // relative path and size for the totals and the largest-files list.
        var only = new Dictionary<string, (string Rel, long Bytes)>(StringComparer.Ordinal);

        // Folders on this PC that are only in the cloud are noted, not walked.
        bool InCloud(int side, FolderEntry e, string key)
        {
            // Only cloud-marked PC-side folders are recorded; the lock guards the list, which is
            // read again under the same lock further down.
            if (side == 1 || e.Kind != Kind.Folder || !CloudFetch.CloudMarks(e.Marks)) return false;
            lock (inCloud) inCloud.Add((side, key));
            return true;
        }

        // Walks one side by passing that side's index to SyncedFiles.Walk, hands each file to the
        // given action, and gives the walk a progress callback that reports both sides' running
        // totals.
        SyncedWalk? Side(int side, Action<SyncedFile> each) =>
            SyncedFiles.Walk(pc, other, ignores, InCloud, files =>
            {
                foreach (var f in files) each(f);
                Interlocked.Add(ref seen[side], files.Count);
            }, threads, stuckAfter, () => progress?.Invoke(Volatile.Read(ref seen[0]), Volatile.Read(ref seen[1])), ct, side);

        void Keep(SyncedFile f)
        {
            // Cloud-marked files are skipped, and with a moved set so are files FillSpill.IsMoved
            // reports, so neither is ever counted as a deletion.
            if (CloudFetch.CloudMarks(f.Marks)) return;
            if (moved is null || !FillSpill.IsMoved(f.Key, moved)) only[f.Key] = (f.Rel, f.Size);
        }

        // Removing a key that isn't there does nothing, so source files the destination lacks are
        // passed over.
        void Lose(SyncedFile f) => only.Remove(f.Key);

        // The destination folder may not be there yet: that's the first-run case, and it means there's nothing
        // for a mirror to delete and no set of it to show.
        var dest = Side(to, Keep);
        if (dest is null) return null;
        // A missing or unreadable side gives a result with no count; DestinationEmpty is chosen
        // only when the destination is the other folder and TwoWay.IsThere says it isn't there.
        if (dest.NoPc || dest.NoOther)
            return new MirrorFound(toNas && !TwoWay.IsThere(other) ? MirrorLook.DestinationEmpty : MirrorLook.UnreadDest);

        // Nothing on the destination that could go: the source needn't be walked, because a mirror would delete
        // nothing whether the source were empty or unreadable.
        var unread = dest.Unread.Count;
        if (only.Count > 0)
        {
            // What would go, is only what's there to delete beside. If a folder can't be read on the source, or
            // is only in the cloud, a file under it may be missing from the source without being missing on
            // purpose. Don't count what can't be relied upon.
            var from_ = Side(from, Lose);
            if (from_ is null) return null;
            if (from_.NoPc || from_.NoOther)
                return new MirrorFound(MirrorLook.UnreadSource);

            // Item2 of each unread source entry is taken as a folder key, and the source side's
            // cloud-only folders join them; any remaining file that PathSync.Under places beneath
            // one of these is dropped.
            var hidden = from_.Unread.Select(u => u.Item2)
                .ToHashSet(StringComparer.Ordinal);
            lock (inCloud) hidden.UnionWith(inCloud.Where(c => c.Side == from).Select(c => c.Key));
            if (hidden.Count > 0)
                foreach (var k in only.Keys.Where(k => PathSync.Under(k, hidden)).ToList()) only.Remove(k);
            unread += from_.Unread.Count;
        }

        int cloud;
        // This totals cloud-only folders from both sides, but InCloud only ever records side 0.
        lock (inCloud) cloud = inCloud.Count;
        // The list holds at most Shown (5) relative paths, biggest first, with ties in ordinal
        // path order. Example: sizes 9, 9 and 3 for "b", "a" and "c" give a, b, c.
        return new MirrorFound(MirrorLook.Counted,
            new MirrorCount(only.Count, only.Values.Sum(f => f.Bytes),
                only.Values.OrderByDescending(f => f.Bytes).ThenBy(f => f.Rel, StringComparer.Ordinal)
                    .Take(Shown).Select(f => f.Rel).ToList(),
                unread, cloud));
    }

    /// <summary>The words that go with it. If nothing was counted, it says what the mirror would do without
    /// quoting a number of files that isn't known. If <see cref="MirrorCount.Unread"/> or
    /// <see cref="MirrorCount.CloudFolders"/> named folders whose insides weren't counted, it says there may
    /// be more.</summary>
    public static PairAskText Text(MirrorPlaces p, MirrorFound found, int days, bool? keeps = null)
    {
        // Facts always name both places in full; Source and Dest add the place only when the two
        // names match.
        List<(string, string)> facts = [("From", $"{p.SourceShort} on {p.SourceWhere}"), ("To", $"{p.DestShort} on {p.DestWhere}")];
        List<string> points =
        [
            $"Files you delete in {p.Source} are deleted from {p.Dest}.",
            $"Files you rename in {p.Source} are removed from {p.Dest} under their old name.",
            $"Changes made directly in {p.Dest} are overwritten.",
        ];
        var stop = $"To never delete anything in {p.Dest}, choose Keep Files.";
        var title = $"Mirror {p.Source} to {p.Dest}?";

        // What Version History keeps of what's deleted, or that it keeps nothing while the disk is nearly full.
        string Kept(string what) =>
            (keeps ?? VersionHistory.Default.HasRoom)
                ? $"Version History keeps a copy of {what} for {Days(days)}. "
                : "This PC's disk is nearly full, so Version History keeps no copies of what's deleted right now. ";

        // No count means a walk stopped or a side was missing or unreadable. The general point
        // about unmatched files goes first, and the subtitle names which side couldn't be read.
        if (found.Count is not { } c)
        {
            points.Insert(0, $"Files that aren't in {p.Source} are deleted from {p.Dest}.");
            return new PairAskText
            {
                Title = title,
                Subtitle = found.Look switch
                {
                    MirrorLook.UnreadSource => $"{p.Source} can't be read right now, so NAS Sync can't count what would be deleted.",
                    MirrorLook.UnreadDest => $"{p.Dest} can't be read right now, so NAS Sync can't count what would be deleted.",
                    _ => $"What would be deleted wasn't counted.",
                },
                Facts = facts,
                Paths = p.Paths,
                PointsTitle = $"From the first sync on, {p.Dest} is kept as an exact copy:",
                Points = points,
                Callout = Kept("each file that's deleted") + stop,
                Warns = true,
                Deletes = true,
            };
        }
        var hasDeletes = c.Files > 0;
        if (hasDeletes) facts.Add(("Deleted now", $"{Files(c.Files)} · {Words.Size(c.Bytes)}"));
        if (c.Unread > 0) facts.Add(("Couldn't be read", $"{Folders(c.Unread)}, so there may be more"));
        if (c.CloudFolders > 0) facts.Add(("Only in the cloud", $"{Folders(c.CloudFolders)}, so there may be more"));

        // The largest by file name only, and how many more there are.
        var list = hasDeletes ? c.Largest.Select(r => r[(r.LastIndexOf('/') + 1)..]).ToList() : [];
        // Example: 12 files with 5 shown adds "and 7 more".
        if (c.Files > c.Largest.Count) list.Add($"and {Number(c.Files - c.Largest.Count)} more");

        // If anything is deleted, or the count isn't whole, it warns and says what Version History keeps.
        var deletes = hasDeletes || !c.Whole;
        return new PairAskText
        {
            Title = hasDeletes ? $"Mirroring deletes {Files(c.Files)} from {p.Dest}" : title,
            Subtitle = !hasDeletes
                ? (c.Whole ? "Nothing will be deleted now." : "Nothing that was counted will be deleted now.")
                : $"{(c.Files == 1 ? "It's" : "They're")} in {p.Dest} but not in {p.Source}, so the first sync deletes {(c.Files == 1 ? "it" : "them")}.",
            Facts = facts,
            Paths = p.Paths,
            PointsTitle = $"From then on, {p.Dest} is kept as an exact copy:",
            Points = points,
            ListTitle = hasDeletes ? "Deleted by the first sync" : "",
            List = list,
            Callout = (deletes ? Kept(c.Whole ? "each" : "each file that's deleted") : "") + stop,
            Warns = deletes,
            Deletes = deletes,
        };
    }

    internal static string Files(int n) => StatusRules.Count(n, "file");
    internal static string Folders(int n) => StatusRules.Count(n, "folder");
    /// <summary>
    /// N0 gives a whole number with the current culture's group separators, for example "1,234" for
    /// 1234 under en-US.
    /// </summary>
    internal static string Number(int n) => n.ToString("N0", CultureInfo.CurrentCulture);
    static string Days(int n) => StatusRules.Count(n, "day");
}

/// <summary>What moving files from one place to another would take with it.</summary>
public sealed record MoveCount(int Files = 0, long Bytes = 0, int Newer = 0, int Unread = 0);

/// <summary>What a move's count found, and the count when there is one.</summary>
public sealed record MoveFound(MoveLook Look, MoveCount? Count = null);
