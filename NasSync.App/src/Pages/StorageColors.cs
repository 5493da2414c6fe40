/*
 * Holds the shared hover state for the sunburst and the colour rules for the storage charts.
 * SunburstHover stores the hovered slice's path and raises Changed only when a new path differs
 * from it. StorageColors turns fractional RGB into opaque colours and tints a node's top-level
 * colour toward white by its depth, its sibling position and its kind.
 */
using NasSync.Core.Storage;
using Color = Windows.UI.Color;

namespace NasSync.App.Pages;

/// <summary>
/// What the sunburst is pointing at: the path of the hovered slice, shared between the
/// chart and the callout that names it, with one event when it changes.
/// </summary>
internal sealed class SunburstHover
{
    public string[]? Path { get; private set; }

    public event Action? Changed;

    public void Set(string[]? path)
    {
        // Paths are compared element by element with ordinal strings, so an equal path in a new
        // array raises nothing.
        if (Same(path, Path)) return;
        Path = path;
        Changed?.Invoke();
    }

    /// <summary>
    /// Null matches only null.
    /// </summary>
    public static bool Same(string[]? a, string[]? b) => (a, b) switch
    {
        (null, null) => true,
        (null, _) or (_, null) => false,
        _ => a.SequenceEqual(b, StringComparer.Ordinal),
    };
}

/// <summary>
/// One shade per top-level child, used by every chart here; deeper rings are lighter
/// tints of their top-level colour.
/// </summary>
internal static class StorageColors
{
    public static readonly Windows.UI.Color[] Palette =
    [
        Rgb(0.30, 0.55, 0.93), Rgb(0.93, 0.70, 0.22), Rgb(0.36, 0.72, 0.42), Rgb(0.62, 0.45, 0.93),
        Rgb(0.92, 0.50, 0.27), Rgb(0.16, 0.68, 0.72), Rgb(0.88, 0.38, 0.58), Rgb(0.55, 0.66, 0.30),
    ];

    /// <summary>
    /// Each fraction is scaled to 0-255 and rounded, and alpha is always 255.
    /// </summary>
    public static Color Rgb(double r, double g, double b) => Windows.UI.Color.FromArgb(255,
        (byte)Math.Round(r * 255), (byte)Math.Round(g * 255), (byte)Math.Round(b * 255));

    /// <summary>The same colour from an (R, G, B) tuple of fractions.</summary>
    public static Color Rgb((double R, double G, double B) c) => Rgb(c.R, c.G, c.B);

    /// <summary>
    /// Moves each channel toward 255 by f, where 0 keeps the colour and 1 gives white; R 100 at f
    /// 0.5 gives 100 + 155 × 0.5 = 177.5, rounded to 178.
    /// </summary>
    public static Color Lighter(Color c, double f) => Windows.UI.Color.FromArgb(255,
        (byte)Math.Round(c.R + (255 - c.R) * f), (byte)Math.Round(c.G + (255 - c.G) * f), (byte)Math.Round(c.B + (255 - c.B) * f));

    /// <summary>
    /// A tint for a node given its top-level <paramref name="top"/> colour and how deep it
    /// sits. Aggregated nodes take the shared "Other" colour, lightened with depth; any other
    /// node is lightened with depth, a little more for every second sibling and for own
    /// files, up to 0.6.
    /// </summary>
    public static Color Shade(Color top, int depth, int sibling, StorageKind kind)
    {
        if (kind is StorageKind.Other) return Lighter(Rgb(FileKinds.OtherColor), 0.12 * (depth - 1));
        // Depth 1 adds nothing. Depth 3, an odd sibling index and own files give 0.26 + 0.07 + 0.1
        // = 0.43, and depth 6 alone gives 0.65, capped at 0.6.
        double f = (0.13 * (depth - 1)) + (sibling % 2 == 1 ? 0.07 : 0) + (kind is StorageKind.File ? 0.1 : 0);
        return Lighter(top, Math.Min(f, 0.6));
    }
}
