/*
 * The drives of this PC as the pair list words them: the drives a pair can sync to, and whether a
 * drive letter is an external drive
 * (removable media, or a disk on a USB, FireWire or SD/MMC bus), asked of Windows through the
 * volume's storage descriptor (IOCTL_STORAGE_QUERY_PROPERTY).
 */
using Microsoft.Win32.SafeHandles;

namespace NasSync.Core.Sync;

/// <summary>
/// This PC's own drives.
/// </summary>
public static class PcDrives
{
    private const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400;
    private const uint FILE_SHARE_READ = 1, FILE_SHARE_WRITE = 2;
    private const uint OPEN_EXISTING = 3;

    // STORAGE_BUS_TYPE values of the buses a drive is plugged into from outside.
    private const byte Bus1394 = 0x4, BusUsb = 0x7, BusSd = 0xC, BusMmc = 0xD;

    /// <summary>
    /// Whether the drive under this letter is one that's plugged in from outside: removable
    /// media, or a disk on a USB, FireWire or SD bus. False for no letter, or when Windows
    /// can't say.
    /// </summary>
    public static bool IsExternalDrive(char letter)
    {
        if (!char.IsAsciiLetter(letter) || !OperatingSystem.IsWindows()) return false;
        try
        {
            var drive = new DriveInfo(letter + @":\");
            if (drive.DriveType == DriveType.Removable) return true;
            if (drive.DriveType != DriveType.Fixed) return false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
        // Opening the volume with no access rights is enough to ask for its descriptor.
        using SafeFileHandle volume = DriveMount.CreateFileW($@"\\.\{char.ToUpperInvariant(letter)}:", 0,
            FILE_SHARE_READ | FILE_SHARE_WRITE, 0, OPEN_EXISTING, 0, 0);
        if (volume.IsInvalid) return false;
        // PropertyId 0 (StorageDeviceProperty), QueryType 0 (PropertyStandardQuery).
        var query = new byte[12];
        var answer = new byte[1024];
        if (!DriveMount.DeviceIoControl(volume, IOCTL_STORAGE_QUERY_PROPERTY, query, query.Length, answer, answer.Length, out int got, 0)
            || got < 29)
            return false;
        // STORAGE_DEVICE_DESCRIPTOR: Version, Size (uint each), DeviceType, DeviceTypeModifier,
        // RemovableMedia, CommandQueueing (bytes), four uint offsets, then BusType at byte 28.
        bool removable = answer[10] != 0;
        byte bus = answer[28];
        return removable || bus is Bus1394 or BusUsb or BusSd or BusMmc;
    }

    /// <summary>
    /// The drives of this PC a pair can sync to: every ready fixed or removable drive, by its
    /// label, with its size and free space.
    /// </summary>
    public static List<LocalDrive> List()
    {
        var drives = new List<LocalDrive>();
        foreach (var d in DriveInfo.GetDrives())
        {
            try
            {
                if (!d.IsReady || d.DriveType is not (DriveType.Fixed or DriveType.Removable)) continue;
                var root = d.RootDirectory.FullName;
                var letter = root.Length >= 2 && root[1] == ':' ? root[0] : '\0';
                bool external = IsExternalDrive(letter);
                var label = d.VolumeLabel.Length > 0 ? d.VolumeLabel : external ? "USB Drive" : "Local Disk";
                drives.Add(new LocalDrive(label, root, external, d.TotalSize, d.AvailableFreeSpace));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return drives;
    }
}
