/*
 * Carries the background agent's state between processes: the agent fills an AgentStatus and calls
 * Save, and the app calls Load and checks Fresh before trusting it. Save writes indented JSON to a
 * ".new" file and hands it to SharedFile.Replace, and it ignores IO and permission failures. Load
 * returns null for a missing, unreadable or malformed file. Fresh holds only while Stopped is
 * false and UpdatedUtc is under 30 seconds old, so the writer must refresh UpdatedUtc on each
 * save. Syncing drops waiting pairs from RunningPairs and orders the rest: the "syncing" phase
 * first, stopping pairs last. ReconnectResult records one reconnect's host, lines and time.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using NasSync.Core.Nas;
using NasSync.Core.Storage;
using NasSync.Core.Sync;

namespace NasSync.Core.Status;

/// The outcome of one reconnect: the host, the lines describing what was done, and when.
public sealed record ReconnectResult(string? Host, System.Collections.Generic.List<string> Lines, System.DateTime AtUtc);

/// <summary>
/// What the background agent is doing, written to a file the app reads to show progress it can't see itself.
/// </summary>
public sealed class AgentStatus
{
    /// <summary>
    /// These match the storage options except for the indentation.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        // Indented, so a person can read the file.
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
    };

    /// <summary>The agent's version, so the app can tell which agent is running.</summary>
    public string Version { get; set; } = "";
    /// <summary>
    /// Fresh measures the agent's liveness from this value, so a status saved without updating it
    /// reads as stale after 30 seconds.
    /// </summary>
    public DateTime UpdatedUtc { get; set; }
    public int ProcessId { get; set; }
    /// <summary>
    /// Syncing takes its pairs from this list, filtering by Waiting and ordering by Stopping.
    /// </summary>
    public List<string> RunningPairs { get; set; } = new();

    /// <summary>Current sync progress for each pair, while a sync is running.</summary>
    public Dictionary<string, string> Progress { get; set; } = new();

    /// <summary>A live snapshot of each sync in flight.</summary>
    public Dictionary<string, LiveRun> Live { get; set; } = new();

    /// Fill/spill runs in flight, by pair.
    public Dictionary<string, SpillRun> Spills { get; set; } = new();

    /// <summary>Pairs whose next run is waiting on other pairs ahead of it.</summary>
    public List<string> Waiting { get; set; } = new();

    /// <summary>Pairs whose run has been asked to stop, but hasn't yet.</summary>
    public List<string> Stopping { get; set; } = new();

    /// <summary>Problems from runs that are easy to miss.</summary>
    public List<string> LeftBehind { get; set; } = new();

    /// <summary>Every share the agent looked after at its last check.</summary>
    public List<ShareStatus> Shares { get; set; } = new();

    /// <summary>The drives the agent last reported.</summary>
    public List<DriveStatus> Drives { get; set; } = new();

    public bool MountChecking { get; set; }
    public bool OnBattery { get; set; }

    /// <summary>The PC is on a metered connection.</summary>
    public bool OnMetered { get; set; }

    /// <summary>Roughly when the next regular sync will start.</summary>
    public DateTime? NextFileSyncUtc { get; set; }

    public bool NotesRunning { get; set; }
    public bool NotesStopping { get; set; }
    public LiveRun? NotesLive { get; set; }
    public DateTime? NextNotesSyncUtc { get; set; }

    /// <summary>When the mounts were last checked.</summary>
    public DateTime? LastMountCheckUtc { get; set; }
    public DateTime? LastDrivesCheckUtc { get; set; }

    /// <summary>Sync is waiting for a while after a <see cref="Drives">drive</see> came up.</summary>
    public bool WaitingAfterMount { get; set; }

    /// <summary>The agent is exiting; the app reports this instead of reading a stale status.</summary>
    public bool Stopped { get; set; }

    /// <summary>The share the agent is reconnecting right now, or null when it isn't.</summary>
    public string? Reconnecting { get; set; }

    /// <summary>The outcome of the last finished reconnect.</summary>
    public ReconnectResult? Reconnected { get; set; }

    /// <summary>Hosts that need the user to sign in, each with its message.</summary>
    public Dictionary<string, string> SignInNeeded { get; set; } = new();

    /// <summary>The storage scanning state.</summary>
    public StorageStatus Storage { get; set; } = new();

    /// <summary>The sign-in message for a host, if there is one.</summary>
    public string? SignInNeededFor(string host) =>
        SignInNeeded.FirstOrDefault(x => string.Equals(x.Key, host.Trim(), StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>
    /// Exposes the same options so other readers and writers of the status file serialize it the
    /// same way.
    /// </summary>
    public static JsonSerializerOptions JsonOptions => Json;

    /// <summary>The status file's path.</summary>
    public static string File => AppPaths.StatusFile;

    // Status files are read without coordination, but every write is a whole-file replace.
    public void Save(string? path = null)
    {
        // With no path given, the shared status file from AppPaths is used.
        path ??= File;
        try
        {
            // The path must have a directory part, since its parent folder is created here.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            // The status goes to a ".new" file first, and SharedFile.Replace then puts it in place
            // of the old file.
            var part = path + ".new";
            System.IO.File.WriteAllText(part, JsonSerializer.Serialize(this, Json), new UTF8Encoding(false));
            SharedFile.Replace(part, path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* Best effort only. */ }
    }

    public static AgentStatus? Load(string? path = null)
    {
        // Same default file as Save.
        path ??= File;
        try
        {
            // A file that doesn't exist gives null without any read attempt.
            return System.IO.File.Exists(path) ? JsonSerializer.Deserialize<AgentStatus>(SharedFile.ReadAllText(path), Json) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Unreadable or half-parsed content is reported as no status rather than thrown.
            return null;
        }
    }

    /// <summary>True while the agent has written recently - i.e. it's actually running and awake.</summary>
    [JsonIgnore]
    public bool Fresh => !Stopped && DateTime.UtcNow - UpdatedUtc < TimeSpan.FromSeconds(30);

    /// <summary>The running pairs that aren't waiting: syncing ones first, stopping ones last.</summary>
    public List<string> Syncing(Func<string, string?> phase) => RunningPairs
        .Where(id => !Waiting.Contains(id))
        .OrderBy(id => Stopping.Contains(id) ? 2 : phase(id) == "syncing" ? 0 : 1).ToList();
}
