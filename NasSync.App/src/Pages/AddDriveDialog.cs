/*
 * Shows a modal dialog listing attached drives that aren't already chosen and rebuilds that list
 * on a three-second dispatcher timer while the dialog is open. Refresh reads the drives on a
 * worker thread, drops the ones that match saved choices, removes duplicates and passes the result
 * to Fill. Fill trims the ticked set and rebuilds the checkbox rows only when they would change.
 * The checkboxes write to the shared picked set, and Enable keeps the Add button in step with it.
 * The Add handler saves the new choices, logs them, asks for a drive check and stores the note
 * that ShowAsync returns once the dialog closes.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Windows.UI;
using NasSync.Core;
using WThickness = Microsoft.UI.Xaml.Thickness;

namespace NasSync.App.Pages;

/// <summary>The Drive Mount "Add a Drive" dialog: pick any attached drive to always sync. The list is live, so a drive that gets plugged in while the dialog is open appears on its own, and one that's locked (so it can't be read yet) shows up too, greyed out until you unlock it.</summary>
internal static class AddDriveDialog
{
    /// <summary>Shows the dialog. Returns a note to show under the Drive Mount list (what was added, or that nothing new was), or null when it was cancelled.</summary>
    public static async Task<string?> ShowAsync()
    {
        // Holds the serials of the ticked drives, ignoring case. The set outlives row rebuilds, so
        // a rebuilt row gets its tick back through IsChecked.
        var picked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new StackPanel { Spacing = 10, Padding = new WThickness(0, 4, 0, 4) };
        // The spinner, the empty notice and this scroller share one grid cell. The spinner shows
        // until the first Fill, and after that exactly one of the other two is visible.
        var scroll = new ScrollViewer { Content = list, MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Visibility = Visibility.Collapsed };
        var spinner = Mac.Spinner();
        spinner.HorizontalAlignment = HorizontalAlignment.Center;
        spinner.VerticalAlignment = VerticalAlignment.Center;
        var empty = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
        var plug = Shapes.DriveOutlinePlus(34, Mac.B("MacSecondaryText"));
        plug.HorizontalAlignment = HorizontalAlignment.Center;
        empty.Children.Add(plug);
        var none = Mac.Text("No other drive is connected", "MacHeadline");
        none.HorizontalAlignment = HorizontalAlignment.Center;
        empty.Children.Add(none);
        var hint = Mac.Secondary("Plug one in (USB, Thunderbolt or an SD card) and it shows here.");
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        empty.Children.Add(hint);
        var body = new Grid { MinHeight = 140 };
        body.Children.Add(spinner);
        body.Children.Add(empty);
        body.Children.Add(scroll);

        var content = new StackPanel { Spacing = 12, Width = 480 };
        var head = new Grid { ColumnSpacing = 12 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.Children.Add(Mac.Feature("VolumeMount", 40));
        var headings = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        headings.Children.Add(Mac.Text("Add a Drive", "MacTitle2"));
        headings.Children.Add(Mac.Secondary("Drives attached to this PC"));
        Grid.SetColumn(headings, 1);
        head.Children.Add(headings);
        content.Children.Add(head);
        content.Children.Add(Mac.Secondary("NAS Sync looks after each drive you choose whenever it's connected, whatever letter Windows gives it: it syncs the File Sync pairs on it as soon as it's back, and tells you when one is locked or has no letter, reports a hardware problem or runs short of space.", "MacBody", true));
        content.Children.Add(body);
        // A spinner stands next to the "Add" button while the add happens, so a drive whose file index has to be scanned (several seconds for a big one) doesn't end the dialog in silence: the button alone read as a fast no-op.
        var adding = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Center };
        adding.Children.Add(Mac.Spinner(14));
        adding.Children.Add(Mac.Secondary("Adding…"));

        var dialog = new ContentDialog
        {
            Content = content,
            PrimaryButtonText = "Add",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = false,
            XamlRoot = Ui.DialogRoot,
            RequestedTheme = Ui.Theme,
        };
        dialog.Resources["ContentDialogMaxWidth"] = 521d;
        AutomationProperties.SetName(dialog, "Add a Drive");
        // looking stops refreshes from overlapping. said stays null unless Add runs to the end, so
        // a cancel returns null. shown starts as a value no key can equal: a non-empty key always
        // contains '|' and an empty list gives "". That means the first Fill always builds. avail
        // is the list the rows were built from.
        var looking = false;
        string? said = null;
        string? shown = "\0";
        var avail = new List<AttachedDrive>();

        void Enable()
        {
            // For example, two ticks give "Add 2 Drives", while one tick gives "Add". The button
            // stays disabled while the "Adding…" spinner is visible, so a second click can't start
            // another add.
            dialog.PrimaryButtonText = picked.Count > 1 ? $"Add {picked.Count} Drives" : "Add";
            dialog.IsPrimaryButtonEnabled = picked.Count > 0 && adding.Visibility == Visibility.Collapsed;
        }

        CheckBox Row(AttachedDrive a)
        {
            var labels = new Grid { ColumnSpacing = 8 };
            labels.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
            labels.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var icon = Shapes.DriveOutline(17, Mac.B("MacSecondaryText"));
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            icon.VerticalAlignment = VerticalAlignment.Center;
            labels.Children.Add(icon);
            var texts = new StackPanel { Spacing = 1 };
            texts.Children.Add(Mac.Text(a.Name, "MacBody", null, false, FontWeights.Medium));
            texts.Children.Add(Mac.Secondary(Caption(a), "MacCaption", wrap: true));
            Grid.SetColumn(texts, 1);
            labels.Children.Add(texts);
            // Unreadable drives can't be picked until they're unlocked: the row still appears so the user knows the drive is there.
            var row = new CheckBox
            {
                Content = labels,
                IsChecked = a.Id.Length > 0 && picked.Contains(a.Id),
                IsEnabled = a.Id.Length > 0,
                MinWidth = 0,
                VerticalContentAlignment = VerticalAlignment.Center,
            };
            // IsChecked is set in the initializer before these handlers are attached, so a rebuilt
            // row doesn't fire Checked. Rows with an empty Id are disabled, so an empty Id never
            // reaches picked.
            row.Checked += (_, _) => { picked.Add(a.Id); Enable(); };
            row.Unchecked += (_, _) => { picked.Remove(a.Id); Enable(); };
            AutomationProperties.SetName(row, a.Name);
            // The automation id falls back to the volume when there is no serial, so a locked row
            // still gets its own id.
            AutomationProperties.SetAutomationId(row, "AddDrive-" + (a.Id.Length > 0 ? a.Id : a.Volume));
            return row;
        }

        void Fill(List<AttachedDrive> fresh)
        {
            // Drops ticks for drives that vanished or lost their serial. For example, picked {A,
            // B} with only A still present becomes {A}. If nothing ticked remains, Enable then
            // disables Add.
            picked.IntersectWith(fresh.Where(a => a.Id.Length > 0).Select(a => a.Id));
            // Only rebuild the rows when the list of drives actually changed: this runs on every poll.
            var key = string.Join("\n", fresh.Select(a => $"{a.Id}|{a.Volume}|{a.Name}|{a.Path}|{a.FileSystem}|{a.Total}|{a.Readable}|{a.Model}"));
            if (key != shown)
            {
                shown = key;
                avail = fresh;
                list.Children.Clear();
                foreach (var drive in fresh) list.Children.Add(Row(drive));
            }
            // These steps and Enable run on every poll, even without a rebuild, because the line
            // above may have shrunk picked.
            spinner.Visibility = Visibility.Collapsed;
            empty.Visibility = fresh.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            scroll.Visibility = fresh.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            Enable();
        }

        async Task Refresh()
        {
            // If a scan takes longer than the timer interval, the tick that arrives meanwhile is
            // skipped rather than queued. The flag is reset in finally, so a failed scan doesn't
            // block later ticks.
            if (looking) return;
            looking = true;
            try
            {
                // DriveMount.Attached runs off the UI thread. The await resumes on the UI thread,
                // which lets Fill touch the controls.
                var found = await Task.Run(DriveMount.Attached);
                var chosen = AppState.Current.Settings.DriveMount.Drives;
                // A drive is dropped when DriveMount.Find matches it, on its own, against any
                // saved choice. The rest are grouped by serial, or by volume when there is no
                // serial, ignoring case. Only the first of each group is kept, so a drive that is
                // reported twice makes one row.
                Fill(found
                    .Where(a => !chosen.Any(c => DriveMount.Find(c, new[] { a }) is not null))
                    .GroupBy(a => a.Id.Length > 0 ? a.Id : a.Volume, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .ToList());
            }
            finally { looking = false; }
        }

        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // The deferral keeps the dialog open across the awaits below. Completing it in finally
            // lets the dialog close unless Cancel was set.
            var deferral = args.GetDeferral();
            try
            {
                // Reads avail rather than a fresh scan, so only drives that have a row can be
                // added.
                var chosen = avail.Where(a => a.Id.Length > 0 && picked.Contains(a.Id)).ToList();
                // If no usable drive is ticked, setting Cancel keeps the dialog open.
                if (chosen.Count == 0) { args.Cancel = true; return; }
                adding.Visibility = Visibility.Visible;
                // The spinner is made visible first so that Enable disables the button.
                Enable();
                var added = new List<AttachedDrive>();
                await AppState.Current.ChangeAsync(x =>
                {
                    // Inside ChangeAsync, each drive is checked again against the current settings
                    // by serial, ignoring case, so a drive saved in the meantime isn't added
                    // twice. Such a drive stays in chosen but not in added, and Said reports it as
                    // already listed.
                    foreach (var a in chosen.Where(a => !x.DriveMount.Drives.Any(c => string.Equals(c.Id, a.Id, StringComparison.OrdinalIgnoreCase))))
                    {
                        x.DriveMount.Drives.Add(new ChosenDrive { Id = a.Id, Volume = a.Volume, Name = a.Name, Kind = a.Kind, Letter = a.DriveLetter });
                        added.Add(a);
                    }
                });
                foreach (var a in added) Log.Write("app", $"drive {a.Name} ({a.Kind}, {(a.DriveLetter.Length > 0 ? a.DriveLetter : "no letter")}, serial {a.Id}) added to Drive Mount");
                // The check request is sent only after the settings change has been awaited, so
                // the check sees the new drives.
                await AppState.SendAsync("check-drives", "health");
                said = Said(chosen, added);
            }
            finally { adding.Visibility = Visibility.Collapsed; deferral.Complete(); }
        };

        // The list is live: a drive that gets plugged in while the dialog is open shows up within a few seconds.
        var poll = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread().CreateTimer();
        poll.Interval = TimeSpan.FromSeconds(3);
        // Each tick runs Refresh, and the guard inside Refresh skips a tick while a scan is still
        // running.
        GuardedQueue.OnTick(poll, async () => await Refresh());
        // The first refresh starts at once and isn't awaited, so the spinner gives way without
        // waiting three seconds.
        _ = Refresh();
        poll.Start();
        try
        {
            // This await lasts until the dialog closes. The finally stops the timer even if
            // Present throws, so no refresh touches the dialog after it is gone.
            await Ui.Present(dialog, contained: true, cancel: Ui.Place.Low, buttons: adding, card: Ui.Area(), pad: Ui.Command());
        }
        finally { poll.Stop(); }
        // Holds the note only when the Add handler reached Said, and null otherwise.
        return said;
    }

    /// <summary>One dialog row's caption: kind, file system, size, model, the drive's place, and anything wrong with it.</summary>
    internal static string Caption(AttachedDrive a) => string.Join(" · ", new[]
    {
        a.Kind == "SD Card" ? "SD card" : a.Kind,
        a.FileSystem,
        a.Total > 0 ? Core.Status.Words.Size(a.Total) : "",
        a.Model,
        a.DriveLetter.Length > 0 ? a.DriveLetter : a.Path.Length > 0 ? $"in {a.Path.TrimEnd('\\')}" : "no drive letter",
        a.Readable ? "" : "locked or unreadable: unlock it to add it"
    }.Where(t => t.Length > 0));

    /// <summary>The note shown under the Drive Mount list after adding: either what was added (with a reminder of what that means, and where a drive that has no letter yet comes in) or that the picked drives were already there.</summary>
    internal static string Said(IReadOnlyList<AttachedDrive> chosen, IReadOnlyList<AttachedDrive> added)
    {
        // When nothing new was added, every chosen drive was already saved. The verb follows
        // chosen.Count, so one drive gives "is" and two give "are".
        if (added.Count == 0) return $"{DriveMount.Names(chosen.Select(a => a.Name))} {(chosen.Count == 1 ? "is" : "are")} in the list already.";
        var one = added.Count == 1;
        var text = $"Added {DriveMount.Names(added.Select(a => a.Name))}. NAS Sync looks after {(one ? "it" : "them")} whenever {(one ? "it's" : "they're")} connected.";
        // Added drives with an empty Path get an extra sentence. For example, adding two drives
        // where one has no Path gives the singular "has" and "its".
        var noLetter = added.Where(a => a.Path.Length == 0).ToList();
        if (noLetter.Count > 0)
        {
            var multiple = noLetter.Count > 1;
            text += $" {DriveMount.Names(noLetter.Select(a => a.Name))} {(multiple ? "have" : "has")} no drive letter: choose one with Drive Letter in {(multiple ? "their" : "its")} menu.";
        }
        return text;
    }
}
