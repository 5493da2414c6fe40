/*
 * Shows the changes behind a pair's safety pause and turns the person's choice into an Outcome.
 * ShowAsync repeats OnceAsync until a pass returns an answer. Each pass reads the changes file
 * into Folder records through Read, builds the body rows, and shares one filter string between
 * Tiles and Fill, so a tile click repaints the list. After the dialog opens, a restore plan is
 * worked out in the background, and it decides whether the restore button appears. The closing
 * result leads to one of three paths: keep the pause, ask the agent to restore, or sync anyway
 * once Allow accepts the list that was shown.
 */
using Windows.Foundation;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using NasSync.Core;
using NasSync.Core.Agent;
using NasSync.Core.Sync;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace NasSync.App.Pages;

/// Reviews the changes behind a safety pause. Kind tiles up top (Deleted / Changed / New) filter the
/// list, ransomware-like names are flagged in red, and a double click shows a file that still exists
/// in File Explorer. The person can keep the pause, sync anyway, or restore from a backup; a restore
/// asks its own question first, while this dialog stays open.
public static class SafetyReviewDialog
{
    /// What the dialog was used for: Kept leaves it paused, the other two came from one of its buttons.
    public enum Outcome { Kept, SyncAnyway, Restoring }

    const int RowsShown = 400;
    /// <summary>
    /// Opacity handed to Mac.Wash for the thin borders of the kind tiles and the folder cards.
    /// </summary>
    const double Edge = 0.068;

    public static async Task<Outcome> ShowAsync(Pair p)
    {
        // Only OnceAsync's null ends a pass without an answer, and that happens just after the
        // "changes are others" message, so each loop shows the dialog again with the changes file
        // read afresh.
        while (true)
        {
            var answer = await OnceAsync(p);
            if (answer is { } done) { return done; }
        }
    }

    // One pass of the dialog. No answer means the changes moved on while it was open, so it runs again.
    static async Task<Outcome?> OnceAsync(Pair p)
    {
        var st = AppState.Current;
        // The key names this pair's pause in st.Safety and is used for every later lookup: the
        // list id, the changes file, the pause time, the reason and the final Allow.
        var hold = PairRunner.SafetyKey(p.Id);
        // The list id is taken once, before anything is shown, and handed to Allow at the end, so
        // Sync Anyway is judged against the list the person actually looked at.
        var list = st.Safety.ListId(hold);
        var folders = Read(st.Safety.FileFor(hold, "changes"));
        var filter = "";

        // The header, the pause's reason, the list and a footnote, one row each.
        double height = Math.Min(600, (Ui.DialogRoot?.Size.Height ?? 600) - 32);
        // The dialog is at most 600 tall and stays 32 below the root's height. The body loses
        // another 88 but keeps at least 320. With a 500-tall root: Min(600, 468) = 468, and the
        // body is Max(320, 380) = 380. With no root the figure is 568, so the body is 480.
        var body = new Grid { Width = 572, Height = Math.Max(320, height - 88), RowSpacing = 16 };
        // Each call appends one grid row and puts the element in it, so the order of calls is the
        // order on screen. Only a fill row takes the leftover height. The restore note added later
        // from Opened also lands here, below the footnote.
        void Row(FrameworkElement e, bool fill = false)
        {
            body.RowDefinitions.Add(new RowDefinition { Height = fill ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            Grid.SetRow(e, body.RowDefinitions.Count - 1);
            body.Children.Add(e);
        }
        var header = new Grid { ColumnSpacing = 14 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.Children.Add(new Border
        {
            Width = 52, Height = 52, CornerRadius = new CornerRadius(12),
            Background = Mac.Gradient(Mac.C("MacOrange")),
            Child = Shapes.Hand(26, new SolidColorBrush(Microsoft.UI.Colors.White)),
        });
        var words = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(Mac.Text($"Review Changes to {p.DisplayName}", "MacTitle2", null, true));
        var since = st.Safety.PausedSince(hold);
        words.Children.Add(Mac.Secondary(NasSync.Core.Status.PairReasons.PausedText(since is { } s ? Mac.When(s) : null), "MacBody", true));
        Grid.SetColumn(words, 1);
        header.Children.Add(words);
        Row(header);

        var note = st.Safety.PauseReason(hold);
        // An empty or missing reason adds no warning row at all.
        if (note is { Length: > 0 })
        {
            Row(Ui.WarnBox(NasSync.Core.Status.SafetyWords.Facts(
                note, st.Settings.Safety.Percent, p.Id == "notes" ? "Notes Sync" : "a pair")));
        }

        var per = new StackPanel { Spacing = 12 };
        if (folders.Count == 0)
        {
            // The list of changes may not be written yet: say so instead of showing an empty list.
            var empty = new StackPanel
            {
                Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            };
            var ph = Shapes.Lines(false, 30, Mac.Tint(Mac.C("MacText"), 0.26));
            ph.HorizontalAlignment = HorizontalAlignment.Center;
            empty.Children.Add(ph);
            var waiting = Mac.Text("The file list isn't ready yet", "MacHeadline");
            waiting.HorizontalAlignment = HorizontalAlignment.Center;
            empty.Children.Add(waiting);
            var hint = Mac.Secondary(
                "NAS Sync lists the files at its next check. You can close this and come back, or open the folder to look yourself.",
                "MacCallout", true);
            hint.TextAlignment = TextAlignment.Center;
            hint.MaxWidth = 380;
            empty.Children.Add(hint);
            Row(empty, true);
        }
        else
        {
            // The tiles get a getter and a setter over the local filter. A click stores the new
            // kind and refills the same panel that sits inside the scroll viewer below.
            Row(Tiles(folders, () => filter, f => { filter = f; Fill(per, folders, filter); }));
            // The first fill runs with the empty filter, which shows every kind.
            Fill(per, folders, filter);
            Row(new ScrollViewer { Content = per, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, true);
        }
        Row(Ui.Labeled("\uE81C", Mac.B("MacSecondaryText"),
            Mac.Secondary(NasSync.Core.Status.SyncWords.Kept(VersionHistory.Default.HasRoom), "MacCallout", true)));

        // The folder button opens Explorer on the first listed folder that still exists, or else on
        // the pair's own folder; it stays off until one is found.
        string folder = null;
        // The lambda reads folder when it is clicked, so it opens whatever FindFolder found by
        // then. The button stays disabled until that search succeeds.
        var open = Mac.Button("Open Folder", () => AppState.OpenFolder(folder), "MacButton", true);
        open.IsEnabled = false;
        // The search is not awaited, so the dialog opens at once and the button turns on later.
        _ = FindFolder();
        async Task FindFolder()
        {
            // Candidates are tried in order: every listed folder path, then the pair's local
            // folder. Each Directory.Exists call goes through Folders.Within with a four-second
            // span, and only a result equal to true counts. The whole search runs on the thread
            // pool.
            folder = await Task.Run(() => folders.Select(f => f.Path).Append(p.Local!)
                .FirstOrDefault(f => Folders.Within(TimeSpan.FromSeconds(4), () => Directory.Exists(f), null) == true));
            // The await resumes on the UI thread's context, so touching the button here is
            // allowed. A null result leaves it disabled.
            open.IsEnabled = folder != null;
        }
        var dialog = new ContentDialog
        {
            Content = body,
            PrimaryButtonText = "Sync Anyway",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.None,
            XamlRoot = Ui.DialogRoot,
            RequestedTheme = Ui.Theme,
        };
        // These resources raise the dialog's size limits so the 572-wide body plus its padding
        // fits.
        dialog.Resources["ContentDialogMaxWidth"] = 620.0;
        dialog.Resources["ContentDialogMaxHeight"] = 640.0;

        // Whether a restore is possible and from where, worked out once the dialog is open. Without
        // a plan the restore button never appears, and the reason is shown when there is one.
        RestorePlan plan = null;
        dialog.Opened += async (_, _) =>
        {
            // The plan is built off the UI thread once the dialog is showing. The Notes pair
            // passes an empty vault, and other pairs pass the configured Notes vault. Either a
            // plan or a trouble text, or neither, comes back.
            var (planned, trouble) = await Task.Run(() => SafetyRestore.Plan(
                p, st.Safety, st.Settings.Safety, p.Id == "notes" ? "" : st.Settings.Notes.Vault, null, st.Files));
            plan = planned;
            // No plan means no secondary button, because its text is never set. A reason, when
            // given, is appended as a new last row of the body.
            if (planned is null && trouble is not null)
            {
                Row(Ui.Labeled("\uE7A7", Mac.B("MacSecondaryText"),
                    Mac.Secondary($"Restore isn't possible right now. {trouble}", "MacCallout", true)));
            }
            if (planned is not null)
            {
                // Short trims a leading "the ", so a label of "the backup" makes the button read
                // "Restore from backup".
                dialog.SecondaryButtonText = $"Restore from {Short(planned.SourceLabel)}";
                // The tooltip goes on the template's button part, and only when that part can be
                // found.
                if (Ui.Part<Button>(dialog, "SecondaryButton") is { } button)
                {
                    ToolTipService.SetToolTip(button,
                        $"Copy the deleted and changed files back from {planned.SourceLabel}, and move files with ransomware-like names to the Recycle Bin");
                }
            }
        };

        // The restore button keeps this dialog open until its own question is answered.
        var restoring = false;
        dialog.SecondaryButtonClick += async (_, a) =>
        {
            // Cancelling the click keeps the dialog open while ConfirmRestore asks its question.
            // Only a confirmed restore sets the flag and hides the dialog.
            a.Cancel = true;
            if (plan is not null && await ConfirmRestore(plan))
            {
                restoring = true;
                dialog.Hide();
            }
        };

        var chosen = await Ui.Present(dialog, true, true, Ui.Place.Middle, false,
            ContentDialogButton.Primary, open, Ui.Area(24, 16));
        // A non-primary result is either Cancel or the Hide above, and the restoring flag tells
        // the two apart.
        if (chosen != ContentDialogResult.Primary)
        {
            if (!restoring) { return Outcome.Kept; }
            // The restore itself is asked of the agent. A null reply or one that isn't Ok shows
            // why and leaves the pair paused.
            var reply = await AppState.SendAsync("restore", p.Id, null);
            if (reply is not { Ok: true })
            {
                await Ui.ShowAsync(new Dialog
                {
                    Badge = "\uE783", Tint = Ui.Orange, Title = "The files couldn't be restored",
                    Subtitle = reply?.Message ?? "NAS Sync's agent didn't answer. Is it running?",
                    Close = "",
                });
                return Outcome.Kept;
            }
            Log.Write("app", $"[{p.DisplayName}] Restore after the safety pause");
            return Outcome.Restoring;
        }
        // Allow is asked with the list id captured when this pass began. When it refuses, the code
        // checks whether a pause reason still exists.
        if (!st.Safety.Allow(hold, list))
        {
            // The changes moved on while the list was open. Another look at what's there now, not
            // a quiet close.
            if (st.Safety.PauseReason(hold) is null)
            {
                // With the pause reason gone there is nothing left to review, so the dialog closes
                // as Kept without a message.
                return Outcome.Kept;
            }
            await Ui.ShowAsync(new Dialog
            {
                Badge = "\uE783", Tint = Ui.Orange, Title = "The changes are others by now",
                Subtitle = "Files went or changed, or were put back, while this was open. Review the changes again.",
                Close = "",
            });
            return null;
        }
        Log.Write("app", $"[{p.DisplayName}] Sync Anyway after the safety pause");

        // This only runs after Allow has accepted the shown list.
        await PairMenu.SyncAfterChoiceAsync(p.Id, true, true);
        PairMenu.SayChosen(p, "syncing anyway");
        return Outcome.SyncAnyway;
    }

    // What a restore would do, asked before anything is touched.
    static async Task<bool> ConfirmRestore(RestorePlan plan)
    {
        var from = plan.SourceLabel;
        // The first three facts are always present. The rest are added only for nonzero counts, in
        // a fixed order.
        var facts = new List<(string Label, string Figure)>
        {
            ("Restore into", plan.Damaged),
            ("Copy from", $"{Capital(from)} ({plan.Source})"),
            ("Files restored", plan.Restore.ToString("N0", CultureInfo.CurrentCulture)),
        };
        // Files with ransomware-like names are counted as new files that go to the Recycle Bin.
        if (plan.Trash > 0)
        {
            facts.Add(("To the Recycle Bin", $"{StatusRules.Count(plan.Trash, "new file")} with ransomware-like names"));
        }
        if (plan.Newer > 0)
        {
            facts.Add(($"Newer on {from}",
                $"{StatusRules.Count(plan.Newer, "file")} changed there since the last sync: that version is copied"));
        }
        if (plan.Missing > 0)
        {
            facts.Add(("Left as they are", $"{StatusRules.Count(plan.Missing, "file")} not on {from}"));
        }
        // Files changed the same way in both folders are left as well.
        if (plan.Alike > 0)
        {
            // Left-alone lines share one heading: the first of them says "Left as they are", and
            // later ones say "And". With Missing 0, Alike 2 and Disks 1, the alike line is headed
            // "Left as they are" and the disk line "And".
            facts.Add((plan.Missing > 0 ? "And" : "Left as they are",
                $"{StatusRules.Count(plan.Alike, "file")} changed in the same way in both folders"));
        }
        // So are changed virtual disk files.
        if (plan.Disks > 0)
        {
            facts.Add((plan.Missing + plan.Alike > 0 ? "And" : "Left as they are",
                StatusRules.Count(plan.Disks, "changed virtual disk file")
                    + (plan.Disks == 1 ? " that is intact" : " that are intact")));
        }

        // Only the Primary button, Restore, confirms. Closing the question any other way returns
        // false, and the review dialog stays open.
        return await Ui.ShowAsync(new Dialog
        {
            Badge = "\uE7A7", Tint = Ui.Blue,
            Title = $"Restore {StatusRules.Count(plan.Restore, "file")} from {from}?",
            Subtitle = plan.Newer > 0
                ? $"They're copied back from {from}, which still has them."
                : $"They're copied back as they were after the last good sync.",
            Facts = facts,
            Points =
            [
                "Changed files are replaced; their current versions go to the Recycle Bin.",
                $"Nothing on {from} is changed.",
                "Syncing starts again once everything is back.",
            ],
            Primary = "Restore",
        }) == ContentDialogResult.Primary;
    }

    // --- The list: tiles, folders, files -----------------------------------------------------

    static readonly (string Letter, string Singular, string Theme)[] Kinds =
    [
        ("D", "Deleted", "MacRed"),
        ("M", "Changed", "MacOrange"),
        ("A", "New", "MacGreen"),
    ];

    /// <summary>
    /// One listed file: its kind letter, whether its name was flagged, and its path relative to the
    /// folder with backslash separators.
    /// </summary>
    sealed record Change(string Kind, bool Suspicious, string Rel);
    /// <summary>
    /// The counts come from the folder's "dir" line and can exceed the files listed after it. Total
    /// is what cards show and what the "first N of M" note compares against.
    /// </summary>
    sealed record Folder(string Path, int Deleted, int Changed, int Added, List<Change> Files)
    {
        public int Total => Deleted + Changed + Added;
    }

    static Grid KindIcon(string kind, double size)
    {
        // Any kind other than D or A is drawn as Changed.
        var (glyph, theme) = kind switch
        {
            "D" => ("\uE738", "MacRed"),
            "A" => ("\uE710", "MacGreen"),
            _ => ("\uE70F", "MacOrange"),
        };
        var grid = new Grid { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
        grid.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse { Fill = Mac.B(theme) });
        // The glyph is sized from the circle and rounded half to even. For a 15 circle, M gives
        // Round(7.5) = 8 and D gives Round(8.4) = 8. For a 13 circle, M gives Round(6.5) = 6 and D
        // gives Round(7.28) = 7.
        grid.Children.Add(new FontIcon
        {
            Glyph = glyph, FontSize = Math.Round(size * (kind == "M" ? 0.5 : 0.56)), FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        });
        return grid;
    }

    /// Three tiles, one per kind with its count: a click shows only that kind, a second click shows all again.
    static Grid Tiles(List<Folder> folders, Func<string> filter, Action<string> show)
    {
        var grid = new Grid { ColumnSpacing = 10 };
        var all = new List<(string Kind, string Word, Windows.UI.Color Tint, Button Card, Border Box)>();
        // Repaints every tile from the current filter, so turning one tile on also turns the one
        // that was on before off.
        void Paint()
        {
            foreach (var (kind, word, tint, button, box) in all)
            {
                var on = filter() == kind;
                box.Background = on ? Mac.Tint(tint, 0.14) : Mac.B("MacCard");
                box.BorderBrush = on ? Mac.Tint(tint, 0.5) : Mac.Wash(Edge);
                ToolTipService.SetToolTip(button, on ? "Show all files" : $"Show only {word.ToLowerInvariant()} files");
            }
        }
        for (var i = 0; i < Kinds.Length; i++)
        {
            var (kind, word, theme) = Kinds[i];
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The tile counts add up the folders' header counts, not the listed files, so a tile
            // can show more than the list holds.
            var count = folders.Sum(f => kind == "D" ? f.Deleted : kind == "M" ? f.Changed : f.Added);
            var body = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            body.Children.Add(KindIcon(kind, 15));
            var words = new StackPanel();
            words.Children.Add(Mac.Text(count.ToString("N0", CultureInfo.CurrentCulture), "MacTitle3"));
            words.Children.Add(Mac.Secondary(word, "MacCaption"));
            body.Children.Add(words);
            var box = new Border
            {
                Padding = Mac.EdgePadding(12, 8), CornerRadius = new CornerRadius(10), BorderThickness = new(1),
                Child = body,
            };
            // A kind with no files gets a dimmed, disabled tile, so it can never become the
            // filter.
            var button = new Button { Style = Ui.StyleOf("MacBareButton"), Content = box, IsEnabled = count > 0,
                Opacity = count > 0 ? 1 : 0.5, HorizontalAlignment = HorizontalAlignment.Stretch };
            AutomationProperties.SetName(button, $"{word}: {count}");
            var k = kind;
            // A click on the active kind clears the filter, and a click on any other kind selects
            // it. Paint runs after show so the colours match the new value.
            button.Click += (_, _) => { show(filter() == k ? "" : k); Paint(); };
            all.Add((kind, word, Mac.C(theme), button, box));
            Grid.SetColumn(button, i);
            grid.Children.Add(button);
        }
        Paint();
        return grid;
    }

    /// A card per folder: its name, path and file count, one row per file of the chosen kind, and a
    /// note when the list is cut short. Paints into the list the tiles filter.
    static void Fill(StackPanel list, List<Folder> folders, string filter)
    {
        // The panel is rebuilt from nothing on every filter change. shown counts rows across all
        // folders, not per folder.
        list.Children.Clear();
        var shown = 0;
        foreach (var folder in folders)
        {
            var files = folder.Files.Where(c => filter.Length == 0 || c.Kind == filter).ToList();
            // A folder with no files of the chosen kind gets no card.
            if (files.Count == 0) { continue; }
            var card = new StackPanel();
            var top = new Grid { ColumnSpacing = 8, Padding = new Thickness(14, 10, 14, 10) };
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // A path starting with two backslashes, a network share, gets a different symbol from
            // a local folder.
            top.Children.Add(Mac.Symbol(folder.Path.StartsWith("\\\\", StringComparison.Ordinal) ? "externaldrive.connected.to.line.below" : "\uE8B7",
                15, Mac.B("MacSecondaryText")));
            var words = new StackPanel { Spacing = 1 };
            words.Children.Add(Mac.Text(Pair.FolderName(folder.Path), "MacHeadline", null, true));
            words.Children.Add(Mac.Fitted(folder.Path, "MacCaption", Mac.Cut.Folder, Mac.B("MacSecondaryText"), null, false, "", true));
            Grid.SetColumn(words, 1);
            top.Children.Add(words);
            // The card's count is the folder's full total, even when a filter hides some of its
            // rows.
            var count = Mac.Secondary(StatusRules.Count(folder.Total, "file"), "MacCaption");
            count.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(count, 2);
            top.Children.Add(count);
            card.Children.Add(top);
            card.Children.Add(new Border { Height = 1, Background = Mac.B("MacStroke") });
            foreach (var c in files)
            {
                // The test happens before the increment. Once 400 rows are out, the next file
                // fails 400 >= 400 and breaks, leaving shown at 401.
                if (shown++ >= RowsShown) { break; }
                card.Children.Add(Row(c, folder.Path));
            }
            // This compares the unfiltered list with the header total, so it notes files the
            // changes file itself left out.
            if (folder.Files.Count < folder.Total)
            {
                var rest = Mac.Secondary(
                    $"Showing the first {folder.Files.Count:N0} of {folder.Total:N0} files. Open the folder to see the rest.",
                    "MacCaption", true);
                rest.Margin = new Thickness(14, 8, 14, 8);
                card.Children.Add(rest);
            }
            list.Children.Add(new Border
            {
                Background = Mac.B("MacCard"), BorderBrush = Mac.Wash(Edge), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10), Child = card,
            });
            // Once the cap is reached, the remaining folders are skipped and one closing note is
            // added.
            if (shown >= RowsShown)
            {
                list.Children.Add(Mac.Secondary($"Showing the first {RowsShown:N0} changes here.", "MacCaption"));
                return;
            }
        }
    }

    static Grid Row(Change c, string folder)
    {
        // Unknown kinds read as Changed, which matches KindIcon.
        var (word, tone) = c.Kind switch { "D" => ("Deleted", "MacRed"), "A" => ("New", "MacGreen"), _ => ("Changed", "MacOrange") };
        var theme = Mac.C(tone);
        // Combines the card's folder with the relative path, for showing the file in Explorer.
        var full = Path.Combine(folder, c.Rel);
        // A double click shows the file in File Explorer. The background brush makes the whole row
        // hit-test, not only its icons and text.
        var row = new Grid
        {
            ColumnSpacing = 10, Padding = new Thickness(14, 6, 14, 6),
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(KindIcon(c.Kind, 13));
        var words = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        var name = Mac.Fitted(Path.GetFileName(c.Rel), "MacBody", Mac.Cut.Middle, null, null, false, "", true);
        // The strikethrough is applied only when Mac.Fitted's child is a TextBlock.
        if (c.Kind == "D" && name.Child is TextBlock gone) { gone.TextDecorations = Windows.UI.Text.TextDecorations.Strikethrough; }
        words.Children.Add(name);
        // A file at the folder's root has no directory part, so it gets no second line.
        var where = Path.GetDirectoryName(c.Rel) ?? "";
        if (where.Length > 0) { words.Children.Add(Mac.Fitted(where, "MacCaption", Mac.Cut.Folder, Mac.B("MacSecondaryText"), null, false, "", false)); }
        Grid.SetColumn(words, 1);
        row.Children.Add(words);
        if (c.Suspicious)
        {
            // A red shield for a name that looks like ransomware's.
            var shield = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center };
            var stroke = Mac.ForText(Mac.C("MacRed"));
            shield.Children.Add(Mac.Icon("\uE814", 11, stroke));
            shield.Children.Add(Mac.Text("Ransomware-like name", "MacCaption", stroke, false, FontWeights.Medium));
            Grid.SetColumn(shield, 2);
            row.Children.Add(shield);
        }
        var chip = Mac.AsCapsule<Border>(new Border
        {
            Background = Mac.Tint(theme, 0.12), Padding = new Thickness(7, 2, 7, 2), VerticalAlignment = VerticalAlignment.Center,
            Child = Mac.Text(word, "MacCaption", Mac.ForText(theme), false, FontWeights.Medium),
        });
        Grid.SetColumn(chip, 3);
        row.Children.Add(chip);

        // Deleted files have no double-click action, because there is nothing left to show. Their
        // tooltip is the bare path.
        ToolTipService.SetToolTip(row, c.Kind == "D"
            ? c.Rel
            : $"{c.Rel} (double-click to show in File Explorer)");
        if (c.Kind != "D") { row.DoubleTapped += (_, _) => AppState.ShowInExplorer(full); }
        return row;
    }

    /// Reads the pause's changes file: a "dir" line per folder with its deleted, changed and new
    /// counts and its path, then one line per file with its kind, a suspicious flag and its path.
    static List<Folder> Read(string file)
    {
        var folders = new List<Folder>();
        string[] lines;
        // A missing file counts as no lines. An IOException while reading returns the empty list,
        // which the dialog shows as the list not being ready yet.
        try { lines = File.Exists(file) ? File.ReadAllLines(file) : []; }
        catch (IOException) { return folders; }
        foreach (var line in lines)
        {
            // Every line must split into exactly three tab-separated parts. Lines of any other
            // shape are skipped.
            var part = line.Split('\t');
            if (part.Length == 3 && part[0] == "dir")
            {
                var figures = part[1].Split(' ');
                // The counts are three space-separated integers: deleted, changed, new. For
                // example, "dir", "3 1 0" and the path make a folder with Total 4. A header with
                // bad counts is dropped, so the file lines after it join the previous folder.
                if (figures.Length == 3
                    && int.TryParse(figures[0], out var deleted) && int.TryParse(figures[1], out var changed)
                    && int.TryParse(figures[2], out var added))
                {
                    folders.Add(new Folder(part[2], deleted, changed, added, []));
                }
            }
            else if (part.Length == 3 && folders.Count > 0)
            {
                // A leading "./" is removed and slashes are turned into backslashes, so
                // "./sub/a.txt" becomes "sub\a.txt".
                var rel = (part[2].StartsWith("./", StringComparison.Ordinal) ? part[2][2..] : part[2]).Replace('/', '\\');
                // Only a flag of exactly "1" marks the name as suspicious.
                folders[^1].Files.Add(new Change(part[0], part[1] == "1", rel));
            }
        }
        return folders;
    }

    /// Drops a leading "the " for the restore button.
    static string Short(string label) => label.StartsWith("the ", StringComparison.Ordinal) ? label[4..] : label;
    /// <summary>
    /// Upper-cases only the first character and leaves an empty string as it is, so "the backup"
    /// becomes "The backup".
    /// </summary>
    static string Capital(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
}
