/*
 * The half of Lights that tells which pairs File Protection is holding: a pair counts once
 * Protection has recorded a pause for it, until the pause is lifted.
 */
using NasSync.Core.Protect;
using NasSync.Core.Sync;

namespace NasSync.Core.Status;

public static partial class Lights
{
    /// Whether File Protection has paused the pair and is holding it.
    private static bool IsProtected(Pair p, PairFiles files) => Protection.Paused(files, p.Id) is not null;
}
