/*
 * Tests of the Fill & Spill rules the runs rest on: what the moved list covers, how it is kept,
 * which limits are allowed, a path named exactly for the engine, and the byte comparison.
 */
using NasSync.Core;
using NasSync.Core.Sync;
using NasSync.Engine;

namespace NasSync.Tests;

/// <summary>FillSpill's rules.</summary>
public class FillSpillTests
{
    private static string Temp() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "nassync-spill-" + Guid.NewGuid().ToString("N"))).FullName;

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
        var files = new PairFiles(Temp());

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
    [Theory]
    [InlineData("a+b (1)/[x].txt", "aab 1/x.txt")]
    [InlineData("c#/x.y", "c#/xzy")]
    public void APathAsARegexNamesItAlone(string path, string other)
    {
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
        var dir = Temp();
        var one = Path.Combine(dir, "one");
        var two = Path.Combine(dir, "two");
        File.WriteAllText(one, a);
        if (b is not null) File.WriteAllText(two, b);

        Assert.Equal(same, FillSpill.Compared(one, two));
    }
}
