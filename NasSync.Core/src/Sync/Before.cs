/*
 * Plain data records with no behaviour beyond MemoryLook.Refilling; because PairBefore holds a
 * List, record equality compares Excludes by reference, not by contents.
 */
using System.Collections.Generic;

namespace NasSync.Core.Sync;

/// <summary>A problem found for one pair.</summary>
public sealed record PairIssue(string Path, string Why, bool Failed, bool Deleting = false);

/// <summary>What was decided before the real work of a pass.</summary>
public sealed record MemoryLook(PassStart How, string New, string Merge, string? Refill = null)
{
    /// <summary>
    /// Derived only from Refill, so leaving Refill at its null default is what marks a pass that
    /// does not refill.
    /// </summary>
    public bool Refilling => Refill != null;
}

/// <summary>One pair as it was before the pass ran. Mode, what is skipped, and where both sides
/// stand.</summary>
public sealed record PairBefore(string Mode, List<string> Excludes, string Local, string Nas);

/// <summary>The whole settings file as it was before the pass ran.</summary>
public sealed record SettingsBefore(IReadOnlyDictionary<string, PairBefore> Pairs, string Vault, string Nas);
