/*
 * Tests that the engine's record of its own changes (OwnChanges) reads back through the core's
 * reader of that file (OwnRecord), so the folder watchers can tell the engine's changes from the user's.
 */
using NasSync.Core.Sync;
using NasSync.Engine;

namespace NasSync.Tests;

/// <summary>The engine's own-changes record, as the core reads it.</summary>
public class EngineOwnTests
{
    /// <summary>Each announcement reaches the reader for its side, with its kind, size and path, in order.</summary>
    [Fact]
    public void OwnChangesReadBackForTheirSide()
    {
        using var record = new OwnRecord();
        record.Begins();
        var own = new OwnChanges(record.File);
        own.Put(1, "Docs/a b.txt", 42);
        own.Come(0, "c (conflict).txt");
        own.Go(1, "old.txt");
        own.Done();
        own.NotDone(1, "old.txt");
        var seen = new List<OwnChange>();

        Assert.True(record.Each(1, (change, _) => seen.Add(change)));
        Assert.Equal([new('P', 42, "Docs/a b.txt"), new('D', 0, "old.txt"), new('X', 0, "old.txt")], seen);
        Assert.True(own.Kept);
    }

    /// <summary>Each run of the engine opens its own fold: a window whose run never started reads as not whole.</summary>
    [Fact]
    public void EveryRunMarksItsStart()
    {
        using var record = new OwnRecord();
        record.Begins();
        record.Begins();
        new OwnChanges(record.File).Put(0, "a", 1);

        Assert.False(record.Each(0, (_, _) => { }));
        new OwnChanges(record.File);
        Assert.True(record.Each(0, (_, _) => { }));
    }
}
