/*
 * Holds one sync run's figures as an immutable record and derives megabytes-per-second speeds from
 * them.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace NasSync.Core.Sync;

public sealed record SpillRunStat(
    DateTimeOffset Start,
    double Seconds,
    int Files,
    long Bytes,
    long Downloaded,
    double DownloadSeconds,
    string Pair)
{
    /// <summary>
    /// Null when no bytes moved or no time passed; for example, 10485760 bytes over 5 seconds gives
    /// 2.0.
    /// </summary>
    public double? Speed => Bytes > 0 && Seconds > 0 ? Bytes / Seconds / (1024.0 * 1024.0) : null;
    /// <summary>
    /// Null unless more than half a second was spent downloading, so very short downloads give no
    /// speed.
    /// </summary>
    public double? DownloadSpeed => Downloaded > 0 && DownloadSeconds > 0.5 ? Downloaded / DownloadSeconds / (1024.0 * 1024.0) : null;
}
