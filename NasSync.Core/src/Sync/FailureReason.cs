/*
 * Builds the sentences shown for a sync pair from a SyncResult and its log text. Of is the entry
 * point. Per-file failures, de-duplicated in Failed, become one Items line that names up to three
 * files, each with a short cause from Short. Only when no file failed does Ended fall back to the
 * run's fatal message. Short and CauseOf both strip the item's own path out of the engine text
 * with WithoutPath before looking for the first Known phrase, so the table's order decides the
 * cause.
 */
using System.CodeDom.Compiler;
using System.Text.RegularExpressions;
using NasSync.Engine;

namespace NasSync.Core.Sync;

/// <summary>
/// Turns what the sync library reports into something a person can read and act on: instead of the
/// operating system's code message, a short clause that fits "Error syncing: ..." or sits after its
/// file in a list. Both the notification and the per-pair detail use these, so they always agree.
/// </summary>
public static partial class FailureReason
{
    private const string InUse = "in use", Changing = "it was being changed";

    public const string Unread = "couldn't be read";

    public const string WrongName = "wasn't copied to this PC: ";

    /// <summary>
    /// Upper-cases only the first character so a mid-sentence clause can open a line. An empty
    /// string comes back unchanged.
    /// </summary>
    public static string Capital(string s)
        => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    public static string Incomplete(IReadOnlyList<string> unread)
    {
        // u picks singular wording, so one folder gives "1 folder couldn't be read, so it wasn't
        // synced: X.".
        var u = unread.Count == 1;
        return $"{unread.Count} folder{(u ? "" : "s")} couldn't be read, "
            + $"so {(u ? "it wasn't" : "they weren't")} synced: {Named(unread)}.";
    }

    /// <summary>
    /// Names at most two folders, then counts the rest: A, B, C, D give "A, B and 2 more".
    /// </summary>
    private static string Named(IReadOnlyList<string> unread)
        => string.Join(", ", unread.Take(2).Select(f => IsTop(f) ? "the pair's own folder" : f))
            + (unread.Count > 2 ? $" and {unread.Count - 2} more" : "");

    /// <summary>
    /// An empty or rooted path is treated as the pair's root folder rather than a subfolder.
    /// </summary>
    public static bool IsTop(string unread)
        => unread.Length == 0 || Path.IsPathRooted(unread);

    /// <summary>
    /// more turns "nothing was synced" into "nothing more was synced". The naming follows
    /// Incomplete.
    /// </summary>
    public static string Denied(IReadOnlyList<string> folders, bool more)
        => $"{folders.Count} folder{(folders.Count == 1 ? "" : "s")} couldn't be read "
            + $"(permission denied), so nothing {(more ? "more " : "")}was synced: {Named(folders)}. Open NAS Sync and choose Resolve.";

    /// <summary>
    /// File failures win. The fatal message is used only when no file failed, and the result is
    /// null when there is neither.
    /// </summary>
    public static string Of(SyncResult r, string log)
    {
        var failed = Failed(r);
        return failed is { Count: > 0 } ? Said(failed) : Ended(r, log);
    }

    // The files that did not sync, their causes - Resolve's list is built on this same record, the
    // notification is one line of it.
    public static List<PairIssue> Failed(SyncResult r)
        => [.. (r?.Failed ?? [])
            .GroupBy(f => f.Path, StringComparer.OrdinalIgnoreCase).Select(g => g.Last())
            .Select(f => new PairIssue(f.Path, f.Why, true, f.Deleting))];

    public static string Said(IReadOnlyList<PairIssue> items) => Items(items) + ". Open NAS Sync and choose Resolve.";

    /// <summary>
    /// Prefers the result's own fatal text. Otherwise it takes the last log line starting with
    /// exactly "Fatal error: ", minus that prefix. A blank or missing value gives null.
    /// </summary>
    public static string Fatal(SyncResult r, string log)
    {
        var fatal = (r?.Fatal  // The cause is on a line inside the text a run was sent
            ?? log.Split('\n').LastOrDefault(l => l.StartsWith("Fatal error: ", StringComparison.Ordinal))?["Fatal error: ".Length..])?.Trim();
        return string.IsNullOrEmpty(fatal) ? null : FileOps.Clean(fatal);
    }

    public static string Ended(SyncResult r, string log)
    {
        var fatal = Fatal(r, log);
        // Adds a full stop only when the message doesn't already end in . ! ? or …
        return fatal is { Length: > 0 } ? "the last sync ended early: " + fatal
            + (".!?…".Contains(fatal[^1]) ? "" : ".") + " View Log has the details." : null;
    }

    /// <summary>
    /// Returns a grouping key, not text. Unread must match exactly. Otherwise it is the Group of
    /// the first Known phrase, or "failed" when none matches, because the default tuple's Group is
    /// null.
    /// </summary>
    public static string CauseOf(string why, string path = "")
        => why == Unread ? "unread" : Known.FirstOrDefault(k => WithoutPath(why, path).Contains(k.Match, StringComparison.OrdinalIgnoreCase)).Group ?? "failed";

    /// <summary>
    /// The verb follows the Deleting flags: all deleting gives "deleted", a mix gives "synced" and
    /// none gives "copied". Five copy failures read "5 items couldn't be copied: a (in use), b, c
    /// and 2 more".
    /// </summary>
    public static string Items(IReadOnlyList<PairIssue> items)
        => $"{items.Count} item{(items.Count == 1 ? "" : "s")} couldn't be "
            + $"{(items.All(i => i.Deleting) ? "deleted" : items.Any(i => i.Deleting) ? "synced" : "copied")}: "
            + string.Join(", ", items.Take(3).Select(i => ShortName(i.Path, items.Select(x => x.Path)) + (Short(i.Why, i.Path) is { Length: > 0 } s ? " (" + s + ")" : "")))
            + (items.Count > 3 ? $" and {items.Count - 3} more" : "");

    /// <summary>
    /// True only when the cause is one of the two in-use or being-changed categories from Known.
    /// </summary>
    public static bool IsBusy(string path, string why)
    {
        var s = Short(why, path);
        return s == InUse || s == Changing;
    }

    // The shortest tail of this file's own path that no other failure shares, the whole path if there
    // is none.
    internal static string ShortName(string path, IEnumerable<string> among)
    {
        static string Plain(string p) => p.Replace('/', '\\').TrimEnd('\\');
        var own = Plain(path);
        var parts = own.Split('\\');
        // Exact duplicates of this path are left out so they don't force the full path.
        var others = among.Select(Plain).Where(p => !p.Equals(own, StringComparison.OrdinalIgnoreCase)).ToList();
        // Tails grow one folder at a time and stop before the whole path, which is the fallback
        // below. A single-part name still gets one try.
        for (var i = 1; i < Math.Max(parts.Length, 2); i++)
        {
            var name = string.Join('\\', parts[^i..]);
            // The leading backslash makes matches whole components only, so "f.txt" clashes with
            // "B\f.txt" but not "myf.txt". For "A\x\f.txt" beside "B\y\f.txt", "f.txt" clashes, so
            // "x\f.txt" is returned.
            if (name.Length > 0 && !others.Any(p => ("\\" + p).EndsWith("\\" + name, StringComparison.OrdinalIgnoreCase)))
                return name;
        }
        return own.Length > 0 ? own : path;
    }

    // "" when there is nothing to say.
    public static string Short(string why, string path = "")
    {
        // The path goes first so that words in a file name can't match a Known phrase.
        why = WithoutPath(why, path);
        if (Known.FirstOrDefault(k => why.Contains(k.Match, StringComparison.OrdinalIgnoreCase)).Category is { } g) return g;
        var what = Operation().Replace(why, "");          // The action name, the engine's words never reach a page
        var colon = what.IndexOf(" : '", StringComparison.Ordinal); if (colon > 0) what = what[..colon];
        var sentence = what.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        // A first line that is only a heading ending in a colon is replaced by the line after it.
        if (sentence is { Length: >= 2 } && sentence[0].EndsWith(':')) sentence[0] = sentence[1];
        what = (sentence?.FirstOrDefault() ?? "").TrimEnd('.', ':');
        if (what.Length == 0) return "";
        what = NasSync.Core.Status.Spoken.MidSentence(what);
        return what.Length > 100 ? what[..100] + "…" : what;
    }

    private static string WithoutPath(string why, string path)
    {
        // A boundary is the string's end or a character other than a letter, digit, backslash,
        // underscore or hyphen. So "Docs\a" won't match inside "Docs\ab".
        bool Ends(int end) => end >= why.Length || !(char.IsLetterOrDigit(why[end]) || why[end] is '\\' or '_' or '-');
        if (path.Length == 0) return why;
        // Temp names of the form .unison.NAME.<16 hex digits>.unison.tmp are reduced to NAME so
        // the path can be found in them.
        why = OnItsWay().Replace(why, "$1");
        if (why.StartsWith(path, StringComparison.OrdinalIgnoreCase) && Ends(path.Length)) why = why[path.Length..];
        var drive = @"\" + path;
        // Each "\path" hit is removed together with the absolute root before it. For
        // "C:\Sync\Docs\a.txt is denied" and path "Docs\a.txt", the scan finds C:\ at the line
        // start and leaves " is denied".
        for (var at = why.IndexOf(drive, StringComparison.OrdinalIgnoreCase); at >= 0; at = why.IndexOf(drive, at, StringComparison.OrdinalIgnoreCase))
        {
            var end = at + drive.Length;
            if (!Ends(end)) { at++; continue; }
            var line = why.LastIndexOf('\n', at) + 1;     // Drive-letter root or UNC root at the head of this line's own name
            var root = at;
            for (var s = at; s >= line; s--)
                if ((s == line || !char.IsLetterOrDigit(why[s - 1]))
                    && ((char.IsAsciiLetter(why[s]) && string.CompareOrdinal(why, s + 1, ":\\", 0, 2) == 0)
                        || string.CompareOrdinal(why, s, @"\\", 0, 2) == 0)) { root = s; break; }
            why = why[..root] + why[end..];
            // The search resumes at root because the later text has shifted left.
            at = root;
        }
        return why;
    }

    /// <summary>
    /// Entries are matched as case-insensitive substrings in array order, and the first hit wins.
    /// Broad phrases like "network" apply only when nothing earlier matched. Group is the key that
    /// CauseOf returns, and Category is the clause that Short shows.
    /// </summary>
    private static readonly (string Match, string Group, string Category)[] Known =
    {
        ("in use by another program", "inuse", InUse),
        ("has something in it open", "inuse", InUse),
        ("used by another process", "inuse", InUse),
        ("modified during synchronization", "changing", Changing),
        ("Destination updated during synchronization", "changing", Changing),
        ("is denied", "denied", "permission denied"),
        ("not enough space", "space", "no space left"),
        ("quota", "quota", "the quota is used up"),
        ("write protected", "readonly", "the disk is read-only"),
        ("write-protected", "readonly", "the disk is read-only"),
        ("I/O device error", "ioerror", "the disk or NAS reported an error"),
        ("cyclic redundancy", "ioerror", "the disk or NAS reported an error"),
        ("corrupted", "ioerror", "the disk or NAS reported an error"),
        ("semaphore timeout", "timeout", "the NAS took too long"),
        ("timeout", "timeout", "the NAS took too long"),
        ("network", "notconnected", "the NAS isn't connected"),
        ("device is not ready", "nodrive", "the drive isn't connected"),
        ("device is not connected", "nodrive", "the drive isn't connected"),
        ("device which does not exist", "nodrive", "the drive isn't connected"),
        ("directory is not empty", "notempty", "a folder isn't empty"),
        ("already exists", "exists", "something else has that name"),
        ("already taken", "exists", "something else has that name"),
        ("too long", "longname", "the name is too long"),
        ("syntax is incorrect", "badname", "the destination doesn't allow that name"),
        ("file size exceeds", "toolarge", "too large for that disk"),
        ("not supported", "unsupported", "the disk doesn't support it"),
        ("Could not find", "gone", "it isn't there any more"),
        ("cannot find", "gone", "it isn't there any more"),
    };

    /// <summary>
    /// Matches a trailing bracketed call such as "[Name(...)]" with its surrounding whitespace.
    /// Singleline lets the brackets' contents span lines.
    /// </summary>
    [GeneratedRegex(@"\s*\[\w+\(.*\)\]\s*$", RegexOptions.Singleline)] private static partial Regex Operation();
    [GeneratedRegex(@"\.unison\.([^'\n\\]*?)\.[0-9a-f]{16}\.unison\.tmp")] private static partial Regex OnItsWay();
}
