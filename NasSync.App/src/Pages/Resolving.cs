/*
 * Carries out the choices a user makes about a pair's items that need attention, and turns each
 * outcome into a sentence for the page that owns the pair. Every action follows the same path. It
 * finds the pair in the shared app settings, or treats the id "notes" as Notes Sync. Slow
 * file-list work runs through Task.Run. DoneAsync then logs the step, syncs the pair again when
 * asked and the pair is enabled, and reloads the agent and refreshes the app state. The exclude
 * path first gathers items and checks the disks (ItemsAsync, SeenAsync), then asks once how to
 * exclude (AskExcludeAsync, Added), then writes the exclusions (AddExclusionsAsync).
 */
using System.Globalization;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using NasSync.Core;
using NasSync.Core.Agent;
using NasSync.Core.Nas;
using NasSync.Core.Status;
using NasSync.Core.Sync;
using NasSync.Core.Alerts;
using Windows.UI.Text;

namespace NasSync.App.Pages;

/// <summary>What a pair's issues lead to: ignoring, excluding, clearing, downloading, syncing again, and the dialog that asks
/// how to exclude. The Notes Sync pseudo-pair goes through the same paths under its own id.</summary>
internal static class Resolving
{
    /// <summary>Rows the exclude dialog lists before it says how many more there are.</summary>
    private const int AddedRows = 200;
    /// <summary>
    /// Reads AppState.Current on every use, so each step sees whatever state is current at that
    /// moment.
    /// </summary>
    private static AppState St => AppState.Current;

    /// <summary>
    /// Builds a fresh forgetting delegate for the default alert folder on each access. It is handed
    /// to the Attention calls so they can forget alerts for the items they change.
    /// </summary>
    private static Action<string, string> Forget => AlertCenter.ForgetIn(AlertCenter.DefaultFolder);

    /// <summary>The pair by id, <b>including the Notes Sync pseudo-id</b>, which is no pair at all.</summary>
    public static Pair? Find(string id) =>
        id == "notes" ? St.Settings.Notes.Configured ? NotesSync.PairFor(St.Settings) : null : St.Settings.FindPair(id);

    /// <summary>The words for a pair: name, the plain word for where it syncs to, where that is.</summary>
    public static ResolveSubject Subject(string id)
    {
        // Notes Sync names its cloud from the vault's service and is the only subject built with
        // the last flag set to true.
        if (id == "notes")
        {
            return new("Notes Sync", "NAS", CloudDrives.Service(St.Settings.Notes.Vault) ?? "the cloud", true);
        }
        // An id that no longer matches a pair still gets generic words, so callers can always
        // phrase a sentence.
        var p = Find(id);
        return p == null
            ? new("This Pair", "NAS", "the cloud", false)
            : new(p.DisplayName, PairSummaries.DestKind(p, St.Settings), CloudDrives.Service(p.Local) ?? "the cloud", false);
    }

    /// <summary>One pair's facts, for its reasons and actions.</summary>
    public static PairFacts Facts(Pair p) =>
        PairFacts.Of(p, St.Files, St.Safety, p.Id == "notes" ? 0 : St.Conflicts(p.Id), () => p.Id == "notes" ? "NAS" : PairSummaries.DestKind(p, St.Settings), St.Settings.Safety.Percent);

    /// <summary>The actions a pair's current reason offers; none when it has no reason.</summary>
    public static List<PairAct> Acts(Pair p) => St.Summary(p).Reason == null ? [] : PairReasons.Acts(Facts(p));

    /// <summary>A pair can be handed a sync: it's enabled, allowed on this plan, and the agent is reachable and not already
    /// running it.</summary>
    public static bool CanSync(string id)
    {
        // Notes Sync has its own enabled and configured flags, is never offered on the Basic plan,
        // and counts as running through the agent's NotesRunning flag.
        if (id == "notes")
        {
            var n = St.Settings.Notes;
            return n is { Enabled: true, Configured: true } && !St.Basic && St.Agent is { Fresh: true } s && !s.NotesRunning;
        }
        // On the Basic plan only the free pair may sync. Both the file sync feature and the pair
        // itself must be enabled, and the agent's state must be fresh.
        return St.Settings.FileSync.Enabled && St.Settings.FindPair(id) is { Enabled: true } && (!St.Basic || id == St.FreePair) && St.Agent is { Fresh: true } a && !a.RunningPairs.Contains(id);
    }

    /// <summary>A sync would run now: it can be started or already runs, and the agent is neither on battery nor on a
    /// metered network.</summary>
    private static bool SyncsNow(string id) => (CanSync(id) || Syncs(id)) && St.Agent is { OnBattery: false, OnMetered: false };

    /// <summary>The agent is running this pair right now.</summary>
    public static bool Syncs(string id) => St.Agent is { Fresh: true } a && (id == "notes" ? a.NotesRunning : a.RunningPairs.Contains(id));

    /// <summary>How much is left to do in a pair: copies that failed, plus copies not yet made.</summary>
    public static int Left(string id) => St.Files.FailuresLeft(id).Item1.Count + St.Files.NotCopied(id).Count;

    /// <summary>After a pair's exclusions change: when it gained exclusions and less is left needing attention, syncs it if
    /// that's the next step (<see cref="PairMenu.SyncAfterChoiceAsync"/> says whether it starts).</summary>
    /// <param name="had">What the pair excluded before the change.</param>
    /// <param name="left">What still needed attention before the change.</param>
    public static async Task ExclusionsChangedAsync(string id, IReadOnlyCollection<string> had, int left)
    {
        var now = St.Settings.FindPair(id);
        // Only exclusions that are new count, compared without regard to case; removing exclusions
        // never triggers this. For example, had is [a], the pair now excludes [a, b], and Left
        // drops from 5 to 3, so a sync is offered. If Left stays at 5, nothing happens.
        if (now is { Enabled: true } && now.Excludes.Except(had, StringComparer.OrdinalIgnoreCase).Any() && Left(id) < left)
        {
            await PairMenu.SyncAfterChoiceAsync(id, answered: false, lifts: false);
        }
    }

    /// <summary>Shows a sentence on the page that owns the pair.</summary>
    public static void Say(string id, string text)
    {
        // Notes Sync sentences go to its own page; every other id goes to the file sync page.
        if (id == "notes")
        {
            NotesSyncPage.Tell(text);
            return;
        }
        FileSyncPage.Tell(text);
    }

    /// <summary>One pair's action, by what it <i>means</i> (see <see cref="PairReasons"/>).</summary>
    public static async Task ActAsync(Pair p, PairAct act, Action changed)
    {
        // Notes Sync has its own set of actions, handled separately.
        if (p.Id == "notes")
        {
            await NotesActAsync(act, changed);
            return;
        }
        // Cases that return either navigate or pass changed on to the code they call. Cases that
        // break finish here and then call changed themselves.
        switch (act)
        {
            case PairAct.Review: await PairMenu.ReviewChangesAsync(p, changed); return;
            case PairAct.Choose: await PairMenu.EmptiedChoiceAsync(p, changed); return;
            case PairAct.Protection: App.Window?.ShowPage("protect"); return;
            case PairAct.Conflicts: await ConflictsDialog.ShowAsync(); break;
            case PairAct.Resolve: await ResolveSheet.ShowAsync(p.Id, changed); return;
            case PairAct.Again: await PairMenu.SyncAsync(new[] { p }, changed); return;
            case PairAct.Exclude: await ExcludeNeedingAsync([p]); break;
            // IgnoreAsync and ClearAsync return the sentence to show, so Say can put it on the
            // pair's page.
            case PairAct.Ignore: Say(p.Id, await IgnoreAsync(p.Id)); break;
            case PairAct.Clear: Say(p.Id, await ClearAsync([p.Id])); break;
            case PairAct.UseDrive: await PairMenu.UseDriveAsync(p, changed); return;
            case PairAct.Shares: App.Window?.ShowPage("shares"); return;
            case PairAct.Drives: App.Window?.ShowPage("volumes"); return;
            case PairAct.Pause: await PairMenu.PauseAsync([p], on: false, changed); return;
            case PairAct.Exclusions: await ExcludeSheet.ShowAsync(p, changed); return;
            default: PairMenu.ViewLog(p); return;
        }
        changed();
    }

    /// <summary>Notes Sync's twin of <see cref="ActAsync"/>.</summary>
    private static async Task NotesActAsync(PairAct act, Action changed)
    {
        // This follows the same break-or-return rule as ActAsync. Anything not matched opens the
        // Notes page.
        switch (act)
        {
            case PairAct.Resolve: await ResolveSheet.ShowAsync("notes", changed); return;
            case PairAct.Review: await PairMenu.ReviewChangesAsync(NotesSync.PairFor(St.Settings), changed); return;
            case PairAct.Choose: await PairMenu.EmptiedChoiceAsync(NotesSync.PairFor(St.Settings), changed); return;
            case PairAct.Conflicts: await ConflictsDialog.ShowAsync(); break;
            case PairAct.Again: await SyncNotesAsync(); break;
            case PairAct.Ignore: Say("notes", await IgnoreAsync("notes")); break;
            case PairAct.Clear: Say("notes", await ClearAsync(["notes"])); break;
            case PairAct.Shares: App.Window?.ShowPage("shares"); return;
            case PairAct.Drives: App.Window?.ShowPage("volumes"); return;
            case PairAct.Protection: App.Window?.ShowPage("protect"); return;
            case PairAct.Log: NotesSyncPage.ViewLog(); return;
            default: App.Window?.ShowPage("notes"); return;
        }
        changed();
    }

    /// <summary>Ignores what needs attention in a pair (all of it, or the items given), then syncs it if that's the next step.</summary>
    public static async Task<string> IgnoreAsync(string id, IReadOnlyList<ResolveItem>? items = null)
    {
        // The name is read before the work runs, so the sentence uses the pair's name as it was at
        // the start.
        var name = Subject(id).Name;
        // Ignore reads and writes the file lists, so it runs off the page thread.
        var done = await Task.Run(() => Ignore(id, items));
        // When Ignore reports a problem, the log gets that text instead of a count. A sync follows
        // only if Ignore says one should.
        await DoneAsync(id, done.Problem ?? Resolve.CountItems(done.Ignored) + " ignored", done.Sync);
        return done.Problem ?? Resolve.Ignored(name, done.Ignored);
    }

    /// <summary>
    /// With no items given, everything currently needing attention in the pair is ignored.
    /// Otherwise only the issues behind the given items are ignored.
    /// </summary>
    private static IgnoreDone Ignore(string id, IReadOnlyList<ResolveItem>? items) =>
        Attention.Ignore(St.Files, St.Safety, id, items == null ? Attention.Items(St.Files, id) : items.Select(i => i.Issue).ToList(), Forget);

    /// <summary>Ignores what needs attention in several pairs; a single pair is worded as one.</summary>
    public static async Task<string> IgnoreAsync(IReadOnlyList<Pair> ps)
    {
        // A single pair goes through the one-pair path so the sentence names it.
        if (ps is [var only])
        {
            return await IgnoreAsync(only.Id);
        }
        var n = 0;
        var pairs = 0;
        var problems = new List<string>();
        foreach (var p in ps)
        {
            // Pairs are handled one after another. Each one passes null, so it ignores all of its
            // items.
            var done = await Task.Run(() => Ignore(p.Id, null));
            if (done.Ignored > 0)
            {
                n += done.Ignored;
                pairs++;
                // show is false so the agent reload and refresh happen once, after the loop,
                // instead of once per pair.
                await DoneAsync(p.Id, Resolve.CountItems(done.Ignored) + " ignored", done.Sync, show: false);
            }
            else if (done.Problem == "NAS Sync can't get at the list of what's ignored right now, so nothing was changed. Try again in a moment.")
            {
                problems.Add(p.DisplayName + ": " + done.Problem);
            }
        }
        await ShowAsync();
        return Resolve.IgnoredIn(n, pairs, problems);
    }

    /// <summary>Puts ignored items back (all of a pair's, or the items given), then syncs the pair if it's enabled. When the
    /// list of what's ignored can't be changed, says so instead.</summary>
    public static async Task<string> UnignoreAsync(string id, IReadOnlyList<ResolveItem>? items = null)
    {
        var name = Subject(id).Name;
        var (n, ok) = await Task.Run(() =>
        {
            // The list is copied from the given items, or it is all of the pair's ignored items.
            // Its Count is the number reported afterwards.
            IReadOnlyList<PairIssue> those = items == null ? St.Files.IgnoredItems(id) : new List<PairIssue>(items.Select(i => i.Issue));
            // StopIgnoring reports whether the ignored list could be changed. When it couldn't,
            // the sentence below is returned and no log entry or sync follows.
            var ok = St.Files.StopIgnoring(id, those);
            // Once items stop being ignored, cleared entries that no longer apply are forgotten as
            // well.
            Attention.ForgetCleared(St.Files, St.Safety, id);
            return (those.Count, ok);
        });
        if (!ok)
        {
            return "NAS Sync can't get at the list of what's ignored right now, so nothing was changed. Try again in a moment.";
        }
        // This always asks DoneAsync to sync, and DoneAsync only does so if the pair is enabled.
        await DoneAsync(id, Resolve.CountItems(n) + " not ignored any more", true);
        // The count is the number of items given when there were any, and otherwise the number of
        // ignored items found. SyncsNow decides whether the sentence says a sync is running.
        return Resolve.NotIgnored(name, items?.Count ?? n, SyncsNow(id));
    }

    /// <summary>Adds exclusions for what needed attention in a pair, the way chosen (<see cref="ExcludeHow"/>), and syncs it
    /// if that's the next step.</summary>
    public static async Task<string> ExcludeAsync(string id, IReadOnlyList<ResolveItem> items, ExcludeHow how)
    {
        var name = Subject(id).Name;
        var (n, problem) = await AddExclusionsAsync(id, items, how);
        // A sync is requested only when the exclusions were added without a problem.
        await DoneAsync(id, problem ?? StatusRules.Count(n, "exclusion") + " added for what needed attention", problem == null);
        return problem ?? Resolve.Excluded(name, n);
    }

    /// <summary>Adds the chosen exclusions to a pair's settings (reading them afresh, so other pairs' edits aren't
    /// overwritten), then leaves out of its lists what they now exclude.</summary>
    private static async Task<(int Added, string? Problem)> AddExclusionsAsync(string id, IReadOnlyList<ResolveItem> items, ExcludeHow how)
    {
        var p = St.Settings.FindPair(id);
        if (p == null)
        {
            return (0, "That pair doesn't exist any more.");
        }
        // Attention.Exclude works out which patterns to add, given what the pair already excludes
        // and whether each item is a folder, or gives a problem instead.
        var (add, problem) = Attention.Exclude(p.Excludes, items.Select(i => (i.Issue.Path, i.Folder)).ToList(), how);
        if (problem != null)
        {
            return (0, problem);
        }
        if (add.Count > 0)
        {
            // The change is made to the settings as ChangeAsync hands them over, with the pair
            // looked up again there. Entries already present, in any case, are skipped. If the
            // pair vanished in the meantime, nothing is added.
            await St.ChangeAsync(s =>
            {
                var fresh = s.FindPair(id);
                if (fresh != null)
                {
                    fresh.Excludes.AddRange(add.Where(a => !fresh.Excludes.Contains(a, StringComparer.OrdinalIgnoreCase)));
                }
            });
        }
        // The settings are read again after the change, so the newly added exclusions take effect.
        // A pair that is gone counts as excluding nothing.
        await Task.Run(() => Attention.LeaveOutExcluded(St.Files, St.Safety, id, St.Settings.FindPair(id)?.Excludes ?? new List<string>(), Forget));
        // The count is what Attention.Exclude proposed, even if some of it was already in the
        // settings.
        return (add.Count, null);
    }

    /// <summary>Clears what needs attention in each pair, and says which pairs were cleared.</summary>
    public static async Task<string> ClearAsync(IReadOnlyList<string> ids)
    {
        // ToList runs every Clear inside Task.Run. Only ids whose Clear returned true are logged
        // and named in the sentence.
        var cleared = await Task.Run(() => ids.Where(id => Attention.Clear(St.Files, St.Safety, id, Forget)).ToList());
        foreach (var id in cleared)
        {
            Write(id, "cleared");
        }
        await ShowAsync();
        return Resolve.Cleared(cleared.Select(id => Subject(id).Name).ToList());
    }

    /// <summary>Makes a pair's cleared items need attention again.</summary>
    public static async Task UnclearAsync(string id)
    {
        // Unlike the other actions, this runs on the calling thread.
        Attention.Unclear(St.Files, id);
        Write(id, "needs attention again");
        await ShowAsync();
    }

    /// <summary>One fix for the items given: Again runs the pair's sync again; otherwise asks the cloud service to download
    /// the files and drops their cloud warnings, then syncs the pair if that's the next step.</summary>
    public static async Task<string> FixAsync(string id, ResolveFix fix, IReadOnlyList<ResolveItem> items)
    {
        var s = Subject(id);
        if (fix == ResolveFix.Again)
        {
            // Again doesn't touch the items; it only runs the pair's sync again.
            return await AgainAsync(id);
        }
        // Paths are matched ordinally, so a path differing only in case is not treated as asked
        // for.
        var asked = items.Select(i => i.Issue.Path).ToHashSet(StringComparer.Ordinal);
        await Task.Run(() =>
        {
            FillSpill.AskToDownload(St.Files, id, asked);
            // This drops only the cloud warnings for the asked paths. For example, with a.txt
            // asked, a cloud warning on a.txt goes, while another kind of issue on a.txt and any
            // issue on b.txt stay.
            St.Files.KeepIssues(id, i => !asked.Contains(i.Path) || !CloudFetch.IsCloudWarning(i.Why));
        });
        await DoneAsync(id, "chose Download Them for " + StatusRules.Count(asked.Count, "file") + " only in " + s.Cloud, true);
        return Resolve.Downloading(s.Name, asked.Count, s.Cloud, SyncsNow(id));
    }

    /// <summary>Runs the pair's normal sync again and words the outcome; Notes Sync goes through its own Sync Now.</summary>
    public static async Task<string> AgainAsync(string id)
    {
        if (id == "notes")
        {
            var answer = await SyncNotesAsync();
            return SyncWords.Again("Notes Sync", answer);
        }
        var p = St.Settings.FindPair(id);
        if (p == null)
        {
            return "That pair doesn't exist any more.";
        }
        var outcome = await PairMenu.SyncAsync([p], St.Refresh);
        // One result gives the pair's name and answer. Any other shape, such as an empty list, is
        // worded as the pair being paused.
        return outcome is [var done] ? SyncWords.Again(done.Item1, done.Item2) : SyncWords.Paused(p.DisplayName);
    }

    /// <summary>Notes Sync's Sync Now: asks the agent, and tells the Notes Sync page the answer unless a run started or was
    /// joined.</summary>
    private static async Task<string> SyncNotesAsync()
    {
        // answer is null when the agent gives no reply.
        var answer = (await AppState.SendAsync("sync-now", "notes"))?.Answer;
        Log.Write("app", "Notes Sync: Sync Now");
        // An empty text is passed when a run started or was joined, and any other answer, null
        // included, is worded for the page.
        NotesSyncPage.Tell(answer is "started" or "joined" ? "" : SyncWords.Now([("Notes Sync", answer)]));
        // Waits 400 ms, then refreshes the app state.
        await Task.Delay(400);
        St.Refresh();
        return answer;
    }

    /// <summary>Adds exclusions for what needed attention in one or many pairs: the way to exclude is asked once
    /// (<see cref="AskExcludeAsync"/>), and every pair excludes the same way.</summary>
    public static async Task ExcludeNeedingAsync(IReadOnlyList<Pair> ps)
    {
        var all = new List<(Pair P, List<ResolveItem> Items)>();
        foreach (var p in ps)
        {
            // Pairs whose list comes back empty are left out, so the dialog and counts cover only
            // pairs with something to exclude.
            var items = await ItemsAsync(p);
            if (items is { Count: > 0 })
            {
                all.Add((p, items));
            }
        }
        if (all.Count == 0)
        {
            // Nothing was found in any pair, so one sentence says so and the pages are refreshed.
            FileSyncPage.Tell(ps is [var only] ? only.DisplayName + ": nothing is left to exclude." : "Nothing is left to exclude.");
            await ShowAsync();
            return;
        }
        if (all is [var one])
        {
            // One pair is asked about with its own words and its current exclusions. Dismissing
            // the dialog does nothing and says nothing.
            var how = await AskExcludeAsync(Subject(one.P.Id), one.Items, [(Find(one.P.Id)?.Excludes ?? [], one.Items)]);
            if (how is { } h)
            {
                FileSyncPage.Tell(await ExcludeAsync(one.P.Id, one.Items, h));
            }
            return;
        }
        // Each pair's current exclusions and items are passed on, so the dialog can pick its first
        // choice across all of them. An unknown pair counts as excluding nothing.
        var many = all.Select(x => ((IReadOnlyCollection<string>)(Find(x.P.Id)?.Excludes ?? []), (IReadOnlyList<ResolveItem>)x.Items)).ToList();
        var subject = new ResolveSubject($"{all.Count} pairs", "NAS", "the cloud", false);
        // The dialog lists the items of every pair together, under a subject such as "3 pairs".
        var how2 = await AskExcludeAsync(subject, [.. all.SelectMany(x => x.Items)], many);
        if (how2 is not { } pick)
        {
            return;
        }
        var done = 0;
        var said = new List<string>();
        foreach (var (p, items) in all)
        {
            // The single chosen way is applied to each pair in turn. Problems are collected with
            // the pair's name instead of stopping the loop.
            var (added, problem) = await AddExclusionsAsync(p.Id, items, pick);
            await DoneAsync(p.Id, problem ?? StatusRules.Count(added, "exclusion") + " added for what needed attention", problem == null, show: false);
            if (problem == null)
            {
                done++;
            }
            else
            {
                said.Add(p.DisplayName + ": " + problem);
            }
        }
        await ShowAsync();
        FileSyncPage.Tell(Resolve.ExcludedIn(done, said));
    }

    /// <summary>What needs attention in one pair, with what's known about its folders (<see cref="SeenAsync"/>).</summary>
    private static async Task<List<ResolveItem>?> ItemsAsync(Pair p)
    {
        // Passing null asks for everything that needs attention in the pair.
        var it = await Task.Run(() => Resolve.Info(St.Files, St.Safety, p.Id, null));
        if (it.Items.Count == 0)
        {
            return [];
        }
        // An empty folder set means no item counts as a folder.
        var (folders, places) = await SeenAsync(p, it.Items);
        // Resolve.Seen filters the items using whether each path was found to be a folder.
        var usable = Resolve.Seen(it, folders.Contains);
        return usable.Items.ToList();
    }

    /// <summary>Where each item is, and which are folders: the local side first, then the NAS for what wasn't found there.
    /// Off the page thread, and it gives up after a few seconds, since a share may be asleep.</summary>
    public static async Task<(HashSet<string> Folders, Dictionary<string, string> Places)> SeenAsync(Pair p, IReadOnlyList<ResolveItem> items)
    {
        var folders = new HashSet<string>(StringComparer.Ordinal);
        var places = new Dictionary<string, string>(StringComparer.Ordinal);
        var nas = St.Settings.Nas;
        // Each path is looked up once, however many items share it.
        var paths = items.Select(i => i.Issue.Path).Distinct(StringComparer.Ordinal).ToList();
        var looking = Task.Run(() =>
        {
            var mine = new List<(string Path, string Place, bool Folder)>();
            // The 4000 ms deadline is checked before each path, so a single slow lookup can run
            // past it.
            var until = Environment.TickCount64 + 4000;
            void find(string root, IEnumerable<string> rest)
            {
                foreach (var path in rest)
                {
                    if (Environment.TickCount64 > until)
                    {
                        return;
                    }
                    // A null place, or a place whose attributes can't be read, leaves the path out
                    // of the results.
                    string? place = Resolve.Place(root, path);
                    if (place != null && Kind(place) is { } folder)
                    {
                        mine.Add((path, place, folder));
                    }
                }
            }
            find(p.Local, paths);
            var found = mine.Select(x => x.Path).ToHashSet(StringComparer.Ordinal);
            // The NAS is searched only for paths not found locally, only when the pair has a NAS
            // path, and only when ShareKeeper allows it. For example, if 3 of 5 paths are found
            // locally, the NAS is asked about the other 2.
            if (found.Count < paths.Count && p.Nas.Length > 0 && ShareKeeper.MayLook(nas, p.Nas, new WindowsNet()))
            {
                find(p.Nas, paths.Where(x => !found.Contains(x)));
            }
            return mine;
        });
        // If the lookup takes longer than 5000 ms, empty results are returned and whatever it
        // finds later is discarded.
        if (await Task.WhenAny(looking, Task.Delay(5000)) == looking)
        {
            foreach (var (Path, Place, Folder) in await looking)
            {
                places[Path] = Place;
                if (Folder)
                {
                    folders.Add(Path);
                }
            }
        }
        return (folders, places);
    }

    /// <summary>
    /// Gives true for a folder and false for a file. It gives null when the attributes can't be
    /// read for one of the caught reasons, and Seen then skips that path.
    /// </summary>
    private static bool? Kind(string place)
    {
        try
        {
            return File.GetAttributes(place).HasFlag(FileAttributes.Directory);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>Logs what was done, syncs it if that's the next step (<see cref="PairMenu.SyncAfterChoiceAsync"/>), and
    /// refreshes the pages unless told not to.</summary>
    private static async Task DoneAsync(string id, string what, bool sync, bool show = true)
    {
        Write(id, what);
        // Notes Sync depends on its own enabled flag, and a pair must still exist and be enabled.
        // Otherwise only the log entry and the refresh happen.
        if (sync && (id == "notes" ? St.Settings.Notes.Enabled : St.Settings.FindPair(id) is { Enabled: true } p))
        {
            await PairMenu.SyncAfterChoiceAsync(id, answered: false, lifts: false);
        }
        if (show)
        {
            await ShowAsync();
        }
    }

    /// <summary>Asks the agent to reload, then refreshes the app's state.</summary>
    private static async Task ShowAsync()
    {
        // The agent is told to reload before the state is refreshed, so the refresh reads the
        // agent's updated view.
        await AppState.SendAsync("reload");
        St.Refresh();
    }

    private static void Write(string id, string what)
    {
        // Each line is tagged with the pair's name in brackets, for example "[Photos] cleared".
        Log.Write("app", "[" + Subject(id).Name + "] " + what);
    }

    /// <summary>Asks how to exclude the items: one choice per way, showing what each adds to the exclusions. Null when nothing
    /// can be excluded by name or the dialog is closed.</summary>
    public static async Task<ExcludeHow?> AskExcludeAsync(ResolveSubject subject, IReadOnlyList<ResolveItem> items, IReadOnlyList<(IReadOnlyCollection<string> Excludes, IReadOnlyList<ResolveItem> Items)> pairs)
    {
        // With no way to exclude the items by name, an explanation is shown and null is returned
        // without a choice.
        var choices = Resolve.ExcludeChoices(items);
        if (choices.Count == 0)
        {
            await Ui.ShowAsync(new Dialog
            {
                Badge = "\uE71C", Tint = Ui.Orange,
                Title = "These can't be excluded by name",
                Subtitle = "A list of exclusions can't hold such names. Exclude the folder they're in instead: right-click the pair and choose Exclusions.",
                Close = Ui.OkButton,
            });
            return null;
        }
        // FirstIn picks which way starts selected, from the choices and each pair's current
        // exclusions and items.
        var first = Resolve.FirstIn(choices, pairs);
        var chosen = choices[first];
        var added = new Border { Padding = new(12), CornerRadius = new(10), Background = Mac.Wash(0.05) };
        // Each item contributes its own path if it's a folder, or its parent otherwise. Added uses
        // this set to tell folder rows from file rows.
        var folders = items.Select(i => i.Folder ? i.Path : i.Parent).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The preview is rebuilt from scratch each time the chosen way changes.
        void update() => added.Child = Added(chosen, folders);
        var radios = new MacRadioGroup();
        foreach (var c in choices)
        {
            radios.Items.Add(c.Title);
        }
        radios.SelectedIndex = first;
        AutomationProperties.SetName(radios, "What to exclude");
        AutomationProperties.SetAutomationId(radios, "ExcludeWhat");
        radios.SelectionChanged += (_, _) =>
        {
            // A selection of -1 leaves the previous choice and its preview in place.
            if (radios.SelectedIndex >= 0)
            {
                chosen = choices[radios.SelectedIndex];
                update();
            }
        };
        update();
        var body = new StackPanel { Spacing = 12, Children = { radios } };
        // The note is worked out from the choices and the first index, and is only added when it
        // has text.
        if (Resolve.TooMany(choices, first) is { Length: > 0 } many)
        {
            var note = Mac.Secondary(many, "MacCaption", wrap: true);
            AutomationProperties.SetAutomationId(note, "ExcludeTooMany");
            body.Children.Add(note);
        }
        body.Children.Add(added);
        var result = await Ui.ShowAsync(new Dialog
        {
            Badge = "\uE71C", Tint = Ui.Blue,
            Title = $"Exclude {Resolve.Count(items)} from {subject.Name}?",
            Subtitle = "What's excluded is left alone on both sides: never copied, never deleted by itself.",
            Accessory = body,
            Callout = "Copies that are already on the other side stay there. To sync something again, take it off the list: right-click the pair and choose Exclusions.",
            Primary = "Exclude",
        });
        // Only the Exclude button gives a way to exclude; any other way of closing the dialog
        // gives null.
        return result != ContentDialogResult.Primary ? null : chosen.How;
    }

    /// <summary>What the chosen way adds to the pair's exclusions, one row each.</summary>
    private static StackPanel Added(ExcludeChoice c, HashSet<string> folders)
    {
        var panel = new StackPanel { Spacing = 6 };
        var head = new Grid();
        head.Children.Add(Mac.Text("Added to the pair's exclusions", "MacCallout", weight: FontWeights.SemiBold));
        // A count is shown in the header only when there is more than one row.
        if (c.Add.Count > 1)
        {
            var count = Mac.Secondary(c.Add.Count.ToString("N0", CultureInfo.CurrentCulture), "MacCaption");
            count.HorizontalAlignment = HorizontalAlignment.Right;
            count.VerticalAlignment = VerticalAlignment.Center;
            head.Children.Add(count);
        }
        panel.Children.Add(head);
        var lines = new StackPanel { Spacing = 4 };
        // At most AddedRows rows are built, which keeps the dialog quick for large lists.
        foreach (var f in c.Add.Take(AddedRows))
        {
            var shown = Resolve.ExclusionShown(f);
            var exact = DefaultIgnores.ExactPath(f) != null;
            // Patterns that aren't exact paths get the Letter glyph. Exact paths get one glyph if
            // they are among the items' folders and another if not.
            var row = new Grid { ColumnSpacing = 6, Children = { Mac.Symbol(!exact ? Glyphs.Letter : folders.Contains(shown) ? "\uE8B7" : "\uE8A5", 13, Mac.B("MacSecondaryText")) } };
            row.ColumnDefinitions.Add(new() { Width = new(18) });
            row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            var name = Mac.Fitted(shown, "MacCallout", Mac.Cut.Folder);
            Grid.SetColumn(name, 1);
            row.Children.Add(name);
            lines.Children.Add(row);
        }
        // For example, 250 patterns show 200 rows and then "and 50 more".
        if (c.Add.Count > AddedRows)
        {
            lines.Children.Add(Mac.Secondary("and " + (c.Add.Count - AddedRows).ToString("N0", CultureInfo.CurrentCulture) + " more", "MacCaption"));
        }
        // Past eight rows the list scrolls in a fixed height, with the lines below it still outside.
        panel.Children.Add(c.Add.Count <= 8 ? lines : new ScrollViewer { Content = lines, Height = 176, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // Cant counts the items this way couldn't name, and a line is added only when there are
        // some.
        if (c.Cant > 0)
        {
            panel.Children.Add(Mac.Secondary(Resolve.CountItems(c.Cant) + " can't be listed by name.", "MacCaption", wrap: true));
        }
        // Only the Names way gets this extra note.
        if (c.How == ExcludeHow.Names)
        {
            panel.Children.Add(Mac.Secondary("What's excluded by its name goes with the folder it's in when that's deleted or renamed on the other side.", "MacCaption", wrap: true));
        }
        return panel;
    }

    /// <summary>
    /// Symbol glyph strings named for reuse, as Letter is in Added.
    /// </summary>
    internal static class Glyphs
    {
        public const string Letter = "\uE8D2";
        public const string Long = "\uE8E9";
        public const string NoNetwork = "\uF384";
        public const string Link = "\uE71B";
        public const string Not = "\uE733";
    }
}
