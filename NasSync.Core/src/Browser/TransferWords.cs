/*
 * The words of a transfer's line in the browser and on a Bastion's page: what it's doing to what,
 * how far it's got, and what's said when a move had to keep its originals.
 */
namespace NasSync.Core.Browser;

/// <summary>Text for transfer lines.</summary>
public static class TransferWords
{
    /// <summary>Whether a job with this verb copies bytes, and so can be paused.</summary>
    public static bool Pausable(string verb) => verb is "Copying" or "Moving" or "Duplicating";

    /// <summary>The line's verb, the name it's about, and the words beside it.</summary>
    public static (string Verb, string Name, string Words) Line(string verb, string destName, string phase,
        int files, int filesDone, int failures, string current, bool stoppable, bool originalsWait)
    {
        var into = destName.Length == 0 ? "" : " to " + destName;
        return phase switch
        {
            "finished" when failures > 0 => ("Finished with problems", destName, $"{failures} item{(failures == 1 ? "" : "s")} didn't go"),
            "finished" when originalsWait => ("Copied", destName, "the originals are going to the Recycle Bin"),
            "finished" => ("Done", destName, filesDone == 1 ? "1 file" : $"{filesDone} files"),
            "cancelled" => ("Stopped", destName, filesDone == 0 ? "nothing was changed" : $"{filesDone} of {files} done"),
            "preparing" => (verb + into, current, "getting ready"),
            "protect" => (verb + into, current, "checking with File Protection"),
            "waiting" => (verb + into, current, stoppable ? "waiting" : "waiting its turn"),
            _ => (verb + into, current, files > 0 ? $"{Math.Min(filesDone + 1, files)} of {files}" : ""),
        };
    }

    /// <summary>How far it's got: "12 MB of 40 MB, about 2 minutes left", or the percent it reports.</summary>
    public static string Detail(double? percent, long total, long done, int files, int filesDone, string? remaining,
        bool paused, Func<long, string> size)
    {
        var part = percent is { } p ? $"{p * 100:0}%" : total > 0 ? size(Math.Min(done, total)) + " of " + size(total) : "";
        if (paused) return part.Length == 0 ? "Paused" : part + " · Paused";
        return remaining is null || part.Length == 0 ? part : part + ", " + remaining;
    }

    /// <summary>What a move that couldn't finish says: its originals are all still where they were.</summary>
    public static (string Title, string Text) OriginalsKept(string name, bool stopped, int failures)
        => (stopped ? $"The move into \"{name}\" was stopped" : $"Not everything went into \"{name}\"",
            (stopped ? "" : $"{failures} item{(failures == 1 ? "" : "s")} didn't go. ")
            + "Every original is still where it was, including those that were copied; the details are in the transfer line.");

    /// <summary>The transfer line's note on a file File Protection moved to quarantine instead.</summary>
    public static string Quarantined(string name)
        => name + ": matches a hash reported as malware, so it was moved to quarantine (File Protection)";
}
