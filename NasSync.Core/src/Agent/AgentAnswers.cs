/*
 * Holds seven lowercase reply words as constants, so senders and readers compare the same text; as
 * consts, their values are fixed into each caller when it is built.
 */
namespace NasSync.Core.Agent;

// The words an agent answers with.
public static class AgentAnswers
{
    public const string Started = "started";
    public const string Joined = "joined";
    public const string Syncing = "syncing";
    public const string Stopping = "stopping";
    public const string Unqueued = "unqueued";
    public const string Idle = "idle";
    public const string Off = "off";
}
