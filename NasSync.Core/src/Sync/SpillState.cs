/*
 * Immutable records for a spill wait and a returned file's size, time and flag.
 */
namespace NasSync.Core.Sync;

public sealed record SpillWait(string Why, string Service, DateTimeOffset Since);

public sealed record CameBackFile(long Size, long MTime, bool Said);
