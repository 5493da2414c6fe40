/*
 * Tallies one big-file pass: the files updated block by block, copied whole, adopted or deleted,
 * the bytes sent against full sizes, and lists of issues. Words turns the counts into one log
 * line.
 */
using NasSync.Engine;
using static NasSync.Engine.FileOps;

namespace NasSync.Core.Sync;

/// <summary>What one big-file pass did, for the log.</summary>
public sealed class DeltaResult
{
    /// <summary>Bytes actually sent.</summary>
    public long Sent { get; set; }

    /// <summary>Their full sizes.</summary>
    public long Size { get; set; }

    /// <summary>Changed files updated in place, block by block.</summary>
    public int Updated { get; set; }

    /// <summary>New or replaced files copied whole.</summary>
    public int Whole { get; set; }

    /// <summary>Files already on the destination that are now tracked.</summary>
    public int Adopted { get; set; }

    public int Deleted { get; set; }

    /// <summary>
    /// Never negative: with Size 10 MB and 2 MB sent, 8 MB is saved, and Sent above Size gives 0.
    /// </summary>
    public long Saved => Math.Max(0, Size - Sent);

    /// <summary>The log line for this pass, or null when nothing happened.</summary>
    public string? Words(string name)
    {
        // Deleted is not counted, so a pass that only deleted gives null.
        if (Updated + Whole + Adopted is 0) return null;
        var parts = new List<string>();
        if (Updated > 0) parts.Add($"{Updated} changed file(s) updated block by block");
        if (Whole > 0) parts.Add($"{Whole} new or replaced file(s) copied whole");
        if (Adopted > 0) parts.Add($"{Adopted} already on the destination, now tracked");
        // The byte clause appears only when files were updated or copied, so adopted files alone
        // give just the counts.
        return $"[{name}] big files: {string.Join(", ", parts)}"
            + (Updated + Whole > 0 ? $"; {Delta.MbText(Sent)} sent for {Delta.MbText(Size)} of files" : "");
    }

    public List<string> Ignore { get; } = [];
    public List<BusyChange> Changes { get; } = [];
    public List<PathIssue> Skipped { get; } = [];
    public List<PathIssue> Failed { get; } = [];
}
