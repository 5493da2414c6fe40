/*
 * Shows a modal sheet for editing one folder pair's exclusion list and saves the list only when it
 * passes checks and actually differs. The editor and the always-left-out list share a scrolling
 * area under a heading. Clicking Save validates the list against all settings before the dialog
 * may close. A confirmed, changed list is written through PairMenu.ChangeAsync with a log line,
 * and then the page is told the outcome.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using NasSync.Core;
using NasSync.Core.Status;
using NasSync.Core.Sync;

namespace NasSync.App.Pages;

internal static class ExcludeSheet
{
    public static async Task ShowAsync(Pair p, Action changed)
    {
        // Works from the latest saved copy of the pair, falling back to the passed one if its Id
        // is no longer found.
        p = AppState.Current.Settings.FindPair(p.Id) ?? p;
        var view = Ui.DialogRoot?.Size;
        // Caps the sheet at 520 and keeps 32 clear of the window height. A 400-high window gives
        // 368, leaving 280 for the content after subtracting 88. With no dialog root it assumes
        // 552, which gives 520.
        double height = System.Math.Min(520, (view?.Height ?? 552) - 32);
        var content = new Grid
        {
            Width = 552,
            Height = height - 88,
            RowSpacing = 16
        };
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var blue = Mac.C("MacBlue");
        content.Children.Add(PairParts.Head(
            PairParts.Badge(PairParts.FilterSign(), blue),
            "Exclusions for " + p.DisplayName,
            "Matching files and folders are left alone on both sides: never " +
            "copied, never deleted by themselves. What's excluded by a name or " +
            "a pattern goes with the folder it's in when that's deleted or " +
            "renamed on the other side.",
            wrap: true));
        var editor = new ExcludeEditor(p.Excludes, p.DisplayName);
        editor.LookAsync(p);
        var body = new StackPanel();
        body.Children.Add(editor.Root);
        body.Children.Add(WholeFolderUi.AlwaysLeftOut(p));
        var scroller = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(scroller, 1);
        content.Children.Add(scroller);

        var error = Mac.Text("", "MacCallout", Mac.ForText(Tone.Bad));
        AutomationProperties.SetAutomationId(error, "ExcludeProblem");
        var dialog = new ContentDialog
        {
            Content = content,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Ui.DialogRoot,
            RequestedTheme = Ui.Theme,
            Resources =
            {
                ["ContentDialogMaxWidth"] = 601d,
                ["ContentDialogMaxHeight"] = height + 1
            }
        };
        AutomationProperties.SetAutomationId(dialog, "ExcludeSheet");
        dialog.PrimaryButtonClick += (_, args) =>
        {
            // A null result means no conflict. Any message cancels the close, so the sheet stays
            // open and shows it.
            error.Text = PairClash.ExclusionsProblem(p, editor.Items, AppState.Current.Settings)
                ?? "";
            args.Cancel = error.Text.Length > 0;
        };
        // Cancel or any other dismissal leaves the pair untouched.
        if (await Ui.Present(
                dialog,
                darken: true,
                primary: error,
                padding: Ui.Area(24, 16)) != ContentDialogResult.Primary)
            return;
        // Takes a copy of the editor's list, so the saved value does not follow later edits.
        var items = editor.Items.ToList();
        // Order counts: the same items in a new order are saved as a change, while an identical
        // list records nothing and shows no message.
        if (items.SequenceEqual(p.Excludes)) return;
        await PairMenu.ChangeAsync(
            p, q => q.Excludes = items,
            "exclusions set: " + (items.Count == 0
                ? "none"
                : string.Join(", ", items)),
            changed);
        // Say what the save changed and when it applies, or that nothing
        // is left out when the list was emptied.
        FileSyncPage.Tell(items.Count == 0
            ? Resolve.NothingExcludedIn(p.DisplayName, editor.LeftOut)
            : p.DisplayName + ": " + StatusRules.Count(items.Count, "exclusion")
                + " saved. They apply from the next sync.");
    }
}
