/*
 * Saved Bastion passwords live in Windows Credential Manager beside the alert passwords, under a
 * name made from the Bastion's id; BastionPasswordException is what opening a vault throws when the
 * password doesn't open it.
 */
using NasSync.Core.Alerts;

namespace NasSync.Core.Bastion;

/// <summary>Where Bastion passwords are saved.</summary>
public static class BastionPasswords
{
    /// <summary>The store in use: Credential Manager.</summary>
    public static IBastionPasswords Current { get; set; } = new Saved(() => CredentialPasswords.Current);

    /// <summary>Bastion passwords kept through the alert password store, keyed "NAS Sync Bastion {id}".</summary>
    private sealed class Saved(Func<IAlertPasswords> store) : IBastionPasswords
    {
        private static string Key(string id) => "NAS Sync Bastion " + id;

        public string Read(string id) => store().Read(Key(id)) is { Length: > 0 } pw ? pw : null!;

        public bool Save(string id, string password) => string.IsNullOrEmpty(store().Save(Key(id), password));

        public void Forget(string id) => store().Forget(Key(id));
    }
}

/// <summary>The password given doesn't open the Bastion.</summary>
public sealed class BastionPasswordException(string message = "That password doesn't open this Bastion.") : Exception(message);
