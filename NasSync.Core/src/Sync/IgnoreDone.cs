namespace NasSync.Core.Sync;

/// <summary>What clicking Ignore on the problem dialog did: the entries it ignored, a problem still
/// standing, and whether the run should be going again.</summary>
public sealed record IgnoreDone(int Ignored, string? Problem = null, bool Sync = false);
