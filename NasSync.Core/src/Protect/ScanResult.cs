/*
 * What a File Protection check works on and hands back: ProtectFile is one file found under a
 * checked root, CheckedFile a hash remembered for a file while its size and timestamps stay the
 * same (a line of a checked-*.tsv file), ScanStatus the progress handed to the caller while a
 * check runs, and ScanResult the counts and lists of a finished check.
 */
namespace NasSync.Core.Protect;

/// <summary>A file to check: its full path, size, last write and creation times (UTC ticks)
/// and the index of the root it was found under.</summary>
public sealed record ProtectFile(string Path, long Size, long Modified, long Created, int Root);

/// <summary>A file's remembered hash, with the size and times (UTC ticks) it had when it was
/// read; it stands while all three are unchanged.</summary>
public sealed record CheckedFile(long Size, long Modified, long Created, string Hash);

/// <summary>How far a check has come: while Listing, Files counts the files found; after it,
/// Files counts those checked out of Total, and Bytes those read out of TotalBytes since
/// ReadingSince (Environment.TickCount64).</summary>
public sealed class ScanStatus
{
    /// <summary>Whether the files are still being listed.</summary>
    public bool Listing { get; set; } = true;

    /// <summary>Files found so far while listing, then files checked.</summary>
    public int Files { get; set; }

    /// <summary>The files to check.</summary>
    public int Total { get; set; }

    /// <summary>The bytes read so far.</summary>
    public long Bytes { get; set; }

    /// <summary>The bytes to read: files whose hash isn't remembered.</summary>
    public long TotalBytes { get; set; }

    /// <summary>When reading began, in Environment.TickCount64 milliseconds.</summary>
    public long ReadingSince { get; set; }
}

/// <summary>What a check found and how much of it was checked.</summary>
public sealed class ScanResult
{
    /// <summary>Files whose hash is known: read now or remembered.</summary>
    public int Checked { get; set; }

    /// <summary>Files read now.</summary>
    public int Read { get; set; }

    /// <summary>Files to check (those not over the size limit).</summary>
    public int Total { get; set; }

    /// <summary>Files over the size limit, which aren't read.</summary>
    public int TooBig { get; set; }

    /// <summary>Files that couldn't be read.</summary>
    public int Unreadable { get; set; }

    /// <summary>Folders (or roots) that couldn't be listed.</summary>
    public int NotListed { get; set; }

    /// <summary>Whether the check was stopped before it had checked every file.</summary>
    public bool Stopped { get; set; }

    /// <summary>The files moved to quarantine.</summary>
    public List<Finding> Found { get; set; } = [];

    /// <summary>Files that match but couldn't be moved to quarantine.</summary>
    public List<string> NotMoved { get; set; } = [];

    /// <summary>The roots holding a file that matched and couldn't be moved.</summary>
    public List<string> HoldingNotMoved { get; set; } = [];
}
