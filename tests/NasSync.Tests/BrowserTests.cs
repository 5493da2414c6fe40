/*
 * The file browser's own work on a temporary folder: listing with and without hidden items, copying
 * and moving through TransferWorker with a name clash answered each way, and a target it refuses.
 */
using NasSync.Core.Browser;

namespace NasSync.Tests;

public sealed class BrowserTests : IDisposable
{
    private readonly string _root = DataFolder.NewTemporary("browser");

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Parent folders are created first, so a nested name such as "from/D/b.txt" works; the default
    /// text "x" is one byte, which the listing test's size check depends on.
    /// </summary>
    private string Put(string rel, string text = "x")
    {
        var path = Path.Combine(_root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Runs the operations to the end and returns its failure messages as a list; progress reports
    /// are ignored, and MoveAside is replaced so that each file set aside is recorded by name in
    /// aside and then deleted.
    /// </summary>
    private static List<string> Run(List<TransferWorker.Op> ops, bool move, List<string>? aside = null)
    {
        var worker = new TransferWorker(ops, move, true, new TransferControl(), (_, _, _, _, _, _) => { })
        {
            MoveAside = p => { aside?.Add(Path.GetFileName(p)); File.Delete(p); },
        };
        worker.Run();
        return worker.Failures.ToList();
    }

    [Fact]
    public void ListingLeavesHiddenOutUnlessAskedAndSaysWhyAFolderCantBeRead()
    {
        Put("a.txt"); Put(".hidden"); Directory.CreateDirectory(Path.Combine(_root, "Sub"));

        // Without hidden items ".hidden" is left out; ordinal ordering makes the check independent
        // of listing order.
        var (items, _, error) = BrowserFiles.List(_root, false);
        Assert.Null(error);
        Assert.Equal(["Sub", "a.txt"], items.Select(i => i.Name).Order(StringComparer.Ordinal));
        Assert.True(items.Single(i => i.Name == "Sub").Browsable);
        // Size 1 comes from the one-byte "x" that Put writes.
        Assert.Equal(1, items.Single(i => i.Name == "a.txt").Size);
        Assert.Contains(BrowserFiles.List(_root, true).Items, i => i.Name == ".hidden" && i.Hidden);

        // A folder that doesn't exist gives no items and an error message rather than an
        // exception.
        var missing = BrowserFiles.List(Path.Combine(_root, "gone"), true);
        Assert.Empty(missing.Items);
        Assert.NotNull(missing.Error);
    }

    [Fact]
    public void CopyKeepsBothOrReplacesOnAClash()
    {
        var src = Put("from/a.txt", "new");
        Put("from/D/b.txt", "b");
        var to = Path.Combine(_root, "to");
        Put("to/a.txt", "old");

        // Keep Both: the clash takes a free name; the folder goes in whole.
        var failures = Run([new(src, Path.Combine(to, BrowserFiles.UniqueName("a.txt", to)), false),
                            new(Path.Combine(_root, "from", "D"), Path.Combine(to, "D"), false)], false);
        Assert.Empty(failures);
        Assert.Equal("old", File.ReadAllText(Path.Combine(to, "a.txt")));
        // "a.txt" already exists in the target, so UniqueName gives "a 2.txt", and the old file
        // keeps its content.
        Assert.Equal("new", File.ReadAllText(Path.Combine(to, "a 2.txt")));
        Assert.Equal("b", File.ReadAllText(Path.Combine(to, "D", "b.txt")));
        Assert.True(File.Exists(src));

        // Replace: what was there goes aside first, and no partial copy is left behind.
        var aside = new List<string>();
        Assert.Empty(Run([new(src, Path.Combine(to, "a.txt"), true)], false, aside));
        Assert.Equal(["a.txt"], aside);
        Assert.Equal("new", File.ReadAllText(Path.Combine(to, "a.txt")));
        // No file whose name starts with ".nassync-partial-" may remain in the target after the
        // copy.
        Assert.DoesNotContain(Directory.GetFiles(to), f => Path.GetFileName(f).StartsWith(".nassync-partial-"));
    }

    [Fact]
    public void MoveTakesTheSourceAwayAndAClashWithoutReplaceFails()
    {
        var src = Put("from/a.txt", "moved");
        Put("to/a.txt", "there");
        var to = Path.Combine(_root, "to");

        // A move onto an existing name without replace gives one failure and changes neither file.
        var failures = Run([new(src, Path.Combine(to, "a.txt"), false)], true);
        Assert.Single(failures);
        Assert.True(File.Exists(src));
        Assert.Equal("there", File.ReadAllText(Path.Combine(to, "a.txt")));

        // With a free name the move succeeds, and the source is gone afterwards.
        Assert.Empty(Run([new(src, Path.Combine(to, "b.txt"), false)], true));
        Assert.False(File.Exists(src));
        Assert.Equal("moved", File.ReadAllText(Path.Combine(to, "b.txt")));
    }

    [Fact]
    public void AFolderIsRefusedAsItsOwnTarget()
    {
        Put("D/a.txt");
        var folder = Path.Combine(_root, "D");

        // The target lies inside the folder being moved, so the run refuses it: one failure, the
        // folder's file stays, and no "Sub" folder is created.
        var failures = Run([new(folder, Path.Combine(folder, "Sub", "D"), false)], true);

        Assert.Contains("inside itself", Assert.Single(failures));
        Assert.True(File.Exists(Path.Combine(folder, "a.txt")));
        Assert.False(Directory.Exists(Path.Combine(folder, "Sub")));
    }
}
