/*
 * Builds the orange note that says what a running transfer is waiting on: the reason in wait.Why
 * picks a short title and a longer detail, with the cloud-only file count and size worked in when
 * there are any. An open button is added only when the waiting service can be matched to a cloud
 * drive installed here, and the title and detail are handed to assistive technology as one
 * element.
 */
using NasSync.Core;
using NasSync.Core.Status;
using NasSync.Core.Sync;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace NasSync.App.Pages;

/// <summary>What the run is waiting on mid-way – named in the tab's own voice, so someone knows which window to
/// look at and that there is a way back. Sits inline above the file list rather than being compressed out of the
/// section header, where a long service name wrapped and a second string pushed the count off the other end.</summary>
internal static class SpillWaitNote
{
    /// <summary>
    /// cloudOnly is null or carries the count and total bytes of files that exist only in the
    /// cloud; wait.Service may be empty when the drive isn't named.
    /// </summary>
    public static Border Make(SpillWait wait, (int Files, long Bytes)? cloudOnly)
    {
        var named = wait.Service.Length > 0;
        // Null or a zero count gives an empty suffix, so the detail reads with no parentheses.
        var files = cloudOnly is { Files: > 0 } c ? $" ({FillSpillUi.Plural(c.Files, "file")}, {Words.Size(c.Bytes)})" : "";
        // Never empty, so the default case can safely take what[0] and capitalise it: with no
        // service the title reads "The cloud drive isn't downloading files right now".
        var what = named ? wait.Service : "the cloud drive";
        // "app" has a named and an unnamed wording, "room" means too little space on this PC, and
        // every other reason gets the three-failed-downloads wording.
        var (message, detail) = wait.Why switch
        {
            "app" when named => ($"{what} isn't running", $"Its files that are only in the cloud{files} can't be downloaded, so they can't spill. Open {what}, and keep it open (its settings can start it when you sign in to Windows); they spill on the next run."),
            "app" => ("The cloud drive's app isn't running", $"Files that are only in the cloud{files} can't be downloaded, so they can't spill. Open the cloud drive's app, and keep it open; they spill on the next run."),
            "room" => ("This PC is short of space", $"Files that are only in the cloud{files} download one at a time to spill, and Fill & Spill keeps 10 GB free on this PC while they do. Free some space on this PC; they spill on the next run."),
            _ => ($"{char.ToUpperInvariant(what[0])}{what[1..]} isn't downloading files right now", $"Three downloads in a row didn't work, so the rest wait for the next run. Check that {what} is signed in and online."),
        };

        var tint = Mac.C("MacOrange");
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Top-aligned under the title, exactly where the file-name header sits: with Center the title dropped to
        // the row's middle and the glyph sat on only the other line.
        var glyph = Mac.Icon("\uE814", 14, Mac.ForText(tint));
        glyph.VerticalAlignment = VerticalAlignment.Top;
        glyph.Margin = new Thickness(0, 2, 0, 0);
        grid.Children.Add(glyph);

        // Title in semibold over the detail in secondary text, both in the middle column so the
        // glyph and button stay at the edges.
        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(Mac.Text(message, "MacCallout", weight: FontWeights.SemiBold, foreground: true));
        stack.Children.Add(Mac.Secondary(detail, "MacCallout", foreground: true));
        Grid.SetColumn(stack, 1);
        grid.Children.Add(stack);

        // Only while that cloud drive is still installed here: after its download folder is gone there is no app
        // for a button to open, and the note should still say what to do.
        if (wait.Why != "room" && named
            && CloudDrives.Services.FirstOrDefault(s => s.Name == wait.Service) is { } info
            && CloudDrives.InstalledApp(info) is { } app)
        {
            // The label uses the cloud drive's app name from the service entry, and clicking hands
            // both the entry and the installed app to AddPairSheet.OpenAppAsync.
            var open = Mac.Button("Open " + info.App, () => AddPairSheet.OpenAppAsync(info, app), nudge: true);
            open.VerticalAlignment = VerticalAlignment.Top;
            AutomationProperties.SetAutomationId(open, "FillSpillOpenApp");
            Grid.SetColumn(open, 2);
            grid.Children.Add(open);
        }

        // The same tint wash and radius as the live panel below it, so the two read as one header and message.
        var borderBody = new Border { Child = grid, Padding = new Thickness(10), CornerRadius = new CornerRadius(8), Background = Mac.Tint(tint, 0.1) };
        // Stable identifier for UI automation to find the note.
        AutomationProperties.SetAutomationId(borderBody, "FillSpillDownloadsWait");
        // One announcement with the reason in it, not one per text row.
        AutomationProperties.SetName(borderBody, message);
        // The detail goes in the help text, so the full advice is still reachable after the title
        // is announced.
        AutomationProperties.SetHelpText(borderBody, detail);
        return borderBody;
    }
}
