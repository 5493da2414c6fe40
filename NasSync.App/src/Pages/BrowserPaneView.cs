/*
 * Builds one file-browser pane as a stack of rows: a device picker with a padlock and view tools,
 * place chips, a back/forward/up bar with breadcrumbs and a filter, a sortable header with
 * resizable columns, a virtualized list and a status line. Data flows one way from the
 * BrowserPane: its Changed, LoadingChanged and view events call Show, which flattens the items
 * with Rows and hands them to Apply to patch or replace the list's collection and restore the
 * selection. User actions go back through BrowserPane calls and BrowserActions. Attach and Detach
 * must be paired, since both touch shared event subscriptions.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using NasSync.Core;
using NasSync.Core.Browser;
using NasSync.Core.Status;
using NasSync.Core.Sync;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.ApplicationModel.DataTransfer.DragDrop;
using Windows.Foundation;
using Windows.Storage;
using Windows.System;
using Windows.UI.Core;
using VirtualKey = Windows.System.VirtualKey;

namespace NasSync.App.Pages;

/// <summary>
/// One of the pane boxes. The left page builds one, and the two-pane view builds the other, so the
/// ordinary File Browser really is the left pane -- tree lines, sort marks, spinner, empty states and all.
/// </summary>
internal sealed class BrowserPaneView : Grid
{
    // 22pt rows, 14pt per tree level.
    private const double RowHeight = 22;
    /// <summary>
    /// Also the side of the tick box and the width of the tree arrow column, so ticks, arrows and
    /// each indent step share one unit.
    /// </summary>
    private const double Indent = 14;
    private const double TickWidth = 22;           // the tick column
    private const double TickWash = 0.094;         // the wash of an empty tick box
    private const double BadgeWidth = 24;          // the sync-badge column
    /// <summary>
    /// Only used with Ctrl in KeyPressed: OpenBracket goes back and CloseBracket goes forward.
    /// </summary>
    private const VirtualKey OpenBracket = (VirtualKey)219;
    private const VirtualKey CloseBracket = (VirtualKey)221;

    /// <summary>
    /// Paths of rows being dragged out of a list, set when the drag starts and cleared when it
    /// ends. Because the field is static, every pane sees it. A drop into either pane then uses
    /// these paths directly, and a non-null value also tells IsMove and ReadOutsideDrag that the
    /// drag began inside the app.
    /// </summary>
    private static List<string>? _dragging;
    /// <summary>
    /// The bare row template and the item style are shared by all panes: each is built on first use
    /// and then reused.
    /// </summary>
    private static DataTemplate? _template;
    private static Style? _itemStyle;
    /// <summary>
    /// For each cached folder listing, keyed by the list object itself, holds the set of names that
    /// conflict copies in it were made from. The set is built on first use and goes away with the
    /// listing, so each badge check is a set lookup rather than a scan of the folder.
    /// </summary>
    private static readonly ConditionalWeakTable<List<BrowserItem>, HashSet<string>> ConflictOriginals = new();
    /// <summary>
    /// One transparent brush, reused for selected rows and for even stripes.
    /// </summary>
    private static readonly SolidColorBrush Clear = new(Microsoft.UI.Colors.Transparent);

    private readonly BrowserState _b;
    private readonly BrowserPane _p;
    private readonly BrowserActions _act;
    /// <summary>
    /// The folder path last drawn. When it differs from the pane's path, Show treats the change as
    /// a new folder and replaces the rows. Setting it to empty forces that full rebuild on the next
    /// Show.
    /// </summary>
    private string _shownPath = "";
    /// <summary>
    /// Layout, tree mode and hidden-items flag at the last draw, compared in Attach to catch a view
    /// change made while the pane was detached.
    /// </summary>
    private (BrowserState.Layouts, bool, bool) _drawnView;
    /// <summary>
    /// True while this code changes the list's selection itself. It stops the SelectionChanged
    /// handler from copying every intermediate state back to the pane; the caller then syncs once
    /// at the end.
    /// </summary>
    private bool _settingSelection;
    /// <summary>
    /// Paths of files dragged in from outside the app. They are read on DragEnter and used by
    /// Accept and DropInto when no in-app drag is running.
    /// </summary>
    private List<string>? _external;
    /// <summary>
    /// Type-to-select buffer, with the tick count of the last keystroke kept just below; see
    /// TypeSelect.
    /// </summary>
    private string _typed = "";
    private long _typedAt;

    // Column widths; the Kind column shows only when the pane is at least 640pt wide.
    private double _dateW = 135, _sizeW = 70, _kindW = 120;
    /// <summary>
    /// Whether the Kind column is showing. Only the width check in the constructor changes it.
    /// </summary>
    private bool _kindShown = true;
    private readonly Border _activeLine = new() { Height = 2, VerticalAlignment = VerticalAlignment.Top, Visibility = Visibility.Collapsed }; // marks the active pane

    /// <summary>
    /// Every part is built here once; later updates only change content. The list is the only star
    /// row, so it takes all spare height, and each number passed to Add matches a row definition
    /// above.
    /// </summary>
    public BrowserPaneView(BrowserState b, BrowserPane p)
    {
        _b = b;
        _p = p;
        _act = new(b, p);
        MinWidth = 300;
        MinHeight = 220;
        Background = Mac.B("MacCard");
        // The pane id is part of the automation id, so the left and right panes can be told apart.
        AutomationProperties.SetAutomationId(this, $"BrowserPane{p.Id}");
        AutomationProperties.SetName(this, p.Id == 0 ? "Left pane" : "Right pane");

        RowDefinitions.Add(new() { Height = GridLength.Auto }); // 0 device row
        RowDefinitions.Add(new() { Height = GridLength.Auto }); // 1 this device's places
        RowDefinitions.Add(new() { Height = GridLength.Auto }); // 2 path bar
        RowDefinitions.Add(new() { Height = GridLength.Auto }); // 3 hairline
        RowDefinitions.Add(new() { Height = GridLength.Auto }); // 4 column header
        RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) }); // 5 list
        RowDefinitions.Add(new() { Height = GridLength.Auto }); // 6 hairline
        RowDefinitions.Add(new() { Height = GridLength.Auto }); // 7 status row
        Add(BuildDeviceRow(), 0);
        Add(BuildChipRow(), 1);
        Add(BuildPathBar(), 2);
        Add(Mac.Divider(), 3);
        Add(BuildHeader(), 4);
        Add(BuildListArea(), 5);
        Add(Mac.Divider(), 6);
        Add(BuildStatusRow(), 7);

        _activeLine.Background = Mac.B("MacAccent");   // a 2pt accent line for "which pane is active"
        Grid.SetRowSpan(_activeLine, 3);               // across the device row, the chip row and the path bar
        Children.Add(_activeLine);                     // LAST so it draws over every row

        AddHandler(PointerPressedEvent, new PointerEventHandler((_, _) => Activate()), true); // handledEventsToo: a tap in a blank list area must still claim the pane
        // Under 640pt the Kind column is dropped.
        SizeChanged += (_, e) =>
        {
            bool show = e.NewSize.Width >= 640;
            if (show != _kindShown) { _kindShown = show; ApplyColumns(); }
        };
    }

    public event System.Action? Activated;
    public System.Action? FocusOther { get; set; }
    public BrowserPane Pane => _p;

    private void Add(FrameworkElement e, int row) { Grid.SetRow(e, row); Children.Add(e); }

    /// <summary>First fill, before the pane is shown.</summary>
    public void Warm() => Show();

    /// <summary>
    /// Subscribes to the pane, the shared browser state and page changes, then catches up on
    /// whatever changed while the pane was detached. Tool buttons are redrawn if tree or hidden
    /// mode changed. The list is rebuilt in full if the view changed, or only the places if just
    /// the device list changed. Calling Attach twice without Detach subscribes every handler twice.
    /// </summary>
    public void Attach()
    {
        _p.Changed += Show;
        _p.LoadingChanged += ShowLoading;
        _p.ViewChanged += PaneViewChanged;
        _b.ViewChanged += ViewChanged;
        _b.FoldersChanged += FoldersChanged;
        AppState.Current.PagesChanged += ShowLock;
        if (_toolsView != (_p.Tree, _p.ShowHidden)) ShowTools();  // any change another page made while this one was away
        if (_drawnView != (_b.Layout, _p.Tree, _p.ShowHidden)) _shownPath = "";
        else if (_shownPath.Length > 0 && _drawnPlaces != PlacesKey()) ShowPlaces();
        Show(); ShowLock();
    }

    /// <summary>
    /// A text key listing every device id with its place paths, such as
    /// "d1=\\nas\a,\\nas\b|d2=C:\". Equal keys mean the place menus need no rebuild.
    /// </summary>
    private string PlacesKey() => string.Join("|", _b.Devices.Select(d => d.Id + "=" + string.Join(",", d.Places.Select(p => p.Path))));

    /// <summary>
    /// Removes exactly the handlers Attach added, so a detached pane stops redrawing for changes it
    /// cannot show.
    /// </summary>
    public void Detach()
    {
        _p.Changed -= Show; _p.LoadingChanged -= ShowLoading; _p.ViewChanged -= PaneViewChanged;
        _b.ViewChanged -= ViewChanged; _b.FoldersChanged -= FoldersChanged;
        AppState.Current.PagesChanged -= ShowLock;
    }

    public void SetActive(bool on) => _activeLine.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    public void FocusList() => _list.Focus(FocusState.Keyboard);

    /// <summary>
    /// Only matters with two panes. A click or focus in the inactive pane makes it active and
    /// raises Activated once; later calls while it is active do nothing.
    /// </summary>
    private void Activate()
    {
        if (_b.TwoPanes && _b.Active != _p.Id) { _b.Active = _p.Id; Activated?.Invoke(); }
    }

    /// <summary>
    /// Called when the layout or the pane's view mode changes. Rows and their look depend on these,
    /// so the list is rebuilt rather than patched.
    /// </summary>
    private void ViewChanged()
    {
        _shownPath = "";  // force a full rebuild
        Show();
    }

    private void PaneViewChanged() { ShowTools(); ViewChanged(); }

    /// <summary>Folders whose listing changed elsewhere: re-read the ones open in this pane's tree.</summary>
    private void FoldersChanged(IReadOnlyCollection<string> folders)
    {
        // Only tree mode shows more than one folder's contents. Each changed folder that is open
        // in this tree is read again. The trailing backslash is trimmed so a folder reported as
        // "X\" still matches the key "X" in _open.
        if (!_p.Tree) return;
        foreach (var folder in folders.Where(f => _open.Contains(f.TrimEnd('\\')))) Read(folder.TrimEnd('\\'));
    }

    private void Show()
    {
        // Paths are compared ignoring case, so a change only in letter case does not count as a
        // new folder.
        bool foldered = !string.Equals(_shownPath, _p.Path, StringComparison.OrdinalIgnoreCase);
        if (foldered)
        {
            _shownPath = _p.Path;
            // Assigning only when the text differs avoids raising TextChanged, which would call
            // SetFilter again with the same value.
            if (_filter.Text != _p.Filter) _filter.Text = _p.Filter;
            ShowPlaces();
            ShowLock();
        }
        ShowSortMarks();
        // On a folder change the rows are replaced outright. Otherwise they are patched in place,
        // so scroll position and realized containers survive a refresh.
        Apply(Rows(), foldered);
        // Recorded after drawing, so Attach can compare it later.
        _drawnView = (_b.Layout, _p.Tree, _p.ShowHidden);
        ShowLoading();
        _back.IsEnabled = _p.CanGoBack;
        _forward.IsEnabled = _p.CanGoForward;
        _up.IsEnabled = !_p.AtTop;
    }

    /// <summary>
    /// The spinner, the slow-folder banner, the overlay and the status all follow the loading
    /// flags, so they are refreshed together here.
    /// </summary>
    private void ShowLoading()
    {
        _spinner.Visibility = _p.Loading ? Visibility.Visible : Visibility.Collapsed;
        _spinner.IsActive = _p.Loading;
        if (_p.Slow)
        {
            // Uses the name of the device that holds the path, or a generic phrase when the path
            // is on no known device.
            string where = _b.Locate(_p.Path)?.Item1.Name ?? "This folder";
            _slowText.Text = where + " isn't answering yet. NAS Sync keeps trying, and everything else keeps working.";
        }
        _slow.Visibility = _p.Slow ? Visibility.Visible : Visibility.Collapsed;
        ShowOverlay();
        ShowStatus();
    }

    /// <summary>
    /// Shows at most one message in the empty list area. An error, with a Try Again button, appears
    /// only when there are no rows. An empty or no-match notice appears only after loading has
    /// finished. With rows present the overlay has no children and collapses.
    /// </summary>
    private void ShowOverlay()
    {
        _overlay.Children.Clear();
        int rows = _rows.Count;
        if (_p.Error is { } error && rows == 0)
        {
            _overlay.Children.Add(new FontIcon { Glyph = "\uE814", FontSize = 22, Foreground = Mac.ForText(Mac.C("MacOrange")), HorizontalAlignment = HorizontalAlignment.Center });
            var message = Mac.Secondary(error, "MacBody", true);
            message.TextAlignment = TextAlignment.Center;
            _overlay.Children.Add(message);
            var retry = Mac.Button("Try Again", () => _p.Reload(false), "MacButton", true);
            retry.HorizontalAlignment = HorizontalAlignment.Center;
            _overlay.Children.Add(retry);
        }
        else if (rows == 0 && !_p.Loading)
        {
            // For example, a filter of "jpg" reads: Nothing here matches "jpg".
            var empty = Mac.Secondary(_p.Filter.Length == 0 ? "This folder is empty" : "Nothing here matches \"" + _p.Filter + "\"", "MacBody", true);
            empty.TextAlignment = TextAlignment.Center;
            _overlay.Children.Add(empty);
        }
        _overlay.Visibility = _overlay.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowStatus()
    {
        // Counts the pane's shown top-level items and its selection, which can include rows inside
        // open tree folders.
        int listed = _p.Shown().Count, picked = _p.Selection.Count;
        // Produces, for example, "1 item", or "12 items, 3 selected" followed by a middle dot and
        // the free space when the pane knows it.
        _status.Text = $"{listed} item{(listed == 1 ? "" : "s")}" + (picked > 0 ? $", {picked} selected" : "")
            + (_p.Free is { } free ? " \u00b7 " + Words.Size(free) + " free" : "");
        _inPair.Children.Clear();
        // A folder in a File Sync pair names that pair; otherwise a Notes Sync folder gets its own
        // label. Anywhere else leaves the right side empty.
        if (BrowserState.PairOf(_p.Path) is { } pair)
        {
            var blue = Mac.ForText(Mac.C("MacBlue"));
            _inPair.Children.Add(Mac.Icon("\uE895", 11, blue));
            _inPair.Children.Add(Mac.Text("In File Sync: " + pair.Item1.DisplayName, "MacCaption", blue));
        }
        else if (BrowserState.InNotes(_p.Path))
        {
            var purple = Mac.ForText(Mac.C("MacPurple"));
            _inPair.Children.Add(Mac.Icon("\uE895", 11, purple));
            _inPair.Children.Add(Mac.Text("In Notes Sync", "MacCaption", purple));
        }
    }

    // -- the device row ----------------------------------------------------------

    private readonly Button _device = new() { Padding = new(6, 3, 8, 3), MinHeight = 26 };
    private readonly MacSpinner _spinner = Mac.Spinner(14);
    private readonly StackPanel _tools = new() { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
    private readonly StackPanel _lockHost = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    private string _lockKey = "";

    /// <summary>
    /// Columns, left to right: the device menu, the padlock host in the star column, the spinner,
    /// then the tools.
    /// </summary>
    private FrameworkElement BuildDeviceRow()
    {
        _device.Style = Ui.StyleOf("MacPlainButton");
        ToolTipService.SetToolTip(_device, "Choose a NAS, this PC or a drive");
        AutomationProperties.SetAutomationId(_device, $"BrowserDevice{_p.Id}");
        var row = new Grid { Padding = new(6, 6, 10, 2), ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });            // the device + place menu
        row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });            // the spinner
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });            // the view + hidden-items toggles
        row.Children.Add(_device);
        Grid.SetColumn(_lockHost, 1);
        row.Children.Add(_lockHost);
        Grid.SetColumn(_spinner, 2);
        _spinner.Visibility = Visibility.Collapsed;
        row.Children.Add(_spinner);
        Grid.SetColumn(_tools, 3);
        row.Children.Add(_tools);
        ShowTools();
        return row;
    }

    /// <summary>
    /// The view modes the tool buttons were last drawn for, so Attach can tell whether they are out
    /// of date.
    /// </summary>
    private (bool tree, bool hidden) _toolsView;

    /// <summary>
    /// Rebuilds the view toggle, the hidden-files button and the reload button from scratch,
    /// because their glyphs and tips depend on the current modes. Segment 0 is List and segment 1
    /// is Tree.
    /// </summary>
    private void ShowTools()
    {
        _toolsView = (_p.Tree, _p.ShowHidden);
        _tools.Children.Clear();
        _tools.Children.Add(FileBrowserPage.Segments(
            [
                (ink => Shapes.Lines(false, 15, ink), "List: double-click a folder to go into it"),
                (ink => Shapes.Lines(true, 15, ink), "Tree: open folders in place with their arrows (→ opens, ← closes)"),
            ], _p.Tree ? 1 : 0, i => _p.SetTree(i == 1), $"BrowserPane{_p.Id}View"));
        // The tip names what a click will do: with hidden files showing, it offers to hide them.
        var hidden = Mac.IconButton(_p.ShowHidden ? "\uE7B3" : "\uED1A",
            _p.ShowHidden ? "Hide hidden files" : "Show hidden files", () => _p.SetHidden(!_p.ShowHidden), true, "MacToolButton");
        hidden.MinWidth = 44;
        AutomationProperties.SetAutomationId(hidden, $"BrowserPane{_p.Id}Hidden");
        _tools.Children.Add(hidden);
        var reload = Mac.IconButton("\uE72C", "Read this folder again (" + Shortcuts.Of("Reload", "the File Browser page") + ")", () => _p.Reload(false), true, "MacToolButton");
        AutomationProperties.SetAutomationId(reload, $"BrowserPane{_p.Id}Reload");
        _tools.Children.Add(reload);
    }

    // -- the places ---------------------------------------------------------------

    private readonly StackPanel _chips = new() { Orientation = Orientation.Horizontal, Spacing = 6, Padding = new(10, 0, 10, 0) };
    private readonly ScrollViewer _chipScroller = new()
    {
        HorizontalScrollMode = ScrollMode.Enabled,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
        VerticalScrollMode = ScrollMode.Disabled,
        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
    };
    private readonly Border _allPlaces = new();

    /// <summary>
    /// The chips scroll sideways in the star column, and the all-places button stays fixed at the
    /// right.
    /// </summary>
    private FrameworkElement BuildChipRow()
    {
        _chipScroller.Content = _chips;
        var row = new Grid { Padding = new(0, 2, 0, 6) };
        row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        row.Children.Add(_chipScroller);
        Grid.SetColumn(_allPlaces, 1);
        _allPlaces.Margin = new(0, 0, 10, 0);
        row.Children.Add(_allPlaces);
        return row;
    }

    // -- the path bar ---------------------------------------------------------------

    private readonly Button _back = Tool("\uE76B", "Back (" + Shortcuts.Of("Back", "a File Browser list") + ")");
    private readonly Button _forward = Tool("\uE76C", "Forward (" + Shortcuts.Of("Forward", "a File Browser list") + ")");
    private readonly Button _up = Tool("\uE74A", "Enclosing folder (" + Shortcuts.Of("Enclosing Folder", "a File Browser list") + ")");
    private readonly StackPanel _crumbs = new() { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
    private readonly ScrollViewer _crumbScroller = new()
    {
        HorizontalScrollMode = ScrollMode.Enabled,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
        VerticalScrollMode = ScrollMode.Disabled,
        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly TextBox _filter = new() { Style = Ui.StyleOf("MacSmallTextBox"), PlaceholderText = "Filter", Width = 130, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// Three fixed buttons come first, then the breadcrumbs in the star column, then the filter box
    /// at the right.
    /// </summary>
    private FrameworkElement BuildPathBar()
    {
        _back.Click += (_, _) => _p.GoBack();
        _forward.Click += (_, _) => _p.GoForward();
        _up.Click += (_, _) => _p.GoUp();
        // Every change of the strip's width snaps it right, so the deepest crumb stays in view.
        _crumbScroller.Content = _crumbs;
        _crumbs.SizeChanged += (_, _) => _crumbScroller.ChangeView(_crumbScroller.ScrollableWidth, null, null, true);
        // Whitespace is trimmed before the text reaches the pane, so "  a " filters as "a".
        _filter.TextChanged += (_, _) => _p.SetFilter(_filter.Text.Trim());
        AutomationProperties.SetAutomationId(_filter, $"BrowserFilter{_p.Id}");
        AutomationProperties.SetName(_filter, "Filter");
        var bar = new Grid { Padding = new(8, 0, 10, 6), ColumnSpacing = 4 };
        for (int i = 0; i < 3; i++) bar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        bar.Children.Add(_back);
        Grid.SetColumn(_forward, 1); bar.Children.Add(_forward);
        Grid.SetColumn(_up, 2); bar.Children.Add(_up);
        Grid.SetColumn(_crumbScroller, 3); _crumbScroller.Margin = new(4, 0, 6, 0); bar.Children.Add(_crumbScroller);
        Grid.SetColumn(_filter, 4); bar.Children.Add(_filter);
        return bar;
    }

    /// <summary>
    /// Builds the 26pt icon buttons used in the path bar; the tooltip also serves as the accessible
    /// name.
    /// </summary>
    private static Button Tool(string glyph, string tip)
    {
        var button = new Button { Style = Ui.StyleOf("MacPlainButton"), Width = 26, Height = 26, Content = new FontIcon { Glyph = glyph, FontSize = 13 } };
        ToolTipService.SetToolTip(button, tip);
        AutomationProperties.SetName(button, tip);
        return button;
    }

    /// <summary>A padlock beside the device menu for a NAS: whether the connection to it is encrypted.</summary>
    private void ShowLock()
    {
        // Only a path on a NAS device gets a padlock. Anywhere else the host stays empty, and the
        // panel is cleared below.
        string host = _b.Locate(_p.Path) is { } located && located.Item1.Kind == DeviceKind.Nas ? located.Item1.Host : "";
        string encryption = host.Length > 0 ? EncryptionUi.HostEncryption(host) ?? "" : "";
        bool required = host.Length > 0 && AppState.Current.Settings.Nas.RequiresEncryption(host);
        // The key covers everything the padlock depends on, including the theme. This runs on
        // every page change, and it redraws only when something in the key changed.
        string key = $"{host}|{encryption}|{required}|{Mac.IsDark}";
        if (key == _lockKey) return;
        _lockKey = key;
        _lockHost.Children.Clear();
        if (host.Length == 0) return;
        string message = encryption.Length > 0 ? $"The connection to {host} is encrypted ({encryption})." : "The connection to " + host + " isn't encrypted.";
        // Encrypted connections get the good tone. Unencrypted ones get the warning tone when the
        // settings require encryption for that host, and secondary text otherwise. The last
        // argument is true only when the connection is unencrypted.
        var shield = Shapes.Padlock(13, encryption.Length > 0 ? Mac.ToneBrush(Tone.Good) : required ? Mac.ToneBrush(Tone.Warn) : Mac.B("MacSecondaryText"), encryption.Length == 0);
        shield.VerticalAlignment = VerticalAlignment.Center;
        ToolTipService.SetToolTip(shield, message);
        AutomationProperties.SetName(shield, message);
        AutomationProperties.SetAutomationId(shield, $"BrowserLock{_p.Id}");
        _lockHost.Children.Add(shield);
    }

    /// <summary>The device + place menu and the chips, rebuilt when the device list changes.</summary>
    private string _drawnPlaces = "";

    /// <summary>
    /// Rebuilds three things from the device and place that hold the path: the device menu, the
    /// chips for that device's places, and the breadcrumbs. PlacesKey is recorded first, so Attach
    /// can later tell whether the device list changed. When the path lies on no device, the menu
    /// reads "Choose a place" and no chips appear.
    /// </summary>
    private void ShowPlaces()
    {
        _drawnPlaces = PlacesKey();
        (BrowserDevice Dev, BrowserPlace Place)? located = _b.Locate(_p.Path);
        var menu = Mac.Menu();
        foreach (var dev in _b.Devices)
        {
            var item = new MenuFlyoutItem { Text = dev.Name, Icon = Mac.MenuIcon(dev.Glyph) };
            // Picking a device goes to its first place; clicking a device with no places does
            // nothing.
            string? first = dev.Places.FirstOrDefault()?.Path;
            item.Click += (_, _) => { if (first is not null) _p.Go(first, true); };
            menu.Items.Add(item);
        }
        var face = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        face.Children.Add(Mac.Symbol(located?.Dev.Glyph ?? "\uE8B7", 14, Mac.B("MacText")));
        face.Children.Add(Mac.Text(located?.Dev.Name ?? "Choose a place", "MacBody", null, false, FontWeights.SemiBold));
        face.Children.Add(new FontIcon { Glyph = "\uE70D", FontSize = 9, Foreground = Mac.B("MacSecondaryText"), Margin = new(0, 2, 0, 0) });
        _device.Content = face;
        _device.Flyout = menu;
        AutomationProperties.SetName(_device, located?.Dev.Name ?? "Choose a place");

        _chips.Children.Clear();
        Button? here = null;
        foreach (var place in located?.Dev.Places ?? Array.Empty<BrowserPlace>())
        {
            bool on = located is { } l && string.Equals(l.Place.Path, place.Path, StringComparison.OrdinalIgnoreCase);
            var chip = Chip(place, on);
            _chips.Children.Add(chip);
            if (on) here = chip;
        }
        if (here is not null)
        {
            // Copied to a local so the Loaded handler captures this chip. Once the chip has a
            // size, the handler centres it in the scroller without animation.
            var current = here;
            current.Loaded += (_, _) => current.StartBringIntoView(new() { HorizontalAlignmentRatio = 0.5, AnimationDesired = false });
        }

        _allPlaces.Child = null;
        // The drop-down listing all places is offered only when the device has more than one
        // place.
        if (located is { } all && all.Dev.Places.Count > 1)
        {
            var more = Mac.Menu();
            foreach (var place in all.Dev.Places)
            {
                var item = new MenuFlyoutItem { Text = place.Name, Icon = Mac.MenuIcon(place.Glyph) };
                string path = place.Path;
                item.Click += (_, _) => _p.Go(path, true);
                more.Items.Add(item);
            }
            string tip = "All of " + all.Dev.Name + "'s " + (all.Dev.Kind == DeviceKind.Nas ? "shares" : "places");
            var btn = new Button
            {
                Style = Ui.StyleOf("MacPlainButton"),
                Width = 26,
                Height = 26,
                Content = new FontIcon { Glyph = "\uE70D", FontSize = 12 },
                Flyout = more,
            };
            ToolTipService.SetToolTip(btn, tip);
            AutomationProperties.SetName(btn, tip);
            _allPlaces.Child = btn;
        }

        _crumbs.Children.Clear();
        var crumbs = Crumbs(located);
        // Separator arrows go between crumbs, never before the first. The last crumb uses the
        // primary text colour to mark the current folder. Every crumb is also a drop target for
        // its own path.
        for (int i = 0; i < crumbs.Count; i++)
        {
            if (i > 0)
                _crumbs.Children.Add(new FontIcon { Glyph = "\uE76C", FontSize = 9, Foreground = Mac.B("MacTertiaryText"), VerticalAlignment = VerticalAlignment.Center });
            var (name, path) = crumbs[i];
            var c = new Button
            {
                Style = Ui.StyleOf("MacPlainButton"),
                Padding = new(4, 2, 4, 2),
                Content = Mac.Text(name, "MacCallout", i == crumbs.Count - 1 ? Mac.B("MacText") : Mac.B("MacSecondaryText")),
            };
            ToolTipService.SetToolTip(c, path);
            c.Click += (_, _) => _p.Go(path, true);
            DropTarget(c, path);
            _crumbs.Children.Add(c);
        }
    }

    /// <summary>One place of the current device as a capsule; the current one is tinted with the accent.</summary>
    private Button Chip(BrowserPlace place, bool on)
    {
        // The normal background is kept in a local so DropTarget can restore it when a drag leaves
        // or drops.
        var accent = Mac.C("MacAccent");
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        content.Children.Add(Mac.Symbol(place.Glyph, 12, on ? Mac.ForText(accent) : Mac.B("MacText")));
        content.Children.Add(Mac.Text(place.Name, "MacCallout", on ? Mac.ForText(accent) : null));
        SolidColorBrush normal = on ? Mac.Tint(accent, 0.18) : Mac.Wash(0.06);
        var chip = new Button
        {
            Style = Ui.StyleOf("MacPlainButton"),
            Padding = new(10, 4, 10, 4),
            Background = normal,
            BorderBrush = on ? Mac.Tint(accent, 0.6) : null,
            BorderThickness = new(on ? 1 : 0),
            Content = content,
        }.AsCapsule();
        AutomationProperties.SetName(chip, place.Name + (on ? " (here)" : ""));
        ToolTipService.SetToolTip(chip, place.Path);
        string path = place.Path;
        chip.Click += (_, _) => _p.Go(path, true);
        DropTarget(chip, path,
            on: () => chip.Background = Mac.Tint(accent, 0.3),
            off: () => chip.Background = normal);
        return chip;
    }

    /// <summary>
    /// Splits the pane path into clickable steps. With a known place, the place comes first: place
    /// \\nas\photos and path \\nas\photos\albums\trip give photos, then albums
    /// (\\nas\photos\albums), then trip. Otherwise the drive root comes first: C:\Data\Work gives
    /// C:\, then Data, then Work. Each step's path is the previous one plus a backslash and the
    /// name.
    /// </summary>
    private List<(string label, string path)> Crumbs((BrowserDevice Dev, BrowserPlace Place)? located)
    {
        string root = _p.Path;
        var result = new List<(string, string)>();
        string accum;
        string rest;
        if (located is { } l)
        {
            result.Add((l.Place.Name, l.Place.Path));
            accum = l.Place.Path.TrimEnd('\\');
            // Whatever follows the place path. It is empty when the pane is at the place itself.
            rest = root.Length > accum.Length ? root[accum.Length..] : "";
        }
        else
        {
            string drive = Path.GetPathRoot(root) ?? root;
            // A root that trims to two characters, such as C:, is shown as it is. Any other root
            // is named through BrowserDialogs.FolderName.
            result.Add(((drive.TrimEnd('\\').Length == 2) ? drive : BrowserDialogs.FolderName(drive), drive));
            accum = drive.TrimEnd('\\');
            rest = root.Length > drive.Length ? root[drive.Length..] : "";
        }
        foreach (var part in rest.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            accum += "\\" + part;
            result.Add((part, accum));
        }
        return result;
    }

    // -- the status row -------------------------------------------------------------

    private readonly TextBlock _status = Mac.Secondary("", "MacCaption", false);
    private readonly StackPanel _inPair = new() { Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center };

    private FrameworkElement BuildStatusRow()
    {
        var row = new Grid { Padding = new(10, 4, 10, 5), ColumnSpacing = 10 };
        row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        _status.TextTrimming = TextTrimming.CharacterEllipsis;
        AutomationProperties.SetAutomationId(_status, $"BrowserStatus{_p.Id}");
        row.Children.Add(_status);
        Grid.SetColumn(_inPair, 1); row.Children.Add(_inPair);
        return row;
    }

    // -- the header -----------------------------------------------------------------

    private readonly Grid _header = new() { Height = 28 };
    private readonly Dictionary<string, FontIcon> _sortMarks = new();
    private readonly Dictionary<string, TextBlock> _sortTitles = new();
    private readonly Border _headerTick = new();

    /// <summary>
    /// Applies the current widths to the header and to every row grid built so far, so the columns
    /// stay aligned after a resize or when Kind appears or hides.
    /// </summary>
    private void ApplyColumns()
    {
        ApplyColumns(_header);
        foreach (var row in _made)
        {
            ApplyColumns(row.Grid);
            // Recomputed because the date column's width decides between the short and the long
            // date form.
            if (row.Row is { } item) row.Date.Text = DateText(item.Item); // the width decides the date's form
            row.Kind.Visibility = _kindShown ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void ApplyColumns(Grid g)
    {
        // Column order: 0 tick, 1 name (star, at least 120pt), 2 date, 3 size, 4 kind (zero width
        // when hidden), 5 sync badge.
        GridLength[] widths = [new(TickWidth), new(1, GridUnitType.Star), new(_dateW), new(_sizeW), new(_kindShown ? _kindW : 0), new(BadgeWidth)];
        while (g.ColumnDefinitions.Count < widths.Length) g.ColumnDefinitions.Add(new());
        for (int i = 0; i < widths.Length; i++) g.ColumnDefinitions[i].Width = widths[i];
        g.ColumnDefinitions[1].MinWidth = 120;
    }

    /// <summary>
    /// Below 165pt the short form is used. At the default width of 135, dates stay short until the
    /// column is widened.
    /// </summary>
    private string DateText(BrowserItem i)
        => i.Modified is { } modified ? MacDate(modified, _dateW < 165) : "--";

    /// <summary>Today or Yesterday, else a short date when narrow and a spelled month otherwise -- always with the time.</summary>
    internal static string MacDate(DateTime local, bool narrow)
    {
        // The time always uses the culture's short time pattern. Days counts calendar days back
        // from today, so a file saved late yesterday gives 1 even if it is only minutes old. At
        // 14:05 today, the short form is "Today, 14:05" and the long form "Today at 14:05". Older
        // dates get the culture's short date, or month, day and year. Future dates give a negative
        // count and also get the date form.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        string time = local.ToString("t", culture);
        int days = (DateTime.Today - local.Date).Days;
        if (days is 0 or 1)
        {
            string day0 = days == 0 ? "Today" : "Yesterday";
            return narrow ? day0 + ", " + time : day0 + " at " + time;
        }
        return narrow
            ? local.ToString("d", culture) + ", " + time
            : local.ToString("MMM d, yyyy", culture) + " at " + time;
    }

    private FrameworkElement BuildHeader()
    {
        _header.Background = Mac.B("MacCard");
        ApplyColumns(_header);

        // One clear control instead of a framework header toggle: it tick-selects every row, or clears them.
        _headerTick.HorizontalAlignment = HorizontalAlignment.Stretch;
        _headerTick.VerticalAlignment = VerticalAlignment.Stretch;
        _headerTick.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        ToolTipService.SetToolTip(_headerTick, "Tick files and folders to work on several at once. Click here to tick or clear them all.");
        AutomationProperties.SetName(_headerTick, "Tick or clear everything");
        _headerTick.PointerPressed += (_, e) =>
        {
            e.Handled = true;
            // When every row is ticked, a click clears them all; otherwise a partial selection is
            // completed to all. With no rows, SelectAll runs and selects nothing.
            if (_list.SelectedItems.Count == _rows.Count && _rows.Count > 0) _list.SelectedItems.Clear();
            else _list.SelectAll();
        };
        _header.Children.Add(_headerTick);

        // Each sortable column gets a stretched button holding its title and a sort arrow. The key
        // is the value passed to SetSort.
        foreach (var (key, word, col, right) in new[]
        {
            (key: "name", word: "Name", col: 1, right: false),
            (key: "date", word: "Date Modified", col: 2, right: false),
            (key: "size", word: "Size", col: 3, right: true),
            (key: "kind", word: "Kind", col: 4, right: false),
        })
        {
            var mark = new FontIcon { FontSize = 9, Foreground = Mac.B("MacSecondaryText"), Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Center };
            _sortMarks[key] = mark;
            var label = Mac.Text(word, "MacCaption", Mac.B("MacText"));
            label.HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            _sortTitles[key] = label;
            var inner = new Grid { ColumnSpacing = 4 };
            inner.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            inner.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            inner.Children.Add(label);
            Grid.SetColumn(mark, 1); inner.Children.Add(mark);
            var button = new Button
            {
                Style = Ui.StyleOf("MacPlainButton"), Content = inner,
                HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new(6, 0, 6, 0), CornerRadius = new(0),
            };
            AutomationProperties.SetName(button, "Sort by " + word);
            // Clicking the current sort column flips its direction; clicking another column sorts
            // by it ascending.
            button.Click += (_, _) => _p.SetSort(key, _p.SortKey == key ? !_p.Ascending : true);
            Grid.SetColumn(button, col);
            _header.Children.Add(button);
            // Only date, size and kind get grips; the star-sized name column takes whatever width
            // is left.
            if (col >= 2) _header.Children.Add(Grip(col));
        }

        var rule = new Border { Height = 1, VerticalAlignment = VerticalAlignment.Bottom, Background = Mac.B("MacStroke") };
        Grid.SetColumnSpan(rule, 6);
        _header.Children.Add(rule);
        return _header;
    }

    /// <summary>
    /// Only the current sort key shows its arrow and a semibold title. Every mark gets the same
    /// glyph, so whichever mark is showing points the right way.
    /// </summary>
    private void ShowSortMarks()
    {
        foreach (var (key, mark) in _sortMarks)
        {
            mark.Visibility = key == _p.SortKey ? Visibility.Visible : Visibility.Collapsed;
            _sortTitles[key].FontWeight = key == _p.SortKey ? FontWeights.SemiBold : FontWeights.Normal;
            mark.Glyph = _p.Ascending ? "\uE70E" : "\uE70D";
        }
    }

    /// <summary>
    /// The grip sits on the left edge of its column, pulled 4pt left so it straddles the boundary.
    /// Dragging left widens the column to its right, because the new width is the start width minus
    /// the pointer's movement, clamped between 50 and 400. For example, a date column at 135
    /// dragged 20pt left becomes 155, and dragged 100pt right stops at 50.
    /// </summary>
    private Sizer Grip(int col)
    {
        var grip = new Sizer(InputSystemCursorShape.SizeWestEast)
        {
            Width = 8, HorizontalAlignment = HorizontalAlignment.Left, Margin = new(-4, 0, 0, 0),
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
        };
        grip.Children.Add(new Border { Width = 1, Margin = new(0, 5, 0, 5), HorizontalAlignment = HorizontalAlignment.Center, Background = Mac.B("MacStroke") });
        Grid.SetColumn(grip, col);
        double startX = 0, startW = 0; bool dragging = false;
        grip.PointerPressed += (_, e) =>
        {
            // If capture fails, dragging stays false and moves are ignored. The position is
            // measured against the whole pane, which does not shift while the columns resize.
            dragging = grip.CapturePointer(e.Pointer);
            startX = e.GetCurrentPoint(this).Position.X;
            startW = ColumnWidth(col);
            e.Handled = true;
        };
        grip.PointerMoved += (_, e) =>
        {
            if (!dragging) return;
            double x = e.GetCurrentPoint(this).Position.X, w = System.Math.Clamp(startW - (x - startX), 50, 400);
            SetColumnWidth(col, w);
            e.Handled = true;
        };
        grip.PointerReleased += (_, e) => { dragging = false; grip.ReleasePointerCapture(e.Pointer); e.Handled = true; };
        // Losing capture without a release also ends the drag, so later moves do not resize.
        grip.PointerCaptureLost += (_, _) => dragging = false;
        return grip;
    }

    /// <summary>
    /// Kind (column 4) is the default case; only columns 2 to 4 have grips.
    /// </summary>
    private double ColumnWidth(int col) => col switch { 2 => _dateW, 3 => _sizeW, _ => _kindW };
    private void SetColumnWidth(int col, double w)
    {
        switch (col)
        {
            case 2: _dateW = w; break;
            case 3: _sizeW = w; break;
            default: _kindW = w; break;
        }
        ApplyColumns();
    }

    // -- the file list ---------------------------------------------------------------

    private readonly ListView _list = new();
    /// <summary>
    /// The collection bound to the list. A full rebuild replaces it rather than clearing it, and
    /// ItemsSource is set to the new one.
    /// </summary>
    private ObservableCollection<BrowserRow> _rows = [];
    /// <summary>
    /// Keys of folders expanded in tree mode. Closing a parent does not remove them, so reopening a
    /// parent also reopens the subfolders that were open inside it.
    /// </summary>
    private readonly HashSet<string> _open = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Folders with a read in progress, so each folder has at most one read at a time.
    /// </summary>
    private readonly HashSet<string> _reading = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Every row part set built so far, so ApplyColumns can reach all row grids, including ones not
    /// on screen.
    /// </summary>
    private readonly List<RowParts> _made = [];
    private readonly StackPanel _overlay = new() { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Margin = new(30), MaxWidth = 380 };
    private readonly Border _slow = new() { VerticalAlignment = VerticalAlignment.Top, Padding = new(10), Visibility = Visibility.Collapsed };
    private readonly TextBlock _slowText = new() { TextWrapping = TextWrapping.Wrap };

    private FrameworkElement BuildListArea()
    {
        // The template is just an empty 22pt grid. MakeRow adds its cells once and Fill updates
        // them, so no bindings are involved.
        _template ??= (DataTemplate)XamlReader.Load("<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"><Grid Height=\"22\" Background=\"Transparent\" /></DataTemplate>");
        _list.ItemTemplate = _template;
        _list.ItemContainerStyle = ItemStyle();
        _list.ItemContainerTransitions = [];
        // Multiple selection lets a tick add or remove one row without modifier keys; the tick
        // column and the header tick drive it.
        _list.SelectionMode = ListViewSelectionMode.Multiple;
        _list.IsItemClickEnabled = false;
        _list.CanDragItems = true; _list.AllowDrop = true; _list.IsTabStop = true;
        _list.Padding = new(0);
        _list.ItemsSource = _rows;
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        ScrollViewer.SetHorizontalScrollMode(_list, ScrollMode.Disabled);
        AutomationProperties.SetAutomationId(_list, $"BrowserList{_p.Id}");
        AutomationProperties.SetName(_list, "Files");
        _list.ContainerContentChanging += Fill;
        // The ticks are repainted from the event's added and removed items. When this code changes
        // the selection itself, _settingSelection is set and the sync happens afterwards.
        _list.SelectionChanged += (_, e) =>
        {
            Ticks(e.AddedItems, true); Ticks(e.RemovedItems, false);
            if (!_settingSelection) SyncSelection();
        };
        // A double-click opens the row under the pointer; on blank space it does nothing.
        _list.DoubleTapped += (_, e) => { if (RowAt(e.OriginalSource as DependencyObject) is { } row) _act.Open(row.Item); };
        _list.Tapped += (_, e) =>
        {
            // A tap on blank space below the rows clears the selection.
            if (RowAt(e.OriginalSource as DependencyObject) is null && _list.SelectedItems.Count > 0) _list.SelectedItems.Clear();
        };
        _list.ContextRequested += ShowMenu;
        _list.PreviewKeyDown += KeyPressed;
        _list.CharacterReceived += TypeSelect;
        // Focus reaching the list by keyboard also activates the pane, not only clicks.
        _list.GotFocus += (_, _) => Activate();
        // -- Drag and drop -----------------------------------------------------------
        _list.DragItemsStarting += (_, e) =>
        {
            // Rows are identified by key, and a drag with no rows is cancelled.
            var paths = e.Items.OfType<BrowserRow>().Select(r => r.Key).ToList();
            if (paths.Count == 0) { e.Cancel = true; return; }
            _dragging = paths;
            Dragging(e.Data, paths);
        };
        // Cleared when the drag ends, whether or not it dropped, so a later drag from outside is
        // not taken for an in-app one.
        _list.DragItemsCompleted += (_, _) => _dragging = null;
        _list.DragEnter += ReadOutsideDrag;
        _list.DragOver += (_, e) => DragOverList(e);
        _list.DragLeave += (_, _) => Highlight(null);
        _list.Drop += (_, e) => DropOnList(e);

        _slow.Background = Mac.Tint(Mac.C("MacOrange"), 0.2);
        var slowRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        slowRow.Children.Add(new FontIcon { Glyph = "\uE916", FontSize = 13, Foreground = Mac.B("MacText"), VerticalAlignment = VerticalAlignment.Top, Margin = new(0, 2, 0, 0) });
        _slowText.Style = Ui.StyleOf("MacCallout");
        _slowText.TextWrapping = TextWrapping.Wrap;
        _slowText.TextTrimming = TextTrimming.None;
        slowRow.Children.Add(_slowText);
        _slow.Child = slowRow;

        // Layers in drawing order: the stripes below the rows, the list, the message overlay, and
        // the slow banner on top.
        var area = _listArea;
        area.SizeChanged += (_, _) => ShowBelow(); // the stripes below the last row follow the height
        area.Children.Add(_below);
        area.Children.Add(_list);
        area.Children.Add(_overlay);
        area.Children.Add(_slow);
        _overlay.Visibility = Visibility.Collapsed;
        return area;
    }

    private readonly Grid _listArea = new();
    private readonly StackPanel _below = new() { IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Top }; // fills to the bottom edge, striped like the rows
    private string _belowKey = "";
    private ListViewItem? _dropRow;

    /// <summary>
    /// Built once and shared. It is based on the app's default item style when one is found, then
    /// forces 22pt rows with no padding, margin or rounding, so containers match RowHeight and the
    /// stripe arithmetic in ShowBelow.
    /// </summary>
    private static Style ItemStyle()
    {
        if (_itemStyle is not null) return _itemStyle;
        var style = new Style(typeof(ListViewItem));
        if (Application.Current.Resources.TryGetValue("DefaultListViewItemStyle", out object based) && based is Style basedOn)
            style.BasedOn = basedOn;
        style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, RowHeight));
        style.Setters.Add(new Setter(FrameworkElement.HeightProperty, RowHeight));
        style.Setters.Add(new Setter(FrameworkElement.MinWidthProperty, 0d));
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0)));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        style.Setters.Add(new Setter(Control.CornerRadiusProperty, new CornerRadius(0)));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        style.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Stretch));
        _itemStyle = style;
        return style;
    }

    /// <summary>
    /// Runs as containers are realized or reused; containers in the recycle queue are skipped. Each
    /// template grid builds its cells once and keeps them in its Tag. Later calls only update the
    /// content, the container and the index used for striping. Setting Handled tells the list the
    /// content is already set.
    /// </summary>
    private void Fill(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        if (args.InRecycleQueue || args.ItemContainer.ContentTemplateRoot is not Grid g || args.Item is not BrowserRow row) return;
        var parts = g.Tag as RowParts ?? MakeRow(g);
        parts.Container = args.ItemContainer as ListViewItem;
        parts.Index = args.ItemIndex;
        ShowRow(parts, row, args.ItemContainer.IsSelected);
        AutomationProperties.SetName(args.ItemContainer, row.Item.Name);
        args.Handled = true;
    }

    /// <summary>
    /// A 14pt rounded square; the check glyph shows only when the row is ticked.
    /// </summary>
    private Border TickBox(out FontIcon mark)
    {
        mark = new FontIcon { Glyph = "\uE73E", FontSize = 9, Foreground = new SolidColorBrush(Microsoft.UI.Colors.White), Visibility = Visibility.Collapsed };
        return new Border { Width = Indent, Height = Indent, CornerRadius = new(4), Background = Mac.Wash(TickWash), Child = mark };
    }

    /// <summary>
    /// Builds the cells for one template grid: the tick, the name cell (indent, arrow, icon,
    /// title), date, size, kind and badge, in the columns ApplyColumns sets. The handlers look up
    /// parts.Row when clicked, because the same grid is reused for other rows.
    /// </summary>
    private RowParts MakeRow(Grid g)
    {
        ApplyColumns(g);
        var tick = TickBox(out var tickMark);
        // A transparent hit area fills the whole tick column, so clicks beside the small box still
        // count.
        var tickHit = new Border { Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), Child = tick, HorizontalAlignment = HorizontalAlignment.Stretch };
        tick.HorizontalAlignment = HorizontalAlignment.Center;
        tick.VerticalAlignment = VerticalAlignment.Center;
        g.Children.Add(tickHit);

        var name = new Grid();
        name.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        name.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        name.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        name.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        var indent = new Border();
        name.Children.Add(indent);
        var arrow = new FontIcon { FontSize = 9, Width = Indent, Foreground = Mac.B("MacSecondaryText"), Visibility = Visibility.Collapsed };
        var arrowHit = new Border { Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent), Child = arrow, Width = Indent };
        Grid.SetColumn(arrowHit, 1); name.Children.Add(arrowHit);
        var icon = new Image { Width = 16, Height = 16, Margin = new(2, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(icon, 2); name.Children.Add(icon);
        var title = new TextBlock { Style = Ui.StyleOf("MacCallout"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap };
        Grid.SetColumn(title, 3); name.Children.Add(title);
        Grid.SetColumn(name, 1); g.Children.Add(name);

        var date = Cell(2, false);
        var size = Cell(3, true);
        var kind = Cell(4, false);
        var badge = new FontIcon { FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(badge, 5); g.Children.Add(badge);

        var parts = new RowParts { Grid = g, Tick = tick, TickMark = tickMark, Indent = indent, Arrow = arrow, Icon = icon, Name = title, Date = date, Size = size, Kind = kind, Badge = badge };
        g.Tag = parts;
        _made.Add(parts);
        tickHit.PointerPressed += (_, e) =>
        {
            // Handled keeps the list from treating the press as a normal row click. The press
            // toggles only this row by its index, leaving other ticks alone, then gives the list
            // focus so keys act on the selection.
            e.Handled = true;
            if (parts.Row is not { } row) return;
            int index = _rows.IndexOf(row);
            if (index < 0) return;
            var range = new ItemIndexRange(index, 1);
            if (parts.Container?.IsSelected ?? false) _list.DeselectRange(range);
            else _list.SelectRange(range);
            _list.Focus(FocusState.Pointer);
        };
        arrowHit.PointerPressed += (_, e) =>
        {
            // The arrow toggles only in tree mode and only for folders; any other press goes on to
            // the list.
            if (_p.Tree && parts.Row is { Item.Browsable: true } row)
            {
                e.Handled = true;
                Toggle(row);
            }
        };
        return parts;

        TextBlock Cell(int col, bool right)
        {
            var cell = new TextBlock
            {
                Style = Ui.StyleOf("MacCalloutSecondary"), VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap,
                HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                Margin = right ? new(4, 0, 8, 0) : new(6, 0, 4, 0),
            };
            Grid.SetColumn(cell, col);
            g.Children.Add(cell);
            return cell;
        }
    }

    /// <summary>
    /// Writes one row's data into reused cells. Every cell is set on every call, because values
    /// from the grid's previous row would otherwise remain. The indent is depth times 14, so depth
    /// 2 gives 28pt.
    /// </summary>
    private void ShowRow(RowParts parts, BrowserRow row, bool selected)
    {
        parts.Row = row;
        var item = row.Item;
        ShowTick(parts, selected);
        parts.Indent.Width = row.Depth * Indent;
        if (_p.Tree && item.Browsable)
        {
            parts.Arrow.Visibility = Visibility.Visible;
            parts.Arrow.Glyph = row.Open ? "\uE70D" : "\uE76C";
            parts.Arrow.Opacity = row.Reading ? 0.4 : 1;
        }
        else
        {
            // In tree mode, files keep an empty arrow column so their icons line up with folder
            // icons.
            parts.Arrow.Visibility = _p.Tree ? Visibility.Visible : Visibility.Collapsed;
            parts.Arrow.Glyph = "";
        }
        parts.Icon.Source = BrowserShell.Icon(item);
        parts.Icon.Opacity = item.Hidden ? 0.5 : 1;
        parts.Name.Text = item.Name;
        parts.Name.Foreground = item.Hidden ? Mac.B("MacSecondaryText") : Mac.B("MacText");
        parts.Date.Text = DateText(item);
        // Folders show the size from Storage's last scan when one is known, files show their own
        // size, and anything else shows "--". The tooltip says when a size came from the scan.
        long? scanned = item.Browsable ? StorageCard.ScannedSize(item.Path) : null;
        parts.Size.Text = scanned is { } known ? Words.Size(known)
            : !item.Browsable && item.Size is { } size ? Words.Size(size) : "--";
        ToolTipService.SetToolTip(parts.Size, scanned.HasValue ? "From Storage's last scan of this share" : null);
        parts.Kind.Text = BrowserShell.Kind(item);
        parts.Kind.Visibility = _kindShown ? Visibility.Visible : Visibility.Collapsed;
        var (glyph, color, tip) = Badge(item);
        parts.Badge.Glyph = glyph;
        parts.Badge.Foreground = color is { } c ? new SolidColorBrush(c) : null;
        ToolTipService.SetToolTip(parts.Badge, tip);
    }

    /// <summary>
    /// Also repaints the row background, which depends on selection.
    /// </summary>
    private void ShowTick(RowParts parts, bool on)
    {
        parts.TickMark.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        parts.Tick.Background = on ? Mac.B("MacAccent") : Mac.Wash(TickWash);
        parts.Grid.Background = RowBack(parts, on);
    }

    /// <summary>
    /// The drop-target highlight takes precedence. A selected row is transparent so the container's
    /// selection look shows through, and every other row takes the stripe for its index.
    /// </summary>
    private Brush RowBack(RowParts parts, bool selected)
    {
        if (parts.Container is { } container && container == _dropRow) return Mac.Tint(Mac.C("MacAccent"), 0.3);
        return selected ? Clear : Stripe(parts.Index);
    }

    /// <summary>
    /// Only realized rows have containers; a row scrolled back into view gets its tick from Fill.
    /// </summary>
    private void Ticks(IList<object> rows, bool on)
    {
        foreach (var row in rows)
            if (_list.ContainerFromItem(row) is ListViewItem { ContentTemplateRoot: Grid { Tag: RowParts parts } })
                ShowTick(parts, on);
    }

    /// <summary>
    /// Marks only items inside a File Sync pair or the Notes Sync area, checked in this order: a
    /// conflict copy, then an item that has a conflict copy, then the pair's synced folder itself
    /// (equal to the pair's path, ignoring a trailing backslash), then a notes folder. Anything
    /// else gets an empty glyph and no tooltip.
    /// </summary>
    private static (string glyph, Windows.UI.Color? color, string? tip) Badge(BrowserItem i)
    {
        var pair = BrowserState.PairOf(i.Path);
        bool notes = pair is null && BrowserState.InNotes(i.Path);
        if (pair is not null || notes)
        {
            if (Conflicts.OriginalName(i.Name) is not null)
                return ("\uE814", Mac.C("MacOrange"), "A conflict copy: right-click → Resolve Conflict");
            if (HasConflictCopy(i.Path))
                return ("\uE814", Mac.C("MacOrange"), "Has a conflict copy: right-click → Resolve Conflict");
            if (pair is { } p && string.Equals(p.Item2, i.Path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                return ("\uE895", Mac.C("MacBlue"), "Synced by File Sync (" + p.Item1.DisplayName + ")");
            if (notes && BrowserState.IsNotesFolder(i.Path))
                return ("\uE895", Mac.C("MacPurple"), "Synced by Notes Sync");
        }
        return ("", null, null);
    }

    /// <summary>
    /// Looks only at the cached listing of the item's parent. With no cached listing it answers
    /// false without reading the disk. It answers true when some entry in that listing is a
    /// conflict copy made from this item's name, ignoring case.
    /// </summary>
    public static bool HasConflictCopy(string path)
    {
        if (!BrowserState.Shared.TryListing(BrowserFiles.Parent(path), out var listing)) return false;
        var originals = ConflictOriginals.GetValue(listing,
            l => l.Select(x => Conflicts.OriginalName(x.Name)).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase));
        return originals.Count > 0 && originals.Contains(Path.GetFileName(path));
    }

    /// <summary>
    /// Odd rows get a faint wash and even rows none, so index 0 is clear and index 1 is washed.
    /// </summary>
    internal static Brush Stripe(int index) => index % 2 == 1 ? Mac.Wash(0.043) : Clear;

    /// <summary>
    /// After a patch inserts or removes rows, the indexes of realized containers shift. Each
    /// container gets its index and background again, and then ShowBelow continues the stripes past
    /// the new last row.
    /// </summary>
    private void Restripe()
    {
        if (_list.ItemsPanelRoot is { } panel)
        {
            foreach (var container in panel.Children.OfType<ListViewItem>())
            {
                int index = _list.IndexFromContainer(container);
                if (index < 0) continue;
                if (container.ContentTemplateRoot is Grid { Tag: RowParts parts })
                {
                    parts.Index = index;
                    parts.Grid.Background = RowBack(parts, container.IsSelected);
                }
            }
        }
        ShowBelow();
    }

    /// <summary>
    /// Fills the space under the last row with bands that continue the stripes. For example, 5 rows
    /// in a 200pt area leave 90pt, which rounds up to 5 bands of 22pt, starting 110pt down and
    /// striped as indexes 5 to 9. The key skips the rebuild when the row count, band count and
    /// theme are unchanged.
    /// </summary>
    private void ShowBelow()
    {
        int count = _rows.Count;
        double left = _listArea.ActualHeight - count * RowHeight;
        int stripes = left > 0 ? (int)Math.Ceiling(left / RowHeight) : 0;
        string key = $"{count}|{stripes}|{Mac.IsDark}";
        if (key == _belowKey) return;
        _belowKey = key;
        _below.Children.Clear();
        _below.Margin = new(0, count * RowHeight, 0, 0);
        for (int i = 0; i < stripes; i++)
            _below.Children.Add(new Border { Height = RowHeight, Background = Stripe(count + i) });
    }

    /// <summary>
    /// Flattens the pane's shown items into display rows. In tree mode, an open folder is followed
    /// by its cached children, sorted the same way and one level deeper, down to depth 31. An open
    /// folder that is not yet cached gets a row marked as reading and starts a read. Its children
    /// appear when Read finishes and applies the rows again.
    /// </summary>
    private List<BrowserRow> Rows()
    {
        var shown = _p.Shown();
        var list = new List<BrowserRow>(shown.Count);
        void Put(BrowserItem i, int depth)
        {
            bool open = _p.Tree && i.Browsable && depth < 32 && _open.Contains(i.Path);
            List<BrowserItem>? children = null;
            if (open) _b.Cache(_p.ShowHidden).TryGetValue(i.Path, out children);
            list.Add(new BrowserRow(i, depth, open, open && children == null));
            if (!open) return;
            if (children == null) { Read(i.Path); return; }
            foreach (var child in _p.Sorted(children)) Put(child, depth + 1);
        }
        foreach (var item in shown) Put(item, 0);
        return list;
    }

    private void Apply(List<BrowserRow> next, bool reset)
    {
        _settingSelection = true;
        try
        {
            // A folder change, an empty old or new list, or a patch that finds the order changed
            // replaces the whole collection. Otherwise Patch edits the collection in place and
            // Restripe fixes the stripes.
            if (reset || _rows.Count == 0 || next.Count == 0 || !Patch(next))
            {
                _rows = new ObservableCollection<BrowserRow>(next);
                _list.ItemsSource = _rows;
            }
            else Restripe();
            // The selection is restored from the pane while syncing back is suppressed, then
            // synced once just after.
            Reselect();
        }
        finally { _settingSelection = false; }
        SyncSelection();
        ShowOverlay();
        ShowBelow();
        // After a folder change with exactly one selected item, that row is scrolled into view.
        if (reset && _p.Selection.Count == 1
            && _rows.FirstOrDefault(r => string.Equals(r.Key, _p.Selection[0], StringComparison.OrdinalIgnoreCase)) is { } selected)
            _list.ScrollIntoView(selected);
    }

    /// <summary>Moves the shown rows to the next ones in place; false when the order changed and a rebuild is needed.</summary>
    private bool Patch(List<BrowserRow> next)
    {
        // Works in three passes. It drops rows whose key is gone, checks that the remaining rows
        // appear in increasing positions of the new list, then walks the new list, replacing
        // changed rows and inserting new ones. [A,B,C] to [A,X,C] removes B, finds A at 0 and C at
        // 2, then inserts X at 1. [A,C] to [C,A] fails the order check and returns false.
        var at = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < next.Count; i++) at[next[i].Key] = i;
        for (int i = _rows.Count - 1; i >= 0; i--)
            if (!at.ContainsKey(_rows[i].Key)) _rows.RemoveAt(i);
        int last = -1;
        foreach (var row in _rows)
        {
            int index = at[row.Key];
            if (index < last) return false;
            last = index;
        }
        for (int i = 0; i < next.Count; i++)
        {
            if (i < _rows.Count && string.Equals(_rows[i].Key, next[i].Key, StringComparison.OrdinalIgnoreCase))
            {
                // Only rows that compare unequal are replaced, so unchanged rows keep their
                // containers.
                if (_rows[i] != next[i]) _rows[i] = next[i];
            }
            else _rows.Insert(i, next[i]);
        }
        return true;
    }

    private void Reselect()
    {
        // Brings the list's selection to the pane's saved keys by selecting or deselecting only
        // the rows that differ. Keys with no row are ignored.
        var wanted = new HashSet<string>(_p.Selection, StringComparer.OrdinalIgnoreCase);
        var have = _list.SelectedItems.OfType<BrowserRow>().Select(r => r.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (wanted.SetEquals(have)) return;
        if (wanted.Count == 0) { _list.SelectedItems.Clear(); return; }
        for (int i = 0; i < _rows.Count; i++)
        {
            string key = _rows[i].Key;
            if (wanted.Contains(key) && !have.Contains(key)) _list.SelectRange(new ItemIndexRange(i, 1));
            else if (!wanted.Contains(key) && have.Contains(key)) _list.DeselectRange(new ItemIndexRange(i, 1));
        }
    }

    private void SyncSelection()
    {
        // Copies the list's selection into the pane: items for the actions, and keys for Reselect
        // after a rebuild. The status count is updated too.
        var rows = _list.SelectedItems.OfType<BrowserRow>().ToList();
        _p.Picked = rows.Select(r => r.Item).ToList();
        _p.Selection = rows.Select(r => r.Key).ToList();
        ShowStatus();
    }

    private void Toggle(BrowserRow r)
    {
        // Closing forgets only this folder, so its open subfolders stay in _open. Opening starts a
        // read, and Apply redraws at once, showing the reading arrow until the children are
        // cached.
        if (r.Open) _open.Remove(r.Key);
        else { _open.Add(r.Key); Read(r.Key); }
        Apply(Rows(), false);
    }

    private void Read(string folder)
    {
        // Lists the folder on the thread pool and hands the result to _b.Post. A request for a
        // folder already being read returns at once.
        if (!_reading.Add(folder)) return;
        // Captured at the start, so the result is kept under the mode it was read with even if the
        // mode changes meanwhile.
        bool hidden = _p.ShowHidden;
        Task.Run(() => BrowserFiles.List(folder, hidden)).ContinueWith(t => _b.Post(() =>
        {
            _reading.Remove(folder);
            List<BrowserItem> items;
            string? error;
            if (t.IsCompletedSuccessfully) (items, _, error) = t.Result;
            else { items = []; error = "This folder couldn't be read."; }
            // On an error the folder closes rather than being cached. Either way the rows are
            // rebuilt and patched.
            if (error != null) _open.Remove(folder);
            else _b.Keep(folder, hidden, items);
            Apply(Rows(), false);
        }), TaskScheduler.Default);
    }

    private BrowserRow? RowAt(DependencyObject? from)
    {
        // Walks up from the event source to the first container and stops at the list itself, so a
        // click on blank list space gives null.
        for (var at = from; at is not null && at != _list; at = VisualTreeHelper.GetParent(at))
            if (at is ListViewItem item) return _list.ItemFromContainer(item) as BrowserRow;
        return null;
    }

    private static ListViewItem? ContainerAt(DependencyObject? from)
    {
        // Unlike RowAt, this walk does not stop at the list.
        for (var at = from; at is not null; at = VisualTreeHelper.GetParent(at))
            if (at is ListViewItem item) return item;
        return null;
    }

    private void ShowMenu(UIElement sender, ContextRequestedEventArgs e)
    {
        // Right-clicking an unselected row makes it the only selection, synced once.
        // Right-clicking a selected row keeps a multi-selection, so the menu acts on all of it.
        e.Handled = true;
        Activate();
        var row = RowAt(e.OriginalSource as DependencyObject);
        if (row is null && e.OriginalSource is ListViewItem source) row = _list.ItemFromContainer(source) as BrowserRow;
        if (row is null)
        {
            // Only a request that has a position inside the list clears the selection on blank
            // space.
            if (_list.SelectedItems.Count > 0 && e.TryGetPosition(_list, out _)) _list.SelectedItems.Clear();
        }
        else if (!_list.SelectedItems.Contains(row))
        {
            _settingSelection = true;
            _list.SelectedItems.Clear();
            _list.SelectedItems.Add(row);
            _settingSelection = false;
            SyncSelection();
        }
        var menu = _act.Menu();
        // The menu opens at the pointer when there is a position, otherwise below the row's
        // container, otherwise at a fixed spot near the list's corner.
        if (e.TryGetPosition(_list, out var point)) { Mac.ShowMenu(menu, _list, point); return; }
        if (row is not null && _list.ContainerFromItem(row) is FrameworkElement container)
        {
            menu.ShowAt(container, new FlyoutShowOptions { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft });
            return;
        }
        menu.ShowAt(_list, new FlyoutShowOptions { Position = new Point(20, 20) });
    }

    private static bool Down(VirtualKey k) => InputKeyboardSource.GetKeyStateForCurrentThread(k).HasFlag(CoreVirtualKeyStates.Down);

    /// <summary>
    /// Runs on PreviewKeyDown, before the list handles the key, so keys matched here do not also
    /// move the selection. The switch takes the first matching case, so Ctrl+Shift+C is checked
    /// before Ctrl+C and Ctrl+Alt+V before Ctrl+V. Unmatched keys stay unhandled and reach the
    /// list.
    /// </summary>
    private void KeyPressed(object sender, KeyRoutedEventArgs e)
    {
        bool ctrl = Down(VirtualKey.Control), shift = Down(VirtualKey.Shift), alt = Down(VirtualKey.Menu);
        bool handled = true;
        switch (e.Key)
        {
            case VirtualKey.Enter:
                if (alt) _act.Info(); else _act.OpenSelection();
                break;
            case VirtualKey.F2: _act.Rename(); break;
            case VirtualKey.Delete:
                // Delete with nothing picked does nothing, but the key is still marked handled.
                if (_p.Picked.Count > 0) _act.Trash();
                break;
            case VirtualKey.Back: _p.GoUp(); break;
            case VirtualKey.Up when alt: _p.GoUp(); break;
            case VirtualKey.Left when alt:
            case OpenBracket when ctrl:
                _p.GoBack();
                break;
            case VirtualKey.Right when alt:
            case CloseBracket when ctrl:
                _p.GoForward();
                break;
            // In a tree, Right on a single closed folder opens it. On an open folder the key does
            // nothing but is still handled.
            case VirtualKey.Right when _p.Tree && _p.Picked is { Count: 1 } picked && picked[0] is { Browsable: true } folder:
                if (_rows.FirstOrDefault(r => r.Key == folder.Path) is { Open: false } closed) Toggle(closed);
                break;
            case VirtualKey.Left when _p.Tree && _p.Picked.Count == 1: LeftInTree(); break;
            case VirtualKey.Down when ctrl: _act.OpenSelection(); break;
            case VirtualKey.F5: _act.ToOther(false, null); break;
            case VirtualKey.F6: _act.ToOther(true, null); break;
            // Tab jumps to the other pane only when there are two panes; otherwise normal focus
            // movement handles it.
            case VirtualKey.Tab when !ctrl && !alt && FocusOther is not null && _b.TwoPanes: FocusOther(); break;
            case VirtualKey.D when ctrl: _act.Duplicate(); break;
            case VirtualKey.I when ctrl: _act.Info(); break;
            case VirtualKey.N when ctrl && shift: _act.NewFolder(); break;
            case VirtualKey.C when ctrl && shift: _act.CopyPath(); break;
            case VirtualKey.C when ctrl && !alt: _act.CopyItems(); break;
            case VirtualKey.V when ctrl && alt: _act.Paste(true); break;
            case VirtualKey.V when ctrl: _act.Paste(false); break;
            case VirtualKey.F when ctrl:
                _filter.Focus(FocusState.Keyboard);
                _filter.SelectAll();
                break;
            default: handled = false; break;
        }
        e.Handled = handled;
    }

    /// <summary>Left in the tree: closes an open folder, or moves to the enclosing row.</summary>
    private void LeftInTree()
    {
        // An open row is closed. Otherwise the nearest row above with a smaller depth is the
        // enclosing folder, and it becomes the only selection. For example, a depth-2 file at
        // index 7 selects the closest depth-1 row above it. A top-level row at depth 0 does
        // nothing.
        string key = _p.Picked[0].Path;
        int index = _rows.ToList().FindIndex(r => string.Equals(r.Key, key, StringComparison.OrdinalIgnoreCase));
        if (index < 0) return;
        if (_rows[index].Open) { Toggle(_rows[index]); return; }
        for (int depth = _rows[index].Depth, i = index - 1; i >= 0 && depth > 0; i--)
        {
            if (_rows[i].Depth < depth)
            {
                _list.SelectedItems.Clear();
                _list.SelectedItems.Add(_rows[i]);
                _list.ScrollIntoView(_rows[i]);
                return;
            }
        }
    }

    /// <summary>Typing selects the first row whose name starts with what was typed in the last second.</summary>
    private void TypeSelect(UIElement sender, CharacterReceivedRoutedEventArgs e)
    {
        // Control characters and Ctrl or Alt combinations are left alone. Keys typed within 1000
        // ms of the last one extend the buffer: typing r then e quickly searches "re", while a
        // pause starts over with the new letter. Top-level rows are tried first, and deeper rows
        // only if none matches. The character is marked handled even when nothing matches.
        if (char.IsControl(e.Character) || Down(VirtualKey.Control) || Down(VirtualKey.Menu)) return;
        long now = Environment.TickCount64;
        _typed = now - _typedAt <= 1000 ? _typed + e.Character : e.Character.ToString();
        _typedAt = now;
        var match = _rows.FirstOrDefault(r => r.Depth == 0 && r.Item.Name.StartsWith(_typed, StringComparison.CurrentCultureIgnoreCase))
            ?? _rows.FirstOrDefault(r => r.Item.Name.StartsWith(_typed, StringComparison.CurrentCultureIgnoreCase));
        if (match is not null)
        {
            _list.SelectedItems.Clear();
            _list.SelectedItems.Add(match);
            _list.ScrollIntoView(match);
            if (_list.ContainerFromItem(match) is ListViewItem container) container.Focus(FocusState.Keyboard);
        }
        e.Handled = true;
    }

    private static void Dragging(DataPackage data, List<string> paths)
    {
        // Offers the paths as storage items without resolving them up front; the provider runs
        // only when a drop target asks. Each path becomes a folder or file item. One that cannot
        // be opened is logged and left out, and the rest are still handed over.
        data.RequestedOperation = DataPackageOperation.Copy;
        data.SetDataProvider(StandardDataFormats.StorageItems, async request =>
        {
            var deferral = request.GetDeferral();
            try
            {
                var items = new List<IStorageItem>();
                foreach (string path in paths)
                {
                    try
                    {
                        IStorageItem item = Directory.Exists(path)
                            ? await StorageFolder.GetFolderFromPathAsync(path)
                            : await StorageFile.GetFileFromPathAsync(path);
                        items.Add(item);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or COMException)
                    {
                        Log.Write("app", "a dragged item couldn't be handed over (" + FolderDialog.Describe(ex) + "): " + path);
                    }
                }
                request.SetData(items);
            }
            finally { deferral.Complete(); }
        });
    }

    /// <summary>Reads the paths of files dragged in from outside the app.</summary>
    private async void ReadOutsideDrag(object sender, DragEventArgs e)
    {
        // In-app drags are skipped, since _dragging already holds their paths. For drags from
        // outside, the deferral holds the event open while the paths are read. Items with an empty
        // path are dropped, and a read error leaves _external null, so the drop is refused.
        _external = null;
        if (_dragging != null || !e.DataView.Contains(StandardDataFormats.StorageItems)) return;
        var deferral = e.GetDeferral();
        try
        {
            var items = await e.DataView.GetStorageItemsAsync();
            _external = items.Select(i => i.Path).Where(x => x.Length > 0).ToList();
        }
        catch (Exception ex) when (ex is COMException or UnauthorizedAccessException)
        {
            _external = null;
            Log.Write("app", "the files dragged in couldn't be read (" + FolderDialog.Describe(ex) + ")");
        }
        finally { deferral.Complete(); }
    }

    private (string folder, ListViewItem? row) Target(DependencyObject? over)
    {
        // Over a folder row, the drop goes into that folder and the row is highlighted. Over a
        // file row, it goes to the file's parent with no highlight. Over blank space, it goes to
        // the pane's own folder.
        if (ContainerAt(over) is { } container && _list.ItemFromContainer(container) is BrowserRow row)
            return row.Item.Browsable ? (row.Key, container) : (BrowserFiles.Parent(row.Key), null);
        return (_p.Path, null);
    }

    private void DragOverList(DragEventArgs e)
    {
        var (folder, row) = Target(e.OriginalSource as DependencyObject);
        Highlight(row);
        Accept(e, folder);
    }

    private void DropOnList(DragEventArgs e)
    {
        string folder = Target(e.OriginalSource as DependencyObject).folder;
        Highlight(null);
        DropInto(e, folder);
    }

    private void Accept(DragEventArgs e, string folder)
    {
        // The accepted operation is always Copy; whether the files move is decided separately and
        // shown only in the caption. With no known sources, or a drop BrowserState.CanDrop
        // refuses, the drag shows as not allowed.
        var sources = _dragging ?? _external;
        if (sources == null || !BrowserState.CanDrop(sources, folder)) { e.AcceptedOperation = DataPackageOperation.None; return; }
        bool move = IsMove(e, sources, folder);
        e.AcceptedOperation = DataPackageOperation.Copy;
        if (e.DragUIOverride is { } ui)
        {
            ui.Caption = (move ? "Move to " : "Copy to ") + BrowserDialogs.FolderName(folder);
            ui.IsCaptionVisible = true;
            ui.IsGlyphVisible = !move;
        }
    }

    private void DropInto(DragEventArgs e, string folder)
    {
        // Outside paths are used once and then cleared. The transfer gets its own copy of the
        // source list.
        var sources = _dragging ?? _external;
        _external = null;
        if (sources == null || !BrowserState.CanDrop(sources, folder)) return;
        bool move = IsMove(e, sources, folder);
        e.AcceptedOperation = DataPackageOperation.Copy;
        _b.Transfer(sources.ToList(), folder, move, null, null, null);
    }

    /// <summary>
    /// BrowserState.DropIsMove decides from the sources, the target and the Ctrl and Shift keys. A
    /// drag from outside the app can move only when its source allows moving.
    /// </summary>
    private static bool IsMove(DragEventArgs e, IReadOnlyList<string> sources, string folder)
        => BrowserState.DropIsMove(sources, folder, e.Modifiers.HasFlag(DragDropModifiers.Control), e.Modifiers.HasFlag(DragDropModifiers.Shift))
           && (_dragging != null || e.AllowedOperations.HasFlag(DataPackageOperation.Move));

    private void DropTarget(Control target, string folder, System.Action? on = null, System.Action? off = null)
    {
        // Makes a chip or crumb a drop target for one fixed folder. The on action runs only while
        // the drop is accepted; off runs on leave and before the drop.
        target.AllowDrop = true;
        target.DragEnter += ReadOutsideDrag;
        target.DragOver += (_, e) =>
        {
            Accept(e, folder);
            if (e.AcceptedOperation != DataPackageOperation.None) on?.Invoke();
        };
        target.DragLeave += (_, _) => off?.Invoke();
        target.Drop += (_, e) => { off?.Invoke(); DropInto(e, folder); };
    }

    private void Highlight(ListViewItem? row)
    {
        // Repaints only the previously highlighted row and the new one; passing null clears the
        // highlight. Containers without row parts are skipped.
        if (row == _dropRow) return;
        var old = _dropRow;
        _dropRow = row;
        foreach (var item in new[] { old, row })
            if (item is { ContentTemplateRoot: Grid { Tag: RowParts parts } })
                parts.Grid.Background = RowBack(parts, item.IsSelected);
    }

    /// <summary>
    /// Holds the cells of one row grid and is stored in the grid's Tag. Row, Container and Index
    /// change as the list reuses the grid for other items, and Index stays -1 until the first Fill.
    /// </summary>
    private sealed class RowParts
    {
        public required Grid Grid { get; init; }
        public required Border Tick { get; init; }
        public required FontIcon TickMark { get; init; }
        public required Border Indent { get; init; }
        public required FontIcon Arrow { get; init; }
        public required Image Icon { get; init; }
        public required TextBlock Name { get; init; }
        public required TextBlock Date { get; init; }
        public required TextBlock Size { get; init; }
        public required TextBlock Kind { get; init; }
        public required FontIcon Badge { get; init; }
        public BrowserRow? Row { get; set; }
        public ListViewItem? Container { get; set; }
        public int Index { get; set; } = -1;
    }
}
