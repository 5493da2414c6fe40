/*
 * Writes a single zip holding a note about the build and system, copies of the settings and status
 * files, and recent .log files from the data folder. Create picks a file name that doesn't clash
 * with an existing one, then fills the archive through Add for generated text and AddFile for
 * files on disk. A file that can't be read becomes a short text entry instead, so one locked or
 * absent file never stops the report. The archive is closed before its path is logged and
 * returned.
 */
using System.Globalization;
using System.IO.Compression;

namespace NasSync.Core;

/// <summary>
/// What a person sends us when something's wrong: a note on this copy and its system,
/// settings.json and status.json as they are, and the last week of logs.
///
/// <para>Settings and status aren't logs, but without them the log can't say what a sync was
/// configured to do.</para>
/// </summary>
public static class DiagnosticsReport
{
    /// <summary>Logs written more than a week ago aren't sent along.</summary>
    public static readonly TimeSpan LogAge = TimeSpan.FromDays(7);

    /// <summary>Where the report goes when nothing else is asked for — the person's Downloads, so
    /// it's easy to find.</summary>
    public static string Downloads =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

    /// <param name="now">The time the report is stamped with; the current time when omitted.</param>
    public static string Create(string? folder = null, DateTime? now = null, string? data = null)
    {
        folder ??= Downloads;
        data ??= AppPaths.DataFolder;
        var logs = Path.Combine(data, "Logs");
        Directory.CreateDirectory(folder);

        var made = now ?? DateTime.Now;
        // The name is stamped to the second with the invariant culture, so it looks the same
        // whatever the regional settings.
        var zip = Path.Combine(folder, "NAS Sync Diagnostics " +
            made.ToString("yyyy-MM-dd HHmmss", CultureInfo.InvariantCulture) + ".zip");
        // A second report in the same second gets " (2)" before .zip, then " (3)", and so on until
        // a free name is found.
        for (int n = 2; File.Exists(zip); n++)
            zip = Path.Combine(folder, $"NAS Sync Diagnostics " +
                $"{made.ToString("yyyy-MM-dd HHmmss", CultureInfo.InvariantCulture)} ({n}).zip");

        // The using block disposes the archive before the log line, so the file is complete when
        // its path is returned.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            Add(archive, "About.txt", string.Join(Environment.NewLine,
                Contact.SystemDetails(),
                "Made " + made.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture),
                "Data folder: " + data));
            AddFile(archive, Path.Combine(data, "settings.json"), "settings.json");
            AddFile(archive, Path.Combine(data, "status.json"), "status.json");
            if (Directory.Exists(logs))
                foreach (var file in Directory.EnumerateFiles(logs, "*.log"))
                    if (made - File.GetLastWriteTime(file) <= LogAge)
                        AddFile(archive, file, "Logs/" + Path.GetFileName(file));
        }
        Log.Write("app", "diagnostics report saved to " + zip);
        return zip;
    }

    static void Add(ZipArchive archive, string name, string text)
    {
        // Disposing the writer closes the entry stream, which has to happen before the next entry
        // is created in Create mode.
        using var writer = new StreamWriter(archive.CreateEntry(name).Open());
        writer.Write(text);
    }

    /// <summary>
    /// Opened with full sharing, since status.json and the logs may be written while we read them.
    /// </summary>
    static void AddFile(ZipArchive archive, string path, string name)
    {
        try
        {
            // A file that doesn't exist throws FileNotFoundException, which is an IOException, so
            // it lands in the catch below.
            using var source = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // The entry keeps the file's own write time.
            var entry = archive.CreateEntry(name);
            entry.LastWriteTime = File.GetLastWriteTime(path);
            using var destination = entry.Open();
            source.CopyTo(destination);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The note keeps the intended name, so an unreadable settings.json shows up as
            // settings.json.missing.txt.
            Add(archive, name + ".missing.txt", "Couldn't read it: " + ex.Message);
        }
    }
}
