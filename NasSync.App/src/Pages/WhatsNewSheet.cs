/*
 * Builds and shows a modal dialog of release notes, either after an update (the notes since the
 * previous version) or on request (the current version's notes). Both entry points poll Busy until
 * no other content dialog is open and then call ShowAsync. ShowAsync picks the notes by whether
 * since is empty and lays out a header, a scrolling list of version cards and two footer buttons.
 * The static _open flag stays set for as long as the dialog is shown, so neither path can open a
 * second sheet over it.
 */
using System.Runtime.InteropServices;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI.Text;

using NasSync.Core;

namespace NasSync.App.Pages;

// The What's New sheet: the release notes since the version before, newest first, shown the
// first time the updated app starts, or on demand with the newest version's notes.
internal static class WhatsNewSheet
{
    /// <summary>
    /// Set only while ShowAsync awaits its dialog and cleared in a finally, so Busy never stays
    /// true after the dialog closes or fails.
    /// </summary>
    static bool _open;

    // Show the sheet once after an update. While another dialog is open it waits, up to a minute.
    public static async Task ShowAfterUpdateAsync()
    {
        // Checked before any waiting, so a start with nothing to report returns at once.
        if (Updater.Current.WhatsNewSince is null)
        {
            return;
        }
        // Polls once a second, at most 60 times, so the sheet waits about a minute for other
        // dialogs to close or for the window's root to exist.
        for (var i = 0; i < 60 && Busy(); i++)
        {
            await Task.Delay(1000);
        }
        // Still busy after the wait means the sheet is given up for this start; the version is
        // read again rather than reused from before the wait.
        if (Busy() || Updater.Current.WhatsNewSince is not { } since)
        {
            return;
        }
        // Called before the dialog opens rather than after it closes, and even if ShowAsync then
        // finds no notes to show.
        Updater.Current.WhatsNewSeen();
        Log.Write("app", $"What's New: {AppInfo.Version}, updated from {since}");
        await ShowAsync(since);
    }

    // Open it from the front door on demand, the newest version's notes.
    public static async Task OpenAsync()
    {
        // The settings window is closed and the main window brought forward first, since the
        // dialog can only appear on App.Window's root.
        SettingsWindow.CloseIfOpen();
        App.Window?.Activate();
        // A shorter wait than after an update: 20 polls of 250 ms, about five seconds, after which
        // the request is dropped without a message.
        for (var i = 0; i < 20 && Busy(); i++)
        {
            await Task.Delay(250);
        }
        if (!Busy())
        {
            // An empty since selects the newest version's notes and the on-demand header line.
            await ShowAsync("");
        }
    }

    /// <summary>
    /// Busy also when there is no window or root to show on; otherwise only an open popup holding a
    /// ContentDialog counts, not other popups.
    /// </summary>
    static bool Busy()
    {
        if (_open || App.Window?.Root is not { } root)
        {
            return true;
        }
        return VisualTreeHelper.GetOpenPopupsForXamlRoot(root).Any(p => p.Child is ContentDialog);
    }

    static async Task ShowAsync(string since)
    {
        var notes = since.Length == 0
            ? WhatsNew.Latest(AppInfo.Version)
            : WhatsNew.After(since, AppInfo.Version);
        // An empty notes list means no dialog at all.
        if (App.Window?.Root is not { } root || notes.Count == 0)
        {
            return;
        }
        // Example: a 700-high root gives max 668, so the scroll area gets min(400, 496) = 400; a
        // 250-high root gives 218 - 172 = 46, raised to the 120 floor.
        var max = root.Size.Height - 32;
        var body = new StackPanel { Width = 492, Spacing = 16 };
        body.Children.Add(Head(since));
        var versions = new StackPanel { Spacing = 18 };
        foreach (var note in notes)
        {
            versions.Children.Add(Version(note));
        }
        body.Children.Add(new ScrollViewer
        {
            Content = versions,
            MaxHeight = Math.Max(120, Math.Min(400, max - 172)), // the header, the footer buttons, around
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        });
        var dialog = new ContentDialog
        {
            Content = body,
            PrimaryButtonText = "Continue",
            SecondaryButtonText = "All Release Notes",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = root,
            RequestedTheme = Ui.Theme,
        };
        // Overrides the dialog's default size limits, so its height cap follows the window's
        // height.
        dialog.Resources["ContentDialogMaxWidth"] = 541.0;
        dialog.Resources["ContentDialogMaxHeight"] = max + 1;
        AutomationProperties.SetAutomationId(dialog, "WhatsNewSheet");
        AutomationProperties.SetName(dialog, "What's New");
        Ui.Look(dialog, rounded: true, borderless: false, place: Ui.Place.Center, cancels: false,
                body: Ui.Area(24, 16));
        dialog.PrimaryButtonStyle = Ui.StyleOf("MacLargeProminentButton");
        dialog.SecondaryButtonStyle = Ui.StyleOf("MacLargeButton");
        // Cancelling the click keeps the dialog open while the full notes are opened.
        dialog.SecondaryButtonClick += (_, a) => { a.Cancel = true; Updater.Open("https://vendor.example/updates.html"); };
        // Set just before showing and reset in the finally block, so a dialog that throws can't
        // leave Busy stuck true.
        _open = true;
        try
        {
            await dialog.ShowAsync();
        }
        finally
        {
            _open = false;
        }
    }

    static Grid Head(string since)
    {
        // A 56-square app image with a 24-square badge; the badge's negative margin pushes it 4
        // past the bottom-right corner.
        var head = new Grid { Width = 56, Height = 56, VerticalAlignment = VerticalAlignment.Top };
        head.Children.Add(Mac.Feature("NasSync", 56));
        var badge = new Grid { Width = 24, Height = 24, HorizontalAlignment = HorizontalAlignment.Right,
                               VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, -4, -4) };
        badge.Children.Add(new Ellipse { Fill = new SolidColorBrush(Mac.C("MacAccent")),
                                         Stroke = Mac.B("MacPage"), StrokeThickness = 2 });
        badge.Children.Add(Mac.Symbol("sparkles", 24, new SolidColorBrush(Microsoft.UI.Colors.White), 11));
        head.Children.Add(badge);
        var text = new StackPanel { Spacing = 4 };
        text.Children.Add(Mac.Text("What's New in NAS Sync " + AppInfo.Version, "MacTitle3", emphasized: true));
        text.Children.Add(Mac.Secondary(since.Length == 0
            ? "The latest changes, newest first."
            : "Updated from " + since + ". Your settings, pairs and schedules are as they were.", "MacBody", true));
        var grid = new Grid { ColumnSpacing = 14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(head);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        return grid;
    }

    static Border Version(ReleaseNote note)
    {
        var top = new Grid();
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var title = Mac.Text("Version " + note.Version, "MacHeadline", emphasized: false);
        title.VerticalAlignment = VerticalAlignment.Bottom;
        top.Children.Add(title);
        // The date column is filled only when the note has a date; the title's star column takes
        // the rest of the row.
        if (note.Date.Length > 0)
        {
            var date = Mac.Secondary(note.Date, "MacCaption", false);
            date.VerticalAlignment = VerticalAlignment.Bottom;
            date.Margin = new Thickness(8, 0, 0, 1);
            Grid.SetColumn(date, 1);
            top.Children.Add(date);
        }
        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(top);
        foreach (var item in note.Items)
        {
            stack.Children.Add(Item(item));
        }
        return new Border
        {
            Background = Mac.Wash(0.05),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14),
            Child = stack,
        };
    }

    static Grid Item(ReleaseItem item)
    {
        var accent = new SolidColorBrush(Mac.C("MacAccent"));
        // A fix is a check; anything else is a sparkle.
        FrameworkElement icon = WhatsNew.IsFix(item)
            ? new Grid { Width = 18, Height = 18, Children = { Mac.Icon("\uE90F", 13, accent) } }
            : Mac.Symbol("sparkle", 18, accent, 13);
        icon.VerticalAlignment = VerticalAlignment.Top;
        var text = new StackPanel { Spacing = 2 };
        // An item without a title shows only its text.
        if (item.Title.Length > 0)
        {
            text.Children.Add(Mac.Text(item.Title, "MacCallout", emphasized: true, weight: Microsoft.UI.Text.FontWeights.SemiBold));
        }
        text.Children.Add(Mac.Secondary(item.Text, "MacCallout", true));
        var grid = new Grid { ColumnSpacing = 10 };
        // A fixed 18-wide icon column keeps every item's text aligned, whichever icon is shown.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(icon);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        return grid;
    }
}
