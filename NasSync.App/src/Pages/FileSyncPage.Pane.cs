/*
 * Builds and refreshes the file-sync page: a banner strip above a card holding the pair list,
 * schedule and footer, plus a detail pane for one chosen pair or a bulk summary of several.
 * InitPane assembles the layout once. ShowBanners and ShowDetail are rerun with the current state
 * and settings. Each one condenses what its view depends on into a string key and hands that key,
 * with a builder, to a host. Banners read per-pair records kept in st.Files (restore results,
 * emptied flags, write faults) and safety pauses in st.Safety. Their buttons hand off to PairMenu,
 * passing Changed as the callback.
 */
using System.Globalization;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using NasSync.App.Guard;
using NasSync.Core;
using NasSync.Core.Sync;
using NasSync.Core.Status;

namespace NasSync.App.Pages;

public sealed partial class FileSyncPage : Page, IShownPage
{
    private const string NoPairs = "No folders yet. Click + to pair a folder on this PC with a folder on the NAS, two-way or one-way.";
    private const string NoPairsNoNas = "No folders yet. Click + to pair a folder on this PC with a folder on a drive attached to it (USB, Thunderbolt or internal), two-way or one-way.";

    /// <summary>
    /// Callback that refreshes the single-pair detail with state, summary, live run and recent
    /// runs. ShowDetail clears it whenever zero or several pairs are chosen, so a bulk view never
    /// receives single-pair updates.
    /// </summary>
    private Action<AppState, PairSummary, LiveRun?, List<RunRecord>>? _fill;

    private static string? _told;

    private static RunNote? _run;

    private bool _narrow;
    private bool _slim;
    private bool _focusCursor;
    private long _settling;
    private const string CheckOutline = "\uE930";

    private static bool _revealNext;

    private readonly ScrollViewer Scroller = new();
    private readonly StackPanel Body = new();

    private void InitPane()
    {
        // Starts hidden; ShowBanners decides visibility each time it runs.
        _banners.Host.Visibility = Visibility.Collapsed;
        Body.Children.Add(_banners.Host);

        var open = new StackPanel { Spacing = 8 };
        open.Children.Add(_noPairs);

        _browser.Margin = new(0, 4, 0, 0);
        open.Children.Add(_browser);

        var list = Mac.Divider();
        list.Margin = new(0, 4, 0, 4);
        open.Children.Add(list);
        open.Children.Add(_scheduleHost);

        _openPart.Children.Add(Mac.Divider());
        _openPart.Children.Add(open);
        _openPart.Children.Add(_footHost);
        // The header host sits above the open part: divider, no-pairs text, folder browser, a
        // second divider, schedule host, then footer.
        var whole = Mac.Card(new StackPanel { Spacing = 14, Children = { _headHost, _openPart } }, 18);
        AutomationProperties.SetAutomationId(whole, "Files");
        Body.Children.Add(whole);
        Body.Children.Add(_types);
        Body.Children.Add(_perf);
    }

    private void ResetPane()
    {
        _banners.Reset();
    }

    private static (long When, bool Problem, string Text)? RestoreResult(AppState st, Pair p)
    {
        // The record is pipe-separated with at least five fields, and splitting into at most five
        // keeps any '|' inside the message in the last field. Only field 0 (Unix seconds), field 3
        // ("0" means no problem) and field 4 (the message) are used. For example, "100|a|b|0|Done"
        // parses to When 100, Problem false, Text "Done" before the age check.
        var r = st.Files.Read(p.Id, "restore-result")?.Split('|', 5);
        // A missing, short or non-numeric record yields no result rather than an error.
        if (r == null || r.Length < 5 || !long.TryParse(r[0], CultureInfo.InvariantCulture, out var when)) return null;
        // A result only counts for half an hour, so one left over from earlier cannot
        // open a card the next time somebody goes looking at restore points.
        if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - when >= 30 * 60) return null;
        return (when, r[3] != "0", r[4].Trim());
    }

    // Fills the banner strip.
    private void ShowBanners(AppState st, AppSettings s)
    {
        // A pair already marked waiting-since gets no guard banner, even if a safety pause is
        // recorded for it.
        var guarded = s.FileSync.Pairs.Where(p => !st.Files.Has(p.Id, "waiting-since") && st.Safety.PauseReason(PairRunner.SafetyKey(p.Id)) != null).ToList();
        var emptied = s.FileSync.Pairs.Where(p => st.Files.Has(p.Id, "emptied")).ToList();
        var restored = s.FileSync.Pairs.Select(p => (p, r: RestoreResult(st, p)))
                        .Where(x => x.r != null).ToList();
        // Only the part of the write-fault record before the first '|' is passed to
        // Protect.FaultName, and pairs for which it returns null get no banner.
        var protect = s.FileSync.Pairs.Select(p => (p, name: Protect.FaultName(st.Files.Read(p.Id, PairRunner.WriteFaultKey) is { } r ? r.Split('|', 2)[0] : null)))
                        .Where(x => x.name != null).ToList();
        // Basic mode with more than one pair shows the strip even with no banners, and folds the
        // first pair whose mode is not yet Touched into the key.
        var basic = st.Basic && s.FileSync.Pairs.Count > 1;
        var free = basic ? s.FileSync.Pairs.FirstOrDefault(p => !s.FileSync.Touched(p.Mode)) : null;
        // The key joins every value the banners are drawn from, including each restore result's
        // problem flag and text, so any change in those gives _banners.Show a different key.
        var key = $"{basic}|{free?.DisplayName}|{string.Join(",", guarded.Select(p => $"{p.Id}/{st.Safety.PauseReason(PairRunner.SafetyKey(p.Id))}"))}|{string.Join(",", protect.Select(x => $"{x.p.Id}/{st.Files.Read(x.p.Id, PairRunner.WriteFaultKey)}"))}|{string.Join(",", emptied.Select(p => $"{p.Id}/{st.Files.Read(p.Id, "emptied")?.Split('|')[0] == "pc"}"))}|{string.Join(",", restored.Select(x => $"{x.p.Id}/{(x.r!.Value.Problem ? "1" : "0")}/{x.r!.Value.Text}"))}";
        _banners.Host.Visibility = guarded.Count + protect.Count + emptied.Count + restored.Count > 0 || basic ? Visibility.Visible : Visibility.Collapsed;
        _banners.Show(key, () =>
        {
            var stack = new StackPanel { Spacing = 10 };
            // Banners stack in a fixed order: restore results, write faults, safety pauses, then
            // emptied folders.
            foreach (var x in restored) stack.Children.Add(RestoreBanner(x.p, x.r!.Value));
            foreach (var x in protect) stack.Children.Add(Protect.FaultBanner(st, x.p, x.name!, FileSyncPage.Red));
            foreach (var p in guarded) stack.Children.Add(GuardBanner(st, p));
            foreach (var p in emptied) stack.Children.Add(EmptiedBanner(st, s, p));
            return stack;
        });
    }

    /// <summary>
    /// Wraps a font glyph as a 20-point icon in the tint colour, then defers to the general
    /// overload.
    /// </summary>
    internal static Border Banner(string glyph, Windows.UI.Color tint, string headline, IEnumerable<TextBlock> lines, IEnumerable<Button> buttons, string id)
    {
        var sign = new FontIcon { Glyph = glyph, FontSize = 20, Foreground = new SolidColorBrush(tint) };
        return Banner(sign, tint, headline, lines, buttons, id);
    }

    /// <summary>
    /// Puts the sign in an auto-width column beside a star-width column of headline and lines, with
    /// the buttons right-aligned below. The tint is reused at 7% for the fill and 35% for the
    /// border. The headline also becomes the border's accessible name, and the title gets id +
    /// "Title" as its automation id.
    /// </summary>
    internal static Border Banner(FrameworkElement sign, Windows.UI.Color tint, string headline, IEnumerable<TextBlock> lines, IEnumerable<Button> buttons, string id)
    {
        var body = new StackPanel { Spacing = 3 };
        var title = Mac.Text(headline, "MacHeadline", bold: true);
        AutomationProperties.SetAutomationId(title, id + "Title");
        body.Children.Add(title);
        foreach (var line in lines) body.Children.Add(line);
        var text = new Grid { ColumnSpacing = 10 };
        text.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        text.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        // Pinned to the first line, and nudged one point down so a glyph drawn at the
        // top of its own canvas still sits on the cap-height of the line beside it.
        sign.VerticalAlignment = VerticalAlignment.Top;
        sign.Margin = new(0, 1, 0, 0);
        text.Children.Add(sign);
        Grid.SetColumn(body, 1);
        text.Children.Add(body);

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var b in buttons) row.Children.Add(b);

        var inner = new StackPanel { Spacing = 8 };
        inner.Children.Add(text);
        inner.Children.Add(row);

        var outer = new Border
        {
            Padding = new(14),
            CornerRadius = new(12),
            BorderThickness = new(1),
            Background = Mac.Tint(tint, 0.07),
            BorderBrush = Mac.Tint(tint, 0.35),
            Child = inner,
        };
        AutomationProperties.SetAutomationId(outer, id);
        AutomationProperties.SetName(outer, headline);
        return outer;
    }

    /// <summary>
    /// Prominent red button for a banner's main action, tagged with the given automation id.
    /// </summary>
    internal static Button Red(string text, Action click, string id)
    {
        var b = Mac.Button(text, click, "MacRedProminentButton");
        AutomationProperties.SetAutomationId(b, id);
        return b;
    }

    private Border GuardBanner(AppState st, Pair p)
    {
        var key = PairRunner.SafetyKey(p.Id);
        // Falls back to a generic reason when the pause has none; the time line is built from null
        // when PausedSince gives no value.
        var reason = st.Safety.PauseReason(key) ?? "Too much would change at once";
        var since = st.Safety.PausedSince(key) is { } d ? Mac.When(d) : null;
        var open = Mac.Button("Open Folder", () => AppState.OpenFolder(p.Local), "MacButton");
        AutomationProperties.SetAutomationId(open, "GuardOpenFolder");
        return Banner(Shapes.Hand(18.5, new SolidColorBrush(Mac.C("MacRed"))), Mac.C("MacRed"),
                      p.DisplayName + " is paused for safety",
                      [Mac.Text(SafetyWords.Facts(reason, st.Settings.Safety.Percent, "a pair"), "MacCallout", bold: true),
                       Mac.Secondary(SafetyWords.Banner(since), "MacCallout")],
                      [open,
                       Red("Review Changes", () => PairMenu.ReviewChangesAsync(p, Changed), "ReviewChanges")],
                      "GuardBanner");
    }

    private Border EmptiedBanner(AppState st, AppSettings s, Pair p)
    {
        // The first '|' field of the emptied record says which side went empty. "pc" means the
        // local folder and anything else means the destination, which also picks the folder that
        // Open Folder shows and the wording of the headline.
        var pcEmpty = st.Files.Read(p.Id, "emptied")?.Split('|')[0] == "pc";
        var open = Mac.Button("Open Folder", () => AppState.OpenFolder(pcEmpty ? p.Local : p.Nas), "MacButton");
        AutomationProperties.SetAutomationId(open, "EmptiedOpenFolder");
        return Banner("\uE838", Mac.C("MacRed"),
                      p.DisplayName + ": " + (pcEmpty ? "the PC folder" : "the " + PairMenu.DestKind(p, s) + " folder") + " is empty",
                      [Mac.Secondary("Syncing as usual would delete everything on the other side too, so this pair is paused. Nothing has been deleted.", "MacCallout")],
                      [open,
                       Red("Choose What to Do", () => PairMenu.EmptiedChoiceAsync(p, Changed), "EmptiedChoice")],
                      "EmptiedBanner");
    }

    private Border RestoreBanner(Pair p, (long When, bool Problem, string Text) r)
    {
        // Deletes the stored result, resets the banner host and reruns Show, so the card goes away
        // at once rather than after half an hour.
        void ok()
        {
            AppState.Current.Files.Remove(p.Id, "restore-result");
            _banners.Reset();
            Show();
        }
        var okButton = Mac.Button("OK", ok, "MacButton");
        AutomationProperties.SetAutomationId(okButton, "RestoreResultOk");
        // A problem gets the orange glyph and an extra View Log button; a full restore gets green
        // with OK alone.
        return Banner(r.Problem ? "\uE814" : "\uEC61", Mac.C(r.Problem ? "MacOrange" : "MacGreen"),
                      p.DisplayName + (r.Problem ? ": not everything was restored" : ": restored"),
                      [Mac.Secondary(r.Text, "MacCallout")],
                      r.Problem ? [Mac.Button("View Log", () => PairMenu.ViewLog(p), "MacButton"), okButton]
                                : [okButton], "RestoreBanner");
    }

    private void ShowDetail(AppState st, AppSettings s, Dictionary<string, PairSummary> sums)
    {
        var all = ChosenPairs(s);
        // With zero chosen pairs the key is "none" and the builder returns null. With several, the
        // key fingerprints width, each pair's id, name and enabled flag, the global switch and the
        // agent state.
        if (all.Count != 1)
        {
            _fill = null;
            _detail.Show(all.Count == 0 ? "none"
                : "bulk|" + _narrow + "|" + string.Join(",", all.Select(a => $"{a.Id}/{a.DisplayName}/{a.Enabled}")) + "|" + s.FileSync.Enabled + "|" + st.AgentRunning,
                         () => all.Count == 0 ? null : BulkDetail(all, s));
            return;
        }
        var p = all[0];
        var live = LiveOf(st, p.Id);
        // Assumes sums holds an entry for every chosen pair; a missing id throws.
        var sum = sums[p.Id];
        var syncing = IsSyncing(st, p.Id);
        var waiting = IsWaiting(st, p.Id);
        var runs = st.Runs24.Where(r => r.Pair == p.Id).OrderBy(r => r.StartUtc).ToList();
        // Status word by precedence: stopping, then syncing ("live" with a live run, "busy"
        // without), then waiting ("ending" if the agent left this pair behind), then "last" if any
        // run in Runs24 belongs to the pair, else "none". For example, a pair that is waiting and
        // listed in LeftBehind gives "ending".
        var now = sum.Stopping ? "stopping" : syncing ? (live == null ? "busy" : "live")
                : waiting ? (st.Agent.LeftBehind.Contains(p.Id) ? "ending" : "waiting")
                : runs.Count > 0 ? "last" : "none";
        // The key carries the pair's settings, the status word, whether the schedule makes it wait
        // right now, and the global sync settings. The reason-related parts are empty when
        // sum.Reason is null, so tone and resolving actions only change the key while a reason is
        // shown.
        var key = $"{_narrow}|{p.Id}|{p.DisplayName}|{p.Mode}|{p.Enabled}|{p.Priority}|{p.Protect}|{p.InstantSync}|{p.Hours}|{string.Join(",", p.Days)}|{p.IntervalSeconds}|{Schedule.Waits(p, DateTime.Now)}|{st.Basic}|{p.Limit}|{p.Excludes.Count}|{p.Local}|{p.Nas}|{PairMenu.DestKind(p, s)}|{now}|{s.FileSync.Enabled}|{s.FileSync.InstantSync}|{s.FileSync.IntervalSeconds}|{st.AgentRunning}|{s.Safety.VersionsDays}"
                     + $"|{sum.Reason}|{(sum.Reason == null ? null : sum.Tone)}|{(sum.Reason == null ? "" : string.Join(",", Resolving.Acts(p)))}|{(sum.Reason == null ? "" : ActCounts(Resolving.Facts(p)))}"
                     + $"|{(EncryptionUi.PairHost(p) is { } ph ? $"{ph}:{EncryptionUi.HostEncryption(ph)}:{s.Nas.RequiresEncryption(ph)}" : "")}|{BusyUi.Key(st, p)}|{WholeFolderUi.Denied(p)}";
        _detail.Show(key, () => PairDetail(p, s, now, sum));
        // Runs after every Show, even when the key is unchanged, passing the live run and ordered
        // runs, which are not part of the key.
        _fill?.Invoke(st, sum, live, runs);
    }

    /// <summary>
    /// Frame for the detail pane; padding tightens from 16 to 14 in the narrow layout.
    /// </summary>
    private Border DetailFrame(UIElement child) => new()
    {
        Padding = new(_narrow ? 14 : 16),
        CornerRadius = new(10), BorderThickness = new(1), Background = Mac.Wash(0.025),
        BorderBrush = Mac.Edge(.22),
        Child = child,
    };
}
