/*
 * Keeps a small per-pair "volumes" file that ties each side's path to the drive serial or share
 * its letter held, and compares it with what the machine's letters hold now. Note refreshes these
 * notes and reports the first bound side whose letter has changed. Look places a path by its note,
 * including finding the noted drive on another letter. Takes, Import and Use rewrite or drop
 * notes, and MoveRecord carries the pair's archive record over to new paths.
 */
using NasSync.Engine;

namespace NasSync.Core.Sync;

/// <summary>A pair's root on a drive with a letter: which drive serial or network share the letter stood for, noted per pair, so the pair can be found again when letters change.</summary>
public static class PairDrives
{
    /// <summary>
    /// Look gives Here when the letter holds the noted drive or share, and Elsewhere when the noted
    /// drive is on exactly one other letter. It gives Another when the letter holds something else,
    /// Away when it holds nothing, and Unknown when there is no letter or the letter can't be read.
    /// </summary>
    public enum Where { Unknown, Here, Elsewhere, Another, Away, Returned = Another, Back = Away }
    /// <summary>
    /// Letter is where the path was placed. Free is set only when the path's own letter holds
    /// nothing.
    /// </summary>
    public readonly record struct Found(Where Where, string Letter = "", bool Free = false);

    /// <summary>The pair file holding the drive notes: side TAB serial-or-share TAB path per line.</summary>
    public const string NotedFile = "volumes";

    /// <summary>The drive letter of a path ("N:"), or null when the path has none or it is the Windows drive.</summary>
    public static string? Letter(string path, Machine m)
        => NasSync.Engine.PathX.Display(path.Trim()) is { Length: >= 2 } a && a[1] == ':'
           && NasSync.Core.Nas.SharePaths.Drive(a[..2]) is { } l
           && !m.WindowsDrive.StartsWith(l, StringComparison.OrdinalIgnoreCase) ? l : null;

    /// <summary>Whether the side's path is bound to its drive: always for the PC side or a mode without a Nas side; for the Nas side only in `to-nas` mode on a bare drive root. Set-up passes the mode before the pair is saved.</summary>
    public static bool Binds(string mode, string side, string path)
        => side == "pc" || !PairModes.ToNasSide(mode)
           || mode == "to-nas" && NasSync.Engine.PathX.Display(path.Trim()).TrimEnd('\\') is { Length: 2 } d && d[1] == ':';

    /// <summary>Whether a note stands for a share rather than a drive serial.</summary>
    public static bool IsShare(string on) => !IsSerial(on);

    /// <summary>Whether the side is bound: a share note always is, otherwise as decided by mode and path.</summary>
    public static bool Binds(string mode, string side, string path, string on) => IsShare(on) || Binds(mode, side, path);

    /// <summary>The share the machine maps at `letter`, or null when it maps none.</summary>
    public static string? ShareOf(string letter, Machine m)
        => m.Shared(letter + "\\")?.TrimEnd('\\') is { Length: > 0 } s ? s : null;

    /// <summary>
    /// Case and trailing backslashes are ignored, so "\\srv\data\" and "\\SRV\data" count as the
    /// same.
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(a.TrimEnd('\\'), b.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    /// <summary>The serial or share the pair noted for `side`'s path, or null when there is no note.</summary>
    public static string? Noted(PairFiles files, string id, string side, string path)
        => (files.Read(id, NotedFile) ?? "").Split('\n').Select(l => l.TrimEnd('\r').Split('\t'))
            .FirstOrDefault(f => f is [var kind, { Length: > 0 }, var p] && kind == side && PairMemory.SameText(p, path))?[1];

    /// <summary>Notes `serial` for `side`'s path `to`, first in the file. Of the side's other notes only the one for `from` stays (unless it is also `to`); malformed lines are dropped.</summary>
    public static void Takes(PairFiles files, string id, string side, string serial, string from, string to)
    {
        // Only lines with exactly three tab-separated fields survive. The other side's notes all
        // stay, while this side keeps only its note for `from`, and only when `from` differs from
        // `to`.
        var kept = (files.Read(id, NotedFile) ?? "").Split('\n').Select(l => l.TrimEnd('\r'))
            .Where(l => l.Split('\t') is [var kind, _, var p]
                        && (kind != side || (PairMemory.SameText(p, from) && !PairMemory.SameText(p, to))));
        // The new note goes first because Noted returns the first matching line.
        files.Put(id, NotedFile, string.Join('\n', [$"{side}\t{serial}\t{to}", .. kept]));
    }

    /// <summary>Writes the drive notes for the pair's paths, removing the file when no path has one. Returns the first bound side whose noted drive differs from what its letter holds now; the notes are then left as they were.</summary>
    public static (string side, string path, string letter)? Note(PairFiles files, Pair p, Machine m, string? mode = null)
    {
        (string side, string path, string letter)? other = null;
        // Builds one side's note line and records the first side whose letter now holds a
        // different share or drive. It yields "" for a path with no letter or on the Windows
        // drive.
        string NoteLine(string side, string path)
        {
            if (Letter(path, m) is not { } letter) return "";
            var noted = Noted(files, p.Id, side, path);
            var onShare = ShareOf(letter, m);
            var now = m.At(letter);
            // The letter now holds a different share or drive than noted.
            if (noted is not null && (onShare ?? (now.Has == LetterHas.Drive ? now.Serial : null)) is { } held && !Same(noted, held))
            {
                var on = mode ?? p.Mode;
                // ??= keeps the first mismatch, and pc is built before nas, so a pc mismatch is
                // reported ahead of a nas one.
                if (Binds(on, side, path, noted)) other ??= (side, path, letter);
            }
            // Note the share, else the drive's serial when the path is on it, else keep the old note while the letter holds nothing readable.
            if ((onShare ?? (now.Has is LetterHas.Drive && m.Real(path).StartsWith(letter, StringComparison.OrdinalIgnoreCase) ? now.Serial
                : now.Has is LetterHas.Nothing or LetterHas.Unreadable ? noted : null)) is { } s) return $"{side}\t{s}\t{path}\n";
            // Reached when the letter holds a drive that the real path is not on, or holds none of
            // a share, a drive, nothing or something unreadable; the old note is then dropped.
            return "";
        }
        var written = NoteLine("pc", p.Local.Trim()) + NoteLine("nas", p.Nas.Trim());
        // On a mismatch the stored notes are left as they were for the caller to resolve. Notes
        // that match what is stored are not rewritten.
        if (other is not null || (files.Read(p.Id, NotedFile) ?? "") == written.Trim()) return other;
        // With no lines at all, the file is removed rather than written empty.
        if (written.Length > 0) files.Write(p.Id, NotedFile, written);
        else files.Remove(p.Id, NotedFile);
        return null;
    }

    /// <summary>A string shaped like a volume serial (nine characters: four hex, dash, four hex) — anything else is taken for a share.</summary>
    public static bool IsSerial(string s) => s.Length == 9 && s[4] == '-' && s.Where((_, i) => i != 4)
        .All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F');

    /// <summary>Takes drive notes from set-up: each side keeps its existing note, else takes the given text when it is a serial.</summary>
    public static void Import(PairFiles files, Pair p, string pc, string other)
    {
        var written = "";
        foreach (var (side, path, text) in new[] { ("pc", p.Local.Trim(), pc), ("nas", p.Nas.Trim(), other) })
        {
            // A share name from set-up fails IsSerial and is not taken. For example, with no
            // existing notes, pc "1A2B-3C4D" and nas "\\srv\data" give only the pc line.
            var s = Noted(files, p.Id, side, path) ?? (IsSerial(text) ? text : null);
            written += s is null ? "" : $"{side}\t{s}\t{path}\n";
        }
        // When neither side yields a note, the file is neither written nor removed.
        if (written.Length > 0) files.Write(p.Id, NotedFile, written.TrimEnd('\n'));
    }

    /// <summary>Where the path lives now, by its drive note: here, on another letter holding the noted drive, on another drive or share, or away. Unknown for a path without a letter.</summary>
    public static Found Look(string path, string serial, Machine m)
    {
        if (Letter(path, m) is not { } letter) return new(Where.Unknown);
        if (IsShare(serial))
        {
            if (ShareOf(letter, m) is { } on) return new(Same(on, serial) ? Where.Here : Where.Another, letter);
            // With no share mapped, a network letter is left Unknown instead of Another, and an
            // empty letter is Away with Free set.
            return m.At(letter).Has switch
            {
                LetterHas.Unreadable => new(Where.Unknown, letter),
                LetterHas.Nothing => new(Where.Away, "", true),
                _ when m.IsNetwork(letter + "\\") => new(Where.Unknown, letter),
                _ => new(Where.Another, letter),
            };
        }
        bool has(LetterNow n) => n.Has == LetterHas.Drive && string.Equals(n.Serial, serial, StringComparison.OrdinalIgnoreCase);
        var at = m.At(letter);
        if (has(at)) return new(Where.Here, letter);
        // The scan skips this letter and the Windows drive. Take(2) is enough to tell a single
        // holder from several.
        var holders = m.Letters().Where(l => !string.Equals(l, letter, StringComparison.OrdinalIgnoreCase)
                                         && Letter(l, m) != null && has(m.At(l))).Take(2).ToList();
        var gone = at.Has == LetterHas.Nothing;
        // For example, a drive noted on N:, with N: empty and the drive only at P:, gives
        // Elsewhere "P:" with Free set. If the drive is at both P: and Q:, an empty N: reads Away
        // instead.
        return holders is [_] ? new(Where.Elsewhere, holders[0], gone)
            : gone ? new(Where.Away, "", true)
            : new(at.Has == LetterHas.Unreadable ? Where.Unknown : Where.Another, letter);
    }

    /// <summary>Whether the path's letter holds nothing on this machine.</summary>
    public static bool IsAway(string path, Machine m)
        => Letter(path, m) is { } l && m.At(l).Has == LetterHas.Nothing;

    /// <summary>Copies a pair's record to its new paths; when there is nothing to copy or the copy fails, the pair is marked new. False when even that fails.</summary>
    public static bool MoveRecord(Pair p, string local, string nas, string archives, PairFiles files)
    {
        try
        {
            // Record paths come from the trimmed old and new paths; equal paths need no copy.
            var aside = ArchiveFile.PathFor(archives, [p.Local.Trim(), p.Nas.Trim()]);
            var beside = ArchiveFile.PathFor(archives, [local.Trim(), nas.Trim()]);
            if (aside == beside) return true;
            // The copy goes to a ".new" file first and is put in place of the target only once it
            // has finished.
            if (File.Exists(aside)) { var tmp = beside + ".new"; File.Copy(aside, tmp, true); SharedFile.Replace(tmp, beside); }
            else if (File.Exists(beside)) files?.Mark(p.Id, "new");
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An I/O or access failure falls back to marking the pair new, and false is returned
            // only if that fails too. A null files returns true without marking.
            try { files?.Mark(p.Id, "new"); return true; } catch (Exception e2) when (e2 is IOException or UnauthorizedAccessException) { return false; }
        }
    }

    /// <summary>The pair file recording a pair whose drive is away: serial, path and side, one per line.</summary>
    public const string GoneFile = "drive";

    /// <summary>What the away record holds: serial, path, and whether the last line reads "another". Null without a record of at least three lines.</summary>
    public static (string Serial, string Path, bool Another)? Gone(PairFiles files, string id)
        => files.Read(id, GoneFile)?.Split('\n') is [var serial, var path, var side, ..]
            ? (serial, path, side.Trim() is "another") : null;

    /// <summary>The pair takes this machine's drive: marks it new, drops the side's drive notes and the away record.</summary>
    public static void Use(PairFiles files, string id, string side)
    {
        files.Mark(id, "new");
        // Only this side's notes go, matched by the "side" + tab prefix. Blank lines are dropped,
        // and each kept line is written back with a trailing newline.
        var kept = (files.Read(id, NotedFile) ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries).Where(l => !l.StartsWith(side + "\t", StringComparison.Ordinal));
        files.Put(id, NotedFile, string.Concat(kept.Select(l => l + "\n")));
        files.Remove(id, GoneFile);
    }
}
