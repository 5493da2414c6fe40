/*
 * Builds the Storage card for one NAS host, or for this PC's drives, as a WinUI element tree. It
 * draws on the agent's latest status, the settings and the stored scans. Key joins every input
 * that Build renders into one string, so a caller can compare keys and skip a rebuild when nothing
 * changed. Build stacks a header, a row of chips, a scanning switch, one of four views of the
 * current place and a schedule line. Clicks post their work through Later to the window's
 * dispatcher, which updates StorageView or sends agent commands such as storage-scan and
 * storage-cancel. The static _recent cache lets ScannedSize answer size lookups without reading
 * the store on every call.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using NasSync.Core;
using NasSync.Core.Agent;
using NasSync.Core.Nas;
using NasSync.Core.Storage;
using NasSync.Core.Status;
using Windows.Foundation;
using Windows.UI.Text;
using Color = Windows.UI.Color;

namespace NasSync.App.Pages;

/// <summary>
/// The Storage card: what is using the space on each mounted share of a NAS,
/// or on the drives of this PC. One card per NAS host, plus one for drives,
/// picked by a single host string (<see cref="DrivesHost"/> for drives).
/// </summary>
internal static class StorageCard
{
    /// <summary>Shown when the agent did not answer a scan request.</summary>
    private const string NotRunning = "NAS Sync isn't running in the background, so nothing was scanned.";

    /// <summary>The fixed width of the chart and its hover line, so the card does not change width as the hover text does.</summary>
    private const double HoverWidth = 360;

    /// <summary>
    /// The reserved host of the Drives card. A share's host is a name or an
    /// address, so this value never stands for a real NAS.
    /// </summary>
    public const string DrivesHost = "Drive Mount";

    /// <summary>
    /// A plain == on strings, so the match is ordinal and case-sensitive: only the exact DrivesHost
    /// string selects the Drives card.
    /// </summary>
    public static bool ForDrives(string host) => host == DrivesHost;

    /// <summary>
    /// Chooses the word by which card this is; NounOf below chooses it by the place's own key
    /// instead.
    /// </summary>
    private static string Noun(string host) => ForDrives(host) ? "drive" : "share";

    /// <summary>What a place is called in the card's words: a drive or a share.</summary>
    private static string NounOf(Mounted s) => StorageJob.IsDrive(s.Unc) ? "drive" : "share";

    /// <summary>
    /// The drives the agent last reported as connected on this machine, each
    /// with a path and an id, keyed by that id.
    /// </summary>
    public static List<Mounted> DrivesMounted(AppState st)
    {
        // Only a fresh agent report counts: a stale or missing one yields an empty list, and the
        // Drives card then shows its nothing-mounted hint.
        List<DriveStatus> all = st.Agent is { Fresh: true } a ? a.Drives : [];
        // The names of every reported drive, connected or not, are passed to DriveMount.Label
        // beside each drive's own name.
        var names = all.Select(x => x.Name).ToList();
        // A drive is kept only when it is connected and has both a path and an id, because the id
        // becomes its key and the path its root.
        return all.Where(x => x.State == "connected" && x.Path.Length > 0 && x.Id.Length > 0)
            .Select(x =>
            {
                // This id-based key sits where a share keeps its UNC path; the rest of the card
                // tells drives from shares by calling StorageJob.IsDrive on this key.
                string unc = StorageJob.DriveKey(x.Id);
                // A drive with no name is labelled from its path with trailing backslashes
                // removed, so an unnamed drive at "E:\" is labelled from "E:".
                var share = new ShareSetting { Name = DriveMount.Label(x.Name.Length > 0 ? x.Name : x.Path.TrimEnd('\\'), x.Total, names) };
                // The status is built here as Connected, with the drive's total and free space, so
                // drives pass through the same code paths as shares.
                return new Mounted(share, unc, new ShareStatus(share.Name, unc, x.Path, ShareState.Connected, "", x.Total, x.Free, null), x.Kind);
            }).ToList();
    }

    /// <summary>
    /// Every root that can have been scanned: the shares whose host has a card
    /// and the drives on this PC.
    /// </summary>
    public static List<string> Places(AppState st)
        => Hosts(st.Settings).SelectMany(h => MountedOn(st, h)).Concat(DrivesMounted(st)).Select(m => m.Unc).ToList();

    /// <summary>The shares bookmarked on <paramref name="host"/> and currently mounted.</summary>
    public static List<Mounted> MountedOn(AppState st, string host)
    {
        // The Drives card has no bookmarks; its places come only from the agent's drive list.
        if (ForDrives(host)) return DrivesMounted(st);

        NasSettings nas = st.Settings.Nas;
        // As with drives, a stale report makes every share count as not mounted.
        var shown = st.Agent is { Fresh: true } a ? a.Shares : new List<ShareStatus>();
        var mounted = new List<Mounted>();
        // Each bookmark's UNC path is built from the host that NasSettings records for that share,
        // then looked up in the agent's share list.
        foreach (ShareSetting s in nas.SharesOn(host)) {
            string unc = SharePaths.Unc(nas.HostOf(s), s.Name);
            // The match ignores case. A bookmark with no status entry, or one whose state is
            // anything but Connected, is left out of the card.
            ShareStatus look = shown.FirstOrDefault(x => string.Equals(x.Unc, unc, StringComparison.OrdinalIgnoreCase));
            // Shares carry an empty Kind; only drives fill it in.
            if (look is { State: ShareState.Connected }) mounted.Add(new Mounted(s, unc, look, ""));
        }
        return mounted;
    }

    /// <summary>
    /// Which card has <paramref name="path"/> under it, the root it was found
    /// against, and the folders below that root. The Drives card is tried only when
    /// <paramref name="drives"/> is set.
    /// </summary>
    public static (string Host, string Unc, string[] Below)? Locate(AppState st, string path, bool drives = false)
    {
        // Forward slashes become backslashes and trailing separators are dropped, so
        // "//nas/media/Photos/" and "\\nas\media\Photos" are compared alike.
        string p = path.Replace('/', '\\').TrimEnd('\\');
        (string Host, string Unc, string[] Below)? found = null;
        // The longest matching root wins. With roots \\nas\media and \\nas\media\Photos, the path
        // \\nas\media\Photos\2020 is located under the second, with Below = ["2020"].
        int best = -1;
        // Each share is tried under two roots: its UNC path and its status's Drive path. An empty
        // Drive path is skipped by the length test.
        foreach (string host in drives ? Hosts(st.Settings).Append(DrivesHost) : Hosts(st.Settings))
            foreach (Mounted s in MountedOn(st, host))
                foreach (string root in new[] { s.Unc.Replace('/', '\\').TrimEnd('\\'), s.Look.Drive.TrimEnd('\\') })
                    if (root.Length > best && root.Length > 0
                        && (string.Equals(p, root, StringComparison.OrdinalIgnoreCase) || p.StartsWith(root + '\\', StringComparison.OrdinalIgnoreCase)))
                    {
                        // The rest of the path below the root is split into folder names, dropping
                        // empty parts; a path equal to the root gives an empty array.
                        found = (host, s.Unc, p.Length > root.Length ? p[(root.Length + 1)..].Split('\\', StringSplitOptions.RemoveEmptyEntries) : []);
                        best = root.Length;
                    }
        return found;
    }

    /// <summary>
    /// The size the last scan found for <paramref name="path"/>, looked up from
    /// the store. The store is re-read at most every two seconds.
    /// </summary>
    public static long? ScannedSize(string path)
    {
        // Returns null when no card's root covers the path, before the store is touched.
        if (Locate(AppState.Current, path, drives: true) is not (_, var unc, var rest)) return null;
        // _recent starts at DateTime.MinValue, so the first call always reads the store; after
        // that, the store is read again only when the cached copy is more than two seconds old.
        if (DateTime.UtcNow - _recent.At > TimeSpan.FromSeconds(2)) _recent = (DateTime.UtcNow, StorageStore.Default.All());
        // Null when the place was never scanned or the scan's tree has no node at those folder
        // names.
        if (_recent.Scans.TryGetValue(unc, out StorageScan scan) && scan.Tree.Find(rest) is { } node) return node.Bytes;
        return null;
    }

    /// <summary>
    /// A time-stamped copy of every stored scan, keyed by place, replaced as a whole tuple on each
    /// refresh.
    /// </summary>
    private static (DateTime At, Dictionary<string, StorageScan> Scans) _recent = (DateTime.MinValue, []);

    /// <summary>
    /// The servers to list shares from: every NAS with one bookmarked, else the
    /// main NAS.
    /// </summary>
    public static List<string> Hosts(AppSettings s)
    {
        // Only hosts with at least one bookmarked share get a card of their own.
        var hosts = s.Nas.All().Select(n => n.Host).Where(h => s.Nas.SharesOn(h).Any()).ToList();
        // With no bookmarks at all the main NAS is still returned, so there is always at least one
        // NAS card.
        return hosts.Count > 0 ? hosts : [s.Nas.Host];
    }

    /// <summary>
    /// The card's current target: the one picked for this host, else the
    /// selected one, else the first mounted.
    /// </summary>
    private static Mounted Current(List<Mounted> mounted, string host)
        => mounted.FirstOrDefault(m => StorageView.Picks.TryGetValue(host, out string p) && string.Equals(p, m.Unc, StringComparison.OrdinalIgnoreCase))
           ?? mounted.FirstOrDefault(m => string.Equals(StorageView.Selected, m.Unc, StringComparison.OrdinalIgnoreCase))
           ?? mounted.FirstOrDefault();

    /// <summary>The key under which the card remembers whether it is folded.</summary>
    private static string FoldKey(string host) => ForDrives(host) ? "storage.drives" : "storage." + host;

    /// <summary>
    /// With a single card nothing is folded by default. With several, a card opens by default only
    /// when its host is the selected place's host, or the main NAS when nothing is selected or the
    /// selection yields no host.
    /// </summary>
    private static bool FoldedByDefault(AppState st, string host, bool multi)
        => multi && !NasSettings.SameHost(host, (StorageView.Selected is { } selected ? SharePaths.Split(selected)?.Item1 : null) ?? st.Settings.Nas.Host);

    /// <summary>
    /// The space figures the folded summary shows: for drives the fullest one,
    /// for a NAS the largest share.
    /// </summary>
    private static (long Total, long Free, string Label)? Space(string host, List<Mounted> mounted)
    {
        // Places whose total size is unknown (zero or less) are skipped; with none left the result
        // is null.
        IEnumerable<Mounted> known = mounted.Where(m => m.Look.Total > 0);
        // Drives are ranked by fraction used: 100 GB free of 1000 GB is 0.90 used, 10 GB free of
        // 200 GB is 0.95 used, so the smaller drive is shown. Shares are ranked by total size.
        known = ForDrives(host)
            ? known.OrderByDescending(m => 1 - (double)m.Look.Free / m.Look.Total)
            : known.OrderByDescending(m => m.Look.Total);
        // The label names the drive for the Drives card and the host for a NAS card.
        return known.Select(m => ((long, long, string)?)((m.Look.Total, m.Look.Free, ForDrives(host) ? m.Label : host))).FirstOrDefault();
    }

    /// <summary>
    /// Everything <see cref="Build"/> renders, joined into one string, so the
    /// card's cache can tell whether a rebuild is needed before building.
    /// </summary>
    public static string Key(AppState st, string host, bool multi, Dictionary<string, StorageScan> scans)
    {
        // Rule: every value Build reads must also feed this key, or a change to it will not
        // trigger a rebuild. Text that ages, such as scan times, is left out because Build shows
        // it through Ui.Live with the clock.
        var mounted = MountedOn(st, host);
        StorageStatus storage = st.Agent?.Storage ?? new StorageStatus();
        Mounted cur = Current(mounted, host);
        // The parts are joined with '|'. Each scan adds its date ticks and byte total, and the
        // storage settings are serialized whole, so a new scan or any settings change alters the
        // key.
        return string.Join('|', host, multi,
            string.Join(",", mounted.Select(m => m.Label + "/" + m.Kind + "/" + m.Root)),
            Folds.IsClosed(FoldKey(host), FoldedByDefault(st, host, multi)), Mac.IsDark,
            string.Join(",", mounted.Select(m => scans.TryGetValue(m.Unc, out StorageScan s) ? $"{m.Unc}={s.Date.Ticks}/{s.Tree.Bytes}" : m.Unc)),
            cur?.Unc,
            JsonSerializer.Serialize(st.Settings.Storage),
            storage.ShownKey(),
            StorageView.ByType,
            cur is null ? "" : string.Join("/", StorageView.ZoomOf(cur.Unc)),
            string.Join(",", mounted.Select(ShownSpace)),
            // The message printed under the chips when a scan could not start.
            StorageView.Messages.GetValueOrDefault(host, ""),
            scans.Count,
            // Which places exist feeds the schedule line's summary.
            string.Join(",", Places(st)),
            // Whether the agent runs, and the forecast tile's wording.
            st.AgentRunning, cur is null ? "" : ForecastTile(cur).ToString());
    }

    /// <summary>The id a place's space is recorded under: a share's from its UNC path, a drive's is its key.</summary>
    private static string SpaceId(Mounted s)
        => StorageJob.IsDrive(s.Unc) ? s.Unc : SpaceHistory.ShareIdOf(s.Unc);

    /// <summary>
    /// The forecast tile's text, from the place's <see cref="SpaceForecast"/>,
    /// or a "learning" tile while there is none yet.
    /// </summary>
    private static (string Title, string Value, string Detail, SpaceTone Tone, string Why) ForecastTile(Mounted s)
    {
        // The tile's wording names the drive or the NAS by the place's key.
        string who = StorageJob.IsDrive(s.Unc) ? "the drive" : "the NAS";
        // SpaceId can be null for a share; the tile then falls back to the learning text instead
        // of a forecast.
        string id = SpaceId(s);
        SpaceForecast f = id is null
            ? null
            : SpaceForecasts.Shared.Forecast(id);
        // No forecast yet, or no id, gives the learning tile, whose wording mentions about 48
        // hours.
        return f is null
            ? SpaceForecast.LearningTile(who, "about 48 hours")
            : f.Tile(who);
    }

    /// <summary>
    /// Empty for an unknown size; otherwise free, total and percent used, e.g. 25 GB free of 100 GB
    /// ends in 75.
    /// </summary>
    private static string ShownSpace(Mounted m) => m.Look.Total <= 0 ? ""
        : $"{Words.Gb(m.Look.Free)}/{Words.Gb(m.Look.Total)}/{Math.Round(100 * (1 - (double)m.Look.Free / m.Look.Total))}";

    /// <summary>
    /// Build reads the same inputs as Key, in the same way, so a matching key means an identical
    /// card.
    /// </summary>
    public static Border Build(AppState st, string host, bool multi, Dictionary<string, StorageScan> scans, string clock)
    {
        var mounted = MountedOn(st, host);
        StorageStatus storage = st.Agent?.Storage ?? new StorageStatus();
        // The fold state comes from the same key and default that Key uses.
        bool closed = Folds.IsClosed(FoldKey(host), FoldedByDefault(st, host, multi));
        Mounted cur = Current(mounted, host);

        var column = new StackPanel { Spacing = 14 };
        // The header is always shown; the body below it only when the card is open.
        column.Children.Add(Header(host, multi, closed, mounted, scans, storage, cur, st, clock));
        if (!closed) {
            // Nothing mounted gives a hint in place of chips and results.
            if (mounted.Count == 0)
                column.Children.Add(Mac.Secondary(ForDrives(host)
                    ? "When a drive in the list above is mounted, you'll see what's using its space here."
                    : "Mount a share to see what's using its space.", "MacCallout", true));
            else if (cur is not null) {
                // The chips, Scan All and the switch appear only once a current place has been
                // chosen.
                column.Children.Add(Chips(host, mounted, cur, scans, st.Settings.Storage, storage));
                column.Children.Add(ScanSwitch(cur, st.Settings.Storage, storage));

                // scan stays null when this place has no stored scan.
                scans.TryGetValue(cur.Unc, out StorageScan scan);
                // The order matters: a place with scanning off shows OffView even while a scan of
                // it still runs, and a running scan hides an older result.
                if (st.Settings.Storage.IsOff(cur.Unc)) column.Children.Add(OffView(cur, scan, clock));
                else if (string.Equals(storage.Scanning, cur.Unc, StringComparison.OrdinalIgnoreCase)) column.Children.Add(ScanningView(cur, storage, clock));
                else if (scan is not null) column.Children.Add(Results(host, cur, scan, storage, mounted, clock));
                else column.Children.Add(NotScanned(host, cur, storage));

                // A message stays until ScanAsync or ScanAllAsync clears it; the NotRunning one is
                // hidden as soon as the agent is seen running.
                if (StorageView.Messages.GetValueOrDefault(host) is { Length: > 0 } note
                    && (note != NotRunning || !st.AgentRunning)) // the "not running" note is dropped once the agent runs again
                    column.Children.Add(Mac.Text(note, "MacCallout", Mac.ForText(Tone.Warn), true));

                // Shown only once there is something to schedule.
                if (scans.Count > 0) {
                    // The divider and schedule line depend on any place having a scan, not only
                    // places on this card.
                    column.Children.Add(Mac.Divider());
                    column.Children.Add(ScheduleLine(st, host, cur, scans, storage, clock));
                }
            }
        }
        // The automation id tells the Drives card from each host's card.
        var card = Mac.Card(column, 18);
        // Host names go into the id as they are.
        AutomationProperties.SetAutomationId(card, ForDrives(host) ? "Storage-drives" : "Storage-" + host);
        return card;
    }

    private static Grid Header(string host, bool multi, bool closed, List<Mounted> mounted, Dictionary<string, StorageScan> scans, StorageStatus storage, Mounted cur, AppState st, string clock)
    {
        // A transparent brush, unlike no brush, makes the empty parts of the header respond to
        // pointer input too.
        var g = new Grid { ColumnSpacing = 10, Background = new SolidColorBrush(Colors.Transparent) };
        // Six columns: icon, titles (taking the spare width), percent, bar, folder/type switch and
        // chevron.
        foreach (GridLength w in new[] { GridLength.Auto, new(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto })
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = w });
        // Places an element in a column, centred vertically, and adds it to the header grid.
        void at(FrameworkElement e, int column) { e.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(e, column); g.Children.Add(e); }

        at(Shapes.Pie(20, Mac.B("MacTeal")), 0);
        var titles = new StackPanel { Spacing = 1 };
        var choice = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // With several cards the title names the host so the cards can be told apart.
        choice.Children.Add(Mac.Text(multi ? "Storage · " + host : "Storage", "MacTitle3", null, false, FontWeights.SemiBold));
        // Marks the main NAS only when there is more than one card to tell it from.
        if (multi && NasSettings.SameHost(host, st.Settings.Nas.Host)) {
            TextBlock main = Mac.Secondary("main NAS", "MacCaption", false);
            main.VerticalAlignment = VerticalAlignment.Bottom;
            main.Margin = new Thickness(0, 0, 0, 2);
            choice.Children.Add(main);
        }
        titles.Children.Add(choice);
        // A folded card shows a live summary instead of the description.
        TextBlock sub = closed
            ? Ui.Live(clock, Mac.Secondary("", "MacCallout", false), () => Summary(host, mounted, scans, storage))
            : Mac.Secondary("What's using the space on each " + Noun(host) + ", by folder or kind of file", "MacCallout", false);
        // Trimmed with an ellipsis so a long summary does not widen the header.
        sub.TextTrimming = TextTrimming.CharacterEllipsis;
        AutomationProperties.SetAutomationId(sub, "StorageSubtitle-" + host);
        titles.Children.Add(sub);
        at(titles, 1);
        // Both the titles and the chevron fold the card when clicked.
        Mac.Foldable(titles, FoldKey(host), closed);

        // Only a folded card shows the fill bar, and only when Space found a place with a known
        // size.
        if (closed && Space(host, mounted) is (var total, var free, var whichDisk) && total > 0) {
            // For example, 40 GB free of 500 GB gives used = 0.92, shown as "92% full".
            double used = 1 - (double)free / total;
            TextBlock pct = Mac.Secondary($"{(int)Math.Round(used * 100)}% full", "MacCaption", false);
            at(pct, 2);
            var bar = new Grid { Width = 90, Height = 6, CornerRadius = new CornerRadius(3), Background = Mac.Wash(0.10) };
            // The fill is 90 × used wide, never under 4, so an almost empty place still shows a
            // sliver; past 90% used it turns red.
            bar.Children.Add(new Border { Width = Math.Max(4, 90 * used), HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(3),
                Background = used > 0.9 ? Mac.ToneBrush(Tone.Bad) : Mac.B("MacTeal") });
            // The tooltip adds "the fullest drive" only on the Drives card with more than one
            // drive, where Space picked the fullest.
            ToolTipService.SetToolTip(bar, $"{(int)Math.Round(used * 100)}% of {Words.Gb(total)} used on {whichDisk}{(ForDrives(host) && mounted.Count > 1 ? ", the fullest drive" : "")}");
            at(bar, 3);
        }
        // The folder / file type switch, once the current target has a scan.
        if (!closed && cur is not null && scans.ContainsKey(cur.Unc))
        {
            // Index 1 means File Types; the choice is posted through Later rather than applied
            // inside the click.
            Border scope = Mac.Segmented([("Folders", ""), ("File Types", "")], StorageView.ByType ? 1 : 0,
                i => Later(() => StorageView.SetByType(i == 1)), 170, "StorageBy");
            ToolTipService.SetToolTip(scope, "Break the " + Noun(host) + " down by folder, or by kind of file (photos, videos, documents…)");
            at(scope, 4);
        }
        FontIcon chevron = Mac.Chevron(closed);
        var fold = new Border
        {
            Child = chevron,
            Padding = new Thickness(6, 4, 2, 4),
            Background = new SolidColorBrush(Colors.Transparent),
        };
        // The chevron toggles the same fold key as the titles.
        Mac.Foldable(fold, FoldKey(host), closed);
        at(fold, 5);
        return g;
    }

    /// <summary>A card's summary line: how many places are mounted, how much was scanned, what is free and when it was scanned.</summary>
    private static string Summary(string host, List<Mounted> mounted, Dictionary<string, StorageScan> scans, StorageStatus storage)
    {
        // Nothing mounted gives a one-line notice with the plural noun.
        if (mounted.Count == 0) return "No " + Noun(host) + "s mounted";
        // Pairs each scanned mounted place with its stored scan.
        var scanned = mounted.Where(m => scans.ContainsKey(m.Unc)).Select(m => (m.Unc, scans[m.Unc])).ToList();
        // A scan of a folder inside another scanned place would be counted twice,
        // so only the outermost scans are added up.
        var summed = scanned.Where(a => !scanned.Any(b => !string.Equals(b.Item1, a.Item1, StringComparison.OrdinalIgnoreCase) && a.Item1.StartsWith(b.Item1.TrimEnd('\\') + '\\', StringComparison.OrdinalIgnoreCase))).ToList();
        // For example, scans of \\nas\media (800 GB) and \\nas\media\Photos (200 GB) add up to 800
        // GB, because the inner scan is skipped.
        var line = $"{mounted.Count} {Noun(host)}{(mounted.Count == 1 ? "" : "s")}";
        if (summed.Count > 0) line += " · " + Words.Gb(summed.Sum(x => x.Item2.Tree.Bytes)) + " scanned";
        // Free space is named for a NAS, or for a single drive; with several drives Space picks
        // only the fullest, so no single free figure is shown.
        if (Space(host, mounted) is (var total, var free, _) && (!ForDrives(host) || mounted.Count == 1)) line += " · " + Words.Gb(free) + " free";
        // The age shown is that of the newest scan among the mounted places.
        if (scanned.Count > 0) line += " · scanned " + Words.AgoLong(scanned.Max(x => x.Item2.Date));
        // A running scan of one of this card's places is put first in the line.
        if (storage.Scanning is { } busy && mounted.FirstOrDefault(m => string.Equals(m.Unc, busy, StringComparison.OrdinalIgnoreCase)) is { } cur)
            line = "Scanning " + cur.Label + "… · " + line;
        return line;
    }

    /// <summary>
    /// A chip's name: a drive's label, or a share's last folder; where two
    /// shares end in the same folder, the one above it is kept too.
    /// </summary>
    private static string ShortName(Mounted s, List<Mounted> all)
    {
        // Drive labels are shown whole.
        if (StorageJob.IsDrive(s.Unc)) return s.Label;
        var parts = s.Label.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return s.Label;
        string last = parts[^1];
        // Another place clashes when its label ends in the same folder name; the places are
        // compared by key, ordinal.
        bool clash = all.Any(o => o.Unc != s.Unc && o.Label.Split('\\', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() == last);
        // Labels "media\Photos" and "backup\Photos" both end in Photos, so both keep two parts; a
        // one-part label keeps its single name even when it clashes.
        return clash && parts.Length > 1 ? string.Join('\\', parts[^2..]) : last;
    }


    /// <summary>
    /// What a chip adds after its status: a drive's kind, and for a share the
    /// folder above the part its name shows.
    /// </summary>
    private static string WhereIs(Mounted s, List<Mounted> all)
    {
        // For a drive the chip shows its kind, such as the one set in DrivesMounted.
        if (StorageJob.IsDrive(s.Unc)) return s.Kind;
        var parts = s.Label.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // The number of parts the chip name already shows, one or two.
        int showing = ShortName(s, all).Split('\\').Length;
        // The folder just above the shown part: "vol1\media\Photos" with no clash gives "media",
        // with a clash gives "vol1"; a label with nothing above gives "".
        return parts.Length <= showing ? "" : parts[parts.Length - showing - 1];
    }

    /// <summary>A chip's status word: off, scanning, not scanned, or the scanned size.</summary>
    private static string ChipStatus(Mounted s, Dictionary<string, StorageScan> scans, StorageSettings settings, StorageStatus storage)
    {
        // An off place reads "Scanning off" even while a scan of it still runs, matching Build's
        // view order.
        if (settings.IsOff(s.Unc)) return "Scanning off";
        // A quick scan reads as a rescan.
        if (string.Equals(storage.Scanning, s.Unc, StringComparison.OrdinalIgnoreCase)) return storage.Quick ? "Rescanning…" : "Scanning…";
        return scans.TryGetValue(s.Unc, out StorageScan last) ? Words.Gb(last.Tree.Bytes) : "Not scanned";
    }

    private static Grid Chips(string host, List<Mounted> mounted, Mounted cur, Dictionary<string, StorageScan> scans, StorageSettings settings, StorageStatus storage)
    {
        // Horizontal padding of 1 on each side of the chip row.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Padding = new Thickness(1, 0, 1, 0) };
        // The chip of the current place, kept so it can be scrolled into view.
        Button chosen = null;
        foreach (Mounted s in mounted)
        {
            // Places are compared by key, ordinal, to mark the current one.
            Button chip = Chip(host, s, s.Unc == cur.Unc, mounted, scans, settings, storage);
            if (s.Unc == cur.Unc) chosen = chip;
            row.Children.Add(chip);
        }

        // The chips scroll sideways with a hidden scrollbar; arrows at the ends
        // scroll them and show where the row stops.
        var scroll = new ScrollViewer
        {
            Content = row,
            HorizontalScrollMode = ScrollMode.Enabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        // Scrolls by an offset, never below zero.
        void step(double by) => scroll.ChangeView(Math.Max(0, scroll.HorizontalOffset + by), null, null);
        // A step of 168 is one chip's width of 160 plus the row's spacing of 8.
        Button left = Arrow("\uE76B", "Scroll left", () => step(-168));
        Button right = Arrow("\uE76C", "Scroll right", () => step(168));
        void edges()
        {
            // One pixel of slack keeps an arrow from flickering on at a rounding error at either
            // end.
            left.IsEnabled = scroll.HorizontalOffset > 1;
            right.IsEnabled = scroll.HorizontalOffset < scroll.ScrollableWidth - 1;
        }
        // The arrows are re-checked after every scroll and every resize, since both move the row's
        // ends.
        scroll.ViewChanged += (_, _) => edges();
        scroll.SizeChanged += (_, _) => edges();
        // Center the chosen chip once the row is laid out.
        scroll.Loaded += (_, _) =>
        {
            // Centres the chosen chip: at x = 336 in a viewport of 400 with width 160, the offset
            // is 336 − 120 = 216; chips near the start clamp to 0.
            if (chosen is not null) scroll.ChangeView(Math.Max(0, chosen.TransformToVisual(row).TransformPoint(new()).X
                - (scroll.ViewportWidth - chosen.ActualWidth) / 2), null, null, disableAnimation: true);
            // The arrows start disabled and are set here once the first layout is done.
            edges();
        };

        var block = new Grid { ColumnSpacing = 6 };
        block.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // left scroll arrow
        block.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        block.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // right scroll arrow
        block.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // all shares
        block.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // scan all
        block.Children.Add(left);
        Grid.SetColumn(scroll, 1);
        block.Children.Add(scroll);
        Grid.SetColumn(right, 2);
        block.Children.Add(right);
        // The menu of every place sits beside the arrows, outside the scrolling area.
        var all = AllShares(host, mounted, cur, scans, settings, storage);
        all.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(all, 3);
        block.Children.Add(all);
        // Scan All takes the last column; during a Scan All run it is replaced by progress and
        // Stop.
        FrameworkElement scanAll = ScanAll(host, mounted, settings, storage);
        scanAll.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(scanAll, 4);
        block.Children.Add(scanAll);
        return block;
    }

    /// <summary>
    /// Scans every connected place that has scanning on, one after another,
    /// over a single request; while such a run goes, its progress and a Stop
    /// button instead.
    /// </summary>
    private static FrameworkElement ScanAll(string host, List<Mounted> mounted, StorageSettings settings, StorageStatus storage)
    {
        // Same word choice as Noun, kept local for the tooltips.
        string what = ForDrives(host) ? "drive" : "share";
        // Places with scanning off are left out of the run; this list is fixed when the card is
        // built.
        List<Mounted> todo = mounted.Where(x => !settings.IsOff(x.Unc)).ToList();

        // A Scan All that is running shows how far it got, as the agent reports it.
        if (storage.AllTotal > 0 && mounted.FirstOrDefault(x => string.Equals(x.Unc, storage.Scanning, StringComparison.OrdinalIgnoreCase)) is { } current)
        {
            // This branch needs a Scan All run (AllTotal above zero) whose current place is on
            // this card; otherwise the button is shown.
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            MacSpinner spinner = Mac.Spinner(14);
            spinner.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(spinner);
            // With 5 places in the run and 3 still after the current one, this reads "2 of 5".
            TextBlock left = Mac.Secondary($"{storage.AllTotal - storage.AllLeft} of {storage.AllTotal}", "MacCallout", false);
            left.VerticalAlignment = VerticalAlignment.Center;
            Typography.SetNumeralAlignment(left, FontNumeralAlignment.Tabular);
            ToolTipService.SetToolTip(left, $"Scan All: scanning {current.Label}, {storage.AllLeft} more after it");
            AutomationProperties.SetAutomationId(left, "StorageScanAllCount");
            row.Children.Add(left);
            // Stop sends storage-cancel with no argument, unlike the "one|" and "all|" forms used
            // elsewhere.
            Button stop = Mac.Button("Stop", () => _ = AppState.SendAsync("storage-cancel", null), "MacButton", true, "Stop Scan All. Each " + what + " keeps its last scan; the one being scanned now isn't changed.");
            stop.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetAutomationId(stop, "StorageStopAll");
            row.Children.Add(stop);
            return row;
        }

        // Scan All is disabled while any scan runs, or when every place here has scanning off.
        bool busy = Busy(storage);
        Button button = null;
        string tip = busy ? "Wait for the scan that's running to finish"
            : todo.Count == 0 ? "Scanning is off for every " + what + " here"
            : $"Scan all {todo.Count} {what}{(todo.Count == 1 ? "" : "s")} here, one after another. One scanned in the last week is rescanned quickly: only folders that changed are read again.";
        // The lambda captures button, which is assigned before any click can run it.
        button = Mac.Button("Scan All", () => {
            // The button is disabled at once, so a second click cannot send another request before
            // the refresh rebuilds the card.
            button.IsEnabled = false;
            // Sends the list taken when the card was built.
            _ = ScanAllAsync(host, todo);
        }, "MacButton", !busy && todo.Count > 0, tip);
        AutomationProperties.SetAutomationId(button, "StorageScanAll");
        return button;
    }

    /// <summary>Whether a scan is already running on the agent: one scan at a time.</summary>
    private static bool Busy(StorageStatus storage) =>
        storage.Scanning != null || storage.AllTotal > 0;

    /// <summary>
    /// Starts a Scan All over the given places and records the outcome for the card.
    /// </summary>
    private static async Task ScanAllAsync(string host, List<Mounted> todo)
    {
        // An old message is cleared before the new attempt.
        StorageView.Messages.Remove(host);
        // The places are sent as one request, one path per line.
        AgentReply reply = await AppState.SendAsync("storage-scan-all", string.Join("\n", todo.Select(x => x.Unc)));
        // A refusal shows the agent's message or a fallback, no reply means the agent isn't
        // running, and success stores an empty message.
        StorageView.Say(host, reply is { Ok: false } ? reply.Message ?? "Scan All couldn't start." : reply is null ? NotRunning : "");
        // Waits briefly so the refresh can pick up the agent's scanning mark instead of waiting
        // for the next poll.
        await Task.Delay(400);
        AppState.Current.Refresh();
    }

    private static Button Arrow(string glyph, string tip, System.Action click)
    {
        var b = new Button { Style = Ui.StyleOf("MacPlainButton"), Content = Mac.Icon(glyph, 12), Width = 22, Height = 42,
            Padding = new Thickness(0), IsEnabled = false };
        ToolTipService.SetToolTip(b, tip);
        // The tooltip text doubles as the name that screen readers announce.
        AutomationProperties.SetName(b, tip);
        // The click runs its action directly; scrolling needs no deferral.
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Whether a chip's status plus where the place lives fit in the room the
    /// chip's labels have.
    /// </summary>
    internal static bool ChipPlaceFits(double wide, double room) => wide <= room + .5;

    /// <summary>One chip: the place's name, its status and, where there is room, where it lives.</summary>
    private static Button Chip(string host, Mounted s, bool on, List<Mounted> mounted, Dictionary<string, StorageScan> scans, StorageSettings settings, StorageStatus storage)
    {
        // An icon column and a label column that takes the rest of the chip's 160 width.
        var block = new Grid { ColumnSpacing = 8 };
        block.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        block.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The current place's icon is drawn in the accent colour.
        block.Children.Add(Shapes.Drive(14.6, on ? Mac.B("MacAccent") : Mac.B("MacSecondaryText"), true));
        var labels = new StackPanel { Spacing = 1 };
        // The name line is limited to one line.
        labels.Children.Add(Mac.PathLines(ShortName(s, mounted), "MacCallout", null, "", "", "", 1, false, null, FontWeights.Medium));
        var line = new TextBlock { FontSize = 11, Foreground = Mac.B("MacSecondaryText") };
        // The status comes first so it always shows; the place is appended after it.
        line.Inlines.Add(new Run { Text = ChipStatus(s, scans, settings, storage) });
        string where = WhereIs(s, mounted);
        // Chips with nothing to add after the status skip the fitting logic entirely.
        if (where.Length > 0)
        {
            var after = new Run { Text = " · " + where, Foreground = Mac.B("MacTertiaryText") };
            // The place starts out shown and stays until the first size change finds it doesn't
            // fit.
            line.Inlines.Add(after);
            // The place is shown only while the whole line fits the chip.
            var probe = new TextBlock { FontSize = 11, Text = ChipStatus(s, scans, settings, storage) + " · " + where };
            // An unattached TextBlock with the full line is measured without limits and compared
            // with the labels' width, with half a point of slack.
            labels.SizeChanged += (_, e) =>
            {
                probe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                bool fits = ChipPlaceFits(probe.DesiredSize.Width, e.NewSize.Width);
                // The inlines change only when the fit changes, so repeated size events leave the
                // line alone.
                if (fits != line.Inlines.Contains(after))
                {
                    if (fits) line.Inlines.Add(after); else line.Inlines.Remove(after);
                }
            };
        }
        labels.Children.Add(line);
        Grid.SetColumn(labels, 1);
        block.Children.Add(labels);

        // One accent colour gives both the current chip's fill (16%) and its border (50%).
        Color tint = Mac.C("MacAccent");
        var b = new Button
        {
            Style = Ui.StyleOf("MacPlainButton"),
            Content = block,
            Width = 160,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(10, 6, 10, 6),
            CornerRadius = new CornerRadius(8),
            Background = on ? Mac.Tint(tint, 0.16) : Mac.Wash(0.05),
            BorderBrush = on ? Mac.Tint(tint, 0.5) : new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(1),
        };
        // A drive's tooltip adds its kind, e.g. a label and kind in brackets; a share's shows its
        // UNC path.
        string who = StorageJob.IsDrive(s.Unc) && where.Length > 0 ? s.FullName + " (" + where + ")" : s.FullName;
        // Worked out again each time the tooltip opens, so the "scanned … ago" part is current.
        string ChipTip() => settings.IsOff(s.Unc) ? who + ": scanning is off"
            : scans.TryGetValue(s.Unc, out StorageScan last) ? $"{who}: {Words.Gb(last.Tree.Bytes)} in {last.Tree.Files:N0} files, scanned {Words.AgoLong(last.Date)}"
            : who + " hasn't been scanned yet";
        var tip = new ToolTip { Content = ChipTip() };
        tip.Opened += (_, _) => tip.Content = ChipTip();
        ToolTipService.SetToolTip(b, tip);
        // Screen readers hear the label, the status and "(shown)" for the current chip.
        AutomationProperties.SetName(b, s.Label + ": " + ChipStatus(s, scans, settings, storage) + (on ? " (shown)" : ""));
        AutomationProperties.SetAutomationId(b, "StorageChip-" + s.Label);
        // Selecting is posted through Later; StorageView keeps the pick for this host, which
        // Current reads.
        b.Click += (_, _) => Later(() => StorageView.Select(s.Unc, host));
        return b;
    }

    private static Button AllShares(string host, List<Mounted> mounted, Mounted cur,
        Dictionary<string, StorageScan> scans, StorageSettings settings, StorageStatus storage)
    {
        // Scanned first, biggest at the top; the rest follow in natural order.
        var ordered = mounted
            .OrderByDescending(m => scans.TryGetValue(m.Unc, out StorageScan s) ? s.Tree.Bytes : -1)
            .ThenBy(m => m.Label, NaturalOrder.Instance).ToList();
        // Unscanned places sort as −1, so even a scanned place holding 0 bytes comes before them;
        // ties are broken by natural order of the label.
        var menu = Mac.Menu();
        foreach (Mounted s in ordered)
        {
            // Each item shows the label and the status word, with a check on the current place.
            menu.Items.Add(Mac.Check(s.Label + "  —  " + ChipStatus(s, scans, settings, storage),
                s.Unc == cur.Unc, () => Later(() => StorageView.Select(s.Unc, host))));
        }
        // The button and tooltip text change between drives and shares.
        return Mac.MenuWords(ForDrives(host) ? "All Drives" : "All Shares", menu, ForDrives(host) ? "Jump to any mounted drive, largest first" : "Jump to any mounted share, largest first");
    }

    /// <summary>
    /// The switch that turns scanning on or off for the current place.
    /// </summary>
    private static Grid ScanSwitch(Mounted s, StorageSettings settings, StorageStatus storage)
    {
        // A place counts as on unless it is in the settings' off list.
        bool on = !settings.IsOff(s.Unc);
        var sw = new MacSwitch(on, true) { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };
        string what = NounOf(s);
        // One tooltip serves both the switch and its title.
        string tip = "Turn off to never read this " + what + ", by hand or on schedule. Its last scan is kept.";
        ToolTipService.SetToolTip(sw, tip);
        AutomationProperties.SetName(sw, "Scan " + s.Label);
        AutomationProperties.SetAutomationId(sw, "StorageScanSwitch");
        sw.Toggled += (_, _) =>
        {
            // The switch's state is read now, at toggle time, and that value is carried into the
            // posted action.
            bool want = sw.IsOn;
            // The settings change is posted through Later and runs as a fire-and-forget task.
            Later(() => _ = SetScanningAsync(s.Unc, want, storage));
        };

        var block = new Grid { ColumnSpacing = 8 };
        block.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        block.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The title names the place so the switch's purpose is clear beside it.
        TextBlock title = Mac.Text("Scan " + s.Label, "MacCallout");
        title.VerticalAlignment = VerticalAlignment.Center;
        ToolTipService.SetToolTip(title, tip);
        block.Children.Add(title);
        Grid.SetColumn(sw, 1);
        block.Children.Add(sw);
        return block;
    }

    private static async Task SetScanningAsync(string unc, bool on, StorageStatus storage)
    {
        // Any entry for the place is removed ignoring case before one is added, so turning it off
        // twice leaves one entry and turning it on removes all of them.
        await AppState.Current.ChangeAsync(settings =>
        {
            settings.Storage.Off.RemoveAll(x => string.Equals(x, unc, StringComparison.OrdinalIgnoreCase));
            if (!on) settings.Storage.Off.Add(unc);
        });
        // A scan is cancelled only when the status the card was built with shows this place
        // scanning; "one|" names the single place to stop.
        if (!on && string.Equals(storage.Scanning, unc, StringComparison.OrdinalIgnoreCase))
            await AppState.SendAsync("storage-cancel", "one|" + unc);
        // Every switch change is written to the app log with the place's path.
        Log.Write("app", "Storage: scanning " + (on ? "on" : "off") + " for " + unc);
    }

    /// <summary>A notice's panel: a quiet translucent box with 12 points of room.</summary>
    private static Border Box(UIElement child) => new()
    {
        Child = child, Padding = new Thickness(12), CornerRadius = new CornerRadius(10),
        Background = Mac.Wash(0.04),
    };

    /// <summary>A place that is connected but excluded from scanning.</summary>
    private static Border OffView(Mounted s, StorageScan scan, string clock)
    {
        // The title states the place is off; the live line below keeps the kept scan's age
        // current.
        var col = new StackPanel { Spacing = 4, Children =
        {
            Mac.Text("Scanning is off for " + s.Label, "MacCallout", null, false, FontWeights.Medium),
            // Live, so the age of the kept scan stays current.
            Ui.Live(clock, Mac.Secondary("", "MacCaption", true), () => "NAS Sync won't read this " + NounOf(s) + ", by hand or on schedule."
                + (scan is null ? "" : " Its last scan, from " + Words.AgoLong(scan.Date) + ", is kept for when you turn scanning back on.")),
        } };
        // The notice sits in the shared translucent panel.
        return Box(col);
    }

    private static Border ScanningView(Mounted s, StorageStatus storage, string clock)
    {
        // The progress reads the agent's latest status while it still scans this
        // place, else the status the card was built with.
        StorageStatus now() => AppState.Current.Agent?.Storage is { } a && string.Equals(a.Scanning, s.Unc, StringComparison.OrdinalIgnoreCase) ? a : storage;
        // Three columns: spinner, progress text taking the spare width, and the Skip or Cancel
        // button.
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        MacSpinner spinner = Mac.Spinner(16);
        spinner.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(spinner);

        var words = new StackPanel { Spacing = 2 };
        // The progress line is live, reading now() each clock tick, so it advances without a
        // rebuild.
        TextBlock header = Ui.Live(clock, Mac.Text("", "MacCallout", null, false, FontWeights.Medium), () => now().Progress(s.Label));
        Typography.SetNumeralAlignment(header, FontNumeralAlignment.Tabular);
        AutomationProperties.SetAutomationId(header, "StorageProgress");
        words.Children.Add(header);
        // The folder being read is fitted to the width by cutting the folder path, not trimmed at
        // its end.
        Border folder = Mac.Fitted(clock, () => now().FolderLine(), "MacCaption", Mac.Cut.Folder, Mac.B("MacSecondaryText"));
        AutomationProperties.SetAutomationId(folder, "StorageFolder");
        words.Children.Add(folder);
        Grid.SetColumn(words, 1);
        grid.Children.Add(words);

        // During a Scan All with places still after this one the button skips; otherwise it
        // cancels.
        bool more = storage.AllTotal > 0 && storage.AllLeft > 0;
        // Skip sends "one|" to stop only this place and go on to the next; Cancel sends "all|".
        Button button = more
            ? Mac.Button("Skip", () => AppState.SendAsync("storage-cancel", "one|" + s.Unc), "MacButton", true, "Stop scanning " + s.Label + " and go on to the next. Its last scan is kept.")
            : Mac.Button("Cancel", () => AppState.SendAsync("storage-cancel", "all|" + s.Unc), "MacButton", true);
        button.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(button, more ? "StorageSkip" : "StorageCancel");
        Grid.SetColumn(button, 2);
        grid.Children.Add(button);
        return Box(grid);
    }

    /// <summary>
    /// Shown for a place that is on, not scanning and has no stored scan.
    /// </summary>
    private static Border NotScanned(string host, Mounted s, StorageStatus storage)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var words = new StackPanel { Spacing = 4 };
        words.Children.Add(Mac.Text(s.Label + " hasn't been scanned yet", "MacCallout", null, false, FontWeights.Medium));
        // A scan that could not start shows its reason here instead of the explanation.
        string failed = storage.Failed.GetValueOrDefault(s.Unc);
        // The agent's recorded failure for this place, when present, replaces the explanation, in
        // warning colour.
        words.Children.Add(failed is null
            ? Mac.Secondary($"Scanning reads every folder on the {NounOf(s)} once to add up its sizes. Nothing is changed. A large {NounOf(s)} can take a few minutes; you can keep using NAS Sync meanwhile.", "MacCaption", true)
            : Mac.Text(failed, "MacCaption", Mac.ForText(Tone.Warn), true));
        grid.Children.Add(words);

        // The Scan button is disabled while any scan or Scan All runs.
        bool busy = Busy(storage);
        // The first scan is requested in the quick form, as ScanAsync with full set to false.
        Button scan = Mac.Button("Scan " + s.Label, () => _ = ScanAsync(host, s.Unc, false), "MacProminentButton", !busy,
            busy ? "Wait for the scan that's running to finish" : "Add up what's on this " + NounOf(s));
        scan.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(scan, "StorageScan");
        Grid.SetColumn(scan, 1);
        grid.Children.Add(scan);
        return Box(grid);
    }

    /// <summary>
    /// Requests one scan of one place, full or quick, and records the outcome for the card.
    /// </summary>
    private static async Task ScanAsync(string host, string unc, bool full)
    {
        // An old message is cleared before the new attempt.
        StorageView.Messages.Remove(host);
        // The request is "full|" or "quick|" followed by the place's key.
        AgentReply reply = await AppState.SendAsync("storage-scan", (full ? "full|" : "quick|") + unc);
        // As in ScanAllAsync: the agent's reason or a fallback on refusal, NotRunning on no reply,
        // empty on success.
        StorageView.Say(host, reply is { Ok: false } ? reply.Message ?? "The scan couldn't start." : reply is null ? NotRunning : "");
        // Pick up the agent's "scanning" mark instead of waiting for the next poll.
        await Task.Delay(400);
        AppState.Current.Refresh();
    }

    private static StackPanel Results(string host, Mounted s, StorageScan scan, StorageStatus storage, List<Mounted> mounted, string clock)
    {
        // Read once so the chart, the legend and the colours all use the same view.
        bool byType = StorageView.ByType;
        // The file-type view uses the scan's separate Types tree; the byte, file and folder totals
        // always come from the folder tree.
        StorageNode tree = byType ? scan.Types : scan.Tree;
        string[] zoom = StorageView.ZoomOf(s.Unc);
        // A zoom path that the tree doesn't have, such as a folder gone since the last scan, falls
        // back to the whole tree.
        StorageNode focus = tree.Find(zoom) ?? tree;
        // Resetting the zoom keeps the crumbs and the chart's back-out in line with the fallback.
        if (focus == tree) zoom = [];

        var col = new StackPanel { Spacing = 12 };
        var stats = new Grid { ColumnSpacing = 10 };
        var cells = new List<Border>
        {
            Stat("Used by files", Words.Gb(scan.Tree.Bytes), "on " + s.Label, Mac.C("MacTeal"), "StorageUsed"),
            Stat("Files", scan.Tree.Files.ToString("N0"),
                scan.Tree.Files > 0 ? "average " + Words.Gb(scan.Tree.Bytes / scan.Tree.Files) : " "),
            Stat("Folders", scan.Folders.ToString("N0"), scan.Unreadable > 0 ? $"{scan.Unreadable:N0} couldn't be read" : "all read"),
        };
        // The free cell appears only when the size is known and turns red under 10% free: 40 GB of
        // 500 GB is 0.08.
        if (s.Look.Total > 0) cells.Add(Stat(StorageJob.IsDrive(s.Unc) ? "Free on the drive" : "Free on the NAS",
            Words.Gb(s.Look.Free), "of " + Words.Gb(s.Look.Total),
            (double)s.Look.Free / s.Look.Total is < 0.10 ? Mac.C("MacRed") : null));
        // When the place will be full, as forecast from its recorded space.
        if (s.Look.Total > 0)
        {
            // The forecast tile needs a known size too; its reason text goes to both the tooltip
            // and help text.
            var (title, value, detail, tone, why) = ForecastTile(s);
            // Warn maps to orange, Bad to red, and any other tone to the default colour.
            var fitted = Stat(title, value, detail, tone switch { SpaceTone.Warn => Mac.C("MacOrange"), SpaceTone.Bad => Mac.C("MacRed"), _ => null }, "StorageForecast");
            ToolTipService.SetToolTip(fitted, why);
            AutomationProperties.SetHelpText(fitted, why);
            cells.Add(fitted);
        }
        // Each cell gets an equal star column, so four or five cells share the width evenly.
        for (int i = 0; i < cells.Count; i++)
        {
            stats.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(cells[i], i);
            stats.Children.Add(cells[i]);
        }
        col.Children.Add(stats);

        // The path from the place itself to the folder zoomed into. Each segment
        // before the last is a link back.
        var crumbs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        // Not zoomed: the root is plain text, as there is nowhere to go back to.
        if (zoom.Length == 0) crumbs.Children.Add(Mac.Secondary(s.Label, "MacCallout", false));
        else
        {
            // The root crumb clears the zoom.
            crumbs.Children.Add(Crumb(s.Label, () => StorageView.Zoom(s.Unc, []), true));
            for (int i = 0; i < zoom.Length; i++)
            {
                crumbs.Children.Add(Mac.Icon("\uE76C", 8, Mac.B("MacTertiaryText")));
                // A copy per segment, so each crumb's lambda keeps its own path rather than
                // sharing the loop's changing i.
                string[] upTo = zoom[..(i + 1)];
                // The last crumb, the folder already shown, is disabled.
                crumbs.Children.Add(Crumb(zoom[i], () => StorageView.Zoom(s.Unc, upTo), i < zoom.Length - 1));
            }
        }
        col.Children.Add(crumbs);

        // One hover, shared by the chart and the legend.
        var hover = new SunburstHover();
        // The chart column is fixed at HoverWidth, and the Sunburst and hover line are given the
        // same width.
        var chart = new StackPanel { Spacing = 8, Width = HoverWidth };
        // By type, every slice takes its top-level kind's colour (the first zoom name, else its
        // own name); by folder, the palette repeats by index.
        chart.Children.Add(new Sunburst(focus, (name, i) => byType
                ? StorageColors.Rgb(FileKinds.ColorOf(zoom.FirstOrDefault() ?? name))
                : StorageColors.Palette[i % StorageColors.Palette.Length], zoom.Length > 0, hover,
            p => Later(() => StorageView.Zoom(s.Unc, [.. zoom, .. p])),
            () => Later(() => StorageView.Zoom(s.Unc, zoom[..^1])), HoverWidth));
        // The hover line's percentages are of the whole scan, not of the zoomed folder.
        chart.Children.Add(HoverLine(hover, focus, scan.Tree.Bytes, zoom.Length > 0, NounOf(s)));
        // BesideOrUnder holds the chart and the legend.
        var split = new BesideOrUnder { Children = { chart } };
        // The legend uses the same colour rule as the chart, so rows match their slices.
        split.Children.Add(Legend(s, focus, (name, i) => byType
                ? StorageColors.Rgb(FileKinds.ColorOf(zoom.FirstOrDefault() ?? name))
                : StorageColors.Palette[i % StorageColors.Palette.Length], scan.Tree.Bytes, scan.Tree, zoom, hover, byType));
        col.Children.Add(split);

        // The changes list is shown only when the scan carries growth figures.
        if (scan.Growth is { } changes) col.Children.Add(Changes(s, changes, scan.Tree));

        // The footer is live so its age text keeps up with the clock.
        TextBlock footer = Ui.Live(clock, Mac.Secondary("", "MacCaption", false), () => Footer(scan));
        string failed = storage.Failed.GetValueOrDefault(s.Unc);
        // A failure from a later scan attempt is shown beside the kept results.
        col.Children.Add(Mac.Spread(footer, failed is null ? new Border() : Mac.Text(failed, "MacCaption", Mac.ForText(Tone.Warn), false)));
        return col;
    }

    private static Button Crumb(string text, System.Action go, bool enabled)
    {
        // A link-style button; a disabled one marks the current crumb.
        var b = new Button { Style = Ui.StyleOf("MacLinkButton"), Content = text, FontSize = 13, IsEnabled = enabled };
        // Zoom changes are posted through Later like every other click.
        b.Click += (_, _) => Later(go);
        return b;
    }

    private static Border Stat(string title, string value, string detail, Color? tint = null, string id = null)
    {
        var col = new StackPanel { Spacing = 2 };
        // Title and detail may shrink to 85%, the figure to 70%, so narrow cells keep one line.
        col.Children.Add(new ShrinkToFit(Mac.Secondary(title, "MacCaption", false), .85));
        TextBlock figure = Mac.Text(value, "MacTitle3", tint is { } t ? Mac.ForText(t) : null, false, FontWeights.SemiBold);
        // Tabular digits stop numbers from shifting as they change.
        Typography.SetNumeralAlignment(figure, FontNumeralAlignment.Tabular);
        if (id != null) AutomationProperties.SetAutomationId(figure, id);
        // The figure alone carries the automation id when one is given.
        col.Children.Add(new ShrinkToFit(figure, .7));
        TextBlock sub = Mac.Secondary(detail, "MacCaption", false);
        Mac.Size(sub, 11);
        col.Children.Add(new ShrinkToFit(sub, .85));
        return new Border { Child = col, Padding = new Thickness(10), CornerRadius = new CornerRadius(8),
            Background = Mac.Wash(0.04) };
    }

    /// <summary>
    /// The time a change is measured from: the time of day when it was today,
    /// else the date, in the current culture.
    /// </summary>
    internal static string SinceText(DateTime utc)
    {
        // For example, a change today shows only a time; earlier this year "Mar 4"; in another
        // year "Mar 4, 2023" style, in the current culture's month names.
        DateTime local = utc.ToLocalTime(), now = DateTime.Now;
        CultureInfo culture = CultureInfo.CurrentCulture;
        return local.Date == now.Date ? local.ToString("t", culture) : local.ToString(local.Year == now.Year ? "MMM d" : "MMM d, yyyy", culture);
    }

    /// <summary>
    /// What changed since the last scan: a total, then a row per folder that
    /// grew or shrank, with a bar scaled to the largest change.
    /// </summary>
    private static Border Changes(Mounted s, StorageGrowth g, StorageNode tree)
    {
        var col = new StackPanel { Spacing = 2 };
        string since = SinceText(g.Since);
        // The largest absolute change, at least 1, so bar fractions never divide by zero.
        double biggest = Math.Max(g.Folders.Count > 0 ? g.Folders.Max(f => Math.Abs(f.Change)) : 0, 1);

        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 4) };
        var title = Mac.Secondary("Changes since " + since, "MacCaption", false);
        title.FontWeight = FontWeights.SemiBold;
        head.Children.Add(title);
        // The net change across the whole place, signed.
        TextBlock all = Mac.Secondary(Words.SignedGb(g.Change) + " in all", "MacCaption", false);
        Typography.SetNumeralAlignment(all, FontNumeralAlignment.Tabular);
        AutomationProperties.SetAutomationId(all, "StorageChangesTotal");
        head.Children.Add(all);
        col.Children.Add(head);

        // With no folder over the threshold, the threshold is named instead of listing rows.
        if (g.Folders.Count == 0) col.Children.Add(Mac.Text("No folder grew or shrank by " + Words.Gb(g.Threshold) + " or more.", "MacCaption", Mac.B("MacTertiaryText")));
        else foreach (StorageGrowth.Folder f in g.Folders) col.Children.Add(ChangeRow(s, f, tree, since, biggest));

        AutomationProperties.SetAutomationId(col, "StorageChanges");
        return new Border { Child = col, Padding = new Thickness(12), CornerRadius = new CornerRadius(10),
            Background = Mac.Wash(0.04) };
    }

    /// <summary>
    /// One changed folder: an arrow, its path, its size now and how much it
    /// moved, with a bar below. A folder still in the tree zooms in on click.
    /// </summary>
    private static Button ChangeRow(Mounted s, StorageGrowth.Folder f, StorageNode tree, string since, double biggest)
    {
        // Copied to an array for Find and for the zoom request.
        string[] path = f.Path.ToArray();
        // A folder counts as present only when not marked gone and still found in the current
        // tree.
        bool there = !f.Gone && tree.Find(path) is not null;
        var line = new Grid { ColumnSpacing = 7 };

        void at(FrameworkElement e, int column)
        {
            e.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(e, column);
            line.Children.Add(e);
        }

        foreach (GridLength w in new[] { GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto, GridLength.Auto })
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = w });

        var glyph = Mac.Icon("\uE74A", 10, Mac.B("MacSecondaryText"));
        glyph.Width = 14;
        glyph.RenderTransformOrigin = new Point(.5, .5);
        // The same glyph is turned 45° for growth and 135° for shrinkage.
        glyph.RenderTransform = new RotateTransform { Angle = f.Change >= 0 ? 45 : 135 };
        at(glyph, 0);

        // The folder path is drawn as a trail joined by " › " on one line.
        at(Mac.TrailLines(f.Path, " › ", "MacCallout", null, 1, true), 1);
        // The folder's size now, as the growth data words it.
        TextBlock then = Mac.Secondary(f.NowText, "MacCaption", false);
        Typography.SetNumeralAlignment(then, FontNumeralAlignment.Tabular);
        at(then, 2);
        TextBlock change = Mac.Text(Words.SignedGb(f.Change), "MacCallout", null, false, FontWeights.SemiBold);
        Typography.SetNumeralAlignment(change, FontNumeralAlignment.Tabular);
        // A fixed minimum so the changes line up down the card.
        change.MinWidth = 76;
        // Right-aligned in a column at least 76 wide, so the changes line up down the card.
        change.TextAlignment = TextAlignment.End;
        at(change, 3);
        var open = Mac.Icon("\uE76C", 8, Mac.B("MacTertiaryText"));
        // Kept in the layout either way, so the columns line up.
        open.Opacity = there ? 1 : 0;
        // The zoom cue takes its column even when hidden, keeping the columns aligned.
        at(open, 4);

        // For example, a change of 2 GB when the largest is 8 GB fills 0.25 of the bar.
        double fill = Math.Min(1, Math.Abs(f.Change) / biggest);
        var bar = new Grid { Height = 3, Margin = new Thickness(21, 3, 0, 0) };
        // Star widths are kept above zero, so a full or empty bar still lays out.
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(.001, fill), GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(.001, 1 - fill), GridUnitType.Star) });
        Color tint = Mac.C("MacTeal");
        // Growth is drawn at alpha 217, shrinkage at 0.4 × 255, a fainter teal.
        bar.Children.Add(new Border { CornerRadius = new CornerRadius(1.5), MinWidth = 2,
            Background = new SolidColorBrush(Color.FromArgb((byte)(f.Change >= 0 ? 217 : .4 * 255), tint.R, tint.G, tint.B)) });

        Button row = RowButton(new StackPanel { Children = { line, bar } });
        string where = string.Join("/", f.Path);
        // Three wordings: a gone folder names what it held (the negated change), a new one its
        // size now, others the signed change and size now.
        string what = f.Gone ? where + " is gone: it held " + Words.Gb(-f.Change)
            : f.IsNew ? $"{where} is new since {since}: {Words.Gb(f.Now)}" + (there ? ". Click to zoom in." : "")
            : $"{where}: {Words.SignedGb(f.Change)} since {since}, {f.NowText}" + (there ? ". Click to zoom in." : "");
        ToolTipService.SetToolTip(row, what);
        AutomationProperties.SetName(row, what);
        AutomationProperties.SetAutomationId(row, "StorageChange-" + where);
        // Only folders still present zoom in on click, straight to that folder's path.
        if (there) row.Click += (_, _) => Later(() => StorageView.ZoomFolder(s.Unc, path));
        return row;
    }

    /// <summary>A clickable row with no button look at rest.</summary>
    private static Button RowButton(UIElement content)
    {
        // Stretches across the row so the whole width is clickable.
        var b = new Button { Style = Ui.StyleOf("MacBareButton"), Content = content, Padding = new Thickness(6, 4, 6, 4),
            CornerRadius = new CornerRadius(6), Background = new SolidColorBrush(Colors.Transparent),
            HorizontalAlignment = HorizontalAlignment.Stretch };
        return b;
    }

    /// <summary>
    /// The chart's hover line: the hovered folder's path, its size, its share
    /// of the whole and its file count; a hint when nothing is hovered.
    /// </summary>
    private static StackPanel HoverLine(SunburstHover hover, StorageNode focus, long total, bool zoomed, string noun)
    {
        // The top line shows the hovered path, or a hint when nothing is hovered.
        var top = Mac.Text("", "MacCallout", null, false, FontWeights.Medium);
        top.HorizontalAlignment = HorizontalAlignment.Center;
        // The path is fitted to the width by FolderPaths.Fit, not trimmed.
        top.TextTrimming = TextTrimming.None;
        var bottom = Mac.Secondary("", "MacCaption", false);
        bottom.HorizontalAlignment = HorizontalAlignment.Center;
        Typography.SetNumeralAlignment(bottom, FontNumeralAlignment.Tabular);
        var line = new StackPanel { Spacing = 2, Height = 34, Children = { top, bottom } };
        // One decimal place under 10%: 3 of 100 gives "3.0%", 25 of 100 gives "25%"; an empty
        // total gives "".
        string Share(long b) => total <= 0 ? ""
            : (b * 100.0 / total).ToString(b * 10 < total ? "0.0" : "0", CultureInfo.CurrentCulture) + "%";
        void show()
        {
            // The hover path is relative to the focus, so it is looked up in focus, not the whole
            // tree.
            string[] p = hover.Path;
            if (p is { Length: > 0 } && focus.Find(p) is { } node)
            {
                // FolderPaths.Fit picks a way of writing the trail that fits HoverWidth, measuring
                // each candidate with Mac.Wide.
                top.Text = NasSync.Core.Status.FolderPaths.Fit(new(NasSync.Core.Status.FolderPaths.TrailWays(p, " › "), "", "", ""), HoverWidth, t => Mac.Wide(top, t));
                top.Foreground = Mac.B("MacText");
                bottom.Text = $"{Words.Gb(node.Bytes)} · {Share(node.Bytes)} of the {noun} · {node.Files:N0} file{(node.Files == 1 ? "" : "s")}";
                bottom.Foreground = Mac.B("MacSecondaryText");
            }
            else
            {
                // The hint depends on whether the chart is zoomed, matching what clicking does.
                top.Text = zoomed ? "Click the middle to go back out" : "Click a slice to zoom in";
                top.Foreground = Mac.B("MacSecondaryText");
                bottom.Text = $"{Words.Gb(focus.Bytes)} · {focus.Files:N0} files";
                bottom.Foreground = Mac.B("MacTertiaryText");
            }
        }
        // Filled once now, then on every hover change.
        show();
        hover.Changed += show;
        // Unsubscribing on unload stops the shared hover from updating text that is no longer
        // shown.
        line.Unloaded += (_, _) => hover.Changed -= show;
        return line;
    }

    /// <summary>
    /// The chart's items as a list — the twelve largest, then a count of the
    /// rest — with size and percentage in columns that line up.
    /// </summary>
    private static StackPanel Legend(Mounted s, StorageNode focus, Func<string, int, Color> tint, long total, StorageNode tree, string[] zoom, SunburstHover hover, bool byType)
    {
        // The items come in the order the tree holds them; the first twelve are listed.
        var children = focus.Children;
        var shown = children.Take(12).ToList();
        var col = new StackPanel { Spacing = 2 };
        // By type the caption reads "Kinds of file" at the top and "File types" inside a kind; by
        // folder "Largest items".
        var caption = Mac.Secondary(byType ? zoom.Length == 0 ? "Kinds of file" : "File types" : "Largest items", "MacCaption", false);
        caption.FontWeight = FontWeights.SemiBold;
        caption.Margin = new Thickness(0, 0, 0, 4);
        col.Children.Add(caption);
        // An empty focus gets a note, worded for the view in use.
        if (children.Count == 0) col.Children.Add(Mac.Secondary(byType ? "Nothing to break down here." : "Everything here is small: no folder or file is big enough to show on its own.", "MacCaption", true));

        for (int i = 0; i < shown.Count; i++) col.Children.Add(LegendRow(s, shown[i], i, focus, tint, total, tree, zoom, hover, byType));
        if (children.Count > shown.Count)
        {
            // Everything past the twelfth row is summed into one count-and-size line.
            List<StorageNode> more = children.Skip(shown.Count).ToList();
            TextBlock rest = Mac.Secondary($"{more.Count} more · {Words.Gb(more.Sum(x => x.Bytes))}", "MacCaption", false);
            rest.Margin = new Thickness(6, 2, 0, 0);
            col.Children.Add(rest);
        }

        // Showing in Explorer is offered only in the folder view, whose paths map onto the disk.
        if (!byType)
        {
            var button = new Button { Style = Ui.StyleOf("MacButton"), Margin = new Thickness(0, 8, 0, 0),
                Padding = new Thickness(8, 2, 8, 2), MinHeight = 20, CornerRadius = new CornerRadius(5), Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
                    Children = { Mac.Icon("\uE8B7", 12), Mac.Text("Show in File Explorer", "MacCaption", null, false, null) } } };
            AutomationProperties.SetName(button, "Show in File Explorer");
            // DiskPath turns the zoom names into the path segments that Reveal joins to the root.
            button.Click += (_, _) => Reveal(s, tree.DiskPath(zoom));
            col.Children.Add(button);
        }
        return col;
    }

    private static Button LegendRow(Mounted s, StorageNode c, int i, StorageNode focus, Func<string, int, Color> tint, long total, StorageNode tree, string[] zoom, SunburstHover hover, bool byType)
    {
        // The base colour comes from the caller's rule, by name and index; Shade then adjusts it
        // by index and kind.
        Color basic = tint(c.Name, i);
        Color color = StorageColors.Shade(basic, 1, i, c.Kind);
        // Only an item with children inside it can be zoomed into.
        bool zoomable = c.Children.Count > 0;

        var line = new Grid { ColumnSpacing = 7 };
        void at(FrameworkElement e, int column)
        {
            e.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(e, column);
            line.Children.Add(e);
        }

        // Six columns: swatch, glyph, name taking the spare width, size, percent and zoom cue.
        foreach (GridLength w in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto, GridLength.Auto })
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = w });

        at(new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(3), Background = new SolidColorBrush(color) }, 0);
        // The glyph says what the item is; its colour is the ring's.
        string glyph = c.Kind switch
        {
            StorageKind.File => "\uE8A5",
            StorageKind.Other => "\uE81E",
            StorageKind.Type => FileKinds.GlyphOf(c.Name) ?? (zoom.Length == 0 ? "\uE9CE" : "\uE8A5"),
            _ => "\uE8B7",
        };
        var icon = Mac.Icon(glyph, 11, Mac.B("MacSecondaryText"));
        icon.Width = 14;
        at(icon, 1);
        // The name wraps rather than widening the legend.
        TextBlock name = Mac.Text(c.Name, "MacCallout", null, true, null);
        at(name, 2);
        TextBlock size = Mac.Text(Words.Gb(c.Bytes), "MacCallout", null, false, null);
        Typography.SetNumeralAlignment(size, FontNumeralAlignment.Tabular);
        at(size, 3);
        // The percent is of the whole scan, while the bar below is of the shown folder: 50 GB in a
        // 200 GB zoomed folder of an 800 GB scan shows 6% and a quarter bar.
        TextBlock pct = Mac.Secondary(total > 0 ? $"{(int)Math.Round((double)c.Bytes / total * 100)}%" : "", "MacCaption", false);
        pct.Width = 34;
        pct.TextAlignment = TextAlignment.End;
        at(pct, 4);
        // The cue for zooming; it stays laid out so the columns line up.
        var open = Mac.Icon("\uE76C", 8, Mac.B("MacTertiaryText"));
        // Kept in the layout when hidden so the columns line up.
        open.Opacity = zoomable ? 1 : 0;
        at(open, 5);

        // The bar is the item's share of the folder shown.
        double fill = focus.Bytes > 0 ? (double)c.Bytes / focus.Bytes : 0;
        var bar = new Grid { Height = 3, Margin = new Thickness(31, 3, 0, 0) };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(.001, fill), GridUnitType.Star) });
        // The rest of the bar; an empty folder leaves a fill of 0 and a rest of 1.
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(.001, focus.Bytes > 0 ? 1 - fill : 1), GridUnitType.Star) });
        bar.Children.Add(new Border { CornerRadius = new CornerRadius(1.5), MinWidth = 2,
            Background = new SolidColorBrush(Color.FromArgb((byte)217, color.R, color.G, color.B)) });

        var block = new StackPanel { Children = { line, bar } };
        var b = RowButton(block);
        // Highlight the row while its slice of the chart is hovered.
        void highlight() => b.Background = hover.Path is { Length: > 0 } p && p[0] == c.Name ? Mac.Wash(0.07) : new SolidColorBrush(Colors.Transparent);
        // The row subscribes to the shared hover and unsubscribes when unloaded.
        hover.Changed += highlight;
        b.Unloaded += (_, _) => hover.Changed -= highlight;
        // Hovering a row hovers its slice of the chart.
        b.PointerEntered += (_, _) => hover.Set(new[] { c.Name });
        // Clears the hover only if it still points at this row, so a row just entered keeps the
        // hover it set.
        b.PointerExited += (_, _) => { if (SunburstHover.Same(hover.Path, new[] { c.Name })) hover.Set(null); };
        // Clicking an item with no children does nothing.
        b.Click += (_, _) =>
        {
            if (zoomable) Later(() => StorageView.Zoom(s.Unc, [.. zoom, c.Name]));
        };
        ToolTipService.SetToolTip(b, zoomable ? "Zoom in to " + c.Name : c.Name + ": " + Words.Gb(c.Bytes));
        AutomationProperties.SetName(b, c.Name + ": " + Words.Gb(c.Bytes));
        AutomationProperties.SetAutomationId(b, "StorageItem-" + c.Name);

        var menu = Mac.Menu();
        // Only folder and file items in the folder view can be shown in Explorer.
        if (!byType && c.Kind is StorageKind.Folder or StorageKind.File) menu.Items.Add(Mac.Item("Show in File Explorer", () => Reveal(s, tree.DiskPath([.. zoom, c.Name]))));
        if (zoomable) menu.Items.Add(Mac.Item("Zoom In", () => Later(() => StorageView.Zoom(s.Unc, [.. zoom, c.Name]))));
        // No flyout is attached when the menu would be empty.
        if (menu.Items.Count > 0) b.ContextFlyout = menu;
        return b;
    }

    /// <summary>
    /// Opens a folder in Explorer, or shows a file selected in its folder.
    /// Whether the path exists is checked off the UI thread.
    /// </summary>
    private static void Reveal(Mounted s, List<string> path)
    {
        // Joins the place's root with each segment in turn.
        string p = path.Aggregate(s.Root, Path.Combine);
        // Directory and file checks run on the thread pool: 1 is a folder, 2 a file, 0 neither, in
        // which case nothing is opened.
        _ = Task.Run(() => Directory.Exists(p) ? 1 : File.Exists(p) ? 2 : 0).ContinueWith(t =>
        {
            // The continuation runs on the thread pool, so it must post back to the window's
            // dispatcher, and stops when there is no window.
            if (App.Window is not { } window) return;
            GuardedQueue.Post(window.DispatcherQueue, () => { if (t.Result == 1) AppState.OpenFolder(p); else if (t.Result == 2) AppState.ShowInExplorer(p); });
        }, TaskScheduler.Default);
    }

    /// <summary>The line under a scan's results: its age, how long it took, and what could not be read.</summary>
    private static string Footer(StorageScan scan)
    {
        // A quick rescan with a change count reads like "Rescanned …: 12 of 3,400 folders had
        // changed · full scan …"; otherwise the full scan's age is given.
        string when = scan.Quick && scan.Changed is { } changed
            ? $"Rescanned {Words.AgoLong(scan.Date)}: {(changed == 0 ? "no folders had" : $"{changed:N0} of {scan.Folders:N0} folder{(scan.Folders == 1 ? "" : "s")} had")} changed · full scan {Words.AgoLong(scan.LastFull)}"
            : "Full scan " + Words.AgoLong(scan.Date);
        // How long the scan took is always added.
        when += " · took " + Words.Seconds(scan.Seconds);
        // Unreadable items are named only when there were any, singular for one.
        if (scan.Unreadable > 0) when += $" · {scan.Unreadable:N0} item{(scan.Unreadable == 1 ? "" : "s")} couldn't be read";
        return when;
    }

    /// <summary>
    /// One line for checking and changing when NAS Sync scans on its own,
    /// beside the rescan button.
    /// </summary>
    private static Grid ScheduleLine(AppState st, string host, Mounted cur, Dictionary<string, StorageScan> scans, StorageStatus storage, string clock)
    {
        // The settings are read once; the schedule summary closes over this copy.
        StorageSettings settings = st.Settings.Storage;
        // Every place on every card feeds the summary, not just this card's.
        List<string> connected = Places(st);

        var text = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // The icon is teal while the schedule is on.
        text.Children.Add(Mac.Icon("\uE787", 14, settings.ScheduleOn ? Mac.B("MacTeal") : Mac.B("MacSecondaryText")));
        // Whether a scan runs is taken from the status the card was built with.
        bool scanning = storage.Scanning is not null;
        // Worked out each clock tick with the current UTC time, so the next-scan wording stays
        // current.
        TextBlock schedule = Ui.Live(clock, Mac.Secondary("", "MacCallout", false),
            () => StorageStore.Summary(settings, connected, scans, scanning, DateTime.UtcNow));
        schedule.TextTrimming = TextTrimming.CharacterEllipsis;
        schedule.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(schedule, "StorageSchedule");
        text.Children.Add(schedule);
        // The dialog is opened without awaiting it.
        Button change = Mac.Button("Change", () => StorageScheduleDialog.ShowAsync(), "MacButton", true, "How often the shares and drives you've scanned are rescanned, at what hours, or stop scheduled scans");
        change.FontSize = 13;
        AutomationProperties.SetAutomationId(change, "StorageScheduleChange");
        text.Children.Add(change);
        foreach (FrameworkElement e in text.Children.OfType<FrameworkElement>())
            e.VerticalAlignment = VerticalAlignment.Center;

        // An empty Border stands in so Mac.Spread always gets its second element.
        UIElement rescan = new Border();
        // Rescan is offered only for a current place that has a scan and has scanning on.
        if (scans.ContainsKey(cur.Unc) && !settings.IsOff(cur.Unc))
        {
            // One scan at a time: the split button and both menu items are disabled while one
            // runs.
            bool free = !Busy(storage);
            // Quick Rescan is the button's main action; Full Rescan is in its menu.
            var split = new MacSplitMenu("Rescan", () => _ = ScanAsync(host, cur.Unc, false),
                [Mac.Item("Quick Rescan", () => _ = ScanAsync(host, cur.Unc, false), free), Mac.Item("Full Rescan", () => _ = ScanAsync(host, cur.Unc, true), free)], 13)
            { IsEnabled = free };
            ToolTipService.SetToolTip(split, !free ? "Wait for the scan that's running to finish"
                : "Rescan " + cur.Label + " now: only folders that changed are read again. Choose Full Rescan from the arrow to read every folder.");
            // The automation id goes on the main part, not the whole split button.
            AutomationProperties.SetAutomationId(split.Main, "StorageRescan");
            rescan = split;
        }
        return Mac.Spread(text, rescan);
    }

    /// <summary>
    /// Runs <paramref name="act"/> later on the window's dispatcher; does
    /// nothing when there is no window.
    /// </summary>
    private static void Later(System.Action act)
    {
        // Every posted action needs the main window's dispatcher.
        MainWindow window = App.Window;
        // With no window the action is dropped.
        if (window is null) return;
        // Even on the UI thread this posts, so the action runs after the current event handler
        // returns rather than inside it.
        GuardedQueue.Post(window.DispatcherQueue, () => act());
    }

    /// <summary>A mounted share or drive: its setting, key, last status and, for a drive, its kind.</summary>
    internal sealed record Mounted(ShareSetting Share, string Unc, ShareStatus Look, string Kind = "")
    {
        /// <summary>
        /// Share names have '/' turned into '\', the separator ShortName and WhereIs split on;
        /// drive labels stay as they are.
        /// </summary>
        public string Label => StorageJob.IsDrive(Unc) ? Share.Name : Share.Name.Replace('/', '\\');

        /// <summary>
        /// Reveal joins paths onto this root: a drive's status path, or a share's UNC path.
        /// </summary>
        public string Root => StorageJob.IsDrive(Unc) ? Look.Drive : Unc;

        /// <summary>
        /// The name used in chip tooltips: the label for a drive, the UNC path for a share.
        /// </summary>
        public string FullName => StorageJob.IsDrive(Unc) ? Label : Unc;
    }
}
