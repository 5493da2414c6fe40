/*
 * Passwords kept in Windows Credential Manager as generic credentials of this user, one per
 * account, under the name "NAS Sync/<account>": read with CredReadW, saved with CredWriteW,
 * forgotten with CredDeleteW. Current is the store the agent and the App use.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace NasSync.Core.Alerts;

/// <summary>
/// Saved passwords, in Windows Credential Manager.
/// </summary>
public sealed class CredentialPasswords : IAlertPasswords
{
    private const int CRED_TYPE_GENERIC = 1;
    private const int CRED_PERSIST_LOCAL_MACHINE = 2;
    private const int ERROR_NOT_FOUND = 1168;

    /// <summary>The store in use.</summary>
    public static IAlertPasswords Current { get; } = new CredentialPasswords();

    /// <summary>The credential's name for an account.</summary>
    private static string Target(string account) => "NAS Sync/" + account;

    /// <summary>The saved password, or "" when there is none or it can't be read.</summary>
    public string Read(string account)
    {
        if (account.Length == 0 || !OperatingSystem.IsWindows()) return "";
        if (!CredReadW(Target(account), CRED_TYPE_GENERIC, 0, out nint found)) return "";
        try
        {
            var cred = Marshal.PtrToStructure<CREDENTIALW>(found);
            if (cred.CredentialBlob == 0 || cred.CredentialBlobSize == 0) return "";
            var blob = new byte[cred.CredentialBlobSize];
            Marshal.Copy(cred.CredentialBlob, blob, 0, blob.Length);
            return Encoding.Unicode.GetString(blob);
        }
        finally
        {
            CredFree(found);
        }
    }

    /// <summary>Saves the password for the account: null when it was saved, otherwise why not.</summary>
    public string Save(string account, string password)
    {
        if (account.Length == 0) return "there's no account to save it for";
        if (!OperatingSystem.IsWindows()) return "Credential Manager is only on Windows";
        var blob = Encoding.Unicode.GetBytes(password);
        nint memory = Marshal.AllocHGlobal(Math.Max(1, blob.Length));
        try
        {
            Marshal.Copy(blob, 0, memory, blob.Length);
            var cred = new CREDENTIALW
            {
                Type = CRED_TYPE_GENERIC,
                TargetName = Target(account),
                UserName = account,
                CredentialBlob = memory,
                CredentialBlobSize = blob.Length,
                Persist = CRED_PERSIST_LOCAL_MACHINE,
            };
            return CredWriteW(ref cred, 0) ? null! : new System.ComponentModel.Win32Exception(Marshal.GetLastPInvokeError()).Message;
        }
        finally
        {
            // The password doesn't stay in memory longer than the write.
            Marshal.Copy(new byte[blob.Length], 0, memory, blob.Length);
            Marshal.FreeHGlobal(memory);
        }
    }

    /// <summary>Removes the account's saved password; one that isn't there is gone already.</summary>
    public void Forget(string account)
    {
        if (account.Length == 0 || !OperatingSystem.IsWindows()) return;
        if (!CredDeleteW(Target(account), CRED_TYPE_GENERIC, 0) && Marshal.GetLastPInvokeError() != ERROR_NOT_FOUND)
            Log.Write("alerts", "the saved password couldn't be removed from Credential Manager: "
                + new System.ComponentModel.Win32Exception(Marshal.GetLastPInvokeError()).Message);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIALW
    {
        public int Flags;
        public int Type;
        public string TargetName;
        public string? Comment;
        public long LastWritten;
        public int CredentialBlobSize;
        public nint CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public nint Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CredReadW(string target, int type, int flags, out nint credential);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CredWriteW(ref CREDENTIALW credential, int flags);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CredDeleteW(string target, int type, int flags);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(nint buffer);
}
