/*
 * Lists the agent's running actions and reads the start of each one's run log, without disturbing
 * a writer that still has the file open. Look only trusts a fresh agent status, filters the pairs
 * by kind, the waiting set and the phase file, then calls Start on each log. When there is no
 * trusted status it hands back the shared Untold list, which Known recognises by reference. Start
 * reads raw bytes through Fill and decodes whole lines with Line. LogPicks turns a set of chosen
 * list elements into runs of consecutive positions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NasSync.Core.Status;
using NasSync.Core.Sync;

namespace NasSync.Core;

/// <summary>One still-running agent action as a scan found it: the pair's id, its run log, the log's
/// first line, and the "===" header nas restore may have written below it.</summary>
public sealed record RunSeen(string Id, string Log, string First, string? Header = null);

public static class LiveRuns
{
    // "restoring" is the phase the agent writes while a restore is between runs. The pair is still
    // running, but there is no run of its own to watch yet.
    const string Restoring = "restoring";

    // The most read when looking for a file's first line, and when looking further on for its
    // "=== " header. The first read takes 16 KB; only a header search grows the window to 64 KB.
    const int FirstLineMost = 16 * 1024;
    const int HeaderMost = 64 * 1024;

    // A list of its own, so Known can tell by reference a kind that was never scanned from one
    // whose scan found nothing running.
    static readonly IReadOnlyList<RunSeen> Untold = new System.Collections.ObjectModel.ReadOnlyCollection<RunSeen>(new List<RunSeen>());

    /// <summary>The run logs of what the agent is running right now: the notes kind, or the pairs
    /// that are not waiting. Pairs with no phase yet, or still restoring, are skipped. Untold when the
    /// agent's status is missing or not fresh.</summary>
    public static IReadOnlyList<RunSeen> Look(PairFiles files, AgentStatus? agent, bool notes)
    {
        // The shared Untold instance must be returned here, not a new empty list, or Known would
        // report an unscanned kind as known.
        if (agent is null || !agent.Fresh) return Untold;
        var found = new List<RunSeen>();
        var pairs = new List<string>();
        if (notes)
        {
            if (agent.NotesRunning) pairs.Add("notes"); // its own kind's log, not the pair's
        }
        else
            // The notes kind is scanned on its own; waiting pairs have nothing running yet.
            pairs.AddRange(agent.RunningPairs.Where((id) => id != "notes" && !agent.Waiting.Contains(id)).Distinct(StringComparer.Ordinal));
        // A pair's phase is read from its own files, so a pair listed as running by the agent can
        // still be skipped below.
        foreach (string pair in pairs)
        {
            string phase = files.Phase(pair);
            if (phase.Length == 0 || phase == Restoring) continue; // a queued action, or waiting to begin a run — nothing to watch yet
            string path = files.RunLog(pair);
            (string first, string? header) = Start(path, true);
            // First is null when the log could not be read, so callers get a RunSeen even for an
            // unreadable log.
            found.Add(new RunSeen(pair, path, first, header));
        }
        return found;
    }

    /// <summary>False only for the list Look gives back when the agent's status is missing or stale;
    /// an empty list from a real scan still counts as known.</summary>
    public static bool Known(IReadOnlyList<RunSeen>? seen) => !ReferenceEquals(seen, Untold);

    /// <summary>The file's first line: "" when the file is missing or has no whole line yet, null when
    /// it can't be read or its first line is too long to say.</summary>
    public static string FirstLine(string path) => Start(path, false).First;

    /// <summary>What there is to know at a file's start: its first line — minus a UTF-8 byte order
    /// mark — and, when asked, the first "=== " header line after it. null first: unreadable.
    /// Reads bytes and decodes only whole lines, so a multi-byte character cut at the window's edge
    /// never turns into replacement characters.</summary>
    internal static (string First, string? Header) Start(string path, bool header)
    {
        try
        {
            // If the file vanishes between this check and the open, FileNotFoundException is an
            // IOException and the catch below turns it into an unreadable result.
            if (!File.Exists(path)) return ("", null);
            using FileStream f = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1);
            byte[] b = new byte[FirstLineMost];
            int n = Fill(f, b, 0);
            // A leading EF BB BF is skipped, so a file starting with the mark followed by "x\n"
            // gives "x" as its first line.
            int from = n >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF ? 3 : 0;
            // The search covers only the n bytes read, never the unfilled tail of the buffer.
            int nl = Array.IndexOf(b, (byte)'\n', from, n - from);
            if (nl < 0) return (n < b.Length ? "" : null, null); // EOF or a window of pure text means no line; a full window means a line too long to say
            string first = Line(b, from, nl);
            // When the first line is itself a "=== " line, no separate header is looked for.
            if (!header || first.StartsWith("=== ", StringComparison.Ordinal)) return (first, null);
            // Look for the first "=== " line after the first line; the window grows (to HeaderMost)
            // when the lines read so far hold none.
            int at = nl + 1;
            while (true)
            {
                // When at equals n, the count is zero and IndexOf gives -1, which leads to the
                // grow-or-stop check.
                int stop = Array.IndexOf(b, (byte)'\n', at, n - at);
                if (stop < 0)
                {
                    if (n < b.Length || b.Length == HeaderMost) return (first, null); // whole file seen, or whole window and the line cut anyway
                    // Resize keeps the bytes already read, and Fill resumes at n, so a 16 KB
                    // window grows by up to 48 KB more and the cut line is scanned again from its
                    // start.
                    Array.Resize(ref b, HeaderMost);
                    n = Fill(f, b, n);
                    continue; // retry from the old line's end: a line cut by the window's edge must be seen whole
                }
                // The length test keeps the four byte checks inside this line. The returned header
                // keeps its "=== " prefix.
                if (stop - at >= 4 && b[at] == '=' && b[at + 1] == '=' && b[at + 2] == '=' && b[at + 3] == ' ') return (first, Line(b, at, stop));
                at = stop + 1; // some other line — keep going
            }
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException) { return (null, null); }
    }

    // Reads to end or a full buffer: Stream.Read may return less than asked, and stopping at the
    // first short read would call "no line" on a file that already has one.
    static int Fill(FileStream f, byte[] b, int n)
    {
        // Stops when the buffer is full or a read returns 0 (end of file), and returns the total
        // count including the bytes that were already there.
        while (n < b.Length)
        {
            int r = f.Read(b, n, b.Length - n);
            if (r == 0) break;
            n += r;
        }
        return n;
    }

    // A CRLF line ending leaves a '\r' before the cut; it is not part of the line.
    static string Line(byte[] b, int from, int end)
    {
        // Decoding begins and ends on line boundaries, so no multi-byte character is ever split.
        string text = System.Text.Encoding.UTF8.GetString(b, from, end - from);
        return text.EndsWith('\r') ? text[..^1] : text;
    }
}

/// <summary>One edit to a list of log lines: its kind, where it starts, how many lines it covers,
/// and the new lines, if any.</summary>
public readonly record struct LogEdit<T>(LogEditKind Kind, int At, int Count, IReadOnlyList<T>? Lines);
public static class LogPicks
{
    /// <summary>The runs of consecutive chosen elements of a list, as start and length, in the list's
    /// current order. A single pick is one run.</summary>
    public static List<(int At, int Count)> Ranges<T>(IReadOnlyList<T> list, IReadOnlySet<T> chosen)
        where T : class
    {
        // Each run is a start index and a count. For [a, b, c, d] with b and c chosen, the result
        // is [(1, 2)].
        var runs = new List<(int, int)>();
        int start = -1;
        // Going one step past the end acts as a final unchosen slot, which closes a run that
        // reaches the last element.
        for (int i = 0; i <= list.Count; i++)
        {
            // Chosen items that are not in the list are never visited, and a chosen item appearing
            // twice counts at each of its positions.
            bool on = i < list.Count && chosen.Contains(list[i]);
            if (on && start < 0) start = i;
            else if (!on && start >= 0) { runs.Add((start, i - start)); start = -1; }
        }
        return runs;
    }
}
