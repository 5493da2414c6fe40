/*
 * Holds the result of checking a pair against other pairs whose folders overlap it: the clashing
 * pairs, the excludes for this pair and, keyed by pair id, the excludes for each other pair. Leave
 * then writes those other excludes into the settings.
 */
using NasSync.Engine;

namespace NasSync.Core.Sync;

/// <summary>What keeping two pairs apart has to say: the pairs that clash, this pair's own excludes (`Mine`) and the excludes to hand to the other pairs (`Theirs`).</summary>
public sealed record Apart(
    IReadOnlyList<Nested> Clashes,
    IReadOnlyList<string>? Mine,
    IReadOnlyDictionary<string, List<string>> Theirs,
    bool OneWayHelps = true)
{
    /// <summary>Whether any of the clashing pairs ties its sides crosswise to this one.</summary>
    public bool Cross => Clashes.Any(c => c.Cross);
    /// <summary>Whether this pair has excludes of its own to keep it apart.</summary>
    public bool Can => Mine != null;
    /// <summary>Whether pair `p` or any clashing pair has a Limit.</summary>
    public bool Spills(Pair p) => p.Limit.Length > 0 || Clashes.Any(c => c.Other.Limit.Length > 0);

    /// <summary>Adds each listed pair's paths to that pair's excludes, skipping those it already has.</summary>
    public static void Leave(AppSettings s, IReadOnlyDictionary<string, List<string>> theirs)
    {
        foreach (var (id, paths) in theirs)
        {
            // Ids with no pair in the settings are skipped. Existing excludes keep their order,
            // and only paths the pair lacks are added after them.
            if (s.FindPair(id) is not { } p) continue;
            p.Excludes = [.. p.Excludes, .. paths.Where(x => !p.Excludes.Contains(x))];
        }
    }
}
