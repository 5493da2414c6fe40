/*
 * Nine lowercase string constants naming pair states, fixed into each caller when it is built; the
 * class is declared in the NasSync.Core.Sync namespace, so callers import that.
 */
namespace NasSync.Core.Sync;

// How a pair is doing, in words shared by every part of the program.
public static class PairStates
{
    public const string New = "new";
    public const string Ok = "ok";
    public const string Error = "error";
    public const string Unavailable = "unavailable";
    public const string Unencrypted = "unencrypted";
    public const string Guarded = "guarded";
    public const string Protect = "protect";
    public const string Emptied = "emptied";
    public const string Stopped = "stopped";
}
