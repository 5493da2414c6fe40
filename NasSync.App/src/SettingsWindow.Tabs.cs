/*
 * Builds the General, NAS, Schedules, Support and License tabs, the import half of the Backup tab,
 * and small layout helpers several tabs share. Each builder yields sections from the current
 * settings; its controls either save at once through ChangeAsync or run an action that sends a
 * command to the background agent with AppState.SendAsync. Actions put their outcome in _form and
 * call Redraw, since _form is not part of Draw's stamp. Slow work such as startup items,
 * reachability, sign-in, credential reads and the diagnostics zip runs on Task.Run and reports
 * back on the UI thread.
 */
using NasSync.App.Pages;
using NasSync.App.Services;
using NasSync.Core;
using NasSync.Core.Alerts;
using NasSync.Core.Licensing;
using NasSync.Core.Nas;
using NasSync.Core.Status;
using NasSync.Core.Sync;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using Windows.System;
using WinRT.Interop;

namespace NasSync.App;

// The tab panes of the Settings window (General, NAS, Schedules, Support, License).
public sealed partial class SettingsWindow
{
    // ----- General ---------------------------------------------------------------------

    private IEnumerable<UIElement> GeneralTab()
    {
        var s = AppState.Current.Settings;
        // The three labels must stay in the order of Appearances.All, since the chosen index looks
        // up the value to save. A stored value not in that list gives IndexOf -1, which Math.Max
        // turns into 0, so it shows as System.
        var row = Mac.Segmented([("System", ""), ("Light", ""), ("Dark", "")],
            Math.Max(0, Array.IndexOf(Appearances.All, s.Appearance)),
            (int i) => _ = ChangeAsync(x => x.Appearance = Appearances.All[i], "appearance set to " + Appearances.All[i]),
            207, "Appearance");
        row.Margin = new Thickness(76.5, 0, 0, 0);
        yield return Mac.SettingsSection("Appearance",
            [row],
            "System follows the light or dark mode chosen in Windows.", null);

        // Starting in the notification area lives here, not on the Schedules tab.
        var (startNote, startTrouble) = StartWords(s.StartAtSignIn);
        // The checkbox is disabled when StartAtSignIn.Folder is null, the case StartWords
        // describes as running on a test data folder.
        var startControls = new List<UIElement>
        {
            Mac.CheckBox("Start NAS Sync in the notification area when I sign in to Windows", s.StartAtSignIn,
                on => _ = StartAsync(on), "StartAtSignIn", StartAtSignIn.Folder is not null),
        };
        // The note is shown for trouble, for a message left by StartAsync, or for the test-folder
        // case. The first two show in the warning colour, with StartAsync's message taking
        // precedence over StartWords'; otherwise it is the plain secondary note.
        if (startTrouble || _form.StartMessage.Length > 0 || StartAtSignIn.Folder is null)
        {
            var note = startTrouble || _form.StartMessage.Length > 0
                ? Mac.Text(_form.StartMessage.Length > 0 ? _form.StartMessage : startNote, "MacCallout",
                           Mac.ForText(Tone.Warn), true)
                : Mac.Secondary(startNote, "MacCallout", true);
            // The negative top margin tucks the note up under the checkbox and indents it.
            note.Margin = new Thickness(20, -4, 0, 0);
            startControls.Add(note);
        }
        yield return Mac.SettingsSection("Notification area", startControls,
            "The background jobs run while NAS Sync's icon is in the notification area by the clock, whether or not this window is open.", null);

        // Sent on demand, to see how the alerts look.
        var test = Mac.Button("Send a Test Alert", () => _ = TestAlertAsync(), "MacButton",
            AppState.Current.AgentRunning,
            AppState.Current.AgentRunning ? "Shows a notification, to see how NAS Sync's alerts look"
                                          : "NAS Sync isn't running in the background, so it can't send one");
        AutomationProperties.SetAutomationId(test, "TestAlert");
        var testLine = Mac.Line(test);
        // _form.AlertMessage keeps the last test's outcome beside the button for as long as the
        // window is open.
        if (_form.AlertMessage.Length > 0)
            Mac.Append(testLine, Mac.Secondary(_form.AlertMessage, "MacCallout"));

        // Windows already decides what shows as a banner and what stays in the notification
        // center, so NAS Sync links to its settings rather than repeating them.
        var notificationSettings = Mac.Button("Notification Settings", () =>
        {
            // The ms-settings URI opens Windows' notification page; the launch isn't awaited.
            _ = Windows.System.Launcher.LaunchUriAsync(new Uri("ms-settings:notifications"));
        }, "MacButton", true, "Opens Windows' notification settings");
        yield return Mac.SettingsSection("Notifications",
            new UIElement[]
            {
                Mac.Spread(Mac.CheckBox("Show a notification when a share or a sync needs attention",
                                        s.Notifications.Enabled,
                                        on => _ = ChangeAsync(x => x.Notifications.Enabled = on,
                                                              "notifications " + (on ? "on" : "off")),
                                        "Notifications"),
                           notificationSettings),
                testLine,
            },
            "Windows shows them at the bottom right of the screen and keeps them in the " +
            "notification center. Turning NAS Sync off in Windows' notification settings hides them too.",
            null);

        // One row per line from Shortcuts.SettingsLines; an empty first part becomes an empty
        // Border, so the second part keeps its place in the row.
        yield return Mac.SettingsSection("Window",
            [.. Shortcuts.SettingsLines().Select(l =>
                Mac.Spread(l.Item1.Length > 0 ? Mac.Text(l.Item1) : new Border(),
                           Mac.Secondary(l.Item2)))],
            "", null);
    }

    /// <summary>
    /// What the startup checkbox means right now, and whether that's a problem.
    /// </summary>
    private static (string Words, bool Trouble) StartWords(bool on)
    {
        // Checked in a fixed order: the test data folder first, then the setting being off, and
        // only when it's on, whether Task Manager has turned the startup entry off. That last case
        // is the only one reported as trouble.
        if (StartAtSignIn.Folder is null)
            return ("This copy of NAS Sync runs on a test data folder, so it leaves " +
                    "what starts at sign-in alone.", false);
        if (!on)
            return ("NAS Sync starts only when you open it. Until then, shares aren't " +
                    "mounted and pairs don't sync.", false);
        if (StartAtSignIn.TurnedOffInTaskManager())
            return ("Task Manager's Startup apps has NAS Sync turned off, so Windows won't " +
                    "start it. To turn it back on, open Task Manager, choose Startup apps, " +
                    "select NAS Sync and choose Enable.", true);
        return ("When you sign in, NAS Sync starts in the background: the shares mount and " +
                "the pairs sync without this window open.", false);
    }

    /// <summary>
    /// Changes the startup entry first and saves the setting only when that didn't fail. On failure
    /// the setting stays as it was, so the Redraw rebuilds the checkbox in its old state with the
    /// failure words beneath it. Apply's words are logged here, so ChangeAsync gets no log text.
    /// </summary>
    private async Task StartAsync(bool on)
    {
        // Changing the startup items runs off the UI thread.
        var change = await Task.Run(() => StartAtSignIn.Apply(on, AppLocations.Find(AppLocations.Agent)));
        // A null result writes no log line and counts as success.
        if (change is not null) Log.Write("app", change.Words);
        if (change?.Failed == true)
        {
            _form.StartMessage = change.Words;
            Redraw();
            return;
        }
        _form.StartMessage = "";
        await ChangeAsync(x => x.StartAtSignIn = on, null);
    }

    /// <summary>
    /// A missing reply and a reply that isn't Ok both read as no answer.
    /// </summary>
    private async Task TestAlertAsync()
    {
        var reply = await AppState.SendAsync("test-alert");
        _form.AlertMessage = reply?.Ok == true ? "Sent. It shows at the bottom right of the screen."
                                               : "NAS Sync didn't answer, so nothing was sent.";
        Redraw();
    }

    // ----- NAS -----

    private IEnumerable<UIElement> NasTab()
    {
        var s = AppState.Current.Settings;
        var grid = new Grid { ColumnSpacing = 12, RowSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Same layout as the email grid: label in column 0, value in column 1, one Auto row per
        // call.
        void Row(string label, FrameworkElement value)
        {
            int row = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto, MinHeight = 26 });
            var name = Mac.Secondary(label);
            name.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetRow(name, row);
            grid.Children.Add(name);
            Grid.SetRow(value, row);
            Grid.SetColumn(value, 1);
            grid.Children.Add(value);
        }

        // Both fields write into _form as typed; nothing reaches the settings until Save.
        Row("Address", Mac.Field(_form.Host, "IP address or name, e.g. 192.168.1.5", t => _form.Host = t, 280, "MainNasAddress"));
        Row("Username", Mac.Field(_form.User, "NAS username, e.g. jdoe", t => _form.User = t, 280, "MainNasUser"));
        var save = Mac.Button("Save", () => _ = SaveNasAsync(), "MacProminentButton", !_form.Saving);
        AutomationProperties.SetAutomationId(save, "SaveNas");
        var buttons = Mac.Line(save);
        string mainHost = _form.Host.Trim();
        // Sign In and Forget Sign-in are offered from the user saved in Credential Manager for the
        // typed host and from whether the agent reports this host needs a sign-in. With an empty
        // host the saved-user lookup is skipped and null is passed.
        var (offerSignIn, offerForget) = SignInOffer.For(mainHost.Length > 0 ? Credentials.SavedUser(mainHost) : null,
                                                         AppState.Current.Agent?.SignInNeededFor(mainHost));
        // The Sign In handler reads the fields again at click time, so the host signed in to is
        // the one in the box then.
        if (offerSignIn)
            Mac.Append(buttons, Mac.Button("Sign In", () => _ = SignInAsync(_form.Host.Trim(), _form.User.Trim()), "MacButton",
                !_form.Saving && mainHost.Length > 0,
                "Opens Windows' sign-in window, to save this NAS's password in Windows Credential Manager"));
        if (offerForget)
            Mac.Append(buttons, Mac.Button("Forget Sign-in", () => _ = ForgetAsync(mainHost), "MacButton",
                !_form.Saving, "Windows forgets the password it keeps for " + mainHost));
        if (_form.Saving) Mac.Append(buttons, Mac.Spinner(14));
        if (_form.NasMessage.Length > 0)
            Mac.Append(buttons, Mac.Text(_form.NasMessage, "MacCallout",
                                         Mac.ForText(_form.NasError ? Tone.Error : Tone.Good), true));
        // The caption changes once there is any NAS in the settings.
        yield return Mac.SettingsSection("Main NAS", [grid, buttons],
            s.Nas.All().Count == 0
                ? "No NAS yet. Enter its address and username, then click Save: it becomes the main NAS, and NAS Mount turns on. Save checks that the NAS answers first."
                : "Shares on the main NAS are shown without an address on the NAS Mount page. Changing the address points all of them at the new one. Save checks that the NAS answers first.",
            null);

        var others = new List<UIElement>();
        // One line per other NAS: its host, its user if any, and sign-in actions worked out the
        // same way as for the main NAS.
        foreach (var entry in s.Nas.Others())
        {
            var name = Mac.Line(Mac.Symbol("server.rack", 14, null), Mac.Text(entry.Host));
            if (entry.User.Length > 0) Mac.Append(name, Mac.Secondary("as " + entry.User));
            string host = entry.Host;
            string user = entry.User;
            var (signIn, forget) = SignInOffer.For(Credentials.SavedUser(host), AppState.Current.Agent?.SignInNeededFor(host));
            var actions = new List<UIElement>();
            if (signIn)
                actions.Add(Mac.Button("Sign In", () => _ = SignInAsync(host, user), "MacButton", true,
                                       "Opens Windows' sign-in window for " + host));
            if (forget)
                actions.Add(Mac.Button("Forget Sign-in", () => _ = ForgetAsync(host), "MacButton", true,
                                       "Windows forgets the password it keeps for " + host));
            others.Add(Mac.Spread(name, Mac.Line(actions.ToArray())));
        }
        // An empty list still shows None, above the Open NAS Mount button.
        if (others.Count == 0) others.Add(Mac.Secondary("None"));
        others.Add(Mac.Button("Open NAS Mount", () =>
        {
            // With no main window, the button does nothing.
            App.Window?.ShowPage("shares");
            App.Window?.Activate();
        }, "MacButton"));
        yield return Mac.SettingsSection("Other NAS", others,
            "Add or remove shares on any NAS with + on the NAS Mount page (Another NAS adds a new one).", null);

        // Asks about the saved main host on every build of this tab. AwayFromHome.Changed is
        // hooked to Draw and its Key is part of the stamp, so an answer that changes Key rebuilds
        // the tab with the new line.
        AwayFromHome.Ask(s.Nas.Host);
        var globe = Mac.Icon("\uE774", 13, Mac.B("MacSecondaryText"));
        // Asks about the host typed in the box, which can differ from the saved one Ask was given.
        var remote = Mac.Line(globe, Mac.Text(AwayFromHome.IsVia(mainHost)
            ? "This PC reaches " + mainHost + " through Tailscale right now."
            : "Reach your NAS from anywhere with Tailscale."));
        var checkSetup = Mac.Button("Check Setup", () =>
        {
            string address = _form.Host.Trim();
            // Checks the host in the box at click time, else the first NAS in the settings, else
            // an empty string.
            _ = AwayFromHome.ShowAsync(address.Length > 0 ? address : s.Nas.All().FirstOrDefault()?.Host ?? "");
        }, "MacButton", mainHost.Length > 0 || s.Nas.All().Count > 0,
            "Checks what lets this PC reach the NAS from anywhere through Tailscale, at the address it has at home");
        AutomationProperties.SetAutomationId(checkSetup, "AwayCheckSetup");
        yield return Mac.SettingsSection("Remote Access", [Mac.Spread(remote, checkSetup)],
            "With Tailscale, a device at home shares your home network with your tailnet, so this PC reaches " +
            "the NAS at the same address from anywhere, and its shares mount the same way. Check Setup says what's left to do.",
            null);
    }

    /// <summary>
    /// Every NAS action reports through here: message, colour, and a forced rebuild to show them.
    /// </summary>
    private void SayNas(string words, bool error)
    {
        _form.NasMessage = words;
        _form.NasError = error;
        Redraw();
    }

    /// <summary>
    /// Checks in order: address, address form, username, a clash with another saved NAS's account,
    /// and an unchanged entry; only then does it test the network. After a successful test it
    /// saves, logs, asks the agent to check shares and reports.
    /// </summary>
    private async Task SaveNasAsync()
    {
        // Slashes at either end are dropped, so a pasted \\nas\ becomes nas before it is checked.
        string host = _form.Host.Trim().Trim('\\', '/');
        string user = _form.User.Trim();
        var settings = AppState.Current.Settings;

        if (host.Length == 0) { SayNas("Enter the NAS's address.", error: true); return; }
        // CheckHostName accepts IP addresses and DNS-style names; anything else, such as a name
        // with a space, is Unknown and refused here.
        if (Uri.CheckHostName(host) == UriHostNameType.Unknown)
        {
            SayNas($"\"{host}\" isn't an IP address or a name.", error: true);
            return;
        }
        if (user.Length == 0)
        {
            SayNas("Enter the username you sign in to the NAS with.", error: true);
            return;
        }

        // Windows allows one account for a given host, so a NAS already in the list
        // under another account keeps that one.
        var same = settings.Nas.Others().FirstOrDefault(n => NasSettings.SameHost(n.Host, host));
        // Letter case of the user is ignored in this comparison, and an entry with an empty saved
        // user never clashes.
        if (same is { User.Length: > 0 } && !string.Equals(same.User, user, StringComparison.OrdinalIgnoreCase))
        {
            SayNas($"{host} is in the list with the account {same.User}. " +
                   "Windows allows one account for each NAS, so use that one.",
                   error: true);
            return;
        }
        // Nothing changed: reported as saved with no network test. Hosts are compared with
        // SameHost, users with exact ordinal equality.
        if (NasSettings.SameHost(host, settings.Nas.Host) && user == settings.Nas.User) { SayNas("Saved.", error: false); return; }

        // Saving shows the spinner and disables the buttons; the empty SayNas clears an old
        // message and performs the redraw.
        _form.Saving = true;
        SayNas("", error: false);
        // The connection test runs off the UI thread; its failure message names port 445.
        bool reachable = await Task.Run(() => new WindowsNet().Reachable(host));
        _form.Saving = false;
        if (!reachable)
        {
            SayNas($"Can't reach {host} on port 445 (SMB). Check the address, that the NAS is on, and that this PC is on its network.", error: true);
            return;
        }

        // The cleaned values go back into the fields, so the box shows the host as saved.
        _form.Host = host;
        _form.User = user;
        // The first NAS this PC saves turns its own mounting on.
        bool first = AppState.Current.Settings.Nas.Host.Trim().Length == 0;
        // first is read before this change, since afterwards the main host is no longer empty;
        // ChangeAsync is called on AppState directly because the log line below depends on first.
        await AppState.Current.ChangeAsync(x =>
        {
            x.Nas.Host = host;
            x.Nas.User = user;
            if (first) x.Nas.AutoConnect = true;
        });
        Log.Write("app", "main NAS set to " + host + " as " + user + (first
            ? ": this PC's first NAS, so NAS Mount is on" : ""));
        // Sends check-shares to the agent and waits for its reply before reporting.
        await AppState.SendAsync("check-shares");
        SayNas(first
            ? "Saved. NAS Mount is on: add folders from your NAS with + on its page."
            : "Saved. Mounts use it from the next check.", error: false);
    }

    /// <summary>
    /// Signs in by connecting to a share on the host through Windows' sign-in window. The probe is
    /// the first enabled share saved for that host, or IPC$ when none is; the owner handle is read
    /// on the UI thread before Task.Run. Codes other than the success and cancel ones are explained
    /// by ShareKeeper.Explain. Refresh runs in every case, so the stamp's sign-in marks pick up the
    /// new state.
    /// </summary>
    private async Task SignInAsync(string host, string user)
    {
        if (host.Length == 0) return;
        string probe = AppState.Current.Settings.Nas.SharesOn(host)
            .FirstOrDefault(x => x.Enabled)?.Name ?? "IPC$";
        var owner = Handle;
        int code = await Task.Run(() => WindowsNet.SignIn(owner, SharePaths.Unc(host, probe), user.Length > 0 ? user : null));
        if (code is 0 or 0x55) // success or already connected
        {
            // Credential Manager has the new password by now; the agent just tries
            // the host again at once.
            Log.Write("app", "signed in to " + host);
            await AppState.SendAsync("signed-in", host);
            SayNas("Signed in to " + host + ".", error: false);
        }
        else if (code != 1223) // cancelled
        {
            Log.Write("app", $"sign-in to {host} failed: {code}");
            SayNas("Couldn't sign in to " + host + ": " + ShareKeeper.Explain(code), error: true);
        }
        AppState.Current.Refresh();
    }

    /// <summary>
    /// SignInUi does the forgetting; its words and error flag are then shown like any NAS message.
    /// </summary>
    private async Task ForgetAsync(string host)
    {
        if (await SignInUi.ForgetAsync(host) is var (words, trouble)) SayNas(words, trouble);
    }

    // ----- Schedules -----

    private IEnumerable<UIElement> SchedulesTab()
    {
        var s = AppState.Current.Settings;

        // FileSync holds instant sync, the battery and metered pauses, the concurrency limit, and
        // whether File Sync is on.
        var watching = s.FileSync;
        yield return Mac.SettingsSection("File Change Sync",
            [Mac.CheckBox("Sync right away when files change on this PC", watching.InstantSync,
                          on => _ = ChangeAsync(x => x.FileSync.InstantSync = on, "instant sync " + (on ? "on" : "off")),
                          "InstantSync")],
            "NAS Sync watches your Obsidian vault and the PC side of File Sync pairs, and " +
            "syncs about 5 seconds after files stop changing. Each pair's own schedule and the " +
            "schedules below still catch changes made on the NAS. What changes while its pair is " +
            "already syncing goes with that pair's next sync. A pair that should only sync on its " +
            "schedule and with Sync Now: right-click it and uncheck File Change Sync. Needs NAS Sync " +
            "running (it starts in the notification area when you sign in).", null);

        yield return Mac.SettingsSection("Battery and metered networks", new UIElement[]
        {
            Mac.CheckBox("Pause syncs while this PC runs on battery", watching.PauseOnBattery,
                         on => _ = ChangeAsync(x => x.FileSync.PauseOnBattery = on, "pause on battery " + (on ? "on" : "off")),
                         "PauseOnBattery"),
            Mac.CheckBox("Pause syncs on a metered network, like a phone's hotspot", watching.PauseOnMetered,
                         on => _ = ChangeAsync(x => x.FileSync.PauseOnMetered = on, "pause on metered networks " + (on ? "on" : "off")),
                         "PauseOnMetered"),
        }, "Notes Sync and File Sync wait, and pick up again on their own once the PC is " +
           "plugged in or back on its usual network. NAS Mount keeps working. " +
           "Sync Now and Sync Once Anyway still run when you ask.", null);

        // How many pairs sync at the same time.
        int performance = s.FileSync.ParallelPairs;
        // Zero or less means no limit and shows as ∞, and 1 changes the wording to one after
        // another; 3 reads Run up to 3 pairs concurrently. Labels use the current culture while
        // the value compared and saved is the integer itself. In the log text, the object cast
        // gives both arms of the conditional one type.
        var parallel = Mac.PopUp(performance <= 0 ? "∞" : performance.ToString(System.Globalization.CultureInfo.CurrentCulture),
            FileSyncSettings.ParallelChoices.Select(c => (
                c <= 0 ? "∞" : c.ToString(System.Globalization.CultureInfo.CurrentCulture),
                c == performance,
                (Action)(() => _ = ChangeAsync(x => x.FileSync.ParallelPairs = c,
                                        $"pairs at the same time set to {(c <= 0 ? "every pair" : (object)c)}"))
            )), "ParallelPairs");
        yield return Mac.SettingsSection("Concurrent File Sync pairs", new UIElement[]
        {
            Mac.Line(Mac.Text("Run up to"), parallel,
                     Mac.Text(performance == 1 ? "pair at a time (one after another)"
                                               : "pairs concurrently")),
        }, "How many File Sync pairs sync concurrently (at the same time, not one after another). A pair " +
           "that changes while others are syncing joins them right away, up to this number; the rest " +
           "wait for a free slot. A pair never syncs twice at once: while it's syncing, it isn't " +
           "started or queued again, and it syncs again at its next schedule. More finishes sooner " +
           "when you have many pairs, but each one adds load on the PC, the network and the NAS. " +
           "∞ runs every pair concurrently. The next sync uses the new setting.", null);

        // Only Notes Sync's menu gets this extra text, and only while instant sync is on; null
        // leaves it out.
        string instantWords = watching.InstantSync ? InstantWords.Schedule(0, 0) : null;

        // Each schedule menu gets the current interval and whether its job is off: NAS Mount when
        // auto-connect is off, Drive Mount when it is off, Notes Sync when it's disabled or not
        // configured. File Sync has no single interval, so it shows a text line from
        // Schedule.SettingsLine instead.
        yield return Mac.SettingsSection("How often each job runs", new UIElement[]
        {
            Job("NASMount", "NAS Mount", Mac.ScheduleMenu(s.Nas.MountIntervalSeconds,
                !s.Nas.AutoConnect, c => _ = ChangeAsync(x => x.Nas.MountIntervalSeconds = c,
                                                         "NAS Mount runs " + Words.Every(c).ToLowerInvariant()),
                null, null, "MountEvery")),
            Job("VolumeMount", "Drive Mount", Mac.ScheduleMenu(s.DriveMount.IntervalSeconds,
                !s.DriveMount.On, c => _ = ChangeAsync(x => x.DriveMount.IntervalSeconds = c,
                                                           "Drive Mount runs " + Words.Every(c).ToLowerInvariant()),
                null, null, "DrivesEvery")),
            JobLine("FileSync", "File Sync", Schedule.SettingsLine(!watching.Enabled), "FileSyncEvery"),
            Job("NotesSync", "Notes Sync", Mac.ScheduleMenu(s.Notes.IntervalSeconds,
                !s.Notes.Enabled || !s.Notes.Configured, c => _ = ChangeAsync(x => x.Notes.IntervalSeconds = c,
                                                           "Notes Sync runs " + Words.Every(c).ToLowerInvariant()),
                instantWords, "\uE945", "NotesEvery")),
        }, "Changes apply right away. Each page also has its own Schedule menu, and each File Sync pair its own schedule.", null);
    }

    /// <summary>
    /// Like <see cref="Job"/> but a text line where a schedule menu would be.
    /// </summary>
    private static Grid JobLine(string icon, string name, string text, string automationId)
    {
        // Same first two columns as Job, the 120-pixel name column keeping names aligned; the text
        // takes the rest, where Job has its Schedule label and menu.
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(Mac.Feature(icon, 22));
        var label = Mac.Text(name);
        label.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);
        var words = Mac.Secondary(text, "MacBody", true);
        words.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(words, automationId);
        Grid.SetColumn(words, 2);
        grid.Children.Add(words);
        return grid;
    }

    private static Grid Job(string icon, string name, UIElement menu)
    {
        // Icon, 120-pixel name, 100-pixel Schedule label, then the menu in the remaining width.
        // The menu must be a FrameworkElement for the cast below.
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(Mac.Feature(icon, 22));
        var label = Mac.Text(name);
        label.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);
        var field = Mac.Secondary("Schedule");
        field.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(field, 2);
        grid.Children.Add(field);
        Grid.SetColumn((FrameworkElement)menu, 3);
        grid.Children.Add(menu);
        return grid;
    }

    /// <summary>A Pro part shown dimmed and inert in Basic.</summary>
    private static UIElement ProOnly(UIElement part, bool basic)
    {
        // A disabled ContentControl disables everything inside it, so the Pro controls show but
        // can't be used or reached with Tab.
        if (!basic) return part;
        return new ContentControl
        {
            Content = part,
            IsEnabled = false,
            Opacity = 0.55,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            IsTabStop = false,
        };
    }

    // ----- Backup --------------------------------------------------------------------

    private void SayBackup(string words, bool error)
    {
        _form.BackupMessage = words;
        _form.BackupError = error;
        Redraw();
    }

    private void SayExport(string words, bool error)
    {
        _form.ExportMessage = words;
        _form.ExportError = error;
        Redraw();
    }

    private async Task ImportAsync()
    {
        // Offers .json files starting in Documents; a null path is either a cancel or a chooser
        // that failed to open, told apart by FolderDialog.Failure.
        string path = FolderDialog.PickFile(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                                            "Choose a NAS Sync settings file you exported.", "Review", Handle,
                                            ("NAS Sync settings", "*.json"));
        if (path is null)
        {
            string failure = FolderDialog.Failure;
            if (failure is not null)
                SayBackup("Windows' file chooser didn't open (" + failure +
                          "), so nothing was imported.", error: true);
            return;
        }

        string document;
        try
        {
            // ConfigureAwait(true) returns to the UI thread, which every step after this needs.
            document = await File.ReadAllTextAsync(path).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SayBackup("Couldn't read the file: " + ex.Message, error: true);
            return;
        }
        // A fresh read with retries, so the merge isn't planned against a stale copy.
        var current = SettingsStore.TryLoad(20);
        if (current is null)
        {
            SayBackup("The settings can't be read right now, so nothing was imported. " +
                      "Try again in a moment.", error: true);
            return;
        }
        // Plans the merge against the freshly read settings, the saved browser look and the app's
        // files; null means the document can't be imported.
        var plan = SettingsBackup.Plan(current, document, BrowserState.SavedLook(), null, AppState.Current.Files);
        if (plan is null)
        {
            // Three refusals, tried in order: a settings file from the Mac app, a reason
            // SettingsBackup gives, then a generic not-a-settings-file message.
            string refusal = SettingsBackup.IsTheMacs(document)
                                 ? Path.GetFileName(path) + " has the settings of NAS Sync on a Mac. They can be imported there."
                                 : SettingsBackup.Refusal(document) ?? $"{Path.GetFileName(path)} isn't a NAS Sync settings file.";
            SayBackup(refusal, error: true);
            return;
        }

        if (!await ImportDialog.ShowAsync(plan, Path.GetFileName(path))) return; // cancelled

        // The snapshot, then the change: nothing is overwritten without a copy of
        // what was there.
        string saved;
        // A failed snapshot stops here, before any setting is touched.
        try
        {
            // SaveCurrent returns where the copy went; the log line at the end names it.
            saved = SettingsBackup.SaveCurrent(current, null, AppState.Current.Files, BrowserState.SavedLook());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SayBackup("Your current settings couldn't be backed up first, so nothing was imported: " + ex.Message, error: true);
            return;
        }

        // Captured before the apply, to compare with the result and decide the follow-up steps for
        // startup and Notes Sync.
        bool startBefore = current.StartAtSignIn;
        var notesBefore = new NotesSettings { Vault = current.Notes.Vault, Nas = current.Notes.Nas };
        // Filled by Apply inside the change; each entry is appended to the final message.
        System.Collections.Generic.IReadOnlyList<string> paused = [];
        try
        {
            // The plan is applied to the live settings inside ChangeAsync; read and write failures
            // end the import with a message.
            await AppState.Current.ChangeAsync(
                x => paused = SettingsBackup.Apply(x, plan, AppState.Current.Files, null));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SayBackup("The settings couldn't be saved, so nothing was imported: " + ex.Message, error: true);
            return;
        }

        // Each pair the import changed syncs again with its new settings.
        foreach (string name in SettingsBackup.Applied(current, AppState.Current.Settings,
                                                       AppState.Current.Files, AppState.Current.Protect))
            PairMenu.SyncAfterChoiceAsync(name, false, false);

        // A browser look in the plan is taken over as well.
        if (plan.Browser is { } look) BrowserState.TakeLook(look);

        var now = AppState.Current.Settings;
        // Moved Notes Sync folders: a running sync is ended, and what was remembered
        // for the old folders goes with them.
        if (NotesSync.FoldersMoved(notesBefore, now.Notes))
        {
            // end-sync goes only to a fresh agent status that reports Notes Sync running;
            // ForgetFolders runs either way.
            if (AppState.Current.Agent is { Fresh: true, NotesRunning: true })
                await AppState.SendAsync("end-sync", "notes");
            NotesSync.ForgetFolders(notesBefore, now.Notes, AppState.Current.Files, AppState.Current.Safety);
            _form.NotesVault = null; // show the imported folders in the fields, not the old ones
            _form.NotesNas = null;
        }
        // Startup items are written by whichever process runs this window.
        bool startChanged = now.StartAtSignIn != startBefore;
        // Only a changed setting touches the startup items, with the same Apply call as the
        // checkbox; its words are logged when it returns any.
        if (startChanged)
        {
            var change = await Task.Run(() => StartAtSignIn.Apply(now.StartAtSignIn,
                                                                 AppLocations.Find(AppLocations.Agent)));
            startChanged = change is not null;
            if (change is not null) Log.Write("app", change.Words);
        }
        // The NAS fields show the imported main NAS from now on, not what was typed before.
        _form.Host = now.Nas.Host;
        _form.User = now.Nas.User;
        _ = AppState.SendAsync("check-shares"); // mount changes take effect at the next check

        // The log line names the file, the plan's added and replaced counts, and where the
        // previous settings were saved.
        Log.Write("app", $"settings imported from {path}: {plan.Added} added, {plan.Replaced} replaced; the earlier ones are in {saved}");
        // Imported email alerts need this PC's own password; say so once.
        var alerts = now.Alerts;
        // && short-circuits, so Credential Manager is read, off the UI thread, only when the plan
        // held the alerts part, email is on and an account is set.
        bool alertsHeld = plan.Holds.Contains("alerts") && alerts.EmailOn
                          && alerts.SmtpUser.Trim().Length > 0
                          && string.IsNullOrEmpty(await Task.Run(() =>
                              CredentialPasswords.Current.Read(alerts.SmtpUser)));
        string noPassword = alertsHeld ? " Enter your email password again in Settings › Alerts." : "";
        // Example: Imported nas-sync.json. Everything in it is in place. then the password
        // sentence when needed, then each paused entry after a space.
        SayBackup(
            $"Imported {Path.GetFileName(path)}. Everything in it is in place.{noPassword}" +
            string.Concat(paused.Select(x => " " + x)),
            error: false);
    }

    // ----- Support ------------------------------------------------------------------

    private IEnumerable<UIElement> SupportTab()
    {
        // Each button opens its sheet or dialog without awaiting it.
        var new_ = Mac.Button("What's New", () => _ = WhatsNewSheet.OpenAsync(), "MacButton");
        AutomationProperties.SetAutomationId(new_, "OpenWhatsNew");
        var change = Mac.Button("Request a Change", () => _ = HelpDialog.RequestChangeAsync(), "MacButton");
        var problem = Mac.Button("Report a Problem", () => _ = HelpDialog.ReportProblemAsync(), "MacButton");
        // The first section's heading carries the running version from AppInfo.
        yield return Mac.SettingsSection("NAS Sync " + AppInfo.Version,
            new UIElement[]
            {
                Mac.Spread(Mac.Text("Created by Alex Morgan and Sam Rivera"),
                    Mac.Link("vendor.example", "https://vendor.example", "SupportWebsite")),
                Mac.Spread(Mac.Text("Support"), Mac.Link("support@vendor.example", "mailto:support@vendor.example")),
                Mac.Spread(Mac.Text("Ideas and change requests"), Mac.Link("info@vendor.example", "mailto:info@vendor.example")),
                Mac.Spread(Mac.Text("Sales, business licenses and invoices"), Mac.Link("sales@vendor.example", "mailto:sales@vendor.example")),
                Mac.Line(new_, change, problem)
            }, "", null);

        yield return UpdatesSection();

        var diagnostics = Mac.Button("Create Diagnostics Report", () => _ = DiagnosticsAsync(), "MacButton",
            !_form.Busy);
        AutomationProperties.SetAutomationId(diagnostics, "CreateDiagnostics");
        // Show Logs and Open Data Folder pass their folder through EnsureFolder, so a missing
        // folder is made before it is opened; the data folder's path is that button's tooltip.
        var tools = Mac.Line(diagnostics,
            Mac.Button("Show Logs", () => AppState.OpenFolder(AppPaths.EnsureFolder(AppPaths.LogsFolder)), "MacButton"),
            Mac.Button("Open Data Folder", () => AppState.OpenFolder(AppPaths.EnsureFolder(AppPaths.DataFolder)), "MacButton",
                true, AppPaths.DataFolder));
        if (_form.Busy) Mac.Append(tools, Mac.Spinner(14));
        if (_form.SupportMessage.Length > 0)
            Mac.Append(tools, Mac.Secondary(_form.SupportMessage, "MacCallout"));
        yield return Mac.SettingsSection("Diagnostics", [tools],
            "The report is a .zip in your Downloads folder with the last week's logs, the " +
            "settings and the status. It holds no passwords (Windows keeps those in " +
            "Credential Manager). Attach it to a problem report.", null);

        yield return Mac.SettingsSection("Uninstall", [Mac.Text(
            "To uninstall, open Windows Settings, choose Apps, then Installed apps, and " +
            "choose Uninstall in NAS Sync's menu. It removes the app, its shortcuts and " +
            "starting at sign-in.", "MacBody", null, true)],
            "Your files on this PC and on your NAS stay where they are. NAS Sync's settings, " +
            "logs and Version History stay in " + AppPaths.DataFolder +
            " until you delete that folder.", null);
    }

    /// <summary>
    /// Built from Updater.Current on each rebuild; Updater.Changed forces a Redraw, so progress and
    /// messages here stay current.
    /// </summary>
    private UIElement UpdatesSection()
    {
        var updater = Updater.Current;

        // Check is disabled while Progress has a value; the same condition hides Install, and a
        // progress bar shows instead.
        var check = Mac.Button("Check for Updates", () => _ = updater.CheckAsync(true), "MacButton",
            updater.Progress is null);
        AutomationProperties.SetAutomationId(check, "CheckForUpdates");
        var tools = Mac.Line(check);

        if (updater.NewVersion is { } version)
        {
            // A newer version past the license's updates period needs a renewal first.
            if (updater.NeedsRenewal)
                Mac.Append(tools, Mac.Button("Renew to Get " + version, LicenseUi.RenewUpdates, "MacButton"));
            else if (updater.Progress is null)
            {
                var install = Mac.Button("Install " + version, () => _ = updater.InstallAsync(), "MacProminentButton");
                AutomationProperties.SetAutomationId(install, "InstallUpdate");
                Mac.Append(tools, install);
            }
        }

        // Progress is a fraction from 0 to 1, matching the bar's range: 0.4 fills 40 percent.
        if (updater.Progress is { } fraction)
            Mac.Append(tools, new ProgressBar
            {
                Minimum = 0,
                Maximum = 1,
                Value = fraction,
                Width = 110,
                VerticalAlignment = VerticalAlignment.Center,
            });
        // When the site is blocked, the warning below replaces the updater's own message.
        if (!updater.SiteBlocked && updater.Message.Length > 0)
            Mac.Append(tools, Mac.Secondary(updater.Message, "MacCallout", true));

        var items = new List<UIElement> { tools };

        if (updater.SiteBlocked)
        {
            items.Add(Mac.Spread(
                Mac.Text("This PC is online, but vendor.example didn't answer. A firewall or " +
                         "security filter is probably blocking it. Allow vendor.example in it to get updates.",
                         "MacBody", Mac.ForText(Tone.Warn), true),
                Mac.Button("How to Fix", () => _ = updater.ShowSiteBlockedHelpAsync(), "MacButton")));
        }

        items.Add(Mac.CheckBox("Check for updates once a day", AppState.Current.Settings.AutoUpdateCheck,
                               on => _ = ChangeAsync(x => x.AutoUpdateCheck = on, "daily update check " + (on ? "on" : "off")),
                               "AutoUpdateCheck"));

        return Mac.SettingsSection("Updates", items.ToArray(),
            "The check asks vendor.example for the latest version number; nothing about you or this PC is sent. " +
            "A license includes a year of new versions. After that NAS Sync keeps working, and you can renew " +
            "for newer ones.", null);
    }

    /// <summary>
    /// Sets Busy and a message first, so the button disables and the spinner shows; finally clears
    /// Busy and redraws on every path. I/O, access and invalid-data errors become the message; on
    /// success Explorer opens at the report.
    /// </summary>
    private async Task DiagnosticsAsync()
    {
        _form.Busy = true;
        _form.SupportMessage = "Creating…";
        Redraw();
        try
        {
            // The zip is the slow part (compressing every log), so it runs off the UI thread.
            string path = await Task.Run(() => DiagnosticsReport.Create());
            _form.SupportMessage = "Saved to Downloads.";
            AppState.ShowInExplorer(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Log.Write("app", "diagnostics report failed: " + ex.Message);
            _form.SupportMessage = "Couldn't create the report: " + ex.Message;
        }
        finally
        {
            _form.Busy = false;
            Redraw();
        }
    }

    // ----- Licence -------------------------------------------------------------------

    /// <summary>
    /// The license tab: the state, the license's facts, and the ways to buy, renew or
    /// activate that fit it.
    /// </summary>
    private IEnumerable<UIElement> LicenseTab()
    {
        var license = AppState.Current.License;
        bool busy = LicenseUi.Busy;
        string until = license.UntilText;

        // A local function, so each case gets its own button, disabled while LicenseUi.Busy.
        Button Deactivate() =>
            Mac.Button("Deactivate This PC", () => _ = LicenseUi.DeactivateAsync(), "MacButton", !busy);

        // Orange tier text marks Basic; " (free trial)" is added only in the Trial state.
        var tier = Mac.Text(license.TierName + (license.State == LicenseKind.Trial ? " (free trial)" : ""),
                            "MacHeadline", license.Basic ? Mac.ForText(Ui.Orange) : null);
        AutomationProperties.SetAutomationId(tier, "LicenseVersion");
        yield return Mac.Line(Mac.Secondary("Version"), tier);

        // Case order matters: the guarded Licensed cases for business and subscription come before
        // plain Licensed, and SubscriptionEnded for business before plain SubscriptionEnded, or the general case would
        // take them. Trial, Expired and any state without a case land in default.
        switch (license.State)
        {
            case LicenseKind.NotEnforced:
                yield return Status("\uEC61", Ui.Green, "No license needed", "This version of NAS Sync runs without a license.");
                break;

            case LicenseKind.Licensed when license.Plan == "business":
                yield return Status("\uEC61", Ui.Green, "NAS Sync Business",
                    "Licensed for business use on this PC. Every feature and every new version is included while your license is active.");
                yield return Box(Facts(("Licensed to", license.Name), ("Email", license.Email),
                                       ("Key", license.Key), ("Plan", "Business, per PC")));
                yield return Captioned(Mac.Button("Manage License", LicenseUi.Manage, "MacButton"),
                    "Renewal, invoices and seats. If the license isn't renewed, this PC becomes NAS Sync Basic until it is.");
                yield return Captioned(Deactivate(),
                    "Frees this PC's seat for another PC. NAS Sync then needs a key again here.");
                break;

            case LicenseKind.Licensed when license.Plan == "subscription":
                yield return Status("\uEC61", Ui.Green, "Subscribed",
                    "Thank you for supporting NAS Sync. Every new version and upgrade is included while your subscription is active, on up to 2 of your own PCs.");
                yield return Box(Facts(("Subscriber", license.Name), ("Email", license.Email),
                                       ("Key", license.Key), ("Plan", "$5 a month")));
                yield return Captioned(Mac.Button("Manage Subscription", LicenseUi.Manage, "MacButton"),
                    "Change your card or cancel. If you cancel, NAS Sync becomes Basic when the month you paid for ends, until you subscribe again or buy a license.");
                yield return Captioned(Deactivate(),
                    "Frees this PC's activation, for example before you move to a new PC. NAS Sync then needs the key again here.");
                break;

            case LicenseKind.Licensed:
                yield return Status("\uEC61", Ui.Green, "Licensed",
                    "Thank you for supporting NAS Sync. Your license covers up to 2 of your own PCs, and keeps working forever.");
                yield return Box(Facts(("Licensed to", license.Name), ("Email", license.Email),
                                       ("Key", license.Key), ("Updates until", until)));
                // With an empty UntilText none of the renewal offers show; only Deactivate
                // follows.
                if (until.Length > 0)
                {
                    yield return Captioned(Mac.Button("Buy Renewal Updates Key", LicenseUi.RenewUpdates, "MacButton"),
                        "NAS Sync keeps working after " + until + ". Renew for another year of new versions, then enter the renewal key below.");
                    yield return Box(KeyEntry("Renewal key", "Activate Renewal Updates Key"));
                    yield return SubscribeBox("Or never think about renewing");
                }
                yield return Captioned(Deactivate(),
                    "Frees this PC's activation, for example before you move to a new PC. NAS Sync then needs the key again here.");
                break;

            case LicenseKind.UpdatesEnded:
                yield return Status("\uE72C", Ui.Orange, "Your updates ended on " + until,
                    "This version of NAS Sync came out after that, so it runs as NAS Sync Basic: shares stay mounted and one File Sync pair keeps syncing. Nothing was deleted. Renew for another year of updates, or reinstall a version from before " + until + ".");
                yield return Box(Mac.Text("Renew updates", "MacHeadline"),
                    Mac.Secondary("One more year of new versions for all of your licensed PCs. Your renewal key is ready right away; your receipt email links to it.", "MacCallout", true),
                    Mac.Button("Buy Renewal Updates Key", LicenseUi.RenewUpdates, "MacProminentButton"));
                yield return Box(KeyEntry("Renewal key", "Activate Renewal Updates Key"));
                yield return SubscribeBox("Or subscribe instead");
                break;

            case LicenseKind.SubscriptionEnded when license.Plan == "business":
                yield return Status("\uE735", Ui.Orange, "Your Business license has ended",
                    "This PC is running NAS Sync Basic: shares stay mounted and one File Sync pair keeps syncing. Nothing was deleted. Renew, and everything picks up where it left off.");
                yield return Box(
                    Mac.Button("Renew Business", LicenseUi.BuyBusiness, "MacProminentButton"),
                    KeyEntry("Business key", "Activate"),
                    Mac.Button("I Already Renewed: Check Again", () => _ = LicenseUi.RecheckAsync(),
                               "MacButton", !busy));
                break;

            case LicenseKind.SubscriptionEnded:
                yield return Status("\uE735", Ui.Orange, "Your subscription has ended",
                    "NAS Sync is now Basic: shares stay mounted and one File Sync pair keeps syncing. Nothing was deleted. Subscribe again or buy a license, and everything picks up where it left off.");
                yield return SubscribeBox("Subscribe again");
                yield return Box(Mac.Text("Or buy NAS Sync once", "MacHeadline"),
                    Mac.Secondary("One-time purchase for up to 2 of your own PCs, with a year of updates.", "MacCallout", true),
                    Mac.Button("Buy License", LicenseUi.BuyLicense, "MacButton"));
                yield return Box(KeyEntry("License or subscription key", "Activate"),
                    Mac.Button("I Already Resubscribed: Check Again", () => _ = LicenseUi.RecheckAsync(),
                               "MacButton", !busy));
                break;

            default:
                // DaysLeft of 1 reads "1 day left", any other number "days": 3 gives "Free trial:
                // 3 days left".
                yield return license.State != LicenseKind.Expired
                    ? Status("\uE823", Mac.C("MacAccent"),
                             $"Free trial: {license.DaysLeft} day{(license.DaysLeft == 1 ? "" : "s")} left",
                             $"Every feature works during the {license.TrialDays}-day trial. After that NAS Sync becomes Basic, free forever: NAS Mount and one File Sync pair.")
                    : Status("\uE735", Ui.Orange, "Free trial ended",
                             "NAS Sync is now Basic: shares stay mounted and one File Sync pair keeps syncing. Nothing was deleted; everything else picks up where it left off as soon as you enter a license key.");
                yield return Box(Mac.Text("Buy NAS Sync", "MacHeadline"),
                    Mac.Secondary("One-time purchase for up to 2 of your own PCs, with a year of updates. Keep using it forever; renewing for more updates is optional. Your license key is ready right away; your receipt email links to it.", "MacCallout", true),
                    Mac.Button("Buy License", LicenseUi.BuyLicense, "MacProminentButton"));
                yield return SubscribeBox("Or subscribe");
                yield return Box(Mac.Text("Already bought it?", "MacHeadline"),
                    KeyEntry("License or subscription key", "Activate"),
                    Mac.Secondary("Activating needs an internet connection once. After that NAS Sync works offline.", "MacCaption", true));
                break;
        }

        yield return Mac.Line(Mac.Secondary("Questions about licenses, business plans or invoices?", "MacCaption"),
            Mac.Link("sales@vendor.example", "mailto:sales@vendor.example"));

        if (LicenseUi.Message.Length > 0)
        {
            // Selectable, so a key the shop refused can be copied out.
            var message = Mac.Text(LicenseUi.Message, "MacCallout", LicenseUi.MessageIsGood ? null : Mac.ForText(Tone.Error), true);
            AutomationProperties.SetAutomationId(message, "LicenseMessage");
            yield return message;
        }
    }
}
