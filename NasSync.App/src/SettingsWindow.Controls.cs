/*
 * Holds the small builders the License tab is made of: the subscribe offer, the key entry line,
 * the status heading, grouped boxes, label and value facts, and a button with a caption. All but
 * KeyEntry are static and only lay out what they're given; KeyEntry reads and writes
 * _form.LicenseKey and activates through LicenseUi.
 */
using NasSync.App.Pages;
using NasSync.App.Services;
using NasSync.Core;
using NasSync.Core.Alerts;
using NasSync.Core.Licensing;
using NasSync.Core.Nas;
using NasSync.Core.Status;
using NasSync.Core.Sync;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using Windows.System;
using WinRT.Interop;
using Color = Windows.UI.Color;

namespace NasSync.App;

// The helpers the Settings tabs are built from: status lines, boxes, facts, key entry.
public sealed partial class SettingsWindow
{
    /// <summary>
    /// The heading is built from the lead passed in, such as Subscribe again followed by the
    /// monthly price.
    /// </summary>
    private static Border SubscribeBox(string lead) =>
        Box(Mac.Text(lead + ": $5 a month", "MacHeadline"),
            Mac.Secondary("NAS Sync and every new version and upgrade while you're subscribed, on up to 2 of your own PCs. " +
                          "Cancel any time; NAS Sync becomes Basic when the paid month ends. Your key is ready right away " +
                          "(your receipt email links to it); activate it on this page.", "MacCallout", true),
            Mac.Button("Subscribe", LicenseUi.Subscribe, "MacButton"));

    private Grid KeyEntry(string placeholder, string button)
    {
        bool busy = LicenseUi.Busy;
        // The box starts with the key kept in _form, so a partly typed key survives rebuilds.
        var box = new TextBox
        {
            Text = _form.LicenseKey,
            PlaceholderText = placeholder,
            IsEnabled = !busy,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        AutomationProperties.SetAutomationId(box, "LicenseKey");
        // No action is passed; the Click handler is wired below, after DoIt exists, because
        // activation needs the box.
        var go = Mac.Button(button, null, "MacButton",
                            !busy && Licenses.CleanKey(_form.LicenseKey).Length > 0, null);
        AutomationProperties.SetAutomationId(go, "ActivateKey");
        // Enables Activate as the text changes, without a rebuild: only when not busy and the
        // cleaned key isn't empty.
        box.TextChanged += (_, _) =>
        {
            _form.LicenseKey = box.Text;
            go.IsEnabled = !LicenseUi.Busy && Licenses.CleanKey(box.Text).Length > 0;
        };

        // Shared by the button and the Enter key. The key is cleared from _form only when
        // accepted, so a refused key stays for correction; Redraw runs either way to show
        // LicenseUi's message.
        async void DoIt()
        {
            string key = Licenses.CleanKey(box.Text);
            if (key.Length == 0 || LicenseUi.Busy) return; // one activation at a time
            bool accepted = await LicenseUi.ActivateAsync(key);
            if (accepted) _form.LicenseKey = "";
            Redraw();
        }
        go.Click += (_, _) => DoIt();
        box.KeyDown += (_, e) =>
        {
            if (e.Key == VirtualKey.Enter)
            {
                e.Handled = true;
                DoIt();
            }
        };

        var line = new Grid { ColumnSpacing = 8 };
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.Children.Add(box);
        Grid.SetColumn(go, 1);
        line.Children.Add(go);
        // The spinner takes the third column only while busy.
        if (busy)
        {
            var spinner = Mac.Spinner(14);
            spinner.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(spinner, 2);
            line.Children.Add(spinner);
        }
        return line;
    }

    /// <summary>
    /// A status heading with a line of words under it. The heading carries the
    /// "LicenseState" automation id, so the GUI tests can read the state the page shows.
    /// </summary>
    private static Grid Status(string glyph, Color tint, string title, string text)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var icon = Mac.Icon(glyph, 30, new SolidColorBrush(tint));
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new Thickness(0, 2, 0, 0);
        grid.Children.Add(icon);

        var words = new StackPanel { Spacing = 4 };
        var heading = Mac.Text(title, "MacTitle2", null, true, FontWeights.SemiBold);
        AutomationProperties.SetAutomationId(heading, "LicenseState");
        words.Children.Add(heading);
        words.Children.Add(Mac.Secondary(text, "MacBody", true));
        Grid.SetColumn(words, 1);
        grid.Children.Add(words);
        return grid;
    }

    /// <summary>Items stacked in a grouped box.</summary>
    private static Border Box(params UIElement[] items)
    {
        var panel = new StackPanel { Spacing = 10 };
        foreach (var item in items) panel.Children.Add(item);
        return Mac.GroupBox(panel, 14);
    }

    /// <summary>Rows of label / value, for instance licence details.</summary>
    private static Grid Facts(params (string Label, string Value)[] rows)
    {
        var grid = new Grid { ColumnSpacing = 16, RowSpacing = 6 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Rows with an empty value are left out, and row indexes come from rows actually added, so
        // there are no gaps: if only the email is empty, the box shows three rows instead of four.
        foreach (var (name, value) in rows.Where(r => r.Value.Length > 0))
        {
            int line = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = Mac.Secondary(name);
            Grid.SetRow(label, line);
            grid.Children.Add(label);
            var text = Mac.Text(value, "MacBody", null, true);
            text.IsTextSelectionEnabled = true; // the key and the email are worth copying
            Grid.SetRow(text, line);
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);
        }
        return grid;
    }

    /// <summary>A button with a short caption line beside it.</summary>
    private static Grid Captioned(Button button, string caption)
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The button sits at the top, with the caption centered vertically beside it and wrapping
        // in the remaining width.
        button.VerticalAlignment = VerticalAlignment.Top;
        grid.Children.Add(button);
        var line = Mac.Secondary(caption, "MacCaption", true);
        line.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(line, 1);
        grid.Children.Add(line);
        return grid;
    }
}
