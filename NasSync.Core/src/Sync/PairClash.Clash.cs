/*
 * PairClash's other half: whether two pairs' folders clash at all, the yes-or-no behind Where.
 */
namespace NasSync.Core.Sync;

public static partial class PairClash
{
    /// <summary>Whether two pairs keep files in the same place in a way they'd fight over: Where finds a place they meet.</summary>
    /// <param name="p">Pair p to consider.</param>
    /// <param name="o">Pair o to consider.</param>
    public static bool Clash(PairPlan p, PairPlan o) => Where(p, o) is not null;
}
