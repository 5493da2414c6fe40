/*
 * Builds the dashboard's reusable pieces as plain XAML element trees. Tile returns a tinted card
 * and hands its value and detail text blocks back through out parameters, so the caller fills and
 * updates them later. Flow puts elements into a grid whose column count is recounted on every
 * SizeChanged. Bars scales every row against one shared maximum, and Length turns each value into
 * a pair of star-sized columns. Table places a header, a rule and the data rows into auto-sized
 * grid rows, and Num builds the number cells, showing zero as a dash.
 */
using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace NasSync.App.Pages;

/// <summary>Shared building blocks of the dashboard pages: tiles, bar charts and tables.
///  Pure XAML construction - nothing here touches the engine.</summary>
internal static class Dash
{
    /// <summary>The glyph for "fingerprinted".</summary>
    public const string FingerprintGlyph = "\uE928";

    /// <summary>A small summary tile: a name over one big number, with a detail line under it.</summary>
    public static Border Tile(string title, string glyph, Color tint,
        out TextBlock value, out TextBlock detail, string? id = null) =>
        Tile(title, TileIcon(glyph), tint, out value, out detail, id);

    /// <summary>The native symbol for a tile, anchored to the caption's cap height instead of
    ///  inheriting the glyph's taller line box. The 11pt symbol remains the fallback for Segoe.</summary>
    public static FrameworkElement TileIcon(string glyph)
    {
        var brush = Mac.B("MacSecondaryText");
        // When Mac.Drawn returns an element, it is positioned against the caption. Otherwise the
        // code falls back to Mac.Icon at size 11 with a fixed 1px top margin.
        if (Mac.Drawn(glyph, 10, brush) is { } drawn)
        {
            bool isPadlock = glyph is "lock.fill" or "lock.open.fill";
            drawn.HorizontalAlignment = HorizontalAlignment.Left;
            drawn.VerticalAlignment = VerticalAlignment.Top;
            drawn.Margin = new(isPadlock ? 1.5 : 1, 6.4 - drawn.Height / 2, isPadlock ? 1 : 0, 0);
            return drawn;
        }

        // The cast throws if Mac.Icon returns something that is not a FrameworkElement.
        var icon = (FrameworkElement)Mac.Icon(glyph, 11, brush);
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new(0, 1, 0, 0);
        return icon;
    }

    /// <summary>
    /// The icon sits in an auto column and the caption in a star column that wraps, so long titles
    /// grow the header downward rather than widening the tile.
    /// </summary>
    public static Border Tile(string title, FrameworkElement icon, Color tint,
        out TextBlock value, out TextBlock detail, string? id = null)
    {
        var stack = new StackPanel { Spacing = 4 };
        var header = new Grid { ColumnSpacing = 9.5 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.Children.Add(icon);
        var name = new TextBlock { Text = title, Style = Ui.StyleOf("MacCaptionSecondary"), TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(name, 1);
        header.Children.Add(name);
        stack.Children.Add(header);

        value = new TextBlock { Style = Ui.StyleOf("MacTitle3") };
        stack.Children.Add(new ShrinkToFit(value, 0.7));
        detail = new TextBlock { Style = Ui.StyleOf("MacCaptionSecondary"), TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap };
        stack.Children.Add(detail);

        var tile = new Border
        {
            Child = stack, Padding = new(11, 11.5, 11, 11.5),
            CornerRadius = new(10), BorderThickness = new(1),
        };
        Tint(tile, tint);
        // The automation id goes on the value block, not the border, so automation can read the
        // number itself.
        if (id is not null)
            AutomationProperties.SetAutomationId(value, id);
        return tile;
    }

    /// <summary>Tints a <see cref="Tile"/> border in the "one accent flat over a clear card" style:
    ///  a 20/255 wash behind the text and a 46/255 rule around it. Flat, no gradient.</summary>
    public static void Tint(Border tile, Color tint)
    {
        // Only the tint's RGB is used: its own alpha is replaced by 20 for the wash and 46 for the
        // border.
        tile.Background = Ui.Brush(Color.FromArgb(20, tint.R, tint.G, tint.B));
        tile.BorderBrush = Ui.Brush(Color.FromArgb(46, tint.R, tint.G, tint.B));
    }

    /// <summary>Lays tiles in as many equal columns as the page is wide allows at <paramref name="minWidth"/>
    ///  - the columns are recounted and the layout redrawn whenever the page is resized, so a narrow window
    ///  gets fewer, wider tiles rather than a horizontal scrollbar.</summary>
    public static Grid Flow(IReadOnlyList<FrameworkElement> items, double minWidth = 120, double gap = 10)
    {
        var stretch = new Grid { ColumnSpacing = gap, RowSpacing = gap };
        foreach (var tile in items)
        {
            tile.HorizontalAlignment = HorizontalAlignment.Stretch;
            stretch.Children.Add(tile);
        }

        // Captured by the closure and kept across resizes. It starts at 0 so the first Layout
        // always builds the grid, unless items is empty.
        int columns = 0;
        void Layout(double width)
        {
            int n = items.Count;
            // Counts how many minWidth columns, each followed by a gap, fit in the width plus one
            // trailing gap: width 400, minWidth 120 and gap 10 give floor(410 / 130) = 3. An
            // infinite width means one column per item. With no items, a finite width gives
            // Math.Clamp a max of 1, so the range never falls below its min of 1.
            int wide = double.IsInfinity(width) ? n : Math.Clamp((int)Math.Floor((width + gap) / (minWidth + gap)), 1, Math.Max(1, n));
            // Balances the rows: rows = ceil(n / wide), then wide = ceil(n / rows). For 5 tiles
            // that fit 4 across, that gives 2 rows and 3 columns, so the rows hold 3 and 2 tiles
            // instead of 4 and 1.
            if (wide < n)
                wide = (int)Math.Ceiling(n / Math.Ceiling((double)n / wide));
            // SizeChanged fires on every pixel of a resize, so the grid is rebuilt only when the
            // column count actually changes.
            if (wide == columns)
                return;
            columns = wide;

            stretch.ColumnDefinitions.Clear();
            stretch.RowDefinitions.Clear();
            for (int c = 0; c < wide; c++)
                stretch.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Ceiling division: 5 items in 3 columns need 2 rows.
            for (int r = 0; r < (n + wide - 1) / wide; r++)
                stretch.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int i = 0; i < n; i++)
            {
                // Row-major placement, so the tiles keep their order from left to right and then
                // top to bottom.
                Grid.SetColumn(items[i], i % wide);
                Grid.SetRow(items[i], i / wide);
            }
        }

        // Before the first measure, all items go in one row. The real width then arrives through
        // SizeChanged.
        Layout(double.PositiveInfinity);
        stretch.SizeChanged += (_, e) => Layout(e.NewSize.Width);
        return stretch;
    }

    /// <summary>Arranges tiles in equal columns, each at least 170 wide.</summary>
    public static Grid TileRow(params Border[] tiles) => Flow(tiles, 170, 10);

    /// <summary>A captioned horizontal-bar chart: the longest bar fills the track, the rest are a
    ///  proportion of its value.</summary>
    public static StackPanel Bars(string caption, IReadOnlyList<Bar> bars, string empty = "Nothing yet")
    {
        // The shared scale is the largest Value or Whole across all bars. An empty list falls back
        // to 1, and the 1e-6 floor keeps the star weights positive when every value is zero. For
        // values 30 and 60 with a Whole of 80, the scale is 80, so the 60 bar fills 75% of the
        // track.
        double widest = Math.Max(bars.Select(b => Math.Max(b.Value, b.Whole ?? 0)).DefaultIfEmpty(1).Max(), 1e-6);
        var stack = new StackPanel { Spacing = 9 };
        stack.Children.Add(new TextBlock { Text = caption, Style = Ui.StyleOf("SecondaryCaptionText") });
        // The caption is still shown above the placeholder, so an empty chart keeps its heading.
        if (bars.Count == 0)
            stack.Children.Add(new TextBlock { Text = empty, Style = Ui.StyleOf("MacCallout"), Foreground = Mac.B("MacTertiaryText") });
        foreach (var bar in bars)
        {
            var row = new Grid { ColumnSpacing = 8 };
            // The fixed 150 label column and the 64 minimum reading column keep the tracks of all
            // rows starting and ending at the same x.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 64 });

            var leading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            if (bar.Glyph is not null)
            {
                leading.Children.Add(Mac.Symbol(bar.Glyph, 12, Ui.Brush(bar.Tint), 10));
                ((FrameworkElement)leading.Children[^1]).Width = 16;
            }
            // Capped: a row jutting past the bar would read as a second, misaligned column.
            leading.Children.Add(new TextBlock { Text = bar.Label, Style = Ui.StyleOf("MacCallout"), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = bar.Glyph is null ? 150 : 128 });
            // The tooltip carries the full label when the text block trims it.
            ToolTipService.SetToolTip(leading, bar.Label);
            row.Children.Add(leading);

            var track = new Grid { Height = 14, VerticalAlignment = VerticalAlignment.Center };
            // Whole is added first so the Value fill, added next in the same grid cell, draws over
            // it.
            if (bar.Whole is { } whole)
                track.Children.Add(Length(whole, widest, new Border
                {
                    CornerRadius = new(4), Background = Ui.Brush(Color.FromArgb(41, bar.Tint.R, bar.Tint.G, bar.Tint.B)),
                }));
            // Values of zero or below add no fill. Otherwise the 6px minimum in Length would show
            // a stub for nothing.
            if (bar.Value > 0)
            {
                // Light-to-solid fill in the bar's own tint.
                var fill = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(0, 1) };
                // A vertical gradient from the lightened tint at the top to the full tint at the
                // bottom.
                fill.GradientStops.Add(new GradientStop { Color = Lighter(bar.Tint), Offset = 0 });
                fill.GradientStops.Add(new GradientStop { Color = bar.Tint, Offset = 1 });
                track.Children.Add(Length(bar.Value, widest, new Border { CornerRadius = new(4), Background = fill }));
            }
            Grid.SetColumn(track, 1);
            row.Children.Add(track);
            var reading = new TextBlock { Text = bar.Text, Style = Ui.StyleOf("MacCallout"), FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Right, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(reading, 2);
            row.Children.Add(reading);
            // The bars are the only picture of the rates; their values have to be in AT, not just on screen.
            AutomationProperties.SetName(row, $"{bar.Label}: {bar.Text}");
            stack.Children.Add(row);
        }
        return stack;
    }

    /// <summary>A bar taking <paramref name="value"/> of <paramref name="top"/> of the track's width,
    ///  never narrower than 6.</summary>
    private static Grid Length(double value, double top, Border bar)
    {
        // The bar fills the first of two star columns weighted value and top - value, so it takes
        // value / top of the width: 60 of 80 gives 60* and 20*, which is three quarters.
        var grid = new Grid();
        // MinWidth 6 keeps tiny nonzero values visible. Math.Max on the next line keeps the rest
        // weight from going negative.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(value, GridUnitType.Star), MinWidth = 6 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0, top - value), GridUnitType.Star) });
        grid.Children.Add(bar);
        return grid;
    }

    /// <summary>A bar in a <see cref="Bars"/> chart: a label, a value (scaled against the longest),
    ///  the text printed at its end, its tint, an optional whole length drawn behind it and an optional glyph.</summary>
    public sealed record Bar(string Label, double Value, string Text, Color Tint, double? Whole = null, string? Glyph = null);

    /// <summary>A number cell for a history table: zero is drawn as a secondary dash, not a number.</summary>
    public static Cell Num(int n, Color? tint = null) =>
        n == 0 ? new("–", null, true) : new(n.ToString("N0", CultureInfo.CurrentCulture), tint);

    /// <summary>A columnar table: a secondary header, a separator rule, then one row per entry.
    ///  Columns size to their content; nothing here is virtualised.</summary>
    public static Grid Table(string[] columns, IEnumerable<Cell[]> rows)
    {
        // Left alignment stops the grid stretching, so the auto columns stay at their content
        // widths.
        Grid table = new() { ColumnSpacing = 16, RowSpacing = 8, HorizontalAlignment = HorizontalAlignment.Left };

        void Put(FrameworkElement element, int row, int column)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            table.Children.Add(element);
        }

        foreach (var _ in columns)
            table.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int c = 0; c < columns.Length; c++)
            Put(new TextBlock { Text = columns[c], Style = Ui.StyleOf("SecondaryCaptionText"), HorizontalAlignment = c == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right }, 0, c);

        // The separator sits in its own row, spanning every column.
        table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var rule = new Border { Height = 1, Style = Ui.StyleOf("TableRule") };
        Grid.SetColumnSpan(rule, columns.Length);
        Put(rule, 1, 0);

        // Data rows start at 2, after the header in row 0 and the rule in row 1.
        int r = 2;
        foreach (var row in rows)
        {
            table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Cells past the header count are dropped. Short rows simply leave their trailing
            // columns empty.
            for (int c = 0; c < row.Length && c < columns.Length; c++)
            {
                var cell = row[c];
                var text = new TextBlock
                {
                    Text = cell.Text, Style = Ui.StyleOf("MacCallout"), TextTrimming = TextTrimming.CharacterEllipsis,
                    HorizontalAlignment = c == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // Secondary cells take the secondary style and keep their normal weight. Primary
                // cells after the first column are made semibold.
                if (cell.Secondary)
                    text.Style = Ui.StyleOf("MacCalloutSecondary");
                else if (c > 0)
                    text.FontWeight = FontWeights.SemiBold;
                // A tint applies only to primary cells, so a dash from Num stays uncoloured even
                // if a tint was passed.
                if (cell.Tint is { } tint && !cell.Secondary)
                    text.Foreground = Mac.ForText(tint);
                Put(text, r, c);
            }
            r++;
        }
        return table;
    }

    /// <summary>One table cell: the text, an optional tint and whether it reads as secondary.</summary>
    public sealed record Cell(string Text, Color? Tint = null, bool Secondary = false);

    /// <summary>
    /// Moves each colour channel a quarter of the way toward 255 and keeps alpha: R 100 becomes 100
    /// + 155 × 0.25 = 138.75, truncated to 138 by the byte cast.
    /// </summary>
    public static Color Lighter(Color c) => Color.FromArgb(c.A,
        (byte)(c.R + (255 - c.R) * 0.25), (byte)(c.G + (255 - c.G) * 0.25), (byte)(c.B + (255 - c.B) * 0.25));
}
