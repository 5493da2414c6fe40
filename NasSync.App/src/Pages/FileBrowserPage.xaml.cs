/*
 * The File Browser page: one pane, or two side by side or one above the other (BrowserState's
 * layout, kept in browser.json; Basic mode draws one), each a BrowserPaneView over the shared
 * BrowserState, with the layout switch above them and the job log below. Shown starts the state's
 * timer and attaches the panes that show; Hidden detaches them and stops it. The job log lists
 * BrowserState.Jobs with their progress, Pause and Stop while they run, and Details and Clear once
 * they end. The page's keys (Ctrl+Alt+1/2/3, Reload) come from Shortcuts' File Browser scope.
 * Segments, the small picture switch the panes' List/Tree toggle also uses, and Details, the list
 * of what a job couldn't do, live here for every job log.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using NasSync.Core.Browser;
using NasSync.Core.Status;
using Windows.System;

namespace NasSync.App.Pages;

public sealed partial class FileBrowserPage : Page, IShownPage
{
    private readonly BrowserState _b = BrowserState.Shared;
    private readonly BrowserPaneView[] _views;
    /// <summary>The frame around each pane view, which the layout places.</summary>
    private readonly Border[] _frames;
    /// <summary>Which pane views follow their pane just now; Attach and Detach must pair.</summary>
    private readonly bool[] _attached = new bool[2];
    private readonly StackPanel _jobs = new() { Spacing = 8 };
    /// <summary>The job log's rows, by job, kept between progress reports.</summary>
    private readonly Dictionary<Guid, JobRow> _rows = new();
    private bool _shown;
    /// <summary>The layout the panes were placed for, and what the switch was drawn for; null or empty before the first.</summary>
    private BrowserState.Layouts? _placed;
    private string _toolsKey = "";

    public FileBrowserPage()
    {
        InitializeComponent();
        _views = [new BrowserPaneView(_b, _b.Panes[0]), new BrowserPaneView(_b, _b.Panes[1])];
        _frames = new Border[2];
        for (var i = 0; i < 2; i++)
        {
            var other = 1 - i;
            _views[i].Activated += ShowActive;
            // Focus reaching the other list makes that pane the active one (its Activated).
            _views[i].FocusOther = () => _views[other].FocusList();
            _frames[i] = new Border
            {
                Child = _views[i], CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
                BorderBrush = Mac.B("MacStroke"),
            };
        }

        JobsHost.Child = new ScrollViewer { Content = _jobs, MaxHeight = 190, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        JobsHost.Padding = new Thickness(12, 10, 12, 10);
        JobsHost.CornerRadius = new CornerRadius(8);
        JobsHost.Background = Mac.B("MacCard");
        JobsHost.BorderBrush = Mac.B("MacStroke");
        JobsHost.BorderThickness = new Thickness(1);
        AutomationProperties.SetAutomationId(JobsHost, "BrowserJobs");
        AddKeys();
        Arrange();
    }

    public void Warm()
    {
        _b.ReadAhead();
        _views[0].Warm();
        if (_b.TwoPanes) _views[1].Warm();
        ShowJobs();
    }

    public void Shown()
    {
        _shown = true;
        _b.ViewChanged += Arrange;
        _b.JobsChanged += ShowJobs;
        _b.JobProgress += JobMoved;
        AppState.Current.PagesChanged += Arrange;
        _b.Appeared();
        Arrange();
        ShowJobs();
        _views[_b.TwoPanes ? _b.Active : 0].FocusList();
    }

    public void Hidden()
    {
        _shown = false;
        _b.ViewChanged -= Arrange;
        _b.JobsChanged -= ShowJobs;
        _b.JobProgress -= JobMoved;
        AppState.Current.PagesChanged -= Arrange;
        for (var i = 0; i < 2; i++) Follow(i, false);
        _b.Disappeared();
    }

    /// <summary>
    /// Places the pane views for the layout drawn (Basic mode: one), redraws the layout switch, and
    /// has exactly the panes that show follow their pane while the page is in view. The views are
    /// moved only when the layout changed, so a status tick leaves their lists alone.
    /// </summary>
    private void Arrange()
    {
        var layout = _b.Shown;
        if (layout != _placed) Place(layout);
        Follow(0, _shown);
        Follow(1, _shown && _b.TwoPanes);
        ShowActive();
        ShowTools();
    }

    /// <summary>One pane fills the page; two share it side by side or one above the other.</summary>
    private void Place(BrowserState.Layouts layout)
    {
        _placed = layout;
        PanesHost.Children.Clear();
        PanesHost.RowDefinitions.Clear();
        PanesHost.ColumnDefinitions.Clear();
        PanesHost.RowSpacing = PanesHost.ColumnSpacing = 10;
        PanesHost.Children.Add(_frames[0]);
        Grid.SetRow(_frames[1], 0);
        Grid.SetColumn(_frames[1], 0);
        if (layout != BrowserState.Layouts.Single)
        {
            var star = new GridLength(1, GridUnitType.Star);
            if (layout == BrowserState.Layouts.Columns)
            {
                PanesHost.ColumnDefinitions.Add(new ColumnDefinition { Width = star });
                PanesHost.ColumnDefinitions.Add(new ColumnDefinition { Width = star });
                Grid.SetColumn(_frames[1], 1);
            }
            else
            {
                PanesHost.RowDefinitions.Add(new RowDefinition { Height = star });
                PanesHost.RowDefinitions.Add(new RowDefinition { Height = star });
                Grid.SetRow(_frames[1], 1);
            }
            PanesHost.Children.Add(_frames[1]);
        }
    }

    /// <summary>Attaches or detaches one pane view, once each way.</summary>
    private void Follow(int i, bool on)
    {
        if (_attached[i] == on) return;
        _attached[i] = on;
        if (on) _views[i].Attach();
        else _views[i].Detach();
    }

    /// <summary>The accent line marks the pane the keys and menus act on, when there are two.</summary>
    private void ShowActive()
    {
        for (var i = 0; i < 2; i++) _views[i].SetActive(_b.TwoPanes && _b.Active == i);
    }

    /// <summary>The layout switch: one pane, side by side, one above the other. Basic mode has one pane and no switch.</summary>
    private void ShowTools()
    {
        var key = AppState.Current.Basic + "|" + _b.Layout;
        if (key == _toolsKey) return;
        _toolsKey = key;
        Tools.Children.Clear();
        Tools.Visibility = AppState.Current.Basic ? Visibility.Collapsed : Visibility.Visible;
        if (AppState.Current.Basic) return;
        Tools.Children.Add(Segments(
            [
                (ink => Shapes.Panes(0, 17, ink), Shortcuts.Help("One pane", Shortcuts.BrowserPage)),
                (ink => Shapes.Panes(1, 17, ink), Shortcuts.Help("Two panes side by side", Shortcuts.BrowserPage)),
                (ink => Shapes.Panes(2, 17, ink), Shortcuts.Help("Two panes, one above the other", Shortcuts.BrowserPage)),
            ], (int)_b.Layout, i => _b.SetLayout((BrowserState.Layouts)i), "BrowserLayout"));
    }

    /// <summary>The page's own keys, from Shortcuts' File Browser page scope.</summary>
    private void AddKeys()
    {
        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        foreach (var (command, act) in new (string, Action)[]
        {
            ("One pane", () => Lay(BrowserState.Layouts.Single)),
            ("Two panes side by side", () => Lay(BrowserState.Layouts.Columns)),
            ("Two panes, one above the other", () => Lay(BrowserState.Layouts.Rows)),
            ("Reload", () => _b.ActivePane.Reload(false)),
        })
        {
            if (Shortcuts.Parse(Shortcuts.Of(command, Shortcuts.BrowserPage)) is not { } keys) continue;
            var accelerator = new KeyboardAccelerator { Key = (VirtualKey)keys.key, Modifiers = (VirtualKeyModifiers)keys.modifiers };
            accelerator.Invoked += (_, e) => { e.Handled = true; act(); };
            KeyboardAccelerators.Add(accelerator);
        }

        // Basic mode draws one pane whatever the layout, so the layout keys do nothing there.
        void Lay(BrowserState.Layouts layout)
        {
            if (!AppState.Current.Basic && _b.Layout != layout) _b.SetLayout(layout);
        }
    }

    // -- the job log -------------------------------------------------------------

    /// <summary>Lists the jobs, newest last, reusing the rows of jobs already shown.</summary>
    private void ShowJobs()
    {
        var jobs = _b.Jobs.ToList();
        foreach (var gone in _rows.Keys.Where(id => jobs.All(j => j.Id != id)).ToList()) _rows.Remove(gone);
        _jobs.Children.Clear();
        foreach (var j in jobs)
        {
            if (!_rows.TryGetValue(j.Id, out var row)) _rows[j.Id] = row = MakeRow(j);
            Fill(row);
            _jobs.Children.Add(row.Grid);
        }
        JobsHost.Visibility = jobs.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>One job reported progress: only its row changes.</summary>
    private void JobMoved(TransferJob j)
    {
        if (_rows.TryGetValue(j.Id, out var row)) Fill(row);
        else ShowJobs();
    }

    /// <summary>A job's row: its state icon, its lines, and its buttons.</summary>
    private static JobRow MakeRow(TransferJob j)
    {
        var g = new Grid { ColumnSpacing = 10 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var icon = new FontIcon { FontSize = 15, VerticalAlignment = VerticalAlignment.Center };
        g.Children.Add(icon);
        var lines = new TransferLines("BrowserJobTitle");
        Grid.SetColumn(lines.Panel, 1);
        g.Children.Add(lines.Panel);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(buttons, 2);
        g.Children.Add(buttons);
        return new JobRow(j, g, icon, lines, buttons);
    }

    /// <summary>
    /// The lines and the icon follow every report; the buttons change only when the job stops
    /// running or is paused or resumed.
    /// </summary>
    private void Fill(JobRow r)
    {
        var j = r.Job;
        r.Lines.Show(j);
        var (glyph, color) = j.Running ? ("\uE8AB", Mac.C("MacAccent"))
            : j.Failures.Count > 0 ? ("\uE814", Mac.C("MacRed"))
            : j.Phase == "cancelled" ? ("\uE711", Mac.C("MacSecondaryText")) : ("\uEC61", Mac.C("MacGreen"));
        r.Icon.Glyph = glyph;
        r.Icon.Foreground = new SolidColorBrush(color);
        if (r.WasRunning == j.Running && r.WasPaused == j.Paused) return;
        r.WasRunning = j.Running;
        r.WasPaused = j.Paused;
        r.Buttons.Children.Clear();
        if (j.Running)
        {
            // Only a copy can wait in the middle; other work can be stopped when it says so.
            if (j.IsCopy && j.Phase != "protect")
                r.Buttons.Children.Add(Mac.PlainIcon(j.Paused ? "\uE768" : "\uE769", j.Paused ? "Resume" : "Pause",
                    () => { j.Paused = !j.Paused; Fill(r); }, 26, 12));
            if (j.IsCopy || j.Stoppable)
                r.Buttons.Children.Add(Mac.PlainIcon("\uE711", "Stop. Files already copied stay; the one being copied is left out.", j.Stop, 26, 12));
            return;
        }
        if (j.Failures.Count > 0)
        {
            var details = Mac.Button("Details", () => GuardedQueue.Post(DispatcherQueue, () => Details(j)), "MacButton", true, null);
            AutomationProperties.SetAutomationId(details, "BrowserJobDetails");
            r.Buttons.Children.Add(details);
        }
        r.Buttons.Children.Add(Mac.PlainIcon("\uE711", "Clear", () => _b.Clear(j), 26, 12));
    }

    /// <summary>The parts of one job's row that change.</summary>
    private sealed record JobRow(TransferJob Job, Grid Grid, FontIcon Icon, TransferLines Lines, StackPanel Buttons)
    {
        /// <summary>Null until the first fill, so the first fill always makes the buttons.</summary>
        public bool? WasRunning { get; set; }

        public bool? WasPaused { get; set; }
    }

    // -- shared with the panes and the Bastion's job line --------------------------

    /// <summary>
    /// A row of small picture buttons of which one is chosen, like the panes' List/Tree switch. Each
    /// picture is drawn in the ink it's given (the text colour when chosen, else the secondary one), and
    /// its words are its tooltip and accessible name.
    /// </summary>
    internal static UIElement Segments(IReadOnlyList<(Func<Brush, UIElement> Draw, string Tip)> segments, int selected,
        Action<int> chosen, string automationId = "")
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        for (var i = 0; i < segments.Count; i++)
        {
            var button = new Button
            {
                Style = Ui.StyleOf("MacPlainButton"), MinWidth = 32, Height = 24, Padding = new Thickness(8, 2, 8, 2),
                CornerRadius = new CornerRadius(5),
            };
            ToolTipService.SetToolTip(button, segments[i].Tip);
            AutomationProperties.SetName(button, segments[i].Tip);
            if (automationId.Length > 0) AutomationProperties.SetAutomationId(button, automationId + i);
            row.Children.Add(button);
        }
        var box = Mac.SegmentBox(row, selected, chosen,
            (i, on) => ((Button)row.Children[i]).Content = segments[i].Draw(Mac.B(on ? "MacText" : "MacSecondaryText")), automationId);
        box.VerticalAlignment = VerticalAlignment.Center;
        return box;
    }

    /// <summary>What a finished job couldn't do, one line per item.</summary>
    internal static Task Details(TransferJob j)
    {
        var (_, name, words) = TransferWords.Line(j.Verb, j.DestName, "finished", j.Files, j.FilesDone,
            j.Failures.Count, j.Current, j.Stoppable, j.OriginalsWait);
        return Ui.ShowAsync(new Dialog
        {
            Badge = "\uE783",
            Tint = Mac.C("MacOrange"),
            Title = name.Length == 0 ? j.Verb + ": " + words : j.Verb + " to " + name + ": " + words,
            Subtitle = j.Phase == "cancelled" ? "It was stopped before it finished." : "The rest was done.",
            ListTitle = "Didn't go",
            List = j.Failures,
            ListWraps = true,
            Close = "",
        });
    }
}
