/*
 * Shows the sync pairs as rows and keeps the choice of rows in static state: the Chosen id set,
 * plus _anchor and _cursor ids. Because that state is static, it survives every rebuild of the
 * list. Click and List_PreviewKeyDown change that state and then call Rechoose. PairRow builds
 * each row's button and records it, and its status text, by pair id. Each row's menu acts on the
 * whole chosen set. RunNote decides from agent state when a requested run is over. Toggling,
 * moving, sorting and adding go through AppState.Current.ChangeAsync and then redraw or report the
 * change.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Controls.AnimatedVisuals;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Shapes;
using NasSync.Core;
using NasSync.Core.Sync;
using NasSync.Core.Status;
using NasSync.Engine;
using Windows.Foundation;
using Windows.System;
using Windows.UI;
using Windows.UI.Core;
using Path = System.IO.Path;
using Directory = System.IO.Directory;
using System.Collections.Concurrent;

namespace NasSync.App.Pages;

/// <summary>
/// File Sync: the list of sync pairs, chosen by click or keyboard, each with its menu.
/// There is no single-selection detail panel: the chosen rows are the selection.
/// </summary>
public sealed partial class FileSyncPage : Page, IShownPage
{
    /// <summary>The pairs' ids: chosen, so the detail follows them and a rebuild keeps the choice.</summary>
    private static readonly HashSet<string> Chosen = new(StringComparer.Ordinal);
    /// <summary>The row a shift-click or a shift+Down extends the range from.</summary>
    private static string _anchor = "";
    /// <summary>The end of the range that a shift+Down or Up moves.</summary>
    private static string _cursor = "";

    /// <summary>
    /// What the detail is between runs: one line in one voice, kept up until the run is
    /// over.
    /// </summary>
    private sealed partial record RunNote(string Text, IReadOnlyList<string> Ids, bool Asked,
        Func<AppState, string?> End)
    {
        /// <summary>
        /// Stamped once when the note is created, in UTC; every later test of agent writes,
        /// activity and stops is measured from this instant.
        /// </summary>
        public DateTime Since { get; } = DateTime.UtcNow;
        /// <summary>
        /// Ids seen running at least once, so a pair that starts and finishes between two checks
        /// still counts as having run.
        /// </summary>
        public HashSet<string> Seen { get; } = new();

        /// <summary>
        /// The line when the run is over, or null while it goes on. Until a fresh agent write
        /// lands, the note stays; after a long wait it gives up with an empty line.
        /// </summary>
        public string? Over(AppState st)
        {
            var waited = DateTime.UtcNow - Since;
            // Without a fresh agent write made after the note began, nothing can be judged: the
            // note stays (null) for two minutes, then gives up with an empty line.
            if (st.Agent is not { Fresh: true } a || a.UpdatedUtc < Since)
                return waited > TimeSpan.FromMinutes(2) ? "" : null;
            // Record who is running now before testing, so the Seen set grows on every check.
            Seen.UnionWith(Ids.Where(a.RunningPairs.Contains));
            if (Ids.Any(a.RunningPairs.Contains)) return null;
            // Since as Unix seconds, the scale that Activity and StoppedAt are compared on below.
            var since = new DateTimeOffset(Since).ToUnixTimeSeconds();
            // An unasked note ends as soon as none of its ids runs. An asked one needs each id
            // settled: seen running, no longer an enabled pair, or with activity or a stop at or
            // after the start. Example: a note started at 1000 s, with a pair never seen running
            // and last active at 990 s, keeps waiting.
            var ended = !Asked || Ids.All(id =>
                Seen.Contains(id) || st.Settings.FindPair(id) is not { Enabled: true } ||
                (st.Files.Last(id)?.Seconds ?? 0) >= since ||
                (st.Files.StoppedAt(id) ?? 0) >= since);
            // Once the note is over, End supplies the line, or an empty one if End gives null;
            // otherwise the note waits up to five minutes from its start before giving up.
            return ended ? End?.Invoke(st) ?? "" : waited > TimeSpan.FromMinutes(5) ? "" : null;
        }
    }

    /// <summary>The text in the filter box.</summary>
    private static string _filter = "";

    /// <summary>
    /// One pair's row in the list: its icon, its name and status, and a dot, an activity line
    /// or a spinner at the end.
    /// </summary>
    private Button PairRow(AppState st, Pair p, PairSummary sum)
    {
        // A chosen row draws all its text and marks in white on the selection background; sel
        // drives each of those choices below.
        var sel = Chosen.Contains(p.Id);
        var syncing = IsSyncing(st, p.Id);
        var waiting = IsWaiting(st, p.Id);
        var onFill = new SolidColorBrush(Colors.White);
        var status = RowStatus(st, p, sum);
        // A muted tone takes the secondary text colour rather than a tone colour; the dot and the
        // icon both use this mark.
        var mark = sum.Tone == Tone.Off ? Mac.C("MacSecondaryText") : Mac.ToneColor(sum.Tone);

        // Three columns: the icon, the text, which takes what the width leaves, and a dot or
        // spinner in the trailing column.
        var grid = new Grid { ColumnSpacing = _slim ? 6 : 9 };
        // A fixed 24-wide icon column keeps every row's text starting at the same x.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new(24) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The glyph follows Enabled. The colour is white when chosen, green while syncing, and the
        // tone mark otherwise.
        var lead = Mac.Icon(p.Enabled ? "\uE8D5" : "\uE8B7", 18, sel
            ? onFill
            : new SolidColorBrush(syncing ? Mac.C("MacGreen") : mark));
        // A pair with a host gets a lock on its icon, showing that host's encryption and whether
        // the NAS settings require it.
        var host = EncryptionUi.PairHost(p);
        grid.Children.Add(host == null ? lead
            : EncryptionUi.WithLock(lead, EncryptionUi.HostEncryption(host),
                st.Settings.Nas.RequiresEncryption(host), host, 7, 3, 3));

        var words = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(new TextBlock {
            Text = p.DisplayName, Style = Ui.StyleOf("MacBody"),
            FontWeight = FontWeights.Medium,
            TextTrimming = TextTrimming.None,
            TextWrapping = TextWrapping.Wrap,
            Foreground = sel ? onFill : p.Enabled
                ? Mac.B("MacText") : Mac.B("MacSecondaryText")
        });
        var statusText = new TextBlock {
            Text = status, Style = Ui.StyleOf("MacCaption"),
            TextTrimming = TextTrimming.None,
            TextWrapping = TextWrapping.WrapWholeWords,
        };
        // Chosen rows use white at alpha 230. A syncing row that is not stopping uses green. All
        // others use secondary text.
        statusText.Foreground = sel ? new SolidColorBrush(Color.FromArgb(230, 255, 255, 255)) :
            syncing && !sum.Stopping ? Mac.ForText(Mac.C("MacGreen"))
            : Mac.B("MacSecondaryText");
        if (syncing && !sum.Stopping)
        {
            // A hidden copy of the widest status sits under the real one, so the row keeps
            // its height while the status rewords.
            statusText.TextWrapping = TextWrapping.WrapWholeWords;
            statusText.MaxLines = 2;
            var widest = new TextBlock {
                Text = WidestStatus(st, p, sum), Style = Ui.StyleOf("MacCaption"),
                TextWrapping = TextWrapping.WrapWholeWords, MaxLines = 2, Opacity = 0,
                IsHitTestVisible = false
            };
            // The sizing copy is Raw in the automation tree, so a screen reader reads only the
            // real status.
            AutomationProperties.SetAccessibilityView(widest, AccessibilityView.Raw);
            // Both text blocks share one Grid cell, so the cell takes the taller of the two;
            // MaxLines 2 caps both.
            var sizing = new Grid();
            sizing.Children.Add(widest);
            sizing.Children.Add(statusText);
            words.Children.Add(sizing);
            // The indexer replaces any earlier entry for this pair, so the dictionary holds the
            // latest row's sizing copy.
            _rowWidest[p.Id] = widest;
        }
        else words.Children.Add(statusText);
        // The optional brief line takes the tone's text colour, or near-white on a chosen row.
        if (sum.Brief != null)
            words.Children.Add(new TextBlock {
                Text = sum.Brief.Text, Style = Ui.StyleOf("MacCaption"),
                TextWrapping = TextWrapping.WrapWholeWords, TextTrimming = TextTrimming.None,
                Foreground = sel
                    ? new SolidColorBrush(Color.FromArgb(230, 255, 255, 255))
                    : Mac.ForText(sum.Tone)
            });
        Grid.SetColumn(words, 1);
        grid.Children.Add(words);

        FrameworkElement end;
        // Stopping is tested first, so a pair that is both syncing and stopping shows the spinner,
        // not the activity line.
        if (sum.Stopping) end = new Border { Width = _slim ? 22 : 40,
            Height = 14, Child = new MacSpinner(14, sel ? Colors.White : null) };
        else if (syncing)
            end = Mac.ActivityLine(_slim ? 22 : 40, 14, sel ? Colors.White : Mac.C("MacGreen"));
        else
        {
            // A waiting or muted pair gets a half-tinted grey dot; otherwise the dot takes the
            // tone mark.
            var dot = new Ellipse { Width = 7, Height = 7,
                Fill = waiting || sum.Tone == Tone.Off
                    ? Mac.Tint(Mac.C("MacSecondaryText"), 0.5) : new SolidColorBrush(mark),
                VerticalAlignment = VerticalAlignment.Center };
            // A sidebar dot is ringed in white on a selected row: a pale colour can fail to
            // register against the pale highlight, which is the state this dot exists to show.
            FrameworkElement edged = dot;
            if (sel)
            {
                // An 11-pixel box with corner radius 6 draws a round one-pixel white ring around
                // the 7-pixel dot.
                edged = new Border { Width = 11, Height = 11, CornerRadius = new(6),
                    BorderBrush = onFill, BorderThickness = new(1), Child = dot,
                    VerticalAlignment = VerticalAlignment.Center };
            }
            end = edged;
        }
        Grid.SetColumn(end, 2); grid.Children.Add(end);

        var btn = new Button { Style = Ui.StyleOf("MacSidebarRow"), Content = grid,
            Padding = new(8, 5, 8, 5),
            Background = sel ? Mac.B("MacSelection")
                : new SolidColorBrush(Colors.Transparent) };
        // The attention line leads the tooltip only when the summary carries a reason.
        ToolTipService.SetToolTip(btn,
            (sum.Reason == null ? "" : $"{p.DisplayName} needs attention: {sum.Reason.Text}\n\n") +
            $"{p.DisplayName}: {p.Local} {PairModes.Arrow(p.Mode)} {p.Nas}. " +
            "Right-click for its menu; Ctrl-click or Shift-click to choose several; " +
            "drag it up or down its group to move it.");
        // The automation id prefix "Pair-" is what List_PreviewKeyDown tests to tell a pair row
        // from any other button.
        AutomationProperties.SetName(btn, RowName(p, status, sum));
        AutomationProperties.SetAutomationId(btn, "Pair-" + p.Id);

        btn.Click += (_, _) => Click(p);
        btn.ContextRequested += (_, e) =>
        {
            e.Handled = true;
            // A keyboard invocation (Menu key, Shift+F10) arrives with no usable pointer
            // position: aiming the flyout there put it off the left edge of the window.
            // Without a position it shows from the row's corner.
            var pointed = e.TryGetPosition(btn, out var at);
            // An unchosen row replaces the choice before the menu is built, so the menu below
            // reads the new set.
            if (!Chosen.Contains(p.Id)) { Choose(p.Id); Rechoose(); }
            // The chosen set, not the row under the pointer: right-clicking inside a
            // several-pair selection acts on all of it; right-clicking an unchosen row
            // chooses that row first, and acts on that.
            GuardedQueue.Post(DispatcherQueue, DispatcherQueuePriority.Low, () =>
            {
                // When the post runs, the row may have been rebuilt; the current button for the id
                // is used if it is in a tree, and if neither button is, no menu shows.
                var target = _rowButtons.TryGetValue(p.Id, out var current)
                    && current.XamlRoot != null ? current : btn;
                if (target.XamlRoot == null) return;
                // Settings are read when the menu opens, not taken from the st captured when the
                // row was built.
                var s = AppState.Current.Settings;
                var chosen = ChosenPairs(s);
                // Several chosen pairs get the bulk menu. One gets the stored pair's own menu,
                // falling back to the captured p if the id is no longer found.
                var menu = chosen.Count > 1 ? PairMenu.Bulk(chosen, Changed)
                                            : PairMenu.For(s.FindPair(p.Id) ?? p, Changed);
                if (pointed) Mac.ShowMenu(menu, target, at); else menu.ShowAt(target);
            });
        };
        // Both dictionaries are keyed by id and overwritten on each build, so they always hold the
        // newest row.
        _rowButtons[p.Id] = btn;
        _rowWords[p.Id] = statusText;
        return btn;
    }

    /// <summary>The row's line as one readout: the reason is named too where it fires.</summary>
    private static string RowName(Pair p, string status, PairSummary sum)
        => p.DisplayName + ", " + status
           + (sum.Reason is { } r ? ", needs attention: " + r.Text : "")
           + (Chosen.Contains(p.Id) ? ", chosen" : "");

    /// <summary>The chosen pairs as the settings list has them; the chosen set only holds ids.</summary>
    private static List<Pair> ChosenPairs(AppSettings s)
        => s.Sorted(s.FileSync.Pairs.Where(p => Chosen.Contains(p.Id)));

    /// <summary>A key's state right now: the keyboard is read where the key is being handled.</summary>
    private static bool Down(VirtualKey key)
        => InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);

    private void Click(Pair p)
    {
        // Ctrl won't toggle off the last chosen row, so a Ctrl-click never leaves the choice
        // empty.
        if (Down(VirtualKey.Control))
        {
            // Ctrl toggles the row.
            if (!Chosen.Contains(p.Id)) Chosen.Add(p.Id);
            else if (Chosen.Count > 1) Chosen.Remove(p.Id);
            _anchor = p.Id; _cursor = p.Id;
        }
        else if (Down(VirtualKey.Shift) && _visible.FindIndex(x => x.Id == _anchor) is var a and >= 0
                 && _visible.FindIndex(x => x.Id == p.Id) is var b && b >= 0)
        {
            Chosen.Clear();
            foreach (var x in _visible.Skip(Math.Min(a, b)).Take(Math.Abs(a - b) + 1)) Chosen.Add(x.Id);
            _cursor = p.Id;
        }
        else Choose(p.Id);
        // The flag is set before Rechoose so that the rebuild can act on it.
        _focusCursor = true;
        Rechoose();
    }

    /// <summary>
    /// The List's own keys, read before it acts on them: Down and Up move the cursor, and
    /// Shift joins the choice along the way, so a walk with the keyboard and a shift-click
    /// with the mouse leave the same rows chosen. Ctrl+A takes all the shown rows; Delete
    /// removes them; Enter syncs the chosen. Buttons keep the keys they already spend on themselves.
    /// </summary>
    private void List_PreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.OriginalSource is TextBox) return; // a filter typing, not the list
        var s = AppState.Current.Settings;
        var ctrl = Down(VirtualKey.Control);
        // Enter activates a button that has focus (a sidebar group heading is one), which is
        // the key's intent there; a pair's own button is the List's to read.
        var onList = e.OriginalSource is not Button b ||
                     AutomationProperties.GetAutomationId(b).StartsWith("Pair-", StringComparison.Ordinal);
        switch (e.Key)
        {
            // Up and Down are always handled here, so the List never moves on its own. If neither
            // the cursor nor any chosen row is shown, at is -1: Down gives Min(last, 0) and Up
            // gives Max(0, -2), so both land on the first row.
            case VirtualKey.Down or VirtualKey.Up when !ctrl:
                e.Handled = true;
                if (_visible.Count == 0) break;
                int at = _visible.FindIndex(x => x.Id == _cursor);
                if (at < 0) at = _visible.FindIndex(x => Chosen.Contains(x.Id));
                int to = e.Key == VirtualKey.Down ? Math.Min(_visible.Count - 1, at + 1)
                                                  : Math.Max(0, at - 1);
                // With Shift the choice becomes the run from the fixed anchor to the new position
                // and only the cursor moves; without a shown anchor it becomes a single choice.
                if (Down(VirtualKey.Shift) && _visible.FindIndex(x => x.Id == _anchor) is var anchor
                    && anchor >= 0)
                {
                    Chosen.Clear();
                    foreach (var x in _visible.Skip(Math.Min(anchor, to)).Take(Math.Abs(anchor - to) + 1))
                        Chosen.Add(x.Id);
                    _cursor = _visible[to].Id;
                }
                else Choose(_visible[to].Id);
                _focusCursor = true;
                Rechoose();
                break;
            // Ctrl+A replaces the choice with the shown rows only; chosen rows hidden by the
            // filter are dropped.
            case VirtualKey.A when ctrl:
                e.Handled = true;
                Chosen.Clear();
                foreach (var p in _visible) Chosen.Add(p.Id);
                _focusCursor = true;
                Rechoose();
                break;
            case VirtualKey.Enter when !ctrl && onList:
            {
                // Every chosen pair that can sync: a 20-pair sync is one command, not one
                // confirmation each.
                e.Handled = true;
                // Disabled pairs are skipped, and nothing runs while File Sync is off.
                var runnable = ChosenPairs(s).Where(p => p.Enabled).ToList();
                if (runnable.Count > 0 && s.FileSync.Enabled)
                    PairMenu.SyncAsync(runnable, Changed);
                break;
            }
            // The guarded case must come before the plain Delete case, since the switch takes the
            // first pattern that matches.
            case VirtualKey.Delete when !onList:
                break; // Delete on another button is not the list's
            case VirtualKey.Delete:
                e.Handled = true;
                PairMenu.RemoveAsync(ChosenPairs(s), Changed);
                break;
        }
    }

    private async Task ToggleAsync(bool on)
    {
        // The setting is saved before the log line and the message, so both describe a state that
        // is already stored.
        await AppState.Current.ChangeAsync(s => s.FileSync.Enabled = on);
        Log.Write("app", on ? "File Sync turned on" : "File Sync turned off");
        Say(on ? "" : "File Sync is stopped: pairs don't sync until you enable it again.");
    }

    /// <summary>
    /// The schedule's line: the interval and its first run while syncing is on, the stop
    /// otherwise.
    /// </summary>
    private static Grid ScheduleLine(AppSettings s)
    {
        // PageLine takes the stopped flag, so Enabled is negated here.
        var line = Mac.Secondary(Schedule.PageLine(!s.FileSync.Enabled), "MacBody", true);
        AutomationProperties.SetAutomationId(line, "FileSyncSchedule");
        return Mac.Row("Schedule", line, 100);
    }

    /// <summary>
    /// Moves one pair where the drag left it, within its own group, and saves the group's
    /// order. Pairs do not move between groups.
    /// </summary>
    private async Task MoveAsync(string id, int at, IReadOnlyList<string> shown)
    {
        // A drop that leaves the order as it was does not save or redraw.
        if (!Arranged.Moves(id, at, shown)) return;
        await AppState.Current.ChangeAsync(s =>
        {
            // Move is given every pair's id in the current sorted order, so the order outside the
            // dragged group is kept; the sort becomes manual so the saved order is what shows.
            s.PairOrder = Arranged.Move(id, at, shown,
                [.. s.Sorted(s.FileSync.Pairs).Select(p => p.Id)]);
            s.PairSort = "manual";
        });
        Redraw();
    }

    private async Task SortAsync(string sort)
    {
        // Choosing the sort already in force neither saves nor redraws.
        if (sort == AppState.Current.Settings.PairSort) return;
        await AppState.Current.ChangeAsync(s => s.PairSort = sort);
        // The pairs board arranges its own cards: redraw rather than wait for the
        // next refresh to bring them back the way they were.
        Redraw();
    }

    internal Task AddPairAsync() => AddAsync();

    private async Task AddAsync()
    {
        // Passing false is the only difference from other callers of AddNewPairAsync.
        var p = await AddNewPairAsync(false);
        if (p is null) return;
        // The new pair is chosen before Changed, so the rebuilt list shows it as chosen.
        Choose(p.Id);
        Tell(AddedWords());
        Changed();
    }

    /// <summary>What the page says once a pair is on the list.</summary>
    internal static string AddedWords() =>
        AppState.Current.Settings.FileSync.Enabled
            ? "Added. The first sync is running now."
            : "Added. It syncs once you choose Enable File Sync.";

    /// <summary>Asks for a new pair and adds it; null when the sheet is dismissed.</summary>
    internal static async Task<Pair?> AddNewPairAsync(bool spill)
    {
        var added = await AddPairSheet.ShowAsync(null, spill);
        // A dismissed sheet returns null here, and nothing is added.
        if (added is null) return null;
        // The pair is handed back only after its add has completed.
        await added.AddAsync("");
        return added.Pair;
    }
}
