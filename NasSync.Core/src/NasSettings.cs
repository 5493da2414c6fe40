/*
 * The NAS part of the settings file. One NAS is the main one (Host and User); each share names its
 * own host only when it lives on another NAS, and then carries that NAS's user. All and Others turn
 * the shares back into the list of NAS machines, main first. Hosts are compared by SameHost
 * throughout, so "NAS", "nas" and "\\nas\" are one machine. The two encryption lists hold hosts:
 * a host that requires encryption always asks for it too.
 */
using NasSync.Core.Nas;

namespace NasSync.Core;

/// <summary>NAS Mount's settings: the NAS machines, their shares and how they are kept mounted.</summary>
public sealed class NasSettings
{
    /// <summary>The main NAS's address; empty before one is set.</summary>
    public string Host { get; set; } = "";

    /// <summary>The account the main NAS is signed in with.</summary>
    public string User { get; set; } = "";

    /// <summary>The shares to mount, on the main NAS and on others, in the order they were added.</summary>
    public List<ShareSetting> Shares { get; set; } = new();

    /// <summary>Whether the agent keeps the shares mounted. Off until the first NAS is saved.</summary>
    public bool AutoConnect { get; set; } = false;

    /// <summary>Seconds between the agent's mount checks.</summary>
    public int MountIntervalSeconds { get; set; } = 300;

    /// <summary>The hosts whose connections are made encrypted.</summary>
    public List<string> EncryptConnection { get; set; } = new();

    /// <summary>The hosts whose shares aren't synced with until their connection is encrypted.</summary>
    public List<string> RequireEncryption { get; set; } = new();

    /// <summary>Whether two host names are the same machine: blanks and slashes around them, and
    /// letter case, don't count.</summary>
    public static bool SameHost(string a, string b) =>
        string.Equals(Bare(a), Bare(b), StringComparison.OrdinalIgnoreCase);

    private static string Bare(string? host) => (host ?? "").Trim().Trim('\\', '/').Trim();

    /// <summary>The host a share is on: its own, or the main NAS's when it has none.</summary>
    public string HostOf(ShareSetting share) => share.Host.Trim().Length > 0 ? share.Host.Trim() : Host.Trim();

    /// <summary>The account for a host: the main NAS's user for the main NAS, the user its shares
    /// carry for another, empty when there is none.</summary>
    public string UserFor(string host) =>
        SameHost(host, Host) ? User : Others().FirstOrDefault(n => SameHost(n.Host, host))?.User ?? "";

    /// <summary>The account a share is mounted with: that of the host it's on.</summary>
    public string UserOf(ShareSetting share) => UserFor(HostOf(share));

    /// <summary>The shares on a host.</summary>
    public IEnumerable<ShareSetting> SharesOn(string host) => Shares.Where(x => SameHost(HostOf(x), host));

    /// <summary>The share with this name on this host, or null.</summary>
    public ShareSetting? Find(string host, string name) =>
        Shares.FirstOrDefault(x => SameHost(HostOf(x), host)
            && string.Equals(SharePaths.Clean(x.Name), SharePaths.Clean(name), StringComparison.OrdinalIgnoreCase));

    /// <summary>Every NAS: the main one first when there is one, then the others.</summary>
    public List<NasEntry> All()
    {
        var all = new List<NasEntry>();
        if (Host.Trim().Length > 0) all.Add(new NasEntry(Host.Trim(), true, User));
        all.AddRange(Others());
        return all;
    }

    /// <summary>The NAS machines other than the main one that shares are on, in the order their
    /// first share was added, each with the first user its shares carry.</summary>
    public List<NasEntry> Others()
    {
        var others = new List<NasEntry>();
        foreach (var share in Shares)
        {
            var host = HostOf(share);
            if (host.Length == 0 || SameHost(host, Host) || others.Any(n => SameHost(n.Host, host))) continue;
            var user = SharesOn(host).Select(x => x.User.Trim()).FirstOrDefault(u => u.Length > 0) ?? "";
            others.Add(new NasEntry(host, false, user));
        }
        return others;
    }

    /// <summary>Whether connections to the host are made encrypted.</summary>
    public bool AsksEncryption(string host) =>
        EncryptConnection.Any(h => SameHost(h, host)) || RequiresEncryption(host);

    /// <summary>Whether the host's shares wait for an encrypted connection.</summary>
    public bool RequiresEncryption(string host) => RequireEncryption.Any(h => SameHost(h, host));

    /// <summary>Turns encrypted connections to the host on or off. Off takes Require Encryption
    /// off as well, since it can't be had without.</summary>
    public void SetEncryptConnection(string host, bool on)
    {
        if (on)
        {
            if (!EncryptConnection.Any(h => SameHost(h, host))) EncryptConnection.Add(Bare(host));
            return;
        }
        EncryptConnection.RemoveAll(h => SameHost(h, host));
        RequireEncryption.RemoveAll(h => SameHost(h, host));
    }

    /// <summary>Turns Require Encryption for the host on or off. On asks for encryption too; off
    /// leaves the connection encrypted.</summary>
    public void SetRequireEncryption(string host, bool on)
    {
        if (!on)
        {
            RequireEncryption.RemoveAll(h => SameHost(h, host));
            return;
        }
        if (!RequiresEncryption(host)) RequireEncryption.Add(Bare(host));
        SetEncryptConnection(host, true);
    }
}

/// <summary>One share to mount.</summary>
public sealed class ShareSetting
{
    /// <summary>The share's name on its NAS, with any folders inside it ("Media\Films").</summary>
    public string Name { get; set; } = "";

    /// <summary>The drive letter it is mounted at ("Z:"), empty for none.</summary>
    public string Drive { get; set; } = "";

    /// <summary>Whether it is mounted; a share turned off stays in the list.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Whether it has a shortcut on the desktop.</summary>
    public bool Desktop { get; set; } = false;

    /// <summary>The NAS it is on when that isn't the main one; empty for the main NAS.</summary>
    public string Host { get; set; } = "";

    /// <summary>The account for that other NAS; empty on the main NAS, whose user applies.</summary>
    public string User { get; set; } = "";
}

/// <summary>One NAS machine of the settings, as <see cref="NasSettings.All"/> lists it.</summary>
public sealed record NasEntry(string Host, bool Main, string User);
