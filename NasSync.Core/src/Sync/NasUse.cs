/*
 * Keeps a lock-guarded list of live claims, each holding a set of host names and the tick of its
 * last copy. Begin adds a claim and Dispose removes it. A claim's Busy asks the shared NasUse for
 * every other claim on an overlapping host, and how many of those copied within the last 2.5
 * seconds. Calling Copied after each copy is what keeps that count current.
 */
namespace NasSync.Core.Sync;

/// <summary>
/// What else is running against THIS PC's NAS, and whether it's touching files right
/// now — so the background ticker can wait rather than fight a manual sync.
///
/// Bookkeeping for the tray's one instance (the ticker's copies and the Run-now
/// handlers). The one instance is load-bearing: otherwise two handlers on one NAS
/// would never see each other.
/// </summary>
public sealed class NasUse
{
    /// <summary>How long, in milliseconds, a copy keeps its claim counted as copying.</summary>
    const int CopyingFor = 2500;

    /// <summary>
    /// Guards _all. Begin, BusyBeside and End each take this lock, so claims on different threads
    /// can be added, counted and removed at the same time.
    /// </summary>
    readonly Lock _lock = new();
    readonly List<Using> _all = [];

    /// <summary>
    /// Registers a job against the NAS's hosts. Dispose it when done — and call
    /// <see cref="Using.Copied"/> on every copy.
    /// </summary>
    public Using Begin(params IEnumerable<string> hosts)
    {
        var u = new Using(this, hosts);
        using (_lock.EnterScope()) { _all.Add(u); }
        return u;
    }

    /// <summary>
    /// What the preflight beside <paramref name="u"/> must still see before sending
    /// the NAS to sleep: every other live job that could use the same host, and how
    /// many of them are copying right now. Jobs on other hosts share nothing.
    /// </summary>
    NasSync.Engine.NasBusy BusyBeside(Using u)
    {
        using (_lock.EnterScope())
        {
            // Leaves out the asking claim itself. The host sets compare case-insensitively, so NAS
            // and nas count as one host.
            List<Using> r = _all.Where(x => x != u && x.Hosts.Overlaps(u.Hosts)).ToList();
            return new(r.Count, r.Count(x => x.Copying));
        }
    }

    /// <summary>
    /// Removing a claim that is already gone does nothing, so disposing twice is harmless.
    /// </summary>
    void End(Using u) { using (_lock.EnterScope()) { _all.Remove(u); } }

    /// <summary>One claim on the NAS — see <see cref="Begin"/>.</summary>
    public sealed class Using : IDisposable
    {
        /// <summary>A claim held through <paramref name="of"/> on <paramref name="hosts"/>, matched case-insensitively.</summary>
        public Using(NasUse of, IEnumerable<string> hosts) { this.of = of; _copied = -CopyingFor; Hosts = new(hosts, StringComparer.OrdinalIgnoreCase); }
        readonly NasUse of;

        /// <summary>The NAS's host names — how BusyBeside finds a sibling.</summary>
        internal HashSet<string> Hosts { get; }

        /// <summary>
        /// Starts at minus CopyingFor, so a new claim is not copying: at tick 1000, 1000 minus
        /// -2500 is 3500, which is not below 2500.
        /// </summary>
        long _copied;   // Environment.TickCount64 of the last copy
        /// <summary>
        /// Interlocked reads the 64-bit value whole while Copied may be writing it on another
        /// thread. A copy at tick 10000 counts as copying at 12000, because 2000 is below 2500, but
        /// not at 12500.
        /// </summary>
        internal bool Copying => unchecked(Environment.TickCount64 - Interlocked.Read(ref _copied)) < CopyingFor;

        /// <summary>A copy ran now — the claim counts as copying for the next 2.5 seconds.</summary>
        public void Copied() => Interlocked.Exchange(ref _copied, Environment.TickCount64);

        /// <summary>This job's NAS use right now — see <see cref="NasUse.BusyBeside"/>.</summary>
        public NasSync.Engine.NasBusy Busy => of.BusyBeside(this);

        /// <summary>Leaves the NAS.</summary>
        public void Dispose() => of.End(this);
    }
}
