/*
 * Sends a file or folder on this PC to the Windows Recycle Bin through the shell
 * (SHFileOperationW with FOF_ALLOWUNDO), quietly, and says why when it couldn't. A place with no
 * Recycle Bin, a network share, is refused rather than deleted for good.
 */
using System.Runtime.InteropServices;
using NasSync.Engine;

namespace NasSync.Core.Sync;

/// <summary>
/// The Recycle Bin: where what NAS Sync replaces or removes on this PC goes, so it can be had back.
/// </summary>
public static class RecycleBin
{
    private const uint FO_DELETE = 0x0003;
    private const ushort FOF_SILENT = 0x0004;
    private const ushort FOF_NOCONFIRMATION = 0x0010;
    private const ushort FOF_ALLOWUNDO = 0x0040;
    private const ushort FOF_NOERRORUI = 0x0400;

    /// <summary>
    /// Moves the file or folder to the Recycle Bin: null when it went, otherwise why not.
    /// <paramref name="owner"/> is the window any message of the shell belongs to, 0 for none.
    /// </summary>
    public static string? Send(string path, nint owner = 0)
    {
        // The shell takes plain paths: the long-path prefix comes off.
        string plain = PathX.Display(path);
        if (!File.Exists(plain) && !Directory.Exists(plain)) return "it isn't there any more";
        // A share has no Recycle Bin: the shell would delete it for good.
        if (PathX.IsNetwork(plain)) return "a network folder has no Recycle Bin";
        if (!OperatingSystem.IsWindows()) return "the Recycle Bin is only on Windows";
        var op = new SHFILEOPSTRUCTW
        {
            hwnd = owner,
            wFunc = FO_DELETE,
            // The list of paths ends with an empty one.
            pFrom = Path.GetFullPath(plain) + "\0\0",
            fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI,
        };
        int rc = SHFileOperationW(ref op);
        if (rc != 0) return $"Windows couldn't move it to the Recycle Bin (error 0x{rc:X})";
        if (op.fAnyOperationsAborted) return "moving it to the Recycle Bin was cancelled";
        return null;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCTW
    {
        public nint hwnd;
        public uint wFunc;
        [MarshalAs(UnmanagedType.LPWStr)] public string pFrom;
        [MarshalAs(UnmanagedType.LPWStr)] public string? pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public nint hNameMappings;
        [MarshalAs(UnmanagedType.LPWStr)] public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperationW(ref SHFILEOPSTRUCTW op);
}
