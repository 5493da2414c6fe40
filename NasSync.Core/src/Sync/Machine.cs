/*
 * Builds one object describing this Windows account's folders and drive mappings, and keeps every
 * OS lookup in a settable delegate so another object can supply each one. ThisPc fills it once, on
 * first use, from special folders, environment variables, cloud-folder queries and drive-mount
 * queries. The cloud, mount and letter lists are read again on every call rather than kept.
 * RealPath and Final resolve a path through the OS by opening a handle and reading back its final
 * name, walking up to the nearest ancestor that exists first. SharedPath maps a drive-letter path
 * onto the share that letter is mapped to.
 */
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using Microsoft.Win32;
using NasSync.Core.Nas;
using NasSync.Engine;
using IO = System.IO;

namespace NasSync.Core.Sync;

/// <summary>
/// This Windows account's folder map, in one place.
///
/// Nothing here is a special case: the folders are read from the OS the first time
/// they are asked for (usernames and redirected shell folders differ per machine and
/// user), the syncer reaches the OS only through its functions, and a test substitutes
/// the whole object. Engine and tray both use <see cref="This"/>; tests build theirs
/// with the user's folders redirected under a throwaway temp folder.
/// </summary>
public sealed record Machine
{
    /// <summary>The machine this process runs on, read from the OS.</summary>
    public static Machine This => Here.Value;
    /// <summary>
    /// Lazy&lt;T&gt; in its default mode runs ThisPc at most once, on the first read of This, even
    /// when several threads read it together; every later read returns that same object.
    /// </summary>
    static readonly Lazy<Machine> Here = new(ThisPc);

    /// <summary>The Windows folder's full path, e.g. <c>C:\Windows</c>.</summary>
    public string Windows { get; init; } = "";

    /// <summary>Drive root the Windows folder is on, with a trailing backslash, e.g. <c>C:\</c>.</summary>
    public string WindowsDrive => Windows.Length >= 3 ? Windows[..3] : "";

    /// <summary>This account's home folder, e.g. <c>C:\Users\name</c>.</summary>
    public string Profile { get; init; } = "";

    /// <summary>Home folder's drive plus <c>\Users</c> and every other folder Windows could put this account's home in — the roots a cloud app's folders live under.</summary>
    public IReadOnlyList<string> Profiles { get; init; } = [];

    /// <summary>Program Files, x86 and the 64-bit one, as many as exist.</summary>
    public IReadOnlyList<string> Programs { get; init; } = [];

    /// <summary>ProgramData.</summary>
    public string ProgramData { get; init; } = "";

    /// <summary>This account's cloud folders: the root Explorer shows, and every folder a claim on the list could belong to. A folder under one of these must never sync — the app changes its own files in there.</summary>
    public Func<IReadOnlyList<string>> CloudFolders { get; init; } = () => [];

    /// <summary>The folders this very tool owns on this machine — its files and its memory are never the syncer's to scan or restore.</summary>
    public Func<IReadOnlyList<Place>> Own { get; init; } = () => [];

    /// <summary>Every mount point — the folder part of a redirected drive letter. One OS query; safe to call per entry.</summary>
    public Func<IReadOnlyList<string>> Mounts { get; init; } = () => [];

    /// <summary>Where <paramref name="path"/> really is: every mounted letter it sits on, replaced by where that mount really points — a <c>subst</c> drive's folder, or a folder redirected onto a drive. Network paths and whatever can't be resolved come back as-is. Works on paths that don't exist, so a setting is resolved the moment you enter it, before there's anything to look at.</summary>
    public Func<string, string> Real { get; init; } = p => p;

    /// <summary>Whether <paramref name="path"/> is served to THIS machine over a network, right now.</summary>
    public Func<string, bool> IsNetwork { get; init; } = _ => false;

    /// <summary>If <paramref name="path"/> sits on a letter that's mounted to a network share right now, the UNC path it really goes to — <c>Z:\app</c> becomes <c>\\server\share\app</c>.</summary>
    public Func<string, string?> Shared { get; init; } = _ => null;

    /// <summary><paramref name="path"/> as any part of this PC sees it. Returns <paramref name="path"/> unchanged when there's no match.</summary>
    public string OnShare(string path) => Shared(path) ?? path;

    /// <summary>What's mounted at the letter's root right now — the folder, and whether today's counter is real; see DriveMount.</summary>
    public Func<string, LetterNow> At { get; init; } = _ => new(LetterHas.Other, "");

    /// <summary>Every drive letter with something mounted on it.</summary>
    public Func<IReadOnlyList<string>> Letters { get; init; } = () => [];

    static Machine ThisPc()
    {
        // Path trims the trailing backslash, and GetFolderPath gives an empty string for a folder
        // that isn't there, so any of these can be empty on an unusual account.
        string profile = Path(Environment.SpecialFolder.UserProfile),
               windows = Path(Environment.SpecialFolder.Windows),
               local   = Path(Environment.SpecialFolder.LocalApplicationData);
        // Three guesses at the users root: the profile's parent, the PUBLIC folder's parent, and
        // the Windows drive plus Users. On a usual account all three are C:\Users, and Distinct
        // keeps one. The Length > 3 filter drops empty strings and anything no longer than a drive
        // root like C:\.
        string[] found =
        [
            PathX.Parent(profile), PathX.Parent(Environment.GetEnvironmentVariable("PUBLIC") ?? ""),
            windows.Length >= 3 ? windows[..3] + "Users" : "",
        ];
        return new Machine
        {
            Windows = windows,
            Profile = profile,
            Profiles = found.Where(u => u.Length > 3).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            Programs = new[]
            {
                Path(Environment.SpecialFolder.ProgramFiles),
                Path(Environment.SpecialFolder.ProgramFilesX86),
                Environment.GetEnvironmentVariable("ProgramW6432") ?? "",
            }.Where(f => f.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            ProgramData = Path(Environment.SpecialFolder.CommonApplicationData),
            // The cloud apps' own folders, and their sync roots — wherever Explorer
            // points them, so none of them is a fixed path.
            CloudFolders = () =>
            {
                // Built fresh on each call, so a cloud folder added or moved after start-up shows
                // up the next time the list is asked for.
                var r = new List<string>(CloudDrives.Folders().Select(f => f.Path));
                r.AddRange(CloudDrives.SyncRoots().Select(x => x.Path));
                return r;
            },
            Own = () => new[]
            {
                new Place(AppPaths.DataFolder),
                new Place(IO.Path.Combine(local, "NAS Sync")),
                new Place(IO.Path.Combine(local, "NasSync")),
                new Place(IO.Path.Combine(local, "Programs", "NAS Sync")),            // the installer's default
                new Place(IO.Path.Combine(local, ".nassync-trial")),                  // the trial's running-since stamp
                new Place(IO.Path.Combine(Path(Environment.SpecialFolder.Startup), "NAS Sync.lnk")), // the tray's "start with Windows" shortcut
                new Place(IO.Path.GetTempPath().TrimEnd('\\'), "nassync-*"),          // the updaters' installers, covering both names it has used
                new Place(IO.Path.GetTempPath().TrimEnd('\\'), "NAS Sync *"),
            },
            Mounts = DriveMount.MountFolders,
            Real = RealPath,
            IsNetwork = PathX.IsNetwork,
            Shared = SharedPath,
            At = DriveMount.At,
            Letters = () =>
            {
                // Bit i of the mask stands for letter 'A' + i, so a mask with bits 0 and 2 set
                // gives A: and C:.
                uint bits = DriveMount.Letters();
                return Enumerable.Range(0, 26).Where(i => (bits & (1u << i)) != 0)
                                 .Select(i => $"{(char)('A' + i)}:").ToList();
            },
        };
    }

    /// <summary>The share a letter's mapping really goes to, right now, with the rest of the path joined on — null when the path isn't on a letter mapped to a share.</summary>
    private static string? SharedPath(string path)
    {
        // Only a path of at least three characters with a colon second can sit on a letter. Both
        // the letter lookup and the mapping lookup must give a value, or the path is not treated
        // as shared.
        string p = PairCheck.Clean(path);
        if (p.Length < 3 || p[1] != ':' || SharePaths.Drive(p[..1]) is not { } letter ||
            new WindowsNet().DriveTarget(letter) is not { } share) return null;
        // The share's trailing backslash is dropped, and the path from its first backslash is
        // added on: share \\server\share\ and Z:\app give \\server\share\app, while Z:\ alone
        // gives just the share.
        return share.TrimEnd('\\') + (p.Length > 3 ? p[2..] : "");
    }

    /// <summary>
    /// Where the path really is, resolved by asking the OS (GetFinalPathNameByHandle —
    /// not a guess), walking up one ancestor at a time until one resolves; whatever was
    /// cut off on the way joins back on afterwards. So a path that doesn't exist yet
    /// still resolves through the nearest ancestor that does. When nothing up to the
    /// root resolves, the full path comes back as written. Works on paths that don't
    /// exist, like Machine.Real says.
    /// </summary>
    internal static string RealPath(string path)
    {
        string full;
        // A path that GetFullPath rejects comes back exactly as it was passed in.
        try { full = IO.Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException) { return path; }
        // Network paths, and anything shorter than a drive root, come back as written.
        if (full.Length < 3 || PathX.IsNetwork(full)) return full;
        string below = "";       // what was cut off, rejoined the way it was written
        string p = full;
        // Each pass tries the current path, then moves one folder up. Take C:\Data\New\a.txt,
        // where only C:\Data exists and resolves to E:\Data. First a.txt fails, then New fails,
        // and the two collect in below as New\a.txt. Then C:\Data resolves, and the result is
        // E:\Data\New\a.txt.
        while (true)
        {
            if (Final(p) is { } resolved)
            {
                if (below.Length > 0) return PathX.Join(resolved, below);
                return resolved;
            }
            string cut = PathX.Parent(p);
            // Once the parent stops changing, or only a drive like C: is left, nothing higher can
            // resolve, so the fully qualified path is returned unchanged.
            if (cut == p || p.TrimEnd('\\').Length <= 2) return full;   // reached a root nothing resolves through
            // The current path's last name goes in front of what was already cut off, which keeps
            // the cut-off names in their written order.
            below = below.Length == 0 ? PathX.FileName(p.TrimEnd('\\')) : PathX.JoinRel(PathX.FileName(p.TrimEnd('\\')), below);
            p = cut;
        }
    }

    /// <summary>What a path reads back as once the OS has followed it — subst and folder mounts alike. Null when the path doesn't resolve.</summary>
    private static string? Final(string path)
    {
        using SafeFileHandle h = CreateFileW(PathX.Extended(path), 0, 7 /* read | write | delete */,
                                             0, 3 /* open existing */, 0x02000000 /* backup semantics */, 0);
        // Access 0 opens without asking for read or write rights. All three share modes keep other
        // open handles from blocking this one, and backup semantics is what lets CreateFileW open
        // a folder at all. An invalid handle, such as for a path that doesn't exist, means
        // unresolved.
        if (h.IsInvalid) return null;
        var buffer = new char[1024];
        // A return larger than the buffer is the size the name needs, so the buffer is grown to
        // that size and the call repeated; a return of 0 means the call failed.
        uint n = GetFinalPathNameByHandleW(h, buffer, (uint)buffer.Length, 0);
        if (n > buffer.Length)
        {
            buffer = new char[(int)n + 1];
            n = GetFinalPathNameByHandleW(h, buffer, (uint)buffer.Length, 0);
        }
        // The OS's answer carries the \\?\ prefix, and PathX.Display reshapes it before it is
        // returned.
        return n == 0 || n > buffer.Length ? null : PathX.Display(new string(buffer, 0, (int)n));
    }

    /// <summary>
    /// SetLastError keeps the Win32 error code for Marshal.GetLastWin32Error. The returned
    /// SafeFileHandle closes the handle when the using in Final ends.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share,
        IntPtr security, uint creation, uint flags, IntPtr template);

    /// <summary>
    /// Writes the handle's final name into path and returns its length without the terminator; it
    /// returns the size needed when the buffer is too small, and 0 on failure.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle file, [Out] char[] path, uint length, uint flags);

    /// <summary>
    /// Trailing backslashes are trimmed so folders join without a doubled separator; a folder the
    /// OS doesn't have comes back as an empty string.
    /// </summary>
    internal static string Path(Environment.SpecialFolder f) => Environment.GetFolderPath(f).TrimEnd('\\');
}
