/*
 * Tests of the settings file: what is saved reads back the same, a damaged file is set aside and
 * reported rather than taken, and the NAS rules the settings are repaired by on every read (the
 * main NAS, the other machines and their users, the encryption lists).
 */
using NasSync.Core;

namespace NasSync.Tests;

/// <summary>Saving and loading the settings, and the NAS part's rules.</summary>
public class SettingsTests
{
    // A folder of the test's own, inside the test run's data folder.
    private static string FreshFolder()
    {
        var folder = Path.Combine(AppPaths.DataFolder, "settings-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Fact]
    public void SavedSettingsLoadTheSame()
    {
        var path = Path.Combine(FreshFolder(), "settings.json");
        var s = new AppSettings { Configured = true };
        s.Nas.Host = "nas";
        s.Nas.User = "ann";
        s.Nas.AutoConnect = true;
        s.Nas.MountIntervalSeconds = 900;
        s.Nas.Shares.Add(new ShareSetting { Name = "Photos", Drive = "P:", Desktop = true });
        s.Nas.Shares.Add(new ShareSetting { Name = "Media", Host = "backup", User = "bob", Enabled = false });
        s.Nas.SetRequireEncryption("backup", true);
        s.FileSync.Pairs.Add(new Pair { Name = "Docs", Local = @"C:\Docs", Nas = @"\\nas\Photos\Docs" });
        SettingsStore.Normalize(s);

        SettingsStore.Save(s, path);

        Assert.Equal(SettingsStore.ToJson(s), SettingsStore.ToJson(SettingsStore.Load(path)));
    }

    [Fact]
    public void DamagedFileIsSetAsideAndReported()
    {
        var folder = FreshFolder();
        var path = Path.Combine(folder, "settings.json");
        File.WriteAllText(path, "{ \"nas\": { \"host\": ");

        var s = SettingsStore.Load(path);

        Assert.Equal(SettingsStore.ToJson(new AppSettings()), SettingsStore.ToJson(s));
        Assert.False(File.Exists(path));
        var aside = Assert.Single(Directory.GetFiles(folder, "settings.damaged-*.json"));
        Assert.Equal("{ \"nas\": { \"host\": ", File.ReadAllText(aside));
        Assert.Contains(File.ReadLines(Log.FileFor(DateTime.Now)),
            l => l.Contains("[settings] " + path + " couldn't be read as settings", StringComparison.Ordinal));
    }

    [Fact]
    public void NormalizeSortsSharesByMachine()
    {
        var s = new AppSettings();
        s.Nas.Host = "nas";
        s.Nas.User = "ann";
        s.Nas.Shares.AddRange([
            new ShareSetting { Name = "Photos", Host = @"\\NAS\", User = "eve" },
            new ShareSetting { Name = "Media", Host = "backup", User = "bob" },
            new ShareSetting { Name = "Docs", Host = "BACKUP" },
            new ShareSetting { Name = "photos/" },
        ]);

        SettingsStore.Normalize(s);

        Assert.Equal(["Photos", "Media", "Docs"], s.Nas.Shares.Select(x => x.Name));
        Assert.Equal(("", ""), (s.Nas.Shares[0].Host, s.Nas.Shares[0].User));
        Assert.Equal("bob", s.Nas.Shares[2].User);
        Assert.Equal([("nas", true, "ann"), ("backup", false, "bob")], s.Nas.All().Select(n => (n.Host, n.Main, n.User)));
        Assert.Equal("bob", s.Nas.UserOf(s.Nas.Shares[2]));
        Assert.Same(s.Nas.Shares[1], s.Nas.Find("Backup", "media"));
    }

    [Fact]
    public void RequiredHostsAreEncryptedAndLeaveWithIt()
    {
        var s = new AppSettings();
        s.Nas.RequireEncryption = [@" \\NAS\ ", "nas"];

        SettingsStore.Normalize(s);

        Assert.Equal(["NAS"], s.Nas.EncryptConnection);
        Assert.True(s.Nas.AsksEncryption("nas") && s.Nas.RequiresEncryption("nas"));
        s.Nas.SetEncryptConnection("nas", false);
        Assert.False(s.Nas.AsksEncryption("nas") || s.Nas.RequiresEncryption("nas"));
    }
}
