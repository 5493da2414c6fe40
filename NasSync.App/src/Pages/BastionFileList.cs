/*
 * Shows one Bastion as a sortable list of the folder on screen, acts on the selection from keys, a
 * right-click, the toolbar and drag-and-drop, and shows the Bastion's current job under the list.
 * Every change is handed to BastionStore; the list is rebuilt only when Reload reads the session
 * again. Go sets the folder and then reloads, and each reload takes a new generation number, so a
 * slower read that finishes late is thrown away. Rows are drawn by hand into recycled containers
 * through Fill, and the stripes below the last row are worked out from the same row height. Drag
 * state lives in _dragging for drags from this list and in _external for paths from outside; both
 * are cleared between drags.
 */
using NasSync.Core.Bastion;
using NasSync.Core.Browser;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage;
using Windows.System;
using DispatcherQueueHandler = Microsoft.UI.Dispatching.DispatcherQueueHandler;

namespace NasSync.App.Pages;

/// <summary>
/// One Bastion being worked in: its files, the folder it's showing, and what
/// it's doing right now.
///
/// This is a Finder list view: Name, Date modified, Size, Kind, big icons, real
/// folders you go into. What doesn't fit the Finder is said in the toolbar and
/// one line under it. Everything it can do, it does from the keyboard and from a
/// right-click, which the tests use.
///
/// Every action hands a plain list of names and folders to `BastionStore`, which
/// runs it.
/// </summary>
internal sealed class BastionFileList : UserControl
{
    /// <summary>
    /// Used by the item template, the item style, the header buttons and the filler stripes in
    /// ShowBelow, so all four stay in step only while this one value sets them.
    /// </summary>
    private const double RowHeight = 24;
    /// <summary>
    /// The list area's fixed height, which ShowBelow also uses to work out how many empty stripes
    /// to draw.
    /// </summary>
    private const double ListHeight = 320;

    /// <summary>
    /// Shared by every instance and built once: the first list to be built creates them, and every
    /// later list reuses them.
    /// </summary>
    private static DataTemplate? _template;
    private static Style? _itemStyle;

    private readonly string _id;
    /// <summary>
    /// The list's ItemsSource. Reload clears and refills it, and its order is the sorted order.
    /// </summary>
    private readonly ObservableCollection<Row> _rows = [];
    private readonly ListView _list = new();
    private readonly StackPanel _crumbs = new() { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
    private readonly StackPanel _tools = new() { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
    private readonly Grid _header = new() { Height = 26, ColumnSpacing = 8, Padding = new Thickness(12, 0, 12, 0) };
    private readonly TextBlock _empty = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 420 };
    private readonly Border _jobHost = new() { Visibility = Visibility.Collapsed, Padding = new Thickness(12, 8, 12, 9) };
    private readonly TextBlock _hint = new() { TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _up;

    /// <summary>
    /// The folder on screen, as a path with '/' between steps. "" is the top and ".Trash" is the
    /// Trash.
    /// </summary>
    private string _folder = "";
    /// <summary>
    /// One of "name", "date", "size" or "kind". Any other value makes Sorted compare by name alone.
    /// </summary>
    private string _sort = "name";
    private bool _ascending = true;
    /// <summary>
    /// The Trash's item count from the last reload. It drives the Trash button's label and whether
    /// Empty Trash is enabled.
    /// </summary>
    private int _trashCount;
    /// <summary>
    /// Bumped on every Reload; a read whose number is no longer current is dropped when it
    /// finishes.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Starts at -1, so CatchUp reloads if the constructor's Reload returned early for want of a
    /// session.
    /// </summary>
    private int _version = -1;
    /// <summary>
    /// Real paths read from an outside drag at DragEnter. Stays null while the drag comes from this
    /// list.
    /// </summary>
    private List<string>? _external;
    /// <summary>
    /// The entries being dragged off this list, from DragItemsStarting until DragItemsCompleted.
    /// </summary>
    private List<BastionEntry>? _dragging;
    /// <summary>
    /// The folder row under an inside or outside drag; Back tints it over its stripe or selection.
    /// </summary>
    private ListViewItem? _dropRow;
    /// <summary>
    /// Alternating stripes under the last row. It sits behind the list, and because it ignores
    /// hits, clicks in the empty space still reach the list.
    /// </summary>
    private readonly StackPanel _below = new() { IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Top };
    private JobParts? _job;

    public BastionFileList(string id)
    {
        // _up has to exist before Reload runs, because ShowCrumbs sets its IsEnabled.
        _id = id;
        _up = Mac.IconButton("\uE74A", "Up a folder", GoUp);
        AutomationProperties.SetAutomationId(_up, "BastionUp");

        // One strip up top: where you are, what you can do from it, and one
        // line under it for what the list itself will do with a drag or a
        // drop. Then the folder header and the list under it.
        Grid top = new() { ColumnSpacing = 10, Padding = new Thickness(10, 7, 10, 7) };
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.Children.Add(_up);
        ScrollViewer path = new() { Content = _crumbs, HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, HorizontalScrollMode = ScrollMode.Enabled, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(path, 1);
        top.Children.Add(path);
        Grid.SetColumn(_tools, 2);
        top.Children.Add(_tools);

        // Has to run before _list is added below, so the list's template, style and handlers are
        // in place when it first shows rows.
        BuildList();
        Grid listArea = new() { Height = ListHeight };
        listArea.Children.Add(_below);
        // Added after _below so the list draws on top of the filler stripes.
        listArea.Children.Add(_list);
        _empty.Style = Ui.StyleOf("MacCalloutSecondary");
        // Added last so the empty-folder message draws over the list when there are no rows.
        listArea.Children.Add(_empty);

        _hint.Style = Ui.StyleOf("MacCaptionSecondary");
        Border hintStrip = new()
        {
            Padding = new Thickness(12, 5, 12, 6),
            Child = _hint,
        };

        StackPanel stack = new();
        stack.Children.Add(top);
        stack.Children.Add(Mac.Divider());
        stack.Children.Add(_header);
        stack.Children.Add(Mac.Divider());
        stack.Children.Add(listArea);
        stack.Children.Add(Mac.Divider());
        stack.Children.Add(hintStrip);
        stack.Children.Add(_jobHost);
        Content = new Border
        {
            Background = Mac.B("MacPage"),
            BorderBrush = Mac.B("MacStroke"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Child = stack,
        };
        AutomationProperties.SetAutomationId(this, "BastionFiles");
        // The header, tools and first read all use _folder, which is still "" here, so the panel
        // opens at the top.
        ShowHeader();
        ShowTools();
        Reload();
        ShowJob();
    }

    private BastionInfo? Info => BastionStore.Find(_id);

    private bool InTrash => BastionSession.InTrash(_folder);

    private List<BastionEntry> Selected =>
        _list.SelectedItems.OfType<Row>().Select(r => r.Entry).ToList();

    /// <summary>
    /// Show a folder by its path. "" is the top; ".Trash" is the Bastion's own
    /// Trash, reachable like any other folder. Selecting one that isn't there
    /// falls back to the top rather than showing an empty list under a name.
    /// </summary>
    public void Go(string folder, string? select = null)
    {
        // A missing session also sends the list to the top, whatever folder was asked for.
        BastionSession? session = BastionStore.Session(_id);
        if (session is null || !session.IsFolder(folder))
        {
            folder = "";
        }
        _folder = folder;
        ShowHeader();
        ShowTools();
        Reload(select);
    }

    /// <summary>Up one folder, from a Finder button and from Backspace.</summary>
    private void GoUp()
    {
        if (_folder.Length == 0)
        {
            return;
        }
        // Passed as the selection, so the folder you just left is highlighted in its parent. For
        // example, from "Docs/Tax" this goes to "Docs" with "Docs/Tax" selected; from "Docs" it
        // goes to "" with "Docs" selected.
        string back = _folder;
        int slash = _folder.LastIndexOf('/');
        Go(slash < 0 ? "" : _folder[..slash], back);
    }

    /// <summary>
    /// Come back to the panel having missed a change, without filling the list
    /// in again if it can't have changed: a screenshot test waits before it
    /// takes one, so a reload here would redraw while it was being photographed.
    /// </summary>
    public void CatchUp()
    {
        // Compares the store's count of file changes with the one taken at the last Reload. Only a
        // different count reloads, but the job strip is always refreshed.
        if (_version != BastionStore.FilesVersion(_id))
        {
            Reload();
        }
        ShowJob();
    }

    /// <summary>
    /// Reads the folder off the UI thread and then rebuilds _rows on it. Go calls this right after
    /// setting _folder, so a read whose generation is still current was read for the folder that is
    /// on screen.
    /// </summary>
    public async void Reload(string? select = null)
    {
        BastionSession? session = BastionStore.Session(_id);
        if (session is null)
        {
            return;
        }
        // Taken before the read, so a change that lands during the read makes the next CatchUp
        // reload again.
        _version = BastionStore.FilesVersion(_id);
        // With no path given, the rows selected now are selected again after the rebuild. With a
        // path, only that row is selected. Both compare paths without regard to case.
        HashSet<string> keep = select is null
            ? Selected.Select(e => e.Path).ToHashSet(System.StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(System.StringComparer.OrdinalIgnoreCase) { select };
        int gen = ++_generation;
        // Captured so the background work uses the folder this reload began with, even if _folder
        // changes before it finishes.
        string folder = _folder;
        List<BastionEntry> items;
        int trashed;
        try
        {
            (items, trashed) = await Task.Run(() =>
            {
                // The Trash is read with Trashed rather than List. The Trash count is read on
                // every reload, wherever the list is.
                List<BastionEntry> listed = folder == ".Trash" ? session.Trashed() : session.List(folder);
                if (folder.Length == 0)
                {
                    // Shown in its own row, not in the files.
                    listed.RemoveAll(e => System.String.Equals(e.Path, ".Trash", System.StringComparison.OrdinalIgnoreCase));
                }
                return (listed, session.Trashed().Count);
            });
        }
        catch (System.ObjectDisposedException)
        {
            // Locked while it was reading. The old list stays until something opens it.
            return;
        }
        // A newer Reload started during the await; its result replaces this one, so this one
        // changes nothing.
        if (gen != _generation)
        {
            return;
        }
        // The folder went away during the read, for example when it was moved or trashed, so the
        // list goes back to the top.
        if (folder.Length > 0 && BastionStore.Session(_id)?.IsFolder(folder) != true)
        {
            Go("", null);
            return;
        }
        // Putting something back empties the Trash, and the toolbar shows the
        // empty state until something rebuilds it.
        bool rebuild = trashed != _trashCount;
        _trashCount = trashed;
        _rows.Clear();
        foreach (BastionEntry e in Sorted(items))
        {
            // Folders get no size. In the Trash the date shown is when the item was trashed, or
            // Modified when that is missing; elsewhere it is always Modified. Both are turned into
            // local time.
            _rows.Add(new Row(e, new BrowserItem(e.Path, e.Name, e.Folder, false, false,
                e.Folder ? null : e.Size,
                (InTrash && folder == ".Trash" ? e.TrashedAt : null)?.ToLocalTime() ?? e.Modified.ToLocalTime())));
        }
        // Rows that no longer exist simply don't match, so the selection can shrink but never
        // picks up new rows.
        foreach (Row r in _rows.Where(r => keep.Contains(r.Entry.Path)))
        {
            _list.SelectedItems.Add(r);
        }
        if (_list.SelectedItems.Count > 0)
        {
            _list.ScrollIntoView(_list.SelectedItems[0]);
        }
        // The message picks the place: the Trash, the top of the Bastion, or any other folder.
        _empty.Text = _rows.Count > 0
            ? ""
            : folder == ".Trash"
                ? "Its Trash is empty."
                : folder.Length == 0
                    ? "Nothing in it yet. Drag files here from File Explorer, or choose Add Files."
                    : "This folder is empty.";
        _empty.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ShowBelow();
        ShowCrumbs();
        // The toolbar is rebuilt only when the Trash count changed, so the Trash button shows the
        // new count.
        if (rebuild)
        {
            ShowTools();
        }
    }

    // ---------- the Finder list ----------

    private IEnumerable<BastionEntry> Sorted(List<BastionEntry> items)
    {
        // Read once, so every comparison in this sort uses the same key and direction.
        bool asc = _ascending;
        string key = _sort;
        bool trash = _folder == ".Trash";
        // Sorts the list it is given in place and returns that same list.
        items.Sort((a, b) =>
        {
            // Folders stay first, the way they do everywhere else here.
            if (a.Folder != b.Folder)
            {
                // Returned before the direction is applied, so folders come first in both
                // ascending and descending order.
                return a.Folder ? -1 : 1;
            }
            int c = key switch
            {
                "date" when trash => System.Nullable.Compare(a.TrashedAt, b.TrashedAt),
                "date" => a.Modified.CompareTo(b.Modified),
                "size" => a.Size.CompareTo(b.Size),
                "kind" => string.Compare(Kind(a), Kind(b), System.StringComparison.CurrentCultureIgnoreCase),
                _ => 0,
            };
            // Ties, and the name key itself, fall to BrowserShell.CompareNames, so rows with equal
            // sizes or dates still have a fixed order.
            if (c == 0)
            {
                c = BrowserShell.CompareNames(a.Name, b.Name);
            }
            // The name tie-break is flipped too. For example, sorting by size descending, a
            // 20-byte file comes before a 10-byte one: 10.CompareTo(20) is -1, and flipped it is
            // 1.
            return asc ? c : -c;
        });
        return items;
    }

    /// <summary>
    /// Builds a bare BrowserItem from the name and folder flag only, so the kind can be compared
    /// without the date or size.
    /// </summary>
    private static string Kind(BastionEntry e) =>
        BrowserShell.Kind(new BrowserItem(e.Path, e.Name, e.Folder, false, false, null, null));

    /// <summary>
    /// Finder's path bar: the place, then one step for each folder above where
    /// you are, the last one in bold. Pressing any of them goes there. Inside
    /// the Trash it starts at the Trash rather than at the Bastion's name.
    /// </summary>
    private void ShowCrumbs()
    {
        _crumbs.Children.Clear();
        // Up is disabled at the top, matching GoUp, which does nothing there.
        _up.IsEnabled = _folder.Length > 0;
        // The first step is always the Bastion's name, or "Bastion" when its info can't be found,
        // and it leads to "".
        string root = Info?.Name ?? "Bastion";
        var steps = new List<(string Text, string To)> { (root, "") };
        string acc = "";
        // Each step leads to the path up to and including that part. For "Docs/Tax" the steps are
        // (name, ""), ("Docs", "Docs") and ("Tax", "Docs/Tax"). A step whose path is ".Trash" is
        // labelled "Trash".
        foreach (string part in _folder.Split('/', System.StringSplitOptions.RemoveEmptyEntries))
        {
            acc = acc.Length == 0 ? part : acc + "/" + part;
            steps.Add((acc == ".Trash" ? "Trash" : part, acc));
        }
        for (int i = 0; i < steps.Count; i++)
        {
            if (i > 0)
            {
                // A chevron goes between steps, never before the first one.
                _crumbs.Children.Add(Mac.Icon("\uE76C", 9, null));
            }
            var (text, to) = steps[i];
            bool last = i == steps.Count - 1;
            Button b = new()
            {
                Style = Ui.StyleOf("MacPlainButton"),
                Padding = new Thickness(5, 2, 5, 3),
                Content = new TextBlock
                {
                    Text = text,
                    Style = Ui.StyleOf("MacCallout"),
                    FontWeight = last ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = 220,
                },
            };
            AutomationProperties.SetName(b, text);
            ToolTipService.SetToolTip(b, i == 0 ? "The top of the Bastion" : text);
            // Each button captures its own path, so pressing it goes to that folder whatever
            // _folder is by then.
            b.Click += (_, _) => Go(to);
            // A crumb other than where you are takes what's being dragged and
            // puts it in that folder, the way the one under the cursor does.
            if (!last && to != ".Trash")
            {
                DropTarget(b, to);
            }
            _crumbs.Children.Add(b);
        }
    }

    /// <summary>
    /// The right-hand end of the toolbar: what can be done from where you're
    /// standing. Inside the Trash there's nothing to add and no Trash to be in,
    /// so what's left is putting things back and emptying it.
    /// </summary>
    private void ShowTools()
    {
        _tools.Children.Clear();
        // Inside the Trash the toolbar offers only Put Back and Empty Trash; everywhere else it
        // offers New Folder, Add Files, Add Folder and the Trash button.
        if (_folder == ".Trash" || InTrash)
        {
            Button putBack = Mac.Button("Put Back", () => { _ = PutBackAsync(); }, "MacButton", true,
                "Put the selected items back where they were");
            AutomationProperties.SetAutomationId(putBack, "BastionPutBack");
            _tools.Children.Add(putBack);

            Button empty = Mac.Button("Empty Trash", () => { _ = EmptyAsync(); }, "MacButton",
                _trashCount > 0, "Delete everything in its Trash for good");
            AutomationProperties.SetAutomationId(empty, "BastionEmptyTrash");
            _tools.Children.Add(empty);

            _hint.Text = "Items in its Trash stay encrypted until it's emptied. Put Back returns them to where they were.";
            return;
        }
        Button newFolder = Mac.IconButton("\uE8F4", "New Folder", () => { _ = NewFolderAsync(); });
        AutomationProperties.SetAutomationId(newFolder, "BastionNewFolder");
        _tools.Children.Add(newFolder);

        Button addFiles = Mac.Button("Add Files", () => { _ = AddFilesAsync(); }, "MacButton", true,
            "Copy files into this folder, checked byte for byte");
        AutomationProperties.SetAutomationId(addFiles, "BastionAddFiles");
        _tools.Children.Add(addFiles);

        Button addFolder = Mac.Button("Add Folder", () => { _ = AddFolderAsync(); }, "MacButton", true,
            "Copy a folder and everything in it into this folder, checked byte for byte");
        AutomationProperties.SetAutomationId(addFolder, "BastionAddFolder");
        _tools.Children.Add(addFolder);

        Button trash = new()
        {
            Style = Ui.StyleOf("MacButton"),
            Content = Mac.Line(
                Mac.Icon("\uE74D", 13, Mac.B("MacButtonText")),
                Mac.Text(_trashCount > 0 ? $"Trash ({_trashCount:N0})" : "Trash", "MacCallout")),
        };
        ToolTipService.SetToolTip(trash, "What was moved to its Trash, still encrypted");
        AutomationProperties.SetName(trash, "Trash");
        AutomationProperties.SetAutomationId(trash, "BastionTrash");
        trash.Click += (_, _) => Go(".Trash");
        _tools.Children.Add(trash);

        // The hint line is set here as well, so it always matches the toolbar that was just built.
        _hint.Text = "Drag files in from File Explorer to copy them; Shift-drag to move them in";
    }

    /// <summary>
    /// Used by both the header and every row, so the four columns line up: Name takes the leftover
    /// width but never less than 140, then Date 160, Size 76 and Kind 140.
    /// </summary>
    private static void Columns(Grid g)
    {
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 140 });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
    }

    /// <summary>
    /// Rebuilt whole each time, so the bold label and the arrow always follow _sort and _ascending.
    /// </summary>
    private void ShowHeader()
    {
        _header.Children.Clear();
        _header.ColumnDefinitions.Clear();
        Columns(_header);
        // Uses the folder at the time the header is built, which means the constructor, each Go
        // and each sort click.
        bool trash = _folder == ".Trash";
        (int set, string key, string text)[] cols =
        [
            (0, "name", "Name"),
            (1, "date", trash ? "Moved to Trash" : "Date modified"),
            (2, "size", "Size"),
            (3, "kind", "Kind"),
        ];
        foreach (var c in cols)
        {
            // The Size column (index 2) is right-aligned in the header and in the rows alike.
            StackPanel stack = new()
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                HorizontalAlignment = c.set == 2 ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            };
            stack.Children.Add(new TextBlock
            {
                Text = c.text,
                Style = Ui.StyleOf("MacCaptionSecondary"),
                FontWeight = _sort == c.key ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal,
            });
            if (_sort == c.key)
            {
                stack.Children.Add(new FontIcon
                {
                    Glyph = _ascending ? "\uE70D" : "\uE70E",
                    FontSize = 8,
                    Foreground = Mac.B("MacSecondaryText"),
                });
            }
            Button b = new()
            {
                Style = Ui.StyleOf("MacPlainButton"),
                Content = stack,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = c.set == 2 ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                Padding = new Thickness(2, 0, 2, 0),
                Height = RowHeight,
            };
            AutomationProperties.SetName(b, $"Sort by {c.text}");
            b.Click += (_, _) =>
            {
                // Pressing the column that already sorts flips the direction. Pressing another
                // column switches to it with its own starting direction.
                if (_sort == c.key)
                {
                    _ascending = !_ascending;
                }
                else
                {
                    // Newest and biggest first is what you want of text-less things.
                    _ascending = !(c.key is "date" or "size");
                    _sort = c.key;
                }
                ShowHeader();
                // Reload with no path keeps the current selection and re-sorts it into place.
                Reload();
            };
            Grid.SetColumn(b, c.set);
            _header.Children.Add(b);
        }
    }

    // ---------- the list ----------

    private void BuildList()
    {
        // The template is only an empty Grid. Fill adds the icon and the four cells the first time
        // a container is filled.
        if (_template is null)
        {
            // Just the box the item is a rectangle in, not where its pieces go:
            // the item is Windows' own row, so it keeps its own hover and press,
            // its keyboard, and its selection along with all of Finder's drags.
            // What goes in it is this app's own row, a container at a time.
            _template = (DataTemplate)XamlReader.Load(
                $"""
                <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
                  <Grid Height="{RowHeight}" Background="Transparent" />
                </DataTemplate>
                """);
        }
        _list.ItemTemplate = _template;
        // Rows stay a fixed height with no gaps, which ShowBelow's stripe count depends on.
        _list.ItemContainerStyle = ItemStyle();
        // An empty transition list, so a reload swaps rows without animating them in.
        _list.ItemContainerTransitions = [];
        _list.SelectionMode = ListViewSelectionMode.Extended;
        _list.IsItemClickEnabled = false;
        _list.CanDragItems = true;
        _list.AllowDrop = true;
        _list.Padding = new Thickness(0, 2, 0, 2);
        _list.ItemsSource = _rows;
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        ScrollViewer.SetHorizontalScrollMode(_list, ScrollMode.Disabled);
        AutomationProperties.SetAutomationId(_list, "BastionList");
        AutomationProperties.SetName(_list, "Files in the Bastion");
        // Fill is the only place row content is set, because the template has no bindings.
        _list.ContainerContentChanging += Fill;
        _list.SelectionChanged += (_, e) =>
        {
            // A row's background depends on whether it is selected, so rows that were selected or
            // deselected are repainted. A row that isn't realized gives a null container, and
            // Repaint skips it.
            foreach (object o in e.AddedItems.Concat(e.RemovedItems))
            {
                Repaint(_list.ContainerFromItem(o) as ListViewItem);
            }
        };
        _list.DoubleTapped += (_, e) =>
        {
            if (RowAt(e.OriginalSource as DependencyObject) is { } row)
            {
                Open(row.Entry);
            }
        };
        _list.ContextRequested += ShowMenu;
        // Handled on the preview pass, so Enter, Delete, F2 and Backspace act here before the
        // ListView handles them.
        _list.PreviewKeyDown += KeyPressed;

        // A drag out of here lands in whatever the other end takes it for; the
        // Bastion itself isn't named, because every path it has is made up.
        _list.DragItemsStarting += (_, e) =>
        {
            List<BastionEntry> items = e.Items.OfType<Row>().Select(r => r.Entry).ToList();
            // An empty drag, or any drag from inside the Trash, is cancelled.
            if (items.Count == 0 || _folder == ".Trash" || InTrash)
            {
                e.Cancel = true;
                return;
            }
            // Remembered so the drag handlers below and on the crumbs treat this drag as a move
            // inside the Bastion and not as outside files.
            _dragging = items;
            e.Data.RequestedOperation = DataPackageOperation.Move;
        };
        // Cleared however the drag ended, so a later drag from outside is not taken for an inside
        // one.
        _list.DragItemsCompleted += (_, _) =>
        {
            _dragging = null;
        };

        // Reads the outside paths once, at entry, so DragOver and Drop can decide without waiting.
        _list.DragEnter += ReadOutsideDrag;

        _list.DragOver += (_, e) =>
        {
            // Highlight is called on every DragOver but repaints only when the target row changes.
            var (folder, row) = Target(e.OriginalSource as DependencyObject);
            Highlight(row);
            Accept(e, folder);
        };
        // Clears the tint when the drag leaves, so no row stays highlighted.
        _list.DragLeave += (_, _) => Highlight(null);
        _list.Drop += (_, e) =>
        {
            var (folder, _) = Target(e.OriginalSource as DependencyObject);
            Highlight(null);
            DropInto(e, folder);
        };
    }

    /// <summary>
    /// Built once, based on the app's default ListViewItem style when one is found, so the system's
    /// hover, press and selection visuals are kept. Margins and padding are zeroed and the height
    /// is pinned to RowHeight.
    /// </summary>
    private static Style ItemStyle()
    {
        if (_itemStyle is not null)
        {
            return _itemStyle;
        }
        Style style = new(typeof(ListViewItem));
        if (Application.Current.Resources.TryGetValue("DefaultListViewItemStyle", out object? value)
            && value is Style inherited)
        {
            style.BasedOn = inherited;
        }
        style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, RowHeight));
        style.Setters.Add(new Setter(FrameworkElement.HeightProperty, RowHeight));
        style.Setters.Add(new Setter(FrameworkElement.MinWidthProperty, 0.0));
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0)));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        style.Setters.Add(new Setter(Control.CornerRadiusProperty, new CornerRadius(0)));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        style.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Stretch));
        _itemStyle = style;
        return style;
    }

    /// <summary>
    /// Fills a realized container from its Row. The cells are made once per container and kept in
    /// the Grid's Tag, so a recycled container only has its text, icon and background changed.
    /// </summary>
    private void Fill(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        // Containers going back to the recycle queue, and anything that isn't this list's Grid
        // holding a Row, are left alone.
        if (args.InRecycleQueue
            || args.ItemContainer.ContentTemplateRoot is not Grid g
            || args.Item is not Row row)
        {
            return;
        }
        RowParts parts = g.Tag as RowParts ?? MakeRow(g);
        // Container and index are stored so Back can find the drop row and pick the stripe later,
        // when only the parts are at hand.
        parts.Container = args.ItemContainer as ListViewItem;
        parts.Index = args.ItemIndex;
        g.Background = Back(parts, args.ItemContainer.IsSelected);
        parts.Icon.Source = BrowserShell.Icon(row.Item);
        parts.Name.Text = row.Entry.Name;
        // Shows "--" when the item has no date, and for folders in the size column.
        parts.Date.Text = row.Item.Modified is { } m ? BrowserPaneView.MacDate(m, true) : "--";
        parts.Size.Text = row.Entry.Folder ? "--" : NasSync.Core.Status.Words.Size(row.Entry.Size);
        parts.Kind.Text = BrowserShell.Kind(row.Item);
        // The Trash isn't real, so where a thing came from is the whole point
        // of it; said under its name, the way a Finder tooltip says it.
        ToolTipService.SetToolTip(parts.Name, row.Entry.TrashedFrom is { } from
            ? $"{row.Entry.Name}\nWas in: {(from.Contains('/') ? from[..from.LastIndexOf('/')].Replace('/', '\\') : Info?.Name ?? "its top")}"
            : row.Entry.Name);
        AutomationProperties.SetName(args.ItemContainer, row.Entry.Name);
        // Marks the container's content as handled by this handler.
        args.Handled = true;
    }

    /// <summary>
    /// Adds the icon and name to column 0 and one cell each to columns 1 to 3 of the template's
    /// Grid, then stores them in its Tag so Fill reuses them.
    /// </summary>
    private static RowParts MakeRow(Grid g)
    {
        g.ColumnSpacing = 8;
        g.Padding = new Thickness(12, 0, 12, 0);
        Columns(g);
        StackPanel name = new() { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        Image icon = new() { Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center };
        name.Children.Add(icon);
        TextBlock text = new()
        {
            Style = Ui.StyleOf("MacCallout"),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
        };
        name.Children.Add(text);
        g.Children.Add(name);
        // Each call adds one text cell to g in the given column, left- or right-aligned.
        TextBlock Cell(int column, bool right)
        {
            TextBlock t = new()
            {
                Style = Ui.StyleOf("MacCalloutSecondary"),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap,
                HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            };
            Grid.SetColumn(t, column);
            g.Children.Add(t);
            return t;
        }
        RowParts parts = new()
        {
            Icon = icon,
            Name = text,
            Date = Cell(1, false),
            Size = Cell(2, true),
            Kind = Cell(3, false),
        };
        g.Tag = parts;
        return parts;
    }

    /// <summary>
    /// Finds the row behind a pointer event by climbing to its container. Gives null for the list's
    /// padding, the empty space under the rows, or a container with no Row.
    /// </summary>
    private Row? RowAt(DependencyObject? over)
    {
        return ContainerAt(over) is { } c && _list.ItemFromContainer(c) is Row row ? row : null;
    }

    /// <summary>The item container a point is over, if it is over one.</summary>
    private static ListViewItem? ContainerAt(DependencyObject? over)
    {
        // Climbs the visual tree from the element that was hit until it reaches an item container
        // or runs out of parents.
        while (over is not null && over is not ListViewItem)
        {
            over = VisualTreeHelper.GetParent(over);
        }
        return over as ListViewItem;
    }

    // ---------- acting on it ----------

    /// <summary>Double-clicking a folder goes into it; a file is opened through the store.</summary>
    private void Open(BastionEntry e)
    {
        // A folder, including one inside the Trash, is entered. A file inside the Trash does
        // nothing.
        if (e.Folder)
        {
            Go(e.Path);
            return;
        }
        // From its Trash a file is still encrypted in place; put it back first.
        if (Info is { } info && !BastionSession.InTrash(e.Path))
        {
            _ = BastionStore.OpenAsync(info, e);
        }
    }

    /// <summary>Finder's: Return to open, delete to remove, F2 to rename.</summary>
    private void KeyPressed(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        // Read before the switch so each key acts on the selection as it was when the key was
        // pressed.
        List<BastionEntry> items = Selected;
        switch (e.Key)
        {
            case VirtualKey.Enter:
                // Enter opens only when exactly one row is selected; otherwise the key is left
                // unhandled.
                if (items.Count != 1)
                {
                    return;
                }
                Open(items[0]);
                break;
            case VirtualKey.Delete:
                // Delete moves the selection to the Trash, but never from inside the Trash.
                if (items.Count is 0 || InTrash || Info is not { } info)
                {
                    return;
                }
                _ = BastionStore.TrashAsync(info, items);
                break;
            case VirtualKey.F2:
                if (items.Count != 1 || InTrash || Info is not { } f2)
                {
                    return;
                }
                _ = BastionStore.RenameAsync(f2, items[0]);
                break;
            case VirtualKey.Back:
                // Backspace is always handled here, even at the top, where GoUp does nothing.
                GoUp();
                break;
            default:
                // Other keys are left unhandled, so arrows and selection keys still reach the
                // ListView.
                return;
        }
        e.Handled = true;
    }

    /// <summary>The same commands as the toolbar, from a right-click, on whatever you're pointing at.</summary>
    private void ShowMenu(UIElement sender, Microsoft.UI.Xaml.Input.ContextRequestedEventArgs e)
    {
        if (Info is not { } info)
        {
            return;
        }
        // Right-clicking a row you haven't selected selects it, the way Finder does.
        if (RowAt(e.OriginalSource as DependencyObject) is { } row && !_list.SelectedItems.Contains(row))
        {
            _list.SelectedItems.Clear();
            _list.SelectedItems.Add(row);
        }
        // Captured when the menu is built, so its items act on these entries even if the selection
        // changes while it is open.
        var items = Selected;
        MenuFlyout menu = Mac.Menu();
        if (InTrash)
        {
            // Inside its Trash there's nothing else to do to these; they come
            // back where they were, or they're gone.
            menu.Items.Add(Mac.Item("Put Back", () => { _ = PutBackAsync(); }, items.Count > 0 && _folder == ".Trash"));
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(Mac.Item("Empty Trash", () => { _ = EmptyAsync(); }, _trashCount > 0));
        }
        else if (items.Count > 0)
        {
            // Open and Rename act on the first captured entry and are enabled only when exactly
            // one is selected.
            menu.Items.Add(Mac.Item("Open", () => Open(items[0]), items.Count == 1));
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(Mac.Item("Copy Out To a Folder", () => { _ = OutAsync(items, move: false); }, true,
                "Copy them to a folder on this PC or the NAS, checked byte for byte"));
            menu.Items.Add(Mac.Item("Move Out To a Folder", () => { _ = OutAsync(items, move: true); }, true,
                "Copy them out, checked byte for byte, then remove them from the Bastion"));
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(Mac.Item("Rename", () => { _ = BastionStore.RenameAsync(info, items[0]); }, items.Count == 1));
            menu.Items.Add(Mac.Item("New Folder", () => { _ = NewFolderAsync(); }));
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(Mac.Item("Move to Trash", () => { _ = BastionStore.TrashAsync(info, items); }, true,
                "Move them to the Bastion's own Trash, where they stay encrypted"));
        }
        else
        {
            menu.Items.Add(Mac.Item("New Folder", () => { _ = NewFolderAsync(); }));
            menu.Items.Add(Mac.Item("Add Files", () => { _ = AddFilesAsync(); }));
            menu.Items.Add(Mac.Item("Add Folder", () => { _ = AddFolderAsync(); }));
        }
        // There is no position when the menu is asked for from the keyboard; the menu then opens
        // at the list itself.
        if (e.TryGetPosition(_list, out Point at))
        {
            Mac.ShowMenu(menu, _list, at);
        }
        else
        {
            menu.ShowAt(_list);
        }
        e.Handled = true;
    }

    private async Task NewFolderAsync()
    {
        if (Info is { } info)
        {
            // The folder is the one on screen when the command runs.
            await BastionStore.NewFolderAsync(info, _folder);
        }
    }

    private async Task AddFilesAsync()
    {
        if (Info is not { } info)
        {
            return;
        }
        // Nothing is added when the picker returns no paths.
        List<string> paths = (await BastionStore.PickFilesAsync("Add")).ToList();
        if (paths.Count > 0)
        {
            await BastionStore.AddAsync(info, paths, _folder);
        }
    }

    private async Task AddFolderAsync()
    {
        // Returns early when the Bastion can't be found or the picker gives no folder; AddAsync is
        // only called with a chosen folder.
        if (Info is not { } info || await BastionStore.PickFolderAsync("Add", "Nothing was added",
                "Drag the folder onto the list instead.") is not { } folder)
        {
            return;
        }
        await BastionStore.AddAsync(info, [folder], _folder);
    }

    private async Task OutAsync(List<BastionEntry> items, bool move)
    {
        // The picker's button and message follow the move flag; when no folder is chosen nothing
        // is exported.
        if (Info is not { } info || await BastionStore.PickFolderAsync(
                move ? "Move Here" : "Copy Here",
                move ? "Nothing was moved" : "Nothing was copied",
                "") is not { } folder)
        {
            return;
        }
        await BastionStore.ExportAsync(info, items, folder, move);
    }

    /// <summary>Back where they were; only worth doing from inside the Trash, where there's something to put back.</summary>
    private async Task PutBackAsync()
    {
        // Acts on the current selection, not a list captured earlier, and only from the Trash
        // folder itself.
        var items = Selected;
        if (Info is { } info && items.Count > 0 && _folder == ".Trash")
        {
            await BastionStore.PutBackAsync(info, items);
        }
    }

    private async Task EmptyAsync()
    {
        if (Info is { } info)
        {
            // Empties the Bastion's whole Trash, whatever is selected.
            await BastionStore.EmptyTrashAsync(info);
        }
    }

    // ---------- dropping ----------

    /// <summary>
    /// Files dragged out of File Explorer arrive as a <c>StandardDataFormats.StorageItems</c>
    /// list of real paths, which is what everything here works in. Asked for up
    /// front rather than at the drop, so the pointer is still where the drag is
    /// coming from when the caption is worked out.
    /// </summary>
    private async void ReadOutsideDrag(object sender, Microsoft.UI.Xaml.DragEventArgs e)
    {
        // Cleared on every entry so paths from an earlier drag can't be dropped again.
        _external = null;
        // A drag from this list, or one without storage items, is not read; CanDrop then refuses
        // it unless it is an inside drag.
        if (_dragging is not null || !e.DataView.Contains(StandardDataFormats.StorageItems))
        {
            return;
        }
        // The deferral keeps the drag event open while the items are read asynchronously and is
        // completed in finally, even when the read fails.
        DragOperationDeferral defer = e.GetDeferral();
        try
        {
            IReadOnlyList<IStorageItem> items = await e.DataView.GetStorageItemsAsync();
            // Items with an empty path are dropped, so only items with real paths are kept.
            _external = items.Select(i => i.Path).Where(x => x.Length > 0).ToList();
        }
        catch (System.Exception x) when (x is COMException or System.UnauthorizedAccessException)
        {
            // A drag whose items can't be read leaves nothing to drop.
            _external = null;
        }
        finally
        {
            defer.Complete();
        }
    }

    /// <summary>The folder a drop on this point should go into: the folder under the pointer, or the one on screen.</summary>
    private (string Folder, ListViewItem? Row) Target(DependencyObject? over)
    {
        // Only a folder row counts as a target. A file row or the empty space under the rows means
        // the folder on screen, and no row is highlighted.
        return ContainerAt(over) is { } c && _list.ItemFromContainer(c) is Row { Entry.Folder: true } hit
            ? (hit.Entry.Path, c)
            : (_folder, null);
    }

    /// <summary>Whether things can be dropped here: not in the Trash, not into anything they're already in, and not moved into themselves.</summary>
    private bool CanDrop(string folder)
    {
        // Nothing can be dropped into the Trash or anything under it.
        if (BastionSession.InTrash(folder))
        {
            return false;
        }
        if (_dragging is { } items)
        {
            // For an inside drag no item may be the target or an ancestor of it, and at least one
            // item must come from somewhere else. For example, "A/B" can't go into "A/B/C"; the
            // "/" keeps "A/B" from blocking "A/Bc". Items that are all in "A" can't be dropped on
            // "A".
            return items.All(i => !System.String.Equals(i.Path, folder, System.StringComparison.OrdinalIgnoreCase)
                && !folder.StartsWith(i.Path + "/", System.StringComparison.OrdinalIgnoreCase))
                && items.Any(i => !System.String.Equals(i.Parent, folder, System.StringComparison.OrdinalIgnoreCase));
        }
        // An outside drag can be dropped only when at least one path was read at DragEnter.
        return _external is { Count: > 0 };
    }

    private void Accept(Microsoft.UI.Xaml.DragEventArgs e, string folder)
    {
        if (!CanDrop(folder))
        {
            e.AcceptedOperation = DataPackageOperation.None;
            return;
        }
        // The caption names the last step of the target, so "Docs/Tax" reads "Tax", and the top
        // reads the Bastion's name.
        string name = folder.Length == 0 ? Info?.Name ?? "Bastion" : folder[(folder.LastIndexOf('/') + 1)..];
        // An inside drag always says Move; an outside one says Move only while Shift is held and
        // the source allows moving.
        bool move = _dragging is not null || OutsideMove(e);
        // An outside drag is accepted as Copy even when Shift is held; the move flag is passed to
        // AddAsync at the drop.
        e.AcceptedOperation = _dragging is not null ? DataPackageOperation.Move : DataPackageOperation.Copy;
        if (e.DragUIOverride is { } override_)
        {
            override_.Caption = (move ? "Move into " : "Copy into ") + name;
            override_.IsCaptionVisible = true;
        }
    }

    private void DropInto(Microsoft.UI.Xaml.DragEventArgs e, string folder)
    {
        // CanDrop is checked again, because the drop can land somewhere DragOver never accepted.
        if (!CanDrop(folder) || Info is not { } info)
        {
            return;
        }
        // Something dragged off the list itself moves; there's no copy of it on
        // top of itself. Something from outside is copied in, and holding Shift
        // moves it.
        if (_dragging is { } items)
        {
            e.AcceptedOperation = DataPackageOperation.Move;
            _ = BastionStore.MoveInsideAsync(info, items, folder);
            return;
        }
        // Not null here: with no inside drag, CanDrop only passes when _external has paths. It is
        // cleared so the same paths can't be added twice.
        List<string> paths = _external!;
        _external = null;
        e.AcceptedOperation = DataPackageOperation.Copy;
        _ = BastionStore.AddAsync(info, paths, folder, OutsideMove(e));
    }

    /// <summary>Shift while dropping means move, the way it does in Explorer.</summary>
    private static bool OutsideMove(Microsoft.UI.Xaml.DragEventArgs e) =>
        e.Modifiers.HasFlag(Windows.ApplicationModel.DataTransfer.DragDrop.DragDropModifiers.Shift)
        && e.AllowedOperations.HasFlag(DataPackageOperation.Move);

    /// <summary>
    /// Points at a breadcrumb: dropping on one puts what's being moved or added
    /// into that folder without having to open it first, and says so.
    /// </summary>
    private void DropTarget(Button target, string folder)
    {
        // Gives a crumb the same entry, hover and drop handling as the list, with this fixed
        // folder as the target and no row highlight.
        target.AllowDrop = true;
        target.DragEnter += ReadOutsideDrag;
        target.DragOver += (_, e) => Accept(e, folder);
        target.Drop += (_, e) => DropInto(e, folder);
    }

    // ---------- the strips that show where the drag is going ----------

    private static readonly SolidColorBrush Clear = new(Microsoft.UI.Colors.Transparent);

    /// <summary>
    /// The drop target's tint wins over selection and stripes. A selected row is transparent so the
    /// system's selection shows through; every other row takes the stripe for its index.
    /// </summary>
    private Brush Back(RowParts parts, bool selected)
    {
        if (parts.Container is not null && parts.Container == _dropRow)
        {
            return Mac.Tint(Mac.C("MacAccent"), 0.3);
        }
        return selected ? Clear : BrowserPaneView.Stripe(parts.Index);
    }

    private void Repaint(ListViewItem? c)
    {
        // Only containers that Fill has prepared, with their parts in the Tag, can be repainted.
        if (c?.ContentTemplateRoot is Grid g && g.Tag is RowParts r)
        {
            g.Background = Back(r, c.IsSelected);
        }
    }

    /// <summary>
    /// Continues the stripes under the last row to the bottom of the list area. The 2 is the list's
    /// top padding. For 5 rows, used is 2 + 5 × 24 = 122, and (320 − 122) / 24 = 8.25 rounds up to
    /// 9 stripes, numbered 5 to 13 so they alternate from where the rows stop.
    /// </summary>
    private void ShowBelow()
    {
        int shown = _rows.Count;
        double used = 2 + shown * RowHeight;
        // When the rows already fill or overflow the area, no stripes are drawn.
        int fill = ListHeight > used ? (int)System.Math.Ceiling((ListHeight - used) / RowHeight) : 0;
        _below.Children.Clear();
        _below.Margin = new Thickness(0, used, 0, 0);
        for (int i = 0; i < fill; i++)
        {
            _below.Children.Add(new Border { Height = RowHeight, Background = BrowserPaneView.Stripe(shown + i) });
        }
    }

    private void Highlight(ListViewItem? row)
    {
        // Nothing changes while the pointer stays over the same target, so a DragOver on it
        // doesn't repaint.
        if (row == _dropRow)
        {
            return;
        }
        ListViewItem? old = _dropRow;
        _dropRow = row;
        // The old target is repainted after _dropRow changes so it loses the tint, and the new one
        // gains it.
        Repaint(old);
        Repaint(row);
    }

    // ---------- what's being done with it ----------

    /// <summary>What this Bastion's last action was and how it went, under the list.</summary>
    public void ShowJob()
    {
        // With no job the strip is hidden and its parts are dropped, so the next job is built
        // fresh.
        TransferJob? job = BastionStore.Job(_id);
        if (job is null)
        {
            _jobHost.Visibility = Visibility.Collapsed;
            _jobHost.Child = null;
            _job = null;
            return;
        }
        // One grid kept and its pieces changed, the way a browser's progress
        // panel is: what updates is what is on the screen, not the screen
        // coming and going.
        if (!ReferenceEquals(_job?.Job, job))
        {
            _job = MakeJob(job);
            _jobHost.Child = _job.Grid;
            _jobHost.BorderBrush = Mac.B("MacStroke");
            _jobHost.BorderThickness = new Thickness(0, 1, 0, 0);
        }
        _jobHost.Visibility = Visibility.Visible;
        // Runs on every call, so the lines and icon follow the job's progress each time ShowJob is
        // called.
        FillJob(_job);
    }

    /// <summary>The pieces of the job box that change; built once per job.</summary>
    private static JobParts MakeJob(TransferJob j)
    {
        // Three columns: the state icon, the job's text lines taking the leftover width, and the
        // buttons.
        Grid g = new() { ColumnSpacing = 10 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        FontIcon icon = new() { FontSize = 15, VerticalAlignment = VerticalAlignment.Center };
        g.Children.Add(icon);
        TransferLines lines = new("BastionJobTitle");
        Grid.SetColumn(lines.Panel, 1);
        g.Children.Add(lines.Panel);
        // The right-hand end of the strip: what can be done from it, the way
        // the toolbar above it changes with where the Bastion is. Replaced when
        // the job changes.
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(buttons, 2);
        g.Children.Add(buttons);
        return new JobParts { Job = j, Grid = g, Icon = icon, Lines = lines, Buttons = buttons };
    }

    /// <summary>
    /// Updates the text and icon on every call, but rebuilds the buttons only when the job starts
    /// or stops running, is paused or resumed, or has none yet.
    /// </summary>
    private void FillJob(JobParts r)
    {
        TransferJob j = r.Job;
        r.Lines.Show(j);
        string glyph;
        Windows.UI.Color color;
        // A finished job shows a failure mark when anything failed, a stop mark when its phase is
        // "cancelled", and a check otherwise. A running job always shows the accent icon.
        if (!j.Running)
        {
            (glyph, color) = j.Failures.Count > 0 ? ("\uE814", Mac.C("MacRed")) :
                j.Phase == "cancelled" ? ("\uE711", Mac.C("MacSecondaryText")) : ("\uEC61", Mac.C("MacGreen"));
        }
        else
        {
            (glyph, color) = ("\uE8AB", Mac.C("MacAccent"));
        }
        r.Icon.Glyph = glyph;
        r.Icon.Foreground = new SolidColorBrush(color);
        // The same work going again, paused or not, changes nothing here; the
        // buttons change when the work does.
        if (r.WasRunning == j.Running && r.WasPaused == j.Paused && !(r.Buttons.Children.Count == 0))
        {
            return;
        }
        r.WasRunning = j.Running;
        r.WasPaused = j.Paused;
        r.Buttons.Children.Clear();
        if (j.Running)
        {
            // No Pause button while the phase is "protect"; Stop is always offered while running.
            if (j.Phase != "protect")
            {
                r.Buttons.Children.Add(Mac.PlainIcon(j.Paused ? "\uE768" : "\uE769",
                    j.Paused ? "Resume" : "Pause",
                    () => { j.Paused = !j.Paused; FillJob(r); }, 26, 12));
            }
            r.Buttons.Children.Add(Mac.PlainIcon("\uE711",
                "Stop. Files already copied stay; the one being copied is left out.",
                j.Stop, 26, 12));
        }
        else
        {
            if (j.Failures.Count > 0)
            {
                // The details are posted through GuardedQueue to this control's DispatcherQueue,
                // not shown from inside the click.
                Button details = Mac.Button("Details", () => GuardedQueue.Post(DispatcherQueue,
                    new DispatcherQueueHandler(() => FileBrowserPage.Details(j))), "MacButton", true, null);
                AutomationProperties.SetAutomationId(details, "BastionJobDetails");
                r.Buttons.Children.Add(details);
            }
            // Clear asks the store to clear this Bastion's job; the strip itself changes on a
            // later ShowJob.
            r.Buttons.Children.Add(Mac.PlainIcon("\uE711", "Clear", () => BastionStore.ClearJob(_id), 26, 12));
        }
    }

    /// <summary>One row of the list: the entry and the browser item it is shown as.</summary>
    private sealed record Row(BastionEntry Entry, BrowserItem Item);

    /// <summary>
    /// The cells of one row, made by MakeRow and kept in its Grid's Tag so recycled containers
    /// reuse them.
    /// </summary>
    private sealed class RowParts
    {
        public required Image Icon { get; init; }

        public required TextBlock Name { get; init; }

        public required TextBlock Date { get; init; }

        public required TextBlock Size { get; init; }

        public required TextBlock Kind { get; init; }

        /// <summary>
        /// Set on every Fill, since a container and its parts can move to another item when
        /// recycled.
        /// </summary>
        public ListViewItem? Container { get; set; }

        /// <summary>
        /// The item's position, which picks its stripe.
        /// </summary>
        public int Index { get; set; }
    }

    /// <summary>The box that's kept between progress updates and changed in place, not rebuilt.</summary>
    private sealed class JobParts
    {
        /// <summary>
        /// The job these parts were built for; ShowJob compares it by reference to decide whether
        /// to rebuild.
        /// </summary>
        public required TransferJob Job { get; init; }

        public required Grid Grid { get; init; }

        public required FontIcon Icon { get; init; }

        public required TransferLines Lines { get; init; }

        public required StackPanel Buttons { get; init; }

        /// <summary>
        /// Null until the first FillJob, so the first fill never matches and always builds the
        /// buttons.
        /// </summary>
        public bool? WasRunning { get; set; }

        public bool? WasPaused { get; set; }
    }
}
