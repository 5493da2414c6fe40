/*
 * Builds bulk-action captions from counts over the chosen pairs, and applies a single change to
 * the pairs picked by id.
 */
namespace NasSync.Core.Status;

/// The words for bulk actions over chosen pairs, with the number of pairs each would act on.
public static class BulkWords
{
    /// "Sync 3 Pairs Now": counts the enabled pairs among those chosen.
    public static string Sync(IReadOnlyCollection<Pair> chosen)
        => "Sync " + Pairs(chosen.Count(p => p.Enabled)) + " Now";

    /// Pause counts the chosen pairs that are enabled, Resume the ones that aren't.
    public static string Pause(IReadOnlyCollection<Pair> chosen)
        => "Pause " + Pairs(chosen.Count(p => p.Enabled));
    public static string Resume(IReadOnlyCollection<Pair> chosen)
        => "Resume " + Pairs(chosen.Count(p => !p.Enabled));

    /// <summary>
    /// Zero gives plain "Pairs", as in "Sync Pairs Now". Larger counts use N0, so 1234 shows with
    /// the culture's group separator.
    /// </summary>
    private static string Pairs(int n) => n switch { 1 => "1 Pair", 0 => "Pairs", _ => $"{n:N0} Pairs" };

    /// Applies a change to each pair whose id is listed, and returns the ids it changed.
    public static HashSet<string> Change(AppSettings s, IReadOnlyCollection<string> ids, Action<Pair> change)
    {
        var changed = new HashSet<string>(StringComparer.Ordinal);
        // Listed ids that match no pair are simply absent from the result. If two pairs share an
        // id, both are changed.
        foreach (var p in s.FileSync.Pairs.Where(p => ids.Contains(p.Id)))
        {
            change(p);
            changed.Add(p.Id);
        }
        return changed;
    }
}
