namespace NasSync.Engine;

/// <summary>
/// Two counts of work on a NAS: the other files and those being copied.
/// </summary>
public readonly record struct NasBusy(int Others, int Copying);
