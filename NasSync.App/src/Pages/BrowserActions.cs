using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using NasSync.App.Pages;
using NasSync.Core;
using NasSync.Core.Browser;
using NasSync.Core.Bastion;
using NasSync.Core.Sync;
using NasSync.Engine;
using NasSync.Core.Status;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using FileAttributes = System.IO.FileAttributes;

namespace NasSync.App.Pages;

internal sealed class BrowserActions
{
    /// <summary>
    /// Shared by both panes: it runs background work and transfers, takes reports of changed
    /// folders and finds the other pane. pane is the one whose selection and folder these actions
    /// use.
    /// </summary>
    private readonly BrowserState state;
    private readonly BrowserPane pane;

    public BrowserActions(BrowserState b, BrowserPane p) { state = b; pane = p; }

    /// <summary>
    /// Read on every call, so an action sees the pane's selection at the moment it runs, not when
    /// the menu was built.
    /// </summary>
    private List<BrowserItem> Selected => pane.Picked;

    /// <summary>
    /// Labels a batch for progress text. One path gives its quoted last segment, with a trailing
    /// backslash trimmed first so C:\Data\ still yields "Data". Three paths give "3 items".
    /// </summary>
    private static string What(IReadOnlyList<string> paths) =>
        paths.Count == 1 ? "\"" + Path.GetFileName(paths[0].TrimEnd('\\')) + "\"" : $"{paths.Count} items";

    public void Open(BrowserItem item)
    {
        // Browsable entries navigate inside the pane; anything else goes to the shell's default
        // handler.
        if (item.Browsable) pane.Go(item.Path);
        else AppState.OpenFile(item.Path);
    }

    public void OpenSelection()
    {
        var paths = Selected;
        // A single browsable pick navigates. Anything else, including folders in a
        // multi-selection, is handed to the shell. Only the first 20 picks are opened and the rest
        // are ignored.
        if (paths.Count == 1 && paths[0].Browsable) { pane.Go(paths[0].Path); return; }
        foreach (var item in paths.Take(20)) AppState.OpenFile(item.Path);
    }

    public void OpenWith()
    {
        // Runs only for exactly one non-browsable item. The main window's handle, or 0 without a
        // window, goes to the shell's chooser.
        if (Selected is [var one] && !one.Browsable) BrowserShell.OpenWith(one.Path, App.Window?.Handle ?? 0);
    }

    /// <summary>
    /// With nothing selected, the open folder itself is shown.
    /// </summary>
    public void ShowInExplorer() => BrowserShell.ShowInExplorer(Selected.Count > 0 ? Selected.Select(i => i.Path).ToList() : [pane.Path]);

    /// <summary>
    /// async void so it fits a menu Action; nothing awaits it, so everything after the dialog runs
    /// on its own.
    /// </summary>
    public async void Rename()
    {
        // The list pattern lets exactly one selected item through; zero or several end here.
        if (Selected is not [var item]) return;
        var name = await BrowserDialogs.NameAsync($"Rename \"{item.Name}\"", "\uE8AC", "Rename", item.Name, !item.IsFolder);
        // A cancelled dialog (null or empty) or an unchanged name ends quietly.
        if (string.IsNullOrEmpty(name) || name == item.Name) return;
        // A path separator is reported ahead of other name problems, since Path.Combine below
        // would otherwise read it as a subfolder. WindowsProblem is called again only to build the
        // message.
        if (Names.WindowsProblem(name) is { } bad || name.Contains('\\') || name.Contains('/'))
        {
            await BrowserDialogs.Problem($"Rename \"{item.Name}\"",
                name.Contains('\\') || name.Contains('/')
                    ? "A name can't contain \"\\\" or \"/\"."
                    : "Windows can't use that name: " + Names.WindowsProblem(name) + ".");
            return;
        }
        // The new path stays in the item's own parent folder.
        var folder = BrowserFiles.Parent(item.Path);
        var dest = Path.Combine(folder, name);
        var problem = await Task.Run<string?>(() =>
        {
            // An existing item with the target name blocks the rename, unless it is the item
            // itself ignoring case. So a case-only change such as report.txt to Report.txt reaches
            // BrowserFiles.Rename.
            if ((File.Exists(dest) || Directory.Exists(dest)) && !string.Equals(dest, item.Path, StringComparison.OrdinalIgnoreCase))
                return $"\"{name}\" is already in this folder.";
            // IO and access failures become message text for the dialog; other exceptions escape
            // the task.
            try { BrowserFiles.Rename(item.Path, dest); return null; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return e.Message; }
        });
        if (problem is not null) await BrowserDialogs.Problem($"Couldn't rename \"{item.Name}\"", problem);
        else
        {
            // The renamed item becomes the selection, and its parent folder is reported changed to
            // the shared state.
            pane.Selection = [dest];
            state.Changed([folder]);
        }
    }

    public async void NewFolder()
    {
        // Captured before any await, so the folder is created where the pane was when the command
        // started, even if the user navigates while the dialog is open.
        var folder = pane.Path;
        // Finding a free default name reads the disk, so it runs off the UI thread.
        var first = await Task.Run(() => BrowserFiles.UniqueName("New folder", folder));
        var name = await BrowserDialogs.NameAsync($"New folder in {BrowserDialogs.FolderName(folder)}", "\uE8F4", "Create", first, false);
        if (string.IsNullOrEmpty(name)) return;
        // Same name checks as Rename, with separators reported first.
        if (Names.WindowsProblem(name) is { } bad || name.Contains('\\') || name.Contains('/'))
        {
            await BrowserDialogs.Problem($"Couldn't create \"{name}\"",
                name.Contains('\\') || name.Contains('/')
                    ? "A name can't contain \"\\\" or \"/\"."
                    : "Windows can't use that name: " + Names.WindowsProblem(name) + ".");
            return;
        }
        var dest = Path.Combine(folder, name);
        var problem = await Task.Run<string?>(() =>
        {
            // Directory.CreateDirectory succeeds without error on an existing folder, so this
            // check is what reports a clash with a file or folder of that name.
            if (File.Exists(dest) || Directory.Exists(dest)) return $"\"{name}\" is already in this folder.";
            try { Directory.CreateDirectory(dest); return null; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return e.Message; }
        });
        if (problem is not null) await BrowserDialogs.Problem($"Couldn't create \"{name}\"", problem);
        else
        {
            // The new folder is selected and the pane reloads its own listing.
            pane.Selection = [dest];
            pane.Reload(true);
        }
    }

    public void Duplicate()
    {
        // Picks are grouped by parent folder, ignoring case, and each group is copied into its own
        // folder with move and verify both false. For example, picks from C:\A and C:\B start two
        // transfers.
        foreach (var group in Selected.GroupBy(i => BrowserFiles.Parent(i.Path), StringComparer.OrdinalIgnoreCase))
            state.Transfer(group.Select(i => i.Path).ToList(), group.Key, false, false, "Duplicating");
    }

    public async void Trash()
    {
        // A snapshot, since the dialog below awaits and the pane's selection may change meanwhile.
        var items = Selected.ToList();
        if (items.Count == 0) return;
        // The confirmation appears only when at least one item lies under a NAS trash root. A
        // purely local selection skips it, and its label names the Recycle Bin.
        var nas = items.Any(i => BrowserFiles.NasTrashRoot(i.Path) is not null);
        // Already in a NAS Sync Trash: these are not trashed a second time
        if (items.Any(i => BrowserFiles.PutBackTarget(i.Path) is not null))
        { await BrowserDialogs.Problem("Already in NAS Sync Trash", "To remove these for good, right-click the NAS Sync Trash folder and choose Empty NAS Sync Trash."); return; }
        // Anything but the primary button cancels.
        if (nas && await Ui.ShowAsync(new Dialog
        {
            Badge = "\uE74D", Tint = Mac.C("MacOrange"),
            Title = items.Count == 1 ? $"Move \"{items[0].Name}\" to NAS Sync Trash?" : $"Move {items.Count} items to NAS Sync Trash?",
            Subtitle = "A NAS has no Recycle Bin of its own, so NAS Sync keeps what you delete in a NAS Sync Trash folder at the top of this share.",
            Points = ["Right-click an item there and choose Put Back to return it", "Empty NAS Sync Trash removes them for good when you're sure", "NAS Sync Trash is never synced"],
            Primary = "Move to NAS Sync Trash"
        }) != ContentDialogResult.Primary) return;
        var paths = items.Select(i => i.Path).ToList();
        // Distinct parents, ignoring case, are the folders refreshed after the move.
        var parents = paths.Select(BrowserFiles.Parent).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The token Work passes is not used here. Each path is trashed in turn and a failure
        // becomes a "name: message" line. OfType<string> drops the nulls from successes, so an
        // empty list means every item went through.
        state.Work($"Moving {What(paths)} to {(nas ? "NAS Sync Trash" : "the Recycle Bin")}", "", parents, false, _ => paths.Select(path =>
        {
            try { BrowserFiles.Trash(path); return null; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return $"{Path.GetFileName(path)}: {e.Message}"; }
        }).OfType<string>().ToList());
    }

    public void PutBack()
    {
        // Only items with a put-back target take part; others in the selection are ignored.
        var moves = Selected.Select(i => (from: i.Path, to: BrowserFiles.PutBackTarget(i.Path)))
            .Where(m => m.to is not null).ToList();
        if (moves.Count == 0) return;
        // The places to refresh are the folder the first item sits in plus each destination's
        // parent; repeated folders are not removed.
        var places = new[] { BrowserFiles.Parent(moves[0].from) }.Concat(moves.Select(m => BrowserFiles.Parent(m.to!))).ToList();
        state.Work("Putting back " + What(moves.Select(m => m.from).ToList()), "", places, false, _ => moves.Select(m =>
        {
            try { BrowserFiles.PutBack(m.from); return null; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return $"{Path.GetFileName(m.from)}: {e.Message}"; }
        }).OfType<string>().ToList());
    }

    /// <summary>Erases everything a share's NAS Sync Trash still holds, after asking.</summary>
    public async void EmptyNasTrash(string trashFolder)
    {
        // The share root is the trash folder's parent; both the root and the trash folder are
        // refreshed after emptying.
        var root = BrowserFiles.Parent(trashFolder);
        if (await Ui.ShowAsync(new Dialog
        {
            Badge = "\uE74D", Tint = Mac.C("MacRed"),
            Title = "Empty NAS Sync Trash on " + BrowserDialogs.FolderName(root) + "?",
            Subtitle = "Everything in it is removed from the NAS for good.",
            Callout = "If your NAS has its own recycle bin or snapshots turned on, they may still keep a copy. NAS Sync can't bring these back.",
            Warning = true, Primary = "Empty NAS Sync Trash", Destructive = true
        }) != ContentDialogResult.Primary) return;
        // The result's Error, when set, becomes the only error line; otherwise the empty list
        // reports success.
        state.Work("Emptying NAS Sync Trash", "", [root, trashFolder], false,
            _ => BrowserFiles.EmptyNasTrash(root).Error is { } error ? [error] : []);
    }

    /// <summary>The NAS Sync Trash folder for the open folder, if this is a share the app knows how to trash into.</summary>
    public string? TrashHere()
    {
        // Null when the open folder is not under a NAS trash root, so the menu offers no trash
        // entries.
        var root = BrowserFiles.NasTrashRoot(pane.Path);
        if (root is null) return null;
        var trash = Path.Combine(root, "NAS Sync Trash");
        // A bare drive root such as "Z:" becomes "Z:\" before its listing is looked up; any other
        // root is used as it is.
        var listing = root.Length == 2 && root[1] == ':' ? root + "\\" : root;
        // Without a listing of the share, look on disk
        if (!state.TryListing(listing, out var items))
            return Directory.Exists(trash) ? trash : null;
        // When a listing exists it decides alone: a listing without the entry gives null, and the
        // disk is not checked.
        return items.Any(i => i.Name == "NAS Sync Trash") ? trash : null;
    }

    public void Compress(string ext)
    {
        var paths = Selected.Select(i => i.Path).ToList();
        if (paths.Count == 0) return;
        // The archive goes into the folder common to all picks, which is also the folder refreshed
        // afterwards.
        var folder = BrowserFiles.CommonFolder(paths);
        // Work's token reaches Archives.Compress. The extension is upper-cased only for the label,
        // so zip shows as ZIP.
        state.Work($"Compressing {What(paths)} as {ext.ToUpperInvariant()}", folder, [folder], false,
            ct => Archives.Compress(paths, ext, ct).Error is { } error ? [error] : []);
    }

    public void Expand()
    {
        // Folders and names that Archives.CanExpand rejects are skipped, so a mixed selection
        // expands only its archives.
        var archives = Selected.Where(i => !i.Browsable && Archives.CanExpand(i.Name)).Select(i => i.Path).ToList();
        if (archives.Count == 0) return;
        var places = archives.Select(BrowserFiles.Parent).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // One archive is labelled by its quoted name and several by "N archives". The first
        // archive's parent goes to Work, all parents are refreshed, and each non-null Error from
        // the archives becomes an error line.
        state.Work("Expanding " + (archives.Count == 1 ? What(archives) : $"{archives.Count} archives"), places[0], places, false,
            ct => archives.Select(a => Archives.Expand(a, ct).Error).OfType<string>().ToList());
    }

    /// <summary>Puts the selection on the system clipboard as real files, so Explorer pastes them.</summary>
    public async void CopyItems()
    {
        var paths = Selected.Select(i => i.Path).ToList();
        if (paths.Count == 0) return;
        // Paths that can't become storage items are logged and dropped; if none remain, the
        // clipboard is left alone.
        var items = await StorageItems(paths);
        if (items.Count == 0) return;
        // The Copy operation tells a paste target such as Explorer to copy rather than move.
        var package = new DataPackage { RequestedOperation = DataPackageOperation.Copy };
        package.SetStorageItems(items);
        Clipboard.SetContent(package);
    }

    public void CopyPath()
    {
        // Several paths go one per line with CRLF endings; with no selection, the open folder's
        // path is copied.
        var paths = Selected.Count > 0 ? Selected.Select(i => i.Path).ToList() : [pane.Path];
        var package = new DataPackage();
        package.SetText(string.Join("\r\n", paths));
        Clipboard.SetContent(package);
    }

    public static bool CanPaste()
    {
        // Reading the clipboard can throw when access is refused; that counts as nothing to paste.
        try { return Clipboard.GetContent().Contains(StandardDataFormats.StorageItems); }
        catch (Exception e) when (e is COMException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Copies (or moves, when Explorer cut them) what Explorer put on the clipboard into the folder this pane is showing.</summary>
    public async void Paste(bool move)
    {
        List<string> paths;
        try
        {
            var view = Clipboard.GetContent();
            if (!view.Contains(StandardDataFormats.StorageItems)) return;
            // With |= a cut in Explorer turns a plain paste into a move. A move requested by the
            // caller is never cleared by the clipboard.
            move |= view.RequestedOperation.HasFlag(DataPackageOperation.Move);
            // Storage items with an empty Path have no file-system location and are dropped.
            paths = (await view.GetStorageItemsAsync()).Select(i => i.Path).Where(x => x.Length > 0).ToList();
        }
        catch (Exception e) when (e is COMException or UnauthorizedAccessException) { return; }
        if (paths.Count == 0) return;
        var here = pane.Path;
        // Copying things that are already in this folder is duplicating, not a conflict
        if (paths.All(x => BrowserFiles.InFolder(x, here)))
        { if (!move) state.Transfer(paths, here, false, false, "Duplicating"); return; }
        // CanDrop gates the transfer; when it refuses, the paste ends without a message.
        if (BrowserState.CanDrop(paths, here)) state.Transfer(paths, here, move);
    }

    /// <summary>Moves or copies the selection into the other pane's folder.</summary>
    public void ToOther(bool move, bool? verify = null)
    {
        var o = state.Other(pane);
        // Nothing happens without another pane or a selection.
        if (o is null || Selected.Count == 0) return;
        var paths = Selected.Select(i => i.Path).ToList();
        if (!BrowserState.CanDrop(paths, o.Path)) return;
        // verify stays null unless a caller passes it, as the byte-checked copy in the sync menu
        // does with true.
        state.Transfer(paths, o.Path, move, verify);
    }

    /// <summary>What the other pane's folder is called, for "Copy to …" and "Move to …".</summary>
    public string OtherName(BrowserPane o)
    {
        // A known place is named only when its own path equals the folder, ignoring case and
        // trailing backslashes. For example, a place at \\nas\media\ names \\nas\media, while
        // \\nas\media\Films falls back to its folder name.
        var place = state.Locate(o.Path);
        return place is not null && string.Equals(place.Value.place.Path.TrimEnd('\\'), o.Path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
            ? place.Value.place.Name : BrowserDialogs.FolderName(o.Path);
    }

    private static async Task<List<IStorageItem>> StorageItems(IEnumerable<string> paths)
    {
        var items = new List<IStorageItem>();
        foreach (var path in paths)
        {
            try
            {
                // Directory.Exists chooses folder or file. A path that no longer exists is tried
                // as a file; the failure is caught, logged and skipped.
                IStorageItem item = Directory.Exists(path)
                    ? await StorageFolder.GetFolderFromPathAsync(path)
                    : await StorageFile.GetFileFromPathAsync(path);
                items.Add(item);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or COMException)
            {
                // One bad path is logged and skipped, so the others still reach the clipboard.
                Log.Write("app", "couldn't put " + path + " on the clipboard: " + e.Message);
            }
        }
        return items;
    }

    /// <summary>Everything there is to know about one file or folder, on a background thread.</summary>
    public async void Info()
    {
        // Describes the first pick, or the open folder when nothing is selected; a missing item
        // counts as a folder.
        var item = Selected.FirstOrDefault();
        var folder = item?.Browsable ?? true;
        var path = item?.Path ?? pane.Path;
        var name = item?.Name ?? BrowserDialogs.FolderName(pane.Path);
        // Place, sync membership and the last Storage scan are looked up on the calling thread
        // before the disk work moves to Task.Run.
        var place = state.Locate(path);
        var inPair = BrowserState.PairOf(path);
        // Notes membership is checked only when no File Sync pair holds the path, so a pair wins.
        var inNotes = inPair is null && BrowserState.InNotes(path);
        // A folder size from the last Storage scan, when present, avoids walking the tree.
        var scanned = folder ? StorageCard.ScannedSize(path) : null;
        var facts = await Task.Run(() =>
        {
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            var list = new List<(string, string)>();
            try
            {
                // An IO or access error anywhere in this block keeps the facts gathered so far and
                // adds a Problem row with the message; the sync row below is still added.
                FileSystemInfo fi = folder ? new DirectoryInfo(path) : new FileInfo(path);
                // A temporary BrowserItem is built only for BrowserShell.Kind, with the
                // reparse-point flag taken from the real attributes.
                var entry = new BrowserItem(path, name, folder, fi.Attributes.HasFlag(FileAttributes.ReparsePoint), false, null, null);
                list.Add(("Kind", BrowserShell.Kind(entry)));
                if (scanned is { } bytes) list.Add(("Size", Words.Size(bytes) + " (Storage's last scan)"));
                else if (folder)
                { // A recursive walk of a big folder can take long, so it stops after eight seconds
                    // quick turns false when the deadline or an error cuts the walk short, and the
                    // text then reads as a lower bound.
                    long total = 0; int seen = 0; var quick = true; string? walkProblem = null;
                    var tick = Environment.TickCount64;
                    try
                    {
                        // Inaccessible folders are skipped, and entries with the reparse-point
                        // attribute are left out, so links and junctions are not walked.
                        foreach (var entryA in new DirectoryInfo(path).EnumerateFileSystemInfos("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint }))
                        {
                            // Folders add nothing to total but still count toward seen.
                            total += entryA is FileInfo fileA ? fileA.Length : 0; seen++;
                            // The clock is checked only after each entry, so a single slow step
                            // can run past eight seconds.
                            if (Environment.TickCount64 - tick > 8000) { quick = false; break; }
                        }
                    }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { quick = false; walkProblem = e.Message; }
                    // A walk stopped at 1,234 entries reads "more than <size> in 1,234+ items"; a
                    // finished walk drops "more than" and "+".
                    list.Add(("Size", (quick ? "" : "more than ") + Words.Size(total) + " in " + seen.ToString("N0", culture) + (quick ? "" : "+") + " items"));
                    if (walkProblem is not null) list.Add(("Problem", walkProblem));
                }
                else if (fi is FileInfo file) list.Add(("Size", Words.Size(file.Length) + $" ({file.Length.ToString("N0", culture)} bytes)"));
                // A known place shows as device › place; otherwise the parent folder path is
                // shown.
                list.Add(("Where", place is null ? BrowserFiles.Parent(path) : $"{place.Value.device.Name} › {place.Value.place.Name}"));
                // "D" is the culture's long date pattern and "t" its short time.
                static string Day(DateTime d, System.Globalization.CultureInfo culture) => d.ToString("D", culture) + " at " + d.ToString("t", culture);
                list.Add(("Created", Day(fi.CreationTime, culture)));
                list.Add(("Modified", Day(fi.LastWriteTime, culture)));
                var flags = new List<string>();
                if (fi.Attributes.HasFlag(FileAttributes.ReadOnly)) flags.Add("Read-only");
                if (fi.Attributes.HasFlag(FileAttributes.Hidden)) flags.Add("Hidden");
                if (fi.Attributes.HasFlag(FileAttributes.System)) flags.Add("System");
                list.Add(("Attributes", flags.Count > 0 ? string.Join(", ", flags) : "None"));
                // The Owner row is left out when the owner can't be read.
                if (Owner(fi) is { } owner) list.Add(("Owner", owner));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { list.Add(("Problem", e.Message)); }
            // File Sync membership comes before Notes Sync, as in the inNotes lookup.
            if (inPair is { } pair) list.Add(("NAS Sync", "In File Sync: " + pair.pair.DisplayName));
            else if (inNotes) list.Add(("NAS Sync", "In Notes Sync"));
            return list;
        });
        // PathFacts marks the Where row as a path; the secondary button opens Explorer on the
        // described path.
        if (await Ui.ShowAsync(new Dialog
        {
            Badge = "\uE946", Tint = Ui.Blue, Title = name, Subtitle = path, Facts = facts, PathFacts = ["Where"],
            Primary = "OK", Secondary = "Show in File Explorer", Close = ""
        }) == ContentDialogResult.Secondary) AppState.ShowInExplorer(path);
    }

    private static string? Owner(FileSystemInfo fi)
    {
        try
        {
            return (fi is DirectoryInfo d
                ? (System.Security.AccessControl.FileSystemSecurity)d.GetAccessControl(System.Security.AccessControl.AccessControlSections.Owner)
                : ((FileInfo)fi).GetAccessControl(System.Security.AccessControl.AccessControlSections.Owner))
                .GetOwner(typeof(System.Security.Principal.NTAccount))?.Value;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.Principal.IdentityNotMappedException or PlatformNotSupportedException or InvalidOperationException) { return null; }
    }

    public static async void SyncNow(string path)
    {
        // A File Sync pair comes before Notes Sync; a path in neither does nothing.
        if (BrowserState.PairOf(path) is { } pair)
        { await PairMenu.SyncAsync([pair.pair], () => { }); return; }
        if (BrowserState.InNotes(path)) await AppState.SendAsync("sync-now", "notes");
    }

    public static async void SyncWithPc(string folder)
    {
        // The files page is shown first, then the add-pair sheet opens with the folder. Cancelling
        // the sheet leaves the page showing.
        App.Window?.ShowPage("files");
        var pair = await AddPairSheet.ShowAsync(folder);
        if (pair is null) return;
        await pair.AddAsync(" from the File Browser");
        // Runs only after the pair is added.
        FileSyncPage.Tell(FileSyncPage.AddedWords());
    }

    public static async void Versions(string path)
    {
        // A pair's own history comes before the Notes pair built from current settings; a path in
        // neither does nothing.
        if (BrowserState.PairOf(path) is { } pair) await VersionHistoryDialog.ShowAsync(pair.pair);
        else if (BrowserState.InNotes(path)) await VersionHistoryDialog.ShowAsync(NotesSync.PairFor(AppState.Current.Settings));
    }

    public async void Exclude(IReadOnlyList<BrowserItem> items)
    {
        // The first item decides the pair; the others must sit under the same root to be kept.
        var root = items.Count > 0 ? BrowserState.PairOf(items[0].Path) : null;
        if (root is null) return;
        var paths = items.Where(i => i.Path.StartsWith(root.Value.root + "\\", StringComparison.OrdinalIgnoreCase))
            .Select(i => i.Path.Substring(root.Value.root.Length + 1).Replace('\\', '/')).ToList();
        if (paths.Count == 0) return;
        if (await Ui.ShowAsync(new Dialog
        { Badge = "\uE738", Tint = Mac.C("MacOrange"),
          Title = $"Stop syncing {(paths.Count == 1 ? "\"" + Path.GetFileName(paths[0]) + "\"" : $"{paths.Count} items")} in {root.Value.pair.DisplayName}?",
          Subtitle = "They stay where they are on both sides; File Sync just leaves them alone from now on.",
          ListTitle = "Excluded", List = paths, ListPaths = true,
          Callout = "Change this any time in the pair's menu → Exclusions.",
          Primary = "Exclude" }) != ContentDialogResult.Primary) return;
        // The exclusions come from the pair in current settings when it is found there, otherwise
        // from the pair object PairOf returned.
        var (add, error) = AppState.Current.Settings.FindPair(root.Value.pair.Id)?.Excludes is { } live
            ? Attention.Exclude(live, paths.Select(x => (x, false)), ExcludeHow.Items)
            : Attention.Exclude(root.Value.pair.Excludes, paths.Select(x => (x, false)), ExcludeHow.Items);
        // If DefaultIgnores.Exact gives null for any path, the too-long message replaces any
        // result from Attention.Exclude.
        if (paths.Any(x => DefaultIgnores.Exact(x) is null))
            error = "A path that's too long can't be in a list of exclusions. Exclude the folder it's in instead.";
        // On success, each new exclusion is added only if absent, ignoring case, so repeating an
        // exclusion adds no duplicate.
        if (error is not null) await BrowserDialogs.Problem("Couldn't exclude these", error);
        else await PairMenu.ChangeAsync(root.Value.pair, q =>
        { foreach (var x in add.Where(x => !q.Excludes.Contains(x, StringComparer.OrdinalIgnoreCase))) q.Excludes.Add(x); },
            "excluded " + StatusRules.Count(paths.Count, "item") + " in the File Browser", () => { });
    }

    public static async void ResolveConflict(string path)
        => await ConflictsDialog.ShowAsync(BrowserState.PairOf(path)?.pair.Id ?? (BrowserState.InNotes(path) ? "notes" : null));

    public static void ShowInStorage(string folder)
    {
        // Nothing happens when Locate finds no match.
        if (StorageCard.Locate(AppState.Current, folder) is (var name, var source, var filters))
        { StorageView.Show(source, name, filters); App.Window?.ShowPage("mount"); }
    }

    /// <summary>Moves or copies the selection into a bastion. "Copy" leaves every file where it is.</summary>
    private static void BastionItems(MenuFlyout menu, IReadOnlyList<BrowserItem> items)
    {
        // No bastion entries are offered for .bastion items or for anything already under the
        // default bastion root.
        if (items.Any(i => i.Name.EndsWith(".bastion", StringComparison.OrdinalIgnoreCase) || BrowserState.Holds(BastionOpened.DefaultRoot, i.Path))) return;
        var paths = items.Select(i => i.Path).ToList();
        var list = BastionStore.List;
        // With no bastions listed, two flat entries pass a null target; otherwise each bastion
        // appears in a Move submenu and a Copy submenu.
        if (list.Count == 0)
        {
            var move = Mac.Item("Move to Bastion", () => BastionStore.ToBastionAsync(null, paths, true),
                tip: "Copies them into the Bastion, checks every byte, then moves the originals to the Recycle Bin");
            AutomationProperties.SetAutomationId(move, "BrowserMoveToBastion");
            menu.Items.Add(move);
            menu.Items.Add(Mac.Item("Copy to Bastion", () => BastionStore.ToBastionAsync(null, paths, false)));
            return;
        }
        // Move comes first, so its submenu sits above Copy; only Move gets the icon, tooltip and
        // automation id.
        foreach (var move in new[] { true, false })
        {
            var sub = new MenuFlyoutSubItem { Text = (move ? "Move" : "Copy") + " to Bastion" };
            if (move) { sub.Icon = new FontIcon { Glyph = "\uEA18" }; AutomationProperties.SetAutomationId(sub, "BrowserMoveToBastion"); }
            foreach (var info in list) { var target = info; sub.Items.Add(Mac.Item(target.Name, () => BastionStore.ToBastionAsync(target, paths, move),
                tip: move ? "Copies them into the Bastion, checks every byte, then moves the originals to the Recycle Bin" : null)); }
            menu.Items.Add(sub);
        }
    }

    /// <summary>Tells a Basic user that the NAS Sync actions need Pro.</summary>
    private static void NeedsPro() => LicenseUi.NeedsProAsync("NAS Sync actions in the File Browser", "Basic has every File Explorer action here. Pro adds Sync Now, Sync This Folder with the PC, Version History, Exclude from Sync, Resolve Conflict, Show in Storage and smb:// links.");

    /// <summary>The context menu for the list: the selection's items, or the open folder's when nothing is selected.</summary>
    public Microsoft.UI.Xaml.Controls.MenuFlyout Menu()
    {
        // K gives the shortcut text shown beside an entry.
        string K(string command) => Shortcuts.Of(command, "a File Browser list");
        var menu = Mac.Menu();
        var paths = Selected.ToList();
        var one = paths.Count == 1 ? paths[0] : null;
        // Whether the open folder is on a network volume decides the trash entry's wording.
        var nasFolder = BrowserVolume.Of(pane.Path).Network;

        // keys only overrides the shown accelerator text; id sets an automation id for UI tests.
        void Add(string text, Action act, string keys = "", bool enabled = true, string? id = null)
        {
            var item = Mac.Item(text, act, enabled);
            if (keys.Length > 0) item.KeyboardAcceleratorTextOverride = keys;
            if (id is not null) AutomationProperties.SetAutomationId(item, id);
            menu.Items.Add(item);
        }
        void Split() => menu.Items.Add(new MenuFlyoutSeparator());

        // Nothing selected: the menu is about the open folder itself
        if (paths.Count == 0)
        {
            // The clipboard is checked once while the menu is built; Paste reads it again when
            // chosen.
            var canPaste = CanPaste();
            Add("New Folder", NewFolder, K("New Folder"), true, "BrowserNewFolder");
            Add("Paste", () => Paste(false), K("Paste"), canPaste);
            Add("Move Items Here", () => Paste(true), K("Move Items Here"), canPaste);
            Split();
            Add("Get Info", Info, K("Get Info"));
            Add("Show in File Explorer", ShowInExplorer);
            Add("Copy Path", CopyPath, K("Copy Path"));
            // Trash entries appear only when TrashHere finds the share's trash folder.
            if (TrashHere() is { } trash)
            {
                Split();
                Add("Show NAS Sync Trash", () => pane.Go(trash));
                Add("Empty NAS Sync Trash", () => EmptyNasTrash(trash));
            }
            // The open folder is both the only path and the folder, with no items, so the
            // item-based sync actions are left out.
            NasSyncItems(menu, [pane.Path], pane.Path, []);
            return menu;
        }
        Add("Open", OpenSelection, K("Open"));
        if (one is not null && !one.Browsable) Add("Open With", OpenWith);
        Add("Show in File Explorer", ShowInExplorer);
        Add("Get Info", Info, K("Get Info"));
        Split();
        // Rename is always listed but enabled only for exactly one item.
        Add("Rename", Rename, K("Rename"), one is not null);
        Add("Duplicate", Duplicate, K("Duplicate"));
        var compress = new MenuFlyoutSubItem { Text = paths.Count == 1 ? "Compress \"" + paths[0].Name + "\"" : $"Compress {paths.Count} Items" };
        // Compress gets one submenu entry per format in Archives.Formats.
        foreach (var (format, ext) in Archives.Formats)
            compress.Items.Add(Mac.Item(format, () => Compress(ext)));
        menu.Items.Add(compress);
        BastionItems(menu, paths);
        if (paths.Any(i => !i.Browsable && Archives.CanExpand(i.Name))) Add("Expand", Expand);
        Add("Copy", CopyItems, K("Copy"));
        Add("Copy Path", CopyPath, K("Copy Path"));
        // Both entries share one CanDrop result, so they are enabled or disabled together.
        if (state.Other(pane) is { } other)
        {
            var name = OtherName(other);
            var fits = BrowserState.CanDrop(paths.Select(i => i.Path).ToList(), other.Path);
            Split();
            Add("Copy to " + name, () => ToOther(false), K("Copy to the Other Pane"), fits);
            Add("Move to " + name, () => ToOther(true), K("Move to the Other Pane"), fits);
        }
        Split();
        // If any pick is in a NAS Sync Trash, Put Back replaces the trash entry. Otherwise the
        // label follows the pane's folder, not the items.
        if (paths.Any(i => BrowserFiles.PutBackTarget(i.Path) is not null)) Add("Put Back", PutBack);
        else Add(nasFolder ? "Move to NAS Sync Trash" : "Move to Recycle Bin", Trash, K("Move to Recycle Bin"));
        // The NAS Sync Trash folder itself can be emptied from its own menu
        if (one is { Browsable: true, IsLink: false, Name: "NAS Sync Trash" } &&
            BrowserFiles.NasTrashRoot(one.Path) is { } shareRoot && BrowserFiles.InFolder(one.Path, shareRoot))
            Add("Empty NAS Sync Trash", () => EmptyNasTrash(one.Path));
        // folder is passed only for a single browsable pick.
        NasSyncItems(menu, paths.Select(i => i.Path).ToList(), one?.Browsable == true ? one.Path : null, paths);
        return menu;
    }

    /// <summary>The NAS Sync actions for the selection, under their own heading; in Basic they only say that they need Pro.</summary>
    private void NasSyncItems(MenuFlyout menu, IReadOnlyList<string> paths, string? folder, IReadOnlyList<BrowserItem> items)
    {
        // Callers always pass at least one path: the selection when it has items, or the open
        // folder.
        var first = paths[0];
        var pair = BrowserState.PairOf(first);
        // Notes is considered only when no File Sync pair holds the first path.
        var notes = pair is null && BrowserState.InNotes(first);
        var nas = BrowserVolume.Of(first).Network;
        var items2 = new List<(string text, Action action)>();
        if (pair is not null || notes) items2.Add(("Sync Now", () => SyncNow(first)));
        if (folder is not null && pair is null && !notes && nas) items2.Add(("Sync This Folder with the PC", () => SyncWithPc(folder)));
        if (pair is not null || notes) items2.Add(("Version History", () => Versions(first)));
        // Exclude needs items, and every one must lie under the pair's root. excluded keeps a copy
        // of the list for the action.
        if (pair is { } excludable && items.Count > 0 && items.All(i => i.Path.StartsWith(excludable.root + "\\", StringComparison.OrdinalIgnoreCase)))
        {
            var excluded = items.ToList();
            items2.Add(("Exclude from Sync", () => Exclude(excluded)));
        }
        
        // Offered when any path's name maps back to an original through Conflicts.OriginalName, or
        // when HasConflictCopy reports one. The action always uses the first path.
        if (paths.Any(x => Conflicts.OriginalName(Path.GetFileName(x)) is not null || BrowserPaneView.HasConflictCopy(x)))
            items2.Add(("Resolve Conflict", () => ResolveConflict(first)));
        if (nas && folder is not null && StorageCard.Locate(AppState.Current, folder) is not null) items2.Add(("Show in Storage", () => ShowInStorage(folder)));
        // smb links are offered only when the first path is a UNC path.
        if (nas && first.StartsWith(@"\\", StringComparison.Ordinal)) items2.Add(("Copy smb:// Link", () => SmbLink(paths)));
        // The byte-checked copy passes verify true to ToOther.
        if (state.Other(pane) is { } other && items.Count > 0 && BrowserState.CanDrop(items.Select(i => i.Path).ToList(), other.Path))
            items2.Add(("Copy to Other Pane, Checked Byte for Byte", () => ToOther(false, true)));
        
        // With no actions, not even the heading is added.
        if (items2.Count == 0) return;
        var basic = AppState.Current.Basic;
        menu.Items.Add(new MenuFlyoutSeparator());
        // A disabled item serves as the heading.
        menu.Items.Add(new MenuFlyoutItem { Text = basic ? "NAS Sync (Pro)" : "NAS Sync", IsEnabled = false });
        // In Basic every entry keeps its label but runs NeedsPro instead.
        foreach (var (text, action) in items2) menu.Items.Add(Mac.Item(text, basic ? NeedsPro : action));
    }

    /// <summary>Puts smb:// links to the selected network paths on the clipboard.</summary>
    public static void SmbLink(IReadOnlyList<string> paths)
    {
        // \\host\share\name becomes smb://host/share/name
        var links = new List<string>();
        // Only network paths starting with \\ are converted; other paths are dropped.
        foreach (var path in paths.Where(p => BrowserVolume.Of(p).Network && p.StartsWith(@"\\", StringComparison.Ordinal)))
        {
            var host = path.Substring(2).TrimEnd('\\');
            var parts = host.Split('\\');
            links.Add("smb://" + parts[0] + "/" + string.Join("/", parts.Skip(1).Select(Uri.EscapeDataString)));
        }
        // If no path qualifies, the clipboard is left alone.
        if (links.Count == 0) return;
        var package = new DataPackage();
        package.SetText(string.Join("\r\n", links));
        Clipboard.SetContent(package);
    }
}
