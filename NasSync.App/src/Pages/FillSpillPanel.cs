/*
 * Draws one panel from the app state: a header, then either a prompt to pair a cloud drive or a
 * row of buttons, totals and one card per cloud-drive pair. Update builds a list of drives and a
 * verdict string covering everything drawn. It rebuilds the whole tree only when that verdict
 * changes; otherwise it only refreshes the live strips. The drives, the verdict and the strip map
 * are shared between calls, and DriveCard refills the strip map on each rebuild. Click and toggle
 * handlers go through Later, so the page is never rebuilt from inside its own event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using NasSync.Core;
using NasSync.Core.Status;
using NasSync.Core.Sync;
using static NasSync.App.Ui;
using Thickness = Microsoft.UI.Xaml.Thickness;

namespace NasSync.App.Pages;

/// <summary>
/// The Fill & Spill overview: a header on the page - the page icon, the title, a one-line explanation, and a
/// status pill - then a card per cloud-drive pair with its on-off switch, the space used against the plan
/// (UsageBar), the numbers of FillSpill.Recent, a forecast line and the episodes chart (SpillChart).
/// </summary>
internal sealed class FillSpillPanel : UserControl
{
    // The add-pair route the add buttons open.
    private readonly Action<bool> _add;
    // Called after a pair's Fill & Spill settings change (the switch, Configure).
    private readonly Action _changed;
    /// <summary>
    /// Set at the start of every Update, before Head and Empty read it to choose between NAS and
    /// drive wording.
    /// </summary>
    private bool _hasNas;                  // whether any NAS is set up
    // The drives last read, with the inputs they were read against in _loadKey: they are read again when those
    // inputs change or after a minute, otherwise only their days are refreshed.
    private List<Drive> _drives = [];
    /// <summary>
    /// Starting at MinValue makes the first Update always read the drives, even when there are no
    /// pairs and the new key is empty, as _loadKey is.
    /// </summary>
    private DateTime _loadedAt = DateTime.MinValue;  // when the drives were last read
    private string _loadKey = "";         // the inputs they were read against (pair ids, names, folders, mode, limit, last sync time)
    // The verdict the drawn rows are for, compared against the next Update wherever it came from.
    private string _shown = "";
    // The live strip drawn for each pair, with the kind of destination it spills to.
    private readonly Dictionary<string, (SpillLiveStrip Strip, string Mode)> _strips = new(StringComparer.Ordinal);
    /// <summary>
    /// The panel's only content, set once in the constructor; a rebuild swaps its Child rather than
    /// the panel's Content.
    /// </summary>
    private readonly Border _host = new();

    /// <summary>
    /// Nothing is drawn here; the panel stays empty until the first Update.
    /// </summary>
    public FillSpillPanel(Action<bool> add, Action changed)
    {
        _add = add;
        _changed = changed;
        // Lets UI automation find the panel by id; the parts inside carry their own FillSpill ids.
        AutomationProperties.SetAutomationId(this, "FillSpill");
        Content = _host;
    }

    /// <summary>Redraws the panel from the app state when anything it shows has changed; otherwise only the live strips.</summary>
    public void Update(AppState st)
    {
        var settings = st.Settings;
        // Called before every SpillStats read in this method, so the days, waits, cloud-only
        // counts and ShowHow used below all come from the same pass.
        SpillStats.Load(st);
        // Any NAS entry at all counts, whether or not a pair uses it.
        _hasNas = settings.Nas.All().Count > 0;
        // The drives: a row per pair whose local folder is on a cloud drive.
        var drives = settings.FileSync.Pairs
            .Select(p => (Pair: p, Service: CloudDrives.Service(p.Local, null, null, null)))
            .Where(x => x.Service != null).ToList();
        // The inputs the numbers are read against: the pairs with their names, folders, mode, limit and last sync.
        var loadKey = string.Join("|", settings.FileSync.Pairs.Select(p => $"{p.Id},{p.DisplayName},{p.Local},{p.Nas},{p.Mode},{p.Limit},{st.Files.Last(p.Id)?.Item1}"));
        // Read the drives again when the inputs changed or after a minute.
        if (loadKey != _loadKey || DateTime.UtcNow - _loadedAt > TimeSpan.FromSeconds(60))
        {
            // The key covers every pair, not only the cloud ones, and includes each pair's last
            // sync time, so a finished sync forces a full re-read. A pair never synced contributes
            // an empty field, so its first sync also changes the key.
            _loadKey = loadKey;
            _loadedAt = DateTime.UtcNow;
            // Only pairs whose local folder CloudDrives recognises become rows; the others never
            // reach _drives.
            _drives = [.. drives.Select(x =>
            {
                var p = x.Pair;
                var dest = FillSpill.DestLabel(x.Pair.Nas, settings.Nas.Host);
                // Used is nullable and stays null until the pair is measured; the card then shows
                // '–' and 'Measured after the next sync' rather than a zero.
                var used = FillSpill.Used(st.Files, x.Pair.Id);
                // Moved is a file count; the totals and SpilledButton read it.
                var moved = FillSpill.Moved(st.Files, x.Pair.Id).Count;
                var days = SpillStats.Of(x.Pair.Id);
                // Why the pair waits, when another pair's spill clashes with it
                var wait = FillSpill.SpillClash(x.Pair, settings.FileSync.Pairs) is var (other, name, direction)
                    ? FillSpill.SpillWaitText(other.DisplayName, name, direction) : null;
                // When SpillClash finds a clash, its three parts become the wait text; otherwise
                // Wait is null, and the card falls back to SpillStats.Waits.
                return new Drive(p, x.Service, dest, used, moved, days, wait);
            })];
        }
        else
        {
            // The same drives and numbers, with the days re-read (cheap), so a new sync shows on the chart.
            _drives = [.. _drives.Select(d => d with { Days = SpillStats.Of(d.Pair.Id) })];
        }
        // The overview's Fill & Spill light supplies the status pill's words and tone.
        var light = st.Overview.FillSpill;
        // The verdict holds every input the rebuilt tree depends on. It includes ShowHow, the
        // theme and today's date, so toggling How It Works, switching dark mode or passing
        // midnight rebuilds the page even when no number changed.
        var verdict = $"{loadKey}|{string.Join(";", _drives.Select(d => $"{d.Used},{d.Moved},{d.Wait},{string.Join(",", d.Days)},{SpillStats.Waits.GetValueOrDefault(d.Pair.Id)},{SpillStats.CloudOnly.GetValueOrDefault(d.Pair.Id)}"))}|{light}|{_hasNas}|{SpillStats.ShowHow}|{Mac.IsDark}|{DateTime.Today}";
        // An unchanged verdict means the drawn tree is still right; only the live strips, which
        // are not part of the verdict, need fresh state.
        if (verdict == _shown)
        {
            ShowLive(st);
            return;
        }
        _shown = verdict;
        // The old tree is dropped first and the strip map cleared with it. DriveCard registers the
        // new strips as it builds, so ShowLive never updates a strip that is no longer on screen.
        _host.Child = null;  // The page is being rebuilt: the live strips go with the old one
        _strips.Clear();

        var panel = new StackPanel { Spacing = 14 };
        panel.Children.Add(Head(light));

        // _drives may be the cached list from an earlier read; it is empty only when no pair's
        // folder is on a cloud drive.
        if (_drives.Count == 0)
        {
            panel.Children.Add(Empty());
        }
        else
        {
            Details(panel);
        }

        // The card is attached before ShowLive runs, so the new strips get the current run state
        // straight away instead of staying blank until the next Update.
        _host.Child = Mac.Card(panel, 18);
        ShowLive(st);
    }

    /// <summary>Updates each drive's live strip from the app state's live spill runs.</summary>
    private void ShowLive(AppState st)
    {
        // One timestamp is shared by every strip, so strips updated in the same pass agree on the
        // time.
        var now = DateTime.UtcNow;
        foreach (var (id, held) in _strips)
        {
            // A pair with no live run gets null from GetValueOrDefault; the strip is always
            // updated, with or without a run.
            held.Strip.Update(st.Spills.GetValueOrDefault(id), held.Mode, now);
        }
    }

    // --- Pieces -----------------------------------------------------------

    // The page header: the page icon, the title, and the one-line explanation with a status pill to the right.
    private Grid Head(Light light)
    {
        // Three columns: the icon (auto, column 0 by default), the text (takes the rest) and the
        // pill (auto).
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        grid.Children.Add(Mac.Feature("FillSpill", 48));

        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Mac.Text("Fill & Spill", "MacTitle3"));
        // _hasNas was set at the start of Update, so this wording follows the current NAS list.
        var subtitle = Mac.Secondary("Keeps room in your cloud drives: their oldest files spill to " + (_hasNas ? "the NAS" : "a drive"), "MacCallout");
        subtitle.TextTrimming = TextTrimming.CharacterEllipsis;
        subtitle.TextWrapping = TextWrapping.Wrap;
        // Wrapping with MaxLines 2 lets the subtitle use a second line before the ellipsis trims
        // it.
        subtitle.MaxLines = 2;
        AutomationProperties.SetAutomationId(subtitle, "FillSpillSubtitle");
        text.Children.Add(subtitle);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        // Both flags are passed as false; the pill's words and tone come straight from the
        // overview light.
        var pill = Mac.Pill(light.Words, light.Tone, false, false);
        AutomationProperties.SetAutomationId(pill, "FillSpillState");
        Grid.SetColumn(pill, 2);
        grid.Children.Add(pill);
        return grid;
    }

    // No cloud drive is paired with a folder yet: say what this does, show the picture, and lead to pairing one.
    private StackPanel Empty()
    {
        var stack = new StackPanel { Spacing = 12 };
        // The wording switches on _hasNas, like the header subtitle.
        stack.Children.Add(Mac.Secondary($"Pair a cloud drive (Google Drive, OneDrive, Dropbox or iCloud Drive) with a folder on " +
            $"{(_hasNas ? "your NAS" : "a drive")} to keep room in it: when it fills past the size you set, its oldest files spill over " +
            $"to that folder, so the cloud always has room for new files and nothing is lost.", "MacCallout", true));
        stack.Children.Add(FillSpillUi.Diagram("your cloud drive"));
        // The flag passed to _add is the negation of AppState.Current.Basic, read at click time.
        // The Add Another button instead goes through AddCloudDriveAsync.
        var add = Mac.Button("Add a Cloud Drive", () => Later(() => _add(!AppState.Current.Basic)), appearance: "MacProminentButton");
        add.HorizontalAlignment = HorizontalAlignment.Right;
        AutomationProperties.SetAutomationId(add, "FillSpillAdd");
        stack.Children.Add(add);
        return stack;
    }

    // The row of buttons (How It Works, Show Spilled Files), the how-it-works text when shown, the totals,
    // a card per drive, and the button to add another.
    private void Details(StackPanel panel)
    {
        // Set up (LimitGB present) and not paused. This feeds the 'on' count and the 'spilled in
        // total' sum, and its non-emptiness is the same test that shows the totals below.
        var configured = _drives.Where(d => d.Pair.LimitGB != null && !d.Pair.LimitPaused).ToList();  // The switched-off drives are left out of the totals
        // The 7-day figures pool the days of every drive shown, including paused and unconfigured
        // ones, whereas the 'spilled in total' figure counts configured drives only.
        var recent = FillSpill.Recent(_drives.SelectMany(d => d.Days));
        // How it works: the sentence and the picture, shown only under this button, which is remembered.
        var switchRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // The choice of this page's own how-it-works panel, not an expander
        var how = new Button { Style = Ui.StyleOf("MacButton"), VerticalAlignment = VerticalAlignment.Center };
        var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The icon changes with ShowHow, so the button shows whether the text is open.
        inner.Children.Add(Mac.Icon(SpillStats.ShowHow ? "\uE70E" : "\uE946", 12, Mac.B("MacButtonText")));
        inner.Children.Add(new TextBlock { Text = "How It Works" });
        how.Content = inner;
        AutomationProperties.SetName(how, "How It Works");
        AutomationProperties.SetAutomationId(how, "FillSpillHow");
        // ShowHow is part of the verdict, so flipping it and then running Update later always
        // rebuilds the page with the text shown or hidden.
        how.Click += (_, _) => { SpillStats.ShowHow = !SpillStats.ShowHow; Later(() => Update(AppState.Current)); };
        switchRow.Children.Add(how);
        // SpilledButton returns null when no drive has spilled; the row then holds only How It
        // Works.
        var show = SpilledButton();
        if (show != null)
        {
            show.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetAutomationId(show, "FillSpillShowSpilled");
            switchRow.Children.Add(show);
        }
        panel.Children.Add(switchRow);
        // What happens, in the words and the picture (FillSpillUi.Diagram)
        if (SpillStats.ShowHow)
        {
            var explain = new StackPanel { Spacing = 10 };
            explain.Children.Add(Mac.Secondary("For each cloud drive you set your plan size and how much space to keep free. When " +
                "the drive fills past that, its oldest files (by date modified) spill over to the folder it's paired with, on your NAS or a drive attached to this PC, so " +
                "the cloud always has room for new files and nothing is lost. Add as many cloud drives and accounts as you " +
                "use, each with a NAS folder of its own. Set it up when you add a cloud drive (+, step 3) or with Configure " +
                "below; you confirm what will spill before anything moves. The switch on each drive pauses spilling and keeps " +
                "its settings; Configure → Remove Fill & Spill takes it off entirely.", "MacCallout", true));
            explain.Children.Add(FillSpillUi.Diagram("your cloud drive"));
            AutomationProperties.SetAutomationId(explain, "FillSpillHowText");
            panel.Children.Add(explain);
        }
        // The totals, shown once a drive is set up and switched on.
        if (_drives.Any(d => d.Pair.LimitGB != null && !d.Pair.LimitPaused))
        {
            var culture = CultureInfo.CurrentCulture;
            // Four stat cards laid out with Dash.Flow, each at least 140 wide with a 10 gap
            // between them.
            panel.Children.Add(Dash.Flow([
                Stat("Cloud drives on", $"{configured.Count} of {_drives.Count}", "set to spill when full", id: "FillSpillOn"),
                Stat("Came in · 7 days", $"{(recent.New > 0 ? "+" : "")}{SpillData.Text(recent.New)}", "new data in the cloud", Mac.C("MacBlue"), "FillSpillCameIn"),
                Stat("Spilled · 7 days", SpillData.Text(recent.Moved), FillSpillUi.Plural(recent.Files, "file"), Mac.C("MacTeal"), "FillSpillSpilled"),
                Stat("Spilled in total", configured.Sum(d => d.Moved).ToString("N0", culture), "files now on the NAS only", id: "FillSpillTotal")
            ], minWidth: 140, gap: 10));
        }
        // One card per pair.
        foreach (var d in _drives)
        {
            // Each DriveCard call for a set-up pair also puts its live strip into _strips.
            panel.Children.Add(DriveCard(d));
        }
        // And a button to add another.
        var another = new Button { Style = Ui.StyleOf("MacButton"), HorizontalAlignment = HorizontalAlignment.Left };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        row.Children.Add(Mac.Icon("\uE710", 12, Mac.B("MacButtonText")));
        row.Children.Add(new TextBlock { Text = "Add Another Cloud Drive" });
        another.Content = row;
        ToolTipService.SetToolTip(another, "Pair another cloud drive, or another account, with a NAS folder of its own and set its Fill & Spill");
        AutomationProperties.SetName(another, "Add Another Cloud Drive");
        AutomationProperties.SetHelpText(another, "Pair another cloud drive, or another account, with a NAS folder of its own and set its Fill & Spill");
        AutomationProperties.SetAutomationId(another, "FillSpillAddAnother");
        // The task is discarded, so the click returns at once and the Pro check or add route runs
        // on its own.
        another.Click += (_, _) => Later(() => _ = AddCloudDriveAsync());
        panel.Children.Add(another);
    }

    // The button that shows the spilled files: none when nothing has spilled yet, a menu with an entry per drive
    // when more than one drive has spilled, and a plain button when one has.
    private Button SpilledButton()
    {
        // Only drives with at least one spilled file count. For example, drives with 3 and 0 files
        // moved give a count of 1 and a plain button, not a menu.
        var drives = _drives.Where(d => d.Moved > 0).ToList();
        if (drives.Count > 1)
        {
            // The menu opens with an entry for all drives and a separator, then one entry per
            // drive with spilled files, identified by its display name.
            List<MenuFlyoutItemBase> items = [Mac.Item("All Cloud Drives", () => FillSpillUi.ShowSpilledFiles(), true), new MenuFlyoutSeparator()];
            items.AddRange(drives.Select(d => Mac.Item(d.Pair.DisplayName, () => FillSpillUi.ShowSpilledFiles(d.Pair.DisplayName))));
            return Mac.PullDown("Show Spilled Files", items);
        }
        // With exactly one drive spilled, the plain button shows all spilled files without naming
        // the drive; with none, there is no button.
        return drives.Count != 1 ? null
            : Mac.Button("Show Spilled Files", () => FillSpillUi.ShowSpilledFiles(), appearance: "MacButton");
    }

    // 'Add Another Cloud Drive': on the base edition Fill & Spill is not available, so say that it needs Pro;
    // otherwise open the add-pair route for a cloud drive.
    private async Task AddCloudDriveAsync()
    {
        // The edition is read when clicked, not when the page was built.
        if (AppState.Current.Basic)
        {
            await LicenseUi.NeedsProAsync("Fill & Spill", "");
            return;
        }
        _add(true);
    }

    // Run a handler after this event has unwound (see GuardedQueue.Post), so the page is not rebuilt from
    // inside its own event.
    private void Later(Action a)
    {
        // When Post returns false, the action runs at once on the calling thread, so the handler
        // is never lost.
        if (!GuardedQueue.Post(DispatcherQueue, () => a()))
        {
            a();  // no dispatcher: run inline
        }
    }

    /// <summary>One cloud-drive pair as a card: the icon, the pair's name, the cloud drive and the NAS folder, the
    /// on-off switch that starts and stops spilling for this pair, the link to the pair's own Fill &amp; Spill
    /// page, and, when set up, why it waits, the live strip and the details (FillSpillPanel.Details).</summary>
    private Border DriveCard(Drive d)
    {
        // The head has four columns: icon, names (filling the rest), the state (a pill or the
        // switch) and Configure.
        var p = d.Pair;
        var stack = new StackPanel { Spacing = 12 };
        var head = new Grid { ColumnSpacing = 10 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(CloudIcon(d.Service, 32));

        var names = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        names.Children.Add(Mac.Text(p.DisplayName, "MacHeadline"));
        // DestParts splits the pair's NAS target against the configured NAS host into the two
        // parts that PathLines draws.
        var (main, tail) = FillSpill.DestParts(p.Nas, AppState.Current.Settings.Nas.Host);
        names.Children.Add(Mac.PathLines(main, "MacCaptionSecondary", null, $"{d.Service}  →  ", tail, tail));
        Grid.SetColumn(names, 1);
        head.Children.Add(names);

        // A pair without LimitGB has no switch, strip or details; it gets a pill here and a setup
        // hint below.
        if (p.LimitGB == null)
        {
            // Not set up yet
            var offPill = Pill("Not set up", Mac.C("MacSecondaryText"), small: true);
            Grid.SetColumn(offPill, 2);
            head.Children.Add(offPill);
        }
        else
        {
            // The word beside the switch says whether it is on, and turning the switch flips this pair's pause
            // flag (FillSpillUi.SetPausedAsync); the settings are kept either way.
            var light = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            // The pause flag is captured when the card is built; the switch starts in the opposite
            // position.
            var paused = p.LimitPaused;
            light.Children.Add(Mac.Text(paused ? "Off" : "On", "MacCaption", paused ? Mac.B("MacSecondaryText") : Mac.ForText(Mac.C("MacTeal")), false, FontWeights.SemiBold));
            var sw = new MacSwitch(!paused) { VerticalAlignment = VerticalAlignment.Center, Tint = Mac.C("MacTeal") };
            var switchHelp = paused ? "Switch on to start spilling again" : "Switch off to pause spilling. The plan size and keep-free settings are kept";
            ToolTipService.SetToolTip(sw, switchHelp);
            AutomationProperties.SetName(sw, $"Fill & Spill for {p.DisplayName}");
            AutomationProperties.SetHelpText(sw, switchHelp);
            AutomationProperties.SetAutomationId(sw, "FillSpillSwitch");
            // IsOn is read when the toggle fires, and the pause flag is its opposite. The card
            // itself is not redrawn here; the change reaches the page through the _changed
            // callback.
            sw.Toggled += (_, _) => { var pause = !sw.IsOn; Later(() => FillSpillUi.SetPausedAsync(p, pause, _changed)); };
            light.Children.Add(sw);
            Grid.SetColumn(light, 2);
            head.Children.Add(light);
        }
        // The link to the pair's own Fill & Spill page - set it up, or change the plan size and what is kept
        // free.
        var configure = Mac.Button("Configure", () => Later(() => FillSpillUi.ConfigureAsync(p, _changed)), appearance: "MacButton");
        configure.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(configure, "FillSpillConfigure");
        AutomationProperties.SetName(configure, $"Configure Fill & Spill for {p.DisplayName}");
        Grid.SetColumn(configure, 3);
        head.Children.Add(configure);
        stack.Children.Add(head);

        // When set up: why it waits, the live strip, and the details (numbers, bar, forecast, chart)
        if (p.LimitGB != null)
        {
            // LimitGB holds the plan size and the amount to keep free, both in whole GB.
            var (gb, free) = p.LimitGB.Value;
            // Why the pair is held, if it is: switched off, waiting for another pair's spill, or a spill wait.
            if (p.LimitPaused)
            {
                // Only one note shows, in this order: switched off first, then a clash with
                // another pair, then the wait recorded by SpillStats.
                stack.Children.Add(new Border
                {
                    Child = FillSpillUi.Label("Switched off: nothing spills. The settings are kept, and the drive is " +
                        "still measured; switch it on to start spilling again.", "\uE769", Mac.B("MacSecondaryText"), null, "MacCallout"),
                    Padding = new Thickness(10),
                    CornerRadius = new Microsoft.UI.Xaml.CornerRadius(8),
                    Background = Mac.Tint(Mac.C("MacSecondaryText"), 0.1)
                });
            }
            else if (d.Wait is { } wait)
            {
                var warning = Mac.C("MacOrange");
                var waiting = FillSpillUi.Label(wait, "\uE814", Mac.ForText(warning), null, "MacCallout");
                AutomationProperties.SetAutomationId(waiting, "FillSpillWaiting");
                stack.Children.Add(new Border { Child = waiting, Padding = new Thickness(10), CornerRadius = new Microsoft.UI.Xaml.CornerRadius(8), Background = Mac.Tint(warning, 0.1) });
            }
            else if (SpillStats.Waits.GetValueOrDefault(p.Id) is { } wait2)
            {
                // The spill waits (SpillWaitNote carries the wording)
                stack.Children.Add(SpillWaitNote.Make(wait2, SpillStats.CloudOnly.TryGetValue(p.Id, out var left) ? left : null));
            }

            // The live strip, made anew on every rebuild
            var strip = new SpillLiveStrip(FileSyncPage.CloudTint(d.Service));
            // Keyed by pair id, so a second card for the same id would replace the first strip.
            // ShowLive looks up each strip's run by this id and passes it the destination kind.
            _strips[p.Id] = (strip, PairMenu.DestKind(p, AppState.Current.Settings));
            stack.Children.Add(strip);

            // A paused pair's figures stay visible but dimmed to 55% opacity.
            var active = new StackPanel { Spacing = 12, Opacity = p.LimitPaused ? 0.55 : 1 };
            Details(active, d, gb, free);
            stack.Children.Add(active);
        }
        else
        {
            // Dest is the label read from FillSpill.DestLabel when the drives were loaded.
            stack.Children.Add(Mac.Secondary($"Not set up. Use Configure to enter your plan size and how much space to keep free; when {d.Service} fills past that, its oldest files spill to {d.Dest}.", "MacCallout", true));
        }

        var bar = new Border
        {
            Child = stack,
            Padding = new Thickness(14),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(12),
            Background = Mac.Wash(0.025),
            BorderBrush = Mac.Wash(0.08),
            BorderThickness = new Thickness(1)
        };
        AutomationProperties.SetAutomationId(bar, "FillSpillDrive");
        AutomationProperties.SetName(bar, p.DisplayName);
        return bar;
    }

    /// <summary>Used and what is left before spilling (FillSpillPanel.RoomLabel), the bar (UsageBar), the numbers of FillSpill.Recent, the forecast line, and the episodes chart (SpillChart).</summary>
    private static void Details(StackPanel into, Drive d, int planGb, int freeGb)
    {
        // A binary gigabyte of 1,073,741,824 bytes, used for both the plan and the spill line.
        const double gbBytes = 1024.0 * 1024 * 1024;
        // keep is the spill line, plan minus free. For a 200 GB plan keeping 20 GB free, that is
        // 180 GB, or 193,273,528,320 bytes.
        double limit = planGb * gbBytes, keep = (planGb - freeGb) * gbBytes;
        var recent = FillSpill.Recent(d.Days);
        // When the window has no days, both rates are zero instead of dividing by zero.
        double newPerDay = recent.Days > 0 ? recent.New / recent.Days : 0,
            movedPerDay = recent.Days > 0 ? recent.Moved / (double)recent.Days : 0;
        var culture = CultureInfo.CurrentCulture;

        // The used amount, the plan it is measured against, and the room left, above the bar.
        var spread = new StackPanel { Spacing = 6 };
        var row = new Grid { ColumnSpacing = 6 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Aligned to the bottom, so the smaller texts sit on the line of the used figure.
        var used = Mac.Text(d.Used is { } u1 ? FillSpillUi.Gb(u1) : "–", "MacTitle2", null, false, FontWeights.SemiBold);
        used.VerticalAlignment = VerticalAlignment.Bottom;
        AutomationProperties.SetAutomationId(used, "FillSpillUsed");
        row.Children.Add(used);
        // The number of GB in the drive's plan, kept beside the used figure as a reminder of its size.
        var plan = Mac.Secondary($"used of your {planGb:N0} GB plan", "MacBody");
        plan.VerticalAlignment = VerticalAlignment.Bottom;
        plan.Margin = new Thickness(0, 0, 0, 3);
        Grid.SetColumn(plan, 1);
        row.Children.Add(plan);
        // Held covers a paused pair and a clash with another pair, but not a wait recorded only in
        // SpillStats.
        var held = d.Pair.LimitPaused || d.Wait != null;
        // RoomLabel is given the spill line, not the plan size, so 'over' means past plan minus
        // free.
        var over = RoomLabel(d.Used, keep, quiet: held);  // A held pair over the limit does not say 'spilling'
        over.VerticalAlignment = VerticalAlignment.Bottom;
        over.Margin = new Thickness(0, 0, 0, 3);
        Grid.SetColumn(over, 2);
        row.Children.Add(over);
        spread.Children.Add(row);
        // The bar gets the used amount (possibly null), the plan in bytes and the spill line.
        spread.Children.Add(new UsageBar(d.Used, limit, keep));
        var scale = new Grid();
        scale.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        scale.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var zero = Mac.Secondary("0 GB", "MacCaption"); Mac.Size(zero, 11);
        scale.Children.Add(zero);
        var note = Mac.Secondary($"spills above {planGb - freeGb:N0} GB  ▏  {planGb:N0} GB", "MacCaption"); Mac.Size(note, 11);
        Grid.SetColumn(note, 1);
        scale.Children.Add(note);
        spread.Children.Add(scale);
        // Shown only when at least one file of this pair is counted as cloud-only.
        if (SpillStats.CloudOnly.TryGetValue(d.Pair.Id, out var co) && co.Files > 0)
        {
            var cloudOnly = FillSpillUi.Label($"{FillSpillUi.Plural(co.Files, "file")} ({Words.Size(co.Bytes)}) only in the cloud, not on this PC: each one downloads when it's its turn to spill.", "\uE753", Mac.B("MacSecondaryText"), null, "MacCaption");
            AutomationProperties.SetAutomationId(cloudOnly, "FillSpillCloudOnly");
            spread.Children.Add(cloudOnly);
        }
        into.Children.Add(spread);
        into.Children.Add(Dash.Flow([
            Stat("Plan size", $"{planGb:N0} GB", "what you subscribe to"),
            Stat("Keep free", $"{freeGb:N0} GB", "always available"),
            Stat("Coming in", $"{(newPerDay > 0 ? "+" : "")}{SpillData.Text(newPerDay)}/day", "average, last 7 days", Mac.C("MacBlue")),
            Stat("Spilling out", $"{SpillData.Text(movedPerDay)}/day", $"{FillSpillUi.Plural(recent.Files, "file")} in 7 days", Mac.C("MacTeal"))
        ], minWidth: 140, gap: 10));

        // A say-when on the growth numbers above, once the drive has been measured
        if (d.Used is { } usedB)
        {
            // Zero when the drive is already past the line or inflow is under 1,000,000 bytes a
            // day; otherwise the remaining room divided by the daily inflow, rounded and at least
            // 1. For example, 170 GB used against a 180 GB line at 2 GB a day gives 5; 0.3 GB left
            // at 1 GB a day rounds to 0 and becomes 1.
            var days = usedB > keep || newPerDay < 1_000_000 ? 0 : Math.Max(1, (int)Math.Round((keep - usedB) / newPerDay));
            // The arms are tried in order, so being over the line outranks the rate. The rate arm
            // uses the same 1,000,000 threshold as days, so it never says '0 days'.
            var verdict = (d.Pair.LimitPaused, d.Wait) switch
            {
                _ when usedB > keep && held => $"Over the limit, but nothing spills while Fill & Spill is {(d.Pair.LimitPaused ? "switched off" : "waiting")}.",
                _ when usedB > keep => $"Spilling now: the oldest files move to the NAS after each sync until {FillSpillUi.Gb(usedB - keep)} is freed.",
                _ when newPerDay >= 1_000_000 => $"At about {FillSpillUi.Gb(newPerDay)} a day coming in, spilling starts in about " +
                    $"{days} day{(days == 1 ? "" : "s")}.",
                _ => "Little or nothing new has come in lately, so nothing is expected to spill soon."
            };
            var forecast = FillSpillUi.Label(verdict, "\uE787", Mac.B("MacSecondaryText"), null, "MacCallout");
            AutomationProperties.SetAutomationId(forecast, "FillSpillForecast");
            into.Children.Add(forecast);
        }

        // The chart gets the days as SpillData.Filled returns them, with the pair's name.
        into.Children.Add(new SpillChart(SpillData.Filled(d.Days, 30), d.Pair.DisplayName));
    }

    // A drive's use against its limit: 'GB before spilling' while it fits, or the amount over the line when it doesn't.
    // A note that it is measured after the next sync, when nothing has measured it yet: a nought here would
    // read as plenty of room.
    private static FrameworkElement RoomLabel(long? used, double limit, bool quiet)
    {
        // A null used amount means the pair has not been measured; this note replaces a figure
        // that would read as plenty of room.
        if (used is not { } u)
        {
            return Mac.Secondary("Measured after the next sync", "MacBody");
        }
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        // Strictly greater, so use exactly at the line counts as 0 GB before spilling. For
        // example, 185 GB used against a 180 GB line reads 'Over by 5 GB, spilling', or without ',
        // spilling' when quiet.
        var over = u > limit;
        var brush = over ? Mac.ForText(Mac.C("MacOrange")) : Mac.ForText(Mac.C("MacGreen"));
        panel.Children.Add(Mac.Icon(over ? "\uE896" : "\uEC61", 13, brush));
        panel.Children.Add(Mac.Text(over ? $"Over by {FillSpillUi.Gb(u - limit)}" + (quiet ? "" : ", spilling") : $"{FillSpillUi.Gb(limit - u)} before spilling", "MacBody", brush));
        AutomationProperties.SetAutomationId(panel, "FillSpillRoom");
        return panel;
    }

    // The stats row: a label, the value (tabular figures), and a line of detail.
    private static Border Stat(string title, string value, string detail = "", Windows.UI.Color? tint = null, string id = null)
    {
        var stack = new StackPanel { Spacing = 2 };
        // A narrow card would wrap the texts, so each shrinks to the width instead
        stack.Children.Add(new ShrinkToFit(Mac.Secondary(title, "MacCaption"), 0.85));
        var stat = Mac.Text(value, "MacTitle3", tint is { } t ? Mac.ForText(t) : null, false, FontWeights.SemiBold);
        // Tabular figures give every digit the same width, so the values line up across cards.
        Microsoft.UI.Xaml.Documents.Typography.SetNumeralAlignment(stat, Microsoft.UI.Xaml.FontNumeralAlignment.Tabular);
        // The id goes on the value text only, not on the whole card.
        if (id != null)
        {
            AutomationProperties.SetAutomationId(stat, id);
        }
        stack.Children.Add(new ShrinkToFit(stat, 0.7));
        // With the default empty detail, no third line is added.
        if (detail.Length > 0)
        {
            var sub = Mac.Secondary(detail, "MacCaption"); Mac.Size(sub, 11);
            stack.Children.Add(new ShrinkToFit(sub, 0.85));
        }
        return new Border { Child = stack, Padding = new Thickness(10), CornerRadius = new Microsoft.UI.Xaml.CornerRadius(8), Background = Mac.Wash(0.04) };
    }

    /// <summary>
    /// The small style uses secondary text, a 0.15 tint and tighter padding; the normal style uses
    /// the default text colour, a 0.14 tint and more padding.
    /// </summary>
    private static Border Pill(string text, Windows.UI.Color color, bool small = false)
    {
        var label = Mac.Text(text, small ? "MacCaption" : "MacCallout", small ? Mac.B("MacSecondaryText") : null, false, small ? FontWeights.SemiBold : FontWeights.Medium);
        var pill = Mac.AsCapsule(new Border
        {
            Child = label,
            Background = Mac.Tint(color, small ? 0.15 : 0.14),
            Padding = small ? new Thickness(8, 3, 8, 3) : new Thickness(10, 4, 10, 5),
            VerticalAlignment = VerticalAlignment.Center
        });
        // The pill's text doubles as its accessible name.
        AutomationProperties.SetName(pill, text);
        return pill;
    }

    // The cloud drive's tile, in its tint (FileSyncPage.CloudTint).
    internal static Border CloudIcon(string service, double size)
    {
        // Sizes scale with the tile: at 32 the corners are 7.68 and the glyph is 16; the
        // background is the service tint at 0.16.
        var tint = FileSyncPage.CloudTint(service);
        return new Border
        {
            Width = size, Height = size, CornerRadius = new Microsoft.UI.Xaml.CornerRadius(size * 0.24),
            Background = Mac.Tint(tint, 0.16), VerticalAlignment = VerticalAlignment.Center,
            Child = new FontIcon { Glyph = "\uE753", FontSize = size * 0.5, Foreground = Ui.Brush(tint),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
    }

    // A cloud-drive pair as drawn: its service, where it spills to, what it uses, how many files it has spilled,
    // its days of spill history, and why it waits, if it does.
    private sealed record Drive(Pair Pair, string Service, string Dest, long? Used, int Moved, List<SpillDay> Days, string Wait);
}
