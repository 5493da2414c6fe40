/*
 * Small records carry cloud file listings, daily spill figures, spill previews and per-tick
 * movement, while ChosenFolder describes one folder picked for syncing. ChosenFolder.Of asks
 * WholeFolders for the folder's kind and its offered cache and program folders, optionally for a
 * given Machine. The one-way default, home flags, warning note and closed-folder flag all follow
 * from that kind alone. Exclusions merges the offered lists according to the user's two choices.
 */
namespace NasSync.Core.Sync;

/// <summary>Movement one tick made possible.</summary>
public sealed record MovedNow(bool Again, IReadOnlySet<string> Keys);

public sealed record SpillDay(DateOnly Day, long InBytes, long Spilled, int Files, long? Used = null);

/// <summary>What the cloud would shed at the size asked for.</summary>
public sealed record SpillPreview(long Used, int Files, long MoveBytes,
    int MoveFiles, bool RecentOnly, long Oldest, long Newest,
    IReadOnlyList<(string Rel, long Size)> Sample);

/// <summary>A file made of cloud pieces, as read off the folder.</summary>
public sealed record CloudFile(string Rel, string Path, long Size, long MTime,
    bool Ignored, bool InCloud = false);

/// <summary>One folder an add was pointed at, with what follows from the kind.</summary>
public sealed record ChosenFolder(string Path, FolderKind Kind,
    IReadOnlyList<string> Caches, IReadOnlyList<string> Programs)
{
    /// <summary>Numbers taken from the machine where the code runs.</summary>
    public static ChosenFolder Of(string path, Machine? machine = null)
    {
        // Caches and program folders are both computed for the same path and machine, so the two
        // lists always describe one folder.
        var (caches, programs) = WholeFolders.Offered(path, machine);
        return new ChosenFolder(path, WholeFolders.Kind(path, machine), caches, programs);
    }

    /// <summary>
    /// These are exactly the kinds whose Note names One-way as the safe choice.
    /// </summary>
    public bool StartsOneWay => Kind is FolderKind.Startup or FolderKind.System;
    /// <summary>
    /// Startup counts here too, so a Windows drive is treated as holding the user folder.
    /// </summary>
    public bool HoldsHome => Kind is FolderKind.Home or FolderKind.HoldsHome or FolderKind.Startup;

    /// <summary>What the folder ships without: the caches not already under a
    /// program folder left out, then the program folders themselves.</summary>
    public List<string> Exclusions(bool caches, bool programs)
    {
        // With programs off, whole is empty, so no cache is filtered out and no program folder is
        // added.
        var whole = programs ? Programs : Array.Empty<string>();
        // A cache is dropped when WholeFolders.In finds it related to some program folder, so a
        // cache already covered by a whole program folder is not listed twice.
        var ex = new List<string>();
        ex.AddRange(!caches ? Array.Empty<string>()
            : Caches.Where(c => !whole.Any(p => WholeFolders.In(Plain(p), Plain(c)) is not null)));
        // Program folders always follow the caches.
        ex.AddRange(whole);
        // A new list is built on every call, so callers may change it without touching the record.
        return ex;
    }

    /// <summary>An exclusion written with a leading "./" is taken as it stands past it.</summary>
    private static string Plain(string exclusion) => exclusion.StartsWith("./", StringComparison.Ordinal)
        ? exclusion[2..] : WholeFolders.Plain(exclusion);

    /// <summary>What stands over the list, or nothing where it settles itself.</summary>
    public string? Note(string dest) => Kind switch
    {
        FolderKind.Home => "Your whole user folder. NAS Sync leaves out its own files"
            + " and those Windows keeps open.",
        FolderKind.HoldsHome => "This folder holds your user folder."
            + " NAS Sync leaves out its own files and those Windows keeps open,"
            + " and what your account may not read.",
        FolderKind.Startup => "The whole drive Windows is on. NAS Sync leaves out its own"
            + " files and what Windows keeps for itself. Windows needs much of the rest"
            + $" to run, so One-way to the {dest} is the safe choice.",
        FolderKind.System => "Windows and programs keep files here that this PC needs to run."
            + $" One-way to the {dest} is the safe choice.",
        FolderKind.Drive => "The whole drive. What Windows keeps for itself at its top is left"
            + " out. While the drive isn't connected, the pair waits.",
        _ => null,
    };

    /// <summary>What of this folder still rests with this PC, On this PC says so
    /// against the numbers.</summary>
    public bool PartlyClosed => Kind is FolderKind.HoldsHome or FolderKind.Startup
        or FolderKind.System;
}
