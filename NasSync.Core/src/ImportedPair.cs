namespace NasSync.Core;

/// <summary>A pair brought in by an import, with its ignored entries, the drives of both sides and what was moved off.</summary>
public sealed record ImportedPair(
    Pair Pair,
    IReadOnlyList<string> Ignored,
    string PcDrive,
    string OtherDrive,
    IReadOnlyList<string> MovedOff);
