/*
 * Turns a LiveRun snapshot and a phase into the Overview's texts. A file on screen wins over any
 * phase, a set phase falls back to LiveRun.Brief, and otherwise a generic line shows. RowWords
 * gives the file's words only to the pair that Detailed picks first. Done and Caption both need a
 * positive ItemTotal, so the bar and its caption appear and vanish together.
 */
namespace NasSync.Core.Status;

/// <summary>
/// The Overview's live words: what's being copied, the bar's fraction, and its caption.
/// </summary>
public static class OverviewLive
{
    /// <summary>
    /// Which file line to show, and the heading for it: "Copying" and the file while one is on screen;
    /// without one, a step's own words.
    /// </summary>
    public static (string Title, string Brief) Line(LiveRun? live, string phase)
    {
        // Any non-empty item shows as a copy, even while the phase names a setup step.
        if (live?.Item is { Length: > 0 } item)
            return ("Copying ", item);
        // An empty phase, or no snapshot at all, falls through to the generic line.
        if (live is not null && phase.Length > 0)
        {
            // A step's phrase trails off; a file's name is shown as it is.
            if (!live!.DetailIsName(phase))
                return ("", live.Brief(phase) + "…");
            return ("", live.Brief(phase));
        }
        return ("", "Checking for changes…");
    }

    /// <summary>The first pair the agent says is syncing, whose row shows the file's words; null when none is.</summary>
    public static string? Detailed(AgentStatus? agent, Func<string, string> phase)
        => agent?.Syncing(phase) is [{ } first, ..] ? first : null;

    /// <summary>
    /// A pair's status: its own file's words when it's the pair shown in detail, else its step's title.
    /// </summary>
    public static string RowWords(string id, string words, string phase, string detailed)
        => id == detailed ? words : LiveRun.StepTitle(phase);

    /// <summary>The overall bar's fraction, or null when the file has nothing to measure against.</summary>
    public static double? Done(LiveRun? live)
        => live is { ItemTotal: > 0 }
            ? Math.Clamp((double)live.ItemDone / live.ItemTotal, 0d, 1d)
            : null;

    /// <summary>The bar's words: how far through and how fast.</summary>
    public static string Caption(LiveRun? live)
        => live is { ItemTotal: > 0 }
            ? $"{Words.Size(live.ItemDone)} of {Words.Size(live.ItemTotal)} · {live.Speed.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture)} MB/s"
            : "";
}
