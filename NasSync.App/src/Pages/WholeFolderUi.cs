/*
 * What the App says and asks about whole folders, from Core's WholeFolders and ChosenFolder: the
 * question before a whole drive (or the drive Windows is on) is synced in a way that changes the
 * PC (SystemChoiceAsync), the question when another pair's folder is inside this one or around it
 * (NestedChoiceAsync), the note on a chosen whole folder with its two leave-out choices (NoteBox),
 * the list of what a pair always leaves out (AlwaysLeftOut), and the note on the folders Windows
 * keeps for itself that this PC's account may not read (Denied, DeniedNote).
 */
using System.Globalization;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using NasSync.Core;
using NasSync.Core.Status;
using NasSync.Core.Sync;

namespace NasSync.App.Pages;

/// <summary>The whole-folder questions and notes of the Add a Pair sheet, the pair menu and the pair's page.</summary>
internal static class WholeFolderUi
{
    /// <summary>An answer to a whole-folder question.</summary>
    public enum Choice
    {
        /// <summary>Nothing to ask, or go on as chosen.</summary>
        Go,

        /// <summary>Back up one way, to the NAS or drive, so the PC side is never changed.</summary>
        OneWay,

        /// <summary>Keep the two pairs apart: each leaves the other's folder to it.</summary>
        Apart,

        /// <summary>Don't go on.</summary>
        Cancel,
    }

    /// <summary>
    /// Asks before <paramref name="local"/>, a whole drive or the drive Windows is on, is synced in
    /// <paramref name="mode"/>, which changes the PC. Nothing is asked (Go) for another folder or a
    /// mode that only copies to the destination, or when <paramref name="oldMode"/> already did so.
    /// </summary>
    public static async Task<Choice> SystemChoiceAsync(string local, string dest, string mode, string? oldMode = null)
    {
        if (local.Length == 0 || !WholeFolders.AsksAboutSystem(local, mode)) return Choice.Go;
        if (oldMode != null && WholeFolders.AsksAboutSystem(local, oldMode)) return Choice.Go;
        var folder = await Task.Run(() => ChosenFolder.Of(local));
        var answer = await Ui.ShowAsync(new Dialog
        {
            Badge = "\uEDA2",
            Warning = true,
            Title = (folder.Kind == FolderKind.Startup ? "Sync the drive Windows is on " : "Sync the whole drive ")
                    + (PairModes.ToPcSide(mode) ? "from the " + dest + "?" : "both ways?"),
            Subtitle = folder.Note(dest) ?? "What changes on the " + dest + " would change this PC's drive too.",
            Facts = [("PC folder", local)],
            PathFacts = ["PC folder"],
            Callout = "One-way to the " + dest + " copies the drive there and never changes anything on this PC.",
            Primary = "Back Up One-Way",
            Secondary = PairModes.ToPcSide(mode) ? "Sync from the " + dest : "Sync Both Ways",
            SecondaryPlace = Ui.Place.Left,
        });
        return answer switch
        {
            ContentDialogResult.Primary => Choice.OneWay,
            ContentDialogResult.Secondary => Choice.Go,
            _ => Choice.Cancel,
        };
    }

    /// <summary>
    /// Asks what to do when other pairs' folders are inside the new pair's folder or around it:
    /// keep them apart (each pair leaves the other's folder to it), back up one way where that
    /// helps, or cancel. <paramref name="problem"/> is what PairClash says of it.
    /// </summary>
    public static async Task<Choice> NestedChoiceAsync(Apart apart, Pair pending, string dest, string? problem)
    {
        var others = apart.Clashes.Select(c => c.Other.DisplayName + ": " + (c.Inner ? "inside this folder, at " : "around it, at ")
            + (c.At.Length > 0 ? c.At : c.Rel)).ToList();
        var answer = await Ui.ShowAsync(new Dialog
        {
            Badge = "\uE8B7",
            Tint = Ui.Orange,
            Title = apart.Clashes.Count == 1 ? "Another pair syncs part of this folder" : apart.Clashes.Count.ToString("N0", CultureInfo.CurrentCulture) + " other pairs sync parts of this folder",
            Subtitle = problem ?? "Two pairs that sync the same files would copy each other's changes back and forth.",
            List = others,
            ListTitle = "Pairs",
            ListWraps = true,
            Callout = "Keeping them apart leaves each pair's folder to that pair: " + pending.DisplayName
                      + " doesn't sync it, and nothing is synced twice."
                      + (apart.Spills(pending) ? " Fill & Spill goes on for each pair's own files." : ""),
            Primary = "Keep Them Apart",
            Secondary = apart.OneWayHelps ? "Back Up One-Way to the " + dest : null,
            SecondaryPlace = Ui.Place.Left,
        });
        return answer switch
        {
            ContentDialogResult.Primary => Choice.Apart,
            ContentDialogResult.Secondary => Choice.OneWay,
            _ => Choice.Cancel,
        };
    }

    /// <summary>
    /// The note under a chosen whole folder: what it is and what is left out, with the two choices
    /// of leaving out its caches and, where the sync changes the PC, its programs' folders. Each
    /// choice is given as its current state and what to do when it changes.
    /// </summary>
    public static UIElement NoteBox(ChosenFolder folder, string dest, bool changesPc,
        (bool On, Action<bool> Set) caches, (bool On, Action<bool> Set) programs)
    {
        var stack = new StackPanel { Spacing = 8 };
        if (folder.Note(dest) is { } note) stack.Children.Add(Mac.Text(note, "MacCallout", null, true));
        if (folder.Caches.Count > 0)
        {
            stack.Children.Add(Mac.CheckBox("Leave out caches (" + folder.Caches.Count.ToString("N0", CultureInfo.CurrentCulture) + " folders of temporary files)",
                caches.On, caches.Set, "WholeFolderCaches", true,
                "Browsers and Windows remake these by themselves; syncing them only costs time and space."));
        }
        if (folder.Programs.Count > 0)
        {
            stack.Children.Add(Mac.CheckBox("Leave out programs' own folders (" + string.Join(", ", folder.Programs.Select(Shown)) + ")",
                programs.On, programs.Set, "WholeFolderPrograms", true,
                changesPc
                    ? "Programs keep files here that they change all the time. Syncing them back to this PC can break the programs."
                    : "Programs keep files here that they change all the time; backing them up one way is safe, but rarely useful."));
        }
        if (folder.PartlyClosed)
            stack.Children.Add(Mac.Secondary("What this PC's account may not read stays out of the sync.", "MacCaption", true));
        var box = Mac.TintBox(stack, folder.StartsOneWay ? Ui.Orange : Ui.Blue, 12, 10);
        AutomationProperties.SetAutomationId(box, "WholeFolderNote");
        return box;
    }

    /// <summary>
    /// What the pair always leaves out, whatever its exclusions: the App's own files, those Windows
    /// keeps open, a drive's system entries, drives mounted inside it and the notes vault.
    /// </summary>
    public static UIElement AlwaysLeftOut(Pair p)
    {
        var panel = new StackPanel { Spacing = 6, Margin = new Thickness(0, 14, 0, 0) };
        var leftOut = WholeFolders.LeftOut(p.Local, p.Nas, AppState.Current.Settings.Notes.Vault);
        if (leftOut.Count == 0)
        {
            panel.Visibility = Visibility.Collapsed;
            return panel;
        }
        panel.Children.Add(Mac.Text("Always left out", "MacHeadline"));
        panel.Children.Add(Mac.Secondary("NAS Sync never syncs these, whatever the exclusions say.", "MacCaption", true));
        var list = new StackPanel { Spacing = 3 };
        foreach (var l in leftOut)
        {
            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(Mac.Fitted(l.Shown, "MacCallout", Mac.Cut.Folder));
            var why = Mac.Secondary(Why(l.Why), "MacCaption");
            Grid.SetColumn(why, 1);
            row.Children.Add(why);
            list.Children.Add(row);
        }
        panel.Children.Add(Mac.GroupBox(new ScrollViewer { Content = list, MaxHeight = 160, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, 8));
        AutomationProperties.SetAutomationId(panel, "AlwaysLeftOut");
        return panel;
    }

    /// <summary>
    /// How many of the folders Windows and programs keep for themselves inside the pair's folder
    /// its last sync couldn't read: this PC's account may not.
    /// </summary>
    public static int Denied(Pair p) => DeniedPaths(p).Count;

    /// <summary>
    /// The note on those folders: they can't be read, so the sync says so each time; excluding
    /// them ends that.
    /// </summary>
    public static UIElement DeniedNote(Pair p, int count, Action changed)
    {
        var stack = new StackPanel { Spacing = 8 };
        var head = Mac.Text(count == 1 ? "A folder Windows keeps for itself can't be read"
            : count.ToString("N0", CultureInfo.CurrentCulture) + " folders Windows keeps for itself can't be read", "MacCallout");
        head.FontWeight = FontWeights.SemiBold;
        stack.Children.Add(head);
        stack.Children.Add(Mac.Secondary("This PC's account may not read " + (count == 1 ? "it" : "them")
            + ", so every sync of " + p.DisplayName + " says so. Nothing in " + (count == 1 ? "it" : "them")
            + " is yours to sync: excluding " + (count == 1 ? "it" : "them") + " ends that.", "MacCallout", true));
        var exclude = Mac.Button(count == 1 ? "Exclude It" : "Exclude Them", () => _ = ExcludeDeniedAsync(p, changed), "MacButton");
        exclude.HorizontalAlignment = HorizontalAlignment.Right;
        AutomationProperties.SetAutomationId(exclude, "ExcludeDenied");
        stack.Children.Add(exclude);
        var box = Mac.TintBox(stack, Ui.Orange, 12, 10);
        AutomationProperties.SetAutomationId(box, "DeniedNote");
        return box;
    }

    /// <summary>Adds the unreadable system folders to the pair's exclusions.</summary>
    private static async Task ExcludeDeniedAsync(Pair p, Action changed)
    {
        var paths = DeniedPaths(p);
        if (paths.Count == 0) return;
        var add = paths.Select(DefaultIgnores.ExactPattern).ToList();
        await PairMenu.ChangeAsync(p, q => q.Excludes.AddRange(add.Where(a => !q.Excludes.Contains(a, StringComparer.OrdinalIgnoreCase))),
            StatusRules.Count(add.Count, "unreadable system folder") + " excluded", changed);
        FileSyncPage.Tell(p.DisplayName + ": " + Resolve.CountItems(add.Count) + " excluded. Nothing was deleted.");
    }

    /// <summary>
    /// The folders the pair's issues say couldn't be read that lie in the quiet areas (what Windows
    /// and programs keep) of its PC folder, as paths inside the pair.
    /// </summary>
    private static List<string> DeniedPaths(Pair p)
    {
        if (p.Local.Length == 0) return [];
        var quiet = WholeFolders.QuietAreas(p.Local);
        if (quiet.Count == 0) return [];
        return AppState.Current.Files.Issues(p.Id)
            .Where(i => Attention.Kind(i) is "denied" or "unread")
            .Select(i => PathSync.Key(i.Path))
            .Where(k => quiet.Any(q => k == q || k.StartsWith(q + "/", StringComparison.Ordinal)))
            .Distinct(StringComparer.Ordinal)
            .Where(k => !p.Excludes.Contains(DefaultIgnores.ExactPattern(k), StringComparer.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>Why a place is left out, in a few words.</summary>
    private static string Why(LeftOutWhy why) => why switch
    {
        LeftOutWhy.Own => "NAS Sync's own files",
        LeftOutWhy.System => "kept by Windows",
        LeftOutWhy.Mount => "another drive",
        LeftOutWhy.Notes => "left to Notes Sync",
        _ => "",
    };

    /// <summary>An exclusion as shown: without its leading "./", with backslashes.</summary>
    private static string Shown(string exclusion) =>
        (exclusion.StartsWith("./", StringComparison.Ordinal) ? exclusion[2..] : exclusion).Replace('/', '\\');
}
