/*
 * Builds the scheduled-scan dialog's contents into one panel and rebuilds that panel in place
 * after every change, so the open dialog stays current. Every choice on it goes through Change,
 * which posts onto the main window's dispatcher queue, edits the storage settings through the app
 * state, logs the result and calls Build again. Build reads everything fresh each time (the
 * settings, the known scans and the mounted places) and derives from them both the editable
 * Schedule section and the read-only status below it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using NasSync.Core;
using NasSync.Core.Storage;            // StorageStore
using NasSync.Core.Sync;               // Schedule, for the recurring-hours text

namespace NasSync.App.Pages;

/// <summary>
/// How often the Storage charts catch up on their own: on a timer, only in the hours the
/// user allows, and only against the places they've scanned themselves. After one manual
/// scan a share or drive is in, and every rescan after that is fast - it only reads the
/// folders that changed - so it can run as often as the user likes.
/// </summary>
internal static class StorageScheduleDialog
{
    public static async Task ShowAsync()
    {
        StackPanel root = new StackPanel { Spacing = 18, Width = 500 };

        /// <summary>Applies one change to the storage settings, logs them and draws the dialog again.</summary>
        void Change(Action<StorageSettings> change)
        {
            MainWindow? window = App.Window;
            // With no main window there's no queue to post on, so the change is dropped and the
            // settings stay as they were.
            if (window is null) return;
            GuardedQueue.Post(window.DispatcherQueue, async () =>
            {
                AppState application = AppState.Current;
                // The edit is handed only the Storage part of the settings that ChangeAsync passes
                // in.
                await application.ChangeAsync(settings => change(settings.Storage));
                Log.Write("app", $"Storage scans: {StorageStore.SettingsText(AppState.Current.Settings.Storage)}");
                // Build runs only after the change has been awaited, so the redrawn controls read
                // the updated settings.
                Build();
            });
        }

        void Build()
        {
            AppState application = AppState.Current;
            StorageSettings settings = application.Settings.Storage;
            Dictionary<string, StorageScan> known = StorageStore.Default.All();
            List<string> places = StorageCard.Places(application);
            // Counts the places the schedule covers for the status row, while off counts the
            // places the settings mark as off, shown after it.
            int onSchedule = StorageStore.Scheduled(settings, places, known).Count;
            int off = places.Count(settings.IsOff);

            // Clearing first lets Build run again after every change without stacking a second
            // copy of each section.
            root.Children.Clear();

            // A saved interval that none of the choices matches is added to them, so the
            // picker still shows it selected rather than reading as something else.
            int[] every = Array.IndexOf(StorageSettings.Intervals, settings.IntervalSeconds) < 0
                ? [.. StorageSettings.Intervals, settings.IntervalSeconds] : StorageSettings.Intervals;
            // Each choice carries its label, whether it is the saved one, and an action that saves
            // its own seconds value through Change.
            Button interval = Mac.PopUp(StorageStore.Label(settings.IntervalSeconds), every.Select(
                seconds => (StorageStore.Label(seconds), seconds == settings.IntervalSeconds,
                    (Action)(() => Change(s => s.IntervalSeconds = seconds)))),
                "StorageInterval", "How often the shares and drives you've scanned are rescanned");

            (int from, int to)? hours = NasSync.Core.Sync.Schedule.ParseHours(settings.Hours);
            // Picking Only between keeps a range that's already saved and otherwise starts from
            // 01:00-06:00, while Any time clears the range.
            Button mode = Mac.PopUp(hours is null ? "Any time" : "Only between", new[]
            {
                ("Any time", hours is null, (Action)(() => Change(s => s.Hours = ""))),
                ("Only between", hours is not null,
                    (Action)(() => Change(s => s.Hours = hours is null ? "01:00-06:00" : s.Hours))),
            }, "StorageHoursMode", "Limit when scheduled scans start, for example overnight so they don't slow your NAS or drives while you work");
            StackPanel range = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            range.Children.Add(mode);
            // Both ends are divided by 60 to give the hour each picker shows, and either picker
            // writes back whole hours for both ends, keeping the other end's hour; with ends at
            // hours 1 and 6, choosing 22 for the start saves 22:00-06:00.
            if (hours is var (from, to))
            {
                range.Children.Add(HourPicker(from / 60, v => Change(s => s.Hours = $"{v:00}:00-{to / 60:00}:00"),
                    to / 60, "Scheduled scans can start from this time"));
                TextBlock and = Mac.Text("and", "MacCallout");
                and.VerticalAlignment = VerticalAlignment.Center;
                range.Children.Add(and);
                range.Children.Add(HourPicker(to / 60, v => Change(s => s.Hours = $"{from / 60:00}:00-{v:00}:00"),
                    from / 60, "Scheduled scans stop starting at this time (it can be the next morning, like 11 PM to 6 AM)"));
            }

            TextBlock hoursNote = Mac.Secondary(hours is null
                    ? "Scheduled scans start whenever they're due."
                    : "Scheduled scans start only in these hours. A scan already running when they end finishes.",
                    "MacCaption", true);
            // 98 is the 90-wide label column plus the 8 of column spacing in Labeled, so the note
            // lines up under the controls, not under the labels.
            hoursNote.Margin = new Thickness(98, 0, 0, 0);
            root.Children.Add(Mac.SettingsSection("Schedule",
            [
                Labeled("Rescan", interval),
                Labeled("Hours", range),
                hoursNote,
            ], "Each rescan only reads the folders that changed, so it's quick. Once a week every folder is read again, to catch files that grew without their folder changing."));
            // Last is the Schedule section just added, so with the schedule stopped it still shows
            // the saved choices, but dimmed to 0.55 and not clickable.
            root.Children.Last().IsHitTestVisible = settings.ScheduleOn;
            root.Children.Last().Opacity = settings.ScheduleOn ? 1 : 0.55;

            // Whether the agent has a storage scan running and the current UTC time both go into
            // the next-scan text, and when that text comes back empty the status reads just On.
            string next = StorageStore.NextText(settings, places, known,
                scanning: application.Agent?.Storage.Scanning is not null, DateTime.UtcNow);
            root.Children.Add(Mac.SettingsSection("Right now",
            [
                Fact("Status", settings.ScheduleOn
                    ? next.Length == 0 ? "On" : $"On, {next}"
                    : "Stopped: scans only run when you click Rescan"),
                Fact("On schedule", onSchedule == 0
                    ? "None yet: scan a share or drive once and it joins the schedule"
                    : $"{onSchedule} of {places.Count} mounted" + (off > 0 ? $" ({off} with scanning off)" : "")),
            ], ""));

            Border note = new Border
            {
                Padding = new Thickness(12),
                CornerRadius = new CornerRadius(10),
                Background = Mac.Tint(Mac.C("MacAccent"), 0.08),
            };
            // The icon column sizes to the icon, and the caption takes the rest of the width.
            note.Child = new Grid { ColumnSpacing = 8 };
            ((Grid)note.Child).ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            ((Grid)note.Child).ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            ((Grid)note.Child).Children.Add(Mac.Icon("\uE946", size: 13, foreground: Mac.B("MacSecondaryText")));
            TextBlock caption = Mac.Secondary("Scheduled scans wait on battery or a metered network when "
                + "Settings › Schedules says to. Rescan on the Storage card always runs straight away.",
                "MacCallout", true);
            Grid.SetColumn(caption, 1);
            ((Grid)note.Child).Children.Add(caption);
            root.Children.Add(note);

            // One button either way, so switching it off and back on again doesn't stop you
            // finding the place where the switch lives.
            Button toggle = Mac.Button(settings.ScheduleOn ? "Stop Scheduled Scans" : "Enable Scheduled Scans",
                () => Change(s => s.ScheduleOn = !s.ScheduleOn), primary: true,
                tooltip: settings.ScheduleOn ? "Only scan when you click Rescan" : "Rescan the shares and drives you've scanned on this schedule");
            // A fixed automation id lets UI automation find the toggle whichever label it shows;
            // the click flips whatever value is saved at that moment.
            AutomationProperties.SetAutomationId(toggle, "StorageScheduleToggle");
            root.Children.Add(toggle);
        }

        // Fills root once before the dialog opens; Labeled, Fact and HourPicker are local
        // functions, so Build can call them even though they're declared below.
        Build();

        // A plain label beside a choice - the label column width is fixed, so a row of mixed
        // inputs (a pop-up, a gap, a time) stays lined up.
        Grid Labeled(string label, UIElement control)
        {
            Grid row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new() { Width = new GridLength(90) });
            row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            TextBlock text = Mac.Text(label, "MacBody");
            text.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(text);
            // The cast needs control to be a FrameworkElement, and any other UIElement would throw
            // here.
            Grid.SetColumn((FrameworkElement)control, 1);
            row.Children.Add(control);
            return row;
        }

        // A read-only status row: the title in secondary text in a fixed 150-wide column, and the
        // value beside it.
        Grid Fact(string title, string value)
        {
            Grid row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new() { Width = new GridLength(150) });
            row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            row.Children.Add(Mac.Secondary(title, "MacBody"));
            TextBlock text = Mac.Text(value, "MacBody", null, true);
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            return row;
        }

        // Two of these make the hours range - one for each end. The other end's hour is left
        // out of the choices, so the range never starts and ends at the same time.
        Button HourPicker(int hour, Action<int> set, int other, string tip) => Mac.PopUp(
            FileSyncPage.HourLabel(DateTime.Today.AddHours(hour)), Enumerable.Range(0, 24)
                .Where(h => h != other).Select(h => (FileSyncPage.HourLabel(DateTime.Today.AddHours(h)), h == hour, (Action)(() => set(h)))), null, tip);

        // root is the dialog's accessory, and Build refills that same panel, so changes show up
        // while this await is still pending.
        await Ui.ShowAsync(new Dialog
        {
            Badge = "\uE787",
            Tint = Mac.C("MacTeal"),
            Title = "Scheduled Storage Scans",
            Subtitle = "Keeps the Storage charts up to date for every share and drive you've scanned.",
            Accessory = root,
            Primary = "Done",
            Close = "",
        });
    }
}
