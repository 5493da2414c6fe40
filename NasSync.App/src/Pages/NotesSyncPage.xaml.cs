/*
 * Builds the Notes Sync page from the shared AppState and rebuilds it each time the app reports a
 * change. Show joins everything the card displays into one string key. It rebuilds the card only
 * when that key differs from the last one; otherwise it updates just the live progress text in
 * place. Banners work the same way with their own key. Shown and Hidden attach and detach the
 * handlers that drive Show. Button actions send commands to the agent, then set _message and call
 * Redraw, which clears both keys so the next Show rebuilds everything.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using NasSync.Core;
using NasSync.Core.Agent;
using NasSync.Core.Nas;
using NasSync.Core.Status;
using NasSync.Core.Sync;
using Windows.UI;
using static NasSync.App.Pages.FileSyncPage;
using static NasSync.App.Mac;

namespace NasSync.App.Pages;

public sealed partial class NotesSyncPage : Page, IShownPage
{
    /// <summary>
    /// Holds at most one pending message. It is static so Tell works without a page instance, and a
    /// second Tell before pickup overwrites the first.
    /// </summary>
    static string? _told;
    /// <summary>
    /// Has a handler only while the page is shown. Otherwise the message waits in _told until Shown
    /// calls TakeTold.
    /// </summary>
    static event System.Action? Told;
    /// <summary>
    /// _key and _bannerKey are the keys last rendered, and an empty key forces a rebuild. _message
    /// is the status line passed to the card; it is part of the key, so changing it rebuilds the
    /// card.
    /// </summary>
    string _key = "", _bannerKey = "", _message = "";
    /// <summary>
    /// Points at the "Now" text of the current card so Show can change the progress words without a
    /// rebuild. It is null when the card has no such row.
    /// </summary>
    TextBlock? _nowWords;
    readonly StackPanel _banners = new() { Spacing = 14 };
    readonly Border _cardHost = new();
    readonly PerfPanel _perf = new(notes: true);

    internal const string ResolveTip = "See what Notes Sync needs attention for, and choose what to do about it";

    /// <summary>
    /// Child order fixes the layout: banners above the card, the card above the performance panel.
    /// Banners start collapsed until ShowBanners adds one.
    /// </summary>
    public NotesSyncPage()
    {
        InitializeComponent();
        _banners.Visibility = Visibility.Collapsed;
        Body.Children.Add(_banners);
        Body.Children.Add(_cardHost);
        Body.Children.Add(_perf);
    }

    /// <summary>
    /// Renders ahead of time without subscribing to any change events.
    /// </summary>
    public void Warm() => Show();
    /// <summary>
    /// Shown subscribes first, then TakeTold picks up any message told while the page was hidden.
    /// Hidden must remove the same three handlers, or a hidden page would keep redrawing.
    /// </summary>
    public void Shown() { AppState.Current.PagesChanged += Show; Folds.Changed += Redraw; Told += TakeTold; TakeTold(); Show(); }
    public void Hidden() { AppState.Current.PagesChanged -= Show; Folds.Changed -= Redraw; Told -= TakeTold; }

    /// <summary>
    /// Stores the text before raising Told, so a shown page reads it at once and a hidden page
    /// reads it on its next Shown.
    /// </summary>
    public static void Tell(string text)
    {
        _told = text;
        Told?.Invoke();
    }

    void TakeTold()
    {
        // _told is cleared before the redraw so the same message is not taken twice.
        if (_told is { } text)
        {
            _told = null;
            _message = text;
            Redraw();
        }
    }

    /// <summary>
    /// Clearing both keys makes the next Show rebuild the card and the banners even when no state
    /// changed, as after a fold is opened or closed.
    /// </summary>
    void Redraw()
    {
        _key = "";
        _bannerKey = "";
        Show();
    }

    void Say(string text) { _message = text; Redraw(); }

    /// <summary>
    /// Redraws locally, then asks AppState to reload, so the page reflects what a dialog just
    /// changed.
    /// </summary>
    void Changed()
    {
        Redraw();
        AppState.Current.Refresh();
    }

    void Show()
    {
        var st = AppState.Current;
        var s = st.Settings;
        var n = s.Notes;

        ShowBanners(st, s);

        // Counts as running only if the agent's report is fresh and says notes are running. A
        // stale report shows the page as idle.
        var running = st.Agent is { Fresh: true, NotesRunning: true };
        var live = running ? st.Agent!.NotesLive : null;
        // While stopping, the step is the fixed pair ("Stopping…", ""). Otherwise it is the live
        // step for the current "notes" phase, or null when nothing is running.
        var step = running && st.Agent!.NotesStopping ? ("Stopping…", "") : live?.Step(st.Files.Phase("notes"));
        // The step enters the key only as "stopping", "step" or "". Progress such as "Copying · 3
        // of 9" becoming "4 of 9" therefore skips a rebuild and goes through the else-if branch
        // below. The encryption part is added only when a host can be resolved.
        var key = string.Join("|", st.Overview.Notes, running, step is null ? "" : step.Value.Item1 == "Stopping…" ? "stopping" : "step",
            n.Vault, n.Nas, n.Enabled, n.IntervalSeconds, s.FileSync.InstantSync,
            st.AgentRunning, st.Conflicts("notes"), LastSync(st), st.NotesReason, Dealt(st, n),
            Resolving.CanSync("notes"), Folds.IsClosed("card.notes"), st.Basic, _message,
            NasHost(st, n.Nas) is { } hostForKey ? EncryptionUi.HostEncryption(hostForKey) + s.Nas.RequiresEncryption(hostForKey) : "");
        if (key != _key)
        {
            _key = key;
            _nowWords = null;
            // A rebuild drops the old "Now" reference; Details sets it again if the new card has
            // that row.
            _cardHost.Child = Card(st, s, running, step);
        }
        else if (step is { } fast && _nowWords is { } words && words.Text != NowWords(fast))
        {
            words.Text = NowWords(fast);
        }
        // The performance panel appears only for a configured pair, but it is updated on every
        // Show whatever the key.
        _perf.Visibility = n.Configured ? Visibility.Visible : Visibility.Collapsed;
        _perf.Update(st);
    }

    Border Card(AppState st, AppSettings s, bool running, (string, string)? step)
    {
        var n = s.Notes;
        // A pair counts as on only when it is both enabled and configured. The toggle label
        // therefore has three states: stop, enable, or set up.
        var on = n.Enabled && n.Configured;
        var tab = new CardButtons
        {
            Action = "Sync Now", ActionEnabled = !running && on && st.AgentRunning, OnAction = () => SyncAsync(),
            Toggle = on ? "Stop Syncing" : n.Configured ? "Enable Sync" : "Set Up Notes Sync",
            ToggleIsEnable = !on, OnToggle = () => ToggleAsync(!on),
            OnLog = ViewLog, OnCancel = () => CancelAsync()
        };
        var rest = new List<UIElement>();
        var conflicts = st.Conflicts("notes");
        // The conflict pill appears only when at least one conflict exists.
        if (conflicts > 0)
        {
            var pill = Button(StatusRules.Count(conflicts, "Conflict"), () => ConflictsAsync(), "MacWarnButton", true,
                "Compare and resolve conflict copies");
            AutomationProperties.SetAutomationId(pill, "NotesConflicts");
            rest.Add(pill);
        }
        if (n.Configured)
        {
            var history = new Button { Style = Ui.StyleOf("MacButton"), Content = Line(Icon("\uE81C", 13), Text("History", "MacBody", weight: null)) };
            ToolTipService.SetToolTip(history, "Saved versions of changed and deleted files");
            AutomationProperties.SetName(history, "History");
            AutomationProperties.SetAutomationId(history, "NotesHistory");
            // Settings are read at click time instead of using the captured s, so a later settings
            // change is honoured.
            history.Click += (_, _) => VersionHistoryDialog.ShowAsync(NotesSync.PairFor(AppState.Current.Settings));
            rest.Add(history);
        }
        return SectionCard("notes", "NotesSync", "Notes Sync", NotesSync.Subtitle(n.Vault), st.Overview.Notes,
            running, _message, tab, rest, () => Details(st, s, running, step), "Notes");
    }

    /// <summary>
    /// Adds the detail only when it is non-empty: ("Copying", "4 of 9") gives "Copying · 4 of 9",
    /// while ("Stopping…", "") gives "Stopping…".
    /// </summary>
    static string NowWords((string, string) step) =>
        step.Item1 + (step.Item2.Length > 0 ? " · " + step.Item2 : "");

    StackPanel Details(AppState st, AppSettings s, bool running, (string, string)? step)
    {
        var n = s.Notes;
        var stack = new StackPanel { Spacing = 6 };
        var location = NotesSync.InICloud(n.Vault) ? "iCloud" : "Vault";
        // The vault path row is marked by whether the folder exists on disk. The NAS row below is
        // always marked as existing.
        if (n.Vault.Length > 0)
            stack.Children.Add(PathRow(location, n.Vault, Exists(n.Vault)));
        else
            stack.Children.Add(Row(location, "Not chosen", Mac.B("MacSecondaryText")));
        stack.Children.Add(n.Nas.Length > 0 ? PathRow("NAS", n.Nas, true) : Row("NAS", "Not chosen", Mac.B("MacSecondaryText")));

        // The "Now" row appears only while running with a step. The text is green for progress and
        // secondary for stopping.
        if (running && step is { } working)
        {
            var now = Text(NowWords(working), "MacBody", working.Item1 == "Stopping…" ? Mac.B("MacSecondaryText") : Mac.ForText(Mac.C("MacGreen")));
            AutomationProperties.SetAutomationId(now, "NotesNow");
            stack.Children.Add(Row("Now", now));
            _nowWords = now;
        }
        var last = Text(LastSync(st), "MacBody");
        last.IsTextSelectionEnabled = true;
        AutomationProperties.SetAutomationId(last, "NotesLastSync");
        stack.Children.Add(Row("Last sync", last));
        // A current reason shows the Why row with its three actions. Cleared or ignored items
        // appear only when there is no reason.
        if (st.NotesReason is var (sentence, tone))
        {
            var why = Text(sentence, "MacBody", Mac.ForText(tone), true);
            why.IsTextSelectionEnabled = true;
            AutomationProperties.SetAutomationId(why, "NotesReason");
            stack.Children.Add(Row("Why", why));
            var acts = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(108, 0, 0, 2) };
            Action("Resolve", "NotesResolve", PairAct.Resolve, ResolveTip);
            Action("Try Again", "NotesTryAgain", PairAct.Again, "Sync the notes now", Resolving.CanSync("notes"));
            Action("Clear", "NotesClear", PairAct.Clear, $"Take it off what needs attention. It's said again when something else is wrong, or in a week if this still is.");
            stack.Children.Add(acts);

            // Each button builds the pair from current settings when clicked, runs the chosen act,
            // and then refreshes AppState.
            void Action(string title, string id, PairAct act, string tip, bool can = true)
            {
                var button = ResolveSheet.Small(title, () => Resolving.ActAsync(NotesSync.PairFor(AppState.Current.Settings), act, AppState.Current.Refresh), tip, can);
                AutomationProperties.SetAutomationId(button, id);
                acts.Children.Add(button);
            }
        }
        else if (Dealt(st, n) is var (cleared, ignored) && (cleared || ignored > 0))
        {
            var gone = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            gone.Children.Add(Secondary(cleared
                ? "What the last sync left was cleared."
                : $"{StatusRules.Count(ignored, "item")} of the last sync", "MacBody"));
            var show = new Button { Style = Ui.StyleOf("MacLinkButton"), Content = "Show", VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetAutomationId(show, "NotesShowDealt");
            show.Click += (_, _) => ResolveSheet.ShowAsync("notes", () => AppState.Current.Refresh());
            gone.Children.Add(show);
            stack.Children.Add(Row(cleared ? "Cleared" : "Ignored", gone));
        }
        if (n.Nas is { Length: > 0 } nas)
        {
            var host = NasHost(st, nas);
            var encryption = host is null ? null : EncryptionUi.HostEncryption(host);
            var required = host is not null && s.Nas.RequiresEncryption(host);
            // With no host this reads "Not connected". For an empty encryption name under a
            // requirement it reads "Not encrypted · required: syncing waits".
            var detail = (encryption is null ? "Not connected"
                : encryption.Length == 0 ? "Not encrypted" : "Encrypted (" + encryption + ")")
                + (required ? " · required" + (encryption == "" ? ": syncing waits" : "") : "");
            stack.Children.Add(Row("Encryption", detail));
        }
        if (!n.Configured)
            stack.Children.Add(Secondary("Choose your Obsidian vault on this PC and its folder on the NAS. Notes then sync both ways every few minutes, and soon after they change.",
                "MacCallout", allowWrap: true));

        // The schedule row is disabled when syncing is off or not configured. Instant-sync wording
        // is passed only when InstantSync is set.
        stack.Children.Add(ScheduleRow(n.IntervalSeconds, !n.Enabled || !n.Configured, seconds => SetIntervalAsync(seconds),
            s.FileSync.InstantSync ? InstantWords.Schedule(0, 0) : null, "\uE945", "NotesSchedule"));

        return stack;
    }

    /// The server named by a share path, or one of its mapped folders.
    static string? NasHost(AppState st, string folder)
    {
        // A share path gives its host directly. A drive path such as "Z:\Notes" is matched
        // case-insensitively on "Z:" against the agent's mapped shares. Local paths, unmapped
        // drives, and a missing agent report give null.
        if (SharePaths.Split(folder) is var (host, _)) return host;
        var p = folder.Trim();
        if (p.Length >= 2 && p[1] == ':'
            && st.Agent?.Shares.FirstOrDefault(x => string.Equals(x.Drive, p[..2], StringComparison.OrdinalIgnoreCase)) is { } share
            && SharePaths.Split(share.Unc) is var (shareHost, _))
            return shareHost;
        return null;
    }

    static bool Exists(string folder)
    {
        // Errors from I/O or from missing permission count as "missing", so drawing the row never
        // throws.
        try { return Directory.Exists(folder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Shows "Not yet" when there is no record. The away part is appended straight after the time.
    /// </summary>
    internal static string LastSync(AppState st) =>
        NotesSync.LastSync(st.Files) is var (when, away)
            ? $"{Words.AgoLong(when)} · {Mac.When(when)}{away}" : "Not yet";

    void ShowBanners(AppState st, AppSettings s)
    {
        var n = s.Notes;
        // The pause state is read only for a configured pair; otherwise it is "", so neither pause
        // banner can show.
        var pause = n.Configured ? PairRunner.StateNow(st.Files, st.Safety, "notes") : "";
        var safetyKey = PairRunner.SafetyKey("notes");
        var restore = n.Configured ? RestoreResult(st) : null;
        var key = string.Join("|", st.Basic, n.Configured, n.Enabled, n.Vault, n.Nas, pause, st.Safety.PauseReason(safetyKey),
            st.Safety.PausedSince(safetyKey), st.Files.Read("notes", "emptied"), restore);
        if (key == _bannerKey) return;
        _bannerKey = key;
        // Banners are rebuilt in a fixed order: licence note, safety guard, emptied side (only
        // while enabled), restore result.
        _banners.Children.Clear();
        if (st.Basic && n.Configured)
            _banners.Children.Add(LicenseUi.ProNote("Notes Sync", "Your vault and its settings are kept, and syncing picks up where it left off when Pro is back."));
        if (pause == "guarded")
            _banners.Children.Add(GuardBanner(st, s));
        if (pause == "emptied" && n.Enabled)
            _banners.Children.Add(EmptiedBanner(st, s));
        if (restore is { } result)
            _banners.Children.Add(RestoreBanner(result));
        _banners.Visibility = _banners.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// The last thing the safety restore said, while it still means something: until someone
    /// closes it, or half an hour passes.
    static (long When, bool Problem, string Text)? RestoreResult(AppState st)
    {
        // Splitting into at most five parts lets the final text contain '|'. The pattern needs
        // exactly five parts, a stamp in invariant digits, and an age under 1800 seconds. Any
        // problem field other than "0" counts as a problem.
        var parts = st.Files.Read("notes", "restore-result")?.Split('|', 5);
        if (parts is not [{ } stamp, _, _, { } problem, { } text]
            || !long.TryParse(stamp, System.Globalization.CultureInfo.InvariantCulture, out var when)
            || DateTimeOffset.UtcNow.ToUnixTimeSeconds() - when >= 1800) return null;
        return (when, problem != "0", text.Trim());
    }

    Border GuardBanner(AppState st, AppSettings s)
    {
        var key = PairRunner.SafetyKey("notes");
        // Falls back to a default reason when none is recorded. The since text is null when no
        // pause time is stored.
        var reason = st.Safety.PauseReason(key) ?? "Too much would change at once";
        var since = st.Safety.PausedSince(key) is { } began ? Mac.When(began) : null;
        var facts = SafetyWords.Facts(reason, s.Safety.Percent, "Notes Sync");
        var red = Mac.C("MacRed");
        var openMine = Button("Open Folder", () => AppState.OpenFolder(s.Notes.Vault), "MacButton");
        AutomationProperties.SetAutomationId(openMine, "NotesGuardOpenFolder");
        return Banner(Shapes.Hand(18.5, new SolidColorBrush(red)), red, "Notes Sync is paused for safety",
        [
            Text(facts, "MacCallout", null, true),
            Secondary(SafetyWords.Banner(since), "MacCallout", allowWrap: true),
        ], [openMine, Red("Review Changes", () => _ = PairMenu.ReviewChangesAsync(NotesSync.PairFor(AppState.Current.Settings), Changed), "NotesReviewChanges")],
        id: "NotesGuardBanner");
    }

    Border EmptiedBanner(AppState st, AppSettings s)
    {
        // The first field "pc" means the vault was emptied; any other value is treated as the NAS
        // folder. Open Folder then opens the empty side.
        var vaultEmpty = st.Files.Read("notes", "emptied")?.Split('|')[0] == "pc";
        var red = Mac.C("MacRed");
        var openEmptied = Button("Open Folder", () => AppState.OpenFolder(vaultEmpty ? s.Notes.Vault : s.Notes.Nas), "MacButton");
        AutomationProperties.SetAutomationId(openEmptied, "NotesEmptiedOpenFolder");
        return Banner("\uE838", red,
            vaultEmpty ? "Notes Sync: the vault is empty" : "Notes Sync: the NAS folder is empty", [
                Secondary("Syncing as usual would delete every note on the other side too, so Notes Sync is paused. Nothing has been deleted.",
                    "MacCallout", allowWrap: true)
            ], [openEmptied, Red("Choose What to Do", () => _ = PairMenu.EmptiedChoiceAsync(
                NotesSync.PairFor(AppState.Current.Settings), Changed), "NotesEmptiedChoice")],
            id: "NotesEmptiedBanner");
    }

    Border RestoreBanner((long When, bool Problem, string Text) r)
    {
        var amber = Mac.C(r.Problem ? "MacOrange" : "MacGreen");
        // OK removes the stored result and redraws, so the banner closes at once. View Log is
        // offered only when something was not restored.
        var ok = Button("OK", () => { AppState.Current.Files.Remove("notes", "restore-result"); Redraw(); }, "MacButton");
        AutomationProperties.SetAutomationId(ok, "NotesRestoreResultOk");
        var view = Button("View Log", ViewLog, "MacButton");
        return Banner(r.Problem ? "\uE814" : "\uEC61", amber,
            r.Problem ? "Notes Sync: not everything was restored" : "Notes Sync: restored",
            [Secondary(r.Text, "MacCallout", allowWrap: true)],
            r.Problem ? [view, ok] : [ok],
            id: "NotesRestoreBanner");
    }

    internal static void ViewLog() => AppState.OpenLog(NotesSync.DefaultLog, "Notes Sync Log");

    internal static async Task SyncAsync()
    {
        var reply = await AppState.SendAsync("sync-now", "notes");
        Log.Write("app", "Notes Sync: Sync Now");
        // A message is told only when the agent answers "syncing" or "stopping". Any other reply,
        // including none, tells "" and clears the current message.
        Tell((reply?.Answer is "syncing" or "stopping")
            ? SyncWords.Now([("Notes Sync", reply!.Answer)]) : "");
        // Waits 400 ms before refreshing.
        await Task.Delay(400);
        AppState.Current.Refresh();
    }

    async Task CancelAsync()
    {
        Log.Write("app", "asked to stop Notes Sync's sync");
        var reply = await AppState.SendAsync("stop-sync", "notes");
        // No reply, or an idle answer, means there is nothing to stop, and no polling follows.
        if (reply is null || reply.Answer == "idle")
        {
            Say(SyncWords.NothingToStop("Notes Sync", reply?.Answer));
            AppState.Current.Refresh();
            return;
        }
        Say("Stopping…");
        // Polls every 500 ms, at most 80 times (about 40 seconds), until the agent stops reporting
        // a fresh running sync.
        for (var i = 0; i < 80; i++)
        {
            await Task.Delay(500);
            AppState.Current.Refresh();
            if (AppState.Current.Agent is not { Fresh: true, NotesRunning: true }) break;
        }
        // The final words are set only if no other message has replaced "Stopping…" in the
        // meantime.
        if (_message == "Stopping…") Say("Stopped. Notes already copied stay; the next sync picks up the rest.");
    }

    async Task ToggleAsync(bool on)
    {
        // Enabling an unconfigured pair opens Settings instead of changing anything.
        if (on && !AppState.Current.Settings.Notes.Configured)
        {
            Say("Choose your vault and its NAS folder in Settings › Notes Sync, then click Enable Sync.");
            SettingsWindow.Open("notes");
            return;
        }
        await AppState.Current.ChangeAsync(s => s.Notes.Enabled = on);
        Log.Write("app", on ? "Notes Sync turned on" : "Notes Sync turned off");
        Say(on ? "Syncing is on. It runs every few minutes again." : "Syncing is stopped. Notes won't sync until you choose Enable Sync.");
        // After turning on, a sync is requested at once; its reply is not used.
        if (on) await AppState.SendAsync("sync-now", "notes");
    }

    static async Task SetIntervalAsync(int seconds)
    {
        // An unchanged interval writes neither the settings nor the log.
        if (seconds == AppState.Current.Settings.Notes.IntervalSeconds) return;
        await AppState.Current.ChangeAsync(s => s.Notes.IntervalSeconds = seconds);
        Log.Write("app", $"Notes Sync runs {Words.Every(seconds).ToLowerInvariant()}");
    }

    async Task ConflictsAsync()
    {
        // After the dialog closes, Changed redraws and refreshes so the conflict count is current.
        await ConflictsDialog.ShowAsync("notes");
        Changed();
    }
}
