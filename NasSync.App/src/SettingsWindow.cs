/*
 * Builds the single Settings window in code: a caption row, a centered tab strip, a divider and a
 * scrolling body holding the current tab's sections. Draw joins what the tabs show (tab, theme,
 * settings as JSON, agent, license, remote-access and sign-in state) into one stamp and rebuilds
 * the body only when it differs from the last one. Redraw clears the stamp to force a rebuild
 * after changes the stamp can't see. Controls save through ChangeAsync into AppState, whose
 * Changed event is hooked to Draw, while unsaved edits and status messages live in _form and _mail
 * so they survive each rebuild.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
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
using Microsoft.UI.Text;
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
using Color = Windows.UI.Color;

namespace NasSync.App;

/// <summary>
/// Settings for NAS Sync on Windows: tabs across the top, each tab saves the moment
/// it changes.
/// </summary>
public sealed partial class SettingsWindow : Window
{
    /// <summary>
    /// Returns the window's DPI; the constructor divides it by 96 to turn device-independent sizes
    /// into the physical pixels AppWindow.Resize takes.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);

    /// <summary>
    /// ActiveRoot compares this with the Settings window's handle, so dialogs attach to Settings
    /// only while it is the window in front.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    /// <summary>
    /// Private so Open is the only way in, which keeps at most one Settings window, held in _open.
    /// The tab tag is checked against Tabs further down, so an unknown tag falls back to the first
    /// tab rather than failing.
    /// </summary>
    private SettingsWindow(string tab)
    {
        Title = "NAS Sync Settings";
        // The caption row built below becomes the title bar through SetTitleBar, so the title text
        // and the tab strip sit on one surface with the window background.
        ExtendsContentIntoTitleBar = true;
        AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Standard;
        AppWindow.SetIcon(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "NasSync.ico"));
        // The callback given to WindowKeeper sizes the window to 760 by 660 scaled by DPI, then
        // centers it: at 144 DPI the factor is 1.5, giving 1140 by 990 physical pixels. The casts
        // truncate, so a factor of 1.25 gives 950 by 825.
        new WindowKeeper(this, "settings-window.json", 720, 560, () =>
        {
            double dpi = GetDpiForWindow(WindowNative.GetWindowHandle(this)) / 96.0;
            AppWindow.Resize(new SizeInt32((int)(760 * dpi), (int)(660 * dpi)));
            CenterOverMainWindow();
        });
        // Maximizing is turned off only when the presenter is the overlapped kind; any other
        // presenter is left as it is.
        if (AppWindow.Presenter is OverlappedPresenter presenter) presenter.IsMaximizable = false;

        // Four rows in order: caption bar, tab strip, divider, and the scrolling body, which takes
        // all remaining height.
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // A transparent brush rather than none, so the whole 32-pixel row is hit-testable, not
        // only the title text in it.
        var captionBar = new Grid { Height = 32, Background = new SolidColorBrush(Colors.Transparent) };
        _title.HorizontalAlignment = HorizontalAlignment.Center;
        _title.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(_title, "SettingsTitle");
        captionBar.Children.Add(_title);
        _root.Children.Add(captionBar);
        SetTitleBar(captionBar);
        _tabBar.Margin = new Thickness(0, 0, 0, 8);
        Grid.SetRow(_tabBar, 1);
        _root.Children.Add(_tabBar);
        // The divider sits under the tabs.
        Grid.SetRow(_line, 2);
        _root.Children.Add(_line);
        // Horizontal scrolling is off, so the body is laid out at the viewer's width and long text
        // wraps; the body's MaxWidth of 760 caps how wide the sections grow on a large window.
        _scroll = new ScrollViewer
        {
            Content = new Grid { Children = { _body } },
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        Grid.SetRow(_scroll, 3);
        _root.Children.Add(_scroll);
        Content = _root;
        // Hidden placement keeps the Close shortcut from showing as a tooltip on the controls.
        _root.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        // Only shortcuts whose scope is this window and whose command is Close are bound; each
        // becomes an accelerator on the root grid that closes the window.
        foreach (var shortcut in Shortcuts.All.Where(s => s.Scope == "the Settings window" && s.Command == "Close"))
            _root.KeyboardAccelerators.Add(Key(shortcut.Keys, Close));
        // Re-colour the title-bar buttons when the window's theme changes, so a light
        // window gets dark min/max/close buttons instead of white ones on near-white.
        _root.ActualThemeChanged += ThemeChanged;
        // Draw is hooked to AppState and AwayFromHome because their state is part of the stamp, so
        // an event that changes nothing costs one string comparison. License and updater events
        // call Redraw instead and force a rebuild, since the updater's progress and messages are
        // not in the stamp. Every handler added here is removed again in OnClosed.
        Closed += OnClosed;
        AppState.Current.Changed += Draw;
        LicenseUi.Changed += Redraw;
        Updater.Current.Changed += Redraw;
        AwayFromHome.Changed += Draw;
        // The NAS fields are seeded once from the saved main NAS; after that they hold what is
        // typed, across rebuilds, until a NAS save or an import writes them again.
        _form.Host = AppState.Current.Settings.Nas.Host;
        _form.User = AppState.Current.Settings.Nas.User;
        // Set before the first Draw, so Draw's theme check finds the root already on the requested
        // theme and goes on to build instead of returning early.
        _root.RequestedTheme = Ui.Requested(AppState.Current.Settings.Appearance);
        PaintCaptionButtons();
        // Open passes "general" for an empty tag; any tag not in Tabs also ends on Tabs[0], which
        // is "general".
        _tab = Tabs.Any(t => t.Tag == tab) ? tab : Tabs[0].Tag;
        // The first Draw always builds, because _key starts empty and a stamp never is.
        Draw();
    }

    private readonly Grid _root = new();
    /// <summary>
    /// Starts as "General"; Draw replaces the text with the current tab's title on each rebuild.
    /// </summary>
    private readonly TextBlock _title = Mac.Text("General", "MacHeadline");
    private readonly StackPanel _tabBar = new() { Orientation = Orientation.Horizontal, Spacing = 2, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly Border _line = new() { Height = 1 };
    /// <summary>
    /// Assigned in the constructor, after _body exists, because its content wraps _body.
    /// </summary>
    private readonly ScrollViewer _scroll;
    private readonly StackPanel _body = new() { Padding = new Thickness(20, 20, 20, 28), Spacing = 20, MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Stretch };
    /// <summary>
    /// Typed values, busy flags and messages for every tab but Alerts; rebuilding the controls
    /// never resets it, so text survives a redraw.
    /// </summary>
    private readonly Form _form = new();
    /// <summary>
    /// Null until the Alerts tab is first built, then made from the saved alert settings and kept
    /// until the window closes, so typed email fields survive redraws and tab switches.
    /// </summary>
    private MailDraft _mail;
    /// <summary>
    /// Tag of the tab shown; only the constructor and Show assign it, both after checking it
    /// against Tabs.
    /// </summary>
    private string _tab = "general";
    /// <summary>
    /// The stamp of the last build. Draw compares against it to skip rebuilding; Redraw sets it
    /// empty to force one.
    /// </summary>
    private string _key = "";

    /// <summary>
    /// Posted to the window's dispatcher instead of run inside the theme event, then repaints the
    /// caption buttons and forces a rebuild, so every brush Mac.B hands out is fetched again for
    /// the new theme.
    /// </summary>
    private void ThemeChanged(FrameworkElement sender, object args) =>
        GuardedQueue.Post(DispatcherQueue, () => { PaintCaptionButtons(); Redraw(); });

    private void OnClosed(object sender, WindowEventArgs args)
    {
        // Unhook everything that would keep mutating (and holding) this window's
        // controls after it closes, so repeated opening and closing doesn't pile up.
        Closed -= OnClosed;
        _root.ActualThemeChanged -= ThemeChanged;
        AppState.Current.Changed -= Draw;
        LicenseUi.Changed -= Redraw;
        Updater.Current.Changed -= Redraw;
        AwayFromHome.Changed -= Draw;
        // Clearing the static reference makes the next Open build a new window instead of
        // activating this closed one, and makes ActiveRoot return null.
        _open = null;
        _root.KeyboardAccelerators.Clear(); // the accelerators hold the closure that holds us
        _body.Children.Clear();
        _tabBar.Children.Clear();
        _root.Children.Clear();
        Content = null;
        Ui.GiveBackMemorySoon();
    }

    /// <summary>
    /// The native window handle: the owner passed to the file and folder choosers and to Windows'
    /// sign-in window, and what ActiveRoot compares with the foreground window.
    /// </summary>
    public nint Handle => WindowNative.GetWindowHandle(this);

    /// <summary>
    /// The root dialogs about settings are open over, but only while Settings is the
    /// active window.
    /// </summary>
    private static SettingsWindow _open;
    /// <summary>
    /// Null when Settings isn't open, isn't the foreground window, or has already had its content
    /// cleared on close.
    /// </summary>
    public static Microsoft.UI.Xaml.XamlRoot ActiveRoot =>
        _open is { } window && GetForegroundWindow() == window.Handle ? window.Content?.XamlRoot : null;

    /// <summary>
    /// An empty tag opens a new window on General or leaves an open window on whatever tab it
    /// shows; a non-empty tag on an open window switches through Show. Activate runs in every case,
    /// bringing the window forward.
    /// </summary>
    public static void Open(string tab = "")
    {
        if (_open is null)
            _open = new SettingsWindow(tab.Length > 0 ? tab : "general");
        else if (tab.Length > 0)
            _open.Show(tab);
        _open.Activate();
    }

    /// <summary>
    /// Closes the Settings window if it's open, so NAS Sync can quit.
    /// </summary>
    public static void CloseIfOpen() => _open?.Close();

    private void Show(string tab)
    {
        // The tab that's already shown (or an unknown one) is a no-op: no rebuild.
        if (tab == _tab || Tabs.All(t => t.Tag != tab)) return;
        _tab = tab;
        Redraw();
        // Back to the top with no animation, so the new tab doesn't open at the previous tab's
        // scroll offset.
        _scroll.ChangeView(null, 0, null, disableAnimation: true);
    }

    /// <summary>
    /// The tab strip's order, left to right; Tabs[0] is the fallback tab. Each Tag must match a
    /// case in Build, or that tab shows the General sections. Glyph goes to Mac.Symbol, which is
    /// given both icon characters and names such as server.rack.
    /// </summary>
    private static readonly Tab[] Tabs =
    [
        new("general", "General", "\uE713"),
        new("nas", "NAS", "server.rack"),
        new("notes", "Notes Sync", "\uE8A5"),
        new("schedules", "Schedules", "\uE823"),
        new("alerts", "Alerts", "\uEA8F"),
        new("backup", "Backup", "\uE8CB"),
        new("license", "License", "\uE8D7"),
        new("support", "Support", "\uE9CE"),
    ];

    /// <summary>
    /// Used after changes the stamp doesn't include, such as _form and _mail messages, busy flags,
    /// typed fields, updater progress or the alert log.
    /// </summary>
    private void Redraw()
    {
        _key = "";
        Draw();
    }

    /// <summary>
    /// Every rebuild replaces all controls in the body, so focus and selection are lost; that is
    /// why the tabs keep unsaved values in _form and _mail rather than in the controls.
    /// </summary>
    private void Draw()
    {
        var st = AppState.Current;
        var appTheme = Ui.Requested(st.Settings.Appearance);
        // When the saved appearance differs from the root's theme, the theme is switched and
        // nothing is built yet, so no section is drawn with the old theme's brushes.
        if (_root.RequestedTheme != appTheme)
        {
            // A change of the actual theme triggers a redraw of its own; otherwise build now.
            var before = _root.ActualTheme;
            _root.RequestedTheme = appTheme;
            if (_root.ActualTheme != before) return;
        }

        // On the NAS tab, a changed saved sign-in or a host asked again redraws it.
        string signInMarks = _tab == "nas"
            ? string.Join(",", st.Settings.Nas.All().Select(n => n.Host
                                                                  + "=" + Credentials.SavedUser(n.Host)
                                                                  + "=" + st.Agent?.SignInNeededFor(n.Host)))
            : "";
        // Joined with |, so a change to any saved setting (through its JSON), the theme, whether
        // the agent runs, the license's status, key, end, busy flag or message, the remote-access
        // key, or a NAS sign-in mark changes the string. Each sign-in mark is host=saved
        // user=need, with empty parts where no user is saved or no agent status exists; other tabs
        // skip those credential reads. Example: after a setting is saved, the next Draw sees
        // different JSON and rebuilds, while a Changed event with nothing different returns at the
        // comparison below.
        string stamp = string.Join("|", _tab, _root.ActualTheme,
                                   SettingsStore.ToJson(st.Settings), st.AgentRunning,
                                   LicenseUi.StatusKey(st.License), st.License.Key,
                                   st.License.Until, LicenseUi.Busy, LicenseUi.Message,
                                   AwayFromHome.Key, signInMarks);
        if (stamp == _key) return;
        _key = stamp;
        // Brushes are fetched again on every rebuild, so they follow a theme switch.
        _root.Background = Mac.B("MacWindow");
        _line.Background = Mac.B("MacStroke");
        _title.Foreground = Mac.B("MacText");
        // First can't fail: _tab only ever holds a tag from Tabs.
        var current = Tabs.First(t => t.Tag == _tab);
        _title.Text = current.Title;
        DrawTabBar();
        _body.Children.Clear();
        // The tab builders are iterator methods, so enumerating here is what actually runs the
        // tab's building code.
        foreach (var element in Build(_tab)) _body.Children.Add(element);
    }

    /// <summary>
    /// Rebuilt on every Draw, so the selected tab's background and icon colour follow _tab and the
    /// theme.
    /// </summary>
    private void DrawTabBar()
    {
        _tabBar.Children.Clear();
        foreach (var tab in Tabs)
        {
            bool selected = tab.Tag == _tab;
            var box = new StackPanel { Spacing = 3, HorizontalAlignment = HorizontalAlignment.Center };
            var icon = Mac.Symbol(tab.Glyph, 19, selected ? Mac.B("MacAccent") : Mac.B("MacSecondaryText"));
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            box.Children.Add(icon);
            var label = Mac.Text(tab.Title, "MacCaption");
            label.HorizontalAlignment = HorizontalAlignment.Center;
            box.Children.Add(label);
            var button = new Button
            {
                Style = Ui.StyleOf("MacPlainButton"),
                Content = box,
                MinWidth = 66,
                // Fixed, not measured: labels of different widths would give every tab
                // its own height.
                Height = 50,
                Padding = new Thickness(8, 4, 8, 4),
                CornerRadius = new CornerRadius(6),
                Background = selected ? Mac.B("MacSidebarSelected") : new SolidColorBrush(Colors.Transparent),
            };
            // One automation id per tag, such as SettingsTab-nas, so tests and accessibility tools
            // find each tab.
            AutomationProperties.SetAutomationId(button, $"SettingsTab-{tab.Tag}");
            AutomationProperties.SetName(button, tab.Title);
            button.Click += (_, _) => Show(tab.Tag);
            _tabBar.Children.Add(button);
        }
    }

    private sealed record Tab(string Tag, string Title, string Glyph);

    /// <summary>
    /// Unknown tags, and "general" itself, fall to the default arm and build the General tab.
    /// </summary>
    private IEnumerable<UIElement> Build(string tab) => tab switch
    {
        "nas" => NasTab(),
        "notes" => NotesTab(),
        "schedules" => SchedulesTab(),
        "alerts" => AlertsTab(),
        "backup" => BackupTab(),
        "license" => LicenseTab(),
        "support" => SupportTab(),
        _ => GeneralTab(),
    };

    /// <summary>Centered over the main window, like the window it belongs to.</summary>
    private void CenterOverMainWindow()
    {
        // The window is centered horizontally over the main window and placed a third of the way
        // down. Example: main window at (100, 50) sized 1200 by 900, Settings 760 by 660, gives
        // (100 + 220, 50 + 80) = (320, 130). When Settings is larger than the main window,
        // Math.Max keeps it at the main window's corner instead of above or left of it.
        var size = AppWindow.Size;
        if (App.Window is { } main)
        {
            var position = main.AppWindow.Position;
            var mainSize = main.AppWindow.Size;
            AppWindow.Move(new PointInt32(position.X + Math.Max(0, (mainSize.Width - size.Width) / 2),
                                         position.Y + Math.Max(0, (mainSize.Height - size.Height) / 3)));
            return;
        }
        // With no main window, center it on the screen it opens on.
        var screen = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        // WorkArea leaves out the taskbar, and the primary display is used when the window has
        // none. Here the window is centered vertically too, not placed a third down.
        AppWindow.Move(new PointInt32(screen.X + Math.Max(0, (screen.Width - size.Width) / 2),
                                      screen.Y + Math.Max(0, (screen.Height - size.Height) / 2)));
    }

    /// <summary>
    /// With content extended into the title bar, the caption buttons take these colours: black or
    /// white glyphs to match _root's theme, on transparent backgrounds. Hover and press add a faint
    /// overlay, alpha 24 or 16 of 255 white on dark and 16 or 10 of 255 black on light, so they
    /// stay visible on either window colour.
    /// </summary>
    private void PaintCaptionButtons()
    {
        bool dark = _root.ActualTheme == ElementTheme.Dark;
        var titleBar = AppWindow.TitleBar;
        Color ink = dark ? Colors.White : Colors.Black;
        titleBar.ButtonBackgroundColor = Colors.Transparent;
        titleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
        titleBar.ButtonForegroundColor = ink;
        titleBar.ButtonHoverForegroundColor = ink;
        titleBar.ButtonPressedForegroundColor = ink;
        titleBar.ButtonInactiveForegroundColor = dark
            ? Color.FromArgb(0xFF, 0x9A, 0x9A, 0x9A)
            : Color.FromArgb(0xFF, 0x76, 0x76, 0x76);
        titleBar.ButtonHoverBackgroundColor = dark ? Color.FromArgb(24, 255, 255, 255) : Color.FromArgb(16, 0, 0, 0);
        titleBar.ButtonPressedBackgroundColor = dark ? Color.FromArgb(16, 255, 255, 255) : Color.FromArgb(10, 0, 0, 0);
    }

    /// <summary>
    /// Parse must succeed for every string passed in: a null result makes .Value throw while the
    /// window is being built.
    /// </summary>
    private static KeyboardAccelerator Key(string keys, Action act)
    {
        var (key, mods) = Shortcuts.Parse(keys)!.Value;
        var accelerator = new KeyboardAccelerator { Key = (VirtualKey)key, Modifiers = (VirtualKeyModifiers)mods };
        accelerator.Invoked += (_, args) =>
        {
            // Marked handled before acting, so the keys don't also reach a focused control.
            args.Handled = true;
            act();
        };
        return accelerator;
    }

    /// <summary>
    /// Awaits the saved change, then writes the log line; a null log, as StartAsync passes, writes
    /// nothing.
    /// </summary>
    private async Task ChangeAsync(Action<AppSettings> change, string log)
    {
        await AppState.Current.ChangeAsync(change);
        if (log is not null) Log.Write("app", log);
    }

    // ----- Alerts --------------------------------------------------------------------
    //
    // Email by SMTP, from the person's own account. The password is kept in Windows
    // Credential Manager, under the account the mail is sent from. "Send Test Email"
    // saves first and reports the provider's own words when sending fails.

    private static AlertCenter Alerts =>
        AlertCenter.ForThisPc(() => AppState.Current.Settings.Alerts, () => !AppState.Current.Basic, null);

    /// <summary>
    /// The email providers NAS Sync can send alerts from, with the settings each one
    /// uses, and the steps for getting an app password from each.
    /// </summary>
    private sealed record MailPreset(string Name, string Host, int Port, string Security,
        bool Insecure, string HelpTitle, string Link, string LinkTitle, string[] Steps);

    /// <summary>
    /// Order is the Email account menu's order, and Name is what the draft stores as Preset. An
    /// empty Host marks the Other entry: Apply leaves the typed server alone for it, DraftFrom
    /// never matches it by host, and being last it is the Presets[^1] fallback for help text. Only
    /// the local bridge entry sets Insecure.
    /// </summary>
    private static readonly MailPreset[] Presets =
    [
        new("Gmail", "smtp.gmail.com", 465, "ssl", false,
            "Gmail needs an app password, not your Google password",
            "https://myaccount.google.com/apppasswords", "Open Google App Passwords",
            ["Click **Open Google App Passwords** and sign in to your Google account.",
             "If it says app passwords aren't available, turn on **2-Step Verification** first (Google Account › Security), then open the link again.",
             "Type a name such as **NAS Sync** and click **Create**.",
             "Google shows a 16-letter code like **abcd efgh ijkl mnop**. Copy it (spaces are fine).",
             "Paste it into **Password** above ("
                 + Shortcuts.Of("Paste", "a text box") + "), then click **Send Test Email**."]),
        new("iCloud Mail", "smtp.mail.me.com", 587, "starttls", false,
            "iCloud Mail needs an app-specific password",
            "https://account.apple.com/account/manage", "Open Apple Account",
            ["Click **Open Apple Account** and sign in.",
             "Go to **Sign-In and Security › App-Specific Passwords** and click **+**.",
             "Name it **NAS Sync**. Apple shows a code like **abcd-efgh-ijkl-mnop**; copy it.",
             "Enter your full iCloud address (…@icloud.com) as **Account**, paste the code into **Password**, then click **Send Test Email**."]),
        new("Proton Mail Bridge", "127.0.0.1", 1025, "starttls", true,
            "Proton needs Proton Mail Bridge (paid plans)",
            "https://proton.me/mail/bridge", "Get Proton Mail Bridge",
            ["Install **Proton Mail Bridge** and sign in to your Proton account in it.",
             "In Bridge, open your account and copy the **SMTP username** and **password** it shows (not your Proton password).",
             "Paste them into **Account** and **Password** above, then click **Send Test Email**.",
             "Keep Bridge running (it can start when you sign in to Windows): alerts can't be sent while it's closed."]),
        // The other Proton option: a token, for Proton plans with a custom domain.
        new("Proton SMTP token", "smtp.protonmail.ch", 587, "starttls", false,
            "For Proton paid plans with your own domain",
            "https://account.proton.me/mail/imap-smtp", "Open Proton IMAP/SMTP settings",
            ["Click the link and sign in to Proton.",
             "Under **SMTP tokens**, click **Generate token**, choose your custom-domain address and name it **NAS Sync**.",
             "Enter that address as **Account**, paste the token into **Password**, then click **Send Test Email**."]),
        new("Yahoo", "smtp.mail.yahoo.com", 465, "ssl", false,
            "Yahoo needs an app password",
            "https://login.yahoo.com/account/security", "Open Yahoo Account Security",
            ["Click the link and sign in.",
             "Click **Generate app password**, name it **NAS Sync** and click **Generate**.",
             "Paste the code into **Password** above, then click **Send Test Email**."]),
        new("Other", "", 587, "starttls", false,
            "Your provider's outgoing (SMTP) server", "", "",
            ["Look up your provider's **SMTP server**, port and security (port 465 is usually SSL, 587 STARTTLS).",
             "Many providers need an **app password** rather than your normal one; check their help pages.",
             "Fill in the fields above, then click **Send Test Email**."]),
    ];

    /// <summary>The email fields as they're being edited.</summary>
    private sealed class MailDraft
    {
        public string To { get; set; } = "";
        public string Host { get; set; } = "";
        /// <summary>
        /// Kept as text so a half-typed or wrong port survives redraws; SaveMailAsync parses it.
        /// </summary>
        public string Port { get; set; } = "";
        /// <summary>
        /// "ssl" or "starttls", the two values the Security menu sets.
        /// </summary>
        public string Security { get; set; } = "ssl";
        public string User { get; set; } = "";
        /// <summary>
        /// Name of the chosen preset; "Other" unlocks the server fields.
        /// </summary>
        public string Preset { get; set; } = "Gmail";
        /// <summary>
        /// What was typed and not yet stored; cleared after a successful save, so an empty value
        /// means keep the stored password.
        /// </summary>
        public string Password { get; set; } = "";
        public bool Insecure { get; set; }
        /// <summary>
        /// Status line beside Save and Send Test Email; Error picks red instead of green for it.
        /// </summary>
        public string Message { get; set; } = "";
        public bool Error { get; set; }
        /// <summary>
        /// True only while TestMailAsync is sending; it disables both buttons and shows a spinner.
        /// </summary>
        public bool Busy { get; set; }
    }

    /// <summary>
    /// Builds the draft once from saved settings, then the three email sections and the
    /// recent-alerts list. In Basic the Pro note comes first and the three sections are dimmed and
    /// inert through ProOnly, while RecentSection stays live.
    /// </summary>
    private IEnumerable<UIElement> AlertsTab()
    {
        var st = AppState.Current;
        var alerts = st.Settings.Alerts;
        bool basic = st.Basic;
        var draft = _mail ??= DraftFrom(alerts);
        if (basic)
            yield return LicenseUi.ProNote("Email alerts and the weekly summary",
                                           "Your alert settings are kept. Windows notifications still work in Basic.");
        yield return ProOnly(EmailSection(alerts, draft), basic);
        yield return ProOnly(EventsSection(alerts), basic);
        yield return ProOnly(QuietSection(alerts), basic);
        yield return RecentSection();
    }

    /// <summary>
    /// Copies the saved alert settings into a draft and picks the preset by host. A saved host
    /// equal to a preset's host in any letter case picks that preset; any other non-empty host
    /// picks Other; an empty host picks Gmail, and Apply then fills in its server, port 465 and
    /// SSL.
    /// </summary>
    private static MailDraft DraftFrom(AlertSettings a)
    {
        var draft = new MailDraft
        {
            To = a.EmailTo,
            Host = a.SmtpHost,
            Port = a.SmtpPort.ToString(CultureInfo.InvariantCulture),
            Security = a.SmtpSecurity,
            User = a.SmtpUser,
            Insecure = a.SmtpInsecure,
        };
        draft.Preset = Presets.FirstOrDefault(p => p.Host.Length > 0
                                                   && string.Equals(p.Host, a.SmtpHost, StringComparison.OrdinalIgnoreCase))?.Name
                       ?? (a.SmtpHost.Length == 0 ? "Gmail" : "Other");
        // Only an empty saved host gets preset values, so a saved server is never overwritten when
        // the draft is made.
        if (a.SmtpHost.Length == 0) Apply(draft, draft.Preset);
        return draft;
    }

    /// <summary>Applies a provider preset to the drafted fields.</summary>
    private static void Apply(MailDraft d, string name)
    {
        // The name is stored even for Other, but Other's fields are left as they are, so switching
        // to Other keeps the previous server in the boxes for editing.
        d.Preset = name;
        var preset = Presets.FirstOrDefault(p => p.Name == name);
        // Also stops on a name not in Presets, which leaves the fields unchanged.
        if (preset is not { Host.Length: > 0 }) return;
        d.Host = preset.Host;
        d.Port = preset.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        d.Security = preset.Security;
        d.Insecure = preset.Insecure;
    }

    /// <summary>
    /// Field edits only change the draft; nothing is saved until Save or Send Test Email. Choosing
    /// a preset or a security mode applies it to the draft and forces Redraw, since the draft isn't
    /// part of the stamp.
    /// </summary>
    private UIElement EmailSection(AlertSettings a, MailDraft d)
    {
        bool other = d.Preset == "Other";
        var grid = new Grid { ColumnSpacing = 12, RowSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Appends a row: label in column 0, value in column 1, at the next free row index.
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

        Row("Send to", Mac.Field(d.To, "Where alerts go (email address)", t => d.To = t, 300, "AlertTo"));
        Row("Email account", Mac.PopUp(d.Preset,
            Presets.Select(p => (p.Name, p.Name == d.Preset, (Action)(() =>
            {
                Apply(d, p.Name);
                Redraw();
            }))), "AlertPreset", null, 220));
        var host = Mac.Field(d.Host, "smtp.example.com", t => d.Host = t, 200, "AlertHost");
        var port = Mac.Field(d.Port, "Port", t => d.Port = t, 64, "AlertPort");
        var security = Mac.PopUp(d.Security == "starttls" ? "STARTTLS" : "SSL",
            [
                ("SSL", d.Security == "ssl", () => { d.Security = "ssl"; Redraw(); }),
                ("STARTTLS", d.Security == "starttls", () => { d.Security = "starttls"; Redraw(); }),
            ], "AlertSecurity", null, 110);
        // Only "Other" lets the server be typed; a preset fills it in.
        host.IsEnabled = port.IsEnabled = security.IsEnabled = other;
        Row("Server", Mac.Line(host, port, security));
        Row("Account", Mac.Field(d.User, "The account you send from (email address)", t => d.User = t, 300, "AlertUser"));

        // Looked up in Credential Manager on each build; an account of only spaces counts as
        // nothing saved and skips the lookup.
        bool saved = d.User.Trim().Length > 0 && !string.IsNullOrEmpty(CredentialPasswords.Current.Read(d.User.Trim()));
        var password = new PasswordBox
        {
            Password = d.Password,
            PlaceholderText = saved ? "Saved in Credential Manager (type to replace)" : "App password",
            Width = 300,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // Typed text goes into the draft, so a rebuild puts it back in the box.
        password.PasswordChanged += (_, _) => d.Password = password.Password;
        AutomationProperties.SetAutomationId(password, "AlertPassword");
        var passwordLine = Mac.Line(password);
        // The tick only shows while nothing new is typed, so it never stands for a password that
        // hasn't been stored yet.
        if (saved && d.Password.Length == 0)
        {
            var tick = Mac.Icon("\uEC61", 15, Mac.ForText(Tone.Good));
            ToolTipService.SetToolTip(tick, "Saved in Windows Credential Manager");
            Mac.Append(passwordLine, tick);
        }
        Row("Password", passwordLine);

        // Unlike the fields, the Send alerts by email checkbox saves at once. A preset name
        // missing from Presets falls back to the last entry's general help.
        var items = new List<UIElement>
        {
            Mac.CheckBox("Send alerts by email", a.EmailOn,
                         on => _ = ChangeAsync(x => x.Alerts.EmailOn = on, "email alerts " + (on ? "on" : "off")),
                         "AlertEmailOn"),
            grid,
            PresetHelp(Presets.FirstOrDefault(p => p.Name == d.Preset) ?? Presets[^1]),
        };
        // Shown for Other, and for any draft whose Insecure is already on, such as after choosing
        // the local bridge preset, so it can be seen and turned off. Like the fields, it changes
        // only the draft.
        if (other || d.Insecure)
            items.Add(Mac.CheckBox("Allow a self-signed certificate (only for a server on this PC, like Proton Mail Bridge)",
                                   d.Insecure, on => d.Insecure = on, "AlertInsecure"));

        // Both buttons start tasks that aren't awaited here; their results arrive through the
        // draft and Redraw.
        var save = Mac.Button("Save", () => _ = SaveMailAsync(d), "MacProminentButton", !d.Busy);
        AutomationProperties.SetAutomationId(save, "AlertSave");
        var test = Mac.Button("Send Test Email", () => _ = TestMailAsync(d), "MacButton", !d.Busy);
        AutomationProperties.SetAutomationId(test, "AlertTest");
        var buttons = Mac.Line(save, test);
        if (d.Busy) Mac.Append(buttons, Mac.Spinner(14));
        if (d.Message.Length > 0)
        {
            var note = Mac.Text(d.Message, "MacCallout", Mac.ForText(d.Error ? Tone.Error : Tone.Good), true);
            note.MaxWidth = 420;
            Mac.Append(buttons, note);
        }
        items.Add(buttons);
        return Mac.SettingsSection("Email", items,
            "Alerts are sent from your own email account straight to its mail server; nothing goes " +
            "through NAS Sync's authors or anyone else. The password is kept in Windows Credential Manager.",
            "AlertsEmail");
    }

    /// <summary>The chosen provider's help: a heading, its link, and numbered steps.</summary>
    private static Border PresetHelp(MailPreset p)
    {
        // Builds the help box: the title with an icon, the link on the right when the preset has
        // one, then one row per step with a round number badge counting from 1.
        Color accent = Mac.C("MacAccent");
        var panel = new StackPanel { Spacing = 8 };
        var head = new Grid { ColumnSpacing = 14 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.Children.Add(Mac.Line(Mac.Icon("\uE82F", 14, Mac.B("MacText")),
                                   Mac.Text(p.HelpTitle, "MacCallout", null, true, FontWeights.SemiBold)));
        if (p.Link.Length > 0)
        {
            var link = Mac.Link(p.LinkTitle, p.Link, "AlertPresetLink");
            link.Content = Mac.Line(new FontIcon { Glyph = "\uE8A7", FontSize = 13 },
                                    new TextBlock { Text = p.LinkTitle, FontWeight = FontWeights.Medium });
            Grid.SetColumn(link, 1);
            head.Children.Add(link);
        }
        panel.Children.Add(head);

        for (int i = 0; i < p.Steps.Length; i++)
        {
            var step = new Grid { ColumnSpacing = 8 };
            step.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            step.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var number = new Border
            {
                Width = 17,
                Height = 17,
                CornerRadius = new CornerRadius(8.5),
                Background = new SolidColorBrush(accent),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 1, 0, 0),
                Child = new TextBlock
                {
                    Text = (i + 1).ToString(CultureInfo.InvariantCulture),
                    FontSize = 10,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Colors.White),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            step.Children.Add(number);
            // Steps mark bold words with ** pairs, which go to Mac.Bolded.
            var words = Bolded(p.Steps[i]);
            Grid.SetColumn(words, 1);
            step.Children.Add(words);
            panel.Children.Add(step);
        }

        return new Border
        {
            Child = panel,
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(9),
            Background = Mac.Tint(accent, 0.07),
            BorderBrush = Mac.Tint(accent, 0.18),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
    }

    private static TextBlock Bolded(string text) => Mac.Bolded(text, "MacCallout");

    /// <summary>
    /// Saves in a fixed order: port check, then the settings, then the password. A password that
    /// fails later leaves the settings already saved. Returns true only when everything typed was
    /// stored, which is what TestMailAsync waits on before sending.
    /// </summary>
    private async Task<bool> SaveMailAsync(MailDraft d)
    {
        bool Fail(string why)
        {
            d.Error = true;
            d.Message = why;
            Redraw();
            return false;
        }

        // Clears the previous result first, so an old Saved. or error doesn't stay beside a new
        // attempt.
        d.Message = "";
        d.Error = false;
        string user = d.User.Trim();
        // NumberStyles.None takes digits only, after the outer Trim: " 587 " passes, "+587", "4
        // 65" and "5,87" fail, and 0 or 70000 fail the range check, so nothing is saved.
        if (!int.TryParse(d.Port.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int port)
            || port < 1 || port > 65535)
            return Fail("The port is a number, like 465 or 587.");

        // Everything but the password goes into the settings; the account is stored trimmed.
        await ChangeAsync(x =>
        {
            x.Alerts.EmailTo = d.To.Trim();
            x.Alerts.SmtpHost = d.Host.Trim();
            x.Alerts.SmtpPort = port;
            x.Alerts.SmtpSecurity = d.Security;
            x.Alerts.SmtpInsecure = d.Insecure;
            x.Alerts.SmtpUser = user;
        }, "email alert settings saved");

        // An empty box leaves the stored password as it is.
        if (d.Password.Length > 0)
        {
            // The password is stored under the account name, so it needs one.
            if (user.Length == 0) return Fail("Enter the account first.");
            string password = d.Password;
            // When the server is Gmail's, spaces are removed and the result must be exactly 16
            // ASCII letters: "abcd efgh ijkl mnop" becomes 16 letters and passes, while a normal
            // password with digits or another length fails before anything is stored.
            if (string.Equals(d.Host.Trim(), "smtp.gmail.com", StringComparison.OrdinalIgnoreCase))
            {
                password = password.Replace(" ", "", StringComparison.Ordinal);
                if (!Regex.IsMatch(password, "^[A-Za-z]{16}$"))
                    return Fail("That isn't a Gmail app password (16 letters, like abcd efgh ijkl mnop). Follow the steps below to create one.");
            }
            // Stored off the UI thread; Save returns null on success, otherwise the reason, which
            // becomes the message.
            string failure = await Task.Run(() => CredentialPasswords.Current.Save(user, password));
            if (failure is not null) return Fail("Couldn't save the password: " + failure);
            // Emptied so the box shows the saved placeholder and tick on the next build, and a
            // second Save doesn't store it again.
            d.Password = "";
            Log.Write("app", "the email alerts' password was saved in Credential Manager");
        }

        d.Message = "Saved.";
        Redraw();
        return true;
    }

    /// <summary>
    /// Sends only after a successful save, so the test uses exactly what the fields show. Busy
    /// disables the buttons and shows the spinner while AlertCenter sends off the UI thread;
    /// SendTest returns null on success or the provider's failure text, which is shown in red.
    /// </summary>
    private async Task TestMailAsync(MailDraft d)
    {
        if (!await SaveMailAsync(d)) return;
        d.Busy = true;
        d.Error = false;
        d.Message = "Sending…";
        Redraw();
        string failure = await Task.Run(() => Alerts.SendTest());
        d.Busy = false;
        d.Error = failure is not null;
        d.Message = failure ?? "Sent. Check your inbox (and spam folder).";
        Redraw();
    }

    /// <summary>
    /// Builds one row per AlertEvent.All entry under an Email column heading in row 0. The
    /// unreachable and low_space events get an inline menu for their threshold. Every control here
    /// saves at once through ChangeAsync.
    /// </summary>
    private UIElement EventsSection(AlertSettings a)
    {
        var grid = new Grid { ColumnSpacing = 14, RowSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var emailHead = Mac.Secondary("Email", "MacCaption");
        Grid.SetColumn(emailHead, 1);
        grid.Children.Add(emailHead);

        foreach (var alertEvent in AlertEvent.All)
        {
            int row = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var title = Mac.Line(Mac.Text(alertEvent.Title));
            if (alertEvent.Id == "unreachable")
            {
                Mac.Append(title, Mac.Secondary("for"));
                Mac.Append(title, Mac.PopUp($"{a.UnreachHours} h",
                    AlertSettings.UnreachChoices.Select(h => ($"{h} h", h == a.UnreachHours, (Action)(() =>
                        _ = ChangeAsync(x => x.Alerts.UnreachHours = h, $"unreachable NAS alert after {h} h")))),
                    "AlertUnreachHours"));
            }
            if (alertEvent.Id == "low_space")
            {
                Mac.Append(title, Mac.Secondary("below"));
                Mac.Append(title, Mac.PopUp($"{a.SpacePercent}% free",
                    AlertSettings.SpaceChoices.Select(pct => ($"{pct}% free", pct == a.SpacePercent, (Action)(() =>
                        _ = ChangeAsync(x => x.Alerts.SpacePercent = pct, $"low space alert below {pct}%")))),
                    "AlertSpacePercent"));
            }
            var words = new StackPanel { Spacing = 2 };
            words.Children.Add(title);
            words.Children.Add(Mac.Secondary(alertEvent.Detail, "MacCaption", true));
            Grid.SetRow(words, row);
            grid.Children.Add(words);

            string id = alertEvent.Id;
            // The box is enabled only while email alerts are on; its tooltip then names the event,
            // otherwise it says to turn email on first.
            var email = Mac.CheckBox("", a.EmailFor(id),
                on => _ = ChangeAsync(x => x.Alerts.Events[id] = on, "email alert for " + id + " " + (on ? "on" : "off")),
                "AlertEvent-" + id, a.EmailOn,
                a.EmailOn ? "Email: " + alertEvent.Title : "Turn on Send alerts by email first");
            // With no label text, a zero MinWidth lets the box fit the Auto-width Email column.
            email.MinWidth = 0;
            email.VerticalAlignment = VerticalAlignment.Center;
            // Set here because the box has no visible label for a screen reader to read.
            AutomationProperties.SetName(email, "Email: " + alertEvent.Title);
            Grid.SetRow(email, row);
            Grid.SetColumn(email, 1);
            grid.Children.Add(email);
        }

        // Any stored value other than off or email shows as Notification.
        string weekly = a.Weekly switch
        {
            "off" => "Off",
            "email" => "Notification and email",
            _ => "Notification",
        };
        // The extra sentence appears only when the email copy is chosen while email alerts are
        // off.
        string weeklyNote = "Once a week: how many files synced, and anything that still needs a look."
                            + (a.Weekly == "email" && !a.EmailOn ? " Turn on email alerts above for the email copy." : "");
        return Mac.SettingsSection("What to alert on",
            [
                grid,
                Mac.CheckBox("Also send a message when the problem is fixed", a.AllClear,
                             on => _ = ChangeAsync(x => x.Alerts.AllClear = on, "all-clear alerts " + (on ? "on" : "off")),
                             "AlertAllClear"),
                Mac.Line(Mac.Text("Weekly summary"), Mac.PopUp(weekly,
                    [
                        ("Off", a.Weekly == "off", () => _ = ChangeAsync(x => x.Alerts.Weekly = "off", "weekly summary off")),
                        ("Notification", a.Weekly == "notify", () => _ = ChangeAsync(x => x.Alerts.Weekly = "notify", "weekly summary as a notification")),
                        ("Notification and email", a.Weekly == "email", () => _ = ChangeAsync(x => x.Alerts.Weekly = "email", "weekly summary as a notification and an email")),
                    ], "AlertWeekly")),
                Mac.Secondary(weeklyNote, "MacCaption", true),
            ],
            "You get one message when a problem starts, not one per run, and (if you like) one when it's fixed. " +
            "Windows notifications, if they're on, appear for everything. If this PC is asleep or off it can't " +
            "send anything; your NAS's own alerts (on a Synology, Control Panel › Notification) can cover that.",
            "AlertsEvents");
    }

    /// <summary>
    /// Hour builds a menu of the 24 hours, each labelled in the local time format and disabled
    /// while quiet hours are off. The urgent checkbox is likewise enabled only with quiet hours on.
    /// Each choice saves at once.
    /// </summary>
    private UIElement QuietSection(AlertSettings a)
    {
        Button Hour(int h, Action<int> set, string id)
        {
            var menu = Mac.PopUp(HourWords(h),
                Enumerable.Range(0, 24).Select(x => (HourWords(x), x == h, (Action)(() => set(x)))), id);
            menu.IsEnabled = a.QuietOn;
            return menu;
        }

        return Mac.SettingsSection("Quiet hours",
            [
                Mac.Line(
                    Mac.CheckBox("Hold alerts from", a.QuietOn,
                                 on => _ = ChangeAsync(x => x.Alerts.QuietOn = on, "quiet hours " + (on ? "on" : "off")),
                                 "AlertQuietOn"),
                    Hour(a.QuietFrom, h => _ = ChangeAsync(x => x.Alerts.QuietFrom = h, $"quiet hours from {h}:00"), "AlertQuietFrom"),
                    Mac.Text("to"),
                    Hour(a.QuietTo, h => _ = ChangeAsync(x => x.Alerts.QuietTo = h, $"quiet hours to {h}:00"), "AlertQuietTo")),
                Mac.CheckBox("Safety-check alerts (possible ransomware or mass deletion) come through anyway", a.QuietUrgent,
                             on => _ = ChangeAsync(x => x.Alerts.QuietUrgent = on, "urgent alerts in quiet hours " + (on ? "on" : "off")),
                             "AlertQuietUrgent", a.QuietOn),
            ],
            "Alerts that happen during quiet hours are held and sent as one summary when quiet hours end. " +
            "Problems that are fixed before then still show in the summary.",
            "AlertsQuiet");
    }

    /// <summary>
    /// Adds h hours to today's midnight and formats it with the short time pattern: 22 becomes
    /// "10:00 PM" under en-US or "22:00" under de-DE.
    /// </summary>
    private static string HourWords(int h) =>
        DateTime.Today.AddHours(h).ToString("t", CultureInfo.CurrentCulture);

    /// <summary>
    /// Reads a fresh AlertCenter: open problems first, each with its subject (or its event when the
    /// subject is empty) and its start in local time, then up to 8 recent log lines. A line
    /// containing FAILED is coloured as an error; lines are monospaced, cut at two lines and
    /// selectable.
    /// </summary>
    private UIElement RecentSection()
    {
        var center = Alerts;
        var items = new List<UIElement>();
        var open = center.Open();
        if (open.Count > 0)
        {
            items.Add(Mac.Text("Open problems (no repeat alerts until each is fixed):", "MacCallout", null, false, FontWeights.Medium));
            foreach (var alert in open)
            {
                var line = Mac.Line(Mac.Icon("\uE814", 13, Mac.ForText(Tone.Warn)),
                                    Mac.Text(alert.Subject.Length > 0 ? alert.Subject : alert.Event, "MacBody", null, true));
                items.Add(Mac.Spread(line, Mac.Secondary(alert.SinceUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture), "MacCaption")));
            }
        }

        var recent = center.Recent(8);
        // An empty log shows a placeholder line, and Show Alert Log below is disabled.
        if (recent.Count == 0) items.Add(Mac.Secondary("Nothing sent yet."));
        foreach (string entry in recent)
        {
            var text = Mac.Text(entry, "MacCaption",
                                entry.Contains("FAILED", StringComparison.Ordinal) ? Mac.ForText(Tone.Error) : Mac.B("MacSecondaryText"),
                                true);
            text.FontFamily = new FontFamily("Cascadia Mono, Consolas");
            text.MaxLines = 2;
            text.IsTextSelectionEnabled = true;
            items.Add(text);
        }

        // Redraw, because the alert log and open problems aren't part of the stamp.
        var refresh = Mac.Button("Refresh", Redraw, "MacButton");
        AutomationProperties.SetAutomationId(refresh, "AlertRefresh");
        // Disabled when no line was read, so it isn't offered for an empty log.
        var showLog = Mac.Button("Show Alert Log", () => AppState.OpenFolder(center.LogFile), "MacButton",
                                 recent.Count > 0, "Opens alerts.log");
        AutomationProperties.SetAutomationId(showLog, "AlertShowLog");
        items.Add(Mac.Line(refresh, showLog));
        return Mac.SettingsSection("Recent alerts", items, "", "AlertsRecent");
    }

    /// <summary>What the tabs are editing or saying, kept across redraws.</summary>
    private sealed class Form
    {
        /// <summary>
        /// Host and User are what the NAS fields show; seeded in the constructor and rewritten
        /// after a NAS save or an import.
        /// </summary>
        public string Host { get; set; } = "";
        public string User { get; set; } = "";
        /// <summary>
        /// True while the NAS reachability check runs; disables the NAS buttons and shows a
        /// spinner.
        /// </summary>
        public bool Saving { get; set; }
        public string NasMessage { get; set; } = "";
        public bool NasError { get; set; }
        public string AlertMessage { get; set; } = "";
        public string StartMessage { get; set; } = "";
        /// <summary>
        /// Ids of export items turned off; every item not in it is exported, so a new item starts
        /// chosen.
        /// </summary>
        public HashSet<string> ExportOff { get; } = new(StringComparer.Ordinal);
        public string ExportMessage { get; set; } = "";
        public bool ExportError { get; set; }
        public string BackupMessage { get; set; } = "";
        public bool BackupError { get; set; }
        public string SupportMessage { get; set; } = "";
        /// <summary>
        /// Null means not yet filled: NotesTab copies the saved folder in on its next build. An
        /// import sets both back to null to show the imported folders.
        /// </summary>
        public string NotesVault { get; set; }
        public string NotesNas { get; set; }
        public bool NotesSaving { get; set; }
        public string NotesMessage { get; set; } = "";
        public bool NotesError { get; set; }
        /// <summary>
        /// Shared by diagnostics, export and import: while set, their buttons are disabled.
        /// </summary>
        public bool Busy { get; set; }
        /// <summary>
        /// The key being typed on the License tab; cleared only when an activation is accepted.
        /// </summary>
        public string LicenseKey { get; set; } = "";
    }
}
