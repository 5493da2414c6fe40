/*
 * Builds the NAS Mount page: a card of shares grouped by host, showing mount state, free space and
 * a menu for each share, with storage cards drawn below it. Show builds a text key from settings,
 * agent status, the message, busy shares and remote-access state, and rebuilds Body only when that
 * key changes; otherwise it only refreshes live labels. Shown subscribes to app-wide change events
 * and starts a one-minute timer, and Hidden undoes both, so the two must alternate. Each user
 * action edits settings through AppState.Current.ChangeAsync, sends a command with
 * AppState.SendAsync, posts a message through Tell, and then calls Refresh after a short pause.
 */
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using NasSync.Core;
using NasSync.Core.Agent;
using NasSync.Core.Nas;
using NasSync.Core.Status;
using NasSync.Core.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;
using ShareState = NasSync.Core.Nas.ShareState;

namespace NasSync.App.Pages;

public sealed partial class SharesPage : Page, IShownPage
{
    /// <summary>
    /// These two names group live labels with LiveWords. Show and ShowStorage each forget their own
    /// group before a rebuild and only refresh it when nothing changed, so the labels of the mount
    /// card and the storage cards are tracked apart.
    /// </summary>
    private const string Clock = "NAS Mount";
    private const string StorageClock = "NAS Mount: Storage";

    /// <summary>The line under "NAS Mount": which NAS the shares are on.</summary>
    private static string Subtitle(NasSettings nas)
    {
        // The count picks the wording. With hosts A, B and C the third arm gives "Shares on A and
        // 2 more NAS". The host named is always the first in All()'s order.
        var all = nas.All();
        return all.Count switch
        {
            0 => "No NAS yet: add one with +",
            1 => "Shares on " + all[0].Host,
            var count => $"Shares on {all[0].Host} and {count - 1} more NAS",
        };
    }

    /// <summary>
    /// The message is static, so one posted while the page is hidden still shows on the next draw.
    /// It is part of Show's key, so any change to it forces the card to rebuild.
    /// </summary>
    private static string _message = "";

    /// <summary>
    /// Raised by Tell. An instance hooks its Redraw to it in Shown and unhooks it in Hidden, so
    /// only a page that is showing redraws at once.
    /// </summary>
    private static event Action? Told;

    /// <summary>
    /// Sets the card's message from anywhere in the app; an empty string clears it. Listeners run
    /// synchronously on the caller's thread, before Tell returns.
    /// </summary>
    public static void Tell(string text)
    {
        // The text is stored before the event is raised, so the Redraw handler builds its key from
        // the new message.
        _message = text;
        Told?.Invoke();
    }

    /// <summary>Shows a message on the NAS Mount card.</summary>
    private static void Say(string text)
    {
        Tell(text);
    }

    /// <summary>Opens today's log.</summary>
    private static void ViewLog()
    {
        AppState.OpenTodaysLog();
    }

    /// <summary>
    /// Holds the UNC paths of shares that have an unmount, remount or drive-letter change in
    /// flight. It ignores case, as Windows paths do. A share in this set is drawn with a spinner
    /// and its row is disabled. The set is joined into Show's key, so adding or removing a path
    /// forces a rebuild.
    /// </summary>
    private readonly HashSet<string> _busy = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Lets share rows be dragged into a new order.</summary>
    private readonly ArrangeDrag _arrange = new();

    /// <summary>
    /// The key Show last drew the mount card from. That key always contains "|" separators, so once
    /// Redraw clears this field the next comparison fails and the card is rebuilt.
    /// </summary>
    private string _key = "";
    /// <summary>
    /// The same for ShowStorage, whose key has one line for each storage host.
    /// </summary>
    private string _storageKey = "";

    /// <summary>The hosts the watch above is for, and the only reason it is rebuilt: the minute's tick
    /// must not keep tearing down watchers that already point at these hosts.</summary>
    private string _watched = "";

    /// <summary>Refreshes the remote-access state every minute while the page is shown.</summary>
    private DispatcherQueueTimer? _away;

    public SharesPage()
    {
        InitializeComponent();
    }

    /// <summary>Draws the page ahead of it being shown.</summary>
    public void Warm()
    {
        // Warm draws without subscribing or starting the timer. _away therefore stays null, and
        // Show skips starting the remote-access watch.
        Show();
    }

    public void Shown()
    {
        // Every += here has a matching -= in Hidden. The handlers are method groups on this
        // instance, so the removals match these additions.
        AppState.Current.PagesChanged += Show;
        Folds.Changed += Redraw;
        StorageView.Changed += ShowStorage;
        Told += Redraw;
        AwayFromHome.Changed += Show;
        _watched = ""; // so the first draw starts the watch

        // The timer comes from this page's DispatcherQueue, so its ticks run on the UI thread.
        // GuardedQueue.OnTick attaches AwayFromHome.Refresh to it as the work done on each tick.
        _away = DispatcherQueue.CreateTimer();
        _away.Interval = TimeSpan.FromMinutes(1);
        GuardedQueue.OnTick(_away, AwayFromHome.Refresh);
        _away.Start();
        // Show runs last, after _away is set, so its watch block runs. Because _watched was just
        // cleared, this first draw calls AwayFromHome.Watch.
        Show();
    }

    public void Hidden()
    {
        AppState.Current.PagesChanged -= Show;
        Folds.Changed -= Redraw;
        StorageView.Changed -= ShowStorage;
        Told -= Redraw;
        AwayFromHome.Changed -= Show;
        // Nulling _away also switches off the watch block in Show, which runs only while the timer
        // exists.
        _away?.Stop();
        _away = null;
    }

    /// <summary>Stores a share's new place in the order after a drag.</summary>
    private async Task MoveAsync(string key, int at, IReadOnlyList<string> shown)
    {
        // Arranged.Moves decides whether the drop changes anything. When it does not, no setting
        // is written and the page does not redraw.
        if (!Arranged.Moves(key, at, shown))
        {
            return;
        }
        // Arranged.Move gets the group's shown keys and also the key list of every share in its
        // current arrangement, and its result replaces ShareOrder as a whole.
        await AppState.Current.ChangeAsync(s =>
            s.ShareOrder = Arranged.Move(key, at, shown, [.. s.ArrangedShares(s.Nas.Shares).Select(AppSettings.ShareKey)]));
        // Forces a rebuild so the row shows in its new place at once, without waiting for another
        // change event.
        Redraw();
    }

    /// <summary>Forgets what was last drawn, so the page is built again.</summary>
    private void Redraw()
    {
        _key = "";
        _storageKey = "";
        Show();
    }

    private void ShowStorage()
    {
        var st = AppState.Current;
        // multi tells each storage card whether more than one host is shown.
        var hosts = StorageCard.Hosts(st.Settings);
        var multi = hosts.Count > 1;
        var scans = StorageStore.Default.All();
        // The key joins one StorageCard.Key per host, with newlines between them, using the
        // current scans from StorageStore. A new scan or a new host therefore changes it.
        var key = string.Join("\n", hosts.Select(h => StorageCard.Key(st, h, multi, scans)));
        // A pending StorageView.Reveal forces a rebuild even when the key matches, because
        // scrolling to a card only happens inside the build loop below.
        if (key == _storageKey && StorageView.Reveal is null)
        {
            // Nothing changed, so only the live labels are updated and the cards themselves stay.
            LiveWords.Default.Refresh(StorageClock);
            return;
        }
        _storageKey = key;
        // The old cards' live labels are dropped before rebuilding; the cards built below are
        // given StorageClock again.
        LiveWords.Default.Forget(StorageClock);

        StorageBody.Children.Clear();
        foreach (var host in hosts)
        {
            var card = StorageCard.Build(st, host, multi, scans, StorageClock);
            if (StorageView.Reveal is { } reveal && NasSettings.SameHost(reveal, host))
            {
                // Reveal is cleared as soon as a host matches it, so only one card scrolls and
                // later redraws do not scroll again.
                StorageView.Reveal = null;

                // The scroll waits for Loaded because the card has no layout until it is in the
                // visual tree. A VerticalAlignmentRatio of 0 brings the card's top to the top of
                // the view.
                card.Loaded += (_, _) => card.StartBringIntoView(
                    new BringIntoViewOptions { AnimationDesired = true, VerticalAlignmentRatio = 0 });
            }
            StorageBody.Children.Add(card);
        }
    }

    private void Show()
    {
        // The storage cards are drawn on every Show, under a key of their own, so they rebuild
        // independently of the mount card.
        ShowStorage();
        var st = AppState.Current;
        var settings = st.Settings;
        // Share status from an agent report that is not Fresh is replaced by an empty list, so
        // rows show no status rather than old states. Sign-in needs are read whether or not the
        // report is fresh.
        var status = st.Agent is { Fresh: true } agent ? agent.Shares : new();
        var signIn = st.Agent?.SignInNeeded ?? new();

        var hosts = ShareHosts(settings.Nas);
        // The watch runs only while the page is shown. The whole host list is joined and compared,
        // so adding, removing or reordering a host restarts it.
        if (_away is not null)
        {
            var watched = string.Join("\n", hosts);
            if (watched != _watched)
            {
                _watched = watched;
                AwayFromHome.Watch(hosts);
            }
        }
        // The key gathers everything the card depends on: shares and their order serialised as
        // JSON, each status through ShownKey, the overview mount state, whether the agent runs,
        // sign-in needs, saved users, mount checking, the message, busy shares, pending encryption
        // per host, the reconnect state, the Notes Sync folder and the remote-access key. Anything
        // drawn from outside this list will not cause a redraw when only it changes.
        var key = string.Join("|", [SettingsStore.ToJson(
				new AppSettings { Nas = settings.Nas, ShareOrder = settings.ShareOrder }), string.Join(",", status.Select(SharesByNas.ShownKey)),
					st.Overview.Mount.ToString(), st.AgentRunning.ToString(),
					string.Join(",", signIn.Select(x => x.Key + "=" + x.Value)),
					string.Join(",", settings.Nas.All().Select(n => n.Host + "=" + Credentials.SavedUser(n.Host))),
					st.Agent?.MountChecking.ToString(), _message, string.Join(",", _busy),
					string.Join(",", settings.Nas.All().Select(n => n.Host + "=" + EncryptionUi.Pending(n.Host))),
					EncryptionUi.Reconnecting.ToString(),
					settings.Notes.Nas,
					AwayFromHome.Key]);
		// While a menu is open the page is not rebuilt, and _key is not saved. The next Show after
		// the menu closes still sees a difference and rebuilds.
		if (key == _key || Ui.MenuOpen(XamlRoot, Show))
		{
			LiveWords.Default.Refresh(Clock);
			return;
		}
		_key = key;
		LiveWords.Default.Forget(Clock);

		// One sign-in box for each host in the agent's SignInNeeded map goes above the card, in
		// the map's order.
		Body.Children.Clear();
		foreach (var (host, why) in signIn)
		{
			Body.Children.Add(SignInBox(settings.Nas, host, why));
		}
		Body.Children.Add(Card(st, settings.Nas, status));
	}

    private Border Card(AppState st, NasSettings nas, List<ShareStatus> status)
    {
        // checking is on during a mount check or an encryption reconnect. It disables Mount Now
        // here and Reconnect Now in the banners.
        var checking = st.Agent?.MountChecking is true || EncryptionUi.Reconnecting;
        var configured = nas.All().Count > 0;
        // True when some enabled share is not mounted or has no status yet. For example, two
        // enabled shares both Mounted give false, and so does a lone disabled share that is
        // unmounted; Mount Now is then greyed out.
        var anyUp = nas.Shares.Any(x =>
        {
            if (!x.Enabled)
            {
                return false;
            }
            var w = SharesPage.StatusOf(nas, x, status);
            return w is null || w.State != ShareState.Connected;
        });
        // Toggle has three cases. With no NAS configured it offers setup, which makes ToggleAsync
        // open the add dialog; otherwise it flips AutoConnect. ToggleIsEnable is true for setup
        // and for mounting that is off.
        var buttons = new Mac.CardButtons
        {
            Action = "Mount Now",
            ActionEnabled = !checking && anyUp && st.AgentRunning,
            Toggle = configured
                ? nas.AutoConnect ? "Stop Mounting" : "Enable Mounting"
                : "Set Up NAS Mount",
            ToggleIsEnable = !configured || !nas.AutoConnect,
            OnAction = () => _ = MountNowAsync(),
            OnToggle = () => _ = ToggleAsync(configured),
            OnLog = ViewLog,
            OnCancel = () => _ = CancelAsync(),
        };
        // Off until there is a share to show.
        var desktop = Mac.IconButton("menubar.dock.rectangle",
            "Show on Desktop: choose which shares appear on the desktop", () => _ = DesktopAsync(),
            nas.Shares.Count > 0, "MacIconButton");
        // The fixed UI Automation ids stay the same whatever the tooltip or label text says.
        AutomationProperties.SetAutomationId(desktop, "ShowOnDesktop");
        var addShare = Mac.IconButton("\uE710", "Add a NAS folder to mount automatically", () => _ = AddShareAsync(),
            true, "MacIconButton");
        AutomationProperties.SetAutomationId(addShare, "AddShare");

        var decorations = new List<UIElement>();
        // Only hosts that have shares count here. With exactly one there is no group header, so
        // the card header carries its capsule.
        var hosts = ShareHosts(nas);
        // With a single NAS there is no group header to carry its capsule.
        if (hosts.Count == 1 && AwayFromHome.IsVia(hosts[0]))
        {
            decorations.Add(AwayFromHome.Capsule(hosts[0]));
        }
        // Opens remote access for the first NAS in list order, or for an empty host when there is
        // none. The button is disabled in that case, because it needs configured to be true.
        var away = Mac.IconButton("\uE774",
            "Remote Access: reach your NAS from anywhere with Tailscale, at the address it has at home",
            () => _ = AwayFromHome.ShowAsync(nas.All().FirstOrDefault()?.Host ?? ""), configured,
            "MacIconButton");
        AutomationProperties.SetAutomationId(away, "AwayFromHome");
        decorations.AddRange([away, desktop, addShare]);

        // Details is passed as a lambda over this draw's status list, so the share list shows the
        // same snapshot the key was built from.
        return Mac.SectionCard("mount", "NASMount", Clock, Subtitle(nas), st.Overview.Mount, checking,
            _message, buttons, decorations, () => Details(st, nas, status), "Mount");
    }

    /// <summary>Built only when the section is open.</summary>
    private UIElement Details(AppState st, NasSettings nas, List<ShareStatus> status)
    {
        var list = new StackPanel { Spacing = 4 };

        // Shares are grouped by NAS.
        var groups = nas.All()
            .Select(n => (n.Host, n.Main, Shares: st.Settings.ArrangedShares(nas.SharesOn(n.Host))))
            .Where(g => g.Shares.Count > 0)
            .ToList();
        // The empty text depends on whether any NAS exists at all or only the shares are missing.
        if (nas.Shares.Count == 0)
        {
            list.Children.Add(Mac.Secondary(nas.All().Count == 0
                ? "No NAS yet. Click + to add folders from your NAS, or enter it in Settings › NAS. Until then, File Sync works with drives attached to this PC."
                : "No shares yet. Add one with +.", "MacBody", true));
        }
        // Reconnect banners are shown only for hosts that have shares, before any group.
        foreach (var host in groups.Select(x => x.Host).Where(h => EncryptionUi.ReconnectWaits(nas, h)))
        {
            list.Children.Add(ReconnectBanner(st, nas, host));
        }
        var several = groups.Count > 1;
        foreach (var (host, main, theirs) in groups)
        {
            // Folding only applies when there are several groups. A single group has no header to
            // reopen it, so it is never drawn closed.
            var closed = several && Folds.IsClosed("nas." + host);
            // Counts the mounted shares for the header's "x of y mounted"; a share with no status
            // counts as not mounted.
            var up = theirs.Count(x =>
            {
                var w = SharesPage.StatusOf(nas, x, status);
                return w is not null && w.State == ShareState.Connected;
            });
            if (several)
            {
                // Only the first header gets no top padding, which keeps the space above the list
                // even.
                list.Children.Add(GroupHeader(nas, host, main, up, theirs.Count, closed, host == groups[0].Host));
            }
            if (closed)
            {
                continue;
            }

            // keys captures this group's order at draw time. The drop callback passes it to
            // MoveAsync as the shown list.
            var keys = theirs.Select(AppSettings.ShareKey).ToList();
            foreach (var share in theirs)
            {
                var row = _arrange.Hold(
                    ShareRow(st, nas, share, StatusOf(nas, share, status)),
                    "nas." + host, keys, AppSettings.ShareKey(share), share.Name,
                    (key, at) => _ = MoveAsync(key, at, keys));
                // Rows are indented only when group headers are drawn above them.
                row.Margin = new Thickness(several ? 10 : 0, 0, 0, 0);
                list.Children.Add(row);
            }
        }
        // Shares whose host resolves to empty belong to no group, so they are listed last without
        // status and are not wrapped for dragging.
        foreach (var share in nas.Shares.Where(x => nas.HostOf(x).Length == 0))
        {
            list.Children.Add(ShareRow(st, nas, share, null));
        }

        // Once, for the first NAS not yet reached another way that has a share it can't reach.
        if (groups.Where(g => !AwayFromHome.IsVia(g.Host)
                && g.Shares.Any(x => StatusOf(nas, x, status) is { State: ShareState.Unreachable }))
            .Select(g => g.Host).FirstOrDefault() is { Length: > 0 } via)
        {
            list.Children.Add(AwayHint(via));
        }

        var view = new StackPanel { Spacing = 4 };
        view.Children.Add(list);

        // With no NAS and no shares only the empty text shows; the last-check line and the
        // schedule are left out.
        if (nas.All().Count == 0 && nas.Shares.Count == 0)
        {
            return view;
        }

        var rule = Mac.Divider();
        rule.Margin = new Thickness(0, 4, 0, 4);
        view.Children.Add(rule);

        // The text is worked out again each time the Clock group is refreshed, so "ago" keeps
        // advancing between rebuilds.
        var last = Ui.Live(Clock, Mac.Text("", "MacBody"), () =>
        {
            var at = AppState.Current.Agent?.LastMountCheckUtc;
            if (at is not { } by)
            {
                return "Not yet";
            }
            return Words.AgoLong(by) + " · " + Mac.When(by);
        });

        last.IsTextSelectionEnabled = true;
        view.Children.Add(Mac.Row("Last check", last, 100));
        // The schedule row is marked as off when AutoConnect is off. A chosen interval goes to
        // SetIntervalAsync, which ignores an unchanged value.
        view.Children.Add(Mac.ScheduleRow(nas.MountIntervalSeconds, !nas.AutoConnect, seconds => _ = SetIntervalAsync(seconds),
			null, null, "MountSchedule"));

        return view;
    }

    /// <summary>Tells that a change to a host's encryption takes effect when its shares reconnect, with a
    /// button that reconnects them now.</summary>
    private static Grid ReconnectBanner(AppState st, NasSettings nas, string host)
    {
        // There are three columns: the icon, the text that wraps in the star column, and the
        // button.
        var row = new Grid { ColumnSpacing = 6, Margin = new Thickness(0, 0, 0, 4) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var glyph = Mac.Icon("\uE895", 13, Mac.B("MacSecondaryText"));
        glyph.VerticalAlignment = VerticalAlignment.Top;
        glyph.Margin = new Thickness(0, 3, 0, 0);
        row.Children.Add(glyph);
        // AsksEncryption picks the wording: encryption still waiting to be turned on, or still
        // active after being turned off.
        var text = Mac.Text(nas.AsksEncryption(host)
            ? $"{host}'s connection isn't encrypted yet. Encrypt Connection takes effect when its shares reconnect."
            : $"{host}'s connection is still encrypted. Turning off Encrypt Connection takes effect when its shares reconnect.", "MacCallout", null, true);
        text.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        // The button is disabled while any reconnect or mount check runs, on any host.
        var button = Mac.Button("Reconnect Now",
            () => EncryptionUi.ReconnectAsync(host),
            "MacButton", !EncryptionUi.Reconnecting && st.Agent?.MountChecking != true);
        AutomationProperties.SetAutomationId(button, "ReconnectNow-" + host);
        button.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(button, 2);
        row.Children.Add(button);
        return row;
    }

    /// <summary>One NAS's header in a grouped list: the rack with its lock, the name, its labels, a dot when
    /// a closed group has shares that are not mounted, "x of y mounted" and the fold chevron. Its
    /// right-click menu holds the NAS's own commands.</summary>
    private Grid GroupHeader(NasSettings nas, string host, bool main, int up, int count, bool closed, bool first)
    {
        // The first header has no top padding and later ones have 8, which keeps space between
        // groups.
        var grid = new Grid
        {
            ColumnSpacing = 6,
            Padding = new Thickness(6, first ? 0 : 8, 0, 0),
            // Transparent rather than none, so the whole band takes the pointer for a right-click.
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
        };
        // There are seven columns: 0 the rack, 1 the name, 2 the labels, 3 a star spacer that
        // pushes the rest right, 4 the warning dot, 5 the count and 6 the chevron.
        for (var i = 0; i < 7; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = i == 3 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto
            });
        }
        // The lock overlay reflects the host's current encryption and whether encryption is
        // required for it.
        var rack = EncryptionUi.WithLock(new Border { Child = Shapes.Rack(17.3, Mac.B("MacSecondaryText")) },
			EncryptionUi.HostEncryption(host), nas.RequiresEncryption(host), host, 8, 4, 4);
        rack.Margin = new Thickness(0, 0, 4, 0);
        Add(rack, 0);
        Add(Mac.Text(host, "MacHeadline"), 1);
        var labels = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        if (main)
        {
            var note = Mac.Secondary("main NAS", "MacCallout", false);
            note.VerticalAlignment = VerticalAlignment.Center;
            labels.Children.Add(note);
        }
        if (AwayFromHome.IsVia(host))
        {
            labels.Children.Add(AwayFromHome.Capsule(host));
        }
        // The labels panel is added only when it holds something, so an empty panel does not take
        // column spacing.
        if (labels.Children.Count > 0)
        {
            Add(labels, 2);
        }
        // The dot shows only on a closed group with shares that are not mounted. For example, a
        // closed group at 2 of 3 shows it; an open group shows its rows instead.
        if (closed && up < count)
        {
            Add(Mac.Dot(Tone.Warn, 7), 4);
        }
        Add(Mac.Secondary($"{up} of {count} mounted", "MacCallout", false), 5);
        Add(Mac.Chevron(closed), 6);
        // The fold uses the same "nas." + host key that Details reads through Folds.IsClosed, and
        // Folds.Changed then triggers Redraw.
        Mac.Foldable(grid, "nas." + host, closed);
        AutomationProperties.SetName(grid, $"{host}: {up} of {count} mounted");

        var menu = Mac.Menu();
        // Menu order: sign-in items, add share, encryption, remote access, then removal for hosts
        // that are not the main NAS.
        foreach (var item in SignInItems(nas, host))
        {
            menu.Items.Add(item);
        }
        menu.Items.Add(Mac.Item($"Add a Share on {host}", () => _ = AddAsync(host)));
        menu.Items.Add(new MenuFlyoutSeparator());
        foreach (var x in EncryptionUi.MenuItems(nas, host, false, true))
        {
            menu.Items.Add(x);
        }
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(AwayItem(host));
        // The main NAS gets no Remove item, so it cannot be removed from its header.
        if (!main)
        {
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(Mac.Item($"Remove {host}", () => _ = RemoveNasAsync(host), true,
                "Takes this NAS and its shares out of the list. Nothing on the NAS changes."));
        }
        grid.ContextFlyout = menu;
        return grid;

        // This helper captures grid, so it places elements only in this header.
        void Add(FrameworkElement e, int column)
        {
            e.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(e, column);
            grid.Children.Add(e);
        }
    }

    /// <summary>What the agent last reported for a share, if anything.</summary>
    private static ShareStatus? StatusOf(NasSettings nas, ShareSetting share, IEnumerable<ShareStatus> shares)
        => ShareWords.StatusOf(nas, share, shares);

    private static (string Word, Tone Tone) Describe(NasSettings nas, ShareSetting share, ShareStatus? look)
        => ShareWords.Describe(nas, share, look, AppState.Current.Agent?.SignInNeededFor(nas.HostOf(share)),
			AppState.Current.AgentRunning);

    /// <summary>
    /// An empty string is returned unchanged, since text[0] would throw. For example, "password
    /// rejected" becomes "Password rejected".
    /// </summary>
    private static string Sentence(string text)
    {
        return text.Length <= 0
            ? text
            : char.ToUpperInvariant(text[0]) + text[1..];
    }

    private Button ShareRow(AppState st, NasSettings nas, ShareSetting share, ShareStatus? look)
    {
        // unc is also the key for _busy and for the share's desktop shortcut.
        var host = nas.HostOf(share);
        var unc = SharePaths.Unc(host, share.Name);
        var (word, tone) = Describe(nas, share, look);
        var busy = _busy.Contains(unc);

        var grid = new Grid { ColumnSpacing = 8, MinHeight = 17.9 };
        // Columns used: 0 the icon, 1 the name and tags (star), 4 the free space, 5 the spinner, 6
        // the state word and 7 the chevron.
        foreach (var width in new GridLength[] { GridLength.Auto, new(1, GridUnitType.Star),
            GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto })
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        }
        // A neutral tone uses the secondary text brush; other tones use their own brush.
        var tint = tone == Tone.Off
			? Mac.B("MacSecondaryText")
			: Mac.ToneBrush(tone);
        // A mounted share without encryption shows the tick; an encrypted one the plain drive beside its lock.
        FrameworkElement glyph = look is { State: ShareState.Connected }
            ? string.IsNullOrEmpty(EncryptionUi.ShareEncryption(look)) ? Shapes.DriveCheck(19.1, tint) : Shapes.Drive(19.1, tint)
            : share.Enabled ? Shapes.DriveAlert(19.1, tint) : Shapes.DriveOutline(19.1, tint);
        // A fixed width of 30 keeps the names lined up whichever glyph is shown.
        glyph = new Border { Width = 30, Child = glyph };
        var icon = EncryptionUi.WithLock(glyph, EncryptionUi.ShareEncryption(look), nas.RequiresEncryption(host), host, 9, 3, 4);
        icon.Margin = new Thickness(0, -1, 2, -1);
        Add(icon, 0);
        var name = Mac.PathLines(share.Name, "MacBody", null, "", "", "", 1, false, null, FontWeights.SemiBold);
        Mac.Size(Mac.PathText(name), 15);
        var summary = new Grid { ColumnSpacing = 8, HorizontalAlignment = HorizontalAlignment.Left };
        summary.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        summary.Children.Add(name);
        Add(summary, 1);
        var metaPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var drive = SharePaths.Drive(share.Drive);
        if (drive is not null)
        {
            var driveTag = Mac.Tag(drive, Mac.C("MacGray"));
            ToolTipService.SetToolTip(driveTag, $"Shows as {drive} in This PC");
            metaPanel.Children.Add(driveTag);
        }
        if (HoldsNotes(st.Settings, unc, share.Drive))
        {
            var tag = Mac.Text("Notes Sync", "MacCaption", null, false, FontWeights.Medium);
            Mac.Size(tag, 12);
            metaPanel.Children.Add(Mac.AsCapsule(new Border
            {
                Background = Mac.Tint(Mac.C("MacPurple"), 0.18),
                Padding = new Thickness(6, 1, 6, 1),
                VerticalAlignment = VerticalAlignment.Center,
                Child = tag,
            }));
        }
        // When there are tags, summary gets an Auto column for them. summary is left-aligned, so
        // the tags sit right after the name.
        if (metaPanel.Children.Count > 0)
        {
            summary.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            metaPanel.VerticalAlignment = VerticalAlignment.Center;

            Grid.SetColumn(metaPanel, 1);

            summary.Children.Add(metaPanel);
        }
        // Free space is shown only for a mounted share with Total above 0, which also keeps the
        // division below from dividing by zero.
        if (look is { State: ShareState.Connected, Total: > 0 } used)
        {
            // Free space on the share's volume.
            var left = 1.0 - (double)used.Free / used.Total;
            var free = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            free.Children.Add(Mac.Text(Words.Size(used.Free) + " free", "MacCallout",
                left > 0.9 ? Mac.ForText(Tone.Error) : Mac.B("MacSecondaryText")));
            var meter = Mac.Meter(left, 70);
            meter.Margin = new Thickness(0, 6, 0, 6);
            free.Children.Add(meter);
            // The text from SharesByNas.Space is used both as the tooltip and in the accessible
            // name.
            var how = SharesByNas.Space(used.Free, used.Total);
            ToolTipService.SetToolTip(free, how);
            AutomationProperties.SetName(free, $"{share.Name}: {how}");
            Add(free, 4);
        }
        if (busy)
        {
            Add(Mac.Spinner(14), 5);
        }
        var state = Mac.Secondary(word, "MacBody", false);
        // Long state words are cut with an ellipsis at 340, and the full word stays in the
        // tooltip.
        state.MaxWidth = 340;
        state.TextTrimming = TextTrimming.CharacterEllipsis;
        ToolTipService.SetToolTip(state, word);
        AutomationProperties.SetAutomationId(state, "ShareState-" + share.Name);
        Add(state, 6);
        Add(Mac.Icon("\uE70D", 10, Mac.B("MacTertiaryText")), 7);

        // The row is disabled while busy, so no second action can be started on the share until
        // the first one clears _busy.
        var row = new Button { Style = Ui.StyleOf("MacRow"), Content = grid, IsEnabled = !busy };
        ToolTipService.SetToolTip(row,
            $"Open, unmount or remount {share.Name}. Drag it up or down to move it in the list.");
        // The host is named only when the share has an explicit host of its own.
        AutomationProperties.SetName(row, share.Name + (share.Host.Length > 0 ? $" on {host}" : "")
			+ ": " + word);
        AutomationProperties.SetAutomationId(row, "Share-" + share.Name);
        // Each click builds a fresh menu from the status captured when the row was drawn, and
        // opens it under the row, aligned right.
        row.Click += (_, _) =>
        {
            var menu = RowMenu(nas, share, look, host, unc);
            menu.Placement = FlyoutPlacementMode.BottomEdgeAlignedRight;
            menu.ShowAt(row);
        };
        // Handled stops the request from going further. A pointer click opens the menu at the
        // pointer; a keyboard request has no position and falls back to anchoring under the row.
        row.ContextRequested += (_, args) =>
        {
            args.Handled = true;
            var menu = RowMenu(nas, share, look, host, unc);
            if (args.TryGetPosition(row, out var point))
            {
                Mac.ShowMenu(menu, row, point);
                return;
            }
            menu.Placement = FlyoutPlacementMode.BottomEdgeAlignedRight;
            menu.ShowAt(row);
        };
        return row;

        void Add(FrameworkElement e, int column)
        {
            e.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(e, column);
            grid.Children.Add(e);
        }
    }

    private MenuFlyout RowMenu(NasSettings nas, ShareSetting share, ShareStatus? look,
        string host, string unc)
    {
        // up decides whether Open Folder is enabled and whether Remount or Mount is offered.
        var up = look is { State: ShareState.Connected };
        var menu = Mac.Menu();
        // Opens the drive root when the agent reports a letter, so "Z:" becomes "Z:\"; otherwise
        // it opens the UNC path.
        menu.Items.Add(Mac.Item("Open Folder", () => AppState.OpenFolder(
            look?.Drive is { Length: > 0 } letter ? $"{letter}\\" : unc), up));
        menu.Items.Add(new MenuFlyoutSeparator());
        // Off when the share is neither mounted nor enabled.
        menu.Items.Add(Mac.Item("Unmount", () => _ = UnmountAsync(host, share.Name, unc), up || share.Enabled,
            "Unmounts it now; it stays unmounted until Mount. Pairs on it wait meanwhile."));
        // Both Mount and Remount are greyed out when the host is empty, since they address the
        // share by host.
        menu.Items.Add(up
            ? Mac.Item("Remount", () => _ = RemountAsync(host, share.Name, unc), host.Length > 0)
            : Mac.Item("Mount", () => _ = MountAsync(host, share.Name), host.Length > 0));
        menu.Items.Add(new MenuFlyoutSeparator());
        // The item flips the stored value and goes through the same SetDesktopAsync as the dialog,
        // as a single change.
        menu.Items.Add(Mac.Check("Show on Desktop", share.Desktop, () => _ = SetDesktopAsync([(host, share.Name, !share.Desktop)]),
            "Puts a shortcut to this share on the desktop. Mounting and unmounting stay here in NAS Sync. "
			+ "Unticked, the share stays mounted and syncing, and Open Folder still opens it."));
        // How the share gets a drive letter, and whether one shows it as a drive in This PC as well.
        var drive = new MenuFlyoutSubItem { Text = "Drive Letter" };
        ToolTipService.SetToolTip(drive, "Shares mount without a drive letter: they show under Network in File Explorer. "
			+ "A letter shows one as a drive in This PC too.");
        // A null letter means the share has none, which ticks No Letter.
        var letter = SharePaths.Drive(share.Drive);
        drive.Items.Add(Mac.Check("No Letter", letter is null, () => _ = SetLetterAsync(host, share.Name, unc, null)));
        drive.Items.Add(new MenuFlyoutSeparator());
        // FreeLetters is given the current letter, so it stays listed and ticked even though drive
        // mounts or this machine already count it as taken.
        foreach (var l in FreeLetters(letter))
        {
            drive.Items.Add(Mac.Check(l, l == letter, () => _ = SetLetterAsync(host, share.Name, unc, l)));
        }
        menu.Items.Add(drive);

        // Encryption, sign-in and remote-access items appear only for shares whose host is known.
        if (host.Length > 0)
        {
            menu.Items.Add(new MenuFlyoutSeparator());
            foreach (var x in EncryptionUi.MenuItems(nas, host, false, true))
            {
                menu.Items.Add(x);
            }
            menu.Items.Add(new MenuFlyoutSeparator());
            foreach (var x in SignInItems(nas, host))
            {
                menu.Items.Add(x);
            }
            menu.Items.Add(new MenuFlyoutSeparator());
            menu.Items.Add(AwayItem(host));
        }

        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(Mac.Item("Remove from List", () => _ = RemoveAsync(host, share.Name, unc),
            // A share a section keeps syncing cannot be dropped until that section goes.
            !HoldsNotes(AppState.Current.Settings, unc, share.Drive)));
        return menu;
    }

    /// <summary>Opens the remote-access tools for this host.</summary>
    private static MenuFlyoutItem AwayItem(string host) =>
        Mac.Item("Remote Access with Tailscale",
            () => _ = AwayFromHome.ShowAsync(host), true,
            $"Checks what lets this PC reach {host} from anywhere through Tailscale, at the address it has at home.");

    /// <summary>Every NAS that has a share, in list order.</summary>
    private static List<string> ShareHosts(NasSettings nas) =>
        nas.All().Where(n => nas.SharesOn(n.Host).Any()).Select(n => n.Host).ToList();

    /// <summary>Whether Notes Sync keeps its folder on this share, by its UNC path or its drive letter.</summary>
    internal static bool HoldsNotes(AppSettings s, string unc, string drive)
    {
        // An empty Notes Sync folder matches no share.
        var notes = s.Notes.Nas;
        if (notes.Length == 0)
        {
            return false;
        }
        // Under matches the root itself or a path below it. For example, with root \\nas\docs,
        // \\nas\docs\Notes matches but \\nas\docs2 does not, because a backslash is added to the
        // root before the StartsWith test.
        if (Under(notes, unc))
        {
            return true;
        }
        // The folder can also sit under the share's drive letter. For example, when
        // SharePaths.Drive gives N:, the folder N:\Notes matches.
        return SharePaths.Drive(drive) is { } letter && Under(notes, letter);

        // The trailing backslash is trimmed before one is added, so a root written with or without
        // it behaves the same.
        static bool Under(string path, string root) =>
            path.Equals(root, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A line offering Tailscale for a NAS this PC cannot reach right now.</summary>
    private static Grid AwayHint(string host)
    {
        // Same three-column layout as the reconnect banner: icon, wrapping text, button.
        var grid = new Grid { ColumnSpacing = 6, Margin = new Thickness(0, 4, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var mark = Mac.Icon("\uE774", 13, Mac.B("MacSecondaryText"));
        mark.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(mark);
        var text = Mac.Secondary(
			$"Not on your home network? With Tailscale, this PC can reach {host} from anywhere.", "MacCallout", true);
        text.VerticalAlignment = VerticalAlignment.Center;

        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        var button = AwayFromHome.Small(Mac.Button("Remote Access",
            () => _ = AwayFromHome.ShowAsync(host), "MacButton"));
        button.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(button, "AwayHint-" + host);

        Grid.SetColumn(button, 2);
        grid.Children.Add(button);
        return grid;
    }

    /// <summary>Free letters for the Drive Letter menu: every letter from D: on that is neither a drive this
    /// machine has (network drives aside) nor one the drive mounts are set to use, plus the letter the
    /// share already has.</summary>
    private static List<string> FreeLetters(string? keep)
    {
        // Names are kept in "C:" form: DriveInfo.Name gives "C:\", and the backslash is trimmed so
        // it matches the strings built below.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var info in DriveInfo.GetDrives())
            {
                if (info.DriveType != DriveType.Network)
                {
                    taken.Add(info.Name.TrimEnd('\\'));
                }
            }
        }
        catch (IOException)
        {
            // No drives enumerable: offer the letters anyway.
        }
        // Letters chosen for drive mounts count as taken even when those drives are not present
        // right now.
        foreach (var chosen in AppState.Current.Settings.DriveMount.Drives)
        {
            if (SharePaths.Drive(chosen.Letter) is { } letter)
            {
                taken.Add(letter);
            }
        }
        var free = new List<string>();
        // For example, with C: and E: present and F: reserved, the list is D: and G: through Z:,
        // plus E: when keep is "E:". keep is compared exactly, so it must be in that form.
        for (var c = 'D'; c <= 'Z'; c++)
        {
            var l = c + ":";
            if (!taken.Contains(l) || l == keep)
            {
                free.Add(l);
            }
        }
        return free;
    }

    private async Task MountNowAsync()
    {
        // The old message is cleared first; Say then sets the outcome and raises Told.
        _message = "";
        var reply = await AppState.SendAsync("mount-now");
        // A null reply and a reply that is not Ok both show the not-running text; success leaves
        // the message empty.
        Say(reply?.Ok ?? false ? "" : "NAS Sync isn't running in the background, so nothing was mounted.");
        // Refresh follows after a pause of 800 ms. The other actions end the same way, with 400 or
        // 1500 ms.
        await Task.Delay(800);
        AppState.Current.Refresh();
    }

    private async Task CancelAsync()
    {
        // The reply is not checked: the log line and the message follow in every case.
        await AppState.SendAsync("stop-mount");
		Log.Write("app", "asked to stop NAS Mount's check");
        Say("Stopped. Shares it didn't reach are checked again at the next check.");
        await Task.Delay(400);
        AppState.Current.Refresh();
    }

    private async Task ToggleAsync(bool configured)
    {
        // With no NAS configured the toggle works as setup and opens the add dialog instead of
        // flipping AutoConnect.
        if (!configured)
        {
            await AddAsync();
            return;
        }
        // on is the new state, read from the current setting before it is flipped.
        var on = !AppState.Current.Settings.Nas.AutoConnect;
        await AppState.Current.ChangeAsync(s => s.Nas.AutoConnect = on);
		Log.Write("app", on ? "NAS Mount's schedule turned on" : "NAS Mount's schedule stopped");
        Say(on ? "" : "Shares stay as they are, and aren't mounted again until mounting is enabled.");
        // check-shares is sent only after ChangeAsync has finished, so the agent sees the saved
        // AutoConnect value.
        await AppState.SendAsync("check-shares");
    }

    /// <summary>Applied only when it differs, so the same number is not written back for nothing.</summary>
    private static async Task SetIntervalAsync(int seconds)
    {
        // An unchanged interval returns before ChangeAsync, so settings are not written.
        if (seconds == AppState.Current.Settings.Nas.MountIntervalSeconds)
        {
            return;
        }
        await AppState.Current.ChangeAsync(s => s.Nas.MountIntervalSeconds = seconds);
    }

    private async Task UnmountAsync(string host, string name, string unc)
    {
        // The whole point of unmounting is to let go, so `enabled` goes off with it: the agent's timer
        // no longer has reason to mount it again until somebody chooses Mount.
        _busy.Add(unc);
        Redraw();
        // ?? new() gives the assignment a target when Find returns null, so the lambda does not
        // throw.
        await AppState.Current.ChangeAsync(share =>
            (share.Nas.Find(host, name) ?? new()).Enabled = false);
        // The agent is given 20 seconds. Busy is cleared whatever the reply, and the setting stays
        // saved even when no agent answers.
        var reply = await AppState.SendAsync("unmount", unc,
            TimeSpan.FromSeconds(20));
        _busy.Remove(unc);
		Log.Write("app", unc + ": unmount asked for");
        // Three outcomes: a null reply means no agent ran but the share stays disabled; Ok; or the
        // agent's own failure message.
        Say(reply is null
            ? $"{name} stays unmounted from now on, but NAS Sync isn't running in the background to unmount it now."
            : reply.Ok ? $"{name} is unmounted. Mount brings it back." : $"{name}: {reply.Message}");
        await Task.Delay(800);
        AppState.Current.Refresh();
    }

    private async Task MountAsync(string host, string name)
    {
        // The share is enabled first, and then a general mount-now goes to the agent with no share
        // named; the reply is not read.
        await AppState.Current.ChangeAsync(share =>
            (share.Nas.Find(host, name) ?? new()).Enabled = true);
        // Any earlier message is cleared.
        Say("");
        await AppState.SendAsync("mount-now");
        await Task.Delay(800);
        AppState.Current.Refresh();
    }

    private async Task RemountAsync(string host, string name, string unc)
    {
        _busy.Add(unc);
        Redraw();
        // Remounting a disabled share enables it first, so afterwards the setting agrees with the
        // mounted state.
        if (AppState.Current.Settings.Nas.Find(host, name) is { Enabled: false })
        {
            await AppState.Current.ChangeAsync(share =>
                (share.Nas.Find(host, name) ?? new()).Enabled = true);
        }
        // The reply may be null when no agent runs; busy is cleared either way, before the message
        // is chosen.
        var reply = await AppState.SendAsync("remount", unc,
            TimeSpan.FromSeconds(20));
        _busy.Remove(unc);
        Say(reply is null ? "NAS Sync isn't running in the background, so nothing was remounted."
            : reply.Ok ? "" : $"{name}: {reply.Message}");
        await Task.Delay(1500);
        AppState.Current.Refresh();
    }

    /// <summary>Changes only where the drive appears, never where the share lives: unmounts the share,
    /// stores the new letter and mounts it again.</summary>
    private async Task SetLetterAsync(string host, string name, string unc, string? letter)
    {
        _busy.Add(unc);
        Redraw();
        // The order is unmount under the old letter, then store the new one, then mount again. The
        // unmount reply is ignored.
        await AppState.SendAsync("unmount", unc,
            TimeSpan.FromSeconds(20));
        await AppState.Current.ChangeAsync(share =>
        {
            var theShare = share.Nas.Find(host, name);
            if (theShare is not null)
            {
                // "Z:" is stored as "Z", and null is stored as empty for no letter. Enabled is
                // turned on so a share that was unmounted is mounted again.
                theShare.Drive = letter?.TrimEnd(':') ?? "";
                theShare.Enabled = true;
            }
        });
		Log.Write("app", unc + ": drive letter " + (letter ?? "none"));
        await AppState.SendAsync("mount-now");
        // Busy is cleared only after mount-now has replied, so the spinner covers the whole
        // change.
        _busy.Remove(unc);
        Say("");
        await Task.Delay(1500);
        AppState.Current.Refresh();
    }

    /// <summary>The + button: opens the add dialog and shows whatever it reports afterwards.</summary>
    internal Task AddShareAsync() => AddAsync();

    private async Task AddAsync(string? host = null)
    {
        // A null result shows nothing and skips Refresh; any message is shown and then the state
        // is refreshed.
        var message = await AddShareDialog.ShowAsync(host);
        if (message is not null)
        {
            Say(message);
            AppState.Current.Refresh();
        }
    }

    /// <summary>Takes a share out of the NAS Mount list without unmounting it.</summary>
    private async Task RemoveAsync(string host, string name, string unc)
    {
        // Only the primary button goes on; closing the dialog leaves the share in place.
        if (await Ui.ShowAsync(new Dialog
        {
            Badge = "\uE738", Tint = Ui.Orange, Icon = "NASMount",
            Title = "Remove " + name + " from the list?",
            Subtitle = "NAS Sync will stop mounting it automatically.",
            Points = ["It stays mounted for now.", "Nothing on the NAS is changed.", "You can add it again any time with +."],
            Primary = "Remove",
        }) != ContentDialogResult.Primary)
        {
            return;
        }
        try
        {
            // The desktop shortcut is removed before the settings change, keyed by the UNC path.
            DesktopShortcuts.Remove(DesktopShortcuts.Desktop, unc);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Nothing there to remove, or a desktop it cannot open. The share leaves the list regardless
            // of whether the shortcut was still on the desktop.
        }
        // Find runs inside the change, so the share removed is the one in the settings being
        // written.
        await AppState.Current.ChangeAsync(s =>
        {
            var theShare = s.Nas.Find(host, name);
            if (theShare is not null)
            {
                s.Nas.Shares.Remove(theShare);
            }
        });
		Log.Write("app", "share " + unc + " removed from the list");
        Say(name + " was removed from the list.");
    }

    /// <summary>Takes a NAS and all its shares out of the list after asking, naming the pairs that keep
    /// a folder on it.</summary>
    private async Task RemoveNasAsync(string host)
    {
        var settings = AppState.Current.Settings;
        var shares = settings.Nas.SharesOn(host).Select(x => x.Name).ToList();
        // Pairs whose NAS path SharePaths.Split cannot split are skipped; the others are kept when
        // the first part names the same host.
        var tied = settings.FileSync.Pairs
            .Where(p => SharePaths.Split(p.Nas) is { } root && NasSettings.SameHost(root.Item1, host))
            .Select(p => p.DisplayName)
            .ToList();
        var points = new List<string> { "Its shares stay mounted for now.", "Nothing on the NAS changes." };
        // This point is listed only when a user is saved for the host.
        if (Credentials.SavedUser(host) is not null)
        {
            points.Add("Its saved sign-in stays in Credential Manager (Forget Sign-in removes it).");
        }
        if (tied.Count > 0)
        {
            points.Add("Pairs with a folder on it stay as they are: " + string.Join(", ", tied) + ".");
        }
        if (await Ui.ShowAsync(new Dialog
        {
            Badge = "\uE738", Tint = Ui.Orange, Icon = "NASMount",
            Title = "Remove " + host + "?",
            Subtitle = "NAS Sync will stop mounting its shares automatically.",
            Facts = [("NAS", host), ("Shares", string.Join(", ", shares))],
            Points = points,
            Primary = "Remove",
        }) != ContentDialogResult.Primary)
        {
            return;
        }
        // Only shares with an explicit Host equal to this host are removed; shares with an empty
        // Host stay.
        await AppState.Current.ChangeAsync(s => s.Nas.Shares.RemoveAll(x => x.Host.Length > 0
            && NasSettings.SameHost(x.Host, host)));
		Log.Write("app", host + " and its shares removed from the list");
        Say(host + " was removed from the list.");
    }

    /// <summary>Opens Windows' own sign-in window for the host, through its first enabled share or IPC$,
    /// and tells the agent once the sign-in took.</summary>
    private async Task SignInAsync(string host, string user)
    {
        // Signs in through the first enabled share, or through IPC$ when no share on the host is
        // enabled.
        var first = AppState.Current.Settings.Nas.SharesOn(host)
            .FirstOrDefault(x => x.Enabled)?.Name ?? "IPC$";
        // The owner handle is 0 when there is no main window.
        var owner = App.Window?.Handle ?? 0;
        // The Windows call runs on a worker thread; an empty user name is passed as null.
        var error = await Task.Run(() => WindowsNet.SignIn(owner, SharePaths.Unc(host, first), user.Length > 0 ? user : null));
        // 85 (ERROR_ALREADY_ASSIGNED) means the host is signed in already.
        if (error is 0 or 85)
        {
            Log.Write("app", "signed in to " + host);
            await AppState.SendAsync("signed-in", host);
            Say("Signed in to " + host + ".");
        }
        // 1223 (ERROR_CANCELLED): the window was closed without signing in.
        else if (error != 1223)
        {
            Log.Write("app", $"sign-in to {host} failed: {error}");
            Say("Couldn't sign in to " + host + ": " + ShareKeeper.Explain(error));
        }
        // Refresh runs in every case, including a cancelled window.
        AppState.Current.Refresh();
    }

    /// <summary>Sign In and Forget Sign-in for a host, each only when it applies.</summary>
    private IEnumerable<MenuFlyoutItem> SignInItems(NasSettings nas, string host)
    {
        // SignInOffer.For decides from the saved user and the agent's sign-in need for this host.
        var (signIn, forget) = SignInOffer.For(Credentials.SavedUser(host),
            AppState.Current.Agent?.SignInNeededFor(host));
        if (signIn)
        {
			// The items are yielded lazily, so the checks above run when a menu enumerates them.
			yield return Mac.Item("Sign In to " + host, () => _ = SignInAsync(host, nas.UserFor(host)), true,
				"Opens Windows' own sign-in window. The password goes to Windows Credential Manager; NAS Sync never sees it.");
        }
        if (forget)
        {
            yield return Mac.Item("Forget Sign-in for " + host, () => _ = ForgetAsync(host), true,
                $"Windows forgets the password it keeps for {host}. Shares that are mounted stay mounted until you sign out of Windows.");
        }
    }

    /// <summary>A tinted box for a NAS whose sign-in failed, with a button to sign in again.</summary>
    private Border SignInBox(NasSettings nas, string host, string why)
    {
        // Three columns: the mark, the text, the button.
        var text = new Grid { ColumnSpacing = 12 };
        text.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        text.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        text.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var mark = Mac.Icon("\uEB90", 20, Mac.ToneBrush(Tone.Error));
        mark.VerticalAlignment = VerticalAlignment.Top;
        text.Children.Add(mark);
        var words = new StackPanel { Spacing = 2 };
        words.Children.Add(Mac.Text($"Sign in to {host} again", "MacHeadline"));
        // Trailing periods are trimmed and one is added back. For example, "wrong password." reads
        // "Wrong password. NAS Sync stopped trying…".
        words.Children.Add(Mac.Secondary(
            Sentence(why.TrimEnd('.')) + ". NAS Sync stopped trying, so the NAS doesn't block this PC for too many failed sign-ins.",
            "MacCallout", true));
        Grid.SetColumn(words, 1);
        text.Children.Add(words);
        var button = Mac.Button("Sign In", () => _ = SignInAsync(host, nas.UserFor(host)), "MacButton");
        button.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(button, "SignIn-" + host);

        Grid.SetColumn(button, 2);
        text.Children.Add(button);
        return Mac.TintBox(text, Mac.ToneColor(Tone.Error), 14, 12);
    }

    /// <summary>Forget Sign-in: Windows drops the password it keeps for the host.</summary>
    private static async Task ForgetAsync(string host)
    {
        // The positional pattern only matches a result that came back, so a null result shows
        // nothing.
        if (await SignInUi.ForgetAsync(host) is var (message, _))
        {
            Say(message);
        }
    }

    /// <summary>The Show on Desktop dialog: a box per share, and only the ones that changed are applied.</summary>
    private async Task DesktopAsync()
    {
        var nas = AppState.Current.Settings.Nas;
        var boxes = new StackPanel { Spacing = 6.5, Padding = new Thickness(0, 4, 0, 4) };
        // The boxes follow the arranged order, and each Tag carries (host, name) so the choice can
        // be mapped back to its share.
        foreach (var share in AppState.Current.Settings.ArrangedShares(nas.Shares))
        {
            var host = nas.HostOf(share);
            boxes.Children.Add(new CheckBox
            {
                Content = share.Host.Length > 0 ? share.Name + "  ·  " + host : share.Name,
                Tag = (host, share.Name),
                IsChecked = share.Desktop,
            });
        }

        var panel = new StackPanel { Spacing = 12, Width = 420 };
        panel.Children.Add(Mac.Text("Show on Desktop", "MacTitle2"));
        panel.Children.Add(Mac.Secondary(
            "Checked shares get a shortcut on the desktop. Unchecked ones stay mounted and syncing, and Open Folder still opens them.",
            "MacBody", true));
        var bulk = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        // Each iteration gets its own on, so each button sets every box to its own value.
        foreach (var (label, on) in new[] { ("Check All", true), ("Uncheck All", false) })
        {
            var button = Mac.Button(label, () =>
            {
                foreach (var box in boxes.Children.OfType<CheckBox>())
                {
                    box.IsChecked = on;
                }
            }, "MacButton");
            button.Padding = new Thickness(9, 1, 9, 2);
            button.MinHeight = 20;
            button.CornerRadius = new CornerRadius(5);
            button.FontSize = 12;
            bulk.Children.Add(button);
        }
        panel.Children.Add(bulk);
        panel.Children.Add(new ScrollViewer { Content = boxes, MinHeight = 120, MaxHeight = 360 });

        var dialog = new ContentDialog
        {
            Content = panel,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Ui.DialogRoot,
            RequestedTheme = Ui.Theme,
        };
        // The resource is set on this dialog only, so the 461 width applies to this dialog and no
        // other.
        dialog.Resources["ContentDialogMaxWidth"] = 461.0;
        AutomationProperties.SetName(dialog, "Show on Desktop");
        if (await Ui.Present(dialog, true, false, default(Ui.Place), false, null, null,
                Ui.Area(20, 12), Ui.Command(20)) != ContentDialogResult.Primary)
        {
            return;
        }

        // Only boxes whose state differs from the stored Desktop flag become changes. A null
        // IsChecked counts as off, and shares no longer found drop out.
        var changes = boxes.Children.OfType<CheckBox>()
            .Select(b => (Key: ((string, string))b.Tag, On: b.IsChecked ?? false))
            .Where(x => nas.Find(x.Key.Item1, x.Key.Item2) is { } share && share.Desktop != x.On)
            .Select(x => (x.Key.Item1, x.Key.Item2, x.On))
            .ToList();
        await SetDesktopAsync(changes);
    }

    /// <summary>Puts each share's desktop shortcut in place or takes it away, and records the ones that
    /// worked; the rest are named in the message.</summary>
    private async Task SetDesktopAsync(List<(string Host, string Name, bool On)> changes)
    {
        // An empty list returns before any message is set, so the current message stays.
        if (changes.Count == 0)
        {
            return;
        }
        var problems = new List<string>();
        var done = new List<(string Host, string Name, bool On)>();
        var nas = AppState.Current.Settings.Nas;
        foreach (var change in changes)
        {
            var share = nas.Find(change.Host, change.Name);
            var unc = SharePaths.Unc(change.Host, change.Name);
            try
            {
                if (change.On)
                {
                    // The icon is looked up on a worker thread, and the generic ShareIcon is used
                    // when none is found.
                    var icon = await Task.Run(() => SharePictures.Icon(change.Name, change.Host, nas))
                        ?? DesktopShortcuts.ShareIcon;
                    // The shortcut's name uses the share's explicit Host, which is null when the
                    // share is no longer found.
                    DesktopShortcuts.Create(DesktopShortcuts.Desktop, DesktopShortcuts.NameFor(change.Name, share?.Host),
                        unc, icon, null);
                }
                else
                {
                    DesktopShortcuts.Remove(DesktopShortcuts.Desktop, unc);
                }
                // Only successes are recorded; a failed shortcut is noted and the loop goes on
                // with the rest.
                done.Add(change);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or COMException)
            {
                problems.Add(change.Name + ": " + ex.Message);
            }
        }
        // All successes are written in one change after the loop. Find runs inside it, so the
        // flags land in the settings being written.
        await AppState.Current.ChangeAsync(s =>
        {
            foreach (var (host, name, on) in done)
            {
                if (s.Nas.Find(host, name) is { } theShare)
                {
                    theShare.Desktop = on;
                }
            }
        });
        Log.Write("app", "Show on Desktop: " + string.Join(", ", done.Select(c => c.Name + " " + (c.On ? "on" : "off"))));
        // Full success gives an empty message, which clears any earlier one.
        Say(problems.Count > 0 ? "Windows didn't allow a desktop shortcut for " + string.Join("; ", problems) : "");
    }
}
