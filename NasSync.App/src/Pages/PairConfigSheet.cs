/*
 * The Configure sheet of one pair: every setting of the pair on one page, in numbered steps built
 * from the Edit Pair form's parts (PairParts): its name, its direction (PairParts.Direction), when
 * it syncs (File Change Sync, the interval, days and hours, and priority: PairParts.InstantBox and
 * PairParts.Options), and File Protection, with its folders shown and a way to its exclusions.
 * Nothing is written until Save. Under Basic, a Save that would switch on a Pro feature says so
 * (LicenseUi.NeedsProAsync) and writes nothing. Otherwise the direction goes through
 * PairMenu.SetDirectionAsync, which asks what a change of direction must ask, File Protection
 * through PairMenu.SetProtectAsync, and the rest in one PairMenu.ChangeAsync.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using NasSync.App.Pages;
using NasSync.Core;
using NasSync.Core.Sync;

namespace NasSync.App.Components;

/// <summary>The Configure sheet: one pair's settings, saved together.</summary>
internal static class PairConfigSheet
{
    /// <summary>
    /// Shows the sheet for <paramref name="p"/>; Save writes what changed and calls
    /// <paramref name="changed"/>, Cancel writes nothing.
    /// </summary>
    public static async Task ShowAsync(Pair p, Action changed)
    {
        var st = AppState.Current;
        var s = st.Settings;
        var dest = PairMenu.DestKind(p, s);

        var name = new TextBox { Text = p.Name, PlaceholderText = Pair.FolderName(p.Local), Width = 320, HorizontalAlignment = HorizontalAlignment.Left };
        AutomationProperties.SetAutomationId(name, "ConfigureName");
        AutomationProperties.SetName(name, "Name");

        // A Fill & Spill pair keeps its one-way, never-delete direction.
        var direction = new PairParts.Direction(p.Mode, false) { Dest = dest, Limited = p.LimitGB.HasValue };
        var instant = new PairParts.InstantBox(p.InstantSync, p.Mode, dest, s.FileSync.InstantSync);
        var options = new PairParts.Options(p, st.Basic, Schedule.Every(p, s.FileSync)) { Instant = instant.Syncs };
        direction.Changed += () =>
        {
            instant.Follow(direction.Mode, dest);
            options.Instant = instant.Syncs;
        };
        instant.Changed += () => options.Instant = instant.Syncs;

        var protect = new CheckBox { IsChecked = p.Protect, Content = Mac.Text("File Protection", wrap: true) };
        AutomationProperties.SetAutomationId(protect, "ConfigureProtect");

        var exclusions = Mac.Button("Exclusions…", null, "MacButton", true,
            "What this pair leaves alone on both sides, in a sheet of their own. What you changed here is saved first.");
        AutomationProperties.SetAutomationId(exclusions, "ConfigureExclusions");

        var body = new StackPanel { Spacing = 18, Width = 560 };
        body.Children.Add(PairParts.Step(1, "Name", "Only a label in NAS Sync: the folders keep their names. Empty uses the PC folder's name.", name));
        body.Children.Add(PairParts.Step(2, "Direction", "Which way changes are copied between the PC folder and the " + dest + " folder.", direction.Parts));
        body.Children.Add(PairParts.Step(3, "When it syncs", "On its schedule, and when files change if you want.",
            instant.Root, options.ScheduleRoot, options.PriorityRoot));
        body.Children.Add(PairParts.Step(4, "Protection", "Earlier versions of what a sync overwrites or deletes.",
            PairParts.ProtectBox(protect, s)));
        body.Children.Add(PairParts.Step(5, "Folders", p.Local + "  " + PairModes.Arrow(p.Mode) + "  " + p.Nas, exclusions));

        var head = PairParts.Head(PairParts.Badge(PairParts.FolderGearSign(Ui.Blue), Ui.Blue),
            "Configure " + p.DisplayName, p.Local + "  " + PairModes.Arrow(p.Mode) + "  " + p.Nas, false);
        var dialog = new ContentDialog
        {
            Title = head,
            Content = body,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Ui.DialogRoot,
            Resources = { ["ContentDialogMaxWidth"] = 640d },
        };
        AutomationProperties.SetAutomationId(dialog, "ConfigureSheet");
        AutomationProperties.SetName(dialog, "Configure " + p.DisplayName);
        // Days with none ticked, or hours that start and end together, can't be saved.
        options.Changed += () => dialog.IsPrimaryButtonEnabled = options.Valid;
        // The exclusions have their own sheet, which saves by itself: this one saves what was
        // changed here and steps aside for it.
        var toExclusions = false;
        exclusions.Click += (_, _) =>
        {
            toExclusions = true;
            dialog.Hide();
        };

        var answer = await Ui.Present(dialog, contained: true, area: Ui.Area(24, 18));
        if (answer == ContentDialogResult.Primary || toExclusions && options.Valid)
            await SaveAsync(p, changed, name.Text.Trim(), direction.Mode, instant.On, options, protect.IsChecked == true);
        if (toExclusions && AppState.Current.Settings.FindPair(p.Id) is { } kept)
            await ExcludeSheet.ShowAsync(kept, changed);
    }

    /// <summary>
    /// Writes what the sheet changed: the name, File Change Sync, priority, interval, days and
    /// hours in one change, then File Protection and the direction, each through the pair menu's
    /// own path (which asks what it must).
    /// </summary>
    private static async Task SaveAsync(Pair p, Action changed, string newName, string mode, bool instantOn,
        PairParts.Options options, bool protectOn)
    {
        var st = AppState.Current;
        // Read again: the pair may have changed, or gone, while the sheet was up.
        if (AppState.Current.Settings.FindPair(p.Id) is not { } now) return;
        var every = options.IntervalSeconds;
        var low = options.Low ? "low" : "normal";
        var moved = every != Schedule.Every(now, AppState.Current.Settings.FileSync);
        var scheduled = !st.Basic && (!options.Days.SequenceEqual(Schedule.NormalDays(now.Days)) || options.Hours != now.Hours);
        // Under Basic, the sheet's choices are tried on a copy first: the first Pro feature they
        // switch on is explained, and nothing is saved.
        if (st.Basic)
        {
            var tried = PairDialog.Copy(now);
            tried.Mode = mode;
            tried.Priority = low;
            tried.Days = options.Days;
            tried.Hours = options.Hours;
            if (PairDialog.ProTurnedOn(now, tried) is { } feature)
            {
                await LicenseUi.NeedsProAsync(feature);
                return;
            }
        }
        if (newName != now.Name.Trim() || instantOn != now.InstantSync || low != now.Priority || moved || scheduled)
        {
            await PairMenu.ChangeAsync(now, q =>
            {
                q.Name = newName;
                q.InstantSync = instantOn;
                q.Priority = low;
                if (moved) q.IntervalSeconds = every;
                // Days and hours are Pro: Basic keeps what the pair has.
                if (scheduled)
                {
                    q.Days = options.Days;
                    q.Hours = options.Hours;
                }
            }, "changed in Configure", changed);
        }
        if (protectOn != now.Protect)
            await PairMenu.SetProtectAsync([now], protectOn, changed);
        if (mode != now.Mode)
            await PairMenu.SetDirectionAsync(now, mode, changed);
    }
}
