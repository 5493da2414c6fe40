/*
 * Shows a pair's saved earlier file versions in one modal dialog: a searchable file list on the
 * left and, for the selected file, one card per saved version with compare, restore, explorer and
 * delete actions. ShowAsync builds the window and keeps its state in local variables shared by
 * nested functions: Look reloads versions off the UI thread, Rebuild filters and groups them into
 * the list, and Show fills the cards for the selected file. Card buttons work through callbacks
 * that restore, delete or mark a version for comparing. Comparing closes the dialog, runs a merge
 * or side-by-side view, then reopens the dialog, whose Opened handler reloads the list.
 */
using NasSync.Core;
using NasSync.Core.Agent;
using NasSync.Core.Merge;
using NasSync.Core.Nas;
using NasSync.Core.Sync;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace NasSync.App.Pages;

/// <summary>
/// Version History: the saved earlier versions of everything that has been replaced or deleted, with the files on
/// the left, the selected file's saved versions on the right, and a search box above. Each saved version can be
/// compared with the current file, restored, or deleted.
/// </summary>
public static class VersionHistoryDialog
{
    /// <summary>
    /// Built only by Rebuild from one group of versions, so Versions is never empty and is ordered
    /// newest save first; Exists is false when the path is in the deleted set from the last Look.
    /// </summary>
    sealed record FileVersions(string Rel, List<SavedVersion> Versions, bool Exists);

    /// <summary>One row in the file list: a status glyph, the file name with its folder under it, and the number
    /// of saved versions, with a Deleted tag before it when the file is gone.</summary>
    static MacListRow FileRow(FileVersions f)
    {
        // Three columns: a fixed-width status glyph, the name and folder taking the remaining
        // width, and the tag and count sized to their content.
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new() { Width = new(16) });
        row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var status = Mac.Icon(f.Exists ? "\uE8A5" : "\uE74D", 15,
            f.Exists ? Mac.B("MacSecondaryText") : Mac.B("MacOrange"));
        status.HorizontalAlignment = HorizontalAlignment.Center;
        row.Children.Add(status);
        var names = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        var name = Mac.Text(Path.GetFileName(f.Rel), "MacBody");
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        names.Children.Add(name);
        var folder = Path.GetDirectoryName(f.Rel);
        // A file at the pair's top level has an empty folder from GetDirectoryName, so it is
        // labelled "Top level" instead of showing a blank line.
        names.Children.Add(Mac.PathLines(string.IsNullOrEmpty(folder) ? "Top level" : folder,
            "MacCaption", Mac.B("MacSecondaryText"), "", "", "", 1, true));
        Grid.SetColumn(names, 1);
        row.Children.Add(names);
        var history = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center };
        if (!f.Exists)
            history.Children.Add(Mac.AsCapsule(new Border { Background = Mac.Tint(Mac.C("MacOrange"), 0.15),
                Padding = new Thickness(5, 1, 5, 1), VerticalAlignment = VerticalAlignment.Center, Child = Mac.Text("Deleted", "MacCaption") }));
        history.Children.Add(Mac.Secondary(f.Versions.Count.ToString(System.Globalization.CultureInfo.CurrentCulture), "MacCaption"));
        Grid.SetColumn(history, 2);
        row.Children.Add(history);
        return new MacListRow(row, 30, 38);
    }

    /// <summary>One saved version, as its own card: when it was saved and how big it is, then Compare and Restore
    /// (Replace Current File or Restore as a Copy) while the file still exists, or just Restore when it was
    /// deleted, Show in File Explorer, and Delete.</summary>
    static Border VersionCard(FileVersions f, SavedVersion v, string current, Action compare,
        Func<bool, Task> restore, Func<Task> delete)
    {
        var card = new Grid { ColumnSpacing = 8 };
        card.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        card.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var info = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        var when = Mac.When(v.ModifiedUtc);
        info.Children.Add(Mac.Text(when, "MacCallout", null, false, FontWeights.Medium));
        // N of 0 marks the most recent saved version; any other N is shown as its number, e.g. N 3
        // reads "older version 3".
        info.Children.Add(Mac.Secondary(ConflictsDialog.Size(v.Bytes) + " · " + (v.N == 0
            ? "most recent saved version" : "older version " + v.N), "MacCaption"));
        card.Children.Add(info);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center };
        var name = Path.GetFileName(f.Rel);
        // Asks for confirmation first and calls the restore callback only when the primary button
        // is chosen; the listed points change with the mode, and a deleted file being restored in
        // place gets no Recycle Bin line because there is no current file to move.
        async Task Restore(bool asCopy)
        {
            var points = new List<string>();
            if (asCopy) points.Add("It's put next to the current file, with the date in its name.");
            else if (f.Exists) points.Add("The current file goes to the Recycle Bin.");
            points.Add("The next sync copies it to the other side.");
            if (await Ui.ShowAsync(new Dialog
            {
                Badge = "\uE81C", Tint = Ui.Blue,
                Title = asCopy ? "Restore " + name + " as a copy?" : "Restore " + name + "?",
                Subtitle = asCopy ? "The current file isn't changed." : "The saved version replaces the current file.",
                Facts = [("Version from", when), ("File", name)],
                Points = points,
                Primary = asCopy ? "Restore as Copy" : "Restore"
            }) != ContentDialogResult.Primary) return;
            await restore(asCopy);
        }
        if (f.Exists)
        {
            var compareButton = Mac.Button("Compare…", compare);
            var tip = new ToolTip { Content = "See this version next to the current file" };
            tip.Opened += async (_, __) =>
            {
                // Checked each time the tooltip opens and run with Task.Run so both files are
                // examined off the UI thread; the text then says whether Compare will open the
                // merge view or the side-by-side view.
                var mergeable = await Task.Run(() => TextMerge.MergesByLine(v.Stored, current));
                tip.Content = mergeable
                    ? "See the differences with the current file and choose, change by change, which to keep"
                    : "See this version next to the current file, then keep either one or both";
            };
            ToolTipService.SetToolTip(compareButton, tip);
            AutomationProperties.SetAutomationId(compareButton, "VersionCompare");
            actions.Children.Add(compareButton);
            // The two ways back: put this version where the file is now, or back as a copy with the
            // version's date in the name, so the current file isn't replaced.
            var replace = Mac.Item("Replace Current File", () => _ = Restore(false));
            AutomationProperties.SetAutomationId(replace, "VersionReplace");
            var asCopy = Mac.Item("Restore as a Copy", () => _ = Restore(true));
            AutomationProperties.SetAutomationId(asCopy, "VersionAsCopy");
            var restoreButton = Mac.PullDown("Restore", [replace, asCopy],
                "Replace the current file, or put this version next to it");
            AutomationProperties.SetAutomationId(restoreButton, "VersionRestore");
            actions.Children.Add(restoreButton);
        }
        else
        {
            var restoreButton = Mac.Button("Restore", () => _ = Restore(false), "MacProminentButton");
            AutomationProperties.SetAutomationId(restoreButton, "VersionRestore");
            actions.Children.Add(restoreButton);
        }
        // Deleted files get the folder-walk path below, so the button still works after the file's
        // own folder has gone.
        var explorer = Mac.IconButton("\uE8B7", f.Exists
            ? "Show in File Explorer: opens the folder with the current file"
            : "Show in File Explorer: opens the folder the file was in", async () => await Task.Run(() =>
        {
            // The current file when there is one; otherwise the nearest folder above it that still exists.
            if (File.Exists(current)) AppState.ShowInExplorer(current);
            else
            {
                // Climbs one level at a time until a folder exists, e.g. for a missing
                // D:\Work\Old\a.txt with Old gone it opens D:\Work; if no ancestor exists, folder
                // ends as null and nothing opens.
                var folder = Path.GetDirectoryName(current);
                while (folder != null && !Directory.Exists(folder)) folder = Path.GetDirectoryName(folder);
                if (folder != null) AppState.OpenFolder(folder);
            }
        }));
        AutomationProperties.SetName(explorer, "Show in File Explorer");
        actions.Children.Add(explorer);
        var trash = Mac.IconButton("\uE74D", "Delete this saved version (it goes to the Recycle Bin)", async () =>
        {
            if (await Ui.ShowAsync(new Dialog
            {
                Badge = "\uE74D", Tint = Ui.Red,
                Title = "Delete this saved version of " + name + "?",
                Subtitle = "It's removed from Version History.",
                Facts = [("Version from", when)],
                Points = ["It's moved to the Recycle Bin, so you can still get it back from there.",
                    "Your current file isn't touched."],
                Primary = "Delete Version", Destructive = true
            }) != ContentDialogResult.Primary) return;
            await delete();
        });
        AutomationProperties.SetName(trash, "Delete this saved version");
        AutomationProperties.SetAutomationId(trash, "VersionDelete");
        actions.Children.Add(trash);
        // Keeps focus where it was when a card's buttons are clicked, instead of moving it onto
        // the button.
        foreach (var control in actions.Children.OfType<Control>()) control.AllowFocusOnInteraction = false;
        Grid.SetColumn(actions, 1);
        card.Children.Add(actions);
        return new Border { Background = Mac.B("MacCard"), CornerRadius = new CornerRadius(8), Padding = new Thickness(10), Child = card };
    }

    public static async Task ShowAsync(Pair p)
    {
        // Looking at saved copies needs Pro.
        var keepDays = AppState.Current.Settings.Safety.VersionsDays;
        // Basic users only get the upgrade prompt with the keep period in it; nothing below runs
        // for them.
        if (AppState.Current.Basic)
        {
            await LicenseUi.NeedsProAsync("Version History", $"Basic keeps saving earlier versions for {keepDays} days. Browsing, comparing, merging and restoring them need Pro.");
            return;
        }
        var history = VersionHistory.Default;
        var all = new List<SavedVersion>();
        var deleted = new HashSet<string>();
        // A generation counter for Look: each call takes the next number, and a call whose number
        // is no longer the latest drops its results, so an older, slower reload can't overwrite a
        // newer one.
        var looks = 0;
        List<FileVersions> files = [];
        string? selected = null;
        // Set by a card's Compare button just before the dialog hides; the loop at the end reads
        // it to tell Compare apart from Done.
        SavedVersion? comparing = null;
        // Starts as an empty string so Look shows the count until Tell first sets a message; after
        // that the message stays in the footer through later reloads.
        string? said = "";                      // the last merge or restore message
        var counted = "";                       // the count and total, for when nothing was done this time
        var search = new TextBox { PlaceholderText = "Search file names", Margin = new Thickness(-1) };
        AutomationProperties.SetName(search, "Search file names");
        var list = new ListView { SelectionMode = ListViewSelectionMode.Single, Width = 280 };
        MacList.Attach(list);
        AutomationProperties.SetAutomationId(list, "VersionFiles");
        AutomationProperties.SetName(list, "Files with saved versions");
        var detail = new StackPanel { Spacing = 10 };
        // A left-aligned message at the bottom of the window, like the other dialogs'.
        var footer = Mac.Secondary("", "MacCallout");
        footer.TextTrimming = TextTrimming.CharacterEllipsis;
        footer.MaxWidth = 700;                 // wide enough for a restore message with a full path in it
        AutomationProperties.SetAutomationId(footer, "VersionMessage");
        var empty = new TextBlock { Text = "Loading…", HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 520,
            TextAlignment = TextAlignment.Center, Style = Ui.StyleOf("SecondaryText") };
        var detailScroll = new ScrollViewer { Content = detail, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(10, 0, 12, 0) };
        var panes = new Grid { MinHeight = 200 };
        panes.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        panes.ColumnDefinitions.Add(new() { Width = new GridLength(1) });
        panes.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        panes.Children.Add(list);
        var divider = new Border { Background = Mac.B("MacStroke") };
        Grid.SetColumn(divider, 1);
        panes.Children.Add(divider);
        Grid.SetColumn(detailScroll, 2);
        panes.Children.Add(detailScroll);
        Grid.SetColumnSpan(empty, 3);
        panes.Children.Add(empty);
        var panel = new Grid { RowSpacing = 14, Width = 836,
            Height = Math.Max(340, Math.Min(600, (Ui.DialogRoot?.Size.Height ?? 632) - 32) - 82) };
        // Each call appends a row and puts the element in it, so the order of calls sets the order
        // of rows top to bottom; only the panes row stretches.
        void Row(FrameworkElement e, bool fill = false)
        {
            panel.RowDefinitions.Add(new() { Height = fill ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            Grid.SetRow(e, panel.RowDefinitions.Count - 1);
            panel.Children.Add(e);
        }
        Row(new StackPanel { Spacing = 3,
            Children = { Mac.Text("Version History: " + p.DisplayName, "MacTitle2", null, true),
            Mac.Secondary($"Before a sync replaces or deletes a file, NAS Sync keeps the old copy for {keepDays} days, " +
                "up to 11 copies of each file. Restore puts one back; the next sync " +
                "copies it to the other side.", "MacCallout", true) } });
        if (!history.HasRoom)
            Row(Ui.WarnBox("This PC's disk is nearly full. No new versions are being kept until there's more room. " +
                "Older versions are removed first to make room."));
        Row(search);
        Row(panes, fill: true);
        var dialog = new ContentDialog { Content = panel, CloseButtonText = "Done", DefaultButton = ContentDialogButton.Close,
            XamlRoot = Ui.DialogRoot, RequestedTheme = Ui.Theme };
        // Wide enough for the file list and a version card side by side.
        dialog.Resources["ContentDialogMaxWidth"] = 881d;
        dialog.Resources["ContentDialogMaxHeight"] = 900d;
        // Looks the pair up again by id and replaces the captured pair with the fresh copy, so
        // later steps use its current settings; when the pair is gone it puts a message in the
        // footer and returns false, and callers then stop.
        bool Usable()
        {
            var fresh = Resolving.Find(p.Id);
            if (fresh == null)
            {
                Tell(new VersionOutcome(false, "This pair isn't there any more, so nothing was changed."));
                return false;
            }
            p = fresh;
            return true;
        }
        // Writing said as well as the footer keeps this message on screen after the reload that
        // usually follows.
        void Tell(VersionOutcome o) => footer.Text = said = o.Message;
        async Task<bool> Restore(SavedVersion v, bool asCopy)
        {
            if (!Usable()) return false;
            // Copied to a local so the background work uses the pair as it was when the restore
            // started, even if p is replaced meanwhile.
            var q = p;
            var drives = AppState.Current.Files;    // the drives' letters, read on the UI thread
            var outcome = await Task.Run(() => history.Restore(q, v.Stored, asCopy, files: drives));
            Tell(outcome);
            // Only a successful restore asks for an immediate sync of this pair; the result is
            // returned so the card callback knows whether to reload.
            if (outcome.Done) await AppState.SendAsync("sync-now", q.Id);
            return outcome.Done;
        }
        async Task Look()
        {
            var look = ++looks;
            // Falls back to the pair already held when the lookup finds nothing, so the dialog can
            // still list versions for a pair that was removed.
            p = Resolving.Find(p.Id) ?? p;
            var q = p;
            var nas = AppState.Current.Settings.Nas;
            var (found, gone) = await Task.Run(() =>
            {
                var sizes = history.List(q.Id);
                // Which files are deleted is only worked out when ShareKeeper allows looking at
                // the pair's restore location; otherwise the set stays empty and every file is
                // shown as still existing.
                var removed = NasSync.Core.Nas.ShareKeeper.MayLook(nas, VersionHistory.RestoreRoot(q),
                    new WindowsNet())
                    ? VersionHistory.Deleted(q, sizes.Select(v => v.Rel)) : new HashSet<string>();
                return (sizes, removed);
            });
            if (look != looks) return;
            deleted = gone;
            all = found;
            var bytes = all.Sum(v => v.Bytes);
            // Formatted like "12 saved versions · 3.4 MB" and kept for the footer whenever there
            // is no restore or merge message.
            counted = StatusRules.Count(all.Count, "saved version") + " · " + ConflictsDialog.Size(bytes);
            footer.Text = said is { Length: > 0 } ? said : counted;
            Rebuild();
        }
        void Rebuild()
        {
            var words = search.Text.Trim();
            // Matches the search text anywhere in the relative path, folder included and ignoring
            // case, then groups by path ignoring case; within a file, ties on save time put the
            // lower N first, and files are ordered by their newest save.
            files = all.Where(v => words.Length == 0
                    || v.Rel.Contains(words, StringComparison.OrdinalIgnoreCase))
                .GroupBy(v => v.Rel, StringComparer.OrdinalIgnoreCase)
                .Select(g => new FileVersions(g.Key, g.OrderByDescending(v => v.SavedUtc).ThenBy(v => v.N).ToList(),
                    !deleted.Contains(g.Key)))
                .OrderByDescending(f => f.Versions[0].SavedUtc).ToList();
            // Rebuilt from scratch each time, so the item count always matches files and each
            // item's Tag points at its current FileVersions.
            list.Items.Clear();
            foreach (var f in files)
            {
                var item = new ListViewItem { Content = FileRow(f), Tag = f };
                AutomationProperties.SetName(item, Path.GetFileName(f.Rel) + ", " + (f.Exists ? "" : "deleted, ")
                    + StatusRules.Count(f.Versions.Count, "version"));
                list.Items.Add(item);
            }
            var noMatch = files.Count == 0;
            // Only shown when no file is listed: the first text when nothing is saved at all, the
            // second when saved versions exist but the search hides all of them.
            empty.Text = all.Count == 0
                ? "No saved versions yet. They appear here after a sync replaces or deletes a file."
                : "No file names match the search.";
            empty.Visibility = noMatch ? Visibility.Visible : Visibility.Collapsed;
            list.Visibility = detailScroll.Visibility = noMatch ? Visibility.Collapsed : Visibility.Visible;
            if (!noMatch)
                list.SelectedIndex = Math.Max(0, files.FindIndex(f => f.Rel.Equals(selected, StringComparison.OrdinalIgnoreCase)));
        }
        void Show(FileVersions f)
        {
            // Remembered so Rebuild can reselect this file after a search change or reload.
            selected = f.Rel;
            detail.Children.Clear();
            detail.Children.Add(Mac.PathLines(f.Rel, "MacHeadline", null, "", "", "", 2, true));
            var current = VersionHistory.CurrentPath(p, f.Rel);
            detail.Children.Add(Mac.Secondary(f.Exists
                ? "Compare shows a version next to the current file (text files difference by difference, so you " +
                  "can merge). Restore replaces the current file (it goes to the Recycle Bin), or keeps both, " +
                  "with the version's date in the copy's name."
                : "This file was deleted. Restoring brings it back.", "MacCaption", true));
            var cards = new StackPanel { Spacing = 8 };
            detail.Children.Add(cards);
            foreach (var v in f.Versions)
                cards.Children.Add(VersionCard(f, v, current, () =>
                {
                    comparing = v;
                    dialog.Hide();
                }, async asCopy =>
                {
                    // Reloads only after a successful restore; a cancelled or failed one leaves
                    // the list as it was.
                    if (await Restore(v, asCopy)) await Look();
                }, async () =>
                {
                    // Delete returns null on success or an error message; either way the list is
                    // reloaded afterwards.
                    var error = await Task.Run(() => history.Delete(p.Id, v.Stored));
                    Tell(error is null
                        ? new VersionOutcome(true, "Deleted that version. It's in the Recycle Bin.")
                        : new VersionOutcome(false, error));
                    await Look();
                }));
        }
        list.SelectionChanged += (_, _) =>
        {
            if (list.SelectedItem is ListViewItem { Tag: FileVersions f }) Show(f);
        };
        search.TextChanged += (_, _) => Rebuild();
        // Runs every time the dialog is shown, including each reopening by the loop below, so the
        // list reflects what a merge or restore changed.
        dialog.Opened += async (_, _) => await Look();
        Ui.Look(dialog, footer: footer, area: Ui.Area(22, 14), command: Ui.Command(22));
        // Each pass shows the dialog once; it ends when the dialog closes without a version chosen
        // for comparing, and every other path reopens it with the result in the footer.
        while (true)
        {
            // Cleared before each showing so closing with Done leaves it null and ends the loop.
            comparing = null;
            await dialog.ShowAsync();
            if (comparing is not { } v) break;
            if (!Usable()) continue;
            var q = p;
            var drives = AppState.Current.Files;
            // A non-null result is a message explaining why the compare can't go ahead; it is
            // shown in the reopened dialog instead.
            if (await Task.Run(() => VersionHistory.OffItsDrive(q, drives)) is { } missing)
            {
                Tell(new VersionOutcome(false, missing));
                continue;
            }
            var current = VersionHistory.CurrentPath(p, v.Rel);
            // Text files that merge line by line open in the merge view; the rest are compared side by side.
            var mergeable = await Task.Run(() => TextMerge.MergesByLine(v.Stored, current));
            if (mergeable)
            {
                var merged = await MergeDialog.ShowAsync(v.Stored, v.ModifiedUtc, current, false);
                // A null result means the user backed out of the merge, so the list is shown again
                // with no message.
                if (merged is null) continue;               // Back: the list again
                Tell(new VersionOutcome(true, merged));
                await AppState.SendAsync("sync-now", p.Id);
                continue;
            }
            // The two are shown side by side, to keep either one or both.
            var choice = await CompareDialog.ShowAsync(v, current);
            if (choice == CompareDialog.Choice.Close) continue;
            // Keep Both restores the saved version as a copy beside the current file; any other
            // choice but Close replaces the current file with it.
            await Restore(v, asCopy: choice == CompareDialog.Choice.KeepBoth);
        }
    }
}
