/*
 * One Fill & Spill run in flight, as the agent's status carries it to the App: the step it is on
 * and the file it is on, and what the run has moved so far against what it needs to move. Plain
 * settable data, so it goes through the status file's JSON both ways.
 */
namespace NasSync.Core.Sync;

/// <summary>
/// Where a pair's spill has got to: the finished run is a <see cref="SpillRunStat"/>.
/// </summary>
public sealed class SpillRun
{
    /// <summary>The step on now: "download", "copy", "remove", or "" between files.</summary>
    public string Step { get; set; } = "";

    /// <summary>When the step began.</summary>
    public DateTime StepSinceUtc { get; set; }

    /// <summary>The file the step is on, relative to the pair's folder.</summary>
    public string File { get; set; } = "";

    /// <summary>The cloud drive's name, or "" when it has none.</summary>
    public string Service { get; set; } = "";

    /// <summary>The file's size, and how much of it the step has done.</summary>
    public long Size { get; set; }
    public long Done { get; set; }

    /// <summary>Bytes this run has to take off this PC, and bytes it has put on the NAS so far.</summary>
    public long Need { get; set; }
    public long ToNas { get; set; }

    /// <summary>Files spilled so far, and their bytes.</summary>
    public int Files { get; set; }
    public long Spilled { get; set; }

    /// <summary>Bytes the cloud drive had to download first.</summary>
    public long Downloaded { get; set; }
}
