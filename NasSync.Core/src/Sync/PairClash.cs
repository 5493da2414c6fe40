using NasSync.Engine;

namespace NasSync.Core.Sync;

/// <summary>Where two pairs keeping files in the same place come apart.</summary>
public static partial class PairClash
{
    /// <summary>The path a folder check asks about inside the folders it's given, so each one names the folder itself.</summary>
    const string AFile = @"a\b";
    public const string NotesFolder = "That NAS folder is Notes Sync's, or inside or around it.";
    private const string Deletes = ", and the mirror would delete what's in it. Choose Never Delete for the mirror, or ";
    private const string Undo = ", and they would undo each other's changes there. Choose other directions, or ";

    /// <summary>Whether the two pairs' PC folders meet, one inside or the same as the other, where the outer one doesn't skip it.</summary>
    public static bool InCommon(PairPlan a, PairPlan b) => InCommon(a, a.Pc, b, b.Pc);

    static bool InCommon(PairPlan a, string its, PairPlan b, string theirs)
    {
        if (its.Length == 0 || theirs.Length == 0) return false; // nothing there to copy into
        string? inTheirs = WholeFolders.In(its, theirs);
        if (inTheirs is null)
        {
            string? inIts = WholeFolders.In(theirs, its);
            return inIts is not null
                ? !DefaultIgnores.Covers(b.Skips, inIts) // theirs is the outer one
                : false; // they're parts of different folders
        }
        return inTheirs.Length == 0 || !DefaultIgnores.Covers(a.Skips, inTheirs); // its is the outer one
    }

    /// <summary>
    /// Where two pairs' folders clash, and whether each side of it is a NAS folder, or null when they don't.
    /// </summary>
    /// <param name="a">Pair a to consider.</param>
    /// <param name="b">Pair b to consider.</param>
    internal static Place? Where(PairPlan a, PairPlan b)
    {
        if (PcClash(a, b)) return new Place(a.Pc, b.Pc);
        if (SideClash(a, b)) return new Place(a.Other, b.Pc, MineOther: true);          // a's other side, in b's folder
        if (SideClash(b, a)) return new Place(a.Pc, b.Other, TheirsOther: true);        // a's folder, in b's other side
        return null;
    }

    /// <summary>Two pairs' PC folders overlapping, without either one being the other folder too.</summary>
    /// <param name="a">Pair a to consider.</param>
    /// <param name="b">Pair b to consider.</param>
    static bool PcClash(PairPlan a, PairPlan b)
        => (a.Limit.Length > 0 || b.Limit.Length > 0 || (!a.OnlyReads && !b.OnlyReads) || SameOther(a, b)) && InCommon(a, b);

    /// <summary>Two pairs, not both reading from the NAS only, whose NAS folders meet.</summary>
    /// <param name="a">Pair a to consider.</param>
    /// <param name="b">Pair b to consider.</param>
    static bool SameOther(PairPlan a, PairPlan b)
        => (!a.OnlyReads || !b.OnlyReads) && InCommon(a, a.Other, b, b.Other);

    /// <summary>Whether one pair's NAS folder meets the other's PC folder in a way they'd clash.</summary>
    /// <param name="a">Pair a to consider.</param>
    /// <param name="b">Pair b to consider.</param>
    static bool SideClash(PairPlan a, PairPlan b)
    {
        if (a.OtherOnNetwork) return false;
        if (!InCommon(a, a.Other, b, b.Pc)) return false;
        if (b.Limit.Length > 0 || Back(a, b)) return true;
        bool moveHere = PairModes.IsMoveMode(a.Mode);
        return FillSpill.WritesNas(a.Mode) && WholeFolders.ChangesPc(b.Mode)
            ? (b.Mode != PairModes.Both || a.Mode != PairModes.Both && !moveHere)
                && (!moveHere || !PairModes.IsMoveMode(b.Mode))
            : DeletesWhole(a, b);
    }

    /// <summary>Both write to the NAS and each one's NAS folder meets the other's PC folder.</summary>
    /// <param name="a">Pair a to consider.</param>
    /// <param name="b">Pair b to consider.</param>
    static bool Back(PairPlan a, PairPlan b)
        => FillSpill.WritesNas(a.Mode) && FillSpill.WritesNas(b.Mode)
           && (a.Mode != PairModes.Both || b.Mode != PairModes.Both)
           && !(b.OtherOnNetwork
           || !InCommon(b, b.Other, a, a.Pc));

    /// <summary>
    /// A mirror to the NAS whose PC folder lacks the other pair's folder that lies inside its NAS folder, so it would
    /// delete that folder there.
    /// </summary>
    /// <param name="a">Pair a to consider.</param>
    /// <param name="b">Pair b to consider.</param>
    static bool DeletesWhole(PairPlan a, PairPlan b)
    {
        if (a.Mode != "to-nas" || a.Pc.Length == 0) return false;
        string? rel = WholeFolders.In(a.Other, b.Pc);
        if (rel is null || rel.Length == 0) return false;
        FileOps.Entry entry = FileOps.Lstat(PathX.Extended(PathX.Join(a.Pc, rel.Replace('/', '\\'))));
        return !entry.Exists && FileOps.IsNotFound(entry.Error) && Directory.Exists(a.Pc);
    }

    /// <summary>Whether two pairs' NAS folders meet where one of them deletes files.</summary>
    /// <param name="a">Pair a to consider.</param>
    /// <param name="b">Pair b to consider.</param>
    public static bool NasClash(PairPlan a, PairPlan b)
    {
        bool safe = a.Limit.Length > 0 || b.Limit.Length > 0
            ? a.Limit.Length > 0 && FillSpill.WritesNas(b.Mode) || b.Limit.Length > 0 && FillSpill.WritesNas(a.Mode)
            : !OnlyAdds(a.Mode) || !OnlyAdds(b.Mode) || BesideMove(a, b);
        return safe && InCommon(a, a.Other, b, b.Other);
    }

    /// <summary>Whether one pair copies files off a folder while the other moves them to it.</summary>
    /// <param name="a">Pair a to consider.</param>
    /// <param name="b">Pair b to consider.</param>
    static bool BesideMove(PairPlan a, PairPlan b)
        => PairModes.IsMoveMode(a.Mode) != PairModes.IsMoveMode(b.Mode)
           && FillSpill.WritesNas(a.Mode) && FillSpill.WritesNas(b.Mode);

    /// <summary>Copying into the NAS folder and never deleting from it.</summary>
    /// <param name="mode">The mode to test.</param>
    static bool OnlyAdds(string mode) => PairModes.ToPcSide(mode) || PairModes.KeepsDestination(mode);

    /// <summary>Why two pairs can't share that folder, with a way out.</summary>
    /// <param name="p">Pair p to consider.</param>
    /// <param name="o">Pair o to consider.</param>
    static string NasClashText(PairPlan p, PairPlan o)
    {
        string how = NasHow(p, o), t = $"The {o.Name} pair {how}";
        return p.Limit.Length > 0 || o.Limit.Length > 0
            ? $"{t}. Fill & Spill keeps the files it spills only on the NAS, so it needs a NAS folder that no other pair copies files into."
            : OnlyAdds(p.Mode) && OnlyAdds(o.Mode)
            ? PairModes.IsMoveMode(o.Mode)
            ? $"{t} and moves files there: they're only on the NAS then, and a pair that copies files there could replace them. So this pair can only copy from that folder to this PC (One-way NAS → PC)."
            : $"{t} and copies files there. Move keeps the files it moved only on the NAS, where they could be replaced, so it needs a NAS folder that no other pair copies files into. "
                  + "Give one of the two pairs a NAS folder of its own first."
            : $"{t}. Pairs can share NAS folders only when neither deletes files there: use One-way PC → NAS with Never Delete on the NAS, or One-way NAS → PC, for both.";
    }

    /// <summary>The names of the two NAS folders, when they're folders with a relation.</summary>
    /// <param name="p">Pair p to consider.</param>
    /// <param name="o">Pair o to consider.</param>
    static string NasHow(PairPlan p, PairPlan o) => FillSpill.NasOverlap(p.Other, o.Other) ?? "uses the same NAS folder";

    /// <summary>For a Move pair, another pair that writes into its NAS folders: that pair and how their NAS folders meet.</summary>
    /// <param name="p">The pair to use.</param>
    /// <param name="s">The settings to read.</param>
    /// <param name="machine">The machine config, or none for this one.</param>
    public static (Pair, string)? BesideMove(Pair p, AppSettings s, Machine? machine = null)
    {
        if (!PairModes.IsMoveMode(p.Mode)) return null;
        PairPlan plan = new(p, s.Notes.Vault, machine);
        PairPlan? other = Plans(s, machine, onlyOn: true).FirstOrDefault(
            o => o.Id != p.Id && (o.Limit.Length > 0 || BesideMove(plan, o)) && FillSpill.WritesNas(o.Mode) && InCommon(plan, plan.Other, o, o.Other));
        return other is null ? null : (other.Pair, NasHow(plan, other));
    }

    /// <summary>A pair using the same NAS folder by another name, for the Move warning.</summary>
    /// <param name="p">The pair to use.</param>
    /// <param name="s">The settings to read.</param>
    /// <param name="machine">The machine to use.</param>
    /// <param name="lead">The path of the first NAS folder inside the second and of the second inside the first, or null.</param>
    public static (Pair, string)? BesideByAnotherName(Pair p, AppSettings s, Machine machine,
        Func<string, string, (string, string)> lead)
    {
        PairPlan plan = new(p, s.Notes.Vault, machine);
        foreach (PairPlan o in Plans(s, machine, onlyOn: true).Where(o =>
            o.Id != p.Id && FillSpill.WritesNas(o.Mode)
            && (p.Limit.Length > 0 || o.Limit.Length > 0 || BesideMove(plan, o))))
        {
            if (plan.Other.Length == 0 || o.Other.Length == 0 || SameShare(plan.Other, o.Other)) continue;
            (string? same, string? inside) = lead(plan.Other, o.Other);
            if (same == "" || same is not null && !DefaultIgnores.Covers(o.Skips, same))
                return (o.Pair, same.Length == 0 ? "uses the same NAS folder" : "uses a NAS folder that contains this one");
            if (inside is not null && !DefaultIgnores.Covers(plan.Skips, inside))
                return (o.Pair, "uses a folder inside this NAS folder");
        }
        return null;
    }

    /// <summary>Whether two paths are on the same network share, even when written differently.</summary>
    /// <param name="a">The first one.</param>
    /// <param name="b">The other one.</param>
    static bool SameShare(string a, string b)
        => a.StartsWith(@"\\", StringComparison.Ordinal)
           && Names.Fold(Path.GetPathRoot(a) ?? "") == Names.Fold(Path.GetPathRoot(b) ?? "");

    /// <summary>The wording of the wait the Move warning gives for those files.</summary>
    /// <param name="name">The pair's own name.</param>
    /// <param name="how">What else the pairs have in common.</param>
    public static string MoveWaitText(string name, string how)
        => $"files are copied, and none leave this PC: the {name} pair {how} and copies files there, so it could replace " +
           $"files this pair moved, which are only on the NAS. {(how == "uses the same NAS folder" ? "Give each pair a NAS folder of its own" : "Exclude that folder from the pair with the folder around it, or give each pair a NAS folder of its own")} " +
           "(add one again with + on the File Sync page, then remove the old one). Moving goes on automatically then.";

    /// <summary>The wording for another pair using the same PC folder, unless it already did before, or null.</summary>
    internal static string? SecondOfAFolder(PairPlan p, IEnumerable<PairPlan> others, PairPlan? was)
    {
        PairPlan? o = p.Pc.Length == 0 ? null : others.FirstOrDefault(o => o.Id != p.Id && WholeFolders.In(o.Pc, p.Pc) == "" && (was is null || WholeFolders.In(o.Pc, was.Pc) != ""));
        return o is null ? null : SamePcText(o);
    }

    /// <summary>Two pairs asked to share a PC folder.</summary>
    /// <param name="o">The pair already there.</param>
    static string SamePcText(PairPlan o) => "The " + o.Name + " pair uses the same PC folder. Give each pair a PC folder of its own.";

    /// <summary>A pair's NAS folder meeting Notes Sync's folder on the NAS, unless it already did and the change only adds files or keeps the mode.</summary>
    /// <param name="p">The pair.</param>
    /// <param name="notes">The Notes Sync settings.</param>
    /// <param name="was">How it was saved before, or none.</param>
    internal static string? NotesProblem(PairPlan p, NotesSettings notes, PairPlan? was)
    {
        string nas = notes.Configured ? p.Machine.OnShare(PairCheck.Clean(notes.Nas)) : "";
        bool Meets(PairPlan x) => x.Other.Length > 0 && nas.Length > 0
            && (WholeFolders.In(x.Other, nas) ?? WholeFolders.In(nas, x.Other)) is not null;
        return Meets(p) && (was is null || !Meets(was) || !OnlyAdds(p.Mode) && p.Mode != was.Mode) ? NotesFolder : null;
    }

    /// <summary>
    /// Whether two pairs would copy files in a circle: each into a folder the other copies from, one level deeper every time.
    /// </summary>
    /// <param name="a">One pair's way.</param>
    /// <param name="b">The other's.</param>
    public static bool Circle(PairPlan a, PairPlan b)
    {
        var cs = new[] { a, b }.SelectMany(p => p.Ways().Where(w => w.Item2.Length > 0 && w.Item4.Length > 0)
            .Select(w => (w.Item1, w.Item2, w.Item3, w.Item4, p))).ToList();
        int depth = 4 * cs.Sum(w => Slashes(w.Item2) + Slashes(w.Item4) + 1) + 8;
        foreach (var w in cs)
        {
            var offered = new HashSet<(bool, string)>();
            var stack = new Stack<(bool, string)>([(w.Item1, PathX.Join(w.Item2, AFile))]);
            while (stack.TryPop(out var at))
            {
                if (!offered.Add((at.Item1, Names.Fold(at.Item2)))) continue;
                if (Slashes(at.Item2) > depth) return true;
                foreach (var p in cs)
                {
                    if (p.Item1 != at.Item1) continue;
                    var into = WholeFolders.In(p.Item2, at.Item2);
                    if (into is not null && into.Length > 0 && !DefaultIgnores.Covers(p.Item5.Skips, into))
                        stack.Push((p.Item3, PathX.Join(p.Item4, into.Replace('/', '\\'))));
                }
            }
        }
        return false;
    }

    /// <summary>Why the pair can't be kept, saying the clash and how to get rid of it, or null when it's fine.</summary>
    /// <param name="p">Pair p to consider.</param>
    /// <param name="others">The others to use.</param>
    /// <param name="was">How it was saved before, or none.</param>
    /// <param name="adding">Whether this person is adding a new pair.</param>
    /// <param name="othersWere">Each other pair as it was saved before, when one of them was changed too.</param>
    public static string? Problem(PairPlan p, IEnumerable<PairPlan> others, PairPlan? was = null, bool adding = false,
        IReadOnlyDictionary<string, PairPlan>? othersWere = null)
    {
        foreach (PairPlan o in others.Where(o => o.Id != p.Id))
        {
            PairPlan before = othersWere?.GetValueOrDefault(o.Id) ?? o;
            if (Circle(p, o) && (was is null || !Circle(was, before)))
                return "Together with the " + o.Name + " pair, this one would copy files in a circle: each copies into a folder the other copies from, " +
                       "one level deeper every time. " + (adding ? "Choose other folders." : "Exclude that folder from one of them first.");
            if (Clash(p, o) && (was is null || !Clash(was, before)))
                return ClashText(p, o, adding);
            if (NasClash(p, o) && (was is null || !NasClash(was, before)))
                return NasClashText(p, o);
        }
        return null;
    }

    /// <summary>Why two pairs can't share those folders, naming which folder is in which.</summary>
    /// <param name="p">Pair p to consider.</param>
    /// <param name="o">Pair o to consider.</param>
    /// <param name="adding">Whether this person is adding a new pair.</param>
    public static string ClashText(PairPlan p, PairPlan o, bool adding)
    {
        Place? place = Where(p, o);
        Place at = place is not null ? place.Value : new(p.Pc, o.Pc);
        bool mine = at.MineOther, theirs = at.TheirsOther;
        string? inside = WholeFolders.In(at.Mine, at.Theirs);
        string? outside = inside ?? WholeFolders.In(at.Theirs, at.Mine);
        if (outside is null or []) return mine ? "This pair's other folder is the " + o.Name + " pair's PC folder, and they would undo each other's changes there. Give each pair folders of its own."
                                        : theirs ? "This folder is the " + o.Name + " pair's other folder, and they would undo each other's changes there. Give each pair folders of its own."
                                                 : SamePcText(o);
        string stated = (inside is null
            ? $"{(mine ? "This pair's other" : "This")} folder is inside the {o.Name} pair's{(theirs ? " other folder" : "")}"
            : $"The {o.Name} pair's {(theirs ? "other " : "")}folder is inside {(mine ? "this pair's other folder" : "this one")}")
            + (p.Limit.Length > 0 || o.Limit.Length > 0 ? ", and Fill & Spill would take files out from under the other pair. First, " :
        mine ? (Back(p, o) || !DeletesWhole(p, o) ? Undo : Deletes) :
        theirs ? (Back(o, p) || !DeletesWhole(o, p) ? Undo : Deletes) :
        p.OnlyReads || o.OnlyReads ? ", and both use the same folder on the other side, where one would replace the other's files. First, "
            : ", and both would change files there. Choose One-way: PC → NAS for one of them, or ");
        string choice = inside is null ? "exclude that folder from the " + o.Name + " pair (right-click it, then Exclusions)." :
                        adding ? "leave that folder out of the new pair." : "exclude that folder from this pair.";
        return stated + choice;
    }

    /// <summary>Where two copies meet.</summary>
    /// <param name="Mine">One of them.</param>
    /// <param name="Theirs">The other.</param>
    /// <param name="MineOther">Whether that's mine's NAS folder.</param>
    /// <param name="TheirsOther">Whether that's theirs'.</param>
    internal readonly record struct Place(string Mine, string Theirs, bool MineOther = false, bool TheirsOther = false)
    {
        /// <summary>Whether either one is a NAS folder.</summary>
        public bool Cross => MineOther || TheirsOther;
    }

    /// <summary>An exclusion another pair has for this pair's folder, and whether it could go once this pair is removed.</summary>
    /// <param name="Outer">The pair that has the exclusion.</param>
    /// <param name="Pattern">The exclusion.</param>
    /// <param name="Again">Whether it could be taken out once this pair is gone.</param>
    public readonly record struct LeftTo(Pair Outer, string Pattern, bool Again);

    /// <summary>Plans for the saved pairs, only the ones switched on if asked.</summary>
    private static List<PairPlan> Plans(AppSettings s, Machine? m, bool onlyOn = false)
        => [.. s.FileSync.Pairs.Where(o => !onlyOn || o.Enabled).Select(o => new PairPlan(o, s.Notes.Vault, m))];

    /// <summary>How this pair is saved now, or none when it's new.</summary>
    private static PairPlan? Now(Pair p, AppSettings s, Machine? m)
    {
        Pair? was = s.FileSync.Pairs.FirstOrDefault(o => o.Id == p.Id);
        return was is null ? null : new PairPlan(was, s.Notes.Vault, m);
    }

    /// <summary>Why the pair can't be kept, or null when it's fine.</summary>
    /// <param name="p">The pair.</param>
    /// <param name="s">The settings to read.</param>
    /// <param name="machine">The machine config, or none for this one.</param>
    public static string? Problem(Pair p, AppSettings s, Machine? machine = null)
    {
        PairPlan? was = Now(p, s, machine);
        return Problem(new PairPlan(p, s.Notes.Vault, machine), Plans(s, machine), was, was is null);
    }

    /// <summary>Whether the pair could keep being used with this way of copying, or null when it could.</summary>
    /// <param name="p">Pair p to consider.</param>
    /// <param name="mode">The mode to test.</param>
    /// <param name="s">The settings to read.</param>
    /// <param name="excludes">The exclusions to use.</param>
    /// <param name="machine">The machine to use.</param>
    public static string? DirectionProblem(Pair p, string mode, AppSettings s,
        IReadOnlyList<string>? excludes = null, Machine? machine = null)
    {
        PairPlan? plan = new(p, s.Notes.Vault, machine, mode, excludes: excludes), was = Now(p, s, machine);
        return Problem(plan, Plans(s, machine), was) ?? NotesProblem(plan, s.Notes, was);
    }

    /// <summary>Why the pair couldn't be kept with Fill &amp; Spill at that limit, or null when it could.</summary>
    public static string? LimitProblem(Pair p, string limit, AppSettings s, Machine? machine = null)
        => limit.Length == 0 ? null
             : Problem(new PairPlan(p, s.Notes.Vault, machine, PairModes.ToNasKeep, limit),
                       Plans(s, machine));

    /// <summary>Why the pair can't be switched on again, or null when it can.</summary>
    public static string? ResumeProblem(Pair p, AppSettings s, Machine? machine = null)
    {
        PairPlan plan = new(p, s.Notes.Vault, machine);
        return Problem(plan, Plans(s, machine, onlyOn: true)) ?? NotesProblem(plan, s.Notes, null);
    }

    /// <summary>The pairs that can be switched on again and those that can't, with why each one can't.</summary>
    public static (IReadOnlyList<Pair> Ok, IReadOnlyList<(Pair Pair, string Why)> Stuck) Resume(IReadOnlyList<Pair> pairs, AppSettings s, Machine? machine = null)
    {
        List<Pair> ok = [];
        List<(Pair, string)> stuck = [];
        AppSettings left = s.Clone();
        foreach (Pair p in pairs)
        {
            if (p.Enabled || ResumeProblem(p, left, machine) is not { } why)
            {
                ok.Add(p);
                if (left.FindPair(p.Id) is Pair back) back.Enabled = true;
                continue;
            }
            stuck.Add((p, why));
        }
        return (ok, stuck);
    }

    /// <summary>Why the pair can't be kept with these exclusions, or null when it can.</summary>
    /// <param name="p">The pair.</param>
    /// <param name="excludes">The excludes to use.</param>
    /// <param name="s">The settings to read.</param>
    /// <param name="mode">The mode to test.</param>
    /// <param name="machine">The machine to use.</param>
    public static string? ExclusionsProblem(Pair p, IReadOnlyList<string> excludes, AppSettings s,
        string? mode = null, Machine? machine = null)
    {
        string? why = !s.FileSync.Pairs.Any(o => o.Id == p.Id)
            ? null : Problem(new PairPlan(p, s.Notes.Vault, machine, mode, excludes: excludes), Plans(s, machine), Now(p, s, machine));
        return why is null ? null : "An exclusion has to stay. " + why;
    }

    /// <summary>Exclusions other pairs have for this pair's folders, and whether each could go once this pair is removed.</summary>
    public static IReadOnlyList<LeftTo> LeftToPair(Pair p, AppSettings s, Machine? machine = null)
    {
        PairPlan plan = new(p, s.Notes.Vault, machine);
        List<LeftTo> all = [];
        foreach (PairPlan o in Plans(s, machine).Where(o => o.Id != p.Id && o.Pair.Excludes.Count > 0))
            foreach ((string o1, string o2) in (ReadOnlySpan<(string, string)>)
                [(o.Pc, plan.Pc), (o.Pc, plan.OtherOnNetwork ? "" : plan.Other), (o.OtherOnNetwork ? "" : o.Other, plan.Pc)])
            {
                if (o1.Length == 0 || o2.Length == 0 || WholeFolders.In(o1, o2) is not { Length: > 0 } rel) continue;
                if (o.Pair.Excludes.FirstOrDefault(e => DefaultIgnores.ExactPath(e) is { } exact && PathSync.Key(exact) == PathSync.Key(rel)) is not { } pattern)
                    continue;
                bool also = WholeFolders.In(o.Other, plan.Other) is not null || WholeFolders.In(plan.Other, o.Other) is not null;
                all.Add(new LeftTo(o.Pair, pattern, (o.Mode == PairModes.Both || o.Mode == PairModes.ToNasKeep && o.Limit.Length == 0) && !also));
                break;
            }
        return all;
    }

    /// <summary>Removes the pairs with those ids and, if asked, the exclusions other pairs only had for them; returns the pairs that lost one.</summary>
    public static IReadOnlyList<Pair> Remove(AppSettings s, IReadOnlySet<string> ids, bool again = false,
        Machine? machine = null)
    {
        var lifted = again
            ? s.FileSync.Pairs.Where(p => ids.Contains(p.Id)).SelectMany(p => LeftToPair(p, s, machine)).Where(l => l.Again && !ids.Contains(l.Outer.Id)).ToList()
            : [];
        s.FileSync.Pairs.RemoveAll(p => ids.Contains(p.Id));
        List<Pair> left = [];
        foreach ((Pair p, string pattern, _) in lifted)
        {
            var excludes = p.Excludes.Where(e => e != pattern).ToList();
            if (ExclusionsProblem(p, excludes, s, machine: machine) is not null) continue;
            p.Excludes = excludes;
            left.Add(p);
        }
        return left;
    }

    /// <summary>The nestings between a pair to change and each other one used.</summary>
    public static IReadOnlyList<Nested> Clashes(PairPlan p, IEnumerable<PairPlan> others)
    {
        List<Nested> all = [];
        foreach (PairPlan o in others.Where(o => o.Id != p.Id))
            if (Where(p, o) is { } at)
            {
                if (WholeFolders.In(at.Mine, at.Theirs) is { } a) all.Add(new Nested(o.Pair, true, a, at.Theirs, at.Cross));
                else if (WholeFolders.In(at.Theirs, at.Mine) is { } b) all.Add(new Nested(o.Pair, false, b, at.Theirs, at.Cross));
            }
        return all;
    }

    /// <summary>Excludes for a new pair that keep it apart from the others, or why they can't be made; null when nothing clashes.</summary>
    public static Apart? KeptApart(Pair p, AppSettings s, Machine? machine = null)
    {
        PairPlan plan = new(p, s.Notes.Vault, machine);
        List<PairPlan> others = Plans(s, machine);
        IReadOnlyList<Nested> found = Clashes(plan, others);
        if (found.Count == 0) return null;
        PairPlan oneWay = new(p, s.Notes.Vault, machine, PairModes.ToNasKeep, "");
        bool againByOneWay = !others.Any(o => found.Any(f => f.Other.Id == o.Id) && Clash(oneWay, o));
        List<string> mine = [.. p.Excludes];
        Dictionary<string, List<string>> theirs = new(StringComparer.Ordinal);
        foreach ((Pair other, bool insidePc, string inside, string _, _) in found)
        {
            if (inside.Length == 0 || DefaultIgnores.Exact(inside) is not { } exact) return new(found, null, null, againByOneWay);
            if (insidePc) AddNew(mine, exact);
            else
            {
                if (!theirs.TryGetValue(other.Id, out var list)) theirs[other.Id] = list = [.. other.Excludes];
                AddNew(list, exact);
            }
        }
        return mine.Count > 500 || theirs.Values.Any(l => l.Count > 500) ? new(found, null, null, againByOneWay) : new(found, mine, theirs, againByOneWay);
    }

    /// <summary>The item whose folder holds the path most closely: the path's own folder first, then the nearest one around it.</summary>
    /// <param name="list">The list to look through.</param>
    /// <param name="path">The path to look for.</param>
    /// <param name="folder">One of a pair's two folders, for a pair in the list.</param>
    public static T? Deepest<T>(IEnumerable<T> list, string path, Func<T, string?> folder)
        => list.Select(x => (x, f: folder(x) is { Length: > 0 } f ? WholeFolders.In(PairCheck.Clean(f), path) : null))
               .Where(x => x.f is not null).OrderBy(x => x.f!.Length).Select(x => x.x).FirstOrDefault();

    /// <summary>How many backslashes the path has.</summary>
    /// <param name="s">The text to check.</param>
    internal static int Slashes(string s) => s.Count(c => c == '\\');

    /// <summary>Adds a pattern that isn't already in the list.</summary>
    /// <param name="list">The list to change.</param>
    /// <param name="x">The pattern to add.</param>
    internal static void AddNew(List<string> list, string x)
    {
        if (!list.Contains(x)) list.Add(x);
    }
}
