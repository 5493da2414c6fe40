/*
 * The look at a settings file before it is imported (Settings, Backup, Import). SettingsBackup.Plan
 * has already worked out what the import would do; this shows it in the export summary's dialog
 * (BackupUi.Sheet), one card (BackupUi.PartCard) per part in the order of SettingsBackup.Parts:
 * each item with whether it is new, replaces what is there (and what that is now), or is the same. Import goes
 * on only with the primary button; nothing is changed here.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using NasSync.App.Pages;
using NasSync.Core;
using NasSync.Core.Status;

namespace NasSync.App.Services;

/// <summary>What an import of a settings file would add and replace, asked before it is done.</summary>
internal static class ImportDialog
{
    /// <summary>
    /// Shows the plan for the file named <paramref name="file"/>; true when Import is chosen.
    /// </summary>
    public static async Task<bool> ShowAsync(ImportPlan plan, string file)
    {
        var manifest = new StackPanel { Spacing = 12 };
        foreach (var (key, _, _) in SettingsBackup.Parts)
        {
            var group = plan.Items.Where(i => i.Part == key).ToList();
            if (group.Count == 0) continue;
            var changes = group.Count(i => i.Change != ImportChange.NoChange);
            manifest.Children.Add(BackupUi.PartCard(key, changes == 0 ? "no change" : StatusRules.Count(changes, "change"),
                group.Select(Row)));
        }

        // The note under the list: what the import leaves as it is.
        var note = Mac.Secondary("Your settings are saved to a copy first, so this import can be undone. "
            + "Passwords and your license key stay as they are.", "MacCallout", true);

        var d = BackupUi.Sheet("Import Settings", Mac.Secondary(Summary(plan, file), "MacBody", true), manifest, note, "Import", "ImportSummary");
        d.IsPrimaryButtonEnabled = plan.Added + plan.Replaced > 0;
        return await Ui.Present(d, area: Ui.Area(24, 16)) == ContentDialogResult.Primary;
    }

    /// <summary>What the file would do, in a line: "3 items to add and 1 to replace, from Backup.json."</summary>
    private static string Summary(ImportPlan plan, string file)
    {
        if (plan.Added + plan.Replaced == 0) return file + " holds nothing that isn't here already.";
        var parts = new List<string>();
        if (plan.Added > 0) parts.Add(StatusRules.Count(plan.Added, "item") + " to add");
        if (plan.Replaced > 0) parts.Add((parts.Count > 0 ? plan.Replaced.ToString("N0") : StatusRules.Count(plan.Replaced, "item")) + " to replace");
        return string.Join(" and ", parts) + ", from " + file + ".";
    }

    /// <summary>One item: a mark for its change, its name and detail, and what it replaces.</summary>
    private static Grid Row(ImportItem item)
    {
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var body = new StackPanel { Spacing = 1 };
        var name = Mac.Text(item.Name, "MacBody", null, true);
        name.FontWeight = FontWeights.SemiBold;
        body.Children.Add(name);
        if (item.Detail.Length > 0) body.Children.Add(Mac.Secondary(item.Detail, "MacCaption", true));
        if (item.Change == ImportChange.Replaces && item.Now.Length > 0)
            body.Children.Add(Mac.Secondary("Now: " + item.Now, "MacCaption", true));
        row.Children.Add(body);
        var (words, tone) = item.Change switch
        {
            ImportChange.New => ("New", Tone.Good),
            ImportChange.Replaces => ("Replaces", Tone.Warn),
            _ => ("Same", Tone.Off),
        };
        var pill = Mac.Pill(words, tone, false, subtle: true);
        pill.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(pill, 1);
        row.Children.Add(pill);
        AutomationProperties.SetName(row, item.Name + ": " + words);
        return row;
    }
}
