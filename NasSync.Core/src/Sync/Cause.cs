/*
 * The words for the kinds of trouble a problem line can be put aside under: the kinds
 * Attention.Kind gives a line, as Resolve lists them.
 */
using System.Collections.Frozen;
using NasSync.Core.Status;

namespace NasSync.Core.Sync;

/// <summary>
/// Every kind of trouble this build knows.
/// </summary>
public static class Cause
{
    /// <summary>The kinds, as Resolve orders its groups of them.</summary>
    public static IReadOnlySet<string> All { get; } = Resolve.Order.ToFrozenSet(StringComparer.Ordinal);
}
