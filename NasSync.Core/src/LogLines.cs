/*
 * Assigns each sync-log line a LogKind in two layers. Kind reads one line alone. A line without a
 * clock is first tried as engine output. A clocked or bracketed line is then matched against the
 * app's known sentence shapes once its clock and bracketed name are cut off, and whatever is left
 * is judged by ordered word regexes. Kinds runs Kind over a whole log, then revises the shared
 * kinds array in three passes: multi-line engine messages are regrouped through Item, repeated
 * failure entries take on a file's warning, and summaries whose listed failures were all warnings
 * are lowered. Pair uses the same clock and name parsing to return the bracketed name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace NasSync.Core;

/// <summary>
/// Sorts log lines, the sync engine's and the app's own, into the categories the log viewer
/// colours them by. Known sentences of the app are matched by their exact shapes first; a line
/// that fits none of them is sorted by the words it holds.
/// </summary>
public static class LogLines
{
    private const RegexOptions Invariant = RegexOptions.CultureInvariant;
    private const RegexOptions InvariantIgnoreCase = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    private const StringComparison Exact = StringComparison.Ordinal;

    /// <summary>
    /// The engine's prefix for an entry in a run's list of failures, two leading spaces included;
    /// Kinds compares the text after it with paths taken from 'Failed [path]: ' lines.
    /// </summary>
    private const string ListedFailure = "  failed: ";
    /// <summary>
    /// IsUnread looks for this prefix after leading spaces are trimmed.
    /// </summary>
    private const string Unread = "Error in scanning directory";
    /// <summary>
    /// Caps how many candidate positions NameEnds collects, which bounds how many shape attempts
    /// Kind and Pair make on a line crowded with brackets.
    /// </summary>
    private const int MostNameEnds = 16;

    /// <summary>
    /// How long the clock at the start of <paramref name="line"/> is, its trailing space
    /// included; 0 when the line doesn't begin with one.
    /// </summary>
    public static int TimeLength(string line)
    {
        // Time is anchored at the start, so only a leading clock counts; '12:03:44.120 [Docs]
        // starting x' gives 13, and the date-and-time form gives 20.
        var m = Time.Match(line);
        return m.Success ? m.Length : 0;
    }

    // The length of the short 'HH:mm:ss.fff ' clock, which may be followed by a bracketed part
    // before the text.
    private const int DayTime = 13;

    /// <summary>
    /// The kind of every line, with the engine's listings read as a whole: an error the engine
    /// retries or that another program's lock explains is lowered to a warning, and so is a
    /// run's summary whose every failure turned out to be one.
    /// </summary>
    public static LogKind[] Kinds(IReadOnlyList<string> lines)
    {
        // Every line is judged alone first; the passes below only revise these entries, and each
        // pass sees the changes of the ones before it.
        var count = lines.Count;
        var kinds = new LogKind[count];
        for (int i = 0; i < count; i++)
            kinds[i] = Kind(lines[i]);

        var at = 0;
        while (at < count)
        {
            // Lines that aren't red, and the app's clocked lines, keep what Kind gave them; only a
            // red engine line starts a search for its message.
            if (kinds[at] != LogKind.Bad || TimeLength(lines[at]) > 0)
            {
                at++;
                continue;
            }
            var start = at;
            // At most three steps back, so start never goes below at − 3.
            while (start > 0 && at - start < 3 && Continues(lines[start]))
                start--;
            int end;
            while (true)
            {
                // A message is start plus up to two continuation lines, since end stays below
                // start + 3 and below count.
                end = start + 1;
                while (end < Math.Min(count, start + 3) && Continues(lines[end]))
                    end++;
                // A message ending at or before at doesn't hold it, so the search restarts at end;
                // end is always greater than start and start never passes at, so some round
                // reaches a message containing at.
                if (end > at) break;
                start = end;
            }
            // Item may rewrite every kind in the range; moving on to end keeps the same message
            // from being grouped twice.
            Item(lines, kinds, start, end);
            at = end;
        }

        // A file whose failure was only a warning is a warning again where the listing repeats it.
        var warned = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < count; i++)
        {
            var line = lines[i];
            // A line of kind 0 empties the set, so paths noted before it don't affect lines after
            // it.
            if (kinds[i] == 0)
            {
                warned.Clear();
                continue;
            }
            // A 'Failed [path]: ' line records its verdict on the path: a warning adds it and a
            // red failure removes it, so the latest verdict before a listing wins.
            if (kinds[i] is LogKind.Warn or LogKind.Bad && FailedPath(line) is { } path)
            {
                if (kinds[i] == LogKind.Warn) warned.Add(path.Trim());
                else warned.Remove(path.Trim());
                continue;
            }
            // Example: once 'Failed [a.txt]: …' has been lowered to a warning, a later red '
            // failed: a.txt' becomes a warning too; the comparison is ordinal on trimmed text, so
            // the spelling must match exactly.
            if (kinds[i] == LogKind.Bad && line.StartsWith(ListedFailure, Exact)
                && warned.Contains(line[ListedFailure.Length..].Trim()))
                kinds[i] = LogKind.Warn;
        }

        // A summary whose listed failures are all warnings, and as many as it counted, is one too.
        for (int i = 0; i < count; i++)
        {
            // Only red lines starting 'Synchronization ' are treated as summaries.
            if (kinds[i] != LogKind.Bad || !lines[i].StartsWith("Synchronization ", Exact)) continue;
            var failures = 0;
            var allWarned = true;
            // The summary's listing runs until a line of kind 0, a clocked line or the next
            // summary; only its '  failed: ' entries count, and they already carry the previous
            // pass's changes.
            for (int j = i + 1; j < count && kinds[j] != 0 && TimeLength(lines[j]) == 0
                                && !lines[j].StartsWith("Synchronization ", Exact); j++)
                if (lines[j].StartsWith(ListedFailure, Exact))
                {
                    failures++;
                    allWarned &= kinds[j] == LogKind.Warn;
                }
            // Without a failed count the comparison is against int.MaxValue, which no count
            // reaches, so such a summary stays red. Example: '… 2 failed …' followed by two warned
            // entries becomes a warning, but with one listed entry 1 >= 2 fails and it stays red.
            if (allWarned && failures > 0 && failures >= (Number(FailedCount, lines[i]) ?? int.MaxValue))
                kinds[i] = LogKind.Warn;
        }
        return kinds;
    }

    /// <summary>
    /// The kind of a single line, read on its own.
    /// </summary>
    public static LogKind Kind(string line)
    {
        // Checked before anything else, so a '=== ' line's text is never word-tested.
        if (line.StartsWith("=== ", Exact))
            return LogKind.Header;
        // rest is the line after its clock, or the whole line when there is none.
        var clock = TimeLength(line);
        var rest = line[clock..];
        // A line without a clock is the engine's own output first.
        if (clock == 0)
        {
            // Engine output is recognised by exact prefixes; if none fits, the engine's progress
            // lines and busy-file messages are still caught before the app's sentences are tried.
            var engine = Engine(rest);
            if (engine is { } at) return at;
            if (Quiet.IsMatch(rest)) return LogKind.Quiet;
            if (Warns(rest)) return LogKind.Warn;
        }
        // Only clocked lines and lines opening with a bracket are tried as the app's sentences;
        // other lines go straight to the word tests.
        if (clock > 0 || rest.StartsWith('['))
        {
            // After a 13-character clock one bracketed part is taken off, so that a bracketed name
            // can come next.
            if (clock is DayTime) rest = WithoutPart(rest);
            var told = rest;
            // Tried from the first name end onwards: a name in brackets may hold brackets itself.
            var ends = told.StartsWith('[') ? NameEnds(told) : [];
            // rest starts as the text after the first name end, and the word tests read that text
            // if no shape matches, so the name's own words don't count. Example: in '[a] b] text'
            // the ends are 4 and 7, so 'b] text' is tried before 'text'.
            rest = ends.Count > 0 ? told[ends[0]..] : told;
            // With no name ends the loop still runs once, on the whole text; the first position
            // whose text is a known sentence decides.
            for (var at = 0; at < Math.Max(ends.Count, 1); at++)
                if (Told(at == 0 ? rest : told[ends[at]..]) is { } said)
                {
                    // An exit code or a shape with a kind settles the line with no word tests.
                    if (said.Kind is { } k) return k;
                    // A shape without a kind returns its text with the captured parts replaced,
                    // and only that text goes on to the word tests.
                    rest = said.Text;
                    break;
                }
        }
        // Example: '3 copied, 0 failed' becomes '3 copied, ', so the Bad list doesn't fire on it.
        rest = Zero.Replace(rest, "");
        // These phrases make a line a warning even if it also holds words from the Bad list.
        if (WarnFirst.IsMatch(rest)) return LogKind.Warn;
        // A red word next to a retry phrase is a failure that will be tried again, so 'failed,
        // trying again in 5 s' is a warning.
        if (Bad.IsMatch(rest))
            return Retried.IsMatch(rest) ? LogKind.Warn : LogKind.Bad;
        // Before the warning words, so a line saying that something came back is green.
        if (GoodStart.IsMatch(rest)) return LogKind.Good;
        if (WarnWords.IsMatch(rest)) return LogKind.Warn;
        if (Good.IsMatch(rest)) return LogKind.Good;
        // Whatever is left is quiet when it opens like an engine progress line, and plain
        // otherwise.
        return Quiet.IsMatch(rest) ? LogKind.Quiet : LogKind.Plain;
    }

    /// <summary>
    /// Returns a kind only for lines in the engine's known shapes and null otherwise; Continues
    /// relies on that null to take a line as the tail of the message above it.
    /// </summary>
    private static LogKind? Engine(string s)
    {
        // A run's start and end markers.
        if (s.StartsWith("[BGN] ", Exact) || s.StartsWith("[END] ", Exact)) return LogKind.Plain;
        // Conflicts, skipped items and partial transfers are warnings, and these prefixes are
        // checked before '[ERROR] ', so '[ERROR] Skipping ' never turns red here.
        if (s.StartsWith("[CONFLICT] ", Exact) || s.StartsWith("[ERROR] Skipping ", Exact)
            || s.StartsWith("  partially transferred: ", Exact))
            return LogKind.Warn;
        // A '  skipped: ' entry is red only when it ends by opening an 'Error in scanning
        // directory' reason.
        if (s.StartsWith("  skipped: ", Exact))
            return s.EndsWith(" (Error in scanning directory:", Exact) ? LogKind.Bad : LogKind.Warn;
        // For a 'Failed [path]: ' line, the text after ']: ' starts 8 + path length + 3 characters
        // in, and Warns tests it with the path removed.
        if (s.StartsWith("[ERROR] ", Exact) || s.StartsWith(ListedFailure, Exact)) return LogKind.Bad;
        // A failed transfer is a warning when the file was only busy.
        if (FailedPath(s) is { } p)
            return Warns(s[(8 + p.Length + "]: ".Length)..], p) ? LogKind.Warn : LogKind.Bad;
        if (s.StartsWith("Failed [", Exact)) return LogKind.Bad;
        // The file-list shape: an action word and the engine's direction columns.
        if (Action(s) is { } p1) return p1 == "error" || p1.Contains('?') ? LogKind.Warn : LogKind.Plain;
        // 'Synchronization incomplete' doesn't start with 'Synchronization complete', so the two
        // are told apart by prefix alone.
        var done = s.StartsWith("Synchronization incomplete", Exact);
        if (done || s.StartsWith("Synchronization complete", Exact))
        {
            var failed = Number(FailedCount, s) ?? 0;
            var skipped = Number(SkippedCount, s) ?? 0;
            // Example: 'Synchronization complete … 0 failed, 3 skipped' gives failed 0 and skipped
            // 3, a warning; an incomplete run with no counts is a warning too, and any failure
            // makes the line red.
            return failed > 0 ? LogKind.Bad : skipped > 0 || done ? LogKind.Warn : LogKind.Good;
        }
        return null;
    }

    // 'Failed [path]: …': the path up to the first ']: '.
    private static string? FailedPath(string s)
    {
        if (!s.StartsWith("Failed [", Exact)) return null;
        // 8 is the length of 'Failed [', and the search starts there for the first ']: ', so a
        // path may hold ']' but not ']: '. 'Failed [a]: b' gives 'a', and a line without ']: '
        // gives null.
        var end = s.IndexOf("]: ", 8, Exact);
        return end >= 0 ? s[8..end] : null;
    }

    // An action word of up to eight lowercase letters, then five columns: 'error', or the
    // engine's arrows and marks with at least one arrow among them.
    private static string? Action(string s)
    {
        // Fixed columns: characters 0–7 are the action word padded with spaces, 8 is a space, 9–13
        // are the five columns and 14 is a space, so anything shorter than 15 can't hold them.
        if (s.Length < 15 || s[8] != ' ' || s[14] != ' ') return null;
        for (var i = 0; i < 8; i++)
            if (s[i] is not (' ' or >= 'a' and <= 'z')) return null;
        var cols = s[9..14];
        // 'error' is returned as it is, because Engine and Skips both compare against that exact
        // string.
        if (cols is "error") return cols;
        var arrows = false;
        foreach (var c in cols)
        {
            // Any character outside this set rejects the line, and columns made only of '-', '=',
            // '?' or 'M', with no '<' or '>', aren't an action line.
            if (!"<>-=?M".Contains(c)) return null;
            arrows |= c is '<' or '>';
        }
        return arrows ? cols : null;
    }

    /// <summary>
    /// Whether <paramref name="l"/> says a directory couldn't be scanned.
    /// </summary>
    private static bool IsUnread(string l)
        => l.TrimStart(' ').AsSpan().StartsWith(Unread, Exact)
           || l.StartsWith("  skipped: ", Exact) && l.EndsWith(" (Error in scanning directory:", Exact);

    /// <summary>
    /// Whether <paramref name="s"/> tells of a file that was busy, in use by another program or
    /// changed while it was copied; the path, if given, is left out of the test.
    /// </summary>
    private static bool Warns(string s, string path = "")
    {
        // The path is removed with both slash directions, so a file whose name holds a busy phrase
        // doesn't make its own failure look busy; with no path the whole text is tested.
        if (path.Length > 0) s = s.Replace(path.Replace('/', '\\'), "", Exact).Replace(path.Replace('\\', '/'), "", Exact);
        return Busy.IsMatch(s);
    }

    /// <summary>
    /// Whether <paramref name="s"/> is one of the engine's lines for an item it left alone.
    /// </summary>
    private static bool Skips(string s)
        => s.StartsWith("[ERROR] Skipping ", Exact)
           || s.StartsWith("[CONFLICT] ", Exact)
           || s.StartsWith("  skipped: ", Exact)
           || Action(s) == "error";

    /// <summary>
    /// Whether <paramref name="l"/> continues the engine line above it rather than being a line
    /// of its own.
    /// </summary>
    private static bool Continues(string l)
        => !l.StartsWith('[') && !l.StartsWith("=== ", Exact) && !l.StartsWith("Fatal error", Exact)
           && TimeLength(l) == 0 && Engine(l) is null && !Quiet.IsMatch(l);

    /// <summary>
    /// One engine message over several lines: red as a whole when a directory couldn't be
    /// scanned, its red lines lowered to warnings when a file was busy or the item was skipped.
    /// </summary>
    private static void Item(IReadOnlyList<string> lines, LogKind[] kinds, int start, int end)
    {
        // A first line of kind 0 is stepped over, and if nothing is left after it there's no
        // message to judge.
        if (kinds[start] == 0 && ++start == end) return;
        var first = lines[start];
        // The app's own sentence, which the engine's words don't decide.
        if (TimeLength(first) > 0) return;
        // path stays empty unless the message opens with 'Failed [path]: '; Warns then tests every
        // line of the message with that path removed.
        var path = FailedPath(first) ?? "";
        var later = false;   // a directory couldn't be scanned
        var retried = false; // a file was busy
        // One unreadable-directory line or one busy-file line anywhere in the message decides for
        // all of it.
        for (int i = start; i < end; i++)
        {
            later |= IsUnread(lines[i]);
            retried |= Warns(lines[i], path);
        }

        // An unreadable directory outranks a busy file: every line of the message turns red,
        // including lines Kind made warnings or plain.
        if (later)
        {
            for (int i = start; i < end; i++)
                kinds[i] = LogKind.Bad;
            return;
        }

        // Otherwise only red lines are lowered, and 'Fatal error' lines stay red even in a busy or
        // skipped message; with neither reason nothing changes.
        if (retried || Skips(first))
            for (int i = start; i < end; i++)
                if (kinds[i] == LogKind.Bad && !lines[i].StartsWith("Fatal error", Exact))
                    kinds[i] = LogKind.Warn;
    }

    /// <summary>
    /// <paramref name="s"/> with a leading bracketed part up to its '] ' taken off.
    /// </summary>
    private static string WithoutPart(string s)
        => s.StartsWith('[') && s.IndexOf("] ", Exact) is >= 0 and var close ? s[(close + "] ".Length)..] : s;

    /// <summary>
    /// Where the text after a bracketed name of <paramref name="s"/> may begin: the positions
    /// after each ']' followed by a space, the ones closing the outermost levels first.
    /// </summary>
    private static List<int> NameEnds(string s)
    {
        // depth counts open brackets, and count is the lowest level reached so far by a ']'
        // followed by a space; it starts at 1 so the first close to level 0 qualifies.
        var depth = 0;
        var count = 1;
        var innermost = new List<int>();
        var nested = new List<int>();
        // Scanning stops once MostNameEnds positions are found.
        for (var i = 0; i < s.Length && innermost.Count + nested.Count < MostNameEnds; i++)
        {
            if (s[i] == '[') depth++;
            else if (s[i] == ']' && --depth is var level && i + 1 != s.Length && s[i + 1] == ' ')
            {
                // A ']' at the very end or without a space after it is never a candidate. A close
                // that reaches a new lowest level goes to the first list and any other to the
                // second, so joining them puts outer closes first. Example: '[x [y] z] said' gives
                // 10, then 7.
                if (level < count)
                {
                    count = level;
                    innermost.Add(i + 2);
                }
                else nested.Add(i + 2);
            }
        }
        innermost.AddRange(nested);
        return innermost;
    }

    /// <summary>
    /// The pair a line belongs to: the bracketed name after its clock. <c>null</c> for a line
    /// without a clock or without such a name.
    /// </summary>
    internal static string? Pair(string line)
    {
        // The same parse as Kind: the clock, the part taken off after a 13-character clock, then
        // the bracketed name.
        var shared = TimeLength(line);
        if (shared == 0) return null;
        var rest = line[shared..];
        if (shared is DayTime) rest = WithoutPart(rest);
        if (!rest.StartsWith('[')) return null;
        var ends = NameEnds(rest);
        // ends[0] is used when no candidate's text is a known sentence.
        if (ends.Count == 0) return null;
        var name = ends[0];
        foreach (var end in ends)
            if (Told(rest[end..]) is not null) { name = end; break; }
        // name is the index after '] ', so name − 2 is the closing bracket; it must exceed 3 for
        // the name to hold a character. Example: for rest '[Docs] starting x', end 7 matches
        // 'starting ' and gives 'Docs'.
        return name > 3 ? rest[1..(name - 2)] : null;
    }

    /// <summary>
    /// Whether <paramref name="s"/> is a sentence the app writes, and with what kind: the
    /// engine's exit (1 a warning, 0 good, any other a failure) or one of the known shapes.
    /// A kind of <c>null</c> comes with the text to sort by its words instead.
    /// </summary>
    private static (LogKind? Kind, string Text)? Told(string s)
    {
        // Example: 'finished (exit 1)' is a warning, exit 0 is good and exit 2 is red; a code too
        // large for int isn't parsed, and the line goes to the shapes.
        if (Number(Exit, s) is { } code)
            return (code switch { 1 => LogKind.Warn, 0 => LogKind.Good, _ => LogKind.Bad }, s);
        return Shaped(s);
    }

    /// <summary>
    /// The first known shape <paramref name="s"/> matches: its kind, or, for a shape without one,
    /// the text with its captured names replaced by '…', so only the sentence's words count.
    /// </summary>
    private static (LogKind? Kind, string Text)? Shaped(string s)
    {
        // The first match in Shapes order wins, so specific shapes stand above general ones:
        // '[a-z]* -> ok: ' must come before '[a-z]* -> [a-z]+: ', or ok lines would be plain.
        foreach (var shape in Shapes)
        {
            // These ordinal pretests use literal text the pattern requires, so a shape whose text
            // is missing is skipped without running its regex.
            if (shape.Lead.Length > 0 && !s.StartsWith(shape.Lead, Exact)) continue;
            if (shape.Needle.Length > 0 && !s.Contains(shape.Needle, Exact)) continue;
            var m = shape.Pattern.Match(s);
            if (!m.Success) continue;
            if (shape.Kind is { } kind) return (kind, s);
            var text = new StringBuilder(s);
            // Groups are replaced from the last index backwards so earlier indexes stay valid.
            // Example: 'checked D:\errors: 3 ok' becomes 'checked …: 3 ok', so the path's 'errors'
            // isn't read as a failure.
            foreach (var g in m.Groups.Cast<Group>().Skip(1).Where(g => g.Success).OrderByDescending(g => g.Index))
                text.Remove(g.Index, g.Length).Insert(g.Index, "…");
            return (null, text.ToString());
        }
        return null;
    }

    /// <summary>
    /// A shape for <paramref name="pattern"/>, with the literal text it starts with and its
    /// longest literal run as quick tests before the regex.
    /// </summary>
    private static Shape S(string pattern, LogKind? kind)
    {
        // S and Literals read only constants, because Shapes is built while the class's statics
        // are initialised and a static field declared below it would still be null then.
        var (lead, needle) = Literals(pattern);
        return new(lead, needle, new Regex(pattern, Invariant), kind);
    }

    /// <summary>
    /// Example: '^Move is waiting: ' has no operators, so lead and needle are both 'Move is
    /// waiting: '. '^.+: couldn['’]t be read$' has no lead; its runs are ': couldn' and 't be
    /// read', and the needle is the longer 't be read'.
    /// </summary>
    private static (string, string) Literals(string p)
    {
        // The pattern's plain runs outside groups: the one it starts with, and the longest.
        // An alternation at the top level has neither.
        var runs = new List<(bool First, string Text)>();
        var run = new StringBuilder();
        var depth = 0;
        var operators = false;
        var runFirst = false;
        void End() {
            if (run.Length > 0) { runs.Add((runFirst, run.ToString())); run.Clear(); }
        }
        // A leading '^' is skipped, so a run right after it still counts as first.
        for (var i = p.StartsWith('^') ? 1 : 0; i < p.Length; i++)
        {
            var c = p[i];
            if (c == '\\' && i + 1 < p.Length)
            {
                // An escaped symbol such as '\(' adds '(' to the run, while an escaped letter such
                // as '\b' ends the run as an operator.
                if (!char.IsLetterOrDigit(p[++i])) c = p[i];  // an escaped character stands for itself
                else { End(); operators = true; continue; }
            }
            else if (c == '[')
            {
                End();  // a character class is not text
                operators = true;
                // The class is skipped up to its ']', stepping over escaped characters inside it.
                while (++i < p.Length && p[i] != ']') { if (p[i] == '\\') i++; }
                continue;
            }
            else if (c is '(' or ')')
            {
                End();
                operators = true;
                // Text inside a group never joins a run, because it may be optional or one of
                // several choices.
                depth += c == '(' ? 1 : -1;
                continue;
            }
            else if (c == '|')
            {
                // A top-level '|' means no single literal is required, so both pretests are left
                // empty; inside a group it is ignored along with the group's other text.
                if (depth == 0) return ("", "");
                continue;
            }
            else if (c is '*' or '?' or '{')
            {
                if (depth == 0 && run.Length > 0) run.Length--;  // the quantified literal may be absent
                End();
                operators = true;
                // A '{' jumps to its '}', so the repeat counts aren't read as text.
                if (c == '{') i = p.IndexOf('}', i);
                continue;
            }
            else if (c is '$' or '+' or '.' or '^')
            {
                End();  // anchors, repeats and any-char: operators, not text
                operators = true;
                continue;
            }
            if (depth > 0) continue;
            // A run is first only when no operator came before it in the pattern.
            if (run.Length == 0) runFirst = !operators;
            run.Append(c);
        }
        End();
        // The lead is used only if it opens the pattern; MaxBy returns the earliest of equally
        // long runs.
        var first = runs.Count > 0 && runs[0].First ? runs[0].Text : "";
        var text = runs.Count == 0 ? "" : runs.MaxBy(r => r.Text.Length).Text;
        return (first, text);
    }

    /// <summary>
    /// The number in the first group of <paramref name="r"/>'s match; <c>null</c> when there is none.
    /// </summary>
    private static int? Number(Regex r, string s)
    {
        // NumberStyles.None allows digits only; a failed match and a number too large for int both
        // give null.
        Match m = r.Match(s);
        return m.Success && int.TryParse(m.Groups[1].ValueSpan, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : null;
    }

    /// <summary>
    /// Three clock forms, each ending with its separator: date and time then a space (20
    /// characters), 'HH:mm:ss.fff ' (13), and a weekday, month, padded day, time, a word and a
    /// four-digit year followed by ': '.
    /// </summary>
    private static readonly Regex Time = new(@"^(?:[0-9]{4}-[0-9]{2}-[0-9]{2} [0-9]{2}:[0-9]{2}:[0-9]{2} |[0-9]{2}:[0-9]{2}:[0-9]{2}\.[0-9]{3} |[A-Z][a-z]{2} [A-Z][a-z]{2} [ 0-9][0-9] [0-9]{2}:[0-9]{2}:[0-9]{2} [^ :]+ [0-9]{4}: )", Invariant);

    // A file that was busy or changed while it was copied.
    private static readonly Regex Busy = new("in use by another program|has something in it open|used by another process|modified during synchronization|Destination updated during synchronization", InvariantIgnoreCase);

    // The app's own sentences, tried in order.
    private static readonly Shape[] Shapes =
    [
        S(@"^PAUSED(?:: | by safety check: | by File Protection: )", LogKind.Bad),
        S(@"^WAITING: ", LogKind.Warn),
        S(@"^(?:the connection to the NAS was lost|the drive was disconnected|[A-Z]: is .+ now|another drive is [A-Z]: now) while it ran$", LogKind.Bad),
        S(@"^[0-9]+ folder\(s\) couldn['’]t be read and weren['’]t synced: ", LogKind.Bad),
        S(@"^the sync made no progress for ", LogKind.Bad),
        S(@"^[0-9]+ folder\(s\) in .+ can['’]t be read \(", LogKind.Bad),
        S(@"^.+ can['’]t be read right now\. Nothing (?:more )?was copied\. Trying again next time\.$", LogKind.Warn),
        S(@"^a folder is unavailable \(.+\)\. Skipping\.$", LogKind.Warn),
        S(@"^the drive with .+ is [A-Z]: now, (?:where another pair uses its folder|and that can['’]t be saved right now)\. Nothing was copied\. ", LogKind.Warn),
        S(@"^Windows doesn['’]t say which drive [A-Z]: is right now \(.+\)\. Nothing was copied\. Trying again next time\.$", LogKind.Warn),
        S(@"^(?:what was chosen for the empty folder can['’]t be noted|its exclusions can['’]t be handed on right now) \(.+\)\. Nothing was copied\. Trying again next time\.$", LogKind.Warn),
        S(@"^the list of what was moved off this PC can['’]t be read or saved right now \(.+\)(?:\. Nothing was copied|, so the sync waits)\. Trying again next time\.$", LogKind.Warn),
        S(@"^the safety check's list of its files (?:is damaged|can['’]t be read right now|can['’]t be saved because this PC's disk is full|can['’]t be saved right now) \(", LogKind.Warn),
        S(@"^waits, because the destination has another file of that name", LogKind.Warn),
        S(@"^NAS Sync Basic syncs one pair\. Waiting for Pro: ", LogKind.Warn),
        S(@"^(?:syncing only what changed|syncing the whole pair, not only what changed|nothing to sync yet|kept on the destination under a name with its date, because another file on this PC has that name|not on this PC any more, and left as they are on the destination \(everything in them was moved there\)|made again on this PC \(files that were moved from them are on the destination\)): ", LogKind.Plain),
        S(@"^(?:deleting everything in .+ as well|copying everything back into .+), as chosen$", LogKind.Plain),
        S(@"^the drive with .+ is [A-Z]: now: the pair's folder is .+ from now on$", LogKind.Plain),
        S(@"^that can['’]t be noted: ", LogKind.Bad),
        S(@"^Version History couldn['’]t be tidied: ", LogKind.Bad),
        S(@"^no settle pass: ", LogKind.Plain),
        S(@"^(?:ended with an error|the run ended with an error(?: as it was stopped)?|giving up its stopped run ended with an error|what follows its run ended with an error|the restore failed): ", LogKind.Bad),
        S(@"^Move is waiting: ", LogKind.Warn),
        S(@"^Move: ", LogKind.Plain),
        S(@"^Fill & Spill: not spilled yet, .*; it['’]s tried again on the next run: ", LogKind.Warn),
        S(@"^Fill & Spill: .+ isn['’]t running, so its files that are only in the cloud can['’]t be downloaded", LogKind.Warn),
        S(@"^Fill & Spill: .* but nothing spilled\. Fill & Spill is waiting: ", LogKind.Warn),
        S(@"^Fill & Spill: (?:not spilled[^:]*|left in place, it came back after it was spilled \(.+\)): (.+)$", null),
        S(@"^File Protection: .+ (?:matches a hash|match hashes) reported as malware", LogKind.Bad),
        S(@"^File Protection: [0-9]+ changed file\(s\) no longer look like their kind", LogKind.Bad),
        S(@"^File Protection couldn['’]t keep its record of the pair's files: ", LogKind.Bad),
        S(@"^[0-9]+ folders? this PC's account may not read \(permission denied\) (?:is|are) left out from now on \(see its exclusions\): (.+)$", null),
        S(@"^Restored [0-9]+ file\(s\) in (.+) from (.+) after a safety pause; moved [0-9]+ file\(s\) with ransomware-like names to (.+?)(?:; [0-9]+ couldn['’]t be restored, so syncing stays paused)?$", null),
        S(@"^.+: couldn['’]t (?:be restored|go to .+) \(.+\)$", LogKind.Bad),
        S(@"^What's left can['’]t be noted right now \(.+\)\. Syncing stays paused, as it was\.$", LogKind.Bad),
        S(@"^.+: updating its changed blocks didn['’]t check out; it['’]s copied whole next time\.$", LogKind.Plain),
        S(@"^.+; it['’]s left to the usual copy\.$", LogKind.Plain),
        S(@"^.+: no earlier version was kept; at .+ it doesn['’]t fit in Version History's share of this PC's disk\.$", LogKind.Plain),
        S(@"^.+: its earlier version couldn['’]t be kept: ", LogKind.Bad),
        S(@"^big files weren['’]t sent block by block this time: ", LogKind.Plain),
        S(@"^[a-z]* -> ok: ", LogKind.Good),
        S(@"^[a-z]* -> (?:error|guarded|protect|emptied): ", LogKind.Bad),
        S(@"^[a-z]* -> (?:unavailable|unencrypted): ", LogKind.Warn),
        S(@"^[a-z]* -> [a-z]+: ", LogKind.Plain),
        S(@"^.+: kept the current .+; its conflict copy went to the Recycle Bin$", LogKind.Plain),
        S(@"^.+: kept the conflict copy as .+; the other version went to the Recycle Bin$", LogKind.Plain),
        S(@"^.+: merged the conflict copy into .+; the copy went to the Recycle Bin$", LogKind.Plain),
        S(@"^.+: kept both versions of .+; the other is .+$", LogKind.Plain),
        S(@"^.+: joined the conflict copy of .+ into it, piece by piece; the previous version went to the Recycle Bin$", LogKind.Plain),
        S(@"^merged (?:a conflict copy|a saved version) into .+; the previous copy went to the Recycle Bin$", LogKind.Plain),
        S(@"^Version History: restored ", LogKind.Plain),
        S(@"^starting ", LogKind.Plain),
        S(@"^\\\\[^:]+(?: \([A-Z]:\))?: Connected(?:, |$)", LogKind.Good),
        S(@"^\\\\[^:]+(?: \([A-Z]:\))?: Off(?:, |$)", LogKind.Plain),
        S(@"^\\\\[^:]+(?: \([A-Z]:\))?: (?:Unreachable|LetterTaken|NotConnected)(?:, |$)", LogKind.Warn),
        S(@"^\\\\[^:]+(?: \([A-Z]:\))?: Failed, the NAS didn['’]t accept the sign-in", LogKind.Bad),
        S(@"^\\\\[^:]+(?: \([A-Z]:\))?: Failed(?:, | |$)", LogKind.Warn),
        S(@"^.+: .+ Nothing more is tried until the sign-in is changed\.$", LogKind.Bad),
        S(@"^The connection to .+ isn['’]t encrypted, and Require Encryption is on", LogKind.Warn),
        S(@"^.+: Reconnect Now hit an error: ", LogKind.Bad),
        S(@"^.+: not reconnected, a sync kept running$", LogKind.Warn),
        S(@"^.+: reconnected \((?:.*, )?(?:kept|outside=|not-mounted)", LogKind.Warn),
        S(@"^.+: reconnected \(", LogKind.Good),
        S(@"^\\\\.+: (?:connected to choose folders in it|disconnected, connected only to choose folders in it|unmount asked for|drive letter (?:[A-Z]:|none)|unmounted)$", LogKind.Plain),
        S(@"^\\\\.+: not (?:disconnected|unmounted), ", LogKind.Bad),
        S(@"^\\\\.+: Windows didn['’]t (?:finish connecting it with encryption within a minute$|connect it with encryption: )", LogKind.Warn),
        S(@"^.+: the encryption change couldn['’]t be noted: ", LogKind.Bad),
        S(@"^.+: (?:Encrypt Connection|Require Encryption) turned (?:on|off)$", LogKind.Plain),
        S(@"^.+ on .+: mount asked for from the tray's menu$", LogKind.Plain),
        S(@"^share \\\\.+ (?:added|removed from the list)$", LogKind.Plain),
        S(@"^.+ and its shares removed from the list$", LogKind.Plain),
        S(@"^sign-in to .+ failed: ", LogKind.Bad),
        S(@"^signed in to ", LogKind.Plain),
        S(@"^main NAS set to ", LogKind.Plain),
        S(@"^the saved sign-in for .+ was removed$", LogKind.Plain),
        S(@"^Storage: scanning (?:on|off) for ", LogKind.Plain),
        S(@"^Show on Desktop: .+ (?:on|off)$", LogKind.Plain),
        S(@"^.+ reports a hardware problem ", LogKind.Bad),
        S(@"^.+ connected \((?:USB|Thunderbolt|SD Card|FireWire|External), at .+\)$", LogKind.Good),
        S(@"^.+ connected \((?:USB|Thunderbolt|SD Card|FireWire|External), (?:locked or unreadable|no drive letter)\)$", LogKind.Warn),
        S(@"^.+ disconnected$", LogKind.Warn),
        S(@"^(?:a File Sync pair|[0-9]+ File Sync pairs) waiting for the drive syncs? now$", LogKind.Plain),
        S(@"^.+'s desktop shortcut (?:made|moved|removed)$", LogKind.Plain),
        S(@"^drive .+ (?:added to Drive Mount|removed from Drive Mount's list)$", LogKind.Plain),
        S(@"^.+ couldn['’]t be ejected: ", LogKind.Bad),
        S(@"^.+'s drive letter wasn['’]t changed: ", LogKind.Bad),
        S(@"^.+: drive letter .+ → .+$", LogKind.Plain),
        S(@"^.+: [0-9]+ File Sync pair\(s\) moved from .+ to .+$", LogKind.Plain),
        S(@"^.+ ejected$", LogKind.Plain),
        S(@"^pair (?:added|changed|removed)\b", LogKind.Plain),
        S(@"^the folder of the .+ pair syncs with it from now on$", LogKind.Plain),
        S(@"^leaves the .+ pair's folder to it now$", LogKind.Plain),
        S(@"^[0-9]+ folders? that couldn['’]t be read included again$", LogKind.Plain),
        S(@"^[0-9]+ pairs? [^:]+: (.+)$", null),
        S(@"^File Protection (?:checks|no longer checks) ", LogKind.Plain),
        S(@"^(?:NAS Mount's schedule|Drive Mount's checks) (?:turned on|stopped)$", LogKind.Plain),
        S(@"^File Sync and NAS Mount (?:started|stopped)$", LogKind.Plain),
        S(@"^(?:settings exported to|settings imported from|diagnostics report saved to|started the agent: |Notes Sync folders set: )", LogKind.Plain),
        S(@"^.+: Fill & Spill is (?:on|off|switched off)\b", LogKind.Plain),
        S(@"^Open With couldn['’]t be shown for ", LogKind.Bad),
        S(@"^checked (.+): [0-9]", null),
        S(@"^checking .+$", LogKind.Plain),
        S(@"^put back .+ to .+$", LogKind.Plain),
        S(@"^deleted .+ from quarantine$", LogKind.Plain),
        S(@"^.+: its record couldn['’]t be written as it locked: ", LogKind.Bad),
        S(@"^.+: the NAS copy couldn['’]t be brought up to date: ", LogKind.Bad),
        S(@"^locked .+; not brought back: ", LogKind.Bad),
        S(@"^locking every Bastion \(", LogKind.Plain),
        S(@"^locked ", LogKind.Plain),
        S(@"^unlocked ", LogKind.Good),
        S(@"^.+: (?:the NAS copy is up to date|this PC's copy was brought up to date from the NAS)\b", LogKind.Good),
        S(@"^.+: this PC's copy was kept aside as .+; the NAS's opens$", LogKind.Warn),
        S(@"^.+: checked, no problems$", LogKind.Good),
        S(@"^.+: checked, [0-9]+ problem\(s\): ", LogKind.Bad),
        S(@"^.+: File Protection kept out [0-9]+ file\(s\) of [0-9]+$", LogKind.Bad),
        S(@"^.+: (?:moved|copied) [0-9]+ file\(s\), .+; [0-9]+ not: ", LogKind.Bad),
        S(@"^.+: (?:moved|copied) [0-9]+ file\(s\), .+ \(stopped\)$", LogKind.Warn),
        S(@"^.+: (?:moved|copied) [0-9]+ file\(s\), ", LogKind.Plain),
        S(@"^.+: brought back ", LogKind.Plain),
        S(@"^.+: its (?:password was changed|copy goes in .+|Trash was emptied \([0-9]+ item\(s\)\))$", LogKind.Plain),
        S(@"^.+: no copy on the NAS any more$", LogKind.Plain),
        S(@"^added .+, already in ", LogKind.Plain),
        S(@"^made .+ in ", LogKind.Plain),
        S(@"^removed .+ from NAS Sync \(left in .+\)$", LogKind.Plain),
        S(@"^(?:scheduled rescan of|scanning|rescanning) ", LogKind.Plain),
        S(@"^.+: [0-9][^ ]* files, ", LogKind.Plain),
        S(@"^.+: couldn['’]t be read$", LogKind.Bad),
        S(@"^.+: scan stopped$", LogKind.Warn),
        S(@"^.+: the scan couldn['’]t be saved: ", LogKind.Bad),
        S(@"^couldn['’]t ", LogKind.Bad),
        S(@"^.+ couldn['’]t be opened: ", LogKind.Bad),
        S(@"^.+ couldn['’]t be read(?: as settings)?[:;] ", LogKind.Bad),
    ];

    // The engine's exit code, as the app reports it.
    private static readonly Regex Exit = new("^finished \\(exit ([0-9]+)", RegexOptions.CultureInvariant);

    // 'N failed', 'N skipped' in a run's summary.
    private static readonly Regex FailedCount = new("([0-9]+) failed", Invariant);
    /// <summary>
    /// Both counts read the first 'N failed' or 'N skipped' in a line.
    /// </summary>
    private static readonly Regex SkippedCount = new("([0-9]+) skipped", Invariant);

    // Zero counts and phrases that only look like trouble, taken out before the word tests.
    private static readonly Regex Zero = new(@"\b0 (failed|errors?|skipped|conflicts?)\b|\b0 moved to quarantine\b|\b0 couldn['’]t be moved\b|no conflict copy|ransomware-like names|waiting for (this|these) drives?", Invariant);
    private static readonly Regex WarnFirst = new(@"\(see the warnings in NAS Sync\)|changed while they were copied, so the next sync takes them|are ignored as chosen", Invariant);
    /// <summary>
    /// Word boundaries limit most entries to whole words, but stems such as 'quarantin' and
    /// '\bcrash' match longer forms like 'quarantined' and 'crashed' too.
    /// </summary>
    private static readonly Regex Bad = new(@"\berrors?\b|\bfailed\b|\bfail(ure|s|ing)?\b|\bfatal\b|couldn['’]t|could not|can['’]t\b|\bcannot\b|permission denied|not permitted|operation not|access (is )?denied|\bis denied\b|paused by safety|paused for safety|stopped for safety|paused by file protection|quarantin|malware|ransomware|no space|not enough (free )?space|disk (is )?full|timed out|\baborted\b|\bcrash|hardware problem|connection to the NAS was lost|not all of [0-9]+ folder", InvariantIgnoreCase);
    /// <summary>
    /// Consulted only after Bad has matched, to lower a failure that is retried.
    /// </summary>
    private static readonly Regex Retried = new(@"next try|\btrying\b|\bretry|try again in|again in [0-9]|\btried again\b|\btries again\b", InvariantIgnoreCase);
    /// <summary>
    /// Anchored, so a line counts only when it opens with one of these words.
    /// </summary>
    private static readonly Regex GoodStart = new(@"^(mounted|connected|reconnected|resumed|unlocked|installed|updated|restored)\b", InvariantIgnoreCase);
    private static readonly Regex WarnWords = new(@"\bskipp(ed|ing)\b|\bconflicts?\b|\bpaused\b|\bpausing\b|\bcancell?ed\b|disconnected|no answer|didn['’]t answer|unavailable|already running|<=\?=>|\bwarning\b|not mounted|not connected|\bstopped\b|\bwaiting\b|(not|isn['’]t) encrypted|isn['’]t answering|\boffline\b|unreachable|\bmissing\b|not installed|partially transferred", InvariantIgnoreCase);
    private static readonly Regex Good = new(@"\bup to date\b|everything is in sync|\bfinished\b|\bcompleted?\b", InvariantIgnoreCase);
    /// <summary>
    /// Case-sensitive and anchored: the engine's progress messages, which are neither good nor bad.
    /// </summary>
    private static readonly Regex Quiet = new(@"^(No updates to propagate|Nothing to do|Looking for changes|Reconciling changes|Propagating updates|Contacting server|Connected \[|Waiting for changes from server|Update detection|UNISON [0-9]|Unison [0-9])", Invariant);

    /// <summary>
    /// Lead is empty when the pattern opens with an operator, and Needle is empty when no required
    /// literal exists; a null Kind sends the text on to the word tests.
    /// </summary>
    private sealed record Shape(string Lead, string Needle, Regex Pattern, LogKind? Kind);
}
