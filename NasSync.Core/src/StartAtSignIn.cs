/*
 * Turns the start-at-sign-in switch on or off by keeping a Shell shortcut to the agent in a chosen
 * folder, and reports what it found. Folder picks that folder from environment variables. Apply
 * checks the current shortcut through Target before rewriting it through Write, which uses the
 * ShellLink COM object. IsOn only looks for the file, while TurnedOffInTaskManager reads the
 * registry record that can disable the shortcut without removing it, so a caller needs both to
 * know whether the agent will start. Each COM object is released before its method returns.
 */
namespace NasSync.Core;

using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using Microsoft.Win32;

// Whether the app opens when its user signs in: a shortcut to the agent
// placed in the user's own startup folder. The switch is off when the
// shortcut isn't there, and turning it on re-aims the shortcut when it points
// at some other program.
public static class StartAtSignIn
{
    public const string ShortcutName = "NAS Sync.lnk";

    // A folder to use instead when testing, so the toggle can be exercised
    // without writing into the startup folder of the user signed in.
    public const string FolderVariable = "NASSYNC_STARTUP_DIR";

    // Where Task Manager records the startup folder entries it has switched
    // on or off.
    private const string ApprovedKey =
        @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder";

    // SLGP_RAWPATH: read the path as it's stored, without resolving variables
    // or substituting system-relative locations.
    private const uint RawPath = 0x4;

    // The folder this installation's shortcut lives in: the test override
    // wins; a copy pointed at its own data folder gets none; otherwise the
    // user's startup folder.
    public static string? Folder
    {
        get
        {
            // Reads the environment on every access, so a change to either variable takes effect
            // on the next call.
            return FolderFor(
                Environment.GetEnvironmentVariable(FolderVariable),
                Environment.GetEnvironmentVariable("NASSYNC_DATA_DIR"),
                Environment.GetFolderPath(Environment.SpecialFolder.Startup));
        }
    }

    /// <summary>
    /// Kept apart from the environment so the choice can be tested with plain strings. For example,
    /// (null, D:\data, startup) gives null, and so does ("  ", null, ""), since whitespace counts
    /// as unset and an empty startup path means no folder.
    /// </summary>
    internal static string? FolderFor(string? testFolder, string? testData, string startup)
    {
        if (!string.IsNullOrWhiteSpace(testFolder))
        {
            return testFolder;
        }

        // Any data-folder override yields no folder, so Apply does nothing and IsOn reports off,
        // unless a test folder was given first.
        if (!string.IsNullOrWhiteSpace(testData))
        {
            return null;
        }

        return startup.Length > 0 ? startup : null;
    }

    // Whether a shortcut sits in the folder, wherever it points.
    public static bool IsOn(string? folder = null)
    {
        // Only existence is checked, so a shortcut switched off in Task Manager or pointing at
        // another program still counts as on.
        var shortcutFolder = folder ?? Folder;
        return shortcutFolder is not null &&
            File.Exists(Path.Combine(shortcutFolder, ShortcutName));
    }

    // Makes the shortcut (or removes it) to match, re-aiming it when it should
    // be on but points elsewhere. Null when nothing needed doing: the shortcut
    // is already pointed at this agent, there's no startup folder to write
    // into, or turning it off found none to remove. A word otherwise, for the
    // UI to say: what was done, or that it couldn't be done.
    public static StartChange? Apply(
        bool on,
        string agentExe,
        string? folder = null)
    {
        folder ??= Folder;
        if (folder is null)
        {
            return null;
        }

        var path = Path.Combine(folder, ShortcutName);
        try
        {
            // Turning off deletes whatever shortcut has this name, without checking where it
            // points.
            if (!on)
            {
                if (!File.Exists(path))
                {
                    return null;
                }

                File.Delete(path);
                return new StartChange(false, "start at sign-in turned off");
            }

            // Reported as a failure only when turning on; turning off never needs the agent.
            if (agentExe is null || !File.Exists(agentExe))
            {
                return new StartChange(
                    true,
                    "NAS Sync's agent program wasn't found, so it can't be set to start at sign-in.");
            }

            // Target returns null for a shortcut it can't read, so such a file is overwritten
            // below and reported as newly turned on.
            var existing = File.Exists(path) ? Target(path) : null;
            // Both paths are made absolute and compared ignoring case, so C:\Apps\Agent.exe and
            // c:\apps\.\agent.exe match and nothing is rewritten.
            if (existing is not null &&
                string.Equals(
                    Path.GetFullPath(existing),
                    Path.GetFullPath(agentExe),
                    StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // Does nothing when the folder exists; needed when an override names one not yet made.
            Directory.CreateDirectory(folder);
            Write(path, agentExe);
            // Success messages carry Failed false. The second form names the old target, e.g. now
            // opens C:\new\agent.exe (it opened C:\old\agent.exe).
            return new StartChange(
                false,
                existing is null
                    ? "start at sign-in turned on (" + agentExe + ")"
                    : $"start at sign-in now opens {agentExe} (it opened {existing})");
        }
        catch (Exception error)
            when (error is IOException or UnauthorizedAccessException or
                COMException)
        {
            // Only file, permission and COM failures become a message; any other exception reaches
            // the caller.
            return new StartChange(
                true,
                "Start at sign-in couldn't be changed: " + error.Message);
        }
    }

    // The shortcut's target as it's stored, without resolving it.
    public static string? Target(string shortcut)
    {
        object? link = null;
        try
        {
            link = new ShellLink();
            ((IPersistFile)link).Load(shortcut, 0);
            // The capacity is passed as the buffer length, so GetPath can't write past 32,768
            // characters.
            var path = new StringBuilder(32 * 1024);
            ((IShellLinkW)link).GetPath(path, path.Capacity, nint.Zero, RawPath);
            // An empty path is reported as null, the same as an unreadable shortcut.
            return path.Length > 0 ? path.ToString() : null;
        }
        catch (Exception error)
            when (error is COMException or IOException or
                UnauthorizedAccessException or InvalidCastException)
        {
            return null;
        }
        finally
        {
            if (link is not null)
            {
                // Releases the Shell object on every path, including a failed Load; link stays
                // null only if creation itself threw.
                Marshal.FinalReleaseComObject(link);
            }
        }
    }

    // Whether the shortcut's entry was switched off in Task Manager, which
    // keeps the shortcut in the folder but stops Windows running it. An odd
    // first byte in the entry's record marks it as switched off; no record
    // means it's never been changed there.
    public static bool TurnedOffInTaskManager()
    {
        try
        {
            // A missing key gives null, which the pattern below turns into false.
            using var key = Registry.CurrentUser.OpenSubKey(ApprovedKey);
            // Any value that isn't a byte array, or is empty, reads as not switched off. A first
            // byte of 3 gives 3 & 1 = 1, so true; 2 gives 0, so false.
            return key?.GetValue(ShortcutName) is byte[] record &&
                record.Length > 0 && (record[0] & 1) == 1;
        }
        catch (Exception error)
            when (error is System.Security.SecurityException or
                UnauthorizedAccessException or IOException)
        {
            // A registry that can't be read is treated as never switched off.
            return false;
        }
    }

    // Writes the shortcut to a temporary file and swaps it into place, so
    // nothing reading the folder sees a half-written shortcut.
    private static void Write(string path, string agentExe)
    {
        ShellLink link = new();
        try
        {
            IShellLinkW definition = (IShellLinkW)link;
            // Target and working directory both come from agentExe, so the agent starts in its own
            // folder.
            definition.SetPath(agentExe);
            definition.SetWorkingDirectory(Path.GetDirectoryName(agentExe)!);
            definition.SetDescription(
                "NAS Sync: keeps the NAS's shares connected and the folders in sync");
            // The agent's own first icon.
            definition.SetIconLocation(agentExe, 0);

            // The temporary name is the destination with ".tmp" appended.
            var temporary = path + ".tmp";
            ((IPersistFile)link).Save(temporary, true);
            // Overwrites any existing shortcut in one move; if Save or Move throws, the handler in
            // Apply turns it into a failure message.
            File.Move(temporary, path, true);
        }
        finally
        {
            // Frees the Shell object now rather than at finalization, even when saving failed.
            Marshal.FinalReleaseComObject(link);
        }
    }

    // The Shell's shortcut object.
    [Guid("00021401-0000-0000-C000-000000000046")]
    [ClassInterface(ClassInterfaceType.None)]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    [ComImport]
    private class ShellLink;

    // Declared in the interface's order: COM matches members by position, so
    // the unused ones keep the rest where they are.
    [Guid("000214F9-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComImport]
    private interface IShellLinkW
    {
        /// <summary>
        /// pfd would receive find data; Target passes zero to skip it, and fFlags carries RawPath.
        /// </summary>
        void GetPath(
            [Out]
            [MarshalAs(UnmanagedType.LPWStr)]
            StringBuilder pszFile,
            int cch,
            nint pfd,
            uint fFlags);

        void GetIDList(out nint ppidl);

        void SetIDList(nint pidl);

        void GetDescription(
            [Out]
            [MarshalAs(UnmanagedType.LPWStr)]
            StringBuilder pszName,
            int cch);

        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);

        void GetWorkingDirectory(
            [Out]
            [MarshalAs(UnmanagedType.LPWStr)]
            StringBuilder pszDir,
            int cch);

        void SetWorkingDirectory(
            [MarshalAs(UnmanagedType.LPWStr)] string pszDir);

        void GetArguments(
            [Out]
            [MarshalAs(UnmanagedType.LPWStr)]
            StringBuilder pszArgs,
            int cch);

        void SetArguments(
            [MarshalAs(UnmanagedType.LPWStr)] string pszArgs);

        void GetHotkey(out short pwHotkey);

        void SetHotkey(short wHotkey);

        void GetShowCmd(out int piShowCmd);

        void SetShowCmd(int iShowCmd);

        void GetIconLocation(
            [Out]
            [MarshalAs(UnmanagedType.LPWStr)]
            StringBuilder pszIconPath,
            int cch,
            out int piIcon);

        void SetIconLocation(
            [MarshalAs(UnmanagedType.LPWStr)] string pszIconPath,
            int iIcon);

        void SetRelativePath(
            [MarshalAs(UnmanagedType.LPWStr)] string pszPathRel,
            uint dwReserved);

        void Resolve(nint hwnd, uint fFlags);

        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
    }
}
