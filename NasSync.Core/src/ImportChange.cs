/*
 * Names the three outcomes of an import; NoChange is zero, so it is the default.
 */
namespace NasSync.Core;

public enum ImportChange
{
    NoChange,
    New,
    Replaces,
    Added = New,
    Same = NoChange,
    Changed = Replaces
}
