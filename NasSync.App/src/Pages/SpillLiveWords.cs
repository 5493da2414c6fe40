/*
 * Static helpers that each turn a SpillLiveRun, and for two of them the current UTC time, into one
 * display string; they keep no state, so callers may use them in any order.
 */
using NasSync.Core.Status;

namespace NasSync.App.Pages;

// Words for the Fill & Spill dashboard, where the work happens: what the
// engine says it is doing, how long it is taking, and what it had managed.

internal static class SpillLiveWords
{
    public static string Step(SpillLiveRun r, string dest)
    {
        var run = r.Run;
        var name = Name(run.File);
        var drive = run.Service.Length == 0 ? "the cloud drive" : run.Service;
        switch (run.Step)
        {
            case "download":
                return $"Downloading {name} ({Words.Size(run.Size)}) from {drive}";
            case "copy":
                // Done over Size is capped at 1 and truncated, so 750 of 1000 shows 75% and 1200
                // of 1000 still shows 100%; a zero Size leaves out the percent rather than divide
                // by it.
                var percent = run.Size > 0
                    ? $" · {(int)(Math.Min(1d, (double)run.Done / run.Size) * 100)}%"
                    : "";
                return "Copying " + name + " to the " + dest + percent;
            case "remove":
                return $"Removing {name} from {drive} (the {dest} has it already)";
            default:
                return "Spilling to the " + dest;
        }
    }

    public static string Run(SpillLiveRun r)
    {
        var run = r.Run;
        var parts = new List<string> { Words.Size(run.ToNas) + " of " + Words.Size(run.Need) + " this run" };
        if (run.Files > 0) parts.Add(FillSpillUi.Plural(run.Files, "file"));
        if (run.Downloaded > 0) parts.Add(Words.Size(run.Downloaded) + " downloaded");
        // Time left is only shown while the run has no finish time and Left holds a value.
        if (!r.FinishedUtc.HasValue && r.Left is double left)
            parts.Add("about " + Words.Seconds(left) + " left");
        return string.Join(" · ", parts);
    }

    public static string Last(SpillLiveRun r, DateTime nowUtc)
    {
        // A missing finish time or one in the future gives 0 minutes, which reads as "just now".
        var minutes = r.FinishedUtc is DateTime finished
            ? Math.Max(0, (int)(nowUtc - finished).TotalMinutes)
            : 0;
        var ago = minutes < 1 ? ", just now" : $", {minutes} min ago";
        return "Last run: spilled " + FillSpillUi.Plural(r.Run.Files, "file") + ", "
            + Words.Size(r.Run.Spilled) + ago;
    }

    public static string Waited(SpillLiveRun r, DateTime nowUtc)
    {
        if (r.Run.Step != "download" || r.Run.StepSinceUtc == default)
            return "";
        // Under 5 seconds nothing is shown; otherwise the wait is shown as m:ss, so 125 seconds
        // becomes " · 2:05".
        var seconds = Math.Max(0, (int)(nowUtc - r.Run.StepSinceUtc).TotalSeconds);
        if (seconds < 5) return "";
        return $" · {seconds / 60}:{seconds % 60:00}";
    }

    public static string Speed(double mbs)
    {
        return mbs.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + " MB/s";
    }

    private static string Name(string rel)
    {
        // Either slash separator works, so "a/b\c.txt" gives "c.txt", and a name with no separator
        // is returned whole.
        var slash = rel.LastIndexOfAny(new[] { '/', '\\' });
        return slash < 0 ? rel : rel.Substring(slash + 1);
    }
}
