/*
 * The portable half of DriveMount: what a chosen drive is to NAS Sync, worked out from what
 * Windows reports of it. Find matches a chosen drive with an attached one by its volume serial, or
 * by its volume when it has no serial; State gives the state word the agent reports (absent,
 * unreadable, held, noletter, connected), and Describe turns a report into words and a tone.
 * PairsOn, PairsAt and MovePairs find the File Sync pairs a drive carries, by its path or by its
 * letter and the drive notes of PairDrives, and move them to a new letter. FreeLetters, Label,
 * Names, LetterWords and ShownKey serve the Drive Mount page. The Windows half, which reads and
 * changes the volumes, is in DriveMount.Volumes.cs.
 */
using System.ComponentModel;
using NasSync.Core.Nas;
using NasSync.Core.Sync;

namespace NasSync.Core;

/// <summary>The drives chosen in Drive Mount: finding them, their state, their pairs and their letters.</summary>
public static partial class DriveMount
{
    /// <summary>
    /// The attached drive a chosen one is: the one with its volume serial, or, for a chosen drive
    /// or an attached one without a serial (a locked drive reads none), the one with its volume.
    /// </summary>
    public static AttachedDrive? Find(ChosenDrive chosen, IEnumerable<AttachedDrive> attached)
    {
        var all = attached.ToList();
        if (chosen.Id.Length > 0 && all.FirstOrDefault(a => string.Equals(a.Id, chosen.Id, StringComparison.OrdinalIgnoreCase)) is { } bySerial)
            return bySerial;
        return chosen.Volume.Length == 0 ? null
            : all.FirstOrDefault(a => (a.Id.Length == 0 || chosen.Id.Length == 0)
                                      && string.Equals(a.Volume, chosen.Volume, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The state word of a chosen drive: absent when it isn't attached, unreadable when it is
    /// locked or can't be read, held when it has no letter by choice, noletter when it has none
    /// otherwise, and connected when it is mounted at a letter or a folder.
    /// </summary>
    public static string State(ChosenDrive chosen, AttachedDrive? attached) =>
        attached is null ? "absent"
        : !attached.Readable ? "unreadable"
        : attached.Path.Length == 0 ? (chosen.Held ? "held" : "noletter")
        : "connected";

    /// <summary>What a drive's report says, in a few words, and the tone to show them in.</summary>
    public static (string Text, Tone Tone) Describe(DriveStatus? status) => status switch
    {
        null => ("Not checked", Tone.Off),
        { Failing: true, State: not "absent" } => ("Failing: copy what's on it soon", Tone.Bad),
        { State: "connected" } => ("Mounted", Tone.Good),
        { State: "held" } => ("Kept without a letter", Tone.Off),
        { State: "noletter" } => ("No drive letter", Tone.Warn),
        { State: "unreadable" } => ("Locked or unreadable", Tone.Warn),
        { State: "absent" } => ("Not connected", Tone.Off),
        _ => (status.State, Tone.Off),
    };

    /// <summary>The letter a reported drive is mounted at, as "E:", or null when it has none.</summary>
    public static string? LetterOf(DriveStatus? status) =>
        status is { Path.Length: 3 } && status.Path[1] == ':' ? SharePaths.Drive(status.Path[..1]) : null;

    /// <summary>Everything the Drive Mount page shows of a report, as one text that changes when any of it does.</summary>
    public static string ShownKey(DriveStatus status) => string.Join("/", status.Id, status.Name, status.Kind, status.State,
        status.Path, status.FileSystem, status.Total, status.Free, status.Health, status.Model, status.SeenUtc?.Ticks);

    /// <summary>The free space of an attached drive, in whole percent of its size; 0 when its size isn't known.</summary>
    public static int FreePercent(AttachedDrive drive) =>
        drive.Total > 0 ? (int)(drive.Free * 100 / drive.Total) : 0;

    /// <summary>
    /// A drive's name to show: its own, or its size and "drive" when it has none. Among the chosen
    /// drives' names, one that two drives share gets its size too, so the two can be told apart.
    /// </summary>
    public static string Label(string name, long total, IEnumerable<string> names)
    {
        string shown = name.Trim();
        string size = total > 0 ? NasSync.Core.Status.Words.Size(total) : "";
        if (shown.Length == 0)
            return size.Length > 0 ? size + " drive" : "Drive";
        bool twice = names.Count(x => string.Equals((x ?? "").Trim(), shown, StringComparison.OrdinalIgnoreCase)) > 1;
        return twice && size.Length > 0 ? $"{shown} ({size})" : shown;
    }

    /// <summary>Names in a sentence: "A", "A and B", "A, B and C".</summary>
    public static string Names(IEnumerable<string> names)
    {
        var all = names.ToList();
        return all.Count <= 1 ? all.FirstOrDefault() ?? "" : string.Join(", ", all.Take(all.Count - 1)) + " and " + all[^1];
    }

    /// <summary>Whether a path is the root or inside it; an empty root holds nothing.</summary>
    public static bool IsOn(string path, string root) =>
        NasFolders.Inside(path.Trim().Replace('/', '\\').TrimEnd('\\'), root.Trim().Replace('/', '\\').TrimEnd('\\'));

    /// <summary>The File Sync pairs with a folder on an attached drive, by where the drive is mounted now.</summary>
    public static List<Pair> PairsOn(AppSettings s, AttachedDrive drive) =>
        drive.Path.Length == 0 ? []
        : s.FileSync.Pairs.Where(p => IsOn(p.Local, drive.Path) || IsOn(p.Nas, drive.Path)).ToList();

    /// <summary>
    /// The File Sync pairs with a folder at a letter that belongs to the drive: its drive notes
    /// name this drive's serial, or it has no note for that folder.
    /// </summary>
    public static List<Pair> PairsAt(AppSettings s, string letter, PairFiles files, string id) =>
        SharePaths.Drive(letter) is not { } at ? []
        : s.FileSync.Pairs.Where(p => Sides(p).Any(x => At(x.Path, at) && Ours(files, p.Id, x.Side, x.Path, id))).ToList();

    /// <summary>
    /// Moves the folders of the drive's pairs from one letter to another, with their sync records
    /// and drive notes, and returns how many pairs moved.
    /// </summary>
    public static int MovePairs(AppSettings s, string was, string now, string deviceId)
    {
        if (SharePaths.Drive(was) is not { } from || SharePaths.Drive(now) is not { } to || from == to)
            return 0;
        PairFiles files = PairFiles.Default;
        int moved = 0;
        foreach (Pair p in s.FileSync.Pairs)
        {
            string Moved(string side, string path) =>
                At(path, from) && Ours(files, p.Id, side, path, deviceId) ? to + path.Trim()[2..] : path;
            string local = Moved("pc", p.Local), nas = Moved("nas", p.Nas);
            if (local == p.Local && nas == p.Nas)
                continue;
            PairDrives.MoveRecord(p, local, nas, AppPaths.ArchivesFolder, files);
            foreach (var (side, old, path) in new[] { ("pc", p.Local, local), ("nas", p.Nas, nas) })
            {
                if (old != path && deviceId.Length > 0)
                    PairDrives.Takes(files, p.Id, side, deviceId, old.Trim(), path.Trim());
            }
            (p.Local, p.Nas) = (local, nas);
            moved++;
        }
        return moved;
    }

    /// <summary>A pair's two folders, each with the side its drive notes are kept under.</summary>
    private static (string Side, string Path)[] Sides(Pair p) => [("pc", p.Local), ("nas", p.Nas)];

    /// <summary>Whether a path is at a letter, written as "E:" or "E:\...".</summary>
    private static bool At(string path, string letter) =>
        path.Trim() is { Length: >= 2 } t && t[1] == ':' && SharePaths.Drive(t[..1]) == letter && (t.Length == 2 || t[2] == '\\' || t[2] == '/');

    /// <summary>Whether the folder's drive note is this drive's, or it has none.</summary>
    private static bool Ours(PairFiles files, string pair, string side, string path, string id) =>
        PairDrives.Noted(files, pair, side, path.Trim()) is not { } noted || string.Equals(noted, id, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The letters a drive may be given: those nothing uses now, that no NAS share is set to and
    /// that no other chosen drive last had, and the drive's own letter; D: to Z:, in order.
    /// </summary>
    public static List<string> FreeLetters(AppSettings s, string? current, string id)
    {
        uint used = Letters();
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var share in s.Nas.Shares)
            if (SharePaths.Drive(share.Drive) is { } d) taken.Add(d);
        foreach (var other in s.DriveMount.Drives.Where(x => !string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase)))
            if (SharePaths.Drive(other.Letter) is { } d) taken.Add(d);
        string? mine = current is null ? null : SharePaths.Drive(current);
        return Enumerable.Range('D' - 'A', 'Z' - 'D' + 1)
            .Select(i => $"{(char)('A' + i)}:")
            .Where(l => l == mine || (used & (1u << (l[0] - 'A'))) == 0 && !taken.Contains(l))
            .ToList();
    }

    /// <summary>Why a letter change didn't happen, from the code the elevated helper ended with.</summary>
    public static string LetterWords(int error, string letter) => error switch
    {
        1223 => "Windows' permission to change it wasn't given",
        2 => "NAS Sync's helper for it wasn't found; reinstalling NAS Sync puts it back",
        5 => "Windows didn't allow it",
        85 or 183 => (letter.Length > 0 ? letter : "that letter") + " is in use by another drive",
        _ => new Win32Exception(error).Message.TrimEnd('.') is { Length: > 0 } m ? char.ToLowerInvariant(m[0]) + m[1..] : "error " + error,
    };
}
