/*
 * Holds File Protection's state in static fields so that every re-created window sees the same
 * numbers, and turns the page's buttons into calls on the shared Protection object from AppState.
 * Reload pulls in the hash list's meta and the findings, and from the findings it derives the
 * quarantined list, its ids and its byte total. Long work runs under Task.Run: updating the list,
 * checking a folder, putting files back and deleting them. While it runs, a flag such as Updating,
 * Scanning or Working is set, and Changed is raised before and after so listeners redraw. A check
 * also pushes Progress through the UI dispatcher. The remaining methods build the dialogs that ask
 * before acting or report how an act went.
 */
using System.Globalization;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;

namespace NasSync.App.Pages;

/// <summary>
/// The one copy of what File Protection is doing that the page and the sidebar
/// both read, and the updating, checking, putting back and deleting behind its
/// buttons. The window is re-created every time it is opened, so state that lived
/// in the page would start over.
/// </summary>
internal static class ProtectStore
{
    /// <summary>
    /// Set only while Update runs here. _updatingElsewhere mirrors P.Updating as of the last
    /// Reload, so Updating also covers an update that this store didn't start.
    /// </summary>
    private static bool _updatingHere;
    private static bool _updatingElsewhere;
    /// <summary>
    /// Volatile because the scan's stop callback reads it on a worker thread while StopScan writes
    /// it on the UI thread.
    /// </summary>
    private static volatile bool _stop;

    /// <summary>
    /// Read from AppState.Current on every use, so it always follows the current state object.
    /// </summary>
    private static NasSync.Core.Protect.Protection P => AppState.Current.Protect;

    /// <summary>Quarantine was changed: the page reloads and everything refreshes.</summary>
    public static event Action? Changed;

    /// <summary>A running check reported new numbers in <see cref="Status"/>.</summary>
    public static event Action? Progress;

    /// <summary>
    /// The total size of the quarantined findings, with a missing size counted as zero. Only Reload
    /// sets it.
    /// </summary>
    public static long HeldBytes { get; private set; }

    /// <summary>The hash list is being updated, by this window or elsewhere.</summary>
    public static bool Updating => _updatingHere || _updatingElsewhere;

    /// <summary>The name of the folder being checked, or null when no check is running.</summary>
    public static string? Scanning { get; private set; }

    /// <summary>Stop was pressed and the check hasn't ended yet.</summary>
    public static bool Stopping { get; private set; }

    /// <summary>What is being done to the selected quarantined files just now.</summary>
    public static string? Working { get; private set; }

    public static NasSync.Core.ProtectSettings Options => AppState.Current.Settings.Protect;

    /// <summary>
    /// Starts with no hashes until the first Reload, so ScanAsync and SetAsync see Meta.Count as
    /// zero until then.
    /// </summary>
    public static Core.Protect.ProtectMeta Meta { get; private set; } = new Core.Protect.ProtectMeta();

    /// <summary>
    /// Every finding as P.Found returns it, including ones already put back or deleted. Held is the
    /// subset still in quarantine.
    /// </summary>
    public static List<Core.Protect.Finding> Found { get; private set; } = [];

    public static List<Core.Protect.Finding> Held { get; private set; } = [];

    /// <summary>
    /// Compared ordinally, the same way Items and Reload build their sets, so an id matches only
    /// when its characters are identical.
    /// </summary>
    public static HashSet<string> HeldIds { get; private set; } = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// The last stamp Reload saw. The findings are re-read only when P.FoundStamp returns something
    /// that differs from this.
    /// </summary>
    private static string _foundStamp = "\0";

    /// <summary>
    /// Replaced rather than changed in place: ScanAsync sets a fresh one when a check starts, and
    /// each progress report swaps in the scan's own object.
    /// </summary>
    public static Core.Protect.ScanStatus Status { get; private set; } = new Core.Protect.ScanStatus();

    /// <summary>
    /// Raises only Changed. Progress is invoked separately, and only from a running check.
    /// </summary>
    private static void Raise() => Changed?.Invoke();

    /// <summary>Re-read the hash list's state and what is in quarantine.</summary>
    public static void Reload()
    {
        // Meta and the updating flag are refreshed on every call, unlike the findings below.
        Meta = P.Meta();
        // This picks up an update running in Protection that this store didn't start.
        _updatingElsewhere = P.Updating;
        // The findings are only re-read when their stamp changed.
        var stamp = P.FoundStamp();
        if (stamp != _foundStamp)
        {
            // The stamp is stored before reading, so the next Reload skips the re-read unless the
            // stamp moves again.
            _foundStamp = stamp;
            Found = P.Found();
            // Held reverses P.Found's order. For example, if A, B and C are all held, Held is C,
            // B, A.
            Held = [.. Found.Where(f => f.IsHeld).Reverse()];
            HeldIds = Held.Select(f => f.Id).ToHashSet(StringComparer.Ordinal);
            // Sums Size with null counted as 0. For example, sizes 100, null and 50 give 150.
            HeldBytes = Held.Sum(f => f.Size ?? 0);
        }
    }

    /// <summary>File Protection's light in the sidebar.</summary>
    public static Core.Light Light()
    {
        var s = AppState.Current;
        return Core.Status.Lights.ProtectLight(s.Settings, s.Files,
            new Core.Protect.ProtectFacts(Held.Count, Meta.Count, Meta.Updated, Updating));
    }

    /// <summary>Where a finding came from, folded for a sort or a filter.</summary>
    public static string From(Core.Protect.Finding f)
    {
        // The two quarantine columns are joined with no separator, giving one string to sort or
        // filter on.
        var (where, folder) = Core.Protect.QuarantineColumns.From(f);
        return where + folder;
    }

    /// <summary>
    /// The argument is Unix seconds as a double. It is multiplied by 1000 and truncated, so 1.5
    /// becomes 1500 ms, and anything under a millisecond is dropped.
    /// </summary>
    public static DateTime Local(double unix)
        => DateTimeOffset.FromUnixTimeMilliseconds((long)(unix * 1000)).LocalDateTime;

    /// <summary>When the hash list was updated, the way it reads "Updated X ago" in the status.</summary>
    public static string Ago(double unix) => Core.Status.Words.AgoLong(
        DateTimeOffset.FromUnixTimeMilliseconds((long)(unix * 1000)).UtcDateTime);

    /// <summary>"1,204 files" and group headers agree on how a number reads.</summary>
    public static string Count(int n, string word) => n.ToString("N0") + " " + word + (n == 1 ? "" : "s");

    /// <summary>The quarantined findings with these ids.</summary>
    public static List<Core.Protect.Finding> Items(IEnumerable<string> ids)
    {
        // The result keeps Held's order, not the order of the ids. Ids that aren't in quarantine
        // drop out, and duplicate ids collapse to one.
        var want = ids.ToHashSet(StringComparer.Ordinal);
        return [.. Held.Where(f => want.Contains(f.Id))];
    }

    /// <summary>
    /// Applies the change to the Protect settings through AppState, logs it with the caller's
    /// wording, and raises Changed.
    /// </summary>
    public static async Task SetAsync(Action<Core.ProtectSettings> change, string said)
    {
        await AppState.Current.ChangeAsync(s => change(s.Protect));
        Core.Log.Write("app", "File Protection: " + said);
        // When protection is on but no hashes are loaded yet, an update is started. Update is
        // async void, so it isn't awaited here.
        if (Options.On && Meta.Count == 0)
        {
            Update();
        }

        Raise();
    }

    /// <summary>Turn the mass-change guard on or off and set its percentage.</summary>
    public static async Task SetSafetyAsync(bool on, int percent)
    {
        // The percentage is stored exactly as given. No range check happens here.
        await AppState.Current.ChangeAsync(s =>
        {
            s.Safety.Enabled = on;
            s.Safety.Percent = percent;
        });
        Core.Log.Write("app", $"mass-change guard {(on ? "on" : "off")}, {percent}%");
        Raise();
    }

    /// <summary>Update the hash list, off the UI thread.</summary>
    public static async void Update()
    {
        // Returns when an update is running anywhere, so two updates never start from this store.
        if (Updating)
        {
            return;
        }

        // The flag is set before Raise, so listeners already see Updating as true when they
        // redraw.
        _updatingHere = true;
        Raise();
        // UpdateList runs on a worker thread. It returns null on success or a failure text, which
        // is logged below.
        var failure = await Task.Run(() => P.UpdateList(true));
        Core.Log.Write("protect",
            failure is null ? $"hash list up to date: {P.Meta().Count:N0} hashes" : "File Protection couldn't update its hash list: " + failure);
        // Cleared before Reload, so after Reload, Updating reflects only an update running
        // elsewhere.
        _updatingHere = false;
        Reload();
        Raise();
        // Refreshes AppState after the Reload, so the hash count it reads from Meta is the new
        // one.
        AppState.Current.Refresh();
    }

    /// <summary>Choose a folder and check it.</summary>
    public static async Task ChooseAndScanAsync()
    {
        // A non-null Scanning means a check is already running, so a second one isn't started.
        if (App.Window is null || Scanning is not null)
        {
            return;
        }

        // The chooser starts in This PC.
        var chosen = FolderDialog.Pick("::{20D04FE0-3AEA-1069-A2D8-08002B30309D}", "Choose a folder to check against the hash list", "Check", 0);
        // Null with no Failure means the chooser was cancelled, so nothing is shown. Null with a
        // Failure means the chooser itself didn't open.
        if (chosen is not null)
        {
            await ScanAsync(chosen);
        }
        else if (FolderDialog.Failure is { } chooserStopped)
        {
            await ProblemAsync("No folder was checked", "Windows' folder chooser didn't open (" + chooserStopped + ").");
        }
    }

    public static async Task ScanAsync(string path)
    {
        // Only one check runs at a time.
        if (Scanning is not null)
        {
            return;
        }

        // With no hashes there is nothing to compare against. An update is started, the user is
        // told, and no check runs.
        if (Meta.Count == 0)
        {
            Update();
            await ProblemAsync("The hash list isn't here yet", "File Protection downloads it first. Try again in a minute, or click Update Now.");
            return;
        }

        // Trailing separators are trimmed first, so "D:\Photos\" gives "Photos". A drive root such
        // as "D:\" yields no name, so the full path is used instead.
        var name = Path.GetFileName(path.TrimEnd('\\', '/'));
        name = name.Length > 0 ? name : path;
        // All of this is reset before Raise, so listeners see a fresh check with zeroed numbers
        // and no stale stop request.
        _stop = false;
        Stopping = false;
        Scanning = name;
        Status = new Core.Protect.ScanStatus();
        Raise();
        Core.Log.Write("protect", "checking " + path);
        // The dispatcher is captured here on the calling UI thread, because the progress callback
        // runs on the scan's worker thread.
        var queue = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
        // Scans just this one path. Reports go to the callback, and the stop test reads _stop on
        // each call.
        var result = await Task.Run(() => P.Scan([path], "scan", name, true, null, s =>
        {
            // Each report is posted back to the UI thread before Status changes.
            GuardedQueue.Post(queue, () =>
            {
                // A report that lands after Scanning was cleared is dropped, so a late report
                // can't overwrite the finished state.
                if (Scanning is not null)
                {
                    Status = s;
                    Progress?.Invoke();
                }
            });
        }, () => _stop, false));
        // The log line records how many files were checked out of the total, how many were moved,
        // how many couldn't be moved, and whether the check was stopped.
        Core.Log.Write("protect",
            $"checked {path}: {result.Checked:N0} of {result.Total:N0} files, {result.Found.Count} moved to quarantine, {result.NotMoved.Count} couldn't be moved{(result.Stopped ? " (stopped)" : "")}");
        // Cleared before Reload and Raise, so the page redraws with no check running and the new
        // quarantine contents.
        Scanning = null;
        Stopping = false;
        Reload();
        Raise();
        AppState.Current.Refresh();
        // The verdict appears only after the state is refreshed, so the page behind it already
        // lists the new findings.
        await Ui.ShowAsync(CheckDialog(result, name));
    }

    /// <summary>Ask the running check to stop.</summary>
    public static void StopScan()
    {
        // Only sets flags. The check ends at its own pace once it sees _stop, and Stopping stays
        // true until ScanAsync clears it.
        _stop = true;
        Stopping = true;
        Raise();
    }

    /// <summary>The verdict shown when a check ends.</summary>
    public static Dialog CheckDialog(Core.Protect.ScanResult r, string name)
    {
        // Names of the files moved to quarantine, and names of the matches that stayed in place.
        var listed = r.Found.Select(f => f.Name).ToList();
        var kept = r.NotMoved.Select(n => Path.GetFileName(n)).ToList();
        var noteLines = new List<string>();
        // Files counted as checked but not read. For example, Checked 10 and Read 7 gives a note
        // about 3 unchanged files.
        var unAsked = r.Checked - r.Read;
        if (unAsked > 0)
        {
            noteLines.Add($"{Count(unAsked, "file")} hadn't changed since {name} was last checked, so {(unAsked == 1 ? "it wasn't" : "they weren't")} read again.");
        }

        if (r.TooBig > 0)
        {
            noteLines.Add($"{Count(r.TooBig, "file")} over 1 GB {(r.TooBig == 1 ? "wasn't" : "weren't")} checked.");
        }

        if (r.Unreadable > 0)
        {
            noteLines.Add($"{Count(r.Unreadable, "file")} couldn't be read.");
        }

        if (r.NotListed > 0)
        {
            noteLines.Add($"{Count(r.NotListed, "folder")} couldn't be read, so what's in {(r.NotListed == 1 ? "it" : "them")} wasn't checked.");
        }

        // Notes are joined with a leading space, so they append straight after the main sentence.
        // With no notes this adds nothing.
        var otherNote = noteLines.Count == 0 ? "" : " " + string.Join(" ", noteLines);
        // No file matched at all, so a green verdict is shown.
        if (listed.Count == 0 && kept.Count == 0)
        {
            var soFar = r.Stopped ? " so far" : "";
            // For example, a stopped check that had checked one file reads "The file checked so
            // far doesn't match a hash in the list."
            var done = r.Checked == 0
                ? r.Stopped ? "It stopped before any file was checked."
                    : r.NotListed > 0 ? "No file could be checked." : "There were no files in it to check."
                : r.Checked == 1
                    ? "The file checked" + soFar + " doesn't match a hash in the list."
                    : $"None of the {Count(r.Checked, "file")} checked{soFar} match a hash in the list.";

            return new Dialog
            {
                Badge = "\uE73E",
                Tint = Mac.C("MacGreen"),
                Title = r.Stopped ? "Check stopped: nothing found so far" : r.NotListed > 0 ? "Nothing found in what was checked" : "Nothing found in " + name,
                Subtitle = done + otherNote,
                Callout = "A clean check means no file matches a known report. It can't catch malware nobody has reported yet.",
                Close = ""
            };
        }

        var detail = new List<string>();
        if (listed.Count > 0)
        {
            var single = listed.Count == 1;
            // When some matches also stayed in place, the sentence names its own count, so the two
            // groups don't read as one.
            detail.Add(kept.Count == 0
                ? $"{(single ? "It's" : "They're")} in quarantine, encrypted so {(single ? "it" : "they")} can't be opened. Choose what to do on the File Protection page."
                : $"{Count(listed.Count, "file")} {(single ? "is" : "are")} in quarantine, encrypted so {(single ? "it" : "they")} can't be opened: choose what to do on the File Protection page.");
        }

        if (kept.Count > 0)
        {
            var one = kept.Count == 1;
            // With nothing moved the sentence starts with "It" or "They". Otherwise it gives the
            // count, to tell the unmoved files from the moved ones.
            detail.Add($"{(listed.Count == 0 ? one ? "It" : "They" : Count(kept.Count, "file"))} couldn't be moved to quarantine, so {(one ? "it's" : "they're")} still in the folder: delete {(one ? "it" : "them")}, or make sure NAS Sync can change that folder and check it again.");
        }

        if (r.Stopped)
        {
            detail.Add("The check was stopped before it finished.");
        }

        if (r.NotListed > 0)
        {
            detail.Add($"{Count(r.NotListed, "folder")} couldn't be read, so what's in {(r.NotListed == 1 ? "it" : "them")} wasn't checked.");
        }

        // The title counts both groups. For example, 2 moved and 1 unmoved gives "3 files in
        // Photos matched…". The list puts moved names first, and unmoved names are marked "(still
        // in the folder)" only when some files were moved too.
        return new Dialog
        {
            Badge = "\uE814",
            Tint = Mac.C("MacRed"),
            Title = Count(listed.Count + kept.Count, "file") + " in " + name + " matched a hash reported as malware",
            Subtitle = string.Join(" ", detail),
            ListTitle = kept.Count == 0 ? "Moved to quarantine" : listed.Count == 0 ? "Still in the folder" : "Found",
            List = listed.Concat(listed.Count != 0 ? kept.Select(l => l + " (still in the folder)") : kept).ToList(),
            Close = ""
        };
    }

    /// <summary>Files that matched a hash were kept out of a place they were about to go into.</summary>
    public static Dialog BastionDialog(IReadOnlyList<string> moved, IReadOnlyList<string> notMoved, IReadOnlyList<(string Name, bool IsFolder)> held, string bastion, bool restGoesIn)
    {
        // Appended to either subtitle, whichever branch is taken.
        var also = restGoesIn ? " The rest go in as usual." : "";
        // Nothing is held back, so every match was moved to quarantine.
        if (held.Count == 0)
        {
            var one = moved.Count == 1;
            return new Dialog
            {
                Badge = "\uEA18",
                Tint = Mac.C("MacRed"),
                Icon = "FileProtection",
                Title = Count(moved.Count, "file") + " kept out of " + bastion,
                Subtitle = (one ? "It matches" : "They match")
                    + " a hash reported as malware, so " + (one ? "it was" : "they were") + " moved to quarantine instead." + also,
                ListTitle = "Moved to quarantine",
                List = [.. moved],
                Callout = "Open File Protection to put a file back or delete it.",
                Close = ""
            };
        }

        // True only for one held item that is a file. One held folder still counts its unmoved
        // files separately.
        var singleHeld = held.Count == 1 && !held[0].IsFolder;
        // Wording about the files that couldn't be moved follows notMoved's count, not the number
        // of held items.
        var oneHeld = notMoved.Count == 1;
        var there = held.Count == 1 ? "\"" + held[0].Name + "\" kept out of " + bastion
            : held.Count.ToString("N0") + " items kept out of " + bastion;
        // There are three wordings: one file that stayed, one item with matches inside it, or
        // several items.
        var sayHeld = singleHeld
            ? "It matches a hash reported as malware but couldn't be moved to quarantine, so it stayed where it is."
            : (held.Count == 1
                ? (oneHeld ? "A file in it matches" : notMoved.Count.ToString("N0") + " files in it match")
                  + " a hash reported as malware but couldn't be moved to quarantine, so none of it went in."
                : (oneHeld ? "A file among them matches" : notMoved.Count.ToString("N0") + " files among them match")
                  + " a hash reported as malware but couldn't be moved to quarantine, so none of them went in.");
        var fix = " Delete " + (singleHeld ? "it" : oneHeld ? "the file" : "those files") + " there, or make sure "
            + "NAS Sync can change " + (oneHeld ? "its folder" : "their folders") + ", and try again.";
        // Mentions any matches that did reach quarantine, in singular or plural.
        var moveAlso = moved.Count == 0 ? ""
            : (moved.Count == 1 ? " Another file that matches was moved to quarantine."
                : " " + moved.Count.ToString("N0") + " other files that match were moved to quarantine.");
        // When some files were moved, both groups are listed and tagged. For example, a and b
        // become "a (couldn't be moved)" and "b (moved to quarantine)".
        return new Dialog
        {
            Badge = "\uEA18",
            Tint = Mac.C("MacRed"),
            Icon = "FileProtection",
            Title = there,
            Subtitle = sayHeld + fix + moveAlso + also,
            ListTitle = moved.Count == 0 ? "Couldn't be moved to quarantine" : "Found",
            List = moved.Count == 0 ? [.. notMoved] : [.. notMoved.Select(x => x + " (couldn't be moved)"), .. moved.Select(x => x + " (moved to quarantine)")],
            Callout = moved.Count == 0 ? "" : "Open File Protection to put a file back or delete it.",
            Close = ""
        };
    }

    /// <summary>Put the selected quarantined files back, where they were or in a chosen folder.</summary>
    public static async Task PutBackAsync(IReadOnlyCollection<string> ids, bool choose, Action? done = null)
    {
        // Only findings still in quarantine are acted on. Ids that were already put back or
        // deleted drop out here.
        var fs = Items(ids);
        if (fs.Count == 0 || App.Window is null)
        {
            return;
        }

        // Null means each file goes back to the directory it was found in.
        string? folder = null;
        if (choose)
        {
            var what = fs.Count == 1 ? "\"" + fs[0].Name + "\"" : "the " + fs.Count.ToString("N0") + " files";
            var chosen = FolderDialog.Pick("::{20D04FE0-3AEA-1069-A2D8-08002B30309D}", "Choose where to put " + what, "Put Back Here", 0);
            // A cancelled chooser returns quietly. Only a chooser that failed to open gets a
            // message.
            if (chosen is null)
            {
                if (FolderDialog.Failure is { } chooserStopped)
                {
                    await ProblemAsync("Nothing was put back", "Windows' folder chooser didn't open (" + chooserStopped + "). Put Back returns each file to where it was without it.");
                }

                return;
            }

            folder = chosen;
        }

        var one = fs.Count == 1 ? fs[0] : null;
        // For one file the dialog shows where it goes, its report and its SHA-256. For several
        // files it lists their names instead.
        var ask = new Dialog
        {
            Badge = "\uE814",
            Tint = Mac.C("MacOrange"),
            Title = one is not null ? "Put \"" + one.Name + "\" back?" : $"Put {fs.Count} files back?",
            Subtitle = (one is null ? "They match hashes" : "It matches a hash")
                + $" reported as malware. Put {(one is null ? "them" : "it")} back only if you're sure {(one is null ? "they're" : "it's")} safe.",
            Facts = one is null
                ? [("Go back to", folder ?? "where each one was")]
                : [("Goes back to", folder ?? Path.GetDirectoryName(one.Path) ?? ""),
                   ("Reported", one.Report.Length == 0 ? "in the public hash list" : one.Report),
                   ("SHA-256", one.Sha256)],
            PathFacts = new HashSet<string> { "Goes back to", folder is null ? "" : "Go back to" },
            ListTitle = one is null ? "Files" : "",
            List = one is null ? fs.Select(f => f.Name).ToList() : new List<string>(),
            Callout = "Reports in the list are shared publicly by security researchers and aren't checked by NAS Sync. A file you put back isn't stopped again.",
            Warning = true,
            Primary = "Put Back",
            Destructive = true
        };
        // Anything but the primary button leaves everything as it was.
        if (await Ui.ShowAsync(ask) != ContentDialogResult.Primary)
        {
            return;
        }

        var settings = AppState.Current.Settings;
        // Collects both sides of every sync pair, plus the notes vault and its NAS folder, and
        // passes them to Restore with each file.
        var synced = settings.FileSync.Pairs.SelectMany(p => new[] { p.Local, p.Nas })
            .Append(settings.Notes.Vault).Append(settings.Notes.Nas).ToList();
        // Each file is restored on a worker thread. A failure is logged and reported, but it
        // doesn't stop the rest.
        await RunAsync(fs, "Putting back", f =>
        {
            // Restore returns null on success, or a reason that goes into the log and the failure
            // list.
            var why = P.Restore(f.Id, folder, synced);
            Core.Log.Write("protect", why is null
                ? "put back " + f.Name + " to " + (folder ?? Path.GetDirectoryName(f.Path))
                : "couldn't put back " + f.Name + ": " + why);
            return why;
        }, "couldn't be put back", done);
    }

    /// <summary>Delete the selected quarantined files for good.</summary>
    public static async Task DeleteAsync(IReadOnlyCollection<string> ids, Action? done = null)
    {
        // Only quarantined findings can be deleted.
        var fs = Items(ids);
        if (fs.Count == 0)
        {
            return;
        }

        var one = fs.Count == 1 ? fs[0] : null;
        // A single file shows where it was and when it was found, in local time. Several files are
        // listed by name.
        var ask = new Dialog
        {
            Badge = "\uE74D",
            Tint = Mac.C("MacRed"),
            Title = one is not null ? "Delete \"" + one.Name + "\" for good?" : $"Delete {fs.Count} files for good?",
            Subtitle = (one is null ? "They're" : "It's")
                + " kept encrypted in quarantine, so there's nothing to put in the Recycle Bin: deleting removes "
                + (one is null ? "them" : "it") + " from this PC for good.",
            PathFacts = new HashSet<string> { "Was in" },
            Facts = one is null
                ? []
                : [("Was in", Path.GetDirectoryName(one.Path) ?? ""),
                   ("Found", Local(one.At).ToString("MMM d, yyyy") + " at " + Local(one.At).ToString("t"))],
            ListTitle = one is null ? "Files" : "",
            List = one is null ? fs.Select(f => f.Name).ToList() : new List<string>(),
            Primary = "Delete",
            Destructive = true
        };
        // Nothing is deleted unless the primary button was chosen.
        if (await Ui.ShowAsync(ask) != ContentDialogResult.Primary)
        {
            return;
        }

        await RunAsync(fs, "Deleting", f =>
        {
            // Delete returns null on success, or the reason it failed.
            var why = P.Delete(f.Id);
            Core.Log.Write("protect", why is null ? "deleted " + f.Name + " from quarantine" : "couldn't delete " + f.Name + ": " + why);
            return why;
        }, "couldn't be deleted", done);
    }

    /// <summary>
    /// Carry out one act on the selected files off the UI thread, and list the ones
    /// it failed on once it is done.
    /// </summary>
    private static async Task RunAsync(List<Core.Protect.Finding> fs, string verb, Func<Core.Protect.Finding, string?> act, string failed, Action? done)
    {
        // For example, "Deleting 3 files…" or "Putting back report.pdf…". It is shown while the
        // act runs.
        Working = verb + " " + (fs.Count == 1 ? fs[0].Name : fs.Count + " files") + "…";
        ProtectStore.Raise();
        // The act runs on each file in turn on a worker thread. Failures become "name: reason"
        // lines, and successes are dropped.
        var problems = await Task.Run(() => fs.Select(f => act(f) is { } why ? f.Name + ": " + why : null).OfType<string>().ToList());
        // Working is cleared and quarantine re-read before the caller's done callback and Raise,
        // so both see the finished state.
        Working = null;
        Reload();
        done?.Invoke();
        Raise();
        AppState.Current.Refresh();
        // The failures are listed only after everything else has finished.
        if (problems.Count > 0)
        {
            await Ui.ShowAsync(new Dialog
            {
                Badge = "\uE783",
                Tint = Mac.C("MacRed"),
                Title = problems.Count == 1 ? "1 file " + failed : problems.Count + " files " + failed,
                Subtitle = "The others are done. These stay in quarantine.",
                List = problems,
                ListWraps = true,
                Close = ""
            });
        }
    }

    /// <summary>Copy the selected files' hashes: the bare hash for one, hash and name for several.</summary>
    public static void CopyHashes(IReadOnlyCollection<string> ids)
    {
        // Only quarantined findings are copied, in Held's order.
        var fs = Items(ids);
        if (fs.Count == 0)
        {
            return;
        }

        var package = new DataPackage();
        package.SetText(string.Join("\r\n", fs.Select(f => fs.Count == 1 ? f.Sha256 : f.Sha256 + "  " + f.Name)));
        Clipboard.SetContent(package);
    }

    /// <summary>Open the file's hash on VirusTotal.</summary>
    public static void LookUp(Core.Protect.Finding f)
    {
        // The launch isn't awaited, and its result is discarded.
        _ = Launcher.LaunchUriAsync(new Uri("https://www.virustotal.com/gui/file/" + f.Sha256));
    }

    public static async Task ShowOriginalFolderAsync(NasSync.Core.Protect.Finding f)
    {
        // When the path has no directory part, the empty string fails the Exists test, so the
        // message is shown.
        var folder = Path.GetDirectoryName(f.Path) ?? "";
        if (Directory.Exists(folder))
        {
            AppState.OpenFolder(folder);
        }
        else
        {
            await ProblemAsync("That folder isn't there any more", folder + " may be on a share that isn't connected, or was moved.");
        }
    }

    /// <summary>Save the selected findings, or all of them when none are selected, as a CSV file.</summary>
    public static async Task ExportListAsync(IReadOnlyCollection<string> ids)
    {
        // Without a window, no save dialog can be shown.
        if (App.Window is null)
        {
            return;
        }

        // With nothing selected, every finding is exported, including ones already put back or
        // deleted.
        var shown = ids.Count == 0 ? Found : Found.Where(f => ids.Contains(f.Id)).ToList();
        // The suggested name carries today's date as yyyy-MM-dd, written the same way whatever the
        // culture.
        var place = FolderDialog.SaveFile(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "",
            "NAS Sync Quarantine " + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), 0,
            [("CSV (comma separated)", "*.csv")]);
        // A cancelled save returns quietly. A dialog that failed to open is reported.
        if (place is null)
        {
            if (FolderDialog.Failure is { } saveStopped)
            {
                await ProblemAsync("The list couldn't be saved", "Windows' file chooser didn't open (" + saveStopped + "), so nothing was exported.");
            }

            return;
        }

        var rows = new List<string> { "Name,Status,Found,Found by,Original location,Size,SHA-256,Report" };
        // Status becomes one of three words. Found is written as UTC in ISO 8601 with a Z. Size is
        // left blank when unknown, and the hash is the only text field that isn't quoted.
        rows.AddRange(shown.Select(f => string.Join(",",
            Csv(f.Name),
            f.IsHeld ? "In quarantine" : f.Status == "restored" ? "Put back" : "Deleted",
            Csv(DateTimeOffset.FromUnixTimeMilliseconds((long)(f.At * 1000)).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)),
            Csv(From(f)),
            Csv(f.Path),
            f.Size?.ToString(CultureInfo.InvariantCulture) ?? "",
            f.Sha256,
            Csv(f.Report))));
        try
        {
            // UTF8Encoding(true) writes a byte order mark at the start, and every row, the last
            // included, ends with CRLF.
            await File.WriteAllTextAsync(place, string.Join("\r\n", rows) + "\r\n", new System.Text.UTF8Encoding(true));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are shown here. Any other exception still propagates.
            await ProblemAsync("The list couldn't be saved", e.Message);
        }
    }

    /// <summary>
    /// The shared error dialog used by the methods above. It shows a title and a reason with a
    /// single close button.
    /// </summary>
    public static Task<ContentDialogResult> ProblemAsync(string title, string why)
        => Ui.ShowAsync(new Dialog
        {
            Badge = "\uE783",
            Tint = Mac.C("MacRed"),
            Title = title,
            Subtitle = why,
            Close = ""
        });

    /// <summary>
    /// Resume a pair that File Protection paused, once somebody agrees. When the
    /// pause changed while the question was open, it is asked again.
    /// </summary>
    public static async Task ResumeAsync(Core.Pair pair, Action? changed = null)
    {
        // changedSince turns true after a resume attempt found the pause different from the one
        // shown.
        var st = AppState.Current;
        var changedSince = false;
        while (true)
        {
            // Re-reads the pause as it stands now. Null means nothing is paused any more.
            var now = Core.Protect.Protection.Now(st.Files, pair.Id, pair.Protect, st.Settings.Protect);
            // No pause, or a refusal, ends the loop. A refresh happens only if an earlier round
            // changed something.
            if (now is null || await Ui.ShowAsync(ResumeDialog(pair.DisplayName, now, changedSince)) != ContentDialogResult.Primary)
            {
                if (changedSince)
                {
                    Raise();
                    st.Refresh();
                }

                return;
            }

            // Resumes with the pair as settings now hold it, falling back to the given pair, along
            // with the pause that was shown. A false return means the pause differed, so the loop
            // asks again with the changed wording.
            if (P.ResumeSync(st.Files, st.Settings.FindPair(pair.Id) ?? pair, now))
            {
                break;
            }

            changedSince = true;
        }

        Core.Log.Write("app", "[" + pair.DisplayName + "] Resume Sync after File Protection's pause");
        // Passes whether the pair's state still reads "protect" after the resume.
        await PairMenu.SyncAfterChoiceAsync(pair.Id, st.Files.State(pair.Id) == "protect", true);
        changed?.Invoke();
        Raise();
        st.Refresh();
    }

    public static Dialog ResumeDialog(string name, Core.Protect.ShownPause p, bool changed = false)
    {
        // The pause kind picks the tint, the points, the list wording and whether the button is
        // destructive.
        var kind = p.Kind;
        var red = Core.Protect.PauseKinds.WithRansomware(kind);
        (string, string)? listed = p.Files.Count != 0 ? Core.Protect.PauseKinds.ResumeListed(kind, p.Checks) : null;
        // Files are listed only when the pause has some. ResumeListed then supplies the list's
        // title and callout, and otherwise the callout comes from ResumeCallout.
        return new Dialog
        {
            Badge = "\uE768",
            Tint = Mac.C(red ? "MacRed" : "MacOrange"),
            Title = changed ? "File Protection's pause for " + name + " changed" : "Resume syncing " + name + "?",
            Subtitle = (changed ? "Nothing was resumed. It now says: " : "") + p.Why + ".",
            Points = [.. Core.Protect.PauseKinds.ResumePoints(kind)],
            ListTitle = listed?.Item1 ?? "",
            List = listed.HasValue ? p.Files : [],
            ListWraps = true,
            Callout = listed?.Item2 ?? Core.Protect.PauseKinds.ResumeCallout(kind),
            Warning = true,
            Primary = "Resume Sync",
            Destructive = red
        };
    }

    /// <summary>
    /// Turning File Protection off while it has pairs paused: ask first. Null means
    /// somebody changed their mind; otherwise the pauses that were showing, by pair.
    /// </summary>
    public static async Task<IReadOnlyDictionary<string, Core.Protect.ShownPause>?> AskTurningOffAsync(IReadOnlyList<NasSync.Core.Pair> ps)
    {
        var st = AppState.Current;
        // Keeps only the pairs whose pause currently shows, with each pair's id, display name and
        // pause.
        var paused = ps.Select(p => (id: p.Id, name: p.DisplayName, now: Core.Protect.Protection.Now(st.Files, p.Id, p.Protect, st.Settings.Protect))).Where(x => x.now is not null).Select(x => (x.id, x.name, now: x.now!)).ToList();
        // Null from TurningOff means there is nothing to ask, so an empty dictionary tells the
        // caller to go ahead.
        var q = Core.Protect.PauseKinds.TurningOff([.. paused.Select(x => (x.name, x.now.Kind, x.now.Why))], ps.Count, [.. paused.Select(x => (IReadOnlyList<string>)x.now.Files)]);
        if (q is null)
        {
            return new Dictionary<string, Core.Protect.ShownPause>();
        }

        if (await Ui.ShowAsync(new Dialog
            {
                Badge = "\uEA18",
                Tint = Mac.C(q.Red ? "MacRed" : "MacOrange"),
                Title = q.Title,
                Subtitle = q.Subtitle,
                Points = [.. q.Points],
                ListTitle = q.ListTitle,
                List = q.Files,
                ListWraps = true,
                Callout = q.Callout,
                Warning = true,
                Primary = "Turn Off File Protection",
                Destructive = q.Red
            }) != ContentDialogResult.Primary)
        {
            // Null tells the caller the user declined, as distinct from the empty dictionary
            // above.
            return null;
        }

        // Keyed by pair id, the pauses as they showed in the question.
        return paused.ToDictionary(x => x.id, x => x.now);
    }

    /// <summary>
    /// A pair's File Protection was turned off: lifts its hold if it is still the one the question
    /// showed (<paramref name="asked"/>, by pair id). Returns whether a hold was lifted.
    /// </summary>
    public static bool PairTurnedOff(string id, IReadOnlyDictionary<string, Core.Protect.ShownPause> asked)
        => P.PairTurnedOff(AppState.Current.Files, id, asked.GetValueOrDefault(id));

    /// <summary>A CSV field, quoted.</summary>
    internal static string Csv(string s) => "\"" + s.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
}
