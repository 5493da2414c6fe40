/*
 * The File Protection page, built in code on ProtectStore: a head card with the on/off switch and
 * the hash list (Update Now), what the protection looks at (File Sync, Bastions, the ransomware
 * guard and its count, the mass-change guard and its percentage), Check a Folder with the running
 * check's progress and Stop, the pairs File Protection paused (Resume Sync), and the quarantine:
 * the files held, ticked to put back (where they were or somewhere chosen), delete, copy their
 * hashes or export the list, each with Look Up and Show Folder. Show rebuilds only when its
 * fingerprint moves, so ticks and open menus survive the status ticks; a running check's numbers
 * come through Progress into the one line that shows them.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using NasSync.Core;
using NasSync.Core.Protect;
using NasSync.Core.Status;

namespace NasSync.App.Pages;

public sealed partial class FileProtectionPage : Page, IShownPage
{
    /// <summary>The ids of the quarantined files ticked; ids that leave quarantine drop out at the next Show.</summary>
    private readonly HashSet<string> _picked = new(StringComparer.Ordinal);
    /// <summary>What the page was last built from; empty forces a rebuild.</summary>
    private string _key = "";
    /// <summary>The running check's words and bar, set by Progress without a rebuild.</summary>
    private TextBlock? _scanWords;
    /// <summary>
    /// Check sets this and _scanWords to null on every rebuild and fills them only while a check
    /// runs, so ShowScan has nothing to write to the rest of the time.
    /// </summary>
    private MacBar? _scanBar;

    /// <summary>
    /// Only loads the XAML. The page takes no store or page events until Shown subscribes to them.
    /// </summary>
    public FileProtectionPage() => InitializeComponent();

    /// <summary>
    /// Builds the page ahead of showing it without subscribing to anything, so nothing updates it
    /// until Shown.
    /// </summary>
    public void Warm()
    {
        ProtectStore.Reload();
        Show();
    }

    /// <summary>
    /// Subscribes the three handlers that Hidden removes. The two methods must stay paired, or each
    /// showing would add one more Show or ShowScan call per event.
    /// </summary>
    public void Shown()
    {
        ProtectStore.Changed += Show;
        ProtectStore.Progress += ShowScan;
        AppState.Current.PagesChanged += Show;
        // The reload and rebuild run after subscribing, so the page starts from the store's
        // current state even if nothing changed while it was hidden.
        ProtectStore.Reload();
        Show();
    }

    /// <summary>
    /// _key and _picked are left as they are, so the next Shown skips the rebuild when nothing
    /// moved, and the ticks are still there.
    /// </summary>
    public void Hidden()
    {
        ProtectStore.Changed -= Show;
        ProtectStore.Progress -= ShowScan;
        AppState.Current.PagesChanged -= Show;
    }

    /// <summary>
    /// An empty _key cannot match any fingerprint, so the next Show rebuilds even when nothing in
    /// the key changed. ResumeAsync gets this as its callback.
    /// </summary>
    private void Redraw()
    {
        _key = "";
        Show();
    }

    /// <summary>
    /// Rebuilds Body only when the fingerprint of everything drawn differs from _key. Handlers that
    /// change a tick or a setting just call Show again.
    /// </summary>
    private void Show()
    {
        var st = AppState.Current;
        var s = st.Settings;
        var o = s.Protect;
        var meta = ProtectStore.Meta;
        // Ticks whose file is no longer held are dropped before the key is built. For example,
        // ticks {a,b} with held {b,c} become {b}, so the tick-all box and the buttons match the
        // list.
        _picked.IntersectWith(ProtectStore.HeldIds);
        // Keeps only the pairs for which Protection.Now returns a value. This list feeds both the
        // key and the Paused section.
        var paused = s.FileSync.Pairs.Select(p => (p, now: Protection.Now(st.Files, p.Id, p.Protect, o)))
            .Where(x => x.now is not null).ToList();
        // The key joins every value the page draws, including the ticks, so ticking a file changes
        // it and forces a rebuild. The null-forgiving x.now! is covered by the filter above.
        var key = string.Join("|", o.On, o.Sync, o.Bastion, o.Ransom, o.RansomMin, s.Safety.Enabled, s.Safety.Percent,
            meta.Count, meta.Updated > 0 ? ProtectStore.Ago(meta.Updated) : "", ProtectStore.Updating, ProtectStore.Scanning,
            ProtectStore.Stopping, ProtectStore.Working, string.Join(",", ProtectStore.HeldIds), ProtectStore.Found.Count,
            string.Join(",", paused.Select(x => x.p.Id + ">" + x.p.DisplayName + ">" + x.now!.Line)), string.Join(",", _picked),
            ProtectStore.Light());
        // While Ui.MenuOpen returns true nothing is rebuilt and _key keeps its old value, so a
        // later Show with the same fingerprint still rebuilds.
        if (key == _key || Ui.MenuOpen(XamlRoot, Show)) return;
        // _key is set only when the page is actually rebuilt, never on a skipped call.
        _key = key;
        Body.Children.Clear();
        Body.Children.Add(Head(o, meta));
        Body.Children.Add(Options(o, s.Safety));
        // Check must run on every rebuild, because it resets or recreates the controls that
        // ShowScan writes to.
        Body.Children.Add(Check(o));
        // The section appears only when at least one pair is held.
        if (paused.Count > 0) Body.Children.Add(Paused(paused.Select(x => (x.p, x.now!)).ToList()));
        Body.Children.Add(Quarantine());
    }

    /// <summary>The switch, what the protection is, and the hash list with Update Now.</summary>
    private static UIElement Head(ProtectSettings o, ProtectMeta meta)
    {
        // This calls the same ProtectStore.Light that feeds the key, so a change in its tone or
        // words triggers the rebuild that shows it.
        var light = ProtectStore.Light();
        var head = new Grid { ColumnSpacing = 12 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(Mac.Feature("Protection", 44));
        var words = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(Mac.Text("File Protection", "MacTitle3"));
        words.Children.Add(Mac.Line(Mac.StatusIcon(light.Tone, 12), Mac.Secondary(light.Words, "MacCallout")));
        Grid.SetColumn(words, 1);
        head.Children.Add(words);
        var on = new MacSwitch(o.On) { VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(on, "File Protection");
        AutomationProperties.SetAutomationId(on, "ProtectOn");
        // The task from SetAsync is discarded. The second argument is a short label of what
        // changed.
        on.Toggled += (_, _) => _ = ProtectStore.SetAsync(p => p.On = on.IsOn, on.IsOn ? "on" : "off");
        Grid.SetColumn(on, 2);
        head.Children.Add(on);

        var stack = new StackPanel { Spacing = 12 };
        stack.Children.Add(head);
        stack.Children.Add(Mac.Secondary("Every file is checked against a public list of SHA-256 hashes that security researchers "
            + "reported as malware. A file that matches is moved to an encrypted quarantine, where it can't be opened.", "MacCallout", true));
        stack.Children.Add(Mac.Divider());
        // Three cases: the count with its age once a list exists, "Downloading" while the first
        // update runs, else not downloaded.
        var list = meta.Count > 0
            ? $"{meta.Count:N0} hashes · updated {ProtectStore.Ago(meta.Updated)}"
            : ProtectStore.Updating ? "Downloading the hash list…" : "The hash list isn't downloaded yet.";
        // Update Now is enabled only while protection is on and no update is running.
        var update = Mac.Button("Update Now", ProtectStore.Update, "MacButton", o.On && !ProtectStore.Updating);
        AutomationProperties.SetAutomationId(update, "ProtectUpdate");
        var left = Mac.Line(Mac.Symbol("list.bullet.rectangle", 14), Mac.Text(list, "MacBody"));
        if (ProtectStore.Updating) left.Children.Add(Mac.Spinner(14));
        stack.Children.Add(Mac.Spread(left, update));
        return Mac.Card(stack, 18);
    }

    /// <summary>What is checked, and the two guards that pause a pair.</summary>
    private static UIElement Options(ProtectSettings o, SafetySettings safety)
    {
        // The Sync and Bastion boxes pass o.On as their enabled flag, so they grey out when
        // protection is off. The ransomware and mass-change boxes pass no such flag.
        var sync = Mac.CheckBox("Check files as File Sync copies them", o.Sync,
            v => _ = ProtectStore.SetAsync(p => p.Sync = v, "File Sync " + (v ? "on" : "off")), "ProtectSync", o.On);
        var bastion = Mac.CheckBox("Check files moved into a Bastion", o.Bastion,
            v => _ = ProtectStore.SetAsync(p => p.Bastion = v, "Bastions " + (v ? "on" : "off")), "ProtectBastion", o.On);
        var ransom = Mac.CheckBox("Pause a pair when files in it look encrypted by ransomware, at", o.Ransom,
            v => _ = ProtectStore.SetAsync(p => p.Ransom = v, "ransomware guard " + (v ? "on" : "off")), "ProtectRansom");
        // Each menu item is its label, whether it is the current choice, and the action that
        // stores it.
        var count = Mac.PopUp(o.RansomMin + " files", ProtectSettings.RansomChoices.Select(n => (n + " files", n == o.RansomMin,
            (Action)(() => _ = ProtectStore.SetAsync(p => p.RansomMin = n, $"ransomware guard at {n} files")))), "ProtectRansomCount");
        // The file-count menu can be changed only while the ransomware guard is ticked.
        count.IsEnabled = o.Ransom;
        // SetSafetyAsync always takes both values. Ticking keeps the current percentage, and
        // picking a percentage keeps the current on/off state.
        var guard = Mac.CheckBox("Pause a pair before a sync that would change more than", safety.Enabled,
            v => _ = ProtectStore.SetSafetyAsync(v, safety.Percent), "ProtectSafety");
        var percent = Mac.PopUp(safety.Percent + "%", SafetySettings.Choices.Select(n => (n + "%", n == safety.Percent,
            (Action)(() => _ = ProtectStore.SetSafetyAsync(safety.Enabled, n)))), "ProtectSafetyPercent");
        percent.IsEnabled = safety.Enabled;
        return Mac.SettingsSection("What it watches", [
            sync, bastion,
            Mac.Line(ransom, count),
            Mac.Line(guard, percent, Mac.Text("of its files", "MacBody")),
        ], "A paused pair waits until you choose on this page or in File Sync whether it goes on.", "ProtectOptions");
    }

    /// <summary>Check a Folder, or the check running with its progress and Stop.</summary>
    private UIElement Check(ProtectSettings o)
    {
        var stack = new StackPanel { Spacing = 8 };
        // Both fields are cleared first, so with no check running they stay null and ShowScan
        // returns at once.
        _scanWords = null;
        _scanBar = null;
        // Scanning holds the name of the folder being checked, or null when no check runs.
        if (ProtectStore.Scanning is { } name)
        {
            // Once Stop is pressed, the button reads Stopping… and stays disabled until the next
            // rebuild.
            var stop = Mac.Button(ProtectStore.Stopping ? "Stopping…" : "Stop", ProtectStore.StopScan, "MacButton", !ProtectStore.Stopping);
            AutomationProperties.SetAutomationId(stop, "ProtectStop");
            stack.Children.Add(Mac.Spread(Mac.Line(Mac.Spinner(14), Mac.Text("Checking " + name + "…", "MacBody", bold: true)), stop));
            // The bar runs from 0 to 1 because ShowScan sets a fraction, not a count.
            _scanBar = new MacBar(true) { Minimum = 0, Maximum = 1 };
            _scanWords = Mac.Secondary("", "MacCaption");
            AutomationProperties.SetAutomationId(_scanWords, "ProtectProgress");
            stack.Children.Add(_scanBar);
            stack.Children.Add(_scanWords);
            // Fills in the numbers right away instead of waiting for the next Progress event.
            ShowScan();
        }
        else
        {
            var check = Mac.Button("Check a Folder…", () => _ = ProtectStore.ChooseAndScanAsync(), "MacButton", o.On);
            AutomationProperties.SetAutomationId(check, "ProtectCheckFolder");
            stack.Children.Add(Mac.Spread(Mac.Secondary("Check the files in any folder against the hash list now.", "MacCallout", true), check));
        }
        return Mac.SettingsSection("Check a Folder", [stack], null, "ProtectCheck");
    }

    /// <summary>The running check's numbers: files found while listing, then files and bytes read.</summary>
    private void ShowScan()
    {
        // Progress can arrive when no check section is built, for example after the check
        // finished.
        if (_scanWords is null || _scanBar is null) return;
        var s = ProtectStore.Status;
        // While files are still being listed no total is known, so the bar is indeterminate and
        // only the count so far shows.
        if (s.Listing)
        {
            _scanBar.IsIndeterminate = true;
            _scanWords.Text = "Listing the files: " + ProtectStore.Count(s.Files, "file") + " so far";
            return;
        }
        _scanBar.IsIndeterminate = false;
        // Bytes take precedence when a byte total is known: 30 MB of 120 MB gives 0.25, and
        // Math.Min caps it at 1 if more bytes are reported than expected. Otherwise the file ratio
        // is used (3 of 12 gives 0.25), and 0 when neither total is known.
        _scanBar.Value = s.TotalBytes > 0 ? Math.Min(1.0, (double)s.Bytes / s.TotalBytes) : s.Total > 0 ? (double)s.Files / s.Total : 0;
        // The bytes read are capped at the total here too, so the words never show more than the
        // bar.
        _scanWords.Text = $"{s.Files:N0} of {ProtectStore.Count(s.Total, "file")} checked"
            + (s.TotalBytes > 0 ? " · " + Words.Size(Math.Min(s.Bytes, s.TotalBytes)) + " of " + Words.Size(s.TotalBytes) + " read" : "");
    }

    /// <summary>The pairs File Protection is holding, each with Resume Sync.</summary>
    private UIElement Paused(List<(Pair Pair, ShownPause Now)> paused)
    {
        // One row per held pair: its name, why it was paused, and Resume Sync.
        var rows = paused.Select(x =>
        {
            // Redraw is passed to ResumeAsync as its callback, which forces a full rebuild through
            // an empty key.
            var resume = Mac.Button("Resume Sync…", () => _ = ProtectStore.ResumeAsync(x.Pair, Redraw), "MacButton");
            AutomationProperties.SetAutomationId(resume, "ProtectResume");
            var words = new StackPanel { Spacing = 2 };
            words.Children.Add(Mac.Text(x.Pair.DisplayName, "MacBody", bold: true));
            words.Children.Add(Mac.Secondary(x.Now.Why, "MacCallout", true));
            return (UIElement)Mac.Spread(words, resume);
        }).ToList();
        return Mac.SettingsSection("Paused by File Protection", rows, null, "ProtectPaused");
    }

    /// <summary>The files held, ticked for what the buttons above them do.</summary>
    private UIElement Quarantine()
    {
        var held = ProtectStore.Held;
        // A snapshot of the ticks at build time. Every tick change rebuilds the page, so the
        // buttons always act on the ticks shown.
        var picked = _picked.ToList();
        // The buttons need at least one tick and no quarantine operation in progress (Working is
        // null).
        var any = picked.Count > 0 && ProtectStore.Working is null;
        var tools = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // Put Back, Put Back To and Delete get Clear as their callback. Copy Hashes does not, so
        // its ticks stay.
        foreach (var (words, act, id) in new (string, Action, string)[]
        {
            ("Put Back…", () => _ = ProtectStore.PutBackAsync(picked, false, Clear), "ProtectPutBack"),
            ("Put Back To…", () => _ = ProtectStore.PutBackAsync(picked, true, Clear), "ProtectPutBackTo"),
            ("Delete…", () => _ = ProtectStore.DeleteAsync(picked, Clear), "ProtectDelete"),
            ("Copy Hashes", () => ProtectStore.CopyHashes(picked), "ProtectCopyHashes"),
        })
        {
            var b = Mac.Button(words, act, "MacButton", any);
            AutomationProperties.SetAutomationId(b, id);
            tools.Children.Add(b);
        }
        // Export List is enabled whenever anything was ever found, even with no ticks, and passes
        // the possibly empty tick list.
        var export = Mac.Button("Export List…", () => _ = ProtectStore.ExportListAsync(picked), "MacButton", ProtectStore.Found.Count > 0,
            "Save the ticked files, or every file File Protection has caught, as a CSV file");
        AutomationProperties.SetAutomationId(export, "ProtectExport");
        tools.Children.Add(export);

        var stack = new StackPanel { Spacing = 8 };
        // Because ticks were trimmed to the held ids, equal counts mean every held file is ticked.
        // The box is disabled when nothing is held.
        var all = Mac.CheckBox("", held.Count > 0 && picked.Count == held.Count, v =>
        {
            _picked.Clear();
            if (v) _picked.UnionWith(ProtectStore.HeldIds);
            Show();
        }, "ProtectTickAll", held.Count > 0, "Tick or clear every file");
        var summary = held.Count == 0 ? "Nothing in quarantine"
            : ProtectStore.Count(held.Count, "file") + " · " + Words.Size(ProtectStore.HeldBytes);
        stack.Children.Add(Mac.Spread(Mac.Line(all, Mac.Text(summary, "MacBody", bold: true)), tools));
        // While Working has text, a spinner line with that text shows under the summary.
        if (ProtectStore.Working is { } working) stack.Children.Add(Mac.Line(Mac.Spinner(14), Mac.Secondary(working, "MacCallout")));
        foreach (var f in held)
        {
            stack.Children.Add(Mac.Divider());
            stack.Children.Add(Row(f));
        }
        return Mac.SettingsSection("Quarantine", [stack],
            "Files in quarantine are kept encrypted on this PC. Put a file back only if you're sure it's safe.", "ProtectQuarantine");

        // Clear only empties the ticks and the key. It doesn't rebuild, so the next Show, from any
        // caller, redraws the page.
        void Clear()
        {
            _picked.Clear();
            _key = "";
        }
    }

    /// <summary>One held file: its tick, name, where it came from, when, its size, Look Up and Show Folder.</summary>
    private UIElement Row(Finding f)
    {
        var g = new Grid { ColumnSpacing = 10 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var id = f.Id;
        // Each tick edits _picked and calls Show. The changed key then rebuilds the page with the
        // buttons enabled or disabled to match.
        var tick = Mac.CheckBox("", _picked.Contains(id), v =>
        {
            if (v) _picked.Add(id);
            else _picked.Remove(id);
            Show();
        }, "ProtectTick", true, "Tick " + f.Name);
        tick.VerticalAlignment = VerticalAlignment.Center;
        g.Children.Add(tick);
        // QuarantineColumns.From supplies the two strings shown after the name, joined by a dot.
        var (where, folder) = QuarantineColumns.From(f);
        var words = new StackPanel { Spacing = 1 };
        words.Children.Add(Mac.Text(f.Name, "MacBody", bold: true));
        words.Children.Add(Mac.Secondary(where + " · " + folder, "MacCaption"));
        // The report line appears only when the finding has report text.
        if (f.Report.Length > 0) words.Children.Add(Mac.Secondary(f.Report, "MacCaption", true));
        Grid.SetColumn(words, 1);
        g.Children.Add(words);
        // The time the file was caught, as ProtectStore.Local returns it, is written as month, day
        // and year plus the short time pattern of the current culture.
        var found = ProtectStore.Local(f.At);
        var facts = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        facts.Children.Add(Mac.Secondary(found.ToString("MMM d, yyyy") + " at " + found.ToString("t"), "MacCaption"));
        // A finding without a recorded size shows "--".
        facts.Children.Add(Mac.Secondary(f.Size is { } size ? Words.Size(size) : "--", "MacCaption"));
        Grid.SetColumn(facts, 2);
        g.Children.Add(facts);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        actions.Children.Add(Mac.PlainIcon("\uE721", "Look up its hash on VirusTotal", () => ProtectStore.LookUp(f), 26, 13));
        actions.Children.Add(Mac.PlainIcon("\uE838", "Show the folder it was in", () => _ = ProtectStore.ShowOriginalFolderAsync(f), 26, 13));
        Grid.SetColumn(actions, 3);
        g.Children.Add(actions);
        // The whole row is named after the file for accessibility tools.
        AutomationProperties.SetName(g, f.Name);
        return g;
    }
}
