namespace NasSync.Core.Sync;

/// <summary>The result of a two-way count: how the two folders look, and the numbers when they were counted.</summary>
public sealed record TwoWayFound(TwoWayLook Look, TwoWayCount? Count = null);
