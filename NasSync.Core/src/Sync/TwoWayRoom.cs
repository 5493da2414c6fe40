namespace NasSync.Core.Sync;

/// <summary>
/// A space reading, in bytes, for each of the two folders. Absent where there is no
/// reading for that side.
/// </summary>
/// <param name="Shared">The two folders share one reading, carried by <c>Pc</c>.</param>
public sealed record TwoWayRoom(long? Pc = null, long? Other = null, bool Shared = false);
