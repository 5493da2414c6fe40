/*
 * Stores each sync pair's status as small files named after the pair id and what they hold, all in
 * one folder. Each file is written first to a .new file beside it and then moved over the old one
 * with SharedFile.Replace. Failures and issues are saved after each run. A run either replaces the
 * whole list or, under a scope, only the entries below the paths it looked at. Lists past their
 * cap are cut, and the number cut is kept next to them. The user's ignore list is kept as kind,
 * tab, path lines, checked on every read, and it filters what the failure and issue lists show.
 * Busy files are counted across runs in their own file and shown only once they have stayed busy
 * long enough. Most readers turn a missing or unreadable file into a default instead of throwing.
 */
using System.Collections;
using System.Globalization;
using System.Text;
using System.Text.Json;
using NasSync.Engine;

namespace NasSync.Core.Sync;

/// <summary>
/// What is known about a sync pair, kept as small files in one folder. Overwritten whole —
/// nothing reads a half-written file, and losing one run's record is not worth a lock.
/// </summary>
public sealed class PairFiles
{
    /// <summary>What a pair has given up on since it last ran.</summary>
    private const string FailedFile = "failed.json";

    /// <summary>What a user said to leave out of the analysis, one line per item: 'kind TAB path'.</summary>
    private const string IgnoredFile = "ignored";

    /// <summary>
    /// Name of the file that Answered removes together with the state, and one of the files CanTell
    /// checks can be read.
    /// </summary>
    public const string Why = "why";

    public const string BothEmpty = "bothempty";

    /// <summary>
    /// Cap on the failures kept in failed.json; anything past it is counted in LeftBehind.More
    /// instead of listed.
    /// </summary>
    private const int MostFailures = 5000;

    public const string Ended = "ended";

    /// <summary>How many runs a file has to be busy for before it is reported.</summary>
    public const int BusySyncs = 3;

    /// <summary>
    /// Together with BusySyncs, the least time a file must have been busy, counted from its first
    /// busy run, before Warns reports it.
    /// </summary>
    public static readonly TimeSpan BusyFor = TimeSpan.FromHours(1);

    /// <summary>
    /// Cap on the issues kept in issues.json, and on the busy problems NoteBusy counts from one
    /// run.
    /// </summary>
    private const int MostIssues = 2000;

    /// <summary>
    /// Holds, as plain text, the number of issues the cap cut from issues.json; the file is absent
    /// when that number is zero.
    /// </summary>
    private const string MoreFile = "more";

    /// <summary>
    /// Guards _moved and MovedReads so that concurrent MovedCount calls never touch them at the
    /// same time.
    /// </summary>
    private readonly Lock _movedLock = new();

    /// <summary>
    /// Cached moved count per pair id, with the write time and length the file had when it was
    /// read; a mismatch in either forces a fresh read.
    /// </summary>
    private readonly Dictionary<string, (DateTime Written, long Length, int Count)> _moved = new(StringComparer.Ordinal);

    /// <summary>What <see cref="FailedFile"/> holds: the problems a pair gave up on, whether there
    /// were others it could not list, and how many were left out of the list.</summary>
    internal sealed record LeftBehind(bool Other, List<PairIssue> Items, int More = 0);

    /// <summary>
    /// Three outcomes. No file gives an empty record with Other false, and a readable file gives
    /// its record. An unreadable file, bad JSON or a null Items list gives null, which callers take
    /// to mean the record is unknown.
    /// </summary>
    internal LeftBehind? LeftOf(string id)
    {
        try
        {
            var text = Whole(id, FailedFile);
            return text is null
                ? new(false, [])
                : JsonSerializer.Deserialize<LeftBehind>(text) is { Items: not null } leftBehind ? leftBehind : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>What the pair gave up on, and whether there was more than the list holds — one file,
    /// one reading, because the two are told together.</summary>
    public (IReadOnlyList<PairIssue> Items, bool Other) FailuresLeft(string id) =>
        LeftOf(id) is var left && left is not null ? (left.Items, left.Other) : ([], true);

    /// <summary>What is left to give up on: a thing the user asked to leave out is left out of
    /// the list.</summary>
    public (IReadOnlyList<PairIssue> Items, bool Other) Failures(string id)
    {
        (IReadOnlyList<PairIssue> Items, bool Other) all = FailuresLeft(id);
        // No failures means there is nothing to filter, so the ignore file is not read at all.
        if (all.Items.Count == 0)
        {
            return all;
        }
        var left = Ignored(id);
        if (left.Count == 0)
        {
            return all;
        }
        // Other is carried through unchanged: hiding ignored items does not change whether there
        // were unlisted problems.
        return ([.. all.Items.Where(i => !IsIgnored(i, left))], all.Other);
    }

    /// <summary>
    /// True for any existing file, even one that lists nothing because it was written with the
    /// empty flag.
    /// </summary>
    public bool HasFailures(string id) => Has(id, FailedFile);

    /// <summary>Puts what a run left behind into the file. Under a scope, what was there before is
    /// replaced only under the paths this run looked at; the rest stays.</summary>
    public void SaveFailures(
        string id,
        IEnumerable<PairIssue> items,
        bool other,
        IReadOnlyList<string>? under = null)
    {
        var left = items.ToList();
        var more = 0;
        if (under is not null)
        {
            // With a scope, the earlier record is merged. Old items under a/ and b/, with a run
            // scoped to a/, keep the b/ items, drop the old a/ ones and put this run's list after
            // them.
            var keys = PathSync.Keys(under);
            var known = LeftOf(id);
            left = [.. (known?.Items ?? []).Where(i => !PathSync.Under(i.Path, keys)), .. left];
            // The earlier count of failures left out is kept, since this run saw only part of the
            // pair.
            more = known?.More ?? 0;
            // If the earlier record could not be read, its items outside the scope are lost, so
            // Other is set to say there is more than the list shows.
            other = other || known is null;
        }
        WriteFailures(id, left, other, more: more);
    }

    /// <summary>Writes the list of failures, or removes the file when there is nothing to say. A list
    /// too long is cut to its first items, those not left out by the user first, and the number
    /// left out is kept so the summary still says how many there were.</summary>
    internal void WriteFailures(
        string id,
        IReadOnlyCollection<PairIssue> items,
        bool other,
        bool empty = false,
        int more = 0)
    {
        // Items with an empty path cannot be listed; they are dropped here but still set Other
        // below.
        var list = items.Where(i => i.Path.Length > 0).ToList();
        if (list.Count > MostFailures)
        {
            var kept = Ignored(id);
            // Only failures the user has not ignored count as left out. For example, 5200 items
            // with 100 ignored give 5100 open ones, minus 5000 gives More 100, unless a larger
            // More was passed in.
            more = Math.Max(more, list.Count(i => !IsIgnored(i, kept)) - MostFailures);
            // Open puts the items that are not ignored first, keeping their order, so the cut
            // falls on ignored items before open ones.
            list = [.. Open(id, list).Take(MostFailures)];
        }
        // Other must be true whenever anything went unlisted, whether by the cut or by an empty
        // path.
        other = other || more > 0 || items.Any(i => i.Path.Length == 0);
        // With the empty flag set, the file is written even when it lists nothing and Other is
        // false, so HasFailures still sees it.
        if (list.Count == 0 && !other && !empty)
        {
            Remove(id, FailedFile);
            return;
        }
        // Write swallows IO and access errors, so this method never throws for them.
        Write(id, FailedFile, JsonSerializer.Serialize(new LeftBehind(other, list, more)));
    }

    /// <summary>Whether a pair's record can be read at all: every file it keeps reads without an
    /// error.</summary>
    internal bool CanTell(string id)
    {
        try
        {
            // Reading each file whole is the test: any IO or access error from any of them ends
            // the check with false.
            foreach (var what in new[] { "state", Why, "issues.json", "busy", "cleared" })
            {
                Whole(id, what);
            }
            // failed.json must also parse and the ignore file must also read; both helpers turn
            // their errors into null.
            return LeftOf(id) is not null && IgnoredNow(id) is not null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>How many problems there are beyond the ones the files list: the failures left out
    /// after an error, and the issues left out of the issue list.</summary>
    public int More(string id)
    {
        // Failures cut from the list count only while the state word is error; otherwise only the
        // issues cut by the cap are added.
        var left = State(id) == "error" ? LeftOf(id)?.More ?? 0 : 0;
        return left + MoreIssues(id);
    }

    /// <summary>What the user has said to leave out of the analysis, one line per item:
    /// <c>kind TAB path</c>, the path inside the pair. A line this build cannot tell what to
    /// make of is left out.</summary>
    public IReadOnlyList<string> IgnoredLines(string id) => IgnoredNow(id) ?? [];

    /// <summary>
    /// Gives null on an IO or access error, so callers can tell an unreadable list from an empty
    /// one.
    /// </summary>
    private List<string>? IgnoredNow(string id)
    {
        try { return ReadIgnored(id); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// A missing file reads as empty text. Each line loses a trailing carriage return, and any line
    /// failing IsIgnoredLine, blank ones included, is dropped, so the next save removes it from the
    /// file too.
    /// </summary>
    private List<string> ReadIgnored(string id) => [.. (Whole(id, IgnoredFile) ?? "").Split('\n').Select(l => l.TrimEnd('\r')).Where(IsIgnoredLine)];

    /// <summary>Whether the user has said to leave anything out.</summary>
    public bool HasIgnored(string id) => Has(id, IgnoredFile);

    /// <summary>A line this build can take as one thing to leave out of the analysis: exactly
    /// two tab-separated fields, a kind this build knows, and a path inside the pair.</summary>
    public static bool IsIgnoredLine(string? line)
    {
        // Requires exactly two fields and a non-empty path; a line with no tab or with two tabs is
        // refused.
        if (line?.Split('\t') is not [var written, { Length: > 0 } path])
        {
            return false;
        }
        // The kind is normalised by Attention.KindIn.
        var kind = Attention.KindIn(written);
        // A kind written another way is taken, except for the kinds only their own spelling names.
        return kind != "unread" && Cause.All.Contains(kind)
            && (kind == written || kind is not ("notempty" or "moved"))
            && IsPathInside(path);
    }

    /// <summary>Whether a path from the list can go to the analysis as something left out:
    /// relative, on one line, and not leading out of the pair.</summary>
    public static bool IsPathInside(string path) =>
        path.Length > 0 && path.IndexOfAny(['\n', '\r']) < 0
        && path[0] is not ('/' or '\\')
        && !path.Split('/', '\\').Contains("..");

    /// <summary>What is to be left out of the analysis, as the comparison of one item to a line.</summary>
    public HashSet<string> Ignored(string id) =>
        IgnoredLines(id).Select(IgnoredKey).ToHashSet(StringComparer.Ordinal);

    private static string IgnoredKey(string line)
    {
        var fields = line.Split('\t');
        // Two-field lines become the kind, a tab and the path through PathSync.Key, so spellings
        // the key maps together match; any other line is compared as written.
        return fields is [var kind, var path]
            ? kind + "\t" + PathSync.Key(path)
            : line;
    }

    /// <summary>Whether an item is one the user has said to leave out, and one that can be.</summary>
    public static bool IsIgnored(PairIssue i, IReadOnlySet<string> ignored) =>
        ignored.Count > 0 && ignored.Contains(Attention.Id(i)) && Attention.CanIgnore(i);

    /// <summary>
    /// The line an item is stored as: its Attention.Key, a tab, and its path exactly as given.
    /// </summary>
    private static string LineOf(PairIssue i) => Attention.Key(i) + '\t' + i.Path;

    /// <summary>
    /// An item is added only when the line written for it would pass IsIgnoredLine on the next
    /// read; otherwise it would silently vanish from the list.
    /// </summary>
    internal static bool CanList(PairIssue i) => IsIgnoredLine(LineOf(i));

    /// <summary>Records what the user has said to leave out of the analysis, and says what had not
    /// been left out before this.</summary>
    public IReadOnlyList<PairIssue> Ignore(string id, IReadOnlyList<PairIssue> items)
    {
        // ReadIgnored, unlike IgnoredNow, lets IO and access errors reach the caller, so a list
        // that cannot be read is never overwritten with only the new items.
        var had = ReadIgnored(id);
        var seen = had.Select(IgnoredKey).ToHashSet(StringComparer.Ordinal);
        // seen.Add is false for an item already listed or already added earlier in this same call,
        // so both kinds of duplicate are skipped.
        var added = items.Where(i => CanList(i) && seen.Add(Attention.Id(i))).ToList();
        if (added.Count > 0)
        {
            // Existing valid lines come first and the new ones follow, and the whole file is
            // written again.
            SaveIgnored(id, [.. had, .. added.Select(LineOf)]);
        }
        return added;
    }

    /// <summary>Takes items off the list of what is left out. Says whether the list could be written.</summary>
    public bool StopIgnoring(string id, IEnumerable<PairIssue> items)
    {
        var gone = items.Select(Attention.Id).ToHashSet(StringComparer.Ordinal);
        // The whole list is read and written back without the matching lines, and an empty result
        // deletes the file. Any IO or access error, while reading or writing, gives false.
        try { SaveIgnored(id, [.. ReadIgnored(id).Where(l => !gone.Contains(IgnoredKey(l)))]); return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Writes what is left to leave out of the analysis. An empty list takes the file away.</summary>
    public void WriteIgnored(string id, IReadOnlyCollection<string> lines)
    {
        // Errors are swallowed; the caller is not told whether the list was written.
        try { SaveIgnored(id, lines); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private void SaveIgnored(string id, IReadOnlyCollection<string> lines)
    {
        // An empty list deletes the file, so HasIgnored and IgnoredLeft see no file rather than an
        // empty one.
        if (lines.Count == 0)
        {
            SharedFile.Delete(FileFor(id, IgnoredFile));
        }
        else
        {
            // Lines are joined by newlines; Put adds the final newline.
            Put(id, IgnoredFile, string.Join('\n', lines));
        }
    }

    /// <summary>Drops the lines that name something the pair no longer holds, unless it lies under
    /// a path that could not be read; busy lines stay. Nothing is dropped when the top of the pair
    /// could not be read.</summary>
    public void IgnoredStill(string id, IEnumerable<string> left, IReadOnlyCollection<string> unread)
    {
        var before = IgnoredNow(id);
        // Nothing is dropped when the list cannot be read or is empty, or when an unread path is
        // the top of the pair, since nothing then tells what is really gone.
        if (before is null || before.Count <= 0 || unread.Any(FailureReason.IsTop))
        {
            return;
        }
        var there = PathSync.Keys(left);
        var closed = PathSync.Keys(unread);
        var still = before.Where(l =>
        {
            var fields = l.Split('\t');
            // A line stays if its kind is busy, if its path is still in the pair, or if it lies
            // under an unread path; a line for a/f stays while a/ is unread, even though a/f is
            // not in left.
            return fields is [var kind, var path] && (Attention.KindIn(kind) == "busy" || there.Contains(PathSync.Key(path)) || PathSync.Under(path, closed));
        }).ToList();
        // The file is rewritten only when at least one line was dropped.
        if (still.Count < before.Count)
        {
            WriteIgnored(id, still);
        }
    }

    /// <summary>How many of the pair's problems the user has said to leave out: 0 when there is no
    /// file, without reading anything else.</summary>
    public int IgnoredLeft(string id) => Has(id, IgnoredFile) ? IgnoredItems(id).Count : 0;

    /// <summary>Every problem of the pair that the user has said to leave out.</summary>
    public IReadOnlyList<PairIssue> IgnoredItems(string id)
    {
        var ignored = Ignored(id);
        if (ignored.Count == 0)
        {
            return [];
        }
        var items = FailuresLeft(id).Items.Concat(AllIssues(id)).Where(i => IsIgnored(i, ignored));
        return [.. items];
    }

    public PairFiles(string folder) => Folder = folder;

    /// <summary>Under the shared data folder, where every copy of the program on this machine writes
    /// the same way.</summary>
    public static PairFiles Default => new(Path.Combine(AppPaths.DataFolder, "Pairs"));

    public string Folder { get; }

    /// <summary>Names one file of one pair: the id, a dot, and what the file holds.</summary>
    public string FileFor(string id, string what) => Path.Combine(Folder, id + '.' + what);

    /// <summary>
    /// Returns the text trimmed at both ends, or null when the file is missing or cannot be read.
    /// </summary>
    public string? Read(string id, string what)
    {
        try
        {
            var path = FileFor(id, what);
            return File.Exists(path) ? SharedFile.ReadAllText(path).Trim() : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>A file taken whole, for a file whose lines have to keep together to mean anything.</summary>
    private string? Whole(string id, string what)
    {
        // A missing file gives null without a read; errors from the read itself are left to the
        // caller.
        if (!Has(id, what))
        {
            return null;
        }
        return SharedFile.ReadIfThere(FileFor(id, what));
    }

    public IReadOnlyList<string> Lines(string id, string what)
    {
        try
        {
            var text = Whole(id, what);
            // Trailing line ends are cut first, so the final newline Put adds does not make an
            // empty last line; an empty file still gives one empty string.
            return text is null ? [] : [.. text.TrimEnd('\r', '\n').Split('\n').Select(l => l.TrimEnd('\r'))];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// Like Put, except that IO and access errors are swallowed and the caller does not learn that
    /// the write failed.
    /// </summary>
    public void Write(string id, string what, string text)
    {
        try
        {
            Put(id, what, text);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    public void Put(string id, string what, string text)
    {
        Directory.CreateDirectory(Folder);
        var target = FileFor(id, what);
        // Written without a byte order mark and with a trailing newline, which Read trims and
        // Lines drops.
        File.WriteAllText(target + ".new", text + '\n', new UTF8Encoding(false));
        // The text is built in a .new file beside the target and then moved over it, so a reader
        // sees either the old file or the new one whole.
        SharedFile.Replace(target + ".new", target);
    }

    public bool Has(string id, string what) => File.Exists(FileFor(id, what));

    /// <summary>Records that something happened, with a fresh token so that each mark differs
    /// from the one before.</summary>
    public void Mark(string id, string what, string says = "")
    {
        Directory.CreateDirectory(Folder);
        var target = FileFor(id, what);
        // The text is 'says|token', or just the token when says is empty; the new GUID makes each
        // mark differ from the last even when says repeats.
        File.WriteAllText(target + ".new", (says.Length > 0 ? says + '|' : "") + Guid.NewGuid().ToString("N") + '\n',
            new UTF8Encoding(false));
        SharedFile.Replace(target + ".new", target);
    }

    public void Remove(string id, string what)
    {
        try
        {
            SharedFile.Delete(FileFor(id, what));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>The pair's state word. A pair with no state file, or one that cannot be read, is new.</summary>
    public string State(string id) =>
        Read(id, "state") is { Length: > 0 } text ? text : "new";

    /// <summary>
    /// Removing the state sends State back to new, and the reason file goes with it.
    /// </summary>
    public void Answered(string id)
    {
        Remove(id, "state");
        Remove(id, Why);
    }

    public (long Seconds, int Exit)? Last(string id)
    {
        var parts = (Read(id, "last") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The text must be exactly two integers separated by spaces; '120 3' gives (120, 3), and
        // anything else gives null.
        return parts is [var secs, var code]
            && long.TryParse(secs, CultureInfo.InvariantCulture, out var seconds)
            && int.TryParse(code, CultureInfo.InvariantCulture, out var exit)
            ? (seconds, exit)
            : null;
    }

    /// <summary>
    /// Stamps the run as ending now.
    /// </summary>
    public void SetLast(string id, int exit) => SetLast(id, exit, DateTime.UtcNow);

    /// <summary>Records a run against its own end, not the moment it was written.</summary>
    public void SetLast(string id, int exit, DateTime endedUtc) =>
        Write(id, "last", new DateTimeOffset(endedUtc.ToUniversalTime()).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture) + ' '
            + exit.ToString(CultureInfo.InvariantCulture));

    /// <summary>Which step the pair's current run is in: empty before anything has been said, or once
    /// the pair is not running.</summary>
    public string Phase(string id) => Read(id, "phase") is { } text ? text : "";

    /// <summary>Says which step has begun; an empty step removes the file.</summary>
    public void SetPhase(string id, string phase)
    {
        // An empty phase removes the file, so Phased no longer lists the pair.
        if (phase.Length == 0) { Remove(id, "phase"); } else { Write(id, "phase", phase); }
    }

    /// <summary>The ids that have a phase file at all.</summary>
    public IReadOnlyList<string> Phased()
    {
        try
        {
            // Ids come from stripping '.phase' off each file name. A file named only '.phase' is
            // skipped, since its id would be empty, and a missing folder gives an empty list.
            return !Directory.Exists(Folder)
                ? []
                : [.. Directory.EnumerateFiles(Folder, "*.phase")
                    .Select(Path.GetFileName).OfType<string>()
                    .Where(n => n.Length > ".phase".Length && n.EndsWith(".phase", StringComparison.OrdinalIgnoreCase))
                    .Select(n => n[..^".phase".Length])];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>Where a run's output goes.</summary>
    public string RunLog(string id) => FileFor(id, "run.log");

    /// <summary>
    /// StopAsked tests only that the file exists; its content is the request time in Unix seconds.
    /// </summary>
    public void AskToStop(string id) => Write(id, "stop", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture));

    public bool StopAsked(string id) => Has(id, "stop");

    /// <summary>Stamps when a stop was noticed.</summary>
    public void MarkStopped(string id) => Write(id, "stopped", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Null when the file is missing or does not hold one whole number.
    /// </summary>
    public long? StoppedAt(string id) => long.TryParse(Read(id, "stopped"), CultureInfo.InvariantCulture, out var secs) ? secs : null;

    /// <summary>What a run left behind that still says something, less what the user has said to
    /// leave out.</summary>
    public IReadOnlyList<PairIssue> Issues(string id)
    {
        var all = AllIssues(id);
        if (all.Count == 0)
        {
            return all;
        }
        var ignored = Ignored(id);
        return ignored.Count == 0 ? all : [.. all.Where(i => !IsIgnored(i, ignored))];
    }

    /// <summary>The pair's full list of problems: a busy file is only among them once it has been
    /// busy for a while.</summary>
    public IReadOnlyList<PairIssue> AllIssues(string id)
    {
        var issues = NotCopied(id);
        // When no issue is busy, the busy file is not read at all.
        if (!issues.Any(i => FailureReason.IsBusy(i.Path, i.Why)))
        {
            return issues;
        }
        var busy = Busy(id);
        // A busy issue is shown only once Warns says it has waited long enough; a busy issue with
        // no record in the busy file stays hidden.
        return [.. issues.Where(i => IsWarning(i, busy))];
    }

    /// <summary>Whether an issue is to be shown: anything not busy, or a file busy for long enough.</summary>
    private static bool IsWarning(PairIssue i, Dictionary<string, (int Runs, long Since)> busy) =>
        !FailureReason.IsBusy(i.Path, i.Why) || busy.TryGetValue(i.Path, out var b) && Warns(b);

    /// <summary>How many busy files the pair is still waiting on without reporting them.</summary>
    public int BusyWaiting(string id) => Busy(id).Values.Count(b => !Warns(b));

    /// <summary>Whether a busy file has been waited out: busy in enough runs, and for at least
    /// <see cref="BusyFor"/>.</summary>
    private static bool Warns((int Runs, long Since) b) =>
        b.Runs >= BusySyncs && DateTimeOffset.UtcNow.ToUnixTimeSeconds() - b.Since >= (long)BusyFor.TotalSeconds;

    /// <summary>How many runs each busy path has come up in, and since when it has been busy.</summary>
    private Dictionary<string, (int Runs, long Since)> Busy(string id)
    {
        // Keys compare without regard to case, so 'A/f' and 'a/f' share one record.
        var busy = new Dictionary<string, (int, long)>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in (Read(id, "busy") ?? "").Split('\n'))
        {
            var parts = line.TrimEnd('\r').Split('\t');
            // Each line is the path, the run count and the first busy time in Unix seconds. Lines
            // that do not parse are skipped, and a later line for the same path replaces an
            // earlier one.
            if (parts is [var path, var runs, var since]
                && int.TryParse(runs, CultureInfo.InvariantCulture, out var r)
                && long.TryParse(since, CultureInfo.InvariantCulture, out var s))
            {
                busy[path] = (r, s);
            }
        }
        return busy;
    }

    /// <summary>Counts this run's busy problems against what the pair has been waiting on, one line a
    /// path. A path no longer busy is dropped; under a scope, paths outside it are kept.</summary>
    private void NoteBusy(string id, IEnumerable<PairIssue> list, IReadOnlyList<string>? within = null)
    {
        // Read before anything changes, so the counts carry over from the last run.
        var was = Busy(id);
        var keys = within is null ? null : PathSync.Keys(within);
        // A full run starts empty, so paths not busy this time are forgotten. A scoped run keeps
        // only the records outside its paths and rebuilds those inside from this run.
        var kept = keys is null
            ? new Dictionary<string, (int Runs, long Since)>(StringComparer.OrdinalIgnoreCase)
            : was.Where(x => !PathSync.Under(x.Key, keys)).ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);
        // At most MostIssues busy problems are counted per run.
        foreach (var i in list.Where(i => FailureReason.IsBusy(i.Path, i.Why)).Take(MostIssues))
        {
            // A path that is busy again keeps its first time and gains a run, so (2, t) becomes
            // (3, t); a new one starts at 1 with the current time.
            kept[i.Path] = was.TryGetValue(i.Path, out var b) ? (b.Runs + 1, b.Since) : (1, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        }
        // When no busy path is left, the file is removed.
        if (kept.Count == 0)
        {
            Remove(id, "busy");
            return;
        }
        // Records are sorted by path, so the same records always give the same file.
        Write(id, "busy", string.Join('\n', kept.OrderBy(x => x.Key, StringComparer.Ordinal)
            .Select(x => string.Create(CultureInfo.InvariantCulture, $"{x.Key}\t{x.Value.Runs}\t{x.Value.Since}"))));
    }

    public IReadOnlyList<PairIssue> NotCopied(string id)
    {
        try
        {
            var path = FileFor(id, "issues.json");
            // A missing file, an unreadable file, bad JSON or a JSON null all give an empty list.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<List<PairIssue>>(SharedFile.ReadAllText(path)) ?? []
                : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return [];
        }
    }

    /// <summary>Writes what a run skipped and what failed, replacing what was there.</summary>
    public void SaveIssues(string id, SyncResult? r, Func<PairIssue, bool>? keep = null)
    {
        var list = IssuesOf(r, keep);
        // NoteBusy must run before WriteIssues, because the cut there counts dropped busy issues
        // against the updated busy file.
        NoteBusy(id, list);
        // A full run starts the cut count from zero, so More counts only what this list drops.
        WriteIssues(id, list, 0);
    }

    /// <summary>Under a scope, what was listed under those paths is replaced by what this run found;
    /// the rest of the pair's list is kept.</summary>
    public void SaveIssuesUnder(string id, SyncResult? r, IReadOnlyList<string> paths, Func<PairIssue, bool>? keep = null)
    {
        var keys = PathSync.Keys(paths);
        // Issues outside the scoped paths are kept from the earlier list.
        var rest = NotCopied(id).Where(i => !PathSync.Under(i.Path, keys)).ToList();
        // Used to skip a fresh issue that equals one already kept, so the same issue is not listed
        // twice.
        var known = rest.ToHashSet();
        var fresh = IssuesOf(r, keep);
        NoteBusy(id, fresh, paths);
        // The earlier cut count is passed on as the least More can be, since a scoped run cannot
        // know what was cut outside it.
        WriteIssues(id, [.. rest, .. fresh.Where(i => !known.Contains(i))], MoreIssues(id));
    }

    /// <summary>The problems a run left open: what it skipped, less what only held back a deletion,
    /// and what failed.</summary>
    private static List<PairIssue> IssuesOf(SyncResult? r, Func<PairIssue, bool>? keep)
    {
        List<PairIssue> items = [];
        if (r is not null)
        {
            // Skips whose reason contains 'nodeletion' are left out. Skips are stored with the
            // third field false, and failures with it true.
            items.AddRange(r.Skipped.Where(k => !k.Why.Contains("nodeletion", StringComparison.Ordinal)).Select(
                k => new PairIssue(k.Path, k.Why, false, k.Deleting)));
            items.AddRange(r.Failed.Select(
                k => new PairIssue(k.Path, k.Why, true, k.Deleting)));
        }
        // keep, when given, filters skips and failures alike.
        return keep is null ? items : [.. items.Where(keep)];
    }

    private IEnumerable<PairIssue> Open(string id, IEnumerable<PairIssue> list)
    {
        var ignored = Ignored(id);
        // OrderBy is stable, so items keep their order within the open group and within the
        // ignored group.
        return ignored is { Count: > 0 }
            ? list.OrderBy(i => IsIgnored(i, ignored) ? 1 : 0)
            : list;
    }

    /// <summary>How many problems the pair has that the issue list does not hold.</summary>
    private int MoreIssues(string id) =>
        int.TryParse(Read(id, MoreFile), CultureInfo.InvariantCulture, out var more) ? more : 0;

    private void WriteIssues(string id, List<PairIssue> list, int more = 0)
    {
        // Past the cap, the only dropped issues that count toward More are those that would be
        // shown: not a busy file still waiting, and not ignored. With 2300 issues of which 300 are
        // ignored, those 300 sort last and are cut, so More stays at what was passed in.
        if (list.Count > MostIssues)
        {
            var open = Open(id, list).ToList();
            var ignored = Ignored(id);
            var was = Busy(id);
            more = Math.Max(more, open.Skip(MostIssues).Count(i => IsWarning(i, was) && !IsIgnored(i, ignored)));
            list = [.. open.Take(MostIssues)];
        }
        if (list.Count == 0)
        {
            Remove(id, "issues.json");
        }
        else
        {
            Write(id, "issues.json", JsonSerializer.Serialize(list));
        }
        // A zero count removes the more file, and MoreIssues then reads 0.
        if (more == 0)
        {
            Remove(id, MoreFile);
        }
        else
        {
            Write(id, MoreFile, more.ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Keeps only the issues <paramref name="keep"/> accepts; everything else stays as it was.</summary>
    public void KeepIssues(string id, Func<PairIssue, bool> keep) =>
        WriteIssues(id, [.. NotCopied(id).Where(keep)], MoreIssues(id));

    /// <summary>Removes every file a pair has left behind.</summary>
    public void Forget(string id)
    {
        try
        {
            if (!Directory.Exists(Folder))
            {
                return;
            }
            // Every file whose name starts with the id and a dot is removed, including the run log
            // and any .new file left beside a target.
            foreach (var path in Directory.EnumerateFiles(Folder, id + ".*"))
            {
                try
                {
                    File.Delete(path);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>How many times the moved list has been read from disk.</summary>
    internal int MovedReads { get; private set; }

    /// <summary>How many entries the pair's moved list holds, read again only when the file changed.</summary>
    public int MovedCount(string id)
    {
        var file = new FileInfo(FileFor(id, "moved"));
        using (_movedLock.EnterScope())
        {
            // A missing file drops the cached entry and gives 0.
            if (!file.Exists)
            {
                _moved.Remove(id);
                return 0;
            }
            // Same write time and length as when the list was cached: the count is reused instead
            // of reading the list again.
            if (_moved.TryGetValue(id, out var seen) && seen.Written == file.LastWriteTimeUtc && seen.Length == file.Length)
            {
                return seen.Count;
            }
            try
            {
                // Counted before the read, so an attempt that fails is still counted.
                MovedReads++;
                var count = FillSpill.MovedList(this, id).Count;
                // Cached with the file's write time and length, so the next call can skip the read
                // if neither has changed.
                _moved[id] = (file.LastWriteTimeUtc, file.Length, count);
                return count;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // On an error the last cached count is returned, or 0 when there was none, since
                // seen is then the default tuple.
                return seen.Count;
            }
        }
    }
}
