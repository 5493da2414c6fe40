/*
 * ValueArray is a fixed list of values written out in place (a chart's legend, say): the items
 * given to its constructor, read back in order and never changed.
 */
using System.Collections;

namespace NasSync.Core;

/// <summary>A fixed, read-only list of the values it was made with.</summary>
public sealed class ValueArray<T>(params T[] items) : IReadOnlyList<T>
{
    /// <summary>A copy of the values, so the caller's array can't change them.</summary>
    private readonly T[] _items = [.. items];

    public T this[int index] => _items[index];

    public int Count => _items.Length;

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
