/*
 * Keeps one shared, case-insensitive set of the hosts this PC reaches through Tailscale right now,
 * and builds the UI pieces that show or act on that answer. Watch and Ask decide which hosts are
 * tested. Refresh runs the test on the thread pool, folds requests that overlap a running test
 * into one re-run, and raises Changed only when the set really differs, so listeners rebuild once
 * per new answer. Capsule and WithTailnet build the badge and the device picker beside an address
 * box. ShowAsync opens a Sheet dialog that runs its own setup check, redraws its whole panel from
 * the result and then calls Refresh, so the badges agree with what the dialog found.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using NasSync.App;
using NasSync.Core;
using NasSync.Core.Nas;
using Windows.UI.Text;

namespace NasSync.App.Pages;

/// <summary>
/// Owns everything NAS Sync can say about reaching a NAS from outside its
/// home network (Tailscale setups where the NAS sits at a different address
/// than it does at home). Only one network test runs at a time no matter how
/// many places watch it, so strip badges, the address row and the shares
/// table share one answer.
/// Changed fires whenever that answer changes, on the UI thread.
/// </summary>
internal static class AwayFromHome
{
    /// <summary>Fluent "globe" in Segoe Fluent Icons, the glyph this section is marked with.</summary>
    public const string Globe = "\uE774";

    /// <summary>What the section links to when Tailscale isn't installed.</summary>
    public const string Download = "https://tailscale.com/download/windows";

    /// <summary>What the section links to for making a NAS reachable at its home address.</summary>
    public const string Guide = "https://tailscale.com/kb/1019/subnets";

    /// <summary>Fires on the UI thread when the hosts reached through Tailscale change.</summary>
    public static event System.Action? Changed;

    /// <summary>Whether mounts of this address go through Tailscale right now.</summary>
    public static bool IsVia(string host) =>
        host.Trim().Length > 0 && _via.Contains(host.Trim());

    /// <summary>All the answers in one comparable string, so a change elsewhere can be met with a rebuild.</summary>
    public static string Key => string.Join(",", _via.Order(StringComparer.OrdinalIgnoreCase));

    // ---------------------------------------------------------------- the test

    private static HashSet<string> _via = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The full list the test walks: the page's hosts plus the main NAS, added only when it is set
    /// and not already among them.
    /// </summary>
    private static List<string> _hosts = [];
    /// <summary>
    /// Kept apart from _hosts so that Ask can rebuild the tested list around a new main NAS without
    /// losing the page's names.
    /// </summary>
    private static List<string> _pageHosts = [];
    /// <summary>
    /// Trimmed main NAS host; an empty string means no main NAS is added to the test.
    /// </summary>
    private static string _main = "";
    /// <summary>
    /// _asking is true while a test runs. _again records that one or more requests came in
    /// meanwhile, so exactly one re-run follows however many arrived.
    /// </summary>
    private static bool _asking;
    private static bool _again;
    /// <summary>
    /// Captured from the first caller of Watch. Its being non-null also marks that the
    /// network-change handlers are already subscribed.
    /// </summary>
    private static DispatcherQueue? _queue;

    /// <summary>
    /// Names this page checks (the main NAS is added to them). Starts the
    /// background watch the first time; every later call replaces the names
    /// and asks again.
    /// </summary>
    public static void Watch(IEnumerable<string> hosts)
    {
        // Trims, drops blanks and removes case-insensitive duplicates, so [" nas ", "NAS", ""]
        // becomes ["nas"].
        _pageHosts = hosts.Select(h => h.Trim()).Where(h => h.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Given page hosts ["nas", "backup"], a main of "NAS" leaves two hosts and a main of
        // "media" makes three. The ToList copy keeps _hosts from being the same list object as
        // _pageHosts.
        _hosts = _main.Length > 0 && !_pageHosts.Contains(_main, StringComparer.OrdinalIgnoreCase)
            ? [.._pageHosts, _main]
            : _pageHosts.ToList();
        // Runs only on the first call: this captures the calling thread's dispatcher queue and
        // hooks network changes once for the life of the process.
        if (_queue is null)
        {
            _queue = DispatcherQueue.GetForCurrentThread();
            var queue = _queue;
            // The handlers are attached from a thread-pool thread. Nothing in this class ever
            // detaches them.
            Task.Run(() =>
            {
                // Re-ask when the network under us changes, so the answers catch up.
                System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += (_, _) => GuardedQueue.Post(queue, Refresh);
                System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += (_, _) => GuardedQueue.Post(queue, Refresh);
            });
        }
        // Every call re-tests, even when the host list is unchanged.
        Refresh();
    }

    /// <summary>
    /// Sets the main NAS, which is checked along with the page's names; a
    /// no-op when it hasn't changed.
    /// </summary>
    public static void Ask(string host)
    {
        // A null host is treated as empty, so passing null or blank removes the main NAS from the
        // tested list.
        var h = (host ?? "").Trim();
        // The comparison ignores case, so switching from "nas" to "NAS" starts no new test.
        if (string.Equals(h, _main, System.StringComparison.OrdinalIgnoreCase)) return;
        _main = h;
        // Rebuilds _hosts from the saved page hosts with the new main NAS, then re-tests.
        Watch(_pageHosts);
    }

    /// <summary>Runs the network test if one isn't already running, then re-publishes the answers.</summary>
    public static void Refresh() => _ = RefreshAsync();

    /// <summary>
    /// Asks Tailscale.WayTo about each host on the thread pool and publishes the subset whose way
    /// is via Tailscale.
    /// </summary>
    private static async Task RefreshAsync()
    {
        // Return to the caller first; requests that arrive while a test runs
        // are folded into one re-run below.
        await Task.Yield();

        if (_hosts.Count == 0)
        {
            // Nothing to check: settle as "not via Tailscale", and report the
            // settling if it changes anything.
            Set([]);
            return;
        }
        // A request during a running test only flags a re-run and returns at once.
        if (_asking) { _again = true; return; }
        _asking = true;
        // Snapshot, so a Watch that replaces _hosts mid-test can't change the list this run is
        // walking; that Watch's own Refresh sets _again instead.
        var hosts = _hosts.ToList();
        try
        {
            // The await resumes on the caller's context, so Set and the Changed event it may raise
            // run there.
            Set(await Task.Run(() => hosts.Where(h => Tailscale.WayTo(h).ViaTailscale).ToList()));
        }
        finally { _asking = false; }
        // For example, three Refresh calls during one test lead to a single follow-up run that
        // uses the latest _hosts.
        if (_again) { _again = false; await RefreshAsync(); }
    }

    /// <summary>
    /// Compares as case-insensitive sets, so ["NAS"] against a current {"nas"} raises nothing. The
    /// set is replaced rather than edited, so IsVia and Key see either the old answer or the new
    /// one.
    /// </summary>
    private static void Set(List<string> now)
    {
        var set = new HashSet<string>(now, StringComparer.OrdinalIgnoreCase);
        if (set.SetEquals(_via)) return;
        _via = set;
        Changed?.Invoke();
    }

    // ---------------------------------------------------------------- installed

    /// <summary>
    /// Tailscale's own GUI exe if this PC has it.
    /// </summary>
    public static string? AppPath()
    {
        // Program Files can resolve to the 32-bit folder in a 32-bit process, while ProgramW6432
        // names the 64-bit one. Both are tried and the first existing exe wins.
        foreach (var folder in new[]
        {
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles),
            System.Environment.GetEnvironmentVariable("ProgramW6432"),
        })
        {
            // The environment variable may be unset, so that folder is skipped.
            if (string.IsNullOrEmpty(folder)) continue;
            var path = System.IO.Path.Combine(folder, "Tailscale", "tailscale-ipn.exe");
            if (System.IO.File.Exists(path)) return path;
        }
        return null;
    }

    /// <summary>
    /// Fire and forget: whether the launch succeeded is never checked.
    /// </summary>
    private static void Open(string url) => _ = Windows.System.Launcher.LaunchUriAsync(new System.Uri(url));

    private static void Start(string exe)
    {
        // Starts the exe through the shell and disposes only the Process handle; the app keeps
        // running. A failure to start is logged, not thrown.
        try { using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = true }); }
        catch (System.Exception ex) when (ex is System.ComponentModel.Win32Exception or System.InvalidOperationException)
        { Log.Write("app", $"Tailscale didn't open: {ex.Message}"); }
    }

    // ------------------------------------------------------------ buttons

    public static Button Small(Button b)
    {
        // Shrinks padding, height, corners and font so the button fits inside a checklist row. It
        // returns the same button so calls can be chained.
        b.Padding = new Thickness(9, 1, 9, 2);
        b.MinHeight = 20;
        b.CornerRadius = new CornerRadius(5);
        b.FontSize = 12;
        return b;
    }

    /// <summary>
    /// The badge shown on a NAS the network test says is reached through
    /// Tailscale: a teal capsule that opens the setup checklist.
    /// </summary>
    public static Button Capsule(string host)
    {
        // The badge's caption is a fixed 12-point medium-weight label on a teal tint of 0.18.
        var label = Mac.Text("via Tailscale", "MacCaption", null, false, FontWeights.Medium);
        Mac.Size(label, 12);
        var b = new Button
        {
            Style = Ui.StyleOf("MacBareButton"),
            VerticalAlignment = VerticalAlignment.Center,
            Content = Mac.AsCapsule(new Border
            {
                Background = Mac.Tint(Mac.C("MacTeal"), 0.18),
                Padding = new Thickness(6, 1, 6, 1),
                VerticalAlignment = VerticalAlignment.Center,
                Child = label,
            }),
        };
        ToolTipService.SetToolTip(b, $"This PC reaches {host} through Tailscale right now. Click to check the setup.");
        AutomationProperties.SetName(b, $"via Tailscale: check the setup for {host}");
        AutomationProperties.SetAutomationId(b, "ViaTailscale-" + host);
        // The click opens the checklist for this host; the dialog's task is discarded.
        b.Click += (_, _) => _ = ShowAsync(host);
        // Marks the tap handled so that elements the badge sits inside don't also act on it.
        b.Tapped += (_, e) => e.Handled = true;
        return b;
    }

    /// <summary>
    /// A connection address box with a globe button beside it that lists this
    /// tailnet's devices; picking one fills the box with its Tailscale address.
    /// The button stays hidden until there is something to list.
    /// </summary>
    public static StackPanel WithTailnet(TextBox address)
    {
        // The address box goes first and the globe button after it. The button starts collapsed
        // and only the async Show below can reveal it.
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        panel.Children.Add(address);
        var menu = Mac.Menu();
        var b = new Button
        {
            Style = Ui.StyleOf("MacPlainButton"),
            Content = new FontIcon { Glyph = Globe, FontSize = 14 },
            Flyout = menu,
            Width = 24, Height = 24, Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
        };
        ToolTipService.SetToolTip(b, "Your Tailscale devices: pick a NAS that runs Tailscale itself to use its Tailscale address");
        AutomationProperties.SetName(b, "Your Tailscale devices");
        AutomationProperties.SetAutomationId(b, "TailnetDevices");
        panel.Children.Add(b);
        // Not awaited: the panel is returned at once and the button appears later, if at all.
        _ = Show();
        return panel;

        async Task Show()
        {
            // Status is asked of the CLI only when Tunnel() returns something. A null at any step
            // leaves status null and the button hidden, and the whole chain runs off the UI
            // thread.
            var status = await Task.Run(() => Tailscale.Tunnel() is null ? null : Tailscale.RunTool("status", "--json") is {} json ? Tailscale.ParseStatus(json) : null);
            if (status is null) return;
            // Devices with an empty Tailscale address are dropped. If none remain, the menu stays
            // empty and hidden.
            var named = status.Peers.Select(d => (Device: d, Address: status.Address(d))).Where(x => x.Address.Length > 0).ToList();
            if (named.Count == 0) return;
            // A disabled first item serves as the menu's heading.
            menu.Items.Add(new MenuFlyoutItem { Text = "Your Tailscale devices", IsEnabled = false });
            foreach (var (Device, Address) in named)
                menu.Items.Add(Mac.Item($"{Device.Label}  ·  {Address}{(Device.Online ? "" : " (offline)")}", () => address.Text = Address));
            b.Visibility = Visibility.Visible;
        }
    }

    // ---------------------------------------------------------- the checklist

    /// <summary>
    /// Opens the full setup view for a NAS: status, every check, the
    /// explanation and the steps that remain. One dialog serves the main NAS
    /// and mounts alike; its picker lists every configured NAS.
    /// </summary>
    public static async Task ShowAsync(string host)
    {
        // Nothing opens for a blank host or when there is no dialog root to attach to.
        host = host.Trim();
        if (host.Length == 0 || Ui.DialogRoot is null) return;
        var settings = AppState.Current.Settings.Nas;
        var hosts = settings.All().Select(n => n.Host).ToList();
        // A host that matches no configured NAS under SameHost is put first, so the picker still
        // offers it.
        if (!hosts.Any(h => NasSettings.SameHost(h, host))) hosts.Insert(0, host);
        // The trimmed main host is passed so the sheet can word its advice for the main NAS
        // differently from a mount.
        await new Sheet(host, hosts, settings.Host.Trim()).ShowAsync();
    }

    /// <summary>
    /// Holds one open dialog's state: the host in view, the last check result and a round counter
    /// that lets stale results be dropped.
    /// </summary>
    private sealed class Sheet
    {
        private readonly List<string> _hosts;
        private readonly string _main;
        private readonly ContentDialog _dialog;
        private readonly StackPanel _panel = new() { Spacing = 16, Width = 460 + 32 };
        /// <summary>
        /// Incremented at the start of every run. A result whose round no longer matches is
        /// ignored.
        /// </summary>
        private int _round;
        private string _host;
        /// <summary>
        /// Null until the first check finishes; until then Fill shows only the header and the facts
        /// box.
        /// </summary>
        private Tailscale.Check? _c;
        private string? _app;
        private bool _tool;
        private bool _checking;
        /// <summary>
        /// Set false when the dialog closes, so a check that finishes afterwards changes nothing.
        /// </summary>
        private bool _open = true;
        private enum State { Done, Todo, Unknown }
        private sealed record Item(State State, string Title, string Detail = "", (string, Action)? Button = null);

        public Sheet(string host, List<string> hosts, string main)
        {
            _hosts = hosts;
            // Prefers the configured spelling of a matching host over the one passed in.
            _host = hosts.FirstOrDefault(h => NasSettings.SameHost(h, host)) ?? host;
            _main = main;
            _dialog = new ContentDialog
            {
                Content = new ScrollViewer { Content = _panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
                PrimaryButtonText = "Done", SecondaryButtonText = "Check Again",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = Ui.DialogRoot, RequestedTheme = Ui.Theme,
            };
            // Raises the dialog's ContentDialogMaxWidth resource to 541, wider than the 492-wide
            // panel.
            _dialog.Resources["ContentDialogMaxWidth"] = 481d + 60;
            AutomationProperties.SetName(_dialog, "Remote Access with Tailscale");
            // Each click starts a new round, so an unfinished earlier run is dropped when its
            // result arrives.
            _dialog.SecondaryButtonClick += (d, a) => { a.Cancel = true; _ = RunAsync(); };   // checks again, so it stays open
            _dialog.Closed += (_, _) => _open = false;
        }

        public async Task ShowAsync()
        {
            var guide = Mac.Button("Tailscale's Guide", () => Open(Guide), "MacLargeButton", true, "Tailscale's own steps for sharing a home network (subnet routers)");
            AutomationProperties.SetAutomationId(guide, "TailscaleGuide");
            Ui.Look(_dialog, true, false, default, false, null, guide, Ui.Area(24, 18), Ui.Command(24), null, null);
            _dialog.PrimaryButtonStyle = Ui.StyleOf("MacLargeProminentButton");
            _dialog.SecondaryButtonStyle = Ui.StyleOf("MacLargeButton");
            // Started before awaiting, because the dialog's ShowAsync completes only when it
            // closes. The first Fill shows the spinner.
            _ = RunAsync();
            await _dialog.ShowAsync();
        }

        private async Task RunAsync()
        {
            // The round is captured before any await so it can be compared when the check returns.
            var round = ++_round;
            // While checking, the facts box shows a spinner and Check Again is disabled.
            _checking = true;
            Fill();
            // A copy, so a Pick during the check doesn't change which host this run reports on.
            var host = _host;
            var c = await Task.Run(() => Tailscale.CheckSetup(host, true));
            // If the user picks another NAS mid-check, round 1's result arrives while _round is 2
            // and is dropped. _checking then stays true until round 2 finishes.
            if (round != _round || !_open) return;        // a restart, or it's gone
            // Install state is read again every run, so installing Tailscale and pressing Check
            // Again updates the first rows.
            _app = AwayFromHome.AppPath();
            _tool = Tailscale.ToolPath() is not null;
            _c = c;
            _checking = false;
            Fill();
            // This refreshes the shared test, not just this dialog.
            Refresh();                                   // the strip badges and the rest catch up
        }

        /// <summary>Switches to another NAS and checks it.</summary>
        private void Pick(string host)
        {
            // The ordinal check works because the picker hands back strings taken from _hosts
            // itself.
            if (host != _host) { _host = host; _ = RunAsync(); }
        }

        /// <summary>The app or its CLI is on this PC.</summary>
        private bool Installed => _app is not null || _tool;

        /// <summary>The subnet the NAS sits in, from the readings this run.</summary>
        private string Network => _c?.IPv4 is { } a ? Tailscale.HomeNetwork(a) ?? "your home network" : "your home network";

        // ----------------------------------------------------------------- skin

        private void Fill()
        {
            // The whole panel is rebuilt from the fields on every call: once as a check starts and
            // once as it ends.
            _panel.Children.Clear();
            var globe = new FontIcon { Glyph = Globe, FontSize = 24, Foreground = new SolidColorBrush(Colors.White), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            _panel.Children.Add(PairParts.Head(PairParts.Badge(globe, Mac.C("MacTeal")), "Remote Access with Tailscale", "Reach your NAS from anywhere at the address it has at home, so its shares mount just as they do there.", true));
            _panel.Children.Add(Facts());
            if (_c is { } c)
            {
                var list = new StackPanel { Spacing = 10 };
                foreach (var item in Items(c)) list.Children.Add(Row(item));
                _panel.Children.Add(list);
                // A name only the home network knows outranks everything else. Only then does
                // Ready get the approval callout; otherwise the remaining steps are listed.
                if (c.HomeOnlyName)
                    _panel.Children.Add(Callout(true, NasSettings.SameHost(_host, _main)
                        ? $"{_host} is a name only your home network knows, so it can't be found outside it. In Settings, NAS, change the main NAS's address to {c.IPv4 ?? "its IP address"}."
                        : $"{_host} is a name only your home network knows, so it can't be found outside it. Add its shares again by its IP address ({c.IPv4 ?? "shown in your router"}) with + on the NAS Mount page."));
                else if (c.Ready)
                    _panel.Children.Add(Callout(false, $"Ready. Outside your home network, this PC reaches {_host} through Tailscale whenever Tailscale is connected. NAS Sync mounts its shares the same way everywhere."));
                else
                    _panel.Children.Add(StepList(Steps(c)));
            }
            _dialog.IsSecondaryButtonEnabled = !_checking;
        }

        /// <summary>Which NAS and address are in question, and the answer right now.</summary>
        private Border Facts()
        {
            var g = new Grid { ColumnSpacing = 12, RowSpacing = 8 };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            void Place(FrameworkElement e, int row, int column) { e.VerticalAlignment = VerticalAlignment.Center; Grid.SetRow(e, row); Grid.SetColumn(e, column); g.Children.Add(e); }

            var which = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            // The picker appears only when there is more than one NAS to choose from. Each entry
            // marks the current host and calls Pick.
            if (_hosts.Count > 1) which.Children.Add(Mac.PopUp(_host, _hosts.Select(h => (h, h == _host, (Action)(() => Pick(h)))), "AwayFromHomeNas", "The NAS to check", double.NaN));
            else which.Children.Add(Mac.Text(_host, "MacBody", null, false, FontWeights.Medium));
            // The address is shown beside the host only when it differs from the host string,
            // which is the case when the host is a name.
            if (_c?.IPv4 is { } address && address != _host) { var addr = Mac.Secondary(address); addr.VerticalAlignment = VerticalAlignment.Center; which.Children.Add(addr); }
            Place(Mac.Secondary("NAS"), 0, 0);
            Place(which, 0, 1);

            Place(Mac.Secondary("Right now"), 1, 0);
            if (_checking)
            {
                var info = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
                info.Children.Add(Mac.Spinner(14));
                info.Children.Add(Mac.Secondary("Checking…"));
                Place(info, 1, 1);
            }
            else
            {
                var now = Mac.Text(Now(), "MacBody", fontWeight: FontWeights.Medium);
                AutomationProperties.SetAutomationId(now, "AwayFromHomeNow");
                Place(now, 1, 1);
            }
            return new Border { Background = Mac.Wash(0.05), CornerRadius = new CornerRadius(10), Padding = new Thickness(14), Child = g };
        }

        private string Now()
        {
            var c = _c;
            // Empty until a check exists. Through Tailscale, an unknown Reachable still reads as
            // reached, but Direct needs Reachable to be true. Any other kind falls to "can't be
            // found".
            return c is null ? "" : c.Way.Kind switch
            {
                Tailscale.WayKind.Tailscale => (c.Reachable == false ? "Through Tailscale, but the NAS isn't answering" : "Reached through Tailscale"),
                Tailscale.WayKind.Network => c.Reachable == true ? "Reached directly, over this PC's network" : "Not reachable from this network",
                Tailscale.WayKind.NoRoute => "No network this PC is on goes there",
                _ => $"{_host} can't be found from this network",
            };
        }

        private List<Item> Items(Tailscale.Check c)
        {
            var items = new List<Item>();
            // Rows run in order: installed, connected, then either the tailnet-host row alone or
            // the sharer row and the subnets row.
            if (Installed)
            {
                items.Add(new Item(State.Done, "Tailscale is on this PC"));
                items.Add(c.Connected
                    ? new Item(State.Done, "Tailscale is connected")
                    : new Item(State.Todo, "Tailscale isn't connected", "Open Tailscale and sign in, or turn it on in its menu.",
                        _app is { } app ? ("Open Tailscale", () => Start(app)) : null));
            }
            else
            {
                items.Add(new Item(State.Todo, "Tailscale isn't on this PC", "It's free for personal use. Install it, then sign in.",
                    ("Get Tailscale", () => Open(Download))));
            }
            // When the NAS is itself on the tailnet, the sharer and subnet rows don't apply and
            // are left out.
            if (c.TailnetHost)
            {
                items.Add(new Item(State.Done, $"{_host} is on your tailnet itself", "This PC reaches it wherever Tailscale is connected."));
                return items;
            }
            if (c.Sharer is { } sharer)
                items.Add(sharer.Online
                    ? new Item(State.Done, $"{sharer.Label} shares your home network", Network)
                    : new Item(State.Todo, $"{sharer.Label} shares your home network, but it's offline", $"{Network}. Outside your home network, the NAS answers only while {sharer.Label} is on and connected."));
            else if (c.Status is not null)
                items.Add(new Item(State.Todo, "No device shares your home network yet", $"A device at home shares {Network} with your tailnet: see the steps below."));
            else
                items.Add(new Item(State.Unknown, "A device at home shares your home network",
                    Installed && !c.Connected ? "NAS Sync can check this once Tailscale is connected." : "Tailscale's admin console lists it under Machines, with a Subnets badge."));
            // RouteAll is three-way: null means it couldn't be read, so that row is shown as
            // unknown rather than done or to do.
            items.Add(c.RouteAll switch
            {
                true => new Item(State.Done, "This PC uses Tailscale subnets"),
                false => new Item(State.Todo, "This PC doesn't use Tailscale subnets", "In Tailscale's menu, turn on Use Tailscale subnets."),
                null => new Item(State.Unknown, "This PC uses Tailscale subnets", "In Tailscale's menu, Use Tailscale subnets should be on."),
            });
            return items;
        }

        private List<string> Steps(Tailscale.Check c)
        {
            // Steps appear only when the check is neither Ready nor a home-only name. A NAS on the
            // tailnet needs just a sign-in, and any other NAS gets the four subnet-router steps.
            if (!c.TailnetHost)
                return ["Install Tailscale on this PC, and on a device that stays on at home. The NAS can be that device if it runs Tailscale (Synology, QNAP, TrueNAS and Unraid offer it).",
                        $"On that device, share your home network ({Network}) with your tailnet as a subnet route.",
                        "In Tailscale's admin console, approve the route: Machines, the device's menu, Edit route settings.",
                        "On this PC, turn on Use Tailscale subnets in Tailscale's menu."];
            return ["Open Tailscale on this PC and sign in to the tailnet the NAS is on."];
        }

        private static Grid Row(Item i)
        {
            var g = new Grid { ColumnSpacing = 10 };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            FrameworkElement mark = i.State switch
            {
                State.Done => Mac.Symbol("checkmark.circle.fill", 14, Mac.B("MacGreen")),
                State.Todo => Disc(13, Mac.ToneBrush(Tone.Warn)),
                _ => Mac.Icon("\uE9CE", 13, Mac.B("MacSecondaryText")),
            };
            mark.VerticalAlignment = VerticalAlignment.Top; mark.Margin = new Thickness(0, 2, 0, 0);
            g.Children.Add(mark);

            var texts = new StackPanel { Spacing = 2 };
            texts.Children.Add(Mac.Text(i.Title, "MacBody", fontWeight: FontWeights.Medium));
            if (i.Detail.Length > 0) texts.Children.Add(Mac.Secondary(i.Detail, "MacCallout", true));
            Grid.SetColumn(texts, 1);
            g.Children.Add(texts);

            // The third column is filled only for items that carry a button.
            if (i.Button is (var name, var action))
            {
                var b = Small(Mac.Button(name, action, "MacButton"));
                b.VerticalAlignment = VerticalAlignment.Top;
                // Spaces are removed from the id, so "Open Tailscale" becomes
                // "AwayFromHome-OpenTailscale".
                AutomationProperties.SetAutomationId(b, "AwayFromHome-" + name.Replace(" ", ""));
                Grid.SetColumn(b, 2);
                g.Children.Add(b);
            }
            // Screen readers get the title and detail as one name for the row.
            AutomationProperties.SetName(g, i.Detail.Length > 0 ? $"{i.Title}. {i.Detail}" : i.Title);
            return g;
        }

        /// <summary>A round caution mark: a white exclamation point on a disc of the given fill.</summary>
        private static Canvas Disc(double size, Brush fill)
        {
            var layer = new Canvas { Width = size, Height = size };
            layer.Children.Add(new Ellipse { Width = size, Height = size, Fill = fill });
            // For size 13: bar width is max(1.5, 1.69) = 1.69 and shaft height 4.94, placed at top
            // 2.6 and centred at left 5.655. The dot is max(1.6, 1.95) = 1.95 wide at top 8.58.
            // The minimums keep both parts visible on very small discs.
            var barWidth = Math.Max(1.5, size * 0.13);
            var shaft = new Rectangle { Width = barWidth, Height = size * 0.38, RadiusX = barWidth / 2, RadiusY = barWidth / 2, Fill = new SolidColorBrush(Colors.White) };
            Canvas.SetLeft(shaft, (size - barWidth) / 2); Canvas.SetTop(shaft, size * 0.2);
            layer.Children.Add(shaft);
            var head = Math.Max(1.6, size * 0.15);
            var dot = new Ellipse { Width = head, Height = head, Fill = new SolidColorBrush(Colors.White) };
            Canvas.SetLeft(dot, (size - head) / 2); Canvas.SetTop(dot, size * 0.66);
            layer.Children.Add(dot);
            return layer;
        }

        /// <summary>The worded answer under the checklist: a caution or the approval.</summary>
        private static Border Callout(bool warning, string text)
        {
            var g = new Grid { ColumnSpacing = 8 };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Warnings are orange with a triangle and approvals green with a seal. The box behind
            // them is the same colour at 0.12 tint.
            var colour = Mac.C(warning ? "MacOrange" : "MacGreen");
            var mark = Mac.Symbol(warning ? "exclamationmark.triangle.fill" : "checkmark.seal", 13, new SolidColorBrush(colour));
            mark.VerticalAlignment = VerticalAlignment.Top; mark.Margin = new Thickness(0, 1, 0, 0);
            g.Children.Add(mark);
            var line = Mac.Text(text, "MacCallout");
            Grid.SetColumn(line, 1);
            g.Children.Add(line);
            var box = new Border { Background = Mac.Tint(colour, 0.12), CornerRadius = new CornerRadius(10), Padding = new Thickness(12), Child = g };
            // Tests can tell the warning from the approval by automation id.
            AutomationProperties.SetAutomationId(box, warning ? "AwayFromHomeWarning" : "AwayFromHomeReady");
            return box;
        }

        private static StackPanel StepList(List<string> steps)
        {
            var panel = new StackPanel { Spacing = 10 };
            panel.Children.Add(Mac.Text("Set it up once", "MacCallout", null, false, FontWeights.SemiBold));
            // Steps are numbered from 1 in teal 22-pixel circles, with the number formatted for
            // the current culture.
            for (var i = 0; i < steps.Count; i++)
            {
                var g = new Grid { ColumnSpacing = 10 };
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                g.Children.Add(new Border
                {
                    Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
                    Background = new SolidColorBrush(Mac.C("MacTeal")),
                    VerticalAlignment = VerticalAlignment.Top,
                    Child = new TextBlock { Text = (i + 1).ToString(System.Globalization.CultureInfo.CurrentCulture), FontWeight = FontWeights.Bold, FontSize = 12, Foreground = new SolidColorBrush(Colors.White), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                });
                var text = Mac.Text(steps[i]);
                // The 3-pixel top margin lines the first text line up with the number circle.
                text.Margin = new Thickness(0, 3, 0, 0);
                Grid.SetColumn(text, 1);
                g.Children.Add(text);
                panel.Children.Add(g);
            }
            return panel;
        }
    }
}
