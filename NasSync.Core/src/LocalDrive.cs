/*
 * LocalDrive is one drive of this PC that a pair can sync to, as the Add Pair sheet lists them:
 * its name, its root, whether it is external (USB, Thunderbolt) and its size and free space.
 */
namespace NasSync.Core;

/// <summary>A drive of this PC to sync to: its name, root path ("E:\"), whether it is an
/// external drive, and its total and free bytes.</summary>
public sealed record LocalDrive(string Name, string Path, bool External, long Total, long Free);
