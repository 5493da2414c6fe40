/*
 * Turns what a pair's last sync left into the titles, explanations and choices of its Resolve
 * window. Groups sorts items by kind and by whether they failed to copy or to delete. It hands
 * each bucket to Group or Undeleted, which word the text for one item or several and adapt it to
 * the notes, drive and cloud settings, attaching at most one fix. ExcludeChoices builds up to
 * three ways to exclude items, and First or FirstIn pick the first whose new patterns fit under
 * the 500-pattern limit; TooMany explains when that isn't the first. Everything is static and
 * holds no state, and the remaining methods format counts, subtitles, pair-wide actions and
 * confirmation messages.
 */
using System.Collections.Generic;
using System.Linq;
using Sync = NasSync.Core.Sync;

namespace NasSync.Core.Status;

/// <summary>
/// What is in the Resolve window a pair's row opens: what its last sync left, and what can be
/// done about each.
/// </summary>
public static class Resolve
{
    /// <summary>
    /// Choices uses this as the Clear choice's text, and the messages from Cleared repeat its
    /// promise of being said again after a week.
    /// </summary>
    public const string ClearText = "Take it off what needs attention. It's said again when something else is wrong, or in a week if this still is.";
    /// <summary>
    /// The same promise appears in the messages from Ignored and IgnoredIn, so a change here may
    /// need to be mirrored there.
    /// </summary>
    public const string IgnoreText = "Stop saying that these need attention. They aren't copied as long as the same thing keeps them from it; every sync still tries.";
    public const string ExcludeText = "Leave these alone on both sides from now on: never copied, never deleted by themselves.";

    /// <summary>What needs attention in one pair now: its state, whether the last run skipped
    /// something, whether it was put aside and can be, what it reports and what was ignored,
    /// and how many more there are. <paramref name="kinds"/> keeps only items of those kinds
    /// (<see cref="Sync.Attention.Kind"/>); null keeps everything.</summary>
    public static ResolveInfo Info(Sync.PairFiles files, Sync.SafetyCheck? safety, string id, IReadOnlySet<string>? kinds)
    {
        bool Wanted(ResolveItem i) => kinds is null || kinds.Contains(i.Kind);
        return new ResolveInfo
        {
            State = Sync.PairRunner.StateNow(files, safety, id),
            Skipped = files.Last(id) is { Exit: 1 },
            Cleared = Sync.Attention.ClearedAt(files, safety, id) is not null,
            CanClear = Sync.Attention.CanClear(files, safety, id),
            Items = [.. Sync.Attention.Items(files, id).Select(i => new ResolveItem(i)).Where(Wanted)],
            Ignored = [.. files.IgnoredItems(id).Select(i => new ResolveItem(i)).Where(Wanted)],
            More = files.More(id),
        };
    }

    /// <summary>The same lists, with each item that <paramref name="folder"/> says is a folder marked as one.</summary>
    public static ResolveInfo Seen(ResolveInfo info, System.Func<string, bool> folder)
    {
        // Only items not already marked as folders are passed to the folder callback, so it is
        // never called for items already marked. Each item it confirms is copied with IsFolder
        // set, and every other item is kept as it is. Both the shown items and the ignored ones go
        // through the same rule.
        return info with
        {
            Items = [.. info.Items.Select(i => !i.IsFolder && folder(i.Issue.Path) ? i with { IsFolder = true } : i)],
            Ignored = [.. info.Ignored.Select(i => !i.IsFolder && folder(i.Issue.Path) ? i with { IsFolder = true } : i)],
        };
    }

    /// <summary>Where an item is on this PC: <paramref name="path"/> under <paramref name="root"/>; a top path stands for itself, or for the root when blank. Null without a root.</summary>
    public static string Place(string root, string path) =>
        root.Length != 0 ? Sync.FailureReason.IsTop(path) ? path.Length != 0 ? path : root : System.IO.Path.Combine(root, path.Replace('/', '\\').TrimStart('\\')) : null;

    /// <summary>The items grouped by kind, in the order of Order: for each kind, what wasn't copied comes before what wasn't deleted. A kind not in Order counts as failed.</summary>
    public static List<ResolveGroup> Groups(IEnumerable<ResolveItem> items, ResolveSubject s)
    {
        // Each item is keyed by its kind and by whether it was to be deleted. A kind missing from
        // Order is folded into "failed", which Order itself lists between "unsupported" and
        // "longname", so no item falls out of the result. For example, an item of kind "weird"
        // that wasn't deleted is keyed ("failed", true).
        var by = items.GroupBy(i => (Order.Contains(i.Kind) ? i.Kind : "failed", Sync.Attention.ToBeDeleted(i.Issue)))
            .ToDictionary(g => g.Key, g => g.ToList());
        // Walking Order rather than the dictionary fixes the order of the groups. Each kind
        // expands to its copy bucket and then its delete bucket, and only buckets that have items
        // are kept. For example, "denied" copies, "denied" deletes and "space" copies come out as
        // three groups in that order. Buckets keyed true go to Undeleted and the others to Group.
        return Order.SelectMany(k => new[] { (k, false), (k, true) }).Where(by.ContainsKey)
            .Select(k => k.Item2 ? Undeleted(k.k, by[k], s) : Group(k.k, by[k], s)).ToList();
    }

    /// <summary>What is in it was to be deleted, but wasn't, for that reason.</summary>
    private static ResolveGroup Undeleted(string kind, List<ResolveItem> items, ResolveSubject s)
    {
        // Every phrase below is picked by this flag, so a group of one item reads "it was" and a
        // group of several reads "they were".
        var one = items.Count == 1;
        var it = one ? "it" : "them";
        var were = one ? "it was" : "they were";
        var dest = s.Dest;
        // Every explanation starts with this clause, which G joins to the reason with ", but ".
        var gone = one ? "It isn't on the other side, so it was to be deleted" : "They aren't on the other side, so they were to be deleted";

        // The group gets no fix and is passed true as its last argument, where Group passes false,
        // matching the half of the key Groups split on.
        ResolveGroup G(string title, string text) => new(kind, title, gone + ", but " + text, null, items, true);
        // With Notes set, no exclusion advice is added. The kinds that the next sync retries by
        // itself (changing, ioerror, timeout, notconnected, nodrive) never add it anyway.
        var keep = s.Notes ? "" : $" To keep {it}, exclude {it}.";
        return kind switch
        {
            "denied" => G("Permission to delete denied", "this PC's account may not do that. Check the permissions in File Explorer (Properties > Security)" + (s.Drive ? "" : ", or on the " + dest + ", the rights of the account it's connected with") + "." + keep),
            "readonly" => G("Read-only, not deleted", "the disk can only be read. Make it writable, then try again." + keep),
            "inuse" => G("Open in another program, not deleted", $"another program has {it} open. Close {it} there, then try again." + keep),
            "busy" => G("In use, not deleted", "for over an hour, " + were + " in use or being changed at every sync. Every sync tries again." + keep),
            "changing" => G("Changed, not deleted", were + " being changed. The next sync looks again."),
            "ioerror" => G("Disk error, not deleted", "the disk or the " + dest + " reported an error. Check its health, then try again."),
            "timeout" => G("No answer in time, not deleted", "the " + dest + " took too long to answer. The next sync tries again."),
            "notconnected" => G("Connection lost, not deleted", "the connection to the " + dest + " was lost. The next sync tries again."),
            "nodrive" => G("Drive disconnected, not deleted", "the drive was disconnected. Connect it, then try again."),
            _ => G("Not deleted", "that didn't work. View Log has what Windows said about " + (one ? "it" : "each of them") + "." + keep),
        };
    }

    /// <summary>What can be done about it.</summary>
    private static ResolveGroup Group(string kind, List<ResolveItem> items, ResolveSubject s)
    {
        // The pronoun variables below all depend on this flag, and both titles and texts are built
        // from them, so a group always reads as singular or plural throughout.
        var one = items.Count == 1;
        var what = one ? "this item" : "these items";
        var it = one ? "it" : "them";
        var they = one ? "It" : "They";
        var are = one ? "it's" : "they're";
        var were = one ? "it was" : "they were";
        var dest = s.Dest;
        // With Notes set, exclusion advice is never given, and renaming is sent to Obsidian so
        // that links follow the new name.
        var keep = s.Notes ? "" : $" If you don't need {it} copied, exclude {it}.";
        var rename = s.Notes ? $"Rename {it} in Obsidian, so that links to {it} follow." : "Rename " + it + " in File Explorer, then try again.";
        // Only the cloud and busy kinds pass a fix. Every other group leaves it null, so no action
        // button is shown for them.
        ResolveGroup G(string title, string text, ResolveFix? fix = null) => new(kind, title, text, fix, items, false);
        return kind switch
        {
            "unread" => G(one ? "A folder that couldn't be read" : "Folders that couldn't be read", $"Nothing in {it} was compared, so nothing in {it} was copied or deleted. Check {(one ? "its" : "their")} permissions in File Explorer (Properties > Security){(s.Notes ? "" : ", or exclude " + it)}."),
            "denied" => G("Permission denied", $"This PC's account may not read or change {what}. Check the permissions in File Explorer (Properties > Security){(s.Drive ? "" : ", or on the " + dest + ", the rights of the account it's connected with")}." + keep),
            "space" => G("No space left", "The disk " + are + " copied to is full. Make room on it, then try again."),
            "quota" => G("Quota used up", "The account on the " + dest + " has used up its space. Make room there, or raise its quota, then try again."),
            "readonly" => G("Read-only", "The disk " + are + " copied to can only be read. Make it writable, then try again."),
            "toolarge" => G("Too large", "The disk doesn't hold files as large as " + (one ? "this one" : "these") + " (one formatted as FAT32 holds files up to 4 GB)." + keep),
            "badname" => G("Name not allowed", $"The {dest} doesn't allow {(one ? "this name" : "these names")}. {rename}{keep}"),
            "exists" => G("Name already taken", "Something else has " + (one ? "this name" : "these names") + ": two names that differ only in capital letters, for example, which Windows can't keep side by side. Rename one of them, then try again."),
            "inuse" => G("Open in another program", $"Another program has {it} open. Close {it} there, then try again." + keep),
            "changing" => G("Changed while being copied", $"{they} {(one ? "was" : "were")} being changed while NAS Sync copied {it}. The next sync tries again."),
            "ioerror" => G("Disk error", $"The disk or the {dest} reported an error while {were} copied. Check its health, then try again."),
            "timeout" => G("No answer in time", "The " + dest + " took too long to answer. The next sync tries again."),
            "notconnected" => G("Connection lost", $"The connection to the {dest} was lost while {were} copied. The next sync tries again."),
            "nodrive" => G("Drive disconnected", "The drive was disconnected while " + were + " copied. Connect it, then try again."),
            "notempty" => G("Folder not empty", (one ? "This folder" : "Each folder") + " was to be deleted, and something that never syncs is still in it. Look inside in File Explorer, and delete what you don't need."),
            "moved" => G("Holds files that were moved", (one ? "This folder" : "Each folder") + " was to be deleted, but files that were moved off this PC are in it, and those are the only copies. So it stays, and the next sync looks again."),
            "gone" => G("Not there any more", $"{they} {(one ? "was" : "were")} moved, renamed or deleted while NAS Sync copied {it}. The next sync looks again."),
            "unsupported" => G("Not supported there", $"The disk {are} copied to doesn't support {(one ? "an item like this one" : "items like these")}." + keep),
            "longname" => G(one ? "Name too long" : "Names too long", $"The {dest} doesn't allow {(one ? "a name" : "names")} this long. {rename}{keep}"),
            "wrongname" => G("Not possible on Windows", $"Windows doesn't allow {(one ? "this name" : "these names")}, so {(one ? "it isn't" : "they aren't")} copied to this PC. " + (s.Notes ? $"Rename {it} in Obsidian on the device {(one ? "it was" : "they were")} made on, so that links to {it} follow." : $"Rename {it} on the {dest}, then try again.") + keep),
            "link" => G(one ? "A link" : "Links", (one ? "This is a link" : "These are links") + " to another place (a symbolic link or a junction), and links aren't synced on Windows." + keep),
            "cloud" => G("Only in " + s.Cloud, (s.Notes ? $"{they} {(one ? "is" : "are")} in {s.Cloud} and not on this PC. Open {it} in Obsidian on this PC, or have {it} kept on this device in File Explorer." : $"{they} {(one ? "is" : "are")} in {s.Cloud} and not on this PC. Download Them brings {it} to this PC and copies {it} in a sync that starts now, with 10 GB kept free on this PC."
                + (s.Cloud is "the cloud" or "iCloud" or "iCloud Drive" ? "" : " " + s.Cloud + " has to be open.")), s.Notes ? null : ResolveFix.Download),
            "busy" => G("In use at every sync", $"For over an hour, {were} in use or being changed each time NAS Sync copied {it}. Every sync tries again, and takes {it} once the program using {it} pauses or closes {it}." + (s.Notes ? "" : " A log or database that's always open is best excluded."), ResolveFix.Again),
            _ => G("Not copied", "View Log has what Windows said about " + (one ? "it" : "each of them") + "." + keep),
        };
    }

    /// <summary>What the button says: two words once something in the window has been ticked.</summary>
    public static string Title(ResolveFix fix, int picked = 0, int of = 0) =>
        fix == ResolveFix.Again ? "Sync Again" : picked > 0 && picked < of ? "Download " + N(picked) : "Download Them";

    /// <summary>The items in <paramref name="g"/> taken off the list.</summary>
    public static List<ResolveItem> Ticked(ResolveGroup g, IReadOnlySet<string> off) => g.Items.Where(i => !off.Contains(i.Id)).ToList();

    /// <summary>
    /// Formats with group separators in the current culture, so 1234 becomes "1,234" under an
    /// English culture.
    /// </summary>
    private static string N(int n) => n.ToString("N0");

    /// <summary>How many, and what kind: a file, a folder, or an item (there being both).</summary>
    public static string Count(IReadOnlyCollection<ResolveItem> items)
    {
        // Counts by Folder, not IsFolder, which Seen sets. For example, three items with one
        // folder among them give "3 items", a single file gives "1 file", and two folders give "2
        // folders".
        var folders = items.Count(i => i.Folder);
        return N(items.Count) + " " + (folders == 0 ? "file" : folders == items.Count ? "folder" : "item") + (items.Count == 1 ? "" : "s");
    }

    /// <summary><paramref name="n"/> items.</summary>
    public static string CountItems(int n) => N(n) + " item" + (n == 1 ? "" : "s");

    /// <summary>How many need attention, and what to do about them.</summary>
    public static string Subtitle(ResolveInfo info)
    {
        // The total counts the items shown plus those the lists didn't hold. If nothing is shown
        // but More is 4, the second branch says that 4 more items need attention and that the next
        // sync lists them.
        var more = info.Items.Count + info.More;
        return info.Items.Count > 0
            ? $"{CountItems(more)} {(more == 1 ? "needs" : "need")} attention. Choose what to do about {(more == 1 ? "it" : "them")}."
            : more > 0
                ? $"{N(more)} more item{(more == 1 ? " needs" : "s need")} attention. The next sync lists {(more == 1 ? "it" : "them")}."
                : info.Needs ? "What its last sync left, and what you can do about it."
                : info.Ignored.Count > 0 ? "Nothing else needs attention." : "Nothing needs attention.";
    }

    /// <summary>What follows the lists: a line when there is more than the lists hold. Blank otherwise.</summary>
    public static string MoreWords(ResolveInfo info) =>
        info.More != 0 && info.Items.Count != 0
            ? $"Showing the first {N(info.Items.Count)}. {N(info.More)} more {(info.More == 1 ? "follows" : "follow")} once {(info.Items.Count == 1 ? "this is" : "these are")} dealt with."
            : "";

    /// <summary>The heading and the line for when nothing needs attention.</summary>
    public static (string, string) AllFine(ResolveInfo info, bool notes)
    {
        // Ignored items take priority: with any of them, the heading says "Nothing else", whatever
        // the pair's state is.
        var ignored = info.Ignored.Count;
        return ignored > 0
            ? ("Nothing else needs attention", CountItems(ignored) + " " + (ignored == 1 ? "is" : "are") + " ignored.")
            : ("Nothing needs attention", info.State is "new" or "stopped"
                ? "Its next sync says how it is."
                : notes ? "The last sync of the notes went well." : "The last sync of this pair went well.");
    }

    /// <summary>What can be done about the pair as a whole.</summary>
    public static List<ResolveChoice> Choices(PairFacts f, ResolveSubject s, bool canClear, bool pausable = true)
    {
        // The order of the additions below is the order the choices appear in.
        var list = new List<ResolveChoice>();
        if (f.WaitsForYou)
        {
            // A pair waiting on the user gets only the action its reason names, or nothing at all
            // when PairReasons.Of finds no reason. None of the choices further down are added in
            // that case.
            if (PairReasons.Of(f) is { } reason) Add(list, reason.Act, PairReasons.Tip(reason.Act));
            return list;
        }
        // An unavailable pair gets choices for finding its folders: switching to another drive
        // when one is named, and then checking either the drive (for a drive pair, or when a drive
        // has gone) or the Windows share.
        var away = f.State == "unavailable";
        if (away)
        {
            if (f.OtherDrive.Length > 0) Add(list, PairAct.UseDrive, "Another drive is " + f.OtherDrive + " now. If it has taken the other one's place, sync with it from now on.");
            var share = f.Drive || f.DriveGone.Length > 0;
            Add(list, share ? PairAct.Drives : PairAct.Shares,
                share ? "See whether the drive is connected and mounted." : "See whether the share is connected.");
        }
        else if (f.State == "unencrypted")
        {
            Add(list, PairAct.Shares, "Right-click the NAS there for its encryption settings, and to reconnect it.");
        }
        // Sync Again is always offered once the waiting case has returned, and its wording changes
        // when the folders themselves are missing.
        Add(list, PairAct.Again, away ? "Look for the folders again, and sync." : s.Notes ? "Sync the notes now." : "Sync this pair now.");
        if (f.State is "error" or "guarded" or "protect" or "emptied" || f.Skipped)
            Add(list, PairAct.Log, "Read what the last sync said, line by line.");
        // Pause is offered only for an unavailable pair that isn't the notes, and only when the
        // caller allows it.
        if (away && !s.Notes && pausable)
            Add(list, PairAct.Pause, "It stops syncing until you resume it. Nothing is deleted.");
        if (canClear && !f.Cleared)
            Add(list, PairAct.Clear, ClearText);
        return list;
    }

    /// <summary>The ways to exclude the items: only themselves, the folders they're in, or every file and folder with their names.</summary>
    public static List<ExcludeChoice> ExcludeChoices(IReadOnlyList<ResolveItem> items)
    {
        // The pattern builder gets each item's path with its folder flag. It is called once for
        // each way below, and the same list is passed each time.
        var paths = items.Select(i => (i.Issue.Path, i.Folder)).ToList();
        // The folders choice only makes sense when some file sits inside a parent folder.
        // Top-level items and folders don't count toward this.
        var hasChild = items.Any(i => !i.Folder && !i.Top && i.Parent.Length > 0);
        var none = !items.Any(i => i.Folder);
        var allFolders = items.All(i => i.Folder);

        var (only, first) = Sync.Attention.ExcludePatterns(paths, Sync.ExcludeHow.Items);
        var list = new List<ExcludeChoice>();
        // The items choice is added first whenever it yields patterns, so index 0, which First and
        // TooMany treat as the default, is usually this choice.
        if (only.Count > 0) list.Add(new(Sync.ExcludeHow.Items,
            items.Count > 1 ? "Only these " + Count(items) : allFolders ? "Only this folder" : "Only this file", only, first));
        if (hasChild)
        {
            var (folders, f2) = Sync.Attention.ExcludePatterns(paths, Sync.ExcludeHow.Folders);
            // The label depends on how many folder patterns came back and on whether any items are
            // folders. For example, three files in two folders give "The 2 folders they're in".
            // When folders are mixed in, the label adds "and the folders".
            if (folders.Count > 0)
                list.Add(new(Sync.ExcludeHow.Folders, folders.Count == 1 ? "The folder " + (items.Count == 1 ? "it's" : "they're") + " in"
                    : none ? "The " + N(folders.Count) + " folders they're in" : "The folders they're in, and the folders", folders, f2));
        }
        var (names, f3) = Sync.Attention.ExcludePatterns(paths, Sync.ExcludeHow.Names);
        if (names.Count > 0)
        {
            // The items' own names are meant when all of them are folders, or when some file has
            // no parent. Otherwise the names are those of the folders the items are in.
            var hasName = allFolders || items.Any(i => !i.Folder && !i.Top && i.Parent.Length == 0);
            // Counts the distinct places case-insensitively, using a folder's own path or a file's
            // parent, so "Docs" and "docs" count as one place. One place reads "that folder's",
            // and more read "those folders'".
            var places = items.Where(i => !i.Top).Select(i => i.Folder ? i.Path : i.Parent).Distinct(System.StringComparer.OrdinalIgnoreCase).Count();
            var one = names.Count == 1;
            var what = hasName ? one ? "that name" : "those names" : (places == 1 ? "that folder's" : "those folders'") + (one ? " name" : " names");
            list.Add(new(Sync.ExcludeHow.Names, "Every file and folder with " + what + ", anywhere in the pair", names, f3));
        }
        return list;
    }

    /// <summary>The first choice from <paramref name="choices"/> that <paramref name="had"/> leaves room for, else the first one.</summary>
    public static int First(IReadOnlyList<ExcludeChoice> choices, IReadOnlyCollection<string> had)
    {
        // Choices are tried in order, and the first whose new patterns fit wins. When none fit, 0
        // is returned anyway, and the caller can tell this apart only by calling Fits itself.
        for (var i = 0; i < choices.Count; i++)
            if (Fits(choices[i].Add, had)) return i;
        return 0;
    }

    /// <summary>Whether the patterns in <paramref name="add"/> that <paramref name="had"/> lacks still fit in the list.</summary>
    private static bool Fits(IReadOnlyList<string> add, IReadOnlyCollection<string> had)
    {
        // Patterns already in the list are matched case-insensitively and don't count against the
        // limit. For example, with 498 patterns present and 3 to add, one of them already present,
        // 2 are new and 500 fit. With 499 present, 501 would not fit. A choice that adds nothing
        // always fits.
        var added = add.Count(a => !had.Contains(a, System.StringComparer.OrdinalIgnoreCase));
        return added == 0 || had.Count + added <= 500;
    }

    /// <summary>The same, for choosing one way for everything ticked in several pairs: the first that fits in every one of them.</summary>
    public static int FirstIn(IReadOnlyList<ExcludeChoice> choices, IReadOnlyList<(IReadOnlyCollection<string> Had, IReadOnlyList<ResolveItem> Items)> pairs)
    {
        // With one pair, the patterns already computed in the choices belong to that pair alone
        // and can be used directly.
        if (pairs.Count == 1) return First(choices, pairs[0].Had);
        for (var i = 0; i < choices.Count; i++)
        {
            // With several pairs, the choice's patterns were built from all of their items
            // together. So for each way, they are rebuilt from each pair's own items and checked
            // against that pair's own list. The first way that fits in every pair wins, with 0 as
            // the fallback.
            var how = choices[i].How;
            if (pairs.All(p => Fits(Sync.Attention.ExcludePatterns(p.Items.Select(x => (x.Issue.Path, x.Folder)), how).Item1, p.Had)))
                return i;
        }
        return 0;
    }

    /// <summary>Why the choice picked isn't the first one; blank when it is.</summary>
    public static string TooMany(IReadOnlyList<ExcludeChoice> choices, int first) => first == 0 ? ""
        : Sync.DefaultIgnores.MostText.TrimEnd('.') + ", so there's no room for each of these by itself. "
        + (choices[first].How == Sync.ExcludeHow.Folders ? "Excluding folders leaves out everything else in them, too." : "Excluding names leaves out everything else that has one of them, too.");

    /// <summary>What the Exclusions window says when what it lists is empty.</summary>
    public static string NothingExcluded(bool? leftOut) => leftOut switch
    {
        false => "Nothing excluded: everything in the folder syncs.",
        true => "You haven't excluded anything. What's always left out is listed below.",
        _ => "You haven't excluded anything.",
    };

    /// <summary>The same, for one pair's chapter.</summary>
    public static string NothingExcludedIn(string name, bool? leftOut) => leftOut == false
        ? name + ": nothing excluded; everything syncs."
        : name + ": your exclusions are removed.";

    /// <summary>A pattern as shown: an exact path in Windows form, else the pattern itself.</summary>
    public static string ExclusionShown(string pattern) => Sync.DefaultIgnores.ExactPath(pattern)?.Replace('/', '\\') ?? pattern;

    /// <summary>What the window says after excluding <paramref name="n"/> items of one pair.</summary>
    public static string Excluded(string name, int n) =>
        $"{name}: {(n == 0 ? "they're excluded already" : N(n) + " exclusion" + (n == 1 ? "" : "s") + " added")}. To sync {(n == 1 ? "it" : "them")} again, take {(n == 1 ? "it" : "them")} off the list: right-click the pair and choose Exclusions.";

    /// <summary>What the window says after excluding in several pairs at once; a single pair gets <see cref="Excluded"/>, which names it.</summary>
    public static string ExcludedIn(int pairs, IReadOnlyList<string> problems) => string.Join(" ",
        (pairs > 0 ? new[] { "Excluded what needed attention in " + StatusRules.Count(pairs, "pair") + ". To sync any of it again, take it off the pair's list: right-click it and choose Exclusions." } : System.Array.Empty<string>())
            .Concat(problems));

    /// <summary>What the window says after ignoring <paramref name="n"/> items.</summary>
    public static string Ignored(string name, int n) =>
        $"{name}: {CountItems(n)} ignored. {(n == 1 ? "It isn't" : "They aren't")} copied as long as the same thing keeps {(n == 1 ? "it" : "them")} from it, and that's no longer said.";

    /// <summary>
    /// Null problems don't match the pattern and are handled like an empty list. When there are
    /// problems, they are shown alone if nothing was ignored. Otherwise, this calls itself without
    /// problems to get the summary sentence and puts it in front of them. That call always takes a
    /// branch without problems, so it recurses only once.
    /// </summary>
    public static string IgnoredIn(int n, int pairs, IReadOnlyList<string> problems = null) =>
        problems is { Count: > 0 } ? string.Join(" ", n == 0 ? problems : problems.Prepend(IgnoredIn(n, pairs)))
        : n != 0 ? $"Ignored {CountItems(n)} in {StatusRules.Count(pairs, "pair")}. {(n == 1 ? "It isn't" : "They aren't")} copied as long as the same thing keeps {(n == 1 ? "it" : "them")} from it, and that's no longer said."
        : "There's nothing to ignore any more.";

    /// <summary>
    /// With now set, the message speaks of a sync starting at once. Otherwise it speaks of the
    /// pair's next sync.
    /// </summary>
    public static string NotIgnored(string name, int n, bool now = true) =>
        $"{name}: not ignored any more. {(now ? "The sync that starts now" : "Its next sync")} says what there is of {(n == 1 ? "it" : "them")}.";

    /// <summary>
    /// The two forms match the Download Them text from Group. With now set, the files are
    /// downloaded in a sync starting at once; otherwise they are downloaded at the pair's next
    /// sync.
    /// </summary>
    public static string Downloading(string name, int n, string cloud, bool now) => now
        ? $"{name}: downloading {StatusRules.Count(n, "file")} from {cloud} in a sync that starts now. {(n == 1 ? "It's copied once it's" : "Each is copied once it's")} on this PC."
        : $"{name}: {StatusRules.Count(n, "file")} {(n == 1 ? "is" : "are")} downloaded from {cloud} at its next sync, and copied once {(n == 1 ? "it's" : "each is")} on this PC.";

    /// <summary>
    /// The count picks the form. With no names, there was nothing left to clear. With one name, the
    /// pair is named. With more, only the number of pairs is given.
    /// </summary>
    public static string Cleared(IReadOnlyList<string> names) => names.Count switch
    {
        0 => "There's nothing to clear any more.",
        1 => names[0] + ": cleared. It's said again when something else is wrong, or in a week if this still is.",
        _ => "Cleared " + N(names.Count) + " pairs. Each one is said again when something else is wrong, or in a week if this still is.",
    };

    /// <summary>The kinds, in the order their groups are listed; any other kind counts as failed.</summary>
    public static IReadOnlyList<string> Order { get; } =
        new[] { "unread", "denied", "space", "quota", "readonly", "toolarge", "badname", "exists", "inuse", "changing", "ioerror", "timeout", "notconnected", "nodrive", "notempty", "moved", "gone", "unsupported", "failed", "longname", "wrongname", "link", "cloud", "busy" };

    /// <summary>
    /// Each choice's title comes from PairReasons.Title for its action, so only the explanation
    /// varies between the places that add the same action.
    /// </summary>
    private static void Add(List<ResolveChoice> list, PairAct act, string text) => list.Add(new(act, PairReasons.Title(act), text));
}
