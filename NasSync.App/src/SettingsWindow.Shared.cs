/*
 * Builds the Backup tab: an export list grouped by part, with Select All and Select None, a count
 * and the Export button, then the Import button with its last message. Unchecked item ids live in
 * _form.ExportOff; the local Recount and Set functions update the count, the Export button and the
 * checkboxes directly, so checking a box needs no rebuild. Both sections are dimmed and inert in
 * Basic.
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

namespace NasSync.App;

// The Settings window's Backup tab: export and import of the settings.
public sealed partial class SettingsWindow
{
    // ----- Backup -------------------------------------------------------------------

    /// <summary>
    /// The Backup tab's rows: each part of the settings is a subheading with its
    /// items beneath, all chosen for export unless turned off.
    /// </summary>
    private IEnumerable<UIElement> BackupTab()
    {
        // In Basic the tab carries a Pro note and its sections are shown dimmed.
        bool basic = AppState.Current.Basic;
        if (basic) yield return LicenseUi.ProNote("Settings backup and import", "");

        // The items turned off are kept in _form, so the choice survives a redraw.
        var items = SettingsBackup.Items(AppState.Current.Settings, BrowserState.SavedLook());
        var count = Mac.Secondary("");
        var go = Mac.Button("Export", () => _ = ExportAsync(items), "MacProminentButton");
        AutomationProperties.SetAutomationId(go, "ExportSettings");

        // Each part's head checkbox with its rows, and each shown item's checkbox by id, so Set
        // and Recount can reach them after the layout is built.
        var mine = new List<(CheckBox Head, List<BackupItem> Rows)>();
        var shown = new Dictionary<string, CheckBox>(StringComparer.Ordinal);
        // Example: 12 items with 3 turned off reads 9 of 12 selected. Export is disabled with
        // nothing chosen or while Busy, and a part's head is checked only when all its rows are
        // chosen.
        void Recount()
        {
            int chosen = items.Count(i => !_form.ExportOff.Contains(i.Id));
            count.Text = $"{chosen} of {items.Count} selected";
            go.IsEnabled = chosen > 0 && !_form.Busy;
            foreach (var (head, rows) in mine) head.IsChecked = rows.All(r => !_form.ExportOff.Contains(r.Id));
        }
        void Set(IEnumerable<string> ids, bool on)
        {
            // ToList copies the ids first; the loop changes only boxes not already in the wanted
            // state, then Recount runs once.
            foreach (string id in ids.ToList())
            {
                if (on) _form.ExportOff.Remove(id); else _form.ExportOff.Add(id);
                if (shown.TryGetValue(id, out var line) && line.IsChecked != on) line.IsChecked = on;
            }
            Recount();
        }

        var export = new List<UIElement>();
        // Two lines: the buttons, then the count.
        export.Add(Mac.Spread(Mac.Line(
                Mac.Button("Select All", () => Set(items.Select(i => i.Id), true), "MacButton"),
                Mac.Button("Select None", () => Set(items.Select(i => i.Id), false), "MacButton")),
            count));

        foreach (var (key, header, _) in SettingsBackup.Parts)
        {
            var part = key;
            var rows = items.Where(i => i.Part == part).ToList();
            // Parts with no items in these settings get no heading.
            if (rows.Count == 0) continue;
            var section = new StackPanel { Spacing = 6, Padding = new Thickness(0, 2, 0, 2) };

            // The part's own checkbox selects or clears every row beneath it.
            var head = new CheckBox { Content = BackupUi.Header(key, "MacHeadline"), MinWidth = 0, MinHeight = 0, VerticalContentAlignment = VerticalAlignment.Center };
            // Click, not Checked: Recount setting IsChecked from code raises no Click, so only a
            // person's click selects or clears the part.
            head.Click += (_, _) => Set(rows.Select(r => r.Id), head.IsChecked == true);
            AutomationProperties.SetName(head, header);
            AutomationProperties.SetAutomationId(head, "Export-" + key);
            mine.Add((head, rows));
            section.Children.Add(head);

            foreach (var it in rows)
            {
                // Each row starts checked unless its id is in ExportOff, and reports changes
                // through Set.
                var line = BackupUi.Item(it, !_form.ExportOff.Contains(it.Id),
                                         on => Set(new[] { it.Id }, on));
                shown[it.Id] = line;
                section.Children.Add(line);
            }
            export.Add(section);
        }
        // Run once after everything is added, so the count, the Export button and the heads match
        // the saved choice before the first show.
        Recount();
        export.Add(go);

        if (_form.ExportMessage.Length > 0)
            export.Add(Mac.Text(_form.ExportMessage, "MacCallout",
                Mac.ForText(_form.ExportError ? Tone.Error : Tone.Good), true));
        yield return ProOnly(Mac.SettingsSection("Export", export,
            "Choose what to save. Passwords and your license key are never included. " +
            "Save the file somewhere that survives a reinstall, like a NAS share or OneDrive.", null),
            basic);

        // Disabled while Busy, like Export.
        var importGo = Mac.Button("Import", () => _ = ImportAsync(), "MacButton", !_form.Busy);
        AutomationProperties.SetAutomationId(importGo, "ImportSettings");
        var importLine = Mac.Line(importGo);
        if (_form.BackupMessage.Length > 0)
            Mac.Append(importLine, Mac.Text(_form.BackupMessage, "MacCallout",
                Mac.ForText(_form.BackupError ? Tone.Error : Tone.Good), true));
        yield return ProOnly(Mac.SettingsSection("Import", [importLine],
            "Choose a file you exported. Before anything changes, NAS Sync shows what the " +
            "file adds and what it replaces. Settings that aren't in the file stay as they " +
            "are, and your current settings are backed up first.", null), basic);
    }
}
