/*
 * Stores, reads and forgets a password keyed by account; Save returns a string.
 */
namespace NasSync.Core.Alerts;

// Where a sending account's password goes.
public interface IAlertPasswords
{
    string Read(string account);

    string Save(string account, string password);

    void Forget(string account);
}
