/*
 * Tests of the Fill & Spill rules the runs rest on: what the moved list covers, how it is kept,
 * which limits are allowed, a path named exactly for the engine, and the byte comparison; which
 * files a spill takes, and what a spill run records read back as the window reads it.
 */
using NasSync.Core;
using NasSync.Core.Sync;
using NasSync.Engine;

namespace NasSync.Tests;

/// <summary>FillSpill's rules.</summary>
public class FillSpillTests
{
    /// <summary>A moved folder covers what is in it, in any case, but not its neighbours or its parent.</summary>
    [Theory]
    [InlineData("Photos/2020/a.jpg", true)]
    [InlineData("photos/2020", true)]
    [InlineData("Photos/2021/a.jpg", false)]
    [InlineData("Photos", false)]
    public void AMovedFolderCoversWhatIsInIt(string rel, bool moved)
    {
        Assert.Equal(moved, FillSpill.IsMoved(rel, PathSync.Keys(["Photos/2020"])));
    }

    /// <summary>Noting a path adds it once: one already covered isn't added again.</summary>
    [Fact]
    public void NotingMovedPathsKeepsOneListOfThem()
    {
        var files = new PairFiles(DataFolder.NewTemporary("spill"));

        Assert.True(FillSpill.NoteMoved(files, "p", "A/b"));
        Assert.True(FillSpill.NoteMoved(files, "p", "a/B/c.txt"));
        Assert.True(FillSpill.NoteMoved(files, "p", "C"));

        Assert.Equal(["A/b", "C"], FillSpill.MovedList(files, "p"));
        Assert.Equal(2, files.MovedCount("p"));
    }

    [Theory]
    [InlineData("", PairModes.ToPc, false)]
    [InlineData("10:2", PairModes.Both, false)]
    [InlineData("10:2", PairModes.ToNas, false)]
    [InlineData("10:2", PairModes.ToPc, true)]
    [InlineData("10:2", "to-nas-move-7", true)]
    [InlineData("0:0", PairModes.Both, true)]
    [InlineData("5:5", PairModes.Both, true)]
    [InlineData("5", PairModes.Both, true)]
    [InlineData("5:-1", PairModes.Both, true)]
    public void ALimitIsTwoSizesOnAPairThatCopiesToTheNas(string limit, string mode, bool refused)
    {
        Assert.Equal(refused, FillSpill.LimitError(limit, mode) is not null);
    }

    /// <summary>A path written as a regex names that path alone, whatever characters it holds.</summary>
    [Fact]
    public void APathAsARegexNamesItAlone()
    {
        string path = "a+b (1)/[x].txt", other = "aab 1/x.txt";
        var set = new IgnoreSet();
        set.Add("Regex " + FillSpill.RegexLiteral(path));

        Assert.True(set.Matches(Names.Fold(Path.GetFileName(path)), Names.Fold(path)));
        Assert.False(set.Matches(Names.Fold(Path.GetFileName(other)), Names.Fold(other)));
    }

    /// <summary>Same bytes compare true; other bytes or another length false; a missing file settles nothing.</summary>
    [Theory]
    [InlineData("abc", "abc", true)]
    [InlineData("abc", "abd", false)]
    [InlineData("abc", "abcd", false)]
    [InlineData("abc", null, null)]
    public void TwoFilesCompareByTheirBytes(string a, string? b, bool? same)
    {
        var dir = DataFolder.NewTemporary("spill");
        var one = Path.Combine(dir, "one");
        var two = Path.Combine(dir, "two");
        File.WriteAllText(one, a);
        if (b is not null) File.WriteAllText(two, b);

        Assert.Equal(same, FillSpill.Compared(one, two));
    }

    /// <summary>A spill takes the oldest files until the folder is under its limit, none changed in the last day; too few of those is RecentOnly.</summary>
    [Theory]
    [InlineData(250, "a,b", false)]
    [InlineData(50, "a,b,c", true)]
    [InlineData(400, "", false)]
    public void ASpillTakesTheOldestFilesADayOld(long limit, string taken, bool recentOnly)
    {
        const long now = 10_000_000;
        SyncedFile F(string rel, long age) => new(0, rel, rel, 100, FileAttributes.Normal, now - age);

        var (take, recent) = FillSpill.Pick([F("c", 2 * 86400), F("d", 3600), F("a", 5 * 86400), F("b", 3 * 86400)], 400, limit, now);

        Assert.Equal(taken, string.Join(',', take.Select(f => f.Rel)));
        Assert.Equal(recentOnly, recent);
    }

    /// <summary>A spill's days read back in order, a later run adding to its day, and the last week summed over the days it covers.</summary>
    [Fact]
    public void ASpillsDaysReadBackAsTheWindowShowsThem()
    {
        var files = new PairFiles(DataFolder.NewTemporary("spill"));
        var today = DateOnly.FromDateTime(DateTime.Now);
        FillSpill.AddDay(files, "p", today.AddDays(-2), 100, 0, 0, 900);
        FillSpill.AddDay(files, "p", today, 50, 300, 2, 700);
        FillSpill.AddDay(files, "p", today, 10, 200, 1, 500);
        FillSpill.AddDay(files, "p", today.AddDays(-20), 5, 5, 1, 1000);

        var days = FillSpill.Days(files, "p");

        Assert.Equal([today.AddDays(-20), today.AddDays(-2), today], days.Select(d => d.Day));
        Assert.Equal(new SpillDay(today, 60, 500, 3, 500), days[^1]);
        Assert.Equal((160d, 500d, 3, 7), FillSpill.Recent(days));
        Assert.Equal((160d, 500d, 3, 3), FillSpill.Recent(days[1..]));
    }

    /// <summary>A spilled file's log line reads back with its day, pair, size and ending, and one drive's lines are picked out of the log.</summary>
    [Fact]
    public void ASpilledFilesLineReadsBack()
    {
        var at = new DateTime(2026, 3, 4, 12, 0, 0, DateTimeKind.Utc);
        var photos = FillSpill.SpilledLine(at, "Photos", 3 << 20, "2020/a b.JPG");
        var log = photos + "\n" + FillSpill.SpilledLine(at, "Docs", 2048, "x.txt") + "\n";

        var read = SpillData.Spilled(log, "2026-01-01");

        Assert.Equal([new SpilledFile(at.ToLocalTime().ToString("yyyy-MM-dd"), "Photos", 3 << 20, "jpg"), new SpilledFile(at.ToLocalTime().ToString("yyyy-MM-dd"), "Docs", 2048, "txt")], read);
        Assert.Equal(photos + "\n", FillSpill.SpilledLines(log, "Photos"));
    }

    /// <summary>The spill runs saved read back oldest first, for the pairs asked for only.</summary>
    [Fact]
    public void SpillRunsReadBackForThePairsAsked()
    {
        var file = FillSpill.RunsFile(DataFolder.NewTemporary("spill"));
        FillSpill.SaveRun(file, new SpillRunStat(DateTimeOffset.FromUnixTimeSeconds(2000), 10, 2, 300, 0, 0, "b"));
        FillSpill.SaveRun(file, new SpillRunStat(DateTimeOffset.FromUnixTimeSeconds(1000), 5, 1, 100, 50, 1, "a"));
        FillSpill.SaveRun(file, new SpillRunStat(DateTimeOffset.FromUnixTimeSeconds(1500), 5, 1, 100, 0, 0, "c"));

        var runs = FillSpill.Runs(file, ["a", "b"]);

        Assert.Equal(["a", "b"], runs.Select(r => r.Pair));
        Assert.Equal(new SpillRunStat(DateTimeOffset.FromUnixTimeSeconds(1000), 5, 1, 100, 50, 1, "a"), runs[0]);
    }
}
