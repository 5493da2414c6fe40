/*
 * Builds and runs a modal window that shows each difference between the current text file and
 * another version (a conflict copy or a saved version) as a card, and lets the user choose
 * Current, Other or Both for each one. ShowAsync reads both files off the UI thread, gets the
 * hunks from TextMerge, and keeps one MergePick per hunk in a shared array. The cards, the "Use
 * for all" buttons, the summary line, the paging note and the final Merged call all read that
 * array. Cards are built in pages of Page, and each built card registers a redraw action. Saving
 * re-reads both files, refuses if either changed, and otherwise hands the merged text to
 * TextMerge.ReplaceKeepingUndo together with a Recycle Bin callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using NasSync.Core;
using NasSync.Core.Merge;
using Windows.UI;

namespace NasSync.App.Pages;

/// <summary>
/// Merges a conflict copy or a saved version into the current text file, one difference
/// at a time. Nothing is changed until the people click Save Merged File.
/// </summary>
public static class MergeDialog
{
    /// <summary>Roughly what fits in one sitting without the window slowing to a crawl.</summary>
    private const int Page = 40;

    /// <summary>Most lines of one block that are spelled out. A long run usually repeats itself.</summary>
    private const int MaxLines = 200;

    /// <summary>The Segoe MDL2 "Remove" glyph (U+E738), used for lines that will be removed.</summary>
    private const string Minus = "\uE738";

    /// <summary>The order the choices are offered in, matching <see cref="MergePick"/>.</summary>
    private static readonly MergePick[] Picks = [MergePick.Current, MergePick.Version, MergePick.Both];

    /// <summary>
    /// One instance is shared by every line block. The second family in the list is used only when
    /// the first isn't installed.
    /// </summary>
    private static readonly FontFamily Mono = new("Cascadia Mono, Consolas");

    /// <summary>
    /// Shows the merge window. The <c>Task</c> resolves to the message to announce when the
    /// merge was saved, or to <c>null</c> when it was cancelled or couldn't even be read.
    /// </summary>
    public static async Task<string?> ShowAsync(
        string other, DateTime otherUtc, string target, bool conflict)
    {
        string name = Path.GetFileName(target);
        // This serves as the heading of the left column, as the caption of the Other choice
        // through Label, and, lowercased, inside messages.
        string otherName = conflict ? "Conflict copy" : "Saved version";
        // The same title is used by the unreadable-file dialog and by the merge dialog.
        string title = (conflict ? "Merge: " : "Compare: ") + name;
        (string? otherText, string? targetText) = await Task.Run(() =>
            (TextMerge.ReadText(other, 2_000_000),
             TextMerge.ReadText(target, 2_000_000)));
        // Both texts stay in scope as the baseline that the save handler compares fresh reads
        // against. If either read returns null, the diff is skipped. When both texts are present
        // and merge is still null, the message below reports too many differences.
        TextMerge? merge = otherText is null || targetText is null ? null
            : await Task.Run(() => TextMerge.Of(otherText, targetText, 9_000_000));
        if (merge is null)
        {
            // The subtitle names the first cause it finds: the other version unreadable, then the
            // current file unreadable, else too many differences.
            await Ui.ShowAsync(new Dialog
            {
                Title = title,
                Badge = "\uE783",
                Tint = Mac.C("MacOrange"),
                Subtitle = otherText is null ? $"The {otherName.ToLowerInvariant()} can't be read as text, so it can't be merged here."
                    : targetText is null ? "The current file can't be read as text, so it can't be merged here."
                    : "These versions differ in too many places to compare them difference by difference.",
                Points = [conflict
                    ? "Open both to compare them, then choose Keep Current, Keep Conflict Copy or Keep Both."
                    : "Restore the version as a copy to see the two side by side."],
                Close = "",
            });
            // Nothing is written, so the caller gets null just as on Cancel.
            return null;
        }

        IReadOnlyList<MergeHunk> hunks = merge.Hunks;
        // This holds one choice per hunk, indexed like hunks. It is the only record of the
        // choices, so every redraw and the final merge read it rather than any control.
        MergePick[] picks = new MergePick[hunks.Count];
        // A conflict starts on Both so no lines from either side are dropped. A saved version
        // starts on Current, so saving untouched leaves the text as it is.
        Array.Fill(picks, conflict ? MergePick.Both : MergePick.Current); // the copy is a mistake to discard wholesale

        string when = Mac.When(otherUtc);
        // This is the date-only form, in local time and the current culture, that card headings
        // and Meaning put into their sentences.
        string shortWhen = otherUtc.ToLocalTime().ToString("MMM d, yyyy", CultureInfo.CurrentCulture);

        // There are four rows in the order Add fills them: instructions, summary row, difference
        // list, divider. The list sits in the star row, so it takes whatever height is left and
        // scrolls inside it.
        Grid panel = new() { RowSpacing = 12, Width = 876 };
        foreach (GridLength height in new[] { GridLength.Auto, GridLength.Auto, new(1, GridUnitType.Star), GridLength.Auto })
        {
            panel.RowDefinitions.Add(new RowDefinition { Height = height });
        }

        StackPanel howTo = new() { Spacing = 5 };
        string[] steps = conflict ? [
            $"Each box below is one place where the two versions differ. Left (orange) is the **conflict copy** from {when}; right (blue) is the **current** file.",
            "Every box starts on **Both** (the copy's lines first, then the current lines), so nothing is lost. To change one, choose **Current** (only the current lines) or **Conflict copy** (only the copy's lines). Each choice affects only that box.",
            "Click **Save Merged File**. Text outside the boxes isn't touched. Nothing changes until you save. The previous version of the file and the conflict copy then go to the Recycle Bin, so you can undo.",
        ] : [
            $"Each box below is one place where the file differs. Left (orange) is the **saved version** from {when}; right (blue) is the **current** file.",
            "In each box choose **Current** (leave that spot as it is now), **Saved version** (put that spot back the way it was) or **Both** (saved lines first, then current lines). Each choice affects only that box.",
            "Click **Save Merged File**. Text outside the boxes isn't touched. Nothing changes until you save, and a copy of the current file goes to the Recycle Bin first, so you can undo.",
        ];
        // The steps are numbered from 1, so the circles read 1, 2, 3.
        for (int i = 0; i < steps.Length; i++)
        {
            howTo.Children.Add(Step(i + 1, steps[i]));
        }
        Add(new Border
        {
            Background = Mac.Tint(Mac.C("MacAccent"), 0.07),
            CornerRadius = new(10),
            Padding = new(12),
            Child = howTo,
        });

        Grid summaryRow = new() { ColumnSpacing = 8 };
        summaryRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new(1, GridUnitType.Star) });
        summaryRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Column 0 holds the count text. Column 1, sized Auto, holds the "Use for all" buttons,
        // which fill it only when there are two or more differences.
        summaryRow.Children.Add(Mac.Text(hunks.Count == 0 ? "The two versions are identical: nothing to merge."
            : StatusRules.Count(hunks.Count, "difference") + " found", "MacCallout", weight: FontWeights.Medium));
        StackPanel those = new() { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(those, 1);
        summaryRow.Children.Add(those);
        Add(summaryRow);

        StackPanel boxes = new() { Spacing = 14 };
        // Only the list scrolls. The instructions, the summary row and the text below the list
        // stay in view.
        Add(new ScrollViewer { Content = boxes, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Add(Mac.Divider());

        // The summary and the error share the area below the list. A failed save hides the summary
        // and shows the error in its place.
        TextBlock summary = Mac.Secondary("", "MacCallout", true);
        AutomationProperties.SetAutomationId(summary, "MergeSummary");
        TextBlock error = Mac.Text("", "MacCallout", Mac.ForText(Mac.C("MacRed")), wrap: true);
        error.Visibility = Visibility.Collapsed;
        AutomationProperties.SetAutomationId(error, "MergeError");
        StackPanel belowList = new();
        belowList.Children.Add(summary);
        belowList.Children.Add(error);

        // This holds one Build action per card already on screen, in hunk order. Its Count is
        // therefore both the number of cards built and the index of the next card to build.
        List<Action> redraws = [];
        Button more = new() { Style = Ui.StyleOf("MacButton"), HorizontalAlignment = HorizontalAlignment.Center };
        AutomationProperties.SetAutomationId(more, "MergeMore");
        TextBlock moreNote = Mac.Secondary("", "MacCaption", true);
        moreNote.HorizontalAlignment = HorizontalAlignment.Center;
        // The button and its note move together. Spell keeps this row as the last child of the
        // list while unbuilt cards remain.
        StackPanel moreRow = new() { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
        moreRow.Children.Add(more);
        moreRow.Children.Add(moreNote);
        more.Click += (_, _) => Spell();
        // The first page of cards is built before the dialog opens.
        Spell();

        // One choice for everything, the common "keep the remote" / "keep the local" exit.
        if (hunks.Count > 1)
        {
            // These buttons are offered only with two or more differences. With a single one, its
            // own card choice does the same job.
            those.Children.Add(Mac.Secondary("Use for all:", "MacCallout"));
            foreach (MergePick p in Picks)
            {
                // Each pass of the loop captures its own p, so each button fills the array with
                // its own pick.
                Button all = Mac.Button(Label(p), () =>
                {
                    // The order matters. Built cards redraw from the filled array, ShowMore
                    // rewrites the note so it names the new pick for cards not yet built, and
                    // Refresh recounts the summary.
                    Array.Fill(picks, p);
                    foreach (Action redraw in redraws)
                    {
                        redraw();
                    }
                    ShowMore();
                    Refresh();
                }, "MacButton", wide: true);
                AutomationProperties.SetAutomationId(all, "MergeAll-" + Label(p));
                those.Children.Add(all);
            }
        }
        // This sets the summary once for the starting choices. Afterwards only choice changes call
        // Refresh.
        Refresh();

        // Save stays disabled when the files are identical, so the handler never runs with zero
        // hunks.
        ContentDialog dialog = new()
        {
            Title = title,
            Content = panel,
            PrimaryButtonText = "Save Merged File",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = hunks.Count > 0,
            XamlRoot = Ui.DialogRoot,
            RequestedTheme = Ui.Theme,
            Resources = { ["ContentDialogMaxWidth"] = 921d }, // 20% wider than the default 768
        };
        // A side-by-side view wants the room, and the height grows with the page, so
        // the dialog can end up taller than the window; the body scrolls within it.
        Ui.Tall(dialog, 680);
        AutomationProperties.SetAutomationId(dialog, "MergeDialog");

        // This is set only at the end of a successful save, so Cancel, closing and every failure
        // return null.
        string? saved = null;
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // The deferral keeps the dialog from closing while the handler awaits. The finally
            // block completes it on every path, including exceptions, so the dialog is never left
            // waiting.
            Microsoft.UI.Xaml.Controls.ContentDialogButtonClickDeferral hold = args.GetDeferral();
            try
            {
                // The merge asks for the choice of each hunk by its index. Text outside the hunks
                // comes from TextMerge unchanged.
                string? text = merge.Merged(i => picks[i]);
                // When there's no main window, 0 is passed as the owner handle for the Recycle Bin
                // call.
                nint owner = App.Window?.Handle ?? 0;
                // A file that changed in any way while this was open is refused rather than overwritten.
                string? failure = await Task.Run(() =>
                    TextMerge.ReadText(target, 2_000_000) != targetText || TextMerge.ReadText(other, 2_000_000) != otherText
                        ? "the file changed while this window was open. Close this window and open it again to see the changes."
                        : TextMerge.ReplaceKeepingUndo(target, text, p => Core.Sync.RecycleBin.Send(p, owner)));
                // A non-null failure can be the changed-file message or whatever
                // ReplaceKeepingUndo returned. Setting args.Cancel keeps the dialog open with the
                // choices intact, so the user can read the error and cancel.
                if (failure is not null)
                {
                    error.Text = "Couldn't save: " + failure;
                    error.Visibility = Visibility.Visible;
                    summary.Visibility = Visibility.Collapsed;
                    args.Cancel = true;
                    return;
                }
                // This runs only after the replace reported no failure.
                Log.Write("merge", $"merged {(conflict ? "a conflict copy" : "a saved version")} into {target}; the previous copy went to the Recycle Bin");
                // This is the message the Task resolves to after a successful save.
                saved = $"Merged into {name}; the previous copy is in the Recycle Bin. It syncs on the next run.";
            }
            finally
            {
                hold.Complete();
            }
        };
        // belowList is handed to Present, so the summary and error sit outside the scrolling list.
        // Once Present returns, saved holds the message or null.
        await Ui.Present(dialog, true, false, default, false, null, belowList, Ui.Area(22, 12), Ui.Command(22), 12);
        return saved;

        // A number in a circle, so the steps read as an order.
        static Grid Step(int n, string text)
        {
            // The circle is drawn by an 18 by 18 border with a corner radius of 9, half its size.
            // The text takes the remaining width and wraps.
            Grid row = new() { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new(1, GridUnitType.Star) });
            row.Children.Add(new Border
            {
                Width = 18,
                Height = 18,
                CornerRadius = new(9),
                Background = Mac.B("MacAccent"),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new(0, 1, 0, 0),
                Child = new TextBlock
                {
                    Text = n.ToString(CultureInfo.CurrentCulture),
                    FontSize = 10.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            });
            TextBlock words = Mac.Bolded(text, "MacCallout");
            Grid.SetColumn(words, 1);
            row.Children.Add(words);
            return row;
        }

        // One version of one place. "Kept" is whether Save leaves it on disk:
        // on the current side that's the blue line, on the other side the orange one.
        StackPanel Side(string title, Color tint, IReadOnlyList<string> lines, bool kept, bool struck, string none)
        {
            // The header puts the tinted title on the left and the badge on the right. The badge
            // is shown only when the side has lines: an empty side has nothing to keep or remove,
            // so it shows the "none" placeholder instead.
            StackPanel column = new() { Spacing = 4 };
            Grid head = new() { ColumnSpacing = 8 };
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.Children.Add(Mac.Text(title, "MacCaption", Mac.ForText(tint), weight: FontWeights.SemiBold));
            if (lines.Count > 0)
            {
                StackPanel tag = Badge(kept);
                Grid.SetColumn(tag, 1);
                head.Children.Add(tag);
            }
            column.Children.Add(head);
            column.Children.Add(lines.Count == 0 ? Mac.Text(none, "MacCaption", Mac.B("MacTertiaryText")) : Lines(lines, tint, struck));
            return column;
        }

        // The badge tells the two versions apart without colour (red/green is the
        // first thing men and the colour blind lose) and without hovering: it's on screen.
        StackPanel Badge(bool kept)
        {
            // Kept lines get green ink and the kept glyph. Removed lines get secondary ink and
            // Minus. The word in the badge carries the meaning when the colours can't.
            SolidColorBrush ink = kept ? Mac.ForText(Mac.C("MacGreen")) : Mac.B("MacSecondaryText");
            return new()
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Children =
                {
                    Mac.Icon(kept ? "\uEC61" : Minus, 11, ink),
                    Mac.Text(kept ? "Will be kept" : "Will be removed", "MacCaption", ink, weight: FontWeights.SemiBold),
                },
            };
        }

        StackPanel Lines(IReadOnlyList<string> lines, Color? tint, bool struck)
        {
            // Example: a block of 250 lines shows 200 of them plus the note "… and 50 more lines".
            // Blank lines become a single space, so a block made of one blank line still shows one
            // line instead of an empty box.
            int shown = Math.Min(lines.Count, MaxLines);
            TextBlock text = new()
            {
                Text = string.Join("\n", lines.Take(shown).Select(l => l.Length == 0 ? " " : l)),
                FontFamily = Mono,
                FontSize = 12,
                LineHeight = 17,
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
                Foreground = struck ? Mac.B("MacSecondaryText") : Mac.B("MacText"),
            };
            // Struck lines also get secondary ink and a lighter tint (0.06 instead of 0.16), so
            // they fade next to the kept side.
            if (struck)
            {
                text.TextDecorations = Windows.UI.Text.TextDecorations.Strikethrough;
            }
            StackPanel column = new() { Spacing = 2 };
            column.Children.Add(new Border
            {
                Background = tint is { } c ? Mac.Tint(c, struck ? 0.06 : 0.16) : null,
                Padding = new(6, 1, 6, 1),
                Child = text,
            });
            // The note appears only when the block was cut at MaxLines.
            if (lines.Count > shown)
            {
                column.Children.Add(Mac.Secondary($"… and {lines.Count - shown:N0} more lines", "MacCaption"));
            }
            return column;
        }

        // Lines that didn't change, shown in grey above or below the change.
        StackPanel Context(IReadOnlyList<string> lines, string label)
        {
            // This has no tint, so there is no background. The lines are dimmed to 0.55 and marked
            // by a thin left rule, which keeps them apart from the two versions.
            StackPanel column = new() { Spacing = 2 };
            TextBlock caption = Mac.Text(label, "MacCaption", Mac.B("MacTertiaryText"));
            Mac.Size(caption, 11);
            column.Children.Add(caption);
            StackPanel body = Lines(lines, null, false);
            body.Opacity = 0.55;
            column.Children.Add(new Border
            {
                BorderBrush = Mac.Edge(0.3),
                BorderThickness = new(2, 0, 0, 0),
                Child = body,
            });
            return column;
        }

        // The colour of a choice follows its side's lines: blue for current, orange for the other version.
        static Color PickColor(MergePick p) => p switch
        {
            MergePick.Current => Mac.C("MacBlue"),
            MergePick.Version => Mac.C("MacOrange"),
            _ => Mac.C("MacPurple"),
        };

        // There is one glyph per choice, shown beside the meaning text. Both, and any value that
        // isn't Current or Other, take the last one.
        static string PickGlyph(MergePick p) => p switch
        {
            MergePick.Current => "\uE8A5",
            MergePick.Version => "\uE81C",
            _ => "\uE81E",
        };

        // Each element goes into the next free row, because the child count equals the number of
        // rows already filled. Calling Add in a different order would shuffle the layout.
        void Add(FrameworkElement e)
        {
            Grid.SetRow(e, panel.Children.Count);
            panel.Children.Add(e);
        }

        // Example: 5 hunks with 2 Other, 1 Both and 2 Current give "Save will set 2 to the
        // conflict copy's text, 1 with both, 2 left as current", followed by the total in
        // parentheses.
        void Refresh()
        {
            int keepCurrent = picks.Count(p => p == MergePick.Current);
            int useOther = picks.Count(p => p == MergePick.Version);
            // Every pick that is neither Current nor Other counts as Both.
            int keepBoth = picks.Length - keepCurrent - useOther;
            if (hunks.Count == 0)
            {
                summary.Text = "";
                return;
            }
            // All Current gets its own sentence. For a conflict, saving still does something (the
            // copy goes). For a saved version, saving changes nothing.
            if (keepCurrent == hunks.Count)
            {
                summary.Text = conflict
                    ? "Every box is set to Current, so saving keeps the file as it is and removes the conflict copy."
                    : "Every box is set to Current, so saving would change nothing. Choose Saved version or Both where you want the old text back.";
                return;
            }
            // The parts come in the order Other, Both, Current, and a zero count is left out.
            List<string> said = [];
            if (useOther > 0)
            {
                said.Add(conflict ? $"{useOther:N0} to the conflict copy's text" : $"{useOther:N0} back to the saved version");
            }
            if (keepBoth > 0)
            {
                said.Add($"{keepBoth:N0} with both");
            }
            if (keepCurrent > 0)
            {
                said.Add($"{keepCurrent:N0} left as current");
            }
            summary.Text = "Save will set " + string.Join(", ", said) + $" (of {StatusRules.Count(hunks.Count, "difference")}).";
        }

        // One difference: what kind of line it is, the choice, and the two versions.
        // Build redraws it in place when its choice changes.
        Border Card(int i, List<Action> redraws)
        {
            // Old holds the other version's lines and New the current file's. That matches the
            // left and right columns built below.
            MergeHunk h = hunks[i];
            Border card = new()
            {
                Background = Mac.B("MacCard"),
                BorderBrush = Mac.Edge(0.2),
                BorderThickness = new(1),
                CornerRadius = new(10),
                Padding = new(14),
            };
            // An empty New means the text exists only in the other version. An empty Old means it
            // exists only in the current file.
            string kind = conflict
                ? (h.New.Count == 0 ? "Text only in the conflict copy" : h.Old.Count == 0 ? "Text only in the current file" : "Text that differs")
                : (h.New.Count == 0 ? "Text removed since " + shortWhen : h.Old.Count == 0 ? "Text added since " + shortWhen : "Text changed since " + shortWhen);
            // The card is filled once now. Registering Build lets "Use for all" refill it later,
            // and it also counts this card as built.
            Build();
            redraws.Add(Build);
            return card;

            // Build replaces only card.Child, so the card keeps its place in the list. It reads
            // picks[i] fresh each time, so per-card and "Use for all" changes both show.
            void Build()
            {
                MergePick p = picks[i];
                StackPanel content = new() { Spacing = 8 };
                Grid head = new() { ColumnSpacing = 16 };
                head.ColumnDefinitions.Add(new ColumnDefinition { Width = new(1, GridUnitType.Star) });
                head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                StackPanel name = new() { Spacing = 3 };
                name.Children.Add(Mac.Text($"Difference {i + 1:N0} of {hunks.Count:N0}", "MacHeadline"));
                name.Children.Add(Mac.Secondary(kind, "MacCallout", true));
                head.Children.Add(name);

                StackPanel choices = new() { Spacing = 6, Width = 330 };
                // The options follow Picks, so the segment index maps back through Picks[n], and
                // IndexOf selects the segment for the current pick.
                List<(string Header, string Explain)> options = [.. Picks.Select(x => (Label(x), ""))];
                choices.Children.Add(Mac.Segmented(
                    options, Array.IndexOf(Picks, p), ChooseText,
                    width: 330, automationId: "MergePick" + (i + 1)));
                Color tint = PickColor(p);
                Grid note = new() { ColumnSpacing = 6 };
                note.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                note.ColumnDefinitions.Add(new ColumnDefinition { Width = new(1, GridUnitType.Star) });
                FontIcon marker = Mac.Icon(PickGlyph(p), 13, Mac.ForText(tint));
                marker.VerticalAlignment = VerticalAlignment.Top;
                marker.Margin = new(0, 2, 0, 0);
                note.Children.Add(marker);
                // The sentence depends on the pick, on whether either side is empty, and on the
                // mode. For example, Both with an empty Old in a conflict reads "Keeps the current
                // lines."
                TextBlock meaning = Mac.Text(Meaning(p, h, conflict, shortWhen), "MacCallout", wrap: true);
                meaning.Opacity = 0.85;
                Grid.SetColumn(meaning, 1);
                note.Children.Add(meaning);
                AutomationProperties.SetAutomationId(meaning, "MergeMeaning" + (i + 1));
                choices.Children.Add(new Border
                {
                    // It says what the choice will do, so colour isn't the only cue.
                    Background = Mac.Tint(tint, 0.1),
                    BorderBrush = Mac.Tint(tint, 0.25),
                    BorderThickness = new(1),
                    CornerRadius = new(7),
                    Padding = new(10, 6, 10, 6),
                    Child = note,
                });
                Grid.SetColumn(choices, 1);
                head.Children.Add(choices);
                content.Children.Add(head);

                Border rule = Mac.Divider();
                rule.Margin = new(0, 2, 0, 2);
                content.Children.Add(rule);
                // Context blocks appear only when the hunk carries unchanged lines on that side.
                if (h.Before.Count > 0)
                {
                    content.Children.Add(Context(h.Before, "Unchanged text just above"));
                }
                Grid versions = new() { ColumnSpacing = 10 };
                versions.ColumnDefinitions.Add(new ColumnDefinition { Width = new(1, GridUnitType.Star) });
                versions.ColumnDefinitions.Add(new ColumnDefinition { Width = new(1, GridUnitType.Star) });
                Color orange = Mac.C("MacOrange");
                Color blue = Mac.C("MacBlue");
                // The other side is kept unless the pick is Current, and the current side is kept
                // unless it is Other. Both keeps both columns and strikes neither.
                versions.Children.Add(Side(otherName + " · " + when, orange, h.Old,
                    kept: p != MergePick.Current, struck: p == MergePick.Current,
                    none: "(not in the " + otherName.ToLowerInvariant() + ")"));
                StackPanel current = Side("Current", blue, h.New,
                    kept: p != MergePick.Version, struck: p == MergePick.Version,
                    none: "(not in the current file)");
                Grid.SetColumn(current, 1);
                versions.Children.Add(current);
                content.Children.Add(versions);
                if (h.After.Count > 0)
                {
                    content.Children.Add(Context(h.After, "Unchanged text just below"));
                }
                card.Child = content;
            }

            // Picking the segment that is already chosen does nothing, so there is no rebuild and
            // no recount.
            void ChooseText(int n)
            {
                if (picks[i] != Picks[n])
                {
                    picks[i] = Picks[n];
                    Build();
                    Refresh();
                }
            }
        }

        // Anything that isn't Other or Both reads as "Current".
        string Label(MergePick p) => p switch
        {
            MergePick.Version => otherName,
            MergePick.Both => "Both",
            _ => "Current",
        };

        // Names the next batch of differences and the choice the first of them is set to.
        void ShowMore()
        {
            // left counts the cards not built yet, and picks[redraws.Count] is the choice of the
            // next card to build. Example: with 95 hunks and 40 built, the button reads "Show 40
            // More Differences", and the note gives 55 more along with that card's pick.
            int left = hunks.Count - redraws.Count;
            if (left <= 0)
            {
                return;
            }
            int step = Math.Min(left, Page);
            more.Content = step == 1 ? "Show 1 More Difference" : $"Show {step:N0} More Differences";
            moreNote.Text = $"{StatusRules.Count(left, "more difference")} below, set to {Label(picks[redraws.Count])}.";
        }
        void Spell()
        {
            // The row is removed first so new cards land above it, then added back only if cards
            // remain. Example: with 95 hunks, calls build cards 0–39, then 40–79, then 80–94, and
            // after the third call the row is gone.
            boxes.Children.Remove(moreRow);
            for (int i = redraws.Count, next = Math.Min(hunks.Count, redraws.Count + Page); i < next; i++)
            {
                boxes.Children.Add(Card(i, redraws));
            }
            if (redraws.Count < hunks.Count)
            {
                ShowMore();
                boxes.Children.Add(moreRow);
            }
        }
    }

    // What each choice will do to this one difference.
    internal static string Meaning(MergePick p, MergeHunk h, bool conflict, string shortWhen) => conflict
        ? p switch
        {
            MergePick.Current => h.New.Count == 0 ? "Leaves this text out. The copy's lines aren't added." : "Stays as it is now. The copy's lines aren't added.",
            MergePick.Version => h.Old.Count == 0 ? "The current lines here are removed (they aren't in the copy)." : "Uses the copy's text. The current text here is removed.",
            _ => h.Old.Count == 0 ? "Keeps the current lines." : h.New.Count == 0 ? "Keeps the copy's lines." : "Keeps both: the copy's lines first, then the current lines.",
        }
        : p switch
        {
            MergePick.Current => h.New.Count == 0 ? "This text stays removed. The saved lines aren't brought back." : "Stays as it is now. The saved lines aren't brought back.",
            MergePick.Version => h.Old.Count == 0 ? "The current lines here are removed (they weren't in the saved version)." : $"Goes back to the {shortWhen} text. The current text here is removed.",
            _ => "Keeps both: the saved lines first, then the current lines.",
        };
}
