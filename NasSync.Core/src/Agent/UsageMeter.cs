/*
 * Measures what NAS Sync's processes use of this PC between two readings: the app's window
 * (NasSync.App), this agent, and the copying helpers (the other NasSync.Agent processes, which the
 * agent starts with --engine). CPU is the processor time each part used since the last reading,
 * as a share of one core over the wall time between the readings; memory is what each part holds
 * now. The first reading only sets the baseline, so it gives no sample.
 */
using System.Diagnostics;
using NasSync.Core.Status;

namespace NasSync.Core.Agent;

/// <summary>Takes a usage sample of NAS Sync's processes each time it is asked.</summary>
public sealed class UsageMeter
{
    /// <summary>The app's process name.</summary>
    private const string AppName = "NasSync.App";

    /// <summary>Each process's processor time at the last reading, by process id.</summary>
    private Dictionary<int, TimeSpan> _cpu = new();

    /// <summary>When the last reading was taken, or null before the first.</summary>
    private DateTime? _lastUtc;

    /// <summary>
    /// The use since the last call, or null on the first call. A process that started since then
    /// counts all its processor time; one that ended since is no longer seen.
    /// </summary>
    public UsageSample? Measure()
    {
        DateTime now = DateTime.UtcNow;
        using Process me = Process.GetCurrentProcess();
        var parts = new (double Cpu, double Mem)[3];
        var seen = new Dictionary<int, TimeSpan>();
        double seconds = _lastUtc is { } last ? (now - last).TotalSeconds : 0;
        void Add(Process p, int part)
        {
            try
            {
                TimeSpan used = p.TotalProcessorTime;
                seen[p.Id] = used;
                TimeSpan before = _cpu.TryGetValue(p.Id, out TimeSpan was) ? was : TimeSpan.Zero;
                if (seconds > 0)
                    parts[part].Cpu += Math.Max(0, (used - before).TotalSeconds) / seconds;
                parts[part].Mem += p.WorkingSet64;
            }
            catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
            {
                // A process that ended while it was read, or that this account can't read, is left out.
            }
        }
        Add(me, 1);
        foreach (Process p in Process.GetProcessesByName(AppName))
            using (p) Add(p, 0);
        foreach (Process p in Process.GetProcessesByName(me.ProcessName))
            using (p) if (p.Id != me.Id) Add(p, 2);
        _cpu = seen;
        bool first = _lastUtc is null;
        _lastUtc = now;
        return first ? null
            : new UsageSample(now, parts[0].Cpu, parts[0].Mem, parts[1].Cpu, parts[1].Mem, parts[2].Cpu, parts[2].Mem);
    }
}
