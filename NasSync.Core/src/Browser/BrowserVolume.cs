/*
 * The volume a path is on, as far as the browser needs to know: whether it's on the network
 * (PathX.IsNetwork: a UNC path or a mapped drive) and which root it shares with other paths, so
 * that a drag within one volume moves and a drag across volumes copies.
 */
using NasSync.Engine;

namespace NasSync.Core.Browser;

/// <summary>The volume a path lies on.</summary>
public sealed record BrowserVolume(string Root, bool Network)
{
    /// <summary>The volume of <paramref name="path"/>: its share for a UNC path, its drive otherwise.</summary>
    public static BrowserVolume Of(string path)
    {
        var network = PathX.IsNetwork(path);
        // \\?\C:\x and \\?\UNC\host\share\x are the long forms of C:\x and \\host\share\x.
        path = PathX.Display(path);
        if (path.StartsWith(@"\\", StringComparison.Ordinal))
            // \\host\share is the volume of everything below it.
            return new(@"\\" + string.Join('\\', path[2..].Split('\\', StringSplitOptions.RemoveEmptyEntries).Take(2)), network);
        return new(Path.GetPathRoot(path) ?? "", network);
    }

    /// <summary>Whether two paths are on the same volume, so one can be moved to the other by renaming.</summary>
    public static bool Same(string a, string b)
    {
        var x = Of(a).Root;
        return x.Length > 0 && string.Equals(x.TrimEnd('\\'), Of(b).Root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
    }
}
