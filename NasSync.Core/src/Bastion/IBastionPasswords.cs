/*
 * Does the same job keyed by bastion id, but Save returns a bool.
 */
namespace NasSync.Core.Bastion;

// Where a bastion's password goes.
public interface IBastionPasswords
{
    string Read(string id);

    bool Save(string id, string password);

    void Forget(string id);
}
