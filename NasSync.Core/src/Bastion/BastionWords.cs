/*
 * User-facing text about Bastions and small decisions behind it: checking names and folders,
 * summarising settings, wording the lock dialog and failure line, choosing how Lock treats a copy
 * still running, and building a history event only when a copy did something.
 */
using NasSync.Core.Browser;

namespace NasSync.Core.Bastion;

/// <summary>The words the app uses about Bastions.</summary>
public static class BastionWords
{
    /// <summary>What the feature is called.</summary>
    public const string Name = "Bastion";
    public const string DefaultName = "NAS Sync Bastion";

    /// <summary>What's wrong with a Bastion's name, or null.</summary>
    public static string? NameProblem(string n)
    {
        // Trimming only detects a blank name or surrounding spaces; any leading or trailing space
        // fails, as does a leading dot or more than 60 characters, e.g. " x" and ".x" both fail.
        var name = n.Trim();
        return name.Length == 0 ? "Give the Bastion a name."
            : name != n || n.StartsWith('.') || n.Length > 60 || BastionNames.Problem(n) != null
                ? "Use a name without \\ / : * ? \" < > or |, that doesn't start with a dot, up to 60 characters." : null;
    }

    /// <summary>Why a folder can't hold a Bastion: it's in a cloud folder or on the network; null if it can.</summary>
    public static string? FolderProblem(string path, Func<string, bool>? network = null, Func<string, string?>? cloud = null)
    {
        // Both checks can be passed in, defaulting to CloudDrives.Service and BrowserVolume.Of;
        // the cloud check runs first, so a cloud folder on a network gets the cloud message.
        if ((cloud ?? (p => CloudDrives.Service(p))).Invoke(path) is { } service)
            return $"Choose a folder outside {service} and other cloud folders: syncing it piece by piece while it changes can damage it.";
        return (network ?? (p => BrowserVolume.Of(p).Network)).Invoke(path)
            ? "Keep the Bastion itself on this PC; its copy can go on the NAS."
            : null;
    }

    /// <summary>
    /// E.g. Work with a NAS folder and Home without give "Work (with a copy on the NAS), Home".
    /// </summary>
    public static string SettingsText(IReadOnlyList<BastionInfo> list)
        => list.Count == 0 ? "none" : string.Join(", ", list.Select(b => b.NasFolder.Length == 0 ? b.Name : b.Name + " (with a copy on the NAS)"));

    /// <summary>Title, question, and the two buttons of the dialog Lock asks with while something's still being copied.</summary>
    public static (string Title, string Question, string Confirm, string Decline) CopyUsing(string name)
        => (
            $"A copy is still using \"{name}\"",
            "Locking it stops the copy first. Files already copied stay; the one being copied is removed.",
            "Stop and Lock",
            "Keep Unlocked");

    /// <summary>When Lock has to decide what to do about a copy still in progress; the automatic one can't ask, and waits unless the copy is paused.</summary>
    public static LockWithCopy WithCopy(bool copying, bool onTime, bool quiet, bool paused = false) =>
        !copying ? LockWithCopy.Lock :
        onTime ? paused ? LockWithCopy.StopThenLock : LockWithCopy.Wait :
        quiet ? LockWithCopy.StopThenLock :
        LockWithCopy.Ask;

    /// <summary>What the history gets when a copy has actually done something; <c>null</c> when it hasn't, so an empty one isn't kept.</summary>
    public static BastionEvent? InEvent(IReadOnlyList<string> placed, IReadOnlyList<string> done, int filesDone, double bytes, bool moved, DateTime? started)
    {
        // Placed paths are preferred over done ones, and Place is the first path's folder, or the
        // path itself when it has none.
        var paths = placed.Count > 0 ? placed : done;
        // Nothing listed and no files counted means the copy did nothing, so no event is kept.
        if (paths.Count == 0 && filesDone == 0) return null;
        // Files takes the larger of the counter and the done list, and only the first 20 names are
        // kept.
        return new BastionEvent
        {
            At = DateTime.UtcNow, Kind = "in", Moved = moved,
            Place = paths.Count == 0 ? "" : Path.GetDirectoryName(paths[0]) ?? paths[0],
            Files = Math.Max(filesDone, done.Count), Bytes = bytes,
            Names = paths.Take(20).Select(Path.GetFileName).OfType<string>().ToList(),
            Checked = true, Start = started,
        };
    }

    /// <summary>The line shown when locking fails, and what happens next.</summary>
    public static string StillUnlocked(string problem, int autoLock)
        => autoLock <= 0
            ? "It couldn't lock itself: " + problem + " Close the file and lock it in NAS Sync."
            : $"It couldn't lock itself: {problem} It tries again in {autoLock} minutes, or close the file and lock it in NAS Sync.";
}

/// <summary>One timed copy: when, how long, how much, and whether it worked.</summary>
public sealed record BastionCopyRun(DateTime At, double Seconds, double Bytes, bool Ok);
