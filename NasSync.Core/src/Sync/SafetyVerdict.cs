/*
 * Carries the check's outcome kind and an optional detail, with init-only extras: denied entries,
 * two flags and an optional pair of file and folder lists.
 */
using System.Text.Json;

namespace NasSync.Core.Sync;

/// <summary>
/// What the check between a dry run and the real one came down to.
/// </summary>
public sealed record SafetyVerdict(
    SafetyVerdictKind Kind, string Detail = "")
{
    public IReadOnlyList<string> Denied { get; init; } = [];

    public bool OnlyDenied { get; init; }

    public bool New { get; init; }

    public (string Files, string Folders)? Lists { get; init; }
}
