/*
 * The kinds of problem an alert is raised for, each with its id (the event name AlertCenter files
 * flags and per-event email switches under), a title and a line saying when it fires, in the
 * order the Alerts settings list them.
 */
namespace NasSync.Core.Alerts;

/// <summary>One kind of alert: its event id, what it is called and when it fires.</summary>
public sealed record AlertEvent(string Id, string Title, string Detail)
{
    /// <summary>Every kind of alert NAS Sync raises.</summary>
    public static readonly List<AlertEvent> All =
    [
        new("sync_failed", "A sync fails", "A pair or Notes Sync stops with an error."),
        new("guard", "A sync is paused to keep files safe", "Too much would change at once, a folder came back empty, or File Protection found something."),
        new("conflicts", "Files change on both sides", "A file was changed in two places and a conflict copy was kept."),
        new("unreachable", "The NAS can't be reached", "This PC hasn't reached the NAS for the time chosen."),
        new("mount_failed", "A share won't connect", "A NAS share failed to connect twice in a row."),
        new("unencrypted", "A connection isn't encrypted", "Require Encryption is on, but the connection to the NAS isn't encrypted."),
        new("low_space", "Space runs low", "A NAS volume or a drive has less free space than chosen."),
        new("volume_failed", "A drive is failing", "A drive reports a hardware problem."),
    ];
}
