/*
 * Lists a server's visible disk shares by calling NetShareEnum in netapi32 at level 1. Find keeps
 * calling while the API reports more data, and reads each returned SHARE_INFO_1 entry from the
 * unmanaged buffer. It frees every buffer before deciding whether to continue, then sorts the
 * collected shares by name.
 */
using System.Runtime.InteropServices;

namespace NasSync.Core.Nas;

/// <summary>
/// The NAS's own file shares, as the server lists them.
/// </summary>
public static partial class ShareList
{
    /// <summary>
    /// The share type's low byte is compared with the disk-tree value, which keeps only disk
    /// shares.
    /// </summary>
    private const int StypeMask = 0xFF;
    private const int StypeDiskTree = 0;
    /// <summary>
    /// -1 asks the API to allocate one buffer large enough for all entries.
    /// </summary>
    private const int MaxPreferredLength = -1;
    private const int ErrorMoreData = 234;

    /// <summary>The host's disk shares, without the hidden ones (names ending <c>$</c>), sorted by name, with their remarks. Throws
    /// <see cref="System.ComponentModel.Win32Exception"/> when the listing fails.</summary>
    public static List<NasShare> Find(string host)
    {
        var server = "\\\\" + host.Trim().Trim('\\');
        var shares = new List<NasShare>();
        int resume = 0;
        while (true)
        {
            // resume carries the enumeration position between calls while error is
            // ERROR_MORE_DATA.
            int error = NetShareEnum(server, 1, out var buffer, MaxPreferredLength, out int entriesRead, out _, ref resume);
            if (error is not (0 or ErrorMoreData)) throw new System.ComponentModel.Win32Exception(error);
            // The finally block frees the buffer even if reading an entry throws.
            try
            {
                int entrySize = Marshal.SizeOf<SHARE_INFO_1>();
                for (int i = 0; i < entriesRead; i++)
                {
                    var entry = Marshal.PtrToStructure<SHARE_INFO_1>(buffer + i * entrySize);
                    var name = Marshal.PtrToStringUni(entry.Name) ?? "";
                    if ((entry.Type & StypeMask) == StypeDiskTree && name.Length > 0 && !name.EndsWith('$'))
                        shares.Add(new NasShare(name, Marshal.PtrToStringUni(entry.Remark) ?? ""));
                }
            }
            finally { NetApiBufferFree(buffer); }
            if (error != ErrorMoreData) break;
        }
        return shares.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    [LibraryImport("netapi32.dll")]
    private static partial int NetApiBufferFree(nint buffer);

    [LibraryImport("netapi32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int NetShareEnum(string server, int level, out nint buffer,
        int preferredLength, out int entriesRead, out int totalEntries, ref int resumeHandle);

    /// <summary>
    /// The sequential layout mirrors SHARE_INFO_1: a pointer to the UTF-16 name, the type, then a
    /// pointer to the remark.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SHARE_INFO_1
    {
        public nint Name;
        public int Type;
        public nint Remark;
    }
}
