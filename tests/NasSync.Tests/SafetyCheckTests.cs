/*
 * Tests of the safety check a pair's run goes by: new files with ransomware names pause the pair
 * however few the folder holds, while new files of everyday kinds don't.
 */
using NasSync.Core;
using NasSync.Core.Sync;

namespace NasSync.Tests;

/// <summary>What pauses a pair for safety.</summary>
public class SafetyCheckTests
{
    /// <summary>Three new songs don't pause a small folder; three new files with a ransomware name do.</summary>
    [Fact]
    public void OnlyRansomwareNamesPauseASmallFolder()
    {
        var dir = DataFolder.NewTemporary("safety");
        var folder = Directory.CreateDirectory(Path.Combine(dir, "Music")).FullName;
        var safety = new SafetyCheck(Path.Combine(dir, "Safety")) { SecondLookWaitOverride = TimeSpan.Zero };
        var s = new SafetySettings();
        File.WriteAllText(Path.Combine(folder, "list.txt"), "a");
        safety.Check("pair-x", [folder], s, null);
        safety.Save("pair-x", [folder], null);

        foreach (var name in new[] { "a.mp3", "b.mp3", "c.mp3" }) File.WriteAllText(Path.Combine(folder, name), "a");
        Assert.Equal(SafetyVerdictKind.Ok, safety.Check("pair-x", [folder], s, null).Kind);

        foreach (var name in new[] { "a.locky", "b.locky", "c.locky" }) File.WriteAllText(Path.Combine(folder, name), "a");
        Assert.Equal(SafetyVerdictKind.Paused, safety.Check("pair-x", [folder], s, null).Kind);
    }
}
