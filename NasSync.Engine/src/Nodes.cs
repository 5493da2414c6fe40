/*
 * The two trees the engine works on: the record tree (what both sides held at the last sync,
 * saved by ArchiveFile) and the scan tree (what one side holds now).
 */
namespace NasSync.Engine;

/// <summary>One entry of the record: what was synced at this place, with its date on each side.</summary>
public sealed class ANode(Kind kind)
{
    /// <summary>What was synced here: a file, a folder or a link.</summary>
    public Kind Kind { get; set; } = kind;
    /// <summary>The file's size at the last sync.</summary>
    public long Size { get; set; }
    /// <summary>The file's content fingerprint at the last sync.</summary>
    public FP Fp { get; set; }
    /// <summary>The recorded date per side (0 = this PC, 1 = the NAS), in whole Unix seconds.</summary>
    public long[] Times { get; set; } = new long[2];
    /// <summary>The full stamp per side at the last sync.</summary>
    public Stamp[] Stamps { get; set; } = new Stamp[2];
    /// <summary>Where a link points (links only).</summary>
    public string? Link { get; set; }
    /// <summary>A folder's entries by folded name; null for anything else.</summary>
    public Dictionary<string, ANode>? Kids { get; set; } = kind == Kind.Dir ? new(StringComparer.Ordinal) : null;
}

/// <summary>One entry found on disk by a scan.</summary>
internal sealed class SNode(string name, string key, Kind kind)
{
    /// <summary>The name as it is spelled on disk.</summary>
    public string Name { get; } = name;
    /// <summary>The folded name that the record and the other side are matched by.</summary>
    public string Key { get; } = key;
    /// <summary>What the entry is.</summary>
    public Kind Kind { get; } = kind;
    /// <summary>The file's size.</summary>
    public long Size { get; set; }
    /// <summary>The entry's date and file id.</summary>
    public Stamp Stamp { get; set; }
    /// <summary>The entry's raw Windows attributes.</summary>
    public uint Attributes { get; init; }
    /// <summary>The content fingerprint, once it has been worked out.</summary>
    public FP? Fp { get; set; }
    /// <summary>Where a link points (links only).</summary>
    public string? Link { get; set; }
    /// <summary>Why this entry can't be synced, or null.</summary>
    public string? Error { get; set; }
    /// <summary>A folder's entries by folded name; null until the folder has been read.</summary>
    public Dictionary<string, SNode>? Kids { get; set; }
}

/// <summary>A failure to do one thing to one entry.</summary>
/// <param name="text">What went wrong, in plain words.</param>
/// <param name="skip">True to leave the entry for the next run rather than count it as failed.</param>
public sealed class EngineException(string text, bool skip = false) : Exception(text)
{
    /// <summary>What went wrong, in plain words.</summary>
    public string Text => Message;
    /// <summary>True to leave the entry for the next run rather than count it as failed.</summary>
    public bool Skip { get; } = skip;
}
