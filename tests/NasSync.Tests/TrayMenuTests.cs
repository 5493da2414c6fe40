/*
 * Tests of what the tray rests on in the Core: the menu TrayMenu.Build makes from the facts (the
 * shares, the pairs and their submenus, the notes, the licence rows and Quit), the tip, the busy
 * look and where the menu is put. The tray itself is WinForms and doesn't load here.
 */
using System.Drawing;
using NasSync.Core;
using NasSync.Core.Licensing;
using NasSync.Core.Nas;
using NasSync.Core.Status;

namespace NasSync.Tests;

/// <summary>TrayMenu's menu, tip, busy look and placing.</summary>
public class TrayMenuTests
{
    private static readonly Light Fine = new("Up to date", Tone.Good);

    private static Overview Running(bool agent = true) => new(Fine, Fine, Fine, Fine, [], agent);

    /// <summary>The facts of these settings, under a new install's trial unless a test gives another licence.</summary>
    private static TrayFacts Facts(AppSettings s, AgentStatus? agent = null, LicenseInfo? license = null) => new()
    {
        Settings = s, Overview = Running(agent != null), Agent = agent, License = license ?? new LicenseInfo { State = LicenseKind.Trial, DaysLeft = 7 },
    };

    private static TrayLine Named(IEnumerable<TrayLine> lines, string start) => lines.Single(l => l.Text.StartsWith(start, StringComparison.Ordinal));

    /// <summary>With nothing set up the menu offers to add, and Quit is the last line.</summary>
    [Fact]
    public void AnEmptySetUpOffersToAddAndEndsWithQuit()
    {
        var lines = TrayMenu.Build(Facts(new AppSettings()));

        Assert.Equal((TrayAct.Open, "add-share"), (Named(lines, "Add a NAS Folder").Act, Named(lines, "Add a NAS Folder").Arg));
        Assert.Equal("add-pair", Named(lines, "Add a Folder Pair").Arg);
        Assert.Equal("bastion-setup", Named(lines, "Set Up a Bastion").Arg);
        Assert.Equal(TrayAct.Quit, lines[^1].Act);
        Assert.DoesNotContain(lines.Zip(lines.Skip(1)), x => x.First.Separator && x.Second.Separator);
    }

    /// <summary>A mounted share opens its drive; one that isn't mounted mounts it, and Mount Now shows.</summary>
    [Fact]
    public void SharesOpenWhenMountedAndMountOtherwise()
    {
        var s = new AppSettings { Nas = { Host = "nas", Shares = [new() { Name = "Media", Drive = "Z" }, new() { Name = "Docs" }] } };
        var agent = new AgentStatus { UpdatedUtc = DateTime.UtcNow, Shares = [new("Media", @"\\nas\Media", "Z:", ShareState.Connected), new("Docs", @"\\nas\Docs", null, ShareState.NotConnected)] };

        var lines = TrayMenu.Build(Facts(s, agent));

        Assert.Equal((TrayAct.Folder, @"Z:\"), (Named(lines, "Media (Z:)").Act, Named(lines, "Media (Z:)").Arg));
        Assert.Equal((TrayAct.Mount, "nas\tDocs"), (Named(lines, "Docs — Not mounted").Act, Named(lines, "Docs — Not mounted").Arg));
        Assert.True(Named(lines, "Mount Now").Enabled);
    }

    /// <summary>A failed pair's submenu holds its acts, then its two folders; while it runs, Try Again and Sync wait.</summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void APairNeedingAttentionCarriesItsActsAndFolders(bool running)
    {
        // No PC folder: which cloud service holds one is read from the registry, which isn't here.
        var p = new Pair { Id = "p1", Name = "Docs", Local = "", Nas = @"\\nas\Docs" };
        var s = new AppSettings { Nas = { Host = "nas" }, FileSync = { Pairs = [p] } };
        var agent = new AgentStatus { UpdatedUtc = DateTime.UtcNow, RunningPairs = running ? ["p1"] : [] };
        var facts = Facts(s, agent) with
        {
            Facts = new Dictionary<string, PairFacts> { ["p1"] = new() { State = "error" } },
            Reasons = new Dictionary<string, string> { ["p1"] = "The last sync failed." },
        };

        var lines = TrayMenu.Build(facts);
        var pair = Named(lines, "Docs  ⇄  Docs");

        Assert.Equal("exclamationmark.triangle", pair.Icon);
        Assert.Equal(
            [(TrayAct.Open, "resolve:p1"), (TrayAct.Again, "p1"), (TrayAct.Clear, "p1"), (TrayAct.None, ""), (TrayAct.Folder, ""), (TrayAct.Folder, @"\\nas\Docs")],
            pair.Sub.Select(l => (l.Act, l.Arg)));
        Assert.Equal(!running, pair.Sub[1].Enabled);
        var sync = lines.Single(l => l.Act == TrayAct.SyncFiles);
        Assert.Equal((running ? "Syncing Files…" : "Sync Files Now", !running), (sync.Text, sync.Enabled));
    }

    /// <summary>Notes with a fault offer Resolve and Clear; notes switched off offer to be switched on.</summary>
    [Theory]
    [InlineData(true, "Paused", new[] { TrayAct.Open, TrayAct.Open, TrayAct.Clear, TrayAct.Folder, TrayAct.Folder, TrayAct.SyncNotes })]
    [InlineData(false, null, new[] { TrayAct.None, TrayAct.Folder, TrayAct.Folder, TrayAct.EnableNotes })]
    public void NotesOfferWhatCanBeDone(bool enabled, string? fault, TrayAct[] acts)
    {
        var s = new AppSettings { Notes = { Vault = @"C:\Vault", Nas = @"\\nas\Notes", Enabled = enabled } };
        var facts = Facts(s) with { Reasons = fault == null ? new Dictionary<string, string>() : new() { ["notes"] = fault } };

        var lines = TrayMenu.Build(facts);
        var notes = lines.SkipWhile(l => l.Text != "Notes Sync").Skip(1).TakeWhile(l => !l.Separator).ToList();

        Assert.Equal(acts, notes.Select(l => l.Act));
        if (fault != null) Assert.Equal(("resolve:notes", "notes"), (notes[1].Arg, notes[2].Arg));
    }

    /// <summary>Each licence state gives its rows, with the link that fits it.</summary>
    [Theory]
    [InlineData(LicenseKind.Trial, "", "NAS Sync Pro · free trial, 1 day left", "Buy License", "buy")]
    [InlineData(LicenseKind.Expired, "", "NAS Sync Basic: NAS Mount and one File Sync pair", "Get NAS Sync Pro", "buy")]
    [InlineData(LicenseKind.SubscriptionEnded, "business", "NAS Sync Basic: NAS Mount and one File Sync pair", "Renew Business", "business")]
    [InlineData(LicenseKind.UpdatesEnded, "license", "NAS Sync Basic: NAS Mount and one File Sync pair", "Buy Renewal Updates Key", "renew")]
    [InlineData(LicenseKind.Licensed, "license", "NAS Sync Pro", null, null)]
    public void EachLicenceStateGivesItsRows(LicenseKind state, string plan, string first, string? link, string? url)
    {
        var license = new LicenseInfo { State = state, Plan = plan, DaysLeft = 1, BuyUrl = "buy", RenewUrl = "renew", BusinessBuyUrl = "business" };

        var lines = TrayMenu.Build(Facts(new AppSettings(), null, license));
        var rows = lines.SkipWhile(l => l.Text != first).TakeWhile(l => !l.Separator).ToList();

        Assert.False(rows[0].Enabled);
        if (link == null) { Assert.Single(rows); return; }
        Assert.Equal((TrayAct.Web, url), (Named(rows, link).Act, Named(rows, link).Arg));
        Assert.Equal((TrayAct.Open, "license"), (rows[^1].Act, rows[^1].Arg));
    }

    /// <summary>The tip says every part, and is shortened to fit NotifyIcon's 127 characters.</summary>
    [Theory]
    [InlineData(10, "NAS Sync: ", "File Sync: ")]
    [InlineData(13, "NAS Sync: ", "Files: ")]
    [InlineData(16, "NAS Sync\n", "Files: ")]
    [InlineData(60, "NAS Sync\n", "Files: ")]
    public void TheTipIsShortenedToFit(int wordsLong, string starts, string files)
    {
        var words = new Light(new string('x', wordsLong), Tone.Good);
        var o = new Overview(words, words, words, words, [], true) { Notes = words };

        var tip = TrayMenu.Tip(new AgentStatus(), o);

        Assert.StartsWith(starts, tip);
        Assert.Contains("\n" + files, tip);
        Assert.True(tip.Length <= TrayMenu.TipLength);
        Assert.Equal(wordsLong == 60, tip.EndsWith('…'));
    }

    /// <summary>The icon shows work while a pair or the notes run, or a mount check reaches shares that aren't mounted.</summary>
    [Theory]
    [InlineData(false, true, false, ShareState.Connected, true)]
    [InlineData(true, true, false, ShareState.Connected, false)]
    [InlineData(false, false, true, ShareState.Connected, false)]
    [InlineData(false, false, true, ShareState.NotConnected, true)]
    [InlineData(false, false, true, ShareState.Off, false)]
    public void BusyWhileSomethingRuns(bool stopped, bool pair, bool checking, ShareState share, bool busy)
    {
        var agent = new AgentStatus
        {
            Stopped = stopped, RunningPairs = pair ? ["p1"] : [], MountChecking = checking,
            Shares = [new("Media", @"\\nas\Media", null, share)],
        };

        Assert.Equal(busy, TrayMenu.Busy(agent));
        Assert.False(TrayMenu.Busy(null));
    }

    /// <summary>The menu goes up and to the left of the click, and stays inside the screen where that doesn't fit.</summary>
    [Theory]
    [InlineData(1900, 1060, 1600, 660)]
    [InlineData(100, 1060, 100, 660)]
    [InlineData(100, 50, 100, 50)]
    public void TheMenuIsPlacedBesideTheClickOnScreen(int x, int y, int left, int top)
    {
        var at = TrayMenu.Place(new Point(x, y), new Size(300, 400), new Rectangle(0, 0, 1920, 1080));

        Assert.Equal(new Point(left, top), at);
    }
}
