/*
 * Guesses how long a transfer has left from how fast its fill has been rising: the rate is taken
 * over the last half minute or so, and nothing is said in the first few seconds, when a guess
 * would jump about. Restart forgets the past, for a pause.
 */
namespace NasSync.Core.Browser;

/// <summary>Time left for a transfer, from its fill over time.</summary>
public sealed class CopyClock
{
    private readonly Queue<(long At, double Fill)> _seen = new();

    /// <summary>Words for the time left at fill <paramref name="fraction"/> (0–1), or null while it can't be told.</summary>
    public string? Left(double fraction)
    {
        var now = Environment.TickCount64;
        _seen.Enqueue((now, fraction));
        while (_seen.Count > 2 && now - _seen.Peek().At > 30_000) _seen.Dequeue();
        var (at, fill) = _seen.Peek();
        var seconds = (now - at) / 1000.0;
        if (seconds < 3 || fraction <= fill || fraction >= 1) return null;
        var left = (1 - fraction) * seconds / (fraction - fill);
        return left < 60 ? "less than a minute left"
            : left < 3600 ? $"about {Math.Ceiling(left / 60):0} minute{(left > 60 ? "s" : "")} left"
            : $"about {left / 3600:0.#} hours left";
    }

    /// <summary>Forget what was seen, so time spent paused or not yet copying doesn't count as slowness.</summary>
    public void Restart() => _seen.Clear();
}
