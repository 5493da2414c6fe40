/*
 * Tests of how PairRunner hands a pair to the engine: the arguments it builds for each kind of
 * pair, read back the way the engine process reads them (EngineHost.Options, then
 * SyncOptions.Parse); a pair with a folder missing waiting as unavailable; a run the last process
 * left going closed as stopped; a run's figures kept under its pair's id; and the exit code of a run whose
 * engine said nothing.
 */
using NasSync.Core;
using NasSync.Core.Sync;
using NasSync.Engine;

namespace NasSync.Tests;

/// <summary>The engine's arguments for a pair, and a run's exit code.</summary>
public class PairRunnerTests
{
    private const string Pc = @"C:\Users\Ann\Documents";
    private const string Nas = @"\\nas\home\Documents";
    private static readonly string Archive = Path.Combine(Path.GetTempPath(), "nassync-runner-" + Guid.NewGuid().ToString("N"));

    private static SyncOptions Parsed(Pair p, PassStart how = PassStart.Ordinary, IReadOnlyList<string>? paths = null)
    {
        var (switches, profile) = DefaultIgnores.ForEngine(p.Excludes, [], Archive, p.Id, null);
        var args = PairRunner.Arguments(p, Archive, how, switches, profile, [], paths, null, null, "run.own", "2026-01-02");
        var o = EngineHost.Options(args, out var own);
        Assert.Equal("run.own", own);
        Assert.Equal([Pc, Nas], o.Roots);
        Assert.Equal(Archive, o.ArchiveDir);
        return o;
    }

    /// <summary>Two-way takes the newer version and keeps the other as a conflict copy; nothing is forced.</summary>
    [Fact]
    public void ATwoWayPairPrefersTheNewerAndKeepsConflicts()
    {
        var o = Parsed(new Pair { Local = Pc + " ", Nas = Nas, Mode = PairModes.Both });

        Assert.IsType<Prefer.Newer>(o.Prefer);
        Assert.True(o.CopyOnConflict);
        Assert.Null(o.Force);
        Assert.Empty(o.NoDeletion);
        Assert.Equal("2026-01-02", o.Today);
    }

    /// <summary>A mirror forces its source; the keep modes and Move never delete on the receiving side.</summary>
    [Theory]
    [InlineData(PairModes.ToNas, 0, "")]
    [InlineData(PairModes.ToNasKeep, 0, "1")]
    [InlineData("to-nas-move-7", 0, "1")]
    [InlineData(PairModes.ToPc, 1, "")]
    [InlineData(PairModes.ToPcKeep, 1, "0")]
    public void AMirrorForcesItsSource(string mode, int force, string kept)
    {
        var o = Parsed(new Pair { Local = Pc, Nas = Nas, Mode = mode });

        Assert.Equal(force, o.Force);
        Assert.Null(o.Prefer);
        Assert.Equal(kept, string.Concat(o.NoDeletion.Order()));
    }

    /// <summary>Excludes become ignores, a pass that puts the folders together deletes on neither side, and paths go as -path.</summary>
    [Fact]
    public void APairsExcludesAndPassReachTheEngine()
    {
        var p = new Pair { Local = Pc, Nas = Nas, Mode = PairModes.ToNas, Excludes = ["*.tmp", @"Photos\Raw"] };

        var o = Parsed(p, PassStart.Together, ["Photos/2024"]);

        Assert.True(o.Ignores.Matches("a.tmp", "x/a.tmp"));
        Assert.True(o.Ignores.Matches("raw", "photos/raw"));
        Assert.False(o.Ignores.Matches("raw", "raw"));
        Assert.True(o.Together);
        Assert.Equal([0, 1], o.NoDeletion.Order());
        Assert.Equal(["Photos/2024"], o.Paths);
    }

    /// <summary>Too many excludes for the command line go in a profile in the records folder, which the engine finds there.</summary>
    [Fact]
    public void ManyExcludesReachTheEngineThroughAProfile()
    {
        var excludes = Enumerable.Range(0, 400).Select(i => $"folder-with-a-long-name-{i:000}/*.bak").ToList();

        var p = new Pair { Local = Pc, Nas = Nas, Mode = PairModes.Both, Excludes = excludes };

        var o = Parsed(p);

        Assert.True(File.Exists(Path.Combine(Archive, DefaultIgnores.ProfileName(p.Id) + ".prf")));
        Assert.True(o.Ignores.Matches("a.bak", "folder-with-a-long-name-399/a.bak"));
    }

    /// <summary>What a runner tells of its runs.</summary>
    private sealed class Told : IPairEvents
    {
        public List<string> Changes { get; } = [];
        public void StateChanged(Pair pair, string from, string to, string title, string message) => Changes.Add($"{from} -> {to}");
    }

    private static (PairRunner Runner, Told Told, string Dir) Runner(string? engine = null)
    {
        var dir = DataFolder.NewTemporary("runner");
        var told = new Told();
        var runner = new PairRunner(new PairFiles(Path.Combine(dir, "Pairs")), new SafetyCheck(Path.Combine(dir, "Safety")),
            engine ?? "true --engine", Path.Combine(dir, "Records"), Path.Combine(dir, "sync.log"), told);
        return (runner, told, dir);
    }

    /// <summary>A pair whose NAS folder isn't there waits as unavailable, says why in the log, and the engine isn't started;
    /// once it is there the engine runs, and one that ends without a result ends the run as fatal.</summary>
    [Fact]
    public void APairWithAFolderMissingWaitsAsUnavailable()
    {
        var (runner, told, dir) = Runner();
        var p = new Pair { Name = "Docs", Local = dir, Nas = Path.Combine(dir, "gone"), Mode = PairModes.Both };

        int rc = new FileSyncJob(runner).Run([p], new AppSettings(), CancellationToken.None);

        Assert.Equal(1, rc);
        Assert.Equal(PairStates.Unavailable, runner.Files.State(p.Id));
        Assert.Equal(["new -> unavailable"], told.Changes);
        Assert.Equal(1, runner.Files.Last(p.Id)?.Exit);
        Assert.Equal("", runner.Files.Phase(p.Id));
        Assert.Contains("[Docs] a folder is unavailable (" + p.Nas + "). Skipping.", File.ReadAllText(runner.MainLog));
        Assert.False(File.Exists(runner.Files.RunLog(p.Id)));
        Directory.CreateDirectory(p.Nas);
        Assert.Equal(EngineHost.Fatal, new FileSyncJob(runner).Run([p], new AppSettings(), CancellationToken.None));
    }

    /// <summary>A run's figures are kept under its pair's id, where the busy hours look them up.</summary>
    [Fact]
    public void ARunsFiguresAreFoundByItsPairsId()
    {
        var engine = Path.Combine(DataFolder.NewTemporary("engine"), "engine.sh");
        File.WriteAllText(engine, "echo 'r {\"FilesCopied\":1,\"BytesCopied\":5}'\n");
        var (runner, _, dir) = Runner("/bin/sh " + engine);
        runner.Stats = new RunStats(Path.Combine(dir, "filesync.csv"));
        var p = new Pair { Name = "Docs", Local = Directory.CreateDirectory(Path.Combine(dir, "pc")).FullName,
            Nas = Directory.CreateDirectory(Path.Combine(dir, "nas")).FullName, Mode = PairModes.Both };

        runner.Run(p, new AppSettings(), CancellationToken.None, null);

        Assert.Equal(1, Assert.Single(BusyPairs.HoursFromStats(runner.Stats.Since(DateTime.MinValue)!, p.Id)).Runs);
    }

    /// <summary>A run the last process left going joins the main log as a stopped one, and the pair no longer reads as running.</summary>
    [Fact]
    public void ARunCutShortIsClosedAsStopped()
    {
        var (runner, _, _) = Runner();
        runner.Files.SetPhase("p1", "syncing");
        File.WriteAllText(runner.Files.RunLog("p1"), "2026-01-02 10:00:00 [p1] starting two-way\n[BGN] Copying a\n");
        runner.Files.SetPhase("p2", "checking");
        var end = new DateTime(2026, 1, 2, 10, 5, 0, DateTimeKind.Utc);

        var closed = runner.EndCutShort(id => id == "p1" ? end : null).OrderBy(c => c.Id).ToList();

        Assert.Equal([("p1", "p1", true), ("p2", "p2", false)], closed);
        Assert.Equal((new DateTimeOffset(end).ToUnixTimeSeconds(), PairRunner.Cancelled), runner.Files.Last("p1"));
        Assert.Empty(runner.Files.Phased());
        Assert.Contains("[BGN] Copying a\n", File.ReadAllText(runner.MainLog));
        Assert.EndsWith("[p1] finished (exit 143)\n", File.ReadAllText(runner.MainLog));
    }
}
