namespace NasSync.Core.Status;

/// <summary>
/// The sizing rule for the live dialog's top line: the step's title, the file's name beside it, and the
/// speed at the end, and when the name or the speed has to move to a line of its own.
/// </summary>
public static class NowBox
{
    /// <summary>Space between the pieces of the line.</summary>
    public const double Gap = 8;

    /// <summary>Space kept after the last piece.</summary>
    public const double After = 14;

    /// <summary>The least room a name beside the title is worth.</summary>
    public const double NameRoom = 90;

    /// <summary>The room left for the name beside the step and the speed.</summary>
    public static double Room(double width, double step, double speed)
        => Math.Max(0, width - step - Gap - Rest(speed));

    /// <summary>What the speed takes at the end of the line, with the space after it.</summary>
    public static double Rest(double speed)
        => After + (speed > 0 ? Gap + speed : 0);

    /// <summary>Whether the name goes under the title: there's too little room for it beside.</summary>
    public static bool NameUnder(double width, double widestStep, double speedRoom)
        => Room(width, widestStep, speedRoom) < NameRoom;

    /// <summary>Whether the speed goes under the title: the two don't fit side by side.</summary>
    public static bool SpeedUnder(double width, double widestStep, double speedRoom)
        => widestStep + Gap + speedRoom > width;

    /// <summary>The room left beside the speed.</summary>
    public static double BesideSpeed(double width, double speedRoom)
        => Math.Max(0, width - Gap - speedRoom);
}
