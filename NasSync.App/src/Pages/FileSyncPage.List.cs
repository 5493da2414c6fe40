/*
 * Builds and lays out the sync-pair list. ShowRows packs everything a render depends on into one
 * signature string and rebuilds the panel of group cards only when that string changes; otherwise
 * it updates the status words in place. Layout moves the detail column beside the list or below
 * it, as PairLayout.SideBySide decides for the width, and renders again when the narrow or slim
 * flags flip. Clicking a group header changes which groups are open in _open, with Alt-click
 * saving and restoring the earlier set through _pinned, and then calls Show. After a rebuild that
 * asked for it, the cursor row is focused and then scrolled into view by Reveal, each step posted
 * a turn later on the dispatcher queue.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Windows.UI;
using Microsoft.UI.Dispatching;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using NasSync.Core;
using NasSync.Core.Status;
using Windows.Foundation;
using Windows.System;

namespace NasSync.App.Pages;

public sealed partial class FileSyncPage : Page, IShownPage
{
    /// <summary>
    /// Brings a row into view. On a narrow layout the framework centres it. On a wide one the
    /// list's own scroller moves first and then the page scroller, each by the least amount needed.
    /// </summary>
    private void Reveal(FrameworkElement row)
    {
        // A row or split with no XamlRoot is out of the visual tree, so the call does nothing for
        // it.
        if (row.XamlRoot is null || _split.XamlRoot is null)
            return;
        if (!_wide)
        {
            // A ratio of 0.5 asks for the row's middle at the middle of its scrolling ancestors,
            // and it jumps rather than animates.
            row.StartBringIntoView(new BringIntoViewOptions
            {
                VerticalAlignmentRatio = 0.5,
                AnimationDesired = false,
            });
            return;
        }
        // The list scrolls only as far as it takes to bring the row in
        // reach, clamped so the list has no blank after its last row.
        _split.UpdateLayout();
        // A scroller that has not been measured reports a zero viewport; with nothing to fit into,
        // neither scroller is moved.
        if (_listScroll.ViewportHeight <= 0 || Scroller.ViewportHeight <= 0)
            return;
        GeneralTransform where = row.TransformToVisual(_listScroll);
        Point top = new() { Y = 0 };
        top = where.TransformPoint(top);
        // The step is in list pixels, with a 6 pixel margin. A row above the view scrolls up to
        // sit 6 below the top. Example: viewport 400, row top 420, height 40 gives min(414, 420 +
        // 40 + 6 − 400 = 66), so the list moves down 66.
        double step =
            top.Y < 6 ? top.Y - 6
            : Math.Max(0, Math.Min(top.Y - 6,
                top.Y + row.ActualHeight + 6 - _listScroll.ViewportHeight));
        // The step is kept between scrolling back to offset 0 and scrolling to the last row, so
        // the list never overshoots either end.
        step = Math.Clamp(step, -_listScroll.VerticalOffset,
            Math.Max(0, _listScroll.ScrollableHeight - _listScroll.VerticalOffset));
        // Passing true disables the animation, so the list jumps.
        if (step != 0)
            _listScroll.ChangeView(
                null, _listScroll.VerticalOffset + step, null, true);
        // Then the page, only as far as needed to show the top of the
        // split and the row, counting the shift the list already made.
        GeneralTransform onPage = _split.TransformToVisual(Scroller);
        Point beside = new() { Y = 0 };
        beside = onPage.TransformPoint(beside);
        GeneralTransform rowOnPage = row.TransformToVisual(Scroller);
        Point rowAt = new() { Y = 0 };
        rowAt = rowOnPage.TransformPoint(rowAt);
        // The row's page position is counted as if the list had not moved, so step is subtracted
        // to find where the row will land; 12 is the bottom margin.
        double overrun = rowAt.Y - step
            + row.ActualHeight + 12 - Scroller.ViewportHeight;
        // If the split's top is above the view, the page scrolls up until that top sits 12 pixels
        // down. Otherwise it scrolls down by the overrun, but never so far that the split's top
        // passes that 12 pixel line. Example: beside.Y 100 and overrun 150 give min(150, 88) = 88.
        // The offset never goes below 0.
        if (beside.Y < 0 || overrun > 0)
            Scroller.ChangeView(null, Math.Max(0,
                Scroller.VerticalOffset + (beside.Y < 0
                    ? beside.Y - 12
                    : Math.Min(overrun, Math.Max(0, beside.Y - 12)))), null);
    }

    /// <summary>
    /// Arrange runs first, so the wide column set exists before column 0's width is replaced by
    /// PairLayout.List. When the narrow or slim flag changes, Show is posted to run later on the
    /// dispatcher queue rather than inside this call.
    /// </summary>
    private void Layout(double width)
    {
        Arrange(PairLayout.SideBySide(width));
        if (_wide)
            _split.ColumnDefinitions[0].Width =
                new(PairLayout.List(width));
        // Both flags are compared before either is stored, so one posted Show covers a change in
        // either flag.
        if (PairLayout.Narrow(width) != _narrow
            || PairLayout.Slim(width) != _slim)
        {
            _narrow = PairLayout.Narrow(width);
            _slim = PairLayout.Slim(width);
            GuardedQueue.Post(DispatcherQueue, Show);
        }
    }

    /// <summary>
    /// Rebuilds the split grid's definitions only when the mode changes. Repeated calls with the
    /// same mode keep the current grid.
    /// </summary>
    private void Arrange(bool wide)
    {
        if (wide == _wide)
            return;
        _wide = wide;
        _split.ColumnDefinitions.Clear();
        _split.RowDefinitions.Clear();
        if (wide)
        {
            // 300 is only a starting width; Layout sets column 0 from PairLayout.List right after
            // Arrange when wide.
            _split.ColumnDefinitions.Add(new()
            {
                Width = new(300),
            });
            _split.ColumnDefinitions.Add(new()
            {
                Width = new(1, GridUnitType.Star),
            });
            Grid.SetRow(_detail.Host, 0);
            Grid.SetColumn(_detail.Host, 1);
            // In the wide layout the list's scroller is uncapped before FitList runs.
            _listScroll.MaxHeight = double.PositiveInfinity;
            FitList();
        }
        else
        {
            _split.RowDefinitions.Add(new() { Height = GridLength.Auto });
            _split.RowDefinitions.Add(new() { Height = GridLength.Auto });
            Grid.SetColumn(_detail.Host, 0);
            Grid.SetRow(_detail.Host, 1);
            // NaN returns the list to sizing by its content. Its scroller is capped at 300 pixels,
            // so the detail row below starts within that height.
            _list.Height = double.NaN;
            _listScroll.MaxHeight = 300;
        }
    }

    /// <summary>
    /// Every pair in every group, shut ones included, needs an entry in sums, because the signature
    /// reads them all through the indexer.
    /// </summary>
    private void ShowRows(
        AppState st,
        AppSettings s,
        Dictionary<string, PairSummary> sums,
        List<Group> groups)
    {
        // The rows on screen, top to bottom, from the open groups.
        _visible = groups.Where(IsOpen).SelectMany(g => g.Pairs).ToList();
        // A pending reveal becomes _focusCursor, which stays set until a render actually rebuilds
        // the rows.
        if (_revealNext)
        {
            _revealNext = false;
            _focusCursor = true;
        }
        // Everything the panel is filled from, so a render only rebuilds
        // the rows when their picture is not the one already shown.
        string signature = string.Join('|',
            _filter, s.PairSort, Mac.IsDark, _slim,
            string.Join(",", Chosen.Order(StringComparer.Ordinal)),
            string.Join(";", groups.Select(g => $"{g.Id}:{IsOpen(g)}:" +
                string.Join(",", g.Pairs.Select(p =>
                    $"{p.Id}/{p.DisplayName}/{p.Local}/{p.Nas}/{p.Enabled}/" +
                    $"{sums[p.Id].Tone}/{IsSyncing(st, p.Id)}/" +
                    $"{IsWaiting(st, p.Id)}/" +
                    $"{sums[p.Id].Stopping}/" +
                    $"{sums[p.Id].Reason?.Text}")))),
            string.Join(",", s.Nas.All().Select(n =>
                $"{n.Host}:" +
                $"{EncryptionUi.HostEncryption(n.Host)}:" +
                $"{s.Nas.RequiresEncryption(n.Host)}")));
        // Chosen is sorted ordinally so the same selection in another order gives the same
        // signature. The row status words are not in the signature; the loop below updates them.
        bool rebuilt = _rows.Show(signature, () =>
            Rows(st, groups, sums));
        // Without a rebuild, only the words that changed are updated
        // in place.
        foreach (Pair p in _visible)
            if (_rowWords.TryGetValue(p.Id, out TextBlock? w)
                && _rowButtons.TryGetValue(p.Id, out Button? b))
            {
                // Only visible rows with both a word block and a button are touched. The button's
                // automation name is reset together with its word, so assistive tools read the
                // current status.
                string word = RowStatus(st, p, sums[p.Id]);
                if (w.Text != word)
                {
                    w.Text = word;
                    AutomationProperties.SetName(b, RowName(p, word, sums[p.Id]));
                }
                // The widest wording is kept in its own block and updated alongside the status
                // word.
                if (_rowWidest.TryGetValue(p.Id, out TextBlock? widest))
                {
                    string widestWord = WidestStatus(st, p, sums[p.Id]);
                    if (widest.Text != widestWord)
                        widest.Text = widestWord;
                }
            }
        // Focus moves only after a rebuild. If the cursor's row is absent, the flag is still
        // cleared and nothing is focused.
        if (rebuilt && _focusCursor)
        {
            _focusCursor = false;
            if (_rowButtons.TryGetValue(_cursor, out Button? row))
                // Focus waits a turn behind the rebuild, then the row is
                // brought into view a turn later.
                GuardedQueue.Post(DispatcherQueue,
                    DispatcherQueuePriority.Low, () =>
                {
                    // A later render may have replaced the panel before this runs, which leaves
                    // the row detached. _settling is set to 1500 ms past the current TickCount64.
                    if (row.XamlRoot is not null)
                    {
                        row.Focus(FocusState.Programmatic);
                        _settling = Environment.TickCount64 + 1500;
                        GuardedQueue.Post(DispatcherQueue,
                            DispatcherQueuePriority.Low, () => Reveal(row));
                    }
                }
                );
        }
    }

    /// <summary>The groups as one StackPanel; a message under them only
    /// when a filter matches nothing.</summary>
    private UIElement Rows(
        AppState st,
        List<Group> groups,
        Dictionary<string, PairSummary> sums)
    {
        // The maps are emptied before the cards are built, so no entries from the previous panel
        // remain.
        _rowButtons.Clear();
        _rowWords.Clear();
        _rowWidest.Clear();
        StackPanel panel = new() { Spacing = 10, Padding = new(6) };
        foreach (Group g in groups)
            panel.Children.Add(GroupCard(st, g, sums));
        // The message appears only for a filter that matches nothing; with no filter, an empty
        // list shows an empty panel.
        if (groups.Count == 0 && _filter.Length > 0)
        {
            TextBlock none = Mac.Secondary(
                    "No pairs match “" + _filter + "”", "MacCallout", true);
            none.Margin = new(6);
            panel.Children.Add(none);
        }
        return panel;
    }

    /// <summary>One opaque colour over another, rounded once per
    /// channel.</summary>
    private static Color Over(Color under, Color over, double amount) =>
        Color.FromArgb(255,
            (byte)Math.Round(under.R + (over.R - under.R) * amount),
            (byte)Math.Round(under.G + (over.G - under.G) * amount),
            (byte)Math.Round(under.B + (over.B - under.B) * amount));

    /// <summary>
    /// The outer border holds the group tint, a 1 pixel tinted outline and 3 pixels of left
    /// padding. Because the inner surface's left corners are square, the tint shows as a strip down
    /// the card's left edge. Rows are built only for an open group.
    /// </summary>
    private Border GroupCard(
        AppState st,
        Group group,
        Dictionary<string, PairSummary> sums)
    {
        bool open = IsOpen(group);
        StackPanel card = new();
        card.Children.Add(GroupHeader(group, open));
        if (open)
        {
            StackPanel body = new()
            {
                Spacing = 1,
                Padding = new(10, 5, 3, 3),
            };
            // The same id list, in the order shown, goes to every row of the group and to
            // MoveAsync.
            List<string> ids = group.Pairs.Select(
                    p => p.Id).ToList();
            foreach (Pair p in group.Pairs)
                body.Children.Add(_arrange.Hold(
                    PairRow(st, p, sums[p.Id]),
                    "pairs." + group.Id, ids, p.Id, p.DisplayName,
                    (id, at) => MoveAsync(id, at, ids)));
            card.Children.Add(body);
        }
        // The card's own lift: a few percent white over dark, black over
        // light
        Color lift = Mac.IsDark ? Microsoft.UI.Colors.White : Microsoft.UI.Colors.Black;
        // Over mixes per channel. Example: a channel of 30 lifted toward white at 0.03 becomes 30
        // + 225 × 0.03 = 36.75, rounded to 37.
        Border surface = new()
        {
            Background = new SolidColorBrush(Over(
                Mac.C("MacCard"), lift, 0.03)),
            CornerRadius = new(0, 8, 8, 0),
            Child = card,
        };
        // InnerBorderEdge keeps the tint inside the border, so the outline draws on top of the
        // page and not on top of the tint.
        return new()
        {
            Background = new SolidColorBrush(group.Tint),
            BackgroundSizing = BackgroundSizing.InnerBorderEdge,
            BorderBrush = Mac.Tint(group.Tint, 0.45),
            BorderThickness = new(1),
            CornerRadius = new(9),
            Padding = new(3, 0, 0, 0),
            Child = surface,
        };
    }

    /// <summary>
    /// The header has four columns: icon chip, title, pair count, and a chevron or a Resolve
    /// button.
    /// </summary>
    private Grid GroupHeader(Group g, bool open)
    {
        Color ink = Mac.ForText(g.Tint).Color;
        // When open, a bottom divider and a square bottom-right corner join the header to the rows
        // below. When shut, the header ends the card, so that corner is rounded.
        Grid header = new()
        {
            ColumnSpacing = 8,
            Padding = new(8, 6, 7, 6),
            Background = Mac.Tint(g.Tint, 0.16),
            BorderBrush = Mac.Tint(g.Tint, 0.4),
            BorderThickness = new(0, 0, 0, open ? 1 : 0),
            CornerRadius = new(0, 8, open ? 0 : 8, 0),
        };
        header.ColumnDefinitions.Add(new()
        {
            Width = GridLength.Auto,
        });
        header.ColumnDefinitions.Add(new()
        {
            Width = new(1, GridUnitType.Star),
        });
        header.ColumnDefinitions.Add(
            new() { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(
            new() { Width = GridLength.Auto });
        Border chip = new()
        {
            Width = 24,
            Height = 24,
            CornerRadius = new(6),
            Background = Mac.Tint(g.Tint, 0.16),
            Child = Mac.TypeIcon(g.Glyph, 13, ink),
        };
        header.Children.Add(chip);
        TextBlock title = Caption(open, ink);
        title.TextWrapping = TextWrapping.WrapWholeWords;
        // Slim windows allow a third line for the wrapped title.
        title.MaxLines = _slim ? 3 : 2;
        Grid.SetColumn(title, 1);
        header.Children.Add(title);
        // The pair count in its own capsule, the group's ink over
        // its tint
        Border count = Mac.AsCapsule(new Border
        {
            Background = Mac.Tint(g.Tint, 0.14),
            Padding = new(7, 1, 7, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = g.Pairs.Count.ToString(
                    System.Globalization.CultureInfo.CurrentCulture),
                Style = Ui.StyleOf("MacCaption"),
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(ink),
            },
        });
        Grid.SetColumn(count, 2);
        header.Children.Add(count);
        if (g.Foldable)
        {
            FontIcon chevron = new()
            {
                Glyph = open ? "\uE70D" : "\uE76C", // ChevronDown/Right
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Foreground = Mac.B("MacSecondaryText"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(chevron, 3);
            header.Children.Add(chevron);
            ToolTipService.SetToolTip(header, g.Help +
                (open ? ". Click to hide these pairs (Alt-click: every" +
                    " section)." :
                    ". Click to show these pairs (Alt-click: every" +
                    " section)."));
            // open is the state at build time. Since each group's open state is part of the
            // signature, a toggle brings a new header.
            header.Tapped += (_, e) =>
            {
                // Clicking a shut group while a filter is active clears the filter and leaves the
                // open set unchanged.
                if (!open && _filter.Length > 0)
                {
                    ClearFilter();
                    return;
                }
                // Alt-click opens or shuts them all together, or
                // restores whatever was open before if they were.
                bool all = _alt
                    || (e.PointerDeviceType == Microsoft.UI.Input
                            .PointerDeviceType.Mouse
                        && (Microsoft.UI.Input.InputKeyboardSource
                                .GetKeyStateForCurrentThread(
                                    VirtualKey.Menu)
                            & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0);
                // The first Alt-click saves a copy of the open set and opens Attention and
                // Everything. The next Alt-click restores that copy and drops the pin.
                if (all)
                {
                    if (_pinned is { } pinned)
                    {
                        _open = pinned.Open;
                        _pinned = null;
                    }
                    else
                    {
                        _pinned = (new(_open), g.Id);
                        _open = [Group.Attention, Group.Everything];
                    }
                }
                else
                {
                    // Exclusive: opening a section shuts the others
                    if (!_open.Remove(g.Id))
                        _open = [g.Id];
                    // A plain click drops any saved Alt state. Example: with {A, B} open, clicking
                    // A leaves {B}; clicking C gives {C}.
                    _pinned = null;
                }
                Show();
            };
        }
        else
        {
            // The attention group cannot fold, so it gets no chevron or click handler, and a
            // Resolve button takes column 3.
            ToolTipService.SetToolTip(header, g.Help + ".");
            // A button opens the report of everything that needs
            // attention.
            header.RowDefinitions.Add(
                new() { Height = GridLength.Auto });
            header.RowDefinitions.Add(
                new() { Height = GridLength.Auto });
            // Passing null to OpenAsync asks for the report on everything, not one pair.
            Button resolve = ResolveSheet.Small("Resolve",
                () => OpenAsync(null), "Everything that needs attention," +
                    " and what you can do about it", true);
            resolve.HorizontalAlignment = HorizontalAlignment.Right;
            AutomationProperties.SetAutomationId(
                resolve, "AttentionResolve");
            Grid.SetColumn(resolve, 3);
            header.Children.Add(resolve);
            // This second caption is never added to the header. Measured with unlimited space, its
            // desired width is the caption's full width, for StatusRules to compare against the
            // room available.
            TextBlock words = Caption(open, ink);
            words.Measure(new Windows.Foundation.Size(
                double.PositiveInfinity, double.PositiveInfinity));
            // The rule is stored and the page refreshed only when the rule changes, so repeated
            // size events with the same result cause no refresh.
            header.SizeChanged += (_, _) =>
            {
                // Which wording fits, across the title and count,
                // rises or falls as the window narrows and widens
                StatusRules.Layout rule =
                    StatusRules.WhichLayout(
                        title.ActualWidth, count.ActualWidth,
                        words.DesiredSize.Width,
                        header.ColumnSpacing,
                        new(), new());
                if (rule != _layout)
                {
                    _layout = rule;
                    Refresh();
                }
            };
        }
        // Foldable headers add whether the group is shown or hidden, so assistive tools announce
        // the fold state; the attention header gives only its title and count.
        AutomationProperties.SetName(
            header,
            g.Title + ": " +
                StatusRules.Count(g.Pairs.Count, "pair") +
                (!g.Foldable ? "" :
                    open ? ", shown" : ", hidden"));
        return header;

        // The group's title in its ink: bold while the group is open, as the header shows it and
        // as the measured copy sizes it.
        TextBlock Caption(bool shown, Color color) => new()
        {
            Text = g.Title,
            Style = Ui.StyleOf("MacCallout"),
            FontWeight = shown ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = new SolidColorBrush(color),
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>The status words a pair's row shows.</summary>
    private static string RowStatus(AppState st, Pair p, PairSummary sum) =>
        PairSummaries.RowStatus(sum, LiveOf(st, p.Id));

    /// <summary>The longest status words a pair's row can show, to size
    /// the row by.</summary>
    private static string WidestStatus(
        AppState st, Pair p, PairSummary sum) =>
        PairSummaries.WidestRowStatus(sum, LiveOf(st, p.Id), st.Files.Phase(p.Id));
}
