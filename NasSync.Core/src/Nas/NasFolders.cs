/*
 * Validates and interprets sync folder entries and the paths behind them against the configured
 * server settings. Entries are checked part by part, and labels and log names depend on whether a
 * host is the configured server. Local, long-prefixed and mapped-drive paths are normalized to UNC
 * and then split into host and share path by OnShare. Mapped connections are filtered to those not
 * yet added. A path is matched against connected shares through a boundary-aware prefix test.
 */
namespace NasSync.Core.Nas;

/// <summary>Checks and resolves the folders added for syncing: whether an entry is a valid share path, whether a host is the configured server,
/// how a folder is labelled and logged, and which share a local, mapped or UNC path lies on.</summary>
public static class NasFolders
{
    /// <summary>
    /// The backslash is not in this list because it is the separator the entry is split on.
    /// </summary>
    private static readonly char[] Bad = [':', '*', '?', '"', '<', '>', '|'];

    /// <summary>What's wrong with a folder entry — a missing share, a share name or path part that is <c>.</c>, <c>..</c>, or holds a forbidden or
    /// control character — or null if nothing is.</summary>
    public static string? Problem(string entry)
    {
        // A part is rejected if it is exactly . or .., holds a listed character, or holds a
        // control character.
        static bool Wrong(string part) => part == "." || part == ".." || part.IndexOfAny(Bad) >= 0 || part.Any(char.IsControl);
        // Split always yields at least one element, so an entry that cleans to empty gives an
        // empty share name. Media\Photos\2026 gives share Media and path parts Photos and 2026.
        var parts = SharePaths.Clean(entry).Split('\\');
        if (parts[0].Length == 0) return "Choose a share.";
        if (Wrong(parts[0])) return "A share's name is one word from the NAS, like home or Media.";
        return parts.Skip(1).Any(Wrong) ? "Type the folder's path inside the share, like Photos\\2026 (a name can't have : * ? \" < > | in it)." : null;
    }

    /// <summary>Whether <paramref name="host"/> is the configured server; false when no server is configured.</summary>
    public static bool IsMain(NasSettings nas, string host) =>
        nas.Host.Trim().Length > 0 && NasSettings.SameHost(nas.Host, host);

    /// <summary>A folder's label: its path alone on the configured server, its path and host on any other.</summary>
    public static string Label(NasSettings nas, string host, string path) => IsMain(nas, host) ? path : $"{path}  ·  {host}";

    /// <summary>A folder as the log names it: its own path on the configured server (or when none is configured), its UNC path on any other host.</summary>
    public static string Shown(NasSettings nas, string host, string entry) => nas.Host.Trim().Length > 0 && !IsMain(nas, host) ? SharePaths.Unc(host, entry) : entry;

    /// <summary>The shares behind mapped drives that no folder has been added for, each host and share once.</summary>
    public static List<(string Host, string Name)> MountedOther(NasSettings nas, IEnumerable<(string Letter, string Unc)> connections)
    {
        // The key is the trimmed host plus share, compared case-insensitively, so one share mapped
        // under two letters is listed once.
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<(string Host, string Name)>();
        foreach (var (_, unc) in connections)
        {
            // Because the conditions short-circuit, the key is recorded only for a share that is
            // on a UNC path, not hidden, and not already added.
            if (OnShare(unc) is not { } share || nas.Find(share.Host, share.Name) is not null || !found.Add(share.Host.Trim() + "\\" + share.Name)) continue;
            result.Add(share);
        }
        return result;
    }

    /// <summary>The host and share path <paramref name="path"/> lies on: from a UNC path (long-path prefixes included) or a mapped drive letter
    /// resolved to its target. Null for anything else, including a drive that isn't mapped.</summary>
    public static (string Host, string Name)? ForPath(string path, INetApi net)
    {
        var folder = path.Trim().Replace('/', '\\');
        // \\?\UNC\nas\Media becomes \\nas\Media, and \\?\Z:\x becomes Z:\x, before the drive check
        // below.
        if (folder.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) folder = @"\\" + folder[8..];
        else if (folder.StartsWith(@"\\?\", StringComparison.Ordinal)) folder = folder[4..];
        if (folder.Length >= 2 && folder[1] == ':')
        {
            string? target;
            // An unrecognized letter or a drive with no network target yields null.
            if (SharePaths.Drive(folder[..1]) is not { } letter || (target = net.DriveTarget(letter)) is null) return null;
            // The drive's root is replaced by its target. For example, Z:\Photos with Z mapped to
            // \\nas\Media becomes \\nas\Media\Photos.
            folder = target.TrimEnd('\\') + @"\" + folder[2..].TrimStart('\\');
        }
        return OnShare(folder);
    }

    /// <summary>Whether a path is a connected share's root, by UNC or drive, or inside one.</summary>
    public static bool OnConnectedShare(string path, IReadOnlyList<ShareStatus>? shares)
    {
        // Trailing separators are trimmed on both sides so that Z:\ and Z: compare equal.
        var folder = path.Trim().Replace('/', '\\').TrimEnd('\\');
        if (shares is null || folder.Length == 0) return false;
        return shares.Any(s => s.State == ShareState.Connected
            && (Inside(folder, s.Unc.Trim().TrimEnd('\\')) || Inside(folder, s.Drive.Trim().TrimEnd('\\'))));
    }

    /// <summary>The host and share path a UNC folder starts with, or null if it isn't a UNC path, is a device path, names no share, or names a
    /// hidden (<c>$</c>) share.</summary>
    private static (string Host, string Name)? OnShare(string unc)
    {
        var folder = unc.Trim().Replace('/', '\\');
        if (!folder.StartsWith(@"\\", StringComparison.Ordinal) || folder.StartsWith(@"\\?\", StringComparison.Ordinal) || folder.StartsWith(@"\\.\", StringComparison.Ordinal)) return null;
        // Empty segments are dropped, so doubled separators collapse. \\nas\Media\Photos gives nas
        // and Media\Photos, while \\nas\C$ gives null.
        var parts = folder[2..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length < 2 || parts[1].EndsWith('$') ? null : (parts[0], string.Join('\\', parts[1..]));
    }

    /// <summary>
    /// An empty root never matches, so a share with no drive letter cannot match by drive. The
    /// trailing backslash in the test stops \\nas\Media2 from counting as inside \\nas\Media.
    /// </summary>
    internal static bool Inside(string folder, string root) => root.Length > 0
        && (string.Equals(folder, root, StringComparison.OrdinalIgnoreCase) || folder.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase));
}
