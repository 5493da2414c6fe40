/*
 * Holds the outcome of a sync run as plain mutable data: counts and flags set by the engine, and
 * lists of paths that were copied, deleted, skipped, failed or left as conflict copies. The lists
 * start empty and cannot be replaced, only added to.
 */
namespace NasSync.Engine;

/// <summary>
/// A path the sync could not handle, and why.
/// </summary>
public sealed record PathIssue(string Path, string Why)
{
    /// <summary>
    /// False unless set when the issue is created.
    /// </summary>
    public bool Deleting { get; init; }
}
/// <summary>A path on one of the two sides.</summary>
public sealed record ConflictCopy(int Side, string Path)
{
    /// <summary>
    /// Declared explicitly but initialized from the parameters, so they behave like the generated
    /// init-only properties.
    /// </summary>
    public int Side { get; init; } = Side;
    public string Path { get; init; } = Path;
}

public sealed class SyncResult
{
    public int ExitCode { get; set; }
    public List<ConflictCopy> Copied { get; } = [];
    public List<string> DatesSet { get; } = [];
    public List<ConflictCopy> Deleted { get; } = [];
    /// <summary>Left behind in favor of the other side.</summary>
    public List<ConflictCopy> ConflictCopies { get; } = [];

    public List<PathIssue> Skipped { get; } = [];
    public List<PathIssue> Failed { get; } = [];
    public List<string> Partial { get; } = [];
    public List<string> ScanErrors { get; } = [];
    public List<string> Plan { get; } = [];

    public int Transferred { get; set; }

    public int FilesCopied { get; set; }
    public long BytesCopied { get; set; }
    public bool Emptied { get; set; }
    /// <summary>
    /// Which side was emptied, when one was — 0 for side A, 1 for side B.
    /// </summary>
    public int? EmptiedSide { get; set; }
    public bool Stopped { get; set; }
    public bool RecordSaved { get; set; }
    public bool OwnKept { get; set; }
    /// <summary>
    /// Has no initializer, so it is null until a fatal message is set.
    /// </summary>
    public string Fatal { get; set; }

    /// <summary>
    /// How many multiply-linked files were found on either side and left alone.
    /// </summary>
    public int LinksLeftAlone { get; set; }

    public int Fingerprints { get; set; }

    public int FoldersRead { get; set; }
}
