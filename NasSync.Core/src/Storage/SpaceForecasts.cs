/*
 * Keeps per-share forecasts and daily free-space series, both drawn from one history file, so
 * repeated callers share a single read. Each public method takes the lock and calls Load, which
 * rereads the file only when its write time has changed. Then the method answers from the samples
 * held in memory. Load empties the forecast cache whenever it rereads, so a cached forecast is
 * never older than the samples it came from. Forecasts are worked out per share the first time
 * they are asked for.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace NasSync.Core.Storage;

// The space history forecasts — one record of each share's free space per night, and an estimate
// from it of when each will be full.

public sealed class SpaceForecasts
{
    public static SpaceForecasts Shared { get; } = new(SpaceHistory.Default);

    private SpaceHistory _history;

    private readonly object _gate = new();
    /// <summary>
    /// A null forecast is cached too, so a share with no history isn't looked up again until the
    /// next reread. Ids compare ordinally, so ids that differ only in case are separate entries.
    /// </summary>
    private readonly Dictionary<string, SpaceForecast?> _cache = new(StringComparer.Ordinal);

    // The file's last write time read while the lock was held, held until the next look at it.
    // Makes the stat check run at most once every five seconds instead of once a forecast.
    // Not file locking.
    private Dictionary<string, List<SpaceSample>> _samples = [];
    private DateTime _stamp = DateTime.MinValue;
    /// <summary>
    /// The tick count of the last stat check, null before the first one. TickCount64 doesn't follow
    /// the wall clock, so changing the clock can't stretch or skip the five-second gap.
    /// </summary>
    private long? _looked;

    public SpaceForecasts(SpaceHistory history) => _history = history;

    /// <summary>
    /// Reads the file again when it has been written since — after the day's forecasts are saved,
    /// or after a tool has changed it. The stamp's look is limited to once every five seconds, and
    /// a stamp that can't be read leaves the last read as it is.
    /// </summary>
    private void Load()
    {
        var tick = Environment.TickCount64;
        // E.g. a check at tick 10000 makes a call at 13000 return here, while a call at 15000
        // stats the file again.
        if (_looked is { } t && tick - t < 5000) return;
        _looked = tick;

        DateTime stamp;
        try
        {
            stamp = File.Exists(_history.HistoryFile)
                ? File.GetLastWriteTimeUtc(_history.HistoryFile)
                : DateTime.MinValue;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return;
        }
        // A missing file gives DateTime.MinValue, the same as the starting stamp. So while the
        // file has never existed, nothing is read and the samples stay empty.
        if (stamp == _stamp) return;

        _stamp = stamp;
        _samples = _history.Samples();
        _cache.Clear();
    }

    /// <summary>
    /// The forecast for a share, from the stored history — null for a share with no history.
    /// </summary>
    public SpaceForecast? Forecast(string id)
    {
        lock (_gate)
        {
            Load();
            if (!_cache.TryGetValue(id, out var forecast))
            {
                forecast = _samples.TryGetValue(id, out var samples)
                    ? SpaceHistory.Forecast(samples)
                    : null;
                _cache[id] = forecast;
            }

            return forecast;
        }
    }

    /// <summary>
    /// The share's daily free space, as the storage map plots. Answered from the same cached
    /// read as the forecast, so the map and the estimate it sits under show the same history.
    /// </summary>
    public List<(DateTime Day, double Free)> Daily(string id, int days = 30)
    {
        lock (_gate)
        {
            Load();
            return _samples.TryGetValue(id, out var samples)
                ? SpaceHistory.Daily(samples, days)
                : [];
        }
    }
}
