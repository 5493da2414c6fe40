/*
 * Turns pairs, their summaries, the running ids and past run records into one row per pair type,
 * then sums run bytes into local-hour buckets per type and writes a subtitle from the rows. Rows
 * and PerHour both classify pairs with PairType.Of, and Subtitle reads only the Sent totals of
 * rows built by Rows.
 */
using NasSync.Core.Sync;

namespace NasSync.Core.Status;

public sealed record SentInHour(DateTime HourUtc, string Type, long Bytes);

/// <summary>What the Stats view derives from the pairs and the history.</summary>
public static class PairTypeStats
{
    /// <summary>One row per type that has pairs, in the order of <see cref="PairType.All"/>.</summary>
    public static List<PairTypeRow> Rows(IReadOnlyList<Pair> pairs,
        IReadOnlyDictionary<string, PairSummary> sums,
        IReadOnlyCollection<string> running,
        IReadOnlyList<RunRecord> runs)
    {
        var rows = new List<PairTypeRow>();
        foreach (var t in PairType.All)
        {
            // Types without pairs are skipped, so the rows keep the PairType.All order with gaps.
            var of = pairs.Where(p => PairType.Of(p) == t).ToList();
            if (of.Count == 0) continue;
            var ids = of.Select(p => p.Id).ToHashSet();
            // Disabled pairs give no tone; an enabled pair without a summary, or one that waits
            // for Pro, counts as Off.
            var tones = of.Where(p => p.Enabled).Select(p =>
                sums.TryGetValue(p.Id, out var s) && !s.WaitsForPro ? s.Tone : Tone.Off).ToList();
            rows.Add(new PairTypeRow(t, of.Count,
                of.Count(p => running.Contains(p.Id)),
                tones.Count(x => x is Tone.Error or Tone.Conflict), tones.Contains(Tone.Bad),
                of.Count(p => !p.Enabled),
                runs.Where(r => ids.Contains(r.Pair)).Sum(r => r.Bytes)));
        }
        return rows;
    }

    /// <summary>Sent per local hour per type, newest last.</summary>
    public static List<SentInHour> PerHour(IReadOnlyList<Pair> pairs, IEnumerable<RunRecord> runs)
    {
        // Zero-byte runs and runs of unknown pairs are dropped.
        var typeOf = pairs.ToDictionary(p => p.Id, p => PairType.Of(p).Key);
        return runs.Where(r => r.Bytes > 0 && typeOf.ContainsKey(r.Pair))
            .GroupBy(r => (Hour: HourOf(r.StartUtc), Type: typeOf[r.Pair]))
            .Select(g => new SentInHour(g.Key.Hour, g.Key.Type, g.Sum(r => r.Bytes)))
            .OrderBy(s => s.HourUtc).ToList();
    }

    /// <summary>The start of the local hour a run belongs to, given and returned in UTC.</summary>
    public static DateTime HourOf(DateTime utc)
    {
        // Example at UTC+5:30: 14:37 UTC is 20:07 local, truncated to 20:00, and returned as 14:30
        // UTC.
        var l = utc.ToLocalTime();
        return new DateTime(l.Year, l.Month, l.Day, l.Hour, 0, 0, DateTimeKind.Local).ToUniversalTime();
    }

    public static string Subtitle(int pairs, IReadOnlyList<PairTypeRow> rows) =>
        $"{StatusRules.Count(pairs, "pair")} of {StatusRules.Count(rows.Count, "type")} · "
        + $"{Words.Size(rows.Sum(r => r.Sent))} sent in the last 24 hours";
}
