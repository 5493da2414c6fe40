/*
 * Tests of when a pair syncs on its own: due or not by its interval, its days and its hours
 * (Schedule.Due, NextRunUtc, InDaysAndHours), how sync hours are read (ParseHours, InHours) and how
 * days are kept (NormalDays).
 */
using NasSync.Core;
using NasSync.Core.Sync;

namespace NasSync.Tests;

/// <summary>Intervals, days and hours.</summary>
public class ScheduleTests
{
    // A Monday, in this PC's time.
    private static readonly DateTime Monday = new(2026, 3, 2, 12, 0, 0, DateTimeKind.Local);

    private static PairFiles Files() => new(DataFolder.NewTemporary("schedule"));

    [Fact]
    public void APairIsDueOnceItsIntervalHasPassedSinceItsLastRun()
    {
        PairFiles files = Files();
        AppSettings s = new();
        Pair p = new() { IntervalSeconds = 900 };
        DateTime now = Monday.ToUniversalTime();

        // Never run: due at once.
        Assert.True(Schedule.Due(p, s, files, now, false, false, null));
        files.SetLast(p.Id, 0, now.AddMinutes(-10));
        Assert.False(Schedule.Due(p, s, files, now, false, false, null));
        Assert.Equal(now.AddMinutes(5), Schedule.NextRunUtc(p, s, files, now, null, false));
        Assert.True(Schedule.Due(p, s, files, now.AddMinutes(5), false, false, null));
        // Asked for, it starts at any time; turned off, never.
        Assert.True(Schedule.Due(p, s, files, now, true, false, null));
        p.Enabled = false;
        Assert.False(Schedule.Due(p, s, files, now, true, false, null));
    }

    [Fact]
    public void TheIntervalCountsFromTheLatestRunStartOrTry()
    {
        PairFiles files = Files();
        AppSettings s = new();
        Pair p = new();   // no interval of its own: File Sync's 300 seconds
        DateTime now = Monday.ToUniversalTime();
        files.SetLast(p.Id, 0, now.AddHours(-1));

        Schedule.Asked(files, p.Id, now.AddMinutes(-2));
        Assert.Equal(now.AddMinutes(3), Schedule.AfterInterval(files, p.Id, Schedule.Every(p, s.FileSync), now, null));
        Assert.False(Schedule.Due(p, s, files, now, false, false, null));
        Assert.False(Schedule.Due(p, s, files, now.AddMinutes(4), false, false, now.AddMinutes(1)));
    }

    [Fact]
    public void OutsideItsDaysAndHoursAPairWaitsUnlessBasic()
    {
        PairFiles files = Files();
        AppSettings s = new();
        Pair p = new() { Days = [6, 7], Hours = "22:00-06:00" };   // weekend nights
        DateTime monday = Monday.ToUniversalTime();

        Assert.False(Schedule.Due(p, s, files, monday, false, false, null));
        // Basic leaves days and hours out; Sync Now doesn't wait for them.
        Assert.True(Schedule.Due(p, s, files, monday, false, true, null));
        Assert.True(Schedule.Due(p, s, files, monday, true, false, null));
        // The next run is Saturday at 22:00.
        Assert.Equal(Monday.Date.AddDays(5).AddHours(22).ToUniversalTime(), Schedule.NextRunUtc(p, s, files, monday, null, false));
        Assert.Equal(monday, Schedule.NextRunUtc(p, s, files, monday, null, true));
        Assert.True(Schedule.Due(p, s, files, Monday.Date.AddDays(5).AddHours(23).ToUniversalTime(), false, false, null));
    }

    /// <summary>Hours that run past midnight belong to the day they began on.</summary>
    [Theory]
    [InlineData(5, 23, true)]    // Saturday 23:00
    [InlineData(6, 3, true)]     // Sunday 03:00, Saturday's night
    [InlineData(6, 12, false)]   // Sunday noon
    [InlineData(0, 3, false)]    // Monday 03:00 is Sunday's night, and Sunday isn't chosen
    [InlineData(4, 23, false)]   // Friday 23:00
    public void NightsBelongToTheDayTheyBegan(int daysAfterMonday, int hour, bool inside)
    {
        Pair p = new() { Days = [6], Hours = "22-6" };

        Assert.Equal(inside, Schedule.InDaysAndHours(p, Monday.Date.AddDays(daysAfterMonday).AddHours(hour)));
    }

    [Theory]
    [InlineData("22:00-06:00", 1320, 360)]
    [InlineData("22-6", 1320, 360)]
    [InlineData(" 6:30 - 07 ", 390, 420)]
    [InlineData("", null, null)]
    [InlineData("24-6", null, null)]
    [InlineData("22:60-06:00", null, null)]
    [InlineData("22:0-06:00", null, null)]
    [InlineData("ten-six", null, null)]
    public void SyncHoursAreReadAsMinutesAfterMidnight(string hours, int? from, int? until)
    {
        (int, int)? expected = from is { } f && until is { } u ? (f, u) : null;

        Assert.Equal(expected, Schedule.ParseHours(hours));
    }

    [Theory]
    [InlineData("", 3, true)]
    [InlineData("09:00-17:00", 9, true)]
    [InlineData("09:00-17:00", 17, false)]  // the end is outside
    [InlineData("22:00-06:00", 23, true)]
    [InlineData("22:00-06:00", 5, true)]
    [InlineData("22:00-06:00", 12, false)]
    [InlineData("08:00-08:00", 3, true)]    // start and end alike: the whole day
    public void ATimeIsInsideItsHours(string hours, int hour, bool inside) =>
        Assert.Equal(inside, Schedule.InHours(hours, Monday.Date.AddHours(hour)));

    [Fact]
    public void DaysAreKeptInOrderAndAllSevenAsNone()
    {
        Assert.Equal(new[] { 1, 3, 7 }, Schedule.NormalDays([0, 7, 3, 3, 8, 1]));
        Assert.Empty(Schedule.NormalDays([7, 6, 5, 4, 3, 2, 1]));
        Assert.Equal(7, Schedule.DaysOf(new Pair { Days = [0, 0] }).Count);
    }
}
