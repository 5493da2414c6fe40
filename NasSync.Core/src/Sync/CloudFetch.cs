/*
 * Helpers for files that a cloud provider keeps only as placeholders. They read a file's
 * cloud-only attribute bits, spot the engine's own "only in the cloud" message, recognise a
 * service's native documents by extension, and measure free space where a fetch will land.
 * DownloadLimit allows ten minutes plus one second per 512 KB, so a 1 GB file (1073741824 / 524288
 * = 2048 seconds) may take 2648 seconds. KeepFree multiplies in long, so 10 GB does not overflow
 * an int. Words makes IOException text the same from file to file, so repeated failures collapse
 * into one line.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using NasSync.Core.Status;

namespace NasSync.Core.Sync;

/// <summary>
/// Getting a file that exists only in the cloud back onto the disk.
///
/// The provider recalls a file on demand when it is read. So a pair syncing a cloud folder can
/// get a dehydrated file by performing that read before copying it.
///
/// This is not "turn placeholders off": removing them copies the whole folder to the PC.
/// Fetching only what is asked for is the point.
/// </summary>
public static class CloudFetch
{
    /// <summary>The cloud-only markers: recall on data access, recall on open (and offline, below).</summary>
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x0040_0000;
    /// <summary>
    /// CloudMarks treats a file as cloud-only when any single one of these two bits, or Offline, is
    /// set. All three do not need to be present.
    /// </summary>
    private const FileAttributes RecallOnOpen = (FileAttributes)0x0004_0000;

    /// <summary>ERROR_CLOUD_FILE_PROVIDER_NOT_RUNNING — the recall has nobody to ask, as opposed to being slow.</summary>
    public const int ProviderNotRunning = 362;

    /// <summary>
    /// How much must remain free once a fetch is done: 10 GB.
    /// </summary>
    public const long KeepFree = 10L * 1024 * 1024 * 1024;

    /// <summary>The words the engine gives a file it could not copy because it lives in the cloud —
    /// the one error of that kind it counts as "only in the cloud" rather than a failure.</summary>
    public const string EngineWarning = "is only in the cloud, not on this PC";

    /// <summary>
    /// How long one file may be waited for, by its size: ten minutes, plus a second for every
    /// 512 KB.
    /// </summary>
    public static TimeSpan DownloadLimit(long size) => TimeSpan.FromSeconds(600 + size / (512d * 1024));

    /// <summary>Is an error message the engine's own "this file is not here", rather than anything else?</summary>
    public static bool IsCloudWarning(string why) => why.Contains(EngineWarning, StringComparison.Ordinal);

    /// <summary>Carrying any of the cloud-only markers. The marker is what the provider reads to decide a recall.</summary>
    public static bool CloudMarks(FileAttributes a) =>
        (a & (FileAttributes.Offline | RecallOnOpen | RecallOnDataAccess)) != 0;

    /// <summary>Is this file recorded as living only in the cloud? A path that cannot be looked at is not.</summary>
    public static bool IsCloudOnly(string path)
    {
        try
        {
            return CloudMarks(File.GetAttributes(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Every listed failure, including a missing file, reads as "not cloud-only", so this
            // check never throws for those cases.
            return false;
        }
    }

    /// <summary>
    /// A document native to a cloud service — a Google Doc, a Box Note, a Dropbox Paper file —
    /// told by its extension.
    /// </summary>
    public static bool NativeDocument(string name)
    {
        // "Plan.GDOC" gives "gdoc" and matches. A name with no extension gives an empty string and
        // never matches.
        string ext = Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
        return ext is "gdoc" or "gmap" or "gjam" or "gvid" or
            "gsheet" or "gtable" or "papert" or "gslides" or "gscript" or
            "boxnote" or "gdraw" or "gform" or "gsite" or "glink" or "paper" or "boxcanvas";
    }

    /// <summary>
    /// How much disk is free where an iteration's work will land — for a pair with a download limit.
    ///
    /// <see cref="DriveInfo.AvailableFreeSpace"/> is the number that matters here: it is what this
    /// account may use, which is not the same as what the drive reports.
    ///
    /// For a pair whose files are streamed by a cloud provider, the local application data folder is
    /// measured instead of the pair's own path. A network path has no drive to measure.
    /// </summary>
    public static long? FreeSpace(string path)
    {
        try
        {
            // When CloudDrives.Streams says the pair is streamed, the measured drive is the one
            // holding local application data, not the pair's path.
            string probe = CloudDrives.Streams(path)
                ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
                : path;

            // GetFullPath resolves a relative path against the current directory first.
            // "D:\Pairs\a" has the root "D:\", while a share path has a root that starts with two
            // backslashes and gets no answer.
            string? root = Path.GetPathRoot(Path.GetFullPath(probe));
            if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\", StringComparison.Ordinal))
                return null;

            // null means the space could not be measured, which is different from zero bytes free.
            return new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// The processes a service's own application runs as, by the exact names
    /// Process.GetProcessesByName takes (without the extension).
    /// </summary>
    public static string[] AppNames(string service) => service switch
    {
        "OneDrive" => ["OneDrive"],
        "Google Drive" => ["GoogleDriveFS"],
        "Dropbox" => ["Dropbox"],
        "Box" => ["Box"],
        _ => [],
    };

    /// <summary>A service's own application running. <c>null</c> for a service whose process is not
    /// asked for this way, or when the processes could not be looked at.</summary>
    public static bool? AppRunning(string service)
    {
        string[] names = AppNames(service);
        // A service with no known process name gives null, not false, so "not asked" is never
        // mistaken for "not running".
        if (names.Length == 0) return null;
        try
        {
            foreach (string name in names)
            {
                Process[] found = Process.GetProcessesByName(name);
                bool any = found.Length > 0;
                // Every handle found is disposed before deciding, even when the first name already
                // answers the question.
                foreach (Process p in found) p.Dispose();
                if (any) return true;
            }
            // false only after every name for the service has been looked for and none was
            // running.
            return false;
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            // The processes could not be enumerated, so the answer is unknown.
            return null;
        }
    }

    /// <summary>An IOException's text without the quoted path — which is the part that changes from
    /// file to file, so leaving it in turns a hundred downloads into a hundred banner lines.</summary>
    public static string Words(string message)
    {
        string text = message;
        // The cut needs the marker after at least one character. A message that starts with it, or
        // lacks it, is kept whole. "Access denied : 'D:\a.txt'." becomes "Access denied".
        int q = text.IndexOf(" : '", StringComparison.Ordinal);
        if (q > 0)
            text = text[..q];
        // Trim runs first, so a trailing full stop followed by a space is also removed.
        text = text.Trim().TrimEnd('.');
        // "the sharing violation" is a phrase nobody would say; "a sharing violation" is.
        return Spoken.MidSentence(text);
    }

    /// <summary>
    /// A fixed twenty minutes. Unlike DownloadLimit, it does not grow with the file's size.
    /// </summary>
    public static readonly TimeSpan DownloadTime = TimeSpan.FromMinutes(20);
}
