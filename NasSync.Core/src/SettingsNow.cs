/*
 * Caches one settings file's text and parsed settings behind a stamp made of its write time,
 * creation time and size. Read compares the current stamp with the kept one and returns the cached
 * settings on a match. Otherwise it rereads the text through SettingsStore.TextNow, under the
 * store's lock, and parses it only if the text differs.
 */
namespace NasSync.Core;

/// <summary>
/// The settings file as it is now. The file is read again only when it has changed,
/// so a caller that asks often doesn't parse the whole file each time.
/// </summary>
public sealed class SettingsNow
{
    // A stamp taken this soon after the file's last write might miss a second write
    // in the same tick, so such a stamp isn't kept.
    private static readonly TimeSpan Settled = TimeSpan.FromSeconds(2);

    readonly Lock _lock = new();
    string path;
    private (DateTime whenWritten, DateTime whenMade, long howBig)? _stamp;
    private string? _text;
    private AppSettings? _settings;

    /// <summary>Where the settings file this instance reads lives.</summary>
    public SettingsNow(string path) => this.path = path;

    /// <summary>The settings as the file holds them now, or null when the file can't be
    /// read. A file that didn't change since the last read isn't read again.</summary>
    public AppSettings? Read()
    {
        // Several callers may read through one instance at once.
        lock (_lock)
        {
            var stamp = Stamp();
            // A null stamp, from a missing or unreadable file, never matches, so such a file is
            // reread every time.
            if (stamp is not null && stamp == _stamp) return _settings;
            var text = SettingsStore.TextNow(path);
            if (text is null)
            {
                _stamp = null; // unreadable right now: nothing to take for a change until it reads again
                return null;
            }
            // Text that FromJson rejects leaves null as the cached settings, and unlike
            // SettingsStore.Read, nothing is set aside here.
            if (text != _text) (_text, _settings) = (text, SettingsStore.FromJson(text));
            // The stamp is only kept once the file has been quiet for Settled, so a
            // later write within the same tick isn't missed.
            _stamp = stamp is { } s && DateTime.UtcNow - s.whenWritten > Settled ? stamp : null;
            return _settings;
        }
    }

    private (DateTime whenWritten, DateTime whenMade, long howBig)? Stamp()
    {
        try
        {
            var file = new FileInfo(path);
            // Creation time and length are part of the stamp, so a file replaced by another one
            // with the same write time still counts as changed.
            return file.Exists ? (file.LastWriteTimeUtc, file.CreationTimeUtc, file.Length) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }
}
