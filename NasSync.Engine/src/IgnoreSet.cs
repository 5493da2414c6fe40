/*
 * Holds ignore rules parsed from directive strings and answers whether an entry is left out. Add
 * recognises each directive by its prefix and expands braces. It then files each alternative as an
 * exact name, a name glob, an exact path, a per-segment path glob, a directory prefix or an
 * anchored regex. Matches tries the cheap hash lookups first and the globs and regexes last, and
 * stops at the first hit.
 */
using System.Text.RegularExpressions;

namespace NasSync.Engine;

using Globs = System.Collections.Generic.List<Glob>;

/// <summary>
/// The ignore patterns decide what the scan leaves out. One directive per
/// pattern. <c>Name&lt;glob&gt;</c> and <c>Path&lt;glob&gt;</c> are glob
/// patterns (<see cref="Glob"/>): <c>*</c> and <c>?</c> don't cross a
/// directory boundary, <c>[abc]</c> &amp; <c>[0-9]</c> work too, braces pick
/// alternatives. <c>BelowPath&lt;rel&gt;</c> names a directory; that directory
/// and everything inside is left out. <c>Regex&lt;expr&gt;</c> matches the
/// whole relative path, case-insensitively.
/// </summary>
public sealed class IgnoreSet
{
    readonly HashSet<string> _exactNames = new(StringComparer.Ordinal);
    readonly Globs _nameGlobs = [];
    readonly HashSet<string> _exactPaths = new(StringComparer.Ordinal);
    /// <summary>
    /// Each entry holds one Glob per '/'-separated segment, and Matches only compares it with paths
    /// that have the same number of segments.
    /// </summary>
    readonly List<Glob[]> _pathGlobs = [];
    readonly List<string> _belowPaths = [];
    readonly List<Regex> _regexes = [];
    /// <summary>
    /// Holds the raw directive strings, sorted and with duplicates collapsed, and feeds Words;
    /// IsEmpty doesn't consult it.
    /// </summary>
    readonly SortedSet<string> _specs = new(StringComparer.Ordinal);

    public bool IsEmpty =>
        _exactNames.Count == 0 && _nameGlobs.Count == 0
     && _exactPaths.Count == 0 && _pathGlobs.Count == 0
     && _belowPaths.Count == 0 && _regexes.Count == 0;
    /// <summary>
    /// One line per pattern, in sorted order so two runs with the same
    /// patterns produce the same words.
    /// </summary>
    public string Words => string.Join('\n', _specs);

    public void Add(string spec)
    {
        _specs.Add(spec);
        // Returns the text after an exact, case-sensitive prefix such as 'Name ', or null, so
        // 'name x' is rejected as invalid.
        static string? Strip(string prefix, ref string spec)
            => spec.StartsWith(prefix, StringComparison.Ordinal) ? spec[prefix.Length..] : null;

        if (Strip("Name ", ref spec) is { } name)
        {
            // Each brace alternative is folded with Names.Fold. An alternative without a live
            // wildcard becomes an exact name stored unescaped, so 'a\*b' is kept with its
            // backslash removed.
            foreach (var n in Glob.ExpandBraces(name))
            {
                var f = Names.Fold(n);
                if (HasWild(f)) _nameGlobs.Add(new Glob(f));
                else _exactNames.Add(Unescape(f));
            }
        }
        else if (Strip("Path ", ref spec) is { } path)
        {
            foreach (var p in Glob.ExpandBraces(path))
            {
                var f = Names.Fold(p);
                if (HasWild(f)) _pathGlobs.Add([.. f.Split('/')
                                                .Select(s => new Glob(s))]);
                else _exactPaths.Add(Unescape(f));
            }
        }
        else if (Strip("BelowPath ", ref spec) is { } below)
        {
            foreach (var b in Glob.ExpandBraces(below))
            {
                // Wildcards have no meaning here: the folded directory is stored literally and
                // tested as a prefix that ends at a slash.
                _belowPaths.Add(Unescape(Names.Fold(b)));
            }
        }
        else if (Strip("Regex ", ref spec) is { } raw)
        {
            // A regex that is plain text becomes an exact-path lookup instead of a regex run.
            var lit = RegexLiteral(raw);
            if (lit is not null)
            {
                _exactPaths.Add(Names.Fold(lit));
            }
            else
            {
                try
                {
                    // The non-capturing group keeps the anchors around every alternative, so 'a|b'
                    // means exactly 'a' or 'b'; each match is limited to one second.
                    _regexes.Add(new Regex(@"^(?:" + raw + @")$",
                                           RegexOptions.IgnoreCase |
                                           RegexOptions.CultureInvariant,
                                           TimeSpan.FromSeconds(1)));
                }
                catch (ArgumentException)
                {
                    // The exception is rethrown with the whole directive in its message, including
                    // the 'Regex ' prefix, because Strip leaves spec unchanged.
                    throw new ArgumentException($"the ignore pattern {spec} " +
                                                "isn't valid");
                }
            }
        }
        else
        {
            throw new ArgumentException($"the ignore pattern {spec} isn't valid");
        }
    }

    /// <summary>
    /// A string counts as wild only if some '*', '?' or '[' is unescaped: 'a\*' is not wild, while
    /// 'a\\*' is, since its second backslash is itself escaped.
    /// </summary>
    internal static bool HasWild(string s) => s.Any(c => c is '*' or '?' or '[' or '\\')
                                           && !IsOnlyEscaped(s);

    static bool IsOnlyEscaped(string s)
    {
        bool esc = false;
        foreach (var c in s)
        {
            if (esc) { esc = false; continue; }
            if (c == '\\') esc = true;
            else if (c is '*' or '?' or '[') return false;
        }

        return true;
    }

    /// <summary>
    /// Drops each escaping backslash and keeps the character after it; a lone trailing backslash is
    /// dropped.
    /// </summary>
    internal static string Unescape(string s)
    {
        if (!s.Contains('\\')) return s;

        var b = new System.Text.StringBuilder();
        bool esc = false;
        foreach (var c in s)
        {
            if (esc) { b.Append(c); esc = false; }
            else if (c == '\\') esc = true;
            else b.Append(c);
        }

        return b.ToString();
    }

    // A regex made of nothing but literal characters, escaped characters and
    // one-character sets [c] says nothing an exact path can't: return that
    // path. Null if it isn't as simple as that.
    internal static string? RegexLiteral(string r)
    {
        var b = new System.Text.StringBuilder();
        // '[.]git' and '\.git' both give '.git'. '\d' and '[ab]' give null, since a letter or
        // digit escape and a multi-character set are not literals.
        for (int i = 0; i < r.Length;)
        {
            char c = r[i];
            if (c == '[')
            {
                if (i + 2 >= r.Length || r[i + 2] != ']') return null;

                b.Append(r[i + 1]); i += 3;
            }
            else if (c == '\\')
            {
                if (i + 1 >= r.Length || char.IsLetterOrDigit(r[i + 1])) return null;

                b.Append(r[i + 1]); i += 2;
            }
            else
            {
                // Any unescaped metacharacter means real regex syntax.
                if (".*+?()|{}^$]".Contains(c)) return null;

                b.Append(c); i++;
            }
        }
        return b.ToString();
    }

    /// <summary>True if the entry is left out.</summary>
    /// <param name="key">The entry's folded name.</param>
    /// <param name="relKey">Forward-slash path from the root.</param>
    public bool Matches(string key, string relKey)
    {
        // Name rules test the folded name alone, and path rules test the whole relative key.
        if (_exactNames.Contains(key)) return true;

        foreach (var g in _nameGlobs) if (g.Matches(key)) return true;
        if (_exactPaths.Contains(relKey)) return true;

        foreach (var b in _belowPaths)
        {
            // 'docs' covers 'docs' and 'docs/a' but not 'docsx', because the prefix must end at a
            // slash.
            if (relKey == b || relKey.StartsWith(b + "/", StringComparison.Ordinal))
                return true;
        }

        if (_pathGlobs.Count > 0)
        {
            // relKey is split only when some path glob exists.
            var parts = relKey.Split('/');
            foreach (var g in _pathGlobs)
            {
                if (g.Length != parts.Length) continue;
                bool ok = true;
                for (int i = 0; i < g.Length; i++)
                {
                    if (!g[i].Matches(parts[i])) { ok = false; break; }
                }

                if (ok) return true;
            }
        }

        foreach (var r in _regexes)
        {
            // A regex that times out counts as no match, and the check moves on.
            try { if (r.IsMatch(relKey)) return true; }
            catch (RegexMatchTimeoutException) { }
        }

        return false;
    }
}
