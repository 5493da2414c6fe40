/*
 * Checks a folder pairing for mistakes and turns each one into a sentence a person can act on.
 * Problems runs its checks in a fixed order: PC path, far path, the two folders meeting, overlaps
 * with other pairs, notes, and the wider clash check only when nothing was found so far, then
 * mode, limit, hours and exclusions. Meets is the narrower check of one pair against the other
 * enabled pairs. Clean and Ends tidy and vet typed paths, and PairPlan supplies the resolved
 * folders every comparison uses.
 */
using NasSync.Engine;
namespace NasSync.Core.Sync;

/// <summary>
/// Whether a pair can hold together - and saying why, plainly, in a sentence a person can act on.
/// </summary>
public static class PairCheck
{
    /// <summary>
    /// Gives only the first reason, or null. A PairClash problem comes first, then the first
    /// enabled pair whose far folder is this one's or nests with it.
    /// </summary>
    public static string? Meets(Pair p, AppSettings s, Machine m)
    {
        var plan = new PairPlan(p, s.Notes.Vault, m);
        var others = s.FileSync.Pairs.Where(o => o.Enabled && o.Id != p.Id).Select(o => new PairPlan(o, s.Notes.Vault, m)).ToList();
        string? why = PairClash.Problem(plan, others);
        if (why is not null)
            return why;
        PairPlan? them = others.FirstOrDefault(o => Meet(plan.Other, o.Other));
        return them is null ? null : FillSpill.ShareProblem(p, them.Pair) ?? $"The NAS folder overlaps the pair \"{them.Name}\" ({them.Pair.Nas}).";
    }

    /// <summary>Every reason this pair can't work, in the sentences a person can act on - empty when it's all right.</summary>
    public static List<string> Problems(Pair p, AppSettings s, Func<string, bool>? folderExists = null, Machine? machine = null, bool clashes = true)
    {
        folderExists ??= Directory.Exists;
        Machine m = machine ?? Machine.This;
        var list = new List<string>();
        string pc = Clean(p.Local), nas = Clean(p.Nas);
        // Each side gets at most one path message: the first one its chain of checks finds.
        if (pc.Length == 0)
            list.Add("Choose the folder on this PC.");
        else if (!Path.IsPathFullyQualified(pc))
            list.Add("The PC folder needs a full path, like C:\\Users\\you\\Documents.");
        else if (m.IsNetwork(pc))
            list.Add("The PC folder has to be on this PC. A folder on the NAS goes in the NAS folder.");
        else
        {
            string? end = Ends(pc) ?? WholeFolders.PcProblem(pc, s.Notes.Vault, m);
            if (end is not null)
                list.Add(end);
            else if (!folderExists(pc))
                list.Add("The PC folder isn't there.");
        }
        if (nas.Length == 0)
            list.Add("Choose the folder on the NAS or drive.");
        else if (!Path.IsPathFullyQualified(nas))
            list.Add("The NAS folder needs a full path, like \\\\nas\\share\\folder.");
        else
        {
            // A network path is checked only for bad name endings; a local far folder also goes
            // through OtherProblem.
            string? end = Ends(nas) ?? (m.IsNetwork(nas) ? null : WholeFolders.OtherProblem(nas, m));
            if (end is not null)
                list.Add(end);
        }
        var plan = new PairPlan(p, s.Notes.Vault, m);
        if (Meet(plan.Pc, plan.Other))
            list.Add("The two folders can't be the same folder, or one inside the other.");
        // editing is the saved version of this pair, if any; overlaps it already had are not
        // reported again, so re-saving an existing pair isn't blocked by them.
        Pair? editing = s.FileSync.Pairs.FirstOrDefault(o => o.Id == p.Id);
        PairPlan? old = editing is null ? null : new PairPlan(editing, s.Notes.Vault, m);
        // Unlike Meets, this compares disabled pairs too.
        var others = s.FileSync.Pairs.Where(o => o.Id != p.Id).Select(o => new PairPlan(o, s.Notes.Vault, m)).ToList();
        foreach (PairPlan o in others)
        {
            if (plan.Pc.Length > 0 && WholeFolders.In(o.Pc, plan.Pc) == ""
                                   && (old is null || WholeFolders.In(o.Pc, old.Pc) != ""))
                list.Add("The PC folder is already in the pair \"" + o.Name + "\".");
            else if (Meet(plan.Other, o.Other) && (old is null || !string.Equals(plan.Other, old.Other, StringComparison.OrdinalIgnoreCase)))
                list.Add(FillSpill.ShareProblem(p, o.Pair) ?? $"The {(plan.OtherOnNetwork ? "NAS" : "drive")} folder overlaps the pair \"{o.Name}\" ({o.Pair.Nas}).");
        }
        string? notes = PairClash.NotesProblem(plan, s.Notes, old);
        if (notes is not null)
            list.Add(notes);
        // The wider clash check runs only when every earlier check passed, and callers can turn it
        // off with clashes.
        if (clashes && list.Count == 0)
        {
            string? clash = PairClash.Problem(p, s, m);
            if (clash is not null)
                list.Add(clash);
        }
        if (!PairModes.IsValid(p.Mode))
            list.Add("Choose a direction.");
        else
        {
            // A paused limit is checked as the limit it pauses.
            string? why = FillSpill.LimitError(p.Limit.Replace(":paused", "", StringComparison.Ordinal), p.Mode);
            if (why is not null) list.Add(why);
        }
        // Blank hours are allowed; anything else has to parse.
        if (p.Hours.Trim().Length > 0 && Schedule.ParseHours(p.Hours) is null)
            list.Add("Hours look like 22:00-06:00 (a start and an end, in 24-hour time).");
        foreach (string skip in p.Excludes)
        {
            string? why = DefaultIgnores.Problem(skip);
            if (why is not null) list.Add("Exclusion \"" + skip + "\": " + why);
        }
        // The cap is 500, or the saved pair's own count if that is larger. A saved list of 620 may
        // stay at 620 but not grow to 621, while a new pair stops at 500.
        if (p.Excludes.Count > Math.Max(500, editing?.Excludes.Count ?? 0))
            list.Add(DefaultIgnores.MostText + " Exclude folders, or names with * in them, instead of many items.");
        return list;
    }

    // Windows can't open a folder whose name ends with a dot, or whose last name ends with a
    // space. Says it here rather than failing once per run.
    public static string? Ends(string path)
    {
        string display = PathX.Display(path).Replace('/', '\\');
        string[] parts = display.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // For a UNC path the first part, the server name, is skipped, and . or .. parts are passed
        // over. Any other part ending in a dot fails, so C:\Users\a. fails, but a trailing space
        // only matters on the last part.
        for (int i = display.StartsWith(@"\\", StringComparison.Ordinal) ? 1 : 0; i < parts.Length; i++)
            if (parts[i] is not "." and not ".." && (parts[i].EndsWith('.') || (i == parts.Length - 1 && parts[i].EndsWith(' '))))
                return "Windows can't open a folder whose name ends in a space or a dot. Rename it first.";
        return null;
    }

    /// <summary>Tidies a typed folder path before it's used, so a slash or an end space isn't a reason to say it can't be checked.</summary>
    public static string Clean(string path)
    {
        string t = path.Trim().Replace('/', '\\');
        // Trailing backslashes are removed only past three characters, so d:/ becomes d:\ and
        // keeps it, while d:/Photos/ becomes d:\Photos; a bare C: gets its backslash back.
        if (t.Length > 3 && t.EndsWith('\\'))
            t = t.TrimEnd('\\');
        return t.Length == 2 && t[1] == ':' ? t + "\\" : t;
    }

    // Whether one folder is the other or inside it; an empty path meets nothing.
    internal static bool Meet(string a, string b) =>
        a.Length > 0 && b.Length > 0 && (WholeFolders.In(a, b) ?? WholeFolders.In(b, a)) is not null;
}
