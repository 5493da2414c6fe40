/*
 * Runs a modal dialog in which the user picks a saved NAS or types a new one, lists its shares,
 * chooses a share and optional folders, and gathers them in a pending list before saving.
 * ShowAsync builds every control and keeps the dialog's state in local variables that its local
 * functions capture. Nearly every event ends in UpdateMount, which recomputes the preview, the
 * enabled states and the Add title. Add writes the new folders through AppState.ChangeAsync, sends
 * the agent "signed-in" and "mount-now", then polls the agent status through MountedAsync and
 * returns a summary. Connections opened only for browsing go into a static list, and a
 * minute-by-minute sweep releases them, but only while no dialog is open.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using NasSync.Core;
using NasSync.Core.Nas;
using NasSync.Core.Status;

namespace NasSync.App.Pages;

/// <summary>
/// "Add a NAS Folder": a NAS and a share (or folders inside one). The chosen folders go
/// in the settings and the agent is told to mount them, so they stay mounted.
/// </summary>
internal static class AddShareDialog
{
    /// <summary>
    /// Text of the last item in the NAS popup. IsAnother recognises the new-NAS choice by comparing
    /// the selected text with this string, not by its index.
    /// </summary>
    private const string Another = "Another NAS";

    /// <summary>NAS folders whose connection was made by the folder window: host\share.
    /// Released once nothing is busy, a minute at a time.</summary>
    private static readonly List<(string host, string share)> Browsing = new();

    /// <summary>
    /// True while a dialog is on screen. Noted and SweepAsync check it, so no browsing connection
    /// is released while the dialog might still use it.
    /// </summary>
    private static bool _open;
    /// <summary>
    /// The token source of the sweep that is running now. Each Sweep cancels the previous one, so
    /// only one sweep loop is live, and ShowAsync cancels it when a dialog opens.
    /// </summary>
    private static CancellationTokenSource? _sweep;

    /// <summary>
    /// State of the Connect row. SetLink shows one indicator per state: the Connect button for
    /// Idle, the spinner for Busy, the check icon for Connected, and the warning icon with Try
    /// Again for Failed.
    /// </summary>
    private enum Link
    {
        Idle = 0,
        Busy = 1,
        Connected = 2,
        Failed = 3,
    }

    /// <param name="host">Pre-selects this NAS.</param>
    public static async Task<string?> ShowAsync(string? host = null)
    {
        // A snapshot of the settings taken when the dialog opens. Popup items are added in the
        // same order as entries, with Another last, so UseNasAsync can read
        // entries[pick.SelectedIndex] directly.
        var saved = AppState.Current.Settings.Nas;
        var entries = saved.All();
        var pick = new MacPopUp();
        AutomationProperties.SetName(pick, "NAS"); AutomationProperties.SetAutomationId(pick, "AddNas");
        // The main NAS gets a suffix in its popup text, which is why the host is always taken from
        // entries and never from the selected text.
        foreach (var e in entries) pick.Items.Add(e.Main ? $"{e.Host}  (main NAS)" : e.Host);
        pick.Items.Add(Another);
        var hostBox = Field("IP address or name, e.g. 192.168.1.5");
        AutomationProperties.SetName(hostBox, "Address"); AutomationProperties.SetAutomationId(hostBox, "AddHost");
        var userBox = Field("NAS username, e.g. jdoe");
        // The main NAS's user is filled in only when a main host is set; with an empty list the
        // box starts blank.
        userBox.Text = saved.Host.Length == 0 ? "" : saved.User;
        AutomationProperties.SetName(userBox, "Username"); AutomationProperties.SetAutomationId(userBox, "AddUser");
        var connect = Mac.Button("Connect");
        AutomationProperties.SetAutomationId(connect, "AddConnect");
        var spinner = Mac.Spinner();
        var ok = Mac.Icon("\uEC61", 14, Mac.B("MacGreen"));
        var warn = Mac.Icon("\uE814", 14, Mac.B("MacOrange"));
        var again = Mac.Button("Try Again");
        var step = Mac.Secondary("", "MacCallout", true);
        step.VerticalAlignment = VerticalAlignment.Center;

        // Connect / Try Again and the state of the sign-in, beside the user name field.
        var connectRow = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center,
            Children = { connect, spinner, ok, warn },
        };
        // Connect row in the first auto column, status text stretching across the star column, and
        // Try Again pinned to the right.
        var y = new Grid { ColumnSpacing = 10 };
        y.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        y.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        y.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        y.Children.Add(connectRow);
        Grid.SetColumn(step, 1); y.Children.Add(step);
        Grid.SetColumn(again, 2); y.Children.Add(again);
        // SetLink and UpdateConnect are local functions declared below; calling them here sets the
        // Idle look and keeps Connect disabled until both the address and the user have text.
        SetLink(Link.Idle, "Checks the NAS and whether its password is saved.");
        UpdateConnect();

        // Stays collapsed until "Another NAS" is picked; UseNasAsync toggles it.
        var newFields = new StackPanel { Spacing = 12, Visibility = Visibility.Collapsed, Children =
        {
            Form(10, ("Address", AwayFromHome.WithTailnet(hostBox)), ("Username", userBox)),
            y,
        } };
        var addressBlock = new StackPanel { Spacing = 12, Children =
        {
            Labeled("NAS", pick, width: 360),
            newFields,
        } };

        // The share: a popup when the NAS listed its shares, a typed name otherwise.
        var shareList = new MacPopUp { Visibility = Visibility.Collapsed, Width = 300 };
        AutomationProperties.SetName(shareList, "Share"); AutomationProperties.SetAutomationId(shareList, "AddShareName");
        var shareBox = Field("e.g. home");
        AutomationProperties.SetName(shareBox, "Share"); AutomationProperties.SetAutomationId(shareBox, "AddShareTyped");
        var shareSpinner = Mac.Spinner();
        shareSpinner.Visibility = Visibility.Collapsed;
        // The popup, the typed box and the spinner overlap in one grid cell; Connect,
        // SetSharesState and UseNasAsync keep just one of them visible at a time.
        var shareStack = new Grid { Children = { shareList, shareBox, shareSpinner } };
        shareSpinner.HorizontalAlignment = HorizontalAlignment.Left;
        var shareNote = Mac.Secondary("", "MacCallout", true); shareNote.Visibility = Visibility.Collapsed; // the why, when the list's empty

        // A folder inside the share. Empty mounts its root.
        var folderBox = Field("optional, e.g. Photos\\2026");
        AutomationProperties.SetName(folderBox, "Folder"); AutomationProperties.SetAutomationId(folderBox, "AddFolder");
        var chooseWords = new TextBlock { Text = "Choose" };
        var chooseSpinner = new MacSpinner(12)
        {
            Visibility = Visibility.Collapsed, HorizontalAlignment = HorizontalAlignment.Center,
        };
        var choose = Mac.Button("");
        // The label and the spinner share one cell, so showing the busy state keeps the button's size.
        choose.Content = new Grid { Children = { chooseWords, chooseSpinner } };
        AutomationProperties.SetName(choose, "Choose"); AutomationProperties.SetAutomationId(choose, "AddChoose");
        var addToList = Mac.Button("Add to List", null, "MacButton", true, "Puts this share or folder in the list below, so you can add more before clicking Add");
        AutomationProperties.SetAutomationId(addToList, "AddToList");
        var folderStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children =
        {
            folderBox, choose, addToList,
        } };
        var pathStack = new StackPanel { Spacing = 12, Children =
        {
            Form(12, ("Share", shareStack), ("Folder", folderStack)),
            shareNote,
        } };

        // Shares mounted on this PC that no NAS in the list names.
        var others = new StackPanel { Spacing = 6, Padding = new Thickness(6) };
        // Hidden until AddOthers finds at least one mounted share that is not already pending.
        var othersBox = Group("Mounted now, but not in the list", "sparkles",
            new ScrollViewer { Content = others, MaxHeight = 110,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, new Thickness(4, 4.9, 4, 4.9));
        othersBox.Visibility = Visibility.Collapsed;
        // The folders being added in this dialog - several, so one NAS needs one visit.
        var pendingRows = new StackPanel { Spacing = 6 };
        var pendingScroll = new ScrollViewer { Content = pendingRows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var pendingBox = Group("Folders to add", "\uE8F4", pendingScroll);
        pendingBox.Visibility = Visibility.Collapsed;
        // Holds the "Will mount" preview. mountShown caches its text, so UpdateMount rebuilds the
        // preview only when that text changes.
        var willMount = new Border { Visibility = Visibility.Collapsed };
        var mountShown = "";
        var error = Mac.Text("", "MacCallout", Mac.ForText(Tone.Bad), true);
        error.Visibility = Visibility.Collapsed;

        var panel = new StackPanel { Spacing = 18, Width = 592, Children =
        {
            new StackPanel { Spacing = 4, Children =
            {
                Mac.Text("Add a NAS Folder", "MacTitle2", null, false),
                Mac.Secondary("Choose a NAS and a share (or folders inside one), as many as you like. " +
                    "NAS Sync mounts them now and keeps them mounted, like the others.",
                    "MacCallout", true),
            } },
            Group("NAS", "server.rack", addressBlock),
            Group("Share and folder", "\uE8B7", pathStack),
            pendingBox,
            othersBox,
            willMount,
            error,
        } };
        var dialog = new ContentDialog
        {
            Content = panel, PrimaryButtonText = "Add", CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary, IsPrimaryButtonEnabled = false,
            XamlRoot = Ui.DialogRoot, RequestedTheme = Ui.Theme,
        };
        dialog.Resources["ContentDialogMaxWidth"] = 641.0; // the controls' width plus their padding, so no scroll bar
        // The content is our own panel, so the dialog gets its name here.
        AutomationProperties.SetName(dialog, "Add a NAS Folder");

        // Host and user the share fields belong to. Empty means no NAS is usable yet, which
        // disables the folder box and makes CurrentItem null.
        string chosenHost = "";
        string chosenUser = "";
        // Number of Connect calls in flight. While it is nonzero, CurrentItem is null and Choose
        // stays disabled, so a half-loaded share list can't be added.
        int loading = 0;
        // adding is true while Add is saving and waiting on the agent; opening is true while
        // Browse runs. Both disable the Add button through UpdateMount.
        bool adding = false;
        bool opening = false;
        // The folders this dialog is adding, in the order they were chosen.
        var pending = new List<AddItem>();
        var suggestions = new List<(string, string)>();
        // Cached primary button from the dialog's template; AddButton fills it on first success.
        Button? addButton = null;
        string? chooseTip = null;
        // Generation number bumped by every Connect and UseNasAsync. A listing whose number is no
        // longer current drops its result.
        int asked = 0;
        // Runs unawaited; its bump of asked makes any listing still loading for the previous
        // choice be ignored.
        pick.SelectionChanged += (_, _) => _ = UseNasAsync();
        shareList.SelectionChanged += (_, _) => UpdateMount();
        shareBox.TextChanged += (_, _) => UpdateMount();
        folderBox.TextChanged += (_, _) => UpdateMount();
        // Checks the path before adding. AcceptFolders may drop the item as a duplicate, so the
        // folder box is cleared only when the pending count actually grew.
        addToList.Click += (_, _) =>
        {
            var item = CurrentItem();
            if (item == null) return;
            if (NasFolders.Problem(item.Path) is { } problem) { ShowError(problem); return; }
            // Example: with 2 pending and the same item added again, the count stays 2 and the
            // typed folder is kept for editing.
            var before = pending.Count;
            AcceptFolders(new[] { item });
            if (pending.Count > before) folderBox.Text = ""; // on to the next one
        };
        // The folder window, opened inside the chosen share. Several folders can be picked.
        choose.Click += async (_, _) =>
        {
            // Share, host and user are captured at click time, so edits made during the awaits
            // below can't mix two NASes into one browse.
            string share = CurrentShare(), h = chosenHost, u = chosenUser;
            if (h.Length == 0 || share.Length == 0) return;
            ShowError("");
            // opening disables Choose and Add through UpdateMount until Browse returns.
            opening = true;
            chooseWords.Opacity = 0; chooseSpinner.Visibility = Visibility.Visible;
            ToolTipService.SetToolTip(choose, null); // the busy state is on the button, not in a tip
            UpdateMount();
            IReadOnlyList<string>? chosen = null;
            try
            {
                ShareKeeper.Browsed browsed;
                try
                {
                    var nasNow = AppState.Current.Settings.Nas;
                    // Browse runs on the thread pool with the settings as they are now. The
                    // finally restores the button before the result is examined, even when Browse
                    // throws.
                    browsed = await Task.Run(() => ShareKeeper.ForThisPc()
                        .Browse(nasNow, h, share, u.Length > 0 ? u : null));
                }
                finally
                {
                    opening = false;
                    chooseWords.Opacity = 1; chooseSpinner.Visibility = Visibility.Collapsed;
                    UpdateMount();
                }
                // A connection made just for browsing is noted, so it can be released later.
                if (browsed.Made) Noted(h, share);
                if (!browsed.Opened)
                {
                    ShowError(AddList.BrowseProblem(browsed.Code, browsed.Blocked, share));
                    return;
                }
                // The folder picker opens at the share's UNC root, so the chosen folders normally
                // lie inside it.
                var path = SharePaths.Unc(h, share);
                chosen = FolderDialog.PickMany(path,
                    $"Choose the folders in {share} to mount. Hold Ctrl to choose more than one.", "Choose");
            }
            finally
            {
                // The tip comes back in every outcome: picker opened, browse refused, or an
                // exception.
                ToolTipService.SetToolTip(choose, chooseTip);
            }
            // Null or empty means nothing was picked. Only a null result with a reported Failure
            // shows a message; a plain cancel stays silent.
            if (chosen is not { Count: > 0 })
            {
                if (chosen == null && FolderDialog.Failure is { } why)
                    ShowError($"Windows' folder chooser didn't open ({why}). Type the folder's path in the Folder box instead.");
                return;
            }
            // One item per folder, each on its own NAS; folders that aren't on one are counted.
            var settingsNow = AppState.Current.Settings.Nas;
            // ForPath turns each picked path into a NAS host and path, or null when it isn't on
            // one; it uses WindowsNet, so it runs off the UI thread.
            var split = await Task.Run(() => chosen.Select(c =>
                NasFolders.ForPath(c, new WindowsNet())).ToList());
            var items = new List<AddItem>();
            int elsewhere = 0;
            foreach (var entry in split)
            {
                if (entry is { } e)
                {
                    var (folderHost, folderPath) = e;
                    // A folder on the dialog's host keeps the dialog's user; a folder that
                    // resolved to another host takes that host's user from the settings.
                    items.Add(new AddItem(folderHost, NasSettings.SameHost(folderHost, h)
                        ? u : settingsNow.UserFor(folderHost), folderPath));
                }
                else elsewhere++;
            }
            // elsewhere is only counted here; AcceptFolders turns it into the message.
            AcceptFolders(items, elsewhere);
        };
        hostBox.TextChanged += (_, _) => NasHostChanged();
        userBox.TextChanged += (_, _) => NasHostChanged();
        connect.Click += async (_, _) => await ConnectAsync();
        again.Click += async (_, _) => await ConnectAsync();

        // Add every folder the list holds: the NAS and user go in the shared settings,
        // and the agent is told to mount them.
        string? said = null;
        // The deferral keeps the dialog open until this handler finishes. Setting args.Cancel
        // keeps it open afterwards, which is how errors and the "already listed" case stay
        // visible.
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            var deferral = args.GetDeferral();
            try
            {
                var toAdd = ToAdd();
                // Nothing to add: the dialog simply stays open.
                if (toAdd.Count == 0) { args.Cancel = true; return; }
                // A path Windows can't mount is caught before the settings change.
                foreach (var t in toAdd)
                    if (NasFolders.Problem(t.Path) is { } problem) { ShowError(problem); args.Cancel = true; return; }
                var s = AppState.Current.Settings.Nas;
                // The split uses the settings as they are now. Items already present aren't saved
                // again but still appear in the summary as Already.
                var fresh = toAdd.Where(i => s.Find(i.Host, i.Path) == null).ToList();
                var exists = toAdd.Where(i => s.Find(i.Host, i.Path) != null)
                    .Select(i => NasFolders.Shown(s, i.Host, i.Path)).ToList();
                // Example: the user picks two folders that are both in the list; fresh is empty,
                // Summary's second text explains this, and nothing is saved.
                if (fresh.Count == 0)
                {
                    // Everything chosen is already in the list: say so and keep the dialog open.
                    ShowError(AddList.Summary(exists.Select(e => (e, AddList.Outcome.Already)).ToList()).Item2 ?? "");
                    args.Cancel = true;
                    return;
                }
                ShowError("");
                SetAdding(true);
                // Records whether the list had no main NAS before this add; it is used only for
                // the log line after saving.
                bool first = s.Host.Trim().Length == 0;
                try
                {
                // Inside the change callback Find is checked again on the settings being changed,
                // so an item added meanwhile isn't stored twice. The first item on an empty list
                // becomes the main NAS with AutoConnect on. Items on the main host store just
                // their path; items on other hosts carry their host and a user, falling back to
                // the settings' user for that host.
                await AppState.Current.ChangeAsync(settings =>
                {
                    foreach (var it in fresh)
                    {
                        // The first NAS added to an empty list becomes the main one.
                        if (settings.Nas.Host.Trim().Length == 0) { settings.Nas.Host = it.Host; settings.Nas.User = it.User; settings.Nas.AutoConnect = true; }
                        if (settings.Nas.Find(it.Host, it.Path) == null)
                            settings.Nas.Shares.Add(NasSettings.SameHost(settings.Nas.Host, it.Host)
                                ? new ShareSetting { Name = it.Path }
                                : new ShareSetting { Name = it.Path, Host = it.Host,
                                    User = it.User.Length > 0 ? it.User : settings.Nas.UserFor(it.Host) });
                    }
                });
                var now = AppState.Current.Settings.Nas;
                var uncs = fresh.Select(i => SharePaths.Unc(i.Host, i.Path)).ToList();
                foreach (var unc in uncs) Log.Write("app", $"share {unc} added");
                if (first && now.Host.Length > 0)
                    Log.Write("app", $"main NAS set to {now.Host} as {now.User}: this PC's first NAS, so NAS Mount is on");
                // Taken before the messages are sent, so MountedAsync accepts only a mount check
                // that finished after this request.
                var askedUtc = DateTime.UtcNow;
                // One "signed-in" message per distinct host, trimmed and compared without case,
                // before a single "mount-now".
                foreach (var h in fresh.Select(i => i.Host.Trim()).Distinct(StringComparer.OrdinalIgnoreCase))
                    await AppState.SendAsync("signed-in", h);
                await AppState.SendAsync("mount-now");
                // states has one entry per UNC in the same order, so states[k] belongs to
                // fresh[k]. Anything not Mounted, including unknown, is reported as Queued.
                var states = await MountedAsync(uncs, askedUtc);
                // Each item's own verdict, named the way the NAS list names it.
                var results = fresh.Select((item, k) => (NasFolders.Shown(now, item.Host, item.Path),
                    states[k] == ShareState.Connected ? AddList.Outcome.Mounted : AddList.Outcome.Queued))
                    .Concat(exists.Select(e => (e, AddList.Outcome.Already))).ToList();
                // The value ShowAsync returns; it stays null when the dialog is cancelled or
                // nothing is saved.
                said = AddList.Summary(results).Item1;
                }
                finally { SetAdding(false); }
            }
            finally { deferral.Complete(); }
        };
        // Pre-select the NAS asked for, or the first one.
        var index = host == null ? 0 : entries.FindIndex(n => NasSettings.SameHost(n.Host, host));
        pick.SelectedIndex = entries.Count == 0 ? 0 : Math.Max(0, index);
        // With no saved NAS, index 0 is Another NAS, and UseNasAsync is called directly to show
        // the new-NAS fields.
        if (entries.Count == 0) _ = UseNasAsync();
        // Marks the dialog open and cancels any sweep before the dialog shows. The finally below
        // clears the flag and starts a fresh sweep, whether the user added or cancelled.
        _open = true;
        _sweep?.Cancel();
        // Suggestions load in the background while the dialog is already showing; AddOthers fills
        // the box when they arrive.
        _ = LoadSuggestionsAsync();
        try
        {
            await Ui.Present(dialog, true);
        }
        finally { _open = false; Sweep(); }
        return said;

        void SetLink(Link state, string text)
        {
            connect.Visibility = state == Link.Idle ? Visibility.Visible : Visibility.Collapsed;
            spinner.Visibility = state == Link.Busy ? Visibility.Visible : Visibility.Collapsed;
            ok.Visibility = state == Link.Connected ? Visibility.Visible : Visibility.Collapsed;
            warn.Visibility = again.Visibility = state == Link.Failed ? Visibility.Visible : Visibility.Collapsed;
            // The status text uses the stronger text colour only for an outcome (Connected or
            // Failed), not for idle or busy hints.
            step.Foreground = Mac.B(state is Link.Connected or Link.Failed ? "MacText" : "MacSecondaryText");
            step.Text = text;
        }

        void UpdateConnect() =>
            connect.IsEnabled = hostBox.Text.Trim().Length > 0 && userBox.Text.Trim().Length > 0;

        // Looks up the template part by name. ??= stores null when it isn't found, so the lookup
        // is tried again on the next call.
        Button? AddButton() => addButton ??= Ui.Part<Button>(dialog, "PrimaryButton");

        bool IsAnother() => pick.SelectedItem as string == Another;

        // Takes the popup selection when the popup is visible, otherwise the typed name, then
        // trims spaces and slashes. Example: " \home/ " becomes "home".
        string CurrentShare() =>
            (shareList.Visibility == Visibility.Visible ? shareList.SelectedItem as string : shareBox.Text)
                ?.Trim().Trim('\\', '/') ?? "";

        string CurrentPath() => SharePaths.Entry(CurrentShare(), folderBox.Text);

        // Null while no NAS is chosen, while a listing is loading, or while no share is given;
        // this is what keeps Add to List and the preview off.
        AddItem? CurrentItem() =>
            chosenHost.Length <= 0 || loading != 0 || CurrentShare().Length <= 0
                ? null
                : new AddItem(chosenHost, chosenUser, CurrentPath());

        bool HasFolder() => SharePaths.Clean(folderBox.Text).Length > 0;

        // The folders Add would save: the pending list combined with the current fields as
        // AddList.ToAdd decides, given whether a folder is typed.
        List<AddItem> ToAdd() => AddList.ToAdd(pending, CurrentItem(), HasFolder());

        // The central refresh, called after almost every change. It is idempotent, so extra calls
        // cost only the redraw checks.
        void UpdateMount()
        {
            var fields = CurrentItem();
            bool counts = AddList.FieldsCount(fields, HasFolder(), pending);
            string lead = pending.Count == 0 ? "Will mount: " : "Will also mount: ";
            // shown is used only to detect a change; the preview itself renders the UNC with the
            // lead as a separate prefix.
            string shown = counts ? lead + SharePaths.Unc(chosenHost, CurrentPath()) : "";
            if (shown != mountShown)
            {
                mountShown = shown;
                willMount.Child = shown.Length > 0
                    ? Mac.PathLines(SharePaths.Unc(chosenHost, CurrentPath()), "MacCallout", Mac.B("MacSecondaryText"), lead, "", "", 1, true)
                    : null;
            }
            willMount.Visibility = counts ? Visibility.Visible : Visibility.Collapsed;
            var share = CurrentShare();
            folderBox.IsEnabled = chosenHost.Length > 0;
            // Choose needs a host and a share, no listing in flight, and no browse already open.
            choose.IsEnabled = chosenHost.Length > 0 && share.Length > 0 && loading == 0 && !opening;
            var tip = "Opens " + (share.Length > 0 ? share : "the share") + " in a folder window, to choose one or more folders in it";
            if (tip != chooseTip)
            {
                chooseTip = tip;
                ToolTipService.SetToolTip(choose, tip);
            }
            // Add to List stays off when the fields are incomplete, when they match an item
            // already pending, or while saving.
            addToList.IsEnabled = fields != null && !pending.Any(x => AddList.Same(x, fields)) && !adding;
            var toAdd = ToAdd();
            var title = AddList.AddTitle(toAdd.Count);
            dialog.IsPrimaryButtonEnabled = toAdd.Count > 0 && !adding && !opening;
            // While saving, the button keeps its spinner; SetAdding(false) restores the title and
            // calls back here.
            if (!adding)
            {
                dialog.PrimaryButtonText = title;
                var button = AddButton();
                if (button != null && button.Content as string != title) button.Content = title;
            }
        }

        void SetAdding(bool on)
        {
            adding = on;
            if (AddButton() is { } button)
                button.Content = on ? new MacSpinner(12) : (object)AddList.AddTitle(ToAdd().Count);
            // The rows are rebuilt so their remove buttons are disabled and dimmed while saving.
            ShowPending();
            UpdateMount();
        }

        void ShowPending()
        {
            // All rows are rebuilt on every call, so each remove handler always matches the
            // current pending list.
            pendingRows.Children.Clear();
            var nas = AppState.Current.Settings.Nas;
            foreach (var item in pending)
            {
                var label = NasFolders.Label(nas, item.Host, item.Path);
                var row = new Grid { ColumnSpacing = 8, Background = new SolidColorBrush(Colors.Transparent) };
                row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                var icon = Mac.Icon("\uE8B7", 14, Mac.B("MacSecondaryText"));
                icon.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(icon);
                // The host is shown only for items that aren't on the main NAS.
                var hostNote = NasFolders.IsMain(nas, item.Host) ? "" : "  ·  " + item.Host;
                var pathLines = Mac.PathLines(item.Path, "MacBody", null, "", hostNote, hostNote, 1, true);
                Grid.SetColumn(pathLines, 1); row.Children.Add(pathLines);
                var remove = new Button
                {
                    Style = Ui.StyleOf("MacBareButton"),
                    Content = Mac.Symbol("minus.circle.fill", 14, Mac.B("MacSecondaryText")),
                    IsEnabled = !adding, Opacity = adding ? 0.4 : 1,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                AutomationProperties.SetName(remove, $"Take {label} out of the list");
                ToolTipService.SetToolTip(remove, $"Takes {label} out of the list");
                var it = item;
                remove.Click += (_, _) =>
                {
                    // Removal matches by AddList.Same, not by reference. AddOthers then runs, so a
                    // removed item that is also a mounted suggestion shows up there again.
                    pending.RemoveAll(x => AddList.Same(x, it));
                    ShowPending();
                    AddOthers();
                    UpdateMount();
                };
                Grid.SetColumn(remove, 2); row.Children.Add(remove);
                ToolTipService.SetToolTip(row, "Will mount: " + SharePaths.Unc(item.Host, item.Path));
                pendingRows.Children.Add(row);
            }
            // Beyond four rows the list becomes a 116-high scroll area with tighter padding;
            // otherwise NaN lets it size to its rows.
            bool scrolls = pending.Count > 4;
            pendingRows.Padding = new Thickness(scrolls ? 6 : 0);
            pendingScroll.Height = scrolls ? 116 : double.NaN;
            // Index 1 is the border that Group adds after its heading.
            if (pendingBox.Children[1] is Border box)
                box.Padding = scrolls ? new Thickness(4, 4.9, 4, 4.9) : new Thickness(11);
            pendingBox.Visibility = pending.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        void AddOthers()
        {
            others.Children.Clear();
            var nas = AppState.Current.Settings.Nas;
            // Each suggestion becomes an item with the settings' user for its host; suggestions
            // already pending are skipped.
            foreach (var (otherHost, otherShare) in suggestions)
            {
                var item = new AddItem(otherHost, nas.UserFor(otherHost), otherShare);
                if (pending.Any(x => AddList.Same(x, item))) continue;
                var label = NasFolders.Label(nas, otherHost, otherShare);
                var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
                var drive = Shapes.DriveOutlinePlus(14.39, Mac.B("MacLink"), false);
                drive.Margin = new Thickness(0.5, 0, 0, 0);
                content.Children.Add(drive);
                content.Children.Add(Mac.Text(label, "MacBody", Mac.B("MacLink"), false));
                var link = new Button { Style = Ui.StyleOf("MacLinkButton"), Content = content };
                AutomationProperties.SetName(link, label);
                ToolTipService.SetToolTip(link, "Puts it in the list of folders to add");
                link.Click += (_, _) => AcceptFolders(new[] { item });
                others.Children.Add(link);
            }
            // The box shows only when at least one suggestion is left after that filtering.
            othersBox.Visibility = others.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        void AcceptFolders(IReadOnlyList<AddItem> found, int elsewhere = 0)
        {
            var s = AppState.Current.Settings.Nas;
            // AddList.Adding returns the new pending list and the items that are already in the
            // settings; those only feed the message.
            var (kept, already) = AddList.Adding(found, pending, s);
            pending = kept;
            var text = AddList.AlreadyText(already.Select(a => NasFolders.Shown(s, a.Host, a.Path)).ToList());
            if (elsewhere > 0)
            {
                // Example: one picked folder that isn't on a NAS, with nothing else found, gives
                // the "That folder isn't on a NAS" text; two found plus one elsewhere gives "One
                // folder isn't on a NAS".
                var left = found.Count == 0 && elsewhere == 1
                    ? "That folder isn't on a NAS. Choose a folder inside a NAS share."
                    : elsewhere == 1
                        ? "One folder isn't on a NAS, so it was left out."
                        : $"{elsewhere} folders aren't on a NAS, so they were left out.";
                text = text + (text.Length == 0 ? "" : " ") + left;
            }
            // An empty text hides the error line, so a clean add also clears an earlier message.
            ShowError(text);
            ShowPending();
            AddOthers();
            UpdateMount();
        }

        void ShowError(string text)
        {
            error.Text = text;
            error.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        void SetSharesState(List<NasShare>? found, string note)
        {
            shareList.Items.Clear();
            // A null result is treated as an empty list. The popup shows only when at least one
            // share came back, with the first one selected; otherwise the typed box shows.
            foreach (var s in found ?? new List<NasShare>()) shareList.Items.Add(s.Name);
            bool listed = shareList.Items.Count > 0;
            shareList.Visibility = listed ? Visibility.Visible : Visibility.Collapsed;
            shareBox.Visibility = listed ? Visibility.Collapsed : Visibility.Visible;
            if (listed) shareList.SelectedIndex = 0;
            shareNote.Text = note;
            shareNote.Visibility = note.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateMount();
        }

        /// <summary>Lists the NAS's shares, signing in first when asked to and Windows
        /// refuses; false when a newer request took over or the sign-in failed.</summary>
        async Task<bool> Connect(string h, string u, bool askToSignIn)
        {
            // The loading count keeps CurrentItem null until the finally. mine records this
            // request's generation.
            loading++;
            int mine = ++asked;
            shareSpinner.Visibility = Visibility.Visible;
            shareList.Visibility = shareBox.Visibility = Visibility.Collapsed;
            UpdateMount();
            try
            {
                var (found, failure) = await ListAsync(h);
                // A newer request has started; this one returns without touching the fields or the
                // status line.
                if (mine != asked) return false;
                if (found == null && failure == 5 && askToSignIn) // access denied
                {
                    SetLink(Link.Busy,
                        $"Windows asks for the password of {(u.Length > 0 ? u : "your account")} on {h}. " +
                        "Tick \"Remember my credentials\" so its shares mount by themselves.");
                    // Owner handle 0 when the app has no window yet. The sign-in is asked against
                    // the host's IPC$ share and runs off the UI thread.
                    nint owner = App.Window?.Handle ?? 0;
                    var code = await Task.Run(() => WindowsNet.SignIn(owner, SharePaths.Unc(h, "IPC$"),
                        u.Length > 0 ? u : null));
                    if (code == 1223) // cancelled
                    {
                        SetLink(Link.Failed, "Not signed in, so its shares can't be listed yet.");
                        return false;
                    }
                    if (code is not (0 or 85)) // neither success nor already connected
                    {
                        Log.Write("app", $"sign-in to {h} failed: {code}");
                        SetLink(Link.Failed, $"Couldn't sign in: {ShareKeeper.Explain(code)}");
                        return false;
                    }
                    Log.Write("app", $"signed in to {h}");
                    (found, failure) = await ListAsync(h);
                    if (mine != asked) return false;
                }
                // A null list means Windows reported an error, shown through Explain; an empty
                // list means the account can see no shares. Both fall back to typing a name.
                SetSharesState(found,
                    found == null ? $"{h} didn't list its shares ({ShareKeeper.Explain(failure)}). Type a share's name instead." :
                    found.Count == 0 ? $"{h} listed no shares this account can use. Type a share's name if you know one." : "");
                return true;
            }
            finally
            {
                loading--;
                // The spinner is hidden only if this is still the latest request, since a newer
                // one owns it now.
                if (mine == asked) shareSpinner.Visibility = Visibility.Collapsed;
                UpdateMount();
            }
        }

        async Task UseNasAsync()
        {
            // Invalidates any listing in flight, then clears the host, share, folder and notes
            // left by the previous choice.
            asked++;
            shareSpinner.Visibility = Visibility.Collapsed;
            ShowError("");
            chosenHost = chosenUser = "";
            shareList.Items.Clear();
            shareBox.Text = "";
            folderBox.Text = "";
            shareNote.Visibility = Visibility.Collapsed;
            // For a new NAS the typed share stays disabled until Connect succeeds, since no host
            // is chosen yet.
            if (IsAnother())
            {
                newFields.Visibility = Visibility.Visible;
                shareList.Visibility = Visibility.Collapsed;
                shareBox.Visibility = Visibility.Visible;
                shareBox.IsEnabled = false;
                SetLink(Link.Idle, "Checks the NAS and whether its password is saved.");
                UpdateMount();
                return;
            }
            newFields.Visibility = Visibility.Collapsed;
            shareBox.IsEnabled = true;
            var entry = entries[pick.SelectedIndex];
            chosenHost = entry.Host;
            chosenUser = entry.User;
            // A saved NAS is listed without a sign-in prompt; a refusal just leaves the typed
            // share box with a note.
            await Connect(entry.Host, entry.User, false);
        }

        /// <summary>The shares mounted on this PC that no NAS in the list names.</summary>
        async Task LoadSuggestionsAsync()
        {
            var listedNas = AppState.Current.Settings.Nas;
            // SmbConnections runs on the thread pool; MountedOther keeps the mounted shares that
            // no listed NAS names.
            suggestions = await Task.Run(() => NasFolders.MountedOther(listedNas,
                new WindowsNet().SmbConnections()));
            AddOthers();
        }

        void NasHostChanged()
        {
            // The address and user boxes matter only for a new NAS. Any edit to them drops the
            // connected host, so the shares must be fetched again with Connect.
            if (!IsAnother()) return;
            chosenHost = chosenUser = "";
            shareBox.IsEnabled = false;
            SetLink(Link.Idle, "Checks the NAS and whether its password is saved.");
            UpdateConnect();
            UpdateMount();
        }

        async Task ConnectAsync()
        {
            ShowError("");
            // Slashes are trimmed, then separators, spaces and other path characters are refused.
            // Example: "nas.local/" becomes "nas.local" and passes; "\\nas\share" trims to
            // "nas\share" and is refused for its backslash.
            var h = hostBox.Text.Trim().Trim('\\', '/');
            var u = userBox.Text.Trim();
            var nas = AppState.Current.Settings.Nas;
            if (h.Length == 0 || h.Any(c => char.IsWhiteSpace(c) || "\\/:*?\"<>|".Contains(c)))
            {
                ShowError("Enter just the NAS's name or address, like 192.168.1.5 or nas.local.");
                return;
            }
            if (u.Length == 0)
            {
                ShowError("Enter the account to sign in to that NAS with.");
                return;
            }
            var listed = nas.All().FirstOrDefault(n => NasSettings.SameHost(n.Host, h));
            // A host already listed with a different, non-empty user is refused; the user
            // comparison ignores case, and a listed entry without a user accepts any user.
            if (listed != null && !string.Equals(listed.User, u, StringComparison.OrdinalIgnoreCase) && listed.User.Length > 0)
            {
                ShowError($"{h} is already in the list with the account {listed.User}. Windows allows one account for each NAS, so use that one.");
                return;
            }
            // The boxes are locked during the check so NasHostChanged can't clear chosenHost
            // partway through; the finally unlocks them on every path.
            hostBox.IsEnabled = userBox.IsEnabled = false;
            SetLink(Link.Busy, "Checking…");
            int gen = asked;
            try
            {
                var reached = await Task.Run(() => new WindowsNet().Reachable(h));
                if (gen != asked) return;
                if (!reached)
                {
                    SetLink(Link.Failed, $"Can't reach {h} on port 445 (SMB). Check the address, that the NAS is on, and that this PC is on its network.");
                    return;
                }
                // chosenHost is set before listing, but the loading count keeps CurrentItem null
                // until the list is in. On failure the host is cleared again.
                chosenHost = h;
                chosenUser = u;
                if (await Connect(h, u, true))
                {
                    shareBox.IsEnabled = true;
                    SetLink(Link.Connected, $"Connected to {h}. Choose a share below.");
                    return;
                }
                if (asked == gen + 1) chosenHost = chosenUser = "";
            }
            finally
            {
                hostBox.IsEnabled = userBox.IsEnabled = true;
                UpdateMount();
            }
        }
    }

    /// <summary>A folder window made a connection to this NAS share; it is released
    /// once nothing needs it.</summary>
    private static void Noted(string host, string share)
    {
        // Host and share are compared without case, so the same share is noted only once.
        if (!Browsing.Any(b => NasSettings.SameHost(b.host, host) &&
            string.Equals(b.share, share, StringComparison.OrdinalIgnoreCase)))
            Browsing.Add((host, share));
        // Only when no dialog is open; the dialog sweeps when it closes.
        if (!_open) Sweep();
    }

    private static void Sweep()
    {
        // Cancels the sweep that is running and starts a new one with a fresh token, unawaited.
        _sweep?.Cancel();
        _ = SweepAsync((_sweep = new CancellationTokenSource()).Token);
    }

    private static async Task SweepAsync(CancellationToken stop)
    {
        // Up to 16 passes: the first runs at once, the rest a minute apart, so about a quarter of
        // an hour in all. A cancel, an open dialog or an empty list ends it.
        for (int i = 0; i < 16; i++)
        {
            if (i > 0) try { await Task.Delay(TimeSpan.FromMinutes(1), stop); }
            catch (OperationCanceledException) { return; }
            if (stop.IsCancellationRequested || _open || Browsing.Count == 0) return;
            // Wait while the agent is busy.
            var a = await Task.Run(() => AgentStatus.Load());
            // A fresh agent status that shows sync pairs, notes or a mount check running skips
            // this pass, and the next one comes a minute later.
            if (a is { Fresh: true } && (a.RunningPairs.Count > 0 || a.NotesRunning || a.MountChecking)) continue;
            if (stop.IsCancellationRequested || _open) return;
            // Remove exactly what was released: a folder noted meanwhile stays.
            var made = Browsing.ToList();
            var nas = AppState.Current.Settings.Nas;
            var left = await Task.Run(() =>
            {
                var keeper = ShareKeeper.ForThisPc();
                return made.Where(m => keeper.EndBrowse(nas, m.host, m.share) != null).ToList();
            });
            // Example: made holds A and B, B stays, and C is noted meanwhile; afterwards the list
            // holds B and C.
            Browsing.RemoveAll(m => made.Contains(m) && !left.Contains(m));
            if (Browsing.Count == 0) return;
        }
    }

    /// <summary>The state of each of these shares in the first agent check that finished
    /// after <paramref name="askedUtc"/>, polled every half second; all unknown when the
    /// agent doesn't answer or the time runs out.</summary>
    private static async Task<List<ShareState?>> MountedAsync(IReadOnlyList<string> uncs, DateTime askedUtc)
    {
        // The all-unknown answer, one null per UNC, returned when the agent is silent or time runs
        // out.
        var none = uncs.Select(_ => (ShareState?)null).ToList();
        // Half-second polls, 60 for one share plus 20 for each extra one, capped at 240. Examples:
        // 1 share waits up to 30 s, 3 shares 50 s, 10 or more 2 minutes.
        int tries = Math.Min(240, 60 + 20 * (uncs.Count - 1));
        for (int i = 0; i < tries; i++)
        {
            await Task.Delay(500);
            var s = await Task.Run(() => AgentStatus.Load());
            // A status that isn't fresh means no agent is answering, so polling stops at once.
            if (s is not { Fresh: true }) return none; // nothing answering
            // Wait until no mount check is running and the last one finished after the request.
            if (s.MountChecking || s.LastMountCheckUtc is not { } at || at <= askedUtc) continue;
            var found = uncs.Select(unc => s.Shares.FirstOrDefault(x =>
                string.Equals(x.Unc, unc, StringComparison.OrdinalIgnoreCase))).ToList();
            // Only a check that reports every UNC counts; if any is missing, polling goes on.
            if (found.All(x => x != null)) return found.Select(x => (ShareState?)x!.State).ToList();
        }
        return none;
    }

    private static TextBox Field(string placeholder) => new()
    {
        PlaceholderText = placeholder, Width = 302, Margin = new Thickness(-1),
    };

    private static Grid Form(double apart, params (string label, FrameworkElement field)[] rows)
    {
        // Label column sized to the widest label; the field column takes the rest. Each pair gets
        // its own auto-height row.
        var grid = new Grid { ColumnSpacing = 10, RowSpacing = apart };
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        foreach (var (label, field) in rows)
        {
            var r = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            var text = Mac.Secondary(label, "MacBody", false);
            text.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetRow(text, r); grid.Children.Add(text);
            field.HorizontalAlignment = HorizontalAlignment.Left;
            field.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetRow(field, r); Grid.SetColumn(field, 1); grid.Children.Add(field);
        }
        return grid;
    }

    /// <summary>One labelled row beside its popup.</summary>
    private static Grid Labeled(string label, FrameworkElement popUp, double width)
    {
        // The label and popup are centred inside a grid of fixed width that is itself
        // left-aligned.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        var labelText = Mac.Text(label, "MacBody", null, false);
        labelText.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(labelText);
        popUp.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(popUp);
        return new Grid { Width = width, HorizontalAlignment = HorizontalAlignment.Left, Children = { row } };
    }

    /// <summary>A titled group: an icon and a heading, then a grouped box around the content.</summary>
    private static StackPanel Group(string title, string glyph, UIElement content, Thickness? padding = null)
    {
        var panel = new StackPanel { Spacing = 3 };
        var heading = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10,
            Margin = new Thickness(11.5, 0, 0, 0),
        };
        var brush = Mac.B("MacText");
        // Drawn is tried first; when it returns null the same name is passed to Symbol.
        FrameworkElement icon = Mac.Drawn(glyph, 12, brush) ?? Mac.Symbol(glyph, 13, brush);
        icon.VerticalAlignment = VerticalAlignment.Center;
        heading.Children.Add(icon);
        heading.Children.Add(Mac.Text(title, "MacCallout", null, false, FontWeights.Medium));
        panel.Children.Add(heading);
        // The border is the panel's second child, which ShowPending relies on when it adjusts the
        // padding.
        var border=Mac.GroupBox(content, 14);
        border.Padding=padding??new Thickness(11);
        panel.Children.Add(border);
        return panel;
    }

    /// <summary>The NAS's shares, or null and Windows' error code.</summary>
    private static async Task<(List<NasShare>? found, int error)> ListAsync(string host)
    {
        try
        {
            // Error 0 goes with a list. A Win32Exception becomes a null list plus its native code,
            // which Connect tests for access denied and passes to Explain; other exceptions
            // propagate.
            return (await Task.Run(() => ShareList.Find(host)), 0);
        }
        catch (Win32Exception e)
        {
            return (null, e.NativeErrorCode);
        }
    }
}
