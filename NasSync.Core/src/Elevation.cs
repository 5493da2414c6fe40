/*
 * Keeps the agent and the window running as the signed-in user rather than as administrator. A
 * copy started with administrator rights (from an elevated prompt, or by a window that runs
 * elevated, which then adds --unelevated) starts itself again with the rights of the desktop's
 * shell and leaves. The new copy gets the same arguments, less --unelevated. When the shell runs
 * elevated too, as with UAC turned off, there is no plainer user to become, and the copy carries on.
 * Windows only: the shell's token is duplicated and a process is made with it (advapi32).
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace NasSync.Core;

/// <summary>Whether this process runs as administrator, and leaving that when it does.</summary>
public static class Elevation
{
    /// <summary>The argument an elevated window adds when it starts the agent.</summary>
    private const string Unelevated = "--unelevated";

    /// <summary>True when this process runs with administrator rights.</summary>
    public static bool IsElevated => Environment.IsPrivilegedProcess;

    /// <summary>When this process is elevated, starts this program again as the signed-in user with
    /// the same <paramref name="args"/> and says true, so the caller leaves. False when it isn't
    /// elevated, or when it can't start again that way; the caller then carries on as it is.
    /// <paramref name="who"/> names the part in the log.</summary>
    public static bool StartAgainWithout(string who, string[] args)
    {
        if (!IsElevated || Environment.ProcessPath is not { } exe) return false;
        var rest = args.Where(a => !string.Equals(a, Unelevated, StringComparison.OrdinalIgnoreCase));
        var commandLine = string.Join(' ', new[] { exe }.Concat(rest).Select(Quoted));
        try
        {
            if (!StartAsShell(exe, commandLine))
            {
                Log.Write(who, "runs as administrator: the desktop's shell does too, so there's no plainer user to start as");
                return false;
            }
            Log.Write(who, "started again without administrator rights");
            return true;
        }
        catch (Win32Exception e)
        {
            Log.Write(who, "runs as administrator: it couldn't start again without: " + e.Message);
            return false;
        }
    }

    // Starts the command line with the shell's rights. False when the shell is elevated itself;
    // a Win32Exception when a step fails.
    private static bool StartAsShell(string exe, string commandLine)
    {
        var shell = GetShellWindow();
        if (shell == 0) throw new Win32Exception("the desktop's shell isn't running");
        GetWindowThreadProcessId(shell, out var pid);
        using var process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (process.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
        if (!OpenProcessToken(process, TokenQuery | TokenDuplicate, out var token)) throw new Win32Exception(Marshal.GetLastWin32Error());
        using (token)
        {
            if (TokenElevated(token)) return false;
            if (!DuplicateTokenEx(token, TokenQuery | TokenDuplicate | TokenAssignPrimary | TokenAdjustDefault | TokenAdjustSessionId,
                    0, SecurityImpersonation, TokenPrimary, out var primary))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            using (primary)
            {
                var start = new StartupInfo { cb = Marshal.SizeOf<StartupInfo>() };
                // The command line goes in a buffer of its own, since the call may write to it.
                if (!CreateProcessWithTokenW(primary, 0, exe, new System.Text.StringBuilder(commandLine), 0, 0,
                        Path.GetDirectoryName(exe), ref start, out var made))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                CloseHandle(made.hThread);
                CloseHandle(made.hProcess);
            }
        }
        return true;
    }

    private static bool TokenElevated(SafeAccessTokenHandle token)
    {
        // TOKEN_ELEVATION is one DWORD: non-zero when the token is elevated.
        return GetTokenInformation(token, TokenElevation, out var elevated, sizeof(int), out _)
            ? elevated != 0
            : throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    // Quotes an argument the way the C runtime splits a command line back into arguments.
    private static string Quoted(string arg)
    {
        if (arg.Length > 0 && arg.IndexOfAny([' ', '\t', '"']) < 0) return arg;
        var text = new System.Text.StringBuilder("\"");
        var slashes = 0;
        foreach (var c in arg)
        {
            if (c == '\\') { slashes++; continue; }
            // Backslashes before a quote are doubled, and the quote itself escaped.
            text.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
            slashes = 0;
        }
        // Backslashes before the closing quote are doubled so they don't escape it.
        return text.Append('\\', slashes * 2).Append('"').ToString();
    }

    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint TokenAssignPrimary = 0x0001, TokenDuplicate = 0x0002, TokenQuery = 0x0008,
        TokenAdjustDefault = 0x0080, TokenAdjustSessionId = 0x0100;
    private const int SecurityImpersonation = 2, TokenPrimary = 1, TokenElevation = 20;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public nint hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("user32.dll")]
    private static extern nint GetShellWindow();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(SafeAccessTokenHandle token, int infoClass, out int info, int length, out int returned);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(SafeAccessTokenHandle token, uint access, nint attributes,
        int impersonation, int type, out SafeAccessTokenHandle duplicate);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessWithTokenW(SafeAccessTokenHandle token, int logonFlags, string application,
        System.Text.StringBuilder commandLine, int creationFlags, nint environment, string? currentDirectory,
        ref StartupInfo startup, out ProcessInformation made);
}
