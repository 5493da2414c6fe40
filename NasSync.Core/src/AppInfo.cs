/*
 * The program's version, as its build stamped it. The build may add "+" and the commit after the
 * version proper; that part is left off, so the version reads as dotted numbers only.
 */
using System.Reflection;

namespace NasSync.Core;

/// <summary>Facts about this build of the program.</summary>
public static class AppInfo
{
    /// <summary>The version, for example "1.13.2": what the log's start line, the agent's replies
    /// and the update check name.</summary>
    public static string Version { get; } = Read();

    private static string Read()
    {
        // Every part of the program is built at once with one version, so the library's own
        // version is the program's.
        var assembly = typeof(AppInfo).Assembly;
        var stamped = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(stamped))
            return stamped.Split('+')[0].Trim();
        return assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }
}
