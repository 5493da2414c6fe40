/*
 * Tracks SMB encryption for each NAS host in three parts. It reads whether a connection is
 * encrypted from the Windows protocol info block, compares that reading with the host's Encrypt
 * Connection setting, and keeps one marker file per host for a change that still needs a
 * reconnect. NoteChange writes a marker when the setting flips, IsPending and ClearPending test
 * and remove it, and Judge decides on each pass which markers still call for a reconnect and
 * clears the rest. ShareRoot maps a path to its share, and the text members supply messages that
 * name the setting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NasSync.Core.Nas;

// SMB encryption per NAS host: what a host's connections read, whether a
// change to its Encrypt Connection setting still waits on a reconnect, and
// the marker files that remember such a change.
public static class Encryption
{
    /// <summary>
    /// Compared with the protocol field at offset 4 of the info block; any other network gives no
    /// reading.
    /// </summary>
    private const uint SmbProtocol = 0x20000; // WNNC_NET_SMB
    /// <summary>
    /// Tested against the flags field at offset 16.
    /// </summary>
    private const uint PrivacyFlag = 8; // REMOTE_PROTOCOL_FLAG_PRIVACY
    // The size of the protocol info block Windows returns for a remote file.
    public const int ProtocolInfoSize = 116;

    // Where the markers of pending encryption changes are kept: Shares under
    // the data folder.
    public static string DefaultFolder => Path.Combine(AppPaths.DataFolder, "Shares");

    // The encryption a host's connected shares read: the first reading, ""
    // when any of them reads unencrypted, and null when none has a reading.
    public static string? HostEncryption(IEnumerable<ShareStatus> shares, string host)
    {
        // Only connected shares on this host that have a reading count; hosts are matched through
        // NasSettings.SameHost rather than plain string equality.
        var renewed = shares
            .Where(x => x.State is ShareState.Connected && x.Encryption is not null
                && SharePaths.Split(x.Unc) is (var sharedHost, _) && NasSettings.SameHost(sharedHost, host))
            .Select(x => x.Encryption).ToList();
        // Any unencrypted reading wins: ["SMB 3.1.1", ""] gives "", ["SMB 3.0", "SMB 3.1.1"] gives
        // "SMB 3.0", and no readings give null.
        return renewed.Count > 0 ? (renewed.Contains("") ? "" : renewed[0]) : null;
    }

    // Whether the host's reading differs from what its picked state says
    // now, so there is still a change for a reconnect to apply. With no
    // reading at all, it counts as pending.
    public static bool StillPending(bool asks, string? encryption) =>
        encryption is null ? true : asks ? encryption.Length == 0 : encryption.Length > 0;

    // Whether Reconnect can be offered for a host: never without a reading;
    // with Encrypt Connection on, while the connection reads unencrypted;
    // with it off, while this session's change is pending and the connection
    // still reads encrypted.
    public static bool OffersReconnect(bool asks, bool pending, string? encryption) =>
        encryption is null ? false : asks ? encryption.Length == 0 : pending && encryption.Length > 0;

    // The marker file for a host, written when its 🔐 is toggled so the
    // listener knows to reconnect it; a file per host so writers for
    // different hosts can't clobber each other. The host's name is
    // lowercased, with anything but letters, digits, '-' and '.' made '_'.
    public static string MarkerFile(string folder, string host) =>
        Path.Combine(folder, "encryption-pending." + new string(host.Trim().ToLowerInvariant()
            .Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' ? c : '_').ToArray()));

    // Note a change to a host's 🔐 state by writing its marker, stamped with
    // the time; a marker that can't be written is logged.
    public static void NoteChange(string folder, string host, bool askedBefore, bool asksNow)
    {
        // Nothing is noted when the setting didn't actually flip; a blank host is ignored, as
        // IsPending also ignores it.
        if (askedBefore == asksNow || host.Trim().Length == 0) return;
        try
        {
            // The folder may not exist yet the first time a change is noted.
            Directory.CreateDirectory(folder);
            // For " NAS-1.local " the file is encryption-pending.nas-1.local, and for "my nas" it
            // is encryption-pending.my_nas.
            var file = MarkerFile(folder, host);
            // Judge goes by the file's last write time, not by this text.
            var stamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            // Overwrites any earlier marker, so its write time reflects the latest flip.
            File.WriteAllText(file, stamp + "\n");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { Log.Write("mount", host + ": the encryption change couldn't be noted: " + e.Message); }
    }

    // Whether a host has a marker waiting: an encryption change not yet
    // applied.
    public static bool IsPending(string folder, string host) =>
        host.Trim().Length > 0 && File.Exists(MarkerFile(folder, host));

    // Take a host's marker away.
    public static void ClearPending(string folder, string host)
    {
        // File.Delete doesn't throw for a file that isn't there, so clearing an absent marker does
        // nothing; other failures are ignored, and the marker stays for the next Judge.
        try { File.Delete(MarkerFile(folder, host)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    // Which hosts' markers still call for a reconnect: one written since the
    // shares were last seen does; one written before this uptime began
    // doesn't; otherwise one whose host has an open connection and whose
    // change is still pending does. Every marker that doesn't is cleared.
    public static List<string> Judge(string folder, NasSettings nas,
        IReadOnlyList<ShareStatus> shares, Func<IReadOnlySet<string>> open, DateTime seenAtUtc, DateTime? bootUtc)
    {
        var due = new List<string>();
        // Filled lazily, so open() runs at most once per call, and not at all unless some marker
        // needs it.
        IReadOnlySet<string>? connected = null;
        // Only hosts in the settings are checked; a marker for any other name is neither returned
        // nor cleared.
        foreach (var host in nas.All().Select(n => n.Host))
        {
            var file = MarkerFile(folder, host);
            DateTime written;
            try
            {
                // With no marker there is nothing to judge and nothing to clear.
                if (!File.Exists(file)) continue;
                // A marker that vanishes or can't be read between the test and this step is
                // skipped, not cleared.
                written = File.GetLastWriteTimeUtc(file); // UTC, like the boot time
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            { continue; }
            // Written during this pass, so surely since those reports.
            if (written >= seenAtUtc) { due.Add(host); continue; }
            // One written before this uptime began is left over from before a
            // restart: cleared.
            if (bootUtc is not { } boot || written >= boot)
            {
                connected ??= open();
                // Still due only while the host is open and StillPending holds: with Encrypt
                // Connection on, while its shares read "" or have no reading; with it off, while
                // they read encrypted or have no reading.
                if (connected.Contains(host) && StillPending(
                        nas.AsksEncryption(host), HostEncryption(shares, host)))
                    { due.Add(host); continue; }
            }
            // Every other case ends here: a marker left from before boot, a host that isn't open,
            // or a reading that already matches the setting.
            ClearPending(folder, host);
        }
        return due;
    }

    // When this uptime began (UTC), for [Judge].
    public static DateTime BootUtc =>
        DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);

    // The SMB version a connection runs, read from the protocol info block
    // Windows returns for a remote file: "SMB 3.1.1" and the like when the
    // connection is encrypted, "" when it isn't (or the block is too old to
    // say), and null when the block is too short or the connection isn't SMB.
    public static string? FromProtocolInfo(ReadOnlySpan<byte> info)
    {
        // Twenty bytes covers the flags field at offset 16, the last one read before the version
        // test.
        if (info.Length < 20) return null; // a reply without the block: kept rather than read
        // Fields are read in the machine's byte order, which is little-endian on the processors
        // Windows runs on.
        var version = BitConverter.ToUInt16(info.Slice(0, 2));
        if (BitConverter.ToUInt32(info.Slice(4, 4)) != SmbProtocol) return null;
        var flags = BitConverter.ToUInt32(info.Slice(16, 4));
        // A version below 2 or a clear privacy bit reads as unencrypted: flags of 0 give ""
        // whatever the version.
        if (version < 2 || (flags & PrivacyFlag) == 0) return ""; // unencrypted
        // Offsets 8, 10 and 12 are read as major, minor and revision.
        var major = BitConverter.ToUInt16(info.Slice(8, 2));
        var minor = BitConverter.ToUInt16(info.Slice(10, 2));
        var revision = BitConverter.ToUInt16(info.Slice(12, 2));
        // Values 3, 1, 1 give "SMB 3.1.1", while 3, 0, 0 give "SMB 3.0", with the zero revision
        // left off.
        return revision > 0 ? $"SMB {major}.{minor}.{revision}" : $"SMB {major}.{minor}";
    }

    // The share a path lies on, as \\host\share: a UNC path names it, and a
    // drive letter is looked up through what the letter is mapped to. Null
    // when neither leads to a share.
    public static string? ShareRoot(string path, INetApi net)
    {
        // A UNC path is rebuilt from its host and share, dropping any folders beneath:
        // \\nas\photos\trips gives \\nas\photos.
        if (SharePaths.Split(path) is (var host, var name)) return SharePaths.Unc(host, name);
        var trimmed = path.Trim();
        // Anything that isn't a UNC path must start with a letter and a colon, like "Z:\docs".
        if (trimmed.Length < 2 || trimmed[1] != ':') return null;
        // The letter must parse through SharePaths.Drive, be mapped by the INetApi, and map to a
        // UNC path; failing any of these gives null.
        if (SharePaths.Drive(trimmed[..1]) is { } letter && net.DriveTarget(letter) is { } target
            && SharePaths.Split(target) is (var host2, var name2))
            return SharePaths.Unc(host2, name2);
        return null;
    }

    // The text a pair's Waiting tile opens to, when the share it waits on is on
    // an NAS whose Require Encryption is on and the connection isn't encrypted.
    public static string WaitText(string host) =>
        "The connection to " + host + " isn't encrypted, and Require Encryption is on for it, " +
        "so nothing was copied. In NAS Sync, click a share on it › Reconnect Now; " +
        "syncing resumes once the connection is encrypted.";

    // The sentence added to a mount's message when Encrypt Connection is on
    // for the host; empty when it's off.
    public static string MountHint(NasSettings nas, string host) =>
        !nas.AsksEncryption(host) ? "" :
        " Encrypt Connection is on for " + host + ", so this PC only connects to it encrypted: " +
        "if SMB encryption is turned off on the NAS, set it to Client defined or Force " +
        "(Synology: Control Panel › File Services › SMB › Advanced Settings › Transport encryption mode).";

    // Where the common NASes keep their SMB encryption setting, for the
    // message that names it.
    public static readonly string[] NasPoints =
    [
        """Synology: Control Panel › File Services › SMB › Advanced Settings › Transport encryption mode: Client defined or Force.""",
        """QNAP: Control Panel › Network & File Services › Win/Mac/NFS/WebDAV › Microsoft Networking › Advanced Options › SMB Encryption: Enabled or Force.""",
        """TrueNAS: System › Services › SMB › Advanced Settings › Transport Encryption Behavior: Negotiate or Required.""",
        """Other NAS: look for SMB encryption or transport encryption in its file-sharing settings.""",
    ];
}
