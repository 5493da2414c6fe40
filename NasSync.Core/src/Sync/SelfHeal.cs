/*
 * Plain immutable records with no behavior of their own.
 */
using System.Collections.Generic;

namespace NasSync.Core.Sync;

public sealed record RestorePlan(
    string? Damaged,
    string? Source,
    string? SourceLabel,
    IReadOnlyList<string> Changes,
    int Restore,
    int Trash,
    int Missing,
    int Newer,
    int Alike,
    string Side,
    int Disks)
{
    /// <summary>
    /// Defaults to a new empty set, so it is non-null unless an initializer assigns null.
    /// </summary>
    public IReadOnlySet<string> NotThere { get; init; } = new HashSet<string>();
}

public sealed record RestoreResult(int Restored, int Trashed, int Failed, string Message);
