/*
 * The devices of the browser's favourites strip: each NAS in the settings, the main one first, with
 * its shares as places (by their UNC path, which is what Locate, the NAS Sync Trash and the copy
 * rules recognise), then this PC with its own folders and its drives.
 */
using NasSync.Core.Browser;

namespace NasSync.App.Pages;

internal sealed partial class BrowserState
{
    /// <summary>Every NAS with its shares, then this PC with Home, its usual folders and its drives.</summary>
    private List<BrowserDevice> BuildDevices()
    {
        var nas = AppState.Current.Settings.Nas;
        var devices = nas.All().Select(n => new BrowserDevice("nas:" + n.Host.ToLowerInvariant(), n.Host, DeviceKind.Nas, n.Host,
            nas.SharesOn(n.Host).Select(s => new BrowserPlace(s.Name.Replace('\\', '/').Split('/')[^1],
                @"\\" + n.Host.Trim().Trim('\\', '/') + @"\" + s.Name.Trim('\\'), "\uE8B7", s.Name)).ToList())).ToList();

        var places = new List<BrowserPlace>();
        void Folder(string name, Environment.SpecialFolder which, string glyph)
        {
            var path = Environment.GetFolderPath(which);
            if (path.Length > 0 && Directory.Exists(path)) places.Add(new BrowserPlace(name, path, glyph));
        }
        Folder("Home", Environment.SpecialFolder.UserProfile, "\uE80F");
        Folder("Desktop", Environment.SpecialFolder.Desktop, "\uE7F4");
        Folder("Documents", Environment.SpecialFolder.MyDocuments, "\uE8A5");
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        if (Directory.Exists(downloads)) places.Add(new BrowserPlace("Downloads", downloads, "\uE896"));
        Folder("Pictures", Environment.SpecialFolder.MyPictures, "\uE91B");
        // Mapped network drives are reached through their NAS above; a drive that isn't ready is left out.
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.DriveType is DriveType.Fixed or DriveType.Removable))
        {
            try { if (drive.IsReady) places.Add(new BrowserPlace(DriveName(drive.Name, drive.VolumeLabel), drive.Name, "\uEDA2")); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        devices.Add(new BrowserDevice("pc", Environment.MachineName, DeviceKind.Pc, null, places));
        return devices;
    }
}
