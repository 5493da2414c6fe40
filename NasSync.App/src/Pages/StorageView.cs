/*
 * Holds the Storage page's view state in static members shared across the app: the selected
 * destination, each host's picked destination, the folder path open per destination, per-host
 * messages and a by-type flag. Every changing method finishes all of its updates before raising
 * Changed, so listeners read a consistent state when they redraw. Switching into or out of the
 * by-type view discards the open folder of every destination.
 */
namespace NasSync.App.Pages;

/// <summary>
/// What the Storage page has open, and the way somewhere else asks it to open somewhere else.
/// </summary>
internal static class StorageView
{
    /// <summary>Which destination is on screen, for the navigator to light up.</summary>
    public static string? Selected { get; private set; }

    // Which destination each host's picker chose, and which folder each destination was
    // looking inside.
    public static readonly Dictionary<string, string>
        Picks = new(StringComparer.OrdinalIgnoreCase);
    public static readonly Dictionary<string, string[]>
        Focus = new(StringComparer.OrdinalIgnoreCase);
    public static readonly Dictionary<string, string> Messages =
        new(StringComparer.OrdinalIgnoreCase);
    public static bool ByType { get; private set; }
    public static string? Reveal { get; set; }

    public static event Action? Changed;

    /// <summary>
    /// Somewhere asks the page to show this destination. Picking a different one forgets the
    /// folder that was open inside it.
    /// </summary>
    public static void Select(
        string unc,
        string host
    )
    {
        // A difference in case alone counts as the same destination, so its open folder survives.
        // Re-selecting the current destination also keeps the folder, yet still updates the host's
        // pick and raises Changed.
        if (
            !string.Equals(
                Selected,
                unc,
                StringComparison.OrdinalIgnoreCase
            )
        )
        {
            Selected = unc;
            Focus.Remove(unc);
        }

        Picks[host] = unc;
        Changed?.Invoke();
    }

    /// <summary>The folder open inside this destination, or none.</summary>
    public static string[] ZoomOf(string unc) =>
        Focus.TryGetValue(
            unc,
            out var path
        )
            ? path
            : [];

    public static void Zoom(
        string unc,
        string[] path
    )
    {
        Focus[unc] = path;
        Changed?.Invoke();
    }

    public static void SetByType(bool on)
    {
        ByType = on;
        // Folder paths don't carry across a view switch, so every destination starts at its root,
        // and ZoomOf returns an empty path for it.
        Focus.Clear();
        Changed?.Invoke();
    }

    /// <summary>
    /// Somebody picked a folder to look inside. Doing so leaves the by-type view and opens
    /// the folder.
    /// </summary>
    public static void ZoomFolder(
        string unc,
        string[] path
    )
    {
        // Leaving by-type clears every destination's path just as SetByType(false) would, but
        // Changed is raised only once, at the end.
        if (ByType)
        {
            ByType = false;
            Focus.Clear();
        }

        Focus[unc] = path;
        Changed?.Invoke();
    }

    public static void Say(
        string host,
        string text
    )
    {
        Messages[host] = text;
        Changed?.Invoke();
    }

    /// <summary>
    /// A place somewhere else needs to show on the Storage page: which folder is open, what
    /// the picker shows, and that the host's section has to be seen, so it is unfolded.
    /// </summary>
    public static void Show(
        string unc,
        string host,
        string[] path
    )
    {
        Selected = unc;
        Picks[host] = unc;
        Focus[unc] = path;
        ByType = false;
        Reveal = host;
        // Marks the host's section as unfolded, under the key built from "storage." and the host.
        Folds.Set([$"storage.{host}"], false);

        Changed?.Invoke();
    }
}
