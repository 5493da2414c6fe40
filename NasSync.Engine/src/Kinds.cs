/*
 * Small enums for entry kinds, planned actions and per-side changes since the last sync.
 */
namespace NasSync.Engine;

/// <summary>What an entry is: a file, a folder, a link, or something else.</summary>
public enum Kind : byte { File = 1, Dir = 2, Link = 3, Special = 4, Missing = 5, Unresolvable = 6, Folder = Dir, Directory = Dir }

/// <summary>What is to be done about one difference.</summary>
internal enum ActionKind
{
    Copy,
    Props,
    Delete,
    Skip,
    Error,
}

/// <summary>How one side changed since the last sync.</summary>
internal enum Change
{
    None,
    New,
    Changed,
    Props,
    Deleted,
}
