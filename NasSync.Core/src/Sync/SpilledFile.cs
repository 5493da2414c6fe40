/*
 * Immutable record holding a day, pair, byte count and extension.
 */
namespace NasSync.Core.Sync;

public sealed record SpilledFile(string Day, string Pair, double Bytes, string Ext);
