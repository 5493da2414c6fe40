/*
 * Holds immutable records that describe how busy each synced pair is, from hourly run tallies up
 * to a per-pair report. PairActivity sums runs over a stretch of hours and derives a runs-per-hour
 * rate. BusyVerdict pairs a day and a week of that activity with a usual rate and the learning
 * state. BusyReport wraps the verdict with its folders and the silence and dismissal settings that
 * decide whether it is shown.
 */
namespace NasSync.Core.Sync;

/// <summary>A pair's recent hours: how many runs actually moved data, how long they ran.</summary>
public sealed record PairHour(long Hour, int Runs = 0, int Active = 0, double Seconds = 0, long Bytes = 0);

/// <summary>
/// What a runs log says about how busy a pair's folders are over some stretch of hours.
/// </summary>
public sealed record PairActivity
{
    /// <summary>Runs counted over the stretch; the rate below is built on them.</summary>
    public int Runs { get; init; }

    public int Active { get; init; }
    public double Seconds { get; init; }
    public long Bytes { get; init; }

    /// <summary>Hours of history behind the numbers.</summary>
    public double Hours { get; init; }

    /// <summary>Runs an hour; zero when there is no history.</summary>
    public double PerHour => Hours > 0 ? Runs / Hours : 0;
}

/// <summary>
/// The verdict for one pair: busy or not, the learning state, and the evidence behind it, the learned rate, the day and the week.
/// </summary>
public sealed record BusyVerdict
{
    public bool Busy { get; init; }
    public bool Learning { get; init; }
    public double LearnHoursLeft { get; init; }
    /// <summary>
    /// Both windows start as an empty activity rather than null, so a fresh verdict reads zero runs
    /// and a PerHour of zero without extra checks.
    /// </summary>
    public PairActivity Day { get; init; } = new();
    public PairActivity Week { get; init; } = new();
    public double UsualPerHour { get; init; }
}

/// <summary>One folder under a pair and how much its own runs moved, and whether it is excluded.</summary>
public sealed record BusyFolder(string Path, int Changes = 0, int Runs = 0, long Bytes = 0, BusyKind Kind = BusyKind.Other, bool Excluded = false);

/// <summary>The busy rollup per pair: the verdict, the folders behind it, and whether it is silenced or dismissed for a while.</summary>
public sealed record BusyReport(string Id)
{
    public BusyVerdict Verdict { get; init; } = new();
    public int Interval { get; init; } = 3600;
    public IReadOnlyList<BusyFolder> Folders { get; init; } = [];

    public int ChangingRuns { get; init; }

    /// <summary>Silenced in settings: never advertised.</summary>
    public bool Off { get; init; }

    /// <summary>Dismissed until this time.</summary>
    public double? DismissedUntil { get; init; }

    /// <summary>Advertised now: busy, not silenced, and this moment is past the dismissal.</summary>
    public bool Shown(double now) => Verdict.Busy && !Off && DismissedUntil.GetValueOrDefault() <= now;

    /// <summary>
    /// Folders are compared element by element, because comparing the lists themselves would only
    /// match the same list instance. Verdicts are compared by value, down to their Day and Week
    /// activity.
    /// </summary>
    public bool Equals(BusyReport? other) =>
        other is not null
        && Id == other.Id
        && Verdict == other.Verdict
        && Interval == other.Interval
        && Folders.SequenceEqual(other.Folders)
        && ChangingRuns == other.ChangingRuns
        && Off == other.Off
        && DismissedUntil == other.DismissedUntil;

    /// <summary>
    /// Only the folder count enters the hash, not the folders themselves, so reports that are equal
    /// here always hash alike. Reports that differ only in folder contents share a hash but still
    /// compare unequal.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Id, Verdict, Interval, Folders.Count, ChangingRuns, Off, DismissedUntil);
}

/// <summary>
/// One recorded modification sweep from a pair's runs log: where the changed paths were, how many, and how much data.
/// </summary>
public readonly record struct BusyChange(string Path, int Count, long Bytes);
