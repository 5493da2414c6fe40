/*
 * Holds the sync's settings and parses them from the command line and from profile files. Parse
 * first collects flags and raw values and then settles the two roots. Only after that can -force,
 * -prefer and -nodeletion be turned into side numbers with SameRoot. A profile named on the
 * command line is read last and can only add ignore and leave patterns. Item records one
 * difference from its chosen action to its report line, and Prefer and BackupConfig carry the
 * parsed conflict and backup choices.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace NasSync.Engine;

/// <summary>One difference, from the choice up to the file it produces, and the line written about it.</summary>
internal sealed class Item
{
    public ActionKind Action;
    public int Side;
    public required string Key;
    public required ANode Parent;
    public required SNode[] Nodes;
    public required string[] Rel;
    public required string RelKey;
    public required string[] ParentRel;
    public required string ParentKey;
    public required string Show;
    public string Why = "";
    public string[] Labels = ["", ""];
    public string Arrow = "";
    public int Group = 2;
    public bool KeepLoser;

    public bool IsDelete => Action == ActionKind.Delete;
    /// <summary>
    /// Error items count as skipped, so no work is done for them.
    /// </summary>
    public bool IsSkip => Action is ActionKind.Skip or ActionKind.Error;
}

/// <summary>Where backups are kept before a file is replaced, how many are kept, and which files are backed up.</summary>
public sealed class BackupConfig
{
    public string Dir { get; set; } = "";
    /// <summary>
    /// Matches the default Parse uses when -maxbackups is absent or unparsable.
    /// </summary>
    public int MaxBackups { get; set; } = 2;

    /// <summary>Patterns for the files to back up.</summary>
    public IgnoreSet Patterns { get; } = new();
}

/// <summary>Which side wins when both sides changed: one named root, or the newer version.</summary>
public abstract record Prefer
{
    protected Prefer() { }
    public sealed record Root(int Side) : Prefer;
    public sealed record Newer : Prefer;
}

/// <summary>
/// Everything one sync is told, from the command line and from a profile.
/// </summary>
public sealed class SyncOptions
{
    public bool IgnoreRecord { get; set; }
    public bool Together { get; set; }
    public Prefer? Prefer { get; set; } // null unless -prefer was given
    public string[] Roots { get; set; } = ["", ""];
    public HashSet<int> NoDeletion { get; } = [];
    public bool ConfirmBigDel { get; set; } = true;
    public int? Force { get; set; }       // forced copy; null if not forced
    public bool CopyOnConflict { get; set; }
    public BackupConfig? Backup { get; set; } // to be backed up before something is replaced, else null
    public IgnoreSet Ignores { get; } = new();
    public List<string> Moved { get; } = [];
    public Dictionary<string, List<(long Size, long Time)>>? Mine { get; set; } // what may be replaced: size and time of each version, by path; else null
    public List<string> Leave { get; } = [];
    public string ArchiveDir { get; set; } = "";
    public int Retry { get; set; }
    public bool LowPriority { get; set; }
    public bool[] TreatAsNetwork { get; } = new bool[2];
    public string? Today { get; set; }
    public List<string> Paths { get; } = [];

    /// <summary>A <c>-path</c> value as a relative path with forward slashes; rejects anything that leaves the two folders.</summary>
    public static string CleanPath(string p)
    {
        // Both slash kinds separate parts, and empty and "." parts are dropped; for example
        // "./a\\b/" becomes "a/b".
        var parts = p.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries).Where(x => x != ".").ToList();
        // A colon anywhere, a leading slash or any ".." part is rejected, even "a/../b", and so is
        // a path with no parts left.
        if (p.StartsWith('/') || p.StartsWith('\\') || p.Contains(':', StringComparison.Ordinal) || parts.Count == 0 || parts.Contains(".."))
            throw new ArgumentException("-path " + p + " isn't a path inside the two folders");
        return string.Join("/", parts);
    }

    public static SyncOptions Parse(IReadOnlyList<string> args)
    {
        var o = new SyncOptions();
        var roots = new List<string>();
        string? force = null;
        string? prefer = null;
        string? backupDir = null;
        var noDeletion = new List<string>();
        var backups = new List<string>();
        var maxBackups = 2;
        var i = 0;

        // Moves the shared index past the option's value, so the loop's own increment then steps
        // to the next argument.
        string Value()
        {
            i++;
            if (i >= args.Count) throw new ArgumentException("option " + args[i - 1] + " needs a value");
            return args[i];
        }

        // Needs o.Roots, so it is only called after the loop has settled the roots.
        int Side(string x, string what)
        {
            if (SameRoot(x, o.Roots[0])) return 0;
            if (SameRoot(x, o.Roots[1])) return 1;
            throw new ArgumentException(what + " names " + x + ", which isn't one of the two folders");
        }

        for (; i < args.Count; i++)
        {
            var a = args[i];
            switch (a)
            {
                case "-copyonconflict": o.CopyOnConflict = true; break;
                case "-ignorearchives": o.IgnoreRecord = true; break;
                case "-together": o.Together = true; break;
                case "-lowpriority": o.LowPriority = true; break;
                case "-moved": ReadMoved(Value(), o); break;
                case "-mine": o.Mine = ReadMine(Value()); break;
                case "-confirmbigdel=false": o.ConfirmBigDel = false; break;
                case "-confirmbigdel=true": o.ConfirmBigDel = true; break;
                // With a separate value, anything except the exact word false turns the check on.
                case "-confirmbigdel": o.ConfirmBigDel = Value() != "false"; break;
                // A negative count becomes 0, and so does an unparsable one.
                case "-retry": o.Retry = Math.Max(0, int.TryParse(Value(), out var retry) ? retry : 0); break;
                case "-perms":
                case "-rsrc":
                case "-backuploc":
                case "-backupprefix":
                case "-backupsuffix":
                    Value(); // accepted, not used
                    break;
                case "-prefer": prefer = Value(); break;
                case "-force": force = Value(); break;
                case "-nodeletion": noDeletion.Add(Value()); break;
                case "-ignore": o.Ignores.Add(Value()); break;
                case "-leave": AddLeave(o, Value()); break;
                case "-backup": backups.Add(Value()); break;
                case "-backupdir": backupDir = Value(); break;
                // An unparsable count falls back to 2, and a negative one becomes 0.
                case "-maxbackups": maxBackups = Math.Max(0, int.TryParse(Value(), out var max) ? max : 2); break;
                case "-archivedir": o.ArchiveDir = Value(); break;
                case "-today": o.Today = Value(); break;
                case "-path": o.Paths.Add(CleanPath(Value())); break;
                case "-batch":
                case "-terse":
                case "-times":
                case "-silent":
                    break;
                default:
                    // Any other word starting with a dash is an error; the rest are roots.
                    if (a.StartsWith('-')) throw new ArgumentException("unknown option " + a);
                    roots.Add(a);
                    break;
            }
        }

        string? profile = null;
        switch (roots.Count)
        {
            case 2:
                o.Roots = [roots[0], roots[1]];
                break;
            // With three plain arguments, the first names a profile and the other two are the
            // roots.
            case 3:
                profile = roots[0];
                o.Roots = [roots[1], roots[2]];
                break;
            default:
                throw new ArgumentException("give two folders to synchronize");
        }
        if (force != null) o.Force = Side(force, "-force");
        // The word newer is tested first, so it always means the newer version rather than a root.
        if (prefer != null) o.Prefer = prefer == "newer" ? new Prefer.Newer() : new Prefer.Root(Side(prefer, "-prefer"));
        foreach (var side in noDeletion) o.NoDeletion.Add(Side(side, "-nodeletion"));
        // Backups are set up only when a folder and at least one pattern are both given; otherwise
        // the backup options are dropped.
        if (backupDir != null && backups.Count > 0)
        {
            var backup = new BackupConfig { Dir = backupDir, MaxBackups = maxBackups };
            foreach (var pattern in backups) backup.Patterns.Add(pattern);
            o.Backup = backup;
        }
        // Reading the profile last means it can only add ignore and leave patterns to what the
        // command line set. With an empty ArchiveDir, the profile is looked up by its bare file
        // name.
        if (profile != null) ReadProfile(Path.Combine(o.ArchiveDir, profile + ".prf"), o, 0);
        return o;
    }

    public static bool CanLeave(string spec)
    {
        try
        {
            // A spec is accepted exactly when LeftAlone.Parse doesn't throw ArgumentException.
            LeftAlone.Parse(spec);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static void AddLeave(SyncOptions o, string spec)
    {
        // Parsed first, so a bad spec throws before anything is added. A valid one is both ignored
        // and recorded as left alone.
        LeftAlone.Parse(spec);
        o.Ignores.Add(spec);
        o.Leave.Add(spec);
    }

    private static void ReadMoved(string path, SyncOptions o)
    {
        try
        {
            // Lines are split on LF with a trailing CR removed, and blank lines are dropped.
            o.Moved.AddRange(File.ReadAllText(path).Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0));
            // Each moved path, a folder with all it holds, is left out of the scan on both sides as
            // an ignore of that exact path, so its absence on this PC doesn't read as a deletion.
            foreach (var m in o.Moved) o.Ignores.Add("Regex " + Regex.Escape(m.Replace('\\', '/')));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new ArgumentException("the list of what was moved, " + path + ", can't be read");
        }
    }

    /// <summary>Lines of size, time and path, separated by tabs; lines that don't parse are skipped.</summary>
    private static Dictionary<string, List<(long Size, long Time)>> ReadMine(string path)
    {
        var mine = new Dictionary<string, List<(long Size, long Time)>>(StringComparer.Ordinal);
        try
        {
            foreach (var line in File.ReadAllText(path).Split('\n'))
            {
                // Split into at most three fields, so the path itself may contain tabs.
                if (line.TrimEnd('\r').Split('\t', 3) is not [var size, var time, var name]) continue;
                // The size must be an unsigned integer, while the time may be negative; for
                // example "120\t-5\tDocs\\A.txt" adds (120, -5) under the folded key of
                // "Docs/A.txt".
                if (name.Length == 0
                    || !long.TryParse(size, NumberStyles.None, CultureInfo.InvariantCulture, out var s)
                    || !long.TryParse(time, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var t)) continue;
                var key = Names.Fold(name.Replace('\\', '/'));
                // Several lines for the same path collect into one list, one pair per version.
                if (!mine.TryGetValue(key, out var list)) mine[key] = list = [];
                list.Add((s, t));
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new ArgumentException("the list of what may be replaced, " + path + ", can't be read");
        }
        return mine;
    }

    private static void ReadProfile(string path, SyncOptions o, int depth)
    {
        // Deeper includes are silently skipped, which also stops a profile that includes itself.
        if (depth >= 8) return; // includes nested this deep are not followed
        string text;
        try
        {
            text = File.ReadAllText(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new ArgumentException("profile " + path + " can't be read");
        }
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            if (line.StartsWith("include ", StringComparison.Ordinal))
            {
                // Include paths are relative to the including profile's folder, and the exact name
                // is tried before adding ".prf".
                var included = Path.Combine(Path.GetDirectoryName(path) ?? "", line[8..].Trim());
                ReadProfile(File.Exists(included) ? included : included + ".prf", o, depth + 1);
                continue;
            }
            // Any line beginning with ignore and holding "=" after its start adds the text after
            // the first "=". Lines that match neither form are skipped.
            if (line.StartsWith("ignore", StringComparison.Ordinal))
            {
                var eq = line.IndexOf('=');
                if (eq > 0) { o.Ignores.Add(line[(eq + 1)..].Trim()); continue; }
            }
            if (line.StartsWith("leave", StringComparison.Ordinal))
            {
                var eq = line.IndexOf('=');
                if (eq > 0) AddLeave(o, line[(eq + 1)..].Trim());
            }
        }
    }

    /// <summary>
    /// Roots are compared in extended form without regard to case, so different spellings of the
    /// same folder match.
    /// </summary>
    public static bool SameRoot(string a, string b) => string.Equals(PathX.Extended(a), PathX.Extended(b), StringComparison.OrdinalIgnoreCase);
}
