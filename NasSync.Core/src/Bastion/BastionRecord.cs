/*
 * A Bastion's own record of its life, kept encrypted inside it (the "record" file): what went in
 * and out, when it was unlocked and locked, and how big it was at each measure, for the page's
 * activity list and growth chart.
 */
namespace NasSync.Core.Bastion;

/// <summary>What a Bastion remembers about itself.</summary>
public sealed class BastionRecord
{
    /// <summary>Copies in and out, unlocks and locks, oldest first.</summary>
    public List<BastionEvent> Events { get; set; } = [];
    /// <summary>Its size at each measure, oldest first.</summary>
    public List<BastionPoint> Points { get; set; } = [];
}

/// <summary>One thing that happened to a Bastion: Kind is "in", "out", "unlocked" or "locked".</summary>
public sealed class BastionEvent
{
    /// <summary>When it happened, UTC.</summary>
    public DateTime At { get; set; }
    /// <summary>"in", "out", "unlocked" or "locked".</summary>
    public string Kind { get; set; } = "";
    /// <summary>For "in" and "out": the originals went (in), or the Bastion's copies went (out).</summary>
    public bool Moved { get; set; }
    /// <summary>Where the files came from or went to.</summary>
    public string Place { get; set; } = "";
    /// <summary>How many files.</summary>
    public int Files { get; set; }
    /// <summary>The files' bytes in all.</summary>
    public double Bytes { get; set; }
    /// <summary>Up to twenty of the names.</summary>
    public List<string> Names { get; set; } = [];
    /// <summary>Each copy was read back and compared.</summary>
    public bool Checked { get; set; }
    /// <summary>When the copy started, for how long it took.</summary>
    public DateTime? Start { get; set; }
}

/// <summary>A Bastion's contents at one measure.</summary>
public sealed record BastionPoint(DateTime At, double Bytes, int Files);
