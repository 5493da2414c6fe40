/*
 * The Backup tab's Export: the chosen items are shown once more (BackupUi.ConfirmExportAsync),
 * then a file is chosen and SettingsBackup writes them into it. The outcome, or why nothing was
 * saved, is said under the Export button through SayExport.
 */
using System.IO;
using NasSync.App.Pages;
using NasSync.Core;

namespace NasSync.App;

public sealed partial class SettingsWindow
{
    /// <summary>
    /// Saves the items not turned off to a file the user chooses, after showing what goes out.
    /// Nothing is written when the list is turned down, the chooser is cancelled or can't open.
    /// </summary>
    private async Task ExportAsync(List<BackupItem> items)
    {
        var chosen = items.Where(i => !_form.ExportOff.Contains(i.Id)).ToList();
        if (chosen.Count == 0 || _form.Busy) return;
        if (!await BackupUi.ConfirmExportAsync(chosen)) return;

        // Offered in Documents, named for today, as the file Import later looks for.
        string? path = FolderDialog.SaveFile(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "Save the NAS Sync settings", $"NAS Sync settings {DateTime.Now:yyyy-MM-dd}.json", Handle,
            ("NAS Sync settings", "*.json"));
        if (path is null)
        {
            if (FolderDialog.Failure is { } failure)
                SayExport("Windows' file chooser didn't open (" + failure + "), so nothing was exported.", error: true);
            return;
        }

        try
        {
            var text = SettingsBackup.Export(AppState.Current.Settings,
                chosen.Select(i => i.Id).ToHashSet(StringComparer.Ordinal), BrowserState.SavedLook(), AppState.Current.Files);
            // ConfigureAwait(true) returns to the UI thread, which SayExport needs.
            await File.WriteAllTextAsync(path, text).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SayExport("Couldn't save " + Path.GetFileName(path) + ": " + ex.Message, error: true);
            return;
        }
        Log.Write("app", $"settings exported to {path}: {chosen.Count} items");
        SayExport($"Saved {StatusRules.Count(chosen.Count, "item")} to {path}. Passwords and your license key aren't in it.", error: false);
    }
}
