/*
 * The App's window-wide helpers: the appearance (Theme, Requested) and the named colours, the
 * style lookup of App.xaml's keys, the dialogs (ShowAsync builds a ContentDialog from a Dialog;
 * Look dresses a ContentDialog in the App's sheet look; Present dresses and shows one), the live
 * texts that follow a clock, timers, and whether an element is on the page in view. Dialogs go to
 * DialogRoot: the Settings window while it is in front, otherwise the main window. A dialog asked
 * for while another is up is shown in place over it, in a popup of its own.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using NasSync.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI;

namespace NasSync.App;

/// <summary>
/// Appearance, styles, dialogs and timers for every window of the App.
/// </summary>
public static class Ui
{
    /// <summary>
    /// Where a dialog's part goes: its secondary button (Dialog.SecondaryPlace), the text below it
    /// (Look's place), or its cancel button (Present's cancel).
    /// </summary>
    public enum Place
    {
        /// <summary>Where WinUI puts it.</summary>
        Auto,

        /// <summary>At the left of the buttons.</summary>
        Left,

        /// <summary>Beside the main button, as the other way to go on.</summary>
        Aside,

        /// <summary>In the middle of the buttons.</summary>
        Middle,

        /// <summary>As the secondary button.</summary>
        Secondary,

        /// <summary>After the other buttons.</summary>
        Last,

        /// <summary>Under the buttons.</summary>
        BelowButtons,

        /// <summary>The dialog centred in the window.</summary>
        Center,

        /// <summary>A line of status at the foot, as a window's status bar.</summary>
        StatusWindow,

        /// <summary>Low in the dialog, at the left under the content.</summary>
        Low,
    }

    /// <summary>
    /// The close button's words of a dialog that only informs.
    /// </summary>
    public const string OkButton = "OK";

    public static Color Blue => Mac.C("MacBlue");

    public static Color Gray => Mac.C("MacGray");

    public static Color Green => Mac.C("MacGreen");

    public static Color Orange => Mac.C("MacOrange");

    public static Color Red => Mac.C("MacRed");

    /// <summary>
    /// A brush of the colour.
    /// </summary>
    public static SolidColorBrush Brush(Color color) => new(color);

    /// <summary>
    /// The theme an appearance setting asks for: light, dark, or Windows' own.
    /// </summary>
    public static ElementTheme Requested(string appearance) => appearance switch
    {
        Appearances.Light => ElementTheme.Light,
        Appearances.Dark => ElementTheme.Dark,
        _ => ElementTheme.Default,
    };

    /// <summary>
    /// The theme of the App's windows and dialogs, from the settings.
    /// </summary>
    public static ElementTheme Theme => Requested(AppState.Current.Settings.Appearance);

    /// <summary>
    /// Where dialogs show: the Settings window while it is in front, otherwise the main window.
    /// </summary>
    public static XamlRoot? DialogRoot => SettingsWindow.ActiveRoot ?? App.Window?.Root;

    /// <summary>
    /// A style of App.xaml (or of WinUI's own resources) by its key.
    /// </summary>
    public static Style StyleOf(string key) =>
        Application.Current.Resources.TryGetValue(key, out var found) && found is Style style ? style : null!;

    /// <summary>
    /// A new style for a menu's presenter, in the App's menu look; callers may add setters.
    /// </summary>
    public static Style MenuStyle()
    {
        var style = new Style(typeof(MenuFlyoutPresenter));
        style.Setters.Add(new Setter(Control.CornerRadiusProperty, new CornerRadius(8)));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(4)));
        style.Setters.Add(new Setter(Control.FontSizeProperty, 13.0));
        return style;
    }

    /// <summary>
    /// Text in one of WinUI's text styles.
    /// </summary>
    public static TextBlock Text(string text, string style, bool wrap) => Mac.Text(text, style, null, wrap);

    /// <summary>
    /// A glyph before the content, both at the top of one line.
    /// </summary>
    public static FrameworkElement Labeled(string glyph, Brush brush, UIElement content)
    {
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var icon = Mac.Icon(glyph, 14, brush);
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, 2, 0, 0);
        grid.Children.Add(icon);
        Grid.SetColumn((FrameworkElement)content, 1);
        grid.Children.Add(content);
        return grid;
    }

    /// <summary>
    /// A warning: the words beside a warning sign, on an orange wash.
    /// </summary>
    public static FrameworkElement WarnBox(string text) =>
        Mac.TintBox(Labeled("\uE7BA", Mac.ForText(Orange), Mac.Text(text, "MacCallout", null, true)), Orange, 12, 8);

    /// <summary>
    /// The panel on a shaded box with that padding.
    /// </summary>
    public static UIElement Shaded(StackPanel panel, int padding) => Mac.GroupBox(panel, padding);

    // MARK: - Timers and clocks

    /// <summary>
    /// Runs the action once, after the delay, on that queue's thread.
    /// </summary>
    public static void After(DispatcherQueue queue, TimeSpan delay, Action action)
    {
        var timer = queue.CreateTimer();
        timer.Interval = delay;
        timer.IsRepeating = false;
        timer.OnTick(t =>
        {
            t.Stop();
            action();
        });
        timer.Start();
    }

    /// <summary>
    /// After a window has closed: collects the memory its controls held, once things settle.
    /// </summary>
    public static void GiveBackMemorySoon()
    {
        if (DispatcherQueue.GetForCurrentThread() is { } queue)
        {
            After(queue, TimeSpan.FromSeconds(2), () =>
            {
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, true, true);
                GC.WaitForPendingFinalizers();
            });
        }
    }

    /// <summary>
    /// The live parts of every clock: each is updated on the clock's tick while it is shown, from
    /// when it is made until it leaves the window (a newer draw has replaced it).
    /// </summary>
    private static readonly List<(string Clock, FrameworkElement Owner, Action Update)> Lives = new();

    private static DispatcherQueueTimer? _ticker;

    /// <summary>
    /// A text whose words come from <paramref name="words"/>, read again every second (the
    /// clock's tick) while the text is shown, so times like "5 sec. ago" move on.
    /// </summary>
    public static TextBlock Live(string clock, TextBlock text, Func<string> words)
    {
        text.Text = words();
        Follow(clock, text, () => text.Text = words());
        return text;
    }

    /// <summary>
    /// Runs update on each tick of the clock while the owner is shown.
    /// </summary>
    internal static void Follow(string clock, FrameworkElement owner, Action update)
    {
        Lives.Add((clock, owner, update));
        owner.Unloaded += (_, _) => Lives.RemoveAll(l => l.Owner == owner);
        owner.Loaded += (_, _) => { if (!Lives.Any(l => l.Owner == owner)) Lives.Add((clock, owner, update)); };
        if (_ticker == null && DispatcherQueue.GetForCurrentThread() is { } queue)
        {
            _ticker = queue.CreateTimer();
            _ticker.Interval = TimeSpan.FromSeconds(1);
            _ticker.OnTick(Tick);
            _ticker.Start();
        }
    }

    private static void Tick()
    {
        // A copy: an update may draw, and a draw may add or drop live parts.
        foreach (var (_, owner, update) in Lives.ToList())
        {
            if (owner.IsLoaded && Shown(owner)) update();
        }
    }

    // MARK: - Pages

    /// <summary>
    /// Whether the element can be seen: in a window, and neither it nor anything around it is
    /// collapsed (a page not in view is collapsed by the main window).
    /// </summary>
    public static bool Shown(UIElement element)
    {
        if (element.XamlRoot == null) return false;
        for (DependencyObject? d = element; d != null; d = VisualTreeHelper.GetParent(d))
        {
            if (d is UIElement { Visibility: Visibility.Collapsed }) return false;
        }

        return true;
    }

    /// <summary>
    /// Calls the action whenever the main window shows another page, while the element is loaded.
    /// </summary>
    public static void FollowPageSwitches(FrameworkElement element, Action action)
    {
        element.Loaded += (_, _) => { if (App.Window is { } w) w.PageSwitched += action; };
        element.Unloaded += (_, _) => { if (App.Window is { } w) w.PageSwitched -= action; };
    }

    /// <summary>
    /// Whether a menu is open over that root; if so, show runs once it closes, so a redraw doesn't
    /// pull the rows out from under the menu.
    /// </summary>
    public static bool MenuOpen(XamlRoot? root, Action show)
    {
        if (root == null) return false;
        var menu = VisualTreeHelper.GetOpenPopupsForXamlRoot(root).FirstOrDefault(p => p.Child is MenuFlyoutPresenter);
        if (menu == null) return false;
        EventHandler<object>? closed = null;
        closed = (_, _) =>
        {
            menu.Closed -= closed;
            show();
        };
        menu.Closed += closed;
        return true;
    }

    // MARK: - Dialogs

    /// <summary>
    /// Padding of a dialog's content: <paramref name="across"/> at the sides, <paramref name="down"/>
    /// above and below.
    /// </summary>
    public static Thickness Area(double across = 24, double down = 16) => new(across, down, across, down);

    /// <summary>
    /// Padding of a dialog's button row.
    /// </summary>
    public static Thickness Command(double across = 24) => new(across, 14, across, across * 0.75);

    /// <summary>
    /// A named part of a dialog's template, once it is applied; null before.
    /// </summary>
    public static T? Part<T>(ContentDialog dialog, string name) where T : DependencyObject
    {
        return Find(dialog);

        T? Find(DependencyObject d)
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
            {
                var child = VisualTreeHelper.GetChild(d, i);
                if (child is T found && child is FrameworkElement { Name: var n } && n == name) return found;
                if (Find(child) is { } deeper) return deeper;
            }

            return null;
        }
    }

    /// <summary>
    /// Pins the dialog's height.
    /// </summary>
    public static void Tall(ContentDialog dialog, int height)
    {
        dialog.Resources["ContentDialogMinHeight"] = (double)height;
        dialog.Resources["ContentDialogMaxHeight"] = (double)height;
    }

    /// <summary>
    /// Dresses a dialog in the App's sheet look. rounded gives it larger corners; borderless drops
    /// its edge; place puts <paramref name="below"/> under the buttons (BelowButtons) or a
    /// <paramref name="footer"/> as a status line (StatusWindow); cancels false keeps Escape from
    /// closing it; <paramref name="bottom"/> holds extra buttons at the foot; area (or body) pads
    /// the content, command (or commandPadding) the button row, belowPadding the text below them;
    /// close makes the close button the default.
    /// </summary>
    public static void Look(ContentDialog dialog, bool rounded = true, bool borderless = false, Place place = Place.Auto,
        bool cancels = true, ContentDialogButton? defaultButton = null, UIElement? below = null, Thickness? area = null,
        Thickness? command = null, UIElement? footer = null, Grid? bottom = null, Thickness? commandPadding = null,
        Thickness? belowPadding = null, bool close = false, Thickness? body = null)
    {
        dialog.RequestedTheme = Theme;
        dialog.Resources["OverlayCornerRadius"] = new CornerRadius(rounded ? 12 : 8);
        if (borderless) dialog.Resources["ContentDialogBorderWidth"] = new Thickness(0);
        if ((area ?? body) is { } pad) dialog.Resources["ContentDialogPadding"] = pad;
        if (defaultButton is { } d) dialog.DefaultButton = d;
        else if (close) dialog.DefaultButton = ContentDialogButton.Close;
        dialog.PrimaryButtonStyle ??= StyleOf("MacLargeProminentButton");
        dialog.SecondaryButtonStyle ??= StyleOf("MacLargeButton");
        dialog.CloseButtonStyle ??= StyleOf("MacLargeButton");

        if (!cancels)
        {
            dialog.PreviewKeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Escape) e.Handled = true; };
        }

        // The extra parts go under the content, in order; below goes under the buttons when asked.
        var under = new List<UIElement>();
        if (bottom != null) under.Add(bottom);
        if (footer != null) under.Add(footer);
        if (below != null && place != Place.BelowButtons) under.Add(below);
        if (under.Count > 0) Wrap(dialog, under);

        dialog.Loaded += (_, _) =>
        {
            if (Part<Grid>(dialog, "CommandSpace") is not { } space) return;
            if ((command ?? commandPadding) is { } c) space.Padding = c;
            if (below is FrameworkElement { Parent: null } && place == Place.BelowButtons && space.Parent is Panel around)
            {
                // A row of its own under the button row.
                var holder = new Border { Child = below, Padding = belowPadding ?? new Thickness(24, 8, 24, 12) };
                if (around is Grid g)
                {
                    g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    Grid.SetRow(holder, g.RowDefinitions.Count - 1);
                    Grid.SetColumnSpan(holder, Math.Max(1, g.ColumnDefinitions.Count));
                }

                around.Children.Add(holder);
            }
        };
    }

    /// <summary>
    /// Dresses the dialog as <see cref="Look"/> does and shows it; the result is the button chosen.
    /// gap and bottomGap space the part below from the content and from the buttons; contained
    /// keeps the content in its own scroll area; cancel puts the close button low at the left;
    /// buttons holds extra buttons at the foot; darken darkens the window behind; primary is a
    /// message shown by the buttons (as a check's answer); floats lets the dialog go without a
    /// smoke layer behind it.
    /// </summary>
    public static Task<ContentDialogResult> Present(ContentDialog dialog, bool rounded = true, bool borderless = false,
        Place place = Place.Auto, bool cancels = true, ContentDialogButton? defaultButton = null, UIElement? below = null,
        Thickness? area = null, Thickness? command = null, int gap = 12, int bottomGap = 0, bool contained = false,
        Place cancel = Place.Auto, StackPanel? buttons = null, Thickness? card = null, Thickness? pad = null,
        bool darken = false, TextBlock? primary = null, Thickness? padding = null, bool floats = false,
        TextBlock? footer = null, Thickness? commandPadding = null)
    {
        if (below is FrameworkElement b) b.Margin = new Thickness(0, gap, 0, bottomGap);
        Grid? foot = null;
        if (buttons != null || primary != null || cancel == Place.Low)
        {
            foot = new Grid { ColumnSpacing = 8 };
            foot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            foot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            if (buttons != null) foot.Children.Add(buttons);
            if (primary != null)
            {
                primary.Foreground ??= Mac.ForText(Red);
                primary.TextWrapping = TextWrapping.WrapWholeWords;
                Grid.SetColumn(primary, 1);
                foot.Children.Add(primary);
            }
        }

        if (contained && dialog.Content is UIElement content and not ScrollViewer)
        {
            dialog.Content = null;
            dialog.Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        if (darken) dialog.Resources["ContentDialogSmokeFill"] = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0));
        if (floats) dialog.Resources["ContentDialogSmokeFill"] = new SolidColorBrush(Colors.Transparent);
        Look(dialog, rounded, borderless, place, cancels, defaultButton, below, area ?? card ?? padding,
            command ?? pad ?? commandPadding, footer, foot);
        return Show(dialog, null);
    }

    /// <summary>
    /// Builds and shows a dialog from its content: the badge, title and subtitle, the facts,
    /// points, steps and list, the callout, the field and the extra parts, and its buttons.
    /// </summary>
    public static Task<ContentDialogResult> ShowAsync(Dialog d)
    {
        var tint = d.Warning ? Orange : d.Tint;
        var body = new StackPanel { Spacing = 12, Width = Dialog.Width - 48 };

        var head = new Grid { ColumnSpacing = 12 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.Children.Add(new Border
        {
            Width = 40, Height = 40, CornerRadius = new CornerRadius(20), Background = Mac.Tint(tint, 0.15),
            VerticalAlignment = VerticalAlignment.Top,
            Child = Mac.Icon(d.Warning ? "\uE7BA" : d.Badge, 20, new SolidColorBrush(tint)),
        });
        var titles = new StackPanel { Spacing = 4 };
        titles.Children.Add(Mac.Text(d.Title, "MacHeadline", null, true));
        if (d.Subtitle.Length > 0)
        {
            var subtitle = Mac.Secondary(d.Subtitle, "MacBody", true);
            subtitle.IsTextSelectionEnabled = true;
            titles.Children.Add(d.Subtitle.Length > Dialog.LongSubtitle
                ? new ScrollViewer { Content = subtitle, MaxHeight = Dialog.SubtitleBox, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
                : subtitle);
        }

        Grid.SetColumn(titles, 1);
        head.Children.Add(titles);
        body.Children.Add(head);

        if (d.Facts.Count > 0)
        {
            var facts = new StackPanel { Spacing = 4 };
            foreach (var (label, value) in d.Facts)
            {
                UIElement shown;
                if (Dialog.PathIn(d, label, value) is var (before, path, after))
                {
                    shown = Mac.Line(Mac.Text(before, "MacCallout"), Mac.PathText(Mac.PathLines(path, "MacCallout")), Mac.Text(after, "MacCallout"));
                }
                else if (d.PathFacts.Contains(label))
                {
                    shown = Mac.PathText(Mac.PathLines(value, "MacCallout"));
                }
                else
                {
                    shown = Mac.Text(value, "MacCallout", null, true);
                }

                facts.Children.Add(Mac.Row(label, shown, 120));
            }

            body.Children.Add(facts);
        }

        AddList(d.PointsTitle, d.Points.Select(p => "•  " + p));
        AddList(d.StepsTitle, d.Steps.Select((s, i) => (i + 1).ToString(System.Globalization.CultureInfo.CurrentCulture) + ".  " + s));

        if (d.List.Count > 0)
        {
            var list = new StackPanel { Spacing = 2 };
            foreach (var item in d.List)
            {
                list.Children.Add(d.ListPaths ? Mac.PathText(Mac.PathLines(item, "MacCallout")) : Mac.Text(item, "MacCallout", null, d.ListWraps));
            }

            var title = d.ListTitle + (d.ListCount is { } count ? (d.ListTitle.Length > 0 ? " (" + count + ")" : count) : "");
            if (title.Length > 0) body.Children.Add(Mac.Text(title, "MacCallout", weight: Microsoft.UI.Text.FontWeights.SemiBold));
            body.Children.Add(Mac.GroupBox(new ScrollViewer
            {
                Content = list, MaxHeight = Dialog.ListRows * 20, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            }, 8));
        }

        if (d.Callout.Length > 0) body.Children.Add(Mac.TintBox(Mac.Text(d.Callout, "MacCallout", null, true), tint, 10, 8));

        if (d.Field != null)
        {
            if (d.FieldLabel.Length > 0) body.Children.Add(Mac.Text(d.FieldLabel, "MacCallout"));
            body.Children.Add(d.Field);
        }

        if (d.Footer != null) body.Children.Add(d.Footer);
        if (d.Accessory != null) body.Children.Add(d.Accessory);

        var dialog = new ContentDialog
        {
            Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            PrimaryButtonText = d.Primary,
            CloseButtonText = d.Close,
            SecondaryButtonText = d.Secondary ?? "",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = DialogRoot,
            RequestedTheme = Theme,
        };
        dialog.Resources["ContentDialogMaxWidth"] = Dialog.Width + 20;
        AutomationProperties.SetName(dialog, d.Title);
        Look(dialog, area: Area(24, 18), command: Command(24));
        if (d.Destructive) dialog.PrimaryButtonStyle = StyleOf("MacRedProminentButton");
        if (d.Secondary != null && d.SecondaryPlace is Place.Left or Place.Aside or Place.Last)
        {
            // WinUI lays the buttons out in one order; the secondary one is moved to its place.
            dialog.Loaded += (_, _) =>
            {
                if (Part<Button>(dialog, "SecondaryButton") is not { } second) return;
                if (d.SecondaryPlace == Place.Left) second.HorizontalAlignment = HorizontalAlignment.Left;
                if (d.SecondaryPlace == Place.Aside) second.Style = StyleOf("MacLargeButton");
            };
        }

        return Show(dialog, d);

        void AddList(string heading, IEnumerable<string> lines)
        {
            var all = lines.ToList();
            if (all.Count == 0) return;
            if (heading.Length > 0) body.Children.Add(Mac.Text(heading, "MacCallout", weight: Microsoft.UI.Text.FontWeights.SemiBold));
            var stack = new StackPanel { Spacing = 4 };
            foreach (var line in all) stack.Children.Add(Mac.Text(line, "MacCallout", null, true));
            body.Children.Add(stack);
        }
    }

    /// <summary>
    /// How many dialogs are up.
    /// </summary>
    private static int _open;

    /// <summary>
    /// Shows the dialog on its root. Over another dialog it is shown in place, in a popup covering
    /// the window, which Hide takes down with it.
    /// </summary>
    private static async Task<ContentDialogResult> Show(ContentDialog dialog, Dialog? content)
    {
        dialog.XamlRoot ??= DialogRoot;
        if (dialog.XamlRoot is not { } root) return ContentDialogResult.None;
        if (content != null) content.Showing = dialog;
        Popup? over = null;
        try
        {
            if (_open++ == 0)
            {
                return await dialog.ShowAsync();
            }

            var host = new Grid
            {
                Width = root.Size.Width, Height = root.Size.Height,
                Background = new SolidColorBrush(Color.FromArgb(0x4D, 0, 0, 0)),
            };
            host.Children.Add(dialog);
            over = new Popup { XamlRoot = root, Child = host };
            if (content != null) content.HideOver = () => over.IsOpen = false;
            over.IsOpen = true;
            return await dialog.ShowAsync(ContentDialogPlacement.InPlace);
        }
        finally
        {
            _open--;
            if (over != null) over.IsOpen = false;
            if (content != null)
            {
                content.Showing = null;
                content.HideOver = null;
            }
        }
    }

    /// <summary>
    /// Puts the parts under the dialog's content.
    /// </summary>
    private static void Wrap(ContentDialog dialog, List<UIElement> under)
    {
        // The content keeps the room that is left (so a scrolling one still scrolls), the parts
        // below take what they need.
        var grid = new Grid { RowSpacing = 10 };
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var was = dialog.Content;
        dialog.Content = null;
        if (was is UIElement content) grid.Children.Add(content);
        else if (was is { } words) grid.Children.Add(Mac.Text(words.ToString() ?? "", "MacBody", null, true));
        foreach (var part in under)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow((FrameworkElement)part, grid.RowDefinitions.Count - 1);
            grid.Children.Add(part);
        }

        dialog.Content = grid;
    }
}
