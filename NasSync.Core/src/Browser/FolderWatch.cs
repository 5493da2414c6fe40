/*
 * Watches the one folder a browser tab shows and tells the tab when anything in it changes, so the
 * tab can read it again. Only one folder is watched at a time; a share that can't be watched just
 * isn't, and Watching says so.
 */
namespace NasSync.Core.Browser;

/// <summary>Change notices for the folder on show.</summary>
public sealed class FolderWatch(Action<string> changed)
{
    private FileSystemWatcher? _watcher;
    private string _path = "";

    /// <summary>Whether a folder is being watched right now.</summary>
    public bool Watching => _watcher != null;

    /// <summary>Watch <paramref name="path"/> instead of whatever was watched before.</summary>
    public void Watch(string path)
    {
        if (_watcher != null && string.Equals(_path, path, StringComparison.OrdinalIgnoreCase)) return;
        Stop();
        try
        {
            var w = new FileSystemWatcher(path)
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.Attributes,
            };
            FileSystemEventHandler tell = (_, _) => changed(path);
            w.Changed += tell; w.Created += tell; w.Deleted += tell;
            w.Renamed += (_, _) => changed(path);
            // A lost watch (the share went away, too many changes) is told as a change, so the tab reads again.
            w.Error += (_, _) => changed(path);
            w.EnableRaisingEvents = true;
            _watcher = w;
            _path = path;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or PlatformNotSupportedException) { }
    }

    /// <summary>Stop watching.</summary>
    public void Stop()
    {
        _watcher?.Dispose();
        _watcher = null;
        _path = "";
    }
}
