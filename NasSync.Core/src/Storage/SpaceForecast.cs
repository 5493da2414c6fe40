/*
 * Turns a volume's recent free-space rate into text and warning levels for display. A
 * SpaceForecast holds the state, the daily rate, the days left, the span of history and the sample
 * count. FullIn, RateText, LearningLeft and SpanDays put these into words, and Tile and Cell pick
 * a label, a value and a tone from State, showing fewer than 30 days left as critical and fewer
 * than 90 as a warning. Before a rate exists, LearningTile says how long the history still needs
 * to grow.
 */
namespace NasSync.Core.Storage;

/// <summary>A drive as Unraid reports it: free space in 1 KiB blocks.</summary>
public readonly record struct SpaceVolume(string Id, string Name, long TotalKB, long AvailKB);

/// <summary>One sample out of a volume's history, free space expressed in bytes.</summary>
public readonly record struct SpaceSample(double T, double Total, double Avail);

/// <summary>
/// What free space has been doing lately, and when it will be full at that rate.
/// </summary>
public sealed record SpaceForecast
{
	/// <summary>
	/// Thirty days, in seconds: 2,592,000.
	/// </summary>
	public const double Window = 30d * 86400;

	/// <summary>How much history, in seconds, is needed before a rate is offered: two days.</summary>
	public const double NeedSpan = 2d * 86400;

	/// <summary>At least this many samples before a rate is offered, however long they span.</summary>
	public const int NeedSamples = 6;

	public required SpaceState State { get; init; }

	/// <summary>Bytes of free space gained (positive) or lost (negative) a day over
	/// <see cref="Span"/>.</summary>
	public required double PerDay { get; init; }

	/// <summary>Days until the volume is full at that rate, <c>null</c> when free space is not
	/// falling.</summary>
	public required double? DaysLeft { get; init; }

	/// <summary>How far back the rate was taken.</summary>
	public required double Span { get; init; }

	/// <summary>How many samples were read.</summary>
	public required int Samples { get; init; }

	/// <summary>Total capacity in bytes.</summary>
	public required double Total { get; init; }

	/// <summary>Free right now, in bytes.</summary>
	public required double Avail { get; init; }

	/// <summary>When it would be full at this rate, as text: "about 3 weeks", "more than 10 years".</summary>
	public string? FullIn => DaysLeft is { } d ? DurationText(d) : null;

	/// <summary>The rate as the stat line shows it, with its sign and "a day".</summary>
	public string RateText => (PerDay < 0 ? "−" : "+") + SpaceHistory.Words(Math.Abs(PerDay)) + " a day";

	/// <summary>How much more history is needed before a rate is shown, as text: the longer of
	/// the time still missing from <see cref="NeedSpan"/> and an hour for each sample still
	/// missing.</summary>
	public string LearningLeft
	{
		get
		{
			// With no history (Span 0, Samples 0) this is the larger of 172,800 and 21,600
			// seconds, so about 48 hours; with one day of span and 30 samples it is 86,400
			// seconds, so about 24 hours.
			var seconds = Math.Max(NeedSpan - Span, Math.Max(NeedSamples - Samples, 0) * 3600d);
			// Also catches a negative result, which comes once both the span and the samples are
			// past what is needed.
			if (seconds < 3600d) return "less than an hour";
			// 5,400 seconds is 1.5 hours, which rounds away from zero to 2.
			var hours = Round(seconds / 3600d);
			return $"about {hours} hour{(hours == 1 ? "" : "s")}";
		}
	}

	/// <summary>The span as a count of days, never fewer than one.</summary>
	public int SpanDays => Math.Max(1, Round(Span / 86400d));

	/// <summary>Days as text: "about 3 weeks", "more than 10 years".</summary>
	public static string DurationText(double days)
	{
		if (days > 3650) return "more than 10 years";
		if (days < 1) return "less than a day";
		// Days round away from zero, so 1.4 reads about 1 day and 13.6 reads about 14 days.
		if (days < 14) { var d = Round(days); return $"about {d} day{(d == 1 ? "" : "s")}"; }
		// 20 days gives 20 / 7 = 2.86, so about 3 weeks; 14 days already reads about 2 weeks.
		if (days < 60) return $"about {Round(days / 7)} weeks";
		// Months are 30.44 days long, so 60 days gives 1.97 and reads about 2 months.
		if (days < 730) return $"about {Round(days / 30.44)} months";
		// 730 days gives 2.0, and 3650 days gives 9.99, which reads about 10 years.
		return $"about {Round(days / 365.25)} years";
	}

	/// <summary>
	/// The forecast as a tile shows it: a label, the value, a detail line, a tone, and a
	/// sentence explaining it.
	/// </summary>
	public (string Word, string Value, string Detail, SpaceTone Tone, string Why) Tile(string what, double? nowUnix = null)
	{
		// Singular only when the span rounds to one day.
		var plural = SpanDays == 1 ? "day" : "days";
		switch (State)
		{
			case SpaceState.Filling:
				// No days left counts as never full, which keeps the tone at Primary.
				var d = DaysLeft ?? double.PositiveInfinity;
				// Shortens the FullIn text for the tile value, so about 3 weeks becomes 3 weeks; a
				// null FullIn gives an empty value.
				var full = (FullIn ?? "").Replace("about ", "", StringComparison.Ordinal)
					.Replace("more than 10 years", "10+ years", StringComparison.Ordinal)
					.Replace("less than a day", "under a day", StringComparison.Ordinal);
				// 45 days left is under 90 but not under 30, so the tone is Warning.
				return ("Full in", full, "at " + RateText,
						d < 30 ? SpaceTone.Critical : d < 90 ? SpaceTone.Warning : SpaceTone.Primary,
						$"At the rate it has filled over the last {SpanDays} {plural} "
						+ $"({RateText}), {what} will be full in {FullIn}, "
						+ $"around {SpaceHistory.FullDate(this, nowUnix)}.");
			case SpaceState.Shrinking:
				return ("Forecast", "Shrinking", RateText, SpaceTone.Primary,
						$"Over the last {SpanDays} days more space was freed on {what} "
						+ $"than was used ({RateText}), so it isn't filling up.");
			case SpaceState.Steady:
				return ("Forecast", "Steady", $"over {SpanDays} {plural}", SpaceTone.Primary,
						$"Over the last {SpanDays} {plural} the free space on {what} has hardly "
						+ "changed, so it isn't filling up.");
			default:
				// Any state without a rate shows the learning tile, counting down LearningLeft.
				return LearningTile(what, LearningLeft);
		}
	}

	/// <summary>
	/// The tile shown before a rate exists, worded <c>ready in {when}</c> so the two day window
	/// counts down as it passes. The default is how long a volume with no history still has to go.
	/// </summary>
	public static (string Word, string Value, string Detail, SpaceTone Tone, string Why) LearningTile(string what, string left = "about 48 hours")
		=> ("Forecast", "Learning", left.StartsWith("less than", StringComparison.Ordinal)
				? "almost ready" : $"ready in {left.Replace("about ", "", StringComparison.Ordinal)}",
			SpaceTone.Primary, $"NAS Sync notes how full {what} is every hour. "
			+ "After two days it can tell when " + what + " will be full at the rate "
			+ "it's filling.");

	/// <summary>
	/// The Storage space cell for this forecast: the word that takes the column and its tone.
	/// A Warning one tells you the volume is nearly full.
	/// </summary>
	public (string Cell, SpaceTone Tone) Cell => State switch
	{
		SpaceState.Filling when (DaysLeft ?? double.PositiveInfinity) < 30 => (Tile("").Value, SpaceTone.Critical),
		SpaceState.Filling when (DaysLeft ?? double.PositiveInfinity) < 90 => (Tile("").Value, SpaceTone.Warning),
		SpaceState.Filling => (Tile("").Value, SpaceTone.Primary),
		SpaceState.Shrinking => ("Shrinking", SpaceTone.Secondary),
		SpaceState.Steady => ("Steady", SpaceTone.Secondary),
		_ => ("Learning", SpaceTone.Secondary),
	};

	/// <summary>
	/// Rounds away from zero, so 2.5 becomes 3 rather than the 2 that Math.Round gives by default.
	/// </summary>
	internal static int Round(double v) => (int)Math.Round(v, MidpointRounding.AwayFromZero);
}
