/*
 * The tray menu's icons, by the names TrayMenu gives its lines ("folder", "lock.fill", ...). Each
 * name has plain shapes in path data (as PathData reads it) on a 16-unit square: lines that are
 * drawn with a round pen, and solid parts that are filled. Draw scales them to the size asked and
 * keeps each picture it made, since the menu is built afresh every time it opens.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace NasSync.Agent;

/// <summary>The pictures beside the tray menu's lines, drawn from path data by name.</summary>
internal static class Icons
{
    // A circle of radius 6.5 round the middle, which several icons start from.
    private const string Ring = "M1.5 8 A6.5 6.5 0 1 1 14.5 8 A6.5 6.5 0 1 1 1.5 8 Z ";

    // A shield, for the protection and Bastion icons.
    private const string Shield = "M8 1.5 L14 3.5 L14 8 Q14 12.5 8 14.5 Q2 12.5 2 8 L2 3.5 Z ";

    // A small drive in the lower left, for the icons with a badge beside it.
    private const string SmallDrive = "M1.5 7.5 L9.5 7.5 L9.5 13.5 L1.5 13.5 Z M7 10.5 L7.5 10.5 ";

    // A drive seen from the front, with its light.
    private const string Drive = "M3 3.5 L13 3.5 L14.5 8 L14.5 12.5 L1.5 12.5 L1.5 8 Z M1.5 8 L14.5 8 ";

    /// <summary>Each icon name the menu uses: the lines, and the parts that are filled.</summary>
    private static readonly Dictionary<string, (string Lines, string Solid)> Shapes = new(StringComparer.Ordinal)
    {
        ["plus"] = ("M8 3 L8 13 M3 8 L13 8", ""),
        ["folder"] = ("M1.5 3.5 L6 3.5 L7.5 5 L14.5 5 L14.5 13 L1.5 13 Z", ""),
        ["server.rack"] = ("M2 2.5 L14 2.5 L14 7 L2 7 Z M2 9 L14 9 L14 13.5 L2 13.5 Z M4.5 4.75 L5 4.75 M4.5 11.25 L5 11.25", ""),
        ["externaldrive"] = (Drive + "M11.5 10.25 L12 10.25", ""),
        ["externaldrive.fill"] = ("", Drive),
        ["externaldrive.badge.plus"] = (SmallDrive + "M12.5 1.5 L12.5 7.5 M9.5 4.5 L15.5 4.5", ""),
        ["externaldrive.badge.exclamationmark"] = (SmallDrive + "M13 2 L13 9 M13 12.5 L13 13", ""),
        ["exclamationmark.triangle"] = ("M8 1.5 L15 14 L1 14 Z M8 6 L8 10 M8 12 L8 12.2", ""),
        ["exclamationmark.2"] = ("M5.5 2 L5.5 10 M5.5 13 L5.5 13.5 M10.5 2 L10.5 10 M10.5 13 L10.5 13.5", ""),
        ["exclamationmark.shield"] = (Shield + "M8 5 L8 9 M8 11.5 L8 11.7", ""),
        ["lock.shield"] = (Shield + "M6 8 L10 8 L10 11 L6 11 Z M6.75 8 L6.75 6.75 A1.25 1.25 0 0 1 9.25 6.75 L9.25 8", ""),
        ["lock"] = ("M3.5 7.5 L12.5 7.5 L12.5 14.5 L3.5 14.5 Z M5.5 7.5 L5.5 5 A2.5 2.5 0 0 1 10.5 5 L10.5 7.5", ""),
        ["lock.fill"] = ("M5.5 7.5 L5.5 5 A2.5 2.5 0 0 1 10.5 5 L10.5 7.5", "M3.5 7.5 L12.5 7.5 L12.5 14.5 L3.5 14.5 Z"),
        ["lock.open.fill"] = ("M8.5 7.5 L8.5 4.5 A2.5 2.5 0 0 1 13.5 4.5 L13.5 6", "M1.5 7.5 L10.5 7.5 L10.5 14.5 L1.5 14.5 Z"),
        ["key"] = ("M2 6 A3 3 0 1 1 8 6 A3 3 0 1 1 2 6 Z M7.5 7.5 L14 14 M11.5 11.5 L13 10 M12.8 12.8 L14.3 11.3", ""),
        ["arrow.triangle.2.circlepath"] = ("M2.5 8 A5.5 5.5 0 0 1 12.5 4.5 M12.5 1.5 L12.5 4.5 L9.5 4.5 " +
                                           "M13.5 8 A5.5 5.5 0 0 1 3.5 11.5 M3.5 14.5 L3.5 11.5 L6.5 11.5", ""),
        ["arrow.clockwise"] = ("M13 8 A5 5 0 1 1 11.5 4.5 M11.5 1.5 L11.5 4.5 L8.5 4.5", ""),
        ["icloud"] = ("M4.5 12.5 A3 3 0 0 1 4 6.6 A4 4 0 0 1 11.6 5.5 A3.5 3.5 0 0 1 11.5 12.5 Z", ""),
        ["wrench"] = ("M2.5 13.5 L7 9 A4 4 0 0 1 10.5 2 L9.5 5 L11 6.5 L14 5.5 A4 4 0 0 1 7 9 Z", ""),
        ["checkmark.circle"] = (Ring + "M5 8.2 L7.2 10.5 L11 5.8", ""),
        ["checkmark.seal"] = ("M8 1.5 L12.6 3.4 L14.5 8 L12.6 12.6 L8 14.5 L3.4 12.6 L1.5 8 L3.4 3.4 Z M5 8.2 L7.2 10.5 L11 5.8", ""),
        ["play.circle"] = (Ring + "M6.5 5 L11 8 L6.5 11 Z", ""),
        ["questionmark.circle"] = (Ring + "M6 6.2 A2 2 0 1 1 8 8.2 L8 9.5 M8 11.5 L8 11.7", ""),
        ["star.circle"] = (Ring + "M8 4.5 L9 7 L11.5 7 L9.5 8.6 L10.3 11.2 L8 9.7 L5.7 11.2 L6.5 8.6 L4.5 7 L7 7 Z", ""),
        ["clock"] = (Ring + "M8 4.5 L8 8 L10.5 9.5", ""),
        ["cart"] = ("M1.5 2.5 L3.5 2.5 L5 10.5 L12.5 10.5 L14 4.5 L4 4.5 M6 13 L6.2 13 M11.5 13 L11.7 13", ""),
        ["macwindow"] = ("M1.5 2.5 L14.5 2.5 L14.5 13.5 L1.5 13.5 Z M1.5 5.5 L14.5 5.5", ""),
        ["gearshape"] = ("M3.5 8 A4.5 4.5 0 1 1 12.5 8 A4.5 4.5 0 1 1 3.5 8 Z M6.2 8 A1.8 1.8 0 1 1 9.8 8 A1.8 1.8 0 1 1 6.2 8 Z " +
                         "M8 1.5 L8 3.5 M8 12.5 L8 14.5 M1.5 8 L3.5 8 M12.5 8 L14.5 8 " +
                         "M3.4 3.4 L4.8 4.8 M11.2 11.2 L12.6 12.6 M3.4 12.6 L4.8 11.2 M11.2 4.8 L12.6 3.4", ""),
    };

    /// <summary>The pictures made so far, by name and size.</summary>
    private static readonly Dictionary<(string, int), Bitmap> Made = [];

    /// <summary>The icon called <paramref name="name"/>, <paramref name="size"/> pixels square, in
    /// <paramref name="color"/>; null for no name or a name the table doesn't hold.</summary>
    public static Bitmap? Draw(string name, int size, Color color)
    {
        if (!Shapes.TryGetValue(name, out var shape)) return null;
        if (Made.TryGetValue((name, size), out var made)) return made;
        var bitmap = new Bitmap(size, size);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.ScaleTransform(size / 16f, size / 16f);
            if (shape.Solid.Length > 0)
            {
                using var solid = PathData.Parse(shape.Solid);
                using var brush = new SolidBrush(color);
                g.FillPath(brush, solid);
            }
            if (shape.Lines.Length > 0)
            {
                using var lines = PathData.Parse(shape.Lines);
                using var pen = new Pen(color, 1.3f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
                g.DrawPath(pen, lines);
            }
        }
        Made[(name, size)] = bitmap;
        return bitmap;
    }
}
