/*
 * Tests of the sync record (ArchiveFile): it reads back the tree it wrote, refuses a damaged file,
 * and is named by the two roots in order whatever their spelling.
 */
using NasSync.Engine;

namespace NasSync.Tests;

/// <summary>The record file.</summary>
public class EngineRecordTests
{
    private static ANode Tree()
    {
        var root = new ANode(Kind.Dir);
        var docs = new ANode(Kind.Dir);
        root.Kids!["docs"] = docs;
        root.Kids["link"] = new ANode(Kind.Link) { Link = @"..\elsewhere" };
        docs.Kids!["é.txt"] = new ANode(Kind.File)
        {
            Size = 1234,
            Fp = new FP(0x0102030405060708, 0xF0E0D0C0B0A09080),
            Times = [1_700_000_000, 1_700_000_001],
            Stamps = [new Stamp(1_700_000_000, 123_456_700, 42), default],
        };
        return root;
    }

    [Fact]
    public void ARecordReadsBackAsItWasWritten()
    {
        var path = Path.Combine(DataFolder.NewTemporary("record"), "ne0");

        Assert.True(ArchiveFile.Save(Tree(), path));
        var back = ArchiveFile.Load(path);

        Assert.NotNull(back);
        Assert.Equal(["docs", "link"], back.Kids!.Keys.Order());
        Assert.Equal(@"..\elsewhere", back.Kids["link"].Link);
        var file = back.Kids["docs"].Kids!["é.txt"];
        Assert.Equal((Kind.File, 1234L, new FP(0x0102030405060708, 0xF0E0D0C0B0A09080)), (file.Kind, file.Size, file.Fp));
        Assert.Equal([1_700_000_000L, 1_700_000_001L], file.Times);
        Assert.Equal([new Stamp(1_700_000_000, 123_456_700, 42), default], file.Stamps);
        Assert.False(File.Exists(path + ".new"));
    }

    /// <summary>A changed byte, a file too short to hold a tree, or an entry kind that has no place in a record each make the record unreadable.</summary>
    [Theory]
    [InlineData("flip")]
    [InlineData("short")]
    [InlineData("special")]
    public void ADamagedRecordIsRefused(string damage)
    {
        var path = Path.Combine(DataFolder.NewTemporary("record"), "ne0");
        var tree = Tree();
        if (damage == "special") tree.Kids!["dev"] = new ANode(Kind.Special);
        ArchiveFile.Save(tree, path);
        var bytes = File.ReadAllBytes(path);
        if (damage == "flip") bytes[13] ^= 1;   // a letter of "docs", which only the digest tells
        if (damage == "short") bytes = bytes[..36];
        File.WriteAllBytes(path, bytes);

        Assert.Null(ArchiveFile.Load(path));
    }

    /// <summary>The record is named by both roots in order, whatever their spelling.</summary>
    [Fact]
    public void TheRecordIsNamedByBothRootsInOrder()
    {
        var name = ArchiveFile.PathFor("r", [@"C:\Sync\Docs", @"\\nas\home\Docs"]);

        Assert.Equal(name, ArchiveFile.PathFor("r", ["c:/sync/docs/", @"\\NAS\home\.\Docs\"]));
        Assert.NotEqual(name, ArchiveFile.PathFor("r", [@"\\nas\home\Docs", @"C:\Sync\Docs"]));
        Assert.Matches("^ne[0-9a-f]{16}$", Path.GetFileName(name));
    }
}
