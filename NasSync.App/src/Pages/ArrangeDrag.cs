/*
 * Wraps each arrange row in a transparent holder grid that is both drag source and drop target,
 * and moves a key within its own list when it is dropped there. A left mouse press followed by a
 * move of 4 pixels or more starts the drag. DragStarting records the key and list in fields shared
 * by every holder built by the same ArrangeDrag instance, so a holder of another list refuses the
 * drop. While dragging, the half of the row under the pointer picks an insertion index, and ShowAt
 * keeps at most one marker line visible across all holders. Drop or DropCompleted clears the
 * shared state and the marker, and Drop passes the key and index to the caller's move callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace NasSync.App.Pages;
using NasSync.App;

/// <summary>Custom drag for an edit-mode arrange row. A mouse press and a short move on the row start the
/// drag; while it is over a row of the same list, a line above or below that row shows where the key
/// would land. The drop point then decides the order.</summary>
internal sealed class ArrangeDrag
{
    /// <summary>
    /// Marks a data package as an arrange drag; Where and DragOver refuse packages without it.
    /// </summary>
    private const string Format = "NasSync.ArrangeRow";

    /// <summary>
    /// Key and list of the drag in progress; set in DragStarting and cleared on Drop or
    /// DropCompleted.
    /// </summary>
    private string _key, _list;
    /// <summary>
    /// The one marker line now visible, so ShowAt can collapse it before showing another.
    /// </summary>
    private FrameworkElement _shown;
    /// <summary>
    /// Holder that last asked for a marker; DragLeave hides the marker only when it comes from that
    /// holder.
    /// </summary>
    private Grid _owner;
    /// <summary>
    /// Marker pair per list and index, shared so a holder can reach the bottom line of its list's
    /// last row; a later Hold with the same list and index replaces the entry.
    /// </summary>
    private readonly Dictionary<(string, int), (FrameworkElement, FrameworkElement)> _lines = new();

    /// <summary>Returns the row inside a drop target for `list`. `keys` is the list's order; `move` places a key.</summary>
    public Grid Hold(Microsoft.UI.Xaml.Controls.Control row, string list, IReadOnlyList<string> keys,
        string key, string title, Action<string, int> move)
    {
        // A key that is not found (-1) is treated as index 0.
        int index = Math.Max(0, keys.ToList().IndexOf(key));
        var holder = new Grid
        {
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Colors.Transparent),
            AllowDrop = true
        };
        holder.Children.Add(row);

        // One line at the top and one at the bottom of the row, so either side can show the drop point.
        Grid top = Line(true), bottom = Line(false);
        holder.Children.Add(top);
        holder.Children.Add(bottom);
        _lines[(list, index)] = (top, bottom);

        // Press point in holder coordinates, kept only for a left-button mouse press; null means
        // the next move starts no drag.
        Windows.Foundation.Point? pressed = null;
        // Registered with handledEventsToo, so presses that the row's own control marks handled
        // still arrive.
        row.AddHandler(Microsoft.UI.Xaml.UIElement.PointerPressedEvent,
            new Microsoft.UI.Xaml.Input.PointerEventHandler((a, e) =>
            {
                Microsoft.UI.Input.PointerPoint point = e.GetCurrentPoint(holder);
                pressed = point.Properties.IsLeftButtonPressed
                          && e.Pointer.PointerDeviceType == Microsoft.UI.Input.PointerDeviceType.Mouse
                    ? point.Position
                    : null;
            }), true);
        row.AddHandler(Microsoft.UI.Xaml.UIElement.PointerMovedEvent,
            new Microsoft.UI.Xaml.Input.PointerEventHandler((a, e) =>
            {
                if (pressed is not { } start) { return; }
                Microsoft.UI.Input.PointerPoint point = e.GetCurrentPoint(holder);
                if (!point.Properties.IsLeftButtonPressed)
                {
                    pressed = null;
                    return;
                }
                // Press at (10, 10) then move to (10, 14) starts the drag, but a move to (13, 13)
                // does not. pressed is cleared first, so later moves in the same press start no
                // second drag.
                if (Math.Abs(point.Position.X - start.X) >= 4d || Math.Abs(point.Position.Y - start.Y) >= 4d)
                {
                    pressed = null;
                    _ = holder.StartDragAsync(point);
                }
            }), true);
        row.AddHandler(Microsoft.UI.Xaml.UIElement.PointerReleasedEvent,
            new Microsoft.UI.Xaml.Input.PointerEventHandler((a, e) => pressed = null), true);

        holder.DragStarting += (_, e) =>
        {
            _key = key;
            _list = list;
            e.Data.SetText(title);
            e.Data.SetData(Format, key);
            e.Data.RequestedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
            e.AllowedOperations = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
        };
        holder.DropCompleted += (_, _) =>
        {
            _key = null;
            _list = null;
            ShowAt(null, null);
        };

        // Upper half of the row at index 2 gives 2 and lower half gives 3, returned only when
        // Core.Arranged.Moves is true for that key, index and order.
        int? Where(DragEventArgs e)
        {
            if (!e.DataView.Contains(Format) || _list != list || _key is not { } mine
                                            || !keys.Contains(mine)) { return null; }
            int at = e.GetPosition(holder).Y < holder.ActualHeight / 2 ? index : index + 1;
            return Core.Arranged.Moves(mine, at, keys) ? at : null;
        }
        // An index at or past the count uses the bottom line of the last row, and any other index
        // uses the top line of the row at it; with 4 keys, index 4 picks row 3's bottom line.
        void Highlight(int? at)
        {
            FrameworkElement hit = at is not { } spot
                ? null
                : spot >= keys.Count
                    ? (_lines.TryGetValue((list, keys.Count - 1), out var last) ? last.Item2 : null)
                    : (_lines.TryGetValue((list, spot), out var here) ? here.Item1 : null);
            ShowAt(hit, hit is null ? null : holder);
        }

        holder.DragOver += (a, e) =>
        {
            bool ok = e.DataView.Contains(Format) && _list == list && _key is { } mine && keys.Contains(mine);
            e.AcceptedOperation = ok
                ? Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move
                : Windows.ApplicationModel.DataTransfer.DataPackageOperation.None;
            if (ok)
            {
                e.DragUIOverride.IsCaptionVisible = false;
                e.DragUIOverride.IsGlyphVisible = false;
            }
            // Runs even when ok is false, so a refused row hides the marker.
            Highlight(Where(e));
            e.Handled = true;
        };
        holder.DragLeave += (a, e) => { if (_owner == holder) { ShowAt(null, null); } };
        holder.Drop += (a, e) =>
        {
            // Where runs before _key and _list are cleared because it reads them; clearing happens
            // before move, so the callback sees no drag in progress.
            ShowAt(null, null);
            int? at = Where(e);
            string moving = _key;
            _key = null;
            _list = null;
            e.Handled = true;
            if (at is { } spot && moving is not null) { move(moving, spot); }
        };
        return holder;
    }

    /// <summary>
    /// Passing null for line hides every marker; the owner is recorded even when the line is
    /// unchanged.
    /// </summary>
    private void ShowAt(FrameworkElement line, Grid owner)
    {
        _owner = owner;
        if (ReferenceEquals(line, _shown)) { return; }
        if (_shown is not null) { _shown.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed; }
        _shown = line;
        if (line is not null) { line.Visibility = Microsoft.UI.Xaml.Visibility.Visible; }
    }

    /// <summary>A ring and a bar in the accent colour, outlined in the page colour so it shows on every theme.</summary>
    private static Grid Line(bool top)
    {
        var accent = Mac.B("MacAccent");
        var page = Mac.B("MacPage");
        // The -5 margin lets the 9-high line stick 5 pixels past the row edge, and without hit
        // testing it takes no drag events from the holder.
        var line = new Grid
        {
            Height = 9,
            VerticalAlignment = top
                ? Microsoft.UI.Xaml.VerticalAlignment.Top
                : Microsoft.UI.Xaml.VerticalAlignment.Bottom,
            Margin = top ? new Microsoft.UI.Xaml.Thickness(2, -5, 2, 0) : new Microsoft.UI.Xaml.Thickness(2, 0, 2, -5),
            IsHitTestVisible = false,
            Visibility = Microsoft.UI.Xaml.Visibility.Collapsed
        };
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
        line.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse
            { Width = 9, Height = 9, Stroke = accent, StrokeThickness = 2, Fill = page });
        // The bar overlaps the ring by 1 pixel, and the 5-high page rectangle behind the inset
        // 3-high accent one leaves a 1-pixel outline.
        var bar = new Grid { Margin = new Microsoft.UI.Xaml.Thickness(-1, 0, 0, 0),
                             VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center };
        bar.Children.Add(new Microsoft.UI.Xaml.Shapes.Rectangle
            { Height = 5, RadiusX = 2.5, RadiusY = 2.5, Fill = page });
        bar.Children.Add(new Microsoft.UI.Xaml.Shapes.Rectangle
            { Height = 3, RadiusX = 1.5, RadiusY = 1.5, Fill = accent, Margin = new Microsoft.UI.Xaml.Thickness(1, 0, 1, 0) });
        Grid.SetColumn(bar, 1);
        line.Children.Add(bar);
        return line;
    }
}
