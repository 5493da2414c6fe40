/*
 * Presents a pair's issues and overall state to the resolve panel. ResolveItem wraps a PairIssue,
 * turns its path to backslashes, and takes its kind, id and ignore ability from Attention and its
 * top-folder check from FailureReason. ResolveInfo collects a pair's state, flags and item lists,
 * and Needs decides whether anything calls for the panel.
 */
using NasSync.Core.Sync;

namespace NasSync.Core.Status;

/// <summary>
/// An issue of a pair as the resolve panel shows it.
/// </summary>
public sealed record ResolveItem(PairIssue Issue, bool IsFolder = false)
{
    /// <summary>
    /// Kind, Path and Id are set once when the record is built, while Folder, Top, Name, Parent and
    /// CanIgnore are worked out on every read. Example: "a/b/c.txt" gives Path "a\b\c.txt", Name
    /// "c.txt" and Parent "a\b". A path with no separator after its first character has Parent "".
    /// </summary>
    public string Kind { get; } = Attention.Kind(Issue);

    /// <summary>The issue's path with backslashes, without a trailing separator.</summary>
    public string Path { get; } = Issue.Path.Replace('/', '\\').TrimEnd('\\');

    /// <summary>Whether this applies to a folder: an unread item always does.</summary>
    public bool Folder => IsFolder || Kind == "unread";

    /// <summary>Whether the path is the pair's own folder - no name of its own.</summary>
    public bool Top => FailureReason.IsTop(Issue.Path);

    /// <summary>The name the panel shows: the item's own, or - for the pair's own
    /// folder - what that means.</summary>
    public string Name => Top ? "The pair's own folder" : Path[(Path.LastIndexOf('\\') + 1)..];

    /// <summary>Where the item lives, for telling two apart that share a name; for the
    /// pair's own folder, its path.</summary>
    public string Parent => Top ? Path : Path.LastIndexOf('\\') is var at and > 0 ? Path[..at] : "";

    public string Id { get; } = Attention.Id(Issue);

    /// <summary>Whether Ignore can answer it.</summary>
    public bool CanIgnore => Attention.CanIgnore(Issue);
}

/// <summary>
/// A new instance has State "new", every flag false and empty lists.
/// </summary>
public sealed record ResolveInfo
{
    public string State { get; init; } = "new";
    public bool Skipped { get; init; }
    public bool Cleared { get; init; }
    public bool CanClear { get; init; }
    public IReadOnlyList<ResolveItem> Items { get; init; } = [];

    /// <summary>The ignored items.</summary>
    public IReadOnlyList<ResolveItem> Ignored { get; init; } = [];

    /// <summary>How many more items are waiting beyond those listed.</summary>
    public int More { get; init; }

    /// <summary>
    /// Needs is true when items are listed or waiting, when the run was skipped, or when the state
    /// is one of those named. A "new" state with nothing listed gives false.
    /// </summary>
    public bool Needs => Items.Count > 0 || More > 0 || Skipped
        || State is "unavailable" or "unencrypted" or "guarded" or "protect" or "emptied" or "error";
}
