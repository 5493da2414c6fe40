/*
 * Finds the program's own executables. The window starts the agent from where the agent installs,
 * beside the window's own program; the agent notes where it runs from each time it starts, in a
 * small file in the data folder, so the window still finds it when the two aren't side by side.
 */
namespace NasSync.Core;

/// <summary>Where the program's parts are.</summary>
public static class AppLocations
{
    /// <summary>The tray agent's program file.</summary>
    public const string Agent = "NasSync.Agent.exe";

    /// <summary>The window's program file.</summary>
    public const string App = "NasSync.App.exe";

    // One line per program remembered: its file name, a tab, and its full path.
    private static string NotesFile => Path.Combine(AppPaths.DataFolder, "locations.txt");

    /// <summary>The full path of <paramref name="which"/> (one of the names above), or null when
    /// it is neither beside this program nor where it last said it runs from.</summary>
    public static string? Find(string which)
    {
        var beside = Path.Combine(AppContext.BaseDirectory, which);
        if (File.Exists(beside)) return beside;
        return Remembered().TryGetValue(which, out var path) && File.Exists(path) ? path : null;
    }

    /// <summary>Notes that the running process is <paramref name="which"/>, and where it runs from.
    /// Nothing is written when that is already what the note says.</summary>
    public static void Remember(string which)
    {
        if (Environment.ProcessPath is not { } here) return;
        try
        {
            var known = Remembered();
            if (known.TryGetValue(which, out var was) && string.Equals(was, here, StringComparison.OrdinalIgnoreCase)) return;
            known[which] = here;
            Directory.CreateDirectory(AppPaths.DataFolder);
            SharedFile.Write(NotesFile, string.Concat(known.Select(x => x.Key + "\t" + x.Value + "\n")));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Write("app", "couldn't note where " + which + " runs from: " + e.Message);
        }
    }

    // The notes as they are, empty when there are none or they can't be read.
    private static Dictionary<string, string> Remembered()
    {
        var known = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var line in (SharedFile.ReadIfThere(NotesFile) ?? "").Split('\n'))
                if (line.TrimEnd('\r').Split('\t', 2) is [var name, var path] && name.Length > 0 && path.Length > 0)
                    known[name] = path;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return known;
    }
}
