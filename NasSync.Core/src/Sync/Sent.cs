/*
 * Expected size and stamp of a planned file, matched within KeepBoth's two-second tolerance.
 */
namespace NasSync.Core.Sync;

/// <summary>One file of the plan, exactly as the other side is meant to end up.</summary>
internal readonly record struct Sent(long Size, long MTime, bool Planned = false)
{
    public bool Matches(Engine.FileOps.Entry e) => KeepBoth.LooksLike(e, Size, MTime);
}
