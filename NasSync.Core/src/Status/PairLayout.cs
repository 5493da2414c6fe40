namespace NasSync.Core.Status;

/// <summary>
/// One sizing rule for the pair page: how wide the list may be, when the list and the details sit side by
/// side, and how big a window laid out with this page starts and may get.
/// </summary>
public static class PairLayout
{
    /// <summary>Space between the pair list and the details panel.</summary>
    public const double Gap = 14;

    /// <summary>
    /// The smallest size a window laid out with this page can come to.
    /// </summary>
    public const double LeastWidth = 860, LeastHeight = 560;

    /// <summary>Whether the list and the details panel sit side by side rather than stacked.</summary>
    public static bool SideBySide(double width) => width >= 520;

    /// <summary>
    /// The list's share of the page, kept between its least readable width and a cap;
    /// <see cref="Slim"/> says when it's near the least.
    /// </summary>
    public static double List(double width) => Math.Min(300, Math.Max(208, Math.Round(width * 0.36)));

    /// <summary>The details panel beside the list: the whole width when the two are stacked.</summary>
    public static double Details(double width) => SideBySide(width) ? width - List(width) - Gap : width;

    /// <summary>Whether the details panel is too narrow for its pieces side by side.</summary>
    public static bool Narrow(double width) => Details(width) < 480;

    /// <summary>Whether the list sits beside the details panel at less than its comfortable width.</summary>
    public static bool Slim(double width) => SideBySide(width) && List(width) < 250;

    /// <summary>
    /// A Settings dialog's body height when what's inside it grows with the rows: <paramref name="details"/>
    /// with a floor, capped by the <paramref name="page"/>'s room; the dialog scrolls the difference.
    /// </summary>
    public static double ListHeight(double details, double page)
        => Math.Min(Math.Max(details, 420), page > 0 ? Math.Max(page - 28, 320) : double.PositiveInfinity);

    /// <summary>A window's first size in the room the screen gives it, never below the least size.</summary>
    public static (double Width, double Height) FirstWindow(double roomWidth, double roomHeight)
        => (Math.Max(LeastWidth, Math.Min(1120, roomWidth - 40)), Math.Max(LeastHeight, Math.Min(740, roomHeight - 40)));
}
