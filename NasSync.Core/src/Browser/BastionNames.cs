/*
 * The rule for a name inside a Bastion: the same as for a Windows file name (Names.WindowsProblem),
 * since what goes in comes from a Windows folder and goes back out to one.
 */
using NasSync.Engine;

namespace NasSync.Core.Browser;

/// <summary>Checks a name for a file or folder inside a Bastion.</summary>
public static class BastionNames
{
    /// <summary>What's wrong with <paramref name="name"/> as a Windows file name, as a sentence, or null when nothing is.</summary>
    public static string? Problem(string name)
        => Names.WindowsProblem(name) is { } why ? "Windows can't use that name: " + why + "." : null;
}
