/*
 * Draws two macOS-style pieces of list chrome in WinUI: a stepping spinner that animates only
 * while it can be seen, and list rows whose plate, divider and text colours are set from outside.
 * MacList.Attach removes a ListView's own hover, selection and indicator visuals. It then repaints
 * every MacListRow container when the selection, the focus or the items change. Each repaint
 * passes a row its selected, focused and divider flags. The row swaps its plate brush, and only
 * when its lit state flips does it whiten or restore the text and icons it collected from its
 * content.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI;
using NasSync.Core;
using NasSync.Engine;

namespace NasSync.App;

/// Apple's indeterminate spinner: eight rounded bars fading around a circle.
/// A custom draw, because WinUI's ProgressRing is the Fluent orbit instead.
public sealed class MacSpinner : Grid
{
    /// <summary>
    /// One storyboard per spinner, started by Update and stopped by Stop; _running records whether
    /// it has been begun, so neither call repeats its work.
    /// </summary>
    private readonly Storyboard _run = new();
    private bool _running;
    private bool _active = true;

    public MacSpinner(double size, Color? color = null)
    {
        Width = Height = size;
        VerticalAlignment = VerticalAlignment.Center;
        var rotate = new RotateTransform();
        var canvas = new Canvas { Width = size, Height = size, RenderTransform = rotate, RenderTransformOrigin = new Point(.5, .5) };
        var t = color ?? Mac.C("MacText");
        // Alpha is forced to 255, so each bar's fade comes only from its own Opacity.
        var brush = new SolidColorBrush(Color.FromArgb(255, t.R, t.G, t.B));
        // Worked for size 32: cx is 16, each bar is 4 wide and 10 tall, with its left edge at 14
        // and its top at 0, so bars reach in from the rim and leave a 6px hole.
        double cx = size / 2, bw = size / 8, bh = cx - size * 6.0 / 32.0;
        for (int i = 0; i < 8; i++)
        {
            // Bar i is turned 45 degrees further counter-clockwise about the canvas centre
            // (CenterY equals cx from the bar's top) and is dimmer, from .55 at bar 0 to about
            // .056 at bar 7, so faint bars trail the brightest as the canvas steps clockwise.
            var bar = new Rectangle { Width = bw, Height = bh, RadiusX = bw / 2, RadiusY = bw / 2,
                Fill = brush, Opacity = .55 - i * .0706,
                RenderTransform = new RotateTransform { Angle = -45 * i, CenterX = bw / 2, CenterY = cx } };
            Canvas.SetLeft(bar, cx - bw / 2);
            canvas.Children.Add(bar);
        }
        Children.Add(canvas);
        // Discrete steps, not one smooth spin: Apple's indeterminate indicator advances
        // by 45 degrees a beat, which is the tick you see here.
        var spin = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever, Duration = TimeSpan.FromSeconds(1) };
        for (int i = 0; i < 8; i++)
            spin.KeyFrames.Add(new DiscreteDoubleKeyFrame { KeyTime = TimeSpan.FromSeconds(i / 8.0), Value = 45 * i });
        Storyboard.SetTarget(spin, rotate);
        Storyboard.SetTargetProperty(spin, "Angle");
        _run.Children.Add(spin);
        // Runs only while loaded, visible and on the page that is shown.
        Loaded += (_, _) => Update();
        Unloaded += (_, _) => Stop();
        RegisterPropertyChangedCallback(VisibilityProperty, (_, _) => Update());
        Ui.FollowPageSwitches(this, Update);
    }

    /// <summary>
    /// Setting it reruns Update at once: clearing it stops a running spinner, and setting it
    /// restarts one only if the other conditions also hold.
    /// </summary>
    public bool IsActive { get => _active; set { _active = value; Update(); } }

    private void Update()
    {
        // The _running check keeps a repeated Update from calling Begin again and restarting the
        // cycle at zero.
        if (_active && IsLoaded && Ui.Shown(this)) { if (!_running) { _run.Begin(); _running = true; } }
        else Stop();
    }

    private void Stop() { if (_running) { _run.Stop(); _running = false; } }
}

/// One list row, housing its own highlight plate and the divider beneath it.
/// MacList paints both.
public sealed class MacListRow : Grid
{
    private readonly FrameworkElement _content;
    private readonly Border _back = new() { CornerRadius = new(8) };
    private readonly Border _line = new() { Height = 1, VerticalAlignment = VerticalAlignment.Bottom };
    private bool _lit;
    /// <summary>
    /// Filled at the first lighting and kept from then on, so parts added to the content later, or
    /// foregrounds changed afterwards, are never revisited.
    /// </summary>
    private List<(FrameworkElement Element, object Saved, bool Muted)>? _parts;

    public MacListRow(FrameworkElement content, double lineInset, double height = 38)
    {
        Margin = new(10, 0, 10, 0);
        Height = height;
        _content = content;
        // The row label sits 6px in from the plate's edge.
        content.Margin = new(6, 0, 7, 0);
        content.VerticalAlignment = VerticalAlignment.Center;
        // The divider starts lineInset from the left, so callers can line it up with the label,
        // and stops 7px short of the right edge.
        _line.Margin = new(lineInset, 0, 7, 0);
        _line.Background = Mac.B("MacStroke");
        _line.Visibility = Visibility.Collapsed;
        Children.Add(_back);
        Children.Add(content);
        Children.Add(_line);
    }

    internal void Paint(bool selected, bool focused, bool line, Brush? accent, Brush gray)
    {
        // Plate and divider are set on every call, and only the foreground work below is skipped.
        // A selected row in an unfocused list gets the gray plate but keeps its normal text.
        _back.Background = selected ? (focused ? accent : gray) : null;
        _line.Visibility = line ? Visibility.Visible : Visibility.Collapsed;
        bool lit = selected && focused;
        if (lit == _lit) return;
        _lit = lit;
        // Each part's own local foreground is saved, so unlighting restores it,
        // or clears it where none was set.
        _parts ??= Parts();
        var white = new SolidColorBrush(Colors.White);
        // An alpha of 0xD9 is about 85% white; it is used for parts that were in the secondary
        // colour.
        var muted = new SolidColorBrush(Color.FromArgb(0xD9, 255, 255, 255));
        foreach (var (el, saved, wasMuted) in _parts)
        {
            var dp = el is TextBlock ? TextBlock.ForegroundProperty : IconElement.ForegroundProperty;
            if (lit) el.SetValue(dp, wasMuted ? muted : white);
            else if (saved == DependencyProperty.UnsetValue) el.ClearValue(dp);
            else el.SetValue(dp, saved);
        }
    }

    /// The text and icons to light: those without a solid local foreground or in the
    /// label colour, and those in the secondary colour, which light muted.
    private List<(FrameworkElement, object, bool)> Parts()
    {
        var text = Mac.C("MacText");
        var gray = Mac.C("MacSecondaryText");
        var found = new List<(FrameworkElement, object, bool)>();
        Walk(_content);
        return found;

        void Walk(UIElement e)
        {
            switch (e)
            {
                // Only Panel and Border children are descended, so content held inside other
                // controls, such as a ContentControl, is never searched.
                case Panel p: foreach (var c in p.Children) Walk(c); break;
                case Border b: Walk(b.Child); break;
                case TextBlock or IconElement:
                {
                    var f = (FrameworkElement)e;
                    var dp = f is TextBlock ? TextBlock.ForegroundProperty : IconElement.ForegroundProperty;
                    // With no local foreground this is DependencyProperty.UnsetValue, and saving
                    // it lets unlighting clear the property instead of pinning a brush.
                    var was = f.ReadLocalValue(dp);
                    var col = (was as SolidColorBrush)?.Color;
                    // A missing or non-solid brush gives a null colour and lights full white. Any
                    // other solid colour is left alone, and the comparison includes alpha.
                    if (col is null || col == text) found.Add((f, was, false));
                    else if (col == gray) found.Add((f, was, true));
                    break;
                }
            }
        }
    }
}

/// A ListView whose rows are MacListRows, on one look: clear hover, pressed and
/// selected backgrounds, no indicator, the selected plate in accent or gray by where
/// the focus sits, and the dividers around it.
public static class MacList
{
    /// <summary>
    /// Every key gets the same transparent brush, so the row's own plate is the only highlight.
    /// </summary>
    private static readonly string[] Clear =
        { "ListViewItemBackgroundPointerOver", "ListViewItemBackgroundPressed",
          "ListViewItemBackgroundSelected", "ListViewItemBackgroundSelectedPointerOver",
          "ListViewItemBackgroundSelectedPressed", "ListViewItemBackgroundSelectedDisabled",
          "ListViewItemSelectionIndicatorBrush", "ListViewItemSelectionIndicatorPointerOverBrush",
          "ListViewItemSelectionIndicatorPressedBrush", "ListViewItemSelectionIndicatorDisabledBrush" };

    private static Style? _style;

    public static void Attach(ListView list)
    {
        // One clear brush for the item backgrounds and the selection indicator.
        var clear = new SolidColorBrush(Colors.Transparent);
        foreach (var key in Clear) list.Resources[key] = clear;
        list.Resources["ListViewItemSelectionIndicatorVisualEnabled"] = false;
        list.ItemContainerStyle = _style ??= ItemStyle();
        // Ten pixels above the first row and below the last.
        list.Padding = new(0, 10, 0, 10);
        // The style above is shared by every attached list, but this flag is local to each Attach
        // call, so each list coalesces its own requests.
        bool pending = false;
        list.SelectionChanged += (_, _) => Paint(list);
        // Focus events bubble up from the items, so moving between rows raises both a lost and a
        // got event; through Mark they fold into one paint that reads the settled focus.
        list.GotFocus += (_, _) => Mark();
        list.LostFocus += (_, _) => Mark();
        // A ListView only materializes its rows once the page lays out, so painting
        // waits for the dispatcher. Coalesced: extra requests find one already queued.
        list.Items.VectorChanged += (_, _) => Mark();

        void Mark()
        {
            if (pending) return;
            pending = true;
            // The flag is cleared before painting, so a change raised during Paint queues another
            // pass.
            GuardedQueue.Post(list.DispatcherQueue, () => { pending = false; Paint(list); });
        }
    }

    /// Zero margin, padding and corners, and the content stretched across the item: the
    /// MacListRow inside brings them back.
    private static Style ItemStyle()
    {
        // Based on the theme's default item style, when there is one.
        var style = new Style(typeof(ListViewItem));
        if (Application.Current.Resources.TryGetValue("DefaultListViewItemStyle", out var theme)
            && theme is Style base_)
            style.BasedOn = base_;
        // Zero minimums let the MacListRow's own Height, 38 by default, decide the container's
        // height.
        style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 0.0));
        style.Setters.Add(new Setter(FrameworkElement.MinWidthProperty, 0.0));
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0)));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        style.Setters.Add(new Setter(Control.CornerRadiusProperty, new CornerRadius(0)));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        style.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Stretch));
        // The container's own keyboard-focus ring is a hard-edged rectangle; the row's
        // plate already shows where the focus is.
        style.Setters.Add(new Setter(UIElement.UseSystemFocusVisualsProperty, false));
        return style;
    }

    /// Repaints every row the list holds: the plate in accent while the list has the
    /// focus and gray otherwise, and a divider under each row except the last, a
    /// selected one and the one above a selected one.
    private static void Paint(ListView list)
    {
        bool focused = FocusWithin(list);
        SolidColorBrush accent = Mac.B("MacSelection"), gray = Mac.B("MacSelectionGray");
        var items = list.Items;
        var selected = new HashSet<object>(list.SelectedItems);
        int n = items.Count;
        for (int i = 0; i < n; i++)
        {
            if (items[i] is not ListViewItem container || container.Content is not MacListRow row) continue;
            bool sel = selected.Contains(items[i]);
            // With four rows and row 2 selected, only row 0 gets a divider: row 1 is above a
            // selected row, row 2 is selected, and row 3 is last. Items that are not MacListRow
            // containers are skipped, but they still count for their neighbours' dividers.
            bool nextSel = i + 1 < n && selected.Contains(items[i + 1]);
            row.Paint(sel, focused, i < n - 1 && !sel && !nextSel, accent, gray);
        }
    }

    /// Whether the focused element is the list or lies inside it.
    private static bool FocusWithin(ListView list)
    {
        // A list not yet in a XamlRoot cannot hold focus, so it paints as unfocused; otherwise,
        // climbing visual parents finds the list from any focused row or its content.
        if (list.XamlRoot == null) return false;
        for (DependencyObject? d = FocusManager.GetFocusedElement(list.XamlRoot) as DependencyObject; d != null;
             d = VisualTreeHelper.GetParent(d))
            if (d == list) return true;
        return false;
    }
}
