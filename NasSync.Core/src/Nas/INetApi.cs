namespace NasSync.Core.Nas;

/// <summary>The platform calls this needs, seamed so connecting and mounting can be tested.</summary>
public interface INetApi
{
    /// <summary>The network name a drive is connected to, or null if it isn't one this computer knows.</summary>
    string? DriveTarget(string drive);

    /// <summary>Connects a share to a device name, as the given user when one is given; the system's result code.</summary>
    int Connect(string unc, string drive, string? user);

    /// <summary>Whether the NAS answers on the network.</summary>
    bool Reachable(string host);

    /// <summary>Whether a folder of a NAS share answers.</summary>
    bool FolderAnswers(string path);

    /// <summary>The user a session with the NAS would open as, or null when it isn't known.</summary>
    string? SavedUser(string host)
        => null;

    /// <summary>The total and free bytes of the volume a folder lies on, or null when the system won't say.</summary>
    (long Total, long Free)? Space(string path)
        => null;

    /// <summary>Ends what's saved for a network name; the system's result code.</summary>
    int Disconnect(string name)
        => 0;

    /// <summary>Connects as Connect does, for a share that is kept encrypted; the system's result code.</summary>
    int ConnectEncrypted(string unc, string drive, string? user)
        => 536870913;

    /// <summary>The encryption a share is kept with, by its network name, or null where there's none or the system won't say.</summary>
    string? Encryption(string unc)
        => null;

    /// <summary>Every drive this computer maps to a network name, with that name; none when the system won't say.</summary>
    IReadOnlyList<(string Drive, string Share)> Connections()
        => [];
}
