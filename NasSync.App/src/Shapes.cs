/*
 * Builds WinUI vector icons as new elements sized to the caller's slot. Most factories pass a
 * path-markup string to Glyph, which parses it through Parse and wraps it in a centred Path with
 * uniform stretch. The drive and screen icons go through Drawn, which turns one requested width
 * into a box from their 30-unit reference geometry and can add a margin proportional to that
 * width. AsIcon, Seal, Padlock and Cloud build their result themselves, using a transform,
 * generated markup, a Viewbox or a geometry group. No state is shared between calls, and every
 * call creates new elements.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using P = Microsoft.UI.Xaml.Markup.XamlBindingHelper;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace NasSync.App;

/// Icon shapes: the sync cloud, the drive glyphs, shields, gauge, padlock and small toolbar glyphs.
/// Geometry strings use path markup syntax and are parsed at runtime.
public static class Shapes
{
    /// <summary>
    /// Rounded-corner body for Padlock, drawn in a 14 x 16 space: it spans x 0.5 to 13.5 and y 6.6
    /// to 16, and the closed lock's Canvas is 14 wide.
    /// </summary>
    const string LockBodyData = "M2.5,6.6 L11.5,6.6 C12.6,6.6 13.5,7.5 13.5,8.6 L13.5,14 C13.5,15.1 12.6,16 11.5,16 L2.5,16 C1.4,16 0.5,15.1 0.5,14 L0.5,8.6 C0.5,7.5 1.4,6.6 2.5,6.6 Z";
    /// <summary>
    /// Open path with no Z, so Padlock strokes it rather than fills it; both legs end at y 6.8,
    /// just inside the body's top edge at 6.6, so the arch meets the body with no gap.
    /// </summary>
    const string ShackleClosed = "M3.6,6.8 L3.6,4.4 C3.6,2.4 5.1,1 7,1 C8.9,1 10.4,2.4 10.4,4.4 L10.4,6.8";
    /// <summary>
    /// The same arch moved 6.8 units to the right, with its right leg stopping at 5.2 so it floats
    /// above the body; it reaches x 17.2, plus half the 2-unit stroke, which is why Padlock widens
    /// the open canvas to 18.5.
    /// </summary>
    const string ShackleOpen = "M10.4,6.8 L10.4,4.4 C10.4,2.4 11.9,1 13.8,1 C15.7,1 17.2,2.4 17.2,4.4 L17.2,5.2";

    /// <summary>
    /// Two wedges. The first is three quarters of a radius-9 disc centred at (9,11); the second is
    /// a quarter disc centred at (11,9), pulled out toward the upper right. Together their bounds
    /// are 20 x 20, which matches the square box Pie requests.
    /// </summary>
    const string PieData = "M9,11 L9,2 A9,9 0 1 0 18,11 Z M11,9 L11,0 A9,9 0 0 1 20,9 Z";
    /// <summary>
    /// Three bars with rounded tops and a baseline strip at y 16.5 to 18; the bounds are 18 x 15.
    /// Uniform stretch fits them into the size by 0.9·size box that Bars requests. For size 20 the
    /// box is 20 x 18, the scale is min(20/18, 18/15) ≈ 1.11, and the drawing is about 20 x 16.7.
    /// </summary>
    const string BarsData = "M3,15 L3,10 A1,1 0 0 1 4,9 L5,9 A1,1 0 0 1 6,10 L6,15 Z M8.5,15 L8.5,4 A1,1 0 0 1 9.5,3 L10.5,3 A1,1 0 0 1 11.5,4 L11.5,15 Z M14,15 L14,7 A1,1 0 0 1 15,6 L16,6 A1,1 0 0 1 17,7 L17,15 Z M1,16.5 L19,16.5 L19,18 L1,18 Z";
    /// <summary>
    /// Three rows 5 units apart, each a radius-1.2 dot made of two half-circle arcs plus a bar 1.5
    /// units thick.
    /// </summary>
    const string ListData = "M2,1.8 A1.2,1.2 0 1 0 2,4.2 A1.2,1.2 0 1 0 2,1.8 Z M6,2.25 L19,2.25 L19,3.75 L6,3.75 Z M2,6.8 A1.2,1.2 0 1 0 2,9.2 A1.2,1.2 0 1 0 2,6.8 Z M6,7.25 L19,7.25 L19,8.75 L6,8.75 Z M2,11.8 A1.2,1.2 0 1 0 2,14.2 A1.2,1.2 0 1 0 2,11.8 Z M6,12.25 L19,12.25 L19,13.75 L6,13.75 Z";
    /// <summary>
    /// The same three rows as ListData, but the second and third rows are shifted 5 units right, so
    /// they sit indented under the first.
    /// </summary>
    const string TreeData = "M2,1.8 A1.2,1.2 0 1 0 2,4.2 A1.2,1.2 0 1 0 2,1.8 Z M6,2.25 L19,2.25 L19,3.75 L6,3.75 Z M7,6.8 A1.2,1.2 0 1 0 7,9.2 A1.2,1.2 0 1 0 7,6.8 Z M11,7.25 L19,7.25 L19,8.75 L11,8.75 Z M7,11.8 A1.2,1.2 0 1 0 7,14.2 A1.2,1.2 0 1 0 7,11.8 Z M11,12.25 L19,12.25 L19,13.75 L11,13.75 Z";

    /// <summary>
    /// F0 (even-odd) turns the inner rounded rectangle into a hole, leaving a 1.5-unit frame. The
    /// bounds run from x 1 to 19 and y 1.5 to 14.5, giving the 18 x 13 ratio that Panes uses. A
    /// divider appended inside the hole is filled again under even-odd.
    /// </summary>
    const string PaneFrame = "F0 M3.5,1.5 L16.5,1.5 A2.5,2.5 0 0 1 19,4 L19,12 A2.5,2.5 0 0 1 16.5,14.5 L3.5,14.5 A2.5,2.5 0 0 1 1,12 L1,4 A2.5,2.5 0 0 1 3.5,1.5 Z M3.7,3 L16.3,3 A1.2,1.2 0 0 1 17.5,4.2 L17.5,11.8 A1.2,1.2 0 0 1 16.3,13 L3.7,13 A1.2,1.2 0 0 1 2.5,11.8 L2.5,4.2 A1.2,1.2 0 0 1 3.7,3 Z";
    /// <summary>
    /// The leading space keeps this subpath apart from the Z that ends PaneFrame when Panes
    /// concatenates the two. The bar spans the full inner height (y 3 to 13), centred at x 10. Any
    /// split value other than 1 or 2 appends an empty string and draws the bare frame.
    /// </summary>
    const string SplitColumns = " M9.25,3 L10.75,3 L10.75,13 L9.25,13 Z";
    /// <summary>
    /// A horizontal bar across the inner width (x 2.5 to 17.5), centred at y 8.
    /// </summary>
    const string SplitRows = " M2.5,7.25 L17.5,7.25 L17.5,8.75 L2.5,8.75 Z";

    /// <summary>
    /// Outline diamond in a 16 x 16 box; under even-odd filling, the inner diamond inset by 2.5
    /// becomes the hole.
    /// </summary>
    const string DiamondData = "F0 M8,0 L16,8 L8,16 L0,8 Z M8,2.5 L2.5,8 L8,13.5 L13.5,8 Z";
    /// <summary>
    /// F1 selects nonzero filling. Regions covered by several subpaths wound the same way stay
    /// filled, rather than alternating as they would under F0, so the fingers, palm and thumb can
    /// overlap.
    /// </summary>
    const string HandData = "F1 M0,27 L0,11.25 A2.75,2.75 0 0 1 5.5,11.25 L5.5,27 Z M7.5,27 L7.5,4.75 A2.75,2.75 0 0 1 13,4.75 L13,27 Z M15,27 L15,2.75 A2.75,2.75 0 0 1 20.5,2.75 L20.5,27 Z M22.5,27 L22.5,5.25 A2.75,2.75 0 0 1 28,5.25 L28,27 Z M0,25 L28,25 L28,32 L35,33.5 C35.5,40 31,47 25,50.5 C21,53 13,53 9,50.5 C4,47.5 0,43 0,37 Z M27.6,31.66 L33.6,20.95 A2.75,2.75 0 0 1 38.4,23.64 L32.4,34.35 Z";
    /// <summary>
    /// Nonzero ring. The outer radius-17 circle is traced with sweep 1 and the inner radius-14
    /// circle with sweep 0, so their opposite windings cancel inside and leave a 3-unit band.
    /// Inside the band sit five dots on an arc, a hub and a needle. The bounds are 34 x 34, so
    /// Gauge uses a square box.
    /// </summary>
    const string GaugeData = "F1 M17,0 A17,17 0 1 1 17,34 A17,17 0 1 1 17,0 Z M17,3 A14,14 0 1 0 17,31 A14,14 0 1 0 17,3 Z M8.32,11.84 A1.3,1.3 0 1 1 8.32,14.44 A1.3,1.3 0 1 1 8.32,11.84 Z M11.83,7.73 A1.3,1.3 0 1 1 11.83,10.33 A1.3,1.3 0 1 1 11.83,7.73 Z M17,6.2 A1.3,1.3 0 1 1 17,8.8 A1.3,1.3 0 1 1 17,6.2 Z M22.17,7.73 A1.3,1.3 0 1 1 22.17,10.33 A1.3,1.3 0 1 1 22.17,7.73 Z M25.68,11.84 A1.3,1.3 0 1 1 25.68,14.44 A1.3,1.3 0 1 1 25.68,11.84 Z M16.5,20.9 A2.6,2.6 0 1 1 16.5,26.1 A2.6,2.6 0 1 1 16.5,20.9 Z M14.64,21.99 L22.57,15.15 L23.43,15.85 L18.36,25.01 Z";
    /// <summary>
    /// The bounds run from x 0 to 8 and y 0 to 13, which is the 8/13 ratio Bolt applies to the
    /// height.
    /// </summary>
    const string BoltData = "M5.2,0 L0,7.4 L3.5,7.4 L2.6,13 L8,5.4 L4.5,5.4 Z";

    /// <summary>
    /// XamlBindingHelper.ConvertValue runs XAML's string-to-Geometry conversion, so every string
    /// here follows the same markup rules as a Path.Data attribute: an optional F0/F1 fill prefix,
    /// then M, L, A, C and Q commands.
    /// </summary>
    static Geometry Parse(string data) => (Geometry)P.ConvertValue(typeof(Geometry), data);

    public static FrameworkElement Cloud(double width, Brush color)
    {
        // With Nonzero fill, the overlapping circles and rectangle in the group merge into one
        // silhouette. EvenOdd would leave unfilled holes where two of them overlap.
        var group = new GeometryGroup { FillRule = FillRule.Nonzero };
        // Together the shapes span x 0 to 24 and y 0 to 16. The left circle reaches x 0 and y 16,
        // the right circle reaches x 24, and the middle circle's top is at y 0.
        group.Children.Add(new EllipseGeometry { Center = new Point(4.5, 11.5), RadiusX = 4.5, RadiusY = 4.5 });
        group.Children.Add(new EllipseGeometry { Center = new Point(10.5, 7.5), RadiusX = 7.5, RadiusY = 7.5 });
        group.Children.Add(new EllipseGeometry { Center = new Point(19, 11), RadiusX = 5, RadiusY = 5 });
        // The rectangle fills the gap between the side circles' centres down to y 16, so the cloud
        // has a flat base.
        group.Children.Add(new RectangleGeometry { Rect = new Rect(4.5, 9, 14.5, 7) });
        // Height = width·16/24 matches the 24 x 16 bounds, so the uniform stretch fills the box
        // exactly; for example, width 36 gives height 24.
        return new Path { Data = group, Fill = color, Stretch = Stretch.Uniform, Width = width,
            Height = width * 16 / 24, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    }

    /// <summary>
    /// boxWidth and boxHeight are the glyph's bounds in units where the drive body is 30 wide;
    /// margin holds left, top, right and bottom as fractions of the requested width.
    /// </summary>
    static FrameworkElement Drawn(string data, double boxWidth, double boxHeight,
        (double, double, double, double) margin, double width, Brush color, bool room)
    {
        // Both sides scale by width/30. Drive at width 60 gets a 60 x 43.7 box. DriveCheck at
        // width 30 gets 35 x 24.1, wider than the requested width because its badge adds 5
        // reference units.
        var glyph = Glyph(data, boxWidth * width / 30, boxHeight * width / 30, color);
        // Without room the glyph keeps the default zero margin. With room, Drive at width 30 gets
        // left 3.345, top 2.655, right 3.615 and bottom 2.211.
        if (room) glyph.Margin = new Thickness(margin.Item1 * width, margin.Item2 * width, margin.Item3 * width, margin.Item4 * width);
        return glyph;
    }

    // The HDD icon; with room it gets the margin that places it in its slot.
    public static FrameworkElement Drive(double width, Brush color, bool room = false) => Drawn(
        "F0 M2.15,9.8 L4.863,3.235 Q6.2,0 9.7,0 L20.3,0 Q23.8,0 25.137,3.235 L27.85,9.8 " +
        "Z M5.15,11.55 L24.85,11.55 A5.15,5.15 0 0 1 24.85,21.85 L5.15,21.85 A5.15,5.15 0 0 1 5.15,11.55 Z " +
        "M26.25,16.7 A1.65,1.65 0 0 1 22.95,16.7 A1.65,1.65 0 0 1 26.25,16.7 Z",
        30, 21.85, (0.1115, 0.0885, 0.1205, 0.0737), width, color, room);

    // Same drive with a checkmark badge in its bottom-left corner.
    public static FrameworkElement DriveCheck(double width, Brush color, bool room = false) => Drawn(
        "F0 M7.423,9.14 L9.863,3.235 Q11.2,0 14.7,0 L25.3,0 Q28.8,0 30.137,3.235 L32.85,9.8 L9.957,9.8 A8.4,8.4 0 0 0 7.423,9.14 Z " +
        "M12.529,11.55 L29.85,11.55 A5.15,5.15 0 0 1 29.85,21.85 L13.786,21.85 A8.4,8.4 0 0 0 12.529,11.55 Z " +
        "M31.25,16.7 A1.65,1.65 0 0 1 27.95,16.7 A1.65,1.65 0 0 1 31.25,16.7 Z " +
        "M13.2,17.5 A6.6,6.6 0 0 1 0,17.5 A6.6,6.6 0 0 1 13.2,17.5 Z " +
        "M4.407,17.185 L5.759,18.537 L8.88,14.859 A0.818,0.818 0 0 1 10.033,14.764 A0.818,0.818 0 0 1 10.128,15.917 " +
        "L6.432,20.273 A0.818,0.818 0 0 1 5.229,20.323 L3.249,18.343 A0.818,0.818 0 0 1 3.249,17.185 A0.818,0.818 0 0 1 4.407,17.185 Z",
        35, 24.1, (0.0594, 0.0861, 0.124, 0.1348), width, color, room);

    // Same drive with a Wi-Fi badge in its bottom-left corner.
    public static FrameworkElement DriveWifi(double width, Brush color, bool room = false) => Drawn(
        "F0 M6.553,9.8 L9.266,3.235 Q10.603,0 14.103,0 L24.703,0 Q28.203,0 29.54,3.235 L32.253,9.8 Z " +
        "M13.59,11.55 L29.253,11.55 A5.15,5.15 0 0 1 29.253,21.85 L10.528,21.85 L15.334,16.918 A2.86,2.86 0 0 0 15.233,12.827 A11.84,11.84 0 0 0 13.59,11.55 Z " +
        "M30.653,16.7 A1.65,1.65 0 0 1 27.353,16.7 A1.65,1.65 0 0 1 30.653,16.7 Z " +
        "M0.339,14.145 A10.04,10.04 0 0 1 14.007,14.145 A1.06,1.06 0 0 1 14.062,15.643 A1.06,1.06 0 0 1 12.564,15.698 A7.92,7.92 0 0 0 1.782,15.698 A1.06,1.06 0 0 1 0.284,15.643 A1.06,1.06 0 0 1 0.339,14.145 Z " +
        "M2.871,16.87 A6.32,6.32 0 0 1 11.475,16.87 A1.06,1.06 0 0 1 11.53,18.368 A1.06,1.06 0 0 1 10.032,18.423 A4.2,4.2 0 0 0 4.314,18.423 A1.06,1.06 0 0 1 2.816,18.368 A1.06,1.06 0 0 1 2.871,16.87 Z " +
        "M8.823,20.35 A1.65,1.65 0 0 1 5.523,20.35 A1.65,1.65 0 0 1 8.823,20.35 Z",
        34.403, 22, (0.0770, 0.0865, 0.1117, 0.1449), width, color, room);

    /// <summary>
    /// Uses the same outline, reference box and margins as Drive, but the lower panel holds five
    /// short rounded slots 3.09 units apart instead of the single dot.
    /// </summary>
    public static FrameworkElement InternalDrive(double width, Brush color, bool room = false) => Drawn(
        "F0 M2.15,9.8 L4.863,3.235 Q6.2,0 9.7,0 L20.3,0 Q23.8,0 25.137,3.235 L27.85,9.8 " +
        "Z M5.15,11.55 L24.85,11.55 A5.15,5.15 0 0 1 24.85,21.85 L5.15,21.85 A5.15,5.15 0 0 1 5.15,11.55 Z " +
        "M12.65,15.3 L12.65,18.1 A0.75,0.75 0 0 1 11.15,18.1 L11.15,15.3 A0.75,0.75 0 0 1 12.65,15.3 Z " +
        "M15.74,15.3 L15.74,18.1 A0.75,0.75 0 0 1 14.24,18.1 L14.24,15.3 A0.75,0.75 0 0 1 15.74,15.3 Z " +
        "M18.83,15.3 L18.83,18.1 A0.75,0.75 0 0 1 17.33,18.1 L17.33,15.3 A0.75,0.75 0 0 1 18.83,15.3 Z " +
        "M21.92,15.3 L21.92,18.1 A0.75,0.75 0 0 1 20.42,18.1 L20.42,15.3 A0.75,0.75 0 0 1 21.92,15.3 Z " +
        "M25.01,15.3 L25.01,18.1 A0.75,0.75 0 0 1 23.51,18.1 L23.51,15.3 A0.75,0.75 0 0 1 25.01,15.3 Z",
        30, 21.85, (0.1115, 0.0885, 0.1205, 0.0737), width, color, room);

    /// <summary>
    /// Even-odd filling makes the upper window and lower panel into holes in the body, and the dot
    /// inside the panel hole becomes filled again. The box is 30.79 wide, so at width 30 the glyph
    /// is 30.79 wide.
    /// </summary>
    public static FrameworkElement DriveOutline(double width, Brush color, bool room = false) => Drawn(
        "F0 M5.003,3.131 A5.07,5.07 0 0 1 9.687,0 L21.103,0 A5.07,5.07 0 0 1 25.787,3.131 L30.342,14.133 A5.893,5.893 0 0 1 24.897,22.28 L5.893,22.28 A5.893,5.893 0 0 1 0.448,14.133 Z " +
        "M9.819,1.84 L20.971,1.84 A2.99,2.99 0 0 1 23.733,3.686 L26.552,10.494 L4.238,10.494 L7.057,3.686 A2.99,2.99 0 0 1 9.819,1.84 Z " +
        "M5.893,12.604 L24.897,12.604 A3.783,3.783 0 0 1 24.897,20.17 L5.893,20.17 A3.783,3.783 0 0 1 5.893,12.604 Z " +
        "M26.186,16.4 A1.61,1.61 0 0 1 22.966,16.4 A1.61,1.61 0 0 1 26.186,16.4 Z",
        30.79, 22.28, (0.1115, 0.0885, 0.1239, 0.0742), width, color, room);

    /// <summary>
    /// Shares DriveOutline's frame, box and margins, with five rounded slots 3.2 units apart
    /// (radius-0.7 caps) in place of the dot.
    /// </summary>
    public static FrameworkElement InternalDriveOutline(double width, Brush color, bool room = false) => Drawn(
        "F0 M5.003,3.131 A5.07,5.07 0 0 1 9.687,0 L21.103,0 A5.07,5.07 0 0 1 25.787,3.131 L30.342,14.133 A5.893,5.893 0 0 1 24.897,22.28 L5.893,22.28 A5.893,5.893 0 0 1 0.448,14.133 Z " +
        "M9.819,1.84 L20.971,1.84 A2.99,2.99 0 0 1 23.733,3.686 L26.552,10.494 L4.238,10.494 L7.057,3.686 A2.99,2.99 0 0 1 9.819,1.84 Z " +
        "M5.893,12.604 L24.897,12.604 A3.783,3.783 0 0 1 24.897,20.17 L5.893,20.17 A3.783,3.783 0 0 1 5.893,12.604 Z " +
        "M12.4,14.887 L12.4,14.887 A0.7,0.7 0 0 1 13.1,15.587 L13.1,17.187 A0.7,0.7 0 0 1 12.4,17.887 L12.4,17.887 A0.7,0.7 0 0 1 11.7,17.187 L11.7,15.587 A0.7,0.7 0 0 1 12.4,14.887 Z " +
        "M15.6,14.887 L15.6,14.887 A0.7,0.7 0 0 1 16.3,15.587 L16.3,17.187 A0.7,0.7 0 0 1 15.6,17.887 L15.6,17.887 A0.7,0.7 0 0 1 14.9,17.187 L14.9,15.587 A0.7,0.7 0 0 1 15.6,14.887 Z " +
        "M18.8,14.887 L18.8,14.887 A0.7,0.7 0 0 1 19.5,15.587 L19.5,17.187 A0.7,0.7 0 0 1 18.8,17.887 L18.8,17.887 A0.7,0.7 0 0 1 18.1,17.187 L18.1,15.587 A0.7,0.7 0 0 1 18.8,14.887 Z " +
        "M22,14.887 L22,14.887 A0.7,0.7 0 0 1 22.7,15.587 L22.7,17.187 A0.7,0.7 0 0 1 22,17.887 L22,17.887 A0.7,0.7 0 0 1 21.3,17.187 L21.3,15.587 A0.7,0.7 0 0 1 22,14.887 Z " +
        "M25.2,14.887 L25.2,14.887 A0.7,0.7 0 0 1 25.9,15.587 L25.9,17.187 A0.7,0.7 0 0 1 25.2,17.887 L25.2,17.887 A0.7,0.7 0 0 1 24.5,17.187 L24.5,15.587 A0.7,0.7 0 0 1 25.2,14.887 Z",
        30.79, 22.28, (0.1115, 0.0885, 0.1239, 0.0742), width, color, room);

    // Drive outline with an exclamation badge in its bottom-left corner.
    public static FrameworkElement DriveAlert(double width, Brush color, bool room = false) => Drawn(
        "F0 M7.067,9.359 L9.646,3.131 A5.07,5.07 0 0 1 14.33,0 L25.746,0 A5.07,5.07 0 0 1 30.43,3.131 L34.985,14.133 A5.893,5.893 0 0 1 29.54,22.28 L13.672,22.28 A8.393,8.393 0 0 0 14.647,20.17 L29.54,20.17 A3.783,3.783 0 0 0 29.54,12.604 L13.251,12.604 A8.393,8.393 0 0 0 10.848,10.494 L31.195,10.494 L28.376,3.686 A2.99,2.99 0 0 0 25.614,1.84 L14.462,1.84 A2.99,2.99 0 0 0 11.7,3.686 L9.189,9.752 A8.393,8.393 0 0 0 7.067,9.359 Z " +
        "M30.829,16.4 A1.61,1.61 0 0 1 27.609,16.4 A1.61,1.61 0 0 1 30.829,16.4 Z " +
        "M13.226,17.74 A6.613,6.613 0 0 1 0,17.74 A6.613,6.613 0 0 1 13.226,17.74 Z " +
        "M7.518,14.404 L7.398,18.11 A0.785,0.785 0 0 1 5.828,18.11 L5.708,14.404 A0.905,0.905 0 1 1 7.518,14.404 Z " +
        "M7.713,20.87 A1.1,1.1 0 0 1 5.513,20.87 A1.1,1.1 0 0 1 7.713,20.87 Z",
        35.433, 24.353, (0.0595, 0.0787, 0.1250, 0.1337), width, color, room);

    /// <summary>
    /// Shares DriveAlert's frame, badge disc, box and margins. The cross lies inside the solid
    /// badge disc, so even-odd filling cuts it out and the background shows through as a plus.
    /// </summary>
    public static FrameworkElement DriveOutlinePlus(double width, Brush color, bool room = false) => Drawn(
        "F0 M7.067,9.359 L9.646,3.131 A5.07,5.07 0 0 1 14.33,0 L25.746,0 A5.07,5.07 0 0 1 30.43,3.131 L34.985,14.133 A5.893,5.893 0 0 1 29.54,22.28 L13.672,22.28 A8.393,8.393 0 0 0 14.647,20.17 L29.54,20.17 A3.783,3.783 0 0 0 29.54,12.604 L13.251,12.604 A8.393,8.393 0 0 0 10.848,10.494 L31.195,10.494 L28.376,3.686 A2.99,2.99 0 0 0 25.614,1.84 L14.462,1.84 A2.99,2.99 0 0 0 11.7,3.686 L9.189,9.752 A8.393,8.393 0 0 0 7.067,9.359 Z " +
        "M30.829,16.4 A1.61,1.61 0 0 1 27.609,16.4 A1.61,1.61 0 0 1 30.829,16.4 Z " +
        "M13.226,17.74 A6.613,6.613 0 0 1 0,17.74 A6.613,6.613 0 0 1 13.226,17.74 Z " +
        "M7.413,14.41 L7.413,16.94 L9.943,16.94 A0.8,0.8 0 0 1 9.943,18.54 L7.413,18.54 L7.413,21.07 A0.8,0.8 0 0 1 5.813,21.07 L5.813,18.54 L3.283,18.54 A0.8,0.8 0 0 1 3.283,16.94 L5.813,16.94 L5.813,14.41 A0.8,0.8 0 0 1 7.413,14.41 Z",
        35.433, 24.353, (0.0595, 0.0787, 0.1250, 0.1337), width, color, room);

    // Drive outline standing on a network line.
    public static FrameworkElement DriveOnLine(double width, Brush color, bool room = false) => Drawn(
        "F0 M4.466,2.84 A4.6,4.6 0 0 1 8.717,0 L18.914,0 A4.6,4.6 0 0 1 23.165,2.84 L27.224,12.644 A5.358,5.358 0 0 1 22.273,20.052 L14.667,20.052 L14.667,22.977 A3.028,3.028 0 0 1 16.445,24.771 L24.43,24.771 A1.041,1.041 0 0 1 24.43,26.853 L16.445,26.853 A3.028,3.028 0 0 1 10.759,26.853 L2.774,26.853 A1.041,1.041 0 0 1 2.774,24.771 L10.759,24.771 A3.028,3.028 0 0 1 12.537,22.977 L12.537,20.052 L5.358,20.052 A5.358,5.358 0 0 1 0.407,12.644 Z " +
        "M8.816,1.859 L18.815,1.859 A2.5,2.5 0 0 1 21.125,3.403 L23.656,9.518 A5.358,5.358 0 0 0 22.273,9.336 L5.358,9.336 A5.358,5.358 0 0 0 3.975,9.518 L6.506,3.403 A2.5,2.5 0 0 1 8.816,1.859 Z " +
        "M5.358,11.436 L22.273,11.436 A3.258,3.258 0 0 1 22.273,17.952 L5.358,17.952 A3.258,3.258 0 0 1 5.358,11.436 Z " +
        "M23.551,14.694 A1.545,1.545 0 0 1 20.461,14.694 A1.545,1.545 0 0 1 23.551,14.694 Z",
        27.631, 28.84, (0.1114, 0.0773, 0.1254, 0.0747), width, color, room);

    /// <summary>
    /// Scales the geometry by scale and centres it with a matrix transform instead of using
    /// Stretch, inside a square that is at least box wide.
    /// </summary>
    public static PathIcon AsIcon(string data, double scale, double box = 16)
    {
        var g = Parse(data);
        // The bounds are read before the transform is assigned, so they are in raw markup units,
        // offset included.
        Rect b = g.Bounds;
        double w = b.Width * scale, h = b.Height * scale;
        // size is the larger scaled side rounded up, but never less than box. Bounds of 20 x 10 at
        // scale 0.5 give 10 x 5 and size 16; at scale 1.2 they give 24 x 12 and size 24.
        double size = Math.Max(box, Math.Ceiling(Math.Max(w, h)));
        // The matrix scales uniformly, then shifts so the bounds' origin maps to zero and the
        // drawing sits centred. For bounds at (2,3) of size 20 x 10 with scale 0.5 and size 16, tx
        // = 3 − 1 = 2 and ty = 5.5 − 1.5 = 4, so the drawing covers x 3–13 and y 5.5–10.5 and is
        // centred on 8.
        g.Transform = new MatrixTransform { Matrix = new Matrix(scale, 0, 0, scale, (size - w) / 2 - b.X * scale, (size - h) / 2 - b.Y * scale) };
        var icon = new PathIcon { Data = g, Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
        // pad is zero when size equals box, and negative when the icon outgrows it. A size-24 icon
        // with box 16 gets −4 on every side, so it still occupies a 16 x 16 layout slot while
        // drawing 4 units past each edge.
        double pad = (box - size) / 2;
        icon.Margin = new Thickness(pad);
        return icon;
    }

    /// <summary>
    /// Even-odd filling makes the top strip and the content area into holes in the rounded body,
    /// and the bar near the bottom of the content area is filled again. Screen shares its 30 x
    /// 23.455 reference box and margins with Rack.
    /// </summary>
    public static FrameworkElement Screen(double width, Brush color, bool room = false) => Drawn(
        "F0 M4.911,0 L25.089,0 A4.911,4.911 0 0 1 30,4.911 L30,18.544 A4.911,4.911 0 0 1 25.089,23.455 L4.911,23.455 A4.911,4.911 0 0 1 0,18.544 L0,4.911 A4.911,4.911 0 0 1 4.911,0 Z " +
        "M4.911,2.048 L25.089,2.048 A2.863,2.863 0 0 1 27.89,4.32 L2.11,4.32 A2.863,2.863 0 0 1 4.911,2.048 Z " +
        "M2.048,6.089 L27.952,6.089 L27.952,18.544 A2.863,2.863 0 0 1 25.089,21.407 L4.911,21.407 A2.863,2.863 0 0 1 2.048,18.544 Z " +
        "M6.558,15.248 L23.453,15.248 A1.108,1.108 0 0 1 24.561,16.356 L24.561,18.253 A1.108,1.108 0 0 1 23.453,19.361 L6.558,19.361 A1.108,1.108 0 0 1 5.45,18.253 L5.45,16.356 A1.108,1.108 0 0 1 6.558,15.248 Z",
        30, 23.455, (0.1086, 0.0729, 0.1227, 0.0724), width, color, room);

    // Rack icon: a frame with three bays, each with a status dot.
    public static FrameworkElement Rack(double width, Brush color, bool room = false) => Drawn(
        "F0 M3.429,0 L26.571,0 A3.429,3.429 0 0 1 30,3.429 L30,20.026 A3.429,3.429 0 0 1 26.571,23.455 L3.429,23.455 A3.429,3.429 0 0 1 0,20.026 L0,3.429 A3.429,3.429 0 0 1 3.429,0 Z " +
        "M3.429,2.048 L26.571,2.048 A1.381,1.381 0 0 1 27.952,3.429 L27.952,7.212 L2.048,7.212 L2.048,3.429 A1.381,1.381 0 0 1 3.429,2.048 Z " +
        "M2.048,9.145 L27.952,9.145 L27.952,14.31 L2.048,14.31 Z " +
        "M2.048,16.243 L27.952,16.243 L27.952,20.026 A1.381,1.381 0 0 1 26.571,21.407 L3.429,21.407 A1.381,1.381 0 0 1 2.048,20.026 Z " +
        "M25.103,4.63 A1.622,1.622 0 0 1 21.859,4.63 A1.622,1.622 0 0 1 25.103,4.63 Z " +
        "M25.103,11.728 A1.622,1.622 0 0 1 21.859,11.728 A1.622,1.622 0 0 1 25.103,11.728 Z " +
        "M25.103,18.825 A1.622,1.622 0 0 1 21.859,18.825 A1.622,1.622 0 0 1 25.103,18.825 Z",
        30, 23.455, (0.1086, 0.0729, 0.1227, 0.0724), width, color, room);

    // Shield with a padlock, normalized to (0,0)
    public static FrameworkElement ShieldLock(double width, Brush color) => Glyph(
        "F0 M11.42,0.371 A6.006,6.006 0 0 1 15.58,0.371 L25.249,3.94 A2.679,2.679 0 0 1 27,6.453 L27,19.527 C27,24.885 23.426,28.088 13.5,32.823 C3.574,28.088 0,24.885 0,19.527 L0,6.453 A2.679,2.679 0 0 1 1.751,3.94 Z M7.388,15.495 A1.41,1.41 0 0 1 8.798,14.085 L8.918,14.085 L8.918,11.301 A4.582,4.582 0 0 1 18.082,11.301 L18.082,14.085 L18.202,14.085 A1.41,1.41 0 0 1 19.612,15.495 L19.612,23 A1.41,1.41 0 0 1 18.202,24.41 L8.798,24.41 A1.41,1.41 0 0 1 7.388,23 Z M10.638,14.085 L10.638,11.301 A2.862,2.862 0 0 1 16.362,11.301 L16.362,14.085 Z",
        width, width * 32.823 / 27, color);

    // Shield with a checkmark, normalized to (0,0)
    public static FrameworkElement ShieldCheck(double width, Brush color) => Glyph(
        "F0 M11.42,0.371 A6.006,6.006 0 0 1 15.58,0.371 L25.249,3.94 A2.679,2.679 0 0 1 27,6.453 L27,19.527 C27,24.885 23.426,28.088 13.5,32.823 C3.574,28.088 0,24.885 0,19.527 L0,6.453 A2.679,2.679 0 0 1 1.751,3.94 Z M8.062,16.062 L11.482,20.281 L18.671,9.17 A1.339,1.339 0 0 1 20.92,10.625 L12.728,23.286 A1.339,1.339 0 0 1 10.563,23.402 L5.981,17.748 A1.339,1.339 0 0 1 8.062,16.062 Z",
        width, width * 32.823 / 27, color);

    /// <summary>
    /// The outer radius-17 and inner radius-14.6 circles are traced in the same direction, so F0
    /// even-odd filling is what cuts the ring. The seven dots, the hub and the needle lie inside
    /// the hole and are filled. The bounds are 34 x 34, hence the square box.
    /// </summary>
    public static FrameworkElement GaugeThird(double width, Brush color) => Glyph(
        "F0 M34,17 A17,17 0 0 1 0,17 A17,17 0 0 1 34,17 Z " +
        "M31.6,17 A14.6,14.6 0 0 1 2.4,17 A14.6,14.6 0 0 1 31.6,17 Z " +
        "M8.897,22.4 A1.25,1.25 0 0 1 6.397,22.4 A1.25,1.25 0 0 1 8.897,22.4 Z " +
        "M7.614,15.125 A1.25,1.25 0 0 1 5.114,15.125 A1.25,1.25 0 0 1 7.614,15.125 Z " +
        "M11.308,8.727 A1.25,1.25 0 0 1 8.808,8.727 A1.25,1.25 0 0 1 11.308,8.727 Z " +
        "M18.25,6.2 A1.25,1.25 0 0 1 15.75,6.2 A1.25,1.25 0 0 1 18.25,6.2 Z " +
        "M25.192,8.727 A1.25,1.25 0 0 1 22.692,8.727 A1.25,1.25 0 0 1 25.192,8.727 Z " +
        "M28.886,15.125 A1.25,1.25 0 0 1 26.386,15.125 A1.25,1.25 0 0 1 28.886,15.125 Z " +
        "M27.603,22.4 A1.25,1.25 0 0 1 25.103,22.4 A1.25,1.25 0 0 1 27.603,22.4 Z " +
        "M16.401,14.47 L13.335,10.917 A1.2,1.2 0 0 0 11.518,12.485 L14.585,16.038 A2.6,2.6 0 1 0 16.401,14.47 Z",
        width, width, color);

    /// <summary>
    /// Scales a caller-supplied box by font/20, so sizes authored for a 20-unit font follow the
    /// text size; a 20 x 14 box at font 15 becomes 15 x 10.5.
    /// </summary>
    public static FrameworkElement Small(string data, double width, double height, double font, Brush color)
        => Glyph(data, width * font / 20, height * font / 20, color);

    /// <summary>
    /// Uniform stretch maps the geometry's bounds into the box with its aspect ratio kept, so
    /// coordinate offsets in the markup do not matter. If the box's aspect differs from the bounds,
    /// one axis is left short.
    /// </summary>
    static FrameworkElement Glyph(string data, double width, double height, Brush color)
        => new Path { Data = Parse(data), Fill = color, Stretch = Stretch.Uniform, Width = width, Height = height,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

    /// Scalloped seal in the given colour with a checkmark stroked in the page colour.
    public static FrameworkElement Seal(double size, Brush color)
    {
        // F1 fills the generated outline with nonzero. After M comes the first point, and the L
        // appended after it lets every following coordinate pair continue as line segments.
        var data = new System.Text.StringBuilder("F1 M");
        // The invariant culture keeps the decimal separator a '.'. A culture using decimal commas
        // would run the numbers into the commas that separate x from y.
        var culture = CultureInfo.InvariantCulture;
        // 96 samples over 12 lobes gives 8 points per lobe.
        const int steps = 96;
        for (int i = 0; i <= steps; i++)
        {
            // The angle runs from 0 to 2π. The final sample, at i == steps, lands back on the
            // first point before Z.
            double a = i * Math.PI * 2 / steps;
            // The radius moves between 0.5 and 0.43 twelve times around the circle. At a = 0, cos
            // 0 = 1 gives 0.5; at a = π/12, cos π = −1 gives 0.5 × 0.86 = 0.43.
            double rad = 0.5 * (0.93 + 0.07 * Math.Cos(12 * a));
            // Points lie in a unit square, starting at the top and moving clockwise on screen. i =
            // 0 writes "0.5,0 ", and every value is rounded to at most four decimals.
            data.Append(culture, $"{0.5 + rad * Math.Sin(a):0.####},{0.5 - rad * Math.Cos(a):0.####} ");
            if (i == 0) data.Append('L');
        }
        data.Append('Z');
        // The Grid stacks the seal and the checkmark in one size x size cell.
        var art = new Grid { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
        // Lobe tips fall at a = 0, π/2, π and 3π/2, where cos 12a = 1, so the outline touches all
        // four edges of the unit square. Stretch.Fill therefore maps it to size x size without
        // distortion.
        art.Children.Add(new Path { Data = Parse(data.ToString()), Fill = color, Stretch = Stretch.Fill });
        // The Polyline is not stretched, so its points and stroke are scaled from size by hand. At
        // size 40 the points are (12.4,20.8), (18,26) and (28,14.4), with a 4-unit stroke.
        art.Children.Add(new Polyline
        {
            Points = { new Point(size * 0.31, size * 0.52), new Point(size * 0.45, size * 0.65), new Point(size * 0.7, size * 0.36) },
            Stroke = (Brush)Mac.B("MacPage"),
            StrokeThickness = size * 0.1,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round
        });
        return art;
    }

    /// <summary>
    /// Both markups have square bounds (16 x 16 and 34 x 34), so a square box fills exactly.
    /// </summary>
    public static FrameworkElement Diamond(double size, Brush color) => Glyph(DiamondData, size, size, color);
    public static FrameworkElement Gauge(double size, Brush color) => Glyph(GaugeData, size, size, color);

    // Drive with a plus badge in its bottom-left corner.
    public static FrameworkElement DriveAdd(double width, Brush color, bool room = false) => Drawn(
        "F0 M7.423,9.14 L9.863,3.235 Q11.2,0 14.7,0 L25.3,0 Q28.8,0 30.137,3.235 L32.85,9.8 L9.957,9.8 A8.4,8.4 0 0 0 7.423,9.14 Z " +
        "M12.529,11.55 L29.85,11.55 A5.15,5.15 0 0 1 29.85,21.85 L13.786,21.85 A8.4,8.4 0 0 0 12.529,11.55 Z " +
        "M31.25,16.7 A1.65,1.65 0 0 1 27.95,16.7 A1.65,1.65 0 0 1 31.25,16.7 Z " +
        "M13.2,17.5 A6.6,6.6 0 0 1 0,17.5 A6.6,6.6 0 0 1 13.2,17.5 Z " +
        "M5.808,13.54 L7.392,13.54 L7.392,16.708 L10.56,16.708 L10.56,18.292 L7.392,18.292 L7.392,21.46 L5.808,21.46 L5.808,18.292 L2.64,18.292 L2.64,16.708 L5.808,16.708 Z",
        35, 24.1, (0.0594, 0.0861, 0.124, 0.1348), width, color, room);

    // Open hand, sized by height.
    public static FrameworkElement Hand(double height, Brush color) => Glyph(HandData, height * 38.75 / 52.4, height, color);

    // Lightning bolt on a viewBox of 8 x 13, sized by height.
    public static FrameworkElement Bolt(double height, Brush color) => Glyph(BoltData, height * 8 / 13, height, color);

    /// <summary>
    /// 18.2 x 12.4 is the bounds of both markups (x 0.8 to 19, y 1.8 to 14.2), so the glyph fills
    /// its box; width 18.2 gives height 12.4.
    /// </summary>
    public static FrameworkElement Lines(bool tree, double width, Brush color)
        => Glyph(tree ? TreeData : ListData, width, width * 12.4 / 18.2, color);

    /// A window frame with a vertical divider (split 1), a horizontal divider (split 2) or none.
    public static FrameworkElement Panes(int split, double width, Brush color) => Glyph(
        PaneFrame + split switch { 2 => SplitRows, 1 => SplitColumns, _ => "" },
        width, width * 13.0 / 18.0, color);

    // Pie-chart glyph
    public static FrameworkElement Pie(double size, Brush color)
        => new Path { Data = Parse(PieData), Fill = color, Stretch = Stretch.Uniform, Width = size, Height = size,
            VerticalAlignment = VerticalAlignment.Center };

    // Bar-chart glyph
    public static FrameworkElement Bars(double size, Brush color)
        => new Path { Data = Parse(BarsData), Fill = color, Stretch = Stretch.Uniform, Width = size, Height = size * 18 / 20,
            VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// Draws in raw lock units on a Canvas and lets a Viewbox scale the whole drawing to the
    /// requested height.
    /// </summary>
    public static FrameworkElement Padlock(double height, Brush color, bool open)
    {
        // A Canvas does not size itself to its children, so this explicit size is what the Viewbox
        // measures and scales.
        var art = new Canvas { Width = open ? 18.5 : 14, Height = 16 };
        art.Children.Add(new Path { Data = Parse(LockBodyData), Fill = color });
        // The shackle is stroked 2 units wide with round caps. It is added after the body, so it
        // draws on top, and the closed legs end just inside the body.
        var shackle = new Path { Data = Parse(open ? ShackleOpen : ShackleClosed), Stroke = color, StrokeThickness = 2,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        art.Children.Add(shackle);
        // The width keeps the canvas aspect ratio: height 24 gives 21 closed (14/16) and 27.75
        // open (18.5/16).
        return new Viewbox { Height = height, Width = height * art.Width / 16, Stretch = Stretch.Uniform, Child = art };
    }
}
