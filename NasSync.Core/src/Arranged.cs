/*
 * The order a person arranged by dragging, for the pairs and the shares: InOrder lays items out by
 * a saved list of keys, Moves says whether a drop changes anything, and Move works out the saved
 * list after a drop. A drop is an insertion point among the keys shown, from 0 (before the first)
 * to their count (after the last). Keys are compared exactly, as the callers build them.
 */
namespace NasSync.Core;

/// <summary>An order arranged by hand, kept as a list of keys.</summary>
public static class Arranged
{
    /// <summary>
    /// The items in the saved order: those whose key is listed first, as listed, then the rest in
    /// the order they came in (new ones, not arranged yet).
    /// </summary>
    public static List<T> InOrder<T>(IEnumerable<T> items, IReadOnlyList<string>? order, Func<T, string> key)
    {
        var all = items.ToList();
        if (order is null || order.Count == 0)
            return all;
        var place = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0; i < order.Count; i++)
            place.TryAdd(order[i], i);
        // OrderBy is stable, so unlisted items keep their order behind the listed ones.
        return all.OrderBy(x => place.TryGetValue(key(x), out int at) ? at : int.MaxValue).ToList();
    }

    /// <summary>
    /// Whether dropping <paramref name="key"/> at insertion point <paramref name="at"/> among
    /// <paramref name="shown"/> moves it: not when it lands just before or just after itself.
    /// </summary>
    public static bool Moves(string key, int at, IReadOnlyList<string> shown)
    {
        int from = IndexOf(shown, key);
        return from >= 0 && at >= 0 && at <= shown.Count && at != from && at != from + 1;
    }

    /// <summary>
    /// The whole saved order after the drop: the shown keys rearranged, put back in the places
    /// they held in <paramref name="all"/>, so the order of everything not shown stays as it was.
    /// Shown keys missing from <paramref name="all"/> go at its end.
    /// </summary>
    public static List<string> Move(string key, int at, IReadOnlyList<string> shown, IReadOnlyList<string> all)
    {
        var group = shown.ToList();
        int from = IndexOf(group, key);
        if (from >= 0 && Moves(key, at, shown))
        {
            group.RemoveAt(from);
            group.Insert(at > from ? at - 1 : at, key);
        }
        var mine = new HashSet<string>(group, StringComparer.Ordinal);
        var result = all.ToList();
        var slots = Enumerable.Range(0, result.Count).Where(i => mine.Contains(result[i])).ToList();
        // The group fills the slots its keys held, in its new order; the rest go at the end.
        for (int i = 0; i < group.Count; i++)
        {
            if (i < slots.Count)
                result[slots[i]] = group[i];
            else
                result.Add(group[i]);
        }
        return result;
    }

    /// <summary>Where a key is among the keys, or -1.</summary>
    private static int IndexOf(IReadOnlyList<string> keys, string key)
    {
        for (int i = 0; i < keys.Count; i++)
            if (string.Equals(keys[i], key, StringComparison.Ordinal))
                return i;
        return -1;
    }
}
