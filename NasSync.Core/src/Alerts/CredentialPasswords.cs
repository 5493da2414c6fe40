/*
 * Passwords kept in Windows Credential Manager as generic credentials of this user, one per
 * account, under the name "NAS Sync/<account>": read with CredReadW, saved with CredWriteW,
 * forgotten with CredDeleteW, through the calls Nas.Credentials declares. Current is the store the
 * agent and the App use.
 */
using System.Runtime.InteropServices;
using System.Text;
using NasSync.Core.Nas;

namespace NasSync.Core.Alerts;

/// <summary>
/// Saved passwords, in Windows Credential Manager.
/// </summary>
public sealed class CredentialPasswords : IAlertPasswords
{
    /// <summary>The store in use.</summary>
    public static IAlertPasswords Current { get; } = new CredentialPasswords();

    /// <summary>The credential's name for an account.</summary>
    private static string Target(string account) => "NAS Sync/" + account;

    /// <summary>The saved password, or "" when there is none or it can't be read.</summary>
    public string Read(string account)
    {
        if (account.Length == 0 || !OperatingSystem.IsWindows()) return "";
        if (!Credentials.CredReadW(Target(account), Credentials.Generic, 0, out nint found)) return "";
        try
        {
            var cred = Marshal.PtrToStructure<Credentials.CREDENTIALW>(found);
            if (cred.CredentialBlob == 0 || cred.CredentialBlobSize == 0) return "";
            var blob = new byte[cred.CredentialBlobSize];
            Marshal.Copy(cred.CredentialBlob, blob, 0, blob.Length);
            return Encoding.Unicode.GetString(blob);
        }
        finally
        {
            Credentials.CredFree(found);
        }
    }

    /// <summary>Saves the password for the account: null when it was saved, otherwise why not.</summary>
    public string Save(string account, string password)
    {
        if (account.Length == 0) return "there's no account to save it for";
        if (!OperatingSystem.IsWindows()) return "Credential Manager is only on Windows";
        try
        {
            Credentials.Write(Target(account), account, password, Credentials.Generic, Credentials.PersistLocalMachine);
            return null!;
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            return e.Message;
        }
    }

    /// <summary>Removes the account's saved password; one that isn't there is gone already.</summary>
    public void Forget(string account)
    {
        if (account.Length == 0 || !OperatingSystem.IsWindows()) return;
        try
        {
            Credentials.Delete(Target(account), Credentials.Generic);
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            Log.Write("alerts", "the saved password couldn't be removed from Credential Manager: " + e.Message);
        }
    }
}
