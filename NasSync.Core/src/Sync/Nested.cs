using NasSync.Engine;

namespace NasSync.Core.Sync;

/// <summary>Two pairs that can reach the same files. <paramref name="Other"/> is the other pair; <paramref name="Inner"/> is whether that pair lies inside this one; <paramref name="Rel"/> is that pair's folder relative to here; <paramref name="At"/> is this pair's folder relative to there; <paramref name="Cross"/> ties their sides (one's Local is the other's Nas).</summary>
public readonly record struct Nested(Pair Other, bool Inner, string Rel, string At, bool Cross);
