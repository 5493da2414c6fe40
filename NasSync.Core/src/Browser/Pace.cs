/*
 * Pace spaces out progress reports: Due answers true at most once per interval, so a walk over
 * thousands of files tells its caller how far it got a few times a second rather than per file.
 */
namespace NasSync.Core.Browser;

/// <summary>A rate limiter for progress reports.</summary>
public sealed class Pace(double seconds)
{
    private readonly long _every = (long)(seconds * 1000);
    private long _last = Environment.TickCount64 - (long)(seconds * 1000);

    /// <summary>True when at least the interval has passed since the last true answer; the first call is due.</summary>
    public bool Due()
    {
        var now = Environment.TickCount64;
        if (now - _last < _every) return false;
        _last = now;
        return true;
    }
}
