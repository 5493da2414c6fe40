/*
 * Works out the parts of share paths from strings alone. Clean is the base the other helpers use:
 * it turns forward slashes into backslashes and drops empty steps, so Parts, Entry and Last all
 * see one spelling. Split reads the host and share out of a UNC path, and Drive turns forms like
 * "z:" into a drive label.
 */
namespace NasSync.Core.Nas;

/// <summary>The shape of a UNC share path, without going anywhere near the network for it.</summary>
public static class SharePaths
{
    /// <summary>The UNC for a host and share.</summary>
    public static string Unc(string host, string share)
        => $"\\\\{host.Trim().Trim('\\')}\\{share.Trim().Trim('\\', '/')}";

    /// <summary>The host and share of a UNC path, or null if that isn't what it is.</summary>
    public static (string Host, string Share)? Split(string path)
    {
        var p = path.Replace('/', '\\');

        // A long-form "\\?\UNC\host\share" becomes "\\host\share"; 8 is the length of the
        // "\\?\UNC\" prefix.
        if (p.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
            p = @"\\" + p[8..];

        // Other device paths starting "\\?\" or "\\.\" aren't shares.
        if (!p.StartsWith(@"\\", StringComparison.Ordinal) || p.StartsWith(@"\\?\", StringComparison.Ordinal) || p.StartsWith(@"\\.\", StringComparison.Ordinal))
            return null;

        var parts = p[2..].Split('\\', StringSplitOptions.RemoveEmptyEntries);

        // A host and a share are both needed: "\\host" alone gives null, and "\\host\share\dir"
        // gives (host, share).
        return parts.Length >= 2 ? (parts[0], parts[1]) : null;
    }

    /// <summary>Collapses slash direction and empty steps, so comparing one spelling with another says what they point at.</summary>
    public static string Clean(string path)
        => string.Join('\\', path.Trim().Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries)).Trim();

    /// <summary>A network name, cleaned, in two parts -- the share, then the folders inside it -- with an empty second part when there are no folders within the share.</summary>
    public static (string Share, string Tree) Parts(string name) {
        var whole = Clean(name);

        var at = whole.IndexOf('\\');

        // "Media/Films//Old" becomes ("Media", "Films\Old").
        return at < 0 ? (whole, "") : (whole[..at], whole[(at + 1)..]);
    }

    /// <summary>A share and a folder inside it, cleaned and joined; just the share's name where there is no folder, just the folder where there is no share.</summary>
    public static string Entry(string share, string folder)
    {
        var name = Clean(share);

        var part = Clean(folder);

        if (part.Length == 0)
            return name;

        // ("", "Films") gives "Films"; ("Media", "") gives "Media".
        return name.Length == 0 ? part : name + "\\" + part;
    }

    /// <summary>The path's last level.</summary>
    public static string Last(string name)
    {
        var s = Clean(name);

        // With no backslash, LastIndexOf returns -1, so the whole cleaned name is returned.
        return s[(s.LastIndexOf('\\') + 1)..];
    }

    /// <summary>
    /// The drive label for a letter -- "Z" and "Z:" and "z:" are all Z:, and anything that isn't one of those
    /// is null.
    /// </summary>
    public static string? Drive(string letter)
    {
        var d = letter.Trim().TrimEnd(':', '\\').ToUpperInvariant();

        // "z:\" gives "Z:". "AB", an empty string and a non-Latin letter all give null.
        return d.Length == 1 && d[0] is >= 'A' and <= 'Z' ? d + ":" : null;
    }
}
