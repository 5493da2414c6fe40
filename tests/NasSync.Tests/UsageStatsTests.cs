/*
 * Tests of the usage statistics the CPU & Memory panel shows: the agent's samples as the log
 * keeps them, averaged per part and per hour and part.
 */
using NasSync.Core.Status;

namespace NasSync.Tests;

/// <summary>UsageStats over the agent's usage samples.</summary>
public class UsageStatsTests
{
    private static readonly DateTime Ten = new(2026, 3, 4, 10, 0, 0, DateTimeKind.Utc);

    private static UsageSample At(int minutes, double app, double agent, double helper, double mem = 0) =>
        new(Ten.AddMinutes(minutes), app, mem, agent, mem * 2, helper, mem * 3);

    /// <summary>The job: samples the agent logged come back and are averaged per part, in the
    /// parts' order.</summary>
    [Fact]
    public void LoggedSamplesAreAveragedPerPart()
    {
        var log = new UsageLog(Path.Combine(Path.GetTempPath(), "nassync-usage-" + Guid.NewGuid().ToString("N"), "usage.csv"));
        log.Add(At(0, 0.1, 0.02, 0, 100));
        log.Add(At(1, 0.3, 0.04, 0.5, 300));

        var parts = UsageStats.ByPart(log.Since(Ten)!);

        Assert.Equal(UsageStats.Parts, parts.Select(p => p.Name));
        Assert.Equal([0.2, 0.03, 0.25], parts.Select(p => Math.Round(p.Cpu, 6)));
        Assert.Equal([200.0, 400.0, 600.0], parts.Select(p => p.Mem));
    }

    /// <summary>Each hour gets one value per part: the average of that hour's samples.</summary>
    [Fact]
    public void PerHourAveragesEachHourAndPart()
    {
        var values = UsageStats.PerHour([At(5, 0.2, 0, 0, 10), At(50, 0.4, 0, 0, 30), At(70, 0.1, 0, 0, 50)], memory: false);

        Assert.Equal(6, values.Count);
        Assert.Equal((Ten, UsageStats.Parts[0], 0.3), (values[0].HourUtc, values[0].Series, Math.Round(values[0].Value, 6)));
        Assert.Equal((Ten.AddHours(1), UsageStats.Parts[0], 0.1), (values[3].HourUtc, values[3].Series, values[3].Value));
        Assert.Equal(40, UsageStats.PerHour([At(5, 0, 0, 0, 10), At(50, 0, 0, 0, 30)], memory: true)[1].Value);
    }
}
