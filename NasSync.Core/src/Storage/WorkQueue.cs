/*
 * WorkQueue is the work a shared walk begins with: the caller seeds it with the root, and
 * SharedWalk.Run takes it as the first items of its own shared list of folders still to go
 * into (the private queue the pool's threads pull from).
 */
using System.Collections;

namespace NasSync.Core.Storage;

/// <summary>The work a walk starts from, seeded with its first item.</summary>
public sealed class WorkQueue<T> : IEnumerable<T>
{
    /// <summary>The work waiting, in the order it was put in.</summary>
    private readonly List<T> _items;

    /// <summary>A queue holding only <c>first</c>, where the walk begins.</summary>
    public WorkQueue(T first) => _items = [first];

    /// <summary>The work waiting, first put in first.</summary>
    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
