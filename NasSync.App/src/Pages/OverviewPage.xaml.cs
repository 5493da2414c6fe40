/*
 * Builds the overview page: a heading, the conflict and busy banners, one status card per feature,
 * and eight dashboard panels that are created once and reused. Shown subscribes Show to three
 * change events, and Hidden removes those subscriptions again. Show refreshes every panel and then
 * joins every value the heading, banners and cards display into one signature string. When that
 * string matches the previous one, only the live texts registered under the page's clock are
 * refreshed; otherwise the Top and Cards panels are cleared and rebuilt. Card rows read _sums and
 * the 24-hour totals through callbacks, so a row built by an earlier Show still shows the newest
 * summary words.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using NasSync.Core;
using NasSync.Core.Nas;
using NasSync.Core.Protect;
using NasSync.Core.Status;
using NasSync.Core.Sync;

namespace NasSync.App.Pages;

public sealed partial class OverviewPage : Page, IShownPage
{
    /// <summary>
    /// One id per hosted dashboard; Fold All and Open All pass the whole list to Folds.Set
    /// together, so a new dashboard needs its id added here to follow those buttons.
    /// </summary>
    static readonly string[] Dashboards = { "dash.activity", "dash.mount", "dash.fillspill",
        "pairtypes", "dash.obsidian", "dash.bastion", "dash.protect", "dash.usage" };

    /// <summary>
    /// Every live text on the page registers with LiveWords under this name, so Refresh and Forget
    /// act on all of them at once; it is also the heading's title text, so renaming it changes
    /// both.
    /// </summary>
    const string Clock = "Overview";
    /// <summary>
    /// True only during the Show call made from Shown, where the usage panel is posted at low
    /// priority; Warm and the event-driven calls run with it false and update that panel inline.
    /// </summary>
    bool _showing;
    /// <summary>
    /// Last signature that was built; it starts empty, and a signature always contains its "|"
    /// separators, so the first Show always builds the cards.
    /// </summary>
    string _shown = "";
    /// <summary>
    /// Sum of Bytes over the file-sync runs RecentRuns returns, shown on the File Sync card as
    /// copied in 24 hours; it is also part of the signature, so a new total rebuilds the cards.
    /// </summary>
    long _copied24;
    /// <summary>
    /// Replaced on each Show; PairWords reads it from live callbacks, so rows built earlier pick up
    /// a newer summary without a rebuild.
    /// </summary>
    Dictionary<string, Core.Status.PairSummary> _sums = new();
    /// <summary>
    /// The dashboard panels live for the page's lifetime and are hosted once in the constructor;
    /// Show only ever calls their Update, never replaces them.
    /// </summary>
    readonly PairTypesPanel _types = new(link: true);
    readonly SpillOverviewPanel _fillSpillDash = new();
    readonly ActivityPanel _activity = new();
    readonly SharesByNasPanel _sharesByNas = new();
    readonly NotesPanel _notesDash = new();
    readonly BastionPanel _bastionDash = new();
    readonly ProtectPanel _protectDash = new();
    readonly UsagePanel _usage = new();
    /// <summary>
    /// Two run readers: one on the default stats file for folder pairs, one on the Notes Sync stats
    /// file.
    /// </summary>
    readonly RecentRuns _fileRuns = new(RunStats.Default);
    readonly RecentRuns _notesRuns = new(new RunStats(NotesSync.StatsFile));
    /// <summary>
    /// Notes totals from the last read; changes count both copied files and deletes, so 3 files and
    /// 2 deletes show as 5 note changes.
    /// </summary>
    long _notesCopied24;
    int _notesChanges24;

    /// <summary>
    /// Card width below which the facts move under the title column: at 600 they sit underneath, at
    /// 700 beside it.
    /// </summary>
    const double FactsBesideFrom = 660;

    public OverviewPage()
    {
        // Must come first, since the named hosts below exist only once the markup is loaded.
        InitializeComponent();
        ActivityHost.Content = _activity;
        SharesHost.Content = _sharesByNas;
        FillSpillHost.Content = _fillSpillDash;
        TypesHost.Content = _types;
        NotesHost.Content = _notesDash;
        BastionHost.Content = _bastionDash;
        ProtectHost.Content = _protectDash;
        UsageHost.Content = _usage;
    }

    /// <summary>
    /// Folding is stored by Folds per id; the panels are not touched here.
    /// </summary>
    void FoldAll_Click(object sender, RoutedEventArgs e) => Folds.Set(Dashboards, true);
    void OpenAll_Click(object sender, RoutedEventArgs e) => Folds.Set(Dashboards, false);

    // Built ahead of showing: the graph reads the run log on first show, and the sizing reads the
    // widest jobs across many pairs, so both are paid while the window is still being written
    public void Warm() => Show();

    /// <summary>
    /// Every Shown must be paired with a Hidden: each += adds another subscription, and a second
    /// one would make Show run twice per event.
    /// </summary>
    public void Shown()
    {
        AppState.Current.PagesChanged += Show;
        ProtectStore.Changed += Show;
        BastionStore.Changed += Show;
        _showing = true;
        // The finally clears the flag even if Show throws, so later event-driven calls never post
        // the usage update by mistake.
        try { Show(); }
        finally { _showing = false; }
    }

    public void Hidden()
    {
        AppState.Current.PagesChanged -= Show;
        ProtectStore.Changed -= Show;
        BastionStore.Changed -= Show;
    }

    /// <summary>
    /// Runs on every status refresh and store change, so the panel updates come first and the
    /// costly card rebuild is skipped whenever the signature is unchanged.
    /// </summary>
    void Show()
    {
        // Reloaded before ProtectKey and ProtectCard read ProtectStore below, so both see the same
        // data.
        ProtectStore.Reload();
        var st = AppState.Current;
        var s = st.Settings;
        var o = st.Overview;
        // One summary per pair, keyed by Id; every sums[p.Id] below relies on it holding every
        // pair, and ToDictionary throws if two pairs share an Id.
        var sums = s.FileSync.Pairs.ToDictionary(p => p.Id, st.Summary);
        _sums = sums;

        // Both run lists are read once and shared by the totals, the activity panel and the notes
        // panel.
        var runs = _fileRuns.Read();
        var notesRuns = _notesRuns.Read();
        _copied24 = runs.Sum(r => r.Bytes);
        _notesCopied24 = notesRuns.Sum(r => r.Bytes);
        _notesChanges24 = notesRuns.Sum(r => r.Files + r.Deletes);

        // Sized served from SpillStats rather than each panel reading every disk itself:
        // this Show() runs on every status refresh, so three panels would have sized every
        // pair's folder (plus the whole Notes vault) from scratch, every couple of seconds
        SpillStats.Load(st);
        // The Fill & Spill dashboard needs a pair that is both in a cloud drive folder and has a
        // size limit; CloudPairs below ignores the limit, so the card can list a drive while this
        // dashboard is hidden.
        var hasCloud = s.FileSync.Pairs.Any(p => p.LimitGB.HasValue && CloudDrives.Service(p.Local) != null);
        FillSpillHost.Visibility = hasCloud ? Visibility.Visible : Visibility.Collapsed;
        if (hasCloud) _fillSpillDash.Update(st);
        // Hidden with no pairs, but still updated, so it is current as soon as the first pair
        // appears.
        TypesHost.Visibility = s.FileSync.Pairs.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _types.Update(st, sums);
        _activity.Update(st, runs, notesRuns);
        _sharesByNas.Update(st);
        _notesDash.Update(st, notesRuns);
        // Status is only asked for when there is at least one box, matching the card, which then
        // shows the set-up wording instead.
        BastionHost.Visibility = BastionStore.List.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (BastionStore.List.Count > 0) _bastionDash.Update();
        _protectDash.Update();
        // The usage panel can take a few seconds: show the cards first, then fill that panel
        // in a beat later instead of holding the page up
        if (_showing) GuardedQueue.Post(DispatcherQueue, Microsoft.UI.Dispatching.DispatcherQueuePriority.Low,
            _usage.Update);
        else _usage.Update();

        // Every value a card or banner shows, joined in a fixed order. Pair summaries go in with
        // Words and Detail blanked, because the rows read those live and a change of wording alone
        // must not rebuild. A null part joins as empty text, so a stopped agent still produces a
        // stable key.
        var signature = string.Join("|",
        [
            o.Overall, o.FileSync, o.Mount, string.Join(",", o.Attention),
            st.AgentRunning,
            string.Join(",", FirstPairs(s, sums).Select(p => $"{p.Id}{sums[p.Id] with { Words = "", Detail = "" }}/{FileSyncPage.IsSyncing(st, p.Id)}/{Resolving.CanSync(p.Id)}")),
            sums.Values.Any(x => x.Running),
            s.FileSync.Pairs.Any(p => p.Enabled),
            s.FileSync.Pairs.Any(p => p.Enabled && !sums[p.Id].Running),
            string.Join(",", s.FileSync.Pairs.Select(p => p.DisplayName + p.Mode)),
            string.Join(",", st.Agent?.Shares.Select(x => x.Name + x.State + x.Detail)
                ?? Array.Empty<string>()),
            string.Join(",", s.ShareOrder),
            string.Join(",", st.Agent?.SignInNeeded.Select(x => x.Key + "=" + x.Value) ?? Array.Empty<string>()),
            _copied24,
            string.Join(",", s.FileSync.Pairs.Select(p => st.Conflicts(p.Id))),
            s.FileSync.Enabled, s.Nas.AutoConnect, st.Agent?.LastMountCheckUtc is null, st.Agent?.MountChecking,
            ProtectKey(s, st),
            o.Notes, st.NotesReason, s.Notes.Vault, s.Notes.Nas, s.Notes.Enabled, s.Notes.IntervalSeconds,
            st.Agent?.NotesRunning, _notesCopied24, _notesChanges24, st.Conflicts("notes"),
            BastionKey(),
            FillSpillKey(s, st, o),
            DrivesKey(s, st, o),
            BusyUi.OverviewKey(s, st),
        ]);
        // Unchanged: the cards stay, and only the clock's live texts are asked to update.
        if (signature == _shown)
        {
            LiveWords.Default.Refresh(Clock);
            return;
        }
        // Stored before building, so an event raised while the cards are being built compares
        // against the new signature.
        _shown = signature;
        // Cards are rebuilt while the tips may be up, which orphans a hover tip
        // and strands it on screen: drop whatever is open before swapping
        LiveWords.Default.Forget(Clock);

        // Rebuilt in a fixed order: heading, then the conflicts banner, then the busy banner; each
        // banner is skipped when its builder returns null.
        Top.Children.Clear();
        Top.Children.Add(Heading(s, o));
        var conflicts = ConflictsBanner(s, st);
        if (conflicts != null) Top.Children.Add(conflicts);
        var busy = BusyUi.OverviewBanner(s, st);
        if (busy != null) Top.Children.Add(busy);

        // Card order is fixed here and does not depend on state; every card is always present, and
        // empty features show their set-up wording.
        Cards.Children.Clear();
        Cards.Children.Add(MountCard(s, st, o));
        Cards.Children.Add(DrivesCard(s, st, o));
        Cards.Children.Add(FilesCard(s, st, o, sums));
        Cards.Children.Add(FillSpillCard(s, st, o));
        Cards.Children.Add(NotesCard(s, st, o));
        Cards.Children.Add(BastionOverviewCard());
        Cards.Children.Add(ProtectCard(s, st));
    }

    /// <summary>
    /// Covers every fact BastionOverviewCard shows per box (name, status, open, busy, NAS folder,
    /// pending) plus the overall light and busy flag, so any change there rebuilds the card.
    /// </summary>
    static string BastionKey()
    {
        return string.Join(",",
        [
            BastionStore.Overall, BastionStore.AnyBusy,
            string.Join("/", BastionStore.List.Select(b => b.Name + BastionStore.Status(b) + BastionStore.IsOpen(b.Id)
                + BastionStore.Busy(b.Id) + b.NasFolder + BastionStore.Pending(b.Id))),
        ]);
    }

    // The same facts the Bastion page shows at a glance, minus the handoff progress: that is in the
    // log, and a progress bar refreshed every second is worth it on one page and not on a second one
    static Border BastionOverviewCard()
    {
        // The card reads BastionStore directly and takes no arguments, so everything it shows must
        // also be in BastionKey for the signature to notice it.
        var boxes = BastionStore.List;
        var facts = new StackPanel { Spacing = 6 };
        if (boxes.Count == 0)
        {
            facts.Children.Add(Line("\uEA18", "An encrypted place for the files you want locked away"));
            facts.Children.Add(Line("\uE7C9", "Or right-click files in the File Browser › Move to Bastion"));
        }
        // At most four rows; with six boxes it shows four and "and 2 more".
        foreach (var b in boxes.Take(4))
        {
            var status = BastionStore.Status(b);
            var tint = status.Tone == Tone.Good ? Mac.ToneBrush(Tone.Good) : Mac.ToneBrush(status.Tone);
            facts.Children.Add(Line(Shapes.Padlock(12, tint, BastionStore.IsOpen(b.Id)), b.Name + " · " + status.Words));
        }
        if (boxes.Count > 4) facts.Children.Add(Mac.Secondary($"and {boxes.Count - 4} more", "MacCaption"));

        // Only boxes with a NAS folder count; with three such boxes and one pending the line reads
        // "1 NAS copy waiting to update", and with two pending, "copies".
        var nas = boxes.Where(b => b.NasFolder.Length > 0).ToList();
        if (nas.Count > 0)
        {
            var pending = nas.Count(b => BastionStore.Pending(b.Id));
            facts.Children.Add(Line("externaldrive.connected.to.line.below", pending == 0
                ? "Copy on the NAS up to date" : $"{pending} NAS cop{(pending == 1 ? "y" : "ies")} waiting to update",
                pending == 0 ? null : Mac.ForText(Tone.Warn)));
        }

        (string Text, bool Enabled, Func<Task> Do)? act = boxes.Count == 0 ? ("Set Up", true, BastionStore.SetUpAsync)
            : boxes.Count > 1 ? null
            : BastionStore.IsOpen(boxes[0].Id)
                ? ("Lock", BastionStore.Busy(boxes[0].Id) == null, async () => await BastionStore.LockAsync(boxes[0]))
                : ("Unlock", BastionStore.Busy(boxes[0].Id) == null, async () =>
                {
                    // Only a successful unlock unfolds that box's section and opens the Bastion
                    // page.
                    if (await BastionStore.UnlockAsync(boxes[0]))
                    { Folds.Set(["bastion." + boxes[0].Id], false); App.Window?.ShowPage("bastion"); }
                });

        // The act passed here is Set Up with no boxes, none with more than one, and Lock or Unlock
        // for a single box, disabled while Busy returns anything.
        return OverviewCard("bastion", "Bastion", "Bastion", BastionStore.Overall, BastionStore.AnyBusy,
            act, facts, "BastionOverviewCard");
    }

    /// <summary>
    /// The protection facts the card and its button depend on, plus the names of pairs ProtectPlans
    /// gives a folder, so a change to any of them rebuilds the card.
    /// </summary>
    static string ProtectKey(AppSettings s, AppState st)
    {
        var m = ProtectStore.Meta;
        return string.Join(",",
        [
            ProtectStore.Light(),
            m.Count, m.Checked, ProtectStore.Held.Count, ProtectStore.Updating, ProtectStore.Scanning,
            s.Protect.On, string.Join("/", s.FileSync.Pairs.Where(p => ProtectPlans.Folder(p, st, s) != null)
                .Select(p => p.DisplayName)),
        ]);
    }

    /// <summary>
    /// Builds the protection card from ProtectStore and the settings; the running flag is on while
    /// the list is updating or a scan is under way.
    /// </summary>
    static Border ProtectCard(AppSettings s, AppState st)
    {
        var m = ProtectStore.Meta;
        var facts = new StackPanel { Spacing = 6 };
        // Live, and reading ProtectStore.Meta afresh on each tick rather than the m captured
        // above, so "updated … ago" keeps moving without a rebuild.
        facts.Children.Add(Line("list.bullet.rectangle", () => ProtectStore.Meta is { Count: > 0 } l
            ? $"{l.Count:N0} hashes · updated {ProtectStore.Ago(l.Updated)}"
            : "Hash list not downloaded yet"));
        facts.Children.Add(Line("doc.text.magnifyingglass", $"{m.Checked:N0} files checked"));
        var held = ProtectStore.Held.Count;
        var red = Mac.B("MacRed");
        // Red only when something is held; with none the line stays in the default colour.
        facts.Children.Add(Line("exclamationmark.shield", held == 0
            ? "Nothing in quarantine" : ProtectStore.Count(held, "file") + " in quarantine",
            held == 0 ? null : red));
        // At most two paused pairs are listed, each in red.
        foreach (var p in s.FileSync.Pairs.Where(p => p.LimitPaused).Take(2))
            facts.Children.Add(Line("\uE769", p.DisplayName + " paused", red));
        // Check a Folder is enabled only while protection is on and no scan is running.
        return OverviewCard("protect", "FileProtection", "File Protection",
            ProtectStore.Light(), ProtectStore.Updating || ProtectStore.Scanning != null,
            ("Check a Folder", s.Protect.On && ProtectStore.Scanning == null, ProtectStore.ChooseAndScanAsync),
            facts, "ProtectCard");
    }

    /// <summary>
    /// Title plus one status line with three cases: a getting-started text, an all-good line, or a
    /// count of attention items with one Resolve button.
    /// </summary>
    static Grid Heading(AppSettings s, Core.Status.Overview o)
    {
        var g = new Grid { ColumnSpacing = 14 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.Children.Add(Mac.Feature("NasSync", 56));
        var column = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        column.Children.Add(Mac.Text(Clock, "MacTitle"));
        // The buttons sit beside what they are about rather than all at the right edge: where
        // the attention comes from is the fact anyone wanting to know it is looking for
        var line = new Grid { ColumnSpacing = 6, HorizontalAlignment = HorizontalAlignment.Left };
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TextBlock words;
        // The getting-started text also needs the agent running; with it stopped and nothing set
        // up, the attention branch runs instead.
        if (s.Nas.All().Count == 0 && s.FileSync.Pairs.Count == 0 && o.AgentRunning)
            // No NAS and no pairs is a perfectly good way to start: local pairs, drives mounting
            words = Mac.Secondary("Start by adding your NAS on the NAS Mount page, then pair folders on the File Sync page. No NAS yet? Pair folders with a drive attached to this PC, and add your NAS any time.", "MacBody", wrap: true);
        else if (o.Attention.Count == 0)
        {
            line.Children.Add(Mac.StatusIcon(Tone.Good));
            words = Mac.Text("Everything is working", "MacBody", Mac.ForText(Tone.Good));
        }
        else
        {
            // One Resolve, for everything: what was asked of each of them is exactly what Resolve
            // does, so three buttons were the same screen three times
            var tone = o.Overall.Tone == Tone.Error ? Tone.Error : Tone.Warn;
            // Errors stay red and anything else is a warning; with two items the line reads "2
            // things need attention: A · B", with one, "1 thing needs attention: A".
            var count = o.Attention.Count;
            line.Children.Add(Mac.StatusIcon(tone));
            words = Mac.Text($"{count} thing{(count == 1 ? " needs" : "s need")} attention: {string.Join(" · ", o.Attention)}",
                "MacBody", Mac.ForText(tone), wrap: true);
            // The sheet is handed AppState.Current.Refresh rather than a captured state, so it
            // refreshes whatever state is current when it closes.
            var resolve = ResolveSheet.Small("Resolve", () => AttentionSheet.ShowAsync(AppState.Current.Refresh),
                "Everything that needs attention, and what you can do about it");
            resolve.Margin = new Thickness(4, 0, 0, 0);
            AutomationProperties.SetAutomationId(resolve, "OverviewResolve");
            Grid.SetColumn(resolve, 2);
            line.Children.Add(resolve);
        }
        AutomationProperties.SetAutomationId(words, "OverviewHeading");
        // The getting-started case adds no icon, so its words span all three columns; otherwise
        // they sit in column 1, between the icon and the Resolve button.
        if (line.Children.Count == 0) Grid.SetColumnSpan(words, 3);
        else Grid.SetColumn(words, 1);
        line.Children.Add(words);
        column.Children.Add(line);
        Grid.SetColumn(column, 1);
        g.Children.Add(column);
        return g;
    }

    /// <summary>
    /// Returns null when nothing conflicts, and Show then adds no banner.
    /// </summary>
    static Border? ConflictsBanner(AppSettings s, AppState st)
    {
        // Conflicts have to be visible from anywhere: a set left waiting is out of sight
        var pairs = s.FileSync.Pairs.Where(p => st.Conflicts(p.Id) > 0).ToList();
        // The Notes vault joins the list only when it is configured, and goes first so its name is
        // among the three shown.
        if (s.Notes.Configured && st.Conflicts("notes") > 0) pairs.Insert(0, NotesSync.PairFor(s));
        // Total across every listed pair: pairs with 3 and 1 conflicts give "4 conflicts to
        // resolve", and up to three names are listed under it.
        var n = pairs.Sum(p => st.Conflicts(p.Id));
        if (n == 0) return null;

        var g = new Grid { ColumnSpacing = 12 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.Children.Add(Mac.Icon("\uE783", 20, Mac.ForText(Tone.Warn)));

        var words = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(Mac.Text($"{n} conflict{(n == 1 ? "" : "s")} to resolve", "MacHeadline"));
        words.Children.Add(Mac.Secondary(string.Join(" · ", pairs.Take(3).Select(p => p.DisplayName)), "MacCallout"));
        Grid.SetColumn(words, 1);
        g.Children.Add(words);

        var resolve = Mac.Button("Resolve", async () => await ConflictsDialog.ShowAsync(), "MacWarnButton");
        AutomationProperties.SetAutomationId(resolve, "ResolveConflicts");
        Grid.SetColumn(resolve, 2);
        g.Children.Add(resolve);

        return Mac.TintBox(g, Mac.ToneColor(Tone.Warn));
    }

    /// <summary>
    /// The headline counts across every NAS, and the Mount Now button is offered whenever any share
    /// that should be mounted is not.
    /// </summary>
    static Border MountCard(AppSettings s, AppState st, Core.Status.Overview o)
    {
        // Shares in the Off state are dropped here; with no agent the list is empty.
        var shares = st.Agent?.Shares.Where(x => x.State != ShareState.Off).ToList() ?? new();
        // The share rows are every NAS's, so the headline is too: "2 of 4", not "2 of 2", which is
        // what it reported while a third NAS's shares came and went unremarked
        var rows = SharesByNas.Rows(s.Nas, st.Agent?.Shares ?? new());
        // Enabled shares in the settings plus any share ShareWords reports as off but connected,
        // so a share switched off and still mounted is counted too.
        var shareCount = s.Nas.Shares.Count(x => x.Enabled)
            + ShareWords.OffButConnected(s.Nas, st.Agent?.Shares ?? new());
        // With 4 counted and 2 connected, the line reads "2 of 4 shares mounted".
        var mounted = shares.Count(x => x.State == ShareState.Connected);

        var facts = new StackPanel { Spacing = 6 };
        if (s.Nas.All().Count == 0)
            facts.Children.Add(Line("server.rack", "No NAS yet. Add one on the NAS Mount page any time"));
        else
        {
            // Same wording as Drive Mount: what there is to connect against what is connected
            facts.Children.Add(Line(Shapes.Drive(13.5,
                Mac.ToneBrush(Tone.Good)), $"{mounted} of {shareCount} share{(shareCount == 1 ? "" : "s")} mounted"));
            // One line per NAS host, the main one marked, each with its own connected-of-total
            // count.
            foreach (var row in rows)
                facts.Children.Add(Line("server.rack", $"{row.Host}{(row.Main ? " (main)" : "")} · {row.Connected} of {row.Shares}"));
            var needing = ShareWords.NeedMountingParts(s.Nas,
                s.ArrangedShares(s.Nas.Shares), st.Agent?.Shares ?? new(),
                h => st.Agent?.SignInNeededFor(h), st.AgentRunning);
            // At most three shares needing mounting, each with its reason after a colon.
            foreach (var (name, detail) in needing.Take(3))
            {
                var line = Line(Mac.Symbol("\uE814", 13, Mac.ToneBrush(Tone.Warn)),
                    Mac.PathLines(name, "MacCallout", null, suffix: ": " + detail));
                ((FrameworkElement)line.Children[0]).VerticalAlignment = VerticalAlignment.Top;
                facts.Children.Add(line);
            }
            // How long ago it checked: with nothing connected the toggle is off for everything,
            // and without this a panel that changes nothing reads as one that is not looking
            facts.Children.Add(Line("\uE823", () => AppState.Current.Agent?.LastMountCheckUtc is { } checkedAt
                ? "Checked " + Words.AgoLong(checkedAt) : "Not checked yet"));
        }
        // Off when a listed share is not connected, or fewer are mounted than counted: 3 counted
        // and 2 mounted enables Mount Now, as long as no check is running and the agent is up.
        bool off = shares.Any(x => x.State != ShareState.Connected)
            || (shareCount > 0 && mounted < shareCount);
        // A running check also sets the card's running flag and disables Mount Now.
        bool checking = st.Agent?.MountChecking == true;
        return OverviewCard("shares", "NASMount", "NAS Mount", o.Mount, checking,
            ("Mount Now", off && !checking && st.AgentRunning, async () => await AppState.SendAsync("mount-now")),
            facts, "MountCard");
    }

    /// <summary>
    /// Free space is formatted by Words.Size before it goes into the key, so only a change big
    /// enough to alter the shown size rebuilds the card.
    /// </summary>
    static string DrivesKey(AppSettings s, AppState st, Core.Status.Overview o)
    {
        return string.Join(",",
        [
            o.Drives,
            s.DriveMount.On, string.Join("/", s.DriveMount.Drives.Select(c => c.Id + c.Name)),
            st.Agent is { } a ? string.Join("/", a.Drives.Select(x => x.Id + x.State + x.Health + Words.Size(x.Free))) : "",
            // The checking part of the line is not in the listing at all, so without this the
            // panel went on saying when it last looked when a check said nothing had changed
            st.Agent?.LastDrivesCheckUtc is null,
        ]);
    }

    /// <summary>
    /// At most four chosen drives, each matched against the agent's listing by Id.
    /// </summary>
    static Border DrivesCard(AppSettings s, AppState st, Core.Status.Overview o)
    {
        var chosen = s.DriveMount.Drives;
        // Only while the agent is up: left behind when it closes, a row would just claim they
        // are connected and would only be right by chance
        var have = st.Agent is { Fresh: true } a ? a.Drives : new List<DriveStatus>();

        var facts = new StackPanel { Spacing = 6 };
        if (chosen.Count == 0)
            // Not a status: a way into a page that does something when it has nothing mounted
            facts.Children.Add(Line(Shapes.DriveOutlinePlus(15,
                Mac.B("MacSecondaryText")), "Looks after USB, Thunderbolt and SD card drives"));
        foreach (var c in chosen.Take(4))
        {
            // Ids match case-insensitively; no match gives null, which Describe receives as it is
            // and which counts as not here.
            var row = have.FirstOrDefault(x => string.Equals(x.Id, c.Id, StringComparison.OrdinalIgnoreCase));
            var (word, tone) = DriveMount.Describe(row);
            bool ok = row?.State == "connected";
            // attached-but-will-not-mount stays red under the dimming: that is the thing to notice
            bool here = row is not null && row.State != "absent";
            // Grey for a drive that is absent or has an inert tone; otherwise its own tone colour.
            var tint = here && tone != Tone.Off ? Mac.ToneBrush(tone) : Mac.B("MacSecondaryText");
            var symbol = DriveMountPage.Symbol(row, 13.5, tint);
            // Not there: the symbol and the label both step back, free space is already omitted,
            // and the tone is no longer red - missing is not broken
            symbol.Opacity = here ? 1 : 0.6;
            // Free space is added only for a connected drive reporting a Total above zero.
            facts.Children.Add(Line(symbol, c.Name + " · " + word
                + (ok && row!.Total > 0 ? " · " + Words.Size(row.Free) + " free" : "")));
        }
        if (chosen.Count > 4)
            facts.Children.Add(Mac.Secondary($"and {chosen.Count - 4} more", "MacCaption"));
        // How long its answer has stood: with nothing having changed for a while, it is the one
        // line that reassures you it has still been looking rather than failed silently
        if (chosen.Count > 0)
            facts.Children.Add(Line("\uE823", () => AppState.Current.Agent?.LastDrivesCheckUtc is { } checkedAt
                ? "Checked " + Words.AgoLong(checkedAt) : "Not checked yet"));
        // With no drives the button opens the add-drive page and is always enabled; otherwise
        // Check Now sends check-drives with "health" and needs the agent running.
        var job = chosen.Count == 0
            ? ("Add a Drive", true, (Func<Task>)(() => { App.Window?.ShowPage("add-drive"); return Task.CompletedTask; }))
            : ("Check Now", st.AgentRunning, async () => await AppState.SendAsync("check-drives", "health"));
        // Drive checks never set the card's running flag; the pill shows the overall drive status
        // only.
        return OverviewCard("volumes", "VolumeMount", "Drive Mount", o.Drives, running: false, job, facts, "DrivesCard");
    }

    /// <summary>
    /// OrderBy keeps the original order within each group, so attention pairs come first in their
    /// settings order. The signature uses this same list, so it covers exactly the rows shown.
    /// </summary>
    static List<Pair> FirstPairs(AppSettings s, Dictionary<string, Core.Status.PairSummary> sums) =>
        // At most four; the pairs whose state is currently telling the user something come first
        s.FileSync.Pairs.OrderBy(p => sums[p.Id].NeedsAttention ? 0 : 1).Take(4).ToList();

    /// <summary>
    /// An instance method because its live rows read _sums and the totals through PairWords and
    /// SyncingWords.
    /// </summary>
    Border FilesCard(AppSettings s, AppState st, Core.Status.Overview o, Dictionary<string, Core.Status.PairSummary> sums)
    {
        var pairs = s.FileSync.Pairs;

        var facts = new StackPanel { Spacing = 6 };
        if (pairs.Count == 0) facts.Children.Add(Line("\uE8B7", "No folder pairs yet"));
        foreach (var p in FirstPairs(s, sums))
        {
            // Each row captures the summary of this build; the live callbacks prefer a newer one
            // from _sums when there is one.
            var sum = sums[p.Id];
            var row = new Grid { ColumnSpacing = 6 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // A disabled pair always gets the grey icon, whatever its summary says.
            var tone = !p.Enabled ? Tone.Off : sum.Tone == Tone.Off ? Tone.Off : sum.Tone;
            row.Children.Add(Mac.Icon("\uE8D5", 14,
                tone == Tone.Off ? Mac.B("MacSecondaryText") : Mac.ToneBrush(tone)));
            var name = Mac.Text(p.DisplayName + " " + PairModes.Arrow(p.Mode), "MacCallout", null, true);
            // Its own words while it is doing work: the state pill only gets to say
            // "Syncing", and the word "Syncing" means nothing until you can see
            // how far along it is
            FrameworkElement status;
            // A stopping pair drops to the plain state words even while the agent still reports it
            // syncing.
            if (FileSyncPage.IsSyncing(st, p.Id) && !sum.Stopping)
            {
                // Green live words in the star column, with the activity line in the auto column
                // beside them.
                var box = new Grid { ColumnSpacing = 6 };
                box.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                box.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                box.Children.Add(Ui.Live(Clock, Mac.Text("", "MacCallout",
                    Mac.ForText(Tone.Good), false, Microsoft.UI.Text.FontWeights.SemiBold), () => SyncingWords(p.Id, sum)));
                var activity = Mac.ActivityLine(40, 14, Mac.C("MacGreen"));
                Grid.SetColumn(activity, 1);
                box.Children.Add(activity);
                status = box;
            }
            else
            {
                // The state, live; the colour still comes from the summary
                var stateTone = sum.Tone;
                // Only warning and error states take their tone colour; every other state is
                // secondary grey.
                bool readable = stateTone is Tone.Warn or Tone.Error;
                status = Ui.Live(Clock,
                    Mac.Text("", "MacCallout", readable ? Mac.ForText(sum.Tone) : Mac.B("MacSecondaryText")),
                    () => PairWords(p.Id, sum));
            }
            var line = new SplitLine(name, status);
            Grid.SetColumn(line, 1);
            row.Children.Add(line);
            // With a Brief the row gains a reason line and a link; the Troubleshoot Sync link is
            // disabled while Resolving.CanSync is false for the pair.
            var why = sum.Brief;
            FrameworkElement shown = why is null ? row : WithReason(row, why.Text, sum.Tone, "FilesCardReason",
                why.Button, () => { Resolving.ActAsync(p, why.Act, AppState.Current.Refresh); },
                can: why.Act != PairAct.Again || Resolving.CanSync(p.Id),
                tip: PairReasons.Tip(why.Act), full: sum.Reason?.Text);
            // Right-clicking a pair gives you the same settings menu the File Sync page does
            shown = new Border { Child = shown, Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
            // The pair is looked up again in the current settings, so the menu works on the latest
            // copy; it falls back to the captured pair if the lookup finds none. A transparent
            // background, unlike none, makes the whole row take the right-click.
            shown.ContextRequested += (_, e) =>
            {
                e.Handled = true;
                var menu = PairMenu.For(AppState.Current.Settings.FindPair(p.Id) ?? p, AppState.Current.Refresh);
                if (e.TryGetPosition(shown, out var at)) Mac.ShowMenu(menu, shown, at);
                else menu.ShowAt(shown);
            };
            facts.Children.Add(shown);
        }
        if (pairs.Count > 4)
            facts.Children.Add(Mac.Secondary($"and {pairs.Count - 4} more", "MacCaption"));
        // The 24-hour byte total from the last Show, formatted by Words.Size.
        facts.Children.Add(Line("\uE8AB", Words.Size(_copied24) + " copied in 24 hours"));
        bool running = sums.Values.Any(x => x.Running);
        // Added only while some pair runs; on each tick the callback picks the pair to detail
        // afresh, and with none it returns no status and an empty phase.
        if (running)
            facts.Children.Add(LiveBox(Mac.C("MacBlue"), "FilesCardLive", () =>
            {
                var agent = AppState.Current.Agent;
                var detailed = OverviewLive.Detailed(agent, AppState.Current.Files.Phase);
                return detailed is null
                    ? ((LiveRun?)null, "")
                    : (agent!.Live.GetValueOrDefault(detailed), AppState.Current.Files.Phase(detailed));
            }));

        // Sync Now needs file sync on, the agent up and at least one enabled pair that is not
        // already running.
        bool canSync = s.FileSync.Enabled && st.AgentRunning &&
            pairs.Any(p => p.Enabled && !sums[p.Id].Running);

        // The running flag drives the pill's busy look and is the same test that adds the live
        // box.
        return OverviewCard("files", "FileSync", "File Sync", o.FileSync, running,
            ("Sync Now", canSync, async () => await AppState.SendAsync("sync-now")), facts, "FilesCard");
    }

    // A reason always said in full, and a link at its end where there is something to do about it
    static StackPanel WithReason(Grid line, string why, Tone tone, string id, string link,
        Action act, bool can = true, string? tip = null, string? full = null)
    {
        // Indented under the title rather than flush with it
        var panel = new StackPanel { Spacing = 1, Children = { line } };
        // The 22 indent is the row's 16 icon column plus its 6 spacing, so the reason starts under
        // the pair's name.
        var reason = new Grid
        {
            ColumnSpacing = 8, Margin = new Thickness(22, 0, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        reason.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        reason.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new TextBlock
        {
            Text = why, Style = Ui.StyleOf("MacCaption"),
            TextWrapping = TextWrapping.WrapWholeWords,
            TextTrimming = TextTrimming.None, Foreground = Mac.ForText(tone),
        };
        // The id is also used with "Act" appended for the link, so each card's reason and action
        // are found separately.
        AutomationProperties.SetAutomationId(text, id);
        // Hover for what it says, and in full besides
        ToolTipService.SetToolTip(text, full ?? why);
        reason.Children.Add(text);
        var go = new Button
        {
            Style = Ui.StyleOf("MacLinkButton"),
            Content = Mac.Text(link, "MacCaption", Mac.B("MacLink")),
            IsEnabled = can,
            VerticalAlignment = VerticalAlignment.Top,
        };
        AutomationProperties.SetName(go, link);
        AutomationProperties.SetAutomationId(go, id + "Act");
        if (tip is not null) ToolTipService.SetToolTip(go, tip);
        // The link runs act only; any refresh is up to the caller's action.
        go.Click += (_, _) => act();
        Grid.SetColumn(go, 1);
        reason.Children.Add(go);
        panel.Children.Add(reason);
        return panel;
    }

    /// <summary>
    /// Any pair whose local folder belongs to a cloud drive service, whether or not it has a size
    /// limit.
    /// </summary>
    static List<Pair> CloudPairs(AppSettings s) =>
        s.FileSync.Pairs.Where(p => CloudDrives.Service(p.Local) != null).ToList();

    // What the space picture is made of, so the panel recomputes only when something it shows
    // has changed rather than walking every disk again on every refresh
    static string FillSpillKey(AppSettings s, AppState st, Core.Status.Overview o)
    {
        // Only the first four drives' names, folders and short sizes go in, matching the rows the
        // card shows.
        var cloud = CloudPairs(s);
        return string.Join(",",
        [
            o.FillSpill, cloud.Count, s.Nas.All().Count > 0,
            string.Join(";", cloud.Take(4).Select(p => p.DisplayName + p.Local + SpillStats.Short(p, st))),
            NasSync.Core.Sync.FillSpill.Recent(SpillStats.Of(cloud)).Item2, // for "x spilled in 7 days"
            cloud.Any(p => p.StorageStatus?.Starts(Words.StorageWarning) == true),
        ]);
    }

    /// <summary>
    /// Lists up to four cloud drives with their space text, and adds the spilled total only when a
    /// drive's storage status starts with the storage warning.
    /// </summary>
    static Border FillSpillCard(AppSettings s, AppState st, Core.Status.Overview o)
    {
        var cloud = CloudPairs(s);

        var facts = new StackPanel { Spacing = 6 };
        if (cloud.Count == 0)
        {
            facts.Children.Add(Line("\uE753", "No cloud drives yet"));
            facts.Children.Add(Line("arrow.down.to.line", "Keeps room in a cloud drive by spilling its oldest files to " + (s.Nas.All().Count > 0 ? "the NAS" : "a drive")));
        }
        // First four, like the File Sync card: each drive on its own line with how full it is
        // alongside
        foreach (var p in cloud.Take(4))
        {
            var row = new Grid { ColumnSpacing = 6 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var icon = Mac.Icon("\uE753", 14, Ui.Brush(FileSyncPage.CloudTint(SpillStats.Service(p))));
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            row.Children.Add(icon);
            // Warning colour for a limited, unpaused pair that either clashes with another pair's
            // spill or has a waiting entry in SpillStats.
            var full = p.LimitGB.HasValue && !p.LimitPaused
                && (Core.Sync.FillSpill.SpillClash(p, s.FileSync.Pairs) != null || SpillStats.Waits.ContainsKey(p.Id));
            var words = new SplitLine(Mac.Text(p.DisplayName, "MacCallout"),
                Mac.Text(SpillStats.Short(p, st), "MacCallout",
                    full ? Mac.ForText(Tone.Warn) : Mac.B("MacSecondaryText")));
            Grid.SetColumn(words, 1);
            row.Children.Add(words);
            facts.Children.Add(row);
        }
        if (cloud.Count > 4) facts.Children.Add(Mac.Secondary($"and {cloud.Count - 4} more", "MacCaption"));
        // A cloud drive that has actually handed files over says so, without anyone having to ask
        if (cloud.Any(p => p.StorageStatus?.Starts(Words.StorageWarning) == true))
        {
            // The same seven-day figure FillSpillKey puts in the key, so a change to it rebuilds
            // the card.
            var recent = Core.Sync.FillSpill.Recent(SpillStats.Of(cloud));
            facts.Children.Add(Line("arrow.down.to.line", Core.Sync.SpillData.Text(recent.Item2) + " spilled in 7 days"));
        }

        // A button only when there are no cloud drives; with any, the card offers Open alone.
        return OverviewCard("fillspill", "FillSpill", "Fill & Spill", o.FillSpill, false,
            cloud.Count == 0 ? ("Add a Cloud Drive", true, AddCloudDriveAsync) : null,
            facts, "FillSpillCard");
    }

    // The ordinary path for adding a pair and going no further: this is where
    // "put a cloud drive in a folder on my PC" has to start
    static async Task AddCloudDriveAsync()
    {
        // Basic mode has no Fill & Spill, so its sheet opens without the limit; the page refreshes only when a pair was actually made.
        if (await FileSyncPage.AddNewPairAsync(spill: !AppState.Current.Basic) != null)
            AppState.Current.Refresh();
    }

    // Ago-words only, not "· 50 minutes to go / moved 393 MB": those figures count up between
    // syncs without anything changing on disk, so three glances at an open Overview were three
    // different cards - the exact restless behaviour the key exists to prevent
    static string LastSyncAgo(AppState st)
    {
        // "Not yet" becomes empty, which NotesCard shows as "Not synced yet"; otherwise only the
        // text before the first " · " is kept.
        var line = NotesSyncPage.LastSync(st);
        return line == "Not yet" ? "" : line.Split(" · ")[0];
    }

    Border NotesCard(AppSettings s, AppState st, Core.Status.Overview o)
    {
        // Unconfigured shows two set-up lines; configured shows the last sync, the schedule and
        // the 24-hour totals.
        var n = s.Notes;
        var facts = new StackPanel { Spacing = 6 };
        if (!n.Configured)
        {
            facts.Children.Add(Line("\uE8A5", "An Obsidian vault on this PC, synced both ways with the NAS"));
            facts.Children.Add(Line("\uE713", "Choose its folders in Settings › Notes Sync"));
        }
        else
        {
            // Live, and reading AppState.Current on each tick, so "Last sync" moves without a
            // rebuild.
            var last = Line("\uE823", () => LastSyncAgo(AppState.Current) is { Length: > 0 } ago
                ? "Last sync " + ago : "Not synced yet");
            // What is not working has to be in Overview where everything else that is not working is:
            // it used to say how long it had been since the last sync and nothing else, which is what
            // the red dot said too
            if (st.NotesReason is { } why)
                facts.Children.Add(WithReason(last, why.Item1, why.Item2,
                    "NotesCardReason", "Resolve", () => ResolveSheet.ShowAsync("notes", AppState.Current.Refresh),
                    tip: "See what Notes Sync needs attention for, and choose what to do about it"));
            else facts.Children.Add(last);
            // Words.Every phrases the interval when the schedule runs; a stopped schedule says so
            // instead.
            facts.Children.Add(Line("\uE787", n.Enabled ? Words.Every(n.IntervalSeconds) : "Schedule stopped"));
            facts.Children.Add(Line("\uE8A5", $"{_notesChanges24} note change{(_notesChanges24 == 1 ? "" : "s")} in 24 hours"));
            facts.Children.Add(Line("\uE8AB", Words.Size(_notesCopied24) + " copied in 24 hours"));
        }
        // A stale agent listing never counts as running, so the live box and busy pill go away
        // with the agent.
        bool running = st.Agent is { Fresh: true } a && a.NotesRunning;
        if (running)
            facts.Children.Add(LiveBox(Mac.C("MacPurple"), "NotesCardLive",
                () => (AppState.Current.Agent?.NotesLive, "")));
        // Sync Now sends sync-now with "notes", and needs Notes configured and enabled, not
        // running, and the agent up.
        return OverviewCard("notes", "NotesSync", "Notes Sync", o.Notes, running,
            ("Sync Now", n.Configured && n.Enabled && !running && st.AgentRunning,
                async () => await AppState.SendAsync("sync-now", "notes")),
            facts, "NotesCard");
    }

    // What a running transfer looks like: what is moving right now, fitted to the width it has,
    // then this file's bar and its caption, all kept current by this page's own clock
    static Border LiveBox(Windows.UI.Color tint, string id, Func<(LiveRun? Status, string Phase)> now)
    {
        // The box has two live parts, the fitted line and the bar with its caption, each
        // registered separately on the page clock.
        var body = new StackPanel { Spacing = 4 };
        var words = new TextBlock
        {
            Style = Ui.StyleOf("MacCaption"), TextWrapping = TextWrapping.NoWrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var room = new Border { Child = words, HorizontalAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetAutomationId(words, id + "Words");
        string lead = "", text = "";

        // Before layout the width is 0, so the whole line is shown; once measured it is fitted,
        // cut in the middle when there is a lead and at the end when there is none.
        void Fit()
        {
            var all = lead + text;
            words.Text = room.ActualWidth > 1
                ? Mac.Fit(text, room.ActualWidth, words, lead.Length > 0 ? Mac.Cut.Middle : Mac.Cut.End, lead)
                : all;
            // The automation name always holds the whole line, and the tip appears only when the
            // shown text was cut.
            AutomationProperties.SetName(words, all);
            Mac.LiveTip(room, words.Text == all ? null : all);
        }

        void Read()
        {
            // now is called on every read, so each tick sees the current agent state rather than
            // one captured when the box was built.
            var (status, phase) = now();
            (lead, text) = OverviewLive.Line(status, phase);
            Fit();
        }

        // A resize refits the last text without calling now again.
        room.SizeChanged += (_, _) => Fit();
        // The first function gives the whole line as one string for the clock, and the second
        // re-reads and refits it.
        LiveWords.Default.Add(Clock, () =>
        {
            var (status, phase) = now();
            var (first, rest) = OverviewLive.Line(status, phase);
            return first + rest;
        }, _ => Read());
        // Read once now so the box is filled before the clock's first tick.
        Read();
        body.Children.Add(room);

        // Progress runs from 0 to 1.
        var bar = new MacBar(true)
        {
            Minimum = 0, Maximum = 1,
            Foreground = new SolidColorBrush(tint),
        };
        AutomationProperties.SetName(bar, "This file's progress");
        var caption = Mac.Secondary("", "MacCaption");
        Typography.SetNumeralAlignment(caption, FontNumeralAlignment.Tabular);
        AutomationProperties.SetAutomationId(caption, id + "Caption");

        void Progress()
        {
            var status = now().Status;
            var done = OverviewLive.Done(status);
            // With no Done value both bar and caption are hidden, and the bar falls back to 0.
            bar.Visibility = caption.Visibility = done is null ? Visibility.Collapsed : Visibility.Visible;
            bar.Value = done.GetValueOrDefault();
            caption.Text = OverviewLive.Caption(status);
        }

        // Done is written with three decimals and the invariant culture, so a 0.001 step shows up
        // in the string and the text does not depend on the user's number format.
        LiveWords.Default.Add(Clock, () =>
        {
            var status = now().Status;
            return OverviewLive.Caption(status) + "|"
                + OverviewLive.Done(status)?.ToString("0.000", CultureInfo.InvariantCulture);
        }, _ => Progress());
        // Filled once now, like the line above it.
        Progress();
        body.Children.Add(bar);
        body.Children.Add(caption);

        // The background is the tint at 8% strength, so a blue and a purple box stay told apart.
        var box = new Border
        {
            Child = body, Padding = new Thickness(8), CornerRadius = new CornerRadius(8),
            Background = Mac.Tint(tint, 0.08),
        };
        AutomationProperties.SetAutomationId(box, id);
        return box;
    }

    // The same words the pair had when the card was built, unless a newer summary has them
    string PairWords(string id, Core.Status.PairSummary made) =>
        _sums.TryGetValue(id, out var c) ? c.Words : made.Words;

    // The overview row's second clock, kept off the page's own busy refresh like every
    // other minutes-long text on it. Built against the phase the pair is running in now
    string SyncingWords(string id, Core.Status.PairSummary made)
    {
        // Combines the pair's current words and phase with the pair OverviewLive.Detailed picks,
        // reading state afresh on each tick.
        var st = AppState.Current;
        return NasSync.Core.Status.OverviewLive.RowWords(id, PairWords(id, made), st.Files.Phase(id),
            OverviewLive.Detailed(st.Agent, st.Files.Phase));
    }

    /// <summary>
    /// Plain text with an optional icon colour; every overload ends in the Border one below.
    /// </summary>
    static Grid Line(string glyph, string text, Brush? iconColor = null) =>
        Line(Mac.Symbol(glyph, 13, iconColor), text);

    /// <summary>
    /// Live text: the words function is registered under Clock through Mac.Fitted, so it updates on
    /// the page's ticks.
    /// </summary>
    static Grid Line(string glyph, Func<string> words) =>
        Line(Mac.Symbol(glyph, 13), Mac.Fitted(Clock, words, "MacCallout", Mac.Cut.Middle));

    /// <summary>
    /// Static text, wrapped and cut in the middle when it still does not fit.
    /// </summary>
    static Grid Line(FrameworkElement icon, string text) =>
        Line(icon, Mac.Fitted(text, "MacCallout", Mac.Cut.Middle, null, wrap: true));

    static Grid Line(FrameworkElement icon, FrameworkElement words)
    {
        // A 16-wide icon column with 6 spacing; WithReason's 22 indent and the file and cloud rows
        // rely on the same widths.
        var g = new Grid { ColumnSpacing = 6 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        g.Children.Add(icon);
        Grid.SetColumn(words, 1);
        g.Children.Add(words);
        return g;
    }

    /// <summary>
    /// Four columns: a 210-wide title block, a divider, the facts taking the rest, and actions at
    /// least 120 wide.
    /// </summary>
    static Border OverviewCard(string page, string icon, string title, Light status,
        bool running, (string Text, bool Enabled, Func<Task> Do)? job, UIElement facts, string id)
    {
        var g = new Grid { ColumnSpacing = 20 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, MinWidth = 120 });

        // Column and pill are one block beside the facts: the pill sits under the title, where
        // a card's state belongs, rather than floating at the title's midline
        var who = new Grid { ColumnSpacing = 12, VerticalAlignment = VerticalAlignment.Center };
        who.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        who.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The 48 icon plus the 12 spacing is the 60 by which the facts are indented when they move
        // under the title.
        var featureIcon = Mac.Feature(icon, 48);
        who.Children.Add(featureIcon);
        var column = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        column.Children.Add(Mac.Text(title, "MacTitle3"));
        var pill = Mac.Pill(status.Words, status.Tone, running, subtle: true);
        AutomationProperties.SetAutomationId(pill, id + "Status");
        column.Children.Add(pill);
        Grid.SetColumn(column, 1);
        who.Children.Add(column);
        g.Children.Add(who);

        // Quiet, and only between things that are certainly side by side: when the facts are
        // underneath the column there is nothing there to divide
        var rule = Mac.VDivider(70);
        Grid.SetColumn(rule, 1);
        g.Children.Add(rule);

        // facts must be a FrameworkElement; every caller passes a StackPanel.
        var words = (FrameworkElement)facts;
        words.VerticalAlignment = VerticalAlignment.Center;
        g.Children.Add(words);

        var actions = new StackPanel { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        if (job is { } action)
        {
            // Built with an empty action; the real work is attached to Click below, so the busy
            // handling wraps it.
            var main = Mac.Action(action.Text, () => { }, action.Enabled);
            main.HorizontalAlignment = HorizontalAlignment.Right;
            // Measured, not hard-coded: a label wider than the column gives up some of its padding
            main.Loaded += (_, _) =>
            {
                // Over is the desired width minus the 120 column: desired 130 with padding 12
                // gives over 10 and sides of 12 − 5 = 7; the sides never go below 4.
                main.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
                var over = main.DesiredSize.Width - 120;
                if (over > 0)
                {
                    var p = main.Padding;
                    var side = Math.Max(4, p.Left - Math.Ceiling(over / 2));
                    main.Padding = new Thickness(side, p.Top, side, p.Bottom);
                }
            };
            // The class name, when there are two of it: "MountCard" found both the Mount
            // card and the Mount Now button, and whichever came first in the markup won
            AutomationProperties.SetAutomationId(main, id + "Action");
            // The card title in the name tells apart the actions that share a label, such as the
            // two Sync Now buttons.
            AutomationProperties.SetName(main, action.Text + " (" + title + ")");
            // The card is a link to the page now: a button inside it keeps its own job
            main.Click += async (_, _) =>
            {
                // Disabled for the action plus 800 ms, so a double click cannot send twice and the
                // refresh has something new to show.
                main.IsEnabled = false;
                await action.Do();
                await Task.Delay(800);
                AppState.Current.Refresh(); // so the button updates without waiting for the next poll
                main.IsEnabled = true;
            };
            actions.Children.Add(main);
        }
        var open = Mac.OpenLink("Open", () => App.Window?.ShowPage(page), id + "Open");
        open.HorizontalAlignment = HorizontalAlignment.Right;
        actions.Children.Add(open);
        Grid.SetColumn(actions, 3);
        g.Children.Add(actions);

        // Words to the right of the column when there is room for them, underneath it when there
        // is not
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Row 1 is used only when the facts move underneath.
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Null so the first layout call always applies; later calls return early unless the width
        // crosses FactsBesideFrom.
        bool? under = null;
        // Underneath, the title block spans the first three columns, the facts take row 1 across
        // all four, and the divider is hidden.
        Action<double> layout = width =>
        {
            var u = width < FactsBesideFrom;
            if (u == under) return;
            under = u;
            g.RowSpacing = u ? 12 : 0;
            rule.Visibility = u ? Visibility.Collapsed : Visibility.Visible;
            Grid.SetColumnSpan(who, u ? 3 : 1);
            Grid.SetColumn(words, u ? 0 : 2);
            Grid.SetColumnSpan(words, u ? 4 : 1);
            Grid.SetRow(words, u ? 1 : 0);
            // 60 lines the facts up under the title text, past the 48 icon and 12 spacing.
            words.Margin = new Thickness(u ? 60 : 0, 0, 0, 0);
        };
        // Infinity means beside, which is how every card starts before its first size change.
        layout(double.PositiveInfinity); // before it is ever measured

        // The frame reports the width given to the card's content, and the layout follows it.
        var frame = new Grid { Children = { g } };
        frame.SizeChanged += (_, e) => layout(e.NewSize.Width);

        var card = Mac.Card(frame, 18);
        AutomationProperties.SetAutomationId(card, id);
        ToolTipService.SetToolTip(card, "Open " + title);
        // The border highlight is a hover cue only; the tap below does the opening.
        card.PointerEntered += (_, _) => card.BorderBrush = Mac.Tint(Mac.C("MacAccent"), 0.5);
        card.PointerExited += (_, _) => card.BorderBrush = Mac.B("MacStroke");
        // The buttons inside it take the tap: what they take is not the card's to open
        card.Tapped += (_, e) =>
        {
            // Walks up from whatever was tapped to the card; any button on the way keeps the tap,
            // so Sync Now or Open never also opens the page.
            for (DependencyObject? o = e.OriginalSource as DependencyObject; o != null && o != card;
                 o = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(o))
                if (o is ButtonBase) return;
            // App.Window may be null, in which case the tap does nothing.
            App.Window?.ShowPage(page);
        };
        return card;
    }
}
