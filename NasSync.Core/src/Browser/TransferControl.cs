/*
 * The switches a running transfer reads between steps: the log's Pause and Stop buttons set them
 * on one thread and the worker reads them on its own.
 */
namespace NasSync.Core.Browser;

/// <summary>Pause and stop for one transfer, shared by the job's line and its worker.</summary>
public sealed class TransferControl
{
    private volatile bool _cancelled, _paused;

    /// <summary>Stop was asked for; the worker ends after the piece it's on.</summary>
    public bool Cancelled { get => _cancelled; set => _cancelled = value; }

    /// <summary>The worker waits between pieces until this turns off again.</summary>
    public bool Paused { get => _paused; set => _paused = value; }
}
