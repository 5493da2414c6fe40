/*
 * Builds and runs a modal sheet that compares a drawing with its conflict copy and, on Merge,
 * writes the joined result. ShowAsync keeps its state in locals shared by nested functions: the
 * current choices, the latest plan or problem, and the bytes that plan was built from. Rebuild
 * redraws everything from that state, and Reload recomputes the plan on a worker thread through
 * Work. The Merge handler applies a plan only if it was computed for the choices on screen and
 * both files still hold the bytes that were compared. Any other case triggers a fresh comparison.
 */
using System.Globalization;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using NasSync.Core;
using NasSync.Core.Merge;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;
using WinRT.Interop;
using NasSync.Core.Sync;

namespace NasSync.App.Pages;

/// <summary>Everything stroke by stroke, shape by shape and text box by text box:
/// what comes into the file from each side, what each side has that the other
/// doesn't, and which pieces stay erased. Choosing decides nothing until Merge
/// is clicked, when the joined drawing is written and the previous version and
/// the conflict copy both go to the Recycle Bin.</summary>
public static class DrawingMergeDialog
{
    // Mark shown beside a choice that leaves pieces out.
    private const string Minus = "\uE738";

    /// <summary>
    /// Shared by the merge and nothing-to-merge layouts, which both add it as a warning whenever
    /// the plan reports that the notes differ.
    /// </summary>
    private const string NotesText =
        "The notes above the drawing are different in the conflict copy. The" +
        " current file's notes stay, and the copy's go to the Recycle Bin with it." +
        " To keep both as separate files, use Keep Both instead.";

    /// <summary>
    /// Cancelled is the default result. Merged is set only after the joined drawing was saved.
    /// KeepCurrent is set when the plan had nothing new to bring in; this method touches no file in
    /// that case and only reports it.
    /// </summary>
    public enum Outcome { Cancelled, Merged, KeepCurrent }

    /// <summary>The result of comparing the two files: the bytes that were
    /// compared and the joined plan, or why there is none.</summary>
    private sealed record Found(byte[]? Current, byte[]? Copy, DrawingJoin? Plan, string? Problem);

    /// <summary>
    /// Only one Outcome reaches the caller. Every path that cannot finish cleanly keeps the sheet
    /// open or closes it with Cancelled.
    /// </summary>
    public static async Task<Outcome> ShowAsync(ConflictFile file)
    {
        // Replaced as a whole through `with` on every change and never edited in place, so a plan
        // computed earlier stops matching it.
        var choices = new DrawingChoices();
        // The only part of the sheet that Rebuild clears and refills; the divider and the footer
        // stay outside it.
        var body = new StackPanel { Spacing = 12 };
        DrawingJoin? plan = null;
        string? problem = null;
        // Set only when the files change while the sheet is open. From then on, every later
        // rebuild shows it as a warning under either layout.
        string? note = null;      // general, e.g. the file changed or a save failed
        // The exact bytes the current plan was joined from. They are checked again before writing,
        // so the save replaces only what the user saw compared.
        byte[]? comparedCurrent = null, comparedCopy = null;
        // A request counter: each Reload takes the next number, and only the newest request may
        // publish its result.
        int asked = 0;

        // Starts empty and is filled by Rebuild. It stays collapsed whenever there is no text for
        // the current state.
        var footer = Mac.Secondary("", "MacCallout");
        AutomationProperties.SetAutomationId(footer, "DrawingMergeFooter");
        var dialog = new ContentDialog
        {
            Title = "Merge: " + file.Name,
            // Content in a ScrollViewer: Title and buttons stay fixed while the
            // list scrolls, and the sheet keeps its size while rows change.
            Content = new ScrollViewer
            {
                Content = new StackPanel
                {
                    Spacing = 14,
                    Width = 636,
                    Children = { body, Mac.Divider() }
                },
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            },
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Ui.DialogRoot,
            RequestedTheme = Ui.Theme
        };
        // Wide enough for the two cards to sit side by side.
        dialog.Resources["ContentDialogMaxWidth"] = 681.0;
        // The height cap works together with the ScrollViewer: long lists of rows scroll instead
        // of pushing the buttons off the sheet.
        dialog.Resources["ContentDialogMaxHeight"] = 900.0;
        AutomationProperties.SetAutomationId(dialog, "DrawingMergeDialog");

        // Derives the whole visible state from problem, plan, choices and note. A problem wins
        // over everything else. No plan yet means the first comparison is still running. Otherwise
        // the merge layout is shown if there is anything to bring in or decide, and the
        // nothing-to-merge layout if not.
        void Rebuild()
        {
            body.Children.Clear();
            // A problem is checked before the plan, because a failed comparison stores a null plan
            // and would otherwise look like a comparison still waiting.
            if (problem is not null)
            {
                body.Children.Add(ProblemCard(problem));
            }
            else if (plan is null)
            {
                // Reading and comparing two drawings can take a moment; say so
                // instead of leaving the sheet looking inert.
                var spinner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Center, MinHeight = 120 };
                spinner.Children.Add(Mac.Spinner(16));
                var wait = Mac.Secondary("Comparing the two versions…", "MacBody", false);
                wait.VerticalAlignment = VerticalAlignment.Center;
                spinner.Children.Add(wait);
                body.Children.Add(spinner);
            }
            else if (plan.HasNews || plan.HasChoices)
            {
                // During a re-comparison after a toggle, plan still holds the previous result. So
                // the old numbers stay in view while the button below is disabled.
                BuildMerge(plan);
            }
            else
            {
                BuildNothing(plan);
            }

            // Three footers: merging explains the Recycle Bin, choices-only explains Keep Current,
            // and an empty plan gets no footer. The nothing-to-merge card carries its own text for
            // that case.
            footer.Text = problem is null && plan is not null
                ? (plan.HasNews
                    ? "Nothing changes until you click Merge Drawing. The previous" +
                      " version and the conflict copy then go to the Recycle Bin," +
                      " so you can undo."
                    : plan.HasChoices
                        ? "The current file stays as it is." + " " +
                          "Keep Current sends the conflict copy to the Recycle Bin," +
                          " so you can undo."
                        : "")
                : "";
            footer.Visibility = footer.Text.Length > 0
                ? Visibility.Visible : Visibility.Collapsed;

            // An empty primary text hides the button in a ContentDialog, so a problem leaves only
            // Close.
            dialog.CloseButtonText = problem is null ? "Cancel" : "Close";
            dialog.PrimaryButtonText = problem is null && plan is not null
                ? (plan.HasNews ? "Merge Drawing" : "Keep Current")
                : "";
            // Only a plan compared with the current choices can be applied;
            // while a new comparison runs, the button waits for it.
            dialog.IsPrimaryButtonEnabled = plan is not null && plan.Choices == choices;
        }
        // Sets whether pieces erased in the current file come back. It runs Rebuild first so the
        // new selection and its wording appear at once, with Merge disabled, then starts Reload
        // without awaiting it.
        void Toggle(bool v)
        {
            // Flipping a switch or clicking the segment again reports the same
            // value; don't rebuild and recompare over that.
            if (v == choices.BringBackErasedHere)
            {
                return;
            }
            choices = choices with { BringBackErasedHere = v };
            Rebuild();
            _ = Reload();
        }
        // Mirrors Toggle for pieces erased in the conflict copy, with the same early return for a
        // value that didn't change.
        void ToggleCopy(bool v)
        {
            if (v == choices.KeepErasedInCopy)
            {
                return;
            }
            choices = choices with { KeepErasedInCopy = v };
            Rebuild();
            _ = Reload();
        }

        // Lays out, in order: the explanation banner, the two side cards, one decision card per
        // erased side, the total, and the notes and change warnings.
        void BuildMerge(DrawingJoin p)
        {
            body.Children.Add(new Border
            {
                Background = Mac.Tint(Mac.C("MacAccent"), 0.07),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12),
                Child = Mac.Text(
                    "Every stroke, shape and text box in a drawing is a separate" +
                    " piece with its own count of changes, so the two versions" +
                    " can be joined piece by piece. " +
                    (p.HasChoices
                        ? "Only pieces erased in one version and not the other" +
                          " need a decision, and they stay in the drawing unless" +
                          " you choose otherwise."
                        : "There's nothing you need to choose."))
            });

            // The pair is shown only if either side contributes something. For example, a copy
            // with 2 new pieces and nothing else still shows both cards, and the current file's
            // card reads Nothing.
            if (p.FromCopyNew + p.FromCopyChanged + p.KeptOnlyHere + p.KeptNewerHere > 0)
            {
                var pair = new Grid { ColumnSpacing = 12 };
                pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                pair.Children.Add(SideCard("Conflict copy", "Comes into the merged drawing",
                    Modified(file.CopyPath), Mac.C("MacOrange"),
                    (p.FromCopyNew, "new piece", "new pieces"),
                    (p.FromCopyChanged, "changed piece", "changed pieces")));
                var mine = SideCard("Current file", "Stays in the merged drawing",
                    Modified(file.OriginalPath), Mac.C("MacBlue"),
                    (p.KeptOnlyHere, "piece only in this file", "pieces only in this file"),
                    (p.KeptNewerHere, "piece changed more here", "pieces changed more here"));
                Grid.SetColumn(mine, 1);
                pair.Children.Add(mine);
                body.Children.Add(pair);
            }

            // Pieces erased in the current file but still present in the copy. The card starts
            // from choices.BringBackErasedHere, so a rebuild keeps the user's selection.
            if (p.ErasedHere > 0)
            {
                bool one = p.ErasedHere == 1;
                body.Children.Add(ErasedCard(
                    $"{Pieces(p.ErasedHere)} erased in the current file",
                    (one ? "It's" : "They're") + " still in the conflict copy." +
                        ErasedWhen(p.ErasedHereWhen),
                    choices.BringBackErasedHere, "Bring Back", "Leave Erased",
                    $"{(one ? "It comes" : "They come")} back in the merged" +
                        $" drawing. If {(one ? "it was" : "they were")} meant to" +
                        $" go, you can erase {(one ? "it" : "them")} again in Obsidian.",
                    (one ? "It stays" : "They stay") + " erased, and the conflict" +
                        " copy holding " + (one ? "it" : "them") +
                        " goes to the Recycle Bin.",
                    Toggle, "DrawingErasedHere"));
            }
            // The reverse case: pieces erased in the copy but still in the current file. Here the
            // first segment keeps them.
            if (p.ErasedInCopy > 0)
            {
                bool one = p.ErasedInCopy == 1;
                body.Children.Add(ErasedCard(
                    $"{Pieces(p.ErasedInCopy)} erased in the conflict copy",
                    (one ? "It's" : "They're") + " still in the current file." +
                        ErasedWhen(p.ErasedInCopyWhen),
                    choices.KeepErasedInCopy, "Keep", "Erase",
                    (one ? "It stays" : "They stay") + " in the merged drawing.",
                    (one ? "It's" : "They're") + " erased from the merged drawing." +
                        " The previous version goes to the Recycle Bin, so you can undo.",
                    ToggleCopy, "DrawingErasedInCopy"));
            }

            // Wording depends on HasNews, not on the choices. For example, Total 12 and Same 1
            // reads "including 1 that is the same in both"; with Same at 0 the clause is dropped.
            var total = Mac.Text(
                !p.HasNews
                    ? "The current file keeps its " + Pieces(p.Total) + "."
                    : "The merged drawing will have " + Pieces(p.Total) +
                      (p.Same > 0 ? $", including {p.Same:N0} that {(p.Same == 1 ? "is" : "are")}" +
                                    " the same in both" : "") + ".",
                "MacCallout", null, true, FontWeights.Medium);
            AutomationProperties.SetAutomationId(total, "DrawingMergeTotal");
            body.Children.Add(total);

            // Shown only when some piece was changed in both versions, so that one version's copy
            // of that piece won over the other.
            if (p.FromCopyChanged + p.KeptNewerHere > 0)
            {
                body.Children.Add(Info(
                    "If both versions changed the same piece, the one with more" +
                    " changes is kept, the same rule Excalidraw uses to join" +
                    " drawings."));
            }
            if (p.NotesDiffer)
            {
                body.Children.Add(Warning(NotesText));
            }
            if (note is not null)
            {
                body.Children.Add(Warning(note));
            }
        }

        // Called only when the plan has nothing new and nothing to decide. The only action left is
        // Keep Current.
        void BuildNothing(DrawingJoin p)
        {
            // A conflict copy edited before sync can be entirely covered by the
            // current file (every added stroke undone again here): nothing is
            // left that needs a choice, so there's nothing to ask.
            var grid = new Grid { ColumnSpacing = 10 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var mark = Mac.Icon("\uEC61", 20, Mac.ForText(Mac.C("MacGreen")));
            mark.VerticalAlignment = VerticalAlignment.Top;
            grid.Children.Add(mark);
            var stack = new StackPanel { Spacing = 4 };
            stack.Children.Add(Mac.Text("Nothing to merge", "MacHeadline", null, false));
            // The clause about pieces changed more in the current file appears only when
            // KeptNewerHere is above zero. These pieces need no decision, since the current file
            // already holds the newer state.
            stack.Children.Add(Mac.Text(
                "Everything showing in the conflict copy is also showing in the" +
                " current file" +
                (p.KeptNewerHere > 0
                    ? ", and " + Pieces(p.KeptNewerHere) + " changed more there"
                    : "") +
                ". Keep Current sends the copy to the Recycle Bin, so you can undo.",
                "MacCallout", null, true));
            Grid.SetColumn(stack, 1);
            grid.Children.Add(stack);
            body.Children.Add(new Border
            {
                Background = Mac.Tint(Mac.C("MacGreen"), 0.08),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12),
                Child = grid
            });
            if (p.NotesDiffer)
            {
                body.Children.Add(Warning(NotesText));
            }
            if (note is not null)
            {
                body.Children.Add(Warning(note));
            }
        }

        // Compares the two files again with the current choices; a newer
        // request makes the answer of an older one irrelevant.
        async Task Reload()
        {
            // Example: two quick toggles start requests 1 and 2. When request 1 finishes, asked is
            // 2, so its result is dropped and only request 2 is shown.
            int mine = ++asked;
            // Taken before the worker starts, so a toggle during the comparison cannot change the
            // choices this request joins with.
            var chosen = choices;
            // The file reads and the join run on a worker thread. The await resumes on the UI
            // thread, where the shared locals and controls are updated.
            var found = await Task.Run(() => Work(file, chosen));
            if (mine != asked)
            {
                return;
            }
            // All four values come from the same Found, so the stored bytes always belong to the
            // stored plan, or are null together with it on a problem.
            comparedCurrent = found.Current;
            comparedCopy = found.Copy;
            plan = found.Plan;
            problem = found.Problem;
            Rebuild();
        }

        // Stays Cancelled unless the primary handler below finishes one of its success paths.
        var outcome = Outcome.Cancelled;

        // Without the deferral, the dialog would read args.Cancel before the awaits below complete
        // and close anyway.
        dialog.PrimaryButtonClick += async (sender, args) =>
        {
            // Releases the deferral on every return.
            var deferral = args.GetDeferral();
            try
            {
                // Uses the same test as IsPrimaryButtonEnabled in Rebuild. It catches a click that
                // lands while a new comparison is still running.
                if (problem is not null || plan is null || plan.Choices != choices)
                {
                    // The numbers shown aren't for the current choices yet, or
                    // nothing could be read: make no change instead of writing
                    // a result nobody has seen.
                    args.Cancel = true;
                    return;
                }
                // With nothing new to bring in, the button reads Keep Current. The result is
                // handed to the caller and nothing is written here.
                if (!plan.HasNews)
                {
                    outcome = Outcome.KeepCurrent;
                    return;
                }

                // Copied into locals before Task.Run, so the worker uses the plan and bytes of
                // this click even if a Reload replaces the shared values meanwhile.
                string? joined = plan.Joined;
                byte[]? current = comparedCurrent, copy = comparedCopy;
                // Zero when no main window exists. It is passed to every Recycle Bin call made
                // during the save.
                var owner = App.Window?.Handle ?? 0;
                // The two files can change while this window is open (an editor
                // saves either), so anything where they aren't the files that
                // were compared re-joins with their current contents instead.
                var (changed, saveProblem) = await Task.Run(() =>
                    joined is not null && current is not null && copy is not null &&
                    Same(file.OriginalPath, current) && Same(file.CopyPath, copy)
                        ? (false, TextMerge.ReplaceKeepingUndo(
                            file.OriginalPath, joined,
                            p => RecycleBin.Send(p, owner)))
                        : (true, null));
                // Either file differs from what was compared, or the plan carried no joined text.
                // The sheet stays open, shows the note, and starts a comparison against the files
                // as they are now.
                if (changed)
                {
                    note = "The drawing changed while this window was open, so" +
                           " the numbers above have been updated. Check them," +
                           " then merge again.";
                    args.Cancel = true;
                    Rebuild();
                    _ = Reload();
                    return;
                }
                // Only the save helper's message is shown. After this, the sheet offers only
                // Close, and the message says nothing was changed.
                if (saveProblem is not null)
                {
                    // Trimming before appending keeps a single final period. For example, "Access
                    // denied." becomes "It couldn't be saved: Access denied.".
                    problem = "It couldn't be saved: " + saveProblem.TrimEnd('.') + ".";
                    args.Cancel = true;
                    Rebuild();
                    return;
                }
                // Logged only after a save that reported no problem, just before the outcome is
                // set.
                Log.Write("merge", $"{file.PairName}: joined the conflict copy of" +
                    $" {file.Original} into it, piece by piece; the previous" +
                    " version went to the Recycle Bin");
                outcome = Outcome.Merged;
            }
            finally
            {
                deferral.Complete();
            }
        };

        // The first Rebuild runs with no plan and shows the spinner. The comparison itself starts
        // only once the sheet is open.
        Rebuild();
        dialog.Opened += async (a, b) => await Reload();
        await Ui.Present(dialog, true, false, default, false, null, footer,
            Ui.Area(22, 14), Ui.Command(22), 14, 12);
        // A comparison still running belongs to a closed dialog.
        asked++;
        // Read after the sheet has closed, so it holds whatever the last primary click left, or
        // Cancelled.
        return outcome;
    }

    /// <summary>Reads both files and joins them with the given choices; anything
    /// that stops that becomes the problem the dialog explains.</summary>
    private static Found Work(ConflictFile f, DrawingChoices chosen)
    {
        // Invalid UTF-8 throws instead of being replaced, so Read reports a damaged file as
        // unreadable rather than joining altered text.
        var utf8 = new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

        // The current file is read first. If it fails, the copy is never read and the current file
        // is the one named in the message.
        var left = Read(f.OriginalPath, utf8);
        if (left is not { } mine)
        {
            return new Found(null, null, null, "The current file can't be read.");
        }
        var right = Read(f.CopyPath, utf8);
        if (right is not { } theirs)
        {
            return new Found(null, null, null, "The conflict copy can't be read.");
        }
        try
        {
            // The raw bytes travel with the plan so the Merge handler can confirm both files are
            // unchanged before writing.
            return new Found(mine.bytes, theirs.bytes, Drawing.Join(mine.text, theirs.text, chosen), null);
        }
        catch (DrawingProblem broken)
        {
            // Only unresolved references get their own wording. Any other drawing problem names
            // the side it came from through InCopy.
            return new Found(null, null, null, broken.Kind == DrawingProblemKind.MarkdownImages
                ? "The conflict copy has pictures stored as Markdown inside" +
                  " the file, and those can't be carried across yet."
                : (broken.InCopy ? "The conflict copy's" : "The current file's") +
                  " drawing data is damaged, or in a form NAS Sync can't read.");
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Any other failure shows its own message, trimmed and re-punctuated the same way as a
            // save failure. OutOfMemoryException is still thrown.
            return new Found(null, null, null, "It couldn't be compared: " +
                e.Message.TrimEnd('.') + ".");
        }
    }

    // The bytes come with the text so the result replaces exactly what
    // was compared, with nothing an in-between write could have changed.
    private static (byte[] bytes, string text)? Read(string path, System.Text.UTF8Encoding utf8)
    {
        try
        {
            // The bytes are read once and decoded from that same array, so the text and the bytes
            // kept for the later check always match.
            var bytes = File.ReadAllBytes(path);
            return (bytes, utf8.GetString(bytes));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or
            System.Text.DecoderFallbackException)
        {
            // Read and decode failures give no result, and Work turns that into a can't-be-read
            // problem for that side.
            return null;
        }
    }

    /// <summary>
    /// Rereads the whole file and compares it byte for byte. A read failure counts as different,
    /// which sends the Merge handler down the re-compare path.
    /// </summary>
    private static bool Same(string path, byte[] bytes)
    {
        try
        {
            return File.ReadAllBytes(path).AsSpan().SequenceEqual(bytes);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Null when the file is missing, and SideCard then shows no time stamp.
    /// </summary>
    private static DateTime? Modified(string path) =>
        File.Exists(path) ? File.GetLastWriteTimeUtc(path) : null;

    private static string Pieces(int n) => StatusRules.Count(n, "piece");

    /// <summary>
    /// Returns an empty string when no times are known. It uses one time when both ends format to
    /// the same text, and a range when they differ. The leading space lets it be appended directly
    /// to the sentence before it.
    /// </summary>
    private static string ErasedWhen((DateTime Earliest, DateTime Latest)? span)
    {
        if (span is not { } s)
        {
            return "";
        }
        string early = Mac.When(s.Earliest), late = Mac.When(s.Latest);
        return early == late ? $" Erased {early}." : $" Erased between {early} and {late}.";
    }

    /// <summary>
    /// The segmented control's first item maps to keep and its second to drop. The index it reports
    /// is turned back into that bool before set is called.
    /// </summary>
    private static Border ErasedCard(
        string title, string detail, bool keep, string keepLabel, string dropLabel,
        string kept, string dropped, Action<bool> set, string id)
    {
        var stack = new StackPanel { Spacing = 8 };
        var choice = new Grid { ColumnSpacing = 16 };
        choice.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        choice.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var label = Mac.Text(title, "MacHeadline");
        label.VerticalAlignment = VerticalAlignment.Center;
        choice.Children.Add(label);
        var seg = Mac.Segmented(
            new[] { (keepLabel, ""), (dropLabel, "") }, keep ? 0 : 1,
            n => set(n == 0), 230, id);
        seg.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(seg, 1);
        choice.Children.Add(seg);
        stack.Children.Add(choice);
        stack.Children.Add(Mac.Secondary(detail, "MacCallout"));
        var grid = new Grid { ColumnSpacing = 6 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The mark and the sentence under it follow the keep state the card was built with. A
        // toggle rebuilds the whole sheet, so they are never updated in place.
        var mark = Mac.Icon(keep ? "\uEC61" : Minus, 13,
            keep ? Mac.ForText(Mac.C("MacGreen")) : Mac.B("MacSecondaryText"));
        mark.VerticalAlignment = VerticalAlignment.Top;
        mark.Margin = new Thickness(0, 2, 0, 0);
        grid.Children.Add(mark);
        var says = Mac.Text(keep ? kept : dropped, "MacCallout");
        says.Opacity = 0.85;
        // Derived from the id, so each card's result sentence can be found separately by UI
        // automation.
        AutomationProperties.SetAutomationId(says, id + "Says");
        Grid.SetColumn(says, 1);
        grid.Children.Add(says);
        stack.Children.Add(grid);
        return new Border
        {
            Background = Mac.B("MacCard"),
            BorderBrush = Mac.Tint(Mac.C("MacOrange"), 0.3),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12),
            Child = stack
        };
    }

    /// <summary>One file's side of the comparison. Rows with a count of zero
    /// are left out; a side with none of them says Nothing.</summary>
    private static Border SideCard(
        string title, string subtitle, DateTime? date, Windows.UI.Color tint,
        params (int Count, string One, string Many)[] rows)
    {
        var card = new StackPanel { Spacing = 8 };

        var head = new StackPanel { Spacing = 2 };
        var titleRow = new Grid { ColumnSpacing = 6 };
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        titleRow.Children.Add(new Ellipse
        {
            Width = 8,
            Height = 8,
            Fill = new SolidColorBrush(tint),
            VerticalAlignment = VerticalAlignment.Center
        });
        var heading = Mac.Text(title, "MacHeadline", null, false);
        Grid.SetColumn(heading, 1);
        titleRow.Children.Add(heading);
        if (date is { } d)
        {
            var stamp = Mac.Secondary(Mac.When(d), "MacCaption", false);
            stamp.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(stamp, 2);
            titleRow.Children.Add(stamp);
        }
        head.Children.Add(titleRow);
        head.Children.Add(Mac.Secondary(subtitle, "MacCaption", false));
        card.Children.Add(head);

        card.Children.Add(Mac.Divider());

        // Rows with a count of zero are filtered out before layout. If all rows are filtered out,
        // Nothing takes their place.
        var shown = rows.Where(r => r.Count > 0).ToList();
        if (shown.Count == 0)
        {
            // Secondary text: present, but not what the eye goes to first.
            card.Children.Add(Mac.Secondary("Nothing", "MacCallout", false));
        }
        foreach (var (count, one, many) in shown)
        {
            var line = new Grid { ColumnSpacing = 8 };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Formatted with the current culture's group separators; for example, 1234 shows as
            // "1,234" in en-US.
            var number = Mac.Text(count.ToString("N0", CultureInfo.CurrentCulture),
                "MacCallout", Mac.ForText(tint), false, FontWeights.SemiBold);
            // A minimum width with right alignment lines up the numbers in a column across rows of
            // the same card.
            number.MinWidth = 26;
            number.TextAlignment = TextAlignment.Right;
            line.Children.Add(number);
            // The singular label is used only for exactly 1; zero never reaches this point,
            // because those rows were filtered out.
            var text = Mac.Text(count == 1 ? one : many, "MacCallout");
            Grid.SetColumn(text, 1);
            line.Children.Add(text);
            card.Children.Add(line);
        }

        return new Border
        {
            Background = Mac.B("MacCard"),
            BorderBrush = Mac.Tint(tint, 0.3),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12),
            Child = card
        };
    }

    private static Border ProblemCard(string why)
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var mark = Mac.Icon("\uE814", 20, Mac.ForText(Mac.C("MacOrange")));
        mark.VerticalAlignment = VerticalAlignment.Top;
        grid.Children.Add(mark);
        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(Mac.Text("This drawing can't be merged", "MacHeadline", null, false));
        // The fixed sentence appended to every reason says that nothing was changed and suggests
        // comparing by hand.
        var why2 = Mac.Text(why + " Nothing was changed. Open both in Obsidian to" +
            " compare them, then choose which to keep.", "MacCallout");
        AutomationProperties.SetAutomationId(why2, "DrawingMergeProblem");
        stack.Children.Add(why2);
        Grid.SetColumn(stack, 1);
        grid.Children.Add(stack);
        return new Border
        {
            Background = Mac.Tint(Mac.C("MacOrange"), 0.08),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12),
            Child = grid
        };
    }

    private static Grid Info(string text) =>
        Labelled(Mac.Icon("\uE946", 13, Mac.B("MacSecondaryText")), Mac.Secondary(text, "MacCallout"));

    private static Grid Warning(string text) =>
        Labelled(Mac.Icon("\uE814", 13, Mac.ForText(Mac.C("MacOrange"))),
            Mac.Text(text, "MacCallout"));

    /// <summary>
    /// Shared by Info and Warning. The icon is pinned to the top with a small offset so it lines up
    /// with the first line of text that wraps.
    /// </summary>
    private static Grid Labelled(Microsoft.UI.Xaml.Controls.FontIcon icon, Microsoft.UI.Xaml.Controls.TextBlock text)
    {
        var grid = new Grid { ColumnSpacing = 6 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, 2, 0, 0);
        grid.Children.Add(icon);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        return grid;
    }
}
