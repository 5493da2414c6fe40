/*
 * The other half of TransferJob: KeepClock, which the Phase, Percent and Paused setters call, keeps the
 * CopyClock to time spent copying, so a pause or the sizing-up before the copy doesn't read as a
 * slow copy.
 */
namespace NasSync.App.Pages;

internal sealed partial class TransferJob
{
    /// <summary>Starts the clock's measure again whenever the job is paused or not copying.</summary>
    private void KeepClock()
    {
        if (Paused || Phase != "copying") _clock.Restart();
    }
}
