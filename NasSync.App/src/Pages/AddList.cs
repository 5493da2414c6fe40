/*
 * The list the "Add a NAS Folder" dialog gathers: one AddItem per NAS folder (its host, the user
 * to sign in as, and the share or folder in it). AddList holds the rules the dialog asks: which
 * folders Add would save, whether the typed fields count as one more, what a new batch adds to
 * the list and what was there already, the Add button's words, and what is said afterwards.
 * Everything is plain functions of their arguments.
 */
using NasSync.Core;
using NasSync.Core.Nas;

namespace NasSync.App.Pages;

/// <summary>A NAS folder to add: the NAS, the account for it, and the share or a folder inside one.</summary>
internal sealed record AddItem(string Host, string User, string Path);

/// <summary>
/// The rules of the add dialog's list of folders.
/// </summary>
internal static class AddList
{
    /// <summary>What became of a folder after Add.</summary>
    public enum Outcome
    {
        /// <summary>Mounted already when the dialog looked.</summary>
        Mounted,

        /// <summary>Saved, and mounted by the agent as soon as it can.</summary>
        Queued,

        /// <summary>Already in the NAS Mount list, so nothing was saved for it.</summary>
        Already,
    }

    /// <summary>The same folder on the same NAS, however its path is spelled.</summary>
    public static bool Same(AddItem a, AddItem b) =>
        NasSettings.SameHost(a.Host, b.Host)
        && string.Equals(SharePaths.Clean(a.Path), SharePaths.Clean(b.Path), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether the fields on their own are one more folder to mount: with nothing listed yet a
    /// chosen share counts; once folders are listed, only a typed folder does (the share is then
    /// just where they were chosen). Never one that is listed already.
    /// </summary>
    public static bool FieldsCount(AddItem? fields, bool hasFolder, List<AddItem> pending) =>
        fields != null && (pending.Count == 0 || hasFolder) && !pending.Any(x => Same(x, fields));

    /// <summary>What Add saves: the listed folders, then the fields when they count.</summary>
    public static List<AddItem> ToAdd(List<AddItem> pending, AddItem? fields, bool hasFolder)
    {
        var all = new List<AddItem>(pending);
        if (FieldsCount(fields, hasFolder, pending)) all.Add(fields!);
        return all;
    }

    /// <summary>
    /// The list after a batch is taken in: each new folder once, in the order chosen, unless it is
    /// listed already; folders the NAS Mount list already has stay out and come back apart, for
    /// the message.
    /// </summary>
    public static (List<AddItem> Kept, List<AddItem> Already) Adding(IReadOnlyList<AddItem> found, List<AddItem> pending, NasSettings nas)
    {
        var kept = new List<AddItem>(pending);
        var already = new List<AddItem>();
        foreach (var item in found)
        {
            if (nas.Find(item.Host, item.Path) != null)
            {
                if (!already.Any(x => Same(x, item))) already.Add(item);
                continue;
            }
            if (!kept.Any(x => Same(x, item))) kept.Add(item);
        }
        return (kept, already);
    }

    /// <summary>The Add button's words for this many folders.</summary>
    public static string AddTitle(int count) => count > 1 ? $"Add {count} Folders" : "Add";

    /// <summary>What to say about folders that are in the NAS Mount list already; "" for none.</summary>
    public static string AlreadyText(IReadOnlyList<string> shown) => shown.Count switch
    {
        0 => "",
        1 => $"{shown[0]} is in the NAS Mount list already.",
        _ => $"{StatusRules.Count(shown.Count, "folder")} are in the NAS Mount list already: {string.Join(", ", shown)}.",
    };

    /// <summary>
    /// What Add did, said in one go (null when nothing was saved), and apart from it what was in
    /// the list already (null when nothing was).
    /// </summary>
    public static (string? Said, string? Already) Summary(IReadOnlyList<(string Shown, Outcome Outcome)> results)
    {
        List<string> Of(Outcome o) => results.Where(r => r.Outcome == o).Select(r => r.Shown).ToList();
        var mounted = Of(Outcome.Mounted);
        var queued = Of(Outcome.Queued);
        var already = AlreadyText(Of(Outcome.Already));
        var parts = new List<string>();
        if (mounted.Count == 1) parts.Add($"{mounted[0]} is mounted.");
        else if (mounted.Count > 1) parts.Add($"{StatusRules.Count(mounted.Count, "folder")} are mounted.");
        if (queued.Count == 1) parts.Add($"{queued[0]} is added. It's mounted as soon as the NAS answers.");
        else if (queued.Count > 1) parts.Add($"{StatusRules.Count(queued.Count, "folder")} are added. They're mounted as soon as the NAS answers.");
        string? said = parts.Count == 0 ? null : string.Join(" ", already.Length > 0 ? parts.Append(already) : parts);
        return (said, already.Length > 0 ? already : null);
    }

    /// <summary>Why a share couldn't be opened to choose folders in it.</summary>
    public static string BrowseProblem(int code, string? blocked, string share)
    {
        // A sign-in the NAS refused before is said in the words saved then.
        var why = blocked ?? ShareKeeper.Explain(code);
        why = why.TrimEnd('.');
        return $"{share} couldn't be opened to choose folders in it: {why}.";
    }
}
