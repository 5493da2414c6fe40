/*
 * A window's saved place, as WindowKeeper notes it: its position and size in the pixels of the
 * screen it was on, that screen's scale, and whether it was maximised. It is kept as a small JSON
 * file in the data folder. On fits it to a screen of today: the size is carried over in logical
 * units (pixels over scale), so a window saved at one scale opens the same size at another, kept
 * at least the window's least size and at most the screen's work area, and kept on the screen.
 */
using System;
using System.IO;
using System.Text.Json;

namespace NasSync.App;

/// <summary>
/// Where a window was and how big, in its screen's pixels, with that screen's scale.
/// </summary>
/// <param name="X">The left edge, in pixels.</param>
/// <param name="Y">The top edge, in pixels.</param>
/// <param name="Width">The width, in pixels.</param>
/// <param name="Height">The height, in pixels.</param>
/// <param name="Scale">Pixels per logical unit on the screen it was on (1.5 at 144 DPI).</param>
/// <param name="Maximized">It was left maximised.</param>
internal sealed record WindowPlace(int X, int Y, int Width, int Height, double Scale, bool Maximized)
{
    /// <summary>
    /// The place saved in the file, or null when there is none or it can't be read.
    /// </summary>
    public static WindowPlace? Load(string file)
    {
        try
        {
            var place = JsonSerializer.Deserialize<WindowPlace>(File.ReadAllText(file));
            // A size or scale that makes no sense is as good as none.
            return place is { Width: > 0, Height: > 0, Scale: > 0 } ? place : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes the place to the file; false when it couldn't be written.
    /// </summary>
    public bool Save(string file)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, JsonSerializer.Serialize(this));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// The place on a screen whose work area is (left, top, width, height) in pixels at
    /// <paramref name="scale"/>. <paramref name="here"/> says the saved place lies on that screen:
    /// then its position is kept, moved only as far as needed to lie inside the work area;
    /// otherwise the window is centred on it. The size is the saved one in logical units at the
    /// new scale, no smaller than (leastWidth, leastHeight) logical units and no larger than the
    /// work area.
    /// </summary>
    public (int X, int Y, int Width, int Height) On(int left, int top, int width, int height, double scale, bool here,
        double leastWidth, double leastHeight)
    {
        // For example, 1500 pixels saved at 1.5 is 1000 units, which is 1250 pixels at 1.25.
        var w = (int)Math.Round(Math.Max(Width / Scale, leastWidth) * scale);
        var h = (int)Math.Round(Math.Max(Height / Scale, leastHeight) * scale);
        w = Math.Min(w, width);
        h = Math.Min(h, height);

        int x, y;
        if (here)
        {
            x = Math.Clamp(X, left, left + width - w);
            y = Math.Clamp(Y, top, top + height - h);
        }
        else
        {
            x = left + (width - w) / 2;
            y = top + (height - h) / 2;
        }

        return (x, y, w, h);
    }
}
