/*
 * Sorts every pair into one of five fixed kinds and keeps their keys, titles, short names and help
 * text in a single list. Of checks the settings in a fixed order (cloud limit, Move mode, PC side
 * leading, NAS side leading, otherwise two-way) and returns an entry of All by position.
 * PairTypeRow carries one kind together with its counts for the Status filter.
 */
namespace NasSync.Core.Status;

/// <summary>
/// What a pair is, as the Status list tells its rows apart: a cloud limit makes
/// it Fill & Spill, then a Move mode makes it Move, then by which side leads
/// (PC to NAS or Drive, then NAS or Drive to PC), and Two-Way Sync otherwise.
///
/// One definition shared by every screen.
/// </summary>
public sealed record PairType(string Key, string Title, string Short, string Help)
{
    /// <summary>The type a pair's settings make it.</summary>
    public static PairType Of(Pair p) =>
        p.Limit.Length > 0 ? All[2] : PairModes.IsMoveMode(p.Mode) ? All[4] : PairModes.ToNasSide(p.Mode) ? All[1] : PairModes.ToPcSide(p.Mode) ? All[3] : All[0];

    /// <summary>
    /// Of reads this list by index (0 two-way, 1 to NAS, 2 Fill &amp; Spill, 3 to PC, 4 Move), so
    /// reordering or inserting entries silently changes every pair's type.
    /// </summary>
    public static IReadOnlyList<PairType> All { get; } =
    [
        new("both", "Two-Way Sync", "Two-Way Sync", "Changes on either side are copied to the other"),
        new("to-nas", "One-Way: PC → NAS or Drive", "PC → NAS or Drive", "The NAS or drive follows the PC folder"),
        new("fill-spill", "Fill & Spill: Cloud → NAS or Drive", "Fill & Spill", "Oldest files move to the NAS or drive to keep the cloud drive under its limit"),
        new("to-pc", "One-Way: NAS or Drive → PC", "NAS or Drive → PC", "The PC folder follows the NAS or drive"),
        new("move", "Move: PC → NAS or Drive", "Move to NAS or Drive", "Copied, checked byte for byte, then removed from this PC"),
    ];
}

/// <summary>
/// One pair-type group of the Status list's filter: its name and counts.
/// Attention is the rows that want a look; Critical is whether any of them are
/// the red kind; Paused counts the rows turned off; Sent is the bytes sent.
/// </summary>
public sealed record PairTypeRow(PairType Type, int Pairs, int Syncing, int Attention, bool Critical, int Paused, long Sent);
