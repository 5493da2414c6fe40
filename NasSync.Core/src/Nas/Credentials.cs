/*
 * The sign-ins Windows' Credential Manager keeps for the NAS hosts: the account saved for a host,
 * forgetting it, and whether two ways of writing an account name the same one. Windows keeps a
 * file-sharing sign-in as a domain-password credential named by the host, which is what Windows'
 * own sign-in window saves with "Remember my credentials" and what WindowsNet.SignIn writes.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace NasSync.Core.Nas;

/// <summary>The saved sign-ins for the NAS hosts, in Windows' Credential Manager.</summary>
public static partial class Credentials
{
    /// <summary>CRED_TYPE_DOMAIN_PASSWORD: a sign-in Windows uses for file sharing.</summary>
    internal const int DomainPassword = 2;

    /// <summary>CRED_PERSIST_ENTERPRISE: kept for the account, as "Remember my credentials" keeps it.</summary>
    internal const int PersistEnterprise = 3;

    /// <summary>CRED_TYPE_GENERIC: a credential only programs read.</summary>
    internal const int Generic = 1;

    /// <summary>CRED_PERSIST_LOCAL_MACHINE: kept for this user on this PC.</summary>
    internal const int PersistLocalMachine = 2;

    private const int ErrorNotFound = 1168;

    /// <summary>The account Windows saved a sign-in for the host under, or null when there is none.</summary>
    public static string? SavedUser(string host)
    {
        string target = host.Trim();
        if (target.Length == 0 || !CredReadW(target, DomainPassword, 0, out nint found))
            return null;
        try
        {
            var cred = Marshal.PtrToStructure<CREDENTIALW>(found);
            string? user = Marshal.PtrToStringUni(cred.UserName);
            return string.IsNullOrWhiteSpace(user) ? null : user;
        }
        finally { CredFree(found); }
    }

    /// <summary>
    /// Forgets the sign-in saved for the host. Nothing saved is no error; anything else Windows
    /// refuses throws <see cref="Win32Exception"/>.
    /// </summary>
    public static void Delete(string host) => Delete(host.Trim(), DomainPassword);

    /// <summary>Forgets the credential of this name and type; nothing saved is no error, anything else throws <see cref="Win32Exception"/>.</summary>
    internal static void Delete(string target, int type)
    {
        if (!CredDeleteW(target, type, 0) && Marshal.GetLastPInvokeError() is var error && error != ErrorNotFound)
            throw new Win32Exception(error);
    }

    /// <summary>
    /// Whether the saved account and the account from the settings are the same one on this host.
    /// Names match without regard to case; an account written without its domain
    /// (<c>bob</c>) belongs to the host itself, as do <c>host\bob</c>, <c>.\bob</c> and
    /// <c>bob@host</c>, so those all name the same account, while <c>other\bob</c> doesn't.
    /// </summary>
    public static bool SameAccount(string host, string saved, string account)
    {
        var (savedDomain, savedName) = Split(saved, host);
        var (domain, name) = Split(account, host);
        return savedName.Length > 0
            && string.Equals(savedName, name, StringComparison.OrdinalIgnoreCase)
            && (string.Equals(savedDomain, domain, StringComparison.OrdinalIgnoreCase) || NasSettings.SameHost(savedDomain, domain));
    }

    /// <summary>An account's domain and name, with the host standing for a missing or "." domain.</summary>
    private static (string Domain, string Name) Split(string account, string host)
    {
        string a = account.Trim();
        string domain = "", name = a;
        if (a.IndexOf('\\') is var slash and >= 0)
            (domain, name) = (a[..slash], a[(slash + 1)..]);
        else if (a.LastIndexOf('@') is var at and > 0)
            (domain, name) = (a[(at + 1)..], a[..at]);
        domain = domain.Trim();
        return (domain.Length == 0 || domain == "." ? host.Trim() : domain, name.Trim());
    }

    /// <summary>Saves a file-sharing sign-in for the host, as Windows' sign-in window does.</summary>
    internal static void Save(string host, string user, string password) =>
        Write(host.Trim(), user, password, DomainPassword, PersistEnterprise);

    /// <summary>Saves a credential of this name, type and persistence; what Windows refuses throws <see cref="Win32Exception"/>.</summary>
    internal static void Write(string target, string user, string password, int type, int persist)
    {
        nint blob = Marshal.StringToCoTaskMemUni(password);
        try
        {
            var cred = new CREDENTIALW
            {
                Type = type,
                TargetName = Marshal.StringToCoTaskMemUni(target),
                UserName = Marshal.StringToCoTaskMemUni(user),
                CredentialBlob = blob,
                CredentialBlobSize = password.Length * 2,
                Persist = persist,
            };
            try
            {
                if (!CredWriteW(ref cred, 0))
                    throw new Win32Exception(Marshal.GetLastPInvokeError());
            }
            finally
            {
                Marshal.FreeCoTaskMem(cred.TargetName);
                Marshal.FreeCoTaskMem(cred.UserName);
            }
        }
        finally
        {
            // The password doesn't stay in freed memory.
            Marshal.Copy(new byte[password.Length * 2], 0, blob, password.Length * 2);
            Marshal.FreeCoTaskMem(blob);
        }
    }

    /// <summary>CREDENTIALW, with its strings as pointers.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CREDENTIALW
    {
        public int Flags;
        public int Type;
        public nint TargetName;
        public nint Comment;
        public long LastWritten;
        public int CredentialBlobSize;
        public nint CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public nint Attributes;
        public nint TargetAlias;
        public nint UserName;
    }

    [LibraryImport("advapi32.dll", EntryPoint = "CredReadW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool CredReadW(string target, int type, int flags, out nint credential);

    [LibraryImport("advapi32.dll", EntryPoint = "CredWriteW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CredWriteW(ref CREDENTIALW credential, int flags);

    [LibraryImport("advapi32.dll", EntryPoint = "CredDeleteW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CredDeleteW(string target, int type, int flags);

    [LibraryImport("advapi32.dll")]
    internal static partial void CredFree(nint buffer);
}
