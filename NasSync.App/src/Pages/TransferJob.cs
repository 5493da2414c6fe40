/*
 * TransferJob holds the live state of one job in the log, filled in while the transfer runs. The
 * Phase, Percent and Paused setters each store their value and then call KeepClock. Fraction works out
 * the meters' fill from the reported percent, or else from bytes done over bytes due. Remaining
 * hands that fill to the CopyClock. Stop flags the shared TransferControl and cancels the job's
 * token source.
 */
using NasSync.Core.Browser;
using System;
using System.Collections.Generic;
using System.Threading;

namespace NasSync.App.Pages;

/// <summary>One row of the Browser's job log — a transfer a user started, with the progress the
///  transfer engine reports while it works.</summary>
internal sealed partial class TransferJob
{
    /// <summary>
    /// The clock is consulted only when Remaining is read, and it gets the current fill each time.
    /// </summary>
    private readonly CopyClock _clock = new();
    private string _phase = "waiting";
    private double? _percent;

    public TransferJob(string verb, string destFolder)
    {
        Id = Guid.NewGuid();
        Verb = verb;
        DestFolder = destFolder;
        // An empty destination folder gives an empty DestName without calling FolderName.
        DestName = destFolder.Length == 0 ? "" : BrowserDialogs.FolderName(destFolder);
        Current = "";
        Failures = [];
        Control = new TransferControl();
        // A cancelled CancellationTokenSource cannot be reset, so once Stop runs, this job's token
        // stays cancelled.
        Cancel = new CancellationTokenSource();
        Started = DateTime.UtcNow;
    }

    public Guid Id { get; }
    public string Verb { get; }
    public string DestFolder { get; }
    public string DestName { get; }
    public long Total { get; set; }
    public long Done { get; set; }
    public int Files { get; set; }
    public int FilesDone { get; set; }
    public string Current { get; set; }

    /// <summary>Where the transfer is — waiting, sizing up the work, copying, finished or cancelled.</summary>
    public string Phase
    {
        get => _phase;
        set { _phase = value; KeepClock(); }
    }

    /// <summary>The summary a Finished phase carries — one line per item the transfer could not do.</summary>
    public List<string> Failures { get; set; }

    /// <summary>The share of the work done, 0–1, as the operation itself reports it.</summary>
    public double? Percent
    {
        get => _percent;
        set { _percent = value; KeepClock(); }
    }

    /// <summary>Whether the job can be stopped from the log.</summary>
    public bool Stoppable { get; set; }

    public bool OriginalsWait { get; set; }

    public TransferControl Control { get; }

    public CancellationTokenSource Cancel { get; }

    public DateTime Started { get; }
    public DateTime? FinishedAt { get; set; }

    public bool Paused
    {
        get => Control.Paused;
        set { Control.Paused = value; KeepClock(); }
    }

    /// <summary>Whether the transfer has neither finished nor been cancelled.</summary>
    public bool Running
    {
        // Only the exact strings "finished" and "cancelled" end a job, so "waiting", "preparing"
        // and any other phase count as running.
        get => Phase is not ("finished" or "cancelled");
    }

    /// <summary>Whether the job's verb is one that can be paused.</summary>
    public bool IsCopy
    {
        get => TransferWords.Pausable(Verb);
    }

    /// <summary>The meters' fill, 0–1 — a percent the operation sent rides it alone; otherwise
    ///  bytes done over bytes due, with nothing counted yet while the transfer is still sizing up.</summary>
    public double? Fraction
    {
        // With no Percent, Total 200 and Done 50 while copying, this gives 0.25, and Done 250 is
        // capped at 1.0. Total 0 or the "preparing" phase gives null. A reported Percent is
        // returned without clamping.
        get => Percent is { } percent ? percent
            : Total > 0 && Phase != "preparing" ? Math.Min(1.0, (double)Done / Total)
            : null;
    }

    /// <summary>How long the transfer plausibly has to go — while copying, or when the operation
    ///  reports a percent of its own.</summary>
    public string? Remaining => Fraction is { } cover && (Phase == "copying" || Percent != null) ? _clock.Left(cover) : null;

    /// <summary>Asks the worker to stop and frees a worker that still waits on an answer to a
    ///  rename or an overwrite.</summary>
    public void Stop()
    {
        // Cancelled is set before the pause is cleared, so a paused worker that wakes can already
        // see the cancel.
        Control.Cancelled = true;
        Control.Paused = false;
        Cancel.Cancel();
    }
}
