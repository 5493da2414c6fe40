/*
 * The Windows half of DriveMount: reading the drives and volumes Windows has and changing them.
 * Attached walks every volume (FindFirstVolumeW), leaving out those on the disk Windows runs from
 * and those that aren't disks, and reads each one's paths, label, serial, format, size, disk and
 * how it is connected. Letters and At read the drive letters; MountFolders the folders a volume is
 * mounted in. Health asks the disk whether it predicts its own failure (S.M.A.R.T.). Eject asks
 * Windows' device manager to let the drive's device go, as Safely Remove Hardware does. Changing a
 * letter needs an administrator: SetLetterAsync starts the agent's --drive-letter helper
 * elevated, and that helper runs ApplyLetter.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using NasSync.Core.Nas;
using NasSync.Core.Sync;

namespace NasSync.Core;

public static partial class DriveMount
{
    private const int DriveNoRootDir = 1, DriveRemovable = 2, DriveFixed = 3, DriveRemote = 4;
    private const int ErrorNotReady = 21;
    private const uint IoctlStorageGetDeviceNumber = 0x2D1080;
    private const uint IoctlStorageQueryProperty = 0x2D1400;
    private const uint IoctlStoragePredictFailure = 0x2D1100;
    /// <summary>The argument the helper takes for "no letter".</summary>
    private const string NoLetter = "-";

    /// <summary>The drive letters in use, as a bit per letter: bit 0 for A:, bit 25 for Z:.</summary>
    public static uint Letters() => GetLogicalDrives();

    /// <summary>The folders a volume is mounted in (not drive letters), without their closing backslash.</summary>
    public static IReadOnlyList<string> MountFolders() =>
        Volumes().SelectMany(PathsOf).Where(p => p.Length > 3).Select(p => p.TrimEnd('\\')).ToList();

    /// <summary>
    /// What a letter holds now: nothing, a drive with its serial, a drive that can't be read (a
    /// locked one), or something else (a network share).
    /// </summary>
    public static LetterNow At(string letter)
    {
        string root = (SharePaths.Drive(letter) ?? letter.TrimEnd('\\')) + "\\";
        int type = GetDriveTypeW(root);
        if (type == DriveNoRootDir)
            return new(LetterHas.Nothing);
        if (type == DriveRemote)
            return new(LetterHas.Other);
        if (Read(root) is { } read)
            return new(LetterHas.Drive, read.Serial);
        // A card reader with no card in it has a letter but nothing at it.
        return Marshal.GetLastPInvokeError() == ErrorNotReady ? new(LetterHas.Nothing) : new(LetterHas.Unreadable);
    }

    /// <summary>Every drive this PC has now, apart from the one Windows runs from.</summary>
    public static List<AttachedDrive> Attached()
    {
        var found = new List<AttachedDrive>();
        string windows = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
        int system = GetVolumeNameForVolumeMountPointW(windows, out string systemVolume) ? DiskOf(systemVolume) : -1;
        foreach (string volume in Volumes())
        {
            if (GetDriveTypeW(volume) is not (DriveRemovable or DriveFixed))
                continue;
            int disk = DiskOf(volume);
            if (disk < 0 || disk == system)
                continue;
            List<string> paths = PathsOf(volume);
            string path = paths.FirstOrDefault(p => p.Length == 3) ?? paths.FirstOrDefault() ?? "";
            var read = Read(volume);
            long total = 0, free = 0;
            if (read is not null && GetDiskFreeSpaceExW(volume, out long mine, out long size, out _))
                (total, free) = (size, mine);
            var (kind, model) = Device(volume);
            found.Add(new AttachedDrive(read?.Serial ?? "", volume, read?.Label ?? "", path, kind, read?.FileSystem ?? "",
                total, free, read is not null, model, disk));
        }
        return found;
    }

    /// <summary>
    /// Whether the drive's disk predicts its own failure: "Failing" when it does, "Verified" when
    /// it reports none, "Not Supported" when it won't say (most USB enclosures don't pass it on).
    /// </summary>
    public static string Health(AttachedDrive drive)
    {
        using SafeFileHandle disk = CreateFileW(@"\\.\PhysicalDrive" + drive.Disk, 0, 3, 0, 3, 0, 0);
        if (disk.IsInvalid)
            return "Not Supported";
        var answer = new byte[4 + 512];
        return !DeviceIoControl(disk, IoctlStoragePredictFailure, null, 0, answer, answer.Length, out _, 0) ? "Not Supported"
            : BitConverter.ToUInt32(answer, 0) != 0 ? "Failing" : "Verified";
    }

    /// <summary>
    /// Asks Windows to let the drive's device go so it can be unplugged; every volume on its disk
    /// goes with it. On a refusal the reason is "busy" when files on it are open, "busy=" and the
    /// program or service that holds it when Windows names one, or a sentence.
    /// </summary>
    public static (bool Ok, string Why) Eject(AttachedDrive drive)
    {
        if (DeviceOf(drive.Disk) is not { } device)
            return (false, "Windows couldn't find its device");
        var name = new char[260];
        int rc = -1, veto = 0;
        // The disk's parent is the device that is unplugged (the USB device, the card reader); the
        // disk itself is asked when its parent can't be.
        foreach (int target in CM_Get_Parent(out int parent, device, 0) == 0 ? new[] { parent, device } : new[] { device })
        {
            Array.Clear(name);
            rc = CM_Request_Device_EjectW(target, out veto, name, name.Length, 0);
            if (rc == 0 && veto == 0)
                return (true, "");
        }
        string who = Text(name);
        Log.Write("drives", $"{drive.Name} wasn't ejected: code {rc}, veto {veto} {who}");
        return veto switch
        {
            13 => (true, ""),                                        // PNP_VetoAlreadyRemoved
            3 or 4 when who.Length > 0 => (false, "busy=" + who),    // a program or a service holds it
            2 or 5 or 6 => (false, "busy"),                          // files or a device open on it
            0 when rc == 0x17 => (false, "busy"),                    // CR_REMOVE_VETOED, with no reason given
            12 => (false, "this account isn't allowed to eject it"),
            9 => (false, "it doesn't have the power to stop safely"),
            _ => (false, "Windows refused"),
        };
    }

    /// <summary>
    /// Gives the drive a letter, or takes its letter away, through the agent's --drive-letter
    /// helper run as administrator (Windows asks first). The helper's exit code comes back: 0 when
    /// it was changed, 1223 when the permission wasn't given.
    /// </summary>
    public static async Task<int> SetLetterAsync(AttachedDrive drive, string? letter)
    {
        if (AppLocations.Find(AppLocations.Agent) is not { } exe)
            return 2;
        var start = new ProcessStartInfo(exe)
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        foreach (string arg in new[] { "--drive-letter", drive.Volume, drive.DriveLetter.Length > 0 ? drive.DriveLetter : NoLetter, letter ?? NoLetter })
            start.ArgumentList.Add(arg);
        try
        {
            using Process? helper = Process.Start(start);
            if (helper is null)
                return 2;
            await helper.WaitForExitAsync().ConfigureAwait(false);
            return helper.ExitCode;
        }
        catch (Win32Exception e)
        {
            return e.NativeErrorCode;
        }
    }

    /// <summary>
    /// The elevated helper's work: takes the old letter (or "-" for none) from the volume when it
    /// still has it, and gives it the new one (or "-" for none). Windows keeps the letter for the
    /// volume from then on. Returns 0, or Windows' error code; when the new letter can't be given,
    /// the old one is put back.
    /// </summary>
    public static int ApplyLetter(string volume, string was, string letter)
    {
        string name = volume.EndsWith('\\') ? volume : volume + "\\";
        string? from = SharePaths.Drive(was), to = SharePaths.Drive(letter);
        bool took = false;
        if (from is not null && GetVolumeNameForVolumeMountPointW(from + "\\", out string at)
            && string.Equals(at, name, StringComparison.OrdinalIgnoreCase))
        {
            if (!DeleteVolumeMountPointW(from + "\\"))
                return Failed("couldn't take " + from + " from it");
            took = true;
        }
        if (to is not null && !SetVolumeMountPointW(to + "\\", name))
        {
            int error = Marshal.GetLastPInvokeError();
            if (took)
                SetVolumeMountPointW(from + "\\", name);
            Log.Write("drives", $"{name}: couldn't give it {to}: {new Win32Exception(error).Message}");
            return error;
        }
        Log.Write("drives", $"{name}: drive letter {from ?? "none"} → {to ?? "none"}");
        return 0;

        int Failed(string what)
        {
            int error = Marshal.GetLastPInvokeError();
            Log.Write("drives", $"{name}: {what}: {new Win32Exception(error).Message}");
            return error;
        }
    }

    /// <summary>Every volume's name, as \\?\Volume{…}\.</summary>
    private static List<string> Volumes()
    {
        var all = new List<string>();
        var name = new char[64];
        nint find = FindFirstVolumeW(name, name.Length);
        if (find == -1)
            return all;
        try
        {
            do all.Add(Text(name));
            while (FindNextVolumeW(find, name, name.Length));
        }
        finally { FindVolumeClose(find); }
        return all;
    }

    /// <summary>The letters and folders a volume is mounted at, each with its closing backslash.</summary>
    private static List<string> PathsOf(string volume)
    {
        var buffer = new char[1024];
        if (!GetVolumePathNamesForVolumeNameW(volume, buffer, buffer.Length, out int needed))
        {
            buffer = new char[Math.Max(needed, 1)];
            if (!GetVolumePathNamesForVolumeNameW(volume, buffer, buffer.Length, out _))
                return [];
        }
        return new string(buffer).Split('\0', StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    /// <summary>A volume's serial (as 1A2B-3C4D), label and format, or null when it can't be read.</summary>
    private static (string Serial, string Label, string FileSystem)? Read(string root)
    {
        var label = new char[261];
        var format = new char[261];
        if (!GetVolumeInformationW(root, label, label.Length, out uint serial, out _, out _, format, format.Length))
            return null;
        return ($"{serial >> 16:X4}-{serial & 0xFFFF:X4}", Text(label), Text(format));
    }

    /// <summary>The number of the disk a volume is on, or -1 when it isn't on one disk.</summary>
    private static int DiskOf(string volume)
    {
        using SafeFileHandle h = CreateFileW(volume.TrimEnd('\\'), 0, 3, 0, 3, 0, 0);
        if (h.IsInvalid)
            return -1;
        var number = new byte[12];
        // STORAGE_DEVICE_NUMBER: the device type, then the device's number, then the partition's.
        return DeviceIoControl(h, IoctlStorageGetDeviceNumber, null, 0, number, number.Length, out _, 0)
            ? BitConverter.ToInt32(number, 4) : -1;
    }

    /// <summary>How a volume's disk is connected, in a word, and its maker and model.</summary>
    private static (string Kind, string Model) Device(string volume)
    {
        using SafeFileHandle h = CreateFileW(volume.TrimEnd('\\'), 0, 3, 0, 3, 0, 0);
        // STORAGE_PROPERTY_QUERY for StorageDeviceProperty, the standard query.
        var query = new byte[12];
        var answer = new byte[1024];
        if (h.IsInvalid || !DeviceIoControl(h, IoctlStorageQueryProperty, query, query.Length, answer, answer.Length, out int got, 0) || got < 32)
            return ("Other", "");
        // STORAGE_DEVICE_DESCRIPTOR: the vendor and product texts at offsets 12 and 16, the bus at 28.
        string Field(int at) => BitConverter.ToInt32(answer, at) is var offset and > 0 and < 1024
            ? System.Text.Encoding.ASCII.GetString(answer, offset, Array.IndexOf(answer, (byte)0, offset) is var end and > 0 ? end - offset : 0).Trim()
            : "";
        string model = string.Join(" ", new[] { Field(12), Field(16) }.Where(x => x.Length > 0));
        string kind = BitConverter.ToInt32(answer, 28) switch
        {
            7 => "USB",
            0xC or 0xD => "SD Card",
            4 => "FireWire",
            1 or 3 or 8 or 0xA or 0xB or 0x11 => "Internal",
            0xE or 0xF => "Virtual",
            _ => "Other",
        };
        return (kind, model);
    }

    /// <summary>The device manager's node of a disk, by its number, or null when none is found.</summary>
    private static int? DeviceOf(int disk)
    {
        var diskClass = new Guid("53f56307-b6bf-11d0-94f2-00a0c91efb8b");   // GUID_DEVINTERFACE_DISK
        nint set = SetupDiGetClassDevsW(ref diskClass, null, 0, 0x12);       // present, by interface
        if (set == -1)
            return null;
        try
        {
            var face = new SP_DEVICE_INTERFACE_DATA { Size = Marshal.SizeOf<SP_DEVICE_INTERFACE_DATA>() };
            for (int i = 0; SetupDiEnumDeviceInterfaces(set, 0, ref diskClass, i, ref face); i++)
            {
                var info = new SP_DEVINFO_DATA { Size = Marshal.SizeOf<SP_DEVINFO_DATA>() };
                SetupDiGetDeviceInterfaceDetailW(set, ref face, 0, 0, out int needed, ref info);
                nint detail = Marshal.AllocHGlobal(needed);
                try
                {
                    // SP_DEVICE_INTERFACE_DETAIL_DATA_W's size field, then its path.
                    Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
                    if (!SetupDiGetDeviceInterfaceDetailW(set, ref face, detail, needed, out _, ref info))
                        continue;
                    string path = Marshal.PtrToStringUni(detail + 4) ?? "";
                    if (DiskOf(path) == disk)
                        return info.DevInst;
                }
                finally { Marshal.FreeHGlobal(detail); }
            }
            return null;
        }
        finally { SetupDiDestroyDeviceInfoList(set); }
    }

    /// <summary>The text a call left in a buffer, up to its first NUL.</summary>
    private static string Text(char[] buffer) =>
        new(buffer, 0, Array.IndexOf(buffer, '\0') is var end and >= 0 ? end : buffer.Length);

    [StructLayout(LayoutKind.Sequential)]
    private struct SP_DEVICE_INTERFACE_DATA
    {
        public int Size;
        public Guid InterfaceClass;
        public int Flags;
        public nint Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SP_DEVINFO_DATA
    {
        public int Size;
        public Guid ClassGuid;
        public int DevInst;
        public nint Reserved;
    }

    [DllImport("kernel32.dll")]
    private static extern uint GetLogicalDrives();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetDriveTypeW(string root);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetVolumeInformationW(string root, [Out] char[] label, int labelSize, out uint serial,
        out uint longestName, out uint flags, [Out] char[] fileSystem, int fileSystemSize);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint FindFirstVolumeW([Out] char[] name, int size);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool FindNextVolumeW(nint find, [Out] char[] name, int size);

    [DllImport("kernel32.dll")]
    private static extern bool FindVolumeClose(nint find);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetVolumePathNamesForVolumeNameW(string volume, [Out] char[] names, int size, out int needed);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetVolumeNameForVolumeMountPointW(string mountPoint, [Out] char[] volume, int size);

    /// <summary>The volume mounted at a letter or folder, as \\?\Volume{…}\.</summary>
    private static bool GetVolumeNameForVolumeMountPointW(string mountPoint, out string volume)
    {
        var name = new char[64];
        bool ok = GetVolumeNameForVolumeMountPointW(mountPoint, name, name.Length);
        volume = ok ? Text(name) : "";
        return ok;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetVolumeMountPointW(string mountPoint, string volume);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeleteVolumeMountPointW(string mountPoint);

    /// <summary>kernel32: the space free to this user and in all on the volume holding a folder, local or on a share.</summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetDiskFreeSpaceExW(string directory, out long freeToCaller, out long total, out long totalFree);

    /// <summary>kernel32: opens a file, folder, volume or disk; the handle closes when disposed.</summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern SafeFileHandle CreateFileW(string name, uint access, uint share, nint security, uint creation, uint flags, nint template);

    /// <summary>kernel32: sends a control code to a device and reads its answer.</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool DeviceIoControl(SafeFileHandle device, uint code, byte[]? input, int inputSize,
        [Out] byte[] output, int outputSize, out int returned, nint overlapped);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint SetupDiGetClassDevsW(ref Guid classGuid, string? enumerator, nint parent, int flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetupDiEnumDeviceInterfaces(nint set, nint info, ref Guid classGuid, int index, ref SP_DEVICE_INTERFACE_DATA face);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetupDiGetDeviceInterfaceDetailW(nint set, ref SP_DEVICE_INTERFACE_DATA face, nint detail,
        int detailSize, out int needed, ref SP_DEVINFO_DATA info);

    [DllImport("setupapi.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetupDiDestroyDeviceInfoList(nint set);

    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Get_Parent(out int parent, int device, int flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Request_Device_EjectW(int device, out int vetoType, [Out] char[] vetoName, int nameLength, int flags);
}
