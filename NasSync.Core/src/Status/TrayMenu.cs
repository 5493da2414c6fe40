/*
 * Turns the settings, the running agent's status and a per-part overview into the tray tooltip and
 * an ordered list of menu lines, each carrying text, an icon name, an action and an argument that
 * names a page, folder or link. Build calls one private builder per part in a fixed order, and
 * each builder appends to a shared list. Drives and Spill report whether they added anything, so a
 * separator follows them only when they did. Other helpers decide whether the icon shows work,
 * read Bastion states, shorten NAS paths for display and keep the menu on screen. Nothing is kept
 * between calls, so every result is derived afresh from the facts passed in.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using NasSync.Core.Bastion;
using NasSync.Core.Licensing;
using NasSync.Core.Nas;
using NasSync.Core.Sync;

namespace NasSync.Core.Status;

/// <summary>How the tray should be drawn this time — the thing to show beside the icon, and every finding in it.</summary>
public static class TrayMenu
{
    /// <summary>The longest tip NotifyIcon holds without truncating with no way to read the rest.</summary>
    public const int TipLength = 127;

    /// <summary>The finding on each part of the tray, one line each, shortened until it fits.</summary>
    public static string Tip(AgentStatus status, Overview o)
    {
        // The notes line is left out only when the overview's words are exactly "Not set up", so
        // the comparison depends on that wording staying the same.
        bool notes = o.Notes.Words != "Not set up";
        // A drives line needs both at least one drive in the agent's status and overview words
        // other than "No drives yet".
        bool drives = status.Drives.Count > 0 && o.Drives.Words != "No drives yet";

        // Builds the tip at one of three lengths: brief swaps in the short part names, and overall
        // false drops the overall words from the first line.
        string Lines(bool brief, bool overall)
        {
            List<string> lines =
            [
                overall ? "NAS Sync: " + o.Overall.Words : "NAS Sync",
                (brief ? "Files" : "File Sync") + ": " + o.FileSync.Words
            ];
            if (notes)
            {
                lines.Add((brief ? "Notes" : "Notes Sync") + ": " + o.Notes.Words);
            }
            lines.Add((brief ? "Shares" : "NAS Mount") + ": " + o.Mount.Words);
            if (drives)
            {
                lines.Add((brief ? "Drives" : "Drive Mount") + ": " + o.Drives.Words);
            }
            // File protection is always the last line, so if truncation is still needed it cuts
            // this line first.
            lines.Add("File Protection: " + o.Protect.Words);
            return string.Join("\n", lines);
        }

        // The last line is the file-protection status, so shorten before overflowing to an ellipsis.
        string full = Lines(false, true);
        // Each shorter form is tried only when the previous one is still longer than TipLength.
        if (full.Length > TipLength)
        {
            full = Lines(true, true);
        }
        // With both short names and no overall words this is the shortest form the tip can take
        // before truncation.
        if (full.Length > TipLength)
        {
            full = Lines(true, false);
        }

        // If even the shortest form runs to 140 characters, the first 126 are kept and the
        // ellipsis is added, giving exactly 127.
        return full.Length <= TipLength ? full : full[..(TipLength - 1)] + "…";
    }

    /// <summary>The page a click on an alert opens.</summary>
    public static string ClickPage(string title, Pair pair) => AlertPages.Of(title, pair);

    /// <summary>Everything the menu holds, in order — one <see cref="TrayLine"/> per element.</summary>
    public static List<TrayLine> Build(TrayFacts f)
    {
        // The order here is the menu's order from top to bottom, with a separator after each part.
        List<TrayLine> lines = [];
        Shares(f, lines);
        lines.Add(Separator);
        // Drives and Spill may add nothing, and the separator after them is added only when they
        // did, so two separators never sit next to each other from them.
        if (Drives(f, lines))
        {
            lines.Add(Separator);
        }
        FileSync(f, lines);
        lines.Add(Separator);
        if (Spill(f, lines))
        {
            lines.Add(Separator);
        }
        Notes(f, lines);
        lines.Add(Separator);
        Bastions(f, lines);
        // License adds its own separator before its rows, so Bastion and licence rows are split
        // only when licence rows exist.
        License(f, lines);
        lines.Add(Separator);
        Everyday(f, lines);
        lines.Add(Separator);
        lines.Add(new TrayLine { Text = "Quit NAS Sync", Act = TrayAct.Quit });
        return lines;
    }

    /// <summary>Anything on the way — where the icon shows working.</summary>
    public static bool Busy(AgentStatus? agent)
    {
        // A missing or stopped agent is never busy. Mount checking counts only while some share is
        // neither Connected nor Off, so a check over shares that are all connected does not
        // animate the icon.
        return agent != null && !agent.Stopped &&
               (agent.RunningPairs.Count > 0 || agent.NotesRunning ||
                (agent.MountChecking && agent.Shares.Any(x => x.State != ShareState.Connected && x.State != ShareState.Off)));
    }

    /// <summary>What the Bastion parts say just now — from whatever the window last showed, and from state otherwise.</summary>
    public static List<TrayBastion> BastionsNow(AppSettings s, BastionsShown? window, Func<BastionInfo, bool> there, Func<string, bool> pending, bool basic)
    {
        // Gives one entry per configured Bastion, in settings order, preferring the item the
        // window last showed with the same Id.
        return s.Bastions.Select(b =>
        {
            BastionsShown.Shown? shown = window?.Items.FirstOrDefault(x => x.Id == b.Id);
            // Without a shown item, the status comes from BastionRules.Status, fed with whether
            // the Bastion is there, whether it is pending and whether the licence is basic, and
            // Open and Busy are both false.
            return shown == null
                ? new TrayBastion(b.Id, b.Name, BastionRules.Status(null, false, !there(b), pending(b.Id), basic), false, false)
                : new TrayBastion(b.Id, b.Name, new Light(shown.Words, shown.Tone), shown.Open, shown.Busy);
        }).ToList();
    }

    /// <summary>
    /// The overall light is taken from every Bastion's status together with how many of them are
    /// open.
    /// </summary>
    public static Light BastionLight(IReadOnlyList<TrayBastion> all) => BastionRules.Overall([.. all.Select(b => b.Status)], all.Count(b => b.Open));

    /// <summary>A NAS-side location as the user thinks of it — share first, then inside it. The host gets a word only when it isn't the main NAS.</summary>
    public static string Destination(NasSettings nas, string path)
    {
        // Forward slashes become backslashes and trailing backslashes go, so "//nas/music/" is
        // read as "\\nas\music".
        string p = path.Replace('/', '\\').TrimEnd('\\');
        // The long-path prefix "\\?\UNC\" is 8 characters, so "\\?\UNC\nas\music" becomes
        // "\\nas\music".
        if (p.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
        {
            p = @"\\" + p[8..];
        }

        // A path SharePaths.Split gives no host for, such as a local one, is returned exactly as
        // passed in, without the normalising above.
        if (SharePaths.Split(p) is not (var host, _))
        {
            return path;
        }

        // Skips the two leading backslashes, the host and the separator after it. For
        // "\\nas\music\a" with host "nas", that is 2+3+1 = 6 characters, leaving "music\a".
        string place = p[(2 + host.Length + 1)..];
        // The host is compared case-insensitively with the trimmed main NAS host, and any other
        // host is added after a middle dot.
        return string.Equals(host, nas.Host.Trim(), StringComparison.OrdinalIgnoreCase) ? place : place + "  ·  " + host;
    }

    /// <summary>
    /// Puts the menu to the left of and above the click when that fits inside the screen, and
    /// otherwise to the right of or below it.
    /// </summary>
    public static Point Place(Point at, Size size, Rectangle screen)
    {
        // Beside the right-click rather than under it — the cursor is always on the icon.
        int x = at.X - size.Width >= screen.Left ? at.X - size.Width : at.X;
        int y = at.Y - size.Height >= screen.Top ? at.Y - size.Height : at.Y;

        // Clamps the corner so the whole menu stays on screen. Math.Max keeps the lower bound from
        // passing the upper one when the menu is wider or taller than the screen, which Math.Clamp
        // would reject. Example: screen 0–1920, menu 300 wide, click at x=100: 100−300 is off
        // screen, so x=100, clamped to 0–1620, stays 100.
        return new Point(Math.Clamp(x, screen.Left, Math.Max(screen.Left, screen.Right - size.Width)), Math.Clamp(y, screen.Top, Math.Max(screen.Top, screen.Bottom - size.Height)));
    }

    /// <summary>
    /// The same separator instance is added at every separator position in the menu.
    /// </summary>
    private static readonly TrayLine Separator = new() { Separator = true };

    // ------------------------------------------------------------------
    // NAS shares — the agent's view of them is absent while it isn't running.

    private static void Shares(TrayFacts f, List<TrayLine> lines)
    {
        var nas = f.Settings.Nas;
        bool alive = f.Overview.AgentRunning;
        // While the agent is not running no statuses are passed on, so every share is described
        // from settings alone.
        var looks = alive ? f.Agent?.Shares ?? new List<ShareStatus>() : new List<ShareStatus>();

        // Every NAS the settings mention, with its shares under it.
        lines.Add(Heading("NAS Shares", f.Overview.Mount.Words, "shares"));

        // The add prompt shows only when there is no NAS and no share at all.
        if (nas.All().Count == 0 && nas.Shares.Count == 0)
        {
            lines.Add(new TrayLine { Text = "Add a NAS Folder", Icon = "plus", Act = TrayAct.Open, Arg = "add-share" });
        }

        // NAS entries with no shares are dropped, and host subheadings appear only when more than
        // one NAS has shares.
        var groups = nas.All().Select(n => (n.Host, n.Main, Shares: nas.SharesOn(n.Host).ToList()))
            .Where(g => g.Shares.Count > 0).ToList();
        foreach (var (host, main, group) in groups)
        {
            if (groups.Count > 1)
            {
                lines.Add(new TrayLine { Text = host + (main ? "  (main NAS)" : ""), Icon = "server.rack", Enabled = false });
            }

            lines.AddRange(group.Select(share => ShareLine(f, nas, share, looks, alive)));
        }

        // Shares that don't say which NAS they are on.
        lines.AddRange(nas.Shares.Where(x => nas.HostOf(x).Length == 0)
            .Select(share => ShareLine(f, nas, share, [], alive)));

        // "Mount Now" belongs only where a share isn't connected, and is hidden otherwise.
        if (NeedsMount(nas, looks))
        {
            // Mount Now is disabled while the agent is off or already checking mounts, and then
            // reads "Mounting…".
            bool mounting = alive && (f.Agent?.MountChecking ?? false);
            lines.Add(new TrayLine { Text = mounting ? "Mounting…" : "Mount Now", Icon = "externaldrive.badge.plus", Enabled = alive && !mounting, Act = TrayAct.MountNow });
        }
    }

    private static TrayLine ShareLine(TrayFacts f, NasSettings nas, ShareSetting share, IReadOnlyList<ShareStatus> looks, bool alive)
    {
        string host = nas.HostOf(share);
        // A share with no host is never looked up among the statuses, so it is always described as
        // not connected.
        ShareStatus? probed = host.Length > 0 ? ShareWords.StatusOf(nas, share, looks) : null;
        // The drive letter is added to the label only when SharePaths.Drive gives one for the
        // configured drive.
        string label = share.Name + (SharePaths.Drive(share.Drive) is { } letter ? $" ({letter})" : "");

        if (probed is { State: ShareState.Connected })
        {
            // A connected share opens its drive root, so "Z:" and "Z:\" both give "Z:\". Without a
            // drive it opens the UNC path.
            string where = probed.Drive.Length > 0 ? probed.Drive.TrimEnd('\\') + "\\" : probed.Unc;
            return new TrayLine { Text = label, Icon = "externaldrive.fill", Act = TrayAct.Folder, Arg = where, Tip = $"Open {where}" };
        }

        // Waiting for Windows to sign in has no dialog here to answer it, so the entry opens the page where the share has the button.
        string? waiting = host.Length > 0 ? f.Agent?.SignInNeededFor(host) : null;
        // Only the words from Describe are used here.
        string words = ShareWords.Describe(nas, share, probed, waiting, alive).Item1;
        var line = new TrayLine { Text = label + " — " + words, Icon = "externaldrive.badge.exclamationmark" };

        // While Windows waits for a sign-in the entry opens the shares page. Otherwise it mounts,
        // with host and share name joined by a tab, and stays disabled when the share has no host.
        return waiting != null
            ? line with { Act = TrayAct.Open, Arg = "shares", Tip = "Sign in to " + host + " on NAS Mount" }
            : line with { Act = TrayAct.Mount, Arg = host + "\t" + share.Name, Enabled = host.Length > 0, Tip = "Mount " + share.Name };
    }

    /// <summary>
    /// True when any enabled share with a host has no status at all or is not Connected. Disabled
    /// and hostless shares never ask for Mount Now.
    /// </summary>
    private static bool NeedsMount(NasSettings nas, IReadOnlyList<ShareStatus> looks) =>
        nas.Shares.Any(x => x.Enabled && nas.HostOf(x).Length > 0 &&
                            (ShareWords.StatusOf(nas, x, looks) is var p && (p == null || p.State != ShareState.Connected)));

    private static bool Drives(TrayFacts f, List<TrayLine> lines)
    {
        var chosen = f.Settings.DriveMount.Drives;
        // No chosen drives means nothing is added and false is returned, so Build adds no
        // separator for this part.
        if (chosen.Count == 0)
        {
            return false;
        }

        var looks = f.Overview.AgentRunning ? f.Agent?.Drives ?? new List<DriveStatus>() : new List<DriveStatus>();

        lines.Add(Heading("Drives", f.Overview.Drives.Words, "volumes"));
        foreach (var drive in chosen)
        {
            // Statuses are matched to settings by Id, case-insensitively. A drive the agent does
            // not report gives null.
            var here = looks.FirstOrDefault(x => string.Equals(x.Id, drive.Id, StringComparison.OrdinalIgnoreCase));
            string words = DriveMount.Describe(here).Item1;
            // Built for every drive, but only the two submenu branches below use it.
            var eject = new TrayLine { Text = "Eject", Act = TrayAct.Open, Arg = "eject-drive:" + drive.Id, Tip = $"Eject {drive.Name} so it's safe to unplug" };

            // A connected drive with a path shows just its name and letter, with its words added
            // only while it is failing.
            if (here is { State: "connected", Path.Length: > 0 })
            {
                string name = drive.Name + (DriveMount.LetterOf(here) is { } letter ? $" ({letter})" : "");
                lines.Add(new TrayLine
                {
                    Text = here.Failing ? name + " — " + words : name,
                    Icon = here.Failing ? "externaldrive.badge.exclamationmark" : "externaldrive.fill",
                    Tip = $"Open {here.Path}",
                    Sub = [new TrayLine { Text = "Open in File Explorer", Act = TrayAct.Folder, Arg = here.Path, Tip = $"Open {here.Path}" }, eject]
                });
            }
            else if (here is { State: not "absent" })
            {
                // A drive the agent reports in any state other than connected-with-path or absent
                // gets a warning line with a submenu.
                lines.Add(new TrayLine { Text = drive.Name + " — " + words, Icon = "externaldrive.badge.exclamationmark", Tip = $"{drive.Name}: {words}", Sub = [new TrayLine { Text = "Show in Drive Mount", Act = TrayAct.Open, Arg = "volumes" }, eject] });
            }
            else
            {
                // An absent drive, or one with no status, is a single line that opens the drives
                // page, with no submenu.
                lines.Add(new TrayLine { Text = drive.Name + " — " + words, Icon = "externaldrive", Act = TrayAct.Open, Arg = "volumes", Tip = $"{drive.Name}: {words}" });
            }
        }

        return true;
    }

    // File Sync — each pair with a submenu of what to do about it.

    private static void FileSync(TrayFacts f, List<TrayLine> lines)
    {
        var s = f.Settings;
        lines.Add(Heading("File Sync", f.Overview.FileSync.Words, "files"));

        // The add prompt replaces the pair list only when there are no pairs, but the Sync button
        // below is judged on its own.
        if (s.FileSync.Pairs.Count == 0)
        {
            lines.Add(new TrayLine { Text = "Add a Folder Pair", Icon = "plus", Act = TrayAct.Open, Arg = "add-pair" });
        }

        foreach (var p in s.FileSync.Pairs)
        {
            // A pair with a reason gets the warning icon and a wrapped tip. Without one the tip is
            // empty.
            string? reason = f.Reasons.GetValueOrDefault(p.Id);

            // The things to do about it.
            List<TrayLine> acts = f.Facts.GetValueOrDefault(p.Id) is { } facts
                ? PairReasons.Acts(facts).Select(a => ActLine(f, p, a, facts)).ToList()
                : [];

            // The submenu lists the pair's actions, a separator when there were any, and the two
            // folder openers, each disabled when its path is empty.
            lines.Add(new TrayLine
            {
                Text = $"{p.DisplayName}  {PairModes.Arrow(p.Mode)}  {Destination(s.Nas, p.Nas)}",
                Icon = reason == null ? "folder" : "exclamationmark.triangle",
                Tip = reason == null ? "" : Wrapped($"{p.DisplayName} needs attention: {reason}"),
                Sub =
                [
                    ..acts,
                    ..(acts.Count > 0 ? new[] { Separator } : []),
                    new TrayLine { Text = "Open PC Folder", Act = TrayAct.Folder, Arg = p.Local, Enabled = p.Local.Length > 0 },
                    new TrayLine { Text = "Open Destination Folder", Act = TrayAct.Folder, Arg = p.Nas, Enabled = p.Nas.Length > 0 }
                ]
            });
        }

        // The Sync button shows only when file sync is on and at least one pair is enabled.
        if (s.FileSync.Enabled && s.FileSync.Pairs.Any(p => p.Enabled))
        {
            // Syncing while every pair that may run is running — on Basic only the free one.
            string? free = f.License is { Basic: true } ? Licenses.FreePairId(s) : null;
            // "Syncing" needs a running agent with a non-empty running set that holds every pair
            // allowed to run. Example: A and B enabled on Basic with A free and only A running, so
            // the button reads "Syncing Files…" and is disabled. If no free id comes back, every
            // enabled pair counts.
            bool ok = f.Overview.AgentRunning && f.Agent?.RunningPairs is { Count: > 0 } now &&
                      s.FileSync.Pairs.Where(p => p.Enabled && (free == null || p.Id == free)).All(p => now.Contains(p.Id));
            lines.Add(new TrayLine { Text = ok ? "Syncing Files…" : "Sync Files Now", Icon = "arrow.triangle.2.circlepath", Enabled = !ok, Act = TrayAct.SyncFiles });
        }
    }

    // One line per thing to do about a pair: Again, Ignore and Clear act at once, the rest open the page for it.

    private static TrayLine ActLine(TrayFacts f, Pair p, PairAct act, PairFacts facts)
    {
        // Every action starts as opening the pair's page with the pair Id, and the cases below
        // override the action or the argument.
        var line = new TrayLine
        {
            Text = PairReasons.MenuTitle(act, facts),
            Tip = Wrapped(PairReasons.Tip(act)),
            Act = TrayAct.Open,
            Arg = p.Id,
        };

        // Again is disabled while file sync is off, or while a running agent is already running
        // this pair. Any action not listed opens the resolve page.
        return act switch
        {
            PairAct.Again => line with { Act = TrayAct.Again, Enabled = f.Settings.FileSync.Enabled && (!f.Overview.AgentRunning || !(f.Agent?.RunningPairs.Contains(p.Id) ?? false)) },
            PairAct.Ignore => line with { Act = TrayAct.Ignore },
            PairAct.Clear => line with { Act = TrayAct.Clear },
            PairAct.Review => line with { Arg = "review:" + p.Id },
            PairAct.Choose => line with { Arg = "choose:" + p.Id },
            PairAct.Exclude => line with { Arg = "exclude:" + p.Id },
            PairAct.Log => line with { Arg = "log:" + p.Id },
            PairAct.Exclusions => line with { Arg = "exclusions:" + p.Id },
            PairAct.Protection => line with { Arg = "protect" },
            PairAct.Conflicts => line with { Arg = "conflicts" },
            PairAct.Shares => line with { Arg = "shares" },
            PairAct.Drives => line with { Arg = "volumes" },
            _ => line with { Arg = "resolve:" + p.Id },
        };
    }

    /// <summary>A reason is a sentence, and the tray isn't wide enough to hold one on a line — so it is broken where it would not fit, while a word itself still goes down whole.</summary>
    private static string Wrapped(string text)
    {
        // Greedy wrapping at 70 characters: a word longer than that is never split and sits on its
        // own line. Empty text gives an empty string.
        List<string> lines = [];
        string line = "";
        foreach (string word in text.Split(' '))
        {
            // The check skips an empty line, so the first word is always placed even when it alone
            // passes 70.
            if (line.Length > 0 && line.Length + 1 + word.Length > 70)
            {
                lines.Add(line);
                line = word;
            }
            else
            {
                line = line.Length > 0 ? line + " " + word : word;
            }
        }

        // The line still being built is added last, so the result never ends with a blank line.
        return string.Join("\n", [.. lines, line]);
    }

    /// <summary>How the Fill & Spill part says the PC folders are doing.</summary>
    private static bool Spill(TrayFacts f, List<TrayLine> lines)
    {
        var pairs = f.Settings.FileSync.Pairs;
        // Only pairs whose PC folder CloudDrives.Service recognises appear here. With none the
        // part returns false and adds nothing.
        var pairsWithUsage = pairs.Where(p => CloudDrives.Service(p.Local) != null).ToList();
        if (pairsWithUsage.Count == 0)
        {
            return false;
        }

        lines.Add(Heading("Fill & Spill", f.Overview.FillSpill.Words, "fillspill"));
        foreach (var p in pairsWithUsage)
        {
            // Used space is passed as null when no figure is held for the pair, along with
            // whatever spill wait is held for it.
            string words = FillSpill.Short(p, pairs, f.Used.TryGetValue(p.Id, out long u) ? u : null, f.SpillWaits.GetValueOrDefault(p.Id));
            lines.Add(new TrayLine
            {
                Text = $"{p.DisplayName}  ·  {words}",
                Icon = "icloud",
                Act = TrayAct.Open,
                Arg = "fillspill",
                Tip = $"Show {p.DisplayName} on the Fill & Spill page"
            });
        }

        return true;
    }

    private static void Notes(TrayFacts f, List<TrayLine> lines)
    {
        var notes = f.Settings.Notes;
        lines.Add(Heading("Notes Sync", f.Overview.Notes.Words, "notes"));
        // The heading is added even when notes aren't configured, and Build still adds a separator
        // after it.
        if (!notes.Configured)
        {
            return;
        }

        // Without a last sync the line reads "Not yet". Otherwise the words are appended straight
        // after the time with no space added.
        string last = f.NotesLast is (var when, var words)
            ? Words.AgoLong(when, f.NowUtc) + " · " + Words.When(when) + words
            : "Not yet";

        string? fault = f.Reasons.GetValueOrDefault("notes");
        // With no fault the last-sync line is greyed information. With a fault it becomes a
        // clickable warning that opens the notes page.
        lines.Add(fault == null ? new TrayLine { Text = "Last sync: " + last, Enabled = false } :
            new TrayLine
            {
                Text = $"Last sync: {last}",
                Icon = "exclamationmark.triangle",
                Tip = Wrapped($"Notes Sync needs attention: {fault}"),
                Act = TrayAct.Open,
                Arg = "notes"
            });

        if (fault != null)
        {
            lines.Add(new TrayLine { Text = "Resolve", Icon = "wrench", Act = TrayAct.Open, Arg = "resolve:notes", Tip = Wrapped("See what Notes Sync needs attention for, and choose what to do about it.") });
            lines.Add(new TrayLine { Text = "Clear", Icon = "checkmark.circle", Act = TrayAct.Clear, Arg = "notes", Tip = Wrapped("Take it off what needs attention. It's said again when something else is wrong, or in a week if this still is.") });
        }

        // Named for where the vault folder is — iCloud or the PC.
        bool inCloud = NotesSync.InICloud(notes.Vault);
        lines.Add(new TrayLine { Text = $"Open {(inCloud ? "iCloud" : "PC")} Vault Folder", Icon = inCloud ? "icloud" : "folder", Act = TrayAct.Folder, Arg = notes.Vault });
        // The NAS vault folder is disabled only when Reachable finds its share reported as not
        // connected.
        lines.Add(new TrayLine { Text = "Open NAS Vault Folder", Icon = "folder", Act = TrayAct.Folder, Arg = notes.Nas, Enabled = Reachable(f, notes.Nas) });
        if (notes.Enabled)
        {
            bool syncing = f.Overview.AgentRunning && (f.Agent?.NotesRunning ?? false);
            lines.Add(new TrayLine { Text = syncing ? "Syncing…" : "Sync Now", Icon = "arrow.triangle.2.circlepath", Enabled = !syncing, Act = TrayAct.SyncNotes });
        }
        else
        {
            lines.Add(new TrayLine { Text = "Enable Sync", Icon = "play.circle", Act = TrayAct.EnableNotes });
        }
    }

    /// <summary>Whether a NAS path can be opened — not while the agent says its share isn't connected.</summary>
    private static bool Reachable(TrayFacts f, string path)
    {
        // A parsable path is reachable unless the agent reports a share with the same UNC in a
        // state other than Connected. No agent, or no matching share, counts as reachable. An
        // unparsable path is reachable only when it is non-empty.
        return SharePaths.Split(path) is (var host, var rest)
            ? f.Agent?.Shares.FirstOrDefault(x => string.Equals(x.Unc, SharePaths.Unc(host, rest), StringComparison.OrdinalIgnoreCase)) is not { State: not ShareState.Connected }
            : path.Length > 0;
    }

    // ------------------------------------------------------------------
    // Bastion — like Notes, the whole state is Bastion's own one-line words.

    private static void Bastions(TrayFacts f, List<TrayLine> lines)
    {
        var all = f.Bastions;
        // The heading's state comes from the same overall light that BastionLight gives.
        lines.Add(Heading("Bastion", BastionLight(all).Words, "bastion"));

        if (all.Count == 0)
        {
            lines.Add(new TrayLine { Text = "Set Up a Bastion", Icon = "lock.shield", Act = TrayAct.Open, Arg = "bastion-setup" });
        }

        foreach (var b in all)
        {
            // An open Bastion gets a name line and a Lock line, and a closed one only Unlock. Both
            // lock actions are disabled while the Bastion is busy.
            if (b.Open)
            {
                lines.Add(new TrayLine { Text = b.Name, Icon = "lock.open.fill", Tip = "Show " + b.Name + " in NAS Sync", Act = TrayAct.Open, Arg = "bastion" });
                lines.Add(new TrayLine { Text = "Lock \"" + b.Name + "\"", Icon = "lock", Enabled = !b.Busy, Act = TrayAct.Open, Arg = "bastion-lock:" + b.Id });
            }
            else
            {
                lines.Add(new TrayLine { Text = "Unlock \"" + b.Name + "\"", Icon = "lock.fill", Enabled = !b.Busy, Act = TrayAct.Open, Arg = "bastion-unlock:" + b.Id });
            }
        }
    }

    // ------------------------------------------------------------------
    // License — the trial's days left, and where to buy or enter a key.

    private static void License(TrayFacts f, List<TrayLine> lines)
    {
        // With no licence facts nothing is added, not even a separator.
        if (f.License is not { } lic)
        {
            return;
        }

        var enter = new TrayLine { Text = "Enter Key", Icon = "key", Act = TrayAct.Open, Arg = "license" };

        // Trial shows days left, using "day" only for exactly one. Licensed shows the tier name.
        // The three ended states show the Basic fallback with one buy or renew link chosen by
        // state and plan. Any other state adds no rows.
        TrayLine[] rows = lic.State switch
        {
            LicenseKind.Trial =>
            [
                new() { Text = $"NAS Sync Pro · free trial, {lic.DaysLeft} day{(lic.DaysLeft == 1 ? "" : "s")} left", Icon = "clock", Enabled = false },
                new() { Text = "Buy License", Icon = "cart", Act = TrayAct.Web, Arg = lic.BuyUrl },
                enter with { Text = "Enter License Key" }
            ],
            LicenseKind.Licensed =>
            [
                new() { Text = lic.TierName, Icon = "checkmark.seal", Enabled = false }
            ],
            LicenseKind.UpdatesEnded or LicenseKind.SubscriptionEnded or LicenseKind.Expired =>
            [
                // The fallback says what still works — NAS Mount and one pair.
                new() { Text = "NAS Sync Basic: NAS Mount and one File Sync pair", Icon = "star.circle", Enabled = false },
                lic.State != LicenseKind.UpdatesEnded
                    ? (lic.Plan == "business"
                        ? new TrayLine { Text = "Renew Business", Icon = "arrow.clockwise", Act = TrayAct.Web, Arg = lic.BusinessBuyUrl }
                        : new TrayLine { Text = "Get NAS Sync Pro", Icon = "cart", Act = TrayAct.Web, Arg = lic.BuyUrl })
                    : new TrayLine { Text = "Buy Renewal Updates Key", Icon = "arrow.clockwise", Act = TrayAct.Web, Arg = lic.RenewUrl },
                enter
            ],
            _ => []
        };

        // The separator is added only together with rows, so an empty result leaves the menu
        // unchanged.
        if (rows.Length > 0)
        {
            lines.Add(Separator);
            lines.AddRange(rows);
        }
    }

    private static void Everyday(TrayFacts f, List<TrayLine> lines)
    {
        lines.Add(new TrayLine { Text = "Open NAS Sync", Icon = "macwindow", Act = TrayAct.Open });
        // Greyed out where starting at sign-in can't be changed.
        lines.Add(new TrayLine { Text = "Start at Sign-In", Checked = f.Settings.StartAtSignIn, Enabled = f.StartAtSignInChangeable, Act = TrayAct.StartAtSignIn, Tip = "Starts NAS Sync in the notification area when you sign in to Windows" });

        // Needs Attention appears only while the overall tone is Warn or Bad.
        if (f.Overview.Overall.Tone is Tone.Warn or Tone.Bad)
        {
            lines.Add(new TrayLine { Text = "Needs Attention", Icon = "exclamationmark.triangle", Act = TrayAct.Open, Arg = "attention", Tip = "Everything that needs attention, and what you can do about it" });
        }

        // Shows only when there are conflicts, with StatusRules.Count giving the count and noun.
        if (f.Overview.Conflicts > 0)
        {
            lines.Add(new TrayLine { Text = "Resolve " + StatusRules.Count(f.Overview.Conflicts, "Conflict"), Icon = "exclamationmark.2", Act = TrayAct.Open, Arg = "conflicts" });
        }

        // Shows only when some files are held in quarantine.
        if (f.Held > 0)
        {
            lines.Add(new TrayLine { Text = "Review " + StatusRules.Count(f.Held, "File") + " in Quarantine", Icon = "exclamationmark.shield", Act = TrayAct.Open, Arg = "protect" });
        }
        lines.Add(new TrayLine { Text = "Settings", Icon = "gearshape", Act = TrayAct.Open, Arg = "settings" });
        lines.Add(new TrayLine { Text = "Help & Contact", Icon = "questionmark.circle", Act = TrayAct.Open, Arg = "help" });
    }

    /// <summary>The heading for one part of the tray — it opens that part's page.</summary>
    private static TrayLine Heading(string name, string state, string page) =>
        new() { Text = name, Detail = state, Heading = true, Act = TrayAct.Open, Arg = page, Tip = "Open " + name + " in NAS Sync" };
}
