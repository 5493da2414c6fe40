/*
 * A read-only list that equals another holding the same items in the same order, so a record
 * carrying one (Overview.Sections) compares by what it holds.
 */
using System.Collections;

namespace NasSync.Core.Status;

/// <summary>
/// A fixed list with value equality.
/// </summary>
public sealed class ZList<T> : IReadOnlyList<T>, IEquatable<ZList<T>>
{
    private readonly T[] _items;

    /// <summary>A list of these items, copied.</summary>
    public ZList(IEnumerable<T> items) => _items = items.ToArray();

    public T this[int index] => _items[index];

    public int Count => _items.Length;

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();

    /// <summary>True for a list with equal items in the same order.</summary>
    public bool Equals(ZList<T>? other) => other is not null && _items.SequenceEqual(other._items);

    public override bool Equals(object? obj) => obj is ZList<T> other && Equals(other);

    public override int GetHashCode()
    {
        HashCode hash = new();
        foreach (T item in _items)
        {
            hash.Add(item);
        }
        return hash.ToHashCode();
    }
}
