/*
 * The program's own log: one file a day in the logs folder, named by the date ("2026-12-18.log"),
 * that the agent, the window and the engine's process all write to. Each line is the local time
 * to the millisecond, the area in brackets and the text: "09:41:07.254 [agent] started, version
 * 1.13.2, process 4120". LogLines reads that clock and that bracket, and WhatsNew finds the start
 * lines by them. Writing never throws: a line that can't be written is lost, since a log that
 * stops the program would do more harm than the missing line.
 */
using System.Globalization;
using System.Text;

namespace NasSync.Core;

/// <summary>Writes lines to the day's log.</summary>
public static class Log
{
    // One writer at a time within this process; other processes share the file through the
    // sharing flags and try again while it is busy.
    private static readonly Lock Gate = new();

    private static readonly UTF8Encoding Utf8 = new(false);

    /// <summary>The log file of the day <paramref name="day"/> falls on.</summary>
    public static string FileFor(DateTime day) =>
        Path.Combine(AppPaths.LogsFolder, day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log");

    /// <summary>Adds one line to today's log, under <paramref name="area"/> (agent, app, mount,
    /// settings and so on).</summary>
    public static void Write(string area, string text)
    {
        var now = DateTime.Now;
        var line = now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " [" + area + "] " + text + "\n";
        var bytes = Utf8.GetBytes(line);
        lock (Gate)
        {
            try
            {
                var file = FileFor(now);
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                // Another process may have the file open for its own line this very moment, so a
                // busy file is tried a few times before the line is given up.
                for (var tries = 1; ; tries++)
                {
                    try
                    {
                        using var stream = new FileStream(file, FileMode.Append, FileAccess.Write,
                            FileShare.ReadWrite | FileShare.Delete);
                        stream.Write(bytes);
                        return;
                    }
                    catch (IOException) when (tries < SharedFile.Tries)
                    {
                        Thread.Sleep(SharedFile.Wait);
                    }
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                // Nowhere to say it: the line is lost.
            }
        }
    }
}
