/*
 * The rules Fill & Spill and Move share with the rest of the program: which modes write to the
 * NAS, the list of what was moved off this PC (one relative path a line in the pair's "moved"
 * file, handed to the engine as -moved), whether a path is covered by it, what a limit may be,
 * where two pairs' folders get in a spill's way, the tray's short words for a pair with a limit,
 * and a byte-for-byte comparison of two files that can be paced for the NAS.
 */
using System.Globalization;
using System.Text;
using NasSync.Core.Nas;
using NasSync.Engine;

namespace NasSync.Core.Sync;

/// <summary>
/// Fill &amp; Spill keeps a cloud folder on this PC under a size, spilling the rest to the NAS;
/// Move takes files off this PC to the NAS. What both need from the rest of the program.
/// </summary>
public static partial class FillSpill
{
    /// <summary>The pair's file listing what was moved off this PC, one relative path a line.</summary>
    public const string MovedFile = "moved";

    /// <summary>The pair's file holding how many bytes of its folder are on this PC.</summary>
    public const string UsedFile = "used";

    /// <summary>The pair's file saying why its spill waits: "seconds|service|why".</summary>
    public const string WaitFile = "spillwait";

    /// <summary>Names that stay on this PC whatever the mode: folder settings, thumbnails, and files a program has open.</summary>
    private static readonly string[] Stays = ["desktop.ini", "thumbs.db", ".ds_store"];

    /// <summary>The clock the Move ages are measured by, in Unix seconds.</summary>
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>Whether a mode copies files to the NAS: two-way, and every mode that flows toward it.</summary>
    public static bool WritesNas(string mode) => mode == PairModes.Both || PairModes.ToNasSide(mode);

    /// <summary>
    /// A path as a regex that matches it alone: every character that means something to a regex
    /// is escaped, so the engine reads it back as the same exact path.
    /// </summary>
    public static string RegexLiteral(string path)
    {
        var b = new StringBuilder(path.Length + 8);
        foreach (char c in path)
        {
            if (".*+?()|{}[]^$\\#".Contains(c)) b.Append('\\');
            b.Append(c);
        }
        return b.ToString();
    }

    /// <summary>Whether a path was moved off this PC: it, or a folder it is in, is among the keys of the moved list.</summary>
    public static bool IsMoved(string rel, IReadOnlySet<string> moved) => moved.Count > 0 && PathSync.Under(rel, moved);

    /// <summary>The pair's moved list; empty when there is none. Read errors reach the caller.</summary>
    public static List<string> MovedList(PairFiles files, string id)
    {
        var text = SharedFile.ReadIfThere(files.FileFor(id, MovedFile));
        return text is null ? [] : [.. text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0)];
    }

    /// <summary>The moved list as keys, for <see cref="IsMoved"/>.</summary>
    public static HashSet<string> MovedKeys(PairFiles files, string id) => PathSync.Keys(MovedList(files, id));

    /// <summary>Writes the pair's moved list; an empty list removes the file. Write errors reach the caller.</summary>
    public static void PutMoved(PairFiles files, string id, List<string> list)
    {
        if (list.Count == 0) SharedFile.Delete(files.FileFor(id, MovedFile));
        else files.Put(id, MovedFile, string.Join('\n', list));
    }

    /// <summary>Adds a path to the moved list unless it is covered already. False when the list can't be read or written.</summary>
    public static bool NoteMoved(PairFiles files, string id, string rel)
    {
        try
        {
            var list = MovedList(files, id);
            if (IsMoved(rel, PathSync.Keys(list))) return true;
            list.Add(rel);
            PutMoved(files, id, list);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Whether a file stays on this PC by its name or its marks: Windows' folder settings and thumbnails, Office's lock files, temporary and system files.</summary>
    public static bool StaysByName(string name, FileAttributes marks) =>
        Stays.Contains(name, StringComparer.OrdinalIgnoreCase)
        || name.StartsWith("~$", StringComparison.Ordinal)
        || name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
        || (marks & (FileAttributes.Temporary | FileAttributes.System)) != 0;

    /// <summary>
    /// Why a limit can't be used, or null when it can: empty is no limit; otherwise
    /// "plan:free", the cloud plan's GB and the GB kept free in it, on a pair that copies this
    /// PC's files to the NAS.
    /// </summary>
    public static string? LimitError(string limit, string mode)
    {
        if (limit.Length == 0) return null;
        var parts = limit.Split(':');
        if (parts.Length != 2) return "The plan has to be two whole numbers of GB.";
        if (LimitProblem(parts[0], parts[1]) is { } problem) return problem;
        if (!WritesNas(mode) || PairModes.IsMoveMode(mode))
            return "Fill & Spill needs a pair that copies this PC's files to the NAS (Two-way or PC → NAS).";
        return null;
    }

    /// <summary>Why a plan and the room kept free in it, as typed, can't be used: whole GB, the plan at least 1, what's kept free less than the plan. Null when they can.</summary>
    public static string? LimitProblem(string plan, string free)
    {
        if (!int.TryParse(plan.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int gb) || gb <= 0)
            return "The plan has to be a whole number of GB, at least 1.";
        if (!int.TryParse(free.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int kept))
            return "What's kept free has to be a whole number of GB.";
        return kept >= gb ? "What's kept free has to be less than the plan." : null;
    }

    /// <summary>A plan and the room kept free as the pair's limit: "plan:free".</summary>
    public static string LimitValue(string plan, string free) =>
        int.Parse(plan.Trim(), NumberStyles.None, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture) + ":"
        + int.Parse(free.Trim(), NumberStyles.None, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);

    /// <summary>The pair's moved list, or an empty one when it can't be read.</summary>
    public static List<string> Moved(PairFiles files, string id)
    {
        try { return MovedList(files, id); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>What a spill is copied to, as a sentence names it: the NAS, or the drive.</summary>
    public static string DestLabel(string nas, string host) =>
        PathX.IsNetwork(nas.Trim()) ? "NAS" : "drive";

    /// <summary>A destination in two parts for showing: its share or drive, and the folder in it ("" at its top).</summary>
    public static (string Main, string Tail) DestParts(string nas, string host)
    {
        nas = nas.Trim().TrimEnd('\\', '/');
        if (SharePaths.Split(nas) is { } split)
        {
            // "\\host\share\a\b" gives the share, named on the main NAS by itself, and "a\b".
            var root = split.Item1.Equals(host, StringComparison.OrdinalIgnoreCase) ? split.Item2 : $@"\\{split.Item1}\{split.Item2}";
            int prefix = 3 + split.Item1.Length + split.Item2.Length;
            var rest = nas.Length > prefix ? nas[prefix..].TrimStart('\\', '/') : "";
            return (root, rest);
        }
        var drive = Path.GetPathRoot(nas) ?? "";
        return (drive.Length > 0 ? drive : nas, drive.Length > 0 ? nas[drive.Length..].TrimStart('\\', '/') : "");
    }

    /// <summary>Why a pair's spill waits on another pair, as the card says it.</summary>
    public static string SpillWaitText(string other, string why, bool shares) =>
        $"Fill & Spill waits: the \"{other}\" pair {why}" + (shares ? "." : ", where this pair spills.");

    /// <summary>Why two pairs can't share a NAS folder when one of them spills there, or null when neither has a limit.</summary>
    public static string? ShareProblem(Pair p, Pair other) =>
        p.Limit.Length == 0 && other.Limit.Length == 0 ? null
            : $"Fill & Spill keeps the files it spills only on the NAS, so it needs a NAS folder of its own, and the pair \"{other.DisplayName}\" uses that NAS folder too ({other.Nas}).";

    /// <summary>How the other pair's NAS folder sits against this one's, as the end of a sentence about it, or null when neither is inside the other.</summary>
    public static string? NasOverlap(string a, string b)
    {
        if (a.Length == 0 || b.Length == 0) return null;
        if (WholeFolders.In(a, b) is { Length: > 0 } inside) return $"uses a folder inside this pair's NAS folder ({inside})";
        if (WholeFolders.In(b, a) is { Length: > 0 } around) return $"uses a NAS folder that this pair's NAS folder is inside ({around})";
        return null;
    }

    /// <summary>
    /// Another switched-on pair that gets in the way of this pair's spill: one whose PC folder is
    /// this one's or inside or around it (Shares), or one that copies files into the NAS folder
    /// this pair spills to. Null when the pair has no limit or nothing is in its way.
    /// </summary>
    public static (Pair Other, string Why, bool Shares)? SpillClash(Pair p, IEnumerable<Pair> all)
    {
        if (p.Limit.Length == 0) return null;
        static bool Meet(string a, string b) => PairCheck.Meet(a.Trim(), b.Trim());
        foreach (var q in all.Where(q => q.Id != p.Id && q.Enabled))
        {
            if (Meet(p.Local, q.Local)) return (q, "uses the same PC folder, or one inside or around it", true);
            if (WritesNas(q.Mode) && Meet(p.Nas, q.Nas)) return (q, "copies files into the NAS folder it spills to", false);
        }
        return null;
    }

    /// <summary>How many bytes of the pair's folder are on this PC, as its last spill measured; null before one has.</summary>
    public static long? Used(PairFiles files, string id) =>
        long.TryParse(files.Read(id, UsedFile), NumberStyles.None, CultureInfo.InvariantCulture, out long used) ? used : null;

    /// <summary>Why the pair's spill waits, as its last run noted; null when it doesn't.</summary>
    public static SpillWait? Wait(PairFiles files, string id)
    {
        var parts = (files.Read(id, WaitFile) ?? "").Split('|', 3);
        return parts is [var at, var service, var why]
            && long.TryParse(at, NumberStyles.None, CultureInfo.InvariantCulture, out long seconds)
            ? new SpillWait(why, service, DateTimeOffset.FromUnixTimeSeconds(seconds)) : null;
    }

    /// <summary>The tray's words for a pair with a limit: paused, what it waits for, or how full it is.</summary>
    public static string Short(Pair p, IReadOnlyList<Pair> pairs, long? used, SpillWait? wait)
    {
        if (p.LimitPaused) return "paused";
        if (SpillClash(p, pairs) is var (other, why, _)) return $"waits: the \"{other.DisplayName}\" pair {why}";
        if (wait is not null) return "waits: " + wait.Why;
        if (p.LimitGB is not var (day, _)) return "no limit";
        return used is { } u ? $"{Status.Words.Size(u)} of {day} GB on this PC" : $"up to {day} GB on this PC";
    }

    /// <summary>
    /// Whether two files hold the same bytes: false at the first difference or a different
    /// length, null when either can't be read. <paramref name="step"/> runs before each piece,
    /// and with a flow the reads are paced as a NAS copy's are.
    /// </summary>
    public static bool? Compared(string? a, string? b, Action? step = null, CancellationToken ct = default, NasFlow? flow = null)
    {
        if (a is null || b is null) return null;
        try
        {
            using var fa = File.OpenHandle(a, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var fb = File.OpenHandle(b, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            long length = RandomAccess.GetLength(fa);
            if (length != RandomAccess.GetLength(fb)) return false;
            var one = new byte[NasFlow.Piece];
            var two = new byte[NasFlow.Piece];
            for (long at = 0; at < length;)
            {
                step?.Invoke();
                ct.ThrowIfCancellationRequested();
                int n = flow?.ReadPart(fa, one, at) ?? RandomAccess.Read(fa, one, at);
                int m = flow?.ReadPart(fb, two, at) ?? RandomAccess.Read(fb, two, at);
                // A file that changed length while it was read settles nothing.
                if (n != m || n == 0) return null;
                if (!one.AsSpan(0, n).SequenceEqual(two.AsSpan(0, m))) return false;
                at += n;
            }
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
