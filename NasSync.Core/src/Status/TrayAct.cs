/*
 * None is zero, so an unset TrayAct means no action.
 */
namespace NasSync.Core.Status;

// What a menu action means.
public enum TrayAct
{
    None,
    Open, Folder, Web,
    MountNow, Mount, SyncFiles, SyncNotes, EnableNotes,
    Again, Ignore, Clear,
    StartAtSignIn, Quit,
}
