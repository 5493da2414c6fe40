/*
 * Compiles a shell-style pattern once into a flat token list, then matches whole strings by
 * walking the tokens left to right and backtracking only at stars. ExpandBraces runs before
 * compiling: it turns one pattern into several brace-free ones. It uses End to step over escapes
 * and bracket sets by the same rules Compile parses them with, so braces and commas inside those
 * stay literal.
 */
namespace NasSync.Engine;

/// <summary>
/// Unix shell-style globbing as documented at:
/// https://man7.org/linux/man-pages/man3/fnmatch.3.html
/// </summary>
/// <remarks>
/// Initializes a new instance of the <see cref="Glob"/> class that will
/// match names according to the standard path name matching conventions
/// described for <c>fnmatch</c> with the flags <c>FNM_PATHNAME</c>
/// |<c>FNM_PERIOD</c>.
/// </remarks>
/// <param name="pattern">Pattern to match against.</param>
public sealed class Glob(string pattern)
{
    enum T
    {
        Char,
        One,
        Star,
        Set
    }

    /// <summary>
    /// C is read only for Char tokens, and Ranges and Neg only for Set tokens, whose Ranges Compile
    /// always fills with at least one inclusive pair.
    /// </summary>
    readonly record struct Token(T Type,
                                 char C = default,
                                 (char Beg, char End)[]? Ranges = null,
                                 bool Neg = false);

    readonly Token[] _tokens = Compile(pattern);

    static Token[] Compile(ReadOnlySpan<char> p)
    {
        var tokens = new List<Token>();

        for (int i = 0; i < p.Length; i++)
        {
            char c = p[i];
            switch (c)
            {
                case '*':
                    int prev = tokens.Count - 1;

                    // Consecutive stars collapse into one, which matches the same strings with
                    // less backtracking.
                    if (prev >= 0 && tokens[prev].Type == T.Star) continue;

                    tokens.Add(new Token(T.Star));
                    break;
                case '?':
                    tokens.Add(new Token(T.One));
                    break;
                case '\\':
                    // A backslash makes the next character literal; a trailing backslash stands
                    // for itself.
                    if (i + 1 < p.Length)
                    {
                        char n = p[++i];
                        tokens.Add(new Token(T.Char, n));
                    }
                    else
                    {
                        tokens.Add(new Token(T.Char, c));
                    }
                    break;
                case '[':
                    int j = i + 1;
                    bool neg = false;
                    if (j < p.Length && (p[j] == '!' || p[j] == '^'))
                    {
                        neg = true;
                        j++;
                    }

                    var ranges = new List<(char Beg, char End)>();
                    bool closed = false;
                    while (j < p.Length)
                    {
                        // A ']' closes the set only after at least one member, so '[]a]' holds ']'
                        // and 'a'.
                        if (p[j] == ']' && ranges.Count > 0)
                        {
                            closed = true;
                            break;
                        }
                        // A dash followed by ']' is a plain member, as in '[a-]'; a backslash has
                        // no escape meaning inside a set.
                        if (j + 2 < p.Length && p[j + 1] == '-' && p[j + 2] != ']')
                        {
                            ranges.Add((p[j], p[j + 2]));
                            j += 3;
                        }
                        else
                        {
                            ranges.Add((p[j], p[j]));
                            j++;
                        }
                    }

                    if (closed)
                    {
                        tokens.Add(new Token(T.Set, Ranges: ranges.ToArray(), Neg: neg));
                        i = j;
                    }
                    else
                    {
                        // When the set never closes, the '[' becomes a literal and the characters
                        // after it are tokenised again.
                        tokens.Add(new Token(T.Char, c));
                    }
                    break;
                default:
                    tokens.Add(new Token(T.Char, c));
                    break;
            }
        }
        return [.. tokens];
    }

    /// <summary>
    /// The whole string must match: Match succeeds only once every token is used and the position
    /// has reached the end.
    /// </summary>
    public bool Matches(string s) => Match(0, s, 0);

    bool Match(int t, ReadOnlySpan<char> s, int i)
    {
        for (; t < _tokens.Length; t++)
        {
            var token = _tokens[t];
            switch (token.Type)
            {
                case T.Char:
                    if (i >= s.Length || s[i] != token.C) return false;

                    i++;
                    break;
                case T.One:
                    if (i >= s.Length) return false;
                    // Like '*', '?' never matches a leading dot, so hidden names need the dot
                    // spelled out.
                    if (i == 0 && s[i] == '.') return false;

                    // Skip one rune, may be two chars
                    i += char.IsHighSurrogate(s[i]) && i + 1 < s.Length &&
                         char.IsLowSurrogate(s[i + 1]) ? 2 : 1;
                    break;
                case T.Set:
                    if (i >= s.Length) return false;

                    char c = s[i];
                    if (i == 0 && c == '.' && token.Neg) return false;
                    bool matched = false;
                    foreach (var (Lo, Hi) in token.Ranges!)
                    {
                        if (c >= Lo && c <= Hi)
                        {
                            matched = true;
                            break;
                        }
                    }

                    // A plain set needs a hit and a negated one needs a miss.
                    if (matched == token.Neg) return false;

                    i++;
                    break;
                case T.Star:
                    if (i == 0 && i < s.Length && s[i] == '.') return false;
                    if (t + 1 == _tokens.Length) return true;
                    // The star tries each length from zero upward: for '*.txt' on 'a.txt', j=0
                    // fails on '.' against 'a' and j=1 matches through to the end.
                    for (int j = i; j <= s.Length; j++)
                    {
                        if (Match(t + 1, s, j)) return true;
                    }
                    return false;
            }
        }
        return i == s.Length;
    }

    // Where does the token that starts at p[at] end? A set spans its brackets.
    static int End(string p, int at)
    {
        // Returns the index of the token's last character: the escaped character, the closing ']',
        // or at itself for anything else, including an unclosed '['.
        if (p[at] == '\\' && at + 1 < p.Length) return at + 1;
        if (p[at] != '[') return at;
        int j = at + 1;
        if (j < p.Length && (p[j] == '!' || p[j] == '^')) j++;
        bool any = false;
        while (j < p.Length)
        {
            if (p[j] == ']' && any)
            {
                return j;
            }
            // Steps over members exactly as Compile does, so End of '[!]a]' at 0 is 4.
            j += j + 2 < p.Length && p[j + 1] == '-' && p[j + 2] != ']' ? 3 : 1;
            any = true;
        }

        return at;
    }

    public static List<string> ExpandBraces(string s)
    {
        // Finding the first '{' token by token skips '\{' and '[{]'.
        int i = 0;
        while (i < s.Length && s[i] != '{') i = End(s, i) + 1;

        if (i >= s.Length) return [s];

        int depth = 0, end = -1;
        List<string> alts = [];
        var cur = new System.Text.StringBuilder();
        // Splits at top-level commas up to the matching '}'; nested groups are copied whole,
        // commas included, and are expanded later by the recursion.
        for (int j = i + 1; j < s.Length; j++)
        {
            char c = s[j];
            int u = End(s, j);
            if (u > j) { cur.Append(s, j, u - j + 1); j = u; continue; }
            if (c == '{') { depth++; }
            if (c == '}') { if (depth == 0) { end = j; break; } depth--; }
            if (c == ',' && depth == 0) { alts.Add(cur.ToString()); cur.Clear(); }
            else cur.Append(c);
        }

        // Without a matching '}' the brace is literal, and the string is its only expansion.
        if (end < 0) return [s];

        alts.Add(cur.ToString());
        // For 'a{b,c{d,e}}f' the alternatives are 'b' and 'c{d,e}', with head 'a' and tail 'f',
        // and the recursion yields 'abf', 'acdf' and 'acef'.
        string head = s[..i], tail = s[(end + 1)..];

        // one alt's braces may expand into several full strings
        return [.. alts.SelectMany(p => ExpandBraces(head + p + tail))];
    }
}
