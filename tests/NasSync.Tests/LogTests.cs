/*
 * Tests of the program's log: a line goes to the day's file in the shape the log viewer and the
 * version finder read.
 */
using NasSync.Core;

namespace NasSync.Tests;

/// <summary>The day's log.</summary>
public class LogTests
{
    [Fact]
    public void WriteAddsTheLineToTheDaysFile()
    {
        var marker = Guid.NewGuid().ToString("N");

        Log.Write("agent", $"started, version 9.8.7, process {marker}");

        var file = Log.FileFor(DateTime.Now);
        Assert.Equal(AppPaths.LogsFolder, Path.GetDirectoryName(file));
        Assert.Matches(@"^\d{4}-\d{2}-\d{2}\.log$", Path.GetFileName(file));
        var line = Assert.Single(File.ReadLines(file), l => l.Contains(marker, StringComparison.Ordinal));
        Assert.Equal(13, LogLines.TimeLength(line));
        Assert.Equal("9.8.7", WhatsNew.LastOther([line], "1.0.0"));
    }
}
