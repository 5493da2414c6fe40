/*
 * Builds the user-facing text for each sync mode and compares an original and an edited pair to
 * find the first paid feature the edit turns on. Copy gives the edit dialog its own pair to
 * change. Its lists are new, so cancelling leaves the original untouched.
 */
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NasSync.Core;
using NasSync.Core.Sync;

namespace NasSync.App.Pages;

/// <summary>The mode explanations, and a deep copy of a pair — so Cancel leaves the original alone.</summary>
public static class PairDialog
{
    /// <summary>
    /// The d value is placed into every message except the "both" text. Any mode string not matched
    /// above, unknown ones included, falls to the last branch.
    /// </summary>
    public static string Explain(string mode, string d) => mode switch
    {
        "both" => "Changes on either side are copied to the other, including deletions. "
            + "If a file changed on both sides, the newer one wins and the older is kept as a \"conflict\" copy. "
            + "The first sync merges both folders; nothing is deleted.",
        "to-nas" => $"The {d} folder is kept identical to the PC folder: new, changed and deleted files are copied over, "
            + $"changes made on the {d} are overwritten, and files that are only on the {d} are deleted.",
        "to-pc" => $"The PC folder is kept identical to the {d} folder: new, changed and deleted files are copied over, "
            + $"changes made on this PC are overwritten, and files that are only on this PC are deleted.",
        "to-nas-keep" => $"New and changed files on this PC are copied to the {d}. Nothing is ever deleted on the {d}, so files you delete on this PC are archived there (good for backups).",
        var m when PairModes.IsMoveMode(m) => $"Each file is copied to the {d}, checked byte for byte, then removed from this PC, so the PC folder empties out as files arrive. Nothing is ever deleted on the {d}, and another file there with the same name is kept. Files changed in the last 10 minutes wait, so nothing being saved or downloaded moves.",
        _ => $"New and changed files on the {d} are copied to this PC. Nothing is ever deleted on this PC, so files deleted on the {d} are archived there.",
    };

    /// <summary>The first Pro feature switched on between two snapshots of a pair, or null.</summary>
    internal static string? ProTurnedOn(Pair was, Pair now)
    {
        // The checks run in a fixed order and only the first hit is returned. Each fires only when
        // a feature goes from off to on, so editing a pair that already uses it returns null.
        if (PairModes.IsMoveMode(now.Mode) && !PairModes.IsMoveMode(was.Mode)) return "Move";
        if (now.Mode.EndsWith("-keep", System.StringComparison.Ordinal) && !was.Mode.EndsWith("-keep", System.StringComparison.Ordinal)) return "Never Delete";
        if (now.Priority == "low" && was.Priority != "low") return "Low Priority";
        if (now.Hours.Length > 0 && was.Hours.Length == 0) return "Sync hours";
        // This fires when any day of the old set is missing from the new one. For example, every
        // day before and only Monday to Friday after gives "Sync days".
        if (!Schedule.DaysOf(now).ToHashSet().IsSupersetOf(Schedule.DaysOf(was))) return "Sync days";
        return null;
    }

    /// <summary>
    /// Days and Excludes get new lists via ToList. Other members are assigned as they are, and any
    /// Pair member not listed here is left at its default in the copy.
    /// </summary>
    internal static Pair Copy(Pair p) => new()
    {
        Id = p.Id,
        Enabled = p.Enabled,
        Name = p.Name,
        Local = p.Local,
        Nas = p.Nas,
        Mode = p.Mode,
        Priority = p.Priority,
        Hours = p.Hours,
        Days = p.Days.ToList(),
        IntervalSeconds = p.IntervalSeconds,
        Excludes = p.Excludes.ToList(),
        Protect = p.Protect,
        InstantSync = p.InstantSync,
        BusyInsight = p.BusyInsight,
        Limit = p.Limit,
    };
}
