/*
 * Version History's side-by-side look at a saved version and the current file, for files that
 * don't merge line by line: when each was last changed and how big it is, a button to open each
 * in its own app, and the choice of replacing the current file with the saved version, keeping
 * both, or leaving things as they are.
 */
using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using NasSync.Core;
using NasSync.Core.Status;
using NasSync.Core.Sync;

namespace NasSync.App.Pages;

/// <summary>
/// A saved version next to the current file, to keep either one or both.
/// </summary>
internal static class CompareDialog
{
    /// <summary>What was chosen.</summary>
    public enum Choice
    {
        /// <summary>Nothing: the current file stays as it is.</summary>
        Close,

        /// <summary>The saved version replaces the current file.</summary>
        Replace,

        /// <summary>The saved version comes back as a copy beside the current file.</summary>
        KeepBoth,
    }

    /// <summary>Shows both and returns the choice; Close when the dialog is dismissed.</summary>
    public static async Task<Choice> ShowAsync(SavedVersion v, string current)
    {
        var now = await Task.Run(() => File.Exists(current) ? new FileInfo(current) : null);
        var open = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var saved = Mac.Button("Open Saved Version", () => AppState.OpenFile(v.Stored), "MacButton", true,
            "Opens the saved version in its app, to look at it");
        AutomationProperties.SetAutomationId(saved, "CompareOpenSaved");
        open.Children.Add(saved);
        if (now != null)
        {
            var mine = Mac.Button("Open Current File", () => AppState.OpenFile(current), "MacButton", true,
                "Opens the current file in its app, to look at it");
            AutomationProperties.SetAutomationId(mine, "CompareOpenCurrent");
            open.Children.Add(mine);
        }
        var answer = await Ui.ShowAsync(new Dialog
        {
            Badge = "\uE8F1", Tint = Ui.Blue,
            Title = "Compare " + v.Name,
            Subtitle = "Keep the saved version, the current file, or both.",
            Facts =
            [
                ("Saved version", $"changed {Mac.When(v.ModifiedUtc)} · {Words.Size(v.Bytes)}"),
                ("Current file", now is null ? "not there any more"
                    : $"changed {Mac.When(now.LastWriteTimeUtc)} · {Words.Size(now.Length)}"),
            ],
            Accessory = open,
            Primary = "Replace Current File",
            Secondary = "Keep Both",
            Close = "Cancel",
        });
        return answer switch
        {
            ContentDialogResult.Primary => Choice.Replace,
            ContentDialogResult.Secondary => Choice.KeepBoth,
            _ => Choice.Close,
        };
    }
}
