/*
 * Holds the wording the app shows about folder pairs: fixed titles and button labels as constants,
 * and methods that build sentences or a Words record (title, subtitle, points) from pair names,
 * the destination and the pair's mode. Nothing is stored between calls, and each method picks
 * singular or plural wording from a count or list length. Only AsksAboutSystem and NameOf decide
 * anything rather than word it, and both pass that decision to WholeFolders, PairCheck and Pair.
 */
using NasSync.Engine;

namespace NasSync.Core.Sync;

public static class FolderNotes
{
    public const string CachesTitle = "Leave out caches and temporary files";
    public const string CachesHelp = "Caches, temporary files and cloud drives' folders. Pair a cloud drive by "
                                     + "itself: files that are only online aren't copied from here.";
    public const string ProgramsTitle = "Leave out programs' own data (AppData)";

    public const string Closed = "Windows keeps some of these folders from programs. They're left out and listed "
                                 + "under Exclusions.";

    public const string SyncAnyway = "Sync Anyway";
    public const string UseOneWay = "Use One-Way";
    public const string KeepOneWay = "Keep One-Way";
    public const string RemoveAndKeep = "Remove and Keep Syncing";
    public const string DismissTip = "Leave them out and don't show this note";

    /// <summary>
    /// changesPc picks the sentence: true warns about mixing two computers' program data, false
    /// gives the plain hint to leave it out.
    /// </summary>
    public static string ProgramsHelp(bool changesPc)
    {
        return "Settings and data that programs keep for themselves. " +
               (changesPc
                   ? "Two computers' mixed together can keep programs from working."
                   : "Leave this out to copy only your own files.");
    }

    /// <summary>
    /// When PairModes.IsMoveMode(mode) is true, the title names the app instead of the destination
    /// and the text speaks of removing files after copying rather than replacing or deleting them;
    /// the last point always offers one-way to dest.
    /// </summary>
    public static Words SystemFolder(string name, string dest, string mode)
    {
        var both = PairModes.IsMoveMode(mode);
        var title = $"Let {(both ? "NAS Sync" : "the " + dest)} change files in {name}?";
        var said = both
            ? "NAS Sync would remove files from a folder this PC needs to run, once they're copied."
            : $"NAS Sync would copy, replace and delete files in a folder this PC needs to run.";
        return new Words(title, said,
            [
                $"A file {(both ? "removed" : "replaced or deleted")} there by mistake can keep Windows or a program from starting.",
                "Windows protects many of these files, so they can't be changed: the pair would list them under "
                + "Needs Attention.",
                $"One-way: PC → {dest} keeps a copy on the {dest} and changes nothing on this PC."
            ]);
    }

    /// <summary>
    /// A previous mode `was` that WholeFolders.ChangesPc accepts means the question was already
    /// faced, so no new one is asked; with no previous mode the answer comes from
    /// WholeFolders.AsksAboutSystem alone.
    /// </summary>
    public static bool AsksAboutSystem(string local, string mode, string? was = null, Machine? machine = null)
    {
        return (was is null || !WholeFolders.ChangesPc(was)) &&
               WholeFolders.AsksAboutSystem(local, mode, machine);
    }

    public static string NameOf(string folder)
    {
        // The path goes through PairCheck.Clean before its name is taken.
        return Pair.FolderName(PairCheck.Clean(folder));
    }

    /// <summary>
    /// An empty list gives null, so callers show no note. Example: ["A", "B", "C"] gives "A, B and
    /// C leave ... those pairs."; ["A"] gives "The A pair leaves ... that pair."; several only
    /// changes "this folder" to "the folder of one of these pairs".
    /// </summary>
    public static string? Removing(IReadOnlyList<string> outer, bool several = false)
    {
        return outer.Count != 0
            ? ((outer.Count == 1
                    ? $"The {outer[0]} pair leaves"
                    : string.Join(", ", outer.Take(outer.Count - 1)) + $" and {outer[^1]} leave")
               + (several
                   ? " the folder of one of these pairs out. Without that pair, no pair syncs it, unless it's"
                   : " this folder out. Without this pair, no pair syncs it, unless it's")
               + " taken off the Exclusions of "
               + (outer.Count == 1 ? "that pair" : "those pairs") + ".")
            : null;
    }

    public static string KeepSyncing(string outer, string direction)
    {
        return $"{RemoveAndKeep}: takes it off those Exclusions, and the {outer} pair syncs it from now on ({direction}). "
               +
               "Nothing is deleted when it first does.";
    }

    /// <summary>
    /// With an empty list the second sentence is left off; two names come out as "A and B pairs".
    /// </summary>
    public static string Removed(string name, IReadOnlyList<string> by)
    {
        var syncs = by.Count != 0
            ? $" Its folder syncs with the {string.Join(" and ", by)} pair{(by.Count == 1 ? "" : "s")} from now on."
            : "";
        return $"Removed the {name} pair. No files were changed.{syncs}";
    }

    /// <summary>
    /// Used by OtherPairs as the lead of its first point, so the button label and the point it
    /// explains stay worded alike.
    /// </summary>
    public static string LeaveTitle(int count)
    {
        return count == 1 ? "Leave It Out" : "Leave Them Out";
    }

    /// <summary>
    /// Entries flagged Outer are worded as pairs whose folders lie inside this one, the others as
    /// pairs around it. cross takes precedence for the title; otherwise the title tells apart only
    /// Outer entries, exactly one other entry and no Outer one, and a mix.
    /// </summary>
    public static Words OtherPairs(IReadOnlyList<(string Name, bool Outer)> list, string dest, bool spills,
        bool oneWay = true, bool cross = false, string? said = null)
    {
        var outer = list.Where(l => l.Outer).ToList();
        var inner = list.Where(l => !l.Outer).ToList();
        var title = cross
            ? list.Count == 1
                ? $"The {list[0].Name} pair uses one of these folders, too"
                : "Other pairs use these folders, too"
            : inner.Count == 0
                ? outer.Count == 1
                    ? $"The {outer[0].Name} pair's folder is inside this one"
                    : $"{outer.Count} pairs' folders are inside this one"
                : outer.Count == 0 && inner.Count == 1
                    ? $"This folder is inside the {inner[0].Name} pair's"
                    : "Other pairs have folders inside or around this one";
        var lead = LeaveTitle(list.Count);
        List<string> points =
        [
            inner.Count == 0
                ? outer.Count == 1
                    ? lead + $": the new pair leaves that folder to the {outer[0].Name} pair. It's listed under the new pair's Exclusions."
                    : $"{lead}: the new pair leaves those folders to their own pairs. They're listed under the new pair's Exclusions."
                : outer.Count == 0 && inner.Count == 1
                    ? $"{lead}: the {inner[0].Name} pair leaves this folder to the new pair. " +
                      $"It's listed under the {inner[0].Name} pair's Exclusions."
                    : $"{lead}: of two pairs, the outer one leaves the inner one's folder out. " +
                      "They're listed under its Exclusions."
        ];
        // The one-way point is added only when spills is false and oneWay is true; with Outer
        // entries and cross false it says the copy takes in those folders too.
        if (!spills && oneWay)
        {
            var copies = outer.Count == 0 || cross ? "only copies" : "copies everything, " +
                                                                    (outer.Count == 1 ? "that folder" : "those folders") + " too,";
            points.Add($"{UseOneWay}: the new pair {copies} from this PC to the {dest} and " +
                       "changes nothing on this PC. It never deletes on the " + dest + ".");
        }

        // A given said replaces the subtitle; otherwise spills chooses between the Fill & Spill
        // wording and the two-pairs wording.
        return new Words(title, said ?? (spills
                ? "Fill & Spill would take files out from under the other pair."
                : "Both pairs would change files there, and undo each other's work."),
            points);
    }

    public static string LeftOutTitle(LeftOutWhy why)
    {
        // Any value other than Own, System and Mount falls to the last text; LeftOutHelp below
        // follows the same rule.
        return why switch
        {
            LeftOutWhy.Own => "NAS Sync's own files",
            LeftOutWhy.System => "What Windows keeps for itself",
            LeftOutWhy.Mount => "Other drives",
            _ => "Notes Sync's vault"
        };
    }

    public static string LeftOutHelp(LeftOutWhy why)
    {
        return why switch
        {
            LeftOutWhy.Own => "Every sync changes them, and older ones must never come back.",
            LeftOutWhy.System => "Files that Windows makes by itself, or always holds open.",
            LeftOutWhy.Mount => "A drive that's mounted in this folder isn't part of it. Pair it by itself to sync it.",
            _ => "It's left to Notes Sync."
        };
    }

    public static string DeniedText(int count)
    {
        // N0 formats with the current culture's group separator and no decimals, e.g. 1200 becomes
        // "1,200 folders ... are" in English cultures.
        return $"{count:N0} folder{(count == 1 ? "" : "s")} NAS Sync may not read {(count == 1 ? "is" : "are")} left out. " +
               $"{(count == 1 ? "It's" : "They're")} listed under Exclusions.";
    }

    public static string IncludeTitle(int count)
    {
        return count == 1 ? "Include It" : "Include Them";
    }

    public static string IncludeTip(int count)
    {
        return count == 1
            ? "Take it off the exclusions and sync. If it still can't be read, that's said then."
            : "Take them off the exclusions and sync. Any that still can't be read is said then.";
    }

    public static string Included(string name, int count)
    {
        // Zero or a negative count gives the note that nothing was included; otherwise
        // StatusRules.Count words the number and the verb follows it.
        return count <= 0
            ? $"{name}: those exclusions have to stay, or were removed already."
            : $"{name}: {StatusRules.Count(count, "folder")} {(count == 1 ? "is" : "are")} included again. " +
              "Its sync starts now.";
    }

    /// <summary>
    /// Title and Subtitle head a note; Points are its lines in the order shown.
    /// </summary>
    public sealed record Words(string Title, string Subtitle, IReadOnlyList<string> Points);
}
