/*
 * PairAct names fifteen actions on a pair; Review is zero, the default.
 */
namespace NasSync.Core.Status;

public enum PairAct
{
    Review, Choose, Protection, Conflicts, Resolve, Again, Exclude, Ignore, Clear,
    UseDrive, Shares, Drives, Exclusions, Log, Pause,
}
