/*
 * Windows path forms for the engine: the extended \\?\ form every file call uses (\\?\C:\... for a
 * drive, \\?\UNC\server\share\... for a share), the plain form shown to users, and joining,
 * splitting and telling network paths from local ones. Relative paths inside the roots use '/'.
 */
namespace NasSync.Engine;

/// <summary>
/// Path strings in the forms the engine uses: extended for the file calls, plain for users, and
/// '/'-joined for paths relative to a root.
/// </summary>
public static class PathX
{
    private const string Long = @"\\?\";
    private const string LongUnc = @"\\?\UNC\";

    /// <summary>
    /// The full extended form of a path: <c>C:\a\b</c> gives <c>\\?\C:\a\b</c> and <c>\\srv\sh\x</c> gives
    /// <c>\\?\UNC\srv\sh\x</c>. A relative path is made full first, '/' becomes '\', and '.' and '..' are
    /// resolved, since the prefix turns that off. There is no separator at the end, except at a
    /// drive's or a share's root. A path already in the extended form is returned unchanged.
    /// </summary>
    public static string Extended(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Contains('\0')) throw new ArgumentException($"\"{path}\" isn't a path");
        var p = path.Replace('/', '\\');
        if (p.StartsWith(Long, StringComparison.Ordinal) || p.StartsWith(@"\\.\", StringComparison.Ordinal)) return path.StartsWith(Long, StringComparison.Ordinal) ? path : p;
        string root;
        string rest;
        if (p.StartsWith(@"\\", StringComparison.Ordinal))
        {
            // \\server\share is the root of a UNC path; both parts must be there.
            var parts = p[2..].Split('\\', 3);
            if (parts.Length < 2 || parts[0].Length == 0 || parts[1].Length == 0) throw new ArgumentException($"\"{path}\" doesn't name a share");
            root = LongUnc + parts[0] + "\\" + parts[1];
            rest = parts.Length > 2 ? parts[2] : "";
        }
        else if (p.Length >= 3 && char.IsAsciiLetter(p[0]) && p[1] == ':' && p[2] == '\\')
        {
            root = Long + p[..2];
            rest = p[3..];
        }
        else
        {
            // Relative, or rooted on the current drive: the system makes it full, once.
            var full = Path.GetFullPath(p).Replace('/', '\\');
            if (full.StartsWith(@"\\", StringComparison.Ordinal) || full.Length >= 3 && char.IsAsciiLetter(full[0]) && full[1] == ':' && full[2] == '\\')
                return Extended(full);
            throw new NotSupportedException($"\"{path}\" isn't a Windows path");
        }
        // '.' and empty parts are dropped and '..' takes the part before it, never the root.
        var names = new List<string>();
        foreach (var name in rest.Split('\\'))
        {
            if (name is "" or ".") continue;
            if (name == "..") { if (names.Count > 0) names.RemoveAt(names.Count - 1); continue; }
            names.Add(name);
        }
        return root + "\\" + string.Join('\\', names);
    }

    /// <summary>
    /// A path as users know it: <c>\\?\UNC\srv\sh\x</c> shows as <c>\\srv\sh\x</c> and <c>\\?\C:\x</c> as <c>C:\x</c>;
    /// anything else is unchanged.
    /// </summary>
    public static string Display(string path)
    {
        if (path.StartsWith(LongUnc, StringComparison.OrdinalIgnoreCase)) return @"\\" + path[LongUnc.Length..];
        if (path.StartsWith(Long, StringComparison.Ordinal)) return path[Long.Length..];
        return path;
    }

    /// <summary>A folder and a path inside it, with every '/' of the inner path turned into '\'.</summary>
    public static string Join(string dir, string rel)
    {
        var inner = rel.Replace('/', '\\').TrimStart('\\');
        return dir.EndsWith('\\') || dir.EndsWith('/') ? dir + inner : dir + "\\" + inner;
    }

    /// <summary>A relative path and a name in it, '/'-joined; an empty path gives the name alone.</summary>
    public static string JoinRel(string rel, string name) => rel.Length == 0 ? name : rel + "/" + name;

    /// <summary>A folded relative key and a folded name in it, '/'-joined, the form the ignore patterns match.</summary>
    public static string JoinKey(string key, string name) => JoinRel(key, name);

    /// <summary>
    /// The folder holding a path, in the same form; '\' and '/' both separate. A root, or a name
    /// with no folder part, gives itself.
    /// </summary>
    public static string Parent(string path)
    {
        var top = RootLength(path);
        var end = path.Length;
        // A separator at the end is not a name boundary of its own: "C:\a\b\" holds b in C:\a.
        while (end > top && path[end - 1] is '\\' or '/') end--;
        if (end <= top) return path;
        var cut = path.LastIndexOfAny(['\\', '/'], end - 1);
        if (cut < 0) return path;
        if (cut < top) return path[..top];
        // The root keeps its separator ("C:\"), other folders lose it ("C:\a").
        return cut + 1 == top ? path[..top] : path[..cut];
    }

    /// <summary>The last name of a path: what follows the last '\' or '/'.</summary>
    public static string FileName(string path) => path[(path.LastIndexOfAny(['\\', '/']) + 1)..];

    /// <summary>
    /// Whether the path is on another computer: a UNC path in any form, or a drive letter mapped
    /// to a share. A local drive and a device path are not.
    /// </summary>
    public static bool IsNetwork(string path)
    {
        var p = path.Replace('/', '\\');
        if (p.StartsWith(LongUnc, StringComparison.OrdinalIgnoreCase)) return true;
        if (p.StartsWith(Long, StringComparison.Ordinal)) p = p[Long.Length..];
        else if (p.StartsWith(@"\\.\", StringComparison.Ordinal)) return false;
        else if (p.StartsWith(@"\\", StringComparison.Ordinal)) return true;
        // A drive letter asks Windows whether it is remote (DRIVE_REMOTE, 4).
        return p.Length >= 2 && char.IsAsciiLetter(p[0]) && p[1] == ':' && OperatingSystem.IsWindows()
            && Native.GetDriveType(p[..2] + "\\") == Native.DRIVE_REMOTE;
    }

    /// <summary>
    /// How much of the path is its root, with the separator after it: "\\?\C:\", "\\?\UNC\srv\sh\",
    /// "C:\", "\\srv\sh\", a leading '\'; 0 for a relative path.
    /// </summary>
    private static int RootLength(string path)
    {
        var p = path.Replace('/', '\\');
        var at = 0;
        if (p.StartsWith(LongUnc, StringComparison.OrdinalIgnoreCase)) return Share(p, LongUnc.Length);
        if (p.StartsWith(Long, StringComparison.Ordinal) || p.StartsWith(@"\\.\", StringComparison.Ordinal)) at = Long.Length;
        else if (p.StartsWith(@"\\", StringComparison.Ordinal)) return Share(p, 2);
        if (p.Length >= at + 2 && char.IsAsciiLetter(p[at]) && p[at + 1] == ':')
            return p.Length > at + 2 && p[at + 2] == '\\' ? at + 3 : at + 2;
        if (at > 0) return Math.Min(Separated(p, at), p.Length);
        return p.StartsWith('\\') ? 1 : 0;

        // Past "server\share\" (or to the end when that is all there is).
        static int Share(string p, int from) => Separated(p, Separated(p, from));
        static int Separated(string p, int from)
        {
            var i = p.IndexOf('\\', from);
            return i < 0 ? p.Length : i + 1;
        }
    }
}
