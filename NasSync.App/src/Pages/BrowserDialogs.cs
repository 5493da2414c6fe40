/*
 * Builds the File Browser's modal dialogs on Dialog and Ui.ShowAsync and turns their results into
 * plain strings or null. In ClashAsync and NameAsync, a control inside the dialog can close it
 * early. A captured flag records that path so it takes priority over the result that Hide leaves
 * behind. FolderName shortens a folder path for the clash title.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Windows.System;

namespace NasSync.App.Pages;

/// <summary>Dialogs the File Browser opens.</summary>
internal static class BrowserDialogs
{
    /// <summary>
    /// What to do when something with the same name is already in the folder:
    /// "Replace", "Keep Both", "Skip", or "" if they stopped.
    /// </summary>
    public static async Task<string> ClashAsync(IReadOnlyList<string> names, string folder)
    {
        // Set by the Skip button before it hides the dialog; when it is not null, it overrides the
        // result ShowAsync reports.
        string? chosen = null;
        // Declared before the button so the button's lambda can capture it; the dialog is assigned
        // afterwards, hence d?.Hide.
        var d = null as Dialog;
        var skip = Mac.Button("Skip", () =>
        {
            chosen = "Skip";
            d?.Hide();
        }, "MacButton", true, "Copy the rest, and leave these as they are");
        AutomationProperties.SetAutomationId(skip, "ClashSkip");
        var rest = Mac.Spread(Mac.Secondary(
            "Or leave these as they are, and copy the rest:", "MacCallout", true), skip);
        d = new Dialog
        {
            Badge = "\uE8C8",
            Tint = Mac.C("MacOrange"),
            Title = names.Count == 1
                ? $"\"{names[0]}\" is already in {FolderName(folder)}"
                : $"{names.Count} items are already in {FolderName(folder)}",
            Subtitle = "Choose what to do with the ones that are already there.",
            ListTitle = names.Count == 1 ? "" : "Already there",
            List = names.Count == 1 ? Array.Empty<string>() : names,
            Callout = "Replace moves the ones already there to the Recycle Bin (NAS Sync Trash on a NAS) once each new copy is complete, so they can be put back.",
            Footer = rest,
            Primary = "Replace",
            Secondary = "Keep Both",
            Close = "Stop",
        };
        var result = await Ui.ShowAsync(d);
        // For example, Skip gives "Skip", Primary gives "Replace", and Stop or any other result
        // gives "".
        return chosen ?? result switch
        {
            ContentDialogResult.Primary => "Replace",
            ContentDialogResult.Secondary => "Keep Both",
            _ => "",
        };
    }

    /// <summary>Ask for a name, with the part before the extension already chosen.</summary>
    public static async Task<string?> NameAsync(string title, string badge, string primary,
        string text, bool keepExtension)
    {
        var box = new TextBox
        {
            Text = text,
            MinWidth = 360,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        AutomationProperties.SetAutomationId(box, "BrowserName");
        AutomationProperties.SetName(box, "Name");
        Dialog? d = null;
        // Enter hides the dialog without a Primary result, so this flag makes Enter count as
        // accepting the name.
        var entered = false;
        box.KeyDown += (_, e) =>
        {
            if (e.Key != VirtualKey.Enter) return;
            entered = true;
            e.Handled = true;
            d?.Hide();
        };
        box.Loaded += (_, _) =>
        {
            box.Focus(FocusState.Programmatic);
            // Only the stem is selected when the extension is kept, so "report.pdf" selects 6
            // characters. For ".gitignore", the extension is as long as the text, so the whole
            // text is selected.
            var extension = keepExtension ? System.IO.Path.GetExtension(text) : "";
            box.Select(0, extension.Length > 0 && extension.Length < text.Length
                ? text.Length - extension.Length : text.Length);
        };
        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(Mac.Text("Name", "MacCallout", weight: Microsoft.UI.Text.FontWeights.SemiBold));
        stack.Children.Add(box);
        d = new Dialog
        {
            Badge = badge,
            Tint = Ui.Blue,
            Title = title,
            Accessory = stack,
            Primary = primary,
        };
        var result = await Ui.ShowAsync(d);
        // Enter or Primary returns the trimmed text, which may be "". Any other close returns
        // null.
        return entered || result == ContentDialogResult.Primary ? box.Text.Trim() : null;
    }

    /// <summary>Say what went wrong.</summary>
    public static Task Problem(string title, string detail) => Ui.ShowAsync(new()
    {
        Badge = "\uE783",
        Tint = Mac.C("MacOrange"),
        Title = title,
        Subtitle = detail,
        Primary = "OK",
        Close = "",
    });

    /// <summary>The folder's own name; a drive root keeps its backslash, as in "C:\".</summary>
    public static string FolderName(string folder)
    {
        // "C:\Work\Docs\" trims to "C:\Work\Docs" and gives "Docs". "C:\" trims to "C:", which has
        // no backslash, so the drive check gives back "C:\". Any other text without a backslash is
        // returned trimmed.
        var trimmed = folder.TrimEnd('\\');
        var slash = trimmed.LastIndexOf('\\');
        if (slash >= 0 && slash < trimmed.Length - 1) return trimmed[(slash + 1)..];
        return trimmed.Length == 2 && trimmed[1] == ':' ? trimmed + "\\" : trimmed;
    }
}
