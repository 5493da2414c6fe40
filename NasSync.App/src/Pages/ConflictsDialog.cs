/*
 * Builds and runs the conflicts dialog entirely in code. It lists conflict copies found off the
 * window's thread, shows the chosen one either as two numbered columns with differing lines
 * highlighted or as a note with buttons to open both files, and offers keep, keep-both and merge
 * actions. Local functions share the list of items, the set of touched pair ids and a counter that
 * discards stale detail loads. A merge closes this dialog, runs its own dialog, then reopens this
 * one. After the last close, each touched pair is synced again and the conflict count is
 * refreshed.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using NasSync.Core;
using NasSync.Core.Merge;
using NasSync.Core.Sync;
using System.Globalization;
using System.Text;
using HAlign = Microsoft.UI.Xaml.HorizontalAlignment;
using TextAlign = Microsoft.UI.Xaml.TextAlignment;
using VAlign = Microsoft.UI.Xaml.VerticalAlignment;
using static NasSync.Core.StatusRules;

namespace NasSync.App.Pages;

/// Lists the conflict copies and lets the user choose what to keep.
public static class ConflictsDialog
{
    const int MaxLinesShown = 4000;

    /// <summary>Shows the conflicts. <c>pairId</c> selects the first conflict of that pair, if there is one.</summary>
    public static async Task ShowAsync(string? pairId = null)
    {
        var settings = AppState.Current.Settings;

        // As large as the window allows, up to a comfortable size.
        var root = Ui.DialogRoot?.Size;
        // Falls back to 1072 × 692 when there is no dialog root, which gives exactly the caps of
        // 1040 × 660 after the 32 margin; a 900-wide window gives a width of 868.
        var width = Math.Min(1040, (root?.Width ?? 1072) - 32);
        var height = Math.Min(660, (root?.Height ?? 692) - 32);

        // The content is smaller than the dialog by fixed amounts, 44 across and 82 down, so a
        // 1040 × 660 dialog gets a 996 × 578 grid.
        var layout = new Grid { Width = width - 44, Height = height - 82, RowSpacing = 14 };
        layout.RowDefinitions.Add(new() { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });

        var lead = new StackPanel { Spacing = 3 };
        lead.Children.Add(Mac.Text("Conflicts", "MacTitle2"));
        lead.Children.Add(Mac.Secondary("These files changed in two places at once. One version was kept as the file and the other was saved as a \"conflict\" copy. Compare them and choose what to keep; anything you don't keep goes to the Recycle Bin.", "MacCallout", true));
        layout.Children.Add(lead);

        // About 30% of the usable width, held between 230 and 300: a width of 1040 gives round(994
        // × 0.3) = 298, and a width of 700 gives 196, which is raised to 230.
        var listWidth = Math.Clamp(Math.Round((width - 46) * 0.3), 230, 300);

        var list = new ListView { SelectionMode = ListViewSelectionMode.Single };
        MacList.Attach(list);
        AutomationProperties.SetName(list, "Conflict copies");

        // What is chosen is shown here.
        var detail = new Grid { RowSpacing = 10, Margin = new(10, 0, 0, 0) };

        // The list, a hairline, and the chosen file.
        var split = new Grid();
        split.ColumnDefinitions.Add(new() { Width = new(listWidth) });
        split.ColumnDefinitions.Add(new() { Width = new(1) });
        split.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        split.Children.Add(list);
        var hairline = new Border { Background = Mac.B("MacStroke") };
        Grid.SetColumn(hairline, 1);
        split.Children.Add(hairline);
        Grid.SetColumn(detail, 2);
        split.Children.Add(detail);
        Grid.SetRow(split, 1);
        layout.Children.Add(split);

        var empty = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
            HorizontalAlignment = HAlign.Center, VerticalAlignment = VAlign.Center,
            Visibility = Visibility.Collapsed };
        empty.Children.Add(Shapes.Seal(15, Mac.ToneBrush(Tone.Good)));
        empty.Children.Add(Mac.Text("No conflicts. Everything is in agreement.", "MacBody",
                                    Mac.ForText(Tone.Good)));
        Grid.SetRow(empty, 1);
        layout.Children.Add(empty);

        var message = Mac.Secondary("", "MacCallout", false);
        AutomationProperties.SetAutomationId(message, "ConflictMessage");

        var dialog = new ContentDialog
        {
            Content = layout,
            CloseButtonText = "Done",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Ui.DialogRoot,
            RequestedTheme = Ui.Theme,
        };
        // The dialog's max-size resources are set just above the computed size, so the dialog can
        // grow to that size instead of staying at its default limit.
        dialog.Resources["ContentDialogMaxWidth"] = width + 1;
        dialog.Resources["ContentDialogMaxHeight"] = height + 1;

        // State shared by the local functions below: `items` is the last list gathered, `touched`
        // holds the pair ids that must be synced once the dialog is finally done, and `shown`
        // counts detail requests so that a stale one can be dropped.
        var items = new List<ConflictFile>();
        var touched = new HashSet<string>();
        var shown = 0;
        (ConflictFile Conflict, bool Drawing)? merging = null;   // what to merge, once this dialog has closed

        // Rebuilds the list from scratch after every change, so its rows always match the files on
        // disk.
        async Task Refresh()
        {
            // Recognising what a file is needs its whole text: that is done away from the window.
            items = await Task.Run(() => Conflicts.Find(settings, 500, 10));
            list.Items.Clear();

            foreach (var f in items)
            {
                // The name, then where it lives; both are read aloud.
                var sub = new StackPanel { Spacing = 1 };
                var name = Mac.Text(f.Name, "MacBody");
                name.TextTrimming = TextTrimming.CharacterEllipsis;
                sub.Children.Add(name);
                // The pair id "notes" is labelled Notes Sync; any other id is labelled File Sync.
                var pairName = f.PairId == "notes" ? "Notes Sync" : "File Sync";
                // `place` is only used for the spoken name; a file at the pair's top level has an
                // empty folder and is named by its pair alone.
                var place = f.Folder.Length > 0 ? pairName + " · " + f.Folder : pairName;
                sub.Children.Add(f.Folder.Length > 0
                    ? Mac.PathLines(f.Folder, "MacCaption", Mac.B("MacSecondaryText"),
                                    pairName + " · ") as UIElement
                    : Mac.Text(pairName, "MacCaption", Mac.B("MacSecondaryText")));

                var item = new ListViewItem { Content = new MacListRow(sub, 6, 38), Tag = f };
                AutomationProperties.SetName(item, f.Name + ", " + place);
                list.Items.Add(item);
            }

            var none = items.Count == 0;
            empty.Visibility = none ? Visibility.Visible : Visibility.Collapsed;
            split.Visibility = none ? Visibility.Collapsed : Visibility.Visible;
            if (none) return;

            // The requested pair is honoured once and then cleared, so later refreshes after an
            // action or a merge don't jump back to it.
            var first = pairId == null ? -1 : items.FindIndex(x => x.PairId == pairId);
            pairId = null;
            // Selecting an index raises SelectionChanged, which shows that file. Otherwise the
            // first file is shown without being selected, and the -1 selection is ignored by the
            // handler.
            if (first >= 0) list.SelectedIndex = first;
            else { list.SelectedIndex = -1; await ShowDetail(items[0]); }
        }

        // Actions that may ask the user something run on the window's thread with the owner
        // handle, and Keep Both runs on the pool. The message is always shown; only a finished
        // action marks the pair and refreshes the list.
        async Task Act(ConflictFile f, Func<Conflicts.Outcome> work, bool asks = true)
        {
            // What may ask the user something runs on the window's thread; the rest runs away from it.
            var result = asks ? work() : await Task.Run(work);
            message.Text = result.Message;
            if (!result.Done) return;

            touched.Add(f.PairId);
            // What was here is no longer here: the list is gathered again.
            await Refresh();
        }

        // Each call appends a new row, so the order of calls is the order from top to bottom;
        // `fill` gives that row the leftover height.
        void Place(FrameworkElement e, bool fill = false)
        {
            detail.RowDefinitions.Add(new() { Height = fill ? new(1, GridUnitType.Star) : GridLength.Auto });
            Grid.SetRow(e, detail.RowDefinitions.Count - 1);
            detail.Children.Add(e);
        }

        async Task ShowDetail(ConflictFile f)
        {
            // Takes a ticket before the slow read. If another file was chosen meanwhile, `shown`
            // has moved on and this result is dropped at the check below.
            var seq = ++shown;
            // The old file's detail is cleared at once, so it doesn't stay visible while the new
            // files are read.
            detail.Children.Clear();
            detail.RowDefinitions.Clear();

            // Looking for what a file is made of may mean reading two of them through to the end.
            var found = await Task.Run(() => Conflicts.Look(f));
            if (seq != shown) return;        // another file was chosen while these were being read

            Place(Mac.PathLines(f.Original, "MacHeadline"));

            var exists = found.Original;
            var originalLines = found.OriginalLines;
            var copyLines = found.CopyLines;
            // Either version being recognised as a drawing is enough to treat the pair as a
            // drawing.
            var drawing = (originalLines != null && Drawing.IsDrawing(f.Name, originalLines))
                       || (copyLines     != null && Drawing.IsDrawing(f.Name, copyLines));

            // A line-by-line comparison needs both texts read and neither of them a drawing; every
            // other case falls to the explanation below.
            if (originalLines != null && copyLines != null && !drawing)
            {
                var d = found.Diff;
                // A null diff means the files were too long to compare, so both columns are drawn
                // without highlights. Item1 holds the indexes of lines found only in the current
                // file, and Item2 those found only in the copy.
                Place(Mac.Secondary(d == null
                    ? "These files are too long to compare line by line here; the lines aren't highlighted."
                    : $"{Count(d.Value.Item1.Count, "line")} only in the current file, {d.Value.Item2.Count} only in the conflict copy (highlighted).",
                    "MacCaption", true));

                // Two columns side by side, each scrolling on its own.
                var columns = new Grid { ColumnSpacing = 10 };
                columns.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
                columns.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
                columns.Children.Add(Column("Current", found.OriginalDate, originalLines,
                                            d?.Item1, Mac.C("MacBlue")));
                var right = Column("Conflict copy", found.CopyDate, copyLines,
                                   d?.Item2, Mac.C("MacOrange"));
                Grid.SetColumn(right, 1);
                columns.Children.Add(right);
                Place(columns, true);
            }
            else
            {
                // Nothing to compare line by line, but there are two files to choose between.
                var why = new StackPanel { Spacing = 8 };
                // The message picks among three cases: the file is gone (deleted on the other
                // side, or simply missing), the file is a drawing, or the file isn't text.
                why.Children.Add(Mac.Secondary(!exists
                    ? (f.WasDeleted
                        ? "The file was deleted on the other side while it was changed here. The conflict copy holds the changes made here."
                        : "The file itself isn't there any more; only the conflict copy is.") :
                  drawing
                    ? "This is a drawing, so it can't be compared line by line. Merge joins the two versions piece by piece. To see them side by side, open both in Obsidian."
                    : "This isn't a text file, so it can't be compared line by line. Open both to compare them.",
                    "MacBody", true));

                var open = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                // Show Current is offered only while the file exists; the conflict copy can always
                // be shown.
                if (exists) open.Children.Add(Mac.Button("Show Current", async () =>
                    await Task.Run(() => AppState.ShowInExplorer(f.OriginalPath))));
                open.Children.Add(Mac.Button("Show Conflict Copy", async () =>
                    await Task.Run(() => AppState.ShowInExplorer(f.CopyPath))));
                why.Children.Add(open);
                why.VerticalAlignment = VAlign.Top;
                Place(why, true);
            }

            // What may be done next depends on which file is in place.
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // The main window's handle is passed to actions that may ask the user something, or 0
            // when there is no window.
            nint owner = App.Window?.Handle ?? 0;

            if (exists)
            {
                row.Children.Add(Button("Keep Current", "The conflict copy goes to the Recycle Bin",
                    () => Act(f, () => Conflicts.KeepCurrent(f, owner))));
                row.Children.Add(Button("Keep Conflict Copy",
                    "The current file goes to the Recycle Bin and the conflict copy takes its name",
                    () => Act(f, () => Conflicts.KeepCopy(f, owner))));
                row.Children.Add(Button("Keep Both", "Renames the conflict copy so both stay as separate files",
                    () => Act(f, () => Conflicts.KeepBoth(f), asks: false)));
                // Text merge needs both texts and no drawing; drawing merge needs a drawing and a
                // found copy. In any other case there is no Merge button, for example for a
                // drawing whose copy couldn't be read.
                var mergeTip = originalLines != null && copyLines != null && !drawing
                    ? "Join them into one file, choosing what to keep at each difference"
                    : drawing && found.Copy
                    ? "Join the two drawings into one, piece by piece"
                    : null;
                if (mergeTip != null)
                {
                    // Only one dialog can be open at a time: this one closes, the merge is shown,
                    // and this one opens again afterwards.
                    var merge = Mac.Button("Merge…", null);
                    // A named control for the UI test; its tooltip says which kind of
                    // joining this file gets, so the button's meaning is visible too.
                    ToolTipService.SetToolTip(merge, mergeTip);
                    AutomationProperties.SetAutomationId(merge, "ConflictMerge");
                    merge.Click += (_, _) =>
                    {
                        // Only records the job and closes the dialog; the loop below picks it up
                        // once ShowAsync returns.
                        merging = (f, drawing);
                        dialog.Hide();
                    };
                    row.Children.Add(merge);
                }
            }
            else
            {
                // When the file is gone, the same two operations are offered under other names:
                // KeepCopy restores the copy under the file's name, and KeepCurrent drops the
                // copy.
                row.Children.Add(Button("Put It Back", "The conflict copy takes the file's name again",
                    () => Act(f, () => Conflicts.KeepCopy(f, owner))));
                row.Children.Add(Button("Leave It Deleted", "The conflict copy goes to the Recycle Bin",
                    () => Act(f, () => Conflicts.KeepCurrent(f, owner))));
            }

            var tools = new Grid();
            tools.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            tools.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            tools.Children.Add(row);
            var folder = Mac.Button("Open Folder", async () =>
                await Task.Run(() => AppState.ShowInExplorer(File.Exists(f.OriginalPath) ? f.OriginalPath : f.CopyPath)));
            Grid.SetColumn(folder, 1);
            tools.Children.Add(folder);
            Place(tools);
        }

        ((Microsoft.UI.Xaml.Controls.Primitives.Selector)list).SelectionChanged += async (_, _) =>
        {
            // A cleared selection or an item without a conflict tag leaves the detail as it is.
            if (list.SelectedItem is ListViewItem { Tag: ConflictFile f }) await ShowDetail(f);
        };

        // The list is gathered each time the dialog opens, also after a merge.
        dialog.Opened += async (_, _) => { await Refresh(); };

        Ui.Look(dialog, true, false, default, false, null, message, Ui.Area(22, 14), Ui.Command(22));

        // A merge is shown in a dialog of its own: this one is closed first, and opened again
        // once the merge is done or given up.
        while (true)
        {
            // Reset before each showing, so that closing with Done leaves it null and ends the
            // loop.
            merging = null;
            await dialog.ShowAsync();
            if (merging is not { } job) break;

            nint hwnd = App.Window?.Handle ?? 0;
            Conflicts.Outcome? outcome = null;

            // A drawing merge has three results: keeping the current file and a finished merge are
            // both recorded, and anything else records nothing.
            if (job.Drawing)
            {
                var d = await DrawingMergeDialog.ShowAsync(job.Conflict);
                outcome = d == DrawingMergeDialog.Outcome.KeepCurrent
                    ? Conflicts.KeepCurrent(job.Conflict, hwnd)
                    : d == DrawingMergeDialog.Outcome.Merged ? Conflicts.Merged(job.Conflict, hwnd) : null;
            }
            else
            {
                var copied = job.Conflict.CopyPath;
                // The copy's modification time is read off the window's thread and handed to the
                // merge dialog along with both paths; a non-null result counts as merged.
                var changed = await Task.Run(() => File.GetLastWriteTimeUtc(job.Conflict.CopyPath));
                var joined = await MergeDialog.ShowAsync(copied, changed, job.Conflict.OriginalPath, true);
                if (joined != null) outcome = Conflicts.Merged(job.Conflict, hwnd);
            }

            // The message is set before the dialog reopens, and the Opened handler then gathers
            // the list again.
            if (outcome != null) { message.Text = outcome.Message; touched.Add(job.Conflict.PairId); }
        }

        // Runs only after the final close. Each touched pair is synced once, because `touched` is
        // a set, and the pairs are synced one after another.
        foreach (var id in touched)
            await AppState.SendAsync("sync-now", id);
        // Only when something changed.
        if (touched.Count > 0) AppState.Current.RecountConflicts();
    }

    /// <summary>
    /// While the action runs the button is disabled, so a second click can't start it twice;
    /// `finally` enables it again even if the action throws.
    /// </summary>
    static Button Button(string text, string tip, Func<Task> act)
    {
        var b = new Button { Content = text, Style = Ui.StyleOf("MacButton") };
        ToolTipService.SetToolTip(b, tip);
        b.Click += async (_, _) =>
        {
            // One click at a time: the button waits for what it started.
            b.IsEnabled = false;
            try { await act(); }
            finally { b.IsEnabled = true; }
        };
        return b;
    }

    internal static string Size(long bytes) => NasSync.Core.Status.Words.Size(bytes);

    /// <summary>One version's lines, numbered, with the lines only it has highlighted.</summary>
    internal static Grid Column(string title, DateTime? changed, string[] lines, HashSet<int>? only, Windows.UI.Color tint)
    {
        // The title and date sit in the top row; below them, one scrolling block stacks highlight
        // bars, line numbers and text at a shared 16-pixel step.
        var g = new Grid { RowSpacing = 6 };
        g.RowDefinitions.Add(new() { Height = GridLength.Auto });
        g.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });

        var head = new Grid();
        head.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        head.Children.Add(Mac.Text(title, "MacHeadline"));
        var date = Mac.Secondary(changed is { } c ? Mac.When(c) : "", "MacCaption", false);
        date.VerticalAlignment = VAlign.Center;
        Grid.SetColumn(date, 1);
        head.Children.Add(date);
        g.Children.Add(head);

        // The numbers and the text are built side by side, with a newline between lines but none
        // after the last: ["a", "", "b"] gives "1\n2\n3" and "a\n \nb".
        var shown = Math.Min(lines.Length, MaxLinesShown);
        var numbers = new StringBuilder();
        var text = new StringBuilder();
        for (var i = 0; i < shown; i++)
        {
            numbers.Append((i + 1).ToString(CultureInfo.InvariantCulture));
            // An empty line becomes a space so that it still takes up its own row.
            text.Append(lines[i].Length == 0 ? " " : lines[i]);
            if (i < shown - 1) { numbers.Append('\n'); text.Append('\n'); }
        }
        // The overflow note is added to the text only, so it sits on a row past the last number.
        if (lines.Length > shown) text.Append($"\n… and {lines.Length - shown:N0} more lines");

        // With BlockLineHeight, every line is exactly 16 pixels, so line index i starts at i × 16;
        // index 9 starts at 144.
        TextBlock Mono(string s, Brush color) => new()
        {
            Text = s,
            FontFamily = new("Cascadia Mono, Consolas"),
            FontSize = 11.75,
            // A fixed step, so the highlights line up with the lines.
            LineHeight = 16,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            Foreground = color
        };

        var numbered = Mono(numbers.ToString(), Mac.B("MacTertiaryText"));
        numbered.Width = 34;
        numbered.TextAlignment = TextAlign.Right;

        var body = Mono(text.ToString(), Mac.B("MacText"));
        body.IsTextSelectionEnabled = true;   // a line can be copied without taking the file with it
        // The left margin of 42 leaves room for the 34-wide numbers plus a gap, and the numbers
        // overlay that margin in the same cell.
        body.Margin = new(42, 0, 6, 0);

        // One line stays one line: the block is as wide as its longest row, and the panes scroll on
        // both axes.
        body.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
        // Measuring with no limit gives the longest row's natural width; adding both margins lets
        // the bars span the numbers and the text.
        var blockWidth = 42 + body.DesiredSize.Width + 6;

        // The highlights sit behind the numbers and the text.
        var block = new Grid { HorizontalAlignment = HAlign.Left, VerticalAlignment = VAlign.Top };
        // Without any differing lines, no canvas is added at all.
        if (only != null && only.Count > 0)
        {
            var rows = new Canvas { Width = blockWidth, Height = shown * 16,
                                    HorizontalAlignment = HAlign.Left, VerticalAlignment = VAlign.Top };
            var mark = Mac.Tint(tint, 0.18);
            // The indexes are zero-based; those at or past the drawn count are skipped because
            // their lines aren't drawn.
            foreach (var i in only.Where(i => i < shown))
            {
                var bar = new Border { Width = blockWidth, Height = 16,
                                       CornerRadius = new(8), Background = mark };
                Canvas.SetTop(bar, i * 16);
                rows.Children.Add(bar);
            }
            block.Children.Add(rows);
        }
        // Children added later are drawn on top, so the bars, added first, stay behind the numbers
        // and the text.
        block.Children.Add(numbered);
        block.Children.Add(body);

        var scroll = new ScrollViewer { Content = block,
                                        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                                        HorizontalScrollMode = ScrollMode.Enabled,
                                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var panel = new Border { Child = scroll, CornerRadius = new(8),
                                 BorderThickness = new(1), BorderBrush = Mac.Edge(0.25),
                                 Background = Mac.B("MacCard") };
        Grid.SetRow(panel, 1);
        g.Children.Add(panel);
        return g;
    }
}
