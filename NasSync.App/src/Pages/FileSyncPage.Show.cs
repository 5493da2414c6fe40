/*
 * Draws the File Sync page from the shared AppState snapshot each time Show runs, working out
 * every pair's summary once and passing it to the grouping, the summary tiles, the list rows and
 * the selected pair's page. The card at the head is rebuilt only when a key string made from its
 * inputs changes, while the tiles, rows and detail are refreshed on every call while the section
 * is open. The selection, anchor, cursor and search text live in static fields, so they outlast a
 * single page instance and are what PickDefault, Reveal and the search box read and change.
 * BuildBrowser assembles the search box, pair list and two-column split once, and FitList keeps
 * the list's height matched to the selected pair's page in the wide layout.
 */
using NasSync.Core;
using NasSync.Core.Status;
using NasSync.Engine;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Windows.UI.Core;

namespace NasSync.App.Pages;

/// <summary>
/// Each pairing between a PC folder and a NAS folder or a drive, and File Sync as a
/// whole. A narrow window gets the pairs down the middle; a wide one gets them in a
/// list down the left and the selected pair's own page beside it.
/// </summary>
public sealed partial class FileSyncPage : Page, IShownPage
{
    /// The card is drawn again only when what it shows has changed; the tiles, rows and
    /// the selected pair are shown only while there are pairs and the card is open.
    void Show()
    {
        var s = AppState.Current;
        // Pair ids must be unique here, because ToDictionary throws on a repeated key; the
        // resulting map is then shared by grouping, tiles, rows and detail so each summary is
        // worked out once.
        var sums = s.Settings.FileSync.Pairs.ToDictionary(p => p.Id, p => s.Summary(p));
        var groups = Groups(s.Settings, sums);
        // The selection is settled before anything is drawn, so the rows and the detail below both
        // see the same chosen pair.
        PickDefault(s, s.Settings, groups);
        ShowBanners(s, s.Settings);
        EndRunNote(s);
        // An agent report that is not Fresh counts as nothing running, even if it still lists
        // running pairs.
        var running = s.Agent is { Fresh: true } a && a.RunningPairs.Count > 0;
        // The key joins every value the card shows, so for example turning File Sync off changes
        // "True" to "False" and forces a redraw, while a change to one pair's name leaves the key
        // alone and skips DrawCard.
        var key = string.Join("|",
            s.Overview.FileSync,
            running,
            s.Settings.FileSync.Enabled,
            s.Settings.FileSync.IntervalSeconds,
            InstantWords.Schedule(s.Settings),
            s.Settings.FileSync.Pairs.Count,
            s.Settings.FileSync.Pairs.Any(p => p.Enabled),
            s.Settings.Nas.All().Count > 0,
            s.AgentRunning,
            _message,
            s.Settings.PairSort,
            Folds.IsClosed("card.files"));
        if (key != _cardKey)
        {
            _cardKey = key;
            DrawCard(s, s.Settings, running);
        }
        // While the section is folded the tiles, rows and detail are not touched; folding or
        // unfolding changes the card key, so the card is redrawn either way.
        if (s.Settings.FileSync.Pairs.Count > 0 && !Folds.IsClosed("card.files"))
        {
            ShowTiles(s, s.Settings, sums);
            ShowRows(s, s.Settings, sums, groups);
            ShowDetail(s, s.Settings, sums);
        }
        // The type breakdown is hidden without pairs but still updated, as is the performance
        // view.
        _types.Visibility = s.Settings.FileSync.Pairs.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _types.Update(s, sums);
        _perf.Update(s);
    }

    /// <summary>
    /// The head, with the buttons that belong to the list rather than to the whole
    /// synchronisation: sort the pairs and add one. Syncing everything is the card's
    /// own action.
    /// </summary>
    void DrawCard(AppState st, AppSettings s, bool running)
    {
        var pairs = s.FileSync.Pairs;
        var card = new Mac.CardButtons { Action = "Sync Now" };
        // Sync Now needs all three: File Sync on, at least one enabled pair, and the agent
        // running.
        card.ActionEnabled = s.FileSync.Enabled && pairs.Any(p => p.Enabled) && st.AgentRunning;
        card.Toggle = s.FileSync.Enabled ? "Stop File Sync" : "Enable File Sync";
        card.ToggleIsEnable = !s.FileSync.Enabled;
        card.OnAction = () => _ = SyncNowAsync();
        // The captured Enabled value cannot go stale, because Enabled is part of the card key and
        // any change to it redraws the card with a fresh closure.
        card.OnToggle = () => _ = ToggleAsync(!s.FileSync.Enabled);
        card.OnLog = () => PairMenu.ViewLog(null);
        card.OnCancel = () => _ = StopAllAsync();
        // Whether any NAS is known picks the wording of the add button, the subtitle and the
        // empty-list message.
        var nasPairable = s.Nas.All().Count > 0;
        var add = Mac.IconButton("\uE710", nasPairable
                ? "Pair a PC folder with a NAS folder"
                : "Pair a PC folder with a folder on a drive attached to this PC",
            () => _ = AddPairAsync());
        AutomationProperties.SetAutomationId(add, "AddPair");
        _headHost.Child = Mac.SectionHead("files", "FileSync", "File Sync",
            nasPairable ? "PC folders ⇄ NAS folders" : "PC folders ⇄ folders on drives",
            st.Overview.FileSync, running, card, [SortButton(s), add], "Files", out var opened);
        _openPart.Visibility = opened ? Visibility.Collapsed : Visibility.Visible;
        _noPairs.Text = nasPairable ? NoPairs : NoPairsNoNas;
        // The empty-list message and the browser are always shown one at a time, never both.
        _noPairs.Visibility = pairs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _browser.Visibility = pairs.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        _scheduleHost.Child = ScheduleLine(s);
        _footHost.Child = Mac.SectionFoot(_message, card, running, "Files");
    }

    /// The "Sort" button in the head, which orders the pairs by name, by when each pair
    /// was added, or as arranged by hand.
    Microsoft.UI.Xaml.Controls.Button SortButton(AppSettings s)
    {
        var menu = Mac.Menu();
        menu.Items.Add(Mac.Check("Sort by Name", s.PairSort == "name",
            () => _ = SortAsync("name")));
        menu.Items.Add(Mac.Check("Sort by Date Added", s.PairSort == "added",
            () => _ = SortAsync("added")));
        menu.Items.Add(Mac.Check("Sort Manually", s.PairSort == "manual",
            () => _ = SortAsync("manual")));
        var button = new Microsoft.UI.Xaml.Controls.Button
        {
            Style = Ui.StyleOf("MacIconButton"),
            Content = Mac.ButtonIcon("\uE8CB", 14),
            Flyout = menu,
            IsEnabled = s.FileSync.Pairs.Count >= 2, // one pair has nothing to be in order with
        };
        // The default arm covers "name" and any unrecognised sort value alike.
        ToolTipService.SetToolTip(button, s.PairSort switch
        {
            "manual" => "Pairs are listed in the order you arranged them. Drag a pair up or down its group to move it.",
            "added" => "Pairs are listed in the order you added them. Drag a pair up or down its group to arrange them yourself.",
            _ => "Pairs are listed by name, A to Z. Drag a pair up or down its group to arrange them yourself.",
        });
        AutomationProperties.SetName(button, "Sort pairs");
        AutomationProperties.SetAutomationId(button, "SortPairs");
        return button;
    }

    /// Waiting is not syncing: a pair that waits is counted as waiting, not as syncing.
    internal static bool IsWaiting(AppState st, string id) =>
        st.Agent is { Fresh: true } a && a.Waiting.Contains(id);

    /// <summary>
    /// A pair listed both as running and as waiting counts only as waiting, so the two never hold
    /// at once.
    /// </summary>
    internal static bool IsSyncing(AppState st, string id) =>
        st.Agent is { Fresh: true } a && a.RunningPairs.Contains(id) && !IsWaiting(st, id);

    private static LiveRun? LiveOf(AppState st, string id) =>
        st.Agent is { Fresh: true } a && a.Live.TryGetValue(id, out var live) ? live : null;

    private static Border Tile(string title, string glyph, Windows.UI.Color tint, string value, string detail, string id)
    {
        var tile = Dash.Tile(title, glyph, tint, out var valueText, out var detailText, id);
        valueText.Text = value;
        detailText.Text = detail;
        tile.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Screen readers hear the whole tile in one phrase, such as "title: value, detail".
        AutomationProperties.SetName(tile, $"{title}: {value}, {detail}");
        return tile;
    }

    private static bool IsOpen(Group g) =>
        !g.Foldable || _filter.Length > 0 || _open.Contains(g.Id);

    /// Keeps the selection to pairs that still exist; with none chosen, picks the first
    /// pair that is syncing, else the first in an open group, else the first pair.
    private static void PickDefault(AppState st, AppSettings s, List<Group> groups)
    {
        var ids = s.FileSync.Pairs.Select(p => p.Id).ToHashSet();
        // Drops selected ids whose pairs were removed, so a deleted pair never stays chosen.
        Chosen.RemoveWhere(id => !ids.Contains(id));
        // An existing selection, even of several pairs, is kept as it is; with no pairs there is
        // nothing to pick.
        if (Chosen.Count > 0 || s.FileSync.Pairs.Count == 0)
        {
            return;
        }
        // With pairs A, B and C where B is syncing, B is picked; with none syncing and only the
        // group holding C open, C is picked; with every group closed, A is picked.
        var pick = s.FileSync.Pairs.FirstOrDefault(p => IsSyncing(st, p.Id))?.Id
            ?? groups.Where(IsOpen).SelectMany(g => g.Pairs).FirstOrDefault()?.Id
            ?? s.FileSync.Pairs[0].Id;
        Choose(pick);
    }

    private static void Choose(string id)
    {
        // Selecting resets to a single pair and moves the anchor and cursor with it, so later
        // range selection and arrow keys start from this pair.
        Chosen.Clear();
        Chosen.Add(id);
        _anchor = id;
        _cursor = id;
    }

    public static void Reveal(string id)
    {
        Choose(id);
        // Same selection as Choose, with _revealNext also set for the pair.
        _revealNext = true;
    }

    void BuildBrowser()
    {
        foreach (var key in new[] { "TextControlBackground", "TextControlBackgroundPointerOver", "TextControlBackgroundFocused",
                     "TextControlBorderBrush", "TextControlBorderBrushPointerOver", "TextControlBorderBrushFocused" })
        {
            // Every state of the text box gets a transparent fill and border so only the rounded
            // search box behind it shows.
            _search.Resources[key] = new SolidColorBrush(Colors.Transparent);
        }
        _search.BorderThickness = new Thickness(0);
        _search.FontSize = 13;
        _search.Padding = new Thickness(0, 4, 4, 4);
        _search.MinHeight = 0;
        // The static filter survives rebuilding, so the box reopens with the last search.
        _search.Text = _filter;
        ToolTipService.SetToolTip(_search,
            "Find a pair by its name or either folder (" + Shortcuts.Of("Find", "the File Sync page") + ")");
        AutomationProperties.SetAutomationId(_search, "SearchPairs");
        AutomationProperties.SetName(_search, "Search pairs");
        _search.TextChanged += (_, _) =>
        {
            var text = _search.Text.Trim();
            // Comparing the trimmed text means that adding or removing surrounding spaces does not
            // trigger Rechoose.
            if (text != _filter)
            {
                _filter = text;
                Rechoose();
            }
        };
        _search.KeyDown += (_, e) =>
        {
            // Escape is only swallowed when there is text to clear, so otherwise it reaches the
            // page.
            if (e.Key == VirtualKey.Escape && _search.Text.Length > 0)
            {
                // Clearing the text raises TextChanged, which empties _filter and calls Rechoose.
                _search.Text = "";
                e.Handled = true;
            }
        };

        var searchBox = new Grid
        {
            ColumnSpacing = 6,
            Padding = new Thickness(8, 0, 2, 0),
            Margin = new Thickness(8),
            CornerRadius = new CornerRadius(7),
            Background = Mac.Wash(0.05),
        };
        searchBox.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        searchBox.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        searchBox.Children.Add(Mac.Icon("\uE721", 13));
        Grid.SetColumn(_search, 1);
        searchBox.Children.Add(_search);

        // The list grid stacks the search box, a divider, then the scrolling rows in a star row
        // that takes the rest of the height.
        _listScroll.Content = _rows.Host;
        var listGrid = new Grid();
        listGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        listGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        listGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        listGrid.Children.Add(searchBox);
        var divider = Mac.Divider();
        Grid.SetRow(divider, 1);
        listGrid.Children.Add(divider);
        Grid.SetRow(_listScroll, 2);
        listGrid.Children.Add(_listScroll);

        _list.Child = listGrid;
        _list.Background = Mac.Wash(0.025);
        _list.BorderBrush = Mac.Edge(0.22);
        // Keys are caught in the preview phase, before the row buttons inside the list handle
        // them.
        _list.PreviewKeyDown += List_PreviewKeyDown;
        AutomationProperties.SetName(_list, "Pairs");
        AutomationProperties.SetAutomationId(_list, "PairList");

        // The list column is fixed at 300 pixels, and the selected pair's page fills the rest of
        // the width.
        _split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        _split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _split.Children.Add(_list);
        Grid.SetColumn(_detail.Host, 1);
        _split.Children.Add(_detail.Host);
        _detail.Host.VerticalAlignment = VerticalAlignment.Top;
        // The list height depends on both the detail's height and the scroller's, so a change in
        // either refits it; a width change may switch between the narrow and wide layouts.
        _detail.Host.SizeChanged += (_, _) => FitList();
        Scroller.SizeChanged += (_, _) => FitList();
        _split.SizeChanged += (_, e) => Layout(e.NewSize.Width);

        _browser.Children.Add(_tiles.Host);
        _browser.Children.Add(_split);
    }

    /// In the wide layout the list is as tall as the selected pair's page allows; while
    /// the page is settling, the current row is brought back into view.
    void FitList()
    {
        // In the narrow layout the list keeps whatever height it has.
        if (!_wide)
        {
            return;
        }
        var height = PairLayout.ListHeight(_detail.Host.ActualHeight, Scroller.ActualHeight);
        // The height is set only when it differs, so a refit that lands on the same value does no
        // further work.
        if (height != _list.Height)
        {
            _list.Height = height;
            // _settling is a deadline in TickCount64 milliseconds; only before it passes, and only
            // if the cursor pair has a drawn row, is that row scrolled back into view.
            if (Environment.TickCount64 < _settling && _rowButtons.TryGetValue(_cursor, out var row))
            {
                // Posting at low priority lets layout with the new height finish before the row is
                // brought into view.
                GuardedQueue.Post(DispatcherQueue, DispatcherQueuePriority.Low, () => Reveal(row));
            }
        }
    }
}
