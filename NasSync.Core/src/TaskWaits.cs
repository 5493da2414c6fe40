/*
 * Waits a bounded time on a task, and if it is still pending, lets it go. Before letting go, it
 * attaches a continuation that reads the task's exception, so a late fault is observed rather than
 * left unobserved.
 */
namespace NasSync.Core;

using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>Bounded waits on a Task, for the once-a-second loops that must not lock up.</summary>
public static class TaskWaits
{
    /// <summary>
    /// <see cref="Task.Wait(TimeSpan)"/>, except that a task still pending at the limit also
    /// observes its eventual exception so the scheduler does not surface it later as
    /// <see cref="TaskScheduler.UnobservedTaskException"/> once the task is finalised. Intended
    /// for tasks the caller has already stopped waiting for and will never await directly
    /// (e.g. a cancelled <c>Stop()</c>).
    /// </summary>
    /// <returns><see langword="true"/> if the task completed within <paramref name="limit"/>.</returns>
    public static bool WaitOrLetGo(this Task task, TimeSpan limit)
    {
        // Within the limit this acts like Task.Wait, so a task that faults or is cancelled in time
        // throws an AggregateException here.
        if (task.Wait(limit)) return true;
        // The options exclude success and cancellation, so the continuation runs only when the
        // task faults; reading t.Exception then marks that fault as observed.
        task.ContinueWith(t => t.Exception, CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled
            | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        return false;
    }
}
