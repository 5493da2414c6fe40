/*
 * Builds the Drive Mount card from the app's settings and the background agent's latest drive
 * report, and runs the actions a drive's row offers. Show fingerprints everything the card depends
 * on and rebuilds only when that string changes; otherwise it refreshes just the live texts
 * registered with LiveWords. The action methods are static: they find drives by id, re-reading the
 * settings each time, write through AppState.ChangeAsync and report through Tell. Tell raises the
 * static Told event, so whichever page instance is shown repaints, and most actions end by sending
 * check-drives so the agent reports again. Shown and Hidden must be paired, since they add and
 * remove the same handlers.
 */
using NasSync.App.Services;
using NasSync.Core;
using NasSync.Core.Nas;
using NasSync.Core.Status;
using NasSync.Core.Storage;
using NasSync.Core.Sync;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace NasSync.App.Pages;

// Drive Mount: the drives attached to this PC that NAS Sync looks after, which
// carry File Sync pairs wherever they're plugged in.
public sealed partial class DriveMountPage : Page, IShownPage
{
    /// <summary>
    /// Key under which this card's live texts are registered with LiveWords: a rebuild forgets
    /// everything under it, and an unchanged fingerprint only refreshes it. It is also the name
    /// handed to StorageCard and Mac.SectionCard.
    /// </summary>
    const string Clock = "Drive Mount";
    /// <summary>
    /// The same kind of key for the storage card, kept separate so each card can be rebuilt without
    /// dropping the other's live texts.
    /// </summary>
    const string StorageClock = "Drive Mount: Storage";
    /// <summary>
    /// Static, so the last outcome survives the page being recreated and static actions can set it;
    /// it is also part of Show's fingerprint.
    /// </summary>
    static string _message = "";
    /// <summary>
    /// Ids of drives with an eject or letter change under way; their rows are disabled and show a
    /// spinner. Ids are compared without regard to case, as they are everywhere else on this page.
    /// </summary>
    static readonly HashSet<string> Busy = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// True while CheckNowAsync waits for the agent; it disables Check Now and makes the card
    /// compute its own light.
    /// </summary>
    static bool _checking;
    /// <summary>
    /// When this page last changed a drive letter or moved pairs. Show treats a drive check as
    /// fresh only when the check is newer, so Remember can't adopt a report taken before the change
    /// and undo it.
    /// </summary>
    static DateTime _changedUtc = DateTime.MinValue;
    /// <summary>
    /// The batch of changes Remember last wrote, joined into one string, so the same batch found on
    /// a later repaint isn't written twice.
    /// </summary>
    static string _remembered = "";
    /// <summary>
    /// Raised by Tell and by the static actions. Each shown page subscribes Redraw, so static code
    /// can repaint whatever page is on screen.
    /// </summary>
    static event Action? Told;
    /// <summary>
    /// Fingerprints of what Body and StorageBody were last built from; an empty value forces the
    /// next Show to rebuild.
    /// </summary>
    string _key = "";
    string _storageKey = "";

    public DriveMountPage() => InitializeComponent();

    /// <summary>
    /// Sets the card's message and repaints any shown page through Told. With no page shown, the
    /// message waits in _message for the next Show.
    /// </summary>
    public static void Tell(string text)
    {
        _message = text;
        Told?.Invoke();
    }

    /// <summary>
    /// Builds the card without subscribing to anything, so it can be ready before the page is
    /// shown.
    /// </summary>
    public void Warm() => Show();

    /// <summary>
    /// Each subscription here has its match in Hidden. Told is static, so a page left subscribed
    /// would be kept alive and repainted after it has gone.
    /// </summary>
    public void Shown()
    {
        AppState.Current.PagesChanged += Show;
        Folds.Changed += Redraw;
        StorageView.Changed += ShowStorage;
        Told += Redraw;
        Show();
    }

    public void Hidden()
    {
        AppState.Current.PagesChanged -= Show;
        Folds.Changed -= Redraw;
        StorageView.Changed -= ShowStorage;
        Told -= Redraw;
    }

    /// <summary>
    /// Clearing both keys makes Show rebuild even when nothing in its fingerprint moved, which a
    /// fold change needs because folds aren't part of the fingerprint.
    /// </summary>
    void Redraw()
    {
        _key = "";
        _storageKey = "";
        Show();
    }

    void ShowStorage()
    {
        var st = AppState.Current;
        var scans = StorageStore.Default.All();
        // The storage card exists only while at least one drive is chosen; with none, the key is
        // empty and the expected child count is zero.
        var on = st.Settings.DriveMount.Drives.Count > 0;
        var key = on ? StorageCard.Key(st, Clock, false, scans) : "";
        // The card is rebuilt when the key changed or the panel doesn't hold the expected number
        // of cards, which also covers the first call, when the panel is empty. Otherwise only its
        // live texts update.
        if (key == _storageKey && StorageBody.Children.Count == (on ? 1 : 0))
        {
            LiveWords.Default.Refresh(StorageClock);
            return;
        }
        _storageKey = key;
        // Forgetting before Clear drops the old card's live registrations, so controls no longer
        // on screen stop being updated.
        LiveWords.Default.Forget(StorageClock);
        StorageBody.Children.Clear();
        if (on)
            StorageBody.Children.Add(StorageCard.Build(st, Clock, false, scans, StorageClock));
    }

    // Writes the outcome and repaints.
    static void Say(string text) => Tell(text);

    void Show()
    {
        ShowStorage();
        var st = AppState.Current;
        var s = st.Settings;
        // A report the agent doesn't mark Fresh counts as no report: every drive then has no look
        // and reads as unreported rather than showing stale data.
        var looks = st.Agent is { Fresh: true } a ? a.Drives : new List<DriveStatus>();
        // A check newer than the last letter change adopts what it found into the list.
        var fresh = st.Agent?.LastDrivesCheckUtc is { } when && when > _changedUtc;
        // Remember runs before the fingerprint is built, but its write isn't awaited, so this pass
        // still sees the settings as they were.
        if (fresh)
            Remember(s, looks);
        // Everything the card shows goes into the fingerprint: the Drive Mount settings serialized
        // alone inside an otherwise default AppSettings, each drive's shown state, the overview
        // light, whether the agent runs, the message, the busy ids, the checking flag, freshness,
        // and each pair's name and both paths, since captions count pairs.
        var key = string.Join("|",
            SettingsStore.ToJson(new AppSettings { DriveMount = s.DriveMount }),
            string.Join(",", looks.Select(DriveMount.ShownKey)),
            st.Overview.Drives, st.AgentRunning, _message, string.Join(",", Busy),
            _checking, fresh, string.Join(",", s.FileSync.Pairs.Select(p => p.DisplayName + ">" + p.Local + ">" + p.Nas)));
        // An unchanged fingerprint, or a menu that Ui.MenuOpen reports open (with Show handed to
        // it), keeps the present controls and only refreshes their live texts.
        if (key == _key || Ui.MenuOpen(XamlRoot, Show))
        {
            LiveWords.Default.Refresh(Clock);
            return;
        }
        _key = key;
        // The old live registrations go before the new card registers its own under the same key.
        LiveWords.Default.Forget(Clock);
        Body.Children.Clear();
        Body.Children.Add(Card(st, s, looks, fresh));
    }

    /// <summary>
    /// Null when the agent's report has no entry for the drive; rows, notes and counts then treat
    /// the drive as not connected.
    /// </summary>
    static DriveStatus? LookOf(IEnumerable<DriveStatus> looks, ChosenDrive c) =>
        looks.FirstOrDefault(x => string.Equals(x.Id, c.Id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Reads the current settings at call time, so handlers holding only an id see the drive as it
    /// is now and get null once it has been removed.
    /// </summary>
    static ChosenDrive? Chosen(string id) =>
        AppState.Current.Settings.DriveMount.Drives.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Same rule as in Show: a report that isn't Fresh counts as none.
    /// </summary>
    static List<DriveStatus> Looks()
    {
        var a = AppState.Current.Agent;
        return a is { Fresh: true } ? a.Drives : new();
    }

    /// <summary>
    /// A missing look passes a size of 0. The names of all chosen drives go along for
    /// DriveMount.Label to use.
    /// </summary>
    static string Label(ChosenDrive c, DriveStatus? look) =>
        DriveMount.Label(c.Name, look?.Total ?? 0, AppState.Current.Settings.DriveMount.Drives.Select(x => x.Name));

    // Keeps what a check found about a drive — its name, its kind, a new letter — and
    // clears Held once it's connected. Only changes that are new are written.
    static void Remember(AppSettings s, List<DriveStatus> looks)
    {
        // One entry per drive that needs updating. Letter is null when the recorded letter stays,
        // and Bare marks a Held flag to clear.
        var changes = new List<(string Id, string Name, string Kind, string? Letter, bool Bare)>();
        foreach (var c in s.DriveMount.Drives)
        {
            var look = LookOf(looks, c);
            // A drive with no report, or one reported absent, teaches nothing, so its record stays
            // as it is.
            if (look is null || look.State == "absent") continue;
            // An empty name or kind from the check keeps the recorded one instead of blanking it.
            var name = look.Name.Length > 0 ? look.Name : c.Name;
            var kind = look.Kind.Length > 0 ? look.Kind : c.Kind;
            // The new letter is adopted only when no pairs wait at the recorded one. While pairs
            // wait, the record keeps the old letter, so Moved still finds them and the Move Pairs
            // note stays.
            var letter = DriveMount.LetterOf(look) is { } seen && seen != c.Letter &&
                         Moved(s, c, look) is null
                ? seen : null;
            // Held records a choice of no letter; a drive now connected with a letter no longer
            // keeps that flag.
            var bare = c.Held && look.State == "connected";
            if (name != c.Name || kind != c.Kind || letter is not null || bare)
                changes.Add((c.Id, name, kind, letter, bare));
        }
        // Tuples join as their text, so an identical batch found on the next repaint gives the
        // same string and isn't written again.
        var key = string.Join("|", changes);
        if (changes.Count == 0 || key == _remembered) return;
        _remembered = key;
        // The write isn't awaited. It runs against the settings ChangeAsync hands over and finds
        // each drive by id again.
        _ = AppState.Current.ChangeAsync(x =>
        {
            foreach (var ch in changes)
                if (x.DriveMount.Drives.FirstOrDefault(d => d.Id == ch.Id) is { } d)
                {
                    d.Name = ch.Name;
                    d.Kind = ch.Kind;
                    // A null letter keeps what was recorded. Held can only be cleared here, never
                    // set.
                    d.Letter = ch.Letter ?? d.Letter;
                    d.Held = d.Held && !ch.Bare;
                }
        });
    }

    // A drive that's connected at another letter than the one its File Sync pairs use:
    // the pairs' letter, the drive's letter now, and how many pairs wait for it.
    static (string Was, string Now, int Count)? Moved(AppSettings s, ChosenDrive c, DriveStatus? look)
    {
        // Returns null unless the drive is connected, has a letter now, its recorded letter reads
        // as a drive, and the two letters differ. Inside this method, was holds the letter seen
        // now and now holds the recorded one; the tuple returned puts the recorded letter first,
        // as Was.
        if (look?.State != "connected" || DriveMount.LetterOf(look) is not { } was ||
            SharePaths.Drive(c.Letter) is not { } now || now == was) return null;
        // Counts the pairs at the recorded letter for this drive. Example: recorded E, seen F,
        // with two pairs at E, gives (E, F, 2); with no pairs it returns null, because there is
        // nothing to move.
        var n = DriveMount.PairsAt(s, now, PairFiles.Default, c.Id).Count;
        return n > 0 ? (now, was, n) : null;
    }

    // Drive Mount's Mac card: what a drive needs, then a list.
    Border Card(AppState st, AppSettings s, List<DriveStatus> looks, bool fresh)
    {
        var dm = s.DriveMount;
        // Check Now needs drives to check, the agent running to do it, and no check already
        // waiting.
        var check = new Mac.CardButtons
        {
            Action = "Check Now",
            ActionEnabled = !_checking && dm.Drives.Count > 0 && st.AgentRunning,
            Toggle = dm.On ? "Stop Checking" : "Enable Checking",
            ToggleIsEnable = !dm.On,
            OnAction = () => _ = CheckNowAsync(),
            OnToggle = () => _ = ToggleAsync(),
            OnLog = ViewLog
        };
        // Opens Windows' Disks & volumes: checking a drive's files is done there,
        // in Windows' own tool, not in NAS Sync.
        var disks = Mac.IconButton("internaldrive",
            "Open Disks & volumes in Windows Settings: check a drive, or format, rename or change it",
            OpenDisks, true);
        AutomationProperties.SetAutomationId(disks, "OpenDisks");
        var add = Mac.IconButton("\uE710", "Add a drive attached to this PC, so NAS Sync looks after it",
            () => _ = AddAsync(), true);
        AutomationProperties.SetAutomationId(add, "AddDrive");
        // While a check runs, the light is recomputed with DrivesLight's last argument set to
        // true; otherwise the overview's drive light is used as it is.
        Light light = _checking
            ? Core.Status.Lights.DrivesLight(s, st.Agent, true)
            : st.Overview.Drives;
        // Details goes in as a function, built from the same settings and looks as the
        // fingerprint.
        return Mac.SectionCard("volumes", "VolumeMount", Clock,
            Subtitle(dm, looks), light, _checking, _message, check,
            [disks, add], () => Details(st, s, looks, fresh), "Drives");
    }

    /// <summary>
    /// With no drives the subtitle is fixed text. Otherwise it counts drives whose report isn't
    /// absent, so locked and letterless drives count as connected and drives with no report don't.
    /// Example: three drives, one connected, one absent and one unreported gives "3 drives · 1
    /// connected".
    /// </summary>
    static string Subtitle(DriveMountSettings dm, List<DriveStatus> looks)
    {
        if (dm.Drives.Count == 0)
            return "USB, Thunderbolt and SD card drives attached to this PC";
        var fresh = dm.Drives.Count(c => LookOf(looks, c) is { State: not "absent" });
        return $"{dm.Drives.Count} drive{(dm.Drives.Count == 1 ? "" : "s")} · {fresh} connected";
    }

    // The drives list, under the actions.
    UIElement Details(AppState st, AppSettings s, List<DriveStatus> looks, bool fresh)
    {
        var panel = new StackPanel { Spacing = 4 };
        var dm = s.DriveMount;
        // The empty-list callout is added before the loop, which then adds nothing.
        if (dm.Drives.Count == 0)
            panel.Children.Add(Mac.Secondary(
                "No drives yet. Click + to choose a drive attached to this PC: USB, Thunderbolt or an SD card. NAS Sync looks after it whenever it's connected: it syncs the File Sync pairs on it as soon as it's back, keeps the drive letter you choose for it, tells you when it's locked, reports a hardware problem or runs short of space, and ejects it safely when you're done.",
                "MacCallout", wrap: true));
        // One row per chosen drive, in the order the settings hold them.
        foreach (var c in dm.Drives)
            panel.Children.Add(DriveRow(s, c, LookOf(looks, c)));
        // A drive NAS Sync knows is in trouble gets its own line, with what to do about it:
        // one whose health Windows reports as Failing is told to be copied off, one that
        // can't be read (it's locked, or its filesystem is damaged) gets Unlock or Open This
        // PC, one with no letter gets a Choose a Letter button, and one whose pairs use
        // another letter can have them moved.
        foreach (var c in dm.Drives.Where(d => LookOf(looks, d)?.Failing == true && LookOf(looks, d)?.State != "absent"))
            panel.Children.Add(Note(Mac.Icon("\uE814", 13, Mac.ToneBrush(Tone.Warn)),
                $"{c.Name} reports a hardware problem (its S.M.A.R.T. status is Failing). Copy what's on it to another drive soon, and replace it."));
        // With a path, Unlock opens the drive itself in File Explorer; without one, This PC opens
        // instead.
        foreach (var c in dm.Drives.Where(d => LookOf(looks, d)?.State == "unreadable"))
        {
            var path = LookOf(looks, c)?.Path ?? "";
            var open = AwayFromHome.Small(Mac.Button(path.Length > 0 ? "Unlock" : "Open This PC",
                () => AppState.OpenFolder(path.Length > 0 ? path : "shell:MyComputerFolder")));
            AutomationProperties.SetAutomationId(open, "Unlock-" + c.Id);
            panel.Children.Add(Note(Mac.Icon("\uE72E", 13, Mac.ToneBrush(Tone.Warn)),
                $"{c.Name} is locked, or Windows can't read it. If it's encrypted with BitLocker, unlock it with its password in File Explorer, and NAS Sync looks after it from then on.", open));
        }
        // A Held drive chose to have no letter, so it gets no prompt to choose one.
        foreach (var c in dm.Drives.Where(d => LookOf(looks, d)?.State == "noletter" && !d.Held))
        {
            // The flyout is built at click time, so its free letters are current when it opens.
            var choose = AwayFromHome.Small(Mac.Button("Choose a Letter"));
            choose.Click += (_, _) => LettersFlyout(c.Id).ShowAt(choose);
            AutomationProperties.SetAutomationId(choose, "ChooseLetter-" + c.Id);
            panel.Children.Add(Note(Mac.Icon("\uE814", 13, Mac.ToneBrush(Tone.Warn)),
                $"Windows gave {c.Name} no drive letter, so it doesn't show in This PC and its File Sync pairs can't reach it. Choose one, and Windows keeps it for this drive.",
                choose));
        }
        // The filter is all or nothing: when there's no check, or the last check is older than the
        // last letter change, no drive gets a Move Pairs note, because its report may still show
        // the old letter.
        foreach (var c in dm.Drives.Where(_ => fresh))
        {
            if (Moved(s, c, LookOf(looks, c)) is not { } moved) continue;
            var (was, now, count) = moved;
            var moveIt = AwayFromHome.Small(Mac.Button("Move Pairs to " + now,
                () => _ = MovePairsAsync(c.Id, was, now)));
            AutomationProperties.SetAutomationId(moveIt, "MovePairs-" + c.Id);
            // Give It is offered only when the recorded letter is among the letters free for this
            // drive.
            Button? give = DriveMount.FreeLetters(s, null, c.Id).Contains(was)
                ? AwayFromHome.Small(Mac.Button("Give It " + was, () => _ = SetLetterAsync(c.Id, was)))
                : null;
            // Example: a drive recorded at E, given F, with one pair reads "Windows gave X F this
            // time, but a File Sync pair on it uses E, so it waits. Move it to F, or give the
            // drive E again."
            panel.Children.Add(Note(Mac.Icon("\uE814", 13, Mac.ToneBrush(Tone.Warn)),
                $"Windows gave {c.Name} {now} this time, but {(count > 1 ? count + " File Sync pairs on it use" : "a File Sync pair on it uses")} {was}, " +
                $"so {(count > 1 ? "they wait" : "it waits")}. Move {(count > 1 ? "them" : "it")} to {now}" +
                (give is null ? "." : ", or give the drive " + was + " again."),
                give is null ? [moveIt] : [moveIt, give]));
        }
        var divider = Mac.Divider();
        divider.Margin = new(0, 4, 0, 4);
        panel.Children.Add(divider);
        // Registered under Clock, so each refresh re-reads the stamp and the elapsed-time text
        // stays current without a rebuild; with no stamp it reads Not yet.
        var last = Ui.Live(Clock, Mac.Text("", "MacBody"),
            () => AppState.Current.Agent?.LastDrivesCheckUtc is { } t ? $"{Words.AgoLong(t, null, 30)} · {Mac.When(t)}" : "Not yet");
        last.IsTextSelectionEnabled = true;
        panel.Children.Add(Mac.Row("Last check", last, 100));
        // Interval changes go through SetIntervalAsync, which writes only a changed value; !dm.On
        // is passed to the row as well.
        panel.Children.Add(Mac.ScheduleRow(dm.IntervalSeconds, !dm.On,
            sec => _ = SetIntervalAsync(sec), null, null, "DrivesSchedule"));
        return panel;
    }

    /// <summary>
    /// Lays out icon, text and buttons in three columns. The text column takes the remaining width
    /// and wraps, and the buttons column stays empty when no buttons are given.
    /// </summary>
    static Grid Note(FrameworkElement icon, string text, params Button[] buttons)
    {
        var grid = new Grid { ColumnSpacing = 6, Margin = new(0, 4, 0, 0) };
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        icon.VerticalAlignment = VerticalAlignment.Top;
        icon.Margin = new(0, 3, 0, 0);
        grid.Children.Add(icon);
        var note = Mac.Text(text, "MacCallout", wrap: true);
        note.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(note, 1);
        grid.Children.Add(note);
        if (buttons.Length > 0)
        {
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            foreach (var b in buttons)
                actions.Children.Add(b);
            Grid.SetColumn(actions, 2);
            grid.Children.Add(actions);
        }
        return grid;
    }

    // The drive's symbol: an alert for a failing, locked or letterless drive, a check for
    // a connected one, and an outline otherwise.
    internal static FrameworkElement Symbol(DriveStatus? look, double width, Brush ink, bool room = false) =>
        look is { Failing: true, State: not "absent" } ? Shapes.DriveAlert(width, ink, room)
        : look?.State == "connected" ? Shapes.DriveCheck(width, ink, room)
        : look?.State is "noletter" or "unreadable" ? Shapes.DriveAlert(width, ink, room)
        : Shapes.DriveOutline(width, ink, room);

    // A chosen drive's row: its symbol, name and kind, the letter it shows as, its free
    // space, and what it's doing; a click opens its menu.
    static Button DriveRow(AppSettings s, ChosenDrive c, DriveStatus? look)
    {
        // Describe gives the state text and tone. Connected means the drive is mounted, while
        // attached means any report that isn't absent, locked and letterless drives included.
        var (text, tone) = DriveMount.Describe(look);
        var connected = look?.State == "connected";
        var attached = look is { State: not "absent" };
        var busy = Busy.Contains(c.Id);
        var grid = new Grid { ColumnSpacing = 8, MinHeight = 17.9 };
        // Columns: symbol, name and caption, free space, spinner, state text and chevron. The
        // auto-width columns size to their content, so one left empty takes no width.
        foreach (var w in new GridLength[] { GridLength.Auto, new(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto })
            grid.ColumnDefinitions.Add(new() { Width = w });
        void Place(FrameworkElement e, int column)
        {
            e.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(e, column);
            grid.Children.Add(e);
        }
        // The symbol takes the state's tone only when the drive is attached and the tone isn't
        // Neutral; otherwise it uses the secondary text colour, and it is dimmed to 0.6 when the
        // drive is absent or unreported.
        var symbol = Symbol(look, 19.1, attached && tone != Tone.Off ? Mac.ToneBrush(tone) : Mac.B("MacSecondaryText"), room: true);
        symbol.Opacity = attached ? 1 : 0.6;
        Place(new Border
        {
            Width = 30,
            Child = symbol,
            Margin = new(0, -1, 2, -1)
        }, 0);
        var info = new StackPanel { Spacing = 1 };
        var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The name is trimmed at 260 so a long one can't push the chips and stats off the row.
        var chosen = Mac.Text(Label(c, look), "MacBody", weight: FontWeights.SemiBold);
        Mac.Size(chosen, 15);
        chosen.TextTrimming = TextTrimming.CharacterEllipsis;
        chosen.MaxWidth = 260;
        chosen.VerticalAlignment = VerticalAlignment.Center;
        chips.Children.Add(chosen);
        if (c.Kind.Length > 0)
        {
            var kind = Mac.Text(c.Kind, "MacCaption", weight: FontWeights.Medium);
            Mac.Size(kind, 12);
            chips.Children.Add(Mac.AsCapsule(new Border
            {
                Background = Mac.Tint(Mac.C("MacTeal"), 0.16),
                Padding = new(6, 1, 6, 1),
                VerticalAlignment = VerticalAlignment.Center,
                Child = kind
            }));
        }
        // The letter chip shows only for a mounted drive, and it shows the letter the agent saw
        // rather than the recorded one.
        if (DriveMount.LetterOf(look) is { } seen && connected)
        {
            var tag = Mac.Tag(seen, Mac.C("MacGray"));
            ToolTipService.SetToolTip(tag, "Shows as " + seen + " in This PC");
            chips.Children.Add(tag);
        }
        info.Children.Add(chips);
        // The caption is registered as live only when it has text at build time; a drive whose
        // caption is empty gets no live line until the next rebuild.
        var live = Caption(s, c, look);
        if (live.Length > 0)
        {
            // What the drive knows about itself — its filesystem, its size as Windows reports
            // it, its model — changes without anything clicking, so it's read from the agent at
            // each refresh.
            var line = Mac.Secondary("", "MacCaption", wrap: true);
            // The getter holds only the id and re-reads the settings and the report, so it returns
            // an empty caption once the drive is removed.
            var captioned = c.Id;
            // Sets both the text and its tooltip; it is used for the first value and for every
            // refresh LiveWords makes.
            Action<string> say = said => { line.Text = said; Mac.LiveTip(line, said); };
            say(LiveWords.Default.Add(Clock,
                () => Chosen(captioned) is { } now ? Caption(AppState.Current.Settings, now, LookOf(Looks(), now)) : "",
                say));
            info.Children.Add(line);
        }
        Place(info, 1);
        // Needs a mounted drive with a known size, which also keeps the division below from
        // dividing by zero.
        if (connected && look!.Total > 0)
        {
            // Example: 8 GB free of 100 GB gives 0.92 used, and the free text turns amber. Exactly
            // 10 GB free gives 0.90, which stays in the secondary colour because only values above
            // 0.90 count.
            var used = 1 - (double)look.Free / look.Total;
            var stats = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            stats.Children.Add(Mac.Text(Words.Size(look.Free) + " free", "MacCallout",
                used > 0.90 ? Mac.ForText(Tone.Warn) : Mac.B("MacSecondaryText")));
            var meter = Mac.Meter(used, 70);
            meter.Margin = new(0, 6, 0, 6);
            stats.Children.Add(meter);
            var facts = $"{Words.Size(look.Free)} free of {Words.Size(look.Total)} ({SharesByNas.Percent(used)} used)";
            ToolTipService.SetToolTip(stats, facts);
            AutomationProperties.SetName(stats, c.Name + ": " + facts);
            Place(stats, 2);
        }
        // A busy row shows a spinner and is disabled below, so a second action can't start on the
        // same drive.
        if (busy) Place(Mac.Spinner(14), 3);
        // What the drive is doing now; the chevron opens the flyout.
        var something = Mac.Secondary(text, "MacBody");
        something.MaxWidth = 300;
        something.TextTrimming = TextTrimming.CharacterEllipsis;
        ToolTipService.SetToolTip(something, text);
        AutomationProperties.SetAutomationId(something, "DriveState-" + c.Id);
        Place(something, 4);
        Place(Mac.Icon("\uE70D", 10, Mac.B("MacTertiaryText")), 5);
        var row = new Button
        {
            Style = Ui.StyleOf("MacRow"),
            Content = grid,
            IsEnabled = !busy
        };
        ToolTipService.SetToolTip(row, "Open, eject or get info on " + Label(c, look) + ", or change its drive letter");
        AutomationProperties.SetName(row, Label(c, look) + ": " + text);
        AutomationProperties.SetAutomationId(row, "Drive-" + c.Id);
        var id = c.Id;
        // The click re-reads the drive and its report by id, so the menu reflects the state at
        // click time, not at build time. A drive removed in the meantime opens no menu.
        row.Click += (_, _) =>
        {
            if (Chosen(id) is not { } c) return;
            var menu = RowMenu(c, LookOf(Looks(), c));
            menu.Placement = FlyoutPlacementMode.BottomEdgeAlignedRight;
            menu.ShowAt(row);
        };
        // A right click opens the same flyout, where it happened.
        row.ContextRequested += (_, e) =>
        {
            // Marked handled first, so no other handler opens a menu, even when the drive has
            // gone.
            e.Handled = true;
            if (Chosen(id) is not { } c) return;
            var menu = RowMenu(c, LookOf(Looks(), c));
            // A pointer gives a position to open the menu at; without one, as from the keyboard,
            // the menu opens under the row's right edge.
            if (e.TryGetPosition(row, out var at))
                Mac.ShowMenu(menu, row, at);
            else
            {
                menu.Placement = FlyoutPlacementMode.BottomEdgeAlignedRight;
                menu.ShowAt(row);
            }
        };
        return row;
    }

    // The line a drive has under its name: what it is, how many File Sync pairs it
    // carries, and when an absent one was last connected.
    static string Caption(AppSettings s, ChosenDrive c, DriveStatus? look)
    {
        // Empty parts are dropped at the end, so a missing filesystem, size or model leaves no
        // stray separator. Example: "exFAT · 64 GB · 2 File Sync pairs" for a drive that reports
        // no model.
        var parts = new List<string>();
        // What the drive knows about itself: the filesystem it holds, the size Windows
        // reports, and the model of the device.
        if (look is { State: not "absent" })
        {
            parts.Add(look.FileSystem);
            parts.Add(look.Total > 0 ? Words.Size(look.Total) : "");
            parts.Add(look.Model);
        }
        // Pairs point at a folder on the drive, wherever its letter is: its own first, and
        // its letter's only when Windows couldn't say where the drive is.
        var carries = PairsOn(s, c, look).Count;
        if (carries > 0) parts.Add($"{carries} File Sync pair{(carries == 1 ? "" : "s")}");
        // Only an absent drive shows when it was last seen.
        if (look is { State: "absent" } && look.SeenUtc is { } seen)
            parts.Add("last connected " + Words.AgoLong(seen, null, 30));
        return string.Join(" · ", parts.Where(p => p.Length > 0));
    }

    // The File Sync pairs a drive carries: their local folder where Windows said where the
    // drive is, their letter's paths where there's only its letter.
    static List<Pair> PairsOn(AppSettings s, ChosenDrive c, DriveStatus? look) =>
        look is { State: "connected" } && look.Path is { Length: > 0 }
            ? s.FileSync.Pairs.Where(p => DriveMount.IsOn(p.Local.Trim(), look.Path) ||
                                          DriveMount.IsOn(p.Nas.Trim(), look.Path)).ToList()
            : DriveMount.PairsAt(s, c.Letter, PairFiles.Default, c.Id);

    static MenuFlyout RowMenu(ChosenDrive c, DriveStatus? look)
    {
        // Open needs a mounted drive with a path, while Eject and Drive Letter need only a report
        // that isn't absent.
        var attached = look?.State == "connected";
        var present = look is { State: not "absent" };
        var root = look?.Path ?? "";
        var id = c.Id;
        var menu = Mac.Menu();
        menu.Items.Add(Mac.Item("Open in File Explorer",
            () => AppState.OpenFolder(root), attached && root.Length > 0));
        menu.Items.Add(new MenuFlyoutSeparator());
        menu.Items.Add(Mac.Item("Eject", () => _ = EjectAsync(id), present,
            "Ejects the whole drive, as Safely Remove Hardware does, so it's safe to unplug. NAS Sync looks after it again the next time it's connected."));
        var letter = new MenuFlyoutSubItem { Text = "Drive Letter", IsEnabled = present };
        ToolTipService.SetToolTip(letter,
            "Windows gives a drive the first free letter when it's plugged in. A letter chosen here is Windows' own setting for this drive, kept each time it's connected; changing it needs an administrator's permission, which Windows asks for.");
        // The letter the agent saw is ticked, or No Letter when it saw none.
        foreach (var item in LetterItems(id, DriveMount.LetterOf(look), true))
            letter.Items.Add(item);
        menu.Items.Add(letter);
        // A drive is only on the desktop when this says so, from this PC's own settings.
        menu.Items.Add(new MenuFlyoutSeparator());
        // c.Desktop is read when the menu is built, and the click writes its opposite.
        menu.Items.Add(Mac.Check("Show on Desktop", c.Desktop,
            () => _ = SetDesktopAsync(id, !c.Desktop),
            "A shortcut to the drive on the desktop, as a share's, moved to its new letter if Windows gives it another. Unticked, the shortcut goes; the drive itself stays as it is."));
        menu.Items.Add(new MenuFlyoutSeparator());
        // Get Info stays enabled for an absent drive; its dialog then shows the drive letter as
        // Not connected.
        menu.Items.Add(Mac.Item("Get Info", () => _ = InfoAsync(id), true,
            "Its size and free space, format, connection, health, and the File Sync pairs that use it."));
        menu.Items.Add(Mac.Item("Open Disks & Volumes", OpenDisks, true,
            "Windows Settings' Disks & volumes: check a drive, or format, rename or change it."));
        menu.Items.Add(new MenuFlyoutSeparator());
        // Removing it isn't ejecting it: nothing on the drive changes, NAS Sync just stops
        // looking after it.
        menu.Items.Add(Mac.Item("Remove from List", () => _ = RemoveAsync(id), true,
            "NAS Sync stops looking after it. Nothing on the drive changes."));
        return menu;
    }

    // A drive's letter choices: none, a line, then the free letters.
    static IEnumerable<MenuFlyoutItemBase> LetterItems(string id, string? current, bool check)
    {
        // A lazy iterator, so the settings and free letters are read when the items are
        // enumerated. The first two items are always No Letter and the separator, which
        // LettersFlyout relies on.
        var s = AppState.Current.Settings;
        yield return check
            ? Mac.Check("No Letter", current is null, () => _ = SetLetterAsync(id, null),
                "It stays connected without a letter: it doesn't show in This PC, and nothing reaches it by a letter. Windows keeps it that way.")
            : Mac.Item("No Letter", () => _ = SetLetterAsync(id, null));
        yield return new MenuFlyoutSeparator();
        foreach (var letter in DriveMount.FreeLetters(s, current, id))
        {
            var l = letter;
            // With check set, the current letter is ticked. LettersFlyout passes no current letter
            // and asks for no ticks.
            yield return check ? Mac.Check(l, l == current, () => _ = SetLetterAsync(id, l)) : Mac.Item(l, () => _ = SetLetterAsync(id, l));
        }
    }

    /// <summary>
    /// Used for a drive with no letter, which is already in the No Letter state, so the flyout
    /// offers only the free letters.
    /// </summary>
    static MenuFlyout LettersFlyout(string id)
    {
        var menu = Mac.Menu();
        foreach (var item in LetterItems(id, null, false).Skip(2))   // No Letter, the line
            menu.Items.Add(item);
        return menu;
    }

    static async Task CheckNowAsync()
    {
        // Say with an empty string clears the last message and repaints, so the card shows the
        // checking state at once.
        _checking = true;
        Say("");
        // The agent stamps when it last went round the drives, so "done" is that stamp
        // moving past what it was when the check was asked — not a drive changing.
        var was = AppState.Current.Agent?.LastDrivesCheckUtc;
        // A missing reply, or one that isn't Ok, means the agent didn't take the request.
        var reply = await AppState.SendAsync("check-drives", "health");
        if (reply?.Ok != true)
        {
            _checking = false;
            Say("NAS Sync isn't running in the background, so the drives weren't checked.");
            return;
        }
        // Up to 20 polls 500 ms apart, about 10 seconds. The stamp is compared before each wait,
        // so a check that has already landed ends the loop at once; after the last poll, the
        // summary is written from whatever report there is.
        for (var s = 0; s < 20; s++)
        {
            if ((AppState.Current.Agent?.LastDrivesCheckUtc) != was) break;
            await Task.Delay(500);
            AppState.Current.Refresh();
        }
        _checking = false;
        // The summary comes from the report after the wait. Locked and letterless drives are named
        // first, and only when there are neither does it say whether any drive is connected.
        var looks = Looks();
        var drives = AppState.Current.Settings.DriveMount.Drives;
        var locked = drives.Where(c => LookOf(looks, c)?.State == "unreadable").Select(c => c.Name).ToList();
        var none = drives.Where(c => LookOf(looks, c)?.State == "noletter").Select(c => c.Name).ToList();
        var parts = new List<string>();
        if (locked.Count > 0)
        {
            var one = locked.Count == 1;
            parts.Add($"{DriveMount.Names(locked)} {(one ? "is" : "are")} locked or unreadable: if {(one ? "it's" : "they're")} encrypted with BitLocker, " +
                      $"unlock {(one ? "it" : "them")} with {(one ? "its" : "their")} password in File Explorer.");
        }
        if (none.Count > 0)
        {
            var one = none.Count == 1;
            parts.Add($"{DriveMount.Names(none)} {(one ? "has" : "have")} no drive letter: choose one with Drive Letter in {(one ? "its" : "their")} menu.");
        }
        Say(parts.Count > 0 ? string.Join(" ", parts)
            : drives.Any(c => LookOf(looks, c) is { State: not "absent" })
                ? "Every connected drive is mounted."
                : "None of the drives is connected. NAS Sync looks after each one as soon as it's plugged in.");
    }

    static async Task ToggleAsync()
    {
        // Flips the stored value; the log entry, the message and the notice to the agent all
        // follow the value written.
        var on = !AppState.Current.Settings.DriveMount.On;
        await AppState.Current.ChangeAsync(s => s.DriveMount.On = on);
        Log.Write("app", on ? "Drive Mount's checks turned on" : "Drive Mount's checks stopped");
        Say(on
            ? "Checking is on: NAS Sync looks after the drives in the list whenever they're connected."
            : "Checking is stopped. Drives stay as they are.");
        // The agent reads the setting with each check, so it learns the change now.
        await AppState.SendAsync("check-drives");
    }

    static void ViewLog() => AppState.OpenTodaysLog();

    static async Task SetIntervalAsync(int seconds)
    {
        // An unchanged interval isn't written, so picking the same value again doesn't touch the
        // settings.
        if (seconds != AppState.Current.Settings.DriveMount.IntervalSeconds)
            await AppState.Current.ChangeAsync(s => s.DriveMount.IntervalSeconds = seconds);
    }

    /// <summary>
    /// The launch isn't awaited, and whether Settings opened isn't checked.
    /// </summary>
    static void OpenDisks() => _ = Launcher.LaunchUriAsync(new Uri("ms-settings:disksandvolumes"));

    /// <summary>
    /// Gives other code in the app a way to open the add-drive dialog.
    /// </summary>
    internal Task AddDriveAsync() => AddAsync();

    // A desktop shortcut to the drive, put where Windows keeps them for shares, or taken
    // away when it's unticked.
    static async Task SetDesktopAsync(string id, bool on)
    {
        if (Chosen(id) is not { } c) return;
        // The setting is written first, so it stands even when making the shortcut fails below.
        await AppState.Current.ChangeAsync(x =>
        {
            if (x.DriveMount.Drives.FirstOrDefault(y => string.Equals(y.Id, id, StringComparison.OrdinalIgnoreCase)) is { } ch)
                ch.Desktop = on;
        });
        Log.Write("app", "Show on Desktop: " + c.Name + " " + (on ? "on" : "off"));
        try
        {
            // Listing the attached drives runs on the thread pool, off the UI thread.
            var attached = await Task.Run(NasSync.Core.DriveMount.Attached);
            var a = NasSync.Core.DriveMount.Find(c, attached);
            // A copy of the record with Desktop set to the new value, because c was read before
            // the write and still carries the old one.
            var chosen = new ChosenDrive
            {
                Id = c.Id, Volume = c.Volume, Name = c.Name, Kind = c.Kind,
                Letter = c.Letter, Held = c.Held, Desktop = on
            };
            // The drive icon is passed only when its file exists, and null otherwise.
            DesktopShortcuts.KeepDrive(DesktopShortcuts.Desktop, chosen, a,
                File.Exists(DesktopShortcuts.DriveIcon) ? DesktopShortcuts.DriveIcon : null);
            // No message when the option is turned off, or when the drive is readable at a path.
            // Otherwise the message says the shortcut waits for the drive's next connection with a
            // letter.
            Say(!on || a is { Readable: true, Path.Length: > 0 }
                ? ""
                : Label(c, LookOf(Looks(), c)) + " goes on the desktop the next time it's connected with a drive letter.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
            Say("Windows didn't allow a desktop shortcut for " + c.Name + ": " + e.Message);
        }
        // Sent even after a failure, so the agent looks at the drives again at once.
        await AppState.SendAsync("check-drives");
    }

    static async Task AddAsync()
    {
        // A null result leaves the message and the state as they are.
        var msg = await AddDriveDialog.ShowAsync();
        if (msg is not null)
        {
            Say(msg);
            AppState.Current.Refresh();
        }
    }

    // Ejecting and re-lettering both take a drive away from its syncs, so they ask first
    // and stop any pair syncing with it. True when no pair was syncing or the user agreed.
    static async Task<bool> StopSyncsAsync(ChosenDrive c, AttachedDrive a,
        string stop, string doing, string next)
    {
        // Pairs count as in the way only when they are on this attached drive and in the agent's
        // running list. With none, no dialog opens and the method returns true.
        var running = AppState.Current.Agent?.RunningPairs ?? new();
        var pairs = DriveMount.PairsOn(AppState.Current.Settings, a).Where(p => running.Contains(p.Id)).ToList();
        if (pairs.Count == 0) return true;
        var one = pairs.Count == 1;
        var go = await Ui.ShowAsync(new Dialog
        {
            Badge = "\uE895", Tint = Ui.Orange, Icon = "VolumeMount",
            Title = (one ? "A File Sync pair is" : $"{pairs.Count} File Sync pairs are") + " syncing with " + c.Name,
            Subtitle = $"{doing} now would cut {(one ? "that sync" : "those syncs")} short.",
            Points = [$"{stop} stops {(one ? "it" : "them")} first. Nothing is lost: {(one ? "it picks" : "they pick")} up where {(one ? "it" : "they")} left off {next}.",
                      $"Or click Cancel and try again once {(one ? "it has" : "they have")} finished."],
            ListTitle = "Syncing now", List = [.. pairs.Select(p => p.DisplayName)],
            Primary = stop
        });
        // Any answer but the primary button, Cancel included, returns false and leaves the syncs
        // running.
        if (go != ContentDialogResult.Primary) return false;
        Say(one ? "Stopping the sync first…" : "Stopping the syncs first…");
        foreach (var p in pairs)
            await AppState.SendAsync("end-sync", p.Id);
        AppState.Current.StopClicked(pairs.Select(p => p.Id));
        // The machine reports the sync as finished when its process has gone — bounded,
        // and never longer than a minute however many pairs were running.
        for (var i = 0; i < 60; i++)
        {
            await Task.Delay(1000);
            AppState.Current.Refresh();
            var now = AppState.Current.Agent?.RunningPairs ?? new();
            if (!pairs.Any(p => now.Contains(p.Id))) break;
        }
        // Returns true after the wait, even if some pair still shows as running when the minute is
        // up.
        return true;
    }

    // Flushes whatever is still in the drive's write cache to it, dismounts it, and has the
    // enclosure stop it — what "Safely Remove Hardware" does.
    internal static async Task EjectAsync(string id)
    {
        if (Chosen(id) is not { } c) return;
        // Adding the id to Busy and clearing the message repaints the row as disabled with a
        // spinner before any slow work starts.
        Busy.Add(id);
        Say("");
        try
        {
            // The list of attached drives is taken once, and reused below to find the other drives
            // on the same disk.
            var attached = await Task.Run(NasSync.Core.DriveMount.Attached);
            if (NasSync.Core.DriveMount.Find(c, attached) is not { } a)
            {
                Say(c.Name + " isn't connected.");
                return;
            }
            // The sync has to go first, and it comes back on its own once the drive is
            // plugged in again.
            if (!await StopSyncsAsync(c, a, "Stop and Eject", "Ejecting it", "the next time the drive is connected"))
            {
                // Cancelled: the message is cleared, and the finally block frees the row.
                Say("");
                return;
            }
            // Eject returns whether it succeeded and, on failure, a reason text; it runs on the
            // thread pool.
            var (ok, why) = await Task.Run(() => DriveMount.Eject(a));
            var label = Label(c, LookOf(Looks(), c));
            if (ok)
            {
                // Every chosen drive on the same disk goes with it, so each is named as ejected.
                var went = new[] { label }
                    .Concat(AppState.Current.Settings.DriveMount.Drives
                        .Where(x => x.Id != c.Id &&
                                    NasSync.Core.DriveMount.Find(x, attached) is { } y && y.Disk == a.Disk)
                        .Select(x => Label(x, LookOf(Looks(), x)))).ToList();
                // Example: two chosen drives on the same disk that are ejected together are logged
                // and announced with both labels, the chosen one first.
                Log.Write("app", DriveMount.Names(went) + " ejected");
                Say($"Ejected {DriveMount.Names(went)}. You can unplug it now; NAS Sync looks after it again the next time it's connected.");
                // The row is freed and repainted before the dialog opens, so the page behind the
                // dialog doesn't show a spinner.
                await Shown(id);
                await Ui.ShowAsync(EjectedDialog(went));
                return;
            }
            // A reason starting with "busy=" carries text after the prefix, which DriveUsers.Of
            // turns into who holds the drive and which program; any other reason leaves both
            // empty.
            var (who, program) = why.StartsWith("busy=", StringComparison.Ordinal)
                ? await Task.Run(() =>
                    NasSync.Core.DriveUsers.Of(why[5..], NasSync.Core.DriveUsers.Running(), NasSync.Core.DriveUsers.Describe))
                : ("", "");
            // A refusal that isn't about something using the drive is said in its own words,
            // not as "it's in use".
            var reason = who.Length > 0 || why == "busy" || why.StartsWith("busy=", StringComparison.Ordinal) ? "" : why.TrimEnd('.');
            Log.Write("app", c.Name + " couldn't be ejected: " + why +
                             (who.Length > 0 ? " (" + who + (program.Length > 0 ? ", " + program : "") + ")" : ""));
            Say(who.Length > 0
                ? $"{who} is using {label}. Quit it or close its files on the drive, then try again."
                : reason.Length == 0
                    ? $"{label} is in use. Close the files and File Explorer windows on it, then try again."
                    : $"Couldn't eject {label}: {reason}. View Log for details.");
            await Shown(id);
            // Try Again runs the whole eject again, including the sync check, inside this try.
            // Both the nested call's finally and this one remove the id, and removing an absent
            // item from a HashSet just returns false.
            var answer = await Ui.ShowAsync(RefusedDialog(label, who, program, reason));
            if (answer == ContentDialogResult.Primary)
                await EjectAsync(id);
            else if (answer == ContentDialogResult.Secondary)
                ViewLog();
        }
        finally
        {
            // Runs on every path, the early returns included, so a row can't stay disabled.
            Busy.Remove(id);
            Told?.Invoke();
        }
    }

    // Frees a drive's row and repaints before a dialog opens, and has the agent look at
    // the drives again.
    static async Task Shown(string id)
    {
        // Removing the id here, and again in the caller's finally, lets the row come back before
        // an awaited dialog rather than after it closes.
        Busy.Remove(id);
        Told?.Invoke();
        await AppState.SendAsync("check-drives");
    }

    // What an ejected drive says: its name when it's one, the names in the summary when
    // the disk held more than one.
    static Dialog EjectedDialog(List<string> names)
    {
        // One name or none gives a single title, with "the drive" for an empty list. Several names
        // go into the subtitle, since those drives share one disk.
        var one = names.Count <= 1;
        return new()
        {
            Badge = "\uE73E", Tint = Ui.Green, Icon = "VolumeMount",
            Title = "It's safe to unplug " + (one ? names.FirstOrDefault() ?? "the drive" : "the drive"),
            Subtitle = one ? "" : DriveMount.Names(names) + " are ejected.",
            Points = ["It stays ejected until you unplug it.",
                      "The next time it's connected, NAS Sync looks after it again."],
            Primary = "OK", Close = ""
        };
    }

    // A refusal's three things: what's holding it and what that thing is, what closes the
    // hold, and what the next Try Again will find. View Log is on the left so OK stays put.
    static Dialog RefusedDialog(string name, string who, string program, string reason)
    {
        // At most one step is chosen, in this order: a shell holding the drive, a named program, a
        // named holder, then a plain in-use refusal. A refusal with its own reason gets no step.
        var steps = new List<string>();
        // A shell with its own window open on the drive is the refusal a person hits most, over
        // the real application that's left running, and closing the window is what frees it.
        if (who.Length > 0 && DriveUsers.IsShell(program.Length > 0 ? program : who))
            steps.Add("In " + who + ", close the window or tab that's in a folder on the drive, or type cd there to leave it.");
        else if (program.Length > 0)
            steps.Add($"In {who}, stop {program} or close the window it's running in.");
        else if (who.Length > 0)
            steps.Add("Quit " + who + ", or close its files and windows on the drive.");
        else if (reason.Length == 0)
            steps.Add("Close the files and File Explorer windows on it.");
        // Skipped marks a refusal that named no holder but gave a reason; it shows that reason as
        // a fact, points to the log and adds View Log.
        var skipped = who.Length == 0 && reason.Length > 0;
        var facts = new List<(string, string)>();
        if (program.Length > 0)
            facts.Add(("Program", program + ", in " + who));
        if (skipped)
            facts.Add(("Reason", reason));
        // Example: an empty holder and an empty reason give the title "<name> is in use", with the
        // close-files step and then Click Try Again. An empty holder with a reason gives "Couldn't
        // eject <name>" and no steps.
        return new()
        {
            Badge = "\uE783", Tint = Ui.Orange, Icon = "VolumeMount",
            Title = who.Length > 0
                ? who + " is using " + name
                : skipped
                    ? "Couldn't eject " + name
                    : name + " is in use",
            Subtitle = "It's still mounted as it was, so nothing on it was cut short.",
            Facts = facts,
            StepsTitle = steps.Count == 0 ? "" : "To eject it",
            Steps = steps.Count == 0 ? [] : [.. steps, "Click Try Again."],
            Points = skipped
                ? ["View Log has the details.",
                   "If it keeps happening, Windows can check the drive: in File Explorer, its Properties › Tools › Check."]
                : [],
            Primary = "Try Again",
            Secondary = skipped ? "View Log" : null,
            SecondaryPlace = Ui.Place.Left,
            Close = "OK"
        };
    }

    // Windows mounts a removable drive at the first free letter when it's plugged in; this
    // assigns the drive one we choose, and remembers it so Windows gives it that letter from
    // then on. Any pairs still pointing at the old letter are moved to the new one.
    static async Task SetLetterAsync(string id, string? letter)
    {
        if (Chosen(id) is not { } c) return;
        Busy.Add(id);
        Say("");
        try
        {
            var attached = await Task.Run(NasSync.Core.DriveMount.Attached);
            if (NasSync.Core.DriveMount.Find(c, attached) is not { } a)
            {
                Say(c.Name + " isn't connected.");
                return;
            }
            // Empty when the drive has no letter now.
            var was = a.DriveLetter;
            // Asking for no letter matches having no letter, because null becomes an empty string
            // here; a letter matches without regard to case.
            if (string.Equals(was, letter ?? "", StringComparison.OrdinalIgnoreCase))
            {
                // Nothing to do on Windows' side, but "No Letter" is still this drive's
                // choice, so it's remembered.
                if (letter is null && !c.Held)
                {
                    await AppState.Current.ChangeAsync(x =>
                    {
                        foreach (var d in x.DriveMount.Drives.Where(y => y.Id == id))
                            d.Held = true;
                    });
                    Say(c.Name + " stays without a drive letter.");
                }
                return;
            }
            // The same confirmation as for ejecting, worded for a letter change.
            var go = letter is null ? "Stop and Remove the Letter" : "Stop and Change the Letter";
            if (!await StopSyncsAsync(c, a, go,
                    letter is null ? "Taking its letter away" : "Changing its letter", "at their next sync"))
            {
                Say("");
                return;
            }
            // Zero means Windows made the change. Any other code is turned into words by
            // LetterWords, and the record stays as it was.
            var error = await NasSync.Core.DriveMount.SetLetterAsync(a, letter);
            if (error != 0)
            {
                var why = DriveMount.LetterWords(error, letter ?? "");
                Log.Write("app", $"{c.Name}'s drive letter wasn't changed: {why} ({error})");
                Say(c.Name + "'s drive letter wasn't changed: " + why + ".");
                return;
            }
            // Set only on success, so a drive check that ran before now can't be adopted by
            // Remember and bring the old letter back.
            _changedUtc = DateTime.UtcNow;
            // The old letter, for moving pairs that point at it: the one Windows had given
            // the drive, or the one on record when it had none.
            var old = was.Length > 0 ? was : c.Letter;
            var moved = 0;
            await AppState.Current.ChangeAsync(x =>
            {
                if (x.DriveMount.Drives.FirstOrDefault(y => y.Id == id) is { } ch)
                {
                    // Held records a choice of no letter.
                    ch.Held = letter is null;
                    // Removing the letter keeps the recorded one, so pairs that use it can still
                    // be found by letter.
                    ch.Letter = letter ?? ch.Letter;
                    ch.Volume = a.Volume;
                }
                // Pairs move only for a new letter and a known old one. moved is set inside the
                // change and read after the change is awaited.
                if (letter is not null && old.Length > 0)
                    moved = DriveMount.MovePairs(x, old, letter, deviceId: id);
                // Pairs still waiting at the recorded letter move with it too.
                if (letter is not null && c.Letter is { Length: > 0 } rec &&
                    !string.Equals(rec, old, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(rec, letter, StringComparison.OrdinalIgnoreCase))
                    moved += DriveMount.MovePairs(x, rec, letter, deviceId: id);
            });
            Log.Write("app", $"{c.Name}: drive letter {(was.Length > 0 ? was : "none")} → {letter ?? "none"}" +
                             (moved > 0 ? $", {moved} File Sync pair(s) moved with it" : ""));
            Say(letter is null
                ? c.Name + " has no drive letter now, so it doesn't show in This PC. Windows keeps it that way until you choose one."
                : $"{c.Name} is {letter} now, and Windows gives it {letter} each time it's connected." +
                  (moved == 0 ? "" : moved == 1 ? " Its File Sync pair moved with it." : $" Its {moved} File Sync pairs moved with it."));
            await AppState.SendAsync("check-drives");
        }
        finally
        {
            Busy.Remove(id);
            Told?.Invoke();
        }
    }

    // Re-points a drive's pairs at the letter Windows gave it this time.
    static async Task MovePairsAsync(string id, string was, string now)
    {
        if (Chosen(id) is not { } c) return;
        // Stamped before the write, for the same reason as in SetLetterAsync.
        _changedUtc = DateTime.UtcNow;
        var moved = 0;
        await AppState.Current.ChangeAsync(x =>
        {
            // With the record set to the letter seen now, Moved finds the two letters equal and
            // the note goes away.
            moved = DriveMount.MovePairs(x, was, now, deviceId: id);
            if (x.DriveMount.Drives.FirstOrDefault(y => y.Id == id) is { } ch)
                ch.Letter = now;
        });
        Log.Write("app", $"{c.Name}: {moved} File Sync pair(s) moved from {was} to {now}");
        Say(moved == 1
            ? $"The File Sync pair on {c.Name} uses {now} now."
            : $"The {moved} File Sync pairs on {c.Name} use {now} now.");
        await AppState.SendAsync("check-drives");
    }

    static async Task RemoveAsync(string id)
    {
        if (Chosen(id) is not { } c) return;
        // The dialog's first point depends on whether the agent reports the drive as anything but
        // absent.
        var look = LookOf(Looks(), c);
        var attached = look is { State: not "absent" };
        var go = await Ui.ShowAsync(new Dialog
        {
            Badge = "\uE738", Tint = Ui.Orange, Icon = "VolumeMount",
            Title = "Remove " + Label(c, look) + " from the list?",
            Subtitle = "NAS Sync will stop looking after it.",
            Points = [attached ? "It stays connected, with the drive letter it has." : "It's left as it is.",
                      "Nothing on the drive is changed.",
                      "You can add it again any time with +."],
            Primary = "Remove"
        });
        if (go != ContentDialogResult.Primary) return;
        // Ids are compared without regard to case, so every record with this id is removed.
        await AppState.Current.ChangeAsync(x =>
            x.DriveMount.Drives.RemoveAll(y => string.Equals(y.Id, id, StringComparison.OrdinalIgnoreCase)));
        // The drive takes a desktop shortcut with it: it no longer counts as NAS Sync's, so
        // the shortcut would be one it would never clean up.
        try
        {
            // The shortcut is found by the key DesktopShortcuts derives from the id. A failure is
            // only logged, and the drive stays removed.
            DesktopShortcuts.Remove(DesktopShortcuts.Desktop, DesktopShortcuts.DriveKey(c.Id));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Write("app", "couldn't remove " + c.Name + "'s desktop shortcut: " + e.Message);
        }
        Log.Write("app", $"drive {c.Name} ({c.Id}) removed from Drive Mount's list");
        Say("Removed " + c.Name + " from the list. Nothing on it changed.");
        // The agent reads the list each pass; the removed drive is no longer its business.
        await AppState.SendAsync("check-drives");
    }

    // What a drive is: how it's connected, its format, size and free space as Windows
    // reports them, its letter, model, disk and health, and the File Sync pairs it carries.
    static async Task InfoAsync(string id)
    {
        if (Chosen(id) is not { } c) return;
        var s = AppState.Current.Settings;
        var look = LookOf(Looks(), c);
        // Attached drives are listed directly, and the agent's report is read as well. Format,
        // size, letter, model and disk come from the attached list; health and last seen come from
        // the report.
        var attached = await Task.Run(NasSync.Core.DriveMount.Attached);
        var a = NasSync.Core.DriveMount.Find(c, attached);
        // An SD Card kind is shown as its reader; every other kind is shown as stored.
        var facts = new List<(string, string)>
        {
            ("Connected by", c.Kind == "SD Card" ? "SD card reader" : c.Kind)
        };
        if (a is { FileSystem.Length: > 0 }) facts.Add(("Format", a.FileSystem));
        // Capacity and free space appear only when the size is known, so a drive that reports no
        // size doesn't show zeros.
        if (a is { Total: > 0 })
        {
            facts.Add(("Capacity", Words.Size(a.Total)));
            facts.Add(("Free", $"{Words.Size(a.Free)} ({NasSync.Core.DriveMount.FreePercent(a)}%)"));
        }
        // The letter line, in order: not connected, its letter, mounted in a folder without a
        // letter, kept without one by choice, or none.
        facts.Add(("Drive letter", a is null ? "Not connected"
            : a.DriveLetter.Length > 0 ? a.DriveLetter
            : a.Path.Length > 0 ? "None (in " + a.Path.TrimEnd('\\') + ")"
                                : c.Held ? "None (kept without one)" : "None"));
        if (a is { Model.Length: > 0 }) facts.Add(("Drive", a.Model));
        if (a is not null) facts.Add(("Device", "Disk " + a.Disk));
        // Health comes from the agent's report. Verified and Failing get their own words, Not
        // Supported or a missing value shows only for an attached drive, and any other value is
        // shown as given.
        switch (look?.Health ?? "")
        {
            case "Verified": facts.Add(("Health", "No problem reported (S.M.A.R.T.)")); break;
            case "Failing": facts.Add(("Health", "Failing: copy what's on it to another drive soon")); break;
            case "Not Supported" or "":
                if (a is not null)
                    facts.Add(("Health", "Not reported (most USB enclosures don't pass it on)"));
                break;
            case var h: facts.Add(("Health", h)); break;
        }
        // Last connected is shown only for a drive that isn't attached now.
        if (a is null && look?.SeenUtc is { } seen)
            facts.Add(("Last connected", Words.AgoLong(seen, null, 30) + " · " + Mac.When(seen)));
        // NAS Sync's own record of the drive: its volume's serial number.
        facts.Add(("Volume serial", c.Id));
        // Pairs are found by the drive's path when it has one, and otherwise by its recorded
        // letter and id.
        var pairs = (a is { Path.Length: > 0 } ? DriveMount.PairsOn(s, a)
            : DriveMount.PairsAt(s, c.Letter, PairFiles.Default, c.Id));
        var names = pairs.Select(p => p.DisplayName).ToList();
        // The Open button appears only for a readable drive with a path. The same test guards the
        // open below, so a is not null there.
        var open = a is { Readable: true, Path.Length: > 0 };
        var go = await Ui.ShowAsync(new Dialog
        {
            Badge = "\uE946", Tint = Ui.Blue, Icon = "VolumeMount",
            Title = Label(c, look),
            Subtitle = (c.Kind == "SD Card" ? "SD card" : c.Kind + " drive") + " · " + DriveMount.Describe(look).Text,
            Facts = facts,
            ListTitle = names.Count > 0 ? "File Sync pairs with a folder on it" : "",
            List = names,
            Primary = "OK",
            Secondary = open ? "Open in File Explorer" : null,
            Close = ""
        });
        if (go == ContentDialogResult.Secondary && open)
            AppState.OpenFolder(a!.Path);
    }
}
