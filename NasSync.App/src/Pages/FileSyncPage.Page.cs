/*
 * The File Sync page itself: its constructor, which builds the page in code (a scroller around the
 * Body stack that InitPane fills, the search box, list and split that BuildBrowser joins), the
 * parts and fields the other FileSyncPage files fill and read, and the page's life as MainWindow
 * shows it (Warm, Shown, Hidden). Tell and TellRun are static, so the pair menu, the sheets and the
 * other pages can put a sentence on the page whether it is shown or not: the sentence waits in
 * _told until the page takes it, and a run note (RunNote) keeps it up until the run it tells of is
 * over, when EndRunNote swaps in the closing line. Groups sorts the pairs into the list's sections
 * and ShowTiles fills the summary tiles above the list.
 */
using System.Globalization;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using NasSync.Core;
using NasSync.Core.Status;
using NasSync.Core.Sync;
using Windows.System;
using Windows.UI;

namespace NasSync.App.Pages;

public sealed partial class FileSyncPage : Page, IShownPage
{
    /// <summary>The banner strip above the card: safety pauses, emptied folders, restore results, write faults.</summary>
    private readonly Part _banners = new();
    /// <summary>The chosen pair's own page, or the summary of several chosen pairs.</summary>
    private readonly Part _detail = new();
    /// <summary>The group cards of the pair list.</summary>
    private readonly Part _rows = new();
    /// <summary>The summary tiles above the list.</summary>
    private readonly Part _tiles = new();

    private readonly Border _headHost = new();
    private readonly Border _footHost = new();
    private readonly Border _scheduleHost = new();
    /// <summary>What the card holds under its head; hidden while the card is folded.</summary>
    private readonly StackPanel _openPart = new() { Spacing = 14 };
    private readonly TextBlock _noPairs = Mac.Secondary("", "MacBody", true);
    /// <summary>The tiles and the split of list and detail, shown once there are pairs.</summary>
    private readonly StackPanel _browser = new() { Spacing = 12 };
    private readonly Grid _split = new() { ColumnSpacing = 12, RowSpacing = 12 };
    private readonly Border _list = new() { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1) };
    private readonly ScrollViewer _listScroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly TextBox _search = new() { PlaceholderText = "Find a pair" };
    private readonly PairTypesPanel _types = new(link: false);
    private readonly PerfPanel _perf = new();
    private readonly ArrangeDrag _arrange = new();

    /// <summary>Each drawn row's button, status words and widest-status sizing copy, by pair id.</summary>
    private readonly Dictionary<string, Button> _rowButtons = new(StringComparer.Ordinal);
    private readonly Dictionary<string, TextBlock> _rowWords = new(StringComparer.Ordinal);
    private readonly Dictionary<string, TextBlock> _rowWidest = new(StringComparer.Ordinal);

    /// <summary>The rows on screen, top to bottom.</summary>
    private List<Pair> _visible = [];
    /// <summary>The list sits beside the detail (wide) or above it. BuildBrowser lays the split out wide.</summary>
    private bool _wide = true;
    /// <summary>Alt is held down on the page, for an Alt-click on a group's header.</summary>
    private bool _alt;
    /// <summary>Where the attention group's caption last fitted; a change redraws the rows.</summary>
    private StatusRules.Layout _layout;
    /// <summary>The key the card was last drawn for; empty draws it again.</summary>
    private string _cardKey = "";
    /// <summary>The sentence at the card's foot: what the last action did.</summary>
    private string _message = "";
    /// <summary>The run chart of the pair on show; PairDetail makes a new one each build.</summary>
    private RunChart _runChart = new();

    /// <summary>The list's open sections. A static, so the choice outlives a rebuilt page like the selection does.</summary>
    private static HashSet<string> _open = [Group.Everything];
    /// <summary>The open sections saved by an Alt-click, which the next Alt-click brings back.</summary>
    private static (HashSet<string> Open, string Id)? _pinned;

    /// <summary>Raised by Tell while the page is shown, so it takes the sentence at once.</summary>
    private static event Action? Told;

    public FileSyncPage()
    {
        Body.Spacing = 16;
        Body.Padding = new Thickness(24);
        BuildBrowser();
        InitPane();
        Scroller.Content = Body;
        Scroller.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        Content = Scroller;
        AutomationProperties.SetAutomationId(this, "FileSyncPage");

        // Ctrl+F goes to the search box (Shortcuts: Find on the File Sync page).
        var find = new KeyboardAccelerator { Key = VirtualKey.F, Modifiers = VirtualKeyModifiers.Control };
        find.Invoked += (_, e) =>
        {
            e.Handled = true;
            _search.Focus(FocusState.Keyboard);
            _search.SelectAll();
        };
        KeyboardAccelerators.Add(find);
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        PreviewKeyDown += (_, e) => { if (e.Key == VirtualKey.Menu) _alt = true; };
        PreviewKeyUp += (_, e) => { if (e.Key == VirtualKey.Menu) _alt = false; };
        LostFocus += (_, _) => _alt = false;
    }

    /// <summary>Draws the page ahead of showing it, following nothing.</summary>
    public void Warm() => Show();

    /// <summary>
    /// Follows the status refreshes and the folds while shown, and takes a sentence told while the
    /// page was hidden. Every Shown is paired with a Hidden.
    /// </summary>
    public void Shown()
    {
        AppState.Current.PagesChanged += Show;
        Folds.Changed += Redraw;
        Told += TakeTold;
        TakeTold();
        Show();
    }

    public void Hidden()
    {
        AppState.Current.PagesChanged -= Show;
        Folds.Changed -= Redraw;
        Told -= TakeTold;
    }

    /// <summary>
    /// Puts a sentence at the foot of the File Sync card, replacing any run note; a hidden page
    /// shows it when it next comes into view.
    /// </summary>
    public static void Tell(string? text)
    {
        _run = null;
        Post(text ?? "");
    }

    /// <summary>
    /// Puts a sentence up for a run of the pairs given, kept until that run is over (RunNote.Over).
    /// done says the agent was asked to start the run, so each pair must be seen settled; end gives
    /// the line that replaces the sentence then (none gives an empty foot).
    /// </summary>
    public static void TellRun(string text, IEnumerable<string> ids, bool done = false, Func<AppState, string?>? end = null)
    {
        _run = new RunNote(text, [.. ids], done, end ?? (_ => null));
        Post(text);
    }

    private static void Post(string text)
    {
        _told = text;
        Told?.Invoke();
    }

    /// <summary>Takes the sentence waiting in _told, once.</summary>
    private void TakeTold()
    {
        if (_told is { } text)
        {
            _told = null;
            Say(text);
        }
    }

    /// <summary>The run note's closing line, once its run is over.</summary>
    private void EndRunNote(AppState st)
    {
        if (_run?.Over(st) is { } line)
        {
            _run = null;
            _message = line;
        }
    }

    private void Say(string text)
    {
        _message = text;
        Redraw();
    }

    /// <summary>Draws every part again, even those whose keys did not change.</summary>
    private void Redraw()
    {
        _cardKey = "";
        _banners.Reset();
        _rows.Reset();
        _detail.Reset();
        _tiles.Reset();
        Show();
    }

    /// <summary>Draws the rows again (their captions follow _layout).</summary>
    private void Refresh()
    {
        _rows.Reset();
        Show();
    }

    /// <summary>A menu or sheet changed something: draw again, and read the state afresh.</summary>
    private void Changed()
    {
        Redraw();
        AppState.Current.Refresh();
    }

    /// <summary>The chosen rows changed: the list and the detail follow.</summary>
    private void Rechoose() => Show();

    /// <summary>Empties the search box, which shows every group again.</summary>
    private void ClearFilter()
    {
        _filter = "";
        _search.Text = "";
        Rechoose();
    }

    /// <summary>A pair that Sync Now runs: enabled, and (under Basic) the free pair.</summary>
    private static bool Included(AppState st, Pair p) => p.Enabled && (!st.Basic || p.Id == st.FreePair);

    /// <summary>
    /// The attention group's Resolve: with no id, the Needs Attention sheet of everything; with an
    /// id, that pair's resolve sheet.
    /// </summary>
    private Task OpenAsync(string? id) => id == null
        ? AttentionSheet.ShowAsync(Changed)
        : ResolveSheet.ShowAsync(id, Changed);

    /// <summary>How often a pair syncs: its interval, then its days and hours.</summary>
    private static string Often(Pair p, AppSettings s) =>
        Schedule.Caption(Words.Every(Schedule.Every(p, s.FileSync)), p.Days, p.Hours, false, AppState.Current.Basic).TrimEnd('.');

    /// <summary>A cloud drive's colour, as the Add a Pair sheet tints its provider.</summary>
    internal static Color CloudTint(string service) => AddPairSheet.CloudTint(service);

    /// <summary>An hour's label in the user's clock style: "13:00" or "1 PM".</summary>
    internal static string HourLabel(DateTime local) => PairParts.Hour(local.Hour);

    /// <summary>A run's result in a line: what it copied and deleted, how much, and how long it took.</summary>
    internal static string RunWords(RunRecord r) =>
        (r.Exit >= 2 ? "Failed after " : r.Exit == 1 ? "Partly done in " : "Took ") + Words.Seconds(r.Seconds) + " · "
        + StatusRules.Count(r.Files, "file") + " copied, " + r.Deletes.ToString("N0", CultureInfo.CurrentCulture) + " deleted · "
        + Words.Size(r.Bytes);

    /// <summary>What block transfer saved: the part of the full size that wasn't sent, as a percentage.</summary>
    private static string Percent(long sent, long full) =>
        full <= 0 ? "—" : ((double)(full - sent) / full).ToString("P0", CultureInfo.CurrentCulture);

    /// <summary>
    /// One fact of the chosen pair: its label, its value (a path cut at its folders, or plain
    /// words), and an optional link after it.
    /// </summary>
    private static UIElement Fact(string label, string value, (string Text, Action Click)? action, string id, string? actionId, bool path)
    {
        var shown = path
            ? Mac.Fitted(value, "MacBody", Mac.Cut.Folder, selectable: true)
            : (FrameworkElement)Mac.Text(value, "MacBody", null, true);
        AutomationProperties.SetAutomationId(shown, id);
        AutomationProperties.SetName(shown, label + ": " + value);
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(Mac.Secondary(label, "MacBody"));
        Grid.SetColumn(shown, 1);
        row.Children.Add(shown);
        if (action is { } a)
        {
            var link = Mac.Button(a.Text, a.Click, "MacLinkButton");
            link.VerticalAlignment = VerticalAlignment.Top;
            if (actionId != null) AutomationProperties.SetAutomationId(link, actionId);
            AutomationProperties.SetName(link, a.Text + " " + label);
            Grid.SetColumn(link, 2);
            row.Children.Add(link);
        }
        return row;
    }

    /// <summary>
    /// The pair's tags under its name: the direction, where it syncs to, paused, low priority,
    /// File Change Sync, Fill &amp; Spill and a schedule kept to days or hours.
    /// </summary>
    private static UIElement Tags(Pair p, string dest, AppSettings s)
    {
        var row = new TagRow { Between = 6, Below = 4 };
        void Add(string words, string color, string? tip = null)
        {
            var tag = Mac.Tag(words, Mac.C(color));
            if (tip != null) ToolTipService.SetToolTip(tag, tip);
            row.Children.Add(tag);
        }
        Add(p.Mode == PairModes.Both ? "Two-Way ⇄" : PairModes.IsMoveMode(p.Mode) ? "Move →" : "One-Way " + PairModes.Arrow(p.Mode),
            "MacBlue", PairMenu.Direction(p, s));
        if (PairModes.KeepsDestination(p.Mode) && !PairModes.IsMoveMode(p.Mode)) Add("Never Delete", "MacBlue");
        Add(dest, "MacTeal");
        if (!p.Enabled) Add("Paused", "MacGray");
        if (p.Priority == "low") Add("Low Priority", "MacGray");
        if (p.InstantSync && s.FileSync.InstantSync && !PairModes.ToPcSide(p.Mode)) Add("File Change Sync", "MacGreen");
        if (p.LimitGB.HasValue && CloudDrives.Service(p.Local) is { } cloud) Add("Fill & Spill · " + cloud, "MacIndigo");
        if (!AppState.Current.Basic && (!Schedule.EveryDay(p) || Schedule.ParseHours(p.Hours) != null))
            Add("Scheduled", "MacPurple", Schedule.TagTip(p, p.InstantSync && s.FileSync.InstantSync));
        AutomationProperties.SetAutomationId(row, "PairTags");
        return row;
    }

    /// <summary>
    /// The list's sections, in order: what needs attention first (it never folds), then by kind,
    /// then every pair. A pair can be in several; a section with no pairs is left out. A search
    /// keeps only the pairs whose name or folders hold it.
    /// </summary>
    private List<Group> Groups(AppSettings s, Dictionary<string, PairSummary> sums)
    {
        var filter = new GroupFilter { f = _filter, sums = sums, groups = [], s = s, rest = [] };
        filter.rest = s.FileSync.Pairs.Where(filter.Matches).ToList();
        filter.AddGroup(Group.Attention, "Needs Attention", "Pairs with something for you to look at", "\uE7BA", "MacOrange", filter.NeedsAttention);
        filter.AddGroup("two-way", "Two-Way", "Pairs that sync changes both ways", "\uE8AB", "MacBlue", p => p.Mode == PairModes.Both);
        filter.AddGroup("one-way", "One-Way", "Pairs that copy one way, to the NAS or drive or to the PC", "\uE72A", "MacTeal",
            p => p.Mode != PairModes.Both && !PairModes.IsMoveMode(p.Mode));
        filter.AddGroup("cloud", "Cloud Drives", "Pairs of a cloud drive's folder, which Fill & Spill keeps within its size", "\uE753", "MacIndigo",
            p => CloudDrives.Service(p.Local) != null || PairModes.IsMoveMode(p.Mode));
        filter.AddGroup("paused", "Paused", "Pairs that don't sync until you resume them", "\uE769", "MacGray", p => !p.Enabled);
        filter.AddGroup(Group.Everything, "All Pairs", "Every pair", "\uE8B7", "MacPurple", _ => true);
        return filter.groups;
    }

    /// <summary>The four summary tiles above the list, drawn again when their figures change.</summary>
    private void ShowTiles(AppState st, AppSettings s, Dictionary<string, PairSummary> sums)
    {
        var runs = st.Runs24;
        var tiles = new OverviewTiles { sums = sums, st = st, pairs = s.FileSync.Pairs, runs = runs, page = this };
        tiles.on = tiles.pairs.Where(p => p.Enabled).ToList();
        tiles.busy = tiles.pairs.Count(tiles.IsSyncing);
        tiles.fine = tiles.on.Count(p => !tiles.NeedsAttention(p));
        tiles.bad = s.Sorted(tiles.pairs.Where(tiles.NeedsAttention));
        tiles.red = tiles.bad.Any(tiles.IsBad);
        tiles.failed = runs.Count(r => r.Exit >= 2);
        tiles.sent = runs.Sum(r => r.Bytes);
        tiles.full = runs.Sum(r => r.Full);
        var key = string.Join("|", tiles.pairs.Count, tiles.on.Count, tiles.busy, tiles.fine, tiles.red, tiles.failed,
            tiles.sent, tiles.full, runs.Count, _narrow, string.Join(",", tiles.bad.Select(tiles.Key)));
        _tiles.Show(key, tiles.BuildTiles);
    }

    /// <summary>
    /// The detail of several chosen pairs: who they are, and what can be done to all of them at
    /// once (the same as the bulk menu a right-click on them gives).
    /// </summary>
    private UIElement BulkDetail(List<Pair> all, AppSettings s)
    {
        var st = AppState.Current;
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(Mac.Text(StatusRules.Count(all.Count, "pair") + " chosen", "MacTitle3"));
        panel.Children.Add(Mac.Secondary(string.Join(" · ", all.Select(p => p.DisplayName)), "MacCallout", true));
        var paused = all.Count(p => !p.Enabled);
        if (paused > 0) panel.Children.Add(Mac.Secondary(paused.ToString("N0", CultureInfo.CurrentCulture) + " of them " + (paused == 1 ? "is" : "are") + " paused.", "MacCaption"));

        var runnable = all.Where(p => p.Enabled).ToList();
        var sync = Mac.Button("Sync Now", () => _ = PairMenu.SyncAsync(runnable, Changed), "MacProminentButton",
            runnable.Count > 0 && s.FileSync.Enabled && st.AgentRunning,
            !s.FileSync.Enabled ? "File Sync is stopped. Enable File Sync first."
                : !st.AgentRunning ? "NAS Sync's background agent isn't running"
                : runnable.Count == 0 ? "These pairs are paused. Resume them first."
                : "Sync the chosen pairs that aren't paused, up to your concurrent pairs setting at a time");
        AutomationProperties.SetAutomationId(sync, "BulkSyncNow");
        var resume = paused == all.Count;
        var pause = Mac.Button(resume ? "Resume" : "Pause", () => _ = PairMenu.PauseAsync(all, resume, Changed), "MacButton", true,
            resume ? "Start syncing these pairs again." : "Stop syncing these pairs; nothing is deleted.");
        AutomationProperties.SetAutomationId(pause, "BulkPause");
        var more = new Button { Style = Ui.StyleOf("MacIconButton"), Content = Mac.Icon("\uE712", 14) };
        ToolTipService.SetToolTip(more, "Everything you can do with the chosen pairs: the same menu as a right-click on them");
        AutomationProperties.SetName(more, "All actions for the chosen pairs");
        AutomationProperties.SetAutomationId(more, "BulkMore");
        more.Click += (_, _) => PairMenu.Bulk(ChosenPairs(AppState.Current.Settings), Changed).ShowAt(more);
        panel.Children.Add(Mac.Spread(Mac.Line(sync, pause), more));
        var frame = DetailFrame(panel);
        AutomationProperties.SetAutomationId(frame, "BulkDetail");
        return frame;
    }

    /// <summary>
    /// One pair's detail as PairDetail built it: the parts FillNow (Show) fills on every refresh,
    /// the action bar that RowSizeChanged lays out, and the step text that Refreshed fits.
    /// </summary>
    private sealed partial class PairView
    {
        public FileSyncPage page = null!;
        public Pair p = null!;
        /// <summary>The status word the view was built for: live, busy, stopping, waiting, ending, last or none.</summary>
        public string now = "";
        public bool busy, stopping;
        public Color green;
        public CultureInfo c = CultureInfo.CurrentCulture;
        public FontIcon folder = null!;
        public Grid status = null!;
        public TextBlock? stepTitle, stepDetail, idleWords;
        public Microsoft.UI.Xaml.Shapes.Ellipse? idleDot;
        /// <summary>The step's detail as last given, and whether it is a file's name (cut in the middle then).</summary>
        public string shownBrief = "";
        public bool shownIsName;
        public TextBlock? nowTitle, nowSpeed, nowCaption, nowInUse;
        public NowLine? nowLine;
        public MacBar? nowBar;
        public Action<string>? nowSent;
        public FontIcon? nowIcon;
        public TextBlock lastValue = null!, lastDetail = null!, sentValue = null!, sentDetail = null!,
            savingsValue = null!, savingsDetail = null!, runsValue = null!, runsDetail = null!;
        public Border savingsTile = null!, runsTile = null!;
        public StackPanel left = null!, right = null!;
        public Button log = null!;
        public Button more = null!;
        public bool logOffered;
        /// <summary>The widest the View Log button was measured, kept while it is collapsed.</summary>
        public double logWide;

        /// <summary>
        /// Puts the step's detail in its line: a file's name is cut in the middle to the room the
        /// line has, other words are trimmed at the end.
        /// </summary>
        internal void Refreshed()
        {
            if (stepDetail == null) return;
            stepDetail.Text = shownIsName && stepDetail.ActualWidth > 0
                ? Mac.Fit(shownBrief, stepDetail.ActualWidth, stepDetail, Mac.Cut.Middle)
                : shownBrief;
            AutomationProperties.SetName(stepDetail, shownBrief);
        }
    }
}
