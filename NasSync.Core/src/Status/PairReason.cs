/*
 * A reason sentence paired with an action whose button title PairReasons derives from it.
 */
namespace NasSync.Core.Status;

public sealed record PairReason(string Text, PairAct Act)
{
    public string Button { get { return PairReasons.Title(Act); } }
}
