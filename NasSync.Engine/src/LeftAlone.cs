/*
 * Places that are never synced (the -leave patterns): a folder that holds one is never deleted,
 * replaced or renamed as a whole. A place is a path from the root, given as "Path a/b" with a
 * shell pattern per name, or as "Regex" of one escaped literal path.
 */
namespace NasSync.Engine;

/// <summary>
/// One never-synced place: its folded names from the root, each matched as a pattern or exactly.
/// </summary>
internal sealed class LeftAlone
{
    /// <summary>One test per name of the place, from the root down.</summary>
    private readonly Func<string, bool>[] _names;

    private LeftAlone(Func<string, bool>[] names) => _names = names;

    /// <summary>
    /// The places a -leave spec names, one per brace alternative. Throws ArgumentException when the
    /// spec names no place: a Name or BelowPath pattern, a real regex, or an empty or '..' path.
    /// </summary>
    public static IEnumerable<LeftAlone> Parse(string spec)
    {
        // Built at once, so a bad spec throws here rather than when the places are first used.
        var places = new List<LeftAlone>();
        if (spec.StartsWith("Path ", StringComparison.Ordinal))
        {
            foreach (var path in Glob.ExpandBraces(spec["Path ".Length..]))
                places.Add(new([.. Split(spec, Names.Fold(path)).Select(Test)]));
        }
        else if (spec.StartsWith("Regex ", StringComparison.Ordinal) && IgnoreSet.RegexLiteral(spec["Regex ".Length..]) is { } literal)
        {
            places.Add(new([.. Split(spec, Names.Fold(literal)).Select(n => (Func<string, bool>)(key => key == n))]));
        }
        else
        {
            throw new ArgumentException($"the leave pattern {spec} isn't a place");
        }
        return places;

        // A name with a live wildcard is a pattern; any other is its own unescaped text.
        static Func<string, bool> Test(string name)
        {
            if (IgnoreSet.HasWild(name)) return new Glob(name).Matches;
            var exact = IgnoreSet.Unescape(name);
            return key => key == exact;
        }
    }

    /// <summary>The names of a place's path; an empty name or '..' makes it no place.</summary>
    private static string[] Split(string spec, string path)
    {
        var names = path.Split('/');
        if (names.Any(n => n is "" or "." or "..")) throw new ArgumentException($"the leave pattern {spec} isn't a place");
        return names;
    }

    /// <summary>Whether the place lies strictly under the folder whose folded relative key has these names.</summary>
    public bool Below(string[] folderKeyParts)
    {
        if (_names.Length <= folderKeyParts.Length) return false;
        for (var i = 0; i < folderKeyParts.Length; i++)
            if (!_names[i](folderKeyParts[i])) return false;
        return true;
    }

    /// <summary>
    /// Looks on disk under the folder, which lies <paramref name="depth"/> names below the root, for
    /// the rest of the place. The first match found, as a '/'-path inside the folder, or null.
    /// </summary>
    public string? In(string folderFullPath, int depth)
    {
        if (depth >= _names.Length) return null;
        var entries = Scanner.List(PathX.Extended(folderFullPath), out _);
        if (entries is null) return null;
        foreach (var entry in entries)
        {
            if (!_names[depth](Names.Fold(entry.Name))) continue;
            if (depth == _names.Length - 1) return entry.Name;
            if (entry.Kind == Kind.Dir && In(PathX.Join(folderFullPath, entry.Name), depth + 1) is { } below)
                return PathX.JoinRel(entry.Name, below);
        }
        return null;
    }
}
