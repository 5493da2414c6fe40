/*
 * Who is holding a drive that wouldn't eject. The refusal names the processes with files or
 * folders open on it (by process id, or by program file); Of finds them among the programs
 * running now and says it the way a person sees it: the app with the window ("Windows
 * Terminal"), and the program at work inside it ("PowerShell") when the holder runs inside a
 * terminal or a shell. Running takes the list of processes from Windows (Toolhelp snapshot),
 * since each one's parent is what leads from a shell to the window it lives in.
 */
using System.Runtime.InteropServices;

namespace NasSync.Core;

/// <summary>The programs holding a drive, in words.</summary>
public static class DriveUsers
{
    /// <summary>A running process: its id, its parent's id and its program file ("cmd.exe").</summary>
    public sealed record Runner(int Id, int Parent, string Exe);

    /// <summary>Apps whose windows host consoles and shells.</summary>
    private static readonly HashSet<string> Hosts = new(StringComparer.OrdinalIgnoreCase)
    { "WindowsTerminal.exe", "Code.exe", "ConEmu64.exe", "ConEmu.exe", "mintty.exe", "alacritty.exe", "wezterm-gui.exe" };

    /// <summary>Shells, by program file and by the name Describe gives them.</summary>
    private static readonly HashSet<string> Shells = new(StringComparer.OrdinalIgnoreCase)
    {
        "cmd.exe", "powershell.exe", "pwsh.exe", "bash.exe", "wsl.exe", "sh.exe", "zsh.exe",
        "Command Prompt", "Windows PowerShell", "PowerShell", "Bash", "WSL", "Git Bash",
    };

    /// <summary>The names programs go by.</summary>
    private static readonly Dictionary<string, string> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        ["explorer.exe"] = "File Explorer",
        ["cmd.exe"] = "Command Prompt",
        ["powershell.exe"] = "Windows PowerShell",
        ["pwsh.exe"] = "PowerShell",
        ["bash.exe"] = "Bash",
        ["wsl.exe"] = "WSL",
        ["WindowsTerminal.exe"] = "Windows Terminal",
        ["Code.exe"] = "Visual Studio Code",
        ["notepad.exe"] = "Notepad",
        ["WINWORD.EXE"] = "Word",
        ["EXCEL.EXE"] = "Excel",
        ["POWERPNT.EXE"] = "PowerPoint",
        ["msedge.exe"] = "Microsoft Edge",
        ["chrome.exe"] = "Google Chrome",
        ["firefox.exe"] = "Firefox",
        ["Photos.exe"] = "Photos",
        ["vlc.exe"] = "VLC",
    };

    /// <summary>What a program is called: its usual name, or its file name without ".exe".</summary>
    public static string Describe(string exe)
    {
        var file = Path.GetFileName(exe);
        return Known.TryGetValue(file, out var name) ? name
            : file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? file[..^4] : file;
    }

    /// <summary>Whether a program (by file or by name) is a shell, where a folder is left by
    /// typing cd.</summary>
    public static bool IsShell(string name) => Shells.Contains(name) || Shells.Contains(Path.GetFileName(name));

    /// <summary>Who holds the drive, and the program at work in it: from the first holder named
    /// in <c>holders</c> (what Windows gave for the refusal: a program file such as
    /// "\Device\HarddiskVolume3\Windows\explorer.exe", a service name, or process ids
    /// separated by commas) that is running. A holder inside a terminal or a shell gives that app
    /// and the holder; any other gives itself and "". A named holder that isn't running gives its
    /// own name and ""; nothing named gives two empty strings.</summary>
    public static (string Who, string Program) Of(string holders, IReadOnlyList<Runner> running, Func<string, string> describe)
    {
        var byId = new Dictionary<int, Runner>();
        foreach (var r in running)
        {
            byId.TryAdd(r.Id, r);
        }
        Runner? holder = null;
        string? named = null;
        foreach (var part in holders.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (int.TryParse(part, out var id))
            {
                holder = byId.GetValueOrDefault(id);
            }
            else
            {
                // Windows names the program by its device path; the file name is what a process
                // list knows it by.
                var file = part[(part.LastIndexOfAny(['\\', '/']) + 1)..];
                named ??= file;
                holder = running.FirstOrDefault(r => string.Equals(r.Exe, file, StringComparison.OrdinalIgnoreCase));
            }
            if (holder is not null)
            {
                break;
            }
        }
        if (holder is null)
        {
            return named is { Length: > 0 } ? (describe(named), "") : ("", "");
        }
        // Up the parents to the first terminal app, or else the outermost shell; a loop of ids
        // (a parent id reused) stops the walk.
        Runner? host = null, shell = null;
        var seen = new HashSet<int> { holder.Id };
        for (var up = byId.GetValueOrDefault(holder.Parent); up is not null && seen.Add(up.Id); up = byId.GetValueOrDefault(up.Parent))
        {
            if (Hosts.Contains(up.Exe))
            {
                host = up;
                break;
            }
            if (IsShell(up.Exe))
            {
                shell = up;
            }
        }
        var outer = host ?? shell;
        return outer is null ? (describe(holder.Exe), "") : (describe(outer.Exe), describe(holder.Exe));
    }

    /// <summary>The processes running now; empty when Windows won't list them.</summary>
    public static List<Runner> Running()
    {
        var list = new List<Runner>();
        var snap = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
        if (snap == -1 || snap == 0)
        {
            return list;
        }
        try
        {
            var entry = new PROCESSENTRY32W { dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32W>() };
            for (var more = Process32FirstW(snap, ref entry); more; more = Process32NextW(snap, ref entry))
            {
                list.Add(new Runner((int)entry.th32ProcessID, (int)entry.th32ParentProcessID, entry.szExeFile));
            }
        }
        finally
        {
            CloseHandle(snap);
        }
        return list;
    }

    private const uint TH32CS_SNAPPROCESS = 0x2;

    /// <summary>The Toolhelp process entry (PROCESSENTRY32W).</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PROCESSENTRY32W
    {
        public uint dwSize;
        public uint cntUsage;
        public uint th32ProcessID;
        public nint th32DefaultHeapID;
        public uint th32ModuleID;
        public uint cntThreads;
        public uint th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool Process32FirstW(nint snapshot, ref PROCESSENTRY32W entry);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool Process32NextW(nint snapshot, ref PROCESSENTRY32W entry);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);
}
