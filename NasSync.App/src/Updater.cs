/*
 * Runs the in-app update through one shared instance. Start loads the saved notes, reports how the
 * last install went, and schedules CheckIfDue, which runs CheckAsync at most daily to fetch and
 * parse the version file into Offer. NewVersion, NeedsRenewal and the banner flags are worked out
 * from Offer and the notes each time they're read, and every state change raises Changed so the UI
 * can redraw. InstallAsync downloads through Velopack, checks the package's build date against the
 * licenses, waits for or stops a running sync, confirms the package is unchanged, then hands over
 * to Velopack and exits. Failures end up in Message, with SiteBlocked set when the internet works
 * but the site doesn't answer.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using NasSync.App.Pages;
using NasSync.Core;
using NasSync.Core.Licensing;
using Velopack;
using Application = Microsoft.UI.Xaml.Application;

namespace NasSync.App;

/// <summary>
/// The in-app update: checks the site's version file for a newer release, tells
/// the user when the site is blocked, and installs an offered release through
/// Velopack once its download's build date is checked against the license.
/// </summary>
internal sealed partial class Updater
{
    /// <summary>
    /// One client for the process, so every check reuses the same headers and 15-second timeout.
    /// </summary>
    private static readonly HttpClient Http = MakeClient();

    public static Updater Current { get; } = new();

    /// <summary>What the version file offered at the last check, else null.</summary>
    public UpdateOffer? Offer { get; private set; }

    /// <summary>The installation in progress, 0 to 1, or null if not installing.</summary>
    public double? Progress { get; private set; }
    /// <summary>
    /// Set only after a failure where the site gave no HTTP answer but InternetWorksAsync found the
    /// internet up; a successful check clears it.
    /// </summary>
    public bool SiteBlocked { get; private set; }

    /// <summary>This version, on the first launch after updating to it, else null.</summary>
    public string? UpdatedTo { get; private set; }
    public string? WhatsNewSince { get; private set; }

    /// <summary>The offered version if it's newer than this one, else null.</summary>
    public string? NewVersion => Offer is { } f && UpdateCheck.Newer(f.Version, AppInfo.Version) ? f.Version : null;

    /// <summary>True when the license needs renewing for <see cref="NewVersion"/>'s release.</summary>
    public bool NeedsRenewal
    {
        // NewVersion is non-null only when Offer is set, so Offer! is dereferenced only after that
        // test passes.
        get { var info = AppState.Current.License; return NewVersion is not null && UpdateCheck.NeedsRenewal(info.State, info.Plan, info.Until, Offer!.Released); }
    }

    /// <summary>Whether Velopack manages this install.</summary>
    public bool Installable => Manager?.IsInstalled == true;

    /// <summary>
    /// An install in progress always shows the banner. Otherwise the banner shows unless this
    /// version was skipped or Later's time hasn't passed; skipping one version hides the banner
    /// only until a different version is offered.
    /// </summary>
    public bool ShowBanner => NewVersion is { } v && (Progress is not null || (_notes.Skipped != v && UpdateNotes.Now > _notes.LaterUntil));
    public bool ShowSiteBlockedBanner => SiteBlocked && UpdateNotes.Now > _hideBlockedUntil;
    public string Message { get; private set; } = "";
    public event System.Action? Changed;

    // The UI's queue, for the check timer and the download's progress.
    private DispatcherQueue? _ui;
    private DispatcherQueueTimer? _timer;

    private UpdateNotes _notes = new();
    /// <summary>
    /// Makes an overlapping CheckAsync return at once; the finally block always clears it.
    /// </summary>
    private bool _checking;

    /// <summary>
    /// Kept in memory only, unlike the notes, so restarting the app brings the blocked banner back.
    /// </summary>
    private double _hideBlockedUntil;
    private InstallerUpdates? _manager;
    public const string SiteBlockedText = "This PC is online, but product-site.example didn't answer. A firewall or security filter is probably blocking it.";

    public const string DownloadBlockedText = "Couldn't download the update: this PC is online, but product-site.example didn't answer. A firewall or security filter is probably blocking it.";

    const string NotChecked = "Couldn't install the update: the download couldn't be checked. Try again, or download it from product-site.example.";

    private InstallerUpdates? Manager
    {
        get
        {
            // Built on first use and cached. If construction throws, the error is logged and null
            // returned, and because _manager stays null the next read tries again.
            try { return _manager ??= new(UpdateCheck.Feed); }
            catch (System.Exception e) { Log.Write("app", $"the updater couldn't start: {e.Message}"); return null; }
        }
    }

    /// <summary>Velopack's manager, with the path its downloaded package lands at.</summary>
    private sealed class InstallerUpdates(string feed) : UpdateManager(feed)
    {
        public string PackagePath(VelopackAsset release)
        {
            var path = Locator.PackagesDir;
            // Gives an empty path when Velopack reports no packages directory; a null file name is
            // passed on as empty.
            return path is { Length: > 0 } ? UpdateCheck.DownloadedPackage(path, release.FileName ?? "") : "";
        }
    }

    /// <summary>Loads the update notes, reports the last install, and checks every
    /// half hour whether a daily check is due; once only.</summary>
    public void Start(DispatcherQueue ui)
    {
        // A second call returns at once, so the notes, timer and first check are set up only once.
        if (_ui is not null) return;
        _ui = ui;
        _notes = UpdateNotes.Load();
        // Runs after the notes load because it reads and clears UpdatingTo.
        ReportUpdate();
        WhatsNewSince = WhatsNew.Since(_notes.WhatsNewShown, AppInfo.Version, () => WhatsNew.BeforeFromLogs(AppInfo.Version, null, 120), null);
        // When there's nothing new to show, the current version is recorded right away.
        if (WhatsNewSince is null && _notes.WhatsNewShown != AppInfo.Version)
            WhatsNewSeen();
        _timer = ui.CreateTimer();
        _timer.Interval = TimeSpan.FromMinutes(30);
        GuardedQueue.OnTick(_timer, CheckIfDue);
        _timer.Start();
        // The timer fires every 30 minutes but CheckIfDue checks only once a day has passed; this
        // delayed call makes the first check come 5 seconds after launch rather than half an hour
        // later.
        Ui.After(ui, TimeSpan.FromSeconds(5), CheckIfDue);
    }

    private void CheckIfDue()
    {
        // 86400 seconds is one day; with automatic checks turned off, only manual checks run.
        if (AppState.Current.Settings.AutoUpdateCheck && UpdateNotes.Now - _notes.LastCheck > 86400)
            _ = CheckAsync(false);
    }

    public async Task CheckAsync(bool manual)
    {
        if (_checking) return;
        _checking = true;
        // LastCheck is saved before the request, so a check that hangs or crashes isn't repeated
        // by the timer until it's due again.
        _notes.LastCheck = UpdateNotes.Now; _notes.Save();
        if (manual) Say("Checking…");
        try
        {
            try
            {
                // When a local site is set, VersionUrl is read as a file path instead of being
                // fetched.
                var text = UpdateCheck.LocalSite is not null
                    ? await File.ReadAllTextAsync(UpdateCheck.VersionUrl)
                    : await Http.GetStringAsync(UpdateCheck.VersionUrl);
                // An unreadable file becomes InvalidDataException, so the catch below treats it as
                // a site that did answer.
                var offer = UpdateCheck.Parse(text) ?? throw new InvalidDataException("product-site.example's version file couldn't be read");
                SiteBlocked = false;
                // Clears only the blocked-site messages and leaves any other message, such as an
                // install result, in place.
                if (Message is SiteBlockedText or DownloadBlockedText)
                    Message = "";
                Offer = offer;
                if (manual)
                {
                    // A manual check undoes Skip and Later, so the banner returns for any newer
                    // version.
                    _notes.Skipped = ""; _notes.LaterUntil = 0; _notes.Save();
                    Message = NewVersion is null ? "You have the latest version." : $"NAS Sync {offer.Version} is available.";
                }
                Log.Write("app", $"update check: product-site.example has {offer.Version}, this is {AppInfo.Version}");
            }
            catch (System.Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or InvalidDataException or UnauthorizedAccessException)
            {
                Log.Write("app", $"update check: {e.Message}");
                // Tried again in an hour rather than a day.
                _notes.LastCheck = UpdateNotes.Now - 86400 + 3600; _notes.Save();
                // A status code or a bad file means the site answered, so it can't count as
                // blocked; a missing status code, a timeout or an IO error counts as no answer.
                bool answered = e is HttpRequestException { StatusCode: not null } or InvalidDataException;
                // The connectivity probe runs only for a remote site that gave no answer, and the
                // site is called blocked only if the internet otherwise works.
                SiteBlocked = !answered && UpdateCheck.LocalSite is null && await InternetWorksAsync();
                // An automatic check that fails for any reason other than a block leaves Message
                // as it was.
                if (manual || SiteBlocked)
                    Message = SiteBlocked ? SiteBlockedText
                        : answered ? "Couldn't check for updates: product-site.example didn't have the version file. Try again later."
                        : "Couldn't reach product-site.example. Check the internet connection and try again.";
            }
        }
        finally
        {
            _checking = false;
            // Runs on success and on failure alike, after _checking is cleared, so listeners see
            // the final state.
            Changed?.Invoke();
        }
    }

    /// <summary>Hides the banner for three days.</summary>
    public void Later()
    {
        // Saved with the notes, so the three days carry across restarts.
        _notes.LaterUntil = UpdateNotes.Now + 259200; _notes.Save();
        Changed?.Invoke();
    }

    public void Skip()
    {
        _notes.Skipped = Offer?.Version ?? ""; _notes.Save();
        Changed?.Invoke();
    }

    /// <summary>Hides the blocked-site banner for a week.</summary>
    public void HideSiteBlocked()
    {
        _hideBlockedUntil = UpdateNotes.Now + 604800;
        Changed?.Invoke();
    }

    public void CloseUpdated()
    {
        UpdatedTo = null;
        Changed?.Invoke();
    }

    public void WhatsNewSeen()
    {
        WhatsNewSince = null;
        _notes.WhatsNewShown = AppInfo.Version; _notes.Save();
    }

    public async Task InstallAsync()
    {
        // A non-null Progress marks an install under way, so a second click does nothing.
        if (Progress is not null || NewVersion is not { } v || NeedsRenewal)
            return;
        // Without a Velopack install, or if the manager can't be built, the download page opens
        // instead.
        if (!Installable || Manager is not { } manager)
        {
            Open("https://product-site.example/download");
            return;
        }
        Progress = 0;
        Say($"Downloading NAS Sync {v}…");
        try
        {
            var info = await manager.CheckForUpdatesAsync();
            // UpdateCheck.ToInstall picks the version to install from the offered version and the
            // feed's target, or null. When it picks a version other than the one offered, the
            // message changes to name it.
            var to = info is { } ? UpdateCheck.ToInstall(v, info.TargetFullRelease.Version.ToString()) : null;
            if (info is null || to is null)
            {
                if (info is { }) Log.Write("app", $"Install Update: the feed has NAS Sync {info.TargetFullRelease.Version}, not the {v} product-site.example offers: not installed");
                Progress = null; Say(UpdateCheck.NotReady(v)); return;
            }
            if (to != v)
                Say($"Downloading NAS Sync {to}…");
            // Velopack's percent callbacks are posted to the UI queue. The < 1 test drops
            // callbacks that arrive after Progress is set to 1 or null, and the 0.99 cap keeps 1
            // for the check step, so a report of 100 shows 0.99.
            await manager.DownloadUpdatesAsync(info, p =>
            {
                if (_ui is { } ui)
                    GuardedQueue.Post(ui, () => { if (Progress is < 1) { Progress = Math.Clamp(p / 100.0, 0, 0.99); Changed?.Invoke(); } });
            });
            Progress = 1; Say("Checking the download…");
            var package = manager.PackagePath(info.TargetFullRelease);
            // Reading the package runs on the thread pool so the UI keeps responding.
            var (made, fits, licenseUntil) = await Task.Run(() => CheckPackage(package));
            if (made is not { } builtAt)
            {
                Log.Write("app", $"Install Update: the download of NAS Sync {to} couldn't be read: not installed");
                await Task.Run(() => UpdateCheck.Forget(package));
                Progress = null; Say(NotChecked); return;
            }
            if (!fits)
            {
                Log.Write("app", $"Install Update: NAS Sync {to} was built {StampText(builtAt)}, after this license's updates ended on {licenseUntil}: not installed");
                // A package the license doesn't cover isn't passed to Forget; only unreadable or
                // changed packages are.
                Progress = null; Say(UpdateCheck.NotCovered(to, licenseUntil)); return;
            }
            if (!await AskAboutRunningSyncAsync(to))
            {
                // Not Now resets Progress and clears the message, so Install Update can be clicked
                // again.
                Progress = null; Say(""); return;
            }
            // A lock for closing is asked for only when something is open or busy; if it's
            // refused, the update stays downloaded and waits for another click.
            bool closeWindow = BastionStore.OpenCount > 0 || BastionStore.AnyBusy;
            if (closeWindow && !await BastionStore.LockForCloseAsync())
            {
                Progress = null;
                Say($"NAS Sync {to} isn't installed yet. Click Install Update when you're ready.");
                return;
            }
            // A package changed or gone since its check isn't installed.
            var stamp = await Task.Run(() => UpdateCheck.PackageBuildDate(package));
            // Comparing the date read now with the one checked earlier catches a package that was
            // replaced during the sync wait or the dialogs; a date that can't be read now also
            // differs.
            if (stamp != made)
            {
                Log.Write("app", $"Install Update: the download of NAS Sync {to} was changed or removed after its check: not installed");
                await Task.Run(() => UpdateCheck.Forget(package));
                Progress = null; Say("Couldn't install the update: the checked download was changed or removed. Click Install Update to download it again.");
                return;
            }
            Say($"Installing NAS Sync {to}…");
            // Saved before exit, so the next launch's ReportUpdate can tell whether the install
            // reached this version.
            _notes.UpdatingTo = to; _notes.Save();
            Log.Write("app", $"Install Update: installing NAS Sync {to} over {AppInfo.Version}");
            await Task.Run(() => Installer.StopAgent("update"));
            // Velopack waits for this process to exit before it applies the update and restarts,
            // so the window closes and the app exits right after.
            manager.WaitExitThenApplyUpdates(info.TargetFullRelease, silent: false, restart: true, restartArgs: []);
            App.Window?.Close();
            Application.Current.Exit();
        }
        catch (System.Exception ex)
        {
            Progress = null;
            Log.Write("app", $"Install Update failed: {ex}");
            // Blocked is judged as in CheckAsync: no status code or a timeout, on the exception
            // itself or its inner exception, together with a working internet.
            SiteBlocked = (ex is HttpRequestException { StatusCode: null } or TaskCanceledException
                        || ex.InnerException is HttpRequestException { StatusCode: null } or TaskCanceledException)
                        && await InternetWorksAsync();
            Say(SiteBlocked
                ? DownloadBlockedText
                : "Couldn't download the update. Try again, or download it from product-site.example.");
        }
    }

    /// <summary>Asks what to do about a running sync: true goes on with the install,
    /// false holds it off. Choosing to update when done waits for the sync to end.</summary>
    private async System.Threading.Tasks.Task<bool> AskAboutRunningSyncAsync(string v)
    {
        var running = Running();
        // With nothing running, the install goes on without asking.
        if (running.Length == 0) return true;
        switch (await Ui.ShowAsync(new()
        {
            Badge = "\uE896", Tint = Ui.Blue, Title = "A sync is running",
            Subtitle = $"Installing NAS Sync {v} restarts NAS Sync, which stops a sync partway.",
            Facts = [("Syncing now", running)],
            Callout = "Stopping a sync loses nothing. Files already copied stay, and the next sync picks up the rest.",
            Primary = "Update When Done", Secondary = "Stop Sync and Update", Close = "Not Now",
        }))
        {
            // Stop Sync and Update proceeds at once, since the restart stops the sync; Not Now or
            // any other non-Primary result holds the install off.
            case ContentDialogResult.Secondary: return true;
            case not ContentDialogResult.Primary: return false;
        }
        Say($"Waiting for the sync to finish, then installing NAS Sync {v}…");
        // Every five seconds it sends "update-waits", waits, refreshes the state and checks again;
        // the loop ends only when Running reports nothing, and Progress stays at 1 meanwhile.
        do
        {
            await AppState.SendAsync("update-waits");
            await Task.Delay(5000);
            AppState.Current.Refresh();
        }
        while (Running().Length > 0);
        return true;
    }

    private static string Running()
    {
        var agent = AppState.Current.Agent;
        // Agent state that isn't fresh counts as nothing running; with both running the text reads
        // "Notes Sync and File Sync".
        return agent is not { Fresh: true } ? ""
            : string.Join(" and ", new[] { agent.NotesRunning ? "Notes Sync" : null, agent.RunningPairs.Count > 0 ? "File Sync" : null }.OfType<string>());
    }

    /// <summary>The package's build date, whether the licenses cover it, and the
    /// license's end if they don't; a null date when it can't be read.</summary>
    private static (double? Made, bool Fits, string Until) CheckPackage(string package)
    {
        // A date that can't be read returns null with Fits false, which InstallAsync treats as a
        // download that couldn't be checked.
        if (UpdateCheck.PackageBuildDate(package) is not { } made)
            return (null, false, "");
        var licenses = Licenses.Current;
        // UntilText is looked up only when the licenses don't cover the build.
        return licenses.Covers(made) ? (made, true, "") : (made, false, licenses.Info().UntilText);
    }

    /// <summary>A build's stamp as UTC text.</summary>
    private static string StampText(double t) => System.DateTimeOffset.FromUnixTimeSeconds((long)t).ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture);

    // Reports, once, whether the last install reached the version it was updating to.
    private void ReportUpdate()
    {
        // An empty UpdatingTo means no install was started, so there's nothing to report.
        if (_notes.UpdatingTo.Length == 0) return;
        var to = _notes.UpdatingTo;
        // Cleared and saved before reporting, so the result is shown only on this one launch.
        _notes.UpdatingTo = ""; _notes.Save();
        // Success means this version is no older than the target: after updating to 2.1, launching
        // as 2.1 or later reports success, while launching as 2.0 reports failure.
        if (!UpdateCheck.Newer(to, AppInfo.Version))
        {
            UpdatedTo = AppInfo.Version;
            Message = $"Updated to NAS Sync {AppInfo.Version}.";
            Log.Write("app", $"Install Update: updated to {AppInfo.Version}");
        }
        else
        {
            Message = $"Couldn't finish the update to {to}, so this is still {AppInfo.Version}. Try Install Update again, or download it from product-site.example.";
            Log.Write("app", $"Install Update: still {AppInfo.Version}, not {to}");
        }
    }

    /// <summary>How to unblock the site in a router or filter; checks again if asked.</summary>
    public async Task ShowSiteBlockedHelpAsync()
    {
        // Check Again runs a manual check, which also undoes Skip and Later.
        if (await Ui.ShowAsync(new()
        {
            Badge = "\uE783", Tint = Mac.C("MacOrange"), Title = "product-site.example is being blocked",
            Subtitle = "This PC is online, but product-site.example doesn't answer. A firewall or security filter between this PC and the internet is most likely stopping it, often because the site is new to its lists.",
            Facts = [("Blocked", "product-site.example and www.product-site.example"), ("Affects", "Checking for and installing updates"), ("Still working", "NAS Mount, File Sync and Notes Sync")],
            StepsTitle = "To fix it",
            Steps = [
                "Open the app or page for your router or filter: Firewalla, eero, UniFi, Pi-hole, NextDNS, Cisco Umbrella, your antivirus, or ask your IT team on a work network.",
                "Find the blocked connections to product-site.example (often under blocked flows, or flagged as a new domain).",
                "Allow product-site.example, including its subdomains, for all devices.",
                "Come back here and click Check Again.",
            ],
            Callout = "A web browser may still open product-site.example, because some browsers hide which site they're visiting. That doesn't mean NAS Sync can reach it.",
            Primary = "Check Again", Close = "Close",
        }) == ContentDialogResult.Primary)
            await CheckAsync(true);
    }

    /// <summary>
    /// Every status change goes through here, so listeners always hear about a new message.
    /// </summary>
    void Say(string words) { Message = words; Changed?.Invoke(); }

    /// <summary>A 15-second timeout, no-cache, and a User-Agent with this version.</summary>
    private static HttpClient MakeClient()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"NASSync-Windows/{AppInfo.Version}");
        http.DefaultRequestHeaders.CacheControl = new() { NoCache = true };
        return http;
    }

    public static void Open(string url) => _ = Windows.System.Launcher.LaunchUriAsync(new Uri(url));
}
