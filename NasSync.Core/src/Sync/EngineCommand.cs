/*
 * Names the copying process a pair's run starts: this program's own file followed by --engine,
 * the switch the agent's Program answers by running EngineHost. PairRunner keeps the command as
 * one string and splits it back into the file and its leading arguments when it starts a run.
 */
namespace NasSync.Core.Sync;

/// <summary>
/// The command line that starts the engine in a process of its own.
/// </summary>
public static class EngineCommand
{
    /// <summary>The switch that makes the agent's program the copying process.</summary>
    public const string Switch = "--engine";

    /// <summary>
    /// This program's path, quoted, with <c>--engine</c> after it: the agent starts its runs
    /// with its own file, so the engine always comes with the agent it belongs to.
    /// </summary>
    public static string ThisProgram() =>
        "\"" + (Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "NasSync.Agent.exe")) + "\" " + Switch;

    /// <summary>
    /// A command as ThisProgram writes it, taken apart: the file to start and the arguments that
    /// come before the engine's own. The file may be quoted; the rest are split on spaces.
    /// </summary>
    public static (string File, List<string> Args) Split(string command)
    {
        string rest;
        string file;
        command = command.Trim();
        // A quoted file runs to the next quote, so a path with spaces stays whole.
        if (command.StartsWith('"') && command.IndexOf('"', 1) is > 0 and var end)
        {
            file = command[1..end];
            rest = command[(end + 1)..];
        }
        else
        {
            int space = command.IndexOf(' ');
            file = space < 0 ? command : command[..space];
            rest = space < 0 ? "" : command[space..];
        }
        return (file, [.. rest.Split(' ', StringSplitOptions.RemoveEmptyEntries)]);
    }
}
