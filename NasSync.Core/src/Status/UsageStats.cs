/*
 * What NAS Sync itself costs this PC, as the CPU & Memory panel shows it: from a day of usage
 * samples (UsageLog), each part's averages (the app's window, the agent and the copying helper),
 * averages per hour and part for the charts, and the panel's one-line subtitle. CPU is a share of
 * one core (1 = one whole core) and is shown as a percentage; memory is bytes.
 */
using System.Globalization;

namespace NasSync.Core.Status;

/// <summary>A day of usage samples, summed up for the CPU &amp; Memory panel.</summary>
public static class UsageStats
{
    /// <summary>The program's parts, in the order samples carry them: the window, the agent,
    /// and the copying helper.</summary>
    public static readonly IReadOnlyList<string> Parts = ["NAS Sync window", "Agent", "Copying helper"];

    /// <summary>A CPU figure (share of one core) as a percentage: one decimal under 10%
    /// ("0.4%"), whole above ("35%").</summary>
    public static string Percent(double cpu)
    {
        var percent = cpu * 100;
        return percent.ToString(percent < 10 ? "0.0" : "N0", CultureInfo.CurrentCulture) + "%";
    }

    /// <summary>Each part's average CPU and memory over the samples, one entry per part in
    /// <see cref="Parts"/> order.</summary>
    public static List<(string Name, double Cpu, double Mem)> ByPart(List<UsageSample> samples) =>
        [.. Parts.Select((name, i) => samples.Count == 0
            ? (name, 0.0, 0.0)
            : (name, samples.Average(s => Part(s, i).Cpu), samples.Average(s => Part(s, i).Mem)))];

    /// <summary>Each part's average per UTC hour, CPU or (with <c>memory</c>) memory, one value
    /// per hour and part, oldest hour first.</summary>
    public static IReadOnlyList<HourValue> PerHour(List<UsageSample> samples, bool memory) =>
        [.. samples.GroupBy(s => new DateTime(s.Utc.Year, s.Utc.Month, s.Utc.Day, s.Utc.Hour, 0, 0, DateTimeKind.Utc))
            .OrderBy(g => g.Key)
            .SelectMany(g => Parts.Select((name, i) =>
                new HourValue(g.Key, name, g.Average(s => memory ? Part(s, i).Mem : Part(s, i).Cpu))))];

    /// <summary>The panel's subtitle: the average CPU and memory over the samples.</summary>
    public static string Subtitle(List<UsageSample> samples) => samples.Count == 0
        ? "Measuring…"
        : $"{Percent(samples.Average(s => s.Cpu))} of one core · {Words.Gb(samples.Average(s => s.Mem))} on average";

    /// <summary>One part's CPU and memory in a sample, by its place in <see cref="Parts"/>.</summary>
    private static (double Cpu, double Mem) Part(UsageSample s, int part) => part switch
    {
        0 => (s.AppCpu, s.AppMem),
        1 => (s.AgentCpu, s.AgentMem),
        _ => (s.HelperCpu, s.HelperMem),
    };
}
