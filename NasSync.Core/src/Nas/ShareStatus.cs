namespace NasSync.Core.Nas;

/// <summary>What is true of one of a NAS's shares right now.</summary>
public sealed record ShareStatus(
    string Name,
    string Unc,
    string? Drive,
    ShareState State,
    string Detail = "",
    long Total = 0,
    long Free = 0,
    string? Encryption = null);
