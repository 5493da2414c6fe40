/*
 * Builds and drives the Fill & Spill settings for one folder: a check box, plan and keep-free
 * fields, and an area below that is shown only while the box is checked. Every edit or toggle runs
 * Refresh, which validates the two numbers, rewrites the explanation, cancels any running
 * measurement and raises Changed. While the feature is on and the numbers are valid, MeasureAsync
 * waits briefly, then measures the folder on a background thread and shows what would spill. The
 * shared _measure source links the two, so only the newest measurement may write to the preview.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NasSync.Core.Sync;

namespace NasSync.App.Pages;

/// <summary>
/// One folder's Fill & Spill settings: turn it on, the plan size, and what stays free. The
/// consequence line, the not-enough-room warning, the files that will never count, and what will
/// move if this saves.
/// </summary>
internal sealed class LimitBox
{
    public StackPanel Root { get; } = new() { Spacing = 10 };
    private readonly StackPanel _detail = new() { Spacing = 10 };
    private readonly CheckBox _on;
    private readonly TextBox _plan;
    private readonly TextBox _free;
    private readonly TextBlock _problem;
    private readonly TextBlock _explain;
    private readonly StackPanel _preview = new() { Spacing = 6 };
    private readonly string _service;
    private readonly string _folder;
    private readonly IReadOnlyList<string> _excludes;
    /// <summary>
    /// Source for the newest measurement. Refresh cancels it before anything else can start, and
    /// MeasureAsync replaces it, so every older run sees its own token cancelled.
    /// </summary>
    private CancellationTokenSource? _measure;

    public LimitBox(string service, string folder, bool on, string plan, string free,
        IReadOnlyList<string>? excludes = null, string? note = null)
    {
        _service = service;
        _folder = folder;
        // A null list becomes empty, so later calls that skip excluded paths always get a list.
        _excludes = excludes ?? Array.Empty<string>();
        Root.Children.Add(FillSpillUi.Diagram(service));
        _on = new CheckBox { Content = Mac.Text($"Turn on Fill & Spill for {service}", "MacBody", weight: Microsoft.UI.Text.FontWeights.Medium), IsChecked = on };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(_on, "FillSpillOn");
        Root.Children.Add(_on);
        _plan = new TextBox { Text = plan, PlaceholderText = "200", Width = 72, TextAlignment = TextAlignment.Right };
        _free = new TextBox { Text = free, PlaceholderText = "5", Width = 60, TextAlignment = TextAlignment.Right };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(_plan, "FillSpillPlan");
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(_plan, "Plan size in GB");
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(_free, "FillSpillFree");
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(_free, "Keep free in GB");
        TextBlock Center(TextBlock t) { t.VerticalAlignment = VerticalAlignment.Center; return t; }
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
            Margin = new Microsoft.UI.Xaml.Thickness(0, -1, 0, -1) };
        row.Children.Add(Center(Mac.Text("Plan size")));
        row.Children.Add(_plan);
        row.Children.Add(Center(Mac.Secondary("GB")));
        row.Children.Add(new Border { Width = 18 });
        row.Children.Add(Center(Mac.Text("Keep free")));
        row.Children.Add(_free);
        row.Children.Add(Center(Mac.Secondary("GB")));
        _detail.Children.Add(row);
        _problem = Mac.Text("", "MacCallout", Mac.ForText(Mac.C("MacRed")), true);
        _explain = Mac.Text("", "MacCallout", wrap: true);
        _detail.Children.Add(_problem);
        _detail.Children.Add(_explain);
        _detail.Children.Add(_preview);
        if (note is not null)
        {
            var blue = Mac.ForText(Mac.C("MacBlue"));
            _detail.Children.Add(FillSpillUi.SpillLabel(note, "arrow.right.circle", blue, blue, "MacCallout"));
        }
        _detail.Children.Add(Mac.Secondary(
            $"Only this folder is counted. Photos, mail and other folders in the same account use the plan too, so set the plan size lower to allow for them. Files changed in the last day never spill. Before anything is saved, NAS Sync shows exactly what will spill and asks you to confirm. Removed files sit in {service}'s own trash for about 30 days, where they may still count toward the plan.",
            "MacCaption", wrap: true));
        Root.Children.Add(_detail);
        // Handlers are attached only after every control exists, because Refresh touches all of
        // them.
        _on.Checked += (_, _) => Refresh();
        _on.Unchecked += (_, _) => Refresh();
        _plan.TextChanged += (_, _) => Refresh();
        _free.TextChanged += (_, _) => Refresh();
        // Sets the first visibility and text from the values passed in. Changed fires here too,
        // though nothing can have subscribed yet.
        Refresh();
    }

    /// <summary>
    /// Raised after every Refresh, even when the values are invalid or the feature is off.
    /// </summary>
    public event Action? Changed;

    public bool On => _on.IsChecked == true;
    public string Plan => _plan.Text;
    public string Free => _free.Text;

    private void Refresh()
    {
        _detail.Visibility = On ? Visibility.Visible : Visibility.Collapsed;
        // A null result is taken to mean both fields are valid; the int.Parse calls below rely on
        // that and would throw otherwise.
        var problem = FillSpill.LimitProblem(Plan, Free);
        _problem.Text = problem ?? "";
        _problem.Visibility = problem is null ? Visibility.Collapsed : Visibility.Visible;
        _explain.Visibility = problem is null ? Visibility.Visible : Visibility.Collapsed;
        // Clearing here also removes the spinner or result of a measurement that is being replaced
        // or no longer applies.
        _preview.Children.Clear();
        _measure?.Cancel();
        if (problem is null)
        {
            var plan = int.Parse(Plan.Trim(), CultureInfo.InvariantCulture);
            var free = int.Parse(Free.Trim(), CultureInfo.InvariantCulture);
            // For example, plan 200 and free 5 give "more than 195 GB" and "until 5 GB is free
            // again".
            _explain.Text = $"When this folder holds more than {plan - free} GB, its oldest files (by date modified) spill over to the NAS folder until {free} GB is free again. They stay on the NAS and are removed from {_service}.";
            // When the box is unchecked, no new measurement starts; the one cancelled above is not
            // replaced, so the preview stays empty.
            if (On)
                _ = MeasureAsync(plan, free);
        }
        Changed?.Invoke();
    }

    private async System.Threading.Tasks.Task MeasureAsync(int plan, int free)
    {
        // The local cts keeps this run's token even after a later call replaces _measure.
        var cts = _measure = new CancellationTokenSource();
        try
        {
            // Each keystroke cancels this delay, so only a pause of 600 ms starts the scan. The
            // resulting OperationCanceledException is caught at the end.
            await System.Threading.Tasks.Task.Delay(600, cts.Token);   // settle while typing
            var busy = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            busy.Children.Add(Mac.Spinner(12));
            busy.Children.Add(Mac.Secondary("Measuring the folder…", "MacCallout"));
            _preview.Children.Add(busy);
            var vault = NasSync.App.AppState.Current.Settings.Notes.Vault;
            // The folder scan runs off the UI thread, and the same token can stop it both before
            // and during the run.
            var p = await System.Threading.Tasks.Task.Run(() =>
                FillSpill.PreviewSpill(_folder, plan, free,
                    WholeFolders.Skips(_folder, "", _excludes, vault, null), 1073741824d, cts.Token), cts.Token);
            // A cancel that lands after the scan has finished gives no exception, so this check
            // keeps a stale result out of a preview that now belongs to newer values.
            if (cts.IsCancellationRequested)
                return;
            _preview.Children.Clear();
            // A null preview leaves the area empty once the spinner is cleared.
            if (p is null) return;
            // The green message appears only when nothing moves and no recent-file limit applies.
            // Every other case, including RecentOnly, uses the orange wording.
            if (p.MoveFiles == 0 && !p.RecentOnly)
            {
                var green = Mac.ForText(Mac.C("MacGreen"));
                _preview.Children.Add(FillSpillUi.SpillLabel(
                    $"Now {FillSpillUi.Gb(p.Used)} in {FillSpillUi.Plural(p.Files, "file")}, so nothing needs to spill yet.",
                    "checkmark.circle.fill", green, green, "MacCallout"));
            }
            else
            {
                var orange = Mac.ForText(Mac.C("MacOrange"));
                _preview.Children.Add(FillSpillUi.SpillLabel(
                    $"Now {FillSpillUi.Gb(p.Used)}. About {FillSpillUi.Gb(p.MoveBytes)} (the {p.MoveFiles.ToString("N0", CultureInfo.CurrentCulture)} oldest file{(p.MoveFiles == 1 ? "" : "s")}) will spill to the NAS after the next sync.{(p.RecentOnly ? " It stays over the limit after that: the other files changed in the last day." : "")}",
                    "arrow.down.doc.fill", orange, orange, "MacCallout"));
            }
        }
        catch (OperationCanceledException) { }
    }
}
