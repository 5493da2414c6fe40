/*
 * The main window: a title row with the licence status, the update banners, the sidebar of pages
 * (Core's Shortcuts.Pages, in its sections, which fold) and the page shown beside it. Every page
 * is made once and kept; the one shown is told Shown, the one left Hidden, and the rest are drawn
 * ahead (Warm) while the window is idle. The window's keys come from Shortcuts (the main window's
 * scope). Minimizing holds back page redraws (AppState.SetMinimized), and closing waits for the open
 * Bastions to lock (staying open when one doesn't), then closes the other windows, so the App can
 * quit. Its place is kept by WindowKeeper.
 */
global using IShownPage = NasSync.App.MainWindow.IShownPage;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using NasSync.App.Pages;
using NasSync.Core;
using NasSync.Core.Status;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Windows.Graphics;
using Windows.System;
using WinRT.Interop;

namespace NasSync.App;

/// <summary>
/// The App's one main window, reached through <see cref="App.Window"/>.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// A page the window shows: drawn ahead, then told when it comes into view and when it leaves.
    /// </summary>
    public interface IShownPage
    {
        /// <summary>Draws the page before it is first shown, without following any changes.</summary>
        void Warm();

        /// <summary>The page is now in view: it follows changes and redraws.</summary>
        void Shown();

        /// <summary>The page left view: it stops following changes.</summary>
        void Hidden();
    }

    /// <summary>
    /// The glyph each sidebar page carries (Segoe Fluent Icons).
    /// </summary>
    private static readonly Dictionary<string, string> Glyphs = new()
    {
        ["overview"] = "\uE80F", ["shares"] = "\uE8CE", ["volumes"] = "\uEDA2", ["browser"] = "\uE8B7",
        ["files"] = "\uE895", ["fillspill"] = "\uE753", ["notes"] = "\uE70B", ["bastion"] = "\uE72E",
        ["protect"] = "\uEA18",
    };

    /// <summary>
    /// Keys the code, the tray and the alerts pass that are no sidebar page: the page each stands
    /// for, which shows before its act (<see cref="ShowPage"/>).
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new()
    {
        // The File Browser's "Show in Storage" opens the storage view, which the NAS Mount page holds.
        ["mount"] = "shares",
        // Opens the Drive Mount page and its Add a Drive sheet.
        ["add-drive"] = "volumes",
        ["settings"] = "overview", ["help"] = "overview", ["license"] = "overview",
        ["attention"] = "overview", ["conflicts"] = "overview",
        ["add-share"] = "shares", ["add-pair"] = "files", ["eject-drive"] = "volumes",
        ["bastion-setup"] = "bastion", ["bastion-lock"] = "bastion", ["bastion-unlock"] = "bastion",
    };

    /// <summary>
    /// The acts on a pair a key can name ("resolve:ID"), each on the pair's page: File Sync, or
    /// Notes Sync for the id "notes".
    /// </summary>
    private static readonly Dictionary<string, PairAct> PairActs = new()
    {
        ["resolve"] = PairAct.Resolve, ["review"] = PairAct.Review, ["choose"] = PairAct.Choose,
        ["exclude"] = PairAct.Exclude, ["log"] = PairAct.Log, ["exclusions"] = PairAct.Exclusions,
    };

    [DllImport("user32.dll")] private static extern uint GetDpiForWindow(nint hwnd);

    private readonly Grid _root = new();
    private readonly Grid _titleBar = new() { Height = 40, Padding = new Thickness(14, 0, 140, 0), ColumnSpacing = 10 };
    /// <summary>
    /// The part of the title row that drags the window; the licence status beside it stays clickable.
    /// </summary>
    private readonly Grid _drag = new() { Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
    private readonly Border _license = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly StackPanel _banners = new() { Spacing = 0 };
    private readonly StackPanel _sidebar = new() { Spacing = 2, Padding = new Thickness(10, 6, 10, 10) };
    private readonly Grid _pages = new();
    private readonly Border _pageFrame = new() { BorderThickness = new Thickness(1, 1, 0, 0), CornerRadius = new CornerRadius(8, 0, 0, 0) };
    private readonly Dictionary<string, Page> _made = new();
    private readonly Dictionary<string, Button> _rows = new();
    private string _shown = "";
    private string _licenseKey = "";
    private bool _warming;
    /// <summary>
    /// The open Bastions are locking for the window's close, or have locked and let it go ahead.
    /// </summary>
    private bool _locking, _locked;

    /// <summary>
    /// Builds the window: the title row with the licence status, the update banners, the sidebar
    /// and the place the pages show in.
    /// </summary>
    public MainWindow()
    {
        Title = "NAS Sync";
        Handle = WindowNative.GetWindowHandle(this);
        ExtendsContentIntoTitleBar = true;
        AppWindow.SetIcon(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "NasSync.ico"));

        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _root.RequestedTheme = Ui.Theme;

        // The title row: the name on the left, the licence status on the right.
        _titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _titleBar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var name = Mac.Text("NAS Sync", "MacHeadline");
        name.VerticalAlignment = VerticalAlignment.Center;
        _drag.Children.Add(name);
        Grid.SetColumnSpan(_drag, 2);
        _titleBar.Children.Add(_drag);
        Grid.SetColumn(_license, 2);
        _titleBar.Children.Add(_license);
        _root.Children.Add(_titleBar);
        SetTitleBar(_drag);

        Grid.SetRow(_banners, 1);
        _root.Children.Add(_banners);

        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.Children.Add(new ScrollViewer { Content = _sidebar, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        _pageFrame.Child = _pages;
        Grid.SetColumn(_pageFrame, 1);
        body.Children.Add(_pageFrame);
        Grid.SetRow(body, 2);
        _root.Children.Add(body);
        Content = _root;

        DrawColours();
        DrawSidebar();
        AddKeys();
        DrawLicense();
        DrawBanners();

        new WindowKeeper(this, "main-window.json", 760, 520, () =>
        {
            var dpi = GetDpiForWindow(Handle) / 96.0;
            AppWindow.Resize(new SizeInt32((int)(1120 * dpi), (int)(780 * dpi)));
        });

        AppState.Current.Changed += Changed;
        Updater.Current.Changed += DrawBanners;
        // While the appearance follows the system, Windows' own light or dark is a new theme too.
        _root.ActualThemeChanged += ThemeChanged;
        AppWindow.Changed += (_, e) =>
        {
            if (e.DidPresenterChange || e.DidVisibilityChange)
            {
                AppState.Current.SetMinimized(!AppWindow.IsVisible
                    || AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized });
            }
        };
        Closed += async (_, e) =>
        {
            // The open Bastions lock before the App quits, as before an update's install: the close
            // waits for them, and the window stays open when one doesn't lock.
            if (!_locked && (BastionStore.OpenCount > 0 || BastionStore.AnyBusy))
            {
                e.Handled = true;
                if (!_locking)
                {
                    _locking = true;
                    _locked = await BastionStore.LockForCloseAsync();
                    _locking = false;
                    if (_locked)
                    {
                        Close();
                    }
                }

                return;
            }

            Quit();
        };
    }

    /// <summary>
    /// The native window handle (HWND): the owner of the file choosers and Windows' own dialogs.
    /// </summary>
    public nint Handle { get; }

    /// <summary>
    /// The XAML root that sheets and dialogs over this window attach to; null before it is laid out.
    /// </summary>
    public XamlRoot? Root => _root.XamlRoot;

    /// <summary>
    /// The key of the page shown, or "" before the first.
    /// </summary>
    public string Shown => _shown;

    /// <summary>
    /// Raised after another page has come into view, for the parts that run only while shown.
    /// </summary>
    public event Action? PageSwitched;

    /// <summary>
    /// Shows the page with this key: a sidebar page of <see cref="Shortcuts.Pages"/>, "mount" (the
    /// NAS Mount page), or a key of the tray and the alerts that names an act ("add-drive",
    /// "settings", "bastion-lock:ID", "resolve:ID" and the rest of <see cref="Aliases"/> and
    /// <see cref="PairActs"/>): the page behind the act shows, then the act runs as it does inside
    /// the App. An unknown key shows the overview.
    /// </summary>
    public void ShowPage(string key)
    {
        // An act on one thing names it after a colon: a pair, a Bastion or a drive.
        var (act, id) = key.IndexOf(':') is var colon and >= 0 ? (key[..colon], key[(colon + 1)..]) : (key, "");
        var tag = PairActs.ContainsKey(act) ? (id == "notes" ? "notes" : "files") : Aliases.GetValueOrDefault(act, act);
        if (Page(tag) == null)
        {
            Log.Write("app", "no page to show for \"" + key + "\", so the overview shows");
            tag = "overview";
        }

        if (tag != _shown)
        {
            var page = Page(tag)!;
            if (_shown.Length > 0 && _made.TryGetValue(_shown, out var old))
            {
                (old as IShownPage)?.Hidden();
                old.Visibility = Visibility.Collapsed;
            }

            _shown = tag;
            page.Visibility = Visibility.Visible;
            (page as IShownPage)?.Shown();
            foreach (var (rowTag, row) in _rows)
            {
                row.Background = RowBackground(rowTag);
            }

            PageSwitched?.Invoke();
            WarmTheRest();
        }

        Action? then = act switch
        {
            "add-drive" => () => _ = (Page("volumes") as DriveMountPage)?.AddDriveAsync(),
            "add-share" => () => _ = (Page("shares") as SharesPage)?.AddShareAsync(),
            "add-pair" => () => _ = (Page("files") as FileSyncPage)?.AddPairAsync(),
            "eject-drive" => () => _ = DriveMountPage.EjectAsync(id),
            "settings" => () => SettingsWindow.Open(),
            "help" => () => _ = HelpDialog.ShowAsync(),
            "license" => LicenseUi.EnterKey,
            "attention" => () => _ = AttentionSheet.ShowAsync(AppState.Current.Refresh),
            "conflicts" => () => _ = ConflictsDialog.ShowAsync(),
            "bastion-setup" => () => _ = BastionStore.SetUpAsync(),
            "bastion-lock" => () => _ = BastionStore.Find(id) is { } b ? BastionStore.LockAsync(b) : null,
            "bastion-unlock" => () => _ = BastionStore.Find(id) is { } b ? BastionStore.UnlockAsync(b) : null,
            _ when PairActs.TryGetValue(act, out var pairAct) =>
                () => _ = Resolving.Find(id) is { } p ? Resolving.ActAsync(p, pairAct, AppState.Current.Refresh) : null,
            _ => null,
        };
        if (then == null)
        {
            return;
        }

        // At the start the window isn't laid out yet, and the act's dialogs need its root: the act
        // waits for it.
        if (Root != null)
        {
            then();
            return;
        }

        RoutedEventHandler? loaded = null;
        loaded = (_, _) =>
        {
            _root.Loaded -= loaded;
            then();
        };
        _root.Loaded += loaded;
    }

    /// <summary>
    /// The page for a tag, made (and kept, collapsed) at the first asking, in a scroller when it has
    /// none; null for an unknown tag.
    /// </summary>
    private Page? Page(string tag)
    {
        if (_made.TryGetValue(tag, out var page))
        {
            return page;
        }

        page = tag switch
        {
            "overview" => new OverviewPage(),
            "shares" => new SharesPage(),
            "volumes" => new DriveMountPage(),
            "browser" => new FileBrowserPage(),
            "files" => new FileSyncPage(),
            "fillspill" => new FillSpillPage(),
            "notes" => new NotesSyncPage(),
            "bastion" => new BastionPage(),
            "protect" => new FileProtectionPage(),
            _ => null,
        };
        if (page == null)
        {
            return null;
        }

        // A page that doesn't scroll itself (a bare panel, as Bastion and Notes Sync have) scrolls
        // here, so what doesn't fit the window can still be reached.
        if (page.Content is StackPanel body)
        {
            page.Content = new ScrollViewer { Content = body };
        }

        page.Visibility = Visibility.Collapsed;
        _made[tag] = page;
        _pages.Children.Add(page);
        return page;
    }

    /// <summary>
    /// Makes and draws the pages not yet made, one each time the window is idle, so switching to
    /// them later is quick.
    /// </summary>
    private void WarmTheRest()
    {
        if (_warming)
        {
            return;
        }

        _warming = true;
        Next();

        void Next()
        {
            var tag = Shortcuts.Pages.Select(p => p.Tag).FirstOrDefault(t => !_made.ContainsKey(t));
            if (tag == null)
            {
                return;
            }

            GuardedQueue.Post(DispatcherQueue, Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
            {
                if (Page(tag) is not { } page)
                {
                    return;
                }

                if (page is IShownPage shown && tag != _shown)
                {
                    shown.Warm();
                }

                Next();
            });
        }
    }

    /// <summary>
    /// The sidebar: the pages without a section first, then each section under its heading, which
    /// folds its pages away (remembered by SidebarFolds).
    /// </summary>
    private void DrawSidebar()
    {
        _sidebar.Children.Clear();
        _rows.Clear();
        foreach (var p in Shortcuts.Pages.Where(p => p.Section.Length == 0))
        {
            _sidebar.Children.Add(Row(p));
        }

        foreach (var section in Shortcuts.Sections)
        {
            var folded = SidebarFolds.IsFolded(section);
            var heading = new Button
            {
                Style = Ui.StyleOf("MacSidebarRow"),
                Margin = new Thickness(0, 10, 0, 0),
                Content = Mac.Line(Mac.Secondary(section, "MacCaption"), Mac.Chevron(folded)),
            };
            ToolTipService.SetToolTip(heading, folded ? "Show the " + section + " pages" : "Hide the " + section + " pages");
            heading.Click += (_, _) =>
            {
                SidebarFolds.Set(section, !folded);
                DrawSidebar();
            };
            _sidebar.Children.Add(heading);
            if (folded)
            {
                continue;
            }

            foreach (var p in Shortcuts.Pages.Where(p => p.Section == section))
            {
                _sidebar.Children.Add(Row(p));
            }
        }

        Button Row(SidebarPage p)
        {
            var row = new Button
            {
                Style = Ui.StyleOf("MacSidebarRow"),
                Content = Mac.Line(Mac.Icon(Glyphs.GetValueOrDefault(p.Tag, "\uE8A5"), 15, Mac.B("MacAccent")), Mac.Text(p.Title)),
                Background = RowBackground(p.Tag),
            };
            ToolTipService.SetToolTip(row, Shortcuts.Help(p.Title));
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(row, "Sidebar-" + p.Tag);
            row.Click += (_, _) => ShowPage(p.Tag);
            _rows[p.Tag] = row;
            return row;
        }
    }

    /// <summary>
    /// A sidebar row's plate: the selection gray for the page shown, else clear (but still clickable).
    /// </summary>
    private Brush RowBackground(string tag) =>
        tag == _shown ? Mac.B("MacSidebarSelected") : new SolidColorBrush(Microsoft.UI.Colors.Transparent);

    /// <summary>
    /// The keys of the main window's scope in Shortcuts, each bound to its command.
    /// </summary>
    private void AddKeys()
    {
        _root.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        foreach (var shortcut in Shortcuts.All.Where(s => s.Scope == Shortcuts.Window))
        {
            if (Command(shortcut.Command) is not { } command || Shortcuts.Parse(shortcut.Keys) is not { } keys)
            {
                continue;
            }

            var accelerator = new KeyboardAccelerator
            {
                Key = (VirtualKey)keys.key,
                // Shortcuts' bits (1 Ctrl, 2 Alt, 4 Shift) are VirtualKeyModifiers' own.
                Modifiers = (VirtualKeyModifiers)keys.modifiers,
            };
            accelerator.Invoked += (_, e) =>
            {
                e.Handled = true;
                command();
            };
            _root.KeyboardAccelerators.Add(accelerator);
        }
    }

    /// <summary>
    /// What a main-window command of Shortcuts does; null for one the window doesn't answer.
    /// </summary>
    private Action? Command(string command)
    {
        if (Shortcuts.Pages.FirstOrDefault(p => p.Title == command) is { } page)
        {
            return () => ShowPage(page.Tag);
        }

        return command switch
        {
            "Settings" => () => SettingsWindow.Open(),
            "Refresh" => AppState.Current.Refresh,
            "Help" => () => _ = HelpDialog.ShowAsync(),
            "Close" => Close,
            "Expand All" => () => Folds.SetAll(false),
            "Collapse All" => () => Folds.SetAll(true),
            Shortcuts.MountNow => () => _ = AppState.SendAsync("mount-now"),
            Shortcuts.SyncNow => () => _ = AppState.SendAsync("sync-now"),
            _ => null,
        };
    }

    /// <summary>
    /// Follows the settings (the appearance) and the licence after every status refresh. A new
    /// appearance draws again what was drawn in the old one's colours.
    /// </summary>
    private void Changed()
    {
        var theme = Ui.Theme;
        if (_root.RequestedTheme != theme)
        {
            _root.RequestedTheme = theme;
            Redraw();
        }

        DrawLicense();
    }

    /// <summary>
    /// Windows changed between light and dark: drawn again as for a new appearance, posted to the
    /// window's queue.
    /// </summary>
    private void ThemeChanged(FrameworkElement sender, object args) =>
        GuardedQueue.Post(DispatcherQueue, () => { Redraw(); DrawLicense(); });

    /// <summary>
    /// What was drawn in the old theme's colours, drawn again; the licence status follows on its
    /// next DrawLicense.
    /// </summary>
    private void Redraw()
    {
        DrawColours();
        DrawSidebar();
        DrawBanners();
        _licenseKey = "";
    }

    /// <summary>
    /// The window's background and the page frame, in the appearance's colours.
    /// </summary>
    private void DrawColours()
    {
        _root.Background = Mac.B("MacWindow");
        _pageFrame.Background = Mac.B("MacPage");
        _pageFrame.BorderBrush = Mac.B("MacStroke");
    }

    /// <summary>
    /// The licence status in the title row, drawn again only when it would read differently.
    /// </summary>
    private void DrawLicense()
    {
        var key = LicenseUi.StatusKey(AppState.Current.License);
        if (key == _licenseKey)
        {
            return;
        }

        _licenseKey = key;
        _license.Child = LicenseUi.TitleStatus();
    }

    /// <summary>
    /// The update banners: an update to install (or to renew for), the update site blocked, or the
    /// update just made.
    /// </summary>
    private void DrawBanners()
    {
        var u = Updater.Current;
        _banners.Children.Clear();
        if (u.ShowBanner && u.NewVersion is { } version)
        {
            var busy = u.Progress is not null;
            _banners.Children.Add(Banner(Ui.Blue, "\uE896",
                busy ? u.Message : "NAS Sync " + version + " is available." + (u.Message.Length > 0 ? " " + u.Message : ""),
                // A release past the licence's updates is had by renewing them first, as in the Support tab of Settings.
                u.NeedsRenewal
                    ? Mac.Button("Renew to Get " + version, LicenseUi.RenewUpdates, "MacProminentButton", !busy)
                    : Mac.Button("Install Update", () => _ = u.InstallAsync(), "MacProminentButton", !busy),
                Mac.Button("Later", u.Later, "MacButton", !busy),
                Mac.Button("Skip This Version", u.Skip, "MacButton", !busy)));
        }
        else if (u.ShowSiteBlockedBanner)
        {
            _banners.Children.Add(Banner(Ui.Orange, "\uE7BA", Updater.SiteBlockedText,
                Mac.Button("Help", () => _ = u.ShowSiteBlockedHelpAsync(), "MacButton"),
                Mac.Button("Hide", u.HideSiteBlocked, "MacButton")));
        }

        if (u.UpdatedTo is { } to)
        {
            _banners.Children.Add(Banner(Ui.Green, "\uE73E", "NAS Sync was updated to " + to + ".",
                Mac.Button("What's New", () => _ = WhatsNewSheet.OpenAsync(), "MacButton"),
                Mac.Button("Close", u.CloseUpdated, "MacButton")));
        }

        static UIElement Banner(Windows.UI.Color tint, string glyph, string words, params UIElement[] buttons)
        {
            var grid = new Grid { ColumnSpacing = 10, Padding = new Thickness(14, 8, 14, 8), Background = Mac.Tint(tint, 0.12) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(Mac.Icon(glyph, 16, new SolidColorBrush(tint)));
            var text = Mac.Text(words, "MacCallout", null, true);
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            foreach (var b in buttons)
            {
                row.Children.Add(b);
            }

            Grid.SetColumn(row, 2);
            grid.Children.Add(row);
            return grid;
        }
    }

    /// <summary>
    /// The window is closing, its Bastions locked: the page shown lets go, and the other windows
    /// close with it, so the App can quit.
    /// </summary>
    private void Quit()
    {
        if (_made.GetValueOrDefault(_shown) is IShownPage page)
        {
            page.Hidden();
        }

        AppState.Current.Changed -= Changed;
        Updater.Current.Changed -= DrawBanners;
        _root.ActualThemeChanged -= ThemeChanged;
        AppState.Current.Stop();
        LogWindow.CloseAll();
        SettingsWindow.CloseIfOpen();
    }
}
