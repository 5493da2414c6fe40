/*
 * Tests of the settings import the backup rests on: a file exported on one PC, planned against
 * another's settings, shows what it adds, what it changes and what stays, and Apply then brings
 * exactly that in.
 */
using NasSync.Core;
using NasSync.Core.Sync;

namespace NasSync.Tests;

/// <summary>SettingsBackup's import plan.</summary>
public class BackupTests
{
    private static PairFiles Files() => new(DataFolder.NewTemporary("backup"));

    /// <summary>The job: an exported pair new here is planned as added and applied; the
    /// appearance the file changes is planned as changed; a part the file lacks isn't held.</summary>
    [Fact]
    public void AnExportIsPlannedAndAppliedOnAnotherPc()
    {
        var there = new AppSettings { Appearance = "dark" };
        there.FileSync.Pairs.Add(new Pair { Id = "p1", Local = @"C:\Users\me\Photos", Nas = @"\\nas\photos", Mode = "both" });
        var json = SettingsBackup.Export(there, new HashSet<string> { SettingsBackup.FileSync, "app" });
        var here = new AppSettings { Appearance = "light" };
        var files = Files();

        var plan = SettingsBackup.Plan(here, json, null, null, files);

        Assert.NotNull(plan);
        Assert.Contains("pairs", plan.Holds);
        Assert.DoesNotContain(SettingsBackup.Nas, plan.Holds);
        Assert.Equal(ImportChange.New, plan.Items.Single(i => i.Part == SettingsBackup.FileSync && i.Name == "Photos").Change);
        var look = plan.Items.Single(i => i.Name == "Appearance");
        Assert.Equal((ImportChange.Replaces, "Light", "Dark"), (look.Change, look.Now, look.Detail));

        SettingsBackup.Apply(here, plan, files);

        Assert.Equal(@"\\nas\photos", Assert.Single(here.FileSync.Pairs).Nas);
        Assert.Equal("dark", here.Appearance);
    }

    /// <summary>What isn't a settings file, or is the Mac's, gives no plan.</summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("[1, 2]")]
    [InlineData("{\"format\": \"nas-sync-settings\"}")]
    [InlineData("{\"something\": 1}")]
    public void WhatIsNotASettingsFileGivesNoPlan(string text)
    {
        Assert.Null(SettingsBackup.Plan(new AppSettings(), text, null, null, Files()));
    }
}
