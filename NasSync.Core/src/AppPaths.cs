/*
 * Names where the program keeps its own files: one data folder per user, with the settings, the
 * agent's status, the logs, the sync records and Version History's copies inside it. The data
 * folder is the user's local application data folder, or the folder NASSYNC_DATA_DIR names when it
 * is set, so a test or a second copy can keep to a folder of its own. Every path is worked out on
 * each access, so a change to the variable takes effect on the next one.
 */
namespace NasSync.Core;

/// <summary>Where the program keeps its files.</summary>
public static class AppPaths
{
    /// <summary>The folder every part of the program keeps its data in: the variable's folder when
    /// it is set to anything but blanks, otherwise "NAS Sync" in the user's local application data.</summary>
    public static string DataFolder =>
        Environment.GetEnvironmentVariable("NASSYNC_DATA_DIR") is { } set && !string.IsNullOrWhiteSpace(set)
            ? set.Trim()
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NAS Sync");

    /// <summary>The settings, as JSON.</summary>
    public static string SettingsFile => Path.Combine(DataFolder, "settings.json");

    /// <summary>What the agent is doing, as JSON, for the window to read.</summary>
    public static string StatusFile => Path.Combine(DataFolder, "status.json");

    /// <summary>The daily logs and the other logs beside them.</summary>
    public static string LogsFolder => Path.Combine(DataFolder, "Logs");

    /// <summary>The sync engine's records of each pair, the same folder the engine takes when it
    /// is given none.</summary>
    public static string ArchivesFolder => Path.Combine(DataFolder, "Sync Records");

    /// <summary>Version History's earlier copies of files.</summary>
    public static string VersionsFolder => Path.Combine(DataFolder, "Version History");

    /// <summary>Makes the folder when it isn't there yet and gives it back, so it can be opened at
    /// once. A folder that can't be made is still given back; opening it then tells why.</summary>
    public static string EnsureFolder(string folder)
    {
        try { Directory.CreateDirectory(folder); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { Log.Write("app", "couldn't make " + folder + ": " + e.Message); }
        return folder;
    }
}
