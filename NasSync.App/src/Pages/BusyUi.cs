/*
 * Builds the busy-pair notice in two forms: a panel for one pair's settings and a single overview
 * banner that covers every pair AppState currently shows as busy. Both read the report from
 * AppState.BusyShown and turn it into text through BusyWords. Key and OverviewKey flatten that
 * same text into strings, so a caller can compare them and rebuild only when the shown answer
 * changes. The buttons start async actions that change the pair through PairMenu.ChangeAsync or
 * dismiss it in AppState. Each action then reports back through FileSyncPage.Tell and either calls
 * or passes on the caller's changed callback so the view rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using NasSync.Core;
using NasSync.Core.Status;
using NasSync.Core.Sync;
using Windows.Foundation;

namespace NasSync.App.Pages;

/// <summary>
/// <para>
/// The busy-pair insight's UI, in both its places: the banner on Overview and the panel at the top
/// of a pair's settings.
/// </para>
/// <para>
/// Indigo, a colour of its own rather than one of the outcome colours (success green, partial
/// gold, failed red). "This keeps syncing" is a third thing: faster than its schedule is not a
/// failure and not a success.
/// </para>
/// </summary>
internal static class BusyUi
{
    /// <summary>
    /// Expression-bodied, so the colour is fetched again on every use rather than stored once.
    /// </summary>
    private static global::Windows.UI.Color Indigo => Mac.C("MacIndigo");

    /// <summary>The gauge symbol, mirrored horizontally.</summary>
    public static FrameworkElement Gauge(double size, Brush color)
    {
        var gauge = Mac.Symbol("gauge.with.dots.needle.33percent", size, color);
        // The flip uses the element's centre as its origin, so the symbol mirrors in place; with
        // the default top-left origin, ScaleX = -1 would throw it out of its slot to the left.
        gauge.RenderTransformOrigin = new Point(0.5, 0.5);
        gauge.RenderTransform = new ScaleTransform { ScaleX = -1 };
        return gauge;
    }

    /// <summary>
    /// Each source's own mark and colour; the catch-all stays grey.
    /// </summary>
    public static (string Icon, Brush Color) KindIcon(BusyKind k)
    {
        // Each arm pairs a glyph or symbol name with a brush. The default arm covers
        // BusyKind.Other and any kind not listed, using the MacSecondaryText resource instead of
        // a colour.
        var (icon, brush) = k switch
        {
            BusyKind.History => ("\uE81C", (SolidColorBrush)new SolidColorBrush(Mac.C("MacPurple"))),
            BusyKind.Build => ("\uE90F", new SolidColorBrush(Mac.C("MacBlue"))),
            BusyKind.Packages => ("\uE7B8", new SolidColorBrush(Mac.C("MacBlue"))),
            BusyKind.Cache => ("tray.full", new SolidColorBrush(Mac.C("MacBlue"))),
            BusyKind.VirtualMachine => ("menubar.dock.rectangle", new SolidColorBrush(Mac.C("MacTeal"))),
            _ => ("\uE8B7", (SolidColorBrush)Mac.B("MacSecondaryText"))
        };
        return (icon, brush);
    }

    /// <summary>
    /// Mutates and returns the same button, so a Mac.Button call can be wrapped inline.
    /// </summary>
    private static Button Small(Button b)
    {
        b.Padding = new Thickness(9, 1, 9, 2);
        b.MinHeight = 20;
        b.CornerRadius = new CornerRadius(5);
        b.FontSize = 12;
        return b;
    }

    /// <summary>
    /// The shown verdict as a string, for rebuild-on-change: a different answer rebuilds.
    /// Nothing shown is "".
    /// </summary>
    public static string Key(AppState st, Pair p)
    {
        // A null report means nothing is shown, and the empty key stands for that state.
        var b = st.BusyShown(p.Id);
        if (b == null) return "";
        const string d = "/";
        // Every visible string goes into the key, plus each folder's path, counts and excluded
        // flag. For example, excluding a folder flips its last field from False to True, so the
        // key differs and the caller rebuilds the panel to show "Excluded" in place of the button.
        return string.Join(d, BusyWords.Title(b.Verdict), BusyWords.Summary(b.Verdict, b.Interval), BusyWords.Detail(b.Verdict),
            string.Join(",", b.Folders.Select(f => $"{f.Path}:{BusyWords.Counts(f)}:{Excluded(p, f)}")));
    }

    /// <summary>
    /// The banner's revision: every shown pair's headline and overview, in the order pairs sit in;
    /// a pair not shown adds an empty entry.
    /// </summary>
    public static string OverviewKey(AppSettings s, AppState st) =>
        string.Join(",", s.FileSync.Pairs.Select(p =>
        {
            // Every pair adds an entry, even one that is not shown. With pair A busy and pair B
            // not, the key is "A-id:headline:overview," with an empty entry after the comma. This
            // key follows the pairs' stored order, while the banner itself sorts them.
            var b = st.BusyShown(p.Id);
            return b == null ? "" : $"{p.Id}:{BusyWords.Headline(p.DisplayName, b.Verdict)}:{BusyWords.Overview(b.Verdict, b.Interval)}";
        }));

    /// <summary>Excluded already, or by the pair's current exclusions.</summary>
    private static bool Excluded(Pair p, BusyFolder f) =>
        f.Excluded || (f.Path.Length > 0 && BusyPairs.Excluded(f.Path, (AppState.Current.Settings.FindPair(p.Id) ?? p).Excludes));

    /// <summary>
    /// The answer as it appears at the top of the pair's settings. <paramref name="changed"/>
    /// rebuilds.
    /// </summary>
    public static Border Panel(Pair p, BusyReport r, Action changed)
    {
        // Builds a header with an icon badge and words, an optional where-from list, and a row of
        // actions, all stacked inside one tinted, bordered box.
        var v = r.Verdict;
        var tint = Indigo;

        var head = new Grid { ColumnSpacing = 10 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // A fixed 30×30 badge in the auto column; the star column lets the text take the remaining
        // width and wrap.
        head.Children.Add(new Border
        {
            Width = 30, Height = 30, CornerRadius = new CornerRadius(7),
            Background = Mac.Tint(tint, 0.14),
            VerticalAlignment = VerticalAlignment.Top,
            Child = Gauge(16, Mac.ForText(tint))
        });
        var words = new StackPanel { Spacing = 3 };
        var title = Mac.Text(BusyWords.Title(v), "MacBody", null, false, FontWeights.SemiBold);
        AutomationProperties.SetAutomationId(title, "BusyTitle");
        words.Children.Add(title);
        // Summary and detail share one secondary line, joined by a single space.
        var summary = Mac.Secondary(BusyWords.Summary(v, r.Interval) + " " + BusyWords.Detail(v), "MacCallout");
        AutomationProperties.SetAutomationId(summary, "BusySummary");
        words.Children.Add(summary);
        Grid.SetColumn(words, 1);
        head.Children.Add(words);

        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(head);

        if (r.Folders.Count == 0)
        {
            // No folders yet: the where-from list fills in after the pair's next runs.
            stack.Children.Add(Mac.Secondary("The folders its changes come from show here after the pair's next runs.", "MacCaption"));
        }
        else
        {
            var list = new StackPanel();
            var hdr = Mac.Text("Where the changes come from · last 24 hours", "MacCaption",
                Mac.B("MacSecondaryText"), false, FontWeights.SemiBold);
            hdr.Margin = new Thickness(0, 0, 0, 2);
            list.Children.Add(hdr);
            // Dividers go only between rows, never above the first one, so n folders get n − 1
            // lines.
            for (var i = 0; i < r.Folders.Count; i++)
            {
                if (i > 0)
                {
                    // Inset to the text's left edge: the 18-wide badge column plus 10.
                    var line = Mac.Divider();
                    line.Margin = new Thickness(28, 0, 0, 0);
                    list.Children.Add(line);
                }
                // Every row receives the same changed callback, so an exclusion made from any row
                // rebuilds the whole panel.
                list.Children.Add(Row(p, r.Folders[i], changed));
            }
            var well = new Border
            {
                Padding = new Thickness(10, 8, 10, 8),
                CornerRadius = new CornerRadius(9),
                Background = Mac.Wash(0.03),
                Child = list
            };
            AutomationProperties.SetAutomationId(well, "BusyFolders");
            stack.Children.Add(well);
        }

        // The left slot holds the optional file-change button, and the right-hand pair stays
        // grouped in its own horizontal panel.
        var actions = new TagRow { Between = 8, Below = 8 };
        // Offered only when all three hold: the pair has instant sync on, the pair sees changes,
        // and instant sync is on app-wide. If any one is off, there is nothing for this button to
        // turn off.
        if (p.InstantSync && p.SeesChanges && AppState.Current.Settings.FileSync.InstantSync)
        {
            var schedule = Small(Mac.Button("Turn Off File Change Sync", () => _ = OnScheduleAsync(p, changed),
                tip: "Stop syncing this pair each time its files change: it syncs on its schedule and with Sync Now. Its menu turns this back on."));
            AutomationProperties.SetAutomationId(schedule, "BusyOnSchedule");
            actions.Children.Add(schedule);
        }
        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Dismiss runs synchronously and calls changed itself. The two other actions are
        // fire-and-forget tasks whose results are discarded.
        var dismiss = Small(Mac.Button("Dismiss", () => Dismiss(new[] { p }, changed),
            tip: "Hide this for 7 days. It shows again if the pair is still this busy then."));
        AutomationProperties.SetAutomationId(dismiss, "BusyDismiss");
        right.Children.Add(dismiss);
        var off = Small(Mac.Button("Don't Show for This Pair", () => _ = TurnOffAsync(p, changed), tip: "Never point this out for this pair. Configure → Insights turns it back on."));
        AutomationProperties.SetAutomationId(off, "BusyOff");
        right.Children.Add(off);
        actions.Children.Add(right);
        stack.Children.Add(actions);

        var panel = new Border
        {
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Background = Mac.Tint(tint, 0.06),
            BorderBrush = Mac.Tint(tint, 0.32),
            Child = stack
        };
        AutomationProperties.SetAutomationId(panel, "BusyPanel");
        // Screen readers announce the panel by its verdict title rather than by its automation id.
        AutomationProperties.SetName(panel, BusyWords.Title(v));
        return panel;
    }

    private static Grid Row(Pair p, BusyFolder f, Action changed)
    {
        // Icon, then path and counts, then the folder's action.
        var (icon, brush) = KindIcon(f.Kind);

        // The three columns are an 18-wide mark, the path and counts taking the remaining width,
        // and an auto-sized action slot.
        var row = new Grid { ColumnSpacing = 10, Padding = new Thickness(0, 6, 0, 6) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var mark = Mac.Symbol(icon, 14, brush);
        mark.VerticalAlignment = VerticalAlignment.Top;
        // Keeps whatever margin the symbol already carries and adds only 2 to the top, nudging the
        // mark down to line up with the path's first text line.
        mark.Margin = new Thickness(mark.Margin.Left, mark.Margin.Top + 2, mark.Margin.Right, mark.Margin.Bottom);
        row.Children.Add(mark);

        var text = new StackPanel { Spacing = 2 };
        // The folder text serves both as the displayed path and as its tooltip-style full text,
        // and it is repeated as the automation name so the path is read out whole.
        var path = Mac.PathLines(BusyWords.Folder(f), "MacBody", null, "", "", "", 1, true, BusyWords.Folder(f), FontWeights.Medium);
        AutomationProperties.SetName(path, BusyWords.Folder(f));
        text.Children.Add(path);
        // The counts line passes false as the extra argument, unlike the kind note below it, so
        // the two secondary lines are built differently.
        text.Children.Add(Mac.Secondary(BusyWords.Counts(f), "MacCaption", false));
        // A known kind says what the folder is.
        if (f.Kind != BusyKind.Other) text.Children.Add(Mac.Secondary(BusyWords.KindNote(f.Kind), "MacCaption"));
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        // An already-excluded folder shows a static "Excluded" mark instead of a button. A folder
        // with no exclude pattern gets neither and leaves the action column empty.
        if (Excluded(p, f))
        {
            var done = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 4,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 0, 0)
            };
            done.Children.Add(Mac.Icon("\uE73E", 11));
            done.Children.Add(Mac.Secondary("Excluded", "MacCaption", false));
            ToolTipService.SetToolTip(done, "The pair excludes this folder now. Its changes leave this list as they pass 24 hours.");
            Grid.SetColumn(done, 2);
            row.Children.Add(done);
        }
        else if (BusyPairs.ExcludePattern(f) != null)
        {
            // The handler reads f when clicked, and ExcludeAsync works out the pattern again and
            // rechecks it for null.
            var ex = Small(Mac.Button("Exclude", () => _ = ExcludeAsync(p, f, changed),
                tip: "Stop syncing this folder. Nothing is deleted; you confirm first."));
            ex.VerticalAlignment = VerticalAlignment.Top;
            AutomationProperties.SetAutomationId(ex, "BusyExclude");
            AutomationProperties.SetName(ex, $"Exclude {BusyWords.Folder(f)}");
            Grid.SetColumn(ex, 2);
            row.Children.Add(ex);
        }
        return row;
    }

    /// <summary>The exclusion asks once, spelling out what it does and doesn't do.</summary>
    public static Dialog ExcludeDialog(Pair p, BusyFolder f, string pattern) => new()
    {
        Badge = "\uE71C", Tint = Ui.Blue,
        Title = $"Exclude “{f.Path.Split('/').Last()}” from {p.DisplayName}?",
        Subtitle = "Its files stop syncing from the pair's next run.",
        PathFacts = new HashSet<string> { "Folder" },
        Facts =
        [
            ("Folder", BusyWords.Folder(f)),
            ("What it is", BusyWords.KindNote(f.Kind)),
            ("Last 24 hours", BusyWords.Counts(f)),
            ("Excludes", BusyWords.Scope(pattern))
        ],
        Callout = "Nothing is deleted on either side. The copy already made stays where it is, so you can delete it yourself if you don't need it. To sync the folder again, remove it in Configure → Exclusions.",
        Primary = "Exclude Folder"
    };

    public static async Task ExcludeAsync(Pair p, BusyFolder f, Action changed)
    {
        // With no pattern there is nothing to add, so the method returns without showing a dialog.
        var pattern = BusyPairs.ExcludePattern(f);
        // Any result other than Primary, such as cancel or closing the dialog, leaves the pair
        // unchanged.
        if (pattern == null || await Ui.ShowAsync(ExcludeDialog(p, f, pattern)) != ContentDialogResult.Primary) return;
        await PairMenu.ChangeAsync(p, q =>
        {
            // The case-insensitive check means excluding the same folder twice, or a pattern
            // differing only in case, adds no duplicate entry.
            if (!q.Excludes.Contains(pattern, StringComparer.OrdinalIgnoreCase)) q.Excludes.Add(pattern);
        }, $"excluded {pattern} (the busy-pair insight's Exclude)", changed);
        // Reached only after the change has been awaited, so the message follows the saved
        // exclusion.
        FileSyncPage.Tell(p.DisplayName + ": " + BusyWords.Folder(f) + " is excluded from the next sync. Nothing was deleted.");
    }

    /// <summary>Hides the insight for the given pairs for 7 days.</summary>
    public static void Dismiss(IReadOnlyList<Pair> pairs, Action changed)
    {
        // Dismisses every given pair at once, whatever their number.
        AppState.Current.DismissBusy(pairs.Select(p => p.Id));
        // Confirms only a single-pair dismiss. Dismissing several pairs from the banner shows no
        // message.
        if (pairs.Count == 1) FileSyncPage.Tell(pairs[0].DisplayName + ": hidden for 7 days. It shows again if the pair is still that busy then.");
        // Called last, so the rebuild sees the dismissed state.
        changed();
    }

    public static async Task OnScheduleAsync(Pair p, Action changed)
    {
        // The notice is dismissed before the setting changes, so the rebuild triggered by
        // ChangeAsync no longer shows it for this pair.
        AppState.Current.DismissBusy(new[] { p.Id });
        // Only this pair's InstantSync is cleared; the app-wide setting stays as it is.
        await PairMenu.ChangeAsync(p, q => q.InstantSync = false, "syncs on its schedule only (the busy-pair insight's Turn Off File Change Sync)", changed);
        FileSyncPage.Tell(InstantWords.Said(p.DisplayName, false));
        // changed runs once more after the message, in addition to being passed into ChangeAsync.
        changed();
    }

    public static async Task TurnOffAsync(Pair p, Action changed)
    {
        // This sets the pair's own BusyInsight flag rather than dismissing, so the notice has no
        // 7-day return; it stays off until the flag is set again.
        await PairMenu.ChangeAsync(p, q => q.BusyInsight = false, "busy-pair insight turned off (Don't Show for This Pair)", changed);
        FileSyncPage.Tell(p.DisplayName + ": NAS Sync won't point out how busy it is. Configure turns this back on.");
    }

    /// <summary>Banner → review: reveals the pair on File Sync.</summary>
    public static void Review(string id)
    {
        // The pair is revealed before the page switch, so File Sync already knows which pair to
        // bring into view when it opens.
        FileSyncPage.Reveal(id);
        // If there is no window, the reveal is recorded but no page is shown.
        App.Window?.ShowPage("files");
    }

    // ---- Overview -----------------------------------------------------------------

    /// <summary>
    /// One banner for every shown busy pair; null when none is shown.
    /// </summary>
    public static Border? OverviewBanner(AppSettings s, AppState st)
    {
        // Pairs go through s.Sorted and keep only those with a shown report; the null-forgiving
        // step is sound because the Where has already removed nulls.
        var shown = s.Sorted(s.FileSync.Pairs).Select(p => (pair: p, report: st.BusyShown(p.Id))).Where(x => x.report != null)
            .Select(x => (x.pair, report: x.report!)).ToList();
        if (shown.Count == 0) return null;
        // The first sorted pair drives the single-pair wording and is the one Review opens, even
        // when several pairs are shown.
        var (first, b) = shown[0];
        var tint = Indigo;

        var body = new Grid { ColumnSpacing = 12 };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var gauge = Gauge(22, Mac.ForText(tint));
        gauge.VerticalAlignment = VerticalAlignment.Center;
        body.Children.Add(gauge);

        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        // With one pair, the headline and detail come from BusyWords. With three pairs, for
        // instance, the headline reads "3 pairs sync far more than their schedule" and the detail
        // lists the names joined by " · ".
        var headline = Mac.Text(shown.Count == 1 ? BusyWords.Headline(first.DisplayName, b.Verdict) : $"{shown.Count} pairs sync far more than their schedule", "MacHeadline");
        headline.TextWrapping = TextWrapping.Wrap;
        AutomationProperties.SetAutomationId(headline, "BusyHeadline");
        text.Children.Add(headline);
        var detail = Mac.Secondary(shown.Count == 1 ? BusyWords.Overview(b.Verdict, b.Interval) : string.Join(" · ", shown.Select(x => x.pair.DisplayName)), "MacCallout", false);
        detail.TextWrapping = TextWrapping.Wrap;
        text.Children.Add(detail);
        Grid.SetColumn(text, 1);
        body.Children.Add(text);

        // Review opens only the first pair, even when the banner covers several.
        var review = Mac.Button("Review", () => Review(first.Id), tip: "See where its changes come from on File Sync");
        review.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(review, "BusyReview");
        Grid.SetColumn(review, 2);
        body.Children.Add(review);

        var close = Mac.PlainIcon("\uE711", "Dismiss: hide this for 7 days. It shows again if the pair is still this busy then.", () =>
        {
            // The close icon dismisses every pair the banner lists. It passes a no-op callback,
            // and because Dismiss shows no message for more than one pair, closing a multi-pair
            // banner is silent.
            var all = new List<Pair>();
            all.AddRange(shown.Select(x => x.pair));
            Dismiss(all, () => { });
        }, 26);
        close.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(close, "BusyDismissAll");
        AutomationProperties.SetName(close, "Dismiss");
        Grid.SetColumn(close, 3);
        body.Children.Add(close);

        // Same framing as the settings panel, with slightly stronger tints (0.08 and 0.35 against
        // 0.06 and 0.32) and more padding.
        var panel = new Border
        {
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Background = Mac.Tint(tint, 0.08),
            BorderBrush = Mac.Tint(tint, 0.35),
            Child = body
        };
        AutomationProperties.SetAutomationId(panel, "BusyBanner");
        return panel;
    }
}
