/*
 * Holds the two messages the app and the agent pass over the agent's pipe: a request, which is a
 * command word and an optional argument, and a reply, which says whether the agent took it, in a
 * sentence, with the agent's process and version where it gives them and a state word where the
 * command has one. Both travel as one line of JSON each.
 */
namespace NasSync.Core.Agent;

/// <summary>What the app asks the agent: a command word such as <c>sync-now</c>, and its argument, if any.</summary>
public sealed record AgentRequest(string Command, string? Argument = null);

/// <summary>
/// What the agent answers: whether it took the request, a sentence about it, its process id and
/// version where it gives them (0 and null otherwise), and a state word from <see cref="AgentAnswers"/>
/// where the command has one.
/// </summary>
public sealed record AgentReply(bool Ok, string Message, int ProcessId, string? Version, string? Answer);
