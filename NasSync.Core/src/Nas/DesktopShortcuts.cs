/*
 * Creates, finds, updates and deletes Windows .lnk shortcuts through the shell's COM link object,
 * and recognises its own only by a description made of Mark followed by a filing key. Find scans a
 * folder and reads each description through Read. Create, Remove, KeepDrive and Repaint all call
 * Find first, so that description is the only identity they share. KeepDrive brings a chosen
 * drive's shortcut in line with the drive's current attachment by deleting and recreating it,
 * while Repaint changes an icon in place only when Given accepts the old picture. Each COM link
 * object is created for one call and released in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace NasSync.Core.Nas;

// Shortcuts to shares and drives on the desktop. Each one this program makes
// carries Mark at the head of its description, followed by what it's filed
// under, so a shortcut made by anything else is never touched.
public static class DesktopShortcuts
{
    // Every shortcut NAS Sync creates carries this mark at its head, whatever
    // else it holds, so one made by another program is never touched.
    public const string Mark = "NAS Sync: ";

    public static string Desktop =>
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    /// <summary>
    /// Resolved against the program's own folder, so the path moves with the installation; Given
    /// compares full paths against this one.
    /// </summary>
    public static string ShareIcon =>
        Path.Combine(AppContext.BaseDirectory, "Assets", "features", "ShortcutShare.ico");
    public static string DriveIcon =>
        Path.Combine(AppContext.BaseDirectory, "Assets", "features", "ShortcutDrive.ico");

    // What a drive shortcut is filed under, so it's found again by which
    // drive it is rather than by where it points: a drive that comes back on
    // another letter is still the same shortcut, not a second one next to a
    // dead one.
    public static string DriveKey(string id) => "drive " + id;

    // The name a share's shortcut goes by: the share's own name, followed by
    // the other PC's name when one is given.
    public static string NameFor(string share, string otherHost) =>
        Safe(otherHost is null || otherHost.Length == 0
            ? SharePaths.Last(share)
            : $"{SharePaths.Last(share)} on {otherHost}");

    // The file in this folder that points at the target, or null.
    public static string? Find(string folder, string target)
    {
        // Enumeration is lazy, so a folder that is missing or turns unreadable can throw partway
        // through the loop; either way the search ends with null.
        try
        {
            // Only .lnk files are considered, and Read returns null for one it can't load, which
            // the null test below skips.
            foreach (var file in Directory.EnumerateFiles(folder, "*.lnk"))
            {
                var mine = Read(file);
                // The whole description must equal Mark plus the key, ignoring case, so a shortcut
                // filed under a drive key is never matched by a search for its target path.
                if (mine is not null && mine.Equals(Mark + target, StringComparison.OrdinalIgnoreCase))
                    return file;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { }
        return null;
    }

    // A shortcut to the target, filed under the key when one is given.
    // Creating one that already exists gives it back rather than adding a
    // second. A name already taken gets " (2)", " (3)" and so on. Freshly
    // made shortcuts carry the given icon; an existing one keeps whichever
    // icon it has.
    public static string? Create(string folder, string name, string target,
        string? icon, string? key = null)
    {
        // Looked up by key when there is one, else by target, so a drive's shortcut is found even
        // if it now points elsewhere; an existing file is returned untouched, whatever name,
        // target and icon it has.
        if (Find(folder, key ?? target) is { } existing) return existing;
        var file = Path.Combine(folder, name + ".lnk");
        // For the name "Photos", an existing Photos.lnk leads to Photos (2).lnk, then Photos
        // (3).lnk, until a free file name turns up; the name itself is used exactly as given.
        for (var n = 2; File.Exists(file); n++)
            file = Path.Combine(folder, $"{name} ({n}).lnk");
        // A fresh shell link object for each call, released in the finally block whether or not
        // the save succeeds.
        var shortcut = (IShellLinkW)new ShellLink();
        try
        {
            shortcut.SetPath(target);
            // The mark keeps a drive's shortcut filed under what it is now
            // once the drive's gone, not under where it used to point.
            shortcut.SetDescription(Mark + (key ?? target));
            // A missing icon file is skipped, so no icon location is stored on the shortcut.
            if (icon is not null && File.Exists(icon)) shortcut.SetIconLocation(icon, 0);
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)shortcut).Save(file, true);
        }
        finally { Marshal.FinalReleaseComObject(shortcut); }
        // Returns the path just saved; a COM or file error from the save reaches the caller,
        // because nothing here catches it.
        return file;
    }

    // Deletes the shortcut filed under the target. True if there was one.
    public static bool Remove(string folder, string target)
    {
        // Only a shortcut whose description is Mark plus this exact target is found, so one made
        // by another program is never deleted.
        var file = Find(folder, target);
        if (file is null) return false;
        File.Delete(file);
        return true;
    }

    // A drive's shortcut on the desktop, kept in step with the drive: removed
    // when the drive's Desktop choice is off; otherwise made, or made afresh
    // when it points elsewhere, carries another icon, or goes by another
    // name. Nothing happens while the drive can't be read. Returns what was
    // done ("made", "moved", "removed", or null for no change).
    public static string? KeepDrive(string folder, ChosenDrive c, AttachedDrive? a, string icon)
    {
        // The key ties the shortcut to the drive's Id, not to its letter or path.
        var key = DriveKey(c.Id);
        var found = Find(folder, key);
        // Turning Desktop off removes the shortcut even while the drive is detached or unreadable.
        if (!c.Desktop)
        {
            if (found is null) return null;
            File.Delete(found);
            return "removed";
        }
        // A missing, unreadable or pathless drive leaves any shortcut exactly as it is, since
        // there is nothing current to compare it with.
        if (a is not { Readable: true, Path.Length: > 0 } attached) return null;
        // The target always ends in a backslash: "E:" becomes "E:\".
        var target = attached.Path.EndsWith('\\') ? attached.Path : attached.Path + "\\";
        // The chosen name wins, then the drive's own name, then its letter; Safe then makes the
        // result usable as a file name.
        var name = Safe(c.Name.Length > 0 ? c.Name
            : attached.Name.Length > 0 ? attached.Name : attached.Letter);
        if (found is not null)
        {
            var (pointsAt, pictured) = Parts(found);
            // The shortcut is left alone only when all three hold: same target ignoring case and a
            // trailing backslash, same icon path, and a file name that is the wanted name, alone
            // or numbered, so "Photos (2).lnk" still counts as named "Photos".
            if (string.Equals(pointsAt.TrimEnd('\\'), target.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                && (icon is null || string.Equals(pictured, icon, StringComparison.OrdinalIgnoreCase))
                && NamedAs(Path.GetFileNameWithoutExtension(found), name))
                return null;
            File.Delete(found); // renamed, moved, or re-pictured: made afresh below
        }
        // Create searches by key again, finds nothing now that the old file is gone, and saves a
        // new one, taking a numbered name if the plain one is taken.
        Create(folder, name, target, icon, key);
        return found is null ? "made" : "moved";
    }

    // Swap in a new picture on an existing shortcut that points where it
    // should and still carries one of this app's own pictures (see Given).
    // Anything else, the user's or another program's, is left exactly as it
    // is. True if the shortcut changed.
    public static bool Repaint(string folder, string target, string icon)
    {
        // Found by target, not by key, so a shortcut filed under a drive key isn't reached here.
        var file = Find(folder, target);
        // A new icon file that doesn't exist changes nothing.
        if (file is null || !File.Exists(icon)) return false;
        var (pointsAt, pictured) = Parts(file);
        // There are three reasons to stop: the shortcut already shows this icon, its current
        // picture isn't one Given accepts, or it no longer points at the target. The stored icon
        // and target are both expanded before comparing.
        if (string.Equals(Expanded(pictured), icon, StringComparison.OrdinalIgnoreCase)
            || !Given(pictured) || !string.Equals(
                Expanded(pointsAt).TrimEnd('\\'), target.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            return false;
        // The existing shortcut is loaded rather than rebuilt, so everything except the icon is
        // kept as it was.
        var shortcut = (IShellLinkW)new ShellLink();
        try
        {
            // STGM_READWRITE: saved back in place below.
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)shortcut).Load(file, 2);
            shortcut.SetIconLocation(icon, 0);
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)shortcut).Save(file, true);
        }
        finally { Marshal.FinalReleaseComObject(shortcut); }
        SHChangeNotify(8192, 5, file, 0); // SHCNE_UPDATEITEM: Explorer redraws it
        return true;
    }

    /// <summary>
    /// CharSet.Unicode marshals the item path as a UTF-16 string.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(int eventId, uint flags, string item1, nint item2);

    // A picture a shortcut may be repainted from without asking: none at all,
    // the share icon, or one in the installed or made pictures folders,
    // wherever the program sits. A path that can't be resolved isn't.
    internal static bool Given(string picture)
    {
        // Inside the folder only: the trailing \ keeps a neighbour whose name
        // merely starts the same from counting.
        bool In(string file, string folder) => file.StartsWith(
            Path.GetFullPath(folder).TrimEnd('\\') + '\\', StringComparison.OrdinalIgnoreCase);
        // Expanded first, so %VAR% paths are judged by what they resolve to; spaces around the
        // path are dropped.
        var file = Expanded(picture).Trim();
        if (file.Length == 0) return true; // cleared: takes the drive's default
        try
        {
            // GetFullPath resolves a relative path against the current directory and folds . and
            // .. segments, so a path that climbs out of a pictures folder doesn't count as inside
            // it.
            var full = Path.GetFullPath(file);
            // Example: if the installed folder is C:\App\Pictures, then C:\App\Pictures\a.ico
            // qualifies but C:\App\Pictures2\a.ico doesn't, because In adds a trailing backslash
            // to the folder.
            return full.Equals(Path.GetFullPath(ShareIcon), StringComparison.OrdinalIgnoreCase)
                || In(full, SharePictures.InstalledFolder)
                || In(full, SharePictures.MadeFolder);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException
            or IOException or System.Security.SecurityException) { return false; }
    }

    // `%VAR%` in an icon path expanded the way Windows does before reading
    // it, so both tests above see what Explorer sees.
    private static string Expanded(string path) =>
        path.Length == 0 ? path : Environment.ExpandEnvironmentVariables(path);

    // The icon a shortcut opens with: "" when it names none.
    internal static string IconOf(string file) => Parts(file).Icon;

    /// <summary>
    /// Reads a shortcut's stored target and icon location; the target comes back raw, so callers
    /// expand it themselves where they need to.
    /// </summary>
    private static (string Target, string Icon) Parts(string file)
    {
        var shortcut = (IShellLinkW)new ShellLink();
        try
        {
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)shortcut).Load(file, 0);
            // Each buffer holds 1024 characters, and its capacity is passed along so the shell
            // writes no further than that.
            var target = new StringBuilder(1024);
            shortcut.GetPath(target, target.Capacity, 0, 4); // SLGP_RAWPATH: unexpanded
            var icon = new StringBuilder(1024);
            // The icon index is discarded, because callers compare only the path.
            shortcut.GetIconLocation(icon, icon.Capacity, out _);
            return (target.ToString(), icon.ToString());
        }
        // A shortcut that can't be read (botched, or vanished between the
        // find and this) is one this doesn't own: no path, no icon.
        catch (Exception e) when (e is COMException or IOException or UnauthorizedAccessException or ArgumentException)
        { return ("", ""); }
        finally { Marshal.FinalReleaseComObject(shortcut); }
    }

    // True when the file name is the name itself or the name with a " (n)" number after it.
    private static bool NamedAs(string stem, string name) =>
        stem.Equals(name, StringComparison.OrdinalIgnoreCase)
        || (stem.Length > name.Length + 3 && stem.EndsWith(')')
            && stem.StartsWith(name + " (", StringComparison.OrdinalIgnoreCase)
            && stem[(name.Length + 2)..^1].All(char.IsDigit));

    // The shortcut's description, or null if it can't be read.
    private static string? Read(string file)
    {
        var shortcut = (IShellLinkW)new ShellLink();
        try
        {
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)shortcut).Load(file, 0);
            // Loaded read-only; this description is what Find compares against Mark plus the key.
            var name = new StringBuilder(1024);
            shortcut.GetDescription(name, name.Capacity);
            return name.ToString();
        }
        catch (Exception e) when (e is COMException or IOException or UnauthorizedAccessException or ArgumentException)
        { return null; }
        finally { Marshal.FinalReleaseComObject(shortcut); }
    }

    // The name with every character Windows doesn't allow in a file name
    // replaced with _ (a share can be named anything SMB allows, which is
    // more). If that leaves nothing, it gets a name of its own rather than a
    // blank one.
    private static string Safe(string name)
    {
        var bad = Path.GetInvalidFileNameChars();
        // Each invalid character becomes _, then spaces at both ends and trailing dots are
        // dropped: "a:b." becomes "a_b", and "..." becomes empty.
        var safe = new string([.. name.Select(c => bad.Contains(c) ? '_' : c)]).Trim().TrimEnd('.');
        // An empty result falls back to "NAS share", so NameFor and KeepDrive never produce a file
        // called only ".lnk".
        return safe.Length > 0 ? safe : "NAS share";
    }

    // COM's shell link, enough of it for these shortcuts' targets, icons,
    // and descriptions.
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")] private class ShellLink { }

    /// <summary>
    /// The methods are declared in the interface's own order, unused ones included, because COM
    /// calls an IUnknown-based interface by slot position; removing or reordering one would call
    /// the wrong method.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
     Guid("000214F9-0000-0000-C000-000000000046")]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int max, nint data, int flags);
        void GetIDList(out nint list);
        void SetIDList(nint list);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int max);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int max);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int max);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int show);
        void SetShowCmd(int show);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int max, out int index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, int reserved);
        void Resolve(nint hwnd, int flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
