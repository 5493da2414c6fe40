/*
 * Tests of the engine's command line (SyncOptions.Parse): the roots and their order, the side
 * options named by root, backups, -path, profile lines and refused options.
 */
using NasSync.Engine;

namespace NasSync.Tests;

/// <summary>The engine's command-line options.</summary>
public class EngineOptionsTests
{
    private const string Pc = @"C:\Users\Ann\Documents";
    private const string Nas = @"\\nas\home\Documents";

    /// <summary>Options may come before, between and after the roots; the first root is side 0 (this PC).</summary>
    [Fact]
    public void RootsKeepTheirOrderAmongOptions()
    {
        var o = SyncOptions.Parse(["-batch", Pc, "-retry", "3", Nas, "-together"]);

        Assert.Equal([Pc, Nas], o.Roots);
        Assert.Equal(3, o.Retry);
        Assert.True(o.Together);
    }

    [Fact]
    public void OtherThanTwoOrThreeWordsIsRefused()
    {
        var e = Assert.Throws<ArgumentException>(() => SyncOptions.Parse([Pc]));
        Assert.Equal("give two folders to synchronize", e.Message);
    }

    /// <summary>-prefer, -force and -nodeletion name a root in any spelling of it, and pick its side.</summary>
    [Fact]
    public void SideOptionsFindTheirRootInAnySpelling()
    {
        var o = SyncOptions.Parse([Pc, Nas, "-prefer", "//NAS/home/Documents/", "-force", @"c:\users\ann\.\documents", "-nodeletion", Nas]);

        Assert.Equal(new Prefer.Root(1), o.Prefer);
        Assert.Equal(0, o.Force);
        Assert.Equal([1], o.NoDeletion);
        Assert.IsType<Prefer.Newer>(SyncOptions.Parse([Pc, Nas, "-prefer", "newer"]).Prefer);
        Assert.Throws<ArgumentException>(() => SyncOptions.Parse([Pc, Nas, "-nodeletion", @"D:\Other"]));
    }

    /// <summary>Backups need a folder and a pattern; the count falls back to 2, and a negative one to 0.</summary>
    [Theory]
    [InlineData(new[] { "-backup", "Name *" }, -1)]
    [InlineData(new[] { "-backupdir", @"D:\v" }, -1)]
    [InlineData(new[] { "-backup", "Name *", "-backupdir", @"D:\v", "-maxbackups", "10" }, 10)]
    [InlineData(new[] { "-backup", "Name *", "-backupdir", @"D:\v", "-maxbackups", "ten" }, 2)]
    [InlineData(new[] { "-backup", "Name *", "-backupdir", @"D:\v", "-maxbackups", "-4" }, 0)]
    public void BackupsNeedAFolderAndAPattern(string[] options, int kept)
    {
        var o = SyncOptions.Parse([Pc, Nas, .. options]);

        Assert.Equal(kept, o.Backup?.MaxBackups ?? -1);
        if (o.Backup is { } b) Assert.True(b.Patterns.Matches("report.docx", "a/report.docx"));
    }

    /// <summary>-path is turned into a '/' path inside the roots; one that leaves them is refused.</summary>
    [Theory]
    [InlineData(@"./a\b/", "a/b")]
    [InlineData("/a", null)]
    [InlineData("a/../b", null)]
    [InlineData("C:x", null)]
    [InlineData("./", null)]
    public void PathMustStayInsideTheRoots(string path, string? clean)
    {
        if (clean is null) Assert.Throws<ArgumentException>(() => SyncOptions.Parse([Pc, Nas, "-path", path]));
        else Assert.Equal([clean], SyncOptions.Parse([Pc, Nas, "-path", path]).Paths);
    }

    [Theory]
    [InlineData("-delete", "unknown option -delete")]
    [InlineData("-archivedir", "option -archivedir needs a value")]
    public void UnknownOrUnfinishedOptionsAreRefused(string option, string message)
    {
        var e = Assert.Throws<ArgumentException>(() => SyncOptions.Parse([Pc, Nas, option]));
        Assert.Equal(message, e.Message);
    }

    /// <summary>
    /// Three words are a profile and the two roots. The profile, in the record folder, adds ignore and
    /// leave lines, follows includes (with or without .prf) and skips comments.
    /// </summary>
    [Fact]
    public void ProfileAddsIgnoresAndLeavesFromItsLines()
    {
        var dir = DataFolder.NewTemporary("options");
        File.WriteAllText(Path.Combine(dir, "pair.prf"), "# ignore = Name *.doc\ninclude more\nignore = Name *.tmp\r\nleave = Path Users/*/NTUSER.DAT\n");
        File.WriteAllText(Path.Combine(dir, "more.prf"), "ignore = BelowPath cache\n");

        var o = SyncOptions.Parse(["pair", Pc, Nas, "-archivedir", dir]);

        Assert.Equal([Pc, Nas], o.Roots);
        Assert.True(o.Ignores.Matches("a.tmp", "x/a.tmp"));
        Assert.True(o.Ignores.Matches("b", "cache/b"));
        Assert.False(o.Ignores.Matches("a.doc", "a.doc"));
        Assert.Equal(["Path Users/*/NTUSER.DAT"], o.Leave);
        Assert.True(o.Ignores.Matches("ntuser.dat", "users/ann/ntuser.dat"));
        Assert.Throws<ArgumentException>(() => SyncOptions.Parse(["nothere", Pc, Nas, "-archivedir", dir]));
    }
}
