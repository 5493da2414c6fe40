/*
 * Shows one log file in a window that tails it live, keeps its own list of the shown lines, and
 * pauses following while the user scrolls, pans, clicks or types. LogFollower instances read the
 * main log and each running job's log and pass batches of lines to LogBook, which returns edits
 * that Change applies to the collection bound to the ListView. A timer polls the running jobs so
 * the book can start or stop their followers through the FollowRun, StopRun and FollowLog
 * callbacks. Scroll events, a settle timer and a bounded chase loop decide when to keep the view
 * pinned to the end. Selection survives resets and trims because it is tracked by reference, and a
 * static map keeps one window per key.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using NasSync.Core;
using NasSync.Core.Status;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.UI.Core;
using WinRT.Interop;
using VirtualKey = Windows.System.VirtualKey;
using VirtualKeyModifiers = Windows.System.VirtualKeyModifiers;

namespace NasSync.App;

public sealed class LogWindow : Window
{
    /// <summary>
    /// One shown row: its text, its kind from LogLines, and Time, the number of leading characters
    /// painted muted as a time stamp. Headings and quiet lines use 0.
    /// </summary>
    public sealed class Line
    {
        public Line(string text, LogKind kind, int time)
        {
            Text = text;
            Kind = kind;
            Time = time;
        }

        public string Text { get; }
        public LogKind Kind { get; }
        public int Time { get; }

        public override string ToString() => Text;
    }

    /// <summary>
    /// Two pairs of limits passed to LogBook: the first pair with the main log and the second with
    /// each job's part.
    /// </summary>
    internal const int Most = 60_000, Keep = 45_000;
    internal const int PartMost = 20_000, PartKeep = 15_000;
    /// <summary>
    /// How many extra ChangeView tries Chase gets after ToEnd or after the viewport is resized.
    /// </summary>
    const int Chases = 6;

    /// <summary>
    /// Open windows by key, compared without regard to case. Show reuses one window per key, and
    /// OnClosed removes its entry.
    /// </summary>
    static readonly Dictionary<string, LogWindow> Shown = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// ReaderInput is how long after the last input Reader still reports the user as reading.
    /// Remade is how long after a reset, removal, jump or find Turn ignores offset changes the code
    /// caused. Lost is how long lines that couldn't be reselected are retried.
    /// </summary>
    static readonly TimeSpan ReaderInput = TimeSpan.FromSeconds(1);
    static readonly TimeSpan Remade = TimeSpan.FromSeconds(1);
    static readonly TimeSpan Lost = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Returns the window's DPI, where 96 is 100% scale. It is used to scale pixel sizes.
    /// </summary>
    [DllImport("user32.dll")]
    static extern uint GetDpiForWindow(nint hwnd);

    /// <summary>
    /// An existing window for the key is brought to the front instead. If the constructor throws,
    /// the error goes to the app log on one line and the file opens in the text editor. A new
    /// window that lands exactly on a visible one moves down and right by 28 pixels at 96 DPI,
    /// which is 42 pixels at 144 DPI.
    /// </summary>
    public static void Show(string key, string title, Func<string> path, Func<IReadOnlyList<RunSeen>>? runs = null)
    {
        if (Shown.TryGetValue(key, out var above))
        { above.Activate(); return; }
        LogWindow w;
        try { w = new LogWindow(key, title, path, runs); }
        catch (Exception e)
        {
            Log.Write("app", $"couldn't open the log window, so {title} opens in the text editor: "
                + e.ToString().ReplaceLineEndings(" | "));
            AppState.OpenFile(path());
            return;
        }
        var same = Shown.Values.FirstOrDefault(
            o => o.AppWindow.IsVisible && o.AppWindow.Position.Equals(w.AppWindow.Position));
        if (same is not null)
        {
            int step = (int)(28u * GetDpiForWindow(WindowNative.GetWindowHandle(w)) / 96d);
            w.AppWindow.Move(new PointInt32(same.AppWindow.Position.X + step, same.AppWindow.Position.Y + step));
        }
        Shown[key] = w;
        w.Activate();
    }

    /// <summary>
    /// The values are copied first because each Close runs OnClosed, which removes the window from
    /// Shown.
    /// </summary>
    public static void CloseAll()
    {
        foreach (var w in Shown.Values.ToList()) w.Close();
    }

    /// <summary>
    /// Picks part of the name of the saved size-and-position file, so all windows of one kind share
    /// a saved place.
    /// </summary>
    static string Kind(string key) => key.Contains("obsidian_sync", StringComparison.OrdinalIgnoreCase) ? "notes" :
        key == "today" ? "today" : "files";

    static void Put(Grid g, FrameworkElement e, int column)
    {
        Grid.SetColumn(e, column); e.VerticalAlignment = VerticalAlignment.Center; g.Children.Add(e);
    }

    /// <summary>
    /// Drops the default minimum row height and keeps 1 pixel of vertical padding so log lines sit
    /// close together. Content is stretched to full width.
    /// </summary>
    static Style RowStyle()
    {
        var style = new Style(typeof(ListViewItem));
        style.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 0d));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(16, 1, 16, 1)));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        return style;
    }

    readonly Grid _root = new();
    readonly Ellipse _dot = new() { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center };

    readonly TextBlock _status = Mac.Text("", "MacCallout");
    readonly TextBox _find = new() { PlaceholderText = "Find", Width = 200, VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock _found = Mac.Text("", "MacCaption");
    readonly TextBlock _footer = Mac.Text("", "MacCaption");
    readonly Border _top = new() { Height = 1 }, _bottom = new() { Height = 1 };

    /// <summary>
    /// Followers for running jobs' logs, by run id. They are started and stopped through the
    /// callbacks LogBook is given.
    /// </summary>
    readonly Dictionary<string, LogFollower> _runs = new(StringComparer.Ordinal);
    /// <summary>
    /// Not readonly: a reset swaps in a new collection, and OnClosed replaces it with an empty one.
    /// </summary>
    ObservableCollection<Line> _lines = new();
    /// <summary>
    /// True while the view should stay pinned to the newest line. LogBook has its own Following
    /// flag, and both must be true for Change to scroll.
    /// </summary>
    bool _following = true;
    (bool, int, bool, int, bool) _drawn = (true, 0, false, -1, false);
    /// <summary>
    /// Holds 0 or 1, set with Interlocked so that a timer tick overlapping a running Look returns
    /// at once.
    /// </summary>
    int _looking;
    ScrollViewer? _scroller;
    Panel? _panel;
    /// <summary>
    /// Remaining tries for Chase, counted down each time it has to move the view.
    /// </summary>
    int _chase;

    bool _closed;
    /// <summary>
    /// _manipulating is true during a touch or touchpad pan. _panEnded tells Manipulated that
    /// JumpToEnd already cancelled the pan. _lookFailed lets a failing run lookup write to the log
    /// only once.
    /// </summary>
    bool _manipulating;
    bool _lookFailed;
    bool _panEnded;
    /// <summary>
    /// _userAt is the time of the last user input. _remadeUntil and _foundUntil end the short spans
    /// in which Turn ignores offset changes caused by the code itself.
    /// </summary>
    DateTime _userAt;
    DateTime _remadeUntil;
    DateTime _foundUntil;
    /// <summary>
    /// Selected lines that Again couldn't find in the list yet. They are kept until _lostUntil and
    /// retried on each change.
    /// </summary>
    HashSet<Line>? _lost;
    DateTime _lostUntil;

    /// <summary>
    /// The offset at the last ViewChanged, so Scrolled can tell an upward move from a downward one.
    /// </summary>
    double _lastOffset;
    Brush? _red, _orange, _green, _blue, _gray;

    /// <summary>
    /// The jobs seen running, or null when that is unknown or the lookup failed, paired with
    /// _book.Made read before the lookup.
    /// </summary>
    private readonly record struct Asked(IReadOnlyList<RunSeen>? On, int Made);

    LogWindow(string key, string title, Func<string> path, Func<IReadOnlyList<RunSeen>>? runs)
    {
        _key = key;
        _title = title;
        _path = path;
        _runsOn = runs;
        Title = title;
        ExtendsContentIntoTitleBar = true;
        AppWindow.TitleBar.PreferredHeightOption = Microsoft.UI.Windowing.TitleBarHeightOption.Standard;
        AppWindow.SetIcon(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "NasSync.ico"));

        // The callback given to WindowKeeper sizes the window to 940 by 640 at its scale and
        // centres it in the work area. At 150% that is 1410 by 960, and in a 1920-wide area the
        // left edge sits 255 pixels in. Max(0, …) keeps a window larger than the area at its
        // top-left corner.
        new WindowKeeper(this, $"log-window-{Kind(key)}.json", 640, 360, () =>
        {
            var scale = GetDpiForWindow(WindowNative.GetWindowHandle(this)) / 96.0;
            AppWindow.Resize(new SizeInt32((int)(940 * scale), (int)(640 * scale)));
            var me = AppWindow.Size;
            var at = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
            AppWindow.Move(new PointInt32(at.X + Math.Max(0, (at.Width - me.Width) / 2),
                                   at.Y + Math.Max(0, (at.Height - me.Height) / 2)));
        });

        // Rows, in order: title bar, tool bar, top rule, the list (the only star row), bottom rule
        // and footer.
        for (int i = 0; i < 6; i++) _root.RowDefinitions.Add(new RowDefinition
        {
            Height = i == 3 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto
        });

        _heading = Mac.Text(title, "MacHeadline");
        _heading.HorizontalAlignment = HorizontalAlignment.Center;
        _heading.VerticalAlignment = VerticalAlignment.Center;
        var titlebar = new Grid { Height = 32, Background = new SolidColorBrush(Colors.Transparent) };
        titlebar.Children.Add(_heading);
        _root.Children.Add(titlebar);
        // The transparent grid becomes the drag area, because content extends into the title bar.
        SetTitleBar(titlebar);

        _jump = Mac.Button("Jump to End", JumpToEnd, "MacButton", true,
            "Back to the newest line, and follow new lines again");
        var open = Mac.Button("Open in Text Editor", () => AppState.OpenFile(_path()), "MacButton", true,
            "The whole log, in the text editor");

        AutomationProperties.SetAutomationId(_status, "LogStatus");
        AutomationProperties.SetAutomationId(_jump, "LogJumpToEnd");
        AutomationProperties.SetAutomationId(_find, "LogFind");
        AutomationProperties.SetAutomationId(open, "LogOpenFile");
        AutomationProperties.SetAutomationId(_found, "LogFound");
        AutomationProperties.SetName(_find, "Find in the log");
        _find.KeyDown += FindKey;
        _found.VerticalAlignment = VerticalAlignment.Center;

        var bar = new Grid { Padding = new Thickness(14, 4, 14, 8), ColumnSpacing = 10 };
        // Column 1 is the only star column, so the status stays at the left and the jump button,
        // match count, find box and open button sit at the right.
        for (int i = 0; i < 6; i++) bar.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = i == 1 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto
        });
        _status.VerticalAlignment = VerticalAlignment.Center;
        _status.TextTrimming = TextTrimming.None;
        var status = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            Children = { _dot, _status } };
        Put(bar, status, 0); Put(bar, _jump, 2); Put(bar, _found, 3); Put(bar, _find, 4); Put(bar, open, 5);
        Grid.SetRow(bar, 1);
        _root.Children.Add(bar);

        Grid.SetRow(_top, 2);
        _root.Children.Add(_top);
        // Rows are plain TextBlocks whose runs are filled in by Paint. Extended selection allows
        // the Shift and Ctrl ranges that Copy and Again work with.
        _list = new ListView
        {
            ItemTemplate = (DataTemplate)XamlReader.Load(
                """
                <DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
                  <TextBlock TextWrapping="Wrap" FontFamily="Cascadia Mono, Consolas" FontSize="12.5"/>
                </DataTemplate>
                """),
            ItemContainerStyle = RowStyle(),
            SelectionMode = ListViewSelectionMode.Extended,
            ItemsSource = _lines,
            Padding = new Thickness(0, 6, 0, 10)
        };
        // No horizontal scrolling, so long lines wrap in their text blocks.
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);
        AutomationProperties.SetAutomationId(_list, "LogLines");
        AutomationProperties.SetName(_list, title);
        _list.ContainerContentChanging += Paint;
        _list.Loaded += ListLoaded;
        // The handlers are kept in fields so OnClosed can remove the same instances. Wheel, press,
        // drag with contact and key presses all count as reading and pause following. A press, or
        // a key that Chooses accepts, starts a new selection, so lines still waiting to be
        // reselected are dropped.
        _wheel = (_, _) => Reading();
        _press = (_, _) => { _lost = null; Reading(); };
        _drag = (_, a) => { if (a.Pointer.IsInContact) Reading(); };
        _keys = (_, a) => { if (Chooses(a.Key)) _lost = null; Reading(); };
        // Added with handledEventsToo set to true, so input the ListView handles itself still
        // reaches these handlers.
        _list.AddHandler(UIElement.PointerWheelChangedEvent, _wheel, true);
        _list.AddHandler(UIElement.PointerPressedEvent, _press, true);
        _list.AddHandler(UIElement.PointerMovedEvent, _drag, true);
        _list.AddHandler(UIElement.KeyDownEvent, _keys, true);
        Grid.SetRow(_list, 3);
        _root.Children.Add(_list);
        Grid.SetRow(_bottom, 4);
        _root.Children.Add(_bottom);

        _footer.Margin = new Thickness(16, 6, 16, 8);
        AutomationProperties.SetAutomationId(_footer, "LogFooter");
        Grid.SetRow(_footer, 5);
        _root.Children.Add(_footer);

        Content = _root;
        _root.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        // Every Close shortcut for this scope is bound, and accelerator tooltips are hidden.
        foreach (var s in Shortcuts.All.Where(
            s => s.Scope == "a log window" && s.Command == "Close"))
            _root.KeyboardAccelerators.Add(Key(s.Keys, Close));
        _root.KeyboardAccelerators.Add(Key(Shortcuts.Of("Find", "a log window"),
            () => _find.Focus(FocusState.Keyboard)));
        _list.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        // Copy is bound on the list rather than the root, so it acts while focus is inside the
        // list.
        _list.KeyboardAccelerators.Add(Key(
            Shortcuts.Of("Copy", "a log window's lines"), Copy));
        _root.RequestedTheme = Ui.Requested(AppState.Current.Settings.Appearance);
        _root.ActualThemeChanged += ThemeChanged;
        // Subscribes to an app-wide event; OnClosed unsubscribes it.
        AppState.Current.Changed += AppearanceChanged;

        Closed += OnClosed;

        Func<Line, string> on = l => l.Text;
        Func<string, bool, Line> @or = Own;
        // The book gets a text getter, Own to turn text into lines, both limit pairs, and the
        // three callbacks through which it starts and stops followers.
        _book = new LogBook<Line>(on, @or, Most, Keep,
            PartMost, PartKeep,
            FollowRun, StopRun, FollowLog);

        // Brushes are made before any row is painted. Then the bar is drawn and the main log is
        // followed from generation 0.
        Paint();
        DrawBar();
        FollowLog(0);
        // When a run source is given, Look runs on a thread-pool timer at once and then every
        // second, and posts what it sees to this window's queue.
        if (runs != null)
        {
            var queue = DispatcherQueue;
            _looks = new Timer(_ => { Look(runs, queue); }, null,
                             0, 1000);
        }
    }

    readonly string _key;
    readonly string _title;
    readonly Func<string> _path;
    readonly Func<IReadOnlyList<RunSeen>>? _runsOn;

    readonly TextBlock _heading;
    readonly Button _jump;
    private readonly ListView _list;
    readonly LogBook<Line> _book;

    readonly PointerEventHandler _wheel, _press, _drag;
    readonly KeyEventHandler _keys;

    LogFollower? _follower;
    Timer? _looks;
    Timer? _settle;

    /// <summary>
    /// Starts a follower whose callback classifies the batch and builds Line objects before
    /// posting, so only finished values reach take on the UI thread. The run lookup happens only
    /// for a fresh, cut batch and only when runs is given. The first line of the log is read only
    /// for job parts, again only on a fresh, cut batch.
    /// </summary>
    LogFollower Follow(Func<string> path, Action<List<Line>, bool, bool, string?, Asked> take,
        bool first = false, Func<IReadOnlyList<RunSeen>>? runs = null)
    {
        var queue = DispatcherQueue;
        var follower = new LogFollower(path, (lines, fresh, cut) =>
        {
            var asked = runs != null && fresh && cut ? Ask(runs) : default;
            var kinds = LogLines.Kinds(lines);
            var made = new List<Line>(lines.Count);
            for (int i = 0; i < lines.Count; i++)
            {
                var kind = kinds[i];
                made.Add(new Line(lines[i], kind, kind == LogKind.Header ? 0 : LogLines.TimeLength(lines[i])));
            }
            string? head = first && fresh && cut ? LiveRuns.FirstLine(path()) : null;
            GuardedQueue.Post(queue, () => take(made, fresh, cut, head, asked));
        }, 1 << 20, 500, 8L << 20);
        follower.Start();
        return follower;
    }

    /// <summary>
    /// Reads _book.Made before calling runs, so the answer stays tied to the book state at the time
    /// it was asked. An unknown answer becomes null. A throwing lookup is logged once and also
    /// returns null.
    /// </summary>
    Asked Ask(Func<IReadOnlyList<RunSeen>> runs)
    {
        int made = _book.Made;
        try
        {
            var seen = runs();
            return new Asked(LiveRuns.Known(seen) ? seen : null, made);
        }
        catch (Exception e)
        {
            if (!_lookFailed)
            {
                _lookFailed = true;
                Log.Write("app", "the log window couldn't look for the runs that are on: " + e.GetType().Name + ": " + e.Message);
            }
            return new Asked(null, made);
        }
    }

    /// <summary>
    /// LogBook uses this to make lines from text. Quiet lines skip classification and have no time
    /// part; headings also get 0.
    /// </summary>
    static Line Own(string text, bool quiet)
    {
        if (quiet) return new Line(text, LogKind.Quiet, 0);
        var kind = LogLines.Kinds(new[] { text })[0];
        return new Line(text, kind, kind == LogKind.Header ? 0 : LogLines.TimeLength(text));
    }

    /// <summary>
    /// Stops the current main follower first so only one runs, and starts none after close. Each
    /// batch goes to _book.Main along with gen and the lookup result.
    /// </summary>
    void FollowLog(int gen)
    {
        _follower?.Stop();
        _follower = _closed ? null : Follow(_path, (made, fresh, cut, _, asked) =>
        {
            if (!_closed) Change(_book.Main(gen, made, fresh, cut, asked.On, asked.Made));
        }, false, _runsOn);
    }

    /// <summary>
    /// Replaces any follower for the same id. The log path is fixed at call time, and the callback
    /// passes the batch and its head line to _book.Part.
    /// </summary>
    void FollowRun(string id, int gen, string log)
    {
        StopRun(id);
        if (_closed) return;
        _runs[id] = Follow(() => log, (made, fresh, cut, first, _) =>
        {
            if (!_closed) Change(_book.Part(id, gen, made, fresh, cut, first));
        }, true);
    }

    void StopRun(string id)
    {
        if (_runs.Remove(id, out var follower)) follower.Stop();
    }

    /// <summary>
    /// Runs on the timer thread and posts its result to the UI queue.
    /// </summary>
    void Look(Func<IReadOnlyList<RunSeen>> runs, DispatcherQueue queue)
    {
        // Exchange returns the old flag, so a second tick that arrives while the first is still
        // running sees 1 and leaves.
        if (_closed || Interlocked.Exchange(ref _looking, 1) == 1) return;
        try
        {
            var seen = runs();
            GuardedQueue.Post(queue, () =>
            {
                if (!_closed) Change(_book.Look(seen, DateTime.UtcNow));
            });
        }
        catch (Exception e)
        {
            if (!_lookFailed)
            {
                _lookFailed = true;
                Log.Write("app", "the log window couldn't look for the runs that are on: " + e.GetType().Name + ": " + e.Message);
            }
        }
        finally
        {
            // Cleared in finally so that a throwing lookup doesn't block later ticks.
            Volatile.Write(ref _looking, 0);
        }
    }

    /// <summary>
    /// Applies LogBook edits in order. The selection is saved first only when a reset or removal is
    /// coming, since plain inserts leave selected rows in the list. It pins to the end only when
    /// there were edits or end was asked, and only while both this window and the book are
    /// following.
    /// </summary>
    void Change(List<LogEdit<Line>> edits, bool end = false, bool focus = false)
    {
        if (_closed) return;
        var chosen = edits.Exists(x => x.Kind != LogEditKind.Insert) ? Chosen() : null;
        foreach (var edit in edits)
        {
            switch (edit.Kind)
            {
                case LogEditKind.Reset:
                    // Reset and Remove set _remadeUntil so the offset jump they cause isn't read
                    // as the user scrolling up.
                    _remadeUntil = DateTime.UtcNow + Remade;
                    _lines = new ObservableCollection<Line>(_book.Shown);
                    _list.ItemsSource = _lines;
                    break;
                case LogEditKind.Insert:
                    // Inserts Count lines starting at At; for example, At 10 and Count 3 fill
                    // slots 10, 11 and 12.
                    for (int i = 0; i < edit.Count; i++) _lines.Insert(edit.At + i, edit.Lines[i]);
                    break;
                case LogEditKind.Remove:
                    _remadeUntil = DateTime.UtcNow + Remade;
                    // RemoveAt always uses At because each removal shifts the next line into that
                    // slot; At 0 and Count 3 drop the first three lines.
                    for (int i = 0; i < edit.Count; i++) _lines.RemoveAt(edit.At);
                    break;
            }
        }
        Again(chosen);
        if ((end || edits.Count > 0) && _following && _book.Following) ToEnd();
        if (focus) FocusEnd();
        DrawBar();
    }

    /// <summary>
    /// Collects the selected lines by reference from SelectedRanges, clipped to the collection
    /// length. Returns null when nothing is selected.
    /// </summary>
    HashSet<Line>? Chosen()
    {
        if (_list.SelectedRanges.Count == 0) return null;
        var chosen = new HashSet<Line>(ReferenceEqualityComparer.Instance);
        foreach (var range in _list.SelectedRanges)
            for (int i = range.FirstIndex; i <= range.LastIndex && i < _lines.Count; i++)
                chosen.Add(_lines[i]);
        return chosen;
    }

    /// <summary>
    /// Merges the saved selection with lines that are still lost and reselects those present as
    /// contiguous ranges. It then tries, for each missing line, the line the book handed it to.
    /// Whatever stays unmatched becomes _lost. The 3 second deadline restarts only when a new
    /// selection was saved, so lines lost on a reset are retried across later edits until it
    /// passes.
    /// </summary>
    void Again(HashSet<Line>? chosen)
    {
        var now = DateTime.UtcNow;
        // An expired lost set is dropped before use.
        if (_lost != null && now >= _lostUntil) _lost = null;
        if (chosen == null && _lost == null) return;
        var left = chosen ?? new HashSet<Line>(ReferenceEqualityComparer.Instance);
        if (_lost != null) left.UnionWith(_lost);
        foreach (var (at, count) in LogPicks.Ranges(_lines, left))
        {
            _list.SelectRange(new ItemIndexRange(at, (uint)count));
            // Reselected lines are taken out of left so only the missing ones remain.
            for (int i = at; i < at + count; i++) left.Remove(_lines[i]);
        }
        HashSet<Line>? handed = null;
        foreach (var line in left)
        {
            var to = _book.HandedTo(line);
            if (to != null) (handed ??= new HashSet<Line>(ReferenceEqualityComparer.Instance)).Add(to);
        }
        if (handed != null)
        {
            foreach (var (at, count) in LogPicks.Ranges(_lines, handed))
            {
                _list.SelectRange(new ItemIndexRange(at, (uint)count));
                for (int i = at; i < at + count; i++) handed.Remove(_lines[i]);
            }
            // A line counts as found when its replacement was selected. A line whose replacement
            // isn't shown stays in left.
            left.RemoveWhere(l =>
            {
                var to = _book.HandedTo(l);
                return to != null && !handed.Contains(to);
            });
        }
        if (left.Count == 0)
        {
            _lost = null;
            return;
        }
        if (chosen != null) _lostUntil = now + Lost;
        _lost = left;
    }

    /// <summary>
    /// Modifier keys alone and Ctrl+C don't change the selection, so they keep the lost lines. Any
    /// other key returns true.
    /// </summary>
    static bool Chooses(VirtualKey key)
    {
        if (key is >= VirtualKey.Shift and <= VirtualKey.Menu or >= VirtualKey.LeftShift and <= VirtualKey.RightMenu)
            return false;
        return key != VirtualKey.C
            || !InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control).HasFlag(CoreVirtualKeyStates.Down);
    }

    /// <summary>
    /// An empty list takes focus itself. Otherwise the last row's container may not exist until
    /// layout, so one retry runs at low priority.
    /// </summary>
    void FocusEnd()
    {
        if (_lines.Count == 0)
        {
            _list.Focus(FocusState.Programmatic);
            return;
        }
        if (!FocusLast())
            GuardedQueue.Post(DispatcherQueue, DispatcherQueuePriority.Low, () =>
            {
                if (!_closed) FocusLast();
            });
    }

    /// <summary>
    /// Calls UpdateLayout first so the last row's container can be created. Returns false when the
    /// container isn't there or can't take focus.
    /// </summary>
    bool FocusLast()
    {
        if (_lines.Count == 0) return false;
        _list.UpdateLayout();
        return _list.ContainerFromIndex(_lines.Count - 1) is ListViewItem item && item.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// ScrollIntoView can land short while rows are still being measured. So the chase budget is
    /// reset and Chase runs after layout at low priority, and panel resizes call Chase again.
    /// </summary>
    void ToEnd()
    {
        if (_lines.Count == 0) return;
        Listen();
        _chase = Chases;
        _list.ScrollIntoView(_lines[^1]);
        GuardedQueue.Post(DispatcherQueue, DispatcherQueuePriority.Low, Chase);
    }

    void Chase()
    {
        // Stops when the budget is spent, the window is closed, either following flag is off, or
        // there was recent input.
        if (_chase <= 0 || _closed || !_following || !_book.Following || Reader()) return;
        // Moves only when the view is more than 1 pixel above the bottom. Each move uses one try,
        // so at most 6 corrections follow one ToEnd.
        if (_scroller is { } scroller && scroller.VerticalOffset < scroller.ScrollableHeight - 1)
        {
            _chase--;
            scroller.ChangeView(null, scroller.ScrollableHeight, null, true);
        }
    }

    /// <summary>
    /// Keeps the SizeChanged handler on the current items panel only, and moves it when the list
    /// makes a new panel.
    /// </summary>
    void Listen()
    {
        var panel = _list.ItemsPanelRoot;
        if (panel is null || panel == _panel) return;
        if (_panel is not null) _panel.SizeChanged -= ListSized;
        _panel = panel;
        panel.SizeChanged += ListSized;
    }

    void ListSized(object sender, SizeChangedEventArgs e) => Chase();

    /// <summary>
    /// A resized viewport changes where the bottom is, so the chase gets a fresh budget.
    /// </summary>
    void ViewSized(object sender, SizeChangedEventArgs e)
    {
        _chase = Chases;
        Chase();
    }

    /// <summary>
    /// Ends any pan in progress and sets _panEnded so Manipulated doesn't record new input. Setting
    /// MinValue makes Reader false at once, and the Remade span keeps the coming jump from being
    /// read as a scroll. It then resumes the book, scrolls to the end and focuses the last row.
    /// </summary>
    void JumpToEnd()
    {
        if (_manipulating)
        {
            _manipulating = false;
            _panEnded = true;
            (_panel ?? _scroller?.Content as UIElement)?.CancelDirectManipulations();
        }
        _userAt = DateTime.MinValue;
        _remadeUntil = DateTime.UtcNow + Remade;
        _following = true;
        Change(_book.Follow(), true, true);
    }

    /// <summary>
    /// Records the input time and pauses the book. The settle timer resumes the book later, once
    /// input stops.
    /// </summary>
    void Reading()
    {
        _userAt = DateTime.UtcNow;
        if (!_closed && _book.Following)
        {
            _book.Pause();
            SettleSoon();
        }
    }

    /// <summary>
    /// True during a pan, or within 1 second of the last input.
    /// </summary>
    bool Reader() => _manipulating || DateTime.UtcNow - _userAt < ReaderInput;

    /// <summary>
    /// A one-shot timer, made once and pushed back on every call. It fires 1.1 seconds later so
    /// that Reader is already false when Settle runs on the UI thread.
    /// </summary>
    void SettleSoon()
    {
        var queue = DispatcherQueue;
        _settle ??= new Timer(_ => GuardedQueue.Post(queue, Settle), null, Timeout.Infinite, Timeout.Infinite);
        _settle.Change(ReaderInput + TimeSpan.FromMilliseconds(100), Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Does nothing if the book already follows. While input continues it waits again. Once input
    /// is quiet, it resumes the book only if _following is still true, so a user who scrolled away
    /// stays where they are.
    /// </summary>
    void Settle()
    {
        if (_closed || _book.Following) return;
        if (Reader())
        {
            SettleSoon();
            return;
        }
        if (_following) Change(_book.Follow(), true);
    }

    /// <summary>
    /// The ScrollViewer exists only inside the loaded template, so it is found and hooked here
    /// once. Then the list is focused and pinned to the end.
    /// </summary>
    void ListLoaded(object sender, RoutedEventArgs e)
    {
        if (_scroller is null && FindScroller(_list) is { } scroller)
        {
            _scroller = scroller;
            scroller.ViewChanged += Scrolled;
            scroller.SizeChanged += ViewSized;
            scroller.DirectManipulationStarted += Manipulating;
            scroller.DirectManipulationCompleted += Manipulated;
        }
        Listen();
        _list.Focus(FocusState.Programmatic);
        ToEnd();
    }

    void Manipulating(object? sender, object e)
    {
        _panEnded = false;
        _manipulating = true;
        Reading();
    }

    /// <summary>
    /// Records the end of a pan as input so Reader stays true for 1 second after release, unless
    /// JumpToEnd already cancelled the pan.
    /// </summary>
    void Manipulated(object? sender, object e)
    {
        _manipulating = false;
        if (_panEnded)
        {
            _panEnded = false;
            return;
        }
        _userAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The view counts as at the end within 24 pixels of the bottom; with ScrollableHeight 1000, an
    /// offset of 976 or more is at the end. Turn runs only when that differs from _following, and
    /// Chase runs only once the view has come to rest.
    /// </summary>
    void Scrolled(object? sender, ScrollViewerViewChangedEventArgs e)
    {
        var scroller = _scroller;
        if (scroller is null || _closed) return;
        double offset = scroller.VerticalOffset;
        bool atEnd = offset >= scroller.ScrollableHeight - 24;
        double moved = offset - _lastOffset;
        _lastOffset = offset;
        if (atEnd != _following) Turn(atEnd, moved);
        if (!e.IsIntermediate) Chase();
    }

    /// <summary>
    /// Leaving the end stops following only on user input, or on an upward move of more than 1
    /// pixel outside the Remade span. Reaching the end resumes following only on user input, or on
    /// a downward move of more than 1 pixel after the span Find sets. During input, Settle resumes
    /// the book later.
    /// </summary>
    void Turn(bool atEnd, double moved)
    {
        bool reader = Reader();
        var now = DateTime.UtcNow;
        if (!atEnd)
        {
            if (!reader && (moved >= -1 || now < _remadeUntil)) return;
            _following = false;
            _book.Pause();
        }
        else
        {
            if (!reader && (moved <= 1 || now < _foundUntil)) return;
            _following = true;
            if (reader) SettleSoon();
            else Change(_book.Follow(), true);
        }
        DrawBar();
    }

    /// <summary>
    /// Searches the visual tree depth-first and returns the first ScrollViewer found.
    /// </summary>
    static ScrollViewer? FindScroller(DependencyObject d)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
        {
            var child = VisualTreeHelper.GetChild(d, i);
            if (child is ScrollViewer scroller) return scroller;
            if (FindScroller(child) is { } inner) return inner;
        }
        return null;
    }

    /// <summary>
    /// Compares the following flag and the book's counts with the last drawn values, and redraws
    /// only when they change. again forces a redraw after a theme change. The jump button shows
    /// only when not following.
    /// </summary>
    void DrawBar(bool again = false)
    {
        var drawn = (_following, _book.NewBelow, _book.Over, _book.LogCount, _book.Cut);
        if (!again && drawn == _drawn) return;
        _drawn = drawn;
        _dot.Fill = Mac.ToneBrush(_following ? Tone.Good : Tone.Warn);
        _status.Text = _book.Bar(_following);
        _jump.Visibility = _following ? Visibility.Collapsed : Visibility.Visible;
        _footer.Text = _book.Footer("Open in Text Editor");
    }

    /// <summary>
    /// Fills realized rows as they come in and marks the event handled. Recycled containers are
    /// skipped.
    /// </summary>
    void Paint(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        if (args.InRecycleQueue || args.Item is not Line line
            || args.ItemContainer.ContentTemplateRoot is not TextBlock t) return;
        PaintRow(t, line);
        args.Handled = true;
    }

    /// <summary>
    /// The first Time characters become a muted run and the rest takes the brush for the line's
    /// kind. An empty line shows one space so the row keeps its height. Headings are semibold, with
    /// 9 pixels above them.
    /// </summary>
    void PaintRow(TextBlock t, Line line)
    {
        t.Inlines.Clear();
        if (line.Time > 0)
            t.Inlines.Add(new Run { Text = line.Text.Substring(0, line.Time), Foreground = _gray });
        var rest = new Run { Text = line.Text.Length == 0 ? " " : line.Text.Substring(line.Time) };
        if (BrushFor(line.Kind) is { } brush) rest.Foreground = brush;
        if (line.Kind == LogKind.Header) rest.FontWeight = FontWeights.SemiBold;
        t.Inlines.Add(rest);
        t.Margin = new Thickness(0, line.Kind == LogKind.Header ? 9 : 0, 0, 0);
    }

    Brush? BrushFor(LogKind kind) => kind switch
    {
        LogKind.Header => _blue,
        LogKind.Bad => _red,
        LogKind.Warn => _orange,
        LogKind.Good => _green,
        LogKind.Quiet => _gray,
        _ => null
    };

    /// <summary>
    /// Rebuilds the brushes from the current theme. Rows painted earlier keep their old brushes
    /// until they are repainted.
    /// </summary>
    void Paint()
    {
        _red = Mac.ForText(Tone.Bad);
        _orange = Mac.ForText(Tone.Warn);
        _green = Mac.ForText(Tone.Good);
        _blue = Mac.ForText(Mac.C("MacAccent"));
        _gray = Mac.ForText(Tone.Off);
        _root.Background = Mac.B("MacWindow");
        _top.Background = Mac.B("MacStroke");
        _bottom.Background = Mac.B("MacStroke");
        _found.Foreground = Mac.ForText(Tone.Off);
        _footer.Foreground = Mac.ForText(Tone.Off);
        PaintCaptionButtons();
    }

    /// <summary>
    /// Realized rows are repainted by index, because ContainerContentChanging doesn't fire again
    /// for them. The view is pinned to the end again, since row heights may change with the theme.
    /// </summary>
    void ThemeChanged(FrameworkElement sender, object args)
    {
        GuardedQueue.Post(DispatcherQueue, () =>
        {
            if (_closed) return;
            Paint();
            DrawBar(true);
            if (_list.ItemsPanelRoot is { } panel)
            {
                foreach (var item in panel.Children.OfType<ListViewItem>())
                {
                    int i = _list.IndexFromContainer(item);
                    if (i >= 0 && i < _lines.Count && item.ContentTemplateRoot is TextBlock t)
                        PaintRow(t, _lines[i]);
                }
            }
            if (_following && _book.Following) ToEnd();
        });
    }

    void AppearanceChanged()
    {
        if (!_closed) _root.RequestedTheme = Ui.Requested(AppState.Current.Settings.Appearance);
    }

    /// <summary>
    /// Enter searches forward and Shift+Enter searches backward.
    /// </summary>
    void FindKey(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter) return;
        e.Handled = true;
        bool back = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift).HasFlag(CoreVirtualKeyStates.Down);
        Find(_find.Text.Trim(), back);
    }

    internal void Find(string words, bool back)
    {
        if (words.Length == 0 || _lines.Count == 0)
        {
            _found.Text = "";
            return;
        }
        int count = _lines.Count;
        int from = _list.SelectedIndex >= 0 ? _list.SelectedIndex : back ? count : -1;
        for (int step = 1; step <= count; step++)
        {
            int i = ((from + (back ? -step : step)) % count + count) % count;
            if (!_lines[i].Text.Contains(words, StringComparison.OrdinalIgnoreCase)) continue;
            _following = false;
            _book.Pause();
            _lost = null;
            _foundUntil = DateTime.UtcNow + Remade;
            _list.SelectedIndex = i;
            _list.ScrollIntoView(_lines[i], ScrollIntoViewAlignment.Default);
            _found.Text = $"Line {i + 1:N0} of {count:N0}";
            DrawBar();
            return;
        }
        _found.Text = "Not found";
    }

    /// <summary>
    /// Copies the selected lines in list order, joined with CRLF. Ranges are sorted by first index
    /// so lines come out in list order. When nothing is selected, the clipboard is left alone.
    /// </summary>
    void Copy()
    {
        var texts = new List<string>();
        foreach (var range in _list.SelectedRanges.OrderBy(r => r.FirstIndex))
            for (int i = range.FirstIndex; i <= range.LastIndex && i < _lines.Count; i++)
                texts.Add(_lines[i].Text);
        if (texts.Count == 0) return;
        var package = new DataPackage();
        package.SetText(string.Join("\r\n", texts));
        Clipboard.SetContent(package);
    }

    /// <summary>
    /// _closed is set first so posted callbacks and timer ticks that still arrive do nothing. Then
    /// timers and followers stop, every handler is removed, the key is freed so Show opens a new
    /// window, and the content is dropped.
    /// </summary>
    void OnClosed(object sender, WindowEventArgs args)
    {
        _closed = true;
        _looks?.Dispose();
        _looks = null;
        _settle?.Dispose();
        _settle = null;
        _follower?.Stop();
        _follower = null;
        foreach (var run in _runs.Values) run.Stop();
        _runs.Clear();
        Closed -= OnClosed;
        _root.ActualThemeChanged -= ThemeChanged;
        AppState.Current.Changed -= AppearanceChanged;
        if (_scroller is not null)
        {
            _scroller.ViewChanged -= Scrolled;
            _scroller.SizeChanged -= ViewSized;
            _scroller.DirectManipulationStarted -= Manipulating;
            _scroller.DirectManipulationCompleted -= Manipulated;
        }
        if (_panel is not null)
        {
            _panel.SizeChanged -= ListSized;
            _panel = null;
        }
        _list.RemoveHandler(UIElement.PointerWheelChangedEvent, _wheel);
        _list.RemoveHandler(UIElement.PointerPressedEvent, _press);
        _list.RemoveHandler(UIElement.PointerMovedEvent, _drag);
        _list.RemoveHandler(UIElement.KeyDownEvent, _keys);
        _list.ContainerContentChanging -= Paint;
        _list.Loaded -= ListLoaded;
        _find.KeyDown -= FindKey;
        Shown.Remove(_key);
        _root.KeyboardAccelerators.Clear();
        _list.KeyboardAccelerators.Clear();
        _list.ItemsSource = null;
        _lines = new ObservableCollection<Line>();
        _root.Children.Clear();
        Content = null;
        Ui.GiveBackMemorySoon();
    }

    /// <summary>
    /// The caption buttons sit on the extended title area, so their colours follow the content
    /// theme, with transparent backgrounds and translucent hover and press fills.
    /// </summary>
    void PaintCaptionButtons()
    {
        bool dark = _root.ActualTheme == ElementTheme.Dark;
        var titleBar = AppWindow.TitleBar;
        var ink = dark ? Colors.White : Colors.Black;
        titleBar.ButtonBackgroundColor = Colors.Transparent;
        titleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
        titleBar.ButtonForegroundColor = ink;
        titleBar.ButtonHoverForegroundColor = ink;
        titleBar.ButtonPressedForegroundColor = ink;
        titleBar.ButtonInactiveForegroundColor = dark
            ? Windows.UI.Color.FromArgb(255, 154, 154, 154)
            : Windows.UI.Color.FromArgb(255, 118, 118, 118);
        titleBar.ButtonHoverBackgroundColor = dark
            ? Windows.UI.Color.FromArgb(24, 255, 255, 255)
            : Windows.UI.Color.FromArgb(16, 0, 0, 0);
        titleBar.ButtonPressedBackgroundColor = dark
            ? Windows.UI.Color.FromArgb(16, 255, 255, 255)
            : Windows.UI.Color.FromArgb(10, 0, 0, 0);
    }

    /// <summary>
    /// Builds an accelerator from a shortcut string parsed by Shortcuts. Invoked marks the key
    /// handled before running act, so the key isn't passed on.
    /// </summary>
    static KeyboardAccelerator Key(string keys, Action act)
    {
        var (key, modifiers) = Shortcuts.Parse(keys)!.Value;
        var accelerator = new KeyboardAccelerator { Key = (VirtualKey)key, Modifiers = (VirtualKeyModifiers)modifiers };
        accelerator.Invoked += (_, args) =>
        {
            args.Handled = true;
            act();
        };
        return accelerator;
    }
}
