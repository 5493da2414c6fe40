/*
 * Builds the whole detail view for one pair in a single pass, as one vertical stack. The stack
 * holds a header with icon, name, tags and a status cell, then a list of folder, direction,
 * schedule and protection facts, and optional reason and access notes. Below those come a box for
 * the current or last run, four day tiles, a run chart and an action bar. The string now decides
 * which status cell, run box and Stop or Sync Now button appear. Many text blocks, the tiles and
 * the chart start empty, and FillNow is stored in _fill only after everything is built.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using NasSync.Core;
using NasSync.Core.Status;
using NasSync.Core.Sync;
using FontWeights = Microsoft.UI.Text.FontWeights;

namespace NasSync.App.Pages;

public sealed partial class FileSyncPage : Page, IShownPage
{
    /// <summary>
    /// Returns the stack wrapped by DetailFrame. The now values handled are live, busy, stopping,
    /// waiting, ending and last; any other value falls through to the idle cases, including the
    /// default run box that says paused or no runs.
    /// </summary>
    private UIElement PairDetail(Pair p, AppSettings s, string now, PairSummary sum) {
    var b = AppState.Current;
    // busy groups live and busy, and halted groups waiting and ending. These flags drive the
    // status cell, the green accent on the run box and the choice between Stop Sync and Sync Now.
    var busy = (now == "live" || now == "busy");
    var stopping = (now == "stopping");
    bool halted = now == "waiting" || now == "ending";
    var panel = new StackPanel{Spacing = 14};
    // narrow is true in the narrow layout. The status cell then moves under the name and aligns
    // left, taking a star column instead of sitting right-aligned in column 2.
    var narrow = _narrow;
    var green = Mac.C("MacGreen");
    // What FillNow, the action bar and the step text work on once the view is built.
    var view = new PairView { page = this, p = p, now = now, busy = busy, stopping = stopping, green = green, c = CultureInfo.CurrentCulture };
    // The name is the pair's anchor, a little larger, with whether it syncs and to where right under it.
    var header = new Grid{ColumnSpacing = 12};
    header.ColumnDefinitions.Add(new ColumnDefinition{Width = new GridLength(40)});
    header.ColumnDefinitions.Add(new ColumnDefinition{Width = new GridLength(1.0, GridUnitType.Star)});
    header.ColumnDefinitions.Add(new ColumnDefinition{Width = GridLength.Auto});
    // The glyph switches on p.Enabled, so a paused pair shows a different folder icon.
    var folder = new FontIcon{Glyph = p.Enabled ? "\uE8D5" : "\uE8B7", FontSize = 30, VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Center};
    var title = Mac.Text(p.DisplayName, "MacTitle3", null, true);
    // Double-click selects what's in it; right-click stays the pair's own menu, as everywhere else.
    title.IsTextSelectionEnabled = true;
    AutomationProperties.SetAutomationId(title, "PairTitle");
    // When PairHost returns a host, the icon is wrapped with a lock that reflects that host's
    // encryption and whether the NAS settings require encryption for it. Otherwise the bare icon
    // is added.
    var host = EncryptionUi.PairHost(p);
    header.Children.Add(host != null ? EncryptionUi.WithLock(folder, EncryptionUi.HostEncryption(host),
        s.Nas.RequiresEncryption(host), host) : folder);
    var namePanel = new StackPanel{Spacing = 5, VerticalAlignment = VerticalAlignment.Center};
    namePanel.Children.Add(title);
    // DestKind is computed again for the NAS folder fact below, so the tags and the fact label
    // name the destination the same way.
    namePanel.Children.Add(Tags(p, PairMenu.DestKind(p, s), s));
    Grid.SetColumn(namePanel, 1);
    header.Children.Add(namePanel);
    var status = new Grid{ColumnSpacing = 8, VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = narrow ? HorizontalAlignment.Left : HorizontalAlignment.Right};
    status.ColumnDefinitions.Add(new ColumnDefinition{Width = GridLength.Auto});
    status.ColumnDefinitions.Add(new ColumnDefinition{Width = narrow ? new GridLength(1.0, GridUnitType.Star) : GridLength.Auto});
    int stepsWide;
    TextAlignment stepAlign;
    // The step column is 180 wide and right-aligned in the wide layout, or 160 wide and
    // left-aligned in the narrow one. The same width is used for both the running and the stopping
    // stack, so the cell does not jump between states.
    if (!narrow) { stepsWide = 180; stepAlign = TextAlignment.Right; }
    else { stepsWide = 160; stepAlign = TextAlignment.Left; }
    // These stay null unless the matching branch below creates them, so any later use has to check
    // for null.
    TextBlock? stepTitle = null, stepDetail = null;
    TextBlock? idleWords = null;
    Microsoft.UI.Xaml.Shapes.Ellipse? idleDot = null;
    // What is shown for the step this pair is on now.
    string shownBrief = "";
    bool shownIsName = false;
    if (busy)
    {
        var stack = new StackPanel { Spacing = 1, Width = stepsWide };
        stepTitle = new TextBlock {
            Style = Ui.StyleOf("MacBody"), FontWeight = FontWeights.SemiBold,
            Foreground = Mac.ForText(green),
            TextAlignment = stepAlign, TextTrimming = TextTrimming.CharacterEllipsis };
        stepDetail = new TextBlock {
            Style = Ui.StyleOf("MacCaptionSecondary"), TextAlignment = stepAlign, TextTrimming = TextTrimming.CharacterEllipsis };
        AutomationProperties.SetAutomationId(stepTitle, "PairStep");
        AutomationProperties.SetAutomationId(stepDetail, "PairStepDetail");
        stepDetail.SizeChanged += delegate { try { view.Refreshed(); } catch {} };
        // The name may not fit, so it scales itself down (0.85) until it does.
        stack.Children.Add(new ShrinkToFit(stepTitle, 0.85));
        stack.Children.Add(stepDetail);
        Place(stack, Mac.ActivityLine(62, 20, green));
    }
    else if (stopping)
    {
        var stack = new StackPanel { Spacing = 1, Width = stepsWide };
        var stopTitle = new TextBlock { Text = "Stopping…", Style = Ui.StyleOf("MacBody"),
            FontWeight = FontWeights.SemiBold, Foreground = Mac.B("MacSecondaryText"), TextAlignment = stepAlign,
            TextTrimming = TextTrimming.CharacterEllipsis };
        AutomationProperties.SetAutomationId(stopTitle, "PairStep");
        stack.Children.Add(stopTitle);
        stack.Children.Add(new TextBlock { Text = "Files already copied stay", Style = Ui.StyleOf("MacCaptionSecondary"), TextAlignment = stepAlign,
            TextTrimming = TextTrimming.CharacterEllipsis });
        // The spinner sits in a 62 by 20 box, the same size as the activity line used while
        // running, so switching from running to stopping keeps the cell's size.
        Place(stack, new Border {
            Width = 62, Height = 20, Child = Mac.Spinner(14) });
        ToolTipService.SetToolTip(status, "This pair's sync is being ended. It syncs again at its next schedule, or when you choose Sync Now.");
    }
    else if (halted)
    {
        // Both waiting and ending show sum.Words beside the same icon. Only the tooltip tells the
        // two apart: ending means an earlier stopped run must end first, and waiting means the
        // concurrent-pairs limit is reached.
        Place(Mac.Icon("\uE823", 13), Mac.Secondary(sum.Words, "MacBody", narrow));
        ToolTipService.SetToolTip(status, now == "ending"
            ? "This pair's last sync was stopped while it waited for something that doesn't answer. This one starts as "
              + "soon as that one has ended."
            : "The most pairs that sync at the same time are already syncing (Settings, Schedules, Concurrent pairs); "
              + "this one starts as soon as one finishes");
    }
    else
    {
        // The idle cell is an 8 by 8 dot and an empty text. Column spacing shrinks from 8 to 5 so
        // the dot sits close to its words.
        idleDot = new Ellipse{ Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center };
        idleWords = Mac.Secondary("", "MacBody", narrow);
        AutomationProperties.SetAutomationId(idleWords, "PairStatus");
        status.ColumnSpacing = 5;
        Place(idleDot, idleWords);
    }
    // In the narrow layout the status becomes a third line under the name and tags. Otherwise it
    // goes into column 2 of the header grid.
    if (narrow) namePanel.Children.Add(status);
    else { Grid.SetColumn(status, 2); header.Children.Add(status); }
    panel.Children.Add(header);

    var facts = new StackPanel{Spacing = 7};
    // Only the two folder facts pass true as the last argument. Each also gets an Open action with
    // its own automation id.
    facts.Children.Add(Fact("PC folder", p.Local, ("Open", OpenLocal), "PairLocal", "PairOpenLocal", true));
    facts.Children.Add(Fact(PairMenu.DestKind(p, s) + " folder", p.Nas, ("Open", OpenNas), "PairNas", "PairOpenNas", true));
    facts.Children.Add(Fact("Direction", PairMenu.Direction(p, s), null, "PairDirection", null, false));
    facts.Children.Add(Fact("Syncs", InstantWords.When(p.InstantSync, p.Mode, s.FileSync.InstantSync, Often(p, s)), null, "PairSyncs", null, false));
    // The text always states protection on or off and then the retention from settings, for
    // example "File Protection on · earlier versions kept 30 days" when VersionsDays is 30.
    facts.Children.Add(Fact("Protection",
        (p.Protect ? "File Protection on" : "File Protection off") + " · earlier versions kept "
        + s.Safety.VersionsDays + " days",
        ("Version History", ShowHistory), "PairProtection", "PairVersionHistory", false));
    panel.Children.Add(facts);

    // A reason panel appears only when the summary carries a Reason, and it is drawn in the
    // summary's Tone.
    if (sum.Reason is { } why) panel.Children.Add(WhyPanel(p, why, sum.Tone));
    // The denied note is added only for a positive count; zero adds nothing.
    var ownedDenied = WholeFolderUi.Denied(p);
    if (ownedDenied > 0)
        panel.Children.Add(WholeFolderUi.DeniedNote(p, ownedDenied, Changed));

    // What is happening now, or the one fact about the pair's most recent run.
    var nowStack = new StackPanel{Spacing = 7};
    // Each case creates only the blocks it shows. A block a case does not use stays null, and the
    // default case creates none of them.
    TextBlock? nowTitle = null, nowDetailText = null, nowSpeed = null, nowCaption = null, nowInUse = null;
    Action<string>? nowSent = null;
    NowLine? nowLine = null;
    FontIcon? nowIcon = null;
    MacBar? nowBar = null;
    switch (now) {
    // A live run, narrated by its own phase.
    case "live": {
        nowTitle = new TextBlock { Style = Ui.StyleOf("MacBody"), FontWeight = FontWeights.SemiBold };
        nowDetailText = new TextBlock { Style = Ui.StyleOf("MacBody"),
            Foreground = Mac.B("MacSecondaryText"), TextTrimming = TextTrimming.CharacterEllipsis };
        nowSpeed = new TextBlock { Style = Ui.StyleOf("MacBody"), Foreground = Mac.B("MacSecondaryText") };
        AutomationProperties.SetAutomationId(nowDetailText, "PairNowDetail");
        AutomationProperties.SetAutomationId(nowSpeed, "PairSpeed");
        nowLine = new NowLine(nowTitle, nowDetailText, nowSpeed);
        nowStack.Children.Add(nowLine);
        // The bar covers 0 to 100, starts collapsed and is labelled as the current file's
        // progress, so it appears only once something makes it visible.
        nowBar = new MacBar(false) { Minimum = 0, Maximum = 100,
            Foreground = new SolidColorBrush(green), Visibility = Visibility.Collapsed };
        AutomationProperties.SetName(nowBar, "This file's progress");
        nowStack.Children.Add(nowBar);
        // Fitted returns a wrapper and hands out nowSent. The caption block is taken from the
        // wrapper's Child, which is cast to TextBlock here.
        var fit = Mac.Fitted("MacCaption", Mac.Cut.Middle, out nowSent, Mac.B("MacSecondaryText"));
        nowCaption = (TextBlock)fit.Child!;
        nowStack.Children.Add(fit);
        break;
    }
    // A scan or copy going with nothing to say yet: textual, unlike the progress line.
    case "busy":
        nowTitle = Mac.Text("", "MacHeadline");
        nowCaption = Mac.Secondary("", "MacCaption", true);
        nowStack.Children.Add(nowTitle);
        nowStack.Children.Add(nowCaption);
        break;
    // Already being ended, whatever is said of it.
    case "stopping":
        // Stopping shows the summary's Words and Detail directly, with no empty blocks left to
        // fill.
        nowTitle = Mac.Text(sum.Words, "MacHeadline");
        nowStack.Children.Add(nowTitle);
        nowStack.Children.Add(Mac.Secondary(sum.Detail, "MacCaption", true));
        break;
    // Held back: wait for a chance, or for a previous attempt to be ended.
    case "waiting" or "ending":
        var row = new StackPanel{Orientation = Orientation.Horizontal, Spacing = 6};
        row.Children.Add(Mac.Icon("\uE823", 14, Mac.B("MacText")));
        nowTitle = Mac.Text(sum.Words, "MacHeadline");
        row.Children.Add(nowTitle);
        nowStack.Children.Add(row);
        nowStack.Children.Add(Mac.Secondary(sum.Detail, "MacCaption", true));
        break;
    // That run's own result, named in what it sent, or saying why there isn't one.
    case "last":
        // The last case leaves icon, title, caption and in-use text empty, and only the in-use
        // text gets its own automation id.
        var marked = new StackPanel{Orientation = Orientation.Horizontal, Spacing = 6};
        nowIcon = new FontIcon{FontSize = 14, VerticalAlignment = VerticalAlignment.Center};
        nowTitle = Mac.Text("", "MacHeadline");
        marked.Children.Add(nowIcon);
        marked.Children.Add(nowTitle);
        nowStack.Children.Add(marked);
        nowCaption = Mac.Secondary("", "MacCaption", true);
        nowStack.Children.Add(nowCaption);
        nowInUse = Mac.Secondary("", "MacCaption", true);
        AutomationProperties.SetAutomationId(nowInUse, "PairInUse");
        nowStack.Children.Add(nowInUse);
        break;
    default:
        // A paused pair says so whatever its history. The Sync Now hint is added only when both
        // the pair and File Sync are enabled, matching the button's own conditions below.
        nowStack.Children.Add(Mac.Text(!p.Enabled ? "Paused: nothing syncs until you resume it" : "No runs in the last 24 hours",
            "MacHeadline"));
        if (p.Enabled && s.FileSync.Enabled)
            nowStack.Children.Add(Mac.Secondary("Sync Now runs it right away.", "MacCaption", false));
        break;
    }
    // Ids are set once after the switch, so whichever case created a title or caption gets the
    // same id.
    if (nowTitle != null) AutomationProperties.SetAutomationId(nowTitle, "PairNowTitle");
    if (nowCaption != null) AutomationProperties.SetAutomationId(nowCaption, "PairNowCaption");
    // The run box gets the green accent only while live or busy; stopping and halted get none.
    var nowBox = Box(nowStack, busy ? green : null);
    AutomationProperties.SetAutomationId(nowBox, "PairNow");
    panel.Children.Add(nowBox);

    // A busy panel is added only when BusyShown returns something for this pair's id.
    var held = b.BusyShown(p.Id);
    if (held != null) panel.Children.Add(BusyUi.Panel(p, held, Changed));

    // The day as numbers: last run, what it sent, how much block transfer saved, and the day's run count.
    Border savingsTile, runsTile;
    // Each Tile hands out its value and detail blocks, which start empty. The savings and runs
    // tiles are also kept in variables, and the savings tile gets a tooltip.
    var tiles = new[]{
        Dash.Tile("Last sync", "\uE823", Mac.C("MacBlue"), out var lastValue, out var lastDetail, "PairTileLast"),
        Dash.Tile("Sent · 24 hours", "\uE898", Mac.C("MacTeal"), out var sentValue, out var sentDetail, "PairTileSent"),
        savingsTile = Dash.Tile("Block savings", "\uE81E", Mac.C("MacGreen"), out var savingsValue, out var savingsDetail, "PairTileSavings"),
        runsTile = Dash.Tile("Runs · 24 hours", "\uE895", Mac.C("MacPurple"), out var runsValue, out var runsDetail, "PairTileRuns"),
    };
    ToolTipService.SetToolTip(savingsTile, "Big files in one-way pairs send only their changed blocks. "
        + "This is how much that saved for this pair.");
    // Flow lays the four tiles out with 120 passed as their size.
    panel.Children.Add(Dash.Flow(tiles, 120));

    // A new chart replaces _runChart on every build, so the field always points at the chart in
    // the current view.
    _runChart = new RunChart();
    panel.Children.Add(Box(_runChart));

    var actions = new Grid {ColumnSpacing = 8, RowSpacing = 8};
    actions.ColumnDefinitions.Add(new ColumnDefinition{Width = GridLength.Auto});
    actions.ColumnDefinitions.Add(new ColumnDefinition{Width = new GridLength(1.0, GridUnitType.Star)});
    actions.ColumnDefinitions.Add(new ColumnDefinition{Width = GridLength.Auto});
    actions.RowDefinitions.Add(new RowDefinition{Height = GridLength.Auto});
    actions.RowDefinitions.Add(new RowDefinition{Height = GridLength.Auto});
    var left = new StackPanel {Orientation = Orientation.Horizontal, Spacing = 8};
    // Any running, halted or stopping state swaps Sync Now for Stop. While stopping, the button is
    // disabled and reads Stopping….
    if (busy || halted || stopping)
    {
        var stopLabel = stopping ? "Stopping…" : "Stop Sync";
        var stopHint = stopping ? "This pair's sync is being ended." : "End this pair's sync within seconds. The other pairs keep syncing; files already copied stay, and its next sync picks up the rest.";
        var stop = Mac.Button(stopLabel, StopMe, "MacButton", !stopping, stopHint);
        AutomationProperties.SetAutomationId(stop, "PairStopSync");
        left.Children.Add(stop);
    }
    else
    {
        // When b.Basic is set and this pair is not b.FreePair, Sync Now is disabled. The tip
        // checks the conditions in order: basic, paused, File Sync off, agent not running. For
        // example, a paused pair that is not the free pair under Basic shows the free-pair tip.
        var basicElsewhere = b.Basic && p.Id != b.FreePair;
        var run = Mac.Button("Sync Now", RunMe, "MacProminentButton",
            p.Enabled && s.FileSync.Enabled && b.AgentRunning && !basicElsewhere,
            basicElsewhere ? "NAS Sync Basic syncs only your free pair. To sync this one instead, choose Use as My Free Pair in its menu."
                : !p.Enabled ? "This pair is paused. Resume it first."
                : !s.FileSync.Enabled ? "File Sync is stopped. Enable File Sync first."
                : !b.AgentRunning ? "NAS Sync's background agent isn't running"
                : "Sync this pair now, outside its days and hours too");
        AutomationProperties.SetAutomationId(run, "PairSyncNow");
        left.Children.Add(run);
    }
    // Pause and Configure are always enabled, whatever state the pair is in.
    var pause = Mac.Button(p.Enabled ? "Pause" : "Resume", PauseMe, "MacButton", true,
        p.Enabled ? "Stop syncing this pair; a sync of it that's on ends. Nothing is deleted; Resume picks up where it left off." : "Start syncing this pair again.");
    AutomationProperties.SetAutomationId(pause, "PairPause");
    left.Children.Add(pause);
    var configure = Mac.Button("Configure", EditMe, "MacButton", true,
        "Every setting for this pair on one page: its name, direction, exclusions, schedule, priority and more.");
    AutomationProperties.SetAutomationId(configure, "PairConfigure");
    left.Children.Add(configure);
    actions.Children.Add(left);

    var right = new StackPanel {Orientation = Orientation.Horizontal, Spacing = 8};
    var log = Mac.Button("View Log", RunLog, "MacButton", true, PairReasons.Tip(PairAct.Log));
    AutomationProperties.SetAutomationId(log, "PairViewLog");
    // Whether to show the log button depends on whether Resolving.Acts lists ViewLog for this
    // pair.
    var logOffered = Resolving.Acts(p).Contains(PairAct.Log);
    log.Visibility = logOffered ? Visibility.Collapsed : Visibility.Visible;
    right.Children.Add(log);
    var more = Mac.AllActions("Everything you can do with this pair: the same menu as a right-click on it in the list", "All actions for this pair", "PairMore");
    // More opens the same menu as right-clicking the pair in the list.
    more.Click += delegate { ShowMenu(); };
    right.Children.Add(more);
    Grid.SetColumn(right, 2);
    actions.Children.Add(right);
    double logWide = 0;
    // The action grid sits inside barRow, and every size change of barRow calls
    // the view's RowSizeChanged. Any exception thrown there is discarded.
    var barRow = new Grid();
    barRow.Children.Add(actions);
    barRow.SizeChanged += (_, e) => { try { view.RowSizeChanged(barRow, e); } catch {} };
    panel.Children.Add(barRow);
    view.folder = folder; view.status = status; view.stepTitle = stepTitle; view.stepDetail = stepDetail;
    view.idleDot = idleDot; view.idleWords = idleWords; view.nowTitle = nowTitle; view.nowSpeed = nowSpeed;
    view.nowLine = nowLine; view.nowBar = nowBar; view.nowSent = nowSent; view.nowCaption = nowCaption;
    view.nowIcon = nowIcon; view.nowInUse = nowInUse; view.shownBrief = shownBrief; view.shownIsName = shownIsName;
    view.lastValue = lastValue; view.lastDetail = lastDetail; view.sentValue = sentValue; view.sentDetail = sentDetail;
    view.savingsValue = savingsValue; view.savingsDetail = savingsDetail; view.savingsTile = savingsTile;
    view.runsValue = runsValue; view.runsDetail = runsDetail; view.runsTile = runsTile;
    view.left = left; view.right = right; view.log = log; view.more = more; view.logOffered = logOffered; view.logWide = logWide;
    _fill = FillNow;
    return DetailFrame(panel);

    // The status cell's two parts: the words or step (column 0) and the mark beside them.
    void Place(FrameworkElement first, FrameworkElement second)
    {
        status.Children.Add(first);
        Grid.SetColumn(second, 1);
        status.Children.Add(second);
    }
    void FillNow(AppState st, PairSummary sum, LiveRun? live, List<RunRecord> runs) => view.Show(st, sum, live!, runs);
    void ShowMenu() => view.MoreClicked(more, new RoutedEventArgs());
    void RunMe() => _ = PairMenu.SyncAsync([p], Changed);
    void StopMe() => _ = PairMenu.StopAsync(p, Changed);
    void PauseMe() => _ = PairMenu.PauseAsync([p], !p.Enabled, Changed);
    void EditMe() => _ = PairMenu.ConfigureAsync(p, Changed);
    void RunLog() => PairMenu.ViewLog(p);
    void OpenLocal() => AppState.OpenFolder(p.Local);
    void OpenNas() => AppState.OpenFolder(p.Nas);
    void ShowHistory()
    {
        // Version History is Pro, as in the pair's menu.
        if (AppState.Current.Basic) _ = LicenseUi.NeedsProAsync("Version History");
        else _ = VersionHistoryDialog.ShowAsync(p);
    }
}
}
