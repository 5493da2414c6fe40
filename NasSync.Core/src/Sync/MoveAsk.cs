/*
 * Counts the files a move off a sync folder would carry away, then words the confirmation prompt
 * from that count. Count walks the tree on several threads. It sorts each file into ready or newer
 * by comparing its modified time with a cutoff, tallies cloud-only files apart, and passes the
 * running total seen to a progress callback. Text turns the resulting MoveFound, whether counted,
 * unreadable or unknown, into the prompt's facts, points and warning.
 */
using NasSync.Core.Status;
using NasSync.Engine;

namespace NasSync.Core.Sync;

/// <summary>
/// Counting the files in a sync folder that a "move like this" would carry away -
/// what <see cref="MirrorAsk"/> asks of a mirror, worked out the way a move works instead: a
/// file has to be settled for ten whole minutes before it counts, so one still being written
/// isn't counted here only to be skipped when the move runs.
/// </summary>
public static class MoveAsk
{
    /// <summary>
    /// How many files a move off <paramref name="folder"/> would carry away: the ones settled
    /// for <paramref name="days"/> days, so one still being written isn't in the number and then
    /// skipped when the move runs. Walks the whole tree, spreading the reads over
    /// <paramref name="threads"/> threads (8 by default) and feeding <paramref name="progress"/>
    /// the number of files seen so far. Null when the walk gives nothing back.
    /// </summary>
    public static MoveFound? Count(string folder, int days, IgnoreSet ignores, Action<int>? progress = null, CancellationToken ct = default, long? now = null, int threads = 8, TimeSpan? stuckAfter = null)
    {
        // The wait is never under 600 seconds, so days of 0 still means ten minutes: with now at
        // 1,000,000 and days 0 the cutoff is 999,400, and with days 2 it is now minus 172,800.
        long cutoff = (now ?? FillSpill.Now) - Math.Max(600L, days * 86400L);
        int files = 0, newer = 0, seen = 0, cloud = 0;
        long bytes = 0;

        SyncedWalk? walk = SyncedFiles.Walk(folder, "", ignores, (_, e, _) =>
        {
            // Returning true passes an entry by uncounted: names StaysByName picks out, and
            // cloud-only files, which are tallied in cloud instead.
            if (FillSpill.StaysByName(e.Name, e.Marks))
                return true;
            // A file that's only in the cloud isn't fetched to be counted; it's told as not counted.
            if (e.Kind != Kind.File || !CloudFetch.CloudMarks(e.Marks))
                return false;
            Interlocked.Increment(ref cloud);
            return true;
        }, found =>
        {
            // A file is ready when its modified time is at or before the cutoff; anything later
            // counts as newer and waits.
            foreach (SyncedFile f in found)
                if (f.MTime <= cutoff) { files++; bytes += f.Size; }
                else newer++;
            // seen is added atomically and read with Volatile.Read by the progress callback, so
            // the reported total stays current across threads.
            Interlocked.Add(ref seen, found.Count);
        }, threads, stuckAfter, () => progress?.Invoke(Volatile.Read(ref seen)), ct, only: 0);

        // Unknown when the folder can't even be read - told as such, since "0 files" would read
        // as "nothing would move" rather than "we don't know".
        return walk is null ? null
            : walk.NoPc ? new MoveFound(MoveLook.Unread, null)
            : new MoveFound(MoveLook.Counted, new MoveCount(files, bytes, newer, walk.Unread.Count + Volatile.Read(ref cloud)));
    }

    /// <summary>
    /// The wording of a move prompt: what a move would carry away, what waits, when files move
    /// (<paramref name="age"/>, or as soon as they're copied when it's empty), and where they go.
    /// </summary>
    public static PairAskText Text(string name, string kind, string age, MoveFound found)
    {
        var facts = new List<(string, string)>();
        MoveCount? count = found.Count;
        // A count exists only for a Counted result; otherwise one Ready to move line says whether
        // the folder was unreadable or simply not counted.
        if (count is not null)
        {
            facts.Add(("Ready to move", MirrorAsk.Files(count.Files) + " · " + Words.Size(count.Bytes)));
            if (count.Newer > 0)
                facts.Add(("Waiting", StatusRules.Count(count.Newer, "newer file")
                    + ", until " + (age.Length > 0 ? "older than " + age : "unchanged for 10 minutes")));
            // Unread joins unreadable folders and cloud-only files, so the ready number is a lower
            // bound.
            if (count.Unread > 0)
                facts.Add(("Not counted", MirrorAsk.Folders(count.Unread) + " that can't be read, so there may be more"));
        }
        else
            facts.Add(("Ready to move", found.Look == MoveLook.Unread ? "Not known: the folder can't be read right now" : "Not counted"));

        // These two lines are added whatever the count, so the prompt always says when and where
        // files go.
        facts.Add(("Moves", age.Length > 0 ? "Files older than " + age : "As soon as they're copied"));
        facts.Add(("Destination", kind));

        // Warns is set because, once moved, the far side holds the only copy.
        return new PairAskText
        {
            Title = "Move files off this PC?",
            Subtitle = $"Files in “{name}” move to the {kind} and leave this PC.",
            Facts = facts,
            PointsTitle = "For each file, NAS Sync:",
            Points = ["Copies it to the " + kind + ".", "Checks the copy matches byte for byte.", "Removes it from this PC."],
            Callout = $"Nothing is ever deleted on the {kind}, and another file there with the same name is kept, "
                + $"with its date in its name. After a file moves, the {kind} holds the only copy, so make sure it's backed up.",
            Warns = true,
        };
    }
}
