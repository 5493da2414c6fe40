/*
 * Turns a pair's stored exclusions into the patterns the sync engine takes, and checks each one.
 * Problem screens every exclusion first, and ToPattern maps the rest to a Regex pattern for one
 * placed object, a Path pattern or a Name pattern. ForEngine sends them as switches while they fit
 * the command-line budget. Otherwise it writes them to a profile, which Forget removes once the
 * short form fits again. Set and Only build the in-memory IgnoreSet that Covers tests crawled
 * paths against.
 */
using NasSync.Engine;

namespace NasSync.Core.Sync;

/// <summary>The exclusions every pair starts with. Cloud clients, NAS metadata and OS junk are never
/// what a user means to sync, and syncing sidecar files across panes produces noise and surprises.</summary>
public static class DefaultIgnores
{
    /// <summary>The most exclusions a pair's list holds.</summary>
    public const int Most = 500;

    /// <summary>The most characters the exclusions and leave-behinds may take on a command line; past
    /// that they are written to a profile instead.</summary>
    public const int OnCommandLine = 6_000;

    /// <summary>
    /// User-facing wording of the limit; it reads Most, so changing the constant changes the
    /// message.
    /// </summary>
    public static string MostText => $"A pair's list holds up to {Most} exclusions.";

    /// <summary>A pair's exclusion as one engine pattern. A placed `./path` names one object and becomes
    /// an escaped Regex pattern; anything else with a "/" is a Path pattern, and the rest a Name pattern.</summary>
    public static string ToPattern(string exclusion) => ExactPath(exclusion) is { } exact ? ExactPattern(exact)
        : (exclusion = exclusion.Replace('\\', '/').Trim().Trim('/')).Contains('/') ? "Path " + exclusion : "Name " + exclusion;

    /// <summary>One object by placed path, escaped. A trailing space is bracketed so it survives.</summary>
    public static string ExactPattern(string path) => "Regex " + (FillSpill.RegexLiteral(path) is var pattern && !pattern.EndsWith(' ') ? pattern : pattern[..^1] + "[ ]");

    /// <summary>The `./path` form that names one placed object, or null when the path can't be written
    /// that way and read back as itself.</summary>
    public static string? Exact(string path)
    {
        var placed = path.Replace('\\', '/');
        // A trailing blank would be lost to the Trim in ExactPath, so a "/" follows it: "a "
        // becomes "./a /", which ExactPath reads back as "a ".
        var item = "./" + placed + (placed.Length > 0 && char.IsWhiteSpace(placed[^1]) ? "/" : "");
        // The item is kept only if it passes Problem and reads back unchanged: "Docs/a.txt" gives
        // "./Docs/a.txt", while an empty path, one starting or ending in "/", or one holding a tab
        // gives null.
        return placed.Length is not 0 && placed[0] is not '/' && placed[^1] is not '/' && Problem(item) is null && ExactPath(item) == placed
            ? item : null;
    }

    /// <summary>The object a pair's `./path` exclusion names, or null when it is not that form.</summary>
    public static string? ExactPath(string exclusion)
    {
        var text = exclusion.Replace('\\', '/').Trim();
        // Slashes are trimmed only after the "./" prefix, so "./Docs/" gives "Docs", and "./" or
        // ".///" leaves nothing and gives null.
        return text.StartsWith("./", StringComparison.Ordinal) && text[2..].Trim('/') is { Length: > 0 } place ? place : null;
    }

    private static bool IsPlace(string exclusion) => ExactPath(exclusion) is not null
        || (exclusion.Replace('\\', '/').Trim().Trim('/') is var keep && keep.Contains('/') && keep.IndexOfAny(['*', '?', '[', '{']) < 0);

    /// <summary>A name to its glob spelling: "My Data #2.JPG" matches its own letters and nothing to either side. Only the glob's specials are bracketed.</summary>
    public static string Literal(string name) => new(name.SelectMany(c => c is '*' or '?' or '[' or '{' ? $"[{c}]" : c.ToString()).ToArray());

    /// <summary>Whether one of the pair's exclusions reaches a crawled object.
    /// <paramref name="rel"/> is the path relative to the pair root, "/"-joined; every component is tried, so a nested object is reached by an exclusion on a folder above it. Each component is folded before matching.</summary>
    public static bool Covers(IgnoreSet set, string rel)
    {
        // The key grows one component per step, so "a/b/c" is tried as a, then a with b, then all
        // three, and the first match stops the walk.
        var key = "";
        foreach (var part in rel.Split(['/', '\\']))
        {
            var name = Names.Fold(part);
            // Matches gets both the folded component alone and the path up to it.
            if (set.Matches(name, key = PathX.JoinKey(key, name))) return true;
        }
        return false;
    }

    /// <summary>The problem with one exclusion, or null when it is usable. An empty or blank pattern, one
    /// that is too long, one with control characters, one that leaves the pair's folder, and a glob of
    /// nothing but wildcards are all refused.</summary>
    public static string? Problem(string exclusion)
    {
        var exact = ExactPath(exclusion);
        var path = exact ?? exclusion.Replace('\\', '/').Trim().Trim('/');
        // The blank check runs first: "./" is not the exact form, trims to "." and lands here.
        if (path is "" or ".") return "Enter a name or path to exclude.";
        // The limit applies to the raw text, 200 characters for a glob and 1000 for an exact path.
        if (exclusion.Length > (exact is null ? 200 : 1000)) return "That pattern is too long.";
        if (exclusion.Any(c => c < ' ' || c == 127)) return "A pattern can't contain control characters.";
        // Only whole components are compared, so "a..b" passes while "a/../b" and anything with
        // ":" are refused.
        if (path.Split('/').Contains("..") || path.Contains(':')) return "Use a name, or a path inside the pair's folder.";
        return exact is null && path.All(c => c is '*' or '/' or '?') ? "That would exclude everything in the pair." : null;
    }

    /// <summary>Problem, plus a check of every brace expansion: a pattern whose expansions leave nothing
    /// but wildcards would exclude everything. Applied where a new pattern is entered.</summary>
    public static string? NewProblem(string exclusion)
    {
        if (Problem(exclusion) is { } message) return message;
        // "{*,tmp}" passes Problem because of its braces and comma, but its expansion "*" is
        // refused here.
        if (ExactPath(exclusion) is null && Glob.ExpandBraces(exclusion.Replace('\\', '/').Trim().Trim('/')).Any(p => p.All(c => c is '*' or '/' or '?'))) return "That would exclude everything in the pair.";
        return null;
    }

    /// <summary>The command-line form: the fixed junk patterns, then each usable exclusion, each as an
    /// `-ignore` switch.</summary>
    public static List<string> Options(IEnumerable<string> exclusions)
    {
        var options = new List<string>();
        // The fixed junk patterns always come first, whatever the pair holds.
        foreach (var pattern in Patterns) options.AddRange(["-ignore", pattern]);
        // An exclusion Problem refuses is dropped silently, so one bad entry doesn't block the
        // rest.
        foreach (var exclusion in exclusions.Where(e => Problem(e) is null)) options.AddRange(["-ignore", ToPattern(exclusion)]);
        return options;
    }

    /// <summary>What one pair's engine is told: the exclusions, and the leave-behinds.</summary>
    /// <param name="exclusions">The pair's exclusions, as the pair stores them.</param>
    /// <param name="leftOut">Left-behind patterns, passed on as they are.</param>
    /// <param name="archiveDir">Where the profile is written when the switches won't fit.</param>
    /// <param name="id">The pair's id - the profile's name.</param>
    /// <param name="profile">A profile the written one includes, or null.</param>
    /// <returns><c>(switches, arguments)</c>: the switches, and the profile to pass, if any.</returns>
    public static (List<string> Switches, string? Arguments) ForEngine(IReadOnlyList<string> exclusions, IReadOnlyList<string> leftOut,
        string archiveDir, string id, string? profile)
    {
        var valid = exclusions.Where(e => Problem(e) is null).ToList();
        // Places that SyncOptions.CanLeave accepts become leave-behinds instead of ignores.
        var glob = valid.Where(IsPlace).Select(ToPattern).Where(p => SyncOptions.CanLeave(p)).ToHashSet(StringComparer.Ordinal);
        leftOut = [.. leftOut, .. glob];
        // Filtering by pattern rather than by text makes "Docs\old" and "Docs/old/" both leave the
        // ignores, since both map to "Path Docs/old".
        var ignored = valid.Where(e => !glob.Contains(ToPattern(e))).ToList();
        // ToPattern maps "Photos\Raw/" to "Path Photos/Raw" and "*.tmp" to "Name *.tmp".
        var patterns = ignored.Select(ToPattern).ToList();
        // Each entry costs its length plus 12; 100 patterns of 48 characters cost exactly 6000 and
        // still fit.
        if (patterns.Sum(p => p.Length + 12) + leftOut.Sum(p => p.Length + 12) <= OnCommandLine)
        {
            Forget(archiveDir, id);  // A profile left from a longer list would shadow the command
            var switches = new List<string>();
            switches.AddRange(Options(ignored));
            // Each leave-behind follows all the ignores as its own -leave switch.
            foreach (var anchor in leftOut) switches.AddRange(["-leave", anchor]);
            return (switches, profile);
        }
        Directory.CreateDirectory(archiveDir);
        // The caller's profile is included first, then one ignore line per pattern and one leave
        // line per leave-behind; the fixed junk patterns are not written here.
        var text = $"# What File Sync pair {id} never syncs. Generated, don't edit.\n"
            + (profile is null ? "" : $"include {profile}.prf\n") + string.Concat(patterns.Select(p => $"ignore = {p}\n"))
            + string.Concat(leftOut.Select(l => $"leave = {l}\n"));
        var file = Profile(archiveDir, id);
        // The text is written in full, without a byte-order mark, to a ".new" file before
        // SharedFile.Replace puts it in place of the old profile.
        File.WriteAllText(file + ".new", text, new System.Text.UTF8Encoding(false));
        SharedFile.Replace(file + ".new", file);
        // Only the fixed junk patterns stay as switches, and the profile's name comes back as the
        // arguments.
        return (Options([]), ProfileName(id));
    }

    /// <summary>Removes a pair's profile. Best effort.</summary>
    public static void Forget(string archiveDir, string id)
    {
        // Only IO and access errors are swallowed; any other exception propagates.
        try { SharedFile.Delete(Profile(archiveDir, id)); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The profile's name, without its extension.</summary>
    public static string ProfileName(string id) => "nassync-excluded-" + id;

    /// <summary>The profile's file in the archive folder.</summary>
    private static string Profile(string archiveDir, string id) => Path.Combine(archiveDir, ProfileName(id) + ".prf");

    /// <summary>A pair's own set: the exclusions it carries, then this app's junk patterns.</summary>
    public static IgnoreSet Set(IEnumerable<string> exclusions)
    {
        var set = Only(exclusions);
        foreach (var pattern in Patterns) set.Add(pattern);
        return set;
    }

    /// <summary>A pair's own exclusions, each from the form this app stores. One the set refuses is skipped,
    /// so a single bad pattern does not stop the pair syncing.</summary>
    public static IgnoreSet Only(IEnumerable<string> exclusions)
    {
        var set = new IgnoreSet();
        // After the Problem filter, an ArgumentException from Add is the only refusal skipped.
        foreach (var exclusion in exclusions.Where(e => Problem(e) is null)) try { set.Add(ToPattern(exclusion)); } catch (ArgumentException) { }
        return set;
    }

    /// <summary>
    /// Options puts these before the pair's exclusions and Set after them. ForEngine keeps them on
    /// the command line even when the rest go to a profile.
    /// </summary>
    public static readonly string[] Patterns =
    [
        "Name .DS_Store", "Name ._*", "Name .*.icloud",          // macOS metadata / resource forks / iCloud placeholders
        "Name .Trashes", "Name .Spotlight-V100", "Name .fseventsd", "Name .TemporaryItems",
        "Name Thumbs.db", "Name desktop.ini",                    // Windows
        "Name @eaDir", "Name #recycle",                          // synology / recycle bin
        "Name .tmp.drivedownload", "Name .tmp.driveupload", "Name .dropbox", "Name .dropbox.cache", "Name .dropbox.attr",  // cloud client temp/cache
        "Name ~$*", "Name .~lock.*",                             // office lock files
        // This app's own trash, partial files and quarantine
        "Name NAS Sync Trash", "Name .nassync-partial-*", "Name .NAS Sync Quarantine",
        // Windows' system folders
        "Name $RECYCLE.BIN", "Name System Volume Information",
    ];
}
