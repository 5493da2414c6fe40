/*
 * A millisecond clock that stands still while the PC sleeps: Windows' unbiased interrupt time. A
 * wait measured with it doesn't run out during a sleep, so a look at a drive isn't given up for
 * having taken the hours the lid was shut.
 */
using System.Runtime.InteropServices;

namespace NasSync.Core.Sync;

/// <summary>
/// Time this PC has been awake, for measuring waits.
/// </summary>
public static class Awake
{
    /// <summary>Whether Windows' unbiased clock can be read here; where it can't, the system's monotonic tick stands in.</summary>
    private static readonly bool Unbiased = Probe();

    /// <summary>Milliseconds this PC has been awake since it started; only differences mean anything.</summary>
    public static long Milliseconds =>
        Unbiased && QueryUnbiasedInterruptTime(out ulong hundreds) ? (long)(hundreds / 10_000) : Environment.TickCount64;

    private static bool Probe()
    {
        try
        {
            return QueryUnbiasedInterruptTime(out _);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    /// <summary>kernel32: the interrupt time without the time spent asleep, in 100-nanosecond units.</summary>
    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool QueryUnbiasedInterruptTime(out ulong unbiasedTime);
}
