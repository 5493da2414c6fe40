namespace NasSync.Core.Sync;

/// <summary>How many files, and how many bytes over them.</summary>
public readonly record struct FileSum(int Files, long Bytes)
{
    /// <summary>This, and one more of these.</summary>
    public FileSum And(long size) => new(Files + 1, Bytes + size);
}

/// <summary>
/// The per-side numbers of a two-way comparison: file counts, byte totals, and the
/// bytes that would be copied each way.
/// </summary>
public sealed record TwoWayCount
{
    /// <summary>Files present only on the PC side.</summary>
    public required FileSum Pc { get; init; }
    /// <summary>Files present only on the other side.</summary>
    public required FileSum Other { get; init; }
    /// <summary>Files present only as cloud entries.</summary>
    public required FileSum Cloud { get; init; }
    /// <summary>The cloud folders.</summary>
    public required int CloudFolders { get; init; }
    /// <summary>Of the <c>Pc</c> files, the ones seen before.</summary>
    public required FileSum Moved { get; init; }
    /// <summary>The files that are the same on both sides.</summary>
    public required int Both { get; init; }
    /// <summary>The files on both sides that are not the same.</summary>
    public required int Differ { get; init; }
    /// <summary>Of those, the bytes of the PC side's copies.</summary>
    public required long DifferPc { get; init; }
    /// <summary>Of those, the bytes of the other side's copies.</summary>
    public required long DifferOther { get; init; }
    /// <summary>Folders that were not read, so their files are not counted.</summary>
    public required int Unread { get; init; }

    /// <summary>Whether both sides hold something: a file that is the same on both, or files on the PC or cloud side together with files on the other side.</summary>
    public bool BothHold => Both > 0 || Pc.Files + Cloud.Files + CloudFolders > 0 && Other.Files > 0;

    /// <summary>How many bytes would be copied to the PC side.</summary>
    public long ToPc => Other.Bytes + DifferOther;
    /// <summary>How many bytes would be copied to the other side.</summary>
    public long ToOther => Pc.Bytes + DifferPc;
}
