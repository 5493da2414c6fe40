/*
 * PairAct names the actions on a pair; Review is zero, the default.
 */
namespace NasSync.Core.Status;

public enum PairAct
{
    Review, Choose, Protection, Conflicts, Resolve, Again, Exclude, Ignore, Clear,
    UseDrive, Shares, Drives, Exclusions, Log, Pause,
    // The window's own: lifting a pause, and making a pair take less room.
    Resume, ReduceFootprint,
}
