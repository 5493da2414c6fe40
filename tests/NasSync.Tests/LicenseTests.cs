/*
 * Tests of the licence gate: a new install's seven-day trial and its end, the one free pair NAS
 * Sync Basic syncs (Licenses.FreePairId, CantBeFree), a key the licence server refuses (through
 * the refusing stand-in in stubs/), the trial's start kept against a removed licence file, and the
 * gate telling of the trial's end once.
 */
using NasSync.Core;
using NasSync.Core.Licensing;
using NasSync.Stubs;

namespace NasSync.Tests;

/// <summary>The trial, the Basic gate and activation against a server that refuses.</summary>
public class LicenseTests
{
    private static readonly DateTime Installed = new(2026, 3, 2, 9, 0, 0, DateTimeKind.Utc);

    /// <summary>A licence in a folder of its own, on a clock the test moves, with the refusing server.</summary>
    private static Licenses New(string folder, Func<DateTime> clock, string? trialCopy = null) => new(new LicenseOptions
    {
        Folder = folder,
        Enabled = true,
        Server = new RefusingLicenseServer(),
        UtcNow = clock,
        TrialCopy = trialCopy,
    });

    [Fact]
    public void ANewInstallIsInItsTrialForSevenDaysThenBasic()
    {
        DateTime now = Installed;
        Licenses l = New(DataFolder.NewTemporary("license"), () => now);
        l.StartTrialIfNeeded();
        Assert.Equal((LicenseKind.Trial, 7, true), (l.Info().State, l.Info().DaysLeft, l.IsPro));

        now = Installed.AddDays(6.5);
        l.StartTrialIfNeeded();   // the hourly pass doesn't restart a running trial
        Assert.Equal((LicenseKind.Trial, 1, true), (l.Info().State, l.Info().DaysLeft, l.IsPro));

        now = Installed.AddDays(7);
        Assert.Equal((LicenseKind.Expired, Tier.Basic, false), (l.Info().State, l.Info().Tier, l.IsPro));
    }

    [Fact]
    public void UnderBasicOnlyTheFreePairSyncs()
    {
        Pair move = new() { Mode = PairModes.MoveMode(7) };
        Pair first = new(), chosen = new(), off = new() { Enabled = false };
        AppSettings s = new();
        s.FileSync.Pairs = [off, move, first, chosen];

        // Nothing chosen: the first enabled pair that may be free.
        Assert.Equal(first.Id, Licenses.FreePairId(s));
        s.FileSync.FreePair = chosen.Id;
        Assert.Equal(chosen.Id, Licenses.FreePairId(s));
        // A chosen pair that uses Move can't be the free one.
        s.FileSync.FreePair = move.Id;
        Assert.Equal(first.Id, Licenses.FreePairId(s));
        s.FileSync.Pairs = [move];
        Assert.Null(Licenses.FreePairId(s));
    }

    [Theory]
    [InlineData(PairModes.Both, "", null)]
    [InlineData(PairModes.Move, "", "Move")]
    [InlineData(PairModes.ToNasKeep, "", "Never Delete")]
    [InlineData(PairModes.ToPcKeep, "", "Never Delete")]
    [InlineData(PairModes.ToNas, "50:10", "Fill & Spill")]
    [InlineData(PairModes.ToNas, "50:10:paused", null)]      // Fill & Spill switched off
    public void APairUsingAProFeatureCantBeFree(string mode, string limit, string? uses)
    {
        string? why = Licenses.CantBeFree(new Pair { Mode = mode, Limit = limit, Name = "Photos" });

        if (uses == null)
            Assert.Null(why);
        else
            Assert.StartsWith("Photos uses " + uses + ",", why);
    }

    [Fact]
    public void TheRefusingServerLeavesAKeyUnactivated()
    {
        DateTime now = Installed;
        Licenses l = New(DataFolder.NewTemporary("license"), () => now);
        l.StartTrialIfNeeded();

        Assert.NotNull(l.Activate("  ABCD-1234\n-EFGH  "));

        Assert.Equal((LicenseKind.Trial, ""), (l.Info().State, l.Info().Key));
        // With no key kept there is nothing to check or free.
        Assert.Null(l.Check(force: true));
        Assert.Null(l.Deactivate());
        now = Installed.AddDays(8);
        Assert.NotNull(l.Activate("ABCD-1234"));
        Assert.False(l.IsPro);
    }

    [Fact]
    public void TheTrialIsntRestartedByRemovingTheLicenseFile()
    {
        string folder = DataFolder.NewTemporary("license");
        string copy = Path.Combine(DataFolder.NewTemporary("license"), ".nassync-trial");
        DateTime now = Installed;
        New(folder, () => now, copy).StartTrialIfNeeded();

        File.Delete(Path.Combine(folder, "license.json"));
        now = Installed.AddDays(10);
        Licenses again = New(folder, () => now, copy);
        again.StartTrialIfNeeded();

        Assert.Equal(LicenseKind.Expired, again.Info().State);
    }

    [Fact]
    public void TheGateTellsOfTheTrialsEndOnce()
    {
        DateTime now = Installed;
        Licenses l = New(DataFolder.NewTemporary("license"), () => now);
        l.StartTrialIfNeeded();
        var told = new List<string>();

        l.Gate((title, _) => told.Add(title));
        now = Installed.AddDays(8);
        l.Gate((title, _) => told.Add(title));
        l.Gate((title, _) => told.Add(title));

        Assert.Equal(new[] { "NAS Sync's free trial has ended" }, told);
    }
}
