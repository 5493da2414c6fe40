/*
 * What the agent tells the program hosting it: the run events a pair's runner reports (as
 * IPairEvents has them), a notice to show as a pop-up, each status it has just written with the
 * overview built from it, and the one thing it asks back, the Bastion light the host keeps. The
 * tray implements it; the headless agent passes none.
 */
using NasSync.Core.Status;
using NasSync.Core.Sync;

namespace NasSync.Core.Agent;

/// <summary>What the agent reports to the program it runs in.</summary>
public interface IAgentEvents
{
    /// <summary>A pop-up with a title and a sentence or two.</summary>
    void Notice(string title, string message);

    /// <summary>A pair, or the notes, went from one state to another.</summary>
    void StateChanged(Pair pair, string from, string to, string title, string message);

    /// <summary>Something about a pair worth a pop-up.</summary>
    void Notify(Pair pair, string title, string message);

    /// <summary>How far a pair's run has got.</summary>
    void Progress(Pair pair, string text);

    /// <summary>The status just written, with the overview built from it.</summary>
    void StatusChanged(AgentStatus status, Overview overview);

    /// <summary>The Bastion light the host shows, or null when it has none, for the overview.</summary>
    Light? Bastion { get; }
}
