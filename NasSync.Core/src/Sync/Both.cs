/*
 * Groups sync enums for busy kinds, exclusions, folder kinds, pass starts, safety verdicts and
 * per-item look outcomes; each defaults to its first value.
 */
namespace NasSync.Core.Sync;

public enum BusyKind
{
    Other, History, Build, Packages, Cache, VirtualMachine,
}
public enum ExcludeHow { Items, Folders, Names }
public enum FolderKind
    { Usual, Home, HoldsHome, Startup, System, Drive }
public enum LeftOutWhy { Own, System, Mount, Notes }
public enum LetterHas { Nothing, Drive, Unreadable, Other }

/// <summary>
/// MirrorLook and TwoWayLook split unreadable items by side; MoveLook has one Unread.
/// </summary>
public enum MirrorLook { Counted, Away, UnreadSource, UnreadDest, Skipped, DestinationEmpty }
public enum MoveLook { Counted, Unread, Skipped }

public enum PassStart { Ordinary, Together, Fresh, Same = Ordinary }
public enum SafetyVerdictKind { Ok, Paused, Unreadable }

public enum TwoWayLook { Counted, Away, UnreadPc, UnreadOther, Skipped }
